/*
 * Turns a slider value into the horizontal pixel offset of a tick mark. values[0] to values[4]
 * must be doubles: the value, the actual width, the minimum, the maximum and a width correction.
 * The value becomes a percentage of the range, clamped to 0–100, and is then scaled onto the
 * corrected width. Missing or non-double inputs, an empty or inverted range, a non-positive width
 * or a non-finite value all return Binding.DoNothing.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Visualization.App.View.Helper.ValueConverters {
    internal class AdvancedSliderOldValueTickPositionConverter : IMultiValueConverter {
        private const double TICK_WIDTH_OFFSET = -0.5;

        public virtual object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) {
            if (values == null || values.Length < 5) {
                return Binding.DoNothing;
            }

            double oldValue;
            if (values[0] is double oldValueCast) {
                oldValue = oldValueCast;
            } else {
                return Binding.DoNothing;
            }

            double actualWidth;
            if (values[1] is double actualWidthCast) {
                actualWidth = actualWidthCast;
            } else {
                return Binding.DoNothing;
            }

            double minimum;
            if (values[2] is double minimumCast) {
                minimum = minimumCast;
            } else {
                return Binding.DoNothing;
            }

            double maximum;
            if (values[3] is double maximumCast) {
                maximum = maximumCast;
            } else {
                return Binding.DoNothing;
            }

            double scaleDelta;
            if (values[4] is double scaleDeltaCast) {
                scaleDelta = scaleDeltaCast;
            } else {
                return Binding.DoNothing;
            }

            // The correction is added before the checks, so a negative correction can make the
            // width non-positive and stop the conversion.
            actualWidth += scaleDelta;

            if (minimum >= maximum || Math.Abs(maximum - minimum) < 0.0001 || actualWidth <= 0 ||
                double.IsNaN(oldValue) || double.IsInfinity(oldValue)) {
                return Binding.DoNothing;
            }

            // Example: min 0, max 50, value 20 and width 200 give 40 percent, which is 80 pixels,
            // minus 0.5 gives 79.5. A value of 70 clamps to 100 percent and gives 199.5.
            double value = (oldValue - minimum) * 100 / (maximum - minimum);
            if (value < 0) {
                value = 0;
            }

            if (value > 100) {
                value = 100;
            }

            return value * actualWidth / 100 + TICK_WIDTH_OFFSET;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) {
            return new object[] { Binding.DoNothing };
        }
    }
}
