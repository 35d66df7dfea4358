/*
 * Backs a tab that lists the entries of a boiler configuration, read either from an imported file
 * or from a live connection, and lets the user export them to an .ibn file or transfer them to
 * another connected boiler. LoadConfigurationAsync fills ConfigurationEntries. It runs on resume
 * while _IsDirty is set, and again when connection events mark the data stale. The collection is
 * guarded by _ConfigurationEntriesLock, the same lock WPF uses through collection synchronization.
 * Export and transfer read the entries back under that lock on background threads and wrap them in
 * a new IbnConfiguration. The expected lifecycle is OnCreateAsync, then alternating OnResumeAsync
 * and OnSuspendAsync, then OnDestroyAsync, which disposes and unhooks the connection events.
 */
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.System;
using Communication.Common.Client;
using Communication.Common.Data.Configuration;
using Communication.Connection;
using Communication.Manager;
using Communication.Legacy.Ibn.Data;
using Logging;
using GalaSoft.MvvmLight.Ioc;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Visualization.App.Model.Common.DataSources.Events;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.Licensing;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Common.Progress;
using Visualization.App.Model.Settings;
using Visualization.App.Model.SystemConfiguration;
using Visualization.App.Utils;
using Visualization.App.ViewModel.Dialog.Generic;
using Visualization.App.ViewModel.Dialog.Mail;
using Visualization.App.ViewModel.SubContent;

using Visualization.App.ViewModel.ViewState.Data;

using System.Windows.Data;
using Visualization.App.Model.Common.Exceptions;

using Visualization.App.Model.Common.ImportExport.Util;
using Visualization.App.ViewModel.Dialog.ProtocolMetaData;



using Common;
using Common.Util;
using CDE.MVVM.Navigation;
using CDE.MVVM.Command;

namespace Visualization.App.ViewModel.SubContent.Configuration.ConfigurationFile
{
    internal partial class ConfigurationFileSubContentViewModel : TabSubContentViewModel, IExtendedLifecycleViewModel,
        IDataSourceAsyncEventListener, IDisposable
    {
        /// <summary>
        /// Minimum time the loading state stays visible. LoadConfigurationAsync awaits this delay
        /// together with the UI update before fetching, so even a fast load shows IsLoading for at
        /// least 250 ms instead of flickering.
        /// </summary>
        private const int MIN_PROGRESS_DURATION_MS = 250;
        /// <summary>
        /// Lowest permission allowed to start a transfer. The check compares enum values with &lt;,
        /// so any permission ordered after Customer also passes.
        /// </summary>
        private const Permission MIN_PERMISSION_FOR_TRANSFER = Permission.Customer;

        #region Property and Field
        /// <summary>
        /// Rows shown in the tab, and the only source that export and transfer read from.
        /// ReplaceRange swaps the whole content in one call after a load, so a reader under the
        /// lock sees either the old set or the new set, never a mix.
        /// </summary>
        public RangedObservableCollection<ConfigurationFileEntryViewModel> ConfigurationEntries { get; } =
            new RangedObservableCollection<ConfigurationFileEntryViewModel>();
        /// <summary>
        /// Registered with WPF in OnCreateAsync so bindings take it when reading
        /// ConfigurationEntries. Code that clears, replaces or enumerates the collection must hold
        /// the same lock.
        /// </summary>
        private readonly object _ConfigurationEntriesLock = new object();

        /// <summary>
        /// True between OnResumeAsync and OnSuspendAsync. OnReloadRequired reloads at once only
        /// while this is set; otherwise it only marks the data dirty.
        /// </summary>
        private bool _IsResuming = false;
        /// <summary>
        /// Starts true so the first resume loads the configuration. It is cleared only after a load
        /// completes. The finally block in LoadConfigurationAsync sets it again whenever a load
        /// yields no entries, so the next resume retries.
        /// </summary>
        private bool _IsDirty = true;
        /// <summary>
        /// Supplies the token for GetSystemConfigurationAsync. While it is null the load runs with
        /// CancellationToken.None. Dispose disposes it and resets it to null.
        /// </summary>
        private CancellationTokenSource _CancellationTokenSource = null;
        /// <summary>
        /// Makes Dispose run its body only once, since OnDestroyAsync and direct callers can both
        /// reach it.
        /// </summary>
        private bool _IsDisposed = false;

        /// <summary>
        /// Ibn or Cfg, fixed in the constructor. It selects the file type
        /// GetFileHeaderInformationAsync stamps on a live export. Together with _ControllerType it
        /// also selects which connections CompatibleConnections offers.
        /// </summary>
        private readonly ISystemConfiguration.ConfigurationType _ConfigurationType;
        /// <summary>
        /// Nullable. It comes from the file header for imports, or from the live connection
        /// otherwise. It is passed into every IbnConfiguration built for export or transfer, and
        /// into the compatible-connection query.
        /// </summary>
        private readonly BoilerControllerType? _ControllerType;
        private readonly ISystemConfigurationModel _ConfigurationModel;

        #endregion Property and Field

        /// <summary>
        /// Splits on the kind of data source. An imported file supplies its header, category and
        /// controller type directly. A live source is looked up in the connections manager by
        /// SourceId. An imported category other than the two configuration kinds throws
        /// ArgumentException, so this tab cannot be built for other imported files.
        /// </summary>
        public ConfigurationFileSubContentViewModel(
            AbstractDataSourceInfo tabSourceInfo,
            Bundle savedInstanceBundle,
            INavigationController navigationController,
            IBusyController busyController
        )
            : base(tabSourceInfo, savedInstanceBundle, navigationController, busyController)
        {
            if (tabSourceInfo is ImportedDataSourceInfo importedTab)
            {
                IsImport = true;

                // FileHeader is only assigned on this branch. Live tabs build a header at export
                // time in GetFileHeaderInformationAsync instead.
                FileHeader = importedTab.FileHeader;

                _ConfigurationType = importedTab.DataSourceCategory switch
                {
                    ImportedDataSourceInfo.Category.ConfigurationIbn => ISystemConfiguration.ConfigurationType.Ibn,
                    ImportedDataSourceInfo.Category.ConfigurationCfg => ISystemConfiguration.ConfigurationType.Cfg,
                    _ => throw new ArgumentException($"invalid data source type ({importedTab.DataSourceCategory}) for configuration file tab.")
                };

                // May be null when the file header carries no controller type; the value is used
                // as is.
                _ControllerType = importedTab.FileHeader.ControllerType;
            }
            else
            {
                IsImport = false;

                IBoilerConnection connection = SimpleIoc.Default
                    .GetInstance<IBoilerConnectionsManager>()
                    .GetConnection(tabSourceInfo.SourceId);

                _ControllerType = connection.ConnectionInfo.ControllerType;
                // Live tabs support only the legacy controllers, both as IBN. Any other controller
                // type, or a missing one, throws.
                _ConfigurationType = _ControllerType switch
                {
                    BoilerControllerType.Ltc3200 => ISystemConfiguration.ConfigurationType.Ibn,
                    BoilerControllerType.Sps4000 => ISystemConfiguration.ConfigurationType.Ibn,
                    _ => throw new NotSupportedException($"Configuration file tab not supported for controller type {_ControllerType}")
                };
            }

            // Resolved once and reused by CompatibleConnections and by the connection lock during
            // transfer. Loading and export resolve the model from the container again on each
            // call.
            _ConfigurationModel = SimpleIoc.Default.GetInstance<ISystemConfigurationModel>();
        }

        #region Utility Method

        /// <summary>
        /// Subscribes to data-source events first, then starts a reload only if the data is dirty.
        /// The load goes through TaskUtilities.FireAndForgetSafeAsync without being awaited, so the
        /// returned task completes at once and resume is not held up by a slow connection.
        /// </summary>
        protected override Task OnResumeAsync(IReadOnlyBundle savedInstance)
        {
            // Set before any load starts. A configuration event that arrives while loading then
            // triggers another reload instead of only marking the data dirty.
            _IsResuming = true;

            IDataSourceManager dsManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();
            dsManager.SubscribeToEvents(this);
            dsManager.OnDataSourceRenamed += OnDataSourceRenamed;

            #region Load Configuration

            if (_IsDirty)
            {
                TaskUtilities.FireAndForgetSafeAsync(
                    LoadConfigurationAsync(), this
                );
            }

            #endregion Load Configuration

            return Task.CompletedTask;
        }

        /// <summary>
        /// Mirror of OnResumeAsync: rename, add and remove events stop while the tab is hidden.
        /// Connection events stay hooked from OnCreateAsync. With _IsResuming false they only mark
        /// the data dirty, so the reload waits for the next resume.
        /// </summary>
        protected override Task OnSuspendAsync(Bundle saveInstance)
        {
            _IsResuming = false;

            IDataSourceManager dsManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();
            dsManager.UnsubscribeFromEvents(this);
            dsManager.OnDataSourceRenamed -= OnDataSourceRenamed;

            return Task.CompletedTask;
        }

        #endregion Utility Method

        #region ITabSubContentViewModel


        public override SubContentNavigationStateEnum NavigationState => SubContentNavigationStateEnum.Configuration;
        #endregion ITabSubContentViewModel

        #region IExtendedLifecycleViewModel

        /// <summary>
        /// Runs before the first resume. It registers the collection lock with WPF on the UI thread
        /// and, for live tabs, hooks the connection's configuration and user events. Dispose
        /// removes the same handlers after looking the connection up by the same SourceId.
        /// </summary>
        public Task OnCreateAsync()
        {
            ExecuteOnUiThread(
                () =>
                {
                    // Lets WPF read ConfigurationEntries under _ConfigurationEntriesLock.
                    // Background loads and exports that modify or enumerate the collection under
                    // that lock therefore do not clash with bindings.
                    BindingOperations.EnableCollectionSynchronization(
                        ConfigurationEntries, _ConfigurationEntriesLock
                    );
                }, System.Windows.Threading.DispatcherPriority.Normal);

            if (IsImport == false)
            {
                IBoilerConnection connection = SimpleIoc.Default
                    .GetInstance<IBoilerConnectionsManager>()
                    .GetConnection(TabSourceInfo.SourceId);

                // A missing connection is only logged. The tab then does not reload on
                // configuration or user changes, and Dispose logs the same warning again.
                if (connection == null)
                {
                    Logger.Warn($"[{nameof(ConfigurationFileSubContentViewModel)}.{nameof(OnCreateAsync)}] Connection was null.");
                }
                else
                {
                    connection.OnConfigurationChanged += OnComponentsConfigurationChanged;
                    connection.OnUserChanged += OnUserChanged;
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Disposal exceptions of these two types are swallowed so that destroying the tab
        /// completes; any other exception still propagates.
        /// </summary>
        public Task OnDestroyAsync()
        {
            try
            {
                Dispose();
            }
            catch (ObjectDisposedException)
            {
                // NOTE: just for safety
            }
            catch (AggregateException)
            {
                // NOTE: just for safety
            }

            return Task.CompletedTask;
        }
        #endregion IExtendedLifecycleViewModel

        #region Property and Field

        private FileHeader _BackingFieldFileHeader;
        /// <summary>
        /// Used by AskUserForConfirmationAsync as the source of the software version, boiler id and
        /// equipment id compared against the transfer target.
        /// </summary>
        public FileHeader FileHeader
        {
            get => _BackingFieldFileHeader;
            private set
            {
                if (_BackingFieldFileHeader == value) return;
                _BackingFieldFileHeader = value;
                RaisePropertyChanged();
            }
        }

        private bool _BackingFieldIsLoading;
        /// <summary>
        /// Bound loading indicator. Set on the UI thread at the start of LoadConfigurationAsync and
        /// reset in its finally block whatever the outcome.
        /// </summary>
        public bool IsLoading
        {
            get => _BackingFieldIsLoading;
            private set
            {
                if (_BackingFieldIsLoading == value) return;
                _BackingFieldIsLoading = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Fixed in the constructor, true for ImportedDataSourceInfo. It decides whether connection
        /// events are hooked and unhooked.
        /// </summary>
        public bool IsImport { get; }

        private bool _BackingFieldIsExportReady;
        /// <summary>
        /// Gate for ExportConfigurationFileCommand. It is cleared when a load starts and set only
        /// when that load returns at least one entry, so an empty or failed load leaves export
        /// disabled.
        /// </summary>
        public bool IsExportReady
        {
            get => _BackingFieldIsExportReady;
            private set
            {
                if (_BackingFieldIsExportReady == value) return;
                _BackingFieldIsExportReady = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Rebuilt on every read from the model's connections compatible with this tab's
        /// configuration and controller type. The display name is the data-source name; when that
        /// is null or empty the connection string is shown instead. The connection handlers below
        /// raise change notifications so bindings re-read it.
        /// </summary>
        public IReadOnlyList<ConnectionIdAndNameTuple> CompatibleConnections
        {
            get
            {
                IDataSourceManager dataSourceManager = SimpleIoc
                    .Default
                    .GetInstance<IDataSourceManager>();

                return _ConfigurationModel.GetCompatibleConnection(_ConfigurationType, _ControllerType)
                    .Select(
                        x =>
                        {
                            string connectionId = x.ConnectionInfo.ConnectionId;
                            string connectionName = dataSourceManager
                                .GetSourceName(connectionId)
                                ?.Name;

                            if (string.IsNullOrEmpty(connectionName))
                            {
                                connectionName = x.ConnectionInfo.ConnectionString;
                            }

                            return new ConnectionIdAndNameTuple(connectionId, connectionName);
                        })
                    .ToList();
            }
        }
        #endregion Property and Field

        #region Command

        private IAsyncCommand _BackingFieldExportConfigurationFileCommand;
        /// <summary>
        /// Export flow: snapshot entries and header off the UI thread, ask for a path, start a
        /// progress handle, write the file, then report the outcome. The AsyncCommand is created on
        /// first access and cached in the backing field.
        /// </summary>
        public IAsyncCommand ExportConfigurationFileCommand =>
            _BackingFieldExportConfigurationFileCommand ??= new AsyncCommand(
                async () =>
                {
                    // Repeats the bound state inside the command, so an execution while nothing is
                    // loaded does nothing.
                    if (IsExportReady == false) return;

                    using BackgroundTaskProgressHandle backgroundTaskHandle = new BackgroundTaskProgressHandle();
                    ExportResult result;
                    string exportedFilePath;
                    ViewLocalizationManager viewLoc;
                    exportedFilePath = string.Empty;
                    viewLoc = ViewLocalizationManager.Instance;

                    // Records whether the progress handle was started. The catch block uses it to
                    // choose between its own error dialog and reporting through the handle.
                    bool wasExportStarted = false;
                    try
                    {
                        (ISystemConfiguration exportConfiguration, FileHeader fileHeader) = await GetExportConfigurationAsync()
                            .ConfigureAwait(false);

                        string filePath = await GetExportFilePathAsync(exportConfiguration.Type)
                            .ConfigureAwait(false);

                        if (string.IsNullOrWhiteSpace(filePath))
                        {
                            // NOTE: user cancelled
                            return;
                        }

                        // The handle is registered with the reporter only after a path is chosen,
                        // so cancelling the file dialog shows no progress at all.
                        SimpleIoc.Default.GetInstance<IBackgroundTaskProgressReporter>()
                            .ObserveHandle(backgroundTaskHandle);

                        backgroundTaskHandle.SetIsRunning(new Notification(
                            viewLoc.NOTIFY_CONFIG_EXPORT_STARTED,
                            message: "",
                            Notification.Type.Snackbar,
                            Severity.Info
                        ));
                        wasExportStarted = true;

                        // Runs with CancellationToken.None. Progress callbacks go straight into
                        // the handle's OnProgressUpdateReceived.
                        result = await SimpleIoc.Default.GetInstance<ISystemConfigurationModel>()
                            .ExportConfigurationAsync(
                                filePath, exportConfiguration, fileHeader,
                                backgroundTaskHandle.OnProgressUpdateReceived, CancellationToken.None
                            )
                            .ConfigureAwait(false);

                        // Assigned only after the export call returned, so the mail step gets a
                        // path only for a finished export.
                        exportedFilePath = filePath;
                    }
                    catch (OperationCanceledException)
                    {
                        // NOTE: task was cancelled
                        if (backgroundTaskHandle.IsRunning)
                        {
                            // Only a started handle is moved to cancelled. A cancellation before
                            // that ends the command without any notification.
                            backgroundTaskHandle.SetIsCancelled();
                        }

                        return;
                    }
                    catch (Exception ex)
                    {
                        // Turns the exception into a result code so that the same localized
                        // message lookup and severity rule apply as for results returned by the
                        // model.
                        result = ExportResult.FromException(ex);

                        if (wasExportStarted == false)
                        {
                            // NOTE: task failed without progress -> do not use notifications
                            IDialogController dialogController = SimpleIoc.Default.GetInstance<IDialogController>();
                            // UnknownError gets Exception severity and every other code gets
                            // Warning; the exception itself is attached to the dialog.
                            GenericDialogViewModel dialogVm = GenericDialogViewModel
                                .FromError(viewLoc.TXT_DIAG_EXPORT_CONFIG_ERROR_TITLE,
                                    ViewLocalizationManager.Instance.GetLocalizedErrorMessage(result.ResultCode)
                                )
                                .SetSeverity(result.ResultCode == ExportResultCode.UnknownError ? Severity.Exception : Severity.Warning)
                                .SetException(ex)
                                .Build();

                            await dialogController.ShowDialogAsync(dialogVm)
                                .ConfigureAwait(false);
                        }
                    }

                    // result is assigned on every path that reaches here: by the export call, or
                    // by FromException in the catch. The cancel path returns before this point.
                    if (result.WasSuccessful)
                    {
                        backgroundTaskHandle.SetIsFinished(new Notification(
                            viewLoc.NOTIFY_CONFIG_EXPORT_FINISHED,
                            message: "",
                            Notification.Type.Snackbar,
                            Severity.Info
                        ));

                        // The mail offer follows only a successful export, after the finished
                        // notification has been set.
                        await SendExportedConfigurationViaMailAsync(result, exportedFilePath)
                            .ConfigureAwait(false);
                    }
                    else
                    {
                        // NOTE: in this case, an error, warning or notice occured during export
                        // => show notification
                        ViewLocalizationManager lm = ViewLocalizationManager.Instance;
                        // Same mapping as the pre-start error dialog, but reported through the
                        // handle as a dialog-type notification.
                        string message = lm.GetLocalizedErrorMessage(result.ResultCode);
                        Severity severity = result.ResultCode == ExportResultCode.UnknownError
                            ? Severity.Exception
                            : Severity.Warning;

                        backgroundTaskHandle.SetIsFailed(new Notification(
                            viewLoc.TXT_DIAG_EXPORT_CONFIG_ERROR_TITLE,
                            message,
                            Notification.Type.Dialog,
                            severity
                        ));
                    }
                },
                this
            );

        private IAsyncCommand<ConnectionIdAndNameTuple> _BackingFieldTransferConfigurationCommand;
        /// <summary>
        /// Transfer flow, in order. An empty target id returns. An unknown id throws
        /// KeyNotFoundException. An unlicensed feature shows a dialog and returns. Insufficient
        /// permission shows a warning and returns. A declined confirmation returns. Only then is
        /// the target locked and written, and the finally block unlocks it even when the transfer
        /// throws.
        /// </summary>
        public IAsyncCommand<ConnectionIdAndNameTuple> TransferConfigurationCommand =>
            _BackingFieldTransferConfigurationCommand ??= new AsyncCommand<ConnectionIdAndNameTuple>(
                async (selectedTarget) =>
                {
                    string id = selectedTarget.ConnectionId;
                    if (string.IsNullOrWhiteSpace(id)) return;

                    // LOG
                    Logger.Info(
                        $"[{nameof(TransferConfigurationCommand)}] " +
                        $"{(TabSourceInfo as ImportedDataSourceInfo)?.FileName} -> {selectedTarget.ConnectionName}"
                    );

                    IBoilerConnection connection = SimpleIoc.Default
                        .GetInstance<IBoilerConnectionsManager>()
                        .GetConnection(id);

                    if (connection == null)
                    {
                        // Thrown out of the command instead of returning silently.
                        throw new KeyNotFoundException("Could not find a connection with the provided ID!");
                    }

                    // Check if customer has the license to do a configuration reset
                    if (await CheckIfConfigurationResetIsLicensedAsync().ConfigureAwait(true))
                    {
                        // A true result means the feature is not licensed and the user has already
                        // seen a dialog.
                        return;
                    }

                    // Permissions are compared by their order. Anything below Customer is refused
                    // before the confirmation dialog.
                    if (connection.StatusInfo.CurrentPermission < MIN_PERMISSION_FOR_TRANSFER)
                    {
                        GenericDialogViewModel dialogVm = GenericDialogViewModel
                            .FromWarning(
                                ViewLocalizationManager.Instance.DIAG_TRANSFER_CONFIGURATION_TITLE,
                                ViewLocalizationManager.Instance.DIAG_TRANSFER_NOT_SUFFICIENT_PERMISSION
                            )
                            .Build();

                        await DialogController.ShowDialogAsync(dialogVm).ConfigureAwait(false);
                        return;
                    }

                    // ask
                    if (await AskUserForConfirmationAsync(_BackingFieldFileHeader, connection).ConfigureAwait(true) == false)
                    {
                        return;
                    }

                    // LockConnection(id, true) comes directly before the transfer and
                    // LockConnection(id, false) sits in finally, so the lock is released on every
                    // exit path, including exceptions.
                    try
                    {
                        // lock connection
                        _ConfigurationModel.LockConnection(id, true);

                        // transfer
                        await TransferConfigurationAsync(connection).ConfigureAwait(true);
                    }
                    finally
                    {
                        // unlock connection
                        _ConfigurationModel.LockConnection(id, false);
                    }
                },
                this
            );
        #endregion Command

        #region Configuration Transfer
        /// <summary>
        /// Reads the live boiler's customer info to compare it with the file header. A failed read
        /// shows an error and returns false. Otherwise up to three mismatches are collected. With
        /// none, one OK/Cancel dialog decides. With mismatches, that dialog lists them in its
        /// details, and a second Yes/No dialog follows only if the first was accepted.
        /// </summary>
        private async Task<bool> AskUserForConfirmationAsync(FileHeader fileHeader, IBoilerConnection connection)
        {
            Communication.Common.Data.Version ibnSoftwareVersion = fileHeader.ControllerSoftwareVersion;
            long? ibnBoilerId = fileHeader.BoilerId;
            long? ibnBoilerEqId = fileHeader.EquipmentId;

            GetCustomerInfoResponse customerInfo = await connection
                .GetCustomerInfoAsync(new GetCustomerInfoRequest())
                .ConfigureAwait(false);

            if (customerInfo.WasSuccessful == false)
            {
                GenericDialogViewModel dialog = GenericDialogViewModel
                    .FromError(
                        ViewLocalizationManager.Instance.DIAG_CONFIG_TRANSFER_CONFIRMATION_TITLE,
                        customerInfo.StatusCode.GetLocalizedMessage()
                    )
                    .Build();

                await DialogController.ShowDialogAsync(dialog)
                    .ConfigureAwait(false);

                return false;
            }

            // Live side of the comparison: the version comes from the connection info, the two ids
            // from the customer info just fetched.
            Communication.Common.Data.Version currentSoftwareVersion = connection.ConnectionInfo.BoilerSoftwareVersion;
            long currentBoilerId = customerInfo.BoilerInformation.BoilerId;
            long currentBoilerManufacturerNumber = customerInfo.BoilerInformation.ManufacturerId;

            // SAFETY-CHECK: To ensure the correct configuration is being transferred
            List<string> safetyCheckMessages = new List<string>(3);

            if (ibnSoftwareVersion != currentSoftwareVersion)
            {
                string msgSoftwareMissmatch = string.Format(
                    CultureInfo.InvariantCulture,
                    ViewLocalizationManager.Instance.TXT_CONFIG_TRANSFER_NON_MATCHING_VERSION,
                    ibnSoftwareVersion,
                    currentSoftwareVersion
                );
                safetyCheckMessages.Add(msgSoftwareMissmatch);
            }

            // Nullable comparison: a file without a boiler id never equals the live id, so it
            // always adds a message and shows "-". Example: file id 1001 against live id 1002 adds
            // the message formatted with 1001 and 1002.
            if (ibnBoilerId != currentBoilerId)
            {
                string msgBoilerIdMissmatch = string.Format(
                    CultureInfo.InvariantCulture,
                    ViewLocalizationManager.Instance.TXT_CONFIG_TRANSFER_NON_MATCHING_ID,
                    ibnBoilerId.HasValue ? ibnBoilerId.Value.ToString(CultureInfo.InvariantCulture) : "-",
                    currentBoilerId
                );
                safetyCheckMessages.Add(msgBoilerIdMissmatch);
            }

            // The file's equipment id is compared with the live manufacturer id, with the same
            // null rule as the boiler id.
            if (ibnBoilerEqId != currentBoilerManufacturerNumber)
            {
                string msgBoilerEqIdMissmatch = string.Format(
                    CultureInfo.InvariantCulture,
                    ViewLocalizationManager.Instance.TXT_CONFIG_TRANSFER_NON_MATCHING_MANUFACTURER_ID,
                    ibnBoilerEqId.HasValue ? ibnBoilerEqId.Value.ToString(CultureInfo.InvariantCulture) : "-",
                    currentBoilerManufacturerNumber
                );
                safetyCheckMessages.Add(msgBoilerEqIdMissmatch);
            }

            // Base dialog: warning text, OK/Cancel buttons and Exception severity. The title and
            // details change only when mismatches exist.
            GenericDialogViewModelBuilder builder = GenericDialogViewModel
                .FromWarning(
                    ViewLocalizationManager.Instance.DIAG_CONFIG_TRANSFER_CONFIRMATION_TITLE,
                    ViewLocalizationManager.Instance.DIAG_CONFIG_TRANSFER_CONFIRMATION_MSG
                )
                .SetDisplayButtons(MessageBoxButton.OKCancel)
                .SetSeverity(Severity.Exception);

            // SAFETY-CHECK: If there are warnings
            bool hasWarnings = safetyCheckMessages.IsNotEmpty();
            if (hasWarnings)
            {
                builder.SetTitle(ViewLocalizationManager.Instance.DIAG_CONFIG_TRANSFER_SAFETY_CHECK_TITLE);

                // Details hold the general warning, then each mismatch with a blank line before
                // it. Example: two mismatches give warning, blank line, first message, blank line,
                // second message.
                StringBuilder messageBuilder = new StringBuilder();
                messageBuilder.Append(ViewLocalizationManager.Instance.TXT_CONFIG_TRANSFER_SAFETY_CHECK_WARNING);
                foreach (string msg in safetyCheckMessages)
                {
                    messageBuilder.AppendLine();
                    messageBuilder.AppendLine();
                    messageBuilder.Append(msg);
                }

                builder.SetDetails(messageBuilder.ToString());
            }

            GenericDialogViewModel confirmationDialog = builder.Build();
            // Set after Build, on the built dialog instance.
            confirmationDialog.OkButtonText = ViewLocalizationManager.Instance.BTN_CONFIG_TRANSFER_CONFIRM;

            bool confirmation = await DialogController.ShowDialogAsync(confirmationDialog)
                    .ConfigureAwait(false) == DialogResult.OK;

            // Returns early when nothing mismatched or the user cancelled. Only an accepted dialog
            // that carried warnings reaches the second confirmation.
            if (hasWarnings == false || confirmation == false)
            {
                return confirmation;
            }

            // SAFETY CHECK: Does the user really want to transfer the configuration?
            builder = GenericDialogViewModel
                .FromWarning(
                    ViewLocalizationManager.Instance.DIAG_CONFIG_TRANSFER_SAFETY_CHECK_TITLE,
                    ViewLocalizationManager.Instance.DIAG_CONFIG_TRANSFER_EXTRA_CONFIRMATION_MSG
                )
                .SetDisplayButtons(MessageBoxButton.YesNo)
                .SetSeverity(Severity.Exception);

            confirmationDialog = builder.Build();
            // Yes/No labels are replaced on the built instance, like the OK label of the first
            // dialog.
            confirmationDialog.YesButtonText = ViewLocalizationManager.Instance.BTN_YES_CONTINUE;
            confirmationDialog.NoButtonText = ViewLocalizationManager.Instance.BTN_NO_ABORT;

            confirmation = await DialogController.ShowDialogAsync(confirmationDialog)
                    .ConfigureAwait(false) == DialogResult.OK;

            return confirmation;
        }

        /// <summary>
        /// Returns true when the reset feature flag is off, after logging and showing a
        /// not-licensed dialog. False lets the transfer proceed.
        /// </summary>
        private async Task<bool> CheckIfConfigurationResetIsLicensedAsync()
        {
            if (ViewFeatureManager.Instance.IsSystemConfigurationReSet == false)
            {
                Logger.Warn($"[{nameof(TransferConfigurationCommand)}] Feature not licensed.");

                GenericDialogViewModel dialogVm = GenericDialogViewModel
                    .FromError(ViewLocalizationManager.Instance.DIAG_FEATURE_NOT_LICENSED_TITLE,
                               ViewLocalizationManager.Instance.DIAG_FEATURE_NOT_LICENSED_MSG)
                    .Build();

                await DialogController.ShowDialogAsync(dialogVm)
                    .ConfigureAwait(true);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs a progress dialog and the transfer in parallel. The dialog task waits for the user;
        /// Cancel cancels the token carried by the request. The transfer task writes progress into
        /// the dialog and, at the end, enables OK, disables Cancel and fills in the outcome. The
        /// method completes only after both tasks end, once the transfer finished and the dialog
        /// was closed.
        /// </summary>
        private async Task TransferConfigurationAsync(IBoilerConnection connection)
        {
            using CancellationTokenSource ctsSource = new CancellationTokenSource();

            CancellationToken token = ctsSource.Token;

            GenericDialogViewModel dialogVm = GenericDialogViewModel
                .FromInfo(
                    ViewLocalizationManager.Instance.DIAG_TRANSFER_CONFIGURATION_TITLE,
                    ViewLocalizationManager.Instance.DIAG_TRANSFER_CONFIGURATION_START
                )
                .SetDisplayButtons(MessageBoxButton.OKCancel)
                .SetSeverity(Severity.IntermediateProgress)
                .Build();

            // OK stays disabled until the transfer task finishes, so while it runs the dialog can
            // only be closed with Cancel.
            dialogVm.IsOkOrYesButtonEnabled = false;

            // Shared by both tasks. Once set, progress callbacks stop overwriting the cancelling
            // text in the description.
            bool isCancelling = false;

            // ShowDialogAsync completes only when the dialog is closed, so it runs in its own task
            // alongside the transfer.
            Task cancelTask = Task.Run(
                async () =>
                {
                    DialogResult cancelResult = await DialogController.ShowDialogAsync(dialogVm).ConfigureAwait(false);

                    if (cancelResult == DialogResult.Cancel)
                    {
                        try
                        {
                            isCancelling = true;
                            dialogVm.Description = ViewLocalizationManager.Instance.TXT_IS_CANCELLING;

                            // Safe to call here: the using disposes the token source only after
                            // WhenAll, by which time this task has ended.
                            ctsSource.Cancel();
                        }
                        catch (Exception ex)
                        {
                            Logger.Error($"Failed to cancel configuration file transfer.", ex);
                        }
                    }
                });

            Task transferTask = Task.Run(
                async () =>
                {
                    // Prepare configuration
                    IReadOnlyList<IbnFileMenuEntry> configEntries = GetIbnTransferEntryValues(connection.ConnectionInfo.ControllerType);
                    // Entries are snapshotted under the collection lock, so changes to the tab
                    // after this point do not affect the running transfer.
                    IbnConfiguration configuration = new IbnConfiguration(configEntries, _ControllerType);

                    int totalCount = configEntries.Count;
                    string progressText = ViewLocalizationManager.Instance.DIAG_TRANSFER_CONFIGURATION_PROGRESS;

                    // Prepare request
                    SetSystemConfigurationRequest request = new SetSystemConfigurationRequest(
                        configuration, 
                        counter =>
                        {
                            if (isCancelling == false)
                            {
                                // Example: with 40 entries and the callback reporting 12, the
                                // description becomes the progress text formatted with 12 and 40.
                                string detail = string.Format(CultureInfo.InvariantCulture, progressText, counter, totalCount);
                                dialogVm.Description = detail;
                            }
                        }, 
                        token
                    );

                    // Transfer configuration
                    SetSystemConfigurationResponse response = await connection
                        .SetSystemConfigurationAsync(request)
                        .ConfigureAwait(false);

                    // When any entry failed, that takes precedence over the overall status code in
                    // choosing the message.
                    bool hasFailedEntries = response.FailedConfigurationEntryInfos.Count > 0;

                    // Update the dialog
                    dialogVm.IsCancelButtonEnabled = false;
                    // With Cancel disabled and OK enabled, the user can now close the dialog with
                    // OK, which ends the waiting dialog task.
                    dialogVm.IsOkOrYesButtonEnabled = true;

                    // Prepare failed configuration information
                    if (hasFailedEntries)
                    {
                        dialogVm.MessageSeverity = Severity.Warning;

                        int num = response.FailedConfigurationEntryInfos.Count;
                        // One failed entry uses the singular text; more are formatted with the
                        // count, for example 3.
                        dialogVm.Description = num == 1
                            ? ViewLocalizationManager.Instance.DIAG_TRANSFER_CONFIGURATION_FAILED_ENTRY
                            : string.Format(CultureInfo.InvariantCulture,
                                ViewLocalizationManager.Instance.DIAG_TRANSFER_CONFIGURATION_FAILED_ENTRIES, num);

                        // Details are a header line, then one "▸ " bullet per failed entry, each
                        // on its own line.
                        StringBuilder detailsBuilder = new StringBuilder();
                        detailsBuilder.AppendLine(ViewLocalizationManager.Instance.TXT_CONFIG_TRANSFER_WITH_FAILED_ENTRIES);

                        foreach (string info in response.FailedConfigurationEntryInfos)
                        {
                            detailsBuilder.AppendLine();
                            detailsBuilder.Append("▸ ");
                            detailsBuilder.Append(info);
                        }

                        dialogVm.Details = detailsBuilder.ToString();
                    }
                    else
                    {
                        // Without failed entries the status decides: success text with Info,
                        // otherwise the localized status message with Warning.
                        dialogVm.Description = response.WasSuccessful
                            ? ViewLocalizationManager.Instance.DIAG_TRANSFER_CONFIGURATION_SUCCESS
                            : response.StatusCode.GetLocalizedMessage();

                        dialogVm.MessageSeverity = response.WasSuccessful ? Severity.Info : Severity.Warning;
                    }
                });

            // Waiting on both keeps the token source alive until the dialog is closed. The using
            // disposes it only after this line.
            await Task.WhenAll(cancelTask, transferTask).ConfigureAwait(true);
        }

        /// <summary>
        /// The entries shown in the tab, in their order. The target has the controller type of the
        /// file (see <see cref="CompatibleConnections"/>), so they are transferred as they are.
        /// </summary>
        private IReadOnlyList<IbnFileMenuEntry> GetIbnTransferEntryValues(BoilerControllerType targetControllerType)
        {
            // Held while projecting so a concurrent load cannot replace the collection
            // mid-enumeration. ToList materializes the result inside the lock, and entries whose
            // AsIbnEntry returns null are dropped.
            lock (_ConfigurationEntriesLock)
            {
                return ConfigurationEntries.Select(x => x.AsIbnEntry()).Where(x => x != null).ToList();
            }
        }
        #endregion Configuration Transfer

        #region Configuration Handling

        private void OnUserChanged(string connectionId)
        {
            // Handled like a component change: marks the data dirty and reloads if the tab is
            // resumed.
            OnReloadRequired();
        }

        /// <summary>
        /// Always marks the data dirty, but reloads immediately only while the tab is resumed. A
        /// hidden tab reloads on its next OnResumeAsync instead.
        /// </summary>
        private void OnReloadRequired()
        {
            _IsDirty = true;

            if (_IsResuming)
            {
                TaskUtilities.FireAndForgetSafeAsync(LoadConfigurationAsync(), this);
            }
        }

        private void OnComponentsConfigurationChanged(object _, ConfigurationChangedEventArgs e)
        {
            // Visibility and component changes reload. The changing and aborted reasons are
            // ignored, so nothing reloads until the final ComponentsChanged arrives.
            switch (e.Reason)
            {
                case EventReason.VisibilityChanged:
                case EventReason.ComponentsChanged:
                    OnReloadRequired();
                    break;

                case EventReason.ComponentsChanging:
                case EventReason.ComponentsChangingAborted:
                    break;

                default:
                    // Unknown reasons are logged as fatal and then throw NotSupportedException
                    // from inside the event handler, to whichever code raised the event.
                    Logger.Fatal(
                        $"[{nameof(ConfigurationFileSubContentViewModel)}." +
                        $"{nameof(OnComponentsConfigurationChanged)}] Config change " +
                        $"type '{e.Reason}' not implemented!");

                    throw new NotSupportedException(
                        $"Config change type '{e.Reason}' not implemented!"
                    );
            }
        }

        /// <summary>
        /// Fetches the configuration for TabSourceInfo.SourceId and replaces the entries. A null
        /// result shows an error and clears the list. A non-IBN configuration throws
        /// NotSupportedException into the generic error path. Cancellation is only logged, and
        /// other exceptions go to HandleErrorAsync without being awaited. The finally block ends
        /// the loading state and enables export only when at least one entry was loaded.
        /// </summary>
        private async Task LoadConfigurationAsync()
        {
            bool wasSuccessful = false;

            try
            {
                // The discard is the UI-thread update task. It is awaited together with the
                // minimum delay, so the flags are set before the fetch starts.
                Task _ = ExecuteOnUiThreadAsync(() =>
                {
                    IsExportReady = false;
                    IsLoading = true;
                }, System.Windows.Threading.DispatcherPriority.Normal);

                await Task.WhenAll(Task.Delay(MIN_PROGRESS_DURATION_MS), _)
                    .ConfigureAwait(false);

                // Takes the field's token when the field is set, otherwise CancellationToken.None.
                CancellationToken cancellationToken = _CancellationTokenSource?.Token ?? CancellationToken.None;

                ISystemConfiguration configuration = await SimpleIoc.Default
                    .GetInstance<ISystemConfigurationModel>()
                    .GetSystemConfigurationAsync(TabSourceInfo.SourceId, cancellationToken)
                    .ConfigureAwait(false);

                if (configuration == null)
                {
                    GenericDialogViewModel errorDialog = GenericDialogViewModel
                        .FromError(
                            ViewLocalizationManager.Instance.DIAG_SYS_CONFIG_LOADING_FAILED_TITLE,
                            ViewLocalizationManager.Instance.DIAG_SYS_CONFIG_LOADING_FAILED_MSG
                        )
                        .Build();

                    await DialogController.ShowDialogAsync(errorDialog)
                        .ConfigureAwait(false);

                    // Cleared under the lock so a later export or transfer does not pick up
                    // entries from an earlier load.
                    lock (_ConfigurationEntriesLock)
                    {
                        ConfigurationEntries.Clear();
                    }

                    return;
                }

                IReadOnlyList<ConfigurationFileEntryViewModel> viewModels;
                if (configuration is IbnConfiguration ibnConfig)
                {
                    viewModels = CreateViewModelsForIbnConfiguration(ibnConfig, cancellationToken);
                }
                else
                {
                    throw new NotSupportedException(
                        $"Configuration of type '{configuration.GetType().Name}' is not supported or not implemented yet."
                    );
                }

                // Example: an IBN configuration with zero entries loads without error but yields
                // Count 0, so export stays disabled and the next resume reloads.
                wasSuccessful = viewModels != null && viewModels.Count > 0;
                lock (_ConfigurationEntriesLock)
                {
                    ConfigurationEntries.ReplaceRange(viewModels);
                }

                // Only a load that gets this far clears the flag, and the finally block sets it
                // again if no entries came back.
                _IsDirty = false;
            }
            catch (TaskCanceledException)
            {
                // Catches TaskCanceledException only. The OperationCanceledException from
                // ThrowIfCancellationRequested in CreateViewModelsForIbnConfiguration is not a
                // TaskCanceledException, so it reaches the next handler.
                Logger.Warn($"[{nameof(LoadConfigurationAsync)}] Operation cancelled.");
            }
            catch (Exception ex)
            {
                TaskUtilities.FireAndForgetSafeAsync(
                    HandleErrorAsync(ex), this);
            }
            finally
            {
                // Also runs after the early return for a null configuration, so the loading
                // indicator does not stay on.
                IsLoading = false;
                IsExportReady = wasSuccessful;

                if (wasSuccessful == false)
                {
                    // REQUIRE RELOAD NEXT TIME CONTENT IS DISPLAYED
                    _IsDirty = true;
                }
            }
        }

        /// <summary>
        /// Builds one view model per entry in the configuration's order. The token is checked
        /// before each entry, so a long configuration stops early once cancellation is requested.
        /// </summary>
        private static IReadOnlyList<ConfigurationFileEntryViewModel> CreateViewModelsForIbnConfiguration(IbnConfiguration ibnConfiguration, CancellationToken cancellationToken)
        {
            List<ConfigurationFileEntryViewModel> viewModels = new List<ConfigurationFileEntryViewModel>(ibnConfiguration.ConfigurationEntries.Count);

            foreach (IbnFileMenuEntry ibnEntry in ibnConfiguration.ConfigurationEntries)
            {
                cancellationToken.ThrowIfCancellationRequested();

                ConfigurationFileEntryViewModel vm = new ConfigurationFileEntryViewModel(ibnEntry);
                viewModels.Add(vm);
            }

            return viewModels;
        }
        #endregion Configuration Handling

        #region Configuration - Export

        /// <summary>
        /// Builds the target path from the default export directory plus the source's suggested
        /// subdirectory, creating it if missing and ignoring the result. Only the IBN type gets an
        /// extension, suffix and filter; other types log a warning and use empty values. The dialog
        /// runs on the UI thread, and a cancelled dialog leaves the result null, which the export
        /// command treats as cancelled.
        /// </summary>
        private async Task<string> GetExportFilePathAsync(ISystemConfiguration.ConfigurationType exportType)
        {
            string baseDirectory = SimpleIoc.Default
                .GetInstance<ISettingsModel>()
                .AppSettings.DefaultSystemConfigurationExportDirectory;

            baseDirectory = Path.Combine(baseDirectory,
                ExportFileNamingUtil.GetSuggestedSubDirectory(TabSourceInfo));

            // ensure the directory exists
            DirectoryUtil.TryCreateDirectoryWithPermissions(baseDirectory, out _);

            string fileExtension = string.Empty;
            string fileSuffix = string.Empty;
            string fileFilter = string.Empty;

            // get metadata based on export subtype
            if (exportType == ISystemConfiguration.ConfigurationType.Ibn)
            {
                fileExtension = "ibn";
                fileSuffix = ViewLocalizationManager.Instance.TXT_EXPORT_SUFFIX_IBN_CONFIG;
                fileFilter = ViewLocalizationManager.Instance.TXT_IBN_CONFIG_FILE_FILTER;
            }
            else
            {
                // NOTE: The export sub types should be covered explicitly.
                Logger.Warn($"[{nameof(GetExportFilePathAsync)}] Filename suggestion not implemented for type {exportType}");
            }

            string filePath = default;
            // SaveFileDialog is created and shown on the UI thread. filePath is assigned inside
            // the lambda and returned after the await.
            await ExecuteOnUiThreadAsync(() =>
            {
                // show file dialog    
                SaveFileDialog fileDialog = new SaveFileDialog()
                {
                    InitialDirectory = baseDirectory,
                    DefaultExt = fileExtension,
                    FileName = ExportFileNamingUtil
                        .GetSuggestedFileName(TabSourceInfo, String.Concat(".", fileExtension),
                            suffix: fileSuffix),
                    Filter = fileFilter,
                };

                DialogResult result = fileDialog.ShowDialogCentered();
                if (result != DialogResult.OK)
                {
                    // NOTE: user cancelled file dialog
                    return;
                }

                // get absolute path
                //  NOTE: it also prevent ".." in path
                filePath = Path.GetFullPath(fileDialog.FileName);

                // Add file extension if not present
                if (Path.GetExtension(filePath)?.Trim().ToUpperInvariant().Equals(".IBN", StringComparison.OrdinalIgnoreCase) == false)
                {
                    // Example: "config.txt" becomes "config.txt.ibn", while "Config.IBN" is kept
                    // because the comparison ignores case.
                    Logger.Warn("Append .ibn extension to the file path.");
                    filePath += ".ibn";
                }
            }, System.Windows.Threading.DispatcherPriority.Normal).ConfigureAwait(false);

            return filePath;
        }
        /// <summary>
        /// Offers to send the exported configuration file via mail.
        /// </summary>
        private async Task SendExportedConfigurationViaMailAsync(ExportResult result, string filePath)
        {
            // The mail dialog needs both this feature flag and a successful result.
            bool isSystemConfigurationMailSend = ViewFeatureManager.Instance.IsSystemConfigurationMailSend;

            // A blank or missing file is not treated as an error. The path becomes null and the
            // dialog still opens, through the parameterless constructor.
            if (string.IsNullOrWhiteSpace(filePath) || File.Exists(filePath) == false)
            {
                Logger.Warn($"[{nameof(SendExportedConfigurationViaMailAsync)}] File '{filePath}' does not exist.");
                filePath = null;
            }

            if (isSystemConfigurationMailSend &&
                result.WasSuccessful) // NOTE: Send mail should only available if export was successful
            {
                MailSendDialogViewModel sendMailDialog = filePath == null
                    ? new MailSendDialogViewModel()
                    : new MailSendDialogViewModel(filePath);

                await DialogController.ShowDialogAsync(sendMailDialog).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Snapshots the entries off the UI thread and pairs them with the file header. Entries
        /// whose AsIbnEntry returns null are skipped. The configuration is always an
        /// IbnConfiguration carrying _ControllerType, whatever _ConfigurationType is.
        /// </summary>
        private Task<(ISystemConfiguration exportConfiguration, FileHeader fileHeader)> GetExportConfigurationAsync()
        {
            return Task.Run(
                async () =>
                {
                    // NOTE: we must lock `ConfigurationEntries` because they are updated in foreground thread
                    //       (on user changes configuration) and this enumeration is executed in background thread.
                    List<IbnFileMenuEntry> ibnEntries;
                    lock (_ConfigurationEntriesLock)
                    {
                        ibnEntries = new List<IbnFileMenuEntry>(ConfigurationEntries.Count);

                        foreach (ConfigurationFileEntryViewModel viewModel in ConfigurationEntries)
                        {
                            IbnFileMenuEntry ibnEntry = viewModel.AsIbnEntry();
                            if (ibnEntry != null)
                            {
                                ibnEntries.Add(ibnEntry);
                            }
                        }
                    }

                    IbnConfiguration configuration = new IbnConfiguration(ibnEntries, _ControllerType);
                    FileHeader fileHeader = await GetFileHeaderInformationAsync().ConfigureAwait(false);

                    return (configuration as ISystemConfiguration, fileHeader);
                });
        }

        /// <summary>
        /// Imports reuse the header read from the file unchanged. For live sources,
        /// ProtocolMetaDataHelper collects the header as FileType.ErrorLog, and a builder copy then
        /// replaces only the file type with the IBN or CFG configuration type matching
        /// _ConfigurationType.
        /// </summary>
        private async Task<FileHeader> GetFileHeaderInformationAsync()
        {
            if (TabSourceInfo is ImportedDataSourceInfo importedSourceInfo)
            {
                return importedSourceInfo.FileHeader;
            }

            // collect all necessary data for the file header
            FileHeader fileHeader = await ProtocolMetaDataHelper.GetFileHeaderAsync(
                TabSourceInfo.SourceId, FileType.ErrorLog
            ).ConfigureAwait(false);

            fileHeader = (_ConfigurationType == ISystemConfiguration.ConfigurationType.Ibn) ?
                FileHeader.CreateBuilder(fileHeader)
                          .SetFileType(FileType.SystemConfigurationIbn)
                          .Build() :
                FileHeader.CreateBuilder(fileHeader)
                          .SetFileType(FileType.SystemConfigurationCfg)
                          .Build();

            return fileHeader;
        }
        #endregion Configuration - Export

        #region Connections changed handling

        /// <summary>
        /// Renaming a connected boiler changes the display names CompatibleConnections computes, so
        /// bindings are told to re-read it. Other renames are ignored.
        /// </summary>
        private void OnDataSourceRenamed(object sender, DataSourceManagerEventArgs e)
        {
            if (e.DataSourceInfo.SourceType == DataSourceType.ConnectedBoiler)
            {
                RaisePropertyChanged(nameof(CompatibleConnections));
            }
        }

        public Task<bool> OnDataSourceAddedAsync(DataSourceAddedEventArgs eventArgs)
        {
            if (eventArgs.IsConnection)
            {
                // A new connection may be a compatible target, so the list is re-queried.
                RaisePropertyChanged(nameof(CompatibleConnections));
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// A removal request needs no action here; only the removal itself refreshes the target
        /// list.
        /// </summary>
        public Task OnDataSourceRemoveRequestAsync(DataSourceRemoveRequestedEventArgs eventArgs)
        {
            return Task.CompletedTask;
        }

        public Task OnDataSourceRemoveAsync(DataSourceRemoveEventArgs eventArgs)
        {
            if (eventArgs.IsConnection)
            {
                RaisePropertyChanged(nameof(CompatibleConnections));
            }

            return Task.CompletedTask;
        }
        #endregion Connections changed handling

        #region IDisposable

        /// <summary>
        /// Repeat calls are no-ops because of the flag. Disposes the token source and, for live
        /// tabs, removes the handlers added in OnCreateAsync. If the connection is gone, only a
        /// warning is logged.
        /// </summary>
        public void Dispose()
        {
            if (_IsDisposed) return;
            _IsDisposed = true;

            // Set back to null after disposal, so any later LoadConfigurationAsync falls back to
            // CancellationToken.None.
            _CancellationTokenSource?.SafeDispose();
            _CancellationTokenSource = null;

            if (IsImport == false)
            {
                IBoilerConnection connection = SimpleIoc.Default
                    .GetInstance<IBoilerConnectionsManager>()
                    .GetConnection(TabSourceInfo.SourceId);

                if (connection == null)
                {
                    Logger.Warn($"[{nameof(ConfigurationFileSubContentViewModel)}.{nameof(Dispose)}] Connection was null.");
                    return;
                }

                connection.OnConfigurationChanged -= OnComponentsConfigurationChanged;
                connection.OnUserChanged -= OnUserChanged;
            }
        }

        #endregion IDisposable
    }
}
