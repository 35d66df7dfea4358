/*
 * Makes a TreeView's selection bindable in both directions through the SelectedItem dependency
 * property, which binds two-way by default. From the tree to the source, SelectedItemChanged
 * copies the new item into SelectedItem. From the source to the tree, the change callback looks
 * for the item's generated TreeViewItem, selects it, and clears the tree's current selection when
 * none is found. The search walks nested generators, because each tree level generates its own containers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Xaml.Behaviors;

namespace Visualization.App.View.Helper.Behaviors
{
    public class BindableTreeViewSelectedItemBehavior : Behavior<TreeView>
    {
        #region properties

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }
        #endregion

        #region methods

        /// <summary>
        /// Runs on every change of SelectedItem, including changes made by
        /// OnTreeViewSelectedItemChanged, and then nothing changes because that item has a
        /// container. A null value, or an item whose container has not been generated (for example
        /// one inside a collapsed branch), leads to the currently selected container being
        /// deselected.
        /// </summary>
        private static void OnSelectedItemPropertyChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if ((d as BindableTreeViewSelectedItemBehavior) is not { } behavior)
            {
                return;
            }

            if (behavior.AssociatedObject is not { } associatedObject)
            {
                return;
            }
            
            object? newValue = e.NewValue;

            TreeViewItem? newContainer = GetTreeViewItem(associatedObject, newValue);
            if (newContainer == null)
            {
                TreeViewItem? container = GetTreeViewItem(associatedObject, associatedObject.SelectedItem);
                if (container != null)
                {
                    container.IsSelected = false;
                }
            }
            else
            {
                newContainer.IsSelected = true;
            }
        }
        
        protected override void OnAttached()
        {
            base.OnAttached();
            if (AssociatedObject == null)
            {
                return;
            }

            // Pushes the tree's current selection into the binding before subscribing, so the
            // source and the tree start out equal.
            SelectedItem = AssociatedObject.SelectedItem;
            AssociatedObject.SelectedItemChanged += OnTreeViewSelectedItemChanged;
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            if (AssociatedObject == null)
            {
                return;
            }
            AssociatedObject.SelectedItemChanged -= OnTreeViewSelectedItemChanged;
        }

        private void OnTreeViewSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object?> e)
        {
            SelectedItem = e.NewValue;
        }

        /// <summary>
        /// Returns null for null. Returns the item itself when the tree holds TreeViewItem objects
        /// directly. Otherwise it searches the generated containers, and any exception from that
        /// search is logged and turned into null.
        /// </summary>
        private static TreeViewItem? GetTreeViewItem(TreeView treeView, object? item)
        {
            if (item == null)
            {
                return null;
            }

            if (item is TreeViewItem treeViewItem)
            {
                return treeViewItem;
            }

            try
            {
                return ContainerFromItem(treeView, item);
            }
            catch (Exception e)
            {
                Logging.Logger.Default().Error("[GetTreeViewItem]", e);
            }

            return null;
        }

        private static TreeViewItem? ContainerFromItem(TreeView treeView, object item)
        {
            // Checks the root generator first and only falls back to the recursive walk when the
            // item is not a top-level entry.
            return (TreeViewItem?)treeView.ItemContainerGenerator.ContainerFromItem(item) ??
                   ContainerFromItem(treeView.ItemContainerGenerator, treeView.Items, item);
        }

        /// <summary>
        /// Searches depth first. For each branch it asks that branch's own generator for the item,
        /// then descends into the branch's children. It returns null as soon as one branch has no
        /// generated container, so siblings after that branch are not searched.
        /// </summary>
        private static TreeViewItem? ContainerFromItem(ItemContainerGenerator parentItemContainerGenerator, ItemCollection itemCollection, object item)
        {
            foreach (var branch in itemCollection)
            {
                if (parentItemContainerGenerator.ContainerFromItem(branch) is not TreeViewItem container)
                {
                    return null;
                }

                if (container.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem treeViewItem)
                {
                    return treeViewItem;
                }
                else
                {
                    TreeViewItem? parentContainer = ContainerFromItem(container.ItemContainerGenerator, container.Items,
                        item);
                    if (parentContainer != null)
                    {
                        return parentContainer;
                    }
                }
            }

            return null;
        }
        #endregion

        #region Fields

        #region Public Fields

        /// <summary>
        /// Identifies the <see cref="SelectedItem"/> dependency property.
        /// </summary>
        public static readonly System.Windows.DependencyProperty SelectedItemProperty = System.Windows.DependencyProperty.Register("SelectedItem", typeof(object), typeof(BindableTreeViewSelectedItemBehavior), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedItemPropertyChanged));
        #endregion Public Fields

        #endregion Fields
    }
}
