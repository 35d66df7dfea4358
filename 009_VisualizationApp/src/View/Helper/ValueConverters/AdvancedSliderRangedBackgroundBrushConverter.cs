/*
 * Builds a DrawingBrush that paints a slider track in layers: the full background first, then
 * foreground from the left edge to the offset of values[0], then foreground from the offset of
 * values[5] onwards. It takes the base converter's five inputs plus a double selection start and
 * two SolidColorBrushes. The base converter does both value-to-pixel mappings, so the two offsets
 * share the same width, range and offset.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Visualization.App.View.Helper.ValueConverters {
    internal sealed class AdvancedSliderRangedBackgroundBrushConverter : AdvancedSliderOldValueTickPositionConverter {

        public override object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) {
            if (values == null || values.Length < 8) {
                return Binding.DoNothing;
            }

            double selectionStart;
            if (values[5] is double selectionStartCast) {
                selectionStart = selectionStartCast;
            } else {
                return Binding.DoNothing;
            }

            SolidColorBrush foregroundBrush = values[6] as SolidColorBrush;
            if (foregroundBrush == null) {
                return Binding.DoNothing;
            }

            SolidColorBrush backgroundBrush = values[7] as SolidColorBrush;
            if (backgroundBrush == null) {
                return Binding.DoNothing;
            }

            // If the base returns DoNothing for either mapping, that result is passed through
            // unchanged.
            object convertedValue = base.Convert(values, targetType, parameter, culture);
            double mousePosition;
            if (convertedValue is double) {
                mousePosition = (double)convertedValue;
            } else {
                return convertedValue;
            }


            // values[0] is overwritten in the incoming array, so the second base call maps the
            // selection start with the same width and range.
            values[0] = selectionStart;
            convertedValue = base.Convert(values, targetType, parameter, culture);
            double selectionPosition;
            if (convertedValue is double) {
                selectionPosition = (double)convertedValue;
            } else {
                return convertedValue;
            }


            Pen aPen = new Pen();

            // Base offsets start at -0.5 and Rect rejects a negative width, so this offset is
            // floored at 0. The selection offset is only used as an x position and needs no floor.
            mousePosition = mousePosition < 0 ? 0 : mousePosition;
            Rect mouseSelectionRect = new Rect(0, 0, mousePosition, 1000);
            GeometryDrawing mouseSelectionDrawing = new GeometryDrawing(foregroundBrush, aPen, new RectangleGeometry(mouseSelectionRect));

            Rect buttonSelectionRect = new Rect(selectionPosition, 0, 15000, 1000);
            GeometryDrawing buttonSelectionDrawing = new GeometryDrawing(foregroundBrush, aPen, new RectangleGeometry(buttonSelectionRect));

            Rect backgroundRect = new Rect(0, 0, 15000, 1000);
            GeometryDrawing backgroundDrawing = new GeometryDrawing(backgroundBrush, aPen, new RectangleGeometry(backgroundRect));

            DrawingGroup rangeGroup = new DrawingGroup {
                Children = new DrawingCollection {
                    backgroundDrawing,
                    mouseSelectionDrawing,
                    buttonSelectionDrawing
                }
            };

            // Stretch.None with top-left alignment keeps drawing units as pixels from the track's
            // left edge, so the offsets line up with the track.
            DrawingBrush backgroundBrushTile = new DrawingBrush {
                Drawing = rangeGroup,
                TileMode = TileMode.None,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top,
                Stretch = Stretch.None
            };

            return backgroundBrushTile;
        }
    }
}
