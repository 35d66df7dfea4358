/*
 * Backs an OPC UA settings tab that maps values from one boiler connection onto 30 fixed
 * static-node positions. On resume it subscribes to connection and app-settings events. It then
 * works in the background: it loads the saved server settings into the mapping items, fetches
 * components to build both the set of assignable value descriptors and the visible selection list,
 * and links the two. Two locks guard shared state, one for the mapping items and one for the
 * available-values list and descriptor dictionary; the methods here take them one after the other,
 * never nested. Edits mark the configuration dirty, applying pushes it to a running plugin and
 * saves it, suspending offers to apply unsaved changes, and import and export move the same
 * settings through XML files.
 */
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.Exceptions;
using Visualization.App.Model.Common.ImportExport.Util;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Common.Progress;
using Visualization.App.Model.Plugins.OpcServer;
using Visualization.App.Model.Plugins.OpcServer.Config;
using Visualization.App.Model.Plugins.OpcServer.IO;
using Visualization.App.Model.Settings;
using Visualization.App.Utils;
using Visualization.App.ViewModel.Dialog.Generic;
using Visualization.App.ViewModel.ViewState.Data;
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using Communication.Common;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Caching;
using Communication.Common.Client;
using Communication.Common.Connection;
using Communication.Common.Values;
using Communication.Connection;
using Communication.Manager;
using Common.Util;
using GalaSoft.MvvmLight.Ioc;
using Logging;
using Microsoft.Win32;
using Plugin.OPC.Server.Configuration;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Forms = System.Windows.Forms;


namespace Visualization.App.ViewModel.SubContent.Configuration.OpcServer
{
    /// <summary>
    /// Acts as the IMappingItemListContainer for its own mapping items, which receive this instance
    /// in their constructor and call back to move configurations, report edits and ask for free
    /// positions.
    /// </summary>
    internal class OpcSettingsSubContentViewModel : TabSubContentViewModel, IMappingItemListContainer
    {
        /// <summary>
        /// Bundle key under which the current search term is stored on suspend and read back at the
        /// end of the resume work.
        /// </summary>
        private const string SAVED_INSTANCE_SEARCH_TERM_KEY = nameof(OpcSettingsSubContentViewModel) + "_SERACH";


        private readonly IBoilerConnection _Connection;
        private readonly IOpcUaPluginManager _PluginManager;

        /// <summary>
        /// Guards reads of ValueMappingItems and the per-item configuration changes made while
        /// iterating them.
        /// </summary>
        private readonly object _ValueMappingItemsLock = new object();
        /// <summary>
        /// Guards AvailableValues and _ValidValueDescriptors together, so a descriptor lookup never
        /// sees a dictionary that is half replaced or cleared.
        /// </summary>
        private readonly object _AvailableValuesLock = new object();


        /// <summary>
        /// Raised both by the resume work and by every available-values reload, and reset in each
        /// one's finally block.
        /// </summary>
        private bool _BackingFieldIsLoading;
        public bool IsLoading
        {
            get => _BackingFieldIsLoading;
            private set
            {
                // Setters in this class raise PropertyChanged only on a real change, so repeated
                // assignments from background tasks cause no extra UI updates.
                if (_BackingFieldIsLoading == value) return;
                _BackingFieldIsLoading = value;
                RaisePropertyChanged(nameof(IsLoading));
            }
        }

        /// <summary>
        /// True only while ReloadAvailableValuesAsync runs, letting the view show progress for the
        /// selection list separately.
        /// </summary>
        private bool _BackingFieldIsLoadingAvailableValues;
        public bool IsLoadingAvailableValues
        {
            get => _BackingFieldIsLoadingAvailableValues;
            private set
            {
                if (_BackingFieldIsLoadingAvailableValues == value) return;
                _BackingFieldIsLoadingAvailableValues = value;
                RaisePropertyChanged(nameof(IsLoadingAvailableValues));
            }
        }

        private string _BackingFieldSearchTerm;
        public string SearchTerm
        {
            get => _BackingFieldSearchTerm;
            set
            {
                if (_BackingFieldSearchTerm == value) return;
                _BackingFieldSearchTerm = value;
                RaisePropertyChanged(nameof(SearchTerm));
            }
        }


        /// <summary>
        /// Built once in the constructor and never replaced, so the list and each item's Position
        /// stay stable; only the configuration held by each item changes.
        /// </summary>
        public IReadOnlyList<OpcSettingsMappingItemViewModel> ValueMappingItems { get; }

        /// <summary>
        /// Rebuilt as a whole by ReplaceRange on the UI thread after each reload and cleared on
        /// suspend.
        /// </summary>
        public RangedObservableCollection<OpcSettingsSelectionItemViewModel> AvailableValues { get; } = new();

        /// <summary>
        /// Refreshed from the plugin manager on construction, on every resume and whenever the OPC
        /// UA app settings change.
        /// </summary>
        private string _BackingFieldOpcUaServerUrl = string.Empty;
        public string OpcUaServerUrl
        {
            get => _BackingFieldOpcUaServerUrl;
            private set
            {
                if (_BackingFieldOpcUaServerUrl == value) return;
                _BackingFieldOpcUaServerUrl = value;
                RaisePropertyChanged(nameof(OpcUaServerUrl));
            }
        }

        /// <summary>
        /// Set by NotifyIsDirty and by a successful import; cleared after loading saved settings
        /// and after an apply where every step succeeded.
        /// </summary>
        private bool _BackingFieldIsConfigurationDirty;
        public bool IsConfigurationDirty
        {
            get => _BackingFieldIsConfigurationDirty;
            private set
            {
                if (_BackingFieldIsConfigurationDirty == value) return;
                _BackingFieldIsConfigurationDirty = value;
                RaisePropertyChanged(nameof(IsConfigurationDirty));
            }
        }


        /// <summary>
        /// Resolves the plugin manager and the connection for the tab's source id from the IoC
        /// container, then creates the fixed mapping items for that source and cache key.
        /// </summary>
        public OpcSettingsSubContentViewModel(AbstractDataSourceInfo tabSourceInfo, Bundle savedInstanceBundle,
            INavigationController navigationController, IBusyController busyController)
            : base(tabSourceInfo, savedInstanceBundle, navigationController, busyController)
        {
            _PluginManager = SimpleIoc.Default.GetInstance<IOpcUaPluginManager>();
            _Connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(tabSourceInfo.SourceId);
            // Without a connection none of the loading, applying or event handling can work, so
            // construction fails with ArgumentException.
            if (_Connection == null)
            {
                throw new ArgumentException("Failed to resolve connection!", nameof(tabSourceInfo));
            }

            // ToList materializes the lazy sequence once; enumerating PrepareMappingItemViewModels
            // again would create new, unrelated instances.
            ValueMappingItems = PrepareMappingItemViewModels(tabSourceInfo.SourceId, _Connection.ConnectionInfo.CacheKey).ToList();
            UpdateServerUrlProperty();
        }


        /// <summary>
        /// Returns at once and leaves the loading to a background task, so the tab appears while
        /// data is fetched and IsLoading drives the busy state.
        /// </summary>
        protected override Task OnResumeAsync(IReadOnlyBundle savedInstance)
        {
            IsLoading = true;
            LogOnResume();

            UpdateServerUrlProperty();
            SubscribeToEvents(true);

            // The order matters: saved settings must be in the mapping items before descriptors
            // are resolved against their AssignedIds, and the descriptor dictionary only exists
            // once the reload has finished.
            TaskUtilities.FireAndForgetSafeAsync(Task.Run(async () =>
            {
                try
                {
                    await LoadCurrentConfigurationAsync().ConfigureAwait(false);
                    await ReloadAvailableValuesAsync().ConfigureAwait(false);

                    UpdateMappedItemViewModelValueDescriptors();
                    RefreshSelectedItems();

                    // Restored last, after the selection list exists; an absent key gives an empty
                    // term.
                    SearchTerm = savedInstance.GetString(SAVED_INSTANCE_SEARCH_TERM_KEY, string.Empty);
                }
                finally
                {
                    IsLoading = false;
                }
            }), this);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Detaches event handlers first, so a user or component change during the unsaved-changes
        /// dialog does not start a reload.
        /// </summary>
        protected override async Task OnSuspendAsync(Bundle saveInstance)
        {
            LogOnSuspend();
            SubscribeToEvents(false);

            saveInstance.PutString(SAVED_INSTANCE_SEARCH_TERM_KEY, SearchTerm);

            if (IsConfigurationDirty)
            {
                var localizationMgr = ViewLocalizationManager.Instance;
                var dialogVm = GenericDialogViewModel.FromWarning(localizationMgr.DIAG_UNSAVED_CHANGES_TITLE,
                    localizationMgr.DIAG_UNSAVED_CHANGES_TEXT)
                    .SetDisplayButtons(MessageBoxButton.YesNo)
                    .Build();
                // On Yes the apply is awaited before the list is cleared; on No the edits are
                // dropped and the next resume reloads the saved settings.
                if (await DialogController.ShowDialogAsync(dialogVm).ConfigureAwait(true) == DialogResult.Yes)
                {
                    await ApplyConfigurationAsync().ConfigureAwait(true);
                }
            }

            // Clearing the list and nulling the dictionary under the same lock means any later
            // descriptor update logs a warning and sets every item's descriptor to null until the
            // next reload.
            await ExecuteOnUiThreadAsync(() =>
            {
                lock (_AvailableValuesLock)
                {
                    AvailableValues.Clear();
                    _ValidValueDescriptors = null;
                }
            }, System.Windows.Threading.DispatcherPriority.Normal).ConfigureAwait(false);
        }


        public override SubContentNavigationStateEnum NavigationState => SubContentNavigationStateEnum.Configuration;


        /// <summary>
        /// Produces items for positions 1 through 30; each receives this instance as its container.
        /// </summary>
        private IEnumerable<OpcSettingsMappingItemViewModel> PrepareMappingItemViewModels(string sourceId, ConnectionCacheKey cacheKey)
        {
            return System.Linq.Enumerable.Range(1, 30)
                .Select(x => new OpcSettingsMappingItemViewModel(x, sourceId, cacheKey, this));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void UpdateServerUrlProperty()
        {
            OpcUaServerUrl = _PluginManager.GetServerUrl(_Connection, false);
        }

        /// <summary>
        /// Always removes the handlers before adding them, so calling with true twice never
        /// subscribes twice and calling with false just detaches.
        /// </summary>
        private void SubscribeToEvents(bool doSubscribe)
        {
            var settingsModel = SimpleIoc.Default.GetInstance<ISettingsModel>();
            settingsModel.AppSettings.OnOpcUaSettingsChanged -= OnOpcUaAppSettingsChanged;
            _Connection.OnUserChanged -= OnUserChanged;
            _Connection.OnConfigurationChanged -= OnComponentsConfigurationChanged;

            if (doSubscribe)
            {
                settingsModel.AppSettings.OnOpcUaSettingsChanged += OnOpcUaAppSettingsChanged;
                _Connection.OnUserChanged += OnUserChanged;
                _Connection.OnConfigurationChanged += OnComponentsConfigurationChanged;
            }
        }

        /// <summary>
        /// A user change can change what the connection reports as visible, so the selection list
        /// and the descriptors are rebuilt.
        /// </summary>
        private void OnUserChanged(string connectionId)
        {
            Logger.Debug($"[{nameof(OpcSettingsSubContentViewModel)}.{nameof(OnUserChanged)}]");
            TaskUtilities.FireAndForgetSafeAsync(ReloadAvailableValuesAndMappingAsync(), this);
        }

        /// <summary>
        /// The reload fills _ValidValueDescriptors, which the descriptor update then reads; the
        /// checkbox refresh only depends on the mapping items.
        /// </summary>
        private async Task ReloadAvailableValuesAndMappingAsync()
        {
            await ReloadAvailableValuesAsync().ConfigureAwait(false);
            UpdateMappedItemViewModelValueDescriptors();
            RefreshSelectedItems();
        }

        /// <summary>
        /// Runs on whatever thread raises the event; reloads are started fire-and-forget so the
        /// raiser is not blocked.
        /// </summary>
        private void OnComponentsConfigurationChanged(object? sender, ConfigurationChangedEventArgs e)
        {
            switch (e.Reason)
            {
                case Communication.Common.Client.EventReason.VisibilityChanged:
                case Communication.Common.Client.EventReason.ComponentsChanged:
                    TaskUtilities.FireAndForgetSafeAsync(ReloadAvailableValuesAndMappingAsync(), this);
                    break;
                // Intermediate states are ignored; only the final ComponentsChanged or a
                // visibility change triggers a reload.
                case Communication.Common.Client.EventReason.ComponentsChanging:
                case Communication.Common.Client.EventReason.ComponentsChangingAborted:
                    break;
                default:
                    // Any reason not listed above is logged as fatal and thrown back to the raiser
                    // of the event.
                    var msgNotSupported = $"[{nameof(OpcSettingsSubContentViewModel)}.{nameof(OnComponentsConfigurationChanged)}] Config change type '{e.Reason}' not implemented!";
                    Logger.Fatal(msgNotSupported);
                    throw new NotSupportedException($"Config change type '{e.Reason}' not implemented!");
            }
        }

        /// <summary>
        /// Marks each selection item that is currently assigned to some position. For example, if
        /// positions 3 and 7 hold ids "A" and "B", only selection items whose ValueId is "A" or "B"
        /// end up checked and all others are unchecked.
        /// </summary>
        private void RefreshSelectedItems()
        {
            // GetSettings takes and releases the mapping lock here, before the values lock is
            // taken below.
            var knownStaticValueIds = GetSettings().StaticNodeConfigurations
                .Where(x => !string.IsNullOrWhiteSpace(x.AssignedId))
                .Select(x => x.AssignedId!)
                .ToHashSet();

            lock (_AvailableValuesLock)
            {
                for (int i = 0; i < AvailableValues.Count; i++)
                {
                    var vm = AvailableValues[i];
                    vm.IsAddedToMapping = knownStaticValueIds.Contains(vm.ValueId);
                }
            }
        }


        /// <summary>
        /// Maps value id to descriptor for every value that may be assigned; null before the first
        /// reload and after suspend, and replaced as a whole rather than edited.
        /// </summary>
        private Dictionary<string, IValueDescriptor>? _ValidValueDescriptors = null;
        /// <summary>
        /// Gives each mapping item the descriptor of its assigned value, or null when it has no id,
        /// the id is unknown or no dictionary is loaded yet.
        /// </summary>
        private void UpdateMappedItemViewModelValueDescriptors()
        {
            List<OpcSettingsMappingItemViewModel> copiedViewModelList;
            lock (_ValueMappingItemsLock)
            {
                // Works on a copy so the mapping lock is released before the values lock is taken.
                copiedViewModelList = ValueMappingItems.ToList();
            }

            lock (_AvailableValuesLock)
            {
                bool isDictionaryUsable = true;
                if (_ValidValueDescriptors == null || _ValidValueDescriptors.Count == 0)
                {
                    isDictionaryUsable = false;
                    Logger.Warn($"[{nameof(OpcSettingsSubContentViewModel)}.{nameof(UpdateMappedItemViewModelValueDescriptors)}] No valid value descriptors set at the time!");
                }

                foreach (var vm in copiedViewModelList)
                {
                    // With no usable dictionary every item is reset to null rather than keeping a
                    // descriptor from an earlier load.
                    if (!isDictionaryUsable || string.IsNullOrEmpty(vm.AssignedId))
                    {
                        vm.SetValueDescriptor(null);
                        continue;
                    }

                    if (_ValidValueDescriptors!.TryGetValue(vm.AssignedId, out var valueDescriptor))
                    {
                        vm.SetValueDescriptor(valueDescriptor);
                    }
                    else
                    {
                        vm.SetValueDescriptor(null);
                    }
                }
            }
        }

        private void OnOpcUaAppSettingsChanged()
        {
            UpdateServerUrlProperty();
        }

        /// <summary>
        /// A null result from the plugin manager leaves all 30 positions empty; either way the
        /// shown state now matches the saved one, so dirty is cleared.
        /// </summary>
        private async Task LoadCurrentConfigurationAsync()
        {
            var activeSettings = await _PluginManager.LoadSavedServerSettingsAsync(_Connection).ConfigureAwait(false);
            UpdateMappedItemViewModelConfigurations(activeSettings?.StaticNodeConfigurations);

            IsConfigurationDirty = false;
        }

        /// <summary>
        /// Replaces every item's configuration with the given list, matching entries to items by
        /// Position.
        /// </summary>
        private void UpdateMappedItemViewModelConfigurations(IReadOnlyList<StaticNodeConfiguration>? staticNodeConfigs)
        {
            lock (_ValueMappingItemsLock)
            {
                // clear all configs in VMs
                for (int i = 0; i < ValueMappingItems.Count; i++)
                {
                    // Clearing first means positions absent from the list end up empty instead of
                    // keeping earlier values.
                    ValueMappingItems[i].RemoveAssignedValueConfiguration();
                }

                // Null means no configuration at all, so all positions stay cleared.
                if (staticNodeConfigs == null) return;

                for (int i = 0; i < staticNodeConfigs.Count; i++)
                {
                    var cfg = staticNodeConfigs[i];
                    var pos = cfg.Position;

                    // A position outside 1..30 has no item; it is logged and skipped. If two
                    // entries share a position, both are passed to the same item and the later one
                    // is set last.
                    var vm = ValueMappingItems.FirstOrDefault(x => x.Position == pos);
                    if (vm == null)
                    {
                        Logger.Error($"[{nameof(OpcSettingsSubContentViewModel)}.{nameof(UpdateMappedItemViewModelConfigurations)}] No view model for position {pos} found.");
                        continue;
                    }

                    vm.SetConfiguration(cfg);
                }
            }
        }

        /// <summary>
        /// Fetches all components and builds two collections: a dictionary of every compatible
        /// value that may be assigned, used to resolve AssignedIds, and a list of those also
        /// visible to the current user, which becomes the selection list.
        /// </summary>
        private async Task ReloadAvailableValuesAsync()
        {
            IsLoading = true;
            IsLoadingAvailableValues = true;
            try
            {
                var request = new GetComponentsRequest();
                var response = await _Connection.GetComponentsAsync(request).ConfigureAwait(false);
                // A failed response throws with the localized status message; the finally block
                // still resets both loading flags.
                if (!response.WasSuccessful) throw new Exception(response.StatusCode.GetLocalizedMessage());

                var validValueDescriptors = new Dictionary<string, IValueDescriptor>();
                var visibleValueDescriptors = new List<IValueDescriptor>();

                // Plant and boiler status values are added first and, unlike component values,
                // without a visibility check, as long as they are compatible.
                var boilerPlantStatusValue = _Connection.StatusInfo.BoilerPlantStatusValue;
                if (boilerPlantStatusValue != null && StaticNodesConfiguration.IsCompatible(boilerPlantStatusValue))
                {
                    // TryAdd keeps the first descriptor seen for an id, so later duplicates never
                    // replace it.
                    validValueDescriptors.TryAdd(boilerPlantStatusValue.Id, boilerPlantStatusValue);
                    visibleValueDescriptors.Add(boilerPlantStatusValue);
                }
                var boilerStatusValue = _Connection.StatusInfo.BoilerStatusValue;
                if (boilerStatusValue != null && StaticNodesConfiguration.IsCompatible(boilerStatusValue))
                {
                    validValueDescriptors.TryAdd(boilerStatusValue.Id, boilerStatusValue);
                    visibleValueDescriptors.Add(boilerStatusValue);
                }

                foreach (var cmp in response.Components)
                {
                    // The callback's return value controls descent into a node's children.
                    cmp.Values.Traverse((descriptor, level) =>
                    {
                        // Values hidden even at developer permission are skipped along with
                        // everything beneath them.
                        if (!_Connection.IsValueVisible(descriptor, Permission.Developer))
                        {
                            return false;
                        }

                        if (descriptor.ValueCategory == ValueCategory.GroupingEntry
                            || descriptor.ValueCategory == ValueCategory.Array)
                        {
                            // traverse into this node, because group or array can't be assigned to static node
                            return true;
                        }

                        // Ignore values that are not compatible for static nodes
                        if (!Plugin.OPC.Server.Configuration.StaticNodesConfiguration.IsCompatible(descriptor))
                        {
                            // Incompatible values are left out but their children are still
                            // visited.
                            return true;
                        }


                        // All values that are not any group can be assigned to static node with that specific id
                        validValueDescriptors.TryAdd(descriptor.Id, descriptor);
                        // A value may be assignable (known at developer permission) yet not shown,
                        // so an existing mapping to it still resolves while no checkbox appears
                        // for it.
                        if (_Connection.IsValueVisible(descriptor))
                        {
                            // Only show checkboxes for values that are actually visible to the user
                            visibleValueDescriptors.Add(descriptor);
                        }

                        return true;
                    });

                    // include component status value
                    if (cmp.Status != null)
                    {
                        // Component status values must be both visible and compatible; they go
                        // into both collections.
                        if (_Connection.IsValueVisible(cmp.Status) && StaticNodesConfiguration.IsCompatible(cmp.Status))
                        {
                            validValueDescriptors.TryAdd(cmp.Status.Id, cmp.Status);
                            visibleValueDescriptors.Add(cmp.Status);
                        }
                    }
                }
                // The dictionary lives until the next reload or suspend, so spare capacity is
                // released.
                validValueDescriptors.TrimExcess();

                lock (_AvailableValuesLock)
                {
                    _ValidValueDescriptors = validValueDescriptors;
                }

                // Status values and traversed values are appended without checking, so the same id
                // can appear more than once; DistinctBy keeps the first.
                visibleValueDescriptors = Enumerable.DistinctBy(visibleValueDescriptors, x => x.Id).ToList();
                var cacheKey = _Connection.ConnectionInfo.CacheKey;
                var sourceId = TabSourceInfo.SourceId;
                var selectionVms = new List<OpcSettingsSelectionItemViewModel>(visibleValueDescriptors.Count);
                for (int i = 0; i < visibleValueDescriptors.Count; i++)
                {
                    selectionVms.Add(new OpcSettingsSelectionItemViewModel(cacheKey, visibleValueDescriptors[i], sourceId));
                }

                // The current term is applied to the new items before they are shown; with a blank
                // term no filtering is done here.
                var filterTerm = SearchTerm;
                if (!string.IsNullOrWhiteSpace(filterTerm))
                {
                    for (int i = 0; i < selectionVms.Count; i++)
                    {
                        var vm = selectionVms[i];
                        UpdateSearchTermFilteringForItem(filterTerm, vm);
                    }
                }

                // AvailableValues is bound to the view, so it is replaced on the UI thread and
                // under the values lock.
                await ExecuteOnUiThreadAsync(() =>
                {
                    lock (_AvailableValuesLock)
                    {
                        AvailableValues.ReplaceRange(selectionVms);
                    }
                }, System.Windows.Threading.DispatcherPriority.Normal).ConfigureAwait(false);
            }
            finally
            {
                IsLoading = false;
                IsLoadingAvailableValues = false;
            }
        }

        /// <summary>
        /// Runs on the thread pool; the snapshot from GetSettings is both applied and saved.
        /// </summary>
        private Task ApplyConfigurationAsync()
        {
            return Task.Run(async () =>
            {
                Logger.Info($"[{nameof(OpcSettingsSubContentViewModel)}.{nameof(ApplyConfigurationAsync)}]");
                var settings = GetSettings();
                bool wasEverythingSuccessful = true;

                // When the plugin runs, the settings are pushed to it live; a failure shows an
                // error dialog but saving still goes ahead.
                if (_PluginManager.IsRunning)
                {
                    var wasSuccessful = await _PluginManager.ApplyServerSettingsAsync(_Connection, settings).ConfigureAwait(false);
                    if (!wasSuccessful)
                    {
                        // show warning that something went wrong
                        var localizationMgr = ViewLocalizationManager.Instance;
                        var msg = localizationMgr.DIAG_APPLY_OPC_CONFIG_ERROR_MSG;

                        var uiTitle = localizationMgr.DIAG_APPLY_OPC_CONFIG_ERROR_TITLE;
                        var vm = GenericDialogViewModel.FromError(uiTitle, msg).Build();
                        await DialogController.ShowDialogAsync(vm).ConfigureAwait(false);
                        wasEverythingSuccessful = false;
                    }
                }

                var result = await _PluginManager.SaveServerSettingsAsync(_Connection, settings).ConfigureAwait(false);
                if (!result.WasSuccessful)
                {
                    var localizationMgr = ViewLocalizationManager.Instance;
                    var uiTitle = localizationMgr.DIAG_EXPORT_OPC_CONFIG_ERROR_TITLE;
                    // Prefers the message for the specific result code and falls back to the
                    // generic export error text.
                    var msg = result != null && result.ResultCode != Visualization.App.Model.Common.ImportExport.ExportResultCode.Success
                        ? localizationMgr.GetLocalizedErrorMessage(result.ResultCode)
                        : localizationMgr.DIAG_EXPORT_OPC_CONFIG_ERROR_MSG;

                    var vmBuilder = Visualization.App.ViewModel.Dialog.Generic.GenericDialogViewModel.FromError(uiTitle, msg);
                    if (result.Exception != null)
                    {
                        vmBuilder.SetException(result.Exception);
                    }

                    var vm = vmBuilder.Build();
                    await DialogController.ShowDialogAsync(vm).ConfigureAwait(false);
                    wasEverythingSuccessful = false;
                }


                // Dirty is cleared only if every attempted step succeeded; with the plugin
                // stopped, only the save counts.
                if (wasEverythingSuccessful)
                {
                    IsConfigurationDirty = false;
                }
            });
        }

        /// <summary>
        /// Collects the configurations of non-empty items, dropping nulls, in the list's position
        /// order from 1 to 30.
        /// </summary>
        private ExtendedOpcServerSettings GetSettings()
        {
            IReadOnlyList<StaticNodeConfiguration> configItems;
            lock (_ValueMappingItemsLock)
            {
                configItems = ValueMappingItems
                    .Where(x => !x.IsEmpty)
                    .Select(x => x.GetConfiguration())
                    .SkipNull()
                    .ToList();
            }

            return new ExtendedOpcServerSettings(configItems);
        }

        /// <summary>
        /// Takes a snapshot of the selection list on the UI thread under the values lock, then
        /// updates each item's match flag outside the lock.
        /// </summary>
        private void FilterAvailableItemsBySearchTerm(string? filterTerm)
        {
            var available = new List<OpcSettingsSelectionItemViewModel>(0);
            ExecuteOnUiThread(() =>
            {
                lock (_AvailableValuesLock)
                {
                    available = AvailableValues.ToList();
                }
            }, System.Windows.Threading.DispatcherPriority.Normal);

            foreach (var vm in available)
            {
                UpdateSearchTermFilteringForItem(filterTerm, vm);
            }
        }

        /// <summary>
        /// Compares case-insensitively by upper-casing both sides, and collapses runs of whitespace
        /// in the caption only. For example, caption "Flow  Temp" becomes "FLOW TEMP", so "flow
        /// temp" matches while "flow  temp" with two spaces does not.
        /// </summary>
        private static void UpdateSearchTermFilteringForItem(string? searchTerm, OpcSettingsSelectionItemViewModel vm)
        {
            // A blank term makes every item match, which is how clearing the search shows all
            // values again.
            if (string.IsNullOrWhiteSpace(searchTerm))
            {
                vm.DoesMatchSearchTerm = true;
                return;
            }

            var filterTermNormalized = searchTerm.ToUpperInvariant();
            var normalized = Regex.Replace(vm.ValueCaption.ToUpperInvariant(), @"\s+", " ");
            vm.DoesMatchSearchTerm = normalized.Contains(filterTermNormalized, StringComparison.InvariantCulture);
        }


        #region Apply Configuration

        /// <summary>
        /// Created lazily on first access and reused after that.
        /// </summary>
        private IAsyncCommand _BackingFieldApplyConfigurationCommand;
        public IAsyncCommand ApplyConfigurationCommand => _BackingFieldApplyConfigurationCommand ?? (_BackingFieldApplyConfigurationCommand =
            new AsyncCommand(async () =>
            {
                // Nothing is applied or saved when there are no unsaved changes.
                if (!IsConfigurationDirty) return;
                await ApplyConfigurationAsync().ConfigureAwait(true);
            }, this)
        );

        #endregion

        #region Import Configuration

        /// <summary>
        /// Lets the user pick an XML file, reads it off the UI thread and loads it into the mapping
        /// items; it is not saved until applied.
        /// </summary>
        private IAsyncCommand _BackingFieldImportConfigurationCommand;
        public IAsyncCommand ImportConfigurationCommand => _BackingFieldImportConfigurationCommand ?? (_BackingFieldImportConfigurationCommand =
            new AsyncCommand(async () =>
            {
                try
                {
                    var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                    var templatesDirPath = Path.Combine(docs, "Belsavia", ViewLocalizationManager.Instance.TEMPLATE_FOLDER_NAME, ViewLocalizationManager.Instance.TEMPLATE_OPC_STATIC_CONFIG_FOLDER_NAME);
                    // The default folder under the user's Documents is created if missing; whether
                    // that worked is not checked, since the dialog only uses it as a starting
                    // point.
                    if (!Directory.Exists(templatesDirPath)) DirectoryUtil.TryCreateDirectoryWithPermissions(templatesDirPath, out var createFolderWasSuccessful);

                    var dlg = new Microsoft.Win32.OpenFileDialog
                    {
                        Filter = $"{ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_XML_FILES} (.xml)|*.xml" + $"|{ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_ALL_FILES} (*.*)|*.*",
                        AddExtension = true,
                        CheckFileExists = true,
                        CheckPathExists = true,
                        DefaultExt = ".xml",
                        Multiselect = false,
                        ValidateNames = true,
                        InitialDirectory = templatesDirPath
                    };

                    // Cancelling the dialog leaves everything unchanged.
                    if (dlg.ShowDialogCentered() != DialogResult.OK) return;

                    var filePath = dlg.FileName;
                    var readTask = Task.Run(async () =>
                    {
                        var deserializer = new OpcServerSettingsXmlDeserializer();
                        // Reads without writing a backup on error and without saving a migrated
                        // copy, so the chosen file is left as it was.
                        return await deserializer.DeserializeAsync(filePath, doCreateBackupOnException: false, doSaveMigratedFile: false).ConfigureAwait(false);
                    });

                    var (deserializeResult, importedSettings) = await readTask.ConfigureAwait(false);
                    // A missing result, a failed result or missing settings all lead to one error
                    // dialog; the message uses the result code when it is not Success, otherwise
                    // the generic text.
                    if (deserializeResult == null || !deserializeResult.WasSuccessful || importedSettings == null)
                    {
                        var localizationMgr = ViewLocalizationManager.Instance;
                        var uiTitle = localizationMgr.DIAG_IMPORT_STATIC_NODE_CONFIG_ERROR_TITLE;
                        var uiMessage = deserializeResult != null && deserializeResult.ResultCode != ImportResultCode.Success
                            ? localizationMgr.GetLocalizedErrorMessage(deserializeResult.ResultCode)
                            : localizationMgr.DIAG_IMPORT_STATIC_NODE_CONFIG_ERROR_MSG;
                        var vmBuilder = GenericDialogViewModel.FromError(uiTitle, uiMessage);

                        if (deserializeResult?.Exception != null)
                        {
                            vmBuilder.SetException(deserializeResult.Exception);
                        }

                        await DialogController.ShowDialogAsync(vmBuilder.Build()).ConfigureAwait(false);
                        return;
                    }

                    // On success this only changes the mapping and marks it dirty; nothing is
                    // saved here.
                    var didApplySuccessfully = await TryApplyImportedConfigurationAsync(importedSettings).ConfigureAwait(false);
                    if (!didApplySuccessfully)
                    {
                        Logger.Warn($"[{nameof(OpcSettingsSubContentViewModel)}.{nameof(ImportConfigurationCommand)}] Failed to apply configuration.");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn($"[{nameof(ImportConfigurationCommand)}] Failed to import static node configuration", ex);
                    await DialogController.ShowExceptionAsync(ex).ConfigureAwait(false);
                    return;
                }
            }, this));

        #endregion

        #region Export Configuration

        private IAsyncCommand _BackingFieldExportConfigurationCommand;
        /// <summary>
        /// Writes the current mapping to an XML file chosen by the user; this never changes the
        /// dirty flag.
        /// </summary>
        public IAsyncCommand ExportConfigurationCommand => _BackingFieldExportConfigurationCommand ?? (_BackingFieldExportConfigurationCommand =
            new AsyncCommand(async () =>
            {
                try
                {
                    // Taken before the dialog opens, so edits made while it is open are not
                    // exported.
                    var exportData = GetSettings();

                    var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                    var templatesDirPath = Path.Combine(docs, "Belsavia", ViewLocalizationManager.Instance.TEMPLATE_FOLDER_NAME, ViewLocalizationManager.Instance.TEMPLATE_OPC_STATIC_CONFIG_FOLDER_NAME);
                    if (!Directory.Exists(templatesDirPath)) DirectoryUtil.TryCreateDirectoryWithPermissions(templatesDirPath, out var createFolderWasSuccessful);

                    var dlg = new Microsoft.Win32.SaveFileDialog
                    {
                        Filter = $"{ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_XML_FILES} (.xml)|*.xml" + $"|{ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_ALL_FILES} (*.*)|*.*",
                        AddExtension = true,
                        CheckPathExists = true,
                        DefaultExt = ".xml",
                        ValidateNames = true,
                        InitialDirectory = templatesDirPath
                    };

                    // A failure while suggesting a file name is only logged; the dialog still
                    // opens without a suggestion.
                    try
                    {
                        var suggestedFileName = ExportFileNamingUtil.GetSuggestedFileName(TabSourceInfo, ".xml");
                        dlg.FileName = suggestedFileName;
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn($"[{nameof(ExportConfigurationCommand)}] An error occurred while trying to set suggested filename.", ex);
                    }

                    if (dlg.ShowDialogCentered() != DialogResult.OK) return;

                    var filePath = dlg.FileName;
                    ExportResult exportResult;
                    try
                    {
                        // Serializer exceptions become an ExportResult, so they reach the same
                        // error dialog as a failed result.
                        exportResult = await Task.Run(async () =>
                        {
                            var serializer = new OpcServerSettingsXmlSerializer();
                            return await serializer.SerializeAsync(exportData, filePath).ConfigureAwait(false);
                        }).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"[{nameof(ExportConfigurationCommand)}] An error occurred while trying to export the static node configuration.", ex);
                        exportResult = ExportResult.FromException(ex);
                    }

                    if (exportResult == null || !exportResult.WasSuccessful)
                    {
                        var localizationMgr = ViewLocalizationManager.Instance;
                        var uiTitle = localizationMgr.DIAG_EXPORT_OPC_CONFIG_ERROR_TITLE;
                        var msg = exportResult != null && exportResult.ResultCode != ExportResultCode.Success
                            ? localizationMgr.GetLocalizedErrorMessage(exportResult.ResultCode)
                            : localizationMgr.DIAG_EXPORT_OPC_CONFIG_ERROR_MSG;

                        var vmBuilder = Visualization.App.ViewModel.Dialog.Generic.GenericDialogViewModel.FromError(uiTitle, msg);
                        if (exportResult?.Exception != null)
                        {
                            vmBuilder.SetException(exportResult.Exception);
                        }

                        var vm = vmBuilder.Build();
                        await DialogController.ShowDialogAsync(vm).ConfigureAwait(false);
                    }
                    else
                    {
                        // Success is reported with a non-blocking snackbar instead of a dialog.
                        SimpleIoc.Default.GetInstance<IBackgroundTaskProgressReporter>()!
                            .PushSnackbarNotification(ViewLocalizationManager.Instance.NOTIFY_EXPORT_OPC_CONFIG_SUCCESS);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn($"[{nameof(ImportConfigurationCommand)}] Failed to import static node configuration", ex);
                    await DialogController.ShowExceptionAsync(ex).ConfigureAwait(false);
                    return;
                }
            }, this));

        #endregion
        #region Copy Server URL

        private IAsyncCommand _BackingFieldCopyOpcUaServerUrlCommand;
        public IAsyncCommand CopyOpcUaServerUrlCommand => _BackingFieldCopyOpcUaServerUrlCommand ?? (_BackingFieldCopyOpcUaServerUrlCommand =
            new AsyncCommand(() =>
            {
                // Copies the URL shown in the view, which is refreshed whenever the OPC UA app
                // settings change.
                Forms.Clipboard.SetText(OpcUaServerUrl);
            }, this)
         );

        #endregion
        #region Search

        private IAsyncCommand _BackingFieldSearchCommand;
        public IAsyncCommand SearchCommand => _BackingFieldSearchCommand ?? (_BackingFieldSearchCommand =
            new AsyncCommand(async () =>
            {
                // Filtering runs on the thread pool; only the snapshot step inside goes to the UI
                // thread.
                await Task.Run(() =>
                {
                    FilterAvailableItemsBySearchTerm(SearchTerm);
                }).ConfigureAwait(true);
            }, this)
        );

        #endregion

        /// <summary>
        /// Called by mapping items to move a configuration between positions; both positions must
        /// exist, otherwise ArgumentOutOfRangeException is thrown and nothing moves.
        /// </summary>
        public void MoveValueMapping(int fromPosition, int toPosition)
        {
            OpcSettingsMappingItemViewModel? source, target;
            lock (_ValueMappingItemsLock)
            {
                source = ValueMappingItems.FirstOrDefault(x => x.Position == fromPosition);
                target = ValueMappingItems.FirstOrDefault(x => x.Position == toPosition);
            }
            if (source == null) throw new ArgumentOutOfRangeException(nameof(fromPosition), "Source with the given position not found!");
            if (target == null) throw new ArgumentOutOfRangeException(nameof(toPosition), "Target with the given position not found!");

            // The source item carries out the move into the target.
            source.MoveConfigurationTo(target);
        }

        /// <summary>
        /// Called by mapping items after a user edit so the apply command and the unsaved-changes
        /// prompt know there is something to save.
        /// </summary>
        public void NotifyIsDirty()
        {
            IsConfigurationDirty = true;
        }

        /// <summary>
        /// After assignments change, the checkboxes and descriptors are refreshed off the calling
        /// thread, without blocking the caller.
        /// </summary>
        public void NotifyAssignedValuesChanged()
        {
            TaskUtilities.FireAndForgetSafeAsync(Task.Run(() =>
            {
                RefreshSelectedItems();
                UpdateMappedItemViewModelValueDescriptors();
            }), this);
        }


        /// <summary>
        /// Lists the positions whose items are empty, in ascending order, taken under the mapping
        /// lock.
        /// </summary>
        public IList<int> GetAvailablePositions()
        {
            lock (_ValueMappingItemsLock)
            {
                return ValueMappingItems
                    .Where(x => x.IsEmpty)
                    .Select(x => x.Position)
                    .ToList();
            }
        }


        /// <summary>
        /// Rejects a file that assigns values twice to one position; otherwise replaces the whole
        /// mapping, resolves descriptors against the currently loaded dictionary and refreshes the
        /// checkboxes.
        /// </summary>
        private async Task<bool> TryApplyImportedConfigurationAsync(ExtendedOpcServerSettings importedSettings)
        {
            if (importedSettings == null) throw new ArgumentNullException(nameof(importedSettings));

            var configItems = importedSettings.StaticNodeConfigurations;

            // check for duplicates
            var duplicatedPosition = configItems
                .Where(x => !string.IsNullOrWhiteSpace(x.AssignedId))
                .GroupBy(x => x.Position)
                .Where(x => x.Count() > 1)
                .FirstOrDefault()?.Key;
            // On a duplicate, the dialog names the first duplicated position found and the mapping
            // stays untouched.
            if (duplicatedPosition != null)
            {
                var localizationMgr = ViewLocalizationManager.Instance;
                var uiTitle = localizationMgr.DIAG_OPC_IMPORT_DUPLICATE_POS_TITLE;
                var uiMessage = localizationMgr.DIAG_OPC_IMPORT_DUPLICATE_POS_MSG;
                var uiDetails = string.Format(CultureInfo.InvariantCulture, localizationMgr.DIAG_OPC_IMPORT_DUPLICATE_POS_DETAILS, duplicatedPosition.Value);

                var vm = GenericDialogViewModel.FromError(uiTitle, uiMessage)
                    .SetDetails(uiDetails)
                    .Build();
                await DialogController.ShowDialogAsync(vm).ConfigureAwait(false);

                return false;
            }

            // Same order as on resume: configurations first, then descriptors that depend on their
            // ids, then the checkboxes.
            await Task.Run(() =>
            {
                UpdateMappedItemViewModelConfigurations(configItems);
                UpdateMappedItemViewModelValueDescriptors();
                RefreshSelectedItems();
            }).ConfigureAwait(false);

            // The imported mapping differs from the saved one, so it is marked dirty until applied
            // or discarded on suspend.
            IsConfigurationDirty = true;
            return true;
        }

    }
}
