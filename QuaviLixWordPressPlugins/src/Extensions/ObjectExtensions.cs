using System;
using System.Linq;
using QuaviLix.WordPressPlugins.TimeZoneConverter;

namespace QuaviLix.WordPressPlugins.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Creates a pseudo-guid with 4 bytes of "id" and 12 bytes of "seed".
        /// The id is stored in the guid's 4 first bytes.
        /// </summary>
        public static Guid PseudoGuid(this Guid seed, int id)
        {
            var bytes = seed.ToByteArray();

            bytes[3] = (byte)id;
            bytes[2] = (byte)(id >> 8);
            bytes[1] = (byte)(id >> 16);
            bytes[0] = (byte)(id >> 24);

            return new Guid(bytes);
        }

        /// <summary>
        /// Resolves an id from a pseudo-guid. The guid must be created using PseudoGuid.
        /// </summary>
        public static int FromPseudoGuid(this Guid g)
        {
            // The first 4 bytes hold the id in big-endian order. Reversing them suits BitConverter
            // on little-endian machines, the only ones .NET Framework runs on.
            return BitConverter.ToInt32(g.ToByteArray().Take(4).Reverse().ToArray(), 0);
        }

        /// <summary>
        /// Resolves a second part of the GUID and returns in string.
        /// </summary>
        public static string GetPartOfGuid(this Guid g)
        {
            // Returns bytes 4 to 15 in reverse order as dash-separated hex, for example
            // "0A-1B-...".
            return BitConverter.ToString(g.ToByteArray().Skip(4).Reverse().ToArray(), 0);
        }

        public static string TimeZoneIAnaToWindowsTimeZone(this string timeZone)
        {
            // Null or empty input gives null, while an unknown IANA name gives an empty string.
            // Callers can therefore tell "none" apart from "unmapped".
            if (string.IsNullOrEmpty(timeZone))
            {
                return null;
            }

            return !TZConvert.TryIanaToWindows(timeZone, out var windowsTimeZone) ? string.Empty : windowsTimeZone;
        }
    }
}
