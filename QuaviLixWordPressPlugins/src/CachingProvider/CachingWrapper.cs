using QuaviLix.WordPressPlugins.Shared;

namespace QuaviLix.WordPressPlugins.CachingProvider
{
    /// <summary>
    /// Static front over one lazily created cache provider shared by the whole process. Entries
    /// live in memory only and are lost when the process restarts.
    /// </summary>
    public static class CachingWrapper
    {
        /// <summary>
        /// One hour, in seconds. It matches the provider's own default, so Set without an
        /// expiration and SetItem with a null expiration behave the same.
        /// </summary>
        private const int DEFAULT_EXPIRATION_TIME_SEC = 3600;

        private static Shared.CachingProvider _cachingProvider;

        /// <summary>
        /// Lazy creation without a lock. Two threads arriving at the same time can each create a
        /// provider, and the one written last wins. Items stored through the other are then lost.
        /// </summary>
        private static Shared.CachingProvider CachingProvider => _cachingProvider ?? (_cachingProvider = new Shared.CachingProvider());


        /// <summary>
        /// Sets the cached item with the default expiration time of 1 hour
        /// </summary>
        /// <param name="key">the key to be worked with</param>
        /// <param name="data">the data that associated with the key</param>
        public static void Set(string key, object data)
        {
            CachingProvider.SetItem(key, data, DEFAULT_EXPIRATION_TIME_SEC);
        }

        /// <summary>
        /// Sets the cached item with provided expiration time
        /// </summary>
        /// <param name="key">the key to be worked with</param>
        /// <param name="data">the date that will be associated with a key</param>
        /// <param name="expiration">expiration time</param>
        public static void Set(string key, object data, int expiration)
        {
            // Expiration is in seconds and absolute, counted from the time of the call. Reading an
            // item does not extend it. A value of zero or less gives a time already past.
            CachingProvider.SetItem(key, data, expiration);
        }

        /// <summary>
        /// Gets the cached item by specified key
        /// </summary>
        /// <param name="key">the key associated with the item to return</param>
        /// <returns>the item to return</returns>
        public static object Get(string key)
        {
            return CachingProvider.GetItem(key);
        }

        /// <summary>
        /// Deletes the item by specified key
        /// </summary>
        /// <param name="key">the key</param>
        public static void Delete(string key)
        {
            CachingProvider.DeleteItem(key);
        }
    }
}
