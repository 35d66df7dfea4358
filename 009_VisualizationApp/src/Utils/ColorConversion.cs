using System.Globalization;
using System.Windows.Media;

namespace Visualization.App.Utils
{
    /// <summary>
    /// Converts colours to and from the "#AARRGGBB" / "#RRGGBB" strings the settings store.
    /// </summary>
    internal static class ColorConversion
    {
        public static string ToHexString(Color color) => $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";

        /// <summary>
        /// A string that is no colour gives opaque black.
        /// </summary>
        public static Color SWMColorFromHtml(string html)
        {
            var hex = html?.Trim().TrimStart('#');
            if (hex == null || (hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value))
            {
                return Color.FromArgb(0xFF, 0x00, 0x00, 0x00);
            }

            byte alpha = hex.Length == 8 ? (byte)(value >> 24) : (byte)0xFF;
            return Color.FromArgb(alpha, (byte)(value >> 16), (byte)(value >> 8), (byte)value);
        }
    }
}
