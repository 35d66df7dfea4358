/*
 * Shows a double as text in the binding culture and parses edited text back, returning
 * DependencyProperty.UnsetValue whenever either direction cannot produce a value.
 */
using System;
using System.Windows;
using System.Globalization;
using System.Windows.Data;

namespace Visualization.App.View.Helper.ValueConverters
{
    [ValueConversion(typeof(double?), typeof(String))]
    public class DoubleToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (false == (value is double f))
            {
                return DependencyProperty.UnsetValue;
            }
            return f.ToString(culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double parsedDoubleValue;
            // NumberStyles.Float accepts a sign, a decimal point and an exponent but no group
            // separators. Under de-DE, '1,5' gives 1.5 while '1.000,5' fails. A non-string value
            // becomes null and fails too.
            if (double.TryParse(value as string, NumberStyles.Float, culture, out parsedDoubleValue))
            {
                return parsedDoubleValue;
            }
            return DependencyProperty.UnsetValue;
        }
    }
}
