namespace Visualization.App.ViewModel.SubContent.Components
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;

    using Communication.Common.Api.Requests.Components;
    using Communication.Common.Caching;
    using Communication.Common.Data.Text;
    using Communication.Connection;
    using Communication.Common.Values;
    using Common.Util;

    using GalaSoft.MvvmLight;

    /// <summary>
    /// View logic for a single node in the device tree
    /// </summary>
    internal class ComponentTreeItemViewModel : BaseViewModel
    {
        /// <summary>
        /// Shared empty list handed out whenever a node shows no visible children or values, so
        /// hidden nodes allocate nothing; callers must not cast and mutate it.
        /// </summary>
        private static readonly IReadOnlyList<ComponentTreeItemViewModel> EMPTY_COLLECTION = new List<ComponentTreeItemViewModel>(0);

        /// <summary>
        /// Full child list fixed at construction; Children is rebuilt from it on each visibility
        /// pass, so hidden nodes can reappear later.
        /// </summary>
        private readonly IReadOnlyList<ComponentTreeItemViewModel> _AllChildren;

        private readonly IReadOnlyList<ComponentTreeItemViewModel> _AllValues;

        private bool _IsSelected;

        private bool _IsExpanded;

        private bool _BackingFieldIsVisible;

        /// <summary>
        /// Constructor for inner-nodes of the device tree
        /// </summary>
        /// <param name="value">the value of this node</param>
        /// <param name="subNodes">the sub nodes of this node</param>
        /// <param name="componentRoot">The root of the component tree</param>
        public ComponentTreeItemViewModel(IValueDescriptor value, ConnectionCacheKey connectionCacheKey, IEnumerable<ComponentTreeItemViewModel> subNodes, Component componentRoot)
        {
            // Checked by hand because subNodes is enumerated by the sort below, which would
            // otherwise fail with a less specific exception.
            if (subNodes is null)
            {
                throw new ArgumentNullException(nameof(subNodes));
            }

            ValueDescriptor = value ?? throw new ArgumentNullException(nameof(value));
            CacheKey = connectionCacheKey;
            ComponentRoot = componentRoot;

            // Split happens once, using each sub node's Children and Values as they stand at
            // construction, so sub nodes must be built bottom-up before their parent.
            SortSubNodesToChildrenAndParameter(subNodes, out List<ComponentTreeItemViewModel> children, out List<ComponentTreeItemViewModel> values);

            Children = children;
            Values = values;

            // Kept separately from Children and Values because those two are replaced by filtered
            // copies in UpdateVisibility.
            _AllChildren = children;
            _AllValues = values;
        }

        #region Suspending related members

        /// <inheritdoc />
        public override Task OnResumeAsync()
        {
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public override Task OnSuspendAsync()
        {
            return Task.CompletedTask;
        }

        #endregion

        /// <summary>
        /// Updates visibility of the <see cref="ComponentTreeItemViewModel"/>.
        /// </summary>
        /// <param name="connection">
        /// The <see cref="IBoilerConnection"/> which will be used to check for visibility.
        /// </param>
        /// <returns>
        /// <see langword="null"/> if the visibility did not change.
        /// If visibility changed the new value is returned.
        /// If any error occurs <see langword="false"/> is returned.
        /// </returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool? UpdateVisibility(IBoilerConnection connection)
        {
            // A null connection leaves Children, Values and IsVisible untouched and reports false,
            // which callers cannot tell apart from "became hidden".
            if (!(connection is { }))
            {
                Logger.Error($"[{nameof(ComponentTreeItemViewModel)}.{nameof(UpdateVisibility)}] Null argument.");

                return false;
            }

            bool isVisible = connection.IsValueVisible(ValueDescriptor);

            if (isVisible)
            {
                int visibleChildCount = 0;
                int visibleValueCount = 0;

                // Only Actuator nodes are hidden when everything below them is hidden; other
                // visible nodes stay shown even when empty.
                bool isInactive = ValueDescriptor.ValueCategory == ValueCategory.ManualOperation;

                // Update visibilities
                foreach (ComponentTreeItemViewModel child in _AllChildren)
                {
                    // Recursion runs under this node's lock and then each child's own lock, always
                    // parent before child, so callers should not lock children first.
                    child.UpdateVisibility(connection);

                    if (child.IsVisible)
                    {
                        visibleChildCount++;
                    }
                }

                foreach (ComponentTreeItemViewModel value in _AllValues)
                {
                    value.UpdateVisibility(connection);

                    if (value.IsVisible)
                    {
                        visibleValueCount++;
                    }
                }

                // Example: an Actuator node with 3 children and 2 values, all hidden, turns hidden
                // itself although the connection reports it visible.
                if (isInactive
                    && visibleValueCount == 0
                    && visibleChildCount == 0)
                {
                    isVisible = false;
                }

                // Apply visibility changes
                Values = visibleValueCount == 0 ? EMPTY_COLLECTION : _AllValues.Where(x => x.IsVisible).ToList();
                Children = visibleChildCount == 0 ? EMPTY_COLLECTION : _AllChildren.Where(x => x.IsVisible).ToList();
            }
            else
            {
                Children = EMPTY_COLLECTION;

                Values = EMPTY_COLLECTION;
            }

            // Raised on every call, even when nothing changed, so the tree view refreshes both
            // lists each pass.
            RaisePropertyChanged(nameof(Children));
            RaisePropertyChanged(nameof(Values));

            // Returning the new state only on change lets callers count transitions; null means
            // "no change", not "hidden".
            if (IsVisible != isVisible)
            {
                IsVisible = isVisible;

                return isVisible;
            }

            return null;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return base.ToString();
        }

        #region helper

        private static void SortSubNodesToChildrenAndParameter(
            IEnumerable<ComponentTreeItemViewModel> subNodes,
            out List<ComponentTreeItemViewModel> children,
            out List<ComponentTreeItemViewModel> values)
        {
            // Leaf rule: a sub node with no children, no values and not an Actuator goes to
            // values; everything else, including an empty Actuator, goes to children.
            subNodes.Fork(
                subNode => subNode.Children.Count == 0
                           && subNode.Values.Count == 0
                           && !(subNode.ValueDescriptor.ValueCategory == ValueCategory.ManualOperation),
                out IEnumerable<ComponentTreeItemViewModel> parameter,
                out IEnumerable<ComponentTreeItemViewModel> devices);

            children = new List<ComponentTreeItemViewModel>(devices);
            values = new List<ComponentTreeItemViewModel>(parameter);
        }

        #endregion

        /// <summary>
        /// Gets or sets a value indicating whether the current device is selected.
        /// </summary>
        /// <value>
        /// <c>true</c> if the current device is selected; otherwise, <c>false</c>.
        /// </value>
        public bool IsSelected
        {
            get => _IsSelected;

            set
            {
                if (_IsSelected == value)
                {
                    return;
                }

                _IsSelected = value;
                RaisePropertyChanged(nameof(IsSelected));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the current device is expanded.
        /// This does not mean that the device has children!
        /// </summary>
        /// <value>
        /// <c>true</c> if the current device is expanded; otherwise, <c>false</c>.
        /// </value>
        public bool IsExpanded
        {
            get => _IsExpanded;

            set
            {
                if (_IsExpanded == value)
                {
                    return;
                }

                _IsExpanded = value;
                RaisePropertyChanged(nameof(IsExpanded));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the current node is visible. Collapsed if not.
        /// </summary>
        public bool IsVisible
        {
            get => _BackingFieldIsVisible;

            private set
            {
                if (_BackingFieldIsVisible == value)
                {
                    return;
                }

                _BackingFieldIsVisible = value;
                RaisePropertyChanged(nameof(IsVisible));
            }
        }

        /// <summary>
        /// Gets the value of this device.
        /// </summary>
        public IValueDescriptor ValueDescriptor { get; }

        /// <summary>
        /// Gets the <see cref="Communication.Common.Data.Text.ITextId" /> for the caption of the device.
        /// </summary>
        public ITextId CaptionTextId => ValueDescriptor.CaptionTextId;

        /// <summary>
        /// Gets the <see cref="Communication.Common.Data.Text.ITextId" /> for the tooltip of the device.
        /// </summary>
        public ITextId InfoTextId => ValueDescriptor.InfoTextId;

        /// <summary>
        /// Gets the <see cref="ConnectionCacheKey"/> of the <see cref="Communication.Connection.IBoilerConnection"/>.
        /// </summary>
        public ConnectionCacheKey CacheKey { get; }

        /// <summary>
        /// Gets the sub nodes of this device.
        /// </summary>
        public IReadOnlyList<ComponentTreeItemViewModel> Children { get; private set; }

        /// <summary>
        /// Gets the parameter of this node.
        /// </summary>
        public IReadOnlyList<ComponentTreeItemViewModel> Values { get; private set; }

        /// <summary>
        /// Gets all parameter of this node no matter what the visibility of the parameter is.
        /// </summary>
        public IReadOnlyList<ComponentTreeItemViewModel> AllValues => _AllValues;

        /// <summary>
        /// Gets the root component of the component tree.
        /// </summary>
        public Component ComponentRoot { get; }
    }
}
