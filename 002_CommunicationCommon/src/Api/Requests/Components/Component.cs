/*
 * Describes one boiler component by its string id and type. Its value descriptors are held in a
 * tree whose root node holds the component itself, alongside an optional flat list of overview
 * values, a status descriptor and an optional caption descriptor. Constructors that receive a tree
 * attach only that tree's children under the new root. GetAllValueDescriptors merges status,
 * overview values and the tree into one sequence, for example to read every value of the component
 * at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Util;
using Communication.Common.Data.Collections;
using Communication.Common.Values;
using Communication.Common.Values.Descriptor;

namespace Communication.Common.Api.Requests.Components
{
    [Serializable]
    public class Component : StringValueDescriptor
    {
        public TreeNode<IValueDescriptor> Values { get; }
        public List<IValueDescriptor>? OverviewValues { get; }
        public ComponentType Type { get; }
        /// <summary>
        /// -1 stays when no counter is given, including when the nullable typeCounter argument is
        /// null. The constructor that takes a caption but no counter also leaves it at -1.
        /// </summary>
        public int TypeCounter { get; } = -1;
        
        /// <summary>
        /// The two-argument constructor never assigns this, so it stays null even though the type
        /// is not nullable.
        /// </summary>
        public IValueDescriptor Status { get; }
        public IValueDescriptor? CaptionValueDescriptor { get; } 

        public Component(string id, ComponentType type) : base(id)
        {
            this.Type = type;
            // The component itself is the root value, so the tree starts at its owning component.
            Values = new TreeNode<IValueDescriptor>(this);
        }

        public Component(string id, ComponentType type, TreeNode<IValueDescriptor> values, List<IValueDescriptor>? overviewValues, IValueDescriptor statusValue, int? typeCounter = null) : base(id)
        {
            // A fresh root is created first. Only the children of the given tree are attached, so
            // the given root's own value is dropped.
            Values = new TreeNode<IValueDescriptor>(this);
            AttachChildren(values);
            this.OverviewValues = overviewValues;
            this.Type = type;
            this.Status = statusValue;
            if (typeCounter != null)
            {
                this.TypeCounter = typeCounter.Value;
            }
        }

        public Component(string id, ComponentType type, TreeNode<IValueDescriptor> values, List<IValueDescriptor>? overviewValues, IValueDescriptor statusValue, IValueDescriptor captionValueDescriptorValue) : base(id)
        {
            Values = new TreeNode<IValueDescriptor>(this);
            AttachChildren(values);
            this.OverviewValues = overviewValues;
            this.Type = type;
            this.Status = statusValue;
            this.CaptionValueDescriptor = captionValueDescriptorValue;
        }

        /// <summary>
        /// Builds the component with an empty values tree and no overview list, setting the counter
        /// directly.
        /// </summary>
        public Component(string id, ComponentType type, int typeCounter, IValueDescriptor statusValueDescriptor, IValueDescriptor captionValueDescriptorValue) : base(id)
        {
            Values = new TreeNode<IValueDescriptor>(this);
            this.Type = type;
            this.TypeCounter = typeCounter;
            this.Status = statusValueDescriptor;
            this.CaptionValueDescriptor = captionValueDescriptorValue;
        }

        /// <summary>
        /// The order is the status descriptor first, then the overview values (none when the list
        /// is null), then the flattened tree. The final step filters the combined sequence.
        /// </summary>
        public IEnumerable<IValueDescriptor> GetAllValueDescriptors()
        {
            var combined = Status
                .Yield()
                .Concat(OverviewValues ?? Enumerable.Empty<IValueDescriptor>())
                .Concat(Values.Flatten());
            
            return combined.SkipNull();
        }
        
        /// <summary>
        /// When the root is null or its Children is null, nothing is attached.
        /// </summary>
        private void AttachChildren(IReadOnlyTreeNode<IValueDescriptor>? root)
        {
            if (root?.Children == null)
            {
                return;
            }
             
            // The explicit TreeNode type in foreach casts each child. A child of another
            // IReadOnlyTreeNode implementation throws InvalidCastException at runtime.
            foreach(TreeNode<IValueDescriptor> node in root.Children)
            {
                Values.AddChild(node);
            }
        }

    }
}
