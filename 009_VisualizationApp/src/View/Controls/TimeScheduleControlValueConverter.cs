/*
 * Turns a control width and a bound value into pixel offsets, lengths or label visibility for a
 * day's hour scale, and the converter parameter chooses which of four calculations runs. Every
 * calculation splits the width into 25 equal hour slots, so hours 0 to 24 each get a tick and a
 * full 24-hour day fills 24/25 of the width. values[0] is always the width, values[1] is an hour
 * index or a TimeSpanTuple, and values[2] is a label width. Input of the wrong type or count
 * yields Binding.DoNothing, which leaves the target unchanged, while a NaN or infinite width
 * yields 0 or Hidden.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Visualization.App.View.Controls
{
    /// <summary>
    ///     <see cref="IMultiValueConverter" /> for controls presenting timing data.
    /// </summary>
    internal class TimeScheduleControlValueConverter : IMultiValueConverter
    {
        /// <inheritdoc />
        public object? Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // A missing parameter, a parameter that is not a mode, or a null values array leaves
            // the bound property untouched.
            if (!(parameter is TimeScheduleValueConverterMode mode)
                || values == null)
            {
                return Binding.DoNothing;
            }

            switch (mode)
            {
                case TimeScheduleValueConverterMode.PhasePosition:
                    return CalculatePhasePosition(values);
                case TimeScheduleValueConverterMode.PhaseLength:
                    return CalculatePhaseLength(values);
                case TimeScheduleValueConverterMode.HeaderLabelPosition:
                    return CalculateHeaderLabelPosition(values);
                case TimeScheduleValueConverterMode.HeaderLabelVisibility:
                    return CalculateHeaderLabelVisibility(values);
                default:
                    return Binding.DoNothing;
            }
        }

        /// <summary>
        /// Offsets a header label so that its centre sits on the tick of hour values[1]; values[2]
        /// is the label's own width.
        /// </summary>
        private static object? CalculateHeaderLabelPosition(object[] values)
        {
            if (values.Length < 3)
            {
                return Binding.DoNothing;
            }

            double total;
            if (values[0] is double width)
            {
                total = width;
            }
            else
            {
                return Binding.DoNothing;
            }

            if (double.IsNaN(total)
                || double.IsNegativeInfinity(total)
                || double.IsPositiveInfinity(total))
            {
                return 0;
            }

            int index;
            if (values[1] is int column)
            {
                index = column;
            }
            else
            {
                return Binding.DoNothing;
            }

            double labelSize;
            if (values[2] is double width1)
            {
                labelSize = width1;
            }
            else
            {
                return Binding.DoNothing;
            }

            // 0.04 is 1/25, the width of one hour slot as a share of the whole. Example: width
            // 500, hour 6 and label width 20 give 500 × 0.24 − 10 = 110.
            var single = total * (0.04 * index);
            return single - labelSize / 2;
        }

        /// <summary>
        ///     Calculates the visibility of a header label given its position value (index) and the control width.
        /// </summary>
        /// <param name="values">An array of 2 elements, representing the control width and the header label position.</param>
        /// <returns>If successful, a <see cref="Visibility" /> member, otherwise <see cref="Binding.DoNothing"/>.</returns>
        private static object CalculateHeaderLabelVisibility(object[] values)
        {
            if (values.Length < 2)
            {
                return Binding.DoNothing;
            }

            double width;
            if (values[0] is double width0)
            {
                width = width0;
            }
            else
            {
                return Binding.DoNothing;
            }

            if (double.IsNaN(width)
                || double.IsNegativeInfinity(width)
                || double.IsPositiveInfinity(width))
            {
                return Visibility.Hidden;
            }

            int index;
            if (values[1] is int column)
            {
                index = column;
            }
            else
            {
                return Binding.DoNothing;
            }

            // The first and last hour labels stay visible at any finite width, including zero.
            if (index == 0 || index == 24)
            {
                return Visibility.Visible;
            }

            // Width of one hour slot; the thresholds below thin out the labels as it shrinks.
            // Example: width 250 gives 10 per slot, so only every fourth hour shows: 0, 4, 8, 12,
            // 16, 20, 24.
            var availableWidth = width / 25;
            if (availableWidth >= 24)
            {
                return Visibility.Visible;
            }
            
            if (availableWidth >= 13)
            {
                return index % 2 == 0 ? Visibility.Visible : Visibility.Hidden;
            }

            if (availableWidth >= 7)
            {
                return index % 4 == 0 ? Visibility.Visible : Visibility.Hidden;
            }

            if (availableWidth >= 3)
            {
                return index % 12 == 0 ? Visibility.Visible : Visibility.Hidden;
            }

            // Below 3 per slot, only hours 0 and 24 remain, and those are handled above.
            return Visibility.Hidden;
        }

        /// <summary>
        /// Left offset of a phase: its start, read as time from the scale's origin, taken as a
        /// share of 25 hours.
        /// </summary>
        private static object? CalculatePhasePosition(object[] values)
        {
            if (values.Length < 2)
            {
                return Binding.DoNothing;
            }

            double total;
            if (values[0] is double total1)
            {
                total = total1;
            }
            else
            {
                return Binding.DoNothing;
            }

            if (double.IsNaN(total) 
                || double.IsNegativeInfinity(total)
                || double.IsPositiveInfinity(total))
            {
                return 0;
            }

            TimeSpanTuple tuple;
            if (values[1] is TimeSpanTuple tuple1)
            {
                tuple = tuple1;
            }
            else
            {
                return Binding.DoNothing;
            }

            var absoluteStart = tuple.Start.TotalSeconds;
            // Example: width 500 and start 06:00 (21600 s) give 500 × 21600 / 90000 = 120.
            return total * (absoluteStart / (25 * 60 * 60));
        }

        private static object? CalculatePhaseLength(object[] values)
        {
            if (values.Length < 2)
            {
                return Binding.DoNothing;
            }

            double total;
            if (values[0] is double total1)
            {
                total = total1;
            }
            else
            {
                return Binding.DoNothing;
            }

            if (double.IsNaN(total)
                || double.IsNegativeInfinity(total)
                || double.IsPositiveInfinity(total))
            {
                return 0;
            }

            TimeSpanTuple tuple;
            if (values[1] is TimeSpanTuple tuple1)
            {
                tuple = tuple1;
            }
            else
            {
                return Binding.DoNothing;
            }

            // Example: 08:00 to 10:00 at width 500 is 7200 s, which gives 500 × 7200 / 90000 = 40.
            // An End before Start counts as an empty phase.
            var absoluteLength = tuple.End.Subtract(tuple.Start).TotalSeconds;
            if (absoluteLength < 0)
            {
                return 0;
            }

            return total * (absoluteLength / (25 * 60 * 60));
        }

        /// <inheritdoc />
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // Values are never converted back to the source.
            return null;
        }
    }
}
