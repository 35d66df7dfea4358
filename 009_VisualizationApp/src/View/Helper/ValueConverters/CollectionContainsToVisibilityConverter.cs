/*
 * Makes an element Visible only when a bound IList holds an item whose ToString() equals the
 * converter parameter. With items 1 and 3 and parameter '3', the result is Visible. Values that
 * are not lists give Collapsed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Visualization.App.View.Helper.ValueConverters {
    [ValueConversion(typeof(int), typeof(bool))]
    public class CollectionContainsToVisibilityConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            if (value is IList li) {
                var ie = new List<object>();

                foreach (object i in li) {
                    ie.Add(i);
                }
                // Strings compare by value, so a parameter that is not a string never matches.
                return ie.Select(x => x.ToString()).Contains(parameter) ? Visibility.Visible : Visibility.Collapsed;
            } else {
                return Visibility.Collapsed;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            return Binding.DoNothing;
        }
    }
}
