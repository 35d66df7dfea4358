/*
 * Snaps horizontal scrolling to multiples of StepSize by correcting the offset after every scroll
 * change.
 */
using System;
using System.Windows.Controls;
using Microsoft.Xaml.Behaviors;
namespace Visualization.App.View.Helper.Behaviors
{
    class ScrollViewerHorizontalStepSizeBehavior : Behavior<ScrollViewer>
    {
        #region attr

        public int StepSize { get; set; } = 62;
        #endregion

        #region methods
        protected override void OnAttached()
        {
            AssociatedObject.ScrollChanged += AssociatedObject_ScrollChanged;

            base.OnAttached();
        }

        protected override void OnDetaching()
        {

            AssociatedObject.ScrollChanged -= AssociatedObject_ScrollChanged;

            base.OnDetaching();
        }

        private void AssociatedObject_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var scrollViewer = (ScrollViewer)sender;
            // Rounds to the nearest step. With 62, an offset of 100 gives 1.61, which rounds to 2
            // and yields 124. Math.Round sends halves to the even number, so 93 becomes 124 and 31
            // becomes 0. The correction raises ScrollChanged again, but the offset is already a
            // multiple and stays put.
            var finalScroll = Math.Round(scrollViewer.HorizontalOffset / StepSize, 0) * StepSize;

            scrollViewer.ScrollToHorizontalOffset(finalScroll);
        }
        #endregion
    }
}
