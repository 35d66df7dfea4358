/*
 * Wraps a Color in a new SolidColorBrush, and in reverse reads the Color out of a SolidColorBrush.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Visualization.App.View.Helper.ValueConverters {

    public class ColorToBrushConverter : IValueConverter {

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            if (value is Color color) {
                return new SolidColorBrush(color);
            } else {
                return Binding.DoNothing;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            if (value is SolidColorBrush brush) {
                return brush.Color;
            }

            // Any other reverse input, such as null or a gradient brush, gives default(Color)
            // rather than DoNothing, so the source is still written.
            return default(Color);
        }
    }
}
