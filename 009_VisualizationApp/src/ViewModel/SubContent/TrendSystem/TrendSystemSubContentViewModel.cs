/*
 * Drives one trend chart sub-tab: it ties an OxyPlot wrapper, the loader service and tab
 * configuration model reached through the handle, and a collection of statistic tab view models
 * into one view. OnCreateAsync sets up the plot, loads the tabs, hooks model events and starts a
 * periodic timer. OnResumeAsync and OnSuspendAsync switch between foreground and background work,
 * and OnDestroyAsync with Dispose tears everything down. The timer pans the view and requests
 * data; the loader service pushes results back through the ITrendUpdatesObserver methods into the
 * wrapper and the per-line statistics. Tab selection changes pass through a reactive subject into
 * OnSelectedStatisticTabChanged, which rebuilds plotted lines and loader subscriptions from the
 * shared per-source value map.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Threading;
using Visualization.App.Model;
using Visualization.App.Model.Common;
using Visualization.App.Model.Common.DataSources.Events;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Checksum;
using Visualization.App.Model.Common.ImportExport.Util;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Common.Progress;
using Visualization.App.Model.Settings;
using Visualization.App.Model.TrendSystem;
using Visualization.App.Model.TrendSystem.Config.Events;
using Visualization.App.Model.TrendSystem.Config.Tabs;
using Visualization.App.Model.TrendSystem.Config.Util;
using Visualization.App.Model.TrendSystem.IO.Export;
using Visualization.App.Model.TrendSystem.Service;
using Visualization.App.Model.TrendSystem.Service.Callbacks;
using Visualization.App.Model.TrendSystem.Service.Subscription;
using Visualization.App.Model.TrendSystem.Source;
using Visualization.App.Model.TrendSystem.Statistics;
using Visualization.App.ViewModel.Dialog.Generic;
using Visualization.App.ViewModel.Dialog.ProtocolMetaData;
using Visualization.App.ViewModel.Dialog.TrendSystem;
using Visualization.App.ViewModel.SubContent.TrendSystem.OxyPlot;
using Visualization.App.ViewModel.ViewState;
using Visualization.App.ViewModel.ViewState.Data;
using Visualization.App.Utils;
using Timer = System.Threading.Timer;
using OxyPlotModel = OxyPlot.PlotModel;
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using Notification = Visualization.App.Model.Common.Progress.Notification;
using Common;
using Common.Data;
using Common.Settings;
using Common.Util;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using Microsoft.Win32;


namespace Visualization.App.ViewModel.SubContent.TrendSystem
{
    /// <summary>
    /// This class is necessary because the content of a main tab can be changed by the user
    /// and to keep other things like the log files list contents, for example, we create a new
    /// ViewModel for the Sub Content of a Main Tab.
    /// </summary>
    internal class TrendSystemSubContentViewModel : 
        TabSubContentViewModel,
        ITrendUpdatesObserver,
        IDisposable,
        IExtendedLifecycleViewModel
    {
        

        #region Constants
        /// <summary>
        /// Keys into the bundles: the panel-collapsed and selection-tab flags go into the
        /// saved-instance bundle in SaveViewState and RestoreViewState, while the search term is
        /// kept in ViewStateBundle through the TrendLineSearchTerm property.
        /// </summary>
        private const string BUNDLE_KEY_TREND_SIDE_MENU_SELECTION_TAB_SELECTED = "TREND_SELECTION_TAB_SELECTED";
        private const string BUNDLE_KEY_TREND_LINES_PANEL_COLLAPSED = "TREND_LINES_PANEL_COLLAPSED";
        private const string BUNDLE_KEY_TREND_SEARCH_TERM = "TREND_SEARCH_TERM";

        /// <summary>
        /// Defines the minimal refresh interval for trends when the application
        /// is in background.
        /// </summary>
        private const int REFRESH_INTERVAL_BACKGROUND_MIN_MS = 20000;

        /// <summary>
        /// Defines the amount of whitespace added on the left and right side of the plot.
        /// </summary>
        private const int HORIZONTAL_PADDING_MS = 2000;
        #endregion
        #region Fields

        /// <summary>
        /// Reached for the loader service, configuration model, primary source id and refresh
        /// interval; the constructor rejects null, so later code dereferences it freely.
        /// </summary>
        private readonly TrendSystemHandle _TrendSystemHandle;
        /// <summary>
        /// Captured from the handle at construction and used mainly for its HorizontalRangeConfig,
        /// which holds the current visible time range that the timer and the jump commands read and
        /// override.
        /// </summary>
        private readonly TrendTabsConfigurationModel _TabsConfigurationModel;
        /// <summary>
        /// Owns the OxyPlot model exposed through OxyPlotModel, with 2000 ms of horizontal padding;
        /// the same instance is handed to every TrendStatisticTabViewModel created here.
        /// </summary>
        private readonly OxyPlotWrapper _OxyPlotWrapper = new OxyPlotWrapper(TimeSpan.FromMilliseconds(HORIZONTAL_PADDING_MS));
        
        /// <summary>
        /// True only when the tab's source type is ConnectedBoiler. It is passed to every
        /// UpdateHorizontalRangeBoundaries call, picks live or imported sources for export, and
        /// lets the timer auto-pause imported data at its end.
        /// </summary>
        private readonly bool _IsConnection;
        /// <summary>
        /// Resolved from the IoC container in the constructor; supplies available sources and trend
        /// lines, constant source ids, the request interval, export, and the data source add,
        /// remove and value-change events.
        /// </summary>
        private readonly ITrendModel _TrendModel;
        

        /// <summary>
        /// Created in OnCreateAsync; each Change call uses a due time of zero, so a tick runs at
        /// once and then repeats at the given period. Resume and suspend switch the period between
        /// foreground and background intervals.
        /// </summary>
        private Timer _AutoPanAndDataRequestTimer;
        /// <summary>
        /// Guards _AvailableValuesPerSource. The dictionary is never mutated after it is published,
        /// so readers only need the lock to copy the reference or to search it briefly.
        /// </summary>
        private readonly object _AvailableValuesPerSourceLock = new object();
        /// <summary>
        /// Maps constant source id to that source's visible trend lines. LoadAvailableValuesAsync
        /// replaces the whole dictionary, so any reference copied earlier stays a consistent
        /// snapshot.
        /// </summary>
        private Dictionary<string, IReadOnlyList<ITrendLine>> _AvailableValuesPerSource = new Dictionary<string, IReadOnlyList<ITrendLine>>();
        
        /// <summary>
        /// Set once, at the start of Dispose; the timer callback, model event handlers and
        /// UpdateConfiguredTrendlinesAndSubscription check it to skip work after teardown.
        /// </summary>
        private bool _IsDisposed;
        /// <summary>
        /// True between OnResumeAsync and OnSuspendAsync. While it is false, reloads requested by
        /// model events are only marked through _IsDirty and run on the next resume.
        /// </summary>
        private bool _IsResuming;
        /// <summary>
        /// Starts true so the first resume loads available values;
        /// TriggerReloadOfAvailableValuesAsync sets it again, and a completed load clears it.
        /// </summary>
        private bool _IsDirty = true;
        /// <summary>
        /// Configuration of the selected tab. Several threads write it (the selection setter,
        /// OnSelectedStatisticTabChanged, the multi-source handler), so readers copy it into a
        /// local before use.
        /// </summary>
        private TrendTabInfo _SelectedTabInfo;
        /// <summary>
        /// Exists only between resume and suspend; while it is null the SelectedStatisticTab setter
        /// applies the change synchronously instead of queuing it.
        /// </summary>
        private Subject<SelectedTabChangeInfo> _OnSelectedStatisticTabChangedSubject;
        /// <summary>
        /// Subscription that feeds the subject into OnSelectedStatisticTabChanged; created in
        /// OnResumeAsync and disposed in OnSuspendAsync and Dispose.
        /// </summary>
        private IDisposable _OnSelectedStatisticTabChangedSubscription;
        /// <summary>
        /// One source for the whole lifetime of the view model; it is cancelled in OnDestroyAsync
        /// and in Dispose and never recreated, so its token ends value loads started after
        /// teardown.
        /// </summary>
        private readonly CancellationTokenSource _CancellationTokenSource = new CancellationTokenSource();
        #endregion

        #region Properties

        private bool _IsTrendlinesPanelCollapsed;
        /// <summary>
        /// Whether the trendline panel is collapsed
        /// </summary>
        public bool IsTrendlinesPanelCollapsed
        {
            get => _IsTrendlinesPanelCollapsed;
            set
            {
                // Check if the value has changed
                if (_IsTrendlinesPanelCollapsed == value)
                {
                    return;
                }
                _IsTrendlinesPanelCollapsed = value;
                RaisePropertyChanged(nameof(IsTrendlinesPanelCollapsed));
            }
        }

        /// <summary>
        /// The underlying oxyplot chart for this trend.
        /// </summary>
        public OxyPlotModel OxyPlotModel => _OxyPlotWrapper.OxyPlotModel;

        /// <summary>
        /// Only this class changes it: it is set to true at the end of OnResumeAsync and to false
        /// in OnSuspendAsync, so the plot ignores input while the view is suspended.
        /// </summary>
        private bool _BackingFieldIsUserInteractionWithPlotViewEnabled;
        /// <summary>
        /// Whether or not the oxyplot control should currently respond to user mouse/touch inputs.
        /// </summary>
        public bool IsUserInteractionWithPlotViewEnabled
        {
            get => _BackingFieldIsUserInteractionWithPlotViewEnabled;
            private set
            {
                if (_BackingFieldIsUserInteractionWithPlotViewEnabled == value)
                {
                    return;
                }
                _BackingFieldIsUserInteractionWithPlotViewEnabled = value;
                RaisePropertyChanged(nameof(IsUserInteractionWithPlotViewEnabled));
            }
        }

        /// <summary>
        /// Set by the view. While it is true, the timer leaves the visible range alone and
        /// OnVisiblePlotRangeChanged forwards the user's range to the configuration and the loader.
        /// </summary>
        private bool _BackingFieldIsUserInteractingWithPlotView;
        /// <summary>
        /// Whether or not the oxyplot control is currently interacted by the user using mouse or touch.
        /// </summary>
        public bool IsUserInteractingWithPlotView
        {
            get => _BackingFieldIsUserInteractingWithPlotView;
            set
            {
                if (_BackingFieldIsUserInteractingWithPlotView == value)
                {
                    return;
                }
                _BackingFieldIsUserInteractingWithPlotView = value;
                RaisePropertyChanged(nameof(IsUserInteractingWithPlotView));
            }
        }

        /// <summary>
        /// The current trend line search term.
        /// </summary>
        public string TrendLineSearchTerm
        {
            // Returns an empty string when no term is stored, so a fresh view starts unfiltered.
            get => ViewStateBundle.GetString(BUNDLE_KEY_TREND_SEARCH_TERM, string.Empty);
            set
            {
                if (TrendLineSearchTerm == value)
                {
                    return;
                }

                // Update the value in the bundle
                SetBundleValueCommand newBundle = new SetBundleValueCommand();
                // A null term is stored as an empty string, so later reads and comparisons see ""
                // rather than null.
                newBundle.PutString(BUNDLE_KEY_TREND_SEARCH_TERM, value ?? string.Empty);
                ViewStateBundle = newBundle;

                RaisePropertyChanged(nameof(TrendLineSearchTerm));
            }
        }

        /// <summary>
        /// The statistic tab view models offered in this trend view.
        /// </summary>
        public RangedObservableCollection<TrendStatisticTabViewModel> StatisticTabViewModels { get; } = new RangedObservableCollection<TrendStatisticTabViewModel>();
        /// <summary>
        /// Guards StatisticTabViewModels against background threads. OnCreateAsync also registers
        /// it with WPF collection synchronization, so the binding engine takes the same lock when
        /// it reads the collection.
        /// </summary>
        private readonly object _StatisticTabViewModelsLock = new object();

        private bool _BackingFieldIsTrendLineSelectionTabSelected;
        /// <summary>
        /// Whether the trend line selection tab is currently selected by the user.
        /// </summary>
        public bool IsTrendLineSelectionTabSelected
        {
            get => _BackingFieldIsTrendLineSelectionTabSelected;
            set
            {
                // Check if the value has changed
                if (_BackingFieldIsTrendLineSelectionTabSelected == value)
                {
                    return;
                }
                _BackingFieldIsTrendLineSelectionTabSelected = value;
                RaisePropertyChanged(nameof(IsTrendLineSelectionTabSelected));
            }
        }

        private TrendStatisticTabViewModel _BackingFieldSelectedStatisticTab;
        /// <summary>
        /// Gets or sets the currently selected statistic tab.
        /// </summary>
        public TrendStatisticTabViewModel SelectedStatisticTab
        {
            get => _BackingFieldSelectedStatisticTab;
            set
            {
                // Check if we got a new selected statistic tab
                if (ReferenceEquals(_BackingFieldSelectedStatisticTab, value))
                {
                    return;
                }

                TrendStatisticTabViewModel oldSelectedTabViewModel = _BackingFieldSelectedStatisticTab;
                // Assigning null falls back to the first tab, so the selection ends up null only
                // when the collection is empty at that moment.
                TrendStatisticTabViewModel newSelectedTabViewModel = value ?? StatisticTabViewModels.FirstOrDefault();

                _BackingFieldSelectedStatisticTab = newSelectedTabViewModel;
                RaisePropertyChanged(nameof(SelectedStatisticTab));

                // The three collection views are forwarded from the selected tab, so the view must
                // rebind them after every selection change.
                RaisePropertyChanged(nameof(AvailableTrendlinesView));
                RaisePropertyChanged(nameof(SelectedTrendlinesView));
                RaisePropertyChanged(nameof(SelectedAndEnabledTrendlinesView));

                // Notify observers about selection change
                bool useSyncHandling = false;
                // With a live subject the change is queued for OnSelectedStatisticTabChanged on a
                // background scheduler and the setter returns; otherwise the inline handling below
                // runs.
                try
                {
                    // The subject is null before the first resume and after a suspend, for example
                    // when LoadStatisticTabsAsync picks the initial tab during OnCreateAsync.
                    if (_OnSelectedStatisticTabChangedSubject == null)
                    {
                        // fallback to synchronous when not yet initialized
                        useSyncHandling = true;
                    }
                    else
                    {
                        _OnSelectedStatisticTabChangedSubject?.OnNext(new SelectedTabChangeInfo(oldSelectedTabViewModel, newSelectedTabViewModel));
                    }
                }
                catch (ObjectDisposedException ode)
                {
                    // The subject can be disposed between the null check and OnNext when a suspend
                    // runs at the same time; the synchronous path takes over in that case.
                    Logger.Warn(@"[SelectedStatisticTab.set] _OnSelectedStatisticTabChangedSubject is already disposed.", ode);
                    useSyncHandling = true;
                }

                if (!useSyncHandling)
                {
                    return;
                }

                // Reactive subject not active right now, so use the sync approach:
                _SelectedTabInfo = newSelectedTabViewModel?.TabId is { } selectedTabId
                        ? _TrendSystemHandle?.ConfigurationModel?.GetTabInfo(selectedTabId)
                        : null;

                // Unlike the queued path, this path only records the tab info, the selected tab id
                // and the Y-axis range; it does not suspend or resume tab view models or rebuild
                // plotted lines and subscriptions.
                if (_TrendSystemHandle?.ConfigurationModel != null)
                {
                    _TrendSystemHandle.ConfigurationModel.SelectedTabId = _SelectedTabInfo?.TabId;
                }

                if (_SelectedTabInfo != null)
                {
                    // Restores the Y-axis range stored for the newly selected tab.
                    _OxyPlotWrapper?.SetVerticalAxisRange(_SelectedTabInfo.YAxisLow, _SelectedTabInfo.YAxisHigh);
                }
            }
        }


        /// <summary>
        /// The <see cref="ICollectionView"/> of all available trendlines based on the data source and the current search term based filtering.
        /// Can be null if <see cref="SelectedStatisticTab"/> is null.
        /// </summary>
        public ICollectionView AvailableTrendlinesView => SelectedStatisticTab?.AvailableTrendlinesView;

        /// <summary>
        /// The <see cref="ICollectionView"/> of all currently selected trendlines based on the current search term based filtering.
        /// Can be null if <see cref="SelectedStatisticTab"/> is null.
        /// </summary>
        public ICollectionView SelectedTrendlinesView => SelectedStatisticTab?.SelectedTrendlinesView;

        /// <summary>
        /// The <see cref="ICollectionView"/> of all currently selected and enabled trendlines based on the current search term based filtering.
        /// Can be null if <see cref="SelectedStatisticTab"/> is null.
        /// </summary>
        public ICollectionView SelectedAndEnabledTrendlinesView => SelectedStatisticTab?.SelectedAndEnabledTrendlinesView;

        private bool _BackingFieldIsTrendResuming;
        /// <summary>
        /// Whether the trend is currently periodically updating in predefined intervals.
        /// </summary>
        public bool IsTrendResuming
        {
            get => _BackingFieldIsTrendResuming;
            set
            {
                if (_BackingFieldIsTrendResuming == value)
                {
                    return;
                }

                _BackingFieldIsTrendResuming = value;
                RaisePropertyChanged(nameof(IsTrendResuming));
            }
        }

        /// <summary>
        /// Starts as NULL_RANGE and is updated only from OnTrendData with a non-null total range;
        /// the jump commands use it as the bounds for navigation.
        /// </summary>
        private TimeStampRange _BackingFieldAvailableTrendRange = TimeStampRange.NULL_RANGE;
        /// <summary>
        /// The time range in which data is available.
        /// </summary>
        public TimeStampRange AvailableTrendRange
        {
            get => _BackingFieldAvailableTrendRange;
            set
            {
                if (_BackingFieldAvailableTrendRange == value)
                {
                    return;
                }
                _BackingFieldAvailableTrendRange = value;
                RaisePropertyChanged(nameof(AvailableTrendRange));
            }
        }

        /// <summary>
        /// Starts true so the view shows loading until the first LoadAvailableValuesAsync finishes,
        /// and its finally block always resets it.
        /// </summary>
        private bool _BackingFieldIsLoadingAvailableValues = true;
        /// <summary>
        /// Informs about the loading/discovery of available trend lines in progress.
        /// </summary>
        public bool IsLoadingAvailableValues
        {
            get => _BackingFieldIsLoadingAvailableValues;
            private set
            {
                if (value == _BackingFieldIsLoadingAvailableValues)
                {
                    return;
                }
                _BackingFieldIsLoadingAvailableValues = value;
                RaisePropertyChanged(nameof(IsLoadingAvailableValues));
            }
        }

        /// <summary>
        /// Stays zero for imported sources; for connected sources it is seeded in the constructor
        /// and refreshed by the connection's OnTimeChanged event.
        /// </summary>
        private TimeSpan _BackingFieldTimeDifference = TimeSpan.Zero;
        /// <summary>
        /// Gets the difference of connection time to local time. 
        /// </summary>
        public TimeSpan TimeDifference
        {
            get => _BackingFieldTimeDifference;
            private set
            {
                if (_BackingFieldTimeDifference == value)
                {
                    return;
                }
                _BackingFieldTimeDifference = value;
                RaisePropertyChanged(nameof(TimeDifference));

            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Only stores dependencies and, for live sources, hooks the connection clock; plot setup,
        /// tab loading and the timer wait for OnCreateAsync.
        /// </summary>
        public TrendSystemSubContentViewModel(AbstractDataSourceInfo tabSourceInfo, TrendSystemHandle handle, Bundle savedInstance, INavigationController navigationController, IBusyController busyController) : base(tabSourceInfo, savedInstance, navigationController, busyController)
        {
            _TrendModel = SimpleIoc.Default.GetInstance<ITrendModel>();
            _TrendSystemHandle = handle ?? throw new ArgumentNullException(nameof(handle));
            _TabsConfigurationModel = _TrendSystemHandle.ConfigurationModel;

            // Connected sources get the default live visible range as the minimum zoom range and
            // follow the connection's time difference.
            if (TabSourceInfo.SourceType == DataSourceType.ConnectedBoiler)
            {
                // Defaults
                _OxyPlotWrapper.MinimumAllowedRange = ITrendModel.DEFAULT_VISIBLE_RANGE_LIVE;

                // Get the current time difference and set the local variable
                IBoilerConnection conn = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(tabSourceInfo.SourceId);
                // The handler is removed again in OnDestroyAsync, which looks the connection up
                // again by source id.
                conn.OnTimeChanged += UpdateTimeDifference;

                // Update time difference
                TimeDifference = conn.ConnectionInfo.TimeDifference;

                _IsConnection = true;
            }
            else
            {
                _IsConnection = false;
            }

        }
        #endregion

        #region Methods

        /// <summary>
        /// Brings the view to the foreground: it restores saved UI flags, re-syncs the plot ranges,
        /// reloads values if marked dirty, resumes the selected tab, re-creates the selection
        /// subject and switches the timer and loader thread back to foreground mode.
        /// </summary>
        protected override async Task OnResumeAsync(IReadOnlyBundle savedInstance)
        {
            // Set first so that model events arriving during the resume already trigger immediate
            // reloads instead of only marking the state dirty.
            _IsResuming = true;
            LogOnResume();

            // Restore status that was present before the application was suspended/closed
            RestoreViewState(savedInstance);

            // The rest runs on the thread pool, so the awaiting caller, usually the UI, is not
            // blocked by range updates and value loading.
            await Task.Run(async () =>
            {
                // Update the OxyPlot with available data
                _OxyPlotWrapper.EnableInvalidate(true);
                // The loader's total range and the configured visible range may have moved while
                // suspended, so both are pushed into the plot again before redrawing.
                TimeStampRange totalAvailableRange = _TrendSystemHandle.LoaderService.AvailableRange;
                _OxyPlotWrapper.UpdateHorizontalRangeBoundaries(totalAvailableRange, _IsConnection);
                TimeStampRange curRange = _TabsConfigurationModel.HorizontalRangeConfig.GetCurrentRange();
                _OxyPlotWrapper.UpdateHorizontalRangeVisible(curRange);
                OxyPlotModel syncRoot = _OxyPlotWrapper.OxyPlotModel;
                // Invalidation happens under the model's SyncRoot, the lock OxyPlot uses while
                // rendering, so the redraw does not read a model that is still changing.
                lock (syncRoot.SyncRoot)
                {
                    _OxyPlotWrapper.OxyPlotModel.InvalidatePlot(true);
                }

                // Inform child views about resume
                if (_IsDirty)
                {
                    // Values are reloaded only when marked dirty, which is on the first resume or
                    // after a reload was deferred while suspended; afterwards the Y range is
                    // reapplied and the plotted lines rebuilt.
                    await LoadAvailableValuesAsync(_CancellationTokenSource.Token).ConfigureAwait(false);
                    _IsDirty = false;

                    // Local copy, because the selection handler may replace _SelectedTabInfo on
                    // another thread during this block.
                    TrendTabInfo tabConfig = _SelectedTabInfo;
                    if (tabConfig is not null)
                    {
                        _OxyPlotWrapper.SetVerticalAxisRange(tabConfig.YAxisLow, tabConfig.YAxisHigh);
                    }

                    // Passing false keeps the existing series and only adjusts subscriptions
                    // against what the loader already has.
                    UpdateConfiguredTrendlinesAndSubscription(tabConfig, false);
                }

                // Only the selected tab is resumed, and the stored search term is reapplied to it
                // because its filter may have been lost while suspended.
                TrendStatisticTabViewModel selectedTabVm = SelectedStatisticTab;
                if (selectedTabVm is not null)
                {
                    await selectedTabVm.OnResumeAsync().ConfigureAwait(false);
                    await FilterBySearchTermAsync(selectedTabVm, TrendLineSearchTerm).ConfigureAwait(false);
                }

                // Wrapper events and reactive subjects are enabled only after the data is
                // restored, and OnSuspendAsync undoes each of these three steps.
                _OxyPlotWrapper.OnTrackerStatisticsChanged += OnTrackerStatisticsChanged;
                _OxyPlotWrapper.EnableOxyplotModelEvents(true);
                _OxyPlotWrapper.SetupReactiveSubjects();

                // A new subject is needed on every resume because OnSuspendAsync disposes the
                // previous one.
                _OnSelectedStatisticTabChangedSubject = new Subject<SelectedTabChangeInfo>();
                // Latest keeps only the most recent selection change, so when the user clicks
                // through several tabs quickly only the last pending one is processed;
                // intermediate selections are dropped rather than queued. SubscribeOn moves the
                // subscription work onto the default scheduler so that the setter of
                // SelectedStatisticTab returns without doing the reconfiguration itself.
                _OnSelectedStatisticTabChangedSubscription = _OnSelectedStatisticTabChangedSubject.Latest(Scheduler.Default).SubscribeOn(Scheduler.Default).Subscribe(
                    OnSelectedStatisticTabChanged,
                    ex =>
                    {
                        Logger.Error(@"[OnSelectedStatisticTabChanged] onError ", ex);
                    });

                // Plot input is enabled only after the plot and tabs are ready.
                IsUserInteractionWithPlotViewEnabled = true;

                // Restores normal loader thread priority and the configured refresh interval; the
                // timer ticks once at once.
                UpdateTimerAndServiceThreadMode(true);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Moves the view to the background: it slows the timer, stops selection handling and plot
        /// input, saves UI state, suspends the selected tab, disables wrapper events and stores the
        /// current Y range for the selected tab.
        /// </summary>
        protected override async Task OnSuspendAsync(Bundle saveInstance)
        {
            await Task.Run(async () =>
            {
                // Suspend trend activity in service
                UpdateTimerAndServiceThreadMode(false);

                // Suspend tab UI
                _OnSelectedStatisticTabChangedSubscription?.Dispose();
                // After the subscription is gone, selection changes no longer reach
                // OnSelectedStatisticTabChanged.
                _OnSelectedStatisticTabChangedSubscription = null;

                // The disposed subject makes a later OnNext throw ObjectDisposedException, which
                // the SelectedStatisticTab setter catches and handles synchronously.
                _OnSelectedStatisticTabChangedSubject?.Dispose();
                _OnSelectedStatisticTabChangedSubscription = null;

                // Input is turned off so the user cannot pan a plot whose updates are about to be
                // disabled.
                IsUserInteractionWithPlotViewEnabled = false;

                // Remove flag to indicate that any data is utilized
                _IsResuming = false;
                // _IsResuming was cleared just above, so model events from now on only mark values
                // dirty.
                LogOnSuspend();

                // Save current state of the view
                SaveViewState(saveInstance);

                // Inform child views about suspend
                var selectedTabVm = SelectedStatisticTab;
                // Only the selected tab was resumed, so only it needs suspending.
                if (selectedTabVm is not null)
                {
                     await selectedTabVm.OnSuspendAsync().ConfigureAwait(false);
                }

                // This reverses the wrapper event setup done in OnResumeAsync, in matching order.
                _OxyPlotWrapper.EnableOxyplotModelEvents(false);
                _OxyPlotWrapper.OnTrackerStatisticsChanged -= OnTrackerStatisticsChanged;
                _OxyPlotWrapper.DisposeReactiveSubjects();

                // Store latest/current chart configuration
                if (_SelectedTabInfo != null)
                {
                    // The Y range the user may have zoomed to is written back per tab id, so the
                    // next selection or resume of that tab restores it.
                    _OxyPlotWrapper.GetVerticalAxisRange(out double yAxisLow, out double yAxisHigh);
                    _TrendSystemHandle.ConfigurationModel.SetVerticalRange(_SelectedTabInfo.TabId, yAxisLow, yAxisHigh);
                }

                // Deactivate updates to Oxyplot Model
                _OxyPlotWrapper.EnableInvalidate(false);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Fixed for this class; it identifies the sub-content kind used in navigation.
        /// </summary>
        public override SubContentNavigationStateEnum NavigationState { get; } = SubContentNavigationStateEnum.TrendSystem;

        /// <summary>
        /// One-time setup that must complete before the first resume: it creates the plot, the tab
        /// view models, the model event hooks and the timer that later lifecycle calls use.
        /// </summary>
        public async Task OnCreateAsync()
        {
            // Signal Dispatcher to allow multiple Threads to access collection
            await ExecuteOnUiThreadAsync(() =>
            {
                // WPF requires EnableCollectionSynchronization to be called on the UI thread, so
                // this part is dispatched there before moving to the thread pool.
                BindingOperations.EnableCollectionSynchronization(StatisticTabViewModels, _StatisticTabViewModelsLock);
            }, DispatcherPriority.Normal).ConfigureAwait(false);

            // Make setup changes
            await Task.Run(async () =>
            {
                // Setup OxyPlot with available data
                _OxyPlotWrapper.Setup();

                // Register events
                _TrendSystemHandle.LoaderService.SetObserver(this);

                // Plot boundaries and visible range are seeded from the loader and the
                // configuration before any tab exists.
                TimeStampRange totalAvailableRange = _TrendSystemHandle.LoaderService.AvailableRange;
                _OxyPlotWrapper.UpdateHorizontalRangeBoundaries(totalAvailableRange, _IsConnection);
                TimeStampRange curRange = _TabsConfigurationModel.HorizontalRangeConfig.GetCurrentRange();
                _OxyPlotWrapper.UpdateHorizontalRangeVisible(curRange);

                // Load tab configurations
                if (!await LoadStatisticTabsAsync().ConfigureAwait(false))
                {
                    // Throwing aborts creation before the model events are hooked and the timer is
                    // started.
                    throw new Exception("Failed to load trend tabs configuration!");
                }

                // Register events after tab configurations are loaded, just to be sure
                // (an event might still try to update available values which would then result in
                // a state where the UI-level refresh of available values in the tabs can't be guaranted
                // to be executed when the tabs are actually already updated/ready to do so)
                _TrendModel.OnDataSourceAdded += TrendModel_OnDataSourceAdded;
                // All model events are hooked only now, after the tab view models exist, as the
                // comment above explains.
                _TrendModel.OnDataSourceRemove += TrendModel_OnDataSourceRemove;
                _TrendModel.OnAvailableValuesChanged += TrendModel_OnAvailableValuesChanged;
                SubscribeToTabConfigurationModelEvents(true);
                _OxyPlotWrapper.OnVisibleRangeStatisticsChanged += OnVisibleRangeStatisticsChanged;
                // Visible-range changes let user panning override the configured range and request
                // data.
                _OxyPlotWrapper.OnVisiblePlotRangeChanged += OnVisiblePlotRangeChanged;

                // Start periodic pan & Request of newly available chart data
                // This timer will immediately fire once enabled.
                _AutoPanAndDataRequestTimer = new Timer(AutoPanAndDataRequestTimerOnElapsed);
                // Timer.Change returns false when it cannot be updated; the timer then never ticks
                // and the plot stays static, so this is logged as fatal.
                if (!_AutoPanAndDataRequestTimer.Change(TimeSpan.Zero, _TrendSystemHandle.RefreshInterval))
                {
                    Logger.Fatal(@"Failed to start auto pan and request timer.");
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Full teardown: it unhooks every event, cancels pending work, destroys and disposes all
        /// tab view models and calls Dispose. A second call returns at the guard below.
        /// </summary>
        public async Task OnDestroyAsync()
        {
            if (_IsDisposed)
            {
                return;
            }

            SubscribeToTabConfigurationModelEvents(false);
            _OxyPlotWrapper.OnVisibleRangeStatisticsChanged -= OnVisibleRangeStatisticsChanged;
            _OxyPlotWrapper.OnVisiblePlotRangeChanged -= OnVisiblePlotRangeChanged;
            // Removing the observer stops the loader from calling OnTrendData on a view model that
            // is being torn down.
            _TrendSystemHandle.LoaderService.SetObserver(null);

            // Cancel threads & timers
            try
            {
                // Cancelling first ends value loads that would otherwise push values into tabs
                // being destroyed below.
                _CancellationTokenSource?.Cancel();
            }
            catch (ObjectDisposedException ode)
            {
                Logger.Error(@"[TrendSystemSubContentViewModel.OnDestroyAsync] Cancellation token disposed.", ode);
            }
            catch (AggregateException ae)
            {
                Logger.Error(@"[TrendSystemSubContentViewModel.OnDestroyAsync] Aggregate exception.", ae);
            }

            _TrendModel.OnDataSourceAdded -= TrendModel_OnDataSourceAdded;
            _TrendModel.OnDataSourceRemove -= TrendModel_OnDataSourceRemove;
            _TrendModel.OnAvailableValuesChanged -= TrendModel_OnAvailableValuesChanged;

            // Get a copy of our trend tabs because we can't dispose in a collection changed event below
            List<TrendStatisticTabViewModel> trendTabs;
            // A snapshot is taken under the lock so the loop below can await each tab without
            // holding the lock.
            lock (_StatisticTabViewModelsLock)
            {
                trendTabs = StatisticTabViewModels.ToList();
            }

            // Switch "off" selection so that no updates are triggered while tabs are destroyed
            await (SelectedStatisticTab?.OnSuspendAsync() ?? Task.CompletedTask).ConfigureAwait(false);

            // Destroy trend tab view models
            foreach (TrendStatisticTabViewModel tmpVm in trendTabs)
            {
                // Each tab is destroyed, then disposed, one after another, and the collection
                // itself is cleared only once all of them are done.
                await tmpVm.OnDestroyAsync().ConfigureAwait(false);
                tmpVm.Dispose();
            }

            // Dispose any remaining resources
            Dispose();

            /*
             * The collection changed event would be triggered once for each item that was
             * removed above, resulting in way more Dispose() - OnDestroyAsync() - calls than needed
             * and it also generated some invalid state in the collection so clear is done after
             * each item is already disposed instead.
             */
            StatisticTabViewModels.Clear();

            // Unregister from changes in the time difference, only for live connections
            if (TabSourceInfo is LiveDataSourceInfo)
            {
                // Removes the handler added in the constructor; a connection that is already gone
                // is skipped.
                IBoilerConnection c = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(TabSourceInfo.SourceId);
                if (c is not null)
                {
                    c.OnTimeChanged -= UpdateTimeDifference;
                }
            }
        }

        /// <summary>
        /// Releases the timer, the reactive subscription and subject, the cancellation source, the
        /// selected tab and the wrapper. Each step runs in its own try so one
        /// ObjectDisposedException does not stop the rest, and repeated calls return at the guard.
        /// </summary>
        public void Dispose()
        {
            /*
             * NOTE: DO NOT make any calls to
             *          - UI thread (_OxyPlotWrapper)
             *          - Services (_TrendSystemHandle)
             *       here because the Dispose method is called from those
             *       threads at one point or another. Will cause a deadlock!
             *       Leave cleanups to the Async methods.
             */
            if (_IsDisposed)
            {
                return;
            }

            // Set before anything is released, so timer ticks and event handlers that run during
            // teardown return early.
            _IsDisposed = true;

            // Cancel timers
            try
            {
                // A due time of zero with an infinite period fires at most one more immediate
                // tick, which returns early because _IsDisposed is already true.
                _AutoPanAndDataRequestTimer?.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);
                _AutoPanAndDataRequestTimer?.Dispose();
            }
            catch (ObjectDisposedException) { }

            // Cancel events
            try
            {
                // The subscription is released before the subject so no queued selection change
                // reaches OnSelectedStatisticTabChanged during teardown.
                _OnSelectedStatisticTabChangedSubscription?.Dispose();
                _OnSelectedStatisticTabChangedSubscription = null;
            }
            catch (ObjectDisposedException) { }

            try
            {
                _OnSelectedStatisticTabChangedSubject?.Dispose();
                _OnSelectedStatisticTabChangedSubject = null;
            }
            catch (ObjectDisposedException) { }

            // Cancel threads
            try
            {
                // Cancel is called before Dispose so any work still holding the token sees
                // cancellation.
                _CancellationTokenSource?.Cancel();
                _CancellationTokenSource?.Dispose();
            }
            catch (ObjectDisposedException) { }
            catch (AggregateException ae)
            {
                Logger.Error(@"[TrendSystemSubContentViewModel.Dispose] Cancellation token dispose.", ae);
            }

            // Dispose oxyplot
            _OxyPlotWrapper.DisposeReactiveSubjects();

            // Dispose tab view models
            try
            {
                // Only the selected tab is disposed here; OnDestroyAsync disposes the others
                // through its snapshot.
                _BackingFieldSelectedStatisticTab?.Dispose();
                _BackingFieldSelectedStatisticTab = null;
            }
            catch (ObjectDisposedException) { }

            try
            {
                _OxyPlotWrapper?.Dispose();
            }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// We are ignoring SourceType and SubContentState here because this state is always
        /// for trend.
        /// </summary>
        /// <param name="savedInstance"></param>
        private void RestoreViewState(IReadOnlyBundle savedInstance)
        {
            // The panel defaults to expanded and the trend line selection side tab to selected
            // when the bundle has no entry.
            try
            {
                IsTrendlinesPanelCollapsed = savedInstance.GetBool(BUNDLE_KEY_TREND_LINES_PANEL_COLLAPSED, false);
                IsTrendLineSelectionTabSelected = savedInstance.GetBool(BUNDLE_KEY_TREND_SIDE_MENU_SELECTION_TAB_SELECTED, true);
            }
            catch (Exception ex)
            {
                Logger.Error(@"[TrendSystemSubContentViewModel.RestoreViewState] Failed to restore view state.", ex);
            }
        }

        /// <summary>
        /// We are ignoring SourceType and SubContentState here because this state is always
        /// for trend.
        /// </summary>
        /// <param name="saveInstance"></param>
        private void SaveViewState(Bundle saveInstance)
        {
            try
            {
                // Writes the same two keys that RestoreViewState reads, so a suspend and resume
                // round trip keeps both flags.
                saveInstance.PutBool(BUNDLE_KEY_TREND_LINES_PANEL_COLLAPSED, IsTrendlinesPanelCollapsed);
                saveInstance.PutBool(BUNDLE_KEY_TREND_SIDE_MENU_SELECTION_TAB_SELECTED, IsTrendLineSelectionTabSelected);
            }
            catch (Exception ex)
            {
                Logger.Error(@"[TrendSystemSubContentViewModel.SaveViewState] Failed to save view state.", ex);
            }
        }

        /// <summary>
        /// Gets the initial configuration, based on the UI dialog.
        /// </summary>
        private ExportSettings GetExportSettings()
        {
            // Pre-fills the export dialog from the last used mode and interval and from the plot's
            // current visible range.
            Logger.Debug(@"GetExportSettings");
            ITrendSystemSettings s = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings.TrendSystemSettings;
            // The stored CurrentSelection mode maps to SelectedTrendLines, and any other stored
            // mode maps to AllAvailableData.
            ExportSettings settings = new ExportSettings
            {
                Mode = s.LastUsedExportMode == ITrendSystemSettings.ExportMode.CurrentSelection ? ExportSettings.ExportMode.SelectedTrendLines : ExportSettings.ExportMode.AllAvailableData,
                ExportInterval = s.LastUsedExportInterval,
                FilePaths = new Dictionary<string, string>(),
                Range = _OxyPlotWrapper.GetHorizontalRange(),
            };
            // Only imported files change the checksum mode: a missing header or unverified
            // checksum gives None, an invalid checksum gives AppendInvalid, and other cases keep
            // the ExportSettings default.
            if (TabSourceInfo is ImportedDataSourceInfo dataSourceInfo)
            {
                // If the checksum information was not already verified,
                // we can do that here to get all required information.
                if (dataSourceInfo.FileHeader is null ||
                    dataSourceInfo.FileHeader.ChecksumState == ChecksumState.Unverified)
                {
                    settings.ChecksumMode = ChecksummingCsvExporter.ChecksumMode.None;
                }
                else if (dataSourceInfo.FileHeader.ChecksumState == ChecksumState.Invalid)
                {
                    settings.ChecksumMode = ChecksummingCsvExporter.ChecksumMode.AppendInvalid;
                }
            }

            return settings;
        }
        

        /// <exception cref="ArgumentNullException"></exception>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void UpdateConfiguredTrendlinesAndSubscription(TrendTabInfo tabInfo, bool hasTabChanged)
        {
            // MethodImplOptions.Synchronized locks on the instance, so calls from the selection
            // handler, the model event handlers and resume run one at a time.
            if (_IsDisposed)
            {
                return;
            }

            // If a new tab should be displayed, "deactivate" the updating/current observer from the service.
            // This prevents OxyPlotWrapper from getting data of sources that might not be relevant in the selected
            // tab.
            if (hasTabChanged || tabInfo is null)
            {
                // Detaching the observer stops the loader from delivering data for the old tab's
                // lines while the plot is cleared and rebuilt.
                _TrendSystemHandle.LoaderService.SetObserver(null);
            }

            if (tabInfo is null)
            {
                // With no tab selected the plot is emptied and the observer stays detached.
                _OxyPlotWrapper.ClearOxyPlotModel();
                return;
            }

            if (hasTabChanged)
            {
                // A tab switch starts from an empty plot; otherwise the existing series are kept
                // and only adjusted.
                _OxyPlotWrapper.ClearOxyPlotModel();
            }

            // Materialized once because the list is enumerated several times below.
            IReadOnlyList<(ITrendLine ValueInfo, TrendLineConfiguration ValueConfig)> selectedTrendLines = GetValueConfigurationsOfInterest(tabInfo).ToList();

            // Clear old subscriptions (IF NOT tab changed)
            IImmutableDictionary<string, IReadOnlyList<string>> subscription = null;
            if (!hasTabChanged)
            {
                // Values the loader has subscribed but the tab no longer wants are unsubscribed
                // per source. Example: subscribed A:[v1,v2,v3], wanted A:[v2,v4], so A:[v1,v3] is
                // unsubscribed.
                subscription = _TrendSystemHandle.LoaderService.GetCurrentSubscription();
                foreach ((string sourceId, IReadOnlyList<string> valueIds) in subscription)
                {
                    List<string> diffValues = valueIds.Except(selectedTrendLines.Where(x => x.ValueInfo.SourceId.Equals(sourceId, StringComparison.Ordinal)).Select(x => x.ValueInfo.ValueId)).ToList();

                    // Sources whose subscribed values are all still wanted send no change.
                    if (diffValues.Count == 0)
                    {
                        continue;
                    }

                    TrendSubscriptionChangeInfo unsubscribeInfo = new TrendSubscriptionChangeInfo(sourceId, TrendSubscriptionChangeInfo.SubscriptionMode.Unsubscribe, diffValues);
                    _TrendSystemHandle.LoaderService.UpdateSubscription(unsubscribeInfo);
                }
            }

            // Set new configuration of trendlines of interest
            _OxyPlotWrapper.ReplaceConfiguredTrendLines(selectedTrendLines, !hasTabChanged);
            
            if (hasTabChanged)
            {
                // The observer is attached again only after the plot holds the new tab's line
                // configuration, so incoming data finds matching series.
                _TrendSystemHandle.LoaderService.SetObserver(this);
            }

            // Add new subscriptions
            foreach (IGrouping<string, (ITrendLine ValueInfo, TrendLineConfiguration ValueConfig)> source in selectedTrendLines.GroupBy(x => x.ValueInfo.SourceId))
            {
                // Subscriptions are sent per source. After a tab switch all wanted values are
                // subscribed; otherwise only new ones are. Continuing the example, A:[v4] is
                // subscribed.
                string sourceId = source.Key;

                List<string> properValues;
                if (hasTabChanged)
                {
                    properValues = source.Select(x => x.ValueInfo.ValueId).ToList();
                }
                else
                {
                    // A source missing from the current subscription has all of its wanted values
                    // subscribed.
                    subscription.TryGetValue(sourceId, out IReadOnlyList<string> existsSourceValues);
                    if (existsSourceValues == null) existsSourceValues = new List<string>(0);

                    properValues = source.Select(x => x.ValueInfo.ValueId).Except(existsSourceValues).ToList();
                }
                // No message is sent when a source has nothing new.
                if (properValues.Count == 0)
                {
                    continue;
                }
                TrendSubscriptionChangeInfo subscribeInfo = new TrendSubscriptionChangeInfo(sourceId, TrendSubscriptionChangeInfo.SubscriptionMode.Subscribe, properValues);
                _TrendSystemHandle.LoaderService.UpdateSubscription(subscribeInfo);
            }
        }

        /// <summary>
        /// Provides the value configurations that are:
        /// - Available within the datasource of the current tab
        /// - Selected for the current tab if multisource option is activated or available for the primary source 
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        private IEnumerable<(ITrendLine ValueInfo, TrendLineConfiguration ValueConfig)> GetValueConfigurationsOfInterest(TrendTabInfo tabInfo)
        {
            // Combines the available lines with the tab's configured lines and keeps only
            // configurations whose line exists in the wanted sources; with multi-source off, only
            // the primary source is considered.
            if (tabInfo is null)
            {
                throw new ArgumentNullException(nameof(tabInfo));
            }

            // We are not using the GetVisibleLineConfigs from the tab config model here,
            // because we don't want to show things in the legend that do not exist in the
            // primary data source.

            TrendTabsConfigurationModel cfgModel = _TrendSystemHandle.ConfigurationModel;
            // wantedSources limits which configurations are fetched, and trendLines maps
            // "sourceId:valueId" to the available line so each configuration's CombinedId can be
            // looked up.
            HashSet<string> wantedSources = new HashSet<string>();
            // Used as a cache for later trend line info lookups
            Dictionary<string, ITrendLine> trendLines = new Dictionary<string, ITrendLine>();

            lock (_AvailableValuesPerSourceLock)
            {
                // Multi-source tabs take every source in the current map; other tabs take only the
                // primary source and get an empty result when it has no entry yet.
                if (tabInfo.IsMultiSourceEnabled)
                {
                    // Get all values for all datasources available for this tab
                    foreach ((string sourceId, IReadOnlyList<ITrendLine> values) in _AvailableValuesPerSource)
                    {
                        wantedSources.Add(sourceId);
                        // The key has the form sourceId + ":" + valueId; configurations match only
                        // if their CombinedId uses this same format.
                        string keyPrefix = sourceId + @":";
                        for (int i = 0; i < values.Count; i++)
                        {
                            ITrendLine val = values[i];
                            string key = keyPrefix + val.ValueId;
                            trendLines[key] = val;
                        }
                    }
                }
                else if (_AvailableValuesPerSource.TryGetValue(cfgModel.PrimarySourceId, out IReadOnlyList<ITrendLine> values))
                {
                    wantedSources.Add(cfgModel.PrimarySourceId);
                    string keyPrefix = cfgModel.PrimarySourceId + @":";
                    for (int i = 0; i < values.Count; i++)
                    {
                        ITrendLine val = values[i];
                        string key = keyPrefix + val.ValueId;
                        trendLines[key] = val;
                    }
                }
                else
                {
                    Logger.Warn(@"Available trend values list was empty.");
                }
            }

            // Configurations with no matching available line are dropped below, so lines missing
            // from a data source do not appear in the plot or its legend.
            IEnumerable<TrendLineConfiguration> trendLineConfigs = cfgModel.GetLineConfigurations(tabInfo.TabId,
                                                                                                  wantedSources,
                                                                                                  true);
            IEnumerable<(ITrendLine ValueInfo, TrendLineConfiguration ValueConfig)> valuesOfInterest = trendLineConfigs
                .Where(config => trendLines.ContainsKey(config.CombinedId))
                .Select(config => (trendLines[config.CombinedId], config))
                .ToList();
            // A materialized list is returned, so callers are not affected by later changes to the
            // available-values map.
            return valuesOfInterest;
        }

        /// <summary>
        /// Finds the available line for one configuration with a linear, ordinal ValueId search; it
        /// returns null when the configuration, its source or its value is missing.
        /// </summary>
        private ITrendLine GetTrendLineInfo(TrendLineConfiguration associatedConfiguration)
        {
            if (associatedConfiguration is null)
            {
                return null;
            }

            string sourceId = associatedConfiguration.SourceId;
            string valueId = associatedConfiguration.ValueId;

            lock (_AvailableValuesPerSourceLock)
            {
                return
                    _AvailableValuesPerSource.TryGetValue(sourceId, out IReadOnlyList<ITrendLine> available)
                        ? available.FirstOrDefault(x => x.ValueId == valueId)
                        : null;
            }
        }

        /// <exception cref="ArgumentException"></exception>
        private async Task<bool> LoadStatisticTabsAsync()
    {
        // Rebuilds the tab view models from the configuration model, swaps them into the
        // collection, destroys the old ones, creates the new ones and restores the selection; it
        // returns false only when the configuration or the tab list is missing.
        Logger.Debug(@"LoadStatisticTabsAsync");
        if (_TrendSystemHandle.ConfigurationModel is null)
        {
            Logger.Error(@"Trend tab configuration model was null.");
            return false;
        }

        // A null tab list counts as failure, while an empty list succeeds with no tabs.
        IEnumerable<TrendTabInfo> tabConfigurations = _TrendSystemHandle.ConfigurationModel.GetTabInfos();
        if (tabConfigurations is null)
        {
            Logger.Error(@"Failed to fetch trend tab configurations.");
            return false;
        }

        // Create tab view models. This does not include starting update
        // timers etc. That has to be done manually after this method!
        List<TrendStatisticTabViewModel> viewModels = tabConfigurations.Select(tabConfig => new TrendStatisticTabViewModel(_OxyPlotWrapper,
                                                                                                                           NavigationController,
                                                                                                                           BusyController,
                                                                                                                           _TrendSystemHandle.ConfigurationModel,
                                                                                                                           tabConfig.TabId,
                                                                                                                           _TrendSystemHandle.LoaderService)).ToList();

        // The old view models are captured under the same lock that swaps in the new ones, so
        // nothing is lost between reading and replacing.
        List<TrendStatisticTabViewModel> oldViewModels;
        lock (_StatisticTabViewModelsLock)
        {
            // Copy list. Otherwise doesn't work because you wanna check elements been removed.
            oldViewModels = StatisticTabViewModels.ToList();
            // ReplaceRange swaps the whole content in one step; the collection is synchronized
            // with WPF, so the binding engine reads it under this lock.
            StatisticTabViewModels.ReplaceRange(viewModels);
        }

        // Old tabs are suspended and destroyed after the swap, outside the lock, because these
        // awaits can take time.
        foreach (TrendStatisticTabViewModel tmpVm in oldViewModels)
        {
            await tmpVm.OnSuspendAsync().ConfigureAwait(false);
            await tmpVm.OnDestroyAsync().ConfigureAwait(false);
        }

        // Each new tab is created one after another before any of them is selected.
        foreach (TrendStatisticTabViewModel tmpVm in viewModels)
        {
            await tmpVm.OnCreateAsync().ConfigureAwait(false);
        }

        // Setup default selected start index
        TrendTabInfo selectedTabConfiguration = _SelectedTabInfo;
        // The previously selected tab is kept by id when it still exists; otherwise the first tab
        // is selected.
        TrendStatisticTabViewModel newSelectedTab  = viewModels.FirstOrDefault(x => x.TabId == selectedTabConfiguration?.TabId);
        // During OnCreateAsync the selection subject does not exist yet, so this assignment takes
        // the synchronous path of the setter.
        SelectedStatisticTab = newSelectedTab ?? viewModels.FirstOrDefault();
        if (SelectedStatisticTab is null)
        {
            Logger.Warn(@"LoadStatisticTabsAsync: Selected statistic tab was null!");
        }
        // Returns true even with zero tabs; the warning above is the only sign of that case.
        return true;
    }

        /// <summary>
        /// Implementation of updating selected tab functionality.
        /// </summary>
        /// <param name="changes">Old state -> new state</param>
        private void OnSelectedStatisticTabChanged(SelectedTabChangeInfo changes)
        {
            // Runs on a thread-pool scheduler via the reactive subscription. It stores the old
            // tab's Y range, switches the tab info and axis, suspends the old tab and resumes the
            // new one in parallel, and rebuilds plotted lines and subscriptions with wrapper
            // events disabled.
            TrendStatisticTabViewModel oldSelectedTab;
            TrendStatisticTabViewModel newSelectedTab;
            try
            {
                oldSelectedTab = changes.OldSelectedTabViewModel;
                newSelectedTab = changes.NewSelectedTabViewModel;

                // The subject forwards every assignment, so a selection that changes and changes
                // back can deliver the same tab twice.
                if (ReferenceEquals(oldSelectedTab, newSelectedTab))
                {
                    return;
                }

                Logger.Debug(_TrendSystemHandle.PrimarySourceId + @": OnSelectedStatisticTabChanged -> " + newSelectedTab?.TabName);

                // Store latest/current chart configuration (is done before setting _SelectedTabInfo because it
                // is a local variable and not the active/new tab info)
                if (oldSelectedTab is not null)
                {
                    // The Y range is read now, while the axis still shows the old tab, and saved
                    // on a background task so the switch does not wait on the configuration model.
                    _OxyPlotWrapper.GetVerticalAxisRange(out double yAxisLow, out double yAxisHigh);
                    int oldTabId = oldSelectedTab.TabId;
                    Task.Run(() =>
                    {
                        _TrendSystemHandle.ConfigurationModel.SetVerticalRange(oldTabId, yAxisLow, yAxisHigh);
                    }).FireAndForgetSafeAsync(this);
                }

                // Looked up fresh from the configuration model by id, so it carries the tab's
                // stored Y range and multi-source flag.
                _SelectedTabInfo = newSelectedTab?.TabId is { } selectedTabId
                    ? _TrendSystemHandle.ConfigurationModel.GetTabInfo(selectedTabId)
                    : null;

                if (_TrendSystemHandle?.ConfigurationModel != null)
                {
                    _TrendSystemHandle.ConfigurationModel.SelectedTabId = _SelectedTabInfo?.TabId;
                }

                // The old tab's suspension starts but is only awaited at the end, together with
                // the new tab's resume.
                Task cleanupTask = oldSelectedTab?.OnSuspendAsync() ?? Task.CompletedTask;

                // turn off events
                _OxyPlotWrapper.EnableOxyplotModelEvents(false);

                if (_SelectedTabInfo != null)
                {
                    _OxyPlotWrapper.SetVerticalAxisRange(_SelectedTabInfo.YAxisLow, _SelectedTabInfo.YAxisHigh);
                }

                // A null new tab, meaning the collection is empty, resumes nothing; the line
                // rebuild below then clears the plot.
                Task resumeTask = Task.CompletedTask;
                if (newSelectedTab is not null)
                {
                    // The new tab's resume and search filter run on the thread pool while the plot
                    // is reconfigured on this thread.
                    resumeTask = Task.Run(async () =>
                    {
                        await newSelectedTab.OnResumeAsync().ConfigureAwait(false);
                        await FilterBySearchTermAsync(newSelectedTab, TrendLineSearchTerm).ConfigureAwait(false);
                    });
                }

                // Reconfigure trend lines to request the correct values
                UpdateConfiguredTrendlinesAndSubscription(_SelectedTabInfo, true);

                // Wait for all running methods to finish
                Task.WhenAll(cleanupTask, resumeTask).GetAwaiter().GetResult();

                // turn on events
                _OxyPlotWrapper.EnableOxyplotModelEvents(true);
            }
            catch (Exception ex)
            {
                // Exceptions are handled here so none escape the reactive callback; wrapper events
                // stay disabled in this case because the enabling call above is skipped.
                HandleErrorAsync(ex).FireAndForgetSafeAsync(this);
            }
        }

        #region Periodic Update/Request Timer

        /// <summary>
        /// Timer tick. While the user interacts with the plot, it only refreshes plot boundaries
        /// and requests data for the plot's own range. Otherwise it moves the plot to the
        /// configured range, auto-pausing imported trends at their end, and requests data for that
        /// range.
        /// </summary>
        private void AutoPanAndDataRequestTimerOnElapsed(object a)
        {
            // Dispose can leave one final immediate tick; this guard ends it.
            if (_IsDisposed)
            {
                return;
            }

            // During interaction the visible range is not moved, so the view does not fight the
            // user's pan or zoom.
            if (IsUserInteractingWithPlotView)
            {
                TimeStampRange totalAvailableRange = _TrendSystemHandle.LoaderService.AvailableRange;
                // NULL_RANGE means the loader has no data yet, so there is nothing to bound or
                // request.
                if (totalAvailableRange == TimeStampRange.NULL_RANGE)
                {
                    return;
                }
                _OxyPlotWrapper.UpdateHorizontalRangeBoundaries(totalAvailableRange, _IsConnection);
                _TrendSystemHandle.LoaderService.RequestData(_OxyPlotWrapper.GetHorizontalRange());
                return;
            }

            // Update to most recent data
            TimeStampRange curRange = _TabsConfigurationModel.HorizontalRangeConfig.GetCurrentRange();
            // Without a configured range there is nothing to pan to, and the tick does nothing.
            if (curRange == TimeStampRange.NULL_RANGE)
            {
                return;
            }
            TimeStampRange totalAvailableRangeForNonInteraction = _TrendSystemHandle.LoaderService.AvailableRange;
            if (totalAvailableRangeForNonInteraction == TimeStampRange.NULL_RANGE)
            {
                return;
            }

            // Automatically pause imported trends when the current
            // displayed range hits the end of the imported data/file
            if (!_IsConnection && IsTrendResuming && curRange.End >= totalAvailableRangeForNonInteraction.End)
            {
                Logger.Debug(@"[TrendSystemSubContentViewModel.AutoPanAndDataRequestTimerOnElapsed] End of imported file reached. Pausing trend.");
                curRange.Add(totalAvailableRangeForNonInteraction.End.Subtract(curRange.End));
                _TrendSystemHandle.LoaderService.Pause();
            }

            // Boundaries are refreshed before the visible range is set, and the data request
            // covers exactly the range now shown.
            _OxyPlotWrapper.UpdateHorizontalRangeBoundaries(totalAvailableRangeForNonInteraction, _IsConnection);
            _OxyPlotWrapper.UpdateHorizontalRangeVisible(curRange);
            _TrendSystemHandle.LoaderService.RequestData(curRange);
        }


        /// <summary>
        /// Dialog values are in seconds; for example, UpdateInterval 5 becomes a 5000 ms timer
        /// period, and the timer ticks once at once.
        /// </summary>
        private void HandleUpdateIntervalChange(IntervalConfigurationDialogViewModel intervalConfigurationDialog)
        {
            // User gave new refresh interval settings for trends. Update the timer!
            TimeSpan updateInterval = TimeSpan.FromSeconds(intervalConfigurationDialog.UpdateInterval);
            // Stored on the handle so UpdateTimerAndServiceThreadMode uses the new interval on
            // later resumes and suspends.
            _TrendSystemHandle.RefreshInterval = updateInterval;
            _AutoPanAndDataRequestTimer?.Change(TimeSpan.Zero, updateInterval);


            // Notify model about changes
            TimeSpan requestInterval = TimeSpan.FromSeconds(intervalConfigurationDialog.RequestInterval);
            // The request interval goes to the trend model, which is shared across views.
            _TrendModel.RequestInterval = requestInterval;
        }



        #endregion

        /// <summary>
        /// Tracker statistics go only to the selected tab; when the tracker has no statistics, the
        /// tab's tracker values are reset.
        /// </summary>
        private void OnTrackerStatisticsChanged(object sender, TrackerStatisticsChangedEventArgs eventArgs)
        {
            if (eventArgs.TrackerStatisticsAvailable)
            {
                SelectedStatisticTab?.SetStatisticsForTrackerPosition(eventArgs.Statistics);
            }
            else
            {
                SelectedStatisticTab?.ResetStatisticsForTrackerPosition();
            }
        }

        /// <summary>
        /// AggressiveOptimization makes the JIT compile this method fully optimized at once, since
        /// it runs on every data delivery.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void UpdateOverallStatistics(TrendDataEventArgs eventArgs)
        {
            // Early abort if there are no statistics
            if (eventArgs?.OverallStatistics is null || eventArgs.OverallStatistics.Count == 0)
            {
                return;
            }


            // Statistics arrive per source and per value and are matched to line view models of
            // the selected tab by the "sourceId:valueId" combined id.
            foreach ((string sourceId, TrendValueStatistics trendValueStatistics) in eventArgs.OverallStatistics)
            {
                foreach (TrendValueStatisticItem itm in trendValueStatistics.ValueStatistics)
                {
                    string combinedId = sourceId + @":" + itm.ValueId;
                    // Values without a line in the selected tab, or no selected tab at all, are
                    // skipped.
                    TrendLineStatisticViewModel lineVm = SelectedStatisticTab?.GetStatisticViewModelForTrendline(combinedId);
                    if (lineVm is null)
                    {
                        continue;
                    }

                    lineVm.UpdateStatistics(itm);
                }
            }
        }


        /// <summary>
        /// Visible-range averages arrive already keyed by combined id and are pushed into the
        /// matching line view models of the selected tab.
        /// </summary>
        private void OnVisibleRangeStatisticsChanged(object sender, VisibleRangeStatisticsChangedEventArgs eventArgs)
        {
            if (eventArgs is null || eventArgs.VisibleAverage.Count == 0)
            {
                return;
            }

            foreach ((string combinedId, double? average) in eventArgs.VisibleAverage)
            {
                TrendLineStatisticViewModel lineVm = SelectedStatisticTab?.GetStatisticViewModelForTrendline(combinedId);
                if (lineVm is null)
                {
                    continue;
                }
                lineVm.UpdateVisibleAverage(average);
            }
        }

        /// <summary>
        /// Saves the range the user panned or zoomed to into the configuration as an override, so
        /// the timer keeps that range once interaction ends, and requests data for it.
        /// </summary>
        private void OnVisiblePlotRangeChanged(object sender, VisiblePlotRangeChangedEventArgs e)
        {
            // We only care about changes resulting from direct
            // user interaction with the plot, not by timer.
            if (!IsUserInteractingWithPlotView)
            {
                return;
            }

            TimeStampRange visibleRange = e.VisiblePlotRange;
            if (visibleRange == TimeStampRange.NULL_RANGE)
            {
                return;
            }

            // Notify the horizontal range config of range changes
            _TabsConfigurationModel.HorizontalRangeConfig.OverrideCurrentRange(visibleRange);

            // Request new data
            _TrendSystemHandle.LoaderService.RequestData(visibleRange);
        }

        /// <summary>
        /// Builds the source list for the export dialog: live or imported sources matching this
        /// tab, with the tab's own source first, narrowed to sources that have a constant id and at
        /// least one line in the selected tab.
        /// </summary>
        private IReadOnlyList<AbstractDataSourceInfo> GetExportSources()
        {
            IDataSourceManager manager = SimpleIoc.Default.GetInstance<IDataSourceManager>();

            List<AbstractDataSourceInfo> sources = _IsConnection
                ? new List<AbstractDataSourceInfo>(manager.GetLiveDataSourceInfos())
                : new List<AbstractDataSourceInfo>(manager.GetImportedDataSourceInfos());

            // Always add current source first to select it by default
            AbstractDataSourceInfo current = sources.Find(x => x.SourceId.Equals(TabSourceInfo.SourceId, StringComparison.Ordinal));
            // The tab's own source is moved to index 0 so the dialog selects it by default.
            sources.Remove(current);
            sources.Insert(0, current);

            // Only include sources that contain selected values
            var tabConfig = _SelectedTabInfo;
            // These are constant source ids, because the available-values map is keyed by them;
            // the filter below therefore maps each source to its constant id before comparing.
            var allSelectedSourceIds = tabConfig is null
                ? new List<string>(0)
                : GetValueConfigurationsOfInterest(tabConfig).Select(x => x.ValueInfo.SourceId).Distinct().ToList();

            // Example: sources S1, S2, S3 with constant ids C1, C2 and none, and selected lines
            // only from C1, leave just S1.
            sources.RemoveAll(x =>
            {
                string constantId =  _TrendModel.GetConstantSourceId(x.SourceId);
                if (string.IsNullOrWhiteSpace(constantId))
                {
                    return true;
                }
                return !allSelectedSourceIds.Contains(constantId);
            });

            return sources;
        }

        /// <summary>
        /// Imported sources return their stored header, which may be null. Other sources prompt the
        /// user through a dialog, and cancelling that prompt throws OperationCanceledException,
        /// which the export command catches.
        /// </summary>
        private async Task<FileHeader> GetFileHeaderInformationAsync()
        {
            // Try to get information directly from the source datasource
            // which should most closely reflect the current displayed csv as close as possible
            // this works because we exported ourself and know the contents of the header already.
            if (TabSourceInfo is ImportedDataSourceInfo dataSourceInfo)
            {
                return dataSourceInfo.FileHeader;
            }

            // If not, get information via dialog prompt ...
            return await ProtocolMetaDataHelper.GetFileHeaderAsync(TabSourceInfo.SourceId, FileType.TrendRecording, false)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Runs one export under a progress handle that is registered with the progress reporter.
        /// Thrown exceptions become a failed ExportResult, and the handle is disposed whatever the
        /// outcome.
        /// </summary>
        private async Task ExportTrendAsync(ExportSettings settings)
        {
            // Configure progress handling dialog
            BackgroundTaskProgressHandle backgroundTaskHandle = new BackgroundTaskProgressHandle();

            try
            {
                ViewLocalizationManager localization = ViewLocalizationManager.Instance;

                ExportResult result;

                try
                {
                    // Add handle to current handles
                    SimpleIoc
                        .Default
                        .GetInstance<IBackgroundTaskProgressReporter>()
                        .ObserveHandle(backgroundTaskHandle);

                    // Start export and monitor progress
                    backgroundTaskHandle.SetIsRunning(new Notification(
                        localization.NOTIFY_EXPORT_STARTED,
                        string.Empty,
                        Notification.Type.Snackbar,
                        Severity.Info));

                    // Progress updates from the model go straight to the handle, which the
                    // reporter observes.
                    result = await _TrendModel.ExportTrendAsync(
                            settings,
                            _TrendSystemHandle.ConfigurationModel,
                            backgroundTaskHandle.OnProgressUpdateReceived)
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Turning exceptions into a result means the failure dialog below also covers
                    // unexpected errors.
                    result = ExportResult.FromException(ex);
                }

                // Handle export state
                if (!result.WasSuccessful)
                {
                    // A cancelled export is still shown as a failure dialog, but with Info
                    // severity instead of Error.
                    backgroundTaskHandle.SetIsFailed(new Notification(
                        localization.TXT_DIAG_EXPORT_ERR_TITLE,
                        localization.GetLocalizedErrorMessage(result.ResultCode),
                        Notification.Type.Dialog,
                        result.ResultCode == ExportResultCode.Cancelled ? Severity.Info : Severity.Error));
                }
                else
                {
                    backgroundTaskHandle.SetIsFinished(new Notification(
                        localization.NOTIFY_EXPORT_FINISHED,
                        string.Empty,
                        Notification.Type.Snackbar,
                        Severity.Info));
                }
            }
            finally
            {
                // Whatever happens, remove/dispose handle handling
                backgroundTaskHandle?.Dispose();
            }
        }

        /// <summary>
        /// Collects visible trend lines for every available source of the same type as this tab,
        /// keyed by constant id. It publishes the map and pushes it to each tab view model;
        /// cancellation or disposal ends it quietly, and the loading flag is always reset.
        /// </summary>
        private async Task LoadAvailableValuesAsync(CancellationToken cancellationToken)
        {
            try
            {
                IsLoadingAvailableValues = true;
                DataSourceType sourceType = TabSourceInfo.SourceType;
                List<AbstractDataSourceInfo> liveSources = _TrendModel.AvailableSources
                    .Where(x => x.SourceType == sourceType)
                    .ToList();

                // If two sources map to the same constant id, Add throws ArgumentException, which
                // is not caught here.
                var result = new Dictionary<string, IReadOnlyList<ITrendLine>>(liveSources.Count);
                foreach (AbstractDataSourceInfo liveSource in liveSources)
                {
                    string sourceId = liveSource.SourceId;
                    string constantId = _TrendModel.GetConstantSourceId(sourceId);
                    // Sources without a constant id are skipped, so their lines are never offered.
                    if (string.IsNullOrWhiteSpace(constantId))
                    {
                        Logger.Warn(@"Did not find mapped constant ID for trend data source.");
                        continue;
                    }

                    // Cancellation is checked once per source; a cancelled load leaves the
                    // previous map in place.
                    cancellationToken.ThrowIfCancellationRequested();
                    result.Add(constantId, _TrendModel.GetTrendLines(constantId, TrendLineFilter.OnlyVisible));
                }

                lock (_AvailableValuesPerSourceLock)
                {
                    // The whole dictionary is swapped, so snapshots held by other readers remain
                    // valid.
                    _AvailableValuesPerSource = result;
                }

                List<TrendStatisticTabViewModel> viewModels;
                lock (_StatisticTabViewModelsLock)
                {
                    // Tabs are copied under their lock and updated outside it, one after another.
                    viewModels = StatisticTabViewModels.ToList();
                }

                foreach (TrendStatisticTabViewModel viewModel in viewModels)
                {
                    await viewModel.UpdateAvailableValuesAsync(result, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            finally
            {
                IsLoadingAvailableValues = false;
            }
        }

        /// <summary>
        /// Marks the available values dirty. The load runs now only while resumed or when forced;
        /// otherwise it waits for the next OnResumeAsync.
        /// </summary>
        private async Task TriggerReloadOfAvailableValuesAsync(bool doForce = false)
        {
            _IsDirty = true;
            if (_IsResuming | doForce)
            {
                await Task.Run(async () =>
                {
                    CancellationToken token;
                    try
                    {
                        // Reading Token throws once the source is disposed; the fallback token is
                        // never used then, because _IsDisposed is already true and the check below
                        // returns.
                        token = _CancellationTokenSource.Token;
                    }
                    catch (ObjectDisposedException)
                    {
                        token = CancellationToken.None;
                    }
                    // _IsDirty being false here means another load finished in the meantime, so
                    // this one is skipped.
                    if (_IsDisposed || !_IsDirty || token.IsCancellationRequested)
                    {
                        return;
                    }
                    await LoadAvailableValuesAsync(token).ConfigureAwait(false);
                    _IsDirty = false;
                }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A removed source of the same type always triggers a reload. For a resumed multi-source
        /// tab, the plotted lines are also rebuilt, because that tab shows every source.
        /// </summary>
        private void TrendModel_OnDataSourceRemove(object sender, DataSourceRemoveEventArgs e)
        {
            if (_IsDisposed)
            {
                return;
            }

            DataSourceType sourceType = TabSourceInfo.SourceType;
            // Events for other source types, or without source info, do not affect this view.
            if (e?.SourceInfo?.SourceType is null || sourceType != e.SourceInfo.SourceType)
            {
                return;
            }

            TrendTabInfo tabConfig = _SelectedTabInfo;
            if (_IsResuming && tabConfig?.IsMultiSourceEnabled == true)
            {
                Task.Run(async () =>
                {
                    await TriggerReloadOfAvailableValuesAsync().ConfigureAwait(true);
                    tabConfig = _SelectedTabInfo;
                    // State is checked again after the await, because a suspend, dispose or tab
                    // switch may have happened meanwhile.
                    if (_IsDisposed || !_IsResuming || tabConfig?.IsMultiSourceEnabled != true)
                    {
                        return;
                    }
                    UpdateConfiguredTrendlinesAndSubscription(tabConfig, false);
                }).FireAndForgetSafeAsync(this);
            }
            else
            {
                TriggerReloadOfAvailableValuesAsync().FireAndForgetSafeAsync(this);
            }
        }

        /// <summary>
        /// Changed values of a same-type source trigger a reload and, while resumed, a rebuild.
        /// With no tab selected, the rebuild clears the plot and detaches the loader observer.
        /// </summary>
        private void TrendModel_OnAvailableValuesChanged(object sender, AvailableValuesChangedEventArgs args)
        {
            if (_IsDisposed)
            {
                return;
            }

            DataSourceType sourceType = TabSourceInfo.SourceType;
            if (args?.SourceInfo?.SourceType is null || sourceType != args.SourceInfo.SourceType)
            {
                return;
            }

            Task.Run(async () =>
            {
                await TriggerReloadOfAvailableValuesAsync().ConfigureAwait(false);
                TrendTabInfo tabConfig = _SelectedTabInfo;
                if (_IsResuming)
                {
                    UpdateConfiguredTrendlinesAndSubscription(tabConfig, false);
                }
            }).FireAndForgetSafeAsync(this);
        }

        /// <summary>
        /// A new same-type source triggers a reload; lines are rebuilt only for a resumed
        /// multi-source tab, since other tabs show only the primary source.
        /// </summary>
        private void TrendModel_OnDataSourceAdded(object sender, DataSourceAddedEventArgs e)
        {
            if (_IsDisposed)
            {
                return;
            }

            DataSourceType sourceType = TabSourceInfo.SourceType;
            if (e?.SourceInfo?.SourceType is null || sourceType != e.SourceInfo.SourceType)
            {
                return;
            }

            Task.Run(async () =>
            {
                await TriggerReloadOfAvailableValuesAsync().ConfigureAwait(false);
                TrendTabInfo tabConfig = _SelectedTabInfo;
                if (!_IsDisposed && _IsResuming && tabConfig?.IsMultiSourceEnabled == true)
                {
                    UpdateConfiguredTrendlinesAndSubscription(tabConfig, false);
                }
            }).FireAndForgetSafeAsync(this);
        }
    

        /// <summary>
        /// Runs the tab's name filter on the thread pool; a null tab gives a completed task.
        /// </summary>
        private static Task FilterBySearchTermAsync(TrendStatisticTabViewModel target, string term)
        {
            if (target is null)
            {
                return Task.CompletedTask;
            }
            return Task.Run(() => { target.FilterTrendlinesByName(term); });
        }

        /// <summary>
        /// Foreground uses normal loader priority and the configured interval. Background uses
        /// below-normal priority and at least 20000 ms; for example, 2 s becomes 20 s while 30 s
        /// stays 30 s. The timer ticks once at once.
        /// </summary>
        private void UpdateTimerAndServiceThreadMode(bool isForeground)
        {
            ThreadPriority priority;
            TimeSpan fetchInterval = _TrendSystemHandle.RefreshInterval;
            if (isForeground)
            {
                priority = ThreadPriority.Normal;
            }
            else
            {
                priority = ThreadPriority.BelowNormal;
                if (fetchInterval.TotalMilliseconds < REFRESH_INTERVAL_BACKGROUND_MIN_MS)
                {
                    fetchInterval = TimeSpan.FromMilliseconds(REFRESH_INTERVAL_BACKGROUND_MIN_MS);
                }
            }

            try
            {
                // Errors, for example a timer that is already disposed, are logged rather than
                // thrown to the lifecycle caller.
                _TrendSystemHandle?.LoaderService?.SetServiceThreadPriority(priority);
                _AutoPanAndDataRequestTimer?.Change(TimeSpan.Zero, fetchInterval);
            }
            catch (Exception ex)
            {
                Logger.Error(@"[TrendSystemSubContentViewModel.UpdateTimerAndServiceThreadMode]", ex);
            }
        }

        /// <summary>
        /// Event handler for the connection clock; it reads the time difference again through the
        /// manager and ignores connections that no longer exist.
        /// </summary>
        private void UpdateTimeDifference()
        {
            IBoilerConnection connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(TabSourceInfo.SourceId);
            if (connection == null)
            {
                return;
            }

            TimeDifference = connection.ConnectionInfo.TimeDifference;
        }

        #endregion

        #region Commands

        private IAsyncCommand _OpenAddStatisticTabDialogCommand;

        public IAsyncCommand OpenAddStatisticTabDialogCommand
        {
            get
            {
                // The tab is only added to the configuration model; the view model for it is
                // created and selected in OnTrendConfigurationTabCollectionChanged when the model
                // raises its tab-changed event.
                return _OpenAddStatisticTabDialogCommand ?? (_OpenAddStatisticTabDialogCommand = new AsyncCommand(async () =>
                    {
                        AddStatisticTabDialogViewModel dialogViewModel = new AddStatisticTabDialogViewModel();

                        // only add if everything finished correctly
                        if (await DialogController.ShowDialogAsync(dialogViewModel).ConfigureAwait(true) ==
                            DialogResult.OK && dialogViewModel.AllFieldsValid)
                        {
                            string newTabName = dialogViewModel.Name;
                            await Task.Run(() =>
                            {
                                _TrendSystemHandle.ConfigurationModel.AddNewTab(newTabName,
                                                                                TrendTabInfo.TabCategory.UserDefined,
                                                                                true);
                            }).ConfigureAwait(true);
                        }
                    },
                    this));
            }
        }

        private IAsyncCommand _SwitchTrendlinesPanelVisibilityCommand;

        public IAsyncCommand SwitchTrendlinesPanelVisibilityCommand
        {
            get
            {
                if (_SwitchTrendlinesPanelVisibilityCommand is not null)
                {
                    return _SwitchTrendlinesPanelVisibilityCommand;
                }

                // Only flips the panel flag; the state is saved to the bundle at the next suspend.
                _SwitchTrendlinesPanelVisibilityCommand = new AsyncCommand(() =>
                    {
                        IsTrendlinesPanelCollapsed = !IsTrendlinesPanelCollapsed;
                    }, this);

                return _SwitchTrendlinesPanelVisibilityCommand;
            }
        }

        private IAsyncCommand _SwitchResumeCommand;

        public IAsyncCommand SwitchResumeCommand
        {
            get
            {
                if (_SwitchResumeCommand is not null)
                {
                    return _SwitchResumeCommand;
                }

                // IsTrendResuming is not set here; it changes when the loader reports its state
                // through OnTrendStateChanged.
                _SwitchResumeCommand = new AsyncCommand(() =>
                {
                    if (IsTrendResuming)
                    {
                        _TrendSystemHandle.LoaderService.Pause();
                    }
                    else
                    {
                        _TrendSystemHandle.LoaderService.Resume();
                    }
                },
                this);
                return _SwitchResumeCommand;
            }
        }

        private IAsyncCommand _JumpToLiveValueCommand;

        public IAsyncCommand JumpToLiveValueCommand
        {
            get
            {
                if (_JumpToLiveValueCommand is not null)
                {
                    return _JumpToLiveValueCommand;
                }

                // Keeps the current window length and ends it at the newest available data.
                // Example: a 10:00–10:15 view with data up to 12:00 becomes 11:45–12:00.
                _JumpToLiveValueCommand = new AsyncCommand(() =>
                {
                    TimeStampRange currentViewRange = _TabsConfigurationModel.HorizontalRangeConfig.GetCurrentRange();
                    if (currentViewRange == TimeStampRange.NULL_RANGE)
                    {
                        return;
                    }
                    TimeSpan duration = currentViewRange.TotalTimeSpan;
                    DateTime toDateTime = AvailableTrendRange.End;
                    TimeStampRange newRange = new TimeStampRange(toDateTime.Subtract(duration), toDateTime);
                    _TabsConfigurationModel.HorizontalRangeConfig.OverrideCurrentRange(newRange);
                    _OxyPlotWrapper.UpdateHorizontalRangeVisible(newRange);
                },
                this);
                return _JumpToLiveValueCommand;
            }
        }

        private IAsyncCommand _OpenJumpToTimestampDialogCommand;

        public IAsyncCommand OpenJumpToTimestampDialogCommand
        {
            get
            {
                // Centers the current window length on the chosen date and time, moves it inside
                // the available range when it lies outside, and then clamps its ends to that
                // range.
                return _OpenJumpToTimestampDialogCommand ?? (_OpenJumpToTimestampDialogCommand = new AsyncCommand(async () =>
                    {
                        JumpToTimestampDialogViewModel dialogViewModel = new JumpToTimestampDialogViewModel(AvailableTrendRange);
                        if (await DialogController.ShowDialogAsync(dialogViewModel).ConfigureAwait(true) != DialogResult.OK)
                        {
                            return;
                        }

                        // Dates before the Unix epoch are ignored, leaving the view unchanged.
                        if (dialogViewModel.SelectedDate < DateTime.UnixEpoch)
                        {
                            return;
                        }

                        // Merge right side of the classical PickersView together into one DateTime instance
                        DateTime newEndDt = new DateTime(dialogViewModel.SelectedDate.Year, dialogViewModel.SelectedDate.Month, dialogViewModel.SelectedDate.Day, dialogViewModel.SelectedTime.Hour,
                           dialogViewModel.SelectedTime.Minute,
                           dialogViewModel.SelectedTime.Second);

                        // Falls back to the plot's own range when the configuration has none yet.
                        TimeStampRange currentViewRange = _TabsConfigurationModel.HorizontalRangeConfig.GetCurrentRange();
                        if (currentViewRange == TimeStampRange.NULL_RANGE)
                        {
                            // Jump to timestamp might have gotten executed before the initial update of the configuration
                            // timestamp in the oxyplot wrapper, but that should have set the config value already.
                            currentViewRange = _OxyPlotWrapper.GetHorizontalRange();
                        }

                        // Make new profile in the middle of the old one
                        double durationMs = currentViewRange.TotalTimeSpan.TotalMilliseconds;
                        // Example: a 10-minute view and a chosen time of 14:00 give 13:55–14:05.
                        TimeStampRange newRange = new TimeStampRange(newEndDt.Subtract(TimeSpan.FromMilliseconds(durationMs / 2)),
                                                  newEndDt.Add(TimeSpan.FromMilliseconds(durationMs / 2)));

                        // Jump to beginning or end if we are out of bounds
                        if (!AvailableTrendRange.Overlaps(newRange))
                        {
                            // A window completely after the data becomes the last full window, and
                            // one completely before it becomes the first full window.
                            newRange = newRange.StartMs > AvailableTrendRange.EndMs
                                ? new TimeStampRange(AvailableTrendRange.End.Subtract(TimeSpan.FromMilliseconds(durationMs)),
                                    AvailableTrendRange.End)
                                : new TimeStampRange(AvailableTrendRange.Start, AvailableTrendRange.Start.Add(TimeSpan.FromMilliseconds(durationMs)));
                        }

                        // Corrections, if still necessary
                        if (newRange.EndMs > AvailableTrendRange.EndMs)
                        {
                            // Clamping can shorten the window. Example: data 08:00–14:02 and
                            // window 13:55–14:05 end as 13:55–14:02.
                            newRange.EndMs = AvailableTrendRange.EndMs;
                        }

                        if (newRange.StartMs < AvailableTrendRange.StartMs)
                        {
                            newRange.StartMs = AvailableTrendRange.StartMs;
                        }

                        // Update the trend configuration
                        _TabsConfigurationModel.HorizontalRangeConfig.OverrideCurrentRange(newRange);
                        _OxyPlotWrapper.UpdateHorizontalRangeVisible(newRange);
                    },
                    this));
            }
        }

        private IAsyncCommand _OpenIntervalConfigurationDialogCommand;

        public IAsyncCommand OpenIntervalConfigurationDialogCommand
        {
            get
            {
                // Offers both intervals, in seconds. The request interval is editable only for
                // live connections whose controller type is Ltc3200, Sps4000 or Unknown; imported
                // sources never get it.
                return _OpenIntervalConfigurationDialogCommand ?? (_OpenIntervalConfigurationDialogCommand = new AsyncCommand(async () =>
                    {
                        bool isConfigurableController = false;
                        if (TabSourceInfo is LiveDataSourceInfo c)
                        {
                            // Try loading the appropriate datasource
                            IBoilerConnection connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(c.SourceId);
                            BoilerControllerType? controllerType = connection?.ConnectionInfo.ControllerType;

                            isConfigurableController = controllerType == BoilerControllerType.Ltc3200 ||
                                                       controllerType == BoilerControllerType.Sps4000 ||
                                                       controllerType == BoilerControllerType.Unknown;
                        }

                        IntervalConfigurationDialogViewModel dialogViewModel = new IntervalConfigurationDialogViewModel
                        {
                            HasRequestInterval = isConfigurableController,
                            RequestInterval = _TrendModel.RequestInterval.TotalSeconds,
                            UpdateInterval = _TrendSystemHandle.RefreshInterval.TotalSeconds
                        };

                        if (await DialogController.ShowDialogAsync(dialogViewModel).ConfigureAwait(true) == DialogResult.OK)
                        {
                            HandleUpdateIntervalChange(dialogViewModel);
                        }
                    },
                    this));
            }
        }

        private IAsyncCommand _RestoreDefaultViewCommand;

        public IAsyncCommand RestoreDefaultViewCommand
        {
            get
            {
                // Restoring defaults goes through the configuration model; any resulting tab
                // changes reach the view through the model events hooked in
                // SubscribeToTabConfigurationModelEvents.
                return _RestoreDefaultViewCommand ?? (_RestoreDefaultViewCommand = new AsyncCommand(() =>
                    {
                        if (!_TrendSystemHandle.ConfigurationModel.RestoreDefaultTabConfigurations())
                        {
                            Logger.Error(@"Failed to restore default tab configurations!");
                        }
                    },
                    this));
            }
        }

        private IAsyncCommand _TrendExportCommand;

        public IAsyncCommand TrendExportCommand
        {
            get
            {
                if (_TrendExportCommand is not null)
                {
                    return _TrendExportCommand;
                }

                // Export flow: build the source list and defaults, show the dialog, add the UI
                // culture and a file header, run the export, then save the last used mode and
                // interval. Cancelling the header prompt aborts before the export starts.
                _TrendExportCommand = new AsyncCommand(async () =>
                    {
                        IReadOnlyList<AbstractDataSourceInfo> sources = GetExportSources();
                        ExportSettings settings = GetExportSettings();
                        ExportConfigurationDialogViewModel dialog = new ExportConfigurationDialogViewModel(settings, sources);
                        if (await DialogController.ShowDialogAsync(dialog).ConfigureAwait(true) != DialogResult.OK)
                        {
                            return;
                        }

                        // Fetch configured settings
                        settings = dialog.ExportSettings;
                        settings.CultureInfo = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings.CultureSettings
                            .UiCulture;

                        try
                        {
                            // OperationCanceledException comes from the header dialog for
                            // non-imported sources.
                            settings.FileHeaderInfo = await GetFileHeaderInformationAsync().ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            // set no file information
                            return;
                        }

                        // Trigger export functionality
                        await ExportTrendAsync(settings).ConfigureAwait(false);

                        // Write back settings
                        try
                        {
                            // Written back after the export whatever its result. The mode mapping
                            // is the reverse of GetExportSettings, and settings errors are only
                            // logged.
                            ISettingsModel settingsModel = SimpleIoc.Default.GetInstance<ISettingsModel>();
                            settingsModel.AppSettings.TrendSystemSettings.LastUsedExportInterval = settings.ExportInterval;
                            settingsModel.AppSettings.TrendSystemSettings.LastUsedExportMode = settings.Mode == ExportSettings.ExportMode.AllAvailableData ? ITrendSystemSettings.ExportMode.AllData : ITrendSystemSettings.ExportMode.CurrentSelection;
                            settingsModel.SaveSettings();
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(@"[TrendExportCommand] Failed to update settings.", ex);
                        }
                    },
                    this);
                return _TrendExportCommand;
            }
        }

        private IAsyncCommand _BackingFieldExportConfigurationCommand;

        /// <summary>
        /// Writes the selected tab's configuration to a user-chosen XML file. The current Y range
        /// is copied into the tab info first, and success or failure is reported through a snackbar
        /// or an error dialog.
        /// </summary>
        public IAsyncCommand ExportConfigurationCommand => _BackingFieldExportConfigurationCommand ??
                                                            (_BackingFieldExportConfigurationCommand =
                                                                new AsyncCommand(
                                                                    async () =>
                                                                    {
                                                                        TrendTabInfo selectedTab = _SelectedTabInfo;
                                                                        string primarySourceID = _TrendSystemHandle.ConfigurationModel.PrimarySourceId;

                                                                        if (selectedTab is null)
                                                                        {
                                                                            Logger.Warn("[ExportConfigurationCommand]" +
                                                                                        " Configuration is currently null.");
                                                                            return;
                                                                        }

                                                                        // Update values of selected tab, in case see OnSelectedStatisticTabChanged
                                                                        _OxyPlotWrapper.GetVerticalAxisRange(out double yAxisLow,
                                                                            out double yAxisHigh);

                                                                        // The tab info object is updated in place, so the
                                                                        // written file contains the Y range currently on
                                                                        // screen.
                                                                        selectedTab.YAxisLow = yAxisLow;
                                                                        selectedTab.YAxisHigh = yAxisHigh;

                                                                        // Show save file dialog
                                                                        var saveFileDialog = new SaveFileDialog
                                                                        {
                                                                            Filter =
                                                                                $@"{ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_XML_FILES} (.xml)|*.xml|{ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_ALL_FILES} (*.*)|*.*",
                                                                            AddExtension = true,
                                                                            CheckPathExists = true,
                                                                            DefaultExt = @".xml",
                                                                            ValidateNames = true
                                                                        };

                                                                        // Create suggested filename (based on standard export dialog)
                                                                        try
                                                                        {
                                                                            // The suggested file name gets "_" plus the tab
                                                                            // name, or plus the category's default name when the
                                                                            // tab has none; if neither exists, no suffix is
                                                                            // added.
                                                                            string tabName = selectedTab.TabName;
                                                                            // Tabname is null or whitespace, check if default name can be used.
                                                                            if (string.IsNullOrWhiteSpace(tabName))
                                                                            {
                                                                                try
                                                                                {
                                                                                    tabName = TrendConfigurationUtil.GetDefaultTabName(selectedTab.Category);
                                                                                }
                                                                                catch (ArgumentException)
                                                                                {
                                                                                    tabName = null;
                                                                                }
                                                                            }

                                                                            if (!string.IsNullOrWhiteSpace(tabName))
                                                                            {
                                                                                tabName = "_" + tabName;
                                                                            }

                                                                            string suggestedFileName = ExportFileNamingUtil.GetSuggestedFileName(
                                                                                TabSourceInfo,
                                                                                ".xml",
                                                                                null,
                                                                                tabName);

                                                                            saveFileDialog.FileName = suggestedFileName;
                                                                        }
                                                                        catch (Exception ex)
                                                                        {
                                                                            // A failed name suggestion is only logged; the
                                                                            // dialog then opens without a suggested name.
                                                                            Logger.Warn(
                                                                                "[ExportConfigurationCommand] An error occurred while trying to set suggested filename.",
                                                                                ex);
                                                                        }

                                                                        // Show dialog
                                                                        if (saveFileDialog.ShowDialogCentered() != DialogResult.OK)
                                                                        {
                                                                            return;
                                                                        }

                                                                        // Handle export
                                                                        string filePath = saveFileDialog.FileName;
                                                                        ExportResult res;
                                                                        try
                                                                        {
                                                                            res = await Task.Run(async () =>
                                                                            {
                                                                                return await _TrendSystemHandle.ConfigurationModel.WriteConfigurationToXmlAsync(_SelectedTabInfo.TabId, filePath, primarySourceID, false)
                                                                                    .ConfigureAwait(false);
                                                                            }).ConfigureAwait(false);
                                                                        }
                                                                        catch (Exception ex)
                                                                        {
                                                                            Logger.Error("[ExportConfigurationCommand] An error occurred while trying to export the trend configuration.", ex);
                                                                            res = ExportResult.FromException(ex);
                                                                        }

                                                                        // A null or failed result opens an error dialog.
                                                                        // Cancelled or null results get the generic message,
                                                                        // other codes a localized message, and any exception
                                                                        // is attached.
                                                                        if (res is null ||
                                                                            !res.WasSuccessful)
                                                                        {
                                                                            IDialogController dialogController =
                                                                                SimpleIoc.Default.GetInstance<
                                                                                    IDialogController>();

                                                                            GenericDialogViewModelBuilder builder =
                                                                                GenericDialogViewModel.FromError(
                                                                                    ViewLocalizationManager.Instance
                                                                                        .DIAG_EXPORT_TREND_CONFIG_ERROR_TITLE,
                                                                                    res is { ResultCode: not ExportResultCode.Cancelled }
                                                                                        ? ViewLocalizationManager.Instance.GetLocalizedErrorMessage(res.ResultCode)
                                                                                        : ViewLocalizationManager
                                                                                            .Instance
                                                                                            .DIAG_EXPORT_TREND_CONFIG_ERROR_MSG
                                                                                );

                                                                            if (res?.Exception is not null)
                                                                            {
                                                                                builder.SetException(res.Exception);
                                                                            }

                                                                            await dialogController
                                                                                .ShowDialogAsync(builder.Build())
                                                                                .ConfigureAwait(false);
                                                                        }
                                                                        else
                                                                        {
                                                                            SimpleIoc.Default.GetInstance<IBackgroundTaskProgressReporter>()
                                                                                .PushSnackbarNotification(ViewLocalizationManager
                                                                                    .Instance
                                                                                    .NOTIFY_EXPORT_TREND_CONFIG_SUCCESS);
                                                                        }
                                                                    },
                                                                    this));

        private IAsyncCommand _BackingFieldImportConfigurationCommand;

        /// <summary>
        /// Loads a tab configuration from a user-chosen XML file in the templates folder under the
        /// user's documents. A null or failed result shows an error dialog, and thrown exceptions
        /// are only logged.
        /// </summary>
        public IAsyncCommand ImportConfigurationCommand => _BackingFieldImportConfigurationCommand ??
                                                           (_BackingFieldImportConfigurationCommand =
                                                               new AsyncCommand(
                                                                   async () =>
                                                                   {
                                                                       // Show open dialog
                                                                       var openFileDialog = new OpenFileDialog
                                                                       {
                                                                           Filter =
                                                                               $@"{ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_XML_FILES} (.xml)|*.xml|{ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_ALL_FILES} (*.*)|*.*",
                                                                           AddExtension = true,
                                                                           CheckFileExists = true,
                                                                           CheckPathExists = true,
                                                                           DefaultExt = @".xml",
                                                                           Multiselect = false,
                                                                           ValidateNames = true,
                                                                           InitialDirectory = Path.Combine(Environment
                                                                                .GetFolderPath(Environment.SpecialFolder.MyDocuments),
                                                                                "Belsavia",
                                                                                ViewLocalizationManager.Instance.TEMPLATE_FOLDER_NAME,
                                                                                ViewLocalizationManager.Instance.TEMPLATE_TREND_FOLDER_NAME)
                                                                       };
                                                                       if (openFileDialog.ShowDialogCentered() !=
                                                                           DialogResult.OK)
                                                                       {
                                                                           return;
                                                                       }

                                                                       // Begin importing an actual file
                                                                       try
                                                                       {
                                                                           string filePath = openFileDialog.FileName;
                                                                           (ImportResult importResult, _) = await Task.Run(async () =>
                                                                           {
                                                                               return await _TrendSystemHandle.ConfigurationModel.LoadFromXmlAsync(filePath)
                                                                                   .ConfigureAwait(false);
                                                                           }).ConfigureAwait(false);
                                                                           if (importResult is null ||
                                                                               !importResult.WasSuccessful)
                                                                           {
                                                                               IDialogController dialogController =
                                                                                   SimpleIoc.Default.GetInstance<
                                                                                       IDialogController>();
                                                                               GenericDialogViewModelBuilder builder =
                                                                                   GenericDialogViewModel.FromError(
                                                                                       ViewLocalizationManager.Instance
                                                                                           .DIAG_IMPORT_TREND_CONFIG_ERROR_TITLE,
                                                                                        (importResult is { ResultCode: not ImportResultCode.Cancelled }
                                                                                           ? ViewLocalizationManager.Instance.GetLocalizedErrorMessage(importResult.ResultCode)
                                                                                           : ViewLocalizationManager
                                                                                               .Instance
                                                                                               .DIAG_IMPORT_TREND_CONFIG_ERROR_MSG)
                                                                                   );
                                                                               if (importResult?.Exception is not null)
                                                                               {
                                                                                   builder.SetException(importResult.Exception);
                                                                               }

                                                                               await dialogController
                                                                                   .ShowDialogAsync(builder.Build())
                                                                                   .ConfigureAwait(false);
                                                                           }
                                                                       }
                                                                       catch (Exception ex)
                                                                       {
                                                                           Logger.Warn(
                                                                               "[ImportConfigurationCommand] Failed to import trend configuration",
                                                                               ex);
                                                                       }
                                                                   },
                                                                   this));

        private IAsyncCommand<string> _SearchCommand;

        public IAsyncCommand<string> SearchCommand
        {
            get
            {
                if (_SearchCommand is not null)
                {
                    return _SearchCommand;
                }

                // The term is stored first so it survives suspend and tab switches, then the
                // selected tab is filtered in the background.
                _SearchCommand = new AsyncCommand<string>(searchTerm =>
                {
                    TrendLineSearchTerm = searchTerm;

                    FilterBySearchTermAsync(SelectedStatisticTab, searchTerm)
                        .FireAndForgetSafeAsync(this);
                }, this);
                return _SearchCommand;
            }
        }

        #endregion
        #region Model to View configuration callbacks

        /// <summary>
        /// Hooks or unhooks the four configuration model events together; when the model is null,
        /// subscribing logs an error and unsubscribing does nothing.
        /// </summary>
        private void SubscribeToTabConfigurationModelEvents(bool subscribe)
        {
            Logger.Debug($@"Subscribe to tab configuration events: {subscribe}");
            if (subscribe)
            {
                if (_TrendSystemHandle?.ConfigurationModel == null)
                {
                    Logger.Error(@"Trend tab configuration model was null while trying to subscribe to events!");
                    return;
                }

                _TrendSystemHandle.ConfigurationModel.OnTrendTabsChanged += OnTrendConfigurationTabCollectionChanged;
                _TrendSystemHandle.ConfigurationModel.OnTrendLineConfigurationChanged += OnTrendConfigurationLineConfigurationChanged;
                _TrendSystemHandle.ConfigurationModel.OnTrendLineConfigurationRangeChanged += OnTrendConfigurationLineConfigurationRangeChanged;
                _TrendSystemHandle.ConfigurationModel.OnMultiSourceFlagToggled += OnTrendConfigurationMultiSourceFlagToggled;
            }
            else
            {
                if (_TrendSystemHandle?.ConfigurationModel != null)
                {
                    _TrendSystemHandle.ConfigurationModel.OnTrendTabsChanged -= OnTrendConfigurationTabCollectionChanged;
                    _TrendSystemHandle.ConfigurationModel.OnTrendLineConfigurationChanged -= OnTrendConfigurationLineConfigurationChanged;
                    _TrendSystemHandle.ConfigurationModel.OnTrendLineConfigurationRangeChanged -= OnTrendConfigurationLineConfigurationRangeChanged;
                    _TrendSystemHandle.ConfigurationModel.OnMultiSourceFlagToggled -= OnTrendConfigurationMultiSourceFlagToggled;
                }
            }
        }

        /// <summary>
        /// Keeps the tab view models in step with tabs added to or removed from the configuration,
        /// ignoring events for another primary source. Added tabs are created, filled with the
        /// current values and selected; removed tabs move the selection first and are torn down in
        /// the background.
        /// </summary>
        private void OnTrendConfigurationTabCollectionChanged(object sender,
            TrendConfigurationTabCollectionChangedEventArgs e)
        {
            if (!e.PrimarySourceId.Equals(_TrendSystemHandle.ConfigurationModel.PrimarySourceId, StringComparison.Ordinal))
            {
                Logger.Error(@"Unexpected primary trend data source mismatch in event callback.");
                return;
            }

            Logger.Info(@"[TrendSystemSubContentViewModel] Tab " + e.TabInfo.TabName + @" " + (e.IsAdded ? @"added" : @"removed"));
            if (e.IsAdded)
            {
                TrendStatisticTabViewModel newVm = new TrendStatisticTabViewModel(_OxyPlotWrapper,
                                                                                  NavigationController,
                                                                                  BusyController,
                                                                                  _TrendSystemHandle.ConfigurationModel,
                                                                                  e.TabInfo.TabId,
                                                                                  _TrendSystemHandle.LoaderService);

                CancellationToken token;
                try
                {
                    // Token throws ObjectDisposedException after Dispose; CancellationToken.None
                    // is used then.
                    token = _CancellationTokenSource?.Token ?? CancellationToken.None;
                }
                catch (ObjectDisposedException)
                {
                    token = CancellationToken.None;
                }

                try
                {
                    // Task.Run with a token that is already cancelled returns a cancelled task
                    // without running the body, so no tab is added after teardown.
                    Task.Run(async () =>
                    {
                        // Init new tab
                        await newVm.OnCreateAsync().ConfigureAwait(false);

                        // Update available values - Important: Do AFTER both OnCreateAsync so that the
                        // trend tab already has its internal configuration set. Leave rest
                        // to the OnCreate call of the taboverview
                        lock (_StatisticTabViewModelsLock)
                        {
                            StatisticTabViewModels.Add(newVm);
                        }

                        Dictionary<string, IReadOnlyList<ITrendLine>> source;
                        lock (_AvailableValuesPerSourceLock)
                        {
                            // Only the reference is copied under the lock; the map is never
                            // mutated after publishing, so the snapshot stays consistent.
                            source = _AvailableValuesPerSource;
                        }

                        await newVm.UpdateAvailableValuesAsync(source, token).ConfigureAwait(false);

                        // This will also fire the selection change and thus required data request & update cycles for
                        // the OxyPlot!
                        SelectedStatisticTab = newVm;
                    }, token).FireAndForgetSafeAsync(this);
                }
                catch (OperationCanceledException)
                {
                    Logger.Debug(@"[OnTrendConfigurationTabCollectionChanged] Operation cancelled.");
                }
                catch (ObjectDisposedException) { }
            }
            else
            {   
                // Check if removed TabInfo is selected TabInfo, if yes switch auto to previous tab to keep UI in a valid state
                TrendStatisticTabViewModel removeTabViewModel = SelectedStatisticTab;
                // When the removed tab is selected, the tab before it becomes selected (or the
                // next one) before it is removed, so the selection never points to a removed tab.
                if (removeTabViewModel?.TabId == e.TabInfo.TabId)
                {
                    lock (_StatisticTabViewModelsLock)
                    {
                        // Example with tabs [T0, T1, T2]: removing selected T1 selects T0, and
                        // removing selected T0 selects T1. If T0 is the only tab, null is assigned
                        // and the setter falls back to T0 itself.
                        int removeIndex = StatisticTabViewModels.IndexOf(removeTabViewModel);

                        SelectedStatisticTab = removeIndex >= 1
                            ? StatisticTabViewModels[removeIndex - 1]  // Select nearest entry to removed on in the list
                            : StatisticTabViewModels.ElementAtOrDefault(1); // Or next entry if the removed was already first
                    }
                }
                else
                {
                    lock (_StatisticTabViewModelsLock)
                    {
                        removeTabViewModel =
                            StatisticTabViewModels.FirstOrDefault(x => x.TabId == e.TabInfo.TabId);
                    }
                }

                if (removeTabViewModel is not null)
                {
                    lock (_StatisticTabViewModelsLock)
                    {
                        // Removal happens under the lock; the view model itself is torn down
                        // outside it, below.
                        StatisticTabViewModels.Remove(removeTabViewModel);
                    }

                    // With the only tab removed, no tab is left to select.
                    if (ReferenceEquals(SelectedStatisticTab, removeTabViewModel))
                    {
                        SelectedStatisticTab = null;
                    }

                    // Suspend, destroy and dispose run on the thread pool so the event source is
                    // not blocked.
                    Task.Run(async () =>
                    {
                        await removeTabViewModel.OnSuspendAsync().ConfigureAwait(false);
                        await removeTabViewModel.OnDestroyAsync().ConfigureAwait(false);
                        removeTabViewModel.Dispose();
                    }).FireAndForgetSafeAsync(this);
                }
            }
        }

        /// <summary>
        /// Applies a batch of line configuration changes for the selected tab: it sorts each change
        /// into added, removed or changed, updates the plot, then sends unsubscribe and subscribe
        /// requests grouped by source.
        /// </summary>
        private void OnTrendConfigurationLineConfigurationRangeChanged(object sender, TrendLineConfigurationRangeChangedEventArgs e)
        {
            Logger.Debug($@"OnTrendConfigurationLineConfigurationRangeChanged: {e.Changes.Count.ToString()} changes.");
            
            if (!e.PrimarySourceId.Equals(_TrendSystemHandle.ConfigurationModel.PrimarySourceId, StringComparison.Ordinal))
            {
                Logger.Error(@"Unexpected primary trend data source mismatch in event callback.");
                return;
            }

            if (e.TabId != SelectedStatisticTab?.TabId)
            {
                return;
            }

            List<TrendLineConfiguration> addedLines = new List<TrendLineConfiguration>();
            List<TrendLineConfiguration> removeLines = new List<TrendLineConfiguration>();
            List<(TrendLineConfiguration OldConfiguration, TrendLineConfiguration NewConfiguration)> changedLines = new List<(TrendLineConfiguration OldLine, TrendLineConfiguration NewLine)>();
            // Classification by IsSelected: old missing or unselected and new selected means
            // added; old missing or selected and new unselected means removed. Everything else,
            // including both unselected, counts as changed.
            foreach ((TrendLineConfiguration oldLine, TrendLineConfiguration newLine) in e.Changes)
            {
                // New line selected, old line missing or not selected
                bool newHasBeenAdded = newLine.IsSelected && (oldLine is null || !oldLine.IsSelected);
                // New line not selected, old line missing or selected
                bool lineRemoved = !newLine.IsSelected && (oldLine is null || oldLine.IsSelected);
                if (newHasBeenAdded)
                {
                    addedLines.Add(newLine);
                }
                else if (lineRemoved)
                {
                    removeLines.Add(newLine);
                }
                else
                {
                    changedLines.Add((oldLine, newLine));
                }
            }

            // Exceptions aren't swallowable anyway
            // ReSharper disable ReturnValueOfPureMethodIsNotUsed

            // Add new stuff.Wait for it to finish to make sure we can safely request new data after
            foreach (TrendLineConfiguration conf in addedLines)
            {
                // Lines without available info are logged and not plotted; the subscription loop
                // below still includes them.
                ITrendLine trendLineInfo = GetTrendLineInfo(conf);
                if (trendLineInfo is null)
                {
                    Logger.Error(@"OnTrendConfigurationLineConfigurationRangeChanged: Trend line to add not found!");
                    continue;
                }
                _OxyPlotWrapper.AddTrendLine(trendLineInfo, conf);
            }

            // Remove old stuff. Wait for finish to make sure resources are kept alive (dispose hasn't shown significance yet tho)
            foreach (TrendLineConfiguration conf in removeLines)
            {
                _OxyPlotWrapper.RemoveTrendLine(conf);
            }

            // Update line configs. Wait for finish to make sure configurations are up-to-date when we start requesting new data.
            _OxyPlotWrapper.UpdateTrendLineConfigurationRange(changedLines);

            // Adapt subscriptions
            var changeList = new List<(string SourceId, string ValueId)>();
            // Unsubscribes are sent before subscribes, each grouped so every source gets one
            // request listing its value ids.
            foreach (TrendLineConfiguration conf in removeLines)
            {
                changeList.Add((conf.SourceId, conf.ValueId));
            }

            TrendSubscriptionChangeInfo.SubscriptionMode actionMode = TrendSubscriptionChangeInfo.SubscriptionMode.Unsubscribe;

            foreach (IGrouping<string, (string SourceId, string ValueId)> sourceChanges in changeList.GroupBy(x => x.SourceId))
            {

                TrendSubscriptionChangeInfo subscriptionChange = new TrendSubscriptionChangeInfo(sourceChanges.Key,
                                                                                                 actionMode,
                                                                                                 sourceChanges.Select(x => x.ValueId)
                                                                                                     .ToList());

                _TrendSystemHandle.LoaderService.UpdateSubscription(subscriptionChange);
            }

            changeList.Clear();

            foreach (TrendLineConfiguration conf in addedLines)
            {
                changeList.Add((conf.SourceId, conf.ValueId));
            }

            actionMode = TrendSubscriptionChangeInfo.SubscriptionMode.Subscribe;
            foreach (IGrouping<string, (string SourceId, string ValueId)> sourceChanges in changeList.GroupBy(x => x.SourceId))
            {

                TrendSubscriptionChangeInfo subscriptionChange = new TrendSubscriptionChangeInfo(sourceChanges.Key,
                                                                                                 actionMode,
                                                                                                 sourceChanges.Select(x => x.ValueId)
                                                                                                     .ToList());

                _TrendSystemHandle.LoaderService.UpdateSubscription(subscriptionChange);
            }
            // ReSharper restore ReturnValueOfPureMethodIsNotUsed
        }

        /// <summary>
        /// Handles one line change on the selected tab. A change in selection state adds or removes
        /// the line and its subscription; otherwise only the plotted configuration is updated. A
        /// mismatching primary source is only warned about and not ignored.
        /// </summary>
        private void OnTrendConfigurationLineConfigurationChanged(object sender, TrendLineConfigurationChangedEventArgs e)
        {
            if (!e.PrimarySourceId.Equals(_TrendSystemHandle.ConfigurationModel.PrimarySourceId, StringComparison.Ordinal))
            {
                Logger.Warn(@"Unexpected primary trend data source mismatch in event callback.");
            }

            TrendTabInfo selectedTabConfig = _SelectedTabInfo;
            if (selectedTabConfig is null ||
                e.TabId != selectedTabConfig.TabId)
            {
                return;
            }

            bool? isSelected = e.Configuration.IsSelected;
            bool? oldConfigIsSelected = e.OldConfiguration?.IsSelected;
            // A missing old configuration gives null, which differs from any bool, so it is
            // handled as a selection change.
            if (isSelected != oldConfigIsSelected)
            {
                OnTrendConfigurationLineConfigurationChanged_IsSelectedChanged(e.Configuration);
                return;
            }

            _OxyPlotWrapper.UpdateTrendLineConfiguration(e.Configuration, e.OldConfiguration);
        }

        /// <summary>
        /// Adds or removes one plotted line and sends a matching one-value subscribe or
        /// unsubscribe. When the line info is missing, the line is not plotted but the subscribe is
        /// still sent.
        /// </summary>
        private void OnTrendConfigurationLineConfigurationChanged_IsSelectedChanged(TrendLineConfiguration configuration)
        {
            // Update plot and subscription state
            if (configuration.IsSelected)
            {
                ITrendLine trendLineInfo = GetTrendLineInfo(configuration);
                if (trendLineInfo is null)
                {
                    Logger.Error(@"[TrendSystemSubContentViewModel.OnTrendConfigurationLineConfigurationChanged_IsSelectedChanged] Could not find trend line info!");
                }
                else
                {
                    _OxyPlotWrapper.AddTrendLine(trendLineInfo, configuration);
                }
            }
            else
            {
                _OxyPlotWrapper.RemoveTrendLine(configuration);
            }

            var changeMode = configuration.IsSelected
                ? TrendSubscriptionChangeInfo.SubscriptionMode.Subscribe
                : TrendSubscriptionChangeInfo.SubscriptionMode.Unsubscribe;
            TrendSubscriptionChangeInfo subscriptionChange = new TrendSubscriptionChangeInfo(configuration.SourceId, changeMode, new List<string> { configuration.ValueId });
            _TrendSystemHandle.LoaderService.UpdateSubscription(subscriptionChange);
        }

        /// <summary>
        /// A multi-source toggle on the selected tab replaces the cached tab info and rebuilds
        /// lines without clearing the plot, so subscriptions are adjusted by diff against the
        /// loader's current ones.
        /// </summary>
        private void OnTrendConfigurationMultiSourceFlagToggled(object sender, TrendConfigurationTabChangedEventArgs e)
        {
            if (!e.PrimarySourceId.Equals(_TrendSystemHandle.ConfigurationModel.PrimarySourceId, StringComparison.Ordinal))
            {
                Logger.Warn(@"Unexpected primary trend data source mismatch in event callback.");
            }

            TrendTabInfo selectedTabConfig = _SelectedTabInfo;
            if (selectedTabConfig is null ||
                e.Configuration.TabId != selectedTabConfig.TabId)
            {
                return;
            }

            _SelectedTabInfo = e.Configuration;
            UpdateConfiguredTrendlinesAndSubscription(e.Configuration, false);
        }

        #endregion

        #region ITrendUpdatesObserver
        /// <summary>
        /// Called by the loader while this view is its observer. It caches a non-null total range
        /// for navigation, updates plot boundaries before handing over the data, and then refreshes
        /// overall line statistics.
        /// </summary>
        public void OnTrendData(TrendDataEventArgs trendDataEventArgs)
        {
            // Make sure horizontal range is updated from here onwards. Otherwise data might not represent visible range
            TimeStampRange newTotalRange = trendDataEventArgs.TotalDataRange;

            // Cache the available range so that the UI view works with the available time ranges
            if (newTotalRange != TimeStampRange.NULL_RANGE)
            {
                AvailableTrendRange = newTotalRange;
            }

            _OxyPlotWrapper.UpdateHorizontalRangeBoundaries(newTotalRange, _IsConnection);

            // Forward data to oxyplot wrapper
            _OxyPlotWrapper.OnTrendData(trendDataEventArgs);

            // Update overall statistics
            UpdateOverallStatistics(trendDataEventArgs);
        }

        /// <summary>
        /// Loading state goes straight to the wrapper.
        /// </summary>
        public void OnTrendLoadingStateChanged(LoadingEventArgs loadingEventArgs)
        {
            _OxyPlotWrapper.OnTrendLoadingStateChanged(loadingEventArgs);
        }

        /// <summary>
        /// Paused and Playing set the resume flag; any other state keeps its current value. The
        /// horizontal range configuration follows the same flag for continuous updates.
        /// </summary>
        public void OnTrendStateChanged(TrendServiceStateChangedEventArgs stateChangedEventArgs)
        {
            // Notify the right-side trend statistics
            _OxyPlotWrapper.OnTrendStateChanged(stateChangedEventArgs);

            bool isTransitionToPlaying = stateChangedEventArgs.State switch
            {
                TrendServiceState.Paused => false,
                TrendServiceState.Playing => true,
                _ => IsTrendResuming,
            };

            IsTrendResuming = isTransitionToPlaying;

            _TabsConfigurationModel.HorizontalRangeConfig.EnableContinuousUpdateMode(isTransitionToPlaying);
        }

        #endregion

        /// <summary>
        /// Immutable pair of old and new selection sent through the selection subject, so
        /// OnSelectedStatisticTabChanged can save state for the old tab and resume the new one.
        /// </summary>
        private readonly struct SelectedTabChangeInfo
        {
            public TrendStatisticTabViewModel OldSelectedTabViewModel { get; }

            public TrendStatisticTabViewModel NewSelectedTabViewModel { get; }

            public SelectedTabChangeInfo(TrendStatisticTabViewModel oldSelectedTabViewModel, TrendStatisticTabViewModel newSelectedTabViewModel)
            {
                OldSelectedTabViewModel = oldSelectedTabViewModel;
                NewSelectedTabViewModel = newSelectedTabViewModel;
            }
        }
        

    }
}
