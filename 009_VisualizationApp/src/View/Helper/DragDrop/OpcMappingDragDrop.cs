/*
 * Drags a value of the OPC settings' value list onto a slot of its mapping list. IsValueSource on an
 * element of a selection item starts the drag with the item's drag data; IsMappingSlot on an
 * element of a mapping item accepts the drop when that slot can take it, and hands it the data.
 */
using System.Windows;
using System.Windows.Input;
using Visualization.App.ViewModel.SubContent.Configuration.OpcServer;

namespace Visualization.App.View.Helper.DragDrop
{
    internal static class OpcMappingDragDrop
    {
        private const string DATA_FORMAT = "OpcMappingValue";

        public static readonly DependencyProperty IsValueSourceProperty = DependencyProperty.RegisterAttached(
            "IsValueSource", typeof(bool), typeof(OpcMappingDragDrop), new PropertyMetadata(false, OnIsValueSourceChanged));

        public static readonly DependencyProperty IsMappingSlotProperty = DependencyProperty.RegisterAttached(
            "IsMappingSlot", typeof(bool), typeof(OpcMappingDragDrop), new PropertyMetadata(false, OnIsMappingSlotChanged));

        public static bool GetIsValueSource(DependencyObject obj) => (bool)obj.GetValue(IsValueSourceProperty);

        public static void SetIsValueSource(DependencyObject obj, bool value) => obj.SetValue(IsValueSourceProperty, value);

        public static bool GetIsMappingSlot(DependencyObject obj) => (bool)obj.GetValue(IsMappingSlotProperty);

        public static void SetIsMappingSlot(DependencyObject obj, bool value) => obj.SetValue(IsMappingSlotProperty, value);

        private static void OnIsValueSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FrameworkElement element && (bool)e.NewValue)
            {
                element.MouseMove += OnValueSourceMouseMove;
            }
        }

        private static void OnIsMappingSlotChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FrameworkElement element && (bool)e.NewValue)
            {
                element.AllowDrop = true;
                element.DragOver += OnMappingSlotDragOver;
                element.Drop += OnMappingSlotDrop;
            }
        }

        private static void OnValueSourceMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed
                || !(sender is FrameworkElement element)
                || !(element.DataContext is OpcSettingsSelectionItemViewModel item))
            {
                return;
            }

            System.Windows.DragDrop.DoDragDrop(element, new DataObject(DATA_FORMAT, item.CreateDragDropData()), DragDropEffects.Copy);
        }

        private static void OnMappingSlotDragOver(object sender, DragEventArgs e)
        {
            e.Effects = sender is FrameworkElement { DataContext: OpcSettingsMappingItemViewModel slot } && slot.CanDrop(e.Data.GetData(DATA_FORMAT))
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            e.Handled = true;
        }

        private static void OnMappingSlotDrop(object sender, DragEventArgs e)
        {
            if (sender is FrameworkElement { DataContext: OpcSettingsMappingItemViewModel slot })
            {
                slot.Drop(e.Data.GetData(DATA_FORMAT));
            }

            e.Handled = true;
        }
    }
}
