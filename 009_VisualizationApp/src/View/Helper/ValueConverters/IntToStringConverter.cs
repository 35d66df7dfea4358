/*
 * Shows an int as text in the binding culture and parses edited text back, giving
 * DependencyProperty.UnsetValue when either direction fails.
 */
using System;
using System.Windows;
using System.Globalization;
using System.Windows.Data;

namespace Visualization.App.View.Helper.ValueConverters
{
    [ValueConversion(typeof(int?), typeof(String))]
    public class IntToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (false == (value is int tmp))
            {
                return DependencyProperty.UnsetValue;
            }
            return tmp.ToString(culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // NumberStyles.Integer allows only surrounding whitespace and a sign, so '-12' parses
            // while '1,000' or '1.5' return UnsetValue.
            if (int.TryParse(value as string, NumberStyles.Integer, culture, out int parsedIntValue))
            {
                return parsedIntValue;
            }
            return DependencyProperty.UnsetValue;
        }
    }
}
