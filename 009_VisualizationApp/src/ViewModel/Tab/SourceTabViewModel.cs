/*
 * Represents one data source as a tab: a connected boiler or an imported file, with its status
 * bar, the sub content currently shown, and a row of status badges. The constructor subscribes to
 * connection events for connected boilers only and creates the trend handle only for connections
 * and imported trend recordings. OnResumeAsync and OnSuspendAsync bring the status bar and the
 * current sub content up and down. Sub content view models are reused through a timed cache and
 * share one saved-instance bundle. Badge changes are dispatched to the UI thread under a lock.
 * OnShutdownAsync is meant to run before Dispose.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using Common;
using Communication.Common.Api;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Forcing;
using Communication.Common.Client;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Licensing;
using Visualization.App.Model.Components;
using Visualization.App.Model.SystemSchema;
using Visualization.App.Model.TrendSystem;
using Visualization.App.ViewModel.Dialog.Tab;
using Visualization.App.ViewModel.SubContent;
using Visualization.App.ViewModel.SubContent.Caching;
using Visualization.App.ViewModel.SubContent.Components;
using Visualization.App.ViewModel.SubContent.Configuration;
using Visualization.App.ViewModel.SubContent.Diagnosis;
using Visualization.App.ViewModel.SubContent.Home;
using Visualization.App.ViewModel.SubContent.ManualOperation;
using Visualization.App.ViewModel.SubContent.TrendSystem;
using Visualization.App.ViewModel.ViewState.Data;

namespace Visualization.App.ViewModel.Tab
{
    /// <summary>
    /// <para>
    /// The view model of a single source tab in the main window.
    /// It holds the lifetime-spanning source, which it also appends to the displayed data of
    /// every sub content view model that gets created as tab navigation happens.
    /// It also has people-friendly information about the source, such as the location, but
    /// also technical information like a reference to the trend system handle.
    /// </para>
    /// <para>
    /// The view model handles state changes of the tab, which gets invoked when the user
    /// changes the open tab or if the user closes the main window.
    /// </para>
    /// </summary>
    internal sealed class SourceTabViewModel : BaseViewModel, INavigationHandler, IDisposable, ICacheExpiredCallback
    {
        #region Static Fields

        /// <summary>
        /// Shared by every tab instance with a count of one. It lets only one ComponentsChanged
        /// notification at a time reach the component, system schema and trend models, which all
        /// tabs resolve from SimpleIoc.Default.
        /// </summary>
        private static readonly SemaphoreSlim STATIC_CONFIG_CHANGE_SEMAPHORE = new SemaphoreSlim(1);

        #endregion


        #region Fields

        /// <summary>
        /// Suspending this tab during disposal will cause a crash to desktop. This flag solves this issue.
        /// </summary>
        private bool _IsDisposed;
        /// <summary>
        /// Set only at the end of a complete OnResumeAsync and cleared at the end of
        /// OnSuspendAsync. It keeps either method from running twice in a row. If resume throws
        /// midway, the flag stays false, so the next resume tries again.
        /// </summary>
        private bool _IsResumed;

        /// <summary>
        /// Null unless the source is a connected boiler or an imported trend recording (see the
        /// constructor's early return). It is passed to every new TrendSystemSubContentViewModel
        /// and disposed in Dispose.
        /// </summary>
        private readonly TrendSystemHandle _TrendSystemHandle;
        /// <summary>
        /// One bundle handed to every sub content view model this tab creates, so state written by
        /// one view survives navigation. It is compressed on suspend and cleared on dispose.
        /// </summary>
        private readonly ViewState.Data.Bundle _SavedInstance = new ViewState.Data.Bundle();

        /// <summary>
        /// Holds sub content view models between navigations. It receives this tab as the callback,
        /// and expired entries come back through OnSubContentViewModelCacheExpired.
        /// </summary>
        private readonly SubContentViewModelCacheManager _SubContentViewModelCache;

        /// <summary>
        /// Taken inside the UI-thread delegates of all three badge update methods, so one badge
        /// type's find-then-add or remove does not interleave with another's.
        /// </summary>
        private readonly object _BadgesUpdateLock = new object();
        /// <summary>
        /// The busy-mode scope held across a components reload, from ComponentsChanging until
        /// ComponentsChangingAborted or the end of ComponentsChanged handling. It is also released
        /// on suspend and on dispose, so the host does not stay busy.
        /// </summary>
        private IDisposable _ConfigChangeBusyModeHandle;

        #endregion


        #region Constructors

        public SourceTabViewModel(AbstractDataSourceInfo tabSourceInfo, int tabHostId, IBusyController busyController)
            : base(SimpleIoc.Default.GetInstance<IDialogController>(), new NavigationController(), busyController)
        {
            // The base constructor has already received a new NavigationController, so it is
            // disposed before throwing; otherwise the half-built instance would leave it
            // undisposed.
            if (tabSourceInfo == null)
            {
                base.NavigationController?.Dispose();
                throw new ArgumentNullException(nameof(tabSourceInfo),
                    $"A source tab cannot be instantiated without information about which source should be represented by this tab!");
            }

            TabHostId = tabHostId;
            // Registers this tab as the controller's handler, so navigation requests made through
            // it arrive at OnNavigateAsync.
            base.NavigationController.Handler = this;
            // Kept in a settable property so UpdateTabHost can swap it when the tab moves to
            // another host.
            this.BusyController = busyController;

            SourceInfo = tabSourceInfo;
            var manager = SimpleIoc.Default.GetInstance<IDataSourceManager>();
            TabDisplayName = manager.GetSourceName(tabSourceInfo);
            SetTooltipSourceLocationInfo();

            // Only connected boilers get event subscriptions, menu configuration and forcing
            // checks. Dispose and OnPrepareClose test the same source type before unsubscribing.
            if (tabSourceInfo.SourceType == DataSourceType.ConnectedBoiler)
            {
                // watch over responses by the controller
                RegisterConnectionStatusChanges();
                RegisterConfigurationChanges();
                RegisterUserPermissionChanges();

                // Must follow the registrations: it reads the same connection, and the manual
                // operation flag stays false unless the controller type matches.
                ConfigureMenuVisibilities();

                // check whether we need to listen to forcing state
                if (CheckIfForcingIsAllowed())
                    RegisterForcingStatusChanges();
            }

            // Created for every source type, because even imported files navigate through
            // GetOrCreateSubContentViewModelAsync on resume.
            _SubContentViewModelCache = new SubContentViewModelCacheManager(this);
            // Null for connected boilers, since the cast to ImportedDataSourceInfo fails. The
            // comparison below then relies only on the source type check.
            var importedFileCategory = (tabSourceInfo as ImportedDataSourceInfo)?.DataSourceCategory;
            // Early exit for imported files other than trend recordings. For example, an imported
            // ErrorLog is not ConnectedBoiler and not TrendRecording, so it returns here and
            // _TrendSystemHandle stays null.
            if (tabSourceInfo.SourceType != DataSourceType.ConnectedBoiler &&
                importedFileCategory != ImportedDataSourceInfo.Category.TrendRecording)
                return;

            // One handle per tab, keyed by the source id, and owned by this tab until Dispose.
            _TrendSystemHandle = SimpleIoc.Default.GetInstance<ITrendModel>().CreateHandle(tabSourceInfo.SourceId);
        }

        #endregion


        #region Properties

        // Backing field
        private bool _BackingFieldIsHidden;
        // Backing field
        private bool _BackingFieldDoShowForcingSwitch;
        // Backing field
        private bool _BackingFieldDoShowManualOperationMenu;
        // Backing field
        private bool _BackingFieldIsForcing;

        // Backing field
        private string _BackingFieldTabTooltipInfoSourceLocation = string.Empty;
        
        // Backing field
        private bool _BackingFieldIsReloadingComponents;
        // Backing field
        private IAsyncCommand<SubContentNavigationStateEnum> _BackingFieldNavigateToSubContentCommand;
        // Backing field
        private IAsyncCommand _BackingFieldRenameTabCommand;
        private IAsyncCommand _BackingFieldToggleOverrideSwitchCommand;

        // Backing field
        private StatusBarViewModel _BackingFieldStatusBarViewModel;

        // Backing field
        private TabSubContentViewModel _BackingFieldSubContentViewModel;
        // Backing field
        private SubContentNavigationStateEnum _BackingFieldTabSubContentNavigationState;

        /// <summary>
        /// Mutated only inside ExecuteOnUiThreadAsync delegates while holding _BadgesUpdateLock.
        /// Each badge type appears at most once after an add, because each add first looks for an
        /// existing badge.
        /// </summary>
        public ObservableCollection<SourceTabBadgeViewModel> Badges { get; } =
            new ObservableCollection<SourceTabBadgeViewModel>();
        
        /// <summary>
        /// Assigned in the constructor and replaced by UpdateTabHost; no range check is made.
        /// </summary>
        public int TabHostId { get; private set; }

        protected IBusyController BusyController { get; private set; }

        public AbstractDataSourceInfo SourceInfo { get; }

        /// <summary>
        /// Created lazily in OnResumeAsync and set to null in OnSuspendAsync, so each resume after
        /// a suspend builds a fresh instance.
        /// </summary>
        public StatusBarViewModel StatusBarViewModel
        {
            get => _BackingFieldStatusBarViewModel;
            private set
            {
                if (value == _BackingFieldStatusBarViewModel)
                    return;

                _BackingFieldStatusBarViewModel = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Fixed at construction from IDataSourceManager.GetSourceName. A rename through
        /// RenameTabCommand goes to the manager and does not replace this instance.
        /// </summary>
        public DataSourceName TabDisplayName { get; }

        /// <summary>
        /// Prefers DefaultName and falls back to CustomName when DefaultName is null, empty or
        /// whitespace. For example, DefaultName "  " with CustomName "Hall A" yields "Hall A".
        /// </summary>
        public string TabTooltipInfoOriginalName
        {
            get
            {
                string name = TabDisplayName.DefaultName;
                return !string.IsNullOrWhiteSpace(name) ? name : TabDisplayName.CustomName;
            }
        }

        /// <summary>
        /// Set once by SetTooltipSourceLocationInfo: the directory for imported files, or the
        /// connection string for connections. It stays empty when no connection is found, and can
        /// become null if ConnectionInfo is null.
        /// </summary>
        public string TabTooltipInfoSourceLocation
        {
            get => _BackingFieldTabTooltipInfoSourceLocation;
            private set
            {
                if (_BackingFieldTabTooltipInfoSourceLocation == value)
                    return;

                _BackingFieldTabTooltipInfoSourceLocation = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// OnNavigateAsync throws for such tabs; their sub content is chosen only by the file
        /// category in OnResumeAsync.
        /// </summary>
        public bool IsImportedFile => SourceInfo.SourceType == DataSourceType.Imported;

        public bool IsHidden
        {
            get => _BackingFieldIsHidden;
            set
            {
                if (value == _BackingFieldIsHidden)
                    return;

                _BackingFieldIsHidden = value;
                RaisePropertyChanged();
            }
        }

        public bool DoShowForcingSwitch
        {
            get => _BackingFieldDoShowForcingSwitch;
            private set
            {
                if (value == _BackingFieldDoShowForcingSwitch)
                    return;

                _BackingFieldDoShowForcingSwitch = value;
                RaisePropertyChanged();
            }
        }

        public bool DoShowManualOperationMenu
        {
            get => _BackingFieldDoShowManualOperationMenu;
            private set
            {
                if (value == _BackingFieldDoShowManualOperationMenu)
                    return;

                _BackingFieldDoShowManualOperationMenu = value;
                RaisePropertyChanged();
            }
        }

        public bool IsForcing
        {
            get => _BackingFieldIsForcing;
            private set
            {
                if (value == _BackingFieldIsForcing)
                    return;

                _BackingFieldIsForcing = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Besides notifying, a non-null value pushes its NavigationState into
        /// SubContentNavigationState. Setting null leaves the state untouched, so after a suspend
        /// the state still names the last view, and OnResumeAsync rebuilds that same view from it.
        /// </summary>
        public TabSubContentViewModel SubContentViewModel
        {
            get => _BackingFieldSubContentViewModel;
            private set
            {
                if (value == _BackingFieldSubContentViewModel)
                    return;

                _BackingFieldSubContentViewModel = value;
                RaisePropertyChanged();
                if (_BackingFieldSubContentViewModel != null)
                    SubContentNavigationState = _BackingFieldSubContentViewModel.NavigationState;
            }
        }

        /// <summary>
        /// Compared in NavigateToSubContentCommand to ignore repeated clicks on the current view.
        /// It also decides which view model OnResumeAsync fetches.
        /// </summary>
        public SubContentNavigationStateEnum SubContentNavigationState
        {
            get => _BackingFieldTabSubContentNavigationState;
            private set
            {
                if (_BackingFieldTabSubContentNavigationState == value)
                    return;

                _BackingFieldTabSubContentNavigationState = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Raised from the UI thread at ComponentsChanging and ComponentsChangingAborted, and from
        /// a thread-pool task in the ComponentsChanged branch.
        /// </summary>
        public bool IsReloadingComponents
        {
            get => _BackingFieldIsReloadingComponents;
            private set
            {
                if (value == _BackingFieldIsReloadingComponents)
                    return;

                _BackingFieldIsReloadingComponents = value;
                // The badge update is queued to the UI thread and not awaited. This makes the
                // setter safe to call from the background task in the ComponentsChanged branch.
                _ = TaskUtilities.FireAndForgetSafeAsync(UpdateReloadingComponentsBadgeAsync(value), this);
                RaisePropertyChanged();
            }
        }

        #endregion


        #region Methods

        /// <summary>
        /// Builds up the visible state in order: status bar first, then the target view is picked,
        /// then the sub content is fetched and resumed. The awaits use ConfigureAwait(true) so the
        /// property setters run back on the calling context.
        /// </summary>
        public override async Task OnResumeAsync()
        {
            // A disposed tab must not resume. A resumed tab is not resumed again; without this
            // check the sub content would get a second OnResumeAsync.
            if (_IsResumed || _IsDisposed)
                return;

            LogOnResume(SourceInfo?.ToString());

            // Null after every suspend, so each resume gets a new status bar bound to the current
            // NavigationController and BusyController.
            if (StatusBarViewModel == null)
                StatusBarViewModel = new StatusBarViewModel(NavigationController, BusyController, SourceInfo);

            await StatusBarViewModel.OnResumeAsync().ConfigureAwait(true);

            // select the right sub content depending on the imported file category
            if (SourceInfo is ImportedDataSourceInfo info)
            {
                switch (info.DataSourceCategory)
                {
                    case ImportedDataSourceInfo.Category.TrendRecording:
                        SubContentNavigationState = SubContentNavigationStateEnum.TrendSystem;
                        break;
                    case ImportedDataSourceInfo.Category.ErrorLog:
                        SubContentNavigationState = SubContentNavigationStateEnum.Diagnosis;
                        break;
                    case ImportedDataSourceInfo.Category.ConfigurationIbn:
                    case ImportedDataSourceInfo.Category.ConfigurationCfg:
                        SubContentNavigationState = SubContentNavigationStateEnum.Configuration;
                        break;
                    default:
                        throw new NotSupportedException("Imported data source cannot be displayed!");
                }
            }

            // navigate to the became visible view, which will resume the view model and read the required data
            if (SubContentViewModel == null)
                SubContentViewModel = await GetOrCreateSubContentViewModelAsync(SubContentNavigationState).ConfigureAwait(true);

            if (SubContentViewModel == null) throw new NullReferenceException("Failed to create sub content view model!");
            await SubContentViewModel.OnResumeAsync().ConfigureAwait(true);

            // Reached only if every step above succeeded.
            _IsResumed = true;
        }

        /// <summary>
        /// Reverses OnResumeAsync and then hands the current sub content back to the cache with its
        /// timer running, so a quick return to this tab reuses it.
        /// </summary>
        public override async Task OnSuspendAsync()
        {
            // Nothing to undo unless a resume finished. After Dispose this must not run, because
            // suspending during disposal would touch view models already being torn down.
            if (!_IsResumed || _IsDisposed)
                return;

            LogOnSuspend(SourceInfo?.ToString());

            // Releases any busy scope left by an unfinished components reload, so the host's busy
            // mode does not outlive the tab's visibility.
            _ConfigChangeBusyModeHandle?.Dispose();
            _ConfigChangeBusyModeHandle = null;

            if (StatusBarViewModel != null)
            {
                await StatusBarViewModel.OnSuspendAsync().ConfigureAwait(true);
                StatusBarViewModel = null;
            }

            if (SubContentViewModel == null)
            {
                // Returns before clearing _IsResumed and before compressing the saved bundle.
                Logger.Warn($"[{nameof(SourceTabViewModel)}.{nameof(OnSuspendAsync)}] Sub-content was null.");
                return;
            }

            await SubContentViewModel.OnSuspendAsync().ConfigureAwait(true);
            // Must run while SubContentViewModel is still set, because that method reads the
            // property to pick what to cache.
            EnableCacheTimerForCurrentSubContentViewModel();
            SubContentViewModel = null;

            _IsResumed = false;
            // Compressed only after the sub content has written its state during its own
            // OnSuspendAsync.
            _SavedInstance.Compress();
        }


        /// <summary>
        /// Called with the view model produced by NavigateToSubContentCommand. The outgoing view
        /// model has already been put back into the cache timer there by
        /// GetOrCreateSubContentViewModelAsync.
        /// </summary>
        public async Task OnNavigateAsync(INavigationState destination)
        {
            // Imported tabs show one fixed view chosen by file category, so any navigation request
            // is an error that is logged and thrown.
            if (IsImportedFile)
            {
                Logger.Error(
                    $"[{nameof(SourceTabViewModel)}.{nameof(OnNavigateAsync)}] Tried to navigation at an imported data source tab! Destination={destination?.GetType().Name}");
                throw new InvalidOperationException("Navigation is not allowed for imported files!");
            }

            // The whole swap runs inside one busy scope, which ends when the using block exits,
            // including on an exception.
            using (await BusyController.EnterBusyModeAsync().ConfigureAwait(true))
            {
                // The swap runs on the thread pool with ConfigureAwait(false), so the
                // SubContentViewModel setter and its change notifications execute off the UI
                // thread here.
                await Task.Run(async () =>
                {
                    if (!(destination is TabSubContentViewModel newSubContent))
                        throw new ArgumentException(
                            $"[{nameof(SourceTabViewModel)}.{nameof(OnNavigateAsync)}] Unexpected navigation target of type {destination?.GetType().Name}",
                            nameof(destination));

                    // The old view is suspended before the property changes, so two sub contents
                    // are never both resumed.
                    if (SubContentViewModel != null)
                        await SubContentViewModel.OnSuspendAsync().ConfigureAwait(false);

                    // This also updates SubContentNavigationState through the setter.
                    SubContentViewModel = newSubContent;

                    if (SubContentViewModel != null)
                        await SubContentViewModel.OnResumeAsync().ConfigureAwait(false);
                }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Overrides the default implementation as a last function to be called before application termination
        /// to clean up and log a message that the tab has been suspended.
        /// </summary>
        /// <returns>An awaitable task running this suspension async.</returns>
        public async Task<int?> OnShutdownAsync()
        {
            // Only the currently shown sub content is handled here. Instances waiting in the cache
            // are left to the cache manager.
            Logger.Debug($"[{nameof(SourceTabViewModel)}.{nameof(OnShutdownAsync)}] {SourceInfo}");

            if (SubContentViewModel != null)
            {
                // The task is kept so its outcome can be checked after the await below.
                var awaitableSuspendSubViewModel = SubContentViewModel.OnSuspendAsync();
                try
                {
                    // A failed suspend is logged and swallowed, so destroy, dispose and the null
                    // assignment below still run.
                    await awaitableSuspendSubViewModel.ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    Logger.Error($"[{nameof(SourceTabViewModel)}.{nameof(OnShutdownAsync)}] {SourceInfo}; Suspending the sub content failed: {ex.Message}");
                }

                // This await uses ConfigureAwait(false), so the lines after it may continue on a
                // thread-pool thread.
                if (SubContentViewModel is IExtendedLifecycleViewModel extendedSubViewModel)
                    await extendedSubViewModel.OnDestroyAsync().ConfigureAwait(false);

                // Dispose the view model as well in some cases
                (SubContentViewModel as IDisposable)?.Dispose();
                // Cleared so a later Dispose sees no sub content and disposes the navigation
                // controller synchronously.
                SubContentViewModel = null;

                if (!awaitableSuspendSubViewModel.IsCompletedSuccessfully)
                    Logger.Warn($"[{nameof(SourceTabViewModel)}.{nameof(OnShutdownAsync)}] {SourceInfo}; Shutdown did not complete successfully.");
                
                // Returns 1 when the awaited suspend faulted or was cancelled, and 0 otherwise. A
                // tab without sub content also returns 0.
                return awaitableSuspendSubViewModel.IsCompletedSuccessfully ? 0 : 1;
            }

            return 0;
        }


        /// <summary>
        /// Idempotent tear-down. It releases the busy scope, the navigation controller, the cache,
        /// the saved bundle and the trend handle, then detaches the status and forcing handlers for
        /// connections.
        /// </summary>
        public void Dispose()
        {
            // The flag is set first, so resume, suspend, the commands and a second Dispose all
            // return early from here on.
            if (_IsDisposed) return;
            _IsDisposed = true;

            Logger.Debug($"[{nameof(SourceTabViewModel)}.{nameof(Dispose)}] {SourceInfo}");
            
            _ConfigChangeBusyModeHandle?.Dispose();
            _ConfigChangeBusyModeHandle = null;

            // If no prior OnShutdownAsync cleared the sub content, shutdown runs in the
            // background. The navigation controller is disposed in a continuation that runs
            // whether shutdown succeeded or failed, so the controller stays alive while the sub
            // content suspends.
            if (SubContentViewModel != null)
            {
                Logger.Warn($"[{nameof(SourceTabViewModel)}.{nameof(Dispose)}] OnShutdownAsync should be called before to suspend all view models of this tab.");
                _ = TaskUtilities
                    .FireAndForgetSafeAsync(OnShutdownAsync().ContinueWith(task => { base.NavigationController.Dispose(); },
                        TaskScheduler.Current), this);
            }
            else
                base.NavigationController.Dispose();

            // The cache manager is created in the constructor for every source type.
            _SubContentViewModelCache?.Dispose();

            _SavedInstance?.Clear();
            _TrendSystemHandle?.Dispose();

            // only connections have subscribed events
            if (SourceInfo.SourceType != DataSourceType.ConnectedBoiler) return;

            // The connection is looked up again by source id. If the manager no longer has it,
            // nothing is detached.
            var boilerConnection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>()
                .GetConnection(SourceInfo.SourceId);
            if (boilerConnection == null) return;

            // Configuration and user-change handlers are detached in OnPrepareClose(true), not
            // here.
            boilerConnection.OnConnectionStatusChanged -= this.OnConnectionStatusChanged;
            boilerConnection.OnForcingEnabledChanged -= this.OnForcingStatusChanged;
        }


        /// <summary>
        /// This method disposes the corresponding view model of an expired cache entry.
        /// Should the expired view model implement the <see cref="IExtendedLifecycleViewModel"/>
        /// interface, then the <see cref="IExtendedLifecycleViewModel.OnDestroyAsync"/> method will
        /// be called before disposing the instance.
        /// </summary>
        public void OnSubContentViewModelCacheExpired(TabSubContentViewModel expiredViewModel)
        {
            // The callback returns at once. For extended view models, OnDestroyAsync and then
            // Dispose run on the thread pool, so Dispose happens only after OnDestroyAsync
            // completes. Other view models are disposed synchronously.
            if (expiredViewModel is IExtendedLifecycleViewModel extended)
            {
                _ = TaskUtilities.FireAndForgetSafeAsync(
                    Task.Run(async () =>
                    {
                        await extended.OnDestroyAsync().ConfigureAwait(false);
                        (expiredViewModel as IDisposable)?.Dispose();
                    }), this);
            }
            else
                (expiredViewModel as IDisposable)?.Dispose();
        }

        /// <summary>
        /// Re-points the tab to another host. Sub content view models already created keep the busy
        /// controller they got in their constructor; only instances created later, and the next
        /// status bar, use the new one.
        /// </summary>
        public void UpdateTabHost(IBusyController newBusyController, int tabHostId)
        {
            this.BusyController = newBusyController ?? throw new ArgumentNullException(nameof(newBusyController),
                      $"Tried to set busy controller to null!");
            this.TabHostId = tabHostId;
        }

        /// <summary>
        /// With true, all four connection handlers are detached. With false, everything is
        /// registered again. Because each Register method removes a handler before adding it,
        /// repeated calls do not stack subscriptions. Re-registering also refreshes the connection
        /// badge and the forcing state.
        /// </summary>
        public void OnPrepareClose(bool isClosing)
        {
            if (SourceInfo.SourceType != DataSourceType.ConnectedBoiler) return;

            if (isClosing)
            {
                var boilerConnection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>()
                    .GetConnection(SourceInfo.SourceId);

                if (boilerConnection == null) return;

                boilerConnection.OnConnectionStatusChanged -= this.OnConnectionStatusChanged;
                boilerConnection.OnForcingEnabledChanged -= this.OnForcingStatusChanged;
                boilerConnection.OnConfigurationChanged -= this.OnConnectionConfigurationChanged;
                boilerConnection.OnUserChanged -= this.OnConnectionUserChanged;
            }
            else
            {
                RegisterConnectionStatusChanges();
                RegisterConfigurationChanges();
                RegisterUserPermissionChanges();

                // check whether we need to listen to forcing state
                if (CheckIfForcingIsAllowed())
                    RegisterForcingStatusChanges();
            }
        }


        /// <summary>
        /// Does nothing when the tab has no trend handle or the chain down to HorizontalRangeConfig
        /// yields null.
        /// </summary>
        public void EnableTrendRangeManipulation(bool doEnable)
        {
            var rangeConfig = _TrendSystemHandle?.ConfigurationModel?.HorizontalRangeConfig;
            rangeConfig?.EnableRangeOverride(doEnable);
        }


        /// <summary>
        /// Returns the view model for a target, reusing a cached one of the matching type when
        /// possible. Only new instances are inserted into the cache and receive OnCreateAsync, so
        /// OnCreateAsync runs once per created instance.
        /// </summary>
        private async Task<TabSubContentViewModel> GetOrCreateSubContentViewModelAsync(SubContentNavigationStateEnum target)
        {
            // The view being left goes back into the cache before the lookup. When it is the same
            // type as the target, the lookup below can hand that instance straight back.
            EnableCacheTimerForCurrentSubContentViewModel();

            // outside boolean to determine, whether we need to create (so -> true) or if we could reuse a cached item
            var needsToCreateNewInstance = false;

            TabSubContentViewModel viewModel;
            // Each branch follows the same pattern: try the typed cache lookup, which also stops
            // that entry's timer, and construct a new instance on a miss. All instances share
            // SourceInfo, the saved bundle and this tab's controllers.
            switch (target)
            {
                case SubContentNavigationStateEnum.Home:
                    if (!_SubContentViewModelCache.TryGetCachedInstanceAndDisableTimer(out HomeSubContentViewModel cachedHomeSubContentViewModel))
                    {
                        needsToCreateNewInstance = true;
                        cachedHomeSubContentViewModel = new HomeSubContentViewModel(SourceInfo, _SavedInstance, NavigationController, BusyController);
                    }

                    viewModel = cachedHomeSubContentViewModel;
                    break;
                case SubContentNavigationStateEnum.TrendSystem:
                    if (!_SubContentViewModelCache.TryGetCachedInstanceAndDisableTimer(out TrendSystemSubContentViewModel trendSubContentViewModel))
                    {
                        needsToCreateNewInstance = true;
                        // Only this view model receives the trend handle, which is null for
                        // imported files other than trend recordings.
                        trendSubContentViewModel = new TrendSystemSubContentViewModel(
                            SourceInfo,
                            _TrendSystemHandle,
                            _SavedInstance,
                            NavigationController,
                            BusyController);
                    }

                    viewModel = trendSubContentViewModel;
                    break;
                case SubContentNavigationStateEnum.Components:
                    if (!_SubContentViewModelCache.TryGetCachedInstanceAndDisableTimer(out ComponentsSubContentViewModel componentsSubContentViewModel))
                    {
                        needsToCreateNewInstance = true;
                        componentsSubContentViewModel = new ComponentsSubContentViewModel(SourceInfo, _SavedInstance, NavigationController, BusyController);
                    }

                    viewModel = componentsSubContentViewModel;
                    break;
                case SubContentNavigationStateEnum.ManualOperation:
                    if (!_SubContentViewModelCache.TryGetCachedInstanceAndDisableTimer(out ManualOperationSubContentViewModel manualOperationSubContentViewModel))
                    {
                        needsToCreateNewInstance = true;
                        manualOperationSubContentViewModel = new ManualOperationSubContentViewModel(SourceInfo, _SavedInstance, NavigationController, BusyController);
                    }

                    viewModel = manualOperationSubContentViewModel;
                    break;
                case SubContentNavigationStateEnum.Configuration:
                    if (!_SubContentViewModelCache.TryGetCachedInstanceAndDisableTimer(out ConfigurationSubContentViewModel configurationSubContentViewModel))
                    {
                        needsToCreateNewInstance = true;
                        configurationSubContentViewModel = new ConfigurationSubContentViewModel(SourceInfo, _SavedInstance, NavigationController, BusyController);
                    }

                    viewModel = configurationSubContentViewModel;
                    break;
                case SubContentNavigationStateEnum.Diagnosis:
                    if (!_SubContentViewModelCache.TryGetCachedInstanceAndDisableTimer(out DiagnosisSubContentViewModel diagnosisSubContentViewModel))
                    {
                        needsToCreateNewInstance = true;
                        diagnosisSubContentViewModel = new DiagnosisSubContentViewModel(SourceInfo, _SavedInstance, NavigationController, BusyController);
                    }

                    viewModel = diagnosisSubContentViewModel;
                    break;
                default:
                    // Any enum value without a branch throws before anything is cached.
                    throw new ArgumentException($"[{nameof(SourceTabViewModel)}] Tab navigation state {target} is not implemented.");
            }

            if (needsToCreateNewInstance)
            {
                // The new instance is cached before OnCreateAsync is awaited. The true flag here
                // contrasts with false in EnableCacheTimerForCurrentSubContentViewModel.
                _SubContentViewModelCache.UpsertCachedInstance(viewModel, true);
                if (viewModel is IExtendedLifecycleViewModel optionalFullyCreatedViewModel)
                    await optionalFullyCreatedViewModel.OnCreateAsync().ConfigureAwait(true);
            }

            return viewModel;
        }


        /// <summary>
        /// Re-inserts the current view with flag false, which the callers use when leaving a view
        /// so its cache timer can expire it. Does nothing when no view is shown.
        /// </summary>
        private void EnableCacheTimerForCurrentSubContentViewModel()
        {
            var currentViewModel = SubContentViewModel;
            if (currentViewModel == null)
                return;

            _SubContentViewModelCache.UpsertCachedInstance(currentViewModel, false);
        }


        /// <summary>
        /// Imported files use their directory and stop there. For other sources the tooltip keeps
        /// its previous value when the connection is not found.
        /// </summary>
        private void SetTooltipSourceLocationInfo()
        {
            if (SourceInfo is ImportedDataSourceInfo importedSource)
            {
                TabTooltipInfoSourceLocation = importedSource.Directory;
                return;
            }

            var manager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            var connection = manager.GetConnection(SourceInfo.SourceId);
            if (connection != null)
                TabTooltipInfoSourceLocation = connection.ConnectionInfo?.ConnectionString;
        }


        /// <summary>
        /// Seeds the badge from the current status before subscribing. A tab opened on an already
        /// connected source shows the badge without waiting for a change event.
        /// </summary>
        private void RegisterConnectionStatusChanges()
        {
            var manager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            var connection = manager.GetConnection(SourceInfo.SourceId);

            if (connection != null)
            {
                var e = new ConnectionStatusChangedEventArgs(connection.StatusInfo.CurrentConnectionStatus, 1d);
                _ = TaskUtilities.FireAndForgetSafeAsync(UpdateConnectionStatusBadgeAsync(e), this);

                // Removing before adding keeps exactly one subscription when this runs again from
                // OnPrepareClose(false).
                connection.OnConnectionStatusChanged -= this.OnConnectionStatusChanged;
                connection.OnConnectionStatusChanged += this.OnConnectionStatusChanged;
            }
            else
                Logger.Warn("Failed to subscribe to connection status changed event in tab header.");
        }

        /// <summary>
        /// The same remove-then-add pattern keeps a single configuration handler across repeated
        /// calls.
        /// </summary>
        private void RegisterConfigurationChanges()
        {
            var manager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            var connection = manager.GetConnection(SourceInfo.SourceId);

            if (connection != null)
            {
                connection.OnConfigurationChanged -= this.OnConnectionConfigurationChanged;
                connection.OnConfigurationChanged += this.OnConnectionConfigurationChanged;
            }
            else
                Logger.Warn($"[{nameof(SourceTabViewModel)}.{nameof(RegisterConfigurationChanges)}] Failed to subscribe to connection configuration changed event.");
        }

        /// <summary>
        /// User changes trigger OnConnectionUserChanged, which re-evaluates forcing.
        /// </summary>
        private void RegisterUserPermissionChanges()
        {
            var manager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            var connection = manager.GetConnection(SourceInfo.SourceId);

            if (connection != null)
            {
                connection.OnUserChanged -= this.OnConnectionUserChanged;
                connection.OnUserChanged += this.OnConnectionUserChanged;
            }
            else
                Logger.Warn($"[{nameof(SourceTabViewModel)}.{nameof(RegisterUserPermissionChanges)}] Failed to subscribe to connection user changed event.");
        }

        /// <summary>
        /// Resets the flag first, so the menu stays hidden for imported sources, missing
        /// connections and other controller types. Only Ltc3200 and DevelopmentConnectionStub
        /// controllers turn it on.
        /// </summary>
        private void ConfigureMenuVisibilities()
        {
            DoShowManualOperationMenu = false;
            if (SourceInfo.SourceType == DataSourceType.Imported)
                return;

            var manager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            var connection = manager.GetConnection(SourceInfo.SourceId);

            if (connection != null)
            {
                var controllerType = connection.ConnectionInfo.ControllerType;
                DoShowManualOperationMenu = controllerType == BoilerControllerType.Ltc3200 ||
                                            controllerType == BoilerControllerType.DevelopmentConnectionStub;
            }
        }


        /// <summary>
        /// Forwards a completed components change to the shared models. ContainsCreated keeps this
        /// from instantiating a model that nothing has requested yet. The two synchronous models
        /// are called first, and the trend model is awaited last.
        /// </summary>
        private static async Task NotifyModelsControllerConfigurationChangedAsync(ConfigurationChangedEventArgs e)
        {
            // Only allow if we are going to load new components (neither abort, begin nor stop are valid)
            if (e.Reason != EventReason.ComponentsChanged) return;

            var ioc = SimpleIoc.Default;
            if (ioc.ContainsCreated<IComponentsModel>())
                ioc.GetInstance<IComponentsModel>().OnControllerConfigurationChanged(e);

            if (ioc.ContainsCreated<ISystemSchemaModel>())
                ioc.GetInstance<ISystemSchemaModel>().OnControllerConfigurationChanged(e);

            if (ioc.ContainsCreated<ITrendModel>())
                await ioc.GetInstance<ITrendModel>().OnControllerConfigurationChangedAsync(e).ConfigureAwait(false);
        }


        /// <summary>
        /// Decides forcing availability and mirrors the result into DoShowForcingSwitch as a side
        /// effect. For example, an Ltc3200 connection that supports EnableForcing with permission
        /// below Service gives false. The same connection at Service or above gives whatever
        /// IsForceIOs reports.
        /// </summary>
        private bool CheckIfForcingIsAllowed()
        {
            var canForce = true;
            
            var manager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            var connection = manager.GetConnection(SourceInfo.SourceId);

            if (connection != null)
            {
                // An unsupported feature excludes forcing for every controller type. The
                // permission check applies only to Ltc3200.
                if (!connection.IsFeatureSupported(IBoilerApi.ApiFeature.EnableForcing))
                    canForce = false;
                
                else if (connection.ConnectionInfo.ControllerType == BoilerControllerType.Ltc3200 &&
                         connection.StatusInfo.CurrentPermission < Permission.Service)
                    canForce = false;
            }
            else
                canForce = false;

            // forcing also requires the corresponding licensed feature
            if (canForce)
                canForce = SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>().IsForceIOs;

            DoShowForcingSwitch = canForce;
            return canForce;
        }

        /// <summary>
        /// Returns without subscribing when the connection lacks EnableForcing. IsForcing is set at
        /// once on the calling thread and again on the UI thread together with the badge.
        /// </summary>
        private void RegisterForcingStatusChanges()
        {
            var manager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            var connection = manager.GetConnection(SourceInfo.SourceId);

            if (connection != null)
            {
                if (!connection.IsFeatureSupported(IBoilerApi.ApiFeature.EnableForcing))
                    return;
                
                var isForcingEnabled = connection.StatusInfo.IsForcingEnabled;
                IsForcing = isForcingEnabled;
                _ = TaskUtilities.FireAndForgetSafeAsync(UpdateForcingStatusAndBadgeAsync(isForcingEnabled), this);
                connection.OnForcingEnabledChanged -= this.OnForcingStatusChanged;
                connection.OnForcingEnabledChanged += this.OnForcingStatusChanged;
            }
            else
                Logger.Warn("Failed to subscribe to forcing status changed event in tab header.");
        }


        /// <summary>
        /// Tracks a components reload across several events. ComponentsChanging takes a busy scope
        /// and shows the badge, ComponentsChangingAborted releases both, and ComponentsChanged
        /// notifies the models in the background and then releases both.
        /// </summary>
        private void OnConnectionConfigurationChanged(object sender, ConfigurationChangedEventArgs e)
        {
            switch (e.Reason)
            {
                case EventReason.ComponentsChanging:
                    Logger.Info($"[{nameof(SourceTabViewModel)}.{nameof(OnConnectionConfigurationChanged)}] Components configuration is changing.");

                    IsReloadingComponents = true;
                    _ConfigChangeBusyModeHandle?.Dispose();
                    // Blocks the event thread until busy mode is entered. Any earlier scope is
                    // disposed first, so at most one scope is held.
                    _ConfigChangeBusyModeHandle = BusyController.EnterBusyModeAsync().GetAwaiter().GetResult();
                    break;

                case EventReason.ComponentsChangingAborted:
                    Logger.Info($"[{nameof(SourceTabViewModel)}.{nameof(OnConnectionConfigurationChanged)}] Components configuration change aborted.");

                    _ConfigChangeBusyModeHandle?.Dispose();
                    _ConfigChangeBusyModeHandle = null;
                    IsReloadingComponents = false;
                    break;

                case EventReason.ComponentsChanged:
                    Logger.Info($"[{nameof(SourceTabViewModel)}.{nameof(OnConnectionConfigurationChanged)}] Components configuration has changed.");

                    // Runs off the event thread so the handler returns immediately. Exceptions go
                    // through FireAndForgetSafeAsync.
                    _ = TaskUtilities.FireAndForgetSafeAsync(Task.Run(async () =>
                    {
                        bool wasLocked = false;

                        try
                        {
                            IsReloadingComponents = true;
                            // Reuses the handle taken at ComponentsChanging when one exists. A fresh busy
                            // scope is entered only when ComponentsChanged arrives without a preceding
                            // begin.
                            if (_ConfigChangeBusyModeHandle == null)
                                _ConfigChangeBusyModeHandle = await BusyController.EnterBusyModeAsync().ConfigureAwait(false);

                            // Serializes with the other tabs' reloads, since all tabs notify the
                            // same shared models.
                            await STATIC_CONFIG_CHANGE_SEMAPHORE.WaitAsync().ConfigureAwait(false);
                            // Set only after the wait succeeds. If entering busy mode throws
                            // first, the finally block skips Release, which keeps the semaphore
                            // count at one.
                            wasLocked = true;

                            await NotifyModelsControllerConfigurationChangedAsync(e).ConfigureAwait(false);
                        }
                        finally
                        {
                            // The finally block clears the badge and releases the busy scope on
                            // success and on failure alike.
                            IsReloadingComponents = false;
                            _ConfigChangeBusyModeHandle?.Dispose();
                            _ConfigChangeBusyModeHandle = null;

                            if (wasLocked)
                                STATIC_CONFIG_CHANGE_SEMAPHORE.Release();
                        }
                    }), this);
                    break;

                // Visibility changes are ignored; only component reload events matter here.
                case EventReason.VisibilityChanged:
                    // not of interest
                    break;

                default:
                    Logger.Error($"[{nameof(SourceTabViewModel)}.{nameof(OnConnectionConfigurationChanged)}] Event not handled: {e.Reason}");
                    break;
            }
        }

        /// <summary>
        /// A user change can alter the permission used by CheckIfForcingIsAllowed, so the forcing
        /// switch is recomputed. Re-registering is harmless because of the remove-then-add pattern.
        /// </summary>
        private void OnConnectionUserChanged(string connId)
        {
            if (CheckIfForcingIsAllowed())
                RegisterForcingStatusChanges();
        }

        /// <summary>
        /// Event threads are not assumed to be the UI thread, so the badge update is dispatched and
        /// not awaited.
        /// </summary>
        private void OnConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs e)
            => _ = TaskUtilities.FireAndForgetSafeAsync(UpdateConnectionStatusBadgeAsync(e), this);

        private void OnForcingStatusChanged(object sender, ForcingEnabledChangedEventArgs e)
            => _ = TaskUtilities.FireAndForgetSafeAsync(UpdateForcingStatusAndBadgeAsync(e.IsEnabled), this);


        /// <summary>
        /// Shows a connection badge for Connected, Connecting and ConnectedUnstable, and removes it
        /// for any other status. ConnectedUnstable gets the "ErrorOrange" brush and the other two
        /// get "AlarmRed". An existing badge is re-tinted and not duplicated.
        /// </summary>
        private Task UpdateConnectionStatusBadgeAsync(ConnectionStatusChangedEventArgs e)
        {
            var doAddOrUpdate = e.Status == ConnectionStatus.Connected ||
                                e.Status == ConnectionStatus.Connecting ||
                                e.Status == ConnectionStatus.ConnectedUnstable;

            // Both flags are computed before dispatching, so the delegate reads only captured
            // values.
            var isWarning = e.Status == ConnectionStatus.ConnectedUnstable;
                                
            return ExecuteOnUiThreadAsync(() =>
            {
                lock (_BadgesUpdateLock)
                {
                    if (doAddOrUpdate)
                    {
                        var badgeTintColor = isWarning ? "ErrorOrange" : "AlarmRed";
                        var existingBadge = Badges.FirstOrDefault(x =>
                            x.Type == SourceTabBadgeViewModel.BadgeType.ConnectionStatus);

                        var isNewBadge = false;
                        if (existingBadge == null)
                        {
                            existingBadge = SourceTabBadgeViewModel.CreateBadge(SourceTabBadgeViewModel.BadgeType.ConnectionStatus);
                            isNewBadge = true;
                        }

                        existingBadge.TintBrushKey = badgeTintColor;

                        if (isNewBadge)
                            Badges.Add(existingBadge);
                    }
                    else
                    {
                        // Materialised with ToList so the collection is not modified while being
                        // enumerated.
                        var existingBadges = Badges.Where(x => x.Type == SourceTabBadgeViewModel.BadgeType.ConnectionStatus)
                                                   .ToList();

                        foreach (var badge in existingBadges)
                            Badges.Remove(badge);
                    }
                }
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Updates IsForcing and the forcing badge together on the UI thread. The toggle command
        /// uses it both for the optimistic update and for the revert.
        /// </summary>
        private Task UpdateForcingStatusAndBadgeAsync(bool doShowBadge)
        {
            return ExecuteOnUiThreadAsync(() =>
            {
                IsForcing = doShowBadge;
                lock (_BadgesUpdateLock)
                {
                    if (doShowBadge)
                    {
                        var existingBadge = Badges.FirstOrDefault(x =>
                            x.Type == SourceTabBadgeViewModel.BadgeType.Forcing);
                        
                        // Returning here exits only the delegate. The lock is released normally
                        // and IsForcing has already been set.
                        if (existingBadge != null)
                            return;

                        existingBadge = SourceTabBadgeViewModel.CreateBadge(SourceTabBadgeViewModel.BadgeType.Forcing);
                        Badges.Add(existingBadge);
                    }
                    else
                    {
                        var existingBadges = Badges.Where(x =>
                                                       x.Type == SourceTabBadgeViewModel.BadgeType.Forcing)
                                                   .ToList();

                        foreach (var badge in existingBadges)
                            Badges.Remove(badge);
                    }
                }
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Called from the IsReloadingComponents setter. A true value adds the reloading badge
        /// once, and false removes every badge of that type.
        /// </summary>
        private Task UpdateReloadingComponentsBadgeAsync(bool doShowBadge)
        {
            return ExecuteOnUiThreadAsync(() =>
            {
                lock (_BadgesUpdateLock)
                {
                    if (doShowBadge)
                    {
                        var existingBadge =
                            Badges.FirstOrDefault(x =>
                                x.Type == SourceTabBadgeViewModel.BadgeType.ReloadingComponents);

                        if (existingBadge != null)
                            return;

                        existingBadge = SourceTabBadgeViewModel.CreateBadge(SourceTabBadgeViewModel.BadgeType.ReloadingComponents);
                        Badges.Add(existingBadge);
                    }
                    else
                    {
                        var existingBadges = Badges.Where(x =>
                                                       x.Type == SourceTabBadgeViewModel.BadgeType.ReloadingComponents)
                                                   .ToList();

                        foreach (var badge in existingBadges)
                            Badges.Remove(badge);
                    }
                }
            }, DispatcherPriority.Normal);
        }

        #endregion


        #region Commands

        /// <summary>
        /// Calls the <see cref="SourceTabViewModel.OnNavigateAsync"/> method to trigger the updating of the
        /// visible sub content.
        /// </summary>
        /// <remarks>
        /// This and <see cref="RenameTabCommand"/> are the only commands for a tab view and should not get
        /// further commands implemented. All application logic should be handled somewhere else and only
        /// be triggered from within this view model.
        /// </remarks>
        public IAsyncCommand<SubContentNavigationStateEnum> NavigateToSubContentCommand =>
            _BackingFieldNavigateToSubContentCommand ??= new AsyncCommand<SubContentNavigationStateEnum>(async (target) =>
            {
                // Every command checks the disposed flag first, because bindings may still fire
                // after the tab was disposed.
                if (_IsDisposed)
                    return;

                // A click on the view already shown is logged and ignored, so the same instance is
                // not suspended and resumed again.
                if (SubContentNavigationState == target)
                {
                    Logger.Warn($"Called {nameof(NavigateToSubContentCommand)} with the same target again.");
                    return;
                }

                // get view model
                var newSubContent = await GetOrCreateSubContentViewModelAsync(target).ConfigureAwait(false);

                // navigate to the sub content
                await base.NavigationController.NavigateAsync(newSubContent).ConfigureAwait(true);

            }, this);

        /// <summary>
        /// Opens the rename dialog seeded with the current name. Only an OK result writes anything
        /// back.
        /// </summary>
        public IAsyncCommand RenameTabCommand =>
            _BackingFieldRenameTabCommand ??= new AsyncCommand(async () =>
            {
                if (_IsDisposed)
                    return;

                var dialogVm = new SourceTabRenameDialogViewModel(this.TabDisplayName.Name, SourceInfo.SourceType);
                var result = await DialogController.ShowDialogAsync(dialogVm).ConfigureAwait(true);

                if (result == DialogResult.OK)
                {
                    var manager = SimpleIoc.Default.GetInstance<IDataSourceManager>();
                    // A non-blank entry gives setAsDefault true; an empty or whitespace entry
                    // gives false, and that entry is still passed as the name.
                    bool setAsDefault = !string.IsNullOrWhiteSpace(dialogVm.TabName);
                    manager.SetSourceName(this.SourceInfo, dialogVm.TabName, setAsDefault);
                }
            }, this);
        
        #region Forcing
        
        /// <summary>
        /// Flips forcing optimistically, then asks the controller and reverts the UI if the answer
        /// does not confirm it. For example, with IsForcing false the badge appears at once. A
        /// response with Enabled false, or WasSuccessful false, restores the false state.
        /// </summary>
        public IAsyncCommand ToggleOverrideSwitchCommand =>
            _BackingFieldToggleOverrideSwitchCommand ??= new AsyncCommand(async () =>
            {
                if (_IsDisposed)
                    return;
                
                if (this.SourceInfo.SourceType != DataSourceType.ConnectedBoiler)
                {
                    Logger.Error("Tried to toggle forcing for a non-connection source.");
                    return;
                }

                // The target is derived from the current UI state, not from a fresh read of the
                // connection.
                var toastOverrideState = !this.IsForcing;
                var resetToastOverrideState = false;

                // update local property for the UI to immediately update the state
                // in case of an error resetToastOverrideState is set and this method will restore this state later
                await UpdateForcingStatusAndBadgeAsync(toastOverrideState).ConfigureAwait(false);

                try
                {
                    // The default token means the request cannot be cancelled from here.
                    var request = new EnableForcingRequest(toastOverrideState, default(CancellationToken));
                    var connectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();

                    // If the connection is missing, the call throws, and the catch block below
                    // reverts and rethrows.
                    var response = await connectionsManager.GetConnection(this.SourceInfo.SourceId)
                                                           .EnableForcingAsync(request)
                                                           .ConfigureAwait(false);

                    if (!response.WasSuccessful || response.Enabled != toastOverrideState)
                        resetToastOverrideState = true;
                }
                catch (Exception)
                {
                    // Sets the flag so the finally block reverts before the exception propagates
                    // to the command.
                    resetToastOverrideState = true;
                    throw;
                }
                finally
                {
                    if (resetToastOverrideState)
                        await UpdateForcingStatusAndBadgeAsync(!toastOverrideState).ConfigureAwait(false);
                }
            }, this);
        #endregion
        #endregion
    }
}
