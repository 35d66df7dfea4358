/*
 * Decides whether an element is shown by comparing a bound number with an integer taken from the
 * converter parameter. The element is collapsed unless the number is strictly greater. Writing the
 * parameter as abs(n) compares the number's absolute value instead.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Visualization.App.View.Helper.ValueConverters
{
    /// <summary>
    /// Convert integer property to Visibility.Visible if the value is greater than
    /// the ConverterParameter.
    /// </summary>
    [ValueConversion(typeof(int), typeof(Visibility))]
    public class IntGreaterToVisibilityConverter : IValueConverter
    {
        /// <inheritdoc cref="IValueConverter.Convert"/>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return Visibility.Collapsed;
            }

            var referenceValue = 0;
            var convertAbsoluteValue = false;
            var stringParameter = parameter?.ToString()?.Trim();
            if (stringParameter != null)
            {
                if (stringParameter.StartsWith("abs(", StringComparison.OrdinalIgnoreCase)
                    && stringParameter.EndsWith(')'))
                {
                    convertAbsoluteValue = true;
                    // Drops 'abs(' and the closing parenthesis: 'abs(3)' becomes '3'. 'abs()'
                    // becomes empty, which fails to parse, so the reference stays 0.
                    stringParameter = stringParameter.Substring(4, stringParameter.Length - 5);
                }

                if (int.TryParse(stringParameter, out var parameterValue))
                {
                    referenceValue = parameterValue;
                }
            }

            int valueToUse;
            if (value is int valueAsInt)
            {
                valueToUse = valueAsInt;
            }
            else if (value is double valueAsDouble)
            {
                // The cast truncates toward zero: 2.9 becomes 2, so against a parameter of 2 it is
                // collapsed.
                valueToUse = (int)valueAsDouble;
            }
            else
            {
                // Other types go through their text, so a long 7 is accepted, while a decimal 3.5
                // or a number beyond the int range collapses.
                if (int.TryParse(value.ToString(), out var parsedIntegerValue))
                {
                    valueToUse = parsedIntegerValue;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }

            if (convertAbsoluteValue)
            {
                valueToUse = Math.Abs(valueToUse);
            }

            // With abs(3), -5 gives 5 > 3 and is visible, while 3 equals the reference and is
            // collapsed.
            return valueToUse > referenceValue ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <inheritdoc cref="IValueConverter.ConvertBack"/>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // nothing
            return Binding.DoNothing;
        }
    }
}
