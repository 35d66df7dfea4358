/*
 * Read-only view of a tree node that holds a value of T and gives access to its child TreeNode<T>
 * nodes by index, through a collection or by IndexOf. It also traverses with callbacks that take
 * the value and an int, and flattens to a sequence of values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Communication.Common.Data.Collections
{
    public interface IReadOnlyTreeNode<T>
    {
        TreeNode<T> this[int i] { get; }

        T Value { get; }

        ReadOnlyCollection<TreeNode<T>> Children { get; }

        void Traverse(Action<T, int> action);

        void Traverse(Func<T, int, bool> func);

        IEnumerable<T> Flatten();

        int IndexOf(TreeNode<T> child);
    }
}
