/*
 * Searches the WPF visual tree in three ways: down for the first descendant of a type, up for the
 * nearest ancestor of a type, and down for a descendant of a type with a given Name. Every search
 * returns null when nothing matches instead of throwing. Only visual children count, so an element
 * whose template has not been applied yet has no children to search.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Visualization.App.View.Helper {
    internal static class VisualTreeHelperExtensions {

        public static T FindVisualChild<T>(this DependencyObject obj, bool includeParent = false) where T : DependencyObject {
            if (includeParent) {
                if (obj is T directMatch) {
                    return directMatch;
                }
            }

            // All direct children are tested before any recursion, so a direct child wins over a
            // deeper match found under an earlier sibling.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++) {
                T child = VisualTreeHelper.GetChild(obj, i) as T;
                if (child != null) {
                    return child;
                }
            }

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++) {
                // includeParent is left false because the loop above has already tested each
                // child.
                T childOfChild = FindVisualChild<T>(VisualTreeHelper.GetChild(obj, i));
                if (childOfChild != null) {
                    return childOfChild;
                }
            }

            return null;
        }

        public static T FindParent<T>(this DependencyObject child, bool includeChild = false) where T : DependencyObject {
            if (includeChild) {
                if (child is T directMatch) {
                    return directMatch;
                }
            }

            while (true) {
                if (child == null) {
                    return null as T;
                }

                DependencyObject parentObject;
                // GetParent throws for objects that are not a Visual or Visual3D; catching the
                // exception turns a walk that reaches such an element into a null result.
                try {
                    parentObject = VisualTreeHelper.GetParent(child);
                    if (parentObject == null) {
                        return null as T;
                    }
                } catch (ArgumentNullException) {
                    return null as T;
                } catch (InvalidOperationException) {
                    return null as T;
                }

                if (parentObject is T parent) {
                    return parent;
                }

                child = parentObject;
            }
        }

        public static T FindChild<T>(DependencyObject parent, string childName) where T : DependencyObject {
            if (parent == null) {
                return null;
            }

            T foundChild = null;

            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++) {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);

                // A child of another type is searched recursively, and its first hit ends the
                // search. When childName is given, a child of type T whose Name differs is skipped
                // together with its whole subtree.
                if (child is T t == false) {
                    foundChild = FindChild<T>(child, childName);
                    if (foundChild == null) {
                        continue;
                    }
                    break;
                }

                if (string.IsNullOrEmpty(childName) == false) {
                    if ((child is FrameworkElement frameworkElement) == false || frameworkElement.Name != childName) {
                        continue;
                    }
                    foundChild = (T)child;
                    break;
                }

                foundChild = (T)child;
                break;
            }
            return foundChild;
        }
    }
}
