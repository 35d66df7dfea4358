/*
 * A column that shows CollapsedWidth while IsCollapsed is set and ExpandedWidth otherwise. A
 * CollapsibleGridSplitter beside it binds IsCollapsed and writes the dragged width back into
 * ExpandedWidth.
 */
using System.Windows;
using System.Windows.Controls;

namespace Visualization.App.View.Controls
{
    public class CollapsibleColumnDefinition : ColumnDefinition
    {
        /// <summary>
        /// Binds two-way by default, so a change made here flows back to a bound source; the width
        /// is recomputed on every change.
        /// </summary>
        public static readonly DependencyProperty IsCollapsedProperty = DependencyProperty.Register(
            nameof(IsCollapsed),
            typeof(bool),
            typeof(CollapsibleColumnDefinition),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnWidthsChanged));

        /// <summary>
        /// A star width of one by default, so an expanded column shares space like a plain star
        /// column; setting it while collapsed changes nothing visible until IsCollapsed is cleared.
        /// </summary>
        public static readonly DependencyProperty ExpandedWidthProperty = DependencyProperty.Register(
            nameof(ExpandedWidth),
            typeof(GridLength),
            typeof(CollapsibleColumnDefinition),
            new FrameworkPropertyMetadata(new GridLength(1, GridUnitType.Star), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnWidthsChanged));

        /// <summary>
        /// Unlike the other two properties, binds one-way by default; a width of zero pixels hides
        /// the column.
        /// </summary>
        public static readonly DependencyProperty CollapsedWidthProperty = DependencyProperty.Register(
            nameof(CollapsedWidth),
            typeof(GridLength),
            typeof(CollapsibleColumnDefinition),
            new FrameworkPropertyMetadata(new GridLength(0), OnWidthsChanged));

        public bool IsCollapsed
        {
            get => (bool)GetValue(IsCollapsedProperty);
            set => SetValue(IsCollapsedProperty, value);
        }

        public GridLength ExpandedWidth
        {
            get => (GridLength)GetValue(ExpandedWidthProperty);
            set => SetValue(ExpandedWidthProperty, value);
        }

        public GridLength CollapsedWidth
        {
            get => (GridLength)GetValue(CollapsedWidthProperty);
            set => SetValue(CollapsedWidthProperty, value);
        }

        /// <summary>
        /// All three properties share this callback, which writes Width from their current values
        /// and so overwrites any Width set directly. Width updates only when one of them changes,
        /// so before the first change the column keeps the base default.
        /// </summary>
        private static void OnWidthsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var column = (CollapsibleColumnDefinition)d;
            column.Width = column.IsCollapsed ? column.CollapsedWidth : column.ExpandedWidth;
        }
    }
}
