/*
 * In-memory key/value cache built on a named MemoryCache, where each entry expires at an absolute
 * UTC time.
 */
using System;
using System.Runtime.Caching;

namespace QuaviLix.WordPressPlugins.Shared
{
    internal class CachingProvider
    {
        private MemoryCache _cache;
        private const int DEFAULT_EXPIRATION_TIME_SEC = 3600;

        internal CachingProvider()
        {
            _cache = new MemoryCache("CachingProvider");
        }

        internal object GetItem(string key)
        {
            return _cache[key];
        }

        internal void SetItem(string key, object value, int? expiration)
        {
            // A null expiration means 3600 seconds. For example, 60 expires the entry one minute
            // after this call, and setting an existing key replaces it.
            _cache.Set(key, value, DateTime.UtcNow.AddSeconds(expiration ?? DEFAULT_EXPIRATION_TIME_SEC));
        }

        internal void DeleteItem(string key)
        {
            // Remove runs only when a value is found under the key.
            if (GetItem(key) != null)
            {
                _cache.Remove(key);
            }
        }
    }
}
