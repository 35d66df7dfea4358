/*
 * Keeps the list of error log entries for one data source tab, either a connected boiler or an
 * imported file, and lets the user filter it by entry type, acknowledge single errors on live
 * sources and export the visible entries to a checksummed file. On the first resume, a background
 * fetch fills the full entry list and the view model subscribes to the model's live error events.
 * From then on, new entries are inserted in timestamp order into the full list and, if they pass
 * the active filters, into the bound visible collection. Three locks guard the filter set, the
 * full list and the visible collection. Each path copies data out under a lock before it works on
 * it, so no two of these locks are ever held at once. Filter choices are written to and read back
 * from the navigation bundle on suspend and resume.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using Common;
using Communication.Common.Api.Requests.Errors;
using GalaSoft.MvvmLight.Ioc;
using Logging;
using Microsoft.Win32;
using Visualization.App.Model.Common;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Checksum;
using Visualization.App.Model.Common.ImportExport.Util;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Common.Progress;
using Visualization.App.Model.Diagnosis.Errors;
using Visualization.App.ViewModel.Dialog.Generic;
using Visualization.App.ViewModel.Dialog.Mail;
using Visualization.App.ViewModel.Dialog.ProtocolMetaData;
using Visualization.App.ViewModel.ViewState.Data;
using Visualization.App.Model.Common.Exceptions;
using Visualization.App.Model.Settings;
using Visualization.App.Utils;
using Visualization.App.Model.Common.Licensing;
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using Severity = Visualization.App.ViewModel.Dialog.Generic.Severity;

namespace Visualization.App.ViewModel.SubContent.Diagnosis.Errors
{
    internal class ErrorsSubContentViewModel : TabSubContentViewModel, IExtendedLifecycleViewModel, IDisposable
    {
        /// <summary>
        /// Bundle key for the saved filter set. The value is the enabled entry type names joined
        /// with ';', for example "Alert;Warning".
        /// </summary>
        private const string BUNDLE_KEY_LOGS_FILTER = nameof(ErrorsSubContentViewModel) + "_" + "LOGS_FILTER";

        /// <summary>
        /// Starts true and is cleared by the first resume, so the fetch and the event subscription
        /// happen only once per instance, however often the tab is resumed.
        /// </summary>
        private bool _IsInitialized = true;
        private bool _IsDisposed;
        /// <summary>
        /// Created on the first resume for the initial fetch and cancelled and released in Dispose.
        /// </summary>
        private CancellationTokenSource _CancellationTokenSource;

        private readonly IErrorLogsModel _ErrorLogsModel;

        private readonly IList<ErrorEntryType> _Filters = new List<ErrorEntryType>(); // Do not use ObservableCollection as we need to lock all modifying access.
        /// <summary>
        /// Guards every read and write of _Filters. An empty filter set means every entry type is
        /// shown.
        /// </summary>
        private readonly object _FiltersLock = new object();

        /// <summary>
        /// Full unfiltered entry list, kept newest first. Fetches replace it and live events insert
        /// into it. The visible collection is always rebuilt or extended from this list.
        /// </summary>
        private readonly List<ErrorEntry> _LogEntries = new List<ErrorEntry>(); // Do not use ObservableCollection as we need to lock all modifying access.
        private readonly object _LogEntriesLock = new object();

        public RangedObservableCollection<ErrorEntry> VisibleErrorLogEntries { get; } = new RangedObservableCollection<ErrorEntry>(); // Already an implementation of a thread safe list (with enter exit lock object)!
        /// <summary>
        /// Lock registered with WPF in OnCreateAsync. Every write to VisibleErrorLogEntries takes
        /// it, so bindings and background threads never touch the collection at the same time.
        /// </summary>
        private readonly object _VisibleErrorLogEntriesLock = new object();

        public ErrorsSubContentViewModel(AbstractDataSourceInfo tabSourceInfo, Bundle savedInstanceBundle, INavigationController navigationController, IBusyController busyController) : 
            base(tabSourceInfo, savedInstanceBundle, navigationController, busyController)
        {
            // Resolved from the global container, so the model instance is shared with whatever
            // raises the error log events this view model subscribes to.
            _ErrorLogsModel = SimpleIoc.Default.GetInstance<IErrorLogsModel>();
            // setup import info
            if (tabSourceInfo is ImportedDataSourceInfo importedDataSourceInfo)
            {
                // IsImport is get-only, so it can only be set here. Imported tabs keep their file
                // header for checksum decisions during export.
                IsImport = true;
                FileHeader = importedDataSourceInfo.FileHeader;
            }
        }

        /// <summary>
        /// Set true while FetchLogEntriesAsync runs and reset on every exit path of that method,
        /// including cancellation and failure.
        /// </summary>
        public bool IsLoadingErrors
        {
            get => _IsLoadingErrors;
            set
            {
                if (_IsLoadingErrors == value) return;
                _IsLoadingErrors = value;
                RaisePropertyChanged(nameof(IsLoadingErrors));
            }
        }
        private bool _IsLoadingErrors;

        /// <summary>
        /// Each filter setter ignores unchanged values. It then raises the change and adds its type
        /// to, or removes it from, the filter set, which refreshes the visible list in the
        /// background.
        /// </summary>
        public bool IsAlarmFilterEnabled
        {
            get => _IsAlarmFilterEnabled;
            set
            {
                if (_IsAlarmFilterEnabled == value) return;
                _IsAlarmFilterEnabled = value;
                RaisePropertyChanged(nameof(IsAlarmFilterEnabled));
                OnFilterChanged(ErrorEntryType.Alert, value);
            }
        }
        private bool _IsAlarmFilterEnabled;

        public bool IsErrorFilterEnabled
        {
            get => _IsErrorFilterEnabled;
            set
            {
                if (_IsErrorFilterEnabled == value) return;
                _IsErrorFilterEnabled = value;
                RaisePropertyChanged(nameof(IsErrorFilterEnabled));
                OnFilterChanged(ErrorEntryType.Error, value);
            }
        }
        private bool _IsErrorFilterEnabled;

        public bool IsWarningFilterEnabled
        {
            get => _IsWarningFilterEnabled;
            set
            {
                if (_IsWarningFilterEnabled == value) return;
                _IsWarningFilterEnabled = value;
                RaisePropertyChanged(nameof(IsWarningFilterEnabled));
                OnFilterChanged(ErrorEntryType.Warning, value);
            }
        }
        private bool _IsWarningFilterEnabled;

        public bool IsInfoFilterEnabled
        {
            get => _IsInfoFilterEnabled;
            set
            {
                if (_IsInfoFilterEnabled == value) return;
                _IsInfoFilterEnabled = value;
                RaisePropertyChanged(nameof(IsInfoFilterEnabled));
                OnFilterChanged(ErrorEntryType.Info, value);
            }
        }
        private bool _IsInfoFilterEnabled;

        /// <summary>
        /// Starts true and is only turned off in OnCreateAsync, for a connected boiler whose
        /// controller type is e2.
        /// </summary>
        public bool IsInfoFilterAvailable
        {
            get => _IsInfoFilterAvailable;
            private set
            {
                if (_IsInfoFilterAvailable == value) return;
                _IsInfoFilterAvailable = value;
                RaisePropertyChanged(nameof(IsInfoFilterAvailable));
            }
        }
        private bool _IsInfoFilterAvailable = true;

        /// <summary>
        /// True only for a connected boiler whose connection exists and reports the acknowledge
        /// feature.
        /// </summary>
        public bool IsAcknowledgeErrorsSupported
        {
            get => _IsAcknowledgeErrorsSupported;
            private set
            {
                if (_IsAcknowledgeErrorsSupported == value) return;
                _IsAcknowledgeErrorsSupported = value;
                RaisePropertyChanged(nameof(IsAcknowledgeErrorsSupported));
            }
        }
        private bool _IsAcknowledgeErrorsSupported;

        /// <summary>
        /// Set from an imported source in the constructor. Export reads its checksum state to
        /// choose the checksum mode.
        /// </summary>
        public FileHeader FileHeader
        {
            get => _BackingFieldFileHeader;
            private set
            {
                if (_BackingFieldFileHeader == value) return;
                _BackingFieldFileHeader = value;
                RaisePropertyChanged(nameof(FileHeader));
            }
        }
        private FileHeader _BackingFieldFileHeader;

        public bool IsImport { get; }

        // ============================================================
        // Handle Lifecycle
        // ============================================================

        protected override Task OnResumeAsync(IReadOnlyBundle savedInstance)
        {
            LogOnResume();

            // Restoring runs on every resume, before the first-time check. It only adds types and
            // turns flags on, and never clears filters that are already set.
            RestoreViewState(savedInstance);

            if (!_IsInitialized) return Task.CompletedTask;

            _CancellationTokenSource = new CancellationTokenSource();
            // The fetch runs on the thread pool and is not awaited, so resume returns at once.
            // Faults are handed to the fire-and-forget helper with this instance.
            TaskUtilities.FireAndForgetSafeAsync(Task.Run(async () => { await FetchLogEntriesAsync(_CancellationTokenSource.Token).ConfigureAwait(false); }), this);
            // The subscription is made after the fetch starts. A live event that arrives before
            // the fetch finishes is inserted into the list, and the fetch then clears that list
            // and replaces it with the fetched result.
            _ErrorLogsModel.OnErrorLogReceived += OnNewErrorLogReceived;

            _IsInitialized = false;

            return Task.CompletedTask;
        }

        protected override Task OnSuspendAsync(Bundle saveInstance)
        {
            LogOnSuspend();

            // Filters are saved on every suspend so that RestoreViewState can reapply them on the
            // next resume.
            SaveViewState(saveInstance);

            return Task.CompletedTask;
        }

        // ============================================================
        // Handle Navigation State
        // ============================================================

        public override SubContentNavigationStateEnum NavigationState => SubContentNavigationStateEnum.Diagnosis;

        // ============================================================
        // Handle Extended Lifecycle
        // ============================================================

        public Task OnCreateAsync()
        {
            // Registers the collection and its lock with WPF on the UI thread. Without this,
            // background ReplaceRange and Insert calls would fail for a bound ItemsControl.
            ExecuteOnUiThread(() =>
            {
                BindingOperations.EnableCollectionSynchronization(VisibleErrorLogEntries, _VisibleErrorLogEntriesLock);
            }, System.Windows.Threading.DispatcherPriority.Normal);

            if (TabSourceInfo.SourceType == DataSourceType.ConnectedBoiler)
            {
                // With no connection, acknowledge stays off and the Info filter stays available.
                var connection = SimpleIoc.Default.GetInstance<Communication.Manager.IBoilerConnectionsManager>().GetConnection(TabSourceInfo.SourceId);
                IsAcknowledgeErrorsSupported = connection != null && connection.IsFeatureSupported(Communication.Common.Api.IBoilerApi.ApiFeature.AcknowledgeError);
                IsInfoFilterAvailable = connection == null || connection.ConnectionInfo.ControllerType != Communication.Legacy.Settings.ControllerType.e2;
            }
            else
            {
                IsAcknowledgeErrorsSupported = false;
            }

            return Task.CompletedTask;
        }

        public Task OnDestroyAsync()
        {
            // The handler is removed before disposing, so no live event can reach this instance
            // afterwards.
            _ErrorLogsModel.OnErrorLogReceived -= OnNewErrorLogReceived;
            Dispose();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            // Guards against a second call. Cancelling stops a fetch still in flight, which then
            // exits through its OperationCanceledException catch or its IsCancellationRequested
            // check.
            if (_IsDisposed) return;
            _IsDisposed = true;

            try
            {
                _CancellationTokenSource?.Cancel();
                _CancellationTokenSource?.Dispose();
                _CancellationTokenSource = null;
            }
            catch (ObjectDisposedException)
            {
                // swallow
            }
        }

        // ============================================================
        // Commands
        // ============================================================

        public IAsyncCommand<ErrorEntry> AcknowledgeErrorCommand => _AcknowledgeErrorCommand ?? (_AcknowledgeErrorCommand = new AsyncCommand<ErrorEntry>(async (errorEntry) =>
        {
            // A thrown exception here is left to the AsyncCommand error handling that receives
            // this instance.
            if (TabSourceInfo.SourceType != DataSourceType.ConnectedBoiler)
            {
                throw new InvalidOperationException("Errors can only be acknowledged for live sources!");
            }

            // Without the license feature, the user gets a warning dialog and no request is sent.
            if (!ViewFeatureManager.Instance.IsFaultAcknowledge)
            {
                var infoDialog = GenericDialogViewModel.FromWarning(ViewLocalizationManager.Instance.DIAG_FEATURE_NOT_LICENSED_TITLE, ViewLocalizationManager.Instance.DIAG_FEATURE_NOT_LICENSED_MSG).Build();
                await DialogController.ShowDialogAsync(infoDialog).ConfigureAwait(true);
                return;
            }

            // This token source lives until both tasks below have finished, because Task.WhenAll
            // is awaited inside the using scope. A Cancel from the dialog task never hits a
            // disposed source.
            using var ctsSource = new CancellationTokenSource();
            var token = ctsSource.Token;

            var dialogVm = GenericDialogViewModel.FromInfo(ViewLocalizationManager.Instance.DIAG_ACKNOWLEDGE_ERROR_TITLE, ViewLocalizationManager.Instance.DIAG_ACKNOWLEDGE_ERROR_MSG)
                .SetDisplayButtons(MessageBoxButton.OKCancel)
                .SetSeverity(Severity.IntermediateProgress)
                .Build();

            // OK stays disabled until the request returns. While the request is pending, the user
            // can only close the dialog with Cancel, which cancels the token.
            dialogVm.IsOkOrYesButtonEnabled = false;
            // Shows the progress dialog and waits for it to close. On Cancel, it updates the text
            // and cancels the request's token. Errors while cancelling are logged, not rethrown.
            var cancelTask = Task.Run(async () =>
            {
                var result = await DialogController.ShowDialogAsync(dialogVm).ConfigureAwait(false);
                if (result == DialogResult.Cancel)
                {
                    try
                    {
                        dialogVm.Description = ViewLocalizationManager.Instance.TXT_IS_CANCELLING;
                        ctsSource.Cancel();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Failed to cancel error acknowledge request.", ex);
                    }
                }
            });

            // Sends the acknowledge request concurrently with the open dialog. It then turns the
            // same dialog into a result message, either success text or the localized status code
            // with Error severity, and enables OK.
            var errorAcknowledgeTask = Task.Run(async () =>
            {
                Logger.Info($"[{nameof(AcknowledgeErrorCommand)}] Error: {errorEntry}");
                var connectionsManager = SimpleIoc.Default.GetInstance<Communication.Manager.IBoilerConnectionsManager>();
                var connection = connectionsManager.GetConnection(TabSourceInfo.SourceId);
                var result = await connection.AcknowledgeErrorAsync(new AcknowledgeErrorRequest(errorEntry.Key, token)).ConfigureAwait(true);

                dialogVm.Description = result.WasSuccessful ? ViewLocalizationManager.Instance.DIAG_ACKNOWLEDGE_ERROR_SUCCESS : result.StatusCode.GetLocalizedMessage();
                dialogVm.MessageSeverity = result.WasSuccessful ? Severity.Info : Severity.Error;
                dialogVm.IsOkOrYesButtonEnabled = true;
            });

            // The command finishes only when the user has closed the dialog and the request has
            // completed or been cancelled.
            await Task.WhenAll(cancelTask, errorAcknowledgeTask).ConfigureAwait(true);
        }, this));

        private IAsyncCommand<ErrorEntry> _AcknowledgeErrorCommand;

        /// <summary>
        /// Export flow: create the default folder, ask for a target file, load the file header,
        /// report progress, write a snapshot of the visible entries with a checksum mode, and then
        /// offer to mail the file. A declined save dialog returns before any progress is shown.
        /// </summary>
        public IAsyncCommand ExportErrorLogsCommand => _ExportErrorLogsCommand ?? (_ExportErrorLogsCommand = new AsyncCommand(async () =>
        {
            using var progressHandle = new BackgroundTaskProgressHandle();

            var localizationManager = ViewLocalizationManager.Instance;
            ExportResult exportResult = null;

            try
            {
                var targetFolder = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings.DefaultErrorLogsExportDirectory;
                // The target is the configured export directory plus a per-source subfolder. If
                // creation fails, the save dialog still opens with that initial directory.
                targetFolder = Path.Combine(targetFolder, ExportFileNamingUtil.GetSuggestedSubDirectory(TabSourceInfo));
                var isDirectoryCreated = false;
                DirectoryUtil.TryCreateDirectoryWithPermissions(targetFolder, out isDirectoryCreated);

                var suffix = ViewLocalizationManager.Instance.TXT_EXPORT_SUFFIX_ERROR_LOGS;

                var dlg = new SaveFileDialog
                {
                    InitialDirectory = targetFolder,
                    DefaultExt = "fpr",
                    FileName = ExportFileNamingUtil.GetSuggestedFileName(TabSourceInfo, ".fpr", DateTime.Now, suffix),
                    Filter = ViewLocalizationManager.Instance.TXT_ERROR_LOGS_FILE_FILTER
                };

                // Anything other than Ok ends the command silently with only a debug log. The
                // progress handle is disposed by the using statement.
                var result = dlg.ShowDialogCentered(); // Superficially show blocking native functionality here as this is a simple dialog to catch a simple crucial information.
                if (result != DialogResult.Ok)
                {
                    Logger.Debug($"[{nameof(ExportErrorLogsCommand)}] DialogResult={result}");
                    return;
                }

                // Imported tabs reuse their own header. Live sources load it through
                // ProtocolMetaDataHelper.
                var fileHeader = await GetFileHeaderInformationAsync().ConfigureAwait(false);

                var bgProgressReporter = SimpleIoc.Default.GetInstance<IBackgroundTaskProgressReporter>();
                bgProgressReporter.ObserveHandle(progressHandle);

                progressHandle.SetIsRunning(new Notification(localizationManager.NOTIFY_DIAGNOSIS_EXPORT_STARTED, "", Notification.Type.Snackbar, Severity.Info));

                var sourceFile = dlg.FileName;

                List<ErrorEntry> logEntriesCopy;
                lock (_VisibleErrorLogEntriesLock)
                {
                    // Copies the visible, filtered entries under the lock and sorts them oldest
                    // first. OrderBy is stable, so the Reverse call puts entries with equal
                    // timestamps in the opposite of their on-screen order.
                    logEntriesCopy = VisibleErrorLogEntries.Reverse().OrderBy(x => x.Timestamp).ToList();
                }

                // Live data always gets a checksum appended. For imports, a missing or unverified
                // header exports without a checksum, an invalid one uses AppendInvalid, and any
                // other state keeps Append.
                var mode = ChecksummingCsvExporter.ChecksumMode.Append;

                if (IsImport)
                {
                    if (FileHeader == null || FileHeader.ChecksumState == ChecksumState.Unverified)
                    {
                        mode = ChecksummingCsvExporter.ChecksumMode.None;
                    }
                    else if (FileHeader?.ChecksumState == ChecksumState.Invalid)
                    {
                        mode = ChecksummingCsvExporter.ChecksumMode.AppendInvalid;
                    }
                }

                exportResult = await _ErrorLogsModel.ExportErrorLogsAsync(sourceFile, logEntriesCopy, fileHeader, mode, progressHandle.OnProgressUpdateReceived).ConfigureAwait(false);
                // The mail dialog is only offered after a successful write, and it receives the
                // chosen file path.
                if (exportResult.WasSuccessful)
                {
                    // open mail dialog for files created in user folder
                    var mailDlg = new MailSendDialogViewModel(sourceFile);
                    await DialogController.ShowDialogAsync(mailDlg).ConfigureAwait(true);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation marks the handle cancelled if it was started, and returns without a
                // finish or failure notification.
                if (progressHandle.IsRunning) progressHandle.SetIsCancelled();
                return;
            }
            catch (Exception ex)
            {
                // Any other failure becomes a failed ExportResult, so the code below reports it
                // like an unsuccessful export.
                exportResult = ExportResult.FromException(ex);
            }

            if (exportResult.WasSuccessful)
            {
                progressHandle.SetIsFinished(new Notification(localizationManager.NOTIFY_DIAGNOSIS_EXPORT_FINISHED, "", Notification.Type.Snackbar, Severity.Info));
            }
            else
            {
                // Only UnknownError is shown with Error severity. Every other result code is
                // reported as a Warning dialog.
                progressHandle.SetIsFailed(new Notification(localizationManager.TXT_DIAG_EXPORT_ERR_TITLE, ViewLocalizationManager.Instance.GetLocalizedErrorMessage(exportResult.ResultCode), Notification.Type.Dialog, exportResult.ResultCode == ExportResultCode.UnknownError ? Severity.Error : Severity.Warning));
            }
        }, this));

        private IAsyncCommand _ExportErrorLogsCommand;

        private void RestoreViewState(IReadOnlyBundle savedInstance)
        {
            try
            {
                // No saved key means nothing to restore. Unknown or malformed tokens are skipped
                // by TryParse.
                if (!savedInstance.TryGetString(BUNDLE_KEY_LOGS_FILTER, out var filterString)) return;

                var filters = filterString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                lock (_FiltersLock)
                {
                    foreach (var filter in filters)
                    {
                        if (Enum.TryParse<ErrorEntryType>(filter, out var parsedFilter))
                        {
                            if (!_Filters.Contains(parsedFilter))
                            {
                                _Filters.Add(parsedFilter);
                            }

                            // Backing fields are set directly, so OnFilterChanged is not
                            // triggered. The visible list picks up these filters at the next
                            // fetch, which reads _Filters.
                            if (parsedFilter == ErrorEntryType.Alert)
                            {
                                _IsAlarmFilterEnabled = true;
                                RaisePropertyChanged(nameof(IsAlarmFilterEnabled));
                            }
                            else if (parsedFilter == ErrorEntryType.Error)
                            {
                                _IsErrorFilterEnabled = true;
                                RaisePropertyChanged(nameof(IsErrorFilterEnabled));
                            }
                            else if (parsedFilter == ErrorEntryType.Warning)
                            {
                                _IsWarningFilterEnabled = true;
                                RaisePropertyChanged(nameof(IsWarningFilterEnabled));
                            }
                            else if (parsedFilter == ErrorEntryType.Info)
                            {
                                _IsInfoFilterEnabled = true;
                                RaisePropertyChanged(nameof(IsInfoFilterEnabled));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("[ErrorsSubContentViewModel.RestoreViewState] Failed to restore view state", ex);
            }
        }

        private void SaveViewState(Bundle saveInstance)
        {
            try
            {
                List<ErrorEntryType> currentFilters;
                lock (_FiltersLock)
                {
                    currentFilters = _Filters?.ToList();
                }

                // An empty filter set removes the key instead of writing an empty string, so a
                // restore finds no key and leaves all types shown.
                if (currentFilters == null || currentFilters.Count == 0)
                {
                    saveInstance.RemoveKey(BUNDLE_KEY_LOGS_FILTER);
                }
                else
                {
                    // string.Join writes the enum names, which Enum.TryParse in RestoreViewState
                    // reads back.
                    var filterString = string.Join(";", currentFilters);
                    saveInstance.PutString(BUNDLE_KEY_LOGS_FILTER, filterString);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("[ErrorsSubContentViewModel.SaveViewState] Failed to save view state", ex);
            }
        }

        private void OnFilterChanged(ErrorEntryType filterType, bool doAdd)
        {
            List<ErrorEntryType> filters;
            var refreshDataTableView = false;

            // Changes the set and takes a snapshot under the lock. The refresh only runs when the
            // set really changed, so adding an existing type or removing a missing one does
            // nothing.
            lock (_FiltersLock)
            {
                if (doAdd)
                {
                    if (!_Filters.Contains(filterType))
                    {
                        _Filters.Add(filterType);
                        refreshDataTableView = true;
                    }
                }
                else
                {
                    if (_Filters.Remove(filterType))
                    {
                        refreshDataTableView = true;
                    }
                }

                filters = _Filters.ToList();
            }

            if (refreshDataTableView)
            {
                // Rebuilds the visible list on the thread pool from copies of the full list and of
                // the filter snapshot. No lock is held while filtering.
                TaskUtilities.FireAndForgetSafeAsync(Task.Run(() =>
                {
                    List<ErrorEntry> logEntriesCopy;
                    lock (_LogEntriesLock)
                    {
                        logEntriesCopy = _LogEntries.ToList();
                    }

                    FilterAndUpdateVisibleLogEntries(logEntriesCopy, filters);
                }), this);
            }
        }

        private async Task FetchLogEntriesAsync(CancellationToken cancellationToken)
        {
            IsLoadingErrors = true;
            try
            {
                // The full entry set comes from the model for this tab's source, live or imported.
                var logs = await _ErrorLogsModel.FetchErrorLogEntriesAsync(TabSourceInfo, cancellationToken).ConfigureAwait(true);

                // Cancellation after the call returned leaves both lists untouched.
                if (cancellationToken.IsCancellationRequested)
                {
                    IsLoadingErrors = false;
                    return;
                }

                // Ordering by latest timestamp because response might be unordered!
                var orderedLogs = logs?.OrderByDescending(x => x.Timestamp).ToList();

                lock (_LogEntriesLock)
                {
                    // A null result clears the full list. The filter step below then replaces the
                    // visible list with an empty one.
                    _LogEntries.Clear();
                    if (orderedLogs != null)
                        _LogEntries.AddRange(orderedLogs);
                }

                List<ErrorEntryType> currentFilters;
                lock (_FiltersLock)
                {
                    currentFilters = _Filters.ToList();
                }

                FilterAndUpdateVisibleLogEntries(orderedLogs, currentFilters);
            }
            catch (OperationCanceledException)
            {
                // swallow
            }
            catch (GenericResponseException responseException)
            {
                // Response errors get a dialog with the exception's own localized text and
                // severity. The dialog is shown without awaiting, so IsLoadingErrors is reset
                // right away.
                var dlg = GenericDialogViewModel.Builder()
                    .SetTitle(ViewLocalizationManager.Instance.TXT_DIAG_LOADING_ENTRIES_FAILED_TITLE)
                    .SetDescription(responseException.GetDefaultLocalizedMessage())
                    .SetSeverity(responseException.GetDefaultSeverity())
                    .Build();
                TaskUtilities.FireAndForgetSafeAsync(DialogController.ShowDialogAsync(dlg), this);
            }
            catch (Exception e)
            {
                TaskUtilities.FireAndForgetSafeAsync(DialogController.ShowExceptionAsync(e), this);
            }

            IsLoadingErrors = false;
        }

        private void FilterAndUpdateVisibleLogEntries(IEnumerable<ErrorEntry> allEntries, IReadOnlyCollection<ErrorEntryType> filters)
        {
            // An empty or null filter set shows every entry. Otherwise only entries whose Type is
            // in the set are kept. With null input, an empty list is used.
            var newEntries = filters == null || filters.Count == 0 ? allEntries : allEntries?.Where(x => filters.Contains(x.Type));

            lock (_VisibleErrorLogEntriesLock)
            {
                // ReplaceRange swaps the whole content under the synchronized lock. The Where
                // query is evaluated here, inside the lock.
                VisibleErrorLogEntries.ReplaceRange(newEntries ?? new List<ErrorEntry>(0));
            }
        }

        private void OnNewErrorLogReceived(object sender, ErrorEntryEventArgs e)
        {
            // Events without a source id or an entry are logged and dropped.
            if (e == null || string.IsNullOrWhiteSpace(e.SourceId) || e.Entry == null)
            {
                Logger.Error("Received an invalid error entry event. One required property was not correctly set.");
                return;
            }

            // The model raises events for all sources. Only exact, case-sensitive matches of this
            // tab's source id are handled.
            if (!TabSourceInfo.SourceId.Equals(e.SourceId, StringComparison.Ordinal)) return;

            if (e.IsErrorLogEntry)
            {
                OnLogEntryReceived(e);
            }
            else
            {
                // Events that are not log entries are only logged as a warning and otherwise
                // ignored.
                Logger.Warn("Handling of active errors not implemented yet.");
            }
        }

        private void OnLogEntryReceived(ErrorEntryEventArgs e)
        {
            if (!e.IsErrorLogEntry)
            {
                Logger.Error("Used wrong method to add error entry.");
                return;
            }

            var newEntry = e.Entry;

            lock (_LogEntriesLock)
            {
                // Find the first timestamp that is older than the new one (starting at the beginning of the collection => latest entries come first).
                var prevItem = _LogEntries.FirstOrDefault(l => l.Timestamp <= newEntry.Timestamp);
                if (prevItem == null)
                {
                    _LogEntries.Add(newEntry);
                }
                else
                {
                    var prevIndex = _LogEntries.IndexOf(prevItem);
                    _LogEntries.Insert(prevIndex, newEntry);
                }
            }

            lock (_FiltersLock)
            {
                // The filter check comes after the full-list insert, so a hidden entry is still
                // kept and appears later when filters change.
                if (_Filters != null && _Filters.Count > 0)
                { 
                    if (!_Filters.Contains(newEntry.Type))
                    {
                        return;
                    }
                }
            }

            lock (_VisibleErrorLogEntriesLock)
            {
                // Find the first timestamp that is older than the new one (starting at the beginning of the collection => latest entries come first).
                var prevVisibleItem = VisibleErrorLogEntries.FirstOrDefault(l => l.Timestamp <= newEntry.Timestamp);
                if (prevVisibleItem == null)
                {
                    VisibleErrorLogEntries.Add(newEntry);
                }
                else
                {
                    var prevVisibleIndex = VisibleErrorLogEntries.IndexOf(prevVisibleItem);
                    VisibleErrorLogEntries.Insert(prevVisibleIndex, newEntry);
                }
            }
        }

        private async Task<FileHeader> GetFileHeaderInformationAsync()
        {
            // Imported tabs return their stored header without any fetch. Other sources request an
            // ErrorLog header for their source id.
            if (TabSourceInfo is ImportedDataSourceInfo importSourceInfo) return importSourceInfo.FileHeader;
            return await ProtocolMetaDataHelper.GetFileHeaderAsync(TabSourceInfo.SourceId, FileType.ErrorLog, false).ConfigureAwait(false);
        }
    }
}
