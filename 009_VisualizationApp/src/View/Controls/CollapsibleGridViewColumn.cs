namespace Visualization.App.View.Controls
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;

    using Logging;

    /// <summary>
    /// This class is a work around to collapsing GridViewColumns in a ListView
    /// </summary>
    internal sealed class CollapsibleGridViewColumn : GridViewColumn
    {
        #region Private fields

        /// <summary>
        /// Because of a problem with templating inside of the Header in a GridViewColumn
        /// we need to prevent the GridViewColumn Width from going below a min
        /// Found this by testing out different sizes, this has worked for all situations
        /// Tried 1 (would not size back down), 2.9 (would not size back down), 3 (error after a while of sizing back and forth); this value works all the time
        /// </summary>
        private const double EXPANDED_MIN_WIDTH = 20;

        #endregion Private fields

        #region Constructors

        /// <summary>
        /// Constructor for our component
        /// </summary>
        public CollapsibleGridViewColumn()
        {
            // Width starts out bound two-way to ExpandedWidth, so resizing the expanded column by
            // dragging its header writes the new width back into ExpandedWidth and it is restored
            // after a collapse.
            var widthBinding = CreateWidthBinding(this);
            BindingOperations.SetBinding(this, WidthProperty, widthBinding);

            // The header uses ExpandedHeaderStyle until IsCollapsed becomes true, and returns to
            // it whenever IsCollapsed goes back to false.
            var expandedHeaderStyleBinding = CreateExpandedHeaderStyleBinding(this);
            BindingOperations.SetBinding(this, HeaderContainerStyleProperty, expandedHeaderStyleBinding);
        }

        #endregion Constructors

        #region Dependency properties (CollapsedHeaderStyle)

        /// <summary>
        /// Attached dependency property with a global scope, it will allow us to set the CollapsedHeaderStyle Style on the object we attached it to
        /// </summary>
        public static readonly DependencyProperty CollapsedHeaderStyleProperty = DependencyProperty.RegisterAttached
            ("CollapsedHeaderStyle", typeof(Style), typeof(CollapsibleGridViewColumn));

        /// <summary>
        /// Getter for the attached CollapsedHeaderStyle Dependency property
        /// </summary>
        /// <param name="element">Element to retrieve the value for</param>
        /// <returns>Style to be used for creating the header when GridViewColumn has IsCollapsed = true</returns>
        public static Style GetCollapsedHeaderStyle(UIElement element)
        {
            return (Style)element?.GetValue(CollapsedHeaderStyleProperty);
        }

        /// <summary>
        /// Setter for the attached CollapsedHeaderStyle Dependency property
        /// </summary>
        /// <param name="element">Element to set the value for</param>
        /// <param name="value">Style to be used for creating the header when GridViewColumn has IsCollapsed = true</param>
        public static void SetCollapsedHeaderStyle(UIElement element, Style value)
        {
            element?.SetValue(CollapsedHeaderStyleProperty, value);
        }

        /// <summary>
        /// Getter/Setter for non-attached use of the CollapsedHeaderStyle Dependency property
        /// </summary>
        public Style CollapsedHeaderStyle
        {
            get { return (Style)GetValue(CollapsedHeaderStyleProperty); }
            set { SetValue(CollapsedHeaderStyleProperty, value); }
        }

        #endregion Dependency properties (CollapsedHeaderStyle)

        #region Dependency properties (ExpandedHeaderStyle)

        /// <summary>
        /// Attached dependency property with a global scope, it will allow us to set the ExpandedHeaderStyle Style on the object we attached it to
        /// </summary>
        public static readonly DependencyProperty ExpandedHeaderStyleProperty = DependencyProperty.RegisterAttached
            ("ExpandedHeaderStyle", typeof(Style), typeof(CollapsibleGridViewColumn));

        /// <summary>
        /// Getter for the attached ExpandedHeaderStyle Dependency property
        /// </summary>
        /// <param name="element">Element to retrieve the value for</param>
        /// <returns>Style to be used for creating the header only when GridViewColumn is not IsCollapsed</returns>
        public static Style GetExpandedHeaderStyle(UIElement element)
        {
            return (Style)element?.GetValue(ExpandedHeaderStyleProperty);
        }

        /// <summary>
        /// Setter for the attached ExpandedHeaderStyle Dependency property
        /// </summary>
        /// <param name="element">Element to set the value for</param>
        /// <param name="value">Style to be used for creating the header only when GridViewColumn is not IsCollapsed</param>
        public static void SetExpandedHeaderStyle(UIElement element, Style value)
        {
            element?.SetValue(ExpandedHeaderStyleProperty, value);
        }

        /// <summary>
        /// Getter/Setter for non-attached use of the ExpandedHeaderStyle Dependency property
        /// </summary>
        public Style ExpandedHeaderStyle
        {
            get { return (Style)GetValue(ExpandedHeaderStyleProperty); }
            set { SetValue(ExpandedHeaderStyleProperty, value); }
        }

        #endregion Dependency properties (ExpandedHeaderStyle)

        #region Dependency properties (ExpandedWidth)

        /// <summary>
        /// Attached dependency property with a global scope, it will allow us to set the ExpandedWidth value on the object we attached it to
        /// </summary>
        public static readonly DependencyProperty ExpandedWidthProperty = DependencyProperty.RegisterAttached
            ("ExpandedWidth", typeof(double), typeof(CollapsibleGridViewColumn), new PropertyMetadata(Double.NaN, OnExpandedWithChangedCallback, CoerceExpandedWithCallback));

        /// <summary>
        /// Intentionally empty; the metadata only needs the coerce callback, and nothing reacts to
        /// the change itself.
        /// </summary>
        private static void OnExpandedWithChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Raises any ExpandedWidth below EXPANDED_MIN_WIDTH to that minimum, for example 5 becomes
        /// 20. NaN compares false against the minimum, so the default NaN (auto width) passes
        /// through unchanged.
        /// </summary>
        private static object CoerceExpandedWithCallback(DependencyObject d, object baseValue)
        {
            if (baseValue is Double)
            {
                Double originalValue = (Double)baseValue;
                if (originalValue < EXPANDED_MIN_WIDTH)
                {
                    return EXPANDED_MIN_WIDTH;
                }
            }

            return baseValue;
        }

        /// <summary>
        /// Getter for the attached ExpandedWidth Dependency property
        /// </summary>
        /// <param name="element">Element to retrieve the value for</param>
        /// <returns>Double value representing the width of a GridViewColumn when not IsCollapsed</returns>
        public static Double GetExpandedWidth(UIElement element)
        {
            // Returns NaN for a null element, the same as the property default, so callers get
            // auto width instead of an exception.
            if (element == null)
            {
                return Double.NaN;
            }

            return (Double)element.GetValue(ExpandedWidthProperty);
        }

        /// <summary>
        /// Setter for the attached ExpandedWidth Dependency property
        /// </summary>
        /// <param name="element">Element to set the value for</param>
        /// <param name="value">Double value representing the width of a GridViewColumn when not IsCollapsed</param>
        public static void SetExpandedWidth(UIElement element, Double value)
        {
            element?.SetValue(ExpandedWidthProperty, value);
        }

        /// <summary>
        /// Getter/Setter for non-attached use of the ExpandedWidth Dependency property
        /// </summary>
        public Double ExpandedWidth
        {
            get { return (Double)GetValue(ExpandedWidthProperty); }
            set { SetValue(ExpandedWidthProperty, value); }
        }

        #endregion Dependency properties (ExpandedWidth)

        #region Dependency properties (IsCollapsed)

        /// <summary>
        /// Attached dependency property with a global scope, it will allow us to set the IsCollapsed on the object we attached it to
        /// </summary>
        public static readonly DependencyProperty IsCollapsedProperty = DependencyProperty.RegisterAttached
            ("IsCollapsed", typeof(bool), typeof(CollapsibleGridViewColumn), new PropertyMetadata(false, OnIsCollapsedChangedCallback));

        /// <summary>
        /// Getter for the attached IsCollapsed Dependency property
        /// </summary>
        /// <param name="element">Element to retrieve the value for</param>
        /// <returns>Boolean representing the state of the GridViewColumn</returns>
        public static bool GetIsCollapsed(UIElement element)
        {
            // A null element reads as not collapsed, the same as the property default.
            if (element == null)
            {
                return false;
            }

            return (bool)element.GetValue(IsCollapsedProperty);
        }

        /// <summary>
        /// Setter for the attached IsCollapsed Dependency property
        /// </summary>
        /// <param name="element">Element to set the value for</param>
        /// <param name="value">Boolean representing the state of the GridViewColumn</param>
        public static void SetIsCollapsed(UIElement element, bool value)
        {
            element?.SetValue(IsCollapsedProperty, value);
        }

        /// <summary>
        /// Getter/Setter for non-attached use of the IsCollapsed Dependency property
        /// </summary>
        public bool IsCollapsed
        {
            get { return (bool)GetValue(IsCollapsedProperty); }
            set { SetValue(IsCollapsedProperty, value); }
        }

        /// <summary>
        /// Collapsing drops the two-way Width binding before setting Width to 0, so the zero width
        /// is never written back into ExpandedWidth. Expanding binds Width to ExpandedWidth again,
        /// which restores the last expanded width.
        /// </summary>
        private static void OnIsCollapsedChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs args)
        {
            CollapsibleGridViewColumn gvc = d as CollapsibleGridViewColumn;
            if (gvc == null)
            {
                // IsCollapsed is registered as attached, so it can be set on elements that are not
                // columns; those are logged and otherwise ignored.
                Logger.Default().Error($"[OnIsCollapsedChangedCallback]: Sender was of unexpected type '{d?.GetType().Name}'.");
                return;
            }

            if (gvc.IsCollapsed)
            {
                // Only needed if they are using a collapsed style
                if (gvc.CollapsedHeaderStyle != null)
                {
                    var widthBinding = CreateCollapsedHeaderStyleBinding(gvc);
                    BindingOperations.SetBinding(gvc, HeaderContainerStyleProperty, widthBinding);

                    // Have to do this here because the coerce is not called
                    if (gvc.ExpandedWidth < EXPANDED_MIN_WIDTH)
                    {
                        gvc.ExpandedWidth = EXPANDED_MIN_WIDTH;
                    }
                }

                // Clearing must happen before the assignment, otherwise setting Width would push 0
                // through the two-way binding into ExpandedWidth.
                BindingOperations.ClearBinding(gvc, WidthProperty);
                gvc.Width = 0;
            }
            else
            {
                var headerStyle = CreateExpandedHeaderStyleBinding(gvc);
                BindingOperations.SetBinding(gvc, HeaderContainerStyleProperty, headerStyle);

                var widthBinding = CreateWidthBinding(gvc);
                BindingOperations.SetBinding(gvc, WidthProperty, widthBinding);
            }
        }

        #endregion Dependency properties (IsCollapsed)

        #region Private methods

        /// <summary>
        /// Helper function to create the header style binding
        /// </summary>
        /// <param name="gvc">GridViewColumn to set the binding for</param>
        /// <returns>Binding ready to be placed on the gvc HeaderContainerStyleProperty</returns>
        private static Binding CreateExpandedHeaderStyleBinding(CollapsibleGridViewColumn gvc)
        {
            return new Binding
            {
                Source = gvc,
                Path = new PropertyPath("ExpandedHeaderStyle"),
                Mode = BindingMode.OneWay,
            };
        }

        /// <summary>
        /// Helper function to create the header style binding
        /// </summary>
        /// <param name="gvc">GridViewColumn to set the binding for</param>
        /// <returns>Binding ready to be placed on the gvc HeaderContainerStyleProperty</returns>
        private static Binding CreateCollapsedHeaderStyleBinding(CollapsibleGridViewColumn gvc)
        {
            return new Binding
            {
                Source = gvc,
                Path = new PropertyPath("CollapsedHeaderStyle"),
                Mode = BindingMode.OneWay,
            };
        }

        /// <summary>
        /// Helper function to create the width binding
        /// </summary>
        /// <param name="gvc">GridViewColumn to set the binding for</param>
        /// <returns>Binding ready to be placed on the gvc widthProperty</returns>
        private static Binding CreateWidthBinding(CollapsibleGridViewColumn gvc)
        {
            // TwoWay so that user resizes of the column update ExpandedWidth; the expanded header
            // style bindings are OneWay because the header never writes a style back.
            return new Binding
            {
                Source = gvc,
                Path = new PropertyPath("ExpandedWidth"),
                Mode = BindingMode.TwoWay,
            };
        }

        #endregion Private methods
    }
}
