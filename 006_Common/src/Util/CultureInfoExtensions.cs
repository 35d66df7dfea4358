/*
 * Tells whether a culture's short time pattern has no AM/PM designator by counting 't' characters:
 * "h:mm tt" has two and gives false, "HH:mm" has none and gives true.
 */
namespace Common.Util {
    using System.Globalization;
    using System.Linq;
    using System.Runtime.CompilerServices;



    public static class CultureInfoExtensions {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool Is24HourCulture(this CultureInfo info) {
            // A null culture counts as 24-hour.
            if (info == null) {
                return true;
            }

            var designatorCount = info.DateTimeFormat.ShortTimePattern.Count(x => 't' == x);
            return designatorCount != 1 && designatorCount != 2;
        }
    }
}
