/*
 * Computes a TranslateTransform that centres a preview element on the slider's selection position,
 * lifts it by its height and keeps it inside the panel. values[0] to values[4] must be doubles:
 * originalSize, elementSize, panelSize, valueSelectionPosition and a width correction. If any of
 * them is missing or not a double, the shared zero translation is returned instead.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Visualization.App.View.Helper.ValueConverters {
    internal sealed class AdvancedSliderPreviewContentTransformConverter : IMultiValueConverter {
        private const double STATIC_HORIZONTAL_OFFSET = 10;
        private static readonly TranslateTransform NO_TRANSFORM = new TranslateTransform(0, 0);

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) {
            if (values == null || values.Length < 5) {
                return NO_TRANSFORM;
            }

            double originalSize;
            if (values[0] is double originalSizeCast) {
                originalSize = originalSizeCast;
            } else {
                return NO_TRANSFORM;
            }

            double elementSize;
            if (values[1] is double elementSizeCast) {
                elementSize = elementSizeCast;
            } else {
                return NO_TRANSFORM;
            }

            double panelSize;
            if (values[2] is double panelSizeCast) {
                panelSize = panelSizeCast;
            } else {
                return NO_TRANSFORM;
            }

            double valueSelectionPosition;
            if (values[3] is double valueSelectionPositionCast) {
                valueSelectionPosition = valueSelectionPositionCast;
            } else {
                return NO_TRANSFORM;
            }

            double scaleDelta;
            if (values[4] is double scaleDeltaCast) {
                scaleDelta = scaleDeltaCast;
            } else {
                return NO_TRANSFORM;
            }

            // A panel width of 0 or less is left uncorrected.
            if (panelSize > 0) {
                panelSize += scaleDelta;
            }

            // The element starts centred and is then clamped. With originalSize 40 and position
            // 10, an offset of -20 would put the left edge at -10, so x becomes -10. With position
            // 190 in a 200-wide panel the right edge would reach 210, so x becomes 200 - 230 =
            // -30.
            double xTransform = -originalSize / 2;
            if (valueSelectionPosition + xTransform < 0) {
                xTransform = -valueSelectionPosition;
            } else if (valueSelectionPosition + xTransform + originalSize > panelSize) {
                xTransform = panelSize - (valueSelectionPosition + originalSize);
            }

            // The fixed offset of 10 is added after clamping, so it also shifts the clamped
            // result.
            return new TranslateTransform(xTransform + STATIC_HORIZONTAL_OFFSET, -elementSize);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) {
            return new object[] { Binding.DoNothing };
        }
    }
}
