/*
 * Places a value of the home tab's value list on a schema page by dragging it there. IsValueSource on an
 * element of a selection item starts the drag with the item; IsPageArea on the area of a schema page accepts
 * the drop while the page is in edit mode and places the value where it was dropped.
 */
using System.Windows;
using System.Windows.Input;
using Visualization.App.ViewModel.SubContent.Home.Schema;

namespace Visualization.App.View.Helper.DragDrop
{
    internal static class SchemaPageDragDrop
    {
        private const string DATA_FORMAT = "SchemaValue";

        public static readonly DependencyProperty IsValueSourceProperty = DependencyProperty.RegisterAttached(
            "IsValueSource", typeof(bool), typeof(SchemaPageDragDrop), new PropertyMetadata(false, OnIsValueSourceChanged));

        public static readonly DependencyProperty IsPageAreaProperty = DependencyProperty.RegisterAttached(
            "IsPageArea", typeof(bool), typeof(SchemaPageDragDrop), new PropertyMetadata(false, OnIsPageAreaChanged));

        public static bool GetIsValueSource(DependencyObject obj) => (bool)obj.GetValue(IsValueSourceProperty);

        public static void SetIsValueSource(DependencyObject obj, bool value) => obj.SetValue(IsValueSourceProperty, value);

        public static bool GetIsPageArea(DependencyObject obj) => (bool)obj.GetValue(IsPageAreaProperty);

        public static void SetIsPageArea(DependencyObject obj, bool value) => obj.SetValue(IsPageAreaProperty, value);

        private static void OnIsValueSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FrameworkElement element && (bool)e.NewValue)
            {
                element.MouseMove += OnValueSourceMouseMove;
            }
        }

        private static void OnIsPageAreaChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FrameworkElement element && (bool)e.NewValue)
            {
                element.AllowDrop = true;
                element.DragOver += OnPageAreaDragOver;
                element.Drop += OnPageAreaDrop;
            }
        }

        private static void OnValueSourceMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed
                || !(sender is FrameworkElement element)
                || !(element.DataContext is SchemaSelectionItemViewModel item))
            {
                return;
            }

            System.Windows.DragDrop.DoDragDrop(element, new DataObject(DATA_FORMAT, item), DragDropEffects.Copy);
        }

        private static void OnPageAreaDragOver(object sender, DragEventArgs e)
        {
            e.Effects = sender is FrameworkElement { DataContext: SchemaPageViewModel { IsInEditMode: true } } && e.Data.GetDataPresent(DATA_FORMAT)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            e.Handled = true;
        }

        private static void OnPageAreaDrop(object sender, DragEventArgs e)
        {
            if (sender is FrameworkElement { DataContext: SchemaPageViewModel { IsInEditMode: true } page } element
                && e.Data.GetData(DATA_FORMAT) is SchemaSelectionItemViewModel item)
            {
                Point position = e.GetPosition(element);
                page.AddValueItem(item, position.X, position.Y);
            }

            e.Handled = true;
        }
    }
}
