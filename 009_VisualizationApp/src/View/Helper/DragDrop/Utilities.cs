/*
 * Helpers of DragDropHelper: the drag start threshold, the list orientation, the half of an item
 * the pointer is in, and removing and inserting items in the list bound to an ItemsControl (its
 * ItemsSource when it is an IList, otherwise its Items).
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Visualization.App.View.Helper.DragDrop
{
    internal static class Utilities
    {
        /// <summary>
        /// Whether the pointer moved at least the system's minimum drag distance in one direction.
        /// </summary>
        public static bool IsMovementBigEnough(Point initialMousePosition, Point currentPosition)
        {
            return Math.Abs(currentPosition.X - initialMousePosition.X) >= SystemParameters.MinimumHorizontalDragDistance
                || Math.Abs(currentPosition.Y - initialMousePosition.Y) >= SystemParameters.MinimumVerticalDragDistance;
        }

        /// <summary>
        /// Whether the items panel holding the container stacks its items vertically; true when it
        /// cannot be told.
        /// </summary>
        public static bool HasVerticalOrientation(FrameworkElement itemContainer)
        {
            if (itemContainer == null || !(VisualTreeHelper.GetParent(itemContainer) is Panel panel))
            {
                return true;
            }

            if (panel is StackPanel stackPanel)
            {
                return stackPanel.Orientation == Orientation.Vertical;
            }

            if (panel is WrapPanel wrapPanel)
            {
                return wrapPanel.Orientation == Orientation.Vertical;
            }

            if (panel is VirtualizingStackPanel virtualizingPanel)
            {
                return virtualizingPanel.Orientation == Orientation.Vertical;
            }

            return true;
        }

        /// <summary>
        /// Whether the point (relative to the container) lies in its top half, or its left half for
        /// horizontal lists.
        /// </summary>
        public static bool IsInFirstHalf(FrameworkElement container, Point clickedPoint, bool hasVerticalOrientation)
        {
            if (hasVerticalOrientation)
            {
                return clickedPoint.Y < container.ActualHeight / 2;
            }

            return clickedPoint.X < container.ActualWidth / 2;
        }

        /// <summary>
        /// Removes the item and returns its former index, or -1 when it was not in the list.
        /// </summary>
        public static int RemoveItemFromItemsControl(ItemsControl itemsControl, object itemToRemove)
        {
            if (itemsControl == null || itemToRemove == null)
            {
                return -1;
            }

            int index = itemsControl.Items.IndexOf(itemToRemove);
            if (index == -1)
            {
                return -1;
            }

            if (itemsControl.ItemsSource is IList list)
            {
                list.RemoveAt(list.IndexOf(itemToRemove));
            }
            else
            {
                itemsControl.Items.RemoveAt(index);
            }

            return index;
        }

        /// <summary>
        /// Inserts the item at the index, or appends it when the index is past the end.
        /// </summary>
        public static void InsertItemInItemsControl(ItemsControl itemsControl, object itemToInsert, int insertionIndex)
        {
            if (itemsControl == null || itemToInsert == null || insertionIndex < 0)
            {
                return;
            }

            if (itemsControl.ItemsSource is IList list)
            {
                list.Insert(Math.Min(insertionIndex, list.Count), itemToInsert);
            }
            else
            {
                itemsControl.Items.Insert(Math.Min(insertionIndex, itemsControl.Items.Count), itemToInsert);
            }
        }
    }
}
