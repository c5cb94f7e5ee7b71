/*
 * Converts between DateTime values and milliseconds since 1970-01-01 UTC.
 */
namespace Google.DataAPI.Photo.Atom {
    using System;

    internal static class TimeUtilities {
        private static DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static DateTime FromEpochBased(long milliseconds) {
            return Epoch.AddMilliseconds(milliseconds);
        }

        public static long ToEpochBased(DateTime time) {
            // Local or unspecified times are shifted to UTC first, and the cast drops fractional
            // milliseconds by truncating toward zero.
            long milliseconds = (long)(time.ToUniversalTime() - Epoch).TotalMilliseconds;
            return milliseconds;
        }
    }
}
