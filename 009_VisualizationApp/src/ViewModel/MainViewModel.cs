/*
 * Acts as the root view model of the main window and owns the split panels, the title bar, the
 * settings view, the busy overlay, the background progress indicator and the snackbar queue.
 * Navigation drives its life cycle: the first navigation to this instance runs OnResumeAsync,
 * which registers this object as IErrorHandler, checks the license, subscribes to progress and API
 * error events, and then resumes the title bar and every panel. On shutdown, HandleNavigateAsync
 * decides whether the app may close, and OnShutdownAsync tears everything down in a fixed order.
 * Busy mode and API error dialogs are shared across threads through a lock and an interlocked
 * counter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Visualization.App.Model.Diagnosis.Errors.Service;
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using Visualization.App.ViewModel.Split;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using MaterialDesignThemes.Wpf;
using Visualization.App.Model.Common.Licensing;
using Visualization.App.Model.Common.Progress;
using Visualization.App.Model.ConnectionEstablishment;
using Visualization.App.Model.Common.Initializing;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Plugins.OpcServer;
using Visualization.App.Model.TrendSystem.Manager;
using Visualization.App.Model.Settings;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Utils;
using Visualization.App.View.Dialog;
using Visualization.App.ViewModel.Dialog;
using Visualization.App.ViewModel.Dialog.Connections;
using Visualization.App.ViewModel.Dialog.Generic;
using Visualization.App.ViewModel.Dialog.Licensing;
using Visualization.App.ViewModel.Settings;
using Visualization.App.ViewModel.TitleBar;
using Common.Rx;
using Common.Templates;
using Common.Util;
using Communication.Common.Api;
using Communication.Common.Api.Requests;
using log4net;
using Plugin.OPC.Server;

namespace Visualization.App.ViewModel
{
    /// <summary>
    /// View model supporting the main content, including the top ribbon bar and the log file content.
    /// Can contain one or more independent tab environments (see ISourceEnvironment)
    /// </summary>
    internal class MainViewModel : BaseViewModel, INavigationHandler, IBusyHandler, ISplitPanelsHost, INavigationState, IDialogOwner, IDisposable {
        /// <summary>
        /// The progress overlay appears only after busy mode has lasted this long, so short
        /// operations show only the plain busy state.
        /// </summary>
        private const int BUSY_MODE_VISIBLE_DELAY_MS = 1500;
        /// <summary>
        /// Minimum change in percentage points between two progress notifications; smaller steps
        /// below 98 are stored but not announced.
        /// </summary>
        private const double BACKGROUND_TASK_PROGRESS_MIN_DIFF = 0.25d;
        /// <summary>
        /// Sampling window for raw progress values; at most one value per window reaches
        /// BackgroundTaskProgress.
        /// </summary>
        private const double BACKGROUND_TASK_PROGRESS_SAMPLE_INTERVAL_MS = 100;
        /// <summary>
        /// How long each snackbar message stays visible before the queue shows the next one.
        /// </summary>
        private const int SNACKBAR_MESSAGE_DURATION_MS = 6500;
        /// <summary>
        /// Delay in milliseconds between checks of whether any auto export is still running during
        /// shutdown.
        /// </summary>
        private const int SHUTDOWN_WAIT_UNTIL_AUTO_EXPORT_FINISHED_POLLING_RATE = 1000;
        /// <summary>
        /// Upper bound on API exception dialogs open at once; any further exceptions are only
        /// logged.
        /// </summary>
        private const int MAX_API_EXCEPTION_DIALOGS = 3;
        /// <summary>
        /// Delay before re-checking a license that failed right after a license load event, giving
        /// the update time to take effect.
        /// </summary>
        private const int CHECK_LICENSE_AFTER_CHANGE_DELAY_SEC = 60;
        
        /// <summary>
        /// Set only when the user cancels the license dialog; afterwards HandleNavigateAsync allows
        /// shutdown no matter what the export question returns, and the export handling skips its
        /// questions.
        /// </summary>
        private bool _DoEnforceShutdown;
        /// <summary>
        /// Token source handed in by EnterBusyMode(CancellationTokenSource); CancelBusyTaskCommand
        /// cancels it and LeaveBusyMode drops the reference.
        /// </summary>
        private CancellationTokenSource _IsBusyCancellationTokenSource;
        
        /// <summary>
        /// Guards OnNavigateAsync so that the resume sequence runs only on the first navigation to
        /// this view model.
        /// </summary>
        private bool _IsNavigationInitialized;
        
        /// <summary>
        /// Serializes EnterBusyMode, LeaveBusyMode, the timer callback and Dispose, so that the
        /// timer reference and the busy flags change together.
        /// </summary>
        private readonly object _DelayedBusyModeProgressTimerLock = new object();
        /// <summary>
        /// One-shot timer that turns on DoShowBusyModeProgress after the busy delay; null whenever
        /// busy mode is not active.
        /// </summary>
        private Timer _DelayedBusyModeProgressTimer;
        
        /// <summary>
        /// Subscription to the sampled progress stream, created in OnResumeAsync and disposed in
        /// Dispose.
        /// </summary>
        private IDisposable _BackgroundProgressThrottlingSubscription;

        /// <summary>
        /// True while the license selection dialog is shown, so a second license check does not
        /// open another copy.
        /// </summary>
        private bool _IsLicensingDialogOpen;

        /// <summary>
        /// Number of API exception dialogs currently shown; changed only through Interlocked so the
        /// concurrent handlers keep a correct count.
        /// </summary>
        private int _OpenApiExceptionDialogsCounter;

        /// <summary>
        /// The first entry is the primary panel, which RemoveSplitPanel refuses to remove; several
        /// members use the first entry as the fallback active panel.
        /// </summary>
        public ObservableCollection<SplitPanelItemViewModel> SplitPanels { get; } = new ObservableCollection<SplitPanelItemViewModel>();
        /// <summary>
        /// Next id for a new split panel; the constructor hands out 1, so later panels start at 2.
        /// </summary>
        private int _SplitPanelIdCounter = 1;

        private SettingsViewModel _BackingFieldSettingsViewModel;

        /// <summary>
        /// The property setters in this class return early on an equal value, so bindings get a
        /// change notification only on a real change.
        /// </summary>
        public SettingsViewModel SettingsViewModel {
            get => _BackingFieldSettingsViewModel;
            private set {
                if (_BackingFieldSettingsViewModel == value) {
                    return;
                }

                _BackingFieldSettingsViewModel = value;
                RaisePropertyChanged();
            }
        }

        private TitleBarViewModel _BackingFieldTitleBarViewModel;

        public TitleBarViewModel TitleBarViewModel {
            get => _BackingFieldTitleBarViewModel;
            private set {
                if (_BackingFieldTitleBarViewModel == value) {
                    return;
                }

                _BackingFieldTitleBarViewModel = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Shared queue for the short notifications from the OPC server and from silent background
        /// notifications; each message is shown for the configured duration.
        /// </summary>
        public ISnackbarMessageQueue SnackbarMessageQueue { get; } = new SnackbarMessageQueue(TimeSpan.FromMilliseconds(SNACKBAR_MESSAGE_DURATION_MS)); 
        
        
        private bool _BackingFieldIsBusyMode;


        /// <summary>
        /// True from EnterBusyMode until LeaveBusyMode; the progress display is controlled
        /// separately by DoShowBusyModeProgress.
        /// </summary>
        public bool IsBusyMode {
            get => _BackingFieldIsBusyMode;
            private set {
                if (_BackingFieldIsBusyMode == value) {
                    return;
                }

                _BackingFieldIsBusyMode = value;
                RaisePropertyChanged();
            }
        }

        private bool _BackingFieldIsBusyModeCancelable;

        /// <summary>
        /// Set only by the overload of EnterBusyMode that receives a token source, which is what
        /// gives CancelBusyTaskCommand something to cancel.
        /// </summary>
        public bool IsBusyModeCancelable {
            get => _BackingFieldIsBusyModeCancelable;
            private set {
                if (_BackingFieldIsBusyModeCancelable == value) {
                    return;
                }

                _BackingFieldIsBusyModeCancelable = value;
                RaisePropertyChanged();
            }
        }

        private bool _BackingFieldDoShowBusyModeProgress;

        /// <summary>
        /// Turned on by the busy timer callback, which runs on a thread-pool thread, so the true
        /// case raises its notification through the UI dispatcher at Send priority. The false case
        /// comes from LeaveBusyMode and raises it directly.
        /// </summary>
        public bool DoShowBusyModeProgress {
            get => _BackingFieldDoShowBusyModeProgress;
            private set {
                if (_BackingFieldDoShowBusyModeProgress == value) {
                    return;
                }

                _BackingFieldDoShowBusyModeProgress = value;

                if (_BackingFieldDoShowBusyModeProgress) {
                    // The notification is posted without waiting; failures go to the
                    // fire-and-forget handler given as this.
                    TaskUtilities.FireAndForgetSafeAsync(ExecuteOnUiThreadAsync(() => {
                        RaisePropertyChanged();
                    }, DispatcherPriority.Send), this);
                } else {
                    RaisePropertyChanged();
                }
            }
        }
        
        private bool _BackingFieldDoShowDialogOverlay;

        /// <summary>
        /// Bound to the darkening layer behind dialogs; DarkenBackground is its only writer.
        /// </summary>
        public bool DoShowDialogOverlay {
            get => _BackingFieldDoShowDialogOverlay;
            private set {
                if (_BackingFieldDoShowDialogOverlay == value) {
                    return;
                }

                _BackingFieldDoShowDialogOverlay = value;
                RaisePropertyChanged();
            }
        }

        #region Background task indicator

        private bool _BackingFieldIsBackgroundTaskRunning;

        /// <summary>
        /// True while the progress reporter has a main progress handle, false once the handle
        /// becomes null.
        /// </summary>
        public bool IsBackgroundTaskRunning {
            get => _BackingFieldIsBackgroundTaskRunning;
            private set {
                if (_BackingFieldIsBackgroundTaskRunning == value) {
                    return;
                }

                _BackingFieldIsBackgroundTaskRunning = value;
                RaisePropertyChanged();
            }
        }

        private double _BackingFieldBackgroundTaskProgress;
        /// <summary>
        /// The last progress value that was announced to bindings, used as the reference for the
        /// minimum-difference check.
        /// </summary>
        private double _BackingFieldBackgroundTaskOldProgress;

        /// <summary>
        /// The getter returns the newest value even when no notification was sent. Example: last
        /// announced 10.0; a value of 10.2 differs by 0.2, which is under 0.25, so it is stored
        /// silently; 10.3 differs by 0.3, is announced and becomes the new reference. Any value of
        /// 98 or more is always announced, so the final steps near completion are never hidden.
        /// </summary>
        public double BackgroundTaskProgress {
            get => _BackingFieldBackgroundTaskProgress;
            private set {
                _BackingFieldBackgroundTaskProgress = value;

                if (value < 98 && 
                    Math.Abs(_BackingFieldBackgroundTaskOldProgress - value) < BACKGROUND_TASK_PROGRESS_MIN_DIFF) {
                    return; 
                }

                _BackingFieldBackgroundTaskOldProgress = _BackingFieldBackgroundTaskProgress;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Raw progress values from the reporter events flow through this subject and are sampled
        /// before they reach BackgroundTaskProgress.
        /// </summary>
        private readonly Subject<double> _BackgroundProgressThrottlingSubject = new Subject<double>();
        #endregion

        /// <summary>
        /// The constructor creates the primary panel and registers the recurring license check;
        /// events and services are wired later in OnResumeAsync.
        /// </summary>
        public MainViewModel() {
            // Always create one split panel on startup
            SplitPanels.Add(new SplitPanelItemViewModel(this, true, _SplitPanelIdCounter++) { IsActive = true });

            // The first run is 00:10 of the current day and the period is 24 hours, so the license
            // is checked again once per day while the app runs.
            Utils.TaskScheduler.Instance.ScheduleTask("License-Check", 
                new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 10, 0), 
                TimeSpan.FromHours(24), () => {
                    // The scheduled callback cannot await, so the check is fired and failures go
                    // to this instance's error handling.
                    TaskUtilities.FireAndForgetSafeAsync(CheckSoftwareLicenseAsync(), this);
                });
        }

        /// <summary>
        /// Opens the connection wizard for the first split panel; the optional command line
        /// arguments are passed straight to the wizard.
        /// </summary>
        public Task<DialogResult> ShowConnectDialogAsync(CommandLineArguments arguments = null) {
            // When every panel has been removed, for example by shutdown, a new primary panel is
            // created so the wizard always has a target.
            if (SplitPanels.IsEmpty()) {
                int id = _SplitPanelIdCounter++;

                // The counter wraps before it can overflow. Example: if the id handed out is
                // int.MaxValue - 1, the counter becomes int.MaxValue and is reset to int.MinValue,
                // so int.MaxValue itself is never used as an id.
                if (_SplitPanelIdCounter == int.MaxValue) {
                    _SplitPanelIdCounter = int.MinValue;
                }

                SplitPanels.Add(new SplitPanelItemViewModel(this, true, id));
            }

            var clientConnectionCreationViewModel =
                new ConnectionWizardDialogViewModel(SplitPanels.First(), arguments);
            // The wizard can be minimized and leaves the background undarkened.
            clientConnectionCreationViewModel.AllowMinimize = true;
            clientConnectionCreationViewModel.DoDarkenBackground = false;
            return DialogController.ShowDialogAsync(clientConnectionCreationViewModel);
        }

        /// <summary>
        /// Starts the OPC UA plugin, the error log mail service, template syncing and autostart
        /// restoration. Each step has its own try block, so one failing service does not stop the
        /// ones after it.
        /// </summary>
        public void StartupServices() {
            try {
                InitializeOpcUaPluginManager();
            } catch (Exception ex) {
                // Errors are reported through the registered IErrorHandler and not awaited, so
                // startup continues at once.
                TaskUtilities.FireAndForgetSafeAsync(SimpleIoc.Default.GetInstance<IErrorHandler>().HandleErrorAsync(ex));
            }
            
            try {
                SimpleIoc.Default.GetInstance<IErrorLogsMailServiceManager>().Initialize();
            } catch (Exception ex) {
                TaskUtilities.FireAndForgetSafeAsync(SimpleIoc.Default.GetInstance<IErrorHandler>().HandleErrorAsync(ex));
            }
            
            try {
                InitTemplateFileHandling();
            } catch (Exception ex) {
                TaskUtilities.FireAndForgetSafeAsync(SimpleIoc.Default.GetInstance<IErrorHandler>().HandleErrorAsync(ex));
            }

            try {
                AutostartManager.RestoreAutostartConfiguration();
            } catch (Exception ex) {
                TaskUtilities.FireAndForgetSafeAsync(SimpleIoc.Default.GetInstance<IErrorHandler>().HandleErrorAsync(ex));
            }
        }

        #region Startup and shutdown sequence

        /// <summary>
        /// Runs the startup sequence in a fixed order: error handler registration, API error hook,
        /// license check, license event, progress stream and reporter events, title bar, then the
        /// split panels.
        /// </summary>
        public override async Task OnResumeAsync() {
            LogOnResume();
            
            // Note: This instance is removed (unregistered) on dispose!
            if (!SimpleIoc.Default.IsRegistered<IErrorHandler>()) {
                SimpleIoc.Default.Register<IErrorHandler>(() => this);
            }
            
            #region Handle API errors

            // This handler is removed again in OnSuspendAsync, so each resume must be matched by
            // one suspend to avoid duplicate dialogs.
            ApiExceptionHandler.GetInstance().OnApiException += OnApiException;

            #endregion

            // The license is checked and any license dialog is awaited before the UI parts below
            // are resumed.
            await CheckSoftwareLicenseAsync().ConfigureAwait(true);

            SubscribeLicenseChangedEvent(true);

            #region Throttle Background progress update frequency

            // Sample keeps only the latest value in each 100 ms window. Observing and subscribing
            // on the shared event loop scheduler keeps all writes to BackgroundTaskProgress on one
            // thread. Errors in the stream are logged.
            _BackgroundProgressThrottlingSubscription = _BackgroundProgressThrottlingSubject
                                                   .Sample(TimeSpan.FromMilliseconds(BACKGROUND_TASK_PROGRESS_SAMPLE_INTERVAL_MS))
                                                   .ObserveOn(Schedulers.DefaultEventLoopScheduler)
                                                   .SubscribeOn(Schedulers.DefaultEventLoopScheduler)
                                                   .Subscribe(progress => {
                                                       BackgroundTaskProgress = progress;
                                                   }, ex => {
                                                       Logger.Error(nameof(_BackgroundProgressThrottlingSubject), ex);
                                                   });
            #endregion

            // The reporter is resolved here, which creates it if needed; OnSuspendAsync removes
            // these handlers only if it finds the instance created.
            var backgroundTaskProgressReporter = SimpleIoc.Default.GetInstance<IBackgroundTaskProgressReporter>();
            backgroundTaskProgressReporter.OnMainProgressHandleChanged += BackgroundProgressReporterOnMainProgressHandleChanged;
            backgroundTaskProgressReporter.OnProgressChanged += BackgroundProgressReporterOnProgressChanged;
            backgroundTaskProgressReporter.OnShowNotification += BackgroundProgressReporterOnShowNotification;
            
            // A new title bar is created on each resume, and its settings button drives the
            // settings view toggle.
            TitleBarViewModel = new TitleBarViewModel();
            TitleBarViewModel.OnSettingsButtonPressed += TitleBarViewModelOnSettingsButtonPressed;
            await TitleBarViewModel.OnResumeAsync().ConfigureAwait(true);

            // A copy of the list is iterated so that a panel added or removed during an awaited
            // resume does not break the loop.
            foreach (var source in SplitPanels.ToList()) {
                await source.OnResumeAsync().ConfigureAwait(true);
            }
        }
        
        /// <summary>
        /// A normal suspend also releases the title bar.
        /// </summary>
        public override async Task OnSuspendAsync() {
            await OnSuspendAsync(doSuspendTitleBar: true).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Shutdown calls this twice: first with false, so the title bar stays usable while panels
        /// and sources close, and at the end with true. Removing a handler that is not attached
        /// does nothing in C#, so the repeated unsubscribes are harmless.
        /// </summary>
        private async Task OnSuspendAsync(bool doSuspendTitleBar) {
            LogOnSuspend($"{nameof(doSuspendTitleBar)}={doSuspendTitleBar}");

            // Panels are suspended first, from a copy of the list, while the services they may
            // still use are alive.
            foreach (var source in SplitPanels.ToList()) {
                await source.OnSuspendAsync().ConfigureAwait(true);
            }
            
            // ContainsCreated is checked so that suspending never creates the reporter just to
            // detach from it.
            if (SimpleIoc.Default.ContainsCreated<IBackgroundTaskProgressReporter>()) {
                var backgroundTaskProgressReporter = SimpleIoc.Default.GetInstance<IBackgroundTaskProgressReporter>();
                backgroundTaskProgressReporter.OnMainProgressHandleChanged -= BackgroundProgressReporterOnMainProgressHandleChanged;
                backgroundTaskProgressReporter.OnProgressChanged -= BackgroundProgressReporterOnProgressChanged;
                backgroundTaskProgressReporter.OnShowNotification -= BackgroundProgressReporterOnShowNotification;
            }
            
            if (doSuspendTitleBar && TitleBarViewModel != null) {
                TitleBarViewModel.OnSettingsButtonPressed -= TitleBarViewModelOnSettingsButtonPressed;
                await TitleBarViewModel.OnSuspendAsync().ConfigureAwait(true);
            }

            // Passing false only removes the license event handler.
            SubscribeLicenseChangedEvent(false);
            
            #region Unsubscribe from API errors

            ApiExceptionHandler.GetInstance().OnApiException -= OnApiException;
            #endregion
        }

        /// <summary>
        /// Handles navigation requests aimed at this layer. A shutdown state is accepted without
        /// work, the first request for this view model starts the resume sequence, and every other
        /// request throws.
        /// </summary>
        public Task OnNavigateAsync(INavigationState destination) {
            if (destination is ShutdownNavigationState) {
                return Task.CompletedTask;
            }
            
            if (destination is MainViewModel) {
                if (!_IsNavigationInitialized) {
                    _IsNavigationInitialized = true;
                    // Execute inital resume functionality
                    return OnResumeAsync();
                }

                // A repeated request is logged here and then also reaches the general error log
                // and the exception below.
                Logger.Error("[MainViewModel.OnNavigateAsync] Received request to navigate to 'MainViewModel' multiple times.");
            }

            Logger.Error($"[MainViewModel.OnNavigateAsync] Received request to navigate to '{destination?.GetType().Name}'. The only navigation should be within a source tab!");
            throw new InvalidOperationException("Invalid navigation controller usage.");
        }

        /// <summary>
        /// Shutdown all pages and child controls registered to this root page and resource container.
        /// </summary>
        /// <returns>Whether or not the shutdown was performed without errors.</returns>
        public async Task<int?> OnShutdownAsync() {
            // Shuts down in dependency order: confirm the Ethernet reset, show the blocking
            // dialog, settle auto exports, shut down panels, suspend, close files and connections,
            // stop the mail service, release connections, stop the OPC server, and finally release
            // the title bar. Returns 0 unless a panel reports a nonzero code.
            Logger.Debug("[MainViewModel.OnShutdownAsync]");
            
            IConnectionEstablishmentModel connectionEstablishmentModel = SimpleIoc.Default.GetInstance<IConnectionEstablishmentModel>();
            
            // Note: Direct ethernet connections might not be shutdown in case the app was closed while connections were
            //       running (not the intended working order for this app -> recommended fix: Restart the app).
            //       This could lead to the next time we try to connect: "The network is unreachable" even though the network
            //       interface was properly initialized!
            //       We therefore question the user if the network connections should be reset preemptively if the user exits while
            //       a connection is still active.
            bool resetDirectEthernetConnections = false;

            // The user is asked about resetting direct Ethernet connections only when such a
            // connection is active; the answer is used near the end of shutdown.
            if (connectionEstablishmentModel.IsDirectEthernetConnectionActive()) {
                resetDirectEthernetConnections = await connectionEstablishmentModel.ConnectionSettingsResetConnectionQuestion().ConfigureAwait(true);
            }
            
            #region Show shutdown as blocking overlay
            
            // Show shutdown as blocking overlay (no user interaction or event handling can happen during the shutdown process)
            ShutDownDialogViewModel shutDownDialog = new ShutDownDialogViewModel();

            // The shutdown dialog is shown on a worker task so shutdown continues without waiting
            // for it. If the dialog returns Yes, the log buffer is flushed and the process is
            // killed at once.
            TaskUtilities.FireAndForgetSafeAsync(Task.Run(async () => {
                DialogResult result = await DialogController.ShowDialogAsync(shutDownDialog).ConfigureAwait(true);

                if (result == DialogResult.Yes) {
                    Logger.Info("Process kill was requested.");
                    Logging.Logger.FlushAndCloseBufferedFileAppender();
                    Process.GetCurrentProcess().Kill();
                    
                    Process.GetCurrentProcess().WaitForExit(2000);
                }
            }), this);
            
            // Functional component to update the shutdown status message
            Action<string> updateMessageAction = (msg) => {
                // Every shutdown step reports its status text through this action; null is passed
                // at the end.
                shutDownDialog.UpdateShutdownTaskMessage(msg);
            };
            
            #endregion

            #region Disable trend export

            // ContainsCreated is checked so that shutdown never creates the export manager just to
            // disable it.
            if (SimpleIoc.Default.ContainsCreated<IAutoTrendExportManager>()) {
                IAutoTrendExportManager autoExportManager = SimpleIoc.Default.GetInstance<IAutoTrendExportManager>();
                var exportStates = autoExportManager.GetCurrentAutoExportStates();
                
                // Wait until export is finished (not very elegant but sufficient)
                if (exportStates.Any(x => x.IsCurrentlyExporting)) {
                    Logger.Info("[MainViewModel.OnShutdownAsync] Waiting until auto exports are finished...");
                    updateMessageAction(ViewLocalizationManager.Instance.TXT_DIAG_SHUTDOWN_EXPORT_IS_ACTIVE_MSG);
                    
                    // Shutdown waits here for as long as the states report a running export,
                    // checking again once per second.
                    do {
                        await Task.Delay(SHUTDOWN_WAIT_UNTIL_AUTO_EXPORT_FINISHED_POLLING_RATE).ConfigureAwait(true);
                    } while (exportStates.Any(x => x.IsCurrentlyExporting));
                }
                
                // Export should have been stopped by now -> just in case, disable them
                foreach (var kvp in exportStates.Where(x => x.IsEnabled)) {
                    updateMessageAction(ViewLocalizationManager.Instance.TXT_DIAG_SHUTDOWN_DISABLE_AUTO_EXPORT);
                    
                    if (!autoExportManager.DisableAutoExport(kvp.SourceInfo.SourceId)) {
                        Logger.Error("[MainViewModel.OnShutdownAsync] Failed to disable auto export!");
                    }
                }
            }

            #endregion

            // Stays 0 unless a panel returns a nonzero code.
            Int32? shutDownResult = 0;

            #region Shutdown split panel
            
            // Panels are processed from last to first, so a lower index overwrites a higher one.
            // Example: results 0, 5 and 7 at indexes 0, 1 and 2 are read as 7, then 5, then 0,
            // which is ignored, giving 5.
            for (int i = SplitPanels.Count - 1; i >= 0; --i) {
                var panel = SplitPanels[i];
                var res = await panel.OnShutdownAsync(updateMessageAction).ConfigureAwait(true);

                if (res.HasValue && res.Value != 0) {
                    shutDownResult = res.Value;
                }
                    
                // Each panel is disposed and removed right after its own shutdown, so the
                // collection is empty when the loop ends.
                panel.Dispose();
                SplitPanels.Remove(panel);
            }

            #endregion
            
            // Suspends panels and detaches events but keeps the title bar while the remaining
            // steps run.
            await OnSuspendAsync(doSuspendTitleBar: false).ConfigureAwait(true);

            #region Close imported files && live connections
            IDataSourceManager dataSourceManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();

            // Close all data sources (files)
            var importedFileInfos = dataSourceManager.GetImportedDataSourceInfos();

            // The counter shown is zero-based: three files display 0/3, 1/3 and 2/3.
            for (int i = 0; i < importedFileInfos.Count; ++i) {
                updateMessageAction($"{ViewLocalizationManager.Instance.TXT_DIAG_SHUTDOWN_CLOSE_FILE} ({i}/{importedFileInfos.Count})");
                string fileId = importedFileInfos.ElementAt(i).SourceId;
                await dataSourceManager.CloseDataSourceAsync(fileId).ConfigureAwait(true);
            }

            // Close network connections
            var connectionInfos = dataSourceManager.GetLiveDataSourceInfos();
            // Ids of closed live sources are kept for the connection release and optional reset
            // steps below.
            var connectionsClosed = new List<string>();
            
            for (int i = 0; i < connectionInfos.Count; ++i) {
                updateMessageAction($"{ViewLocalizationManager.Instance.TXT_DIAG_SHUTDOWN_CLOSE_CONNECTION} ({i}/{connectionInfos.Count})");
                string id = connectionInfos.ElementAt(i).SourceId;
                await dataSourceManager.CloseDataSourceAsync(id).ConfigureAwait(true);
                connectionsClosed.Add(id);
            }
            #endregion
            
            // Shutdown email service after all sources were shutdown
            if (SimpleIoc.Default.ContainsCreated<IErrorLogsMailServiceManager>()) {
                updateMessageAction(ViewLocalizationManager.Instance.TXT_DIAG_SHUTDOWN_SHUTDOWN_EMAIL_SERVICE);
                SimpleIoc.Default.GetInstance<IErrorLogsMailServiceManager>().Shutdown();
            }

            #region Close progress active direct ethernet connections
            
            // Cleanup direct ethernet connections
            foreach (string connectionToRelease in connectionsClosed) {
                connectionEstablishmentModel.CloseConnectionAsync(connectionToRelease);
            }
            
            // The reset runs only if the user agreed to it at the start of shutdown, and it
            // handles the connections one after another.
            if (resetDirectEthernetConnections) {
                updateMessageAction(ViewLocalizationManager.Instance.TXT_DIAG_SHUTDOWN_DIRECT_ETHERNET_RESET);
                
                foreach (string connectionToRelease in connectionsClosed) {
                    await connectionEstablishmentModel.ResetConnectionWithoutUserQuestionAsync(connectionToRelease).ConfigureAwait(true);
                }
            }
            #endregion

            #region Server plugins
            // The running check only chooses whether to show the status text; the plugin is shut
            // down whenever it was created.
            if (SimpleIoc.Default.ContainsCreated<IOpcUaPluginManager>()) {
                if (SimpleIoc.Default.GetInstance<IOpcUaPluginManager>().IsRunning) {
                    updateMessageAction(ViewLocalizationManager.Instance.TXT_DIAG_SHUTDOWN_STOPPING_OPC_SERVER);
                }

                await ShutdownOpcUaPluginManagerAsync().ConfigureAwait(true);
            }
            #endregion
            
            // The second suspend releases the title bar as well.
            await OnSuspendAsync(doSuspendTitleBar: true).ConfigureAwait(true); // Suspend again, this time release user interface elements
            
            updateMessageAction(null);
            return shutDownResult;
        }

        /// <summary>
        /// Main work loop to shutdown the whole application.
        /// </summary>
        public async Task<bool> HandleNavigateAsync(INavigationState destination) {
            // Returns whether the app may close. With no export manager created, shutdown is
            // allowed; otherwise the export handling may ask the user and return false to keep the
            // app open.
            if (destination is ShutdownNavigationState) {
                bool requestShutdown = true;

                if (SimpleIoc.Default.ContainsCreated<IAutoTrendExportManager>()) {
                    requestShutdown = await HandleNavigateShutdownTrendAutoExportsAsync(_DoEnforceShutdown)
                                     .ConfigureAwait(true);
                }

                // A forced shutdown after a cancelled license dialog is allowed even if the export
                // handling returned false.
                return requestShutdown || _DoEnforceShutdown;
            }

            // This layer only accepts the shutdown state; any other target throws.
            throw new InvalidOperationException($"[{nameof(MainViewModel)}.{nameof(HandleNavigateAsync)}] Tried to navigate to another state than ShutdownNavigationState. The target was '{destination?.GetType().Name}'. The only allowed navigation on this layer is the ShutdownNavigationState.");
        }
        #endregion

        #region Busy mode

        /// <summary>
        /// Busy mode takes effect at once, while the progress display waits for the timer, so a
        /// LeaveBusyMode within the delay never shows it.
        /// </summary>
        public void EnterBusyMode() {
            lock (_DelayedBusyModeProgressTimerLock) {
                IsBusyMode = true;
                // Disposing the previous timer makes a repeated call restart the delay instead of
                // keeping two timers.
                _DelayedBusyModeProgressTimer?.Dispose();

                // A period of -1 milliseconds disables repetition, so the timer fires exactly once
                // after the delay.
                _DelayedBusyModeProgressTimer = new Timer(
                    _ => {
                        lock (_DelayedBusyModeProgressTimerLock) {
                            // LeaveBusyMode sets the timer to null under the same lock, so a
                            // callback that fires after leaving busy mode does nothing.
                            if (IsBusyMode && _DelayedBusyModeProgressTimer != null) {
                                DoShowBusyModeProgress = true;
                            }
                        }
                    }, 
                    null,
                    TimeSpan.FromMilliseconds(BUSY_MODE_VISIBLE_DELAY_MS),
                    TimeSpan.FromMilliseconds(-1));
            }
        }
        
        /// <summary>
        /// Same as the parameterless overload, but also stores the token source and marks busy mode
        /// as cancelable so CancelBusyTaskCommand can use it.
        /// </summary>
        public void EnterBusyMode(CancellationTokenSource cancellationToken) {
            lock (_DelayedBusyModeProgressTimerLock) {
                _IsBusyCancellationTokenSource = cancellationToken;
                
                IsBusyMode = true;
                IsBusyModeCancelable = true;
                _DelayedBusyModeProgressTimer?.Dispose();

                _DelayedBusyModeProgressTimer = new Timer(
                    _ => {
                        lock (_DelayedBusyModeProgressTimerLock) {
                            if (IsBusyMode && _DelayedBusyModeProgressTimer != null) {
                                DoShowBusyModeProgress = true;
                            }
                        }
                    }, 
                    null,
                    TimeSpan.FromMilliseconds(BUSY_MODE_VISIBLE_DELAY_MS),
                    TimeSpan.FromMilliseconds(-1));
            }
        }

        /// <summary>
        /// Resets every busy flag and stops the timer under the lock; the token source is only
        /// dropped here, not disposed.
        /// </summary>
        public void LeaveBusyMode() {
            lock (_DelayedBusyModeProgressTimerLock) {
                _DelayedBusyModeProgressTimer?.Dispose();
                _DelayedBusyModeProgressTimer = null;
                IsBusyMode = false;
                IsBusyModeCancelable = false;
                DoShowBusyModeProgress = false;
                _IsBusyCancellationTokenSource = null;
            }
        }

        /// <summary>
        /// A new panel is primary only if the collection is empty; it is added before it is
        /// resumed.
        /// </summary>
        public async Task AddSplitPanel() {
            bool isPrimary = SplitPanels.Count == 0;
            int id = _SplitPanelIdCounter++;
            
            // The same wrap rule as in ShowConnectDialogAsync keeps the counter from overflowing.
            if (_SplitPanelIdCounter == int.MaxValue) {
                _SplitPanelIdCounter = int.MinValue;
            }
            
            var itemPanel = new SplitPanelItemViewModel(this, isPrimary, id);
            SplitPanels.Add(itemPanel);

            await itemPanel.OnResumeAsync().ConfigureAwait(true);
        }
        
        /// <summary>
        /// Asks the user before removing a panel that holds tabs, then removes it under busy mode.
        /// Cancel aborts; a result of OK moves the tabs to the previous panel, and any other result
        /// removes the panel without moving them.
        /// </summary>
        public async Task RemoveSplitPanel(ISplitPanel panelToRemove) {
            // Ask the user to perform an action if the panel that is to be removed is not empty
            int tabsCount = panelToRemove.GetTabItemsCount();
            int hiddenTabsCount = panelToRemove.GetHiddenTabItemsCount();
            // Hidden tabs count too, so a panel whose tabs are all hidden still triggers the
            // question.
            int totalTabs = tabsCount + hiddenTabsCount;
            bool doMoveTabs = false;
            
            if (totalTabs != 0) {
                DialogResult actionToExecuteWhenNotEmpty = await ShowRemoveNonEmptySplitPanelDialogAsync(totalTabs).ConfigureAwait(true);

                if (actionToExecuteWhenNotEmpty == DialogResult.Cancel) {
                    return;
                }

                doMoveTabs = actionToExecuteWhenNotEmpty == DialogResult.OK;
            }
            
            // The work runs inside a busy-mode scope, which is left when the using block ends,
            // also when one of the checks below throws.
            using (await BusyController.EnterBusyModeAsync().ConfigureAwait(true)) {
                if (panelToRemove == null) {
                    throw new ArgumentNullException(nameof(panelToRemove), "Cannot remove a null split panel!");
                }
                
                // The primary panel may never be removed; the attempt throws.
                if (panelToRemove.IsPrimaryPanel) {
                    // Not allowed
                    throw new InvalidOperationException("Attempted to close the primary split panel. This is not allowed in the current implementation.");
                }

                var panelToRemoveViewModel = SplitPanels.FirstOrDefault(x => x == panelToRemove);
                
                if (panelToRemoveViewModel == null) {
                    throw new ArgumentException("Cannot remove the split panel. It was not found in the collection.", nameof(panelToRemove));
                }

                if (doMoveTabs) {
                    // Decrement index to move tabs into the next split panel
                    int targetIndex = SplitPanels.IndexOf(panelToRemoveViewModel) - 1;
                    
                    if (targetIndex < 0) {
                        Logger.Warn("Target split panel index was less than 0.");
                        targetIndex = 0; // Recover to primary panel instead
                    }
                    
                    await panelToRemove.TransferTabsToAsync(SplitPanels[targetIndex]).ConfigureAwait(true);
                }

                // When the removed panel was active, the previous panel is offered the active
                // state before removal. OnUserInteraction switches it only if that panel has tabs.
                if (panelToRemoveViewModel.IsActive) {
                    // Decrement index to move workspace tabs into the active state
                    int targetIndex = SplitPanels.IndexOf(panelToRemoveViewModel) - 1;
                    
                    if (targetIndex < 0) {
                        Logger.Warn("Target split panel index was less than 0.");
                        targetIndex = 0; // Recover to primary panel instead
                    }

                    OnUserInteraction(SplitPanels[targetIndex]);
                }

                // The panel leaves the collection before it is shut down and disposed, so no
                // binding or loop reaches it during teardown.
                if (!SplitPanels.Remove(panelToRemoveViewModel)) {
                    throw new Exception("Failed to removed split panel item!");
                }
                
                // Remove event handlers and other references to this instance
                await panelToRemoveViewModel.OnShutdownAsync(updateMessage: null).ConfigureAwait(true);
                panelToRemoveViewModel.Dispose();
            }
        }

        /// <summary>
        /// Counts tabs showing the given source across all panels. Example: panels with 2, 0 and 1
        /// matching tabs give 3. A null source throws.
        /// </summary>
        public int GetTabItemsCount(AbstractDataSourceInfo sourceInfo) {
            if (sourceInfo == null) {
                throw new ArgumentNullException(nameof(sourceInfo));
            }

            return SplitPanels.Sum(x => x.GetTabItemsCount(sourceInfo));
        }

        /// <summary>
        /// Only the active panel updates the title bar. When that panel has no tabs left, every
        /// panel is deactivated and the first one is made active.
        /// </summary>
        public void OnSelectedSourceTabChanged(ISplitPanel origin, AbstractDataSourceInfo selectedSourceInfo) {
            if (origin.IsActive) {
                TitleBarViewModel.UpdateSourceAndUserInfo(selectedSourceInfo);
                
                // Case: There are no remaining tabs (the last one was closed).
                // Set the first panel active in this case. No user interaction is necessary to be done,
                // this is an exception path, can be only reached when all child splits were closed
                if (origin.GetTabItemsCount() == 0) {
                    foreach (var source in SplitPanels) {
                        source.IsActive = false;
                    }
                    
                    SplitPanels.First().IsActive = true;
                }
            }
        }

        /// <summary>
        /// Activates the panel the user interacted with and deactivates all others. A panel with
        /// tabs that is already active is left alone. A panel with tabs that is inactive becomes
        /// active. An active panel that just lost its last tab is processed again to refresh the
        /// title bar. An inactive panel without tabs changes nothing.
        /// </summary>
        public void OnUserInteraction(ISplitPanel origin) {
            if (origin == null) {
                return;
            }
            
            // Ensures that exactly one component is marked active while underlying data does not affect the visible state
            // (e.g. a tabs project selection is not a user interaction event)
            bool hasWorkspaceTabs = origin.GetTabItemsCount() > 0;
            bool wasJustActivated = false;
            
            if (hasWorkspaceTabs && origin.IsActive) {
                // Is already active?
                return;
            }
            
            if (hasWorkspaceTabs && !origin.IsActive) {
                wasJustActivated = true;
            }
            else if (!hasWorkspaceTabs && origin.IsActive) {
                // Case: Originally active panel lost the last tab state. Only update the UI when this happens
                // There is always at least one active
                wasJustActivated = true;
            }

            if (!wasJustActivated) {
                return;
            }
            
            // Every panel is cleared first so only the origin ends up active.
            foreach (var source in SplitPanels) {
                source.IsActive = false;
            }
            
            origin.IsActive = true;
            
            // The null check covers calls made before OnResumeAsync has created the title bar.
            TitleBarViewModel?.UpdateSourceAndUserInfo(origin.SelectedTabDataSourceInfo);
        }

        public void DarkenBackground(bool doDarken) {
            DoShowDialogOverlay = doDarken;
        }
        #endregion

        #region API errors
        /// <summary>
        /// Shows each API exception in its own dialog on a worker task, with at most three open at
        /// once.
        /// </summary>
        private void OnApiException((Exception, AbstractRequest) args) {
            TaskUtilities.FireAndForgetSafeAsync(Task.Run(async () => {
                // The increment both reserves a slot and tests the limit. Example: with three
                // dialogs open, the fourth call reads 4, which is over 3, so it undoes its
                // increment, logs and shows nothing.
                if (Interlocked.Increment(ref _OpenApiExceptionDialogsCounter) > MAX_API_EXCEPTION_DIALOGS) {
                    Interlocked.Decrement(ref _OpenApiExceptionDialogsCounter);
                    Logger.Fatal("[OnApiException] Reached limit of open API exception dialogs.");
                    return;
                }
                
                try {
                    var dialogVm = GenericDialogViewModel
                                  .FromUnhandledException(args.Item1)
                                  .SetAllowMinimize(true)
                                  .Build();
                    await DialogController.ShowDialogAsync(dialogVm).ConfigureAwait(false);
                } finally {
                    // The slot is freed when the dialog closes, and also if building or showing it
                    // throws.
                    Interlocked.Decrement(ref _OpenApiExceptionDialogsCounter);
                }
            }), this);
        }
        #endregion
        
        #region Templates synchronization

        /// <summary>
        /// Delete/Sync templates on UI culture change and app start
        /// </summary>
        private void InitTemplateFileHandling() {
            // The folder names are read inside the action, so each run uses the strings of the
            // culture that is current at that time.
            Action actualSyncAction = () => {
                // The templates are a mix of localized and hardcoded file information names (folders):
                string templateFolderName = ViewLocalizationManager.Instance.TEMPLATE_FOLDER_NAME;
                string schemaFolderName = ViewLocalizationManager.Instance.TEMPLATE_SCHEMA_FOLDER_NAME;
                string trendFolder = ViewLocalizationManager.Instance.TEMPLATE_TREND_FOLDER_NAME;
                TemplateSynchronizer.TryCopyTemplates(templateFolderName, schemaFolderName, trendFolder);
            };
            
            var settings = SimpleIoc.Default.GetInstance<ISettingsModel>();
            // Every culture change starts a new sync on a worker thread; the handler stays
            // attached for the settings object's lifetime.
            settings.AppSettings.OnUiCultureSettingsChanged += () => {
                // Sync template files asynchronously on UI culture changes
                TaskUtilities.FireAndForgetSafeAsync(Task.Run(() => {
                    actualSyncAction();
                }), this);
            };

            // Sync template files asynchronously on UI start culture
            TaskUtilities.FireAndForgetSafeAsync(Task.Run(() => {
                actualSyncAction();
            }), this);
        }
        #endregion
        
        #region OPC UA plugin

        /// <summary>
        /// The plugin is initialized with this view model, and its state changes are shown as
        /// snackbar messages.
        /// </summary>
        private void InitializeOpcUaPluginManager() {
            IOpcUaPluginManager opcUaPlugin = SimpleIoc.Default.GetInstance<IOpcUaPluginManager>();
            opcUaPlugin.Initialize(this);
            
            opcUaPlugin.OnIsRunningChanged += OpcUaPluginOnIsRunningChanged;
            opcUaPlugin.OnConnectedClientsChanged += OpcUaPluginOnConnectedClientsChanged;
        }

        private async Task ShutdownOpcUaPluginManagerAsync() {
            if (!SimpleIoc.Default.ContainsCreated<IOpcUaPluginManager>()) {
                return;
            }
            
            var opcUaPlugin = SimpleIoc.Default.GetInstance<IOpcUaPluginManager>();

            // The plugin shutdown is awaited on a worker thread; the handlers are removed only
            // afterwards, so messages raised while it stops are still queued.
            await Task.Run(async () => {
                await opcUaPlugin.ShutdownAsync().ConfigureAwait(false);
            }).ConfigureAwait(false);
            
            opcUaPlugin.OnIsRunningChanged -= OpcUaPluginOnIsRunningChanged;
            opcUaPlugin.OnConnectedClientsChanged -= OpcUaPluginOnConnectedClientsChanged;
        }

        /// <summary>
        /// Queues the started text when isRunning is true and the stopped text otherwise.
        /// </summary>
        private void OpcUaPluginOnIsRunningChanged(bool isRunning) {
            string displayMessage = isRunning 
                ? ViewLocalizationManager.Instance.NOTIFY_OPC_SERVER_STARTED 
                : ViewLocalizationManager.Instance.NOTIFY_OPC_SERVER_STOPPED;
            
            SnackbarMessageQueue.Enqueue(displayMessage);
        }

        private void OpcUaPluginOnConnectedClientsChanged(object sender, ConnectedClientsChangedEventArgs e) {
            // Any trigger other than Connect is reported with the disconnect text.
            string displayMessage = e.EventTrigger == ConnectedClientsChangedEventArgs.Trigger.Connect 
                ? ViewLocalizationManager.Instance.NOTIFY_OPC_SERVER_CLIENT_CONNECT 
                : ViewLocalizationManager.Instance.NOTIFY_OPC_SERVER_CLIENT_DISCONNECT;
            
            SnackbarMessageQueue.Enqueue(displayMessage);
        }
        #endregion
        
        #region License check

        /// <summary>
        /// The handler is always removed first, so calling this with true several times still
        /// leaves a single subscription.
        /// </summary>
        private void SubscribeLicenseChangedEvent(bool doSubscribe) {
            ISoftwareLicenseHandler softwareLicenseHandler = SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>();
            softwareLicenseHandler.OnLicenseLoader -= OnLicenseLoaderEvent;

            if (doSubscribe) {
                softwareLicenseHandler.OnLicenseLoader += OnLicenseLoaderEvent;
            }
        }

        /// <summary>
        /// A license load that yields a valid license needs nothing more. Any other result
        /// schedules one extra full check after the delay, which may show the license dialog.
        /// </summary>
        private void OnLicenseLoaderEvent(object sender, EventArgs e) {
            var licenseResult = SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>().CheckLicense();
            
            // Only schedule license check if failed
            if (licenseResult == LicenseResult.Valid) {
                return;
            }

            // Delay execution of the license check to ensure the update went through (for the first time as well)
            // and to catch soft faults (license is now invalid, but after a while it is again valid..).
            TaskUtilities.FireAndForgetSafeAsync(Task.Run(async () => {
                await Task.Delay(TimeSpan.FromSeconds(CHECK_LICENSE_AFTER_CHANGE_DELAY_SEC)).ConfigureAwait(false);
                Logger.Debug($"[{nameof(MainViewModel)}] Run additional license check.");
                
                // Handle UI considerations on the UI thread: Dialog popup etc.,
                // As this is an additional license check -> Do not reset busy state etc. if result is neither valid nor invalid
                await CheckSoftwareLicenseAsync().ConfigureAwait(false);
            }), this);
        }

        /// <summary>
        /// Loads the saved license if none is loaded and checks it. An invalid result or an
        /// exception leads to the license dialog, unless one is already open; only a check that
        /// needs no dialog goes on to the expiry reminder.
        /// </summary>
        private async Task CheckSoftwareLicenseAsync(string message = null) {
            bool shouldShowDialog = false;
            
            try {
                ISoftwareLicenseHandler softwareLicenseHandler = SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>();

                if (!softwareLicenseHandler.IsLicenseLoaded) {
                    softwareLicenseHandler.LoadSavedLicense();
                }

                if (softwareLicenseHandler.CheckLicense() != LicenseResult.Valid) {
                    shouldShowDialog = true;
                }
            }
            catch (Exception e) {
                // A failure replaces any message given by the caller with the load-failed hint,
                // and the exception is reported separately without waiting.
                shouldShowDialog = true;
                message = ViewLocalizationManager.Instance.TXT_HINT_LICENSE_LOAD_FAILED;
                TaskUtilities.FireAndForgetSafeAsync(HandleErrorAsync(e));
            } finally {
                /*
                 * Check if dialog with the software license select should be shown
                 */
                if (shouldShowDialog && !_IsLicensingDialogOpen) {
                    // A message that is not blank is shown with Error severity; without one, the
                    // dialog keeps its own default severity.
                    Severity? severity = !string.IsNullOrWhiteSpace(message) ? Severity.Error : (Severity?)null;
                    await ShowRequestSoftwareLicenseDialogAsync(message, severity).ConfigureAwait(true);
                }
            }

            // Reminder if software license is about to expire
            // If license is invalid we have already shown a dialog - no need to show another dialog
            if (!shouldShowDialog) {
                // An invalid license has already produced a dialog, so the expiry reminder is
                // shown only when no dialog was needed.
                await RemindExpiringSoftwareLicenseAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// If a valid license was found -> This function reminds the user if license will soon expire (e.g., no time left to request a new one).
        /// </summary>
        private async Task RemindExpiringSoftwareLicenseAsync() {
            var reminderChecker = new SoftwareLicenseExpirationReminder();

            // The reminder decides from the current time whether to remind and how many days
            // remain; the acknowledgement saved afterwards is part of that decision.
            if (reminderChecker.ShouldShowReminder(DateTime.Now, out int remainingDays)) {
                Logger.Info($"[{nameof(MainViewModel)}.{nameof(RemindExpiringSoftwareLicenseAsync)}] Software license will expire in {remainingDays} days.");
                
                var title = ViewLocalizationManager.Instance.DIAG_LICENSE_EXPIRY_TITLE;

                // Picks the text by the remaining days: 0 gives the today text, 1 the tomorrow
                // text, and for example 5 fills 5 into the several-days text.
                string description = remainingDays switch
                {
                    0 => ViewLocalizationManager.Instance.DIAG_LICENSE_EXPIRY_TODAY,
                    1 => ViewLocalizationManager.Instance.DIAG_LICENSE_EXPIRY_TOMORROW,
                    _ => string.Format(CultureInfo.InvariantCulture, ViewLocalizationManager.Instance.DIAG_LICENSE_EXPIRY_MULTIPLE_DAYS, remainingDays)
                }; 
                
                var dialogVm = GenericDialogViewModel
                              .FromWarning(title, description)
                              .SetAllowMinimize(false)
                              .SetDisplayButtons(MessageBoxButton.OK)
                              .SetDoDarkenBackground(true)
                              .Build();
                
                await DialogController.ShowDialogAsync(dialogVm).ConfigureAwait(false);
                
                // The acknowledgement is saved only after the user has closed the warning.
                reminderChecker.SaveReminderAcknowledged(remainingDays);
            }
        }

        /// <summary>
        /// Shows the license selection dialog and marks it open for its whole duration. Cancel
        /// forces the application to shut down.
        /// </summary>
        private async Task ShowRequestSoftwareLicenseDialogAsync(string message, Severity? severity) {
            var selectLicenseDialog = new SelectLicenseDialogViewModel(message);

            if (severity.HasValue) {
                selectLicenseDialog.MessageSeverity = severity.Value;
            }

            try {
                _IsLicensingDialogOpen = true;

                // Close the application by forced user decision.
                // We might want to re-evaluate that decision in the future (i.e. give an option to exit the dialog).
                // However since we reached this point because of the expired license the app will always be locked
                // regardless of the decisions made here.
                // Note: Shutting down is not strictly necessary. The effect is that the app simply cannot be used anymore (all functionality is locked).
                //       In that sense we are closing the UI and killing the application in order to indicate the user that the software license is invalid
                //       yet we can never get rid of this message.
                if (await DialogController.ShowDialogAsync(selectLicenseDialog).ConfigureAwait(true) == DialogResult.Cancel) {
                    await ExecuteOnUiThreadAsync(() => {
                        // The flag is set before Shutdown, so HandleNavigateAsync allows the
                        // closing even if the export question would keep the app open.
                        _DoEnforceShutdown = true;
                        Logger.Warn("Force shutdown due to expired license.");
                        Application.Current.Shutdown();
                    }, DispatcherPriority.Normal).ConfigureAwait(true);
                }
            } finally {
                // The flag is cleared in finally, so a failing dialog does not block later license
                // dialogs.
                _IsLicensingDialogOpen = false;
            }
        }
        #endregion
        
        #region  Check non empty split panels for tabs

        /// <summary>
        /// Returns No without a dialog when the count is zero. Otherwise it shows a warning with
        /// the tab count filled in and relabeled Yes and No buttons, and returns the user's choice.
        /// </summary>
        private Task<DialogResult> ShowRemoveNonEmptySplitPanelDialogAsync(int tabsCount) {
            if (tabsCount == 0) {
                return Task.FromResult(DialogResult.No);
            }
            
            var lvm = ViewLocalizationManager.Instance;
            
            string title = lvm.TXT_SPLIT_SCREEN_CLOSE_NON_EMPTY_TITLE;
            string msg = lvm.TXT_SPLIT_SCREEN_CLOSE_NON_EMPTY_MSG;
            msg = string.Format(CultureInfo.InvariantCulture, msg, tabsCount);
            
            var dialogVm = GenericDialogViewModel.FromWarning(title, msg).SetDisplayButtons(MessageBoxButton.YesNoCancel).Build();
            dialogVm.YesButtonText = lvm.BTN_SPLIT_SCREEN_CLOSE_NON_EMPTY_MOVE;
            dialogVm.NoButtonText = lvm.BTN_SPLIT_SCREEN_CLOSE_NON_EMPTY_CLOSE;
            return DialogController.ShowDialogAsync(dialogVm);
        }
        #endregion
        
        #region Shutdown trend auto export

        /// <summary>
        /// Returns false to keep the app open and true to let it close. With no export enabled, or
        /// with an empty state list, it returns true at once. A forced call skips the confirmation
        /// and the failure question but still runs the exports.
        /// </summary>
        private async Task<bool> HandleNavigateShutdownTrendAutoExportsAsync(bool doForce) {
            // Check if trend export is enabled -> If so, request confirmation
            // We must first get the AutoTrendExportManager as it might not be instantiated at this point
            IAutoTrendExportManager autoExportManager = SimpleIoc.Default.GetInstance<IAutoTrendExportManager>();
            var currentExportStates = autoExportManager.GetCurrentAutoExportStates();
            
            // Early exit: Nothing left to do if shutdown if export is disabled.
            // Otherwise we need to ask the user and potentially block shutdown.
            if (currentExportStates.All(x => !x.IsEnabled)) {
                return true;
            }

            // Starts as OK so a forced call goes straight to the export branch.
            var dialogResult = DialogResult.OK;
            var locManager = ViewLocalizationManager.Instance;
            var dialogController = SimpleIoc.Default.GetInstance<IDialogController>();

            if (!doForce) {
                GenericDialogViewModel dialogViewModel = GenericDialogViewModel
                    .FromWarning(locManager.TXT_DIAG_SHUTDOWN_EXPORT_IS_ENABLED_TITLE, locManager.TXT_DIAG_SHUTDOWN_EXPORT_IS_ENABLED_MSG)
                    .SetDisplayButtons(MessageBoxButton.YesNoCancel)
                    .SetDoDarkenBackground(true)
                    .Build();

                dialogResult = await dialogController.ShowDialogAsync(dialogViewModel).ConfigureAwait(false);

                // Early exit, cancel shutdown, change nothing
                if (dialogResult == DialogResult.Cancel) {
                    return false;
                }
            }

            // Only an OK result runs the final exports; any other result that is not Cancel allows
            // shutdown without exporting.
            if (dialogResult == DialogResult.OK) {
                // Show visual indication to user (since this can take some time)
                var exportingDialog = GenericDialogViewModel
                    .FromWarning(locManager.TXT_DIAG_SHUTDOWN_EXPORT_IS_ENABLED_TITLE, locManager.TXT_DIAG_FORCE_AUTO_EXPORT_MSG)
                    .SetDisplayButtons(MessageBoxButton.OK)
                    .SetDoDarkenBackground(true)
                    .SetSeverity(Severity.IntermediateProgress)
                    .Build();
                // The dialog is shown without waiting, and it can only be closed by the code
                // below.
                exportingDialog.IsOkOrYesButtonEnabled = false;    // User should not be able to close this dialog manually
                TaskUtilities.FireAndForgetSafeAsync(Task.Run(() => dialogController.ShowDialogAsync(exportingDialog)), this);

                bool success = true;

                // Export all files as of the current state
                foreach (var kvp in currentExportStates.Where(x => x.IsEnabled)) {
                    // Export synchronously (we must be able to wait until we can go ahead and shutdown the app)
                    if (!await autoExportManager.ForceExportAsync(kvp.SourceInfo.SourceId).ConfigureAwait(false)) {
                        success = false;
                        Logger.Error("Failed to run forced auto export.");
                    }
                }
                
                // The dialog was opened without waiting, so its Completion may still be null; it
                // is polled every 250 ms until it can be completed.
                while (exportingDialog.Completion == null) {
                    await Task.Delay(TimeSpan.FromMilliseconds(250)).ConfigureAwait(false);
                }
                
                // Completing the dialog's result closes the progress dialog.
                exportingDialog.Completion.TrySetResult(DialogResult.OK);
                
                // After a failed export the user chooses whether to close anyway; any result other
                // than OK keeps the app open.
                if (!doForce && !success) {
                    GenericDialogViewModel dialogViewModel = GenericDialogViewModel
                        .FromWarning(locManager.TXT_DIAG_FORCE_AUTO_EXPORT_FAILED_TITLE, locManager.TXT_DIAG_FORCE_AUTO_EXPORT_FAILED_ON_SHUTDOWN_MSG)
                        .SetDisplayButtons(MessageBoxButton.YesNo)
                        .SetDoDarkenBackground(true)
                        .SetSeverity(Severity.Error)
                        .Build();

                    dialogResult = await dialogController.ShowDialogAsync(dialogViewModel).ConfigureAwait(false);
                    
                    // Early exit, cancel shutdown, change nothing
                    if (dialogResult != DialogResult.OK) {
                        return false;
                    }
                }
            }

            return true;
        }
        #endregion
        
        #region Main command bar

        private IAsyncCommand _BackingFieldCancelBusyTaskCommand;

        /// <summary>
        /// The command is created on first access and cached. It cancels the token source given to
        /// EnterBusyMode and throws if there is none, for example after LeaveBusyMode has cleared
        /// it.
        /// </summary>
        public IAsyncCommand CancelBusyTaskCommand => _BackingFieldCancelBusyTaskCommand ?? (_BackingFieldCancelBusyTaskCommand = new AsyncCommand(() => {
            Logger.Debug($"[{nameof(MainViewModel)}.{nameof(CancelBusyTaskCommand)}] CancellationToken={_IsBusyCancellationTokenSource}");
            
            if (_IsBusyCancellationTokenSource == null) {
                // NOTE: The code should never reach here, this would be a bug
                throw new InvalidOperationException("Cancellation of this task is not possible. No cancellation token was provided.");
            }
            
            _IsBusyCancellationTokenSource.Cancel();
        }, this));

        
        /// <summary>
        /// Handle title bar settings btn
        /// </summary>
        private void TitleBarViewModelOnSettingsButtonPressed() {
            // The settings button toggles the view: the first press creates and resumes a settings
            // view model, and the next press closes it as if its close button had been pressed.
            if (SettingsViewModel == null) {
                SettingsViewModel = new SettingsViewModel();
                SettingsViewModel.SettingsCloseButtonPressed += SettingsViewModel_SettingsCloseButtonPressed;

                TaskUtilities.FireAndForgetSafeAsync(SettingsViewModel.OnResumeAsync());
            }
            else {
                SettingsViewModel_SettingsCloseButtonPressed();
            }
        }

        /// <summary>
        /// Detaches from the settings view, suspends it without waiting and clears the property,
        /// which hides it. With no settings open this only sets null again.
        /// </summary>
        private void SettingsViewModel_SettingsCloseButtonPressed() {
            if (SettingsViewModel != null) {
                SettingsViewModel.SettingsCloseButtonPressed -= SettingsViewModel_SettingsCloseButtonPressed;
                TaskUtilities.FireAndForgetSafeAsync(SettingsViewModel.OnSuspendAsync());
            }
            SettingsViewModel = null;
        }
        #endregion

        #region Background task progress update

        /// <summary>
        /// A missing event argument is reported as 0 progress; the value only passes through the
        /// sampled stream.
        /// </summary>
        private void BackgroundProgressReporterOnProgressChanged(object sender,
                                                                 ProgressChangedEventArgs e) {
            _BackgroundProgressThrottlingSubject?.OnNext(e?.Progress ?? 0);
        }

        /// <summary>
        /// A new handle, or none, also resets the progress to 0 through the sampled stream.
        /// </summary>
        private void BackgroundProgressReporterOnMainProgressHandleChanged(object sender,
                                                                           BackgroundTaskProgressHandle e) {
            IsBackgroundTaskRunning = e != null;
            
            _BackgroundProgressThrottlingSubject?.OnNext(0);
        }

        /// <summary>
        /// Dialog notifications open a dialog that is not awaited. Any other type becomes a
        /// snackbar message; one with both title and message blank is dropped.
        /// </summary>
        private void BackgroundProgressReporterOnShowNotification(object sender, Notification e) {
            if (e == null) {
                return;
            }
           
            // Check if notification type = USER_INTERACTION -> Overlay (top center of the app)
            if (e.NotificationType == Notification.Type.Dialog) {    
                var notificationDialogVm = GenericDialogViewModel.Builder()
                                            .SetTitle(e.Title ?? string.Empty)
                                            .SetDescription(e.Message ?? string.Empty)
                                            .SetSeverity(e.Severity)
                                            .SetDisplayButtons(MessageBoxButton.OK)
                                            .SetDoDarkenBackground(true)
                                            .SetException(e.FailureCause)
                                            .Build();
                
                TaskUtilities.FireAndForgetSafeAsync(SimpleIoc.Default.GetInstance<IDialogController>()
                                                              .ShowDialogAsync(notificationDialogVm), this);
            }
            else {
                // Notification type = SILENT
                if (string.IsNullOrWhiteSpace(e.Title) && string.IsNullOrWhiteSpace(e.Message)) {
                    return;
                }

                // Title and message are joined with a space when both are set. Example: title
                // "Export" and message "done" give "Export done". Otherwise the non-blank one is
                // used alone.
                string message;
                if (string.IsNullOrWhiteSpace(e.Title)) {
                    message = e.Message;
                }
                else if (string.IsNullOrWhiteSpace(e.Message)) {
                    message = e.Title;
                }
                else {
                    message = e.Title + " " + e.Message;
                }

                // The OK action does nothing beyond dismissing the message.
                SnackbarMessageQueue.Enqueue(message, ViewLocalizationManager.Instance.BTN_OK, () => { });
            }
        }
        #endregion


        #region IDisposable implementation
        /// <summary>
        /// The subscription is disposed before the subject so no sampled value arrives after the
        /// subject is gone. The timer is disposed under its lock to avoid racing a running
        /// callback. Unregistering IErrorHandler lets a later instance register itself in
        /// OnResumeAsync.
        /// </summary>
        public void Dispose() {
            _BackgroundProgressThrottlingSubscription?.Dispose();
            _BackgroundProgressThrottlingSubscription = null;
            
            _BackgroundProgressThrottlingSubject?.Dispose();

            lock (_DelayedBusyModeProgressTimerLock) {
                _DelayedBusyModeProgressTimer?.Dispose();
            }
            
            _IsBusyCancellationTokenSource?.Dispose();

            if (SimpleIoc.Default.IsRegistered<IErrorHandler>()) {
                SimpleIoc.Default.Unregister<IErrorHandler>();
            }
        }
        #endregion
    }
}
