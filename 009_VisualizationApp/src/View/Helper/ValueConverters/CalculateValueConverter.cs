/*
 * Adds the number in the converter parameter to a double binding value and floors the sum at 0.
 * For example, value 120 with parameter '-20' gives 100, and value 10 with the same parameter
 * gives 0.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Visualization.App.View.Helper.ValueConverters {
    [ValueConversion(typeof(double), typeof(double))]
    public class CalculateValueConverter : IValueConverter {

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            double calculate = 0;
            if (parameter == null) {
                return double.NaN;
            }

            // The parameter is parsed with the binding's culture. A missing or unparsable
            // parameter yields NaN, not the input value.
            if (double.TryParse((string)parameter, NumberStyles.Number, culture, out calculate) == false) {
                return double.NaN;
            }

            return Math.Max(0, (double)value + calculate);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            throw new Exception("The method or operation is not implemented.");
        }
    }
}
