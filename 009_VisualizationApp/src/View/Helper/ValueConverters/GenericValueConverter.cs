using System;
using System.Globalization;
using System.Windows.Data;
using Logging;
using Visualization.App.Utils;

namespace Visualization.App.View.Helper.ValueConverters
{
    /// <summary>
    /// Generic converter for binding value types and group properties to simple types like string or bool.
    /// </summary>
    internal class GenericValueConverter : IValueConverter
    {
        /// <inheritdoc cref="IValueConverter.Convert"/>
        public object Convert(object valueObject, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything other than a ValueAndDescriptor, null included, shows three dashes instead
            // of a blank.
            if (!(valueObject is Communication.Common.Values.ValueAndDescriptor valueAndDescriptor))
            {
                return "---";
            }

            // The culture passed in by the binding is ignored, so values always follow the
            // thread-wide UI culture. This can be null when it was never set.
            culture = CultureInfo.DefaultThreadCurrentUICulture;

            // A missing parameter or one that is not a ConvertType falls back to the value with
            // its unit.
            var convertType = parameter switch
            {
                ConvertType type => type,
                _ => ConvertType.StringWithUnit
            };

            switch (convertType)
            {
                // return value as is
                case ConvertType.StringNoUnit:
                    return ValueConversionUtil.ToString(in valueAndDescriptor, culture);

                // Value with unit
                case ConvertType.StringWithUnit:
                    return ValueConversionUtil.ToStringWithUnit(in valueAndDescriptor, culture);

                // Only the value's unit's label as string
                case ConvertType.OnlyUnit:
                    return ValueConversionUtil.ToUnitString(in valueAndDescriptor);

                // parse as number
                case ConvertType.NumericValue:
                    {
                        var genericValue = valueAndDescriptor.Value;   // Converter is defined to only accept IValue, though the descriptor contains that.
                        // DoNothing keeps the target's previous value when the value has no
                        // numeric form, so the view does not show 0.
                        return ValueConversionUtil.TryConvertToNumericValue(in genericValue, out var v)  // use original value (internal units)
                            ? v
                            : Binding.DoNothing;
                    }

                // parse as boolean
                case ConvertType.BooleanValue:
                    var genericValueAsBoolean = valueAndDescriptor.Value;
                    // As for numbers, a value that cannot be read as a boolean leaves the target
                    // unchanged.
                    return ValueConversionUtil.TryConvertToBooleanValue(in genericValueAsBoolean, out var b)
                        ? b
                        : Binding.DoNothing;

                default:
                    // A new ConvertType member lands here until it gets a case of its own, and is
                    // shown with its unit in the meantime.
                    Logger.Default().Warn($"[{nameof(GenericValueConverter)}.{nameof(Convert)}] ConvertType '{convertType}' not implemented!");
                    return ValueConversionUtil.ToStringWithUnit(in valueAndDescriptor, culture);
            }
        }

        /// <inheritdoc cref="IValueConverter.ConvertBack"/>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // nothing
            return Binding.DoNothing;
        }
    }
}
