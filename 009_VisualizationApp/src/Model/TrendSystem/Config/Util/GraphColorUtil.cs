using System.Text.RegularExpressions;

namespace Visualization.App.Model.TrendSystem.Config.Util
{
    internal static class GraphColorUtil
    {
        private static readonly Regex HEX_COLOR = new Regex("^#([0-9a-fA-F]{6}|[0-9a-fA-F]{8})$", RegexOptions.Compiled);

        /// <summary>
        /// True for "#RRGGBB" and "#AARRGGBB", surrounding blanks allowed.
        /// </summary>
        public static bool IsHexColorString(string value) => value != null && HEX_COLOR.IsMatch(value.Trim());
    }
}
