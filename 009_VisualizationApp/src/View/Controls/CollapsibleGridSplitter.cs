/*
 * Makes one neighbouring column snap shut when a drag leaves it at or below a width threshold, and
 * gives it back its earlier widths when it reopens. On Loaded, the splitter finds the columns just
 * before and just after its own grid column. Only if both exist and one of them is collapsible
 * does it listen for mouse capture gained and lost. When capture starts on an expanded layout,
 * both widths are cached in each column's Tag. When capture is lost, ActualWidth is compared with
 * CollapseThreshold, and the code either sets IsCollapsed, snaps the column back, or stores the
 * new expanded widths. Clearing IsCollapsed, whether by a drag or through a binding, restores the
 * widths cached in Tag.
 */
namespace Visualization.App.View.Controls
{
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;

    /// <summary>
    /// <see cref="GridSplitter"/> that modifies the column containing the <see cref="CollapsibleColumnDefinition"/> so
    /// the column will "snap" closed at the <see cref="CollapseThreshold"/>. Collapse action is still supportable by
    /// dragging the splitter, but it is gated by the width of the column after releasing the mouse.
    /// There must be exactly one <see cref="CollapsibleColumnDefinition"/> in the split.
    /// </summary>
    public class CollapsibleGridSplitter : GridSplitter
    {

        #region Propeties

        /// <summary>
        /// Attached property for managing collapsed state for this splitter.
        /// This dependency object is binds two-way to the collapsed state of the <see cref="CollapsibleColumnDefinition"/>,
        /// enabling polled updates to the state.
        /// </summary>
        public static readonly DependencyProperty IsCollapsedProperty =
            DependencyProperty.Register(
                nameof(IsCollapsed),
                typeof(bool),
                typeof(CollapsibleGridSplitter),
                new FrameworkPropertyMetadata(
                    defaultValue: false,
                    flags: FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsMeasure,
                    propertyChangedCallback: new PropertyChangedCallback(OnIsCollapsedChanged)));

        /// <summary>
        /// Dependency property for the <see cref="CollapseThreshold"/>
        /// </summary>
        public static readonly DependencyProperty CollapseThresholdProperty =
            DependencyProperty.Register(
                nameof(CollapseThreshold),
                typeof(double),
                typeof(CollapsibleGridSplitter),
                new FrameworkPropertyMetadata(defaultValue: 20.0));

        /// <inheritdoc cref="IsCollapsedProperty"/>
        public bool IsCollapsed
        {
            // The default is false. The registered callback runs only when the stored value
            // actually changes, and bindings on this property are two-way unless declared
            // otherwise.
            get => (bool)GetValue(IsCollapsedProperty);
            set => SetValue(IsCollapsedProperty, value);
        }

        /// <summary>
        /// When the column with a width less than this value after an mouse capture is lost,
        /// the state will be considered collapsed. This may be overridden by manipulating the <see cref="IsCollapsed"/> property
        /// </summary>
        public double CollapseThreshold
        {
            // This is compared with a column's ActualWidth when capture is lost: at or below it an
            // expanded column collapses, and above it a collapsed one reopens. The default is 20.
            get => (double)GetValue(CollapseThresholdProperty);
            set => SetValue(CollapseThresholdProperty, value);
        }

        #endregion


        /// <summary>
        /// Setup waits for Loaded because it needs Parent and the splitter's Grid.Column to find
        /// the neighbouring columns.
        /// </summary>
        public CollapsibleGridSplitter()
        {
            AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(Initialize));
        }

        private void Initialize(object sender, RoutedEventArgs args)
        {
            var parent = Parent as Grid;

            (_LeftColumn, _RightColumn) = GetColumnDefinitions(parent);

            _IsCollapsibleLeft = _LeftColumn is CollapsibleColumnDefinition;

            if (_LeftColumn != null && _RightColumn != null)
            {
                if (_LeftColumn is CollapsibleColumnDefinition || _RightColumn is CollapsibleColumnDefinition)
                {
                    // handledEventsToo makes these handlers run even when the capture events have
                    // already been marked handled.
                    AddHandler(UIElement.GotMouseCaptureEvent, new RoutedEventHandler(this.OnGotMouseCapture), handledEventsToo: true);
                    AddHandler(UIElement.LostMouseCaptureEvent, new RoutedEventHandler(this.OnMouseCaptureLost), handledEventsToo: true);
                    return;
                }
            }

            // Reached when the parent is not a Grid, a neighbour column is missing, or neither
            // neighbour is collapsible. The splitter then still resizes, but no capture handler is
            // added, so it never snaps.
            Logging.Logger.Default().Fatal($"[{nameof(CollapsibleGridSplitter)}.{nameof(Initialize)}] " +
                $"At least one column definition was not found! left: {_LeftColumn != null}, right: {_RightColumn != null}");
        }

        private (ColumnDefinition, ColumnDefinition) GetColumnDefinitions(Grid parent)
        {
            if (parent == null)
            {
                return (null, null);
            }

            // Neighbours are the columns at index minus and plus one from the splitter's own
            // column. In column 1 of three columns, left is columns[0] and right is columns[2]; in
            // column 0, left is null.
            var column = Grid.GetColumn(this);
            var columns = parent.ColumnDefinitions;

            var prevColumn = column - 1 >= 0 ? columns[column - 1] : null;
            var nextColumn = column + 1 < columns.Count ? columns[column + 1] : null;

            return (prevColumn, nextColumn);
        }

        [Conditional("DEBUG")]
        private void AssertSetup(ColumnDefinition left, ColumnDefinition right)
        {
        }

        [Conditional("DEBUG")]
        private static void AssertColumnDefinitionBinding(ColumnDefinition definition)
        {
            // assert not null
            if (!(definition is CollapsibleColumnDefinition cd))
            {
                return;
            }

            var expr = cd.GetBindingExpression(CollapsibleColumnDefinition.ExpandedWidthProperty);

            if (expr != null)
            {
                // inspect binding mode and path
                var mode = expr.ParentBinding.UpdateSourceTrigger;
            }
        }

        [Conditional("DEBUG")]
        private static void Assert(bool condition, string message = "No message.")
        {
            // FOR DEBUG ONLY
            if (!condition)
            {
                Logging.Logger.Default().Fatal($"Assertion failed: {message}");

                if (!Debugger.IsAttached)
                {
                    Debugger.Launch();
                }
            }
        }

        /// <summary>
        /// Only the expand direction is handled here. When IsCollapsed turns false, both columns
        /// get back the GridLength cached in their Tag; turning true changes no width in this
        /// class. It returns early before Loaded has found the columns.
        /// </summary>
        private static void OnIsCollapsedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is CollapsibleGridSplitter splitter))
            {
                return;
            }

            if (splitter._RightColumn == null || splitter._LeftColumn == null)
            {
                return;
            }

            if (splitter.IsCollapsed)
            {
                return;
            }

            // Tag holds the widths cached at the last drag start or the last expanded drag end. A
            // Tag that is not a GridLength, as before any drag, leaves the width as it is.
            if (splitter._RightColumn.Tag is GridLength beforeWidth)
            {
                // restore on expanded state
                splitter._RightColumn.Width = beforeWidth;
            }

            if (splitter._LeftColumn.Tag is GridLength leftWidth)
            {
                splitter._LeftColumn.Width = leftWidth;
            }
        }

        // grid columns cache their widths on mouse capture
        private void OnGotMouseCapture(object sender, RoutedEventArgs e)
        {
            if (_RightColumn == null || _LeftColumn == null)
            {
                return;
            }

            // Skipping the cache while collapsed keeps the widths from before the collapse in Tag,
            // so reopening restores them rather than the collapsed widths.
            if (IsCollapsed)
            {
                // we allow modification of right column when the state is collapsed
                // since we're tracking what happens to the other columns in the system when we collapse
                // this allows us the best-case feel and state management while collapsing
                return;
            }
            
            // cache, for later restore
            _RightColumn.Tag = _RightColumn.Width;
            _LeftColumn.Tag = _LeftColumn.Width;
        }

        /// <summary>
        /// The columns are non-null here because these handlers are only added once both were
        /// found. While collapsed, dragging the collapsible side past the threshold reopens it and
        /// anything less snaps it back. While expanded, dropping it at or below the threshold
        /// collapses it; otherwise the new widths become the expanded and cached widths.
        /// </summary>
        private void OnMouseCaptureLost(object sender, RoutedEventArgs e)
        {
            var threshold = this.CollapseThreshold;
            
            if (this.IsCollapsed)
            {
                // Example with the default threshold of 20 and a collapsible right column:
                // released at 35, it reopens with 35 as its new width; released at 12, it takes
                // the last branch and snaps back.
                if (!_IsCollapsibleLeft && _RightColumn.ActualWidth > threshold)
                {
                    // cache
                    _RightColumn.Tag = _RightColumn.Width;
                    _LeftColumn.Tag = _LeftColumn.Width;

                    // Passes the current widths into ExpandedWidth, and out through any binding on
                    // it, so the expanded size held outside this control follows the drag.
                    UpdateSource(_LeftColumn, _LeftColumn.Width);
                    UpdateSource(_RightColumn, _RightColumn.Width);

                    if (!_IsCollapsibleLeft)
                    {
                        // Clearing IsCollapsed fires the change callback, which restores widths
                        // from Tag. Because Tag was just set to the current widths, the dragged
                        // layout stays.
                        IsCollapsed = false;
                    }
                }
                else if (_IsCollapsibleLeft && _LeftColumn.ActualWidth > threshold)
                {
                    // cache
                    _RightColumn.Tag = _RightColumn.Width;
                    _LeftColumn.Tag = _LeftColumn.Width;

                    UpdateSource(_LeftColumn, _LeftColumn.Width);
                    UpdateSource(_RightColumn, _RightColumn.Width);

                    if (_IsCollapsibleLeft)
                    {
                        IsCollapsed = false;
                    }
                }
                else
                {
                    // The drag ended at or below the threshold, so the collapsible column is
                    // returned to its collapsed width.
                    if (_IsCollapsibleLeft)
                    {
                        // re-apply the binding
                        SnapBack(_LeftColumn as CollapsibleColumnDefinition);
                    }
                    else
                    {
                        SnapBack(_RightColumn as CollapsibleColumnDefinition);
                    }
                }
            }
            else
            {
                // The right column is checked first. If it is at or below the threshold while the
                // left is the collapsible one, nothing changes, including the cache.
                if (_RightColumn.ActualWidth <= threshold)
                {
                    // crossing the threshold
                    if (!_IsCollapsibleLeft)
                    {
                        // Tag still holds the widths cached when capture began, so a later expand
                        // restores the layout from before this drag. For example, with left 200
                        // and right 300 at drag start, right dropped to 10, then reopening sets
                        // 200 and 300 back.
                        IsCollapsed = true;
                    }
                }
                else if (_LeftColumn.ActualWidth <= threshold)
                {
                    if (_IsCollapsibleLeft)
                    {
                        IsCollapsed = true;
                    }
                }
                else
                {
                    // Both columns stayed above the threshold, so this drag defines the new
                    // expanded layout and restore point.
                    UpdateSource(_LeftColumn, _LeftColumn.Width);
                    UpdateSource(_RightColumn, _RightColumn.Width);

                    // cache larger width
                    _RightColumn.Tag = _RightColumn.Width;
                    _LeftColumn.Tag = _LeftColumn.Width;
                }
            }
        }

        /// <summary>
        /// Only a CollapsibleColumnDefinition takes the width; for a plain column or null this does
        /// nothing.
        /// </summary>
        private static void UpdateSource(ColumnDefinition cd, GridLength length)
        {
            if (cd == null)
            {
                return;
            }

            if (cd is CollapsibleColumnDefinition collapsible)
            {
                // Setting ExpandedWidth and then calling UpdateSource writes the value to a bound
                // source. With no binding, the expression is null and only the local value
                // changes.
                collapsible.ExpandedWidth = length;

                // update source (width) binding if there is one
                collapsible.GetBindingExpression(CollapsibleColumnDefinition.ExpandedWidthProperty)?.UpdateSource();
            }
        }

        /// <summary>
        /// Binds Width one-way to the column's own CollapsedWidth, replacing whatever value the
        /// drag left on Width, so the column returns to and follows its collapsed width. Null does
        /// nothing.
        /// </summary>
        private static void SnapBack(CollapsibleColumnDefinition cd)
        {
            if (cd == null)
            {
                return;
            }

            // bind the width to the collapsed one
            BindingOperations.SetBinding(
                target: cd,
                dp: CollapsibleColumnDefinition.WidthProperty,
                binding: new Binding()
                {
                    Source = cd,
                    Path = new PropertyPath(nameof(cd.CollapsedWidth)),
                    Mode = BindingMode.OneWay
                });
        }

        /// <summary>
        /// True when the collapsible column is the left neighbour. When false, the code treats the
        /// right neighbour as the collapsible one.
        /// </summary>
        private bool _IsCollapsibleLeft;
        /// <summary>
        /// Set on Loaded. It is null until then, or when the splitter has no neighbour on that
        /// side.
        /// </summary>
        private ColumnDefinition _LeftColumn;
        private ColumnDefinition _RightColumn;
    }
}
