using System;
using System.Globalization;

namespace Unity.Licensing.Infrastructure
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// ISO-8601 text in UTC, e.g. 2024-01-31T12:00:00.000Z. An unspecified kind is taken as UTC.
        /// </summary>
        public static string ToIso(this DateTime value)
        {
            return AsUtc(value).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Local time for display to the user.
        /// </summary>
        public static string ToDisplayLocal(this DateTime value)
        {
            return AsUtc(value).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Milliseconds since the Unix epoch; an unspecified kind is taken as UTC
        /// (1970-01-01T00:00:01Z gives 1000).
        /// </summary>
        public static long ToUnixTimeMilliseconds(this DateTime value)
        {
            return new DateTimeOffset(AsUtc(value)).ToUnixTimeMilliseconds();
        }

        static DateTime AsUtc(DateTime value)
        {
            switch (value.Kind)
            {
                case DateTimeKind.Local:
                    return value.ToUniversalTime();
                case DateTimeKind.Unspecified:
                    return DateTime.SpecifyKind(value, DateTimeKind.Utc);
                default:
                    return value;
            }
        }
    }
}
