/*
 * Packs an int into a guid's first four bytes and reads it back, and builds a key from the other
 * twelve bytes. It also maps IANA zone names to Windows ids, giving null for empty input and an
 * empty string for unknown zones.
 */
using System;
using System.Linq;
using TimeZoneConverter;

namespace QuaviLix.WordPressPlugins.Extensions
{
	public static class ObjectExtensions
	{
		public static Guid PseudoGuid(this Guid seed, int id)
		{
			var data = seed.ToByteArray();

			// For id 258 the first four bytes become 00 00 01 02; FromPseudoGuid reverses them and
			// reads 258 back.
			data[3] = (byte)id;
			data[2] = (byte)(id >> 8);
			data[1] = (byte)(id >> 16);
			data[0] = (byte)(id >> 24);

			return new Guid(data);
		}

		public static int FromPseudoGuid(this Guid g)
		{
			return BitConverter.ToInt32(g.ToByteArray().Take(4).Reverse().ToArray(), 0);
		}

		public static string GetPartOfGuid(this Guid g)
		{
			return BitConverter.ToString(g.ToByteArray().Skip(4).Reverse().ToArray());
		}

		public static string TimeZoneIAnaToWindowsTimeZone(this string timeZone)
		{
			if (string.IsNullOrEmpty(timeZone))
            {
				return null;
			}

			if (!TZConvert.TryIanaToWindows(timeZone, out string winTimeZone))
            {
				return string.Empty;
			}

			return winTimeZone;
		}
	}
}
