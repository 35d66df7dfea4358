/*
 * Converts between Unix time and DateTime. Seconds since the UTC epoch become a local DateTime,
 * and a DateTime becomes Unix milliseconds through BouncyCastle's DateTimeUtilities.
 */
namespace Common.Util {
    using System;
    using System.Runtime.CompilerServices;
    using Org.BouncyCastle.Utilities.Date;



    public static class DateTimeExtensions {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static DateTime DateTimeFromUtcSeconds(in ulong seconds) {
            // For example, 86400 is one day past the epoch, then shifted into the machine's local
            // time zone.
            return UNIX_EPOCH.AddSeconds(seconds).ToLocalTime();
        }



        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static long ToUnixMs(this DateTime dateTime) {
            return DateTimeUtilities.DateTimeToUnixMs(dateTime);
        }



        private static readonly DateTime UNIX_EPOCH = new DateTime(1970 , 1 , 1 , 0 , 0 , 0 , DateTimeKind.Utc);
    }
}
