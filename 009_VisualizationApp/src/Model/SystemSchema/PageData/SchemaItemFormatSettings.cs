/*
 * Keeps one set of formatting options for a schema item: an enabled flag, a font color as a hex
 * string, flashing, and a threshold, tagged with a fixed kind. Each setter compares against the
 * current value first and raises OnFormatSettingChanged only on an actual change. Color strings
 * are validated and normalized by EnsureColorHexString on the way in. Settings of the Default kind
 * are forced enabled and refuse to be disabled.
 */
using System;
using System.Globalization;
using System.Text;
using Visualization.App.Model.TrendSystem.Config.Util;

namespace Visualization.App.Model.SystemSchema.PageData
{
    class SchemaItemFormatSettings : ICloneable
    {
        /// <summary>
        /// SetThreshold treats values closer than this as equal, so 1.0 followed by 1.0000005
        /// raises no event.
        /// </summary>
        private const double THRESHOLD_COMPARISON_TOLERANCE = 0.000001; // to account for floating point imprecision

        public SchemaItemFormatSettings(FormatSettingsKind formatSettingsKind)
        {
            FormatSettingsKind = formatSettingsKind;

            // The default color is assigned directly, skipping validation; it contains no letters,
            // so it already has the upper-case form that SetColor compares against.
            ColorHex = DEFAULT_FONT_COLOR_HEX;

            // Non-default kinds start disabled because IsEnabled keeps its false default;
            // Threshold starts at 0.
            if (formatSettingsKind == FormatSettingsKind.Default)
                IsEnabled = true;
        }

        public SchemaItemFormatSettings(FormatSettingsKind formatSettingsKind,
                                        bool               isEnabled,
                                        string             colorHex,
                                        bool               isFlashingEnabled,
                                        double             threshold)
        {
            FormatSettingsKind = formatSettingsKind;
            Threshold          = threshold;

            IsEnabled = isEnabled;
            ColorHex  = EnsureColorHexString(colorHex);

            IsFlashingEnabled = isFlashingEnabled;

            // Overrides the isEnabled argument, so a Default setting created with isEnabled false
            // still comes out enabled.
            if (formatSettingsKind == FormatSettingsKind.Default)
                IsEnabled = true;
        }

        #region --- Interaction ---

        public void Enable(bool enable)
        {
            if (IsEnabled == enable) return;

            // Default settings are always enabled, so Enable(false) on them always reaches this
            // throw.
            if (!enable && FormatSettingsKind == FormatSettingsKind.Default)
                throw new InvalidOperationException($"Default format settings cannot be disabled!");

            IsEnabled = enable;
            OnFormatSettingChanged?.Invoke();
        }

        public void EnableFlashing(bool enable)
        {
            if (IsFlashingEnabled == enable) return;

            IsFlashingEnabled = enable;
            OnFormatSettingChanged?.Invoke();
        }

        public void SetColor(string colorHex)
        {
            // Normalizing before the comparison makes "#abcdef" and "#ABCDEF" count as the same
            // color, so no event is raised; invalid input throws before any state changes.
            colorHex = EnsureColorHexString(colorHex);
            if (ColorHex == colorHex) return;

            ColorHex = colorHex;
            OnFormatSettingChanged?.Invoke();
        }

        public void SetThreshold(double threshold)
        {
            if (Math.Abs(Threshold - threshold) < THRESHOLD_COMPARISON_TOLERANCE) return;

            Threshold = threshold;
            OnFormatSettingChanged?.Invoke();
        }

        #endregion ----------------

        #region --- Properties ---

        public FormatSettingsKind FormatSettingsKind { get; }
        public bool IsEnabled { get; private set; }
        public string ColorHex { get; private set; }
        public bool IsFlashingEnabled { get; private set; }
        public double Threshold { get; private set; }

        #endregion ------------------

        public event Action OnFormatSettingChanged;

        public const string DEFAULT_FONT_COLOR_HEX = "#222222";

        private static string EnsureColorHexString(string hexString)
        {
            if (string.IsNullOrWhiteSpace(hexString))
                throw new ArgumentException("The provided color hex string was null or empty!", nameof(hexString));

            if (!GraphColorUtil.IsHexColorString(hexString))
                throw new ArgumentException("The provided value does not match a color hex string!", nameof(hexString));

            // Produces the canonical stored form, e.g. "#a1b2c3" becomes "#A1B2C3".
            return hexString.Trim().ToUpperInvariant();
        }


        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(SchemaItemFormatSettings)}").AppendLine(" { ");
            sb.Append($"{nameof(FormatSettingsKind)}").Append('=').AppendLine(FormatSettingsKind.ToString());
            // Invariant culture keeps '.' as the decimal separator regardless of the user's
            // locale.
            sb.Append($"{nameof(Threshold)}").Append('=').AppendLine(Threshold.ToString(CultureInfo.InvariantCulture));
            sb.Append($"{nameof(IsEnabled)}").Append('=').AppendLine(IsEnabled.ToString());
            sb.Append($"{nameof(IsFlashingEnabled)}").Append('=').AppendLine(IsFlashingEnabled.ToString());
            sb.Append($"{nameof(ColorHex)}").Append('=').Append(ColorHex ?? string.Empty);
            sb.AppendLine(" }");
            return sb.ToString();
        }

        #region --- Implementation of ICloneable ---

        public object Clone()
        {
            // Passes through the validating constructor, so ColorHex is checked again; event
            // subscribers are not carried over to the copy.
            return new SchemaItemFormatSettings(FormatSettingsKind, IsEnabled, ColorHex, IsFlashingEnabled, Threshold);
        }

        #endregion --------------------------------
    }
}
