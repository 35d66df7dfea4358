/*
 * A generic tree in which each node holds a value, an ordered child list and a back link to its
 * parent, which the add and insert methods set. Traversal walks the nodes depth first in pre-order
 * and passes each node's depth relative to the starting node. Predicate overloads can skip a whole
 * subtree. RemoveIf detaches matching subtrees through their parent and counts every node removed.
 * ShallowCopy rebuilds the node structure but reuses the same values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Communication.Common.Data.Collections
{
	[Serializable]
	public class TreeNode<T> : IReadOnlyTreeNode<T>
	{
		/// <summary>
		/// Children in insertion order. The indexer, IndexOf and traversal order all follow this
		/// list.
		/// </summary>
		readonly List<TreeNode<T>> _Children;
		public TreeNode(T value)
		{
			this.Value = value;
			this._Children = new List<TreeNode<T>>();
		}
		public TreeNode(T value, int capacity)
		{
			this.Value = value;
			this._Children = new List<TreeNode<T>>(capacity);
		}

		public TreeNode<T> this[int i] => this._Children[i];
		/// <summary>
		/// Null for a root node. The add and insert methods set it to the node that receives the
		/// child.
		/// </summary>
		public TreeNode<T> Parent { get; protected set; }
		public T Value { get; }
		public ReadOnlyCollection<TreeNode<T>> Children => this._Children.AsReadOnly();

		public TreeNode<T> AddChild(T value)
		{
			var node = new TreeNode<T>(value)
			{
				Parent = this
			};

			this._Children.Add(node);
			return node;
		}
		public TreeNode<T> AddChild(TreeNode<T> value)
		{
			if(value is null) throw new ArgumentNullException(nameof(value));

			value.Parent = this;
			this._Children.Add(value);
			return value;
		}

		/// <summary>
		/// List.Insert accepts an index from 0 to Count, so inserting at Count appends the node.
		/// </summary>
		public void InsertChild(in int index, TreeNode<T> value)
		{
			if(value is null) throw new ArgumentNullException(nameof(value));

			value.Parent = this;
			this._Children.Insert(index, value);
		}
		/// <summary>
		/// The new node is attached to the given parent, not to this node, and is returned.
		/// </summary>
		public TreeNode<T> InsertChild(TreeNode<T> parent, T value)
		{
			if(parent is null) throw new ArgumentNullException(nameof(parent));

			var node = new TreeNode<T>(value)
			{
				Parent = parent
			};

			parent._Children.Add(node);
			return node;
		}
		public TreeNode<T> InsertChild(TreeNode<T> parent, TreeNode<T> child)
		{
			if(parent is null) throw new ArgumentNullException(nameof(parent));
			if(child is null) throw new ArgumentNullException(nameof(child));

			child.Parent = parent;
			parent._Children.Add(child);
			return child;
		}

		/// <summary>
		/// Each value is wrapped through AddChild, so the array holds the new nodes in the same
		/// order as the values.
		/// </summary>
		public TreeNode<T>[] AddChildren(params T[] values) => values.Select(AddChild).ToArray();

		public bool RemoveChild(TreeNode<T> node) => this._Children.Remove(node);

		public void Traverse(Action<T, int> action)
		{
			if(action is null) throw new ArgumentNullException(nameof(action));

			action(this.Value, 0);
			for(var i = 0; i < this._Children.Count; i++)
				this._Children[i].Traverse(action, 1);
		}
		/// <summary>
		/// Returning false for a node skips all of its descendants, but its siblings are still
		/// visited.
		/// </summary>
		public void Traverse(Func<T, int, bool> func)
		{
			if(func is null) throw new ArgumentNullException(nameof(func));

			if(func(this.Value, 0))
				for(var i = 0; i < this._Children.Count; i++)
					this._Children[i].Traverse(func, 1);
		}
		public void Traverse(Func<TreeNode<T>, int, bool> func)
		{
			if(func is null) throw new ArgumentNullException(nameof(func));

			if(func(this, 0))
				for(var i = 0; i < this._Children.Count; i++)
					this._Children[i].Traverse(func, 1);
		}

		/// <summary>
		/// The recursive overloads add one to the level at each depth, so a grandchild of the
		/// starting node gets level 2.
		/// </summary>
		void Traverse(Action<T, int> action, int currentLevel)
		{
			if(action is null) throw new ArgumentNullException(nameof(action));

			action(this.Value, currentLevel);
			for(var i = 0; i < this._Children.Count; i++)
				this._Children[i].Traverse(action, currentLevel + 1);
		}
		void Traverse(Func<T, int, bool> func, int currentLevel)
		{
			if(func is null) throw new ArgumentNullException(nameof(func));

			if(func(this.Value, currentLevel))
				for(var i = 0; i < this._Children.Count; i++)
					this._Children[i].Traverse(func, currentLevel + 1);
		}
		void Traverse(Func<TreeNode<T>, int, bool> func, int currentLevel)
		{
			if(func is null) throw new ArgumentNullException(nameof(func));

			if(func(this, currentLevel))
				for(var i = 0; i < this._Children.Count; i++)
					this._Children[i].Traverse(func, currentLevel + 1);
		}

		/// <summary>Recursively removes children which meets the given condition.</summary>
		/// <param name="func">The callback to check if a given child should be removed.</param>
		/// <returns>Amount of total removed elements (incl. child nodes).</returns>
		public int RemoveIf(Func<T, bool> func)
		{
			if(func is null) throw new ArgumentNullException(nameof(func));

			// If the starting node itself matches, it is not removed because it has no parent, and
			// the result stays 0.
			var removedCount = 0;
			this.RemoveIf(func, ref removedCount);
			return removedCount;
		}
		void RemoveIf(Func<T, bool> func, ref int removedCounter)
		{
			if(func(this.Value))
			{
				// can only be removed by its parent
				if(this.Parent != null)
				{
					if(this.Parent.RemoveChild(this))
					{
						var removed = 0;
						// Counts the detached node and its whole subtree. For example, a matched
						// node with two leaf children adds 3.
						this.Traverse((e, level) => ++removed); // also add childrens
						removedCounter += removed;
					}
				}
			}
			else
			{
				// Walks backwards, so removing child i only shifts the entries already visited and
				// no sibling is skipped.
				for(var i = this._Children.Count - 1; i >= 0; i--)
					this._Children[i].RemoveIf(func, ref removedCounter);
			}
		}

		/// <summary>
		/// Lazily yields this value and then every descendant in pre-order.
		/// </summary>
		public IEnumerable<T> Flatten() => new[] { this.Value }.Concat(this._Children.SelectMany(x => x.Flatten()));

		public void TrimExcess()
		{
			this._Children.TrimExcess();
			foreach(var child in this._Children)
				child.TrimExcess();
		}

		public int IndexOf(TreeNode<T> child) => this._Children.IndexOf(child);

		/// <summary>Copies given node and it's children, but not child values!</summary>
		public TreeNode<T> ShallowCopy()
		{
			// Every copied node is new and gets its parent link from AddChild, so the copy does
			// not point into the source tree. The T values themselves are shared with the source.
			// The copy's root has no parent.
			var copy = new TreeNode<T>(this.Value, this._Children.Count);
			for(var i = 0; i < this._Children.Count; i++)
			{
				var oldChild = this._Children[i];
				var newChild = new TreeNode<T>(oldChild.Value, oldChild._Children.Count);
				this.ShallowCopyChildren(newChild, oldChild);
				copy.AddChild(newChild);
			}

			return copy;
		}

		void ShallowCopyChildren(TreeNode<T> parent, TreeNode<T> original)
		{
			for(var i = 0; i < original._Children.Count; i++)
			{
				var oldChild = original._Children[i];
				var newChild = new TreeNode<T>(oldChild.Value, oldChild.Children.Count);
				parent.AddChild(newChild);

				this.ShallowCopyChildren(newChild, oldChild);
			}
		}
	}
}
