/*
 * Backs a components tab for a live boiler connection: it loads the connection's components from
 * IComponentsModel, turns them into a tree of item view models in Components, and fills
 * ComponentValuesList with the values of the selected tree node. OnCreateAsync must run first
 * because it fetches the model, cache key and event hooks that loading and subscriptions use;
 * resume and suspend then run in pairs, and OnDestroyAsync releases everything. Expanded and
 * selected nodes are written to a bundle as id paths on suspend and read back on resume. User,
 * visibility, forcing, value and connection events arrive on other threads, so both collections
 * are only touched under their own lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Threading;
using Common;
using Common.Util;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Caching;
using Communication.Common.Client;
using Communication.Common.Data.Collections;
using Communication.Common.Values;
using Communication.Common.Values.Service;
using Communication.Connection;
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Components;
using Visualization.App.ViewModel.Dialog.Generic;
using Visualization.App.ViewModel.SubContent.Components.Values;
using Visualization.App.ViewModel.ViewState.Data;

namespace Visualization.App.ViewModel.SubContent.Components
{
    /// <summary>
    /// Acts as the value observer for its connection, so live value updates and disconnects reach
    /// the value rows shown on the right-hand list.
    /// </summary>
    internal class ComponentsSubContentViewModel : TabSubContentViewModel, IValueObserver, IExtendedLifecycleViewModel
    {
        #region Constants

        /// <summary>
        /// Shared key, so the sidebar state is read from and written to the saved bundle rather
        /// than a field.
        /// </summary>
        private const string BUNDLE_KEY_SHARED_IS_SIDE_MENU_OPENED = "KEY_SHARED_IS_SIDE_MENU_OPEN";
        /// <summary>
        /// Placed between node ids when a tree position is written as a path string, so an id must
        /// not contain this text or the path splits wrongly on restore.
        /// </summary>
        private const string BUNDLE_PATH_SEPARATOR = "++.;,";

        /// <summary>
        /// Appended to the runtime type name, so each derived type keeps its own saved expanded and
        /// selected paths.
        /// </summary>
        private const string BUNDLE_KEY_EXPANDED_NODES_SUFFIX = "_EXPANDED_NODES";
        private const string BUNDLE_KEY_SELECTED_NODE_SUFFIX = "_SELECTED_NODE";

        #endregion // Constants

        #region Variables

        private readonly string _LogClassName;
        private readonly string _ConnectionId;
        /// <summary>
        /// Taken from the model in OnCreateAsync and passed to every tree item built afterwards.
        /// </summary>
        private ConnectionCacheKey _CacheKey;
        private readonly Bundle _SavedInstance;
        private IComponentsModel _ComponentsModel = null;

        /// <summary>
        /// True between a resume and the next suspend; visibility changes are applied at once only
        /// while this is set.
        /// </summary>
        private bool _IsResuming = false;
        private bool _IsForcingEnabled = false;

        /// <summary>
        /// Set while visibility is recalculated, so tree binding changes during that work cannot
        /// start a new selection through the SelectedSubComponentEntry setter.
        /// </summary>
        private bool _DoSuppressUserSelection = false;

        private bool _IsLoadingComponents = false;
        /// <summary>
        /// Starts true so the first resume always applies user visibility; it stays true after a
        /// load that yields no components, so the next resume tries again.
        /// </summary>
        private bool _IsDirty = true;
        private bool _HasVisibleComponents = false;

        private ComponentTreeItemViewModel _BackingFieldSelectedComponent = null;
        private ComponentTreeItemViewModel _SelectedSubComponentEntry = null;

        private IAsyncCommand<bool> _SetSidebarVisibilityCommand = null;

        #endregion // Variables

        #region Properties

        public RangedObservableCollection<ComponentRootItemViewModel> Components { get; } = new RangedObservableCollection<ComponentRootItemViewModel>();
        private readonly object _ComponentsLock = new object();

        public RangedObservableCollection<Values.ComponentValueViewModel> ComponentValuesList { get; } = new RangedObservableCollection<Values.ComponentValueViewModel>();
        private readonly object _ComponentValuesListLock = new object();

        #endregion // Properties

        #region Constructor

        /// <summary>
        /// Rejects any source type other than ConnectedBoiler, because everything below looks up a
        /// live connection by the source id.
        /// </summary>
        public ComponentsSubContentViewModel(AbstractDataSourceInfo tabSourceInfo, Bundle savedInstance, INavigationController navigationController, IBusyController busyController)
            : base(tabSourceInfo, savedInstance, navigationController, busyController)
        {
            _LogClassName = this.GetType().Name;

            if (tabSourceInfo.SourceType != DataSourceType.ConnectedBoiler)
                throw new System.InvalidOperationException($"The {_LogClassName} should only be used for live data sources (a connection to a boiler)!");

            _ConnectionId = tabSourceInfo.SourceId;
            _SavedInstance = savedInstance;
        }

        #endregion // Constructor

        #region Lifecycle

        /// <summary>
        /// Reuses the current tree if one exists and loads it only when empty. A freshly loaded
        /// tree has its saved expansion applied before it is shown, its roots resumed, and then it
        /// replaces the old roots, which are suspended only after the swap so the view never binds
        /// to suspended items. Visibility is then refreshed if marked dirty, the saved selection is
        /// reapplied, and forcing is hooked up.
        /// </summary>
        protected override async Task OnResumeAsync([DisallowNull] IReadOnlyBundle savedInstance)
        {
            _IsResuming = true;

            LogOnResume();

            // Get components

            bool doRestoreView;
            IReadOnlyList<ComponentRootItemViewModel> components;
            // Snapshot under the lock so the count check and restore work on a stable list while
            // other threads may replace Components.
            lock (_ComponentsLock)
            {
                components = Components?.ToList();
            }

            doRestoreView = false;

            if ((components == null) ||
                (components.Count == 0))
            {
                // Stays on the captured context here because the following steps touch bound view
                // state.
                components = await GetComponentsAsync().ConfigureAwait(true);
                doRestoreView = true;

                // Only clear dirty state, if components could get loaded. Retry on resume, if load has failed.
                _IsDirty = components?.Count == 0;
            }

            // Restore expanded state

            ComponentTreeItemViewModel selectedNode;
            // Runs on the new list before it is placed in Components, so expansion is already set
            // when the view first sees it; selectedNode is kept for later because selection also
            // refreshes the value list.
            RestoreExpandedAndSelectedNodes(savedInstance, components, out selectedNode);

            if (doRestoreView)
            {
                foreach (var component in components ?? System.Array.Empty<ComponentRootItemViewModel>())
                    await component.OnResumeAsync().ConfigureAwait(false);

                ComponentRootItemViewModel[] previousComponents;
                lock (_ComponentsLock)
                {
                    previousComponents = this.Components.ToArray();

                    this.Components.ReplaceRange(components);
                }

                foreach (var component in previousComponents)
                    await component.OnSuspendAsync().ConfigureAwait(false);
            }

            // Covers both a fresh load and a user or visibility change that arrived while
            // suspended.
            if (_IsDirty)
            {
                await UpdateComponentsVisibilityAsync(components).ConfigureAwait(false);
                _IsDirty = false;
            }

            // Runs after the visibility update so a node that became hidden is not reselected from
            // stale state.
            await SetSelectedNodeAsync(selectedNode).ConfigureAwait(true);

            SetupForcing();
        }

        /// <summary>
        /// Saves the view state first, while the tree still matches what the user sees, then
        /// removes the forcing handler that SetupForcing added on resume.
        /// </summary>
        protected override Task OnSuspendAsync([DisallowNull] Bundle saveInstance)
        {
            _IsResuming = false;

            LogOnSuspend();

            SaveExpandedAndSelectedNodes(saveInstance);

            if (TabSourceInfo.SourceType == DataSourceType.ConnectedBoiler)
            {
                var connection = SimpleIoc.Default.GetInstance<Communication.Manager.IBoilerConnectionsManager>().GetConnection(TabSourceInfo.SourceId);
                if (connection != null)
                    connection.OnForcingEnabledChanged -= this.ConnectionOnForcingEnabledChanged;
            }

            return Task.CompletedTask;
        }

        public override SubContentNavigationStateEnum NavigationState => SubContentNavigationStateEnum.Components;

        #endregion // Lifecycle

        /// <summary>
        /// Must complete before the first resume: collection synchronization is turned on here on
        /// the UI thread, the model and cache key are fetched, and this instance starts observing
        /// values and reload events. When the connection is missing, the user and configuration
        /// handlers are not attached.
        /// </summary>
        public async Task OnCreateAsync()
        {
            await ExecuteOnUiThreadAsync(() =>
            {
                // Enable thread sync for different collections
                BindingOperations.EnableCollectionSynchronization(this.Components, _ComponentsLock);
                BindingOperations.EnableCollectionSynchronization(this.ComponentValuesList, _ComponentValuesListLock);
            }, DispatcherPriority.Normal).ConfigureAwait(false);


            _ComponentsModel = SimpleIoc.Default.GetInstance<IComponentsModel>();
            _CacheKey = _ComponentsModel.GetCacheKey(_ConnectionId);

            _ComponentsModel.RegisterForValueChanges(_ConnectionId, this);

            _ComponentsModel.OnComponentsReloaded += this.OnComponentsReloaded;

            var connection = SimpleIoc.Default.GetInstance<Communication.Manager.IBoilerConnectionsManager>().GetConnection(TabSourceInfo.SourceId);

            if (connection == null)
            {
                Logger.Warn($"[{_LogClassName}.{nameof(OnCreateAsync)}] Connection was null.");
                return;
            }

            connection.OnUserChanged += OnUserOrComponentVisibilitiesChanged;
            connection.OnConfigurationChanged += OnComponentsConfigurationChanged;
        }
        /// <summary>
        /// Undoes OnCreateAsync in the same order: value observation and reload events first, then
        /// the connection handlers, then every root item is suspended using a snapshot taken under
        /// the lock.
        /// </summary>
        public async Task OnDestroyAsync()
        {
            IComponentsModel componentsModel = _ComponentsModel;
            if (componentsModel != null)
            {
                componentsModel.UnregisterFromValueChanges(_ConnectionId, this);
                componentsModel.OnComponentsReloaded -= this.OnComponentsReloaded;
            }

            // Cleared so later work that reads the field sees that the model is gone.
            _ComponentsModel = null;

            var connection = SimpleIoc.Default.GetInstance<Communication.Manager.IBoilerConnectionsManager>().GetConnection(TabSourceInfo.SourceId);

            if (connection == null)
            {
                Logger.Warn($"[{_LogClassName}.{nameof(OnDestroyAsync)}] Connection was null.");
            }
            else
            {
                connection.OnUserChanged -= OnUserOrComponentVisibilitiesChanged;
                connection.OnConfigurationChanged -= OnComponentsConfigurationChanged;
            }

            ComponentRootItemViewModel[] components;
            lock (_ComponentsLock)
            {
                components = this.Components.ToArray();
            }

            foreach (var component in components)
                await component.OnSuspendAsync().ConfigureAwait(false);
        }

        #region Properties

        /// <summary>
        /// Stored only in the saved bundle, with true as the default when no value was saved, so
        /// the state survives navigation away and back.
        /// </summary>
        public bool IsSidebarVisible
        { 
            get => _SavedInstance.GetBool(BUNDLE_KEY_SHARED_IS_SIDE_MENU_OPENED, defaultValue: true);
            set
            {
                if (this.IsSidebarVisible == value)
                    return;

                _SavedInstance.PutBool(BUNDLE_KEY_SHARED_IS_SIDE_MENU_OPENED, value);

                RaisePropertyChanged();
            }
        }

        public bool IsLoadingComponents
        {
            get => _IsLoadingComponents;
            set
            {
                if (_IsLoadingComponents == value)
                    return;

                _IsLoadingComponents = value;

                RaisePropertyChanged();
            }
        }

        public bool HasVisibleComponents
        {
            get => _HasVisibleComponents;
            set
            {
                if (_HasVisibleComponents == value)
                    return;

                _HasVisibleComponents = value;

                RaisePropertyChanged();
            }
        }

        public ComponentTreeItemViewModel SelectedComponent
        {
            get => _BackingFieldSelectedComponent;
            private set
            {
                if (_BackingFieldSelectedComponent == value)
                    return;

                _BackingFieldSelectedComponent = value;

                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Setting this from the view never assigns the field directly: null and writes made during
        /// a visibility update are ignored, and other values start SetSelectedNodeAsync in the
        /// background, which raises the change itself.
        /// </summary>
        public ComponentTreeItemViewModel SelectedSubComponentEntry
        {
            get => _SelectedSubComponentEntry;
            set
            {
                if (_DoSuppressUserSelection ||
                    (value is null))
                {
                    return;
                }

                SetSelectedNodeAsync(value).FireAndForgetSafeAsync(this);
            }
        }

        #endregion // Properties

        #region MISC

        /// <summary>
        /// Marks the tree dirty so the next resume applies visibility; while resumed it also
        /// recalculates at once on a worker task, using a snapshot of the roots taken under the
        /// lock.
        /// </summary>
        private void OnUserOrComponentVisibilitiesChanged(string connectionId)
        {
            Logger.Debug($"[{_LogClassName}.{nameof(OnUserOrComponentVisibilitiesChanged)}]");

            _IsDirty = true;

            if (_IsResuming)
            {
                Task.Run(async () =>
                {
                    IReadOnlyList<ComponentTreeItemViewModel> components;
                    lock (_ComponentsLock)
                    {
                        components = this.Components.ToList();
                    }

                    await UpdateComponentsVisibilityAsync(components).ConfigureAwait(false);
                }).FireAndForgetSafeAsync(this);
            }
        }

        /// <summary>
        /// Only a visibility change needs work here; the component change reasons are accepted
        /// without action, and any other reason is logged as fatal and thrown as
        /// NotSupportedException.
        /// </summary>
        private void OnComponentsConfigurationChanged(object sender, ConfigurationChangedEventArgs e)
        {
            Logger.Debug($"[{_LogClassName}.{nameof(OnComponentsConfigurationChanged)}]");

            switch (e.Reason)
            {
                case EventReason.VisibilityChanged:
                    OnUserOrComponentVisibilitiesChanged(e.ConnectionId);
                    break;
                case EventReason.ComponentsChanging:
                case EventReason.ComponentsChangingAborted:
                case EventReason.ComponentsChanged:
                    break;
                default:
                    Logging.Logger.Default().Fatal($"[{_LogClassName}.{nameof(OnComponentsConfigurationChanged)}] Config change type '{e.Reason}' not implemented!");
                    throw new System.NotSupportedException($"Config change type '{e.Reason}' not implemented!");
            }
        }

        /// <summary>
        /// Rebuilds the tree after the model reloads: a suspend saves the view state, Components is
        /// emptied, and the following resume sees an empty list, so it loads fresh components and
        /// restores the saved paths onto them.
        /// </summary>
        private void OnComponentsReloaded()
        {
            Logger.Debug($"[{_LogClassName}.{nameof(OnComponentsReloaded)}]");

            Task.Run(async () =>
            {
                await this.OnSuspendAsync().ConfigureAwait(false);

                lock (_ComponentsLock)
                {
                    Components?.Clear();
                }

                await this.OnResumeAsync().ConfigureAwait(true);
            }).FireAndForgetSafeAsync(this);
        }

        /// <summary>
        /// Does nothing when the node is already selected. Otherwise it clears IsSelected on the
        /// old node, stores and announces the new one, sets SelectedComponent to the root item
        /// whose descriptor equals the node's ComponentRoot (or null when there is none), marks the
        /// new node selected and rebuilds the value list for it.
        /// </summary>
        private async Task SetSelectedNodeAsync(ComponentTreeItemViewModel newSelectedNode)
        {
            if (_SelectedSubComponentEntry == newSelectedNode)
                return;

            if (_SelectedSubComponentEntry != null)
                _SelectedSubComponentEntry.IsSelected = false;

            _SelectedSubComponentEntry = newSelectedNode;
            RaisePropertyChanged(nameof(SelectedSubComponentEntry));

            var selectedTreeNode = _SelectedSubComponentEntry;

            if (selectedTreeNode?.ComponentRoot == null)
            {
                SelectedComponent = null;
            }
            else
            {
                lock (_ComponentsLock)
                {
                    // Matches by descriptor, so a node from a tree that is no longer in Components
                    // still finds a root with an equal descriptor if one exists.
                    SelectedComponent = Components.FirstOrDefault(x => x.ValueDescriptor == selectedTreeNode.ComponentRoot);
                }
            }

            if (_SelectedSubComponentEntry != null)
                _SelectedSubComponentEntry.IsSelected = true;

            await UpdateComponentValuesListAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Only acts when the connection exists and supports forcing: it reads the current forcing
        /// flag, subscribes to changes and pushes the flag to every current value row.
        /// OnSuspendAsync removes the same handler, so resume and suspend must stay paired.
        /// </summary>
        private void SetupForcing()
        {
            if (TabSourceInfo.SourceType != DataSourceType.ConnectedBoiler)
                return;

            var connectionId = TabSourceInfo.SourceId;
            var connection = SimpleIoc.Default.GetInstance<Communication.Manager.IBoilerConnectionsManager>().GetConnection(connectionId);
            if (connection == null)
            {
                Logger.Warn($"[{_LogClassName}.{nameof(SetupForcing)}] Failed to get connection. Cannot update forcing state.");
                return;
            }

            if (!connection.IsFeatureSupported(Communication.Common.Api.IBoilerApi.ApiFeature.EnableForcing))
                return;
            
            // Kept in a field because value rows built later in UpdateComponentValuesListAsync
            // take their initial forcing state from it.
            _IsForcingEnabled = connection.StatusInfo.IsForcingEnabled;
            connection.OnForcingEnabledChanged += ConnectionOnForcingEnabledChanged;

            UpdateForcingStatus(_IsForcingEnabled);
        }

        private void ConnectionOnForcingEnabledChanged(object sender, ForcingEnabledChangedEventArgs e)
        {
            _IsForcingEnabled = e.IsEnabled;
            UpdateForcingStatus(_IsForcingEnabled);
        }

        /// <summary>
        /// Runs under the values lock because forcing events can arrive on any thread while the
        /// list is being replaced.
        /// </summary>
        private void UpdateForcingStatus(bool isEnabled)
        {
            lock (_ComponentValuesListLock)
            {
                foreach (var value in ComponentValuesList)
                    value.OnIsForcingEnabledChanged(in isEnabled);
            }
        }

        /// <summary>
        /// Asks the model for the components matching this tab's navigation state and converts each
        /// into a root tree item. A null result or an exception shows an error dialog without
        /// waiting for it, and the method then returns an empty list, so callers never get null.
        /// Roots that fail conversion or are not root items are dropped.
        /// </summary>
        private async Task<IReadOnlyList<ComponentRootItemViewModel>> GetComponentsAsync()
        {
            IsLoadingComponents = true;
            List<ComponentRootItemViewModel> converted = null;
            try
            {
                // Only one of these flags is true for a given navigation state; for this class
                // NavigationState is Components, so isComponent is true.
                bool isComponent = (this.NavigationState == SubContentNavigationStateEnum.Components);
                bool isManual = (this.NavigationState == SubContentNavigationStateEnum.ManualOperation);

                var components = await _ComponentsModel.GetComponentsAsync(_ConnectionId, isComponent, isManual).ConfigureAwait(false);

                if (components == null)
                {
                    var gscDialog = GenericDialogViewModel
                         .FromError(ViewLocalizationManager.Instance.TXT_DIAG_COMPONENTS_LOADING_FAILED_TITLE, ViewLocalizationManager.Instance.TXT_DIAG_COMPONENTS_LOADING_FAILED_MSG)
                         .Build();

                    DialogController
                        .ShowDialogAsync(gscDialog)
                        .FireAndForgetSafeAsync(this);
                }

                if (components != null)
                {
                    converted = components
                        .Select(x => GetMenuItemsFromTreeNode(x.Values, x, isRootLevel: true))
                        .Where(delegate (ComponentTreeItemViewModel x)
                        {
                            if (x is null)
                                return false;

                            if (!(x is ComponentRootItemViewModel))
                            {
                                Logger.Fatal($"[{_LogClassName}.{nameof(GetComponentsAsync)}] Unexpected type for root level types.");
                                return false;
                            }

                            return true;
                        })
                        .Cast<ComponentRootItemViewModel>()
                        .ToList();

                    // Applies user visibility to the new roots before they are returned, so hidden
                    // components never appear even briefly.
                    await UpdateComponentsVisibilityAsync(converted).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                var gscDialog = GenericDialogViewModel
                    .FromError(ViewLocalizationManager.Instance.TXT_DIAG_COMPONENTS_LOADING_FAILED_TITLE, ViewLocalizationManager.Instance.TXT_DIAG_COMPONENTS_LOADING_FAILED_MSG)
                    .SetException(e)
                    .Build();

                DialogController
                    .ShowDialogAsync(gscDialog)
                    .FireAndForgetSafeAsync(this);
            }

            IsLoadingComponents = false;
            // An empty list here makes OnResumeAsync leave the tree marked dirty, which retries
            // loading on the next resume.
            return converted ?? new List<ComponentRootItemViewModel>(0);
        }

        /// <summary>
        /// Builds one tree item per descriptor node, recursing through children. At root level,
        /// children that are neither static values nor time schedules are grouped under an extra
        /// item that carries the root's own descriptor and is placed first. Example: root R with
        /// children S static, T time schedule and V other gives R with children [group(R, [V]), S,
        /// T], and T gets one extra leaf with its own descriptor. Null descriptors are discarded; a
        /// root that is not a Component returns null.
        /// </summary>
        private ComponentTreeItemViewModel GetMenuItemsFromTreeNode(IReadOnlyTreeNode<IValueDescriptor> treeNode, Component owner, bool isRootLevel = false)
        {
            if (treeNode is null)
                throw new ArgumentNullException(nameof(treeNode));

            IEnumerable<IReadOnlyTreeNode<IValueDescriptor>> imagePreChildren;
            ComponentTreeItemViewModel image = null;

            if (isRootLevel)
            {
                var imageChildren = treeNode.Children
                    .Where(x => (x.Value.ValueCategory != ValueCategory.StaticValue) &&
                                (x.Value.ValueCategory != ValueCategory.TimeSchedule))
                    .ToList();

                // The remaining static and time schedule children stay direct children of the
                // root, after the group item.
                imagePreChildren = treeNode.Children.Except(imageChildren);
                if (imageChildren.Count != 0)
                {
                    var imageGroupChildren = imageChildren
                        .Select(x => GetMenuItemsFromTreeNode(x, owner))
                        .Where(x => x != null)
                        .ToList();
                    // The group is left out when all its candidates were discarded, so an empty
                    // group never appears.
                    if (imageGroupChildren.Count != 0)
                        image = new ComponentTreeItemViewModel(treeNode.Value, _CacheKey, imageGroupChildren, owner);
                }
            }
            else
            {
                imagePreChildren = treeNode.Children;
            }

            // Built lazily, so the child items are only created when the item constructor
            // enumerates this sequence.
            var children = imagePreChildren
                .Select(x => GetMenuItemsFromTreeNode(x, owner))
                .Where(x => x != null);

            if (image != null)
                children = image.Yield().Concat(children);

            var valDesc = treeNode.Value;

            if (valDesc is null)
            {
                Logger.Warn($"[{_LogClassName}.{nameof(GetMenuItemsFromTreeNode)}] Value descriptor null. Discarding node.");
                return null;
            }

            // Gives a time schedule node a selectable leaf that stands for the schedule itself.
            if (valDesc.ValueCategory == ValueCategory.TimeSchedule)
                children = children.Add(new ComponentTreeItemViewModel(valDesc, _CacheKey, Enumerable.Empty<ComponentTreeItemViewModel>(), owner));

            if (isRootLevel)
            {
                if (!(treeNode.Value is Component component))
                {
                    Logger.Fatal($"[{_LogClassName}.{nameof(GetMenuItemsFromTreeNode)}] Passed a non-component value descriptor for the root level.");
                    return null;
                }

                return new ComponentRootItemViewModel(component, _CacheKey, children, _ConnectionId);
            }
            else
            {
                return new ComponentTreeItemViewModel(treeNode.Value, _CacheKey, children, owner);
            }
        }

        /// <summary>
        /// Runs on the UI thread with user selection suppressed. It saves the current expansion
        /// into a temporary bundle, applies the connection's user to each root and records whether
        /// any is visible, applies it to each value row and adjusts subscriptions, then restores
        /// the saved paths on Components and reselects, so nodes that became hidden lose expansion
        /// and selection and the nearest visible ancestor takes over.
        /// </summary>
        private Task UpdateComponentsVisibilityAsync(IReadOnlyList<ComponentTreeItemViewModel> components)
        {
            return ExecuteOnUiThreadAsync(() =>
            {
                var currentUser = SimpleIoc.Default.GetInstance<Communication.Manager.IBoilerConnectionsManager>().GetConnection(TabSourceInfo.SourceId);
                if (currentUser == null)
                {
                    Logger.Error($"[{_LogClassName}.{nameof(UpdateComponentsVisibilityAsync)}] Connection was null.");
                    return;
                }

                try
                {
                    _DoSuppressUserSelection = true;

                    var stateBundle = new Bundle();
                    SaveExpandedAndSelectedNodes(stateBundle);

                    var hasVisibleComponents = false;
                    if (components != null)
                    {
                        foreach (var component in components)
                        {
                            component.UpdateVisibility(currentUser);
                            if (component.IsVisible)
                            {
                                hasVisibleComponents = true;
                            }
                        }
                    }

                    HasVisibleComponents = hasVisibleComponents;

                    lock (_ComponentValuesListLock)
                    {
                        var previousValueIds = new List<string>();
                        var newValueIds = new List<string>();

                        //Update component value visibilities
                        foreach (var componentValueViewModel in ComponentValuesList)
                        {
                            // A true result means the row became visible and a false result means
                            // it became hidden; any other result leaves the subscriptions as they
                            // are.
                            var visibilityChange = componentValueViewModel.UpdateVisibility(currentUser);
                            if (visibilityChange == true)
                                newValueIds.AddRange(componentValueViewModel.ValueInfo.ValueDescriptor.GetAllValueIds());
                            else if (visibilityChange == false)
                                previousValueIds.AddRange(componentValueViewModel.ValueInfo.ValueDescriptor.GetAllValueIds());
                        }

                        // Ids that became visible through another row are kept. Example: hidden
                        // rows with ids {a, b} and a newly visible row with id {b} remove only a.
                        var removeValueIds = previousValueIds.Except(newValueIds).Distinct().ToList();

                        if (removeValueIds.Count != 0)
                            _ComponentsModel.UpdateValueSubscriptionRemove(_ConnectionId, this, removeValueIds);
                        if (newValueIds.Count != 0)
                            _ComponentsModel.UpdateValueSubscriptionAdd(_ConnectionId, this, newValueIds);
                    }

                    // Uses the live Components rather than the passed list, because the saved
                    // paths describe what is currently shown.
                    RestoreExpandedAndSelectedNodes(stateBundle, this.Components, out var selectedNode);
                    SetSelectedNodeAsync(selectedNode).FireAndForgetSafeAsync(this);
                }
                finally
                {
                    _DoSuppressUserSelection = false;
                }
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Rebuilds the value rows for the selected node on a worker thread. Each value becomes a
        /// time schedule row or a plain row, takes the current forcing state, and gets the current
        /// user's visibility before it is shown. Observation is stopped while the list is replaced
        /// and started again with the ids of the visible, non-static rows added, each id once.
        /// </summary>
        private Task UpdateComponentValuesListAsync()
        {
            return Task.Run(() =>
            {
                // Capacity comes from Values while the rows are built from AllValues, so this is
                // only a starting size; no selection or no values yields an empty list.
                var componentValuesList = new List<ComponentValueViewModel>(SelectedSubComponentEntry?.Values?.Count ?? 0);

                if (SelectedSubComponentEntry?.Values != null)
                {
                    componentValuesList.AddRange(SelectedSubComponentEntry.AllValues.Select(item =>
                    {
                        var vd = new ValueAndDescriptor(item.ValueDescriptor, item.CacheKey, null);

                        if (item.ValueDescriptor.ValueCategory == ValueCategory.TimeSchedule)
                            return new ComponentTimeScheduleValueViewModel(vd, _IsForcingEnabled);
                        else
                            return new ComponentValueViewModel(vd, _IsForcingEnabled);
                    }));
                }

                var currentUser = SimpleIoc.Default.GetInstance<Communication.Manager.IBoilerConnectionsManager>().GetConnection(TabSourceInfo.SourceId);
                foreach (var componentValueViewModel in componentValuesList)
                    componentValueViewModel.UpdateVisibility(currentUser);

                _ComponentsModel.UnregisterFromValueChanges(_ConnectionId, this);

                lock (_ComponentValuesListLock)
                {
                    ComponentValuesList.ReplaceRange(componentValuesList);
                }

                var newSubscriptions = componentValuesList
                    .Where(x => x.ValueInfo.ValueDescriptor.ValueCategory != ValueCategory.StaticValue)
                    .Where(x => x.IsVisible)
                    .SelectMany(x => x.ValueInfo.ValueDescriptor.GetAllValueIds())
                    .Distinct()
                    .ToList();

                _ComponentsModel.RegisterForValueChanges(_ConnectionId, this);
                _ComponentsModel.UpdateValueSubscriptionAdd(_ConnectionId, this, newSubscriptions);
            });
        }

        /// <summary>
        /// Walks the whole tree depth first and writes two entries: every expanded node as one path
        /// per line, and the selected node as a single path. A path lists ids from root to node
        /// joined by BUNDLE_PATH_SEPARATOR. An empty result removes the key so older state cannot
        /// come back. Any failure is logged and the bundle keeps whatever was written before it.
        /// </summary>
        private void SaveExpandedAndSelectedNodes(Bundle saveInstance)
        {
            try
            {
                // We can ignore performance of .ToString() and .Concat() because this is a once in a lifetime event if
                // the user navigated away. Therefore leave string based business here and no string.Intern() stuff

                string selectedNodePath = null;
                var expandedNodePathsStringBuilder = new StringBuilder();

                var nodeStack = new Stack<ComponentTreeItemViewModel>();

                var tmpSb = new StringBuilder();
                // Stack enumeration starts at the top, so reading from the highest index down
                // yields root first. Example: push R then C; ElementAt(1) is R and ElementAt(0) is
                // C, giving R, separator, C.
                var getCurrentPath = new Func<string>(
                    () =>
                    {
                        tmpSb.Clear();
                        for (int i = nodeStack.Count - 1; i >= 0; i--)
                        {
                            var nodeId = nodeStack.ElementAt(i).ValueDescriptor.Id;
                            tmpSb.Append(nodeId);
                            if (i != 0)
                                tmpSb.Append(BUNDLE_PATH_SEPARATOR);
                        }

                        return tmpSb.ToString();
                    });

                // Declared before assignment so the lambda can call itself recursively.
                Action<ComponentTreeItemViewModel> traverseChildrenAction = null;
                traverseChildrenAction = new Action<ComponentTreeItemViewModel>(
                    (node) =>
                    {
                        for (var childIdx = 0; childIdx < node.Children.Count; childIdx++)
                        {
                            var childNode = node.Children[childIdx];

                            // Pushed before the path is built and popped after its subtree, so the
                            // stack always holds the path from the root to the current node.
                            nodeStack.Push(childNode);

                            if (childNode.IsExpanded)
                            {
                                var nodePath = getCurrentPath();
                                expandedNodePathsStringBuilder.AppendLine(nodePath);
                            }

                            if (childNode.IsSelected)
                            {
                                // The last selected node found wins; earlier ones are only logged.
                                if (selectedNodePath != null)
                                    Logger.Warn($"[{_LogClassName}.{nameof(SaveExpandedAndSelectedNodes)}] There was more than one selected node found.");

                                selectedNodePath = getCurrentPath();
                            }

                            traverseChildrenAction(childNode);

                            nodeStack.Pop();
                        }
                    });

                // Held for the whole walk so Components cannot be replaced halfway through.
                lock (_ComponentsLock)
                {
                    for (var rootNodeIdx = 0; rootNodeIdx < this.Components.Count; rootNodeIdx++)
                    {
                        var rootNode = this.Components[rootNodeIdx];

                        nodeStack.Push(rootNode);

                        if (rootNode.IsExpanded)
                        {
                            var nodePath = getCurrentPath();
                            expandedNodePathsStringBuilder.AppendLine(nodePath);
                        }

                        if (rootNode.IsSelected)
                        {
                            if (selectedNodePath != null)
                                Logger.Warn($"[{_LogClassName}.{nameof(SaveExpandedAndSelectedNodes)}] There was more than one selected node found.");

                            selectedNodePath = getCurrentPath();
                        }

                        traverseChildrenAction(rootNode);

                        nodeStack.Pop();
                    }
                }

                var expandedKey = _LogClassName + BUNDLE_KEY_EXPANDED_NODES_SUFFIX;
                var selectedNodeKey = _LogClassName + BUNDLE_KEY_SELECTED_NODE_SUFFIX;

                var expandedStr = expandedNodePathsStringBuilder.ToString();

                if (string.IsNullOrWhiteSpace(expandedStr))
                    saveInstance.RemoveKey(expandedKey);
                else
                    saveInstance.PutString(expandedKey, expandedStr);

                if (string.IsNullOrWhiteSpace(selectedNodePath))
                    saveInstance.RemoveKey(selectedNodeKey);
                else
                    saveInstance.PutString(selectedNodeKey, selectedNodePath);
            }
            catch (Exception e)
            {
                Logger.Warn($"[{_LogClassName}.{nameof(SaveExpandedAndSelectedNodes)}] Failed to save view state.", e);
            }
        }

        /// <summary>
        /// Reads the saved paths back onto the given tree: every path in the expanded entry is
        /// resolved and its node expanded, and the selected path is resolved and handed back in
        /// selectedNode for the caller to apply. Nothing is collapsed, and a missing key or an
        /// empty entry leaves the tree as it is. Failures are logged, and selectedNode keeps any
        /// value already found.
        /// </summary>
        private void RestoreExpandedAndSelectedNodes(IReadOnlyBundle savedInstance, IReadOnlyList<ComponentTreeItemViewModel> components, out ComponentTreeItemViewModel selectedNode)
        {
            selectedNode = null;
            if (components == null)
                return;
            try
            {
                // Resolves a path to the deepest node it reaches. Example: path R, C, D where D no
                // longer exists or is hidden returns C. A one-level path returns null for a hidden
                // root; on longer paths the root's visibility is not checked.
                Func<string, ComponentTreeItemViewModel> getVisibleNodeByPath = (path) =>
                {
                    var nodeIds = path?.Split(BUNDLE_PATH_SEPARATOR, StringSplitOptions.RemoveEmptyEntries);
                    if (nodeIds == null || nodeIds.Length == 0)
                        return null;

                    int currentDepth = 0;

                    // Since the levels are traversed - incrementally saving a reference to the last successfully validated node
                    // we have a pseudo recursive structure. When we arrive at the last expected depth level
                    // (e.g. the expected amount of levels has been processed), the last reference will
                    // hold the expected tree element, which can then be returned.
                    // During each depth level, a subset of the object tree is matched against the current depth level id
                    // When no node is found in the current reference of the children, the already validated node will be returned
                    //
                    // Returns null, if the root element could not be found (e.g. we still have nothing to insert into the loop) 

                    var result = components.FirstOrDefault(x => nodeIds[0].Equals(x.ValueDescriptor?.Id, StringComparison.Ordinal));

                    if (result == null)
                        return null;

                    if (currentDepth == (nodeIds.Length - 1))
                    {
                        if (!result.IsVisible)
                            return null;

                        return result;
                    }

                    while (++currentDepth < nodeIds.Length)
                    {
                        var nextId = nodeIds[currentDepth];
                        var resultChild = result.Children?.FirstOrDefault(x => nextId.Equals(x.ValueDescriptor?.Id, StringComparison.Ordinal));

                        if ((resultChild == null) ||
                            !resultChild.IsVisible)
                        {
                            break;
                        }

                        result = resultChild;
                        if (currentDepth == (nodeIds.Length - 1))
                            return result;
                    }

                    return result;
                };

                var expandedKey = _LogClassName + BUNDLE_KEY_EXPANDED_NODES_SUFFIX;
                var selectedNodeKey = _LogClassName + BUNDLE_KEY_SELECTED_NODE_SUFFIX;

                if (savedInstance.TryGetString(selectedNodeKey, out string selectedStr))
                    selectedNode = getVisibleNodeByPath(selectedStr);

                var expandedStr = savedInstance.GetString(expandedKey);
                if (string.IsNullOrWhiteSpace(expandedStr))
                    return;

                // Splits on Environment.NewLine, which is the line ending AppendLine wrote in
                // SaveExpandedAndSelectedNodes.
                var nodePaths = expandedStr.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
                foreach (var nodePath in nodePaths)
                {
                    var node = getVisibleNodeByPath(nodePath);

                    if (node != null)
                    {
                        // A path whose end is missing resolves to its deepest visible ancestor, so
                        // that ancestor is expanded instead.
                        node.IsExpanded = true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Warn($"[{_LogClassName}.{nameof(RestoreExpandedAndSelectedNodes)}] Failed to restore view state.", e);
            }
        }

        /// <summary>
        /// Created on first access and reused, so every binding gets the same command instance.
        /// </summary>
        public IAsyncCommand<bool> SetSidebarVisibilityCommand
        {
            get
            {
                _SetSidebarVisibilityCommand = _SetSidebarVisibilityCommand ?? new AsyncCommand<bool>(
                    isVisible =>
                    {
                        this.IsSidebarVisible = isVisible;
                    }, this);

                return _SetSidebarVisibilityCommand;
            }
        }
        #endregion // MISC

        #region IValueObserver

        /// <summary>
        /// Called if new values came in for the observed values (see UpdateValueSubscription... methods).
        /// </summary>
        /// <param name="sender">The object calling this method.</param>
        /// <param name="args">The arguments of the call.</param>
        public void OnValuesReceived(object sender, ValueChangedEventArgs args)
        {
            // Each row receives the whole update set and picks out its own values; errors are
            // logged instead of being passed back to the caller.
            try
            {
                lock (_ComponentValuesListLock)
                {
                    for (var valueIdx = 0; valueIdx < ComponentValuesList.Count; valueIdx++)
                        ComponentValuesList[valueIdx].UpdateValue(args.ValueUpdates);
                }
            }
            catch (Exception e)
            {
                Logger.Error($"[{_LogClassName}.{nameof(OnValuesReceived)}] An error occurred while updating the values.", e);
            }
        }

        /// <summary>
        /// Called if the connection status of a subscribed element changes.
        /// </summary>
        /// <param name="sender">The object calling this method.</param>
        /// <param name="args">The arguments of the call.</param>
        public void OnConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs args)
        {
            // Only a disconnect of this tab's own connection matters; every other status or
            // connection is ignored.
            if ((args.Status != ConnectionStatus.Disconnected) ||
                (args.ConnectionId is null) ||
                !args.ConnectionId.Equals(TabSourceInfo.SourceId, StringComparison.Ordinal))
            {
                return;
            }

            // Clears the shown values so rows for a lost connection do not keep showing stale
            // readings.
            lock (_ComponentValuesListLock)
            {
                foreach (var value in ComponentValuesList)
                    value.ResetValue();
            }
        }

        #endregion // IValueObserver
    }
}
