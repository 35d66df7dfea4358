/*
 * Turns process values, trend samples and durations into display text, and process values into
 * plain numbers or booleans. The public ToString and ToStringWithUnit wrap a private dispatcher.
 * It switches first on the runtime value type and then, inside each ConvertToString overload, on
 * the descriptor type; a pairing that isn't recognized yields UNDEFINED_VALUE. Exceptions from
 * that chain are logged by the wrappers and become UNDEFINED_VALUE. Localized words and unit texts
 * come from two shared singletons, looked up lazily on first use. Duration formatting hands a
 * shrinking TimeSpan and one StringBuilder through the Append helpers, from years down to
 * microseconds, stopping at the requested smallest unit.
 */
#region

using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Communication.Common.Caching;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Descriptor;
using Communication.Plugin;
using GalaSoft.MvvmLight.Ioc;
using Logging;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.TrendSystem;
using Visualization.App.Model.TrendSystem.Service.Data;
using Model = Visualization.App.Model;

#endregion

namespace Visualization.App.Utils
{
    /// <summary>Provides methods for converting procedure values to their string representation.</summary>
    internal static class ValueConversionUtil
    {
        #region Constants

        /// <summary>
        /// Placeholder returned whenever a value can't be shown. The ManualFloatValue overload
        /// detects a failed float conversion by comparing its result ordinally with this exact
        /// text, so it must never equal a real formatted number.
        /// </summary>
        public const string UNDEFINED_VALUE = "---";

        /// <summary>
        /// The N format adds group separators and fixed decimals; for example, 1234.5 becomes
        /// "1,234.50" under en-US.
        /// </summary>
        private const string TREND_NUMERIC_VALUE_FORMAT_STRING = "N2";
        /// <summary>
        /// Combines the rounded integer and the option text of a trend sample; for example, 3 and
        /// "Open" give "3 – Open". It is always formatted with the invariant culture.
        /// </summary>
        private const string TREND_STRING_VALUE_FORMAT = "{0} – {1}";

        /// <summary>
        /// Trend samples inside the closed band from -0.01 to 0.01 count as false or off, and
        /// anything outside it counts as true or on. So 0.005 shows Off, while 0.02 and -0.5 both
        /// show On.
        /// </summary>
        private const float TREND_BINARY_VALUE_FALSE_LOW = -0.01f;
        private const float TREND_BINARY_VALUE_FALSE_HIGH = 0.01f;

        #endregion

        #region Fields

        /// <summary>
        /// Lazy defers the container lookup until a localized string is first needed. The language
        /// manager therefore only has to be registered before the first conversion that uses it,
        /// not when this class is first touched. The default Lazy constructor runs the factory
        /// once, even under concurrent first access.
        /// </summary>
        private static readonly Lazy<ILanguageManager> LANGUAGE_MANAGER_LAZY = new Lazy<ILanguageManager>(
            () => SimpleIoc.Default.GetInstance<ILanguageManager>()
        );

        /// <summary>
        /// Same deferral for the view localization singleton, which supplies the Yes/No, On/Off and
        /// unit words and the UI culture for trend text.
        /// </summary>
        private static readonly Lazy<ViewLocalizationManager> VIEW_LOCALIZATION_MANAGER_LAZY = new Lazy<ViewLocalizationManager>(
            () => ViewLocalizationManager.Instance
        );

        #endregion

        #region Properties

        private static ILanguageManager LanguageManager => LANGUAGE_MANAGER_LAZY.Value;

        private static ViewLocalizationManager ViewLocalizationManager => VIEW_LOCALIZATION_MANAGER_LAZY.Value;

        #endregion

        #region Methods

        /// <summary>
        /// Formats without a unit. No exception escapes: anything thrown by the dispatcher or an
        /// overload is logged and turned into UNDEFINED_VALUE.
        /// </summary>
        public static string ToString(in ValueAndDescriptor valueAndDescriptor, CultureInfo culture)
        {
            try
            {
                var includeUnit = false;

                return ToString(in valueAndDescriptor, in includeUnit, culture);
            }
            catch (Exception exception)
            {
                Logger.Default().Error("Failed to convert value to string.", exception);

                return UNDEFINED_VALUE;
            }
        }

        /// <summary>
        /// Same as ToString, but numeric, string and time values get their localized unit text
        /// appended when the descriptor has one that resolves to non-empty text.
        /// </summary>
        public static string ToStringWithUnit(in ValueAndDescriptor valueAndDescriptor, CultureInfo culture)
        {
            try
            {
                var includeUnit = true;

                return ToString(in valueAndDescriptor, in includeUnit, culture);
            }
            catch (Exception exception)
            {
                Logger.Default().Error("Failed to convert value to string with unit.", exception);

                return UNDEFINED_VALUE;
            }
        }

        /// <summary>
        /// Returns only the localized unit text. It returns an empty string when the wrapper,
        /// descriptor or unit id is null, when GetString skips the lookup for a default cache key,
        /// or when the lookup throws.
        /// </summary>
        public static string ToUnitString(in ValueAndDescriptor valueAndDescriptor)
        {
            // One null-conditional chain covers a null wrapper, a null descriptor and a null unit
            // id, so the try block below can dereference all three.
            if (valueAndDescriptor?.ValueDescriptor?.UnitTextId == null) return string.Empty;

            try
            {
                var unitTextId = valueAndDescriptor.ValueDescriptor.UnitTextId;
                var cacheKey = valueAndDescriptor.ConnectionCacheKey;
                return GetString(in unitTextId, in cacheKey);
            }
            catch (Exception exception)
            {
                Logger.Default().Error("Failed to get unit string.", exception);

                return string.Empty;
            }
        }

        /// <summary>
        /// Extracts a double according to the value's runtime type. It returns false with NaN for
        /// null, for unsupported types, for unparsable strings and for any exception, so a caller
        /// that ignores the result still gets a non-number. Cases are tested from top to bottom,
        /// and the manual-mode cases sit above their plain counterparts; if they were reordered, a
        /// value matching both would take the plain branch and ignore ManualValue.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "Switch statement checking multiple different types in order to get value.")]
        public static bool TryConvertToNumericValue(in IValue value, out double numericValue)
        {
            if (value == null)
            {
                numericValue = double.NaN;

                return false;
            }

            try
            {
                switch (value)
                {
                    case AnalogOutputValue analogOutputValue:
                        numericValue = analogOutputValue.Value;
                        break;
                    case BooleanValue booleanValue:
                        numericValue = Convert.ToDouble(booleanValue.Value);
                        break;
                    case DigitalValue digitalValue:
                        (var digitalBoolValue, _) = digitalValue.Value;
                        numericValue = Convert.ToDouble(digitalBoolValue);
                        break;
                    case ManualFloatValue manualFloatValue:
                        // In Manual mode the manually entered value is reported; in any other mode
                        // the live value is reported.
                        numericValue = manualFloatValue.Mode == ValueMode.Manual
                            ? manualFloatValue.ManualValue
                            : manualFloatValue.Value;
                        break;
                    case FloatValue floatValue:
                        numericValue = floatValue.Value;
                        break;
                    case IntValue intValue:
                        numericValue = Convert.ToDouble(intValue.Value);
                        break;
                    case IntStringPairValue intStringPairValue:
                        numericValue = Convert.ToDouble(intStringPairValue.IntegerValue);
                        break;
                    case ManualOperationValue manualOpValue:
                        numericValue = Convert.ToDouble(manualOpValue.Value);
                        break;
                    case StringValue stringValue:
                    {
                        var stringNumericValue = stringValue.Value;
                        // Whitespace-only or empty text is rejected before parsing. Parsing uses
                        // the invariant culture with Float and AllowThousands, so "1,234.5" gives
                        // 1234.5 whatever the UI culture, and exponent forms like "1e3" are
                        // accepted.
                        if (!string.IsNullOrWhiteSpace(stringNumericValue)
                            && double.TryParse(stringNumericValue, NumberStyles.Float | NumberStyles.AllowThousands,
                                CultureInfo.InvariantCulture, out var parsedDoubleValue))
                        {
                            numericValue = parsedDoubleValue;
                            // Returns directly because the shared return true after the switch is
                            // only for cases that break; the failure path below must return false
                            // itself.
                            return true;
                        }

                        numericValue = double.NaN;
                        return false;
                    }

                    case PointOfTimeValue pointOfTimeValue:
                        // The stored minute count is returned unchanged, since the time formatter
                        // below reads it with FromMinutes. For example, 90 stands for 01:30.
                        numericValue = pointOfTimeValue.Value;
                        break;
                    case ManualStringSelectionValue stringSelectionValue:
                    {
                        var mode = stringSelectionValue.Mode;
                        // The selection index in effect, ManualValue in Manual mode and otherwise
                        // Value, is reported as a number.
                        numericValue = Convert.ToDouble(mode == ValueMode.Manual
                            ? stringSelectionValue.ManualValue
                            : stringSelectionValue.Value);
                        break;
                    }

                    case StringSelectionValue stringSelectionValue:
                        numericValue = Convert.ToDouble(stringSelectionValue.Value);
                        break;
                    // Module configurations and time schedules have no single scalar, so they fail
                    // alongside unknown types.
                    case ModuleConfigurationValue _:
                    case TimeScheduleValue _:
                    default:
                        numericValue = double.NaN;
                        return false;
                }

                // Reached only by cases that break; every case that cannot produce a number has
                // already returned false.
                return true;
            }
            catch (Exception exception)
            {
                // Any exception thrown while reading or converting the value is logged and
                // reported as failure with NaN.
                Logger.Default().Error("Failed to convert value to numeric value.", exception);

                numericValue = double.NaN;
                return false;
            }
        }

        /// <summary>
        /// Extracts a bool according to the value's runtime type, returning false with false for
        /// null, unsupported types and exceptions. Numeric types go through Convert.ToBoolean,
        /// which is true for any non-zero number: 0.001 and NaN give true, and only exactly 0 gives
        /// false. Unlike TryConvertToNumericValue, analog outputs, time points and selections are
        /// rejected rather than interpreted.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "Switch statement checking multiple different types in order to get value.")]
        public static bool TryConvertToBooleanValue(in IValue value, out bool boolValue)
        {
            if (value == null)
            {
                boolValue = false;
                return false;
            }

            try
            {
                switch (value)
                {
                    case BooleanValue booleanValue:
                        boolValue = booleanValue.Value;
                        break;
                    case DigitalValue digitalValue:
                        (var digitalBoolValue, _) = digitalValue.Value;
                        boolValue = digitalBoolValue;
                        break;
                    case ManualFloatValue manualFloatValue:
                        // In Manual mode the manual value decides, otherwise the live value;
                        // either way only zero maps to false.
                        boolValue = Convert.ToBoolean(manualFloatValue.Mode == ValueMode.Manual
                            ? manualFloatValue.ManualValue
                            : manualFloatValue.Value);
                        break;
                    case FloatValue floatValue:
                        boolValue = Convert.ToBoolean(floatValue.Value);
                        break;
                    case IntValue intValue:
                        boolValue = Convert.ToBoolean(intValue.Value);
                        break;
                    case IntStringPairValue intStringPairValue:
                        boolValue = Convert.ToBoolean(intStringPairValue.IntegerValue);
                        break;
                    case ManualOperationValue manualOpValue:
                        boolValue = manualOpValue.Value;
                        break;
                    case StringValue stringValue:
                    {
                        var boolString = stringValue.Value;
                        if (!string.IsNullOrEmpty(boolString))
                        {
                            // Ordinal, case-insensitive comparison against the framework's "True"
                            // and "False" literals. "TRUE" and "false" succeed, while "1", "yes"
                            // or text with surrounding spaces fall through to failure.
                            if (boolString.Equals(bool.TrueString, StringComparison.OrdinalIgnoreCase))
                            {
                                boolValue = true;
                                return true;
                            }

                            if (boolString.Equals(bool.FalseString, StringComparison.OrdinalIgnoreCase))
                            {
                                boolValue = false;
                                return true;
                            }
                        }

                        boolValue = false;
                        return false;
                    }

                    // These types are listed explicitly next to default to show they are
                    // deliberately refused.
                    case AnalogOutputValue _:
                    case ModuleConfigurationValue _:
                    case TimeScheduleValue _:
                    case PointOfTimeValue _:
                    case ManualStringSelectionValue _:
                    case StringSelectionValue _:
                    default:
                        boolValue = false;
                        return false;
                }

                return true;
            }
            catch (Exception exception)
            {
                Logger.Default().Error("Failed to convert value to boolean value.", exception);

                boolValue = false;
                return false;
            }
        }

        /// <summary>
        /// Linearly maps an absolute value onto a percentage, where valueAt0 is 0 % and valueAt100
        /// is 100 %, then adds the offset. For example, 25 on a 0..50 range with a 10 % offset
        /// gives 25 / 50 * 100 + 10 = 60. Results are not clamped: 75 on the same range gives 150
        /// before the offset. NaN input returns NaN.
        /// </summary>
        public static float ToPercentageValue(
            in double absoluteValue,
            in double valueAt0,
            in double valueAt100,
            in double offsetInPercent = 0)
        {
            if (double.IsNaN(absoluteValue))
            {
                return float.NaN;
            }

            var divider = valueAt100 - valueAt0;
            // An empty or inverted range, where valueAt100 is not above valueAt0, would divide by
            // zero or flip the scale, so it yields 0 instead.
            if (divider > 0)
            {
                return Convert.ToSingle((absoluteValue - valueAt0) / divider * 100 + offsetInPercent);
            }

            return 0;
        }

        /// <summary>
        /// Inverse of ToPercentageValue: the offset is removed first, then the fraction is scaled
        /// onto the range. For example, 60 % with a 10 % offset on 0..50 gives (60 - 10) / 100 * 50
        /// + 0 = 25. NaN input returns NaN, and an empty or inverted range returns 0.
        /// </summary>
        public static float ToAbsoluteValue(
            in double percentValue,
            in double valueAt0,
            in double valueAt100,
            in double offsetInPercent = 0)
        {
            if (double.IsNaN(percentValue))
            {
                return float.NaN;
            }

            var divider = valueAt100 - valueAt0;
            var percentageValueWithoutOffset = (percentValue - offsetInPercent) / 100;
            if (divider > 0)
            {
                return Convert.ToSingle(percentageValueWithoutOffset * divider + valueAt0);
            }

            return 0;
        }

        /// <summary>
        /// Formats one trend sample according to the trend line's value type, always in the UI
        /// culture of the view localization manager. A null line, an undefined or NaN sample, an
        /// unknown type or an exception all give an empty string, not the placeholder, so chart
        /// labels stay blank.
        /// </summary>
        public static string ToString(in ITrendLine trendLine, in TrendLineValue trendValue)
        {
            if (trendLine == null)
            {
                Logger.Default().Error("Failed to convert trend value to string (trend line was null).");

                return string.Empty;
            }

            if (trendValue == TrendLineValue.UNDEFINED || double.IsNaN(trendValue.Value)) return string.Empty;

            try
            {
                switch (trendLine.ValueType)
                {
                    case ITrendLine.Type.Numeric:
                        // For example, 1234.567 shows as "1,234.57" under an en-US UI culture.
                        return trendValue.Value.ToString(TREND_NUMERIC_VALUE_FORMAT_STRING,
                            ViewLocalizationManager.UiCulture);
                    case ITrendLine.Type.Digital:
                        // Uses the tolerance band so that interpolated or slightly noisy samples
                        // near zero still read as Off.
                        return trendValue.Value > TREND_BINARY_VALUE_FALSE_HIGH
                               || trendValue.Value < TREND_BINARY_VALUE_FALSE_LOW
                            ? ViewLocalizationManager.TXT_ON
                            : ViewLocalizationManager.TXT_OFF;
                    case ITrendLine.Type.Boolean:
                        return trendValue.Value > TREND_BINARY_VALUE_FALSE_HIGH
                               || trendValue.Value < TREND_BINARY_VALUE_FALSE_LOW
                            ? ViewLocalizationManager.TXT_YES
                            : ViewLocalizationManager.TXT_NO;
                    case ITrendLine.Type.StringList:
                        // The as-cast yields null for a line that isn't a string-list line; the
                        // helper logs that and returns an empty string.
                        return ToStringTrendValueStringList(in trendValue, trendLine as IStringListTrendLine);
                    case ITrendLine.Type.IntStringPair:
                        return ToStringTrendValueIntStringPair(in trendValue);
                    default:
                        // Logged as Fatal because a value type without a branch here means the
                        // switch no longer covers the enum.
                        Logger.Default().Fatal("Failed to convert trend value to string (type not implemented).");
                        return string.Empty;
                }
            }
            catch (Exception exception)
            {
                Logger.Default().Error("Failed to convert trend value to string.", exception);

                return string.Empty;
            }
        }

        /// <summary>
        /// Central dispatcher behind both public ToString variants. Exceptions are not caught here;
        /// they propagate to the public wrappers, which log them.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static string ToString(in ValueAndDescriptor valueAndDescriptor, in bool doIncludeUnit,
            CultureInfo culture)
        {
            // A missing value or descriptor can't be paired, so it shows the placeholder.
            if (valueAndDescriptor?.Value == null || valueAndDescriptor.ValueDescriptor == null) return UNDEFINED_VALUE;

            // Grouping entries carry no displayable value, so they render blank rather than as the
            // placeholder.
            if (valueAndDescriptor.ValueDescriptor.ValueCategory == ValueCategory.GroupingEntry) return string.Empty;

            if (culture == null)
            {
                // Without a culture, the application-wide default UI culture is preferred when one
                // is set; otherwise the calling thread's UI culture is used.
                culture = CultureInfo.DefaultThreadCurrentUICulture ?? CultureInfo.CurrentUICulture;
            }

            // Cases are matched from top to bottom, and the manual-mode cases come before
            // FloatValue and StringSelectionValue. When adding a type that derives from another
            // listed type, place it above its base, or the base case will take it. Each overload
            // then checks the descriptor and returns the placeholder for pairings it doesn't know.
            switch (valueAndDescriptor.Value)
            {
                case AnalogOutputValue analogOutputValue:
                    return ConvertToString(in analogOutputValue, in valueAndDescriptor, doIncludeUnit, culture);
                case BooleanValue booleanValue:
                    return ConvertToString(in booleanValue, in valueAndDescriptor);
                case DigitalValue digitalValue:
                    return ConvertToString(in digitalValue, in valueAndDescriptor);
                case ManualFloatValue manualFloatValue:
                    return ConvertToString(in manualFloatValue, in valueAndDescriptor, doIncludeUnit, culture);
                case FloatValue floatValue:
                    return ConvertToString(in floatValue, in valueAndDescriptor, doIncludeUnit, culture);
                case IntValue intValue:
                    return ConvertToString(in intValue, in valueAndDescriptor, doIncludeUnit, culture);
                case ManualStringSelectionValue stringSelectionValue:
                    return ConvertToString(in stringSelectionValue, in valueAndDescriptor);
                case StringSelectionValue stringSelectionValue:
                    return ConvertToString(in stringSelectionValue, in valueAndDescriptor);
                case IntTupleValue intStringPairValue:
                    return ConvertToString(in intStringPairValue, in valueAndDescriptor);
                case IntStringPairValue intStringPairValue:
                    return ConvertToString(in intStringPairValue, in valueAndDescriptor);
                case ManualOperationValue manualOpValue:
                    return ConvertToString(in manualOpValue, in valueAndDescriptor);
                case ModuleConfigurationValue moduleConfigValue:
                    return ConvertToString(in moduleConfigValue, in valueAndDescriptor);
                case TextValue textValue:
                    return ConvertToString(in textValue, in valueAndDescriptor);
                case StringValue stringValue:
                    // String values need no culture because their text is shown as stored.
                    return ConvertToString(in stringValue, in valueAndDescriptor, doIncludeUnit);
                case PointOfTimeValue pointOfTimeValue:
                    return ConvertToString(in pointOfTimeValue, in valueAndDescriptor, doIncludeUnit, culture);
                case DateTimeValue dateTimeValue:
                    // Date-time values ignore the unit flag; the descriptor type alone decides
                    // whether they are shown.
                    return ConvertToString(in dateTimeValue, in valueAndDescriptor, culture);
                default:
                    return UNDEFINED_VALUE;
            }
        }

        /// <summary>
        /// Shows an analog output as a mode letter, the value in the given culture, and optionally
        /// the unit. For example, Manual mode, 42 and unit "%" give "M 42 %". The number uses the
        /// value type's default ToString, without a decimals setting. Only analog output and string
        /// descriptors are accepted; any other descriptor gives the placeholder.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "Two levels of switch statements checking descriptor and value.")]
        private static string ConvertToString(in AnalogOutputValue analogOutputValue,
            in ValueAndDescriptor valueAndDescriptor, in bool doIncludeUnit, in CultureInfo culture)
        {
            switch (valueAndDescriptor.ValueDescriptor)
            {
                case AnalogOutputValueDescriptor _:
                case StringValueDescriptor _:
                    // The marker is always followed by a space in the output. For a mode other
                    // than Automatic or Manual, the text therefore starts with a space.
                    var valueModeSpecifier = analogOutputValue.ValueMode switch
                    {
                        ValueMode.Automatic => "A",
                        ValueMode.Manual => "M",
                        _ => string.Empty
                    };

                    if (doIncludeUnit)
                    {
                        var unitTextId = valueAndDescriptor.ValueDescriptor.UnitTextId;
                        var cacheKey = valueAndDescriptor.ConnectionCacheKey;
                        var unitString = GetString(in unitTextId, in cacheKey);
                        // When the unit text is empty, the form without a trailing space and unit
                        // is used.
                        if (unitString.Length > 0)
                        {
                            return
                                $"{valueModeSpecifier} {analogOutputValue.Value.ToString(culture)} {unitString}";
                        }
                    }

                    return $"{valueModeSpecifier} {analogOutputValue.Value.ToString(culture)}";
                default:
                    return UNDEFINED_VALUE;
            }
        }

        /// <summary>
        /// The descriptor decides the wording of a boolean. Boolean and string descriptors give
        /// Yes/No, and digital descriptors give On/Off. For string-selection descriptors, false and
        /// true are used as option indexes 0 and 1 and the option's localized text is returned.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "Two levels of switch statements checking descriptor and value.")]
        private static string ConvertToString(in BooleanValue booleanValue, in ValueAndDescriptor valueAndDescriptor)
        {
            var boolValue = booleanValue.Value;

            switch (valueAndDescriptor.ValueDescriptor)
            {
                case BooleanValueDescriptor _:
                case StringValueDescriptor _:
                    return boolValue ? ViewLocalizationManager.TXT_YES : ViewLocalizationManager.TXT_NO;
                case DigitalValueDescriptor _:
                    return boolValue ? ViewLocalizationManager.TXT_ON : ViewLocalizationManager.TXT_OFF;
                case StringSelectionValueDescriptor stringSelectValueDescriptor:
                {
                    // Convert.ToInt32 on a bool gives 1 for true and 0 for false, which become the
                    // option keys.
                    var boolIntValue = Convert.ToInt32(boolValue, CultureInfo.InvariantCulture);
                    var possibleValues = stringSelectValueDescriptor.PossibleValues;

                    // A missing option table or index yields the placeholder here without a
                    // warning, unlike the other selection paths.
                    return possibleValues != null && possibleValues.TryGetValue(boolIntValue, out var txtResource)
                        ? LanguageManager.GetString(txtResource.TextId, valueAndDescriptor.ConnectionCacheKey)
                        : UNDEFINED_VALUE;
                }

                default:
                    return UNDEFINED_VALUE;
            }
        }

        /// <summary>
        /// Shows a digital state as On/Off text preceded by "A " or "M " for the mode. Because the
        /// space belongs to the marker here, a mode that is neither Automatic nor Manual gives just
        /// the state text, with no leading space. Only digital and string descriptors are accepted.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "Two levels of switch statements checking descriptor and value.")]
        private static string ConvertToString(in DigitalValue digitalValue, in ValueAndDescriptor valueAndDescriptor)
        {
            switch (valueAndDescriptor.ValueDescriptor)
            {
                case DigitalValueDescriptor _:
                case StringValueDescriptor _:
                    (var boolValue, var valueMode) = digitalValue.Value;
                    var valueString = boolValue ? ViewLocalizationManager.TXT_ON : ViewLocalizationManager.TXT_OFF;
                    var valueModeSpecifier = valueMode switch
                    {
                        ValueMode.Automatic => "A ",
                        ValueMode.Manual => "M ",
                        _ => string.Empty
                    };

                    return $"{valueModeSpecifier}{valueString}";
                default:
                    return UNDEFINED_VALUE;
            }
        }

        /// <summary>
        /// Prefixes the FloatValue formatting of the same object with "A " or "M ". The placeholder
        /// is passed through unchanged, so a failed conversion never shows as "A ---". Descriptor
        /// checks, decimals and unit handling all come from the FloatValue overload.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "Two levels of switch statements checking descriptor and value.")]
        private static string ConvertToString(in ManualFloatValue manualFloatValue,
            in ValueAndDescriptor valueAndDescriptor, in bool doIncludeUnit, in CultureInfo culture)
        {
            var valueModeSpecifier = manualFloatValue.Mode switch
            {
                ValueMode.Automatic => "A ",
                ValueMode.Manual => "M ",
                _ => string.Empty
            };

            // Viewing the value as a FloatValue sends it to the float overload, so the
            // descriptor's decimal setting applies.
            FloatValue floatValue = manualFloatValue;
            var valueString = ConvertToString(in floatValue, in valueAndDescriptor, in doIncludeUnit, in culture);
            return string.Equals(UNDEFINED_VALUE, valueString, StringComparison.Ordinal)
                ? UNDEFINED_VALUE
                : $"{valueModeSpecifier}{valueString}";
        }

        /// <summary>
        /// Formats a float with a fixed number of decimals. The count comes from
        /// FloatValueDescriptor.Decimals, or from the value's own DecimalsAccuracy when the
        /// descriptor is an int or string descriptor. Negative counts become 0 and the count is
        /// capped at 15. The value is rounded to that count and then formatted with N. For example,
        /// 3.14159 at 2 decimals gives "3.14", or "3.14 V" with unit V.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "Two levels of switch statements checking descriptor and value.")]
        private static string ConvertToString(in FloatValue floatValue, in ValueAndDescriptor valueAndDescriptor,
            in bool doIncludeUnit, in CultureInfo culture)
        {
            int decimalsAccuracy;
            switch (valueAndDescriptor.ValueDescriptor)
            {
                case FloatValueDescriptor floatValueDescriptor:
                    decimalsAccuracy = floatValueDescriptor.Decimals < 0 ? 0 : floatValueDescriptor.Decimals;
                    break;
                case IntValueDescriptor _:
                case StringValueDescriptor _:
                    decimalsAccuracy = floatValue.DecimalsAccuracy < 0 ? 0 : floatValue.DecimalsAccuracy;
                    break;
                default:
                    return UNDEFINED_VALUE;
            }

            // Math.Round accepts at most 15 fractional digits and throws above that, so larger
            // descriptor settings are capped here.
            if (decimalsAccuracy > 15)
            {
                decimalsAccuracy = 15;
            }

            var trendValue = floatValue.AsTrendValue;
            // Math.Round rounds midpoints to even by default, so 2.5 at 0 decimals becomes 2; the
            // result is then narrowed back to float.
            trendValue = (float)Math.Round(trendValue, decimalsAccuracy);
            // An N format with the decimals count also adds group separators; for example, N2
            // gives "1,234.50" under en-US.
            var numberFormatString = "N" + decimalsAccuracy;
            if (doIncludeUnit)
            {
                var unitTextId = valueAndDescriptor.ValueDescriptor.UnitTextId;
                var cacheKey = valueAndDescriptor.ConnectionCacheKey;
                var unitString = GetString(in unitTextId, in cacheKey);

                if (!string.IsNullOrEmpty(unitString))
                {
                    return $"{trendValue.ToString(numberFormatString, culture)} {unitString}";
                }
            }

            return trendValue.ToString(numberFormatString, culture);
        }

        /// <summary>
        /// Shows an integer according to whichever descriptor accompanies it. Int and string
        /// descriptors give N0 text, for example 12345 as "12,345" under en-US. Float, time, analog
        /// and selection descriptors reuse the matching overload by wrapping the integer in that
        /// value type. Digital, manual-operation and boolean descriptors treat any non-zero as On
        /// or Yes.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "Two levels of switch statements checking descriptor and value.")]
        private static string ConvertToString(in IntValue intValue, in ValueAndDescriptor valueAndDescriptor,
            in bool doIncludeUnit, in CultureInfo culture)
        {
            switch (valueAndDescriptor.ValueDescriptor)
            {
                case IntValueDescriptor _:
                case StringValueDescriptor _:
                    // Widened to double so the culture-aware N0 format with group separators can
                    // be applied.
                    double trendValue = intValue.Value;
                    var numberFormatString = "N0";
                    var valueString = trendValue.ToString(numberFormatString, culture);

                    if (doIncludeUnit)
                    {
                        var unitTextId = valueAndDescriptor.ValueDescriptor.UnitTextId;
                        var cacheKey = valueAndDescriptor.ConnectionCacheKey;
                        var unitString = GetString(in unitTextId, in cacheKey);

                        if (!string.IsNullOrEmpty(unitString))
                        {
                            return $"{valueString} {unitString}";
                        }
                    }

                    return valueString;
                case FloatValueDescriptor floatValueDescriptor:
                {
                    var floatTypeValue = Convert.ToSingle(intValue.Value);
                    // A FloatValue and a new descriptor pair are built so that the float overload
                    // reads the FloatValueDescriptor's decimals and unit.
                    var floatValue = new FloatValue(intValue.Id, intValue.Timestamp, floatTypeValue,
                        false);
                    var valueAndDescriptorWithFloatValue = new ValueAndDescriptor(floatValueDescriptor,
                        valueAndDescriptor.ConnectionCacheKey, floatValue);
                    return ConvertToString(in floatValue, in valueAndDescriptorWithFloatValue, in doIncludeUnit,
                        in culture);
                }

                case PointOfTimeValueDescriptor _:
                {
                    // The integer is taken as a minute count. The original descriptor pair can be
                    // reused because the time overload only checks the descriptor's type.
                    var timeValue = new PointOfTimeValue(intValue.Id, intValue.Timestamp, (int) intValue.Value,
                        intValue.IsEditable);
                    return ConvertToString(in timeValue, in valueAndDescriptor, in doIncludeUnit, in culture);
                }

                case DigitalValueDescriptor _:
                case ManualOperationValueDescriptor _:
                    // Any non-zero integer is On and only 0 is Off.
                    return Convert.ToBoolean(intValue.Value)
                        ? ViewLocalizationManager.TXT_ON
                        : ViewLocalizationManager.TXT_OFF;
                case BooleanValueDescriptor _:
                    return Convert.ToBoolean(intValue.Value)
                        ? ViewLocalizationManager.TXT_YES
                        : ViewLocalizationManager.TXT_NO;
                case StringSelectionValueDescriptor stringSelectionValueDescriptor:
                    var stringSelectionOption = Convert.ToInt32(intValue.Value);

                    var possibleValues = stringSelectionValueDescriptor.PossibleValues;

                    // The integer is used directly as the option key; a missing table or key is
                    // logged with the value id and index before the placeholder is returned.
                    if (possibleValues != null &&
                        possibleValues.TryGetValue(stringSelectionOption, out var txtResource))
                    {
                        return LanguageManager.GetString(txtResource.TextId, valueAndDescriptor.ConnectionCacheKey);
                    }

                    Logger.Default()
                        .Warn(string.Format(
                            "Tried to represent the value for a string selection value ({0}), but the associated option text (index {1}) was not available.",
                            intValue.Id, stringSelectionOption));
                    return UNDEFINED_VALUE;
                case AnalogOutputValueDescriptor analogOutputValueDescriptor:
                {
                    // The integer is wrapped as an analog output in Automatic mode, so the result
                    // always starts with "A "; for example, 7 gives "A 7".
                    var analogIntValue = Convert.ToInt32(intValue.Value);
                    var analogDescriptorValue = new AnalogOutputValue(intValue.Id, intValue.Timestamp, analogIntValue,
                        ValueMode.Automatic, false);
                    var valueAndDescriptorWithAnalogValue = new ValueAndDescriptor(analogOutputValueDescriptor,
                        valueAndDescriptor.ConnectionCacheKey, analogDescriptorValue);
                    return ConvertToString(in analogDescriptorValue, in valueAndDescriptorWithAnalogValue,
                        in doIncludeUnit, in culture);
                }

                default:
                    return UNDEFINED_VALUE;
            }
        }

        /// <summary>
        /// Looks up the selected option's localized text by its integer index. A missing option
        /// table or index is logged with the value id and index, and the placeholder is returned.
        /// Only string-selection descriptors are accepted.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "Two levels of switch statements checking descriptor and value.")]
        private static string ConvertToString(in StringSelectionValue stringSelectionValue,
            in ValueAndDescriptor valueAndDescriptor)
        {
            switch (valueAndDescriptor.ValueDescriptor)
            {
                case StringSelectionValueDescriptor stringSelectValueDescriptor:
                    var intValue = Convert.ToInt32(stringSelectionValue.Value);
                    var possibleValues = stringSelectValueDescriptor.PossibleValues;

                    if (possibleValues != null && possibleValues.TryGetValue(intValue, out var txtResource))
                    {
                        return LanguageManager.GetString(txtResource.TextId, valueAndDescriptor.ConnectionCacheKey);
                    }

                    Logger.Default()
                        .Warn(string.Format(
                            "Tried to represent the value for a string selection value ({0}), but the associated option text (index {1}) was not available.",
                            stringSelectionValue.Id, intValue));
                    return UNDEFINED_VALUE;
                default:
                    return UNDEFINED_VALUE;
            }
        }

        /// <summary>
        /// Like the plain selection overload, but the index is ManualValue in Manual mode and Value
        /// otherwise, and the text is prefixed with "A" or "M" and a space. For example, Manual
        /// mode with ManualValue 2, whose option text is "Closed", gives "M Closed". A mode that is
        /// neither Automatic nor Manual leaves a leading space.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "Two levels of switch statements checking descriptor and value.")]
        private static string ConvertToString(in ManualStringSelectionValue stringSelectionValue,
            in ValueAndDescriptor valueAndDescriptor)
        {
            switch (valueAndDescriptor.ValueDescriptor)
            {
                case StringSelectionValueDescriptor stringSelectValueDescriptor:
                    var modeMarker = stringSelectionValue.Mode switch
                    {
                        ValueMode.Automatic => "A",
                        ValueMode.Manual => "M",
                        _ => string.Empty
                    };

                    var intValue = Convert.ToInt32(stringSelectionValue.Mode == ValueMode.Manual
                        ? stringSelectionValue.ManualValue
                        : stringSelectionValue.Value);
                    var possibleValues = stringSelectValueDescriptor.PossibleValues;

                    if (possibleValues != null && possibleValues.TryGetValue(intValue, out var txtResource))
                    {
                        return
                            $"{modeMarker} {LanguageManager.GetString(txtResource.TextId, valueAndDescriptor.ConnectionCacheKey)}";
                    }

                    Logger.Default()
                        .Warn(string.Format(
                            "Tried to represent the value for a string selection value ({0}), but the associated option text (index {1}) was not available.",
                            stringSelectionValue.Id, intValue));
                    return UNDEFINED_VALUE;
                default:
                    return UNDEFINED_VALUE;
            }
        }

        /// <summary>
        /// Resolves both integers of the pair against the descriptor's first and second option
        /// tables and joins the two localized texts with a comma and a space. For example, indexes
        /// 1 and 3 whose texts are "Low" and "Fast" give "Low, Fast". If either index has no entry,
        /// the pair is logged and the placeholder is returned; partial text is never shown.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "Two levels of switch statements checking descriptor and value.")]
        private static string ConvertToString(in IntTupleValue intStringPairValue,
            in ValueAndDescriptor valueAndDescriptor)
        {
            switch (valueAndDescriptor.ValueDescriptor)
            {
                case DoubleStringSelectionValueDescriptor doubleValueDescriptor:
                    var possibleValuesFirst = doubleValueDescriptor.PossibleValues;
                    var possibleValuesSecond = doubleValueDescriptor.SecondPossibleValues;

                    (var firstValue, var secondValue) = intStringPairValue.Value;

                    if (possibleValuesFirst.TryGetValue(firstValue, out var txtResource1) &&
                        possibleValuesSecond.TryGetValue(secondValue, out var txtResource2))
                    {
                        var string1 = LanguageManager.GetString(txtResource1.TextId,
                            valueAndDescriptor.ConnectionCacheKey);
                        var string2 = LanguageManager.GetString(txtResource2.TextId,
                            valueAndDescriptor.ConnectionCacheKey);
                        
                        return string1 +", "+ string2;
                    }

                    Logger.Default()
                        .Warn(string.Format(
                            "Tried to represent the value for a double string selection value ({0}), but the associated option text (index {1} and {2}) was at least for one option not available.",
                            intStringPairValue.Id, firstValue, secondValue));
                    return UNDEFINED_VALUE;
                default:
                    return UNDEFINED_VALUE;
            }
        }

        /// <summary>
        /// Only the text half of the pair is displayed; the integer half is ignored here.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "Two levels of switch statements checking descriptor and value.")]
        private static string ConvertToString(in IntStringPairValue intStringPairValue,
            in ValueAndDescriptor valueAndDescriptor)
        {
            switch (valueAndDescriptor.ValueDescriptor)
            {
                case IntStringPairValueDescriptor _:
                    return intStringPairValue.StringValue;
                default:
                    return UNDEFINED_VALUE;
            }
        }

        /// <summary>
        /// Manual operations display their bool state as On/Off with digital, manual-operation or
        /// string descriptors.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "Two levels of switch statements checking descriptor and value.")]
        private static string ConvertToString(in ManualOperationValue manualOpValue,
            in ValueAndDescriptor valueAndDescriptor)
        {
            switch (valueAndDescriptor.ValueDescriptor)
            {
                case ManualOperationValueDescriptor _:
                case DigitalValueDescriptor _:
                case StringValueDescriptor _:
                    return manualOpValue.Value ? ViewLocalizationManager.TXT_ON : ViewLocalizationManager.TXT_OFF;
                default:
                    return UNDEFINED_VALUE;
            }
        }

        /// <summary>
        /// Shows the configuration's two integers joined by a literal dot, for example 2 and 7 as
        /// "2.7".
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "Two levels of switch statements checking descriptor and value.")]
        private static string ConvertToString(in ModuleConfigurationValue moduleConfigValue,
            in ValueAndDescriptor valueAndDescriptor)
        {
            switch (valueAndDescriptor.ValueDescriptor)
            {
                case ModuleConfigurationValueDescriptor _:
                case StringValueDescriptor _:
                    (int major, int minor) = moduleConfigValue.Value;
                    return $"{major}.{minor}";
                default:
                    return UNDEFINED_VALUE;
            }
        }

        /// <summary>
        /// Text values fall back in order: the value's own non-empty text, then the value's default
        /// text id, then the descriptor's default text id. If none of them is set, the result is an
        /// empty string rather than the placeholder.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "Two levels of switch statements checking descriptor and value.")]
        private static string ConvertToString(in TextValue textValue, in ValueAndDescriptor valueAndDescriptor)
        {
            switch (valueAndDescriptor.ValueDescriptor)
            {
                case TextValueDescriptor textValueDescriptor:
                    if (!string.IsNullOrEmpty(textValue.Value))
                    {
                        return textValue.Value;
                    }

                    if (!textValue.DefaultTextId.IsNullOrEmpty())
                    {
                        return LanguageManager.GetString(textValue.DefaultTextId, valueAndDescriptor.ConnectionCacheKey);
                    }

                    if (!textValueDescriptor.DefaultTextId.IsNullOrEmpty())
                    {
                        return LanguageManager.GetString(textValueDescriptor.DefaultTextId,
                            valueAndDescriptor.ConnectionCacheKey);
                    }

                    return string.Empty;
                default:
                    return UNDEFINED_VALUE;
            }
        }

        /// <summary>
        /// String values are shown as stored, with the unit appended after a space when one is
        /// requested and resolves to non-empty text. Only string descriptors are accepted.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "Two levels of switch statements checking descriptor and value.")]
        private static string ConvertToString(in StringValue stringValue, in ValueAndDescriptor valueAndDescriptor,
            in bool doIncludeUnit)
        {
            switch (valueAndDescriptor.ValueDescriptor)
            {
                case StringValueDescriptor _:
                    if (doIncludeUnit)
                    {
                        var unitTextId = valueAndDescriptor.ValueDescriptor.UnitTextId;
                        var cacheKey = valueAndDescriptor.ConnectionCacheKey;
                        var unitString = GetString(in unitTextId, in cacheKey);

                        if (unitString.Length > 0)
                        {
                            return $"{stringValue.Value} {unitString}";
                        }
                    }

                    return stringValue.Value;

                default:
                    return UNDEFINED_VALUE;
            }
        }

        /// <summary>
        /// Shows a minute count as a clock time in the culture's short time pattern. The pattern is
        /// filled in by text substitution instead of DateTime formatting, so counts of a day or
        /// more are not wrapped: 1500 minutes gives hour 25. For example, 810 minutes under the
        /// pattern "h:mm tt" gives "1:30 PM", and 545 minutes under "HH:mm" gives "09:05".
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "Two levels of switch statements checking descriptor and value.")]
        private static string ConvertToString(in PointOfTimeValue pointOfTimeValue,
            in ValueAndDescriptor valueAndDescriptor, in bool doIncludeUnit, in CultureInfo culture)
        {
            switch (valueAndDescriptor.ValueDescriptor)
            {
                case PointOfTimeValueDescriptor _:
                case IntValueDescriptor _:
                case StringValueDescriptor _:
                    var spannedTime = TimeSpan.FromMinutes(pointOfTimeValue.Value);
                    // Flooring the total hours keeps whole days inside the hour figure instead of
                    // dropping them as the Hours component would.
                    var hour = (int) Math.Floor(spannedTime.TotalHours);
                    var min = spannedTime.Minutes;
                    var isPM = hour >= 12;
                    // Converts to 12-hour form, where both 0 and 12 show as 12.
                    var hour12 = hour % 12 == 0 ? 12 : hour % 12;

                    var languageCulture = culture;
                    var dateTimeFormat = languageCulture.DateTimeFormat;
                    var shortTimePattern = dateTimeFormat.ShortTimePattern;
                    var timeSeparator = dateTimeFormat.TimeSeparator;
                    var amDesignator = dateTimeFormat.AMDesignator;
                    var pmDesignator = dateTimeFormat.PMDesignator;

                    var resultString = shortTimePattern;
                    // Only the first hour token found is replaced, and the longer token is tested
                    // first. Replacing "H" inside "HH" with 9 would otherwise produce "99".
                    if (resultString.Contains("HH", StringComparison.Ordinal))
                    {
                        resultString = resultString.Replace("HH", hour.ToString("D2", culture),
                            StringComparison.Ordinal);
                    }
                    else if (resultString.Contains("H", StringComparison.Ordinal))
                    {
                        resultString = resultString.Replace("H", hour.ToString(culture),
                            StringComparison.Ordinal);
                    }
                    else if (resultString.Contains("hh", StringComparison.Ordinal))
                    {
                        resultString = resultString.Replace("hh", hour12.ToString("D2", culture),
                            StringComparison.Ordinal);
                    }
                    else if (resultString.Contains("h", StringComparison.Ordinal))
                    {
                        resultString = resultString.Replace("h", hour12.ToString(culture),
                            StringComparison.Ordinal);
                    }

                    // Minutes follow the same longest-token-first rule as hours.
                    if (resultString.Contains("mm", StringComparison.Ordinal))
                    {
                        resultString = resultString.Replace("mm", min.ToString("D2", culture),
                            StringComparison.Ordinal);
                    }
                    else if (resultString.Contains("m", StringComparison.Ordinal))
                    {
                        resultString = resultString.Replace("m", min.ToString(culture),
                            StringComparison.Ordinal);
                    }

                    // A colon in the pattern is swapped for the culture's time separator; the
                    // digits inserted above contain no colon to disturb.
                    resultString = resultString.Replace(":", timeSeparator, StringComparison.Ordinal);

                    // AM/PM tokens are replaced last, after the digits are in place, so a letter
                    // inside an inserted designator can't be mistaken for a token. "tt" gets the
                    // full designator and a lone "t" gets its first character.
                    if (resultString.Contains("t", StringComparison.Ordinal))
                    {
                        var timeDesignator = isPM ? pmDesignator : amDesignator;

                        if (resultString.Contains("tt", StringComparison.Ordinal))
                        {
                            resultString = resultString.Replace("tt", timeDesignator,
                                StringComparison.Ordinal);
                        }
                        else
                        {
                            var singleDesignator = string.Empty;
                            // Cultures without AM/PM designators have empty strings, which would
                            // break Substring; the "t" token is then removed instead.
                            if (!string.IsNullOrEmpty(timeDesignator))
                            {
                                singleDesignator = timeDesignator.Substring(0, 1);
                            }

                            resultString = resultString.Replace("t", singleDesignator,
                                StringComparison.Ordinal);
                        }
                    }

                    if (doIncludeUnit)
                    {
                        // The localized format string receives the time text as its only argument.
                        return string.Format(culture,
                            ViewLocalizationManager.Instance.FORMAT_TIME_VALUE_WITH_UNIT,
                            resultString);
                    }

                    return resultString;
                default:
                    return UNDEFINED_VALUE;
            }
        }

        /// <summary>
        /// Converts the stored offset time to the machine's local time and formats it with the "G"
        /// pattern, the culture's short date plus long time. Only date-time descriptors are
        /// accepted.
        /// </summary>
        private static string ConvertToString(in DateTimeValue dateTimeValue,
            in ValueAndDescriptor valueAndDescriptor, in CultureInfo culture)
        {
            switch (valueAndDescriptor.ValueDescriptor)
            {
                case DateTimeValueDescriptor _:
                    var time = dateTimeValue.Value.LocalDateTime;
                    return time.ToString("G", culture);
                default:
                    return UNDEFINED_VALUE;
            }
        }

        /// <summary>
        /// Rounds the sample to an option index, resolves its text through the trend line, and
        /// formats both as "index – text". If the option can't be resolved, a warning is logged and
        /// the placeholder stands in for the text.
        /// </summary>
        private static string ToStringTrendValueStringList(in TrendLineValue trendValue, IStringListTrendLine trendLine)
        {
            if (trendLine == null)
            {
                Logger.Default()
                    .Fatal("[ValueConversionUtil.ToStringTrendValueStringList] Tried to convert a string list value on a non-string list trendline.");

                return string.Empty;
            }

            // Midpoints round to even, so 2.5 becomes 2 and 3.5 becomes 4; 2.6 becomes 3.
            var intValue = (int) Math.Round(trendValue.Value);
            var optionString = trendLine.ResolveValue(intValue);

            if (optionString == null)
            {
                Logger.Default()
                    .Warn(string.Format("[{0}.{1}] Could not resolve string list option for value '{2:N1}' (as int: {3})",
                        nameof(ValueConversionUtil), nameof(ToStringTrendValueStringList), trendValue.Value,
                        intValue));

                optionString = UNDEFINED_VALUE;
            }

            return string.Format(CultureInfo.InvariantCulture, TREND_STRING_VALUE_FORMAT, intValue, optionString);
        }

        /// <summary>
        /// Formats a sample of an int-string trend line as its rounded integer and the string
        /// attached to the sample, or the placeholder when there is none.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static string ToStringTrendValueIntStringPair(in TrendLineValue trendValue)
        {
            var intValue = (int) Math.Round(trendValue.Value);
            var cacheString = trendValue.StringValue ?? UNDEFINED_VALUE;

            return string.Format(CultureInfo.InvariantCulture, TREND_STRING_VALUE_FORMAT, intValue, cacheString);
        }

        /// <summary>
        /// Skips the language lookup and returns an empty string when there is no text id or the
        /// cache key is the default value. Unit callers treat that empty result as "no unit" and
        /// leave the unit off.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static string GetString(in ITextId textId, in ConnectionCacheKey cacheKey)
        {
            return textId == null || cacheKey == default
                ? string.Empty
                : LanguageManager.GetString(textId, cacheKey);
        }

		/// <summary>
		/// Writes a duration as comma-separated parts from years down to minUnit. For example,
		/// 90061 seconds with minUnit Seconds gives 1 day, 1 hour, 1 minute and 1 second. Whole
		/// counts are truncated at each step and the remainder carries on; the last unit drops its
		/// fraction, except when minUnit is Days or Hours, which show a fractional total. Negative
		/// durations are formatted from their absolute value and prefixed with a minus sign. An
		/// unsupported originalUnit is logged and gives the placeholder.
		/// </summary>
		public static string GetDurationString(in double value, in Common.DurationUnit originalUnit, in Common.DurationUnit minUnit, in CultureInfo culture)
		{
			TimeSpan timeSpan;
			if (originalUnit == Common.DurationUnit.Milliseconds)
			{
				timeSpan = TimeSpan.FromMilliseconds(value);
			}
			else if (originalUnit == Common.DurationUnit.Seconds)
			{
				timeSpan = TimeSpan.FromSeconds(value);
			}
			else if (originalUnit == Common.DurationUnit.Minutes)
			{
				timeSpan = TimeSpan.FromMinutes(value);
			}
			else if (originalUnit == Common.DurationUnit.Microseconds)
			{
				// Microseconds are turned into milliseconds first, dividing by 1000, because the
				// conversion goes through FromMilliseconds.
				timeSpan = TimeSpan.FromMilliseconds(value / 1000);
			}
			else if (originalUnit == Common.DurationUnit.Days)
			{
				timeSpan = TimeSpan.FromDays(value);
			}
			else if (originalUnit == Common.DurationUnit.Hours)
			{
				timeSpan = TimeSpan.FromHours(value);
			}
			else
			{
				Logger.Default().Error($"Called {nameof(GetDurationString)} with an invalid unit ${originalUnit}.");
				return UNDEFINED_VALUE;
			}

			var sb = new StringBuilder();
			var isNegative = false;
			var appendGreaterUnits = true;

			// Working on the absolute value keeps every truncating step below positive; the sign
			// is restored once at the end.
			if (timeSpan.TotalMilliseconds < 0)
			{
				isNegative = true;
				timeSpan = TimeSpan.FromMilliseconds(-1 * timeSpan.TotalMilliseconds);
			}

			// Years are always attempted, whatever minUnit is, and a year is counted as exactly
			// 365 days.
			timeSpan = AppendYears(in timeSpan, ref sb, in culture);

			// With minUnit Days, the days step prints a fractional total and consumes the whole
			// remainder, and the flag below then skips every smaller unit.
			var isMinUnit = minUnit == Common.DurationUnit.Days;
			timeSpan = AppendDays(in timeSpan, ref sb, in isMinUnit, in culture);

			if (isMinUnit)
			{
				appendGreaterUnits = false;
			}

			if (appendGreaterUnits)
			{
				// With minUnit Hours, the hours step prints a fractional total and consumes the
				// remainder; otherwise whole hours are printed and the rest carries on.
				isMinUnit = minUnit == Common.DurationUnit.Hours;
				appendGreaterUnits = !isMinUnit;
				timeSpan = AppendHours(in timeSpan, ref sb, in isMinUnit, in culture);
			}

			if (appendGreaterUnits)
			{
				// Each later step runs only while minUnit hasn't been reached, so with minUnit
				// Minutes the minutes are printed and then the chain stops. Only Days, Hours,
				// Minutes, Seconds and Milliseconds stop it; any other minUnit, Years included,
				// runs all the way to microseconds.
				appendGreaterUnits = !(minUnit == Common.DurationUnit.Minutes);
				timeSpan = AppendMinutes(in timeSpan, ref sb, in culture);
			}

			if (appendGreaterUnits)
			{
				appendGreaterUnits = !(minUnit == Common.DurationUnit.Seconds);
				// With minUnit Seconds, 59.9 s prints as 59 seconds, because the fractional
				// remainder is simply dropped.
				timeSpan = AppendSeconds(in timeSpan, ref sb, in culture);
			}

			if (appendGreaterUnits)
			{
				appendGreaterUnits = !(minUnit == Common.DurationUnit.Milliseconds);
				timeSpan = AppendMilliseconds(in timeSpan, ref sb, in culture);
			}

			if (appendGreaterUnits)
			{
				AppendMicroseconds(in timeSpan, ref sb, in culture);
			}

			// If nothing was appended, because the duration is zero or below the smallest printed
			// unit, the text becomes 0 plus the singular name of minUnit. For example, 0.4 s with
			// minUnit Seconds gives 0 followed by the seconds unit.
			if (sb.Length == 0)
			{
				sb.Append(0);
				sb.Append(" ");
				var unitString = GetDurationUnitString(in minUnit, doUseSingular: true);
				sb.Append(unitString);
			}

			if (isNegative && sb.Length != 0)
			{
				// The minus sign goes in front of the first part only, not in front of each part.
				sb.Insert(0, '-');
			}

			return sb.ToString();
		}

		/// <summary>
		/// Maps a unit to its localized name. Only Days and Years have separate singular and plural
		/// texts; every other unit uses one text whatever doUseSingular says. An unknown unit gives
		/// an empty string.
		/// </summary>
		private static string GetDurationUnitString(in Common.DurationUnit unit, bool doUseSingular)
		{
			return unit switch
			{
				Common.DurationUnit.Microseconds            => ViewLocalizationManager.TXT_UNIT_MICROSECOND,
				Common.DurationUnit.Milliseconds             => ViewLocalizationManager.TXT_UNIT_MILLISECOND,
				Common.DurationUnit.Seconds                  => ViewLocalizationManager.TXT_UNIT_SECOND,
				Common.DurationUnit.Minutes                  => ViewLocalizationManager.TXT_UNIT_MINUTE,
				Common.DurationUnit.Hours                    => ViewLocalizationManager.TXT_UNIT_HOUR,
				Common.DurationUnit.Days when doUseSingular  => ViewLocalizationManager.TXT_DAY,
				Common.DurationUnit.Days                     => ViewLocalizationManager.TXT_DAYS,
				Common.DurationUnit.Years when doUseSingular => ViewLocalizationManager.TXT_YEAR,
				Common.DurationUnit.Years                    => ViewLocalizationManager.TXT_YEARS,
				_                                            => string.Empty
			};
		}

		/// <summary>
		/// Appends whole 365-day years and returns the remaining span. For example, 800 days gives
		/// 2 years and leaves 70 days. No separator is written because this is always the first
		/// part.
		/// </summary>
		private static TimeSpan AppendYears(in TimeSpan timeSpan, ref StringBuilder sb, in CultureInfo culture)
		{
			TimeSpan result = timeSpan;

			var years = (int) (timeSpan.TotalDays / 365d);
			if (years > 0)
			{
				sb.Append(years.ToString("N0", culture));
				var unitString = GetDurationUnitString(Common.DurationUnit.Years, years == 1);
				sb.Append(" ");
				sb.Append(unitString);
				result = timeSpan.Subtract(TimeSpan.FromDays(years * 365));
			}

			return result;
		}

		/// <summary>
		/// In min-unit mode, the total days are shown with at most one decimal and group
		/// separators, but only when they reach 0.1. The singular name is used between 0.99 and
		/// 1.01; for example, 1.26 shows "1.3" with the plural and 1.004 shows "1" with the
		/// singular. Otherwise whole days are truncated and their remainder is returned.
		/// </summary>
		private static TimeSpan AppendDays(in TimeSpan timeSpan, ref StringBuilder sb, in bool isMinUnit, in CultureInfo culture)
		{
			TimeSpan result = timeSpan;

			if (isMinUnit)
			{
				if (timeSpan.TotalDays >= 0.1)
				{
					if (sb.Length != 0)
					{
						sb.Append(", ");
					}

					sb.Append(timeSpan.TotalDays.ToString("#,##0.#", culture));
					string unit = GetDurationUnitString(Common.DurationUnit.Days,
						                                      timeSpan.TotalDays >= 0.99 && timeSpan.TotalDays <= 1.01);
					sb.Append(" ");
					sb.Append(unit);
				}

				// Subtracting the full total leaves a zero span, so nothing further could be
				// printed even if later steps ran.
				result = timeSpan.Subtract(TimeSpan.FromDays(timeSpan.TotalDays));
				return result;
			}

			// Truncation toward zero keeps the fractional day in the returned remainder for the
			// hours step.
			var days = (int) timeSpan.TotalDays;
			if (days != 0)
			{
				if (sb.Length != 0)
				{
					sb.Append(", ");
				}

				sb.Append(days.ToString("N0", culture));

				result = timeSpan.Subtract(TimeSpan.FromDays(days));

				var unitString = GetDurationUnitString(Common.DurationUnit.Days, days == 1);
				sb.Append(" ");
				sb.Append(unitString);
			}

			return result;
		}
		
		/// <summary>
		/// Mirrors AppendDays for hours. In min-unit mode the total is shown with up to two
		/// decimals and no group separators, for example "1.02" for 61 minutes; the hour name is
		/// the same in singular and plural. Otherwise whole hours are truncated and the remainder
		/// is returned.
		/// </summary>
		private static TimeSpan AppendHours(in TimeSpan timeSpan, ref StringBuilder sb, in bool isMinUnit, in CultureInfo culture)
		{
			TimeSpan result = timeSpan;

			if (isMinUnit)
			{
				if (timeSpan.TotalHours >= 0.1)
				{
					if (sb.Length != 0)
					{
						sb.Append(", ");
					}

					sb.Append(timeSpan.TotalHours.ToString("0.##", culture));
					sb.Append(" ");
					string unitString = GetDurationUnitString(Common.DurationUnit.Hours,
						                                          timeSpan.TotalHours >= 0.99 && timeSpan.TotalHours <= 1.01);
					sb.Append(unitString);
				}

				// Consumes the whole remainder so that nothing smaller than hours can follow.
				result = timeSpan.Subtract(TimeSpan.FromHours(timeSpan.TotalHours));
				return result;
			}

			var hours = (int) timeSpan.TotalHours;
			if (hours != 0)
			{
				if (sb.Length != 0)
				{
					sb.Append(", ");
				}

				sb.Append(hours.ToString("N0", culture));

				result = timeSpan.Subtract(TimeSpan.FromHours(hours));

				sb.Append(" ");
				var unitString = GetDurationUnitString(Common.DurationUnit.Hours, hours == 1);
				sb.Append(unitString);
			}

			return result;
		}
		
		/// <summary>
		/// Appends whole minutes, preceded by a separator when something came before, and returns
		/// the leftover seconds and below.
		/// </summary>
		private static TimeSpan AppendMinutes(in TimeSpan timeSpan, ref StringBuilder sb, in CultureInfo culture)
		{
			TimeSpan result = timeSpan;

			var minutes = (int) timeSpan.TotalMinutes;
			if (minutes != 0)
			{
				if (sb.Length != 0)
				{
					sb.Append(", ");
				}

				sb.Append(minutes.ToString("N0", culture));

				result = timeSpan.Subtract(TimeSpan.FromMinutes(minutes));

				sb.Append(" ");
				sb.Append(GetDurationUnitString(Common.DurationUnit.Minutes, minutes == 1));
			}

			return result;
		}

		/// <summary>
		/// Appends whole seconds and returns the sub-second remainder for the milliseconds step.
		/// </summary>
		private static TimeSpan AppendSeconds(in TimeSpan timeSpan, ref StringBuilder sb, in CultureInfo culture)
		{
			TimeSpan result = timeSpan;

			var seconds = (int) timeSpan.TotalSeconds;
			if (seconds != 0)
			{
				if (sb.Length > 0)
				{
					sb.Append(", ");
				}

				sb.Append(seconds.ToString("N0", culture));

				result = timeSpan.Subtract(TimeSpan.FromSeconds(seconds));

				sb.Append(" ");
				sb.Append(GetDurationUnitString(Common.DurationUnit.Seconds, seconds == 1));
			}

			return result;
		}

		/// <summary>
		/// Appends whole milliseconds and returns what is left below a millisecond, which only the
		/// microseconds step can show.
		/// </summary>
		private static TimeSpan AppendMilliseconds(in TimeSpan timeSpan, ref StringBuilder sb, in CultureInfo culture)
		{
			TimeSpan result = timeSpan;

			var milliseconds = (int) timeSpan.TotalMilliseconds;
			if (milliseconds != 0)
			{
				if (sb.Length > 0)
				{
					sb.Append(", ");
				}

				sb.Append(milliseconds.ToString("N0", culture));

				result = timeSpan.Subtract(TimeSpan.FromMilliseconds(milliseconds));

				sb.Append(" ");
				sb.Append(GetDurationUnitString(Common.DurationUnit.Milliseconds, milliseconds == 1));
			}

			return result;
		}
		
		/// <summary>
		/// Last step: the leftover span is expressed in microseconds and truncated. For example, a
		/// remainder of 0.0025 ms gives 2.5, which prints as 2. Nothing is returned because no
		/// smaller unit follows.
		/// </summary>
		private static void AppendMicroseconds(in TimeSpan timeSpan, ref StringBuilder sb, in CultureInfo culture)
		{
			var microseconds = (int) (timeSpan.TotalMilliseconds * 1000);
			if (microseconds != 0)
			{
				if (sb.Length > 0)
				{
					sb.Append(", ");
				}

				sb.Append(microseconds.ToString("N0", culture));

				sb.Append(" ");
				sb.Append(GetDurationUnitString(Common.DurationUnit.Microseconds, microseconds == 1));
			}
		}
        
        #endregion
    }
}
