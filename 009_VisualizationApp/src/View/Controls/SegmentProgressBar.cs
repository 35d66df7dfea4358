/*
 * Draws a progress bar divided by thin vertical marks: the code-behind fills SegmentsGrid with one
 * 1-unit-wide border per segment, and the converter turns a width and a 0–100 value into a fill
 * length. The grid is built once on Loaded and rebuilt on each change of Segments.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Visualization.App.View.Controls
{
    public partial class SegmentProgressBar
    {
        public static readonly DependencyProperty SegmentsProperty = 
            DependencyProperty.Register(nameof(Segments), typeof(int), typeof(SegmentProgressBar),
                new PropertyMetadata(DEFAULT_SEGMENTS_AMOUNT, OnSegmentsChanged));

        public static readonly DependencyProperty ProgressValueProperty =
            DependencyProperty.Register(nameof(ProgressValue), typeof(double), typeof(SegmentProgressBar),
                new PropertyMetadata(0d));

        private const int DEFAULT_SEGMENTS_AMOUNT = 25;

        public SegmentProgressBar()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unhooked after the first run, so a later Loaded does not rebuild the grid; changes
            // to Segments still do.
            Loaded -= OnLoaded;
            UpdateSegmentsGrid();
        }

        public int Segments
        {
            get => (int) GetValue(SegmentsProperty);
            set => SetValue(SegmentsProperty, value);
        }

        private static void OnSegmentsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as SegmentProgressBar)?.UpdateSegmentsGrid();
        }

        public double ProgressValue
        {
            get => (double) GetValue(ProgressValueProperty);
            set => SetValue(ProgressValueProperty, value);
        }

        /// <summary>
        /// Clears and refills the grid: Columns is set to the segment count and each border sits
        /// left-aligned in its own column, giving one mark at the left of every column. Foreground
        /// is read now, so the marks keep that brush until the next rebuild.
        /// </summary>
        private void UpdateSegmentsGrid()
        {
            var segments = Segments;
            SegmentsGrid.Children.Clear();
            SegmentsGrid.Columns = segments;
            for (var i = 0; i < segments; i++)
            {
                var col = new Border()
                {
                    Width = 1,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    Background = Foreground,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    SnapsToDevicePixels = false
                };
                Grid.SetColumn(col, i);
                SegmentsGrid.Children.Add(col);
            }
        }
    }

    /// <summary>
    /// Multi-binding converter: values[0] is a width and values[1] a percentage, and both must be
    /// double.
    /// </summary>
    internal class SegmentProgressBarValueConverter : IMultiValueConverter
    {
        /// <summary>
        /// Returns 0 for fewer than two values, a non-double value, or a NaN or infinite width. The
        /// percentage is clamped to 0–100 and applied to the width minus 2, floored at 0. Example:
        /// width 102 and 50 give 100 * 50 / 100 = 50, and width 1 gives 0.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null ||
                values.Length < 2)
                return 0d;

            double width;
            var value = values[0];
            if (value is double)
            {
                width = (double) value;
            }
            else
            {
                return 0d;
            }

            if (double.IsNaN(width) ||
                double.IsInfinity(width))
                return 0d;

            double percentage;
            value = values[1];
            if (value is double)
            {
                percentage = (double)value;
            }
            else
            {
                return 0d;
            }

            if (percentage < 0)
                percentage = 0;
            if (percentage > 100)
                percentage = 100;

            var usableWidth = Math.Max(0d, width - 2);

            return usableWidth * percentage / 100;
        }

        /// <summary>
        /// Returns null, so values only flow from the sources to the target through this converter.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
