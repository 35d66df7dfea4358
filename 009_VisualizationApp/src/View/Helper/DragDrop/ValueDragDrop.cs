/*
 * Drags a value of a value list onto the place that takes it: a slot of the OPC settings' mapping
 * list, or a schema page in edit mode (placed where it is dropped). IsValueSource on an element of a
 * selection item starts the drag with the item; IsValueTarget on an element of a mapping slot or on
 * a schema page's area accepts the drop when that target can take it.
 */
using System.Windows;
using System.Windows.Input;
using Visualization.App.ViewModel.SubContent.Configuration.OpcServer;
using Visualization.App.ViewModel.SubContent.Home.Schema;

namespace Visualization.App.View.Helper.DragDrop
{
    internal static class ValueDragDrop
    {
        /// <summary>
        /// Key under which the source stores the dragged view model in the DataObject and TryDrop
        /// reads it back; if the two sides used different strings, GetData would find nothing and
        /// every drop would be refused.
        /// </summary>
        private const string DATA_FORMAT = "ValueSelectionItem";

        /// <summary>
        /// Setting this flag to true hooks the element's MouseMove so that a drag can start from
        /// it; the handler is added only when the new value is true.
        /// </summary>
        public static readonly DependencyProperty IsValueSourceProperty = DependencyProperty.RegisterAttached(
            "IsValueSource", typeof(bool), typeof(ValueDragDrop), new PropertyMetadata(false, OnIsValueSourceChanged));

        public static readonly DependencyProperty IsValueTargetProperty = DependencyProperty.RegisterAttached(
            "IsValueTarget", typeof(bool), typeof(ValueDragDrop), new PropertyMetadata(false, OnIsValueTargetChanged));

        public static bool GetIsValueSource(DependencyObject obj) => (bool)obj.GetValue(IsValueSourceProperty);

        public static void SetIsValueSource(DependencyObject obj, bool value) => obj.SetValue(IsValueSourceProperty, value);

        public static bool GetIsValueTarget(DependencyObject obj) => (bool)obj.GetValue(IsValueTargetProperty);

        public static void SetIsValueTarget(DependencyObject obj, bool value) => obj.SetValue(IsValueTargetProperty, value);

        private static void OnIsValueSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FrameworkElement element && (bool)e.NewValue)
            {
                element.MouseMove += OnValueSourceMouseMove;
            }
        }

        private static void OnIsValueTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FrameworkElement element && (bool)e.NewValue)
            {
                element.AllowDrop = true;
                element.DragOver += OnValueTargetDragOver;
                element.Drop += OnValueTargetDrop;
            }
        }

        private static void OnValueSourceMouseMove(object sender, MouseEventArgs e)
        {
            // A drag starts only while the left button is held and the element's DataContext is
            // one of the two selection item types. DoDragDrop carries that DataContext itself as
            // the payload and offers only Copy.
            if (e.LeftButton == MouseButtonState.Pressed
                && sender is FrameworkElement { DataContext: OpcSettingsSelectionItemViewModel or SchemaSelectionItemViewModel } element)
            {
                System.Windows.DragDrop.DoDragDrop(element, new DataObject(DATA_FORMAT, element.DataContext), DragDropEffects.Copy);
            }
        }

        private static void OnValueTargetDragOver(object sender, DragEventArgs e)
        {
            // The handler asks TryDrop without acting, so the cursor shows Copy only over a target
            // that would take the payload. DragOver and Drop share that one test, so the two
            // cannot disagree. Marking the event handled stops it routing further.
            e.Effects = TryDrop(sender, e, doDrop: false) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private static void OnValueTargetDrop(object sender, DragEventArgs e)
        {
            TryDrop(sender, e, doDrop: true);
            e.Handled = true;
        }

        private static bool TryDrop(object sender, DragEventArgs e, bool doDrop)
        {
            if (!(sender is FrameworkElement element))
            {
                return false;
            }

            // The switch matches the target's DataContext together with the payload. When the data
            // has nothing in this format, GetData yields null and the pair falls to default, as
            // does any mismatched pair, such as a schema item over a mapping slot.
            switch (element.DataContext, e.Data.GetData(DATA_FORMAT))
            {
                case (OpcSettingsMappingItemViewModel slot, OpcSettingsSelectionItemViewModel item):
                    var dragData = item.CreateDragDropData();
                    if (!slot.CanDrop(dragData)) return false;
                    if (doDrop) slot.Drop(dragData);
                    return true;

                // A schema page takes any schema item, but only while it is in edit mode;
                // otherwise the pattern fails and the drop is refused.
                case (SchemaPageViewModel { IsInEditMode: true } page, SchemaSelectionItemViewModel item):
                    if (doDrop)
                    {
                        // The position is relative to the page element: a drop 120 px right of and
                        // 40 px below its top-left corner passes 120 and 40 to AddValueItem.
                        Point position = e.GetPosition(element);
                        page.AddValueItem(item, position.X, position.Y);
                    }
                    return true;

                default:
                    return false;
            }
        }
    }
}
