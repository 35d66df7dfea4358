/*
 * Negates a bool in both binding directions, so it also works for two-way bindings. Any value that
 * is not a bool, including null, converts to true in either direction.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Visualization.App.View.Helper.ValueConverters {
    [ValueConversion(typeof(bool), typeof(bool))]
    public class BooleanInvertConverter : IValueConverter {

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            if (value is bool val) {
                return !val;
            }
            return true;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            if (value is bool val) {
                return !val;
            }
            return true;
        }
    }
}
