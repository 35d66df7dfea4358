/*
 * Drives the application title bar, which shows the user and permission of the selected live
 * source's connection, the state of the OPC UA server plugin and one item per automatic trend
 * export, and which offers window, sign-off, dialog and file-import commands. OnResumeAsync and
 * OnSuspendAsync bracket its active time. Resume restores the remembered source, subscribes to the
 * OPC UA plugin manager and the auto-export manager, and fills the export items from a snapshot;
 * suspend undoes each of these steps. Auto-export state is held twice: a plain list behind one
 * lock feeds the IsAnyAutoExport flags, and a bound observable collection behind a second lock
 * holds item view models that are created and removed on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Login;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.ConnectionEstablishment;
using Visualization.App.Model.Plugins.OpcServer;
using Visualization.App.Model.TrendSystem.Manager;
using Visualization.App.Properties;
using Visualization.App.View.Helper.ValueConverters;
using Visualization.App.ViewModel.Dialog.Connections;
using Visualization.App.ViewModel.Dialog.Mail;
using Visualization.App.ViewModel.Dialog.SystemConfiguration;
using JetBrains.Annotations;

namespace Visualization.App.ViewModel.TitleBar
{
    internal class TitleBarViewModel : BaseViewModel
    {
        /// <summary>
        /// The source whose connection supplies the user shown in the title bar. OnSuspendAsync
        /// keeps it so that OnResumeAsync can subscribe to the same source again; it is null when
        /// no source is selected.
        /// </summary>
        private AbstractDataSourceInfo _SelectedSourceInfo;

        /// <summary>
        /// Bound export items, one per auto-export source. Every add, remove or clear takes
        /// _AutoExportStatesLock, which the constructor registers with WPF so that bindings
        /// tolerate changes made off the UI thread.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<AutoExportStateItemViewModel> AutoExportStates { get; } = new System.Collections.ObjectModel.ObservableCollection<AutoExportStateItemViewModel>();

        private readonly object _AutoExportStatesLock = new object();

        /// <summary>
        /// Mirror of the export manager's states that feeds IsAnyAutoExportEnabled and
        /// IsAnyAutoExportEnabledByUser. Updates and removals match entries by SourceId, compared
        /// ordinally. It is guarded by _InternalExportStatesLock.
        /// </summary>
        private readonly List<AutoExportState> _InternalExportStates = new List<AutoExportState>();

        private readonly object _InternalExportStatesLock = new object();

        /// <summary>
        /// Creates a new instance of the TitleBarViewModel.
        /// </summary>
        public TitleBarViewModel()
        {
            // Enable cross thread collection modification
            this.ExecuteOnUiThread(() => { BindingOperations.EnableCollectionSynchronization(this.AutoExportStates, this._AutoExportStatesLock); });

            // The error handler is assigned only when the registered export manager is the
            // concrete AutoTrendExportManager; other implementations are left untouched.
            if (SimpleIoc.Default.GetInstance(typeof(IAutoTrendExportManager)) is AutoTrendExportManager manager)
            {
                manager.ErrorHandler = this;
            }
        }

        /// <inheritdoc />
        public override async Task OnResumeAsync()
        {
            this.LogOnResume();

            // Re-selects the source remembered at suspend, which re-subscribes to its user-change
            // event and refreshes the user properties.
            this.UpdateSourceAndUserInfo(this._SelectedSourceInfo);
            this.SubscribeToOpcUaServerEvents(true);

            var autoExportManager = SimpleIoc.Default.GetInstance<IAutoTrendExportManager>();
            // The handler is attached before the snapshot on the next line is read, so state
            // changes raised after this point are reported through the event.
            autoExportManager.OnAutoExportStateChanged += this.AutoExportManagerOnAutoExportStateChanged;
            var currentExportStates = autoExportManager.GetCurrentAutoExportStates();

            // Fill the UI collection with children
            if (currentExportStates != null && currentExportStates.Count > 0)
            {
                // Collects the new children so that their OnResumeAsync can be awaited after the
                // UI-thread delegate and the lock have been left; C# does not allow await inside a
                // lock.
                var createdViewModels = new List<AutoExportStateItemViewModel>();
                await this.ExecuteOnUiThreadAsync(
                    () =>
                    {
                        lock (this._AutoExportStatesLock)
                        {
                            foreach (var exportState in currentExportStates)
                            {
                                var viewModel = new AutoExportStateItemViewModel(exportState.SourceInfo);
                                this.AutoExportStates.Add(viewModel);
                                createdViewModels.Add(viewModel);
                            }
                        }
                    })
                    .ConfigureAwait(true);

                // Children are resumed one at a time and in the order of the snapshot.
                // ConfigureAwait(true) keeps each continuation on the captured context.
                foreach (var viewModel in createdViewModels)
                {
                    await viewModel.OnResumeAsync().ConfigureAwait(true);
                }

                lock (this._InternalExportStatesLock)
                {
                    // Appended, not replaced; OnSuspendAsync clears this list and
                    // AutoExportStates.
                    this._InternalExportStates.AddRange(currentExportStates);
                    // UpdateOverallAutoExportState takes the same lock again, which works because
                    // Monitor locks are re-entrant on the owning thread.
                    this.UpdateOverallAutoExportState();
                }
            }
        }

        /// <inheritdoc />
        public override async Task OnSuspendAsync()
        {
            this.LogOnSuspend();

            // Passing null also stores null in _SelectedSourceInfo, so the selected source is
            // remembered here and stored again for OnResumeAsync to restore.
            var selectedSourceInfo = this._SelectedSourceInfo;
            this.UpdateSourceAndUserInfo(null);
            this._SelectedSourceInfo = selectedSourceInfo;
            // Passing false detaches the three OPC UA handlers and does nothing else, so the OPC
            // UA properties keep their last values while the view is suspended.
            this.SubscribeToOpcUaServerEvents(false);

            var autoExportManager = SimpleIoc.Default.GetInstance<IAutoTrendExportManager>();
            autoExportManager.OnAutoExportStateChanged -= this.AutoExportManagerOnAutoExportStateChanged;

            lock (this._InternalExportStatesLock)
            {
                // Emptying the list makes both IsAnyAutoExport flags false, since Any is false on
                // an empty list.
                this._InternalExportStates.Clear();
                this.UpdateOverallAutoExportState();
            }

            // Suspend current viewModels
            await this.ExecuteOnUiThreadAsync(
                async () =>
                {
                    List<AutoExportStateItemViewModel> viewModels;
                    lock (this._AutoExportStatesLock)
                    {
                        // Takes a snapshot and clears the collection under the lock. The children
                        // are then suspended outside it, because awaiting inside a lock statement
                        // does not compile.
                        viewModels = this.AutoExportStates.ToList();
                        this.AutoExportStates.Clear();
                    }

                    foreach (var viewModel in viewModels)
                    {
                        await viewModel.OnSuspendAsync().ConfigureAwait(true);
                    }
                }).ConfigureAwait(true);
        }

        #region [User related properties]

        private Permission _BackingFieldUserPermission = Permission.Everyone;

        public Permission UserPermission
        {
            get => this._BackingFieldUserPermission;
            private set
            {
                // Each setter in this region returns early on an unchanged value, so no redundant
                // PropertyChanged is raised. Setters that feed a derived text also raise that
                // text's name.
                if (this._BackingFieldUserPermission == value) return;
                this._BackingFieldUserPermission = value;
                this.RaisePropertyChanged(nameof(this.UserPermission));
                this.RaisePropertyChanged(nameof(this.UserNameAndPermission));
            }
        }

        private string _BackingFieldUserName;

        public string UserName
        {
            get => this._BackingFieldUserName;
            private set
            {
                if (this._BackingFieldUserName == value) return;
                this._BackingFieldUserName = value;
                this.RaisePropertyChanged(nameof(this.UserName));
                this.RaisePropertyChanged(nameof(this.UserNameAndPermission));
            }
        }

        /// <summary>
        /// Combines the name and the localized permission for display. With UserName "Max" and
        /// permission "Expert" the result is "Max (Expert)". When the name equals the permission
        /// text, ignoring case, the text appears only once: for example, when UpdateUserProperties
        /// falls back to the permission label as the name, the result is "Expert". A blank name
        /// gives the permission alone, and if both are blank the result is empty.
        /// </summary>
        public string UserNameAndPermission
        {
            get
            {
                string userName = this.UserName?.Trim() ?? string.Empty;
                // Runs the value converter directly, with the current UI culture, to get the same
                // localized permission text that a binding would show. A null result becomes an
                // empty string.
                string permission = EnumToLocalizedStringConverter.INSTANCE.Convert(this.UserPermission, typeof(string), null, System.Globalization.CultureInfo.CurrentUICulture)?.ToString()?.Trim() ?? string.Empty;

                if (userName.Equals(permission, StringComparison.InvariantCultureIgnoreCase))
                {
                    return userName;
                }

                var userNameEmpty  = string.IsNullOrWhiteSpace(userName);
                var permissionEmpty = string.IsNullOrWhiteSpace(permission);

                if (!userNameEmpty && !permissionEmpty)
                {
                    return $"{userName} ({permission})";
                }

                if (!userNameEmpty)
                {
                    return userName;
                }

                return permission;
            }
        }

        private string _BackingFieldUserDetails;

        public string UserDetails
        {
            // A null backing value is reported as an empty string, so bindings never receive null.
            get => this._BackingFieldUserDetails ?? string.Empty;
            private set
            {
                if (this._BackingFieldUserDetails == value) return;
                this._BackingFieldUserDetails = value;
                this.RaisePropertyChanged(nameof(this.UserDetails));
            }
        }

        private bool _BackingFieldHasUserInformation = false;

        public bool HasUserInformation
        {
            get => this._BackingFieldHasUserInformation;
            private set
            {
                if (this._BackingFieldHasUserInformation == value) return;
                this._BackingFieldHasUserInformation = value;
                this.RaisePropertyChanged(nameof(this.HasUserInformation));
            }
        }

        private bool _BackingFieldIsAnyAutoExportEnabled;

        public bool IsAnyAutoExportEnabled
        {
            get => this._BackingFieldIsAnyAutoExportEnabled;
            private set
            {
                if (this._BackingFieldIsAnyAutoExportEnabled == value) return;
                this._BackingFieldIsAnyAutoExportEnabled = value;
                this.RaisePropertyChanged(nameof(this.IsAnyAutoExportEnabled));
            }
        }

        private bool _BackingFieldIsAnyAutoExportEnabledByUser;

        public bool IsAnyAutoExportEnabledByUser
        {
            get => this._BackingFieldIsAnyAutoExportEnabledByUser;
            private set
            {
                if (this._BackingFieldIsAnyAutoExportEnabledByUser == value) return;
                this._BackingFieldIsAnyAutoExportEnabledByUser = value;
                this.RaisePropertyChanged(nameof(this.IsAnyAutoExportEnabledByUser));
            }
        }

        private bool _BackingFieldIsOpcUaServerEnabled;

        public bool IsOpcUaServerEnabled
        {
            get => this._BackingFieldIsOpcUaServerEnabled;
            private set
            {
                if (this._BackingFieldIsOpcUaServerEnabled == value) return;
                this._BackingFieldIsOpcUaServerEnabled = value;
                this.RaisePropertyChanged(nameof(this.IsOpcUaServerEnabled));
            }
        }

        private long _BackingFieldOpcUaClientsCount;

        public long OpcUaClientsCount
        {
            get => this._BackingFieldOpcUaClientsCount;
            private set
            {
                if (this._BackingFieldOpcUaClientsCount == value) return;
                this._BackingFieldOpcUaClientsCount = value;
                this.RaisePropertyChanged(nameof(this.OpcUaClientsCount));
                // The tooltip text contains the client count, so it is re-announced whenever the
                // count changes.
                this.RaisePropertyChanged(nameof(OpcUaTooltip));
            }
        }

        /// <summary>
        /// Built anew on each read. With 2 clients and a configuration error on sources A and B,
        /// the text is the connected hint formatted with 2, a blank line, the error hint, then "-
        /// A" and "- B" on separate lines. Without an error, only the first line is returned.
        /// </summary>
        public string OpcUaTooltip
        {
            get
            {
                var stringBuilder = new StringBuilder();
                stringBuilder.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, ViewLocalizationManager.Instance.TXT_HINT_OPC_CONNECTED, this.OpcUaClientsCount));
                if (this.HasOpcUaConfigurationError)
                {
                    // The first AppendLine ends the count line and the second adds the blank
                    // separator line.
                    stringBuilder.AppendLine();
                    stringBuilder.AppendLine();
                    stringBuilder.Append(ViewLocalizationManager.Instance.TXT_HINT_OPC_CONFIG_ERROR);

                    foreach (var sourceName in GetConnectionNamesForOpcErrorNodes())
                    {
                        stringBuilder.AppendLine();
                        stringBuilder.Append("- ");
                        stringBuilder.Append(sourceName);
                    }
                }

                return stringBuilder.ToString();
            }
        }

        private bool _BackingFieldHasOpcUaConfigurationError;

        public bool HasOpcUaConfigurationError
        {
            get => this._BackingFieldHasOpcUaConfigurationError;
            private set
            {
                if (this._BackingFieldHasOpcUaConfigurationError == value) return;
                this._BackingFieldHasOpcUaConfigurationError = value;
                this.RaisePropertyChanged(nameof(HasOpcUaConfigurationError));
                // The tooltip's error section depends on this flag, so the tooltip is refreshed
                // along with it.
                this.RaisePropertyChanged(nameof(this.OpcUaTooltip));
            }
        }
        #endregion

        #region [Commands]

        private IAsyncCommand _SignOffUserCommand;

        /// <summary>
        /// The command to sign off the user.
        /// </summary>
        public IAsyncCommand SignOffUserCommand
        {
            get
            {
                // Each command is created on first read and cached, so every binding sees the same
                // instance. The second argument passes this view model to AsyncCommand.
                return this._SignOffUserCommand ?? (this._SignOffUserCommand = new AsyncCommand(
                                                        /* execute = */
                                                        async () =>
                                                        {
                                                            // Signs off the user of the currently selected
                                                            // source's connection and does nothing when the
                                                            // manager has no connection for that SourceId.
                                                            var connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(this._SelectedSourceInfo.SourceId);
                                                            if (connection == null)
                                                            {
                                                                // No connection to logout
                                                                return;
                                                            }

                                                            await SimpleIoc.Default.GetInstance<IConnectionEstablishmentModel>().LogoutUserAsync(connection).ConfigureAwait(false);
                                                        }, this));
            }
        }

        private IAsyncCommand _ChangeUserCommand;

        /// <summary>
        /// The command to modify permissions.
        /// </summary>
        public IAsyncCommand ChangeUserCommand
        {
            get
            {
                // Opens the change-user dialog for the selected source's connection through this
                // view model's DialogController. ConfigureAwait(true) keeps the continuation on
                // the UI context.
                return this._ChangeUserCommand ?? (this._ChangeUserCommand = new AsyncCommand(
                                                       /* execute = */
                                                       async () =>
                                                       {
                                                           var connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(this._SelectedSourceInfo.SourceId);
                                                           if (connection == null)
                                                           {
                                                               // No connection to change user of
                                                               return;
                                                           }

                                                           var changeUserDialog = new ChangeUserDialogViewModel(connection);
                                                           await this.DialogController.ShowDialogAsync(changeUserDialog).ConfigureAwait(true);
                                                       }, this));
            }
        }

        private IAsyncCommand _BackingFieldApplicationMinimizeCommand;

        /// <summary>
        /// The command to minimize the application window.
        /// </summary>
        public IAsyncCommand ApplicationMinimizeCommand
        {
            get
            {
                return this._BackingFieldApplicationMinimizeCommand ?? (this._BackingFieldApplicationMinimizeCommand = new AsyncCommand(
                                                                            /* execute = */
                                                                            delegate
                                                                            {
                                                                                if (Application.Current.MainWindow != null)
                                                                                {
                                                                                    Application.Current.MainWindow.WindowState = WindowState.Minimized;
                                                                                }
                                                                            }, this));
            }
        }

        private IAsyncCommand _BackingFieldApplicationMaximizeCommand;

        /// <summary>
        /// The command to maximize or restore the application window.
        /// </summary>
        public IAsyncCommand ApplicationMaximizeOrRestoreCommand
        {
            get
            {
                // Toggles the window state: Normal becomes Maximized, and any other state,
                // Maximized or Minimized, becomes Normal. Nothing happens when there is no main
                // window.
                return this._BackingFieldApplicationMaximizeCommand ?? (this._BackingFieldApplicationMaximizeCommand = new AsyncCommand(
                                                                            /* execute = */
                                                                            delegate
                                                                            {
                                                                                if (Application.Current.MainWindow != null &&
                                                                                    Application.Current.MainWindow.WindowState == WindowState.Normal)
                                                                                {
                                                                                    Application.Current.MainWindow.WindowState = WindowState.Maximized;
                                                                                }
                                                                                else if (Application.Current.MainWindow != null)
                                                                                {
                                                                                    Application.Current.MainWindow.WindowState = WindowState.Normal;
                                                                                }
                                                                            }, this));
            }
        }

        private IAsyncCommand _BackingFieldApplicationCloseCommand;

        /// <summary>
        /// The command to close the application.
        /// </summary>
        public IAsyncCommand ApplicationCloseCommand
        {
            get
            {
                return this._BackingFieldApplicationCloseCommand ?? (this._BackingFieldApplicationCloseCommand = new AsyncCommand(
                                                                        /* execute = */
                                                                        delegate
                                                                        {
                                                                            // The close request is logged before the main window
                                                                            // is closed.
                                                                            this.Logger.Info($"[{nameof(TitleBarViewModel)}.{nameof(this.ApplicationCloseCommand)}]");

                                                                            if (Application.Current.MainWindow != null)
                                                                            {
                                                                                Application.Current.MainWindow.Close();
                                                                            }
                                                                        }, this));
            }
        }

        private IAsyncCommand _RequestSystemConfigurationCommand;

        /// <summary>
        /// The command to show a dialog requesting the system configuration.
        /// </summary>
        public IAsyncCommand RequestSystemConfigurationCommand
        {
            get
            {
                return this._RequestSystemConfigurationCommand ?? (this._RequestSystemConfigurationCommand = new AsyncCommand(
                                                                      /* execute = */
                                                                      async () =>
                                                                      {
                                                                          var dialog = new SystemConfigurationRequestDialogViewModel();
                                                                          await SimpleIoc.Default.GetInstance<IDialogController>().ShowDialogAsync(dialog).ConfigureAwait(false);
                                                                      }, this));
            }
        }

        private IAsyncCommand _SendGenericMailCommand;

        /// <summary>
        /// The command to show a dialog allowing to send an email.
        /// </summary>
        public IAsyncCommand SendGenericMailCommand
        {
            get
            {
                return this._SendGenericMailCommand ?? (this._SendGenericMailCommand = new AsyncCommand(
                                                            /* execute = */
                                                            async () =>
                                                            {
                                                                var dialog = new MailSendDialogViewModel();
                                                                await SimpleIoc.Default.GetInstance<IDialogController>().ShowDialogAsync(dialog).ConfigureAwait(false);
                                                            }, this));
            }
        }

        private IAsyncCommand _ImportFileCommand;

        /// <summary>
        /// The command to open a trend recording, error log or configuration file as a source of its
        /// own; the split panels add its tab. A failed import is shown as a dialog.
        /// </summary>
        public IAsyncCommand ImportFileCommand
        {
            get
            {
                return this._ImportFileCommand ?? (this._ImportFileCommand = new AsyncCommand(
                                                       /* execute = */
                                                       async () =>
                                                       {
                                                           var fileDialog = new Microsoft.Win32.OpenFileDialog { Title = ViewLocalizationManager.Instance.TXT_IMPORT_FILE_DIALOG_TITLE, Filter = ViewLocalizationManager.Instance.TXT_IMPORT_FILE_FILTER };
                                                           // A cancelled or closed file dialog ends the command
                                                           // without importing anything.
                                                           if (fileDialog.ShowDialogCentered() != DialogResult.OK)
                                                           {
                                                               return;
                                                           }

                                                           // Imports the chosen file with a null second
                                                           // argument and no cancellation. ConfigureAwait(true)
                                                           // keeps the error dialog below on the UI context.
                                                           var result = await SimpleIoc.Default.GetInstance<IDataSourceManager>().ImportFileAsync(fileDialog.FileName, null, System.Threading.CancellationToken.None).ConfigureAwait(true);
                                                           if (!result.WasSuccessful)
                                                           {
                                                               // The failure text is looked up from the result
                                                               // code, so each import error shows its own localized
                                                               // message.
                                                               var dialog = Dialog.Generic.GenericDialogViewModel.FromError(ViewLocalizationManager.Instance.TXT_DIAG_IMPORT_ERR_TITLE, ViewLocalizationManager.Instance.GetLocalizedErrorMessage(result.ResultCode)).Build();
                                                               await SimpleIoc.Default.GetInstance<IDialogController>().ShowDialogAsync(dialog).ConfigureAwait(false);
                                                           }
                                                       }, this));
            }
        }

        private IAsyncCommand _BackingFieldShowSettingsCommand;

        /// <summary>
        /// The command to show the settings. It raises <see cref="OnSettingsButtonPressed"/>.
        /// </summary>
        public IAsyncCommand ShowSettingsCommand
        {
            get
            {
                return this._BackingFieldShowSettingsCommand ?? (this._BackingFieldShowSettingsCommand = new AsyncCommand(
                                                                    /* execute = */
                                                                    delegate
                                                                    {
                                                                        // The null-conditional call makes the button do
                                                                        // nothing when no handler is attached.
                                                                        this.OnSettingsButtonPressed?.Invoke();
                                                                    }, this));
            }
        }

        /// <summary>
        /// Raised when the settings button was pressed.
        /// </summary>
        public event Action OnSettingsButtonPressed;

        #endregion

        #region [Public methods]

        /// <summary>
        /// Switches the title bar to another source. The handler on the old live source is removed
        /// before the field is overwritten, because removal looks up the connection by the old
        /// SourceId. A live source then gets the handler and fills the user properties from its
        /// connection. Null or non-live sources clear them. Passing the same live source again
        /// removes the handler and adds it back, so it stays attached once.
        /// </summary>
        public void UpdateSourceAndUserInfo([CanBeNull] AbstractDataSourceInfo selectedSourceInfo)
        {
            if (selectedSourceInfo == null)
            {
                this.UpdateUserProperties(null);
            }

            // Unsubscribe events from old source
            if (this._SelectedSourceInfo is LiveDataSourceInfo oldLiveDataSource)
            {
                this.UnsubscribeFromUserChangeEvents(oldLiveDataSource);
            }

            // Now set new data
            this._SelectedSourceInfo = selectedSourceInfo;

            // Corresponding instance for new data
            if (this._SelectedSourceInfo is LiveDataSourceInfo newLiveDataSource)
            {
                var connection = this.SubscribeToUserChangeEvents(newLiveDataSource);
                // A null connection, meaning none was found for the SourceId, resets the user
                // properties to their defaults.
                this.UpdateUserProperties(connection);
            }
            else
            {
                this.UpdateUserProperties(null);
            }
        }
        #endregion

        private void UpdateUserProperties(IBoilerConnection connection)
        {
            // Without a connection, the title bar falls back to no user, empty texts and the
            // lowest permission, Everyone.
            if (connection == null)
            {
                this.HasUserInformation = false;
                this.UserName = string.Empty;
                this.UserDetails = string.Empty;
                this.UserPermission = Permission.Everyone;
                return;
            }

            var status = connection.StatusInfo;

            //
            // TITLE BAR
            // #####################################
            //

            var user = status.CurrentUser;
            var userFullName = user?.FullName;
            // The permission is set first because the name fallback below switches on
            // this.UserPermission.
            this.UserPermission = status.CurrentPermission;

            // Title bar username and permission group
            this.UserName = !string.IsNullOrWhiteSpace(userFullName)
                                ? userFullName
                                : this.UserPermission switch
                                  {
                                      Permission.Everyone => ViewLocalizationManager.Instance.TXT_PERM_EVERYONE,
                                      Permission.Customer => ViewLocalizationManager.Instance.TXT_PERM_CUSTOMER,
                                      Permission.Expert => ViewLocalizationManager.Instance.TXT_PERM_EXPERT,
                                      Permission.Service => ViewLocalizationManager.Instance.TXT_PERM_SERVICE,
                                      Permission.Developer => ViewLocalizationManager.Instance.TXT_PERM_DEVELOPER,
                                      Permission.Nobody => ViewLocalizationManager.Instance.TXT_PERM_NOBODY,
                                      _ => string.Empty,
                                  };

            if (user == null)
            {
                this.UserDetails = string.Empty;
            }
            else
            {
                // Build string from parts
                var stringBuilder = new StringBuilder();

                // Occupation, company and credential expiry each go on their own line, and blank
                // parts are skipped. A line break is added only when text is already present. For
                // example, occupation "Engineer", no company and an expiry date give "Engineer", a
                // line break, then the valid-until text.
                if (!string.IsNullOrWhiteSpace(user.Occupation))
                {
                    stringBuilder.Append(user.Occupation);
                }

                if (!string.IsNullOrWhiteSpace(user.Company))
                {
                    if (stringBuilder.Length > 0)
                    {
                        stringBuilder.AppendLine();
                    }

                    stringBuilder.Append(user.Company);
                }

                if (user.CredentialsExpiryDate.HasValue)
                {
                    if (stringBuilder.Length > 0)
                    {
                        stringBuilder.AppendLine();
                    }

                    var culture = ViewLocalizationManager.Instance.UiCulture;
                    // The "d" format is the short date pattern of the UI culture, and the same
                    // culture formats the surrounding template.
                    var dateString = user.CredentialsExpiryDate.Value.ToString("d", culture);
                    var template = ViewLocalizationManager.Instance.TXT_USER_CREDENTIALS_VALID_UNTIL;
                    stringBuilder.Append(string.Format(culture, template, dateString));
                }

                this.UserDetails = stringBuilder.ToString();
            }

            // Set whenever a connection exists, even when it reports no current user; the name
            // then falls back to the permission label.
            this.HasUserInformation = true;
        }

        private void UnsubscribeFromUserChangeEvents(LiveDataSourceInfo liveSourceInfo)
        {
            // The connection is resolved again by SourceId. When none is found, the error is
            // logged and no handler is removed.
            var connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(liveSourceInfo.SourceId);
            if (connection == null)
            {
                this.Logger.Error($"Failed to fetch connection. Cannot unsubscribe from permission events.");
                return;
            }

            connection.OnUserChanged -= this.ConnectionOnUserChanged;
        }

        private IBoilerConnection SubscribeToUserChangeEvents(LiveDataSourceInfo liveSourceInfo)
        {
            var connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(liveSourceInfo.SourceId);
            if (connection == null)
            {
                this.Logger.Error($"Failed to fetch connection. Cannot subscribe to permission events.");
                return null;
            }

            // Returns the same connection that received the handler, so the caller can fill the
            // user properties from it right away.
            connection.OnUserChanged += this.ConnectionOnUserChanged;
            return connection;
        }

        /// <summary>
        /// The connectionId argument is not used. The user properties are re-read from the
        /// connection of the currently selected source.
        /// </summary>
        private void ConnectionOnUserChanged(string connectionId)
        {
            var connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(this._SelectedSourceInfo.SourceId);
            if (connection == null)
            {
                this.Logger.Error($"Failed to fetch connection. Cannot subscribe to permission events.");
                return;
            }

            this.UpdateUserProperties(connection);
        }

        /// <summary>
        /// One event can carry an added, an updated and a removed state. The three parts are
        /// handled independently, in that order, and each part runs only when its state has a
        /// non-null SourceId.
        /// </summary>
        private void AutoExportManagerOnAutoExportStateChanged(object sender, AutoExportStateChangedEventArgs e)
        {
            // Action preconditions
            if (e.AddedExportState?.SourceInfo?.SourceId != null)
            {
                lock (this._InternalExportStatesLock)
                {
                    // The internal list and the flags are updated synchronously. The bound item is
                    // created later on the UI thread, and the handler does not wait for it.
                    this._InternalExportStates.Add(e.AddedExportState);
                    this.UpdateOverallAutoExportState();
                }

                // Local function that captures e. It adds the item under the collection lock and
                // then resumes it outside the lock, since await is not allowed inside a lock.
                async Task NewViewModelTask()
                {
                    var sourceInfo = e.AddedExportState.SourceInfo;
                    var viewModel = new AutoExportStateItemViewModel(sourceInfo);
                    lock (this._AutoExportStatesLock)
                    {
                        this.AutoExportStates.Add(viewModel);
                    }

                    await viewModel.OnResumeAsync().ConfigureAwait(true);
                }

                this.ExecuteOnUiThreadAsync(NewViewModelTask)
                    .FireAndForgetSafeAsync(this);
            }

            if (e.UpdatedExportState?.SourceInfo?.SourceId != null)
            {
                lock (this._InternalExportStatesLock)
                {
                    // We update internal state manually. This should actually not occur.

                    var existingState = this._InternalExportStates.FirstOrDefault(
                                                                                  x => x.SourceInfo.SourceId.Equals(e.UpdatedExportState.SourceInfo.SourceId, StringComparison.Ordinal));
                    if (existingState != null)
                    {
                        this._InternalExportStates.Remove(existingState);
                    }

                    this._InternalExportStates.Add(e.UpdatedExportState);
                    this.UpdateOverallAutoExportState();
                }
            }

            if (e.RemovedExportState?.SourceInfo?.SourceId != null)
            {
                lock (this._InternalExportStatesLock)
                {
                    var existingState = this._InternalExportStates.FirstOrDefault(
                                                                                  x => x.SourceInfo.SourceId.Equals(e.RemovedExportState.SourceInfo.SourceId, StringComparison.Ordinal));
                    if (existingState != null)
                    {
                        this._InternalExportStates.Remove(existingState);
                        // The flags are recomputed only when an entry was actually removed.
                        this.UpdateOverallAutoExportState();
                    }

                    // Scheduled even when the internal list had no entry for the source. The
                    // UI-side removal looks up its own collection by SourceId and suspends the
                    // item only if it found one.
                    async Task RemoveViewModelTask()
                    {
                        AutoExportStateItemViewModel viewModelToRemove;
                        lock (this._AutoExportStatesLock)
                        {
                            viewModelToRemove = this.AutoExportStates.FirstOrDefault(x => x.SourceId.Equals(e.RemovedExportState.SourceInfo.SourceId, StringComparison.Ordinal));
                            if (viewModelToRemove != null)
                            {
                                this.AutoExportStates.Remove(viewModelToRemove);
                            }
                        }

                        if (viewModelToRemove != null)
                        {
                            await viewModelToRemove.OnSuspendAsync().ConfigureAwait(true);
                        }
                    }

                    // Fire-and-forget: the handler returns without waiting for the UI removal, and
                    // the removal takes only _AutoExportStatesLock.
                    this.ExecuteOnUiThreadAsync(RemoveViewModelTask)
                        .FireAndForgetSafeAsync(this);
                }
            }
        }

        /// <summary>
        /// Takes the list lock itself, so it is safe to call from callers that already hold it. An
        /// empty list gives false for both flags.
        /// </summary>
        private void UpdateOverallAutoExportState()
        {
            lock (this._InternalExportStatesLock)
            {
                this.IsAnyAutoExportEnabled = this._InternalExportStates.Any(x => x.IsEnabled);
                this.IsAnyAutoExportEnabledByUser = this._InternalExportStates.Any(x => x.IsEnabledByUser);
            }
        }

        private void SubscribeToOpcUaServerEvents(bool doSubscribe)
        {
            var pluginManager = SimpleIoc.Default.GetInstance<IOpcUaPluginManager>();
            // Handlers are always removed first, so repeated calls with true leave a single
            // subscription and a call with false leaves none.
            pluginManager.OnIsRunningChanged -= this.OpcPluginManagerOnIsRunningChanged;
            pluginManager.OnConnectedClientsChanged -= this.OpcPluginManagerOnConnectedClientsChanged;
            pluginManager.OnHasStaticConfigurationErrorsChanged -= this.OpcPluginManagerOnConfigErrorsChanged;

            if (doSubscribe)
            {
                pluginManager.OnIsRunningChanged += this.OpcPluginManagerOnIsRunningChanged;
                pluginManager.OnConnectedClientsChanged += this.OpcPluginManagerOnConnectedClientsChanged;
                pluginManager.OnHasStaticConfigurationErrorsChanged += this.OpcPluginManagerOnConfigErrorsChanged;

                // Set first value
                this.IsOpcUaServerEnabled = pluginManager.IsRunning;
                this.OpcUaClientsCount = pluginManager.ConnectedClients;
                this.HasOpcUaConfigurationError = pluginManager.HasStaticNodeConfigurationError;
            }
        }

        private void OpcPluginManagerOnConnectedClientsChanged(object sender, Plugin.OPC.Server.ConnectedClientsChangedEventArgs e)
        {
            this.OpcUaClientsCount = e.ConnectedClients;
        }

        private void OpcPluginManagerOnIsRunningChanged(bool isRunning)
        {
            this.IsOpcUaServerEnabled = isRunning;
        }

        private void OpcPluginManagerOnConfigErrorsChanged(bool hasErrors)
        {
            this.HasOpcUaConfigurationError = hasErrors;
        }

        /// <summary>
        /// Lazy iterator, so the plugin manager and the source manager are queried each time the
        /// tooltip is read. A null or empty id list yields no names.
        /// </summary>
        private static IEnumerable<string> GetConnectionNamesForOpcErrorNodes()
        {
            var pluginManager = SimpleIoc.Default.GetInstance<IOpcUaPluginManager>();
            var brokenConnectionIds = pluginManager.GetStaticConfigurationErrorConnectionIds();
            if (brokenConnectionIds == null || brokenConnectionIds.Count <= 0)
            {
                yield break;
            }

            var connectionManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();
            foreach (string brokenConnectionId in brokenConnectionIds)
            {
                var connectionName = connectionManager.GetSourceName(brokenConnectionId);
                if (connectionName == null)
                {
                    // Ids that have no known source are skipped. A found source with a null Name
                    // still yields an entry, which shows as a bare "- " line in the tooltip.
                    continue;
                }

                yield return connectionName.Name ?? string.Empty;
            }
        }
    }
}
