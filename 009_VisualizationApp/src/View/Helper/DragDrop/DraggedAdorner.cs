/*
 * Shows drag-and-drop data as a floating visual over an adorned element. The constructor wraps the
 * data in a ContentPresenter with the given template and adds the adorner to the layer at once, so
 * it is visible as soon as it is created. While dragging, callers move it with SetPosition, and
 * they call Detach to take it off the layer. The position is applied through GetDesiredTransform
 * rather than through layout, and the layer evaluates that transform again after SetPosition asks
 * it to update.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Visualization.App.View.Helper.DragDrop
{
    internal class DraggedAdorner : Adorner
    {
        private readonly ContentPresenter _ContentPresenter;
        private readonly AdornerLayer _AdornerLayer;
        private double _Left;
        private double _Top;

        public DraggedAdorner(object dragDropData, DataTemplate dragDropTemplate,
                              UIElement adornedElement, AdornerLayer adornerLayer)
            : base(adornedElement)
        {
            _AdornerLayer = adornerLayer;

            // Content will be dragged presenter.
            _ContentPresenter = new ContentPresenter
                                {
                                    Content = dragDropData,
                                    ContentTemplate = dragDropTemplate
                                };

            _AdornerLayer.Add(this);
        }

        /// <summary>
        /// Stores the pointer position with a fixed offset, so (100, 50) becomes a translation of
        /// (99, 63). It then asks the layer to update so the new transform is used.
        /// </summary>
        public void SetPosition(double left, double top)
        {
            _Left = left - 1;
            _Top = top + 13;
            _AdornerLayer?.Update(AdornedElement);
        }

        protected override Size MeasureOverride(Size constraint)
        {
            _ContentPresenter.Measure(constraint);
            return _ContentPresenter.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _ContentPresenter.Arrange(new Rect(finalSize));
            return finalSize;
        }

        protected override Visual GetVisualChild(int index)
        {
            return _ContentPresenter;
        }

        protected override int VisualChildrenCount => 1;

        /// <summary>
        /// Keeps the transform the layer supplies and appends the stored translation. A null base
        /// result is replaced by an empty group, so the composed transform always has two valid
        /// children.
        /// </summary>
        public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
        {
            var result = new GeneralTransformGroup();
            result.Children.Add(
                                base.GetDesiredTransform(transform) ?? new GeneralTransformGroup());

            result.Children.Add(new TranslateTransform(_Left, _Top));
            return result;
        }

        public void Detach()
        {
            _AdornerLayer.Remove(this);
        }

    }
}
