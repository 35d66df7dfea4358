/*
 * The line that marks where a dragged item will be inserted: drawn along the top or bottom edge
 * (left or right for horizontal lists) of the target item container, on that container's adorner
 * layer. It is added to the layer at once and taken off again with Detach.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Visualization.App.View.Helper.DragDrop
{
    internal class InsertionAdorner : Adorner
    {
        private static readonly Pen PEN = CreatePen();

        private readonly bool _IsVerticalOrientation;
        private readonly AdornerLayer _AdornerLayer;

        public InsertionAdorner(bool isVerticalOrientation, bool isInFirstHalf, UIElement adornedElement, AdornerLayer adornerLayer)
            : base(adornedElement)
        {
            _IsVerticalOrientation = isVerticalOrientation;
            IsInFirstHalf = isInFirstHalf;
            _AdornerLayer = adornerLayer;
            IsHitTestVisible = false;

            _AdornerLayer?.Add(this);
        }

        /// <summary>
        /// Whether the line is drawn before (top or left) or after (bottom or right) the item.
        /// </summary>
        public bool IsInFirstHalf { get; set; }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var size = AdornedElement.RenderSize;
            Point start;
            Point end;

            if (_IsVerticalOrientation)
            {
                double y = IsInFirstHalf ? 0 : size.Height;
                start = new Point(0, y);
                end = new Point(size.Width, y);
            }
            else
            {
                double x = IsInFirstHalf ? 0 : size.Width;
                start = new Point(x, 0);
                end = new Point(x, size.Height);
            }

            drawingContext.DrawLine(PEN, start, end);
        }

        public void Detach()
        {
            _AdornerLayer?.Remove(this);
        }

        private static Pen CreatePen()
        {
            var pen = new Pen(Brushes.DimGray, 2);
            pen.Freeze();
            return pen;
        }
    }
}
