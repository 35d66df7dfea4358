/*
 * Runs the dialog in which the user re-authenticates an open boiler connection by user code,
 * license file, application license, user name and password, or by switching the logged-in user to
 * another permission level. The controller type and the current user decide which modes are
 * offered and which one is preselected; this happens on construction and again on every resume.
 * Each change of an input field or of the mode reruns CheckAllFieldsValid, which updates
 * AreAllFieldsValid. AuthenticateCommand turns the selected mode into LoginCredentials and passes
 * them, with a cancellation token, to the connection-establishment model. The returned
 * ChangeUserResult is the single state from which IsAuthenticating, IsCancelling,
 * DoAcceptUserInput and HasAuthenticationError are all derived. CancelCommand either cancels that
 * running request through the shared CancellationTokenSource or closes the dialog with a negative
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Login;
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using Common;
using Common.Util;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.Licensing;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.ConnectionEstablishment;
using Visualization.App.Utils;
using Visualization.App.View.Dialog;

namespace Visualization.App.ViewModel.Dialog.Connections
{
    /// <summary>
    /// Implements IDisposable because it holds a CancellationTokenSource while a request runs and
    /// keeps the SecureString values bound from the view.
    /// </summary>
    internal class ChangeUserDialogViewModel : AbstractDialogViewModel, IDisposable
    {
        private readonly Communication.Connection.IBoilerConnection _Connection;

        /// <summary>
        /// Resolved from the SimpleIoc container when the instance is created; ChangeUserAsync
        /// hands the actual user change to it.
        /// </summary>
        private readonly IConnectionEstablishmentModel _Model = SimpleIoc.Default.GetInstance<IConnectionEstablishmentModel>();

        /// <summary>
        /// Exists only while ChangeUserAsync runs: it is created before the credentials are
        /// gathered and is disposed and nulled in that method's finally block, so CancelCommand
        /// finds it null outside a request.
        /// </summary>
        private CancellationTokenSource _CancellationTokenSource;

        private AuthenticationMode _BackingFieldSelectedAuthenticationMode;

        private bool _BackingFieldIsUserCodeSupported;

        private bool _BackingFieldIsUsernameAndPasswordSupported;

        private bool _BackingFieldIsLicenseSupported;

        private bool _BackingFieldIsApplicationLicenseAvailable;

        private bool _BackingFieldIsPermissionChangeSupported;

        private IList<Permission> _BackingFieldAvailablePermissions;

        private Permission _BackingFieldSelectedPermission;

        private SecureString _BackingFieldUserCode;

        private string _BackingFieldLicenseFilename = string.Empty;

        private string _BackingFieldUsername = string.Empty;

        private SecureString _BackingFieldPassword;

        private bool _BackingFieldAreAllFieldsValid;

        /// <summary>
        /// Starts at None with no exception, so before the first attempt HasAuthenticationError is
        /// false and user input is accepted.
        /// </summary>
        private ChangeUserResult _BackingFieldChangeUserResult = new ChangeUserResult(ChangeUserState.None, (Exception)null);

        private IAsyncCommand _BackingFieldCancelCommand;

        private IAsyncCommand _BackingFieldsAuthenticateCommand;

        private IAsyncCommand _BackingFieldOpenLicenseFileDialogCommand;

        public AuthenticationMode SelectedAuthenticationMode
        {
            get
            {
                return _BackingFieldSelectedAuthenticationMode;
            }
            set
            {
                if (_BackingFieldSelectedAuthenticationMode != value)
                {
                    _BackingFieldSelectedAuthenticationMode = value;
                    RaisePropertyChanged("SelectedAuthenticationMode");
                    // Switching the mode revalidates at once because each mode checks different
                    // fields.
                    CheckAllFieldsValid();
                }
            }
        }

        public bool IsUserCodeSupported
        {
            get
            {
                return _BackingFieldIsUserCodeSupported;
            }
            private set
            {
                if (_BackingFieldIsUserCodeSupported != value)
                {
                    _BackingFieldIsUserCodeSupported = value;
                    RaisePropertyChanged("IsUserCodeSupported");
                }
            }
        }

        public bool IsUsernameAndPasswordSupported
        {
            get
            {
                return _BackingFieldIsUsernameAndPasswordSupported;
            }
            set
            {
                if (_BackingFieldIsUsernameAndPasswordSupported != value)
                {
                    _BackingFieldIsUsernameAndPasswordSupported = value;
                    RaisePropertyChanged("IsUsernameAndPasswordSupported");
                }
            }
        }

        public bool IsLicenseSupported
        {
            get
            {
                return _BackingFieldIsLicenseSupported;
            }
            set
            {
                if (_BackingFieldIsLicenseSupported != value)
                {
                    _BackingFieldIsLicenseSupported = value;
                    RaisePropertyChanged("IsLicenseSupported");
                }
            }
        }

        public bool IsApplicationLicenseAvailable
        {
            get
            {
                return _BackingFieldIsApplicationLicenseAvailable;
            }
            private set
            {
                if (_BackingFieldIsApplicationLicenseAvailable != value)
                {
                    _BackingFieldIsApplicationLicenseAvailable = value;
                    RaisePropertyChanged("IsApplicationLicenseAvailable");
                    // Revalidates because ApplicationLicense mode counts as valid only while this
                    // flag is true.
                    CheckAllFieldsValid();
                }
            }
        }

        public bool IsPermissionChangeSupported
        {
            get
            {
                return _BackingFieldIsPermissionChangeSupported;
            }
            set
            {
                if (_BackingFieldIsPermissionChangeSupported != value)
                {
                    _BackingFieldIsPermissionChangeSupported = value;
                    RaisePropertyChanged("IsPermissionChangeSupported");
                }
            }
        }

        public IList<Permission> AvailablePermissions
        {
            get
            {
                return _BackingFieldAvailablePermissions;
            }
            private set
            {
                // A list built fresh by ToList is a different instance, so object.Equals is false
                // and each run of EnableSupportedAuthenticationModes raises the notification.
                if (!Equals(_BackingFieldAvailablePermissions, value))
                {
                    _BackingFieldAvailablePermissions = value;
                    RaisePropertyChanged("AvailablePermissions");
                }
            }
        }

        public Permission SelectedPermission
        {
            get
            {
                return _BackingFieldSelectedPermission;
            }
            set
            {
                if (_BackingFieldSelectedPermission != value)
                {
                    _BackingFieldSelectedPermission = value;
                    RaisePropertyChanged("SelectedPermission");
                }
            }
        }

        /// <summary>
        /// Kept as a SecureString; only GetLoginCredentialsAsync turns it into plain text, and only
        /// to parse the code.
        /// </summary>
        public SecureString UserCode
        {
            get
            {
                return _BackingFieldUserCode;
            }
            set
            {
                if (_BackingFieldUserCode != value)
                {
                    _BackingFieldUserCode = value;
                    RaisePropertyChanged("UserCode");
                    CheckAllFieldsValid();
                }
            }
        }

        public string LicenseFilename
        {
            get
            {
                return _BackingFieldLicenseFilename;
            }
            set
            {
                if (_BackingFieldLicenseFilename != value)
                {
                    _BackingFieldLicenseFilename = value;
                    RaisePropertyChanged("LicenseFilename");
                    CheckAllFieldsValid();
                }
            }
        }

        public string Username
        {
            get
            {
                return _BackingFieldUsername;
            }
            set
            {
                if (_BackingFieldUsername != value)
                {
                    _BackingFieldUsername = value;
                    RaisePropertyChanged("Username");
                    CheckAllFieldsValid();
                }
            }
        }

        public SecureString Password
        {
            get
            {
                return _BackingFieldPassword;
            }
            set
            {
                if (_BackingFieldPassword != value)
                {
                    _BackingFieldPassword = value;
                    RaisePropertyChanged("Password");
                    CheckAllFieldsValid();
                }
            }
        }

        public bool IsAuthenticating => CurrentState == ChangeUserState.Authenticate;

        public bool IsCancelling => CurrentState == ChangeUserState.Cancelling;

        /// <summary>
        /// False while a request is running or being cancelled, so the view can lock its inputs;
        /// every other state, errors included, accepts input again.
        /// </summary>
        public bool DoAcceptUserInput
        {
            get
            {
                if (CurrentState != ChangeUserState.Cancelling)
                {
                    return CurrentState != ChangeUserState.Authenticate;
                }
                return false;
            }
        }

        /// <summary>
        /// The state is not stored in a field of its own; it is read from the current
        /// ChangeUserResult.
        /// </summary>
        public ChangeUserState CurrentState => ChangeUserResult.Result;

        /// <summary>
        /// Covers the failure states only; None, Authenticate, Cancelling, Cancelled and Success
        /// give false, so a cancel by the user is not shown as an error.
        /// </summary>
        public bool HasAuthenticationError
        {
            get
            {
                ChangeUserState currentState = CurrentState;
                return currentState == ChangeUserState.UnknownError || currentState == ChangeUserState.InvalidCredentials || currentState == ChangeUserState.Timeout || currentState == ChangeUserState.LicenseLoadFailed || currentState == ChangeUserState.LicenseNotAllowedDomainRestriction || currentState == ChangeUserState.LicenseInvalidContent || currentState == ChangeUserState.LicenseNotValidYet || currentState == ChangeUserState.LicenseExpired || currentState == ChangeUserState.LicenseInvalidCertificate || currentState == ChangeUserState.LicenseNoRootCA || CurrentState == ChangeUserState.LicenseInvalidSignature;
            }
        }

        public bool AreAllFieldsValid
        {
            get
            {
                return _BackingFieldAreAllFieldsValid;
            }
            set
            {
                if (_BackingFieldAreAllFieldsValid != value)
                {
                    _BackingFieldAreAllFieldsValid = value;
                    RaisePropertyChanged("AreAllFieldsValid");
                }
            }
        }

        private ChangeUserResult ChangeUserResult
        {
            get
            {
                return _BackingFieldChangeUserResult;
            }
            // Every public state property is computed from this value, so a new result also raises
            // change notifications for each of those derived properties.
            set
            {
                if (_BackingFieldChangeUserResult != value)
                {
                    _BackingFieldChangeUserResult = value;
                    RaisePropertyChanged("ChangeUserResult");
                    RaisePropertyChanged("CurrentState");
                    RaisePropertyChanged("HasAuthenticationError");
                    RaisePropertyChanged("IsCancelling");
                    RaisePropertyChanged("IsAuthenticating");
                    RaisePropertyChanged("DoAcceptUserInput");
                }
            }
        }

        public IAsyncCommand CancelCommand
        {
            get
            {
                object obj = _BackingFieldCancelCommand;
                if (obj == null)
                {
                    AsyncCommand asyncCommand = new AsyncCommand(delegate
                    {
                        // While a request runs, Cancel aborts the request instead of closing the
                        // dialog; the dialog stays open and shows whatever final state
                        // ChangeUserAsync stores.
                        if (IsAuthenticating)
                        {
                            try
                            {
                                if (_CancellationTokenSource == null)
                                {
                                    Logger.Warn("Failed to cancel connect. CancellationTokenSource was null.");
                                }
                                else
                                {
                                    // The state becomes Cancelling before the token fires, so
                                    // inputs stay locked and IsCancelling shows until
                                    // ChangeUserAsync stores Cancelled or another result.
                                    ChangeUserResult = new ChangeUserResult(ChangeUserState.Cancelling);
                                    _CancellationTokenSource.Cancel();
                                }
                            }
                            catch (Exception exception)
                            {
                                Logger.Error("Failed to cancel connect.", exception);
                            }
                        }
                        else
                        {
                            // Outside a request, Cancel completes the dialog with Negative and
                            // sends nothing.
                            Completion?.TrySetResult(DialogResult.Negative);
                        }
                    }, this);
                    obj = asyncCommand;
                    _BackingFieldCancelCommand = asyncCommand;
                }
                return (IAsyncCommand)obj;
            }
        }

        public IAsyncCommand AuthenticateCommand
        {
            get
            {
                object obj = _BackingFieldsAuthenticateCommand;
                if (obj == null)
                {
                    AsyncCommand asyncCommand = new AsyncCommand(async delegate
                    {
                        // Revalidates first because the command can run without any field having
                        // changed, for example right after opening. ConfigureAwait(true) resumes
                        // on the captured context, and only a Success result completes the dialog
                        // with Affirmative; any other result leaves it open with the state set by
                        // ChangeUserAsync.
                        CheckAllFieldsValid();
                        if (AreAllFieldsValid && (await ChangeUserAsync(_Connection).ConfigureAwait(continueOnCapturedContext: true)).Result == ChangeUserState.Success)
                        {
                            Completion?.TrySetResult(DialogResult.Affirmative);
                        }
                    }, this);
                    obj = asyncCommand;
                    _BackingFieldsAuthenticateCommand = asyncCommand;
                }
                return (IAsyncCommand)obj;
            }
        }

        public IAsyncCommand OpenLicenseFileDialogCommand
        {
            get
            {
                object obj = _BackingFieldOpenLicenseFileDialogCommand;
                if (obj == null)
                {
                    AsyncCommand asyncCommand = new AsyncCommand(delegate
                    {
                        // The OpenFileDialog filter is a list of description and pattern pairs
                        // separated by '|': .lic files are offered first, then all files.
                        Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog
                        {
                            Filter = ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_LIC_FILES + " (.lic)|*.lic|" + ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_ALL_FILES + " (*.*)|*.*"
                        };
                        
                        if (dialog.ShowDialogCentered() == DialogResult.Affirmative)
                        {
                            // The filename is stored before the mode switch, so the mode setter
                            // validates against it; if the mode was already LicenseFile, the
                            // filename setter has already revalidated.
                            LicenseFilename = dialog.FileName;
                            SelectedAuthenticationMode = AuthenticationMode.LicenseFile;
                        }
                    }, this);
                    obj = asyncCommand;
                    _BackingFieldOpenLicenseFileDialogCommand = asyncCommand;
                }
                return (IAsyncCommand)obj;
            }
        }

        public ChangeUserDialogViewModel(Communication.Connection.IBoilerConnection connection)
        {
            _Connection = connection;
            // The constructor runs this before EnableApplicationLicenseIfAvailable, so
            // IsApplicationLicenseAvailable is still false here and an Nxg controller starts in
            // LicenseFile mode; OnResumeAsync repeats both calls, and by then the flag can select
            // ApplicationLicense.
            EnableSupportedAuthenticationModes(connection.ConnectionInfo.ControllerType);
            EnableApplicationLicenseIfAvailable();
        }

        /// <summary>
        /// Recomputes the offered modes, license availability and validity each time the dialog is
        /// resumed, so they match the current user and license state.
        /// </summary>
        public override Task OnResumeAsync()
        {
            LogOnResume();
            EnableSupportedAuthenticationModes(_Connection.ConnectionInfo.ControllerType);
            EnableApplicationLicenseIfAvailable();
            CheckAllFieldsValid();
            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            LogOnSuspend();
            return Task.CompletedTask;
        }

        public override string WindowTitle => ViewLocalizationManager.Instance.TXT_AUTHENTICATE_CONNECTION;

        private void EnableApplicationLicenseIfAvailable()
        {
            ISoftwareLicenseHandler instance = SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>();
            // The application license counts as available when the license handler holds a
            // LicenseFileVisualization4 value; the private setter then revalidates.
            IsApplicationLicenseAvailable = instance.LicenseFileVisualization4 != null;
        }

        /// <summary>
        /// Sets the mode flags and the preselected mode from the controller type, then lets a
        /// permission change override that mode. None of the three supported types enables user
        /// name and password here.
        /// </summary>
        private void EnableSupportedAuthenticationModes(BoilerControllerType type)
        {
            switch (type)
            {
                case BoilerControllerType.Ltc3200:
                    IsUserCodeSupported = true;
                    IsUsernameAndPasswordSupported = false;
                    IsLicenseSupported = false;
                    SelectedAuthenticationMode = AuthenticationMode.UserCode;
                    break;
                case BoilerControllerType.Sps4000:
                    IsUserCodeSupported = true;
                    IsUsernameAndPasswordSupported = false;
                    IsLicenseSupported = false;
                    SelectedAuthenticationMode = AuthenticationMode.UserCode;
                    break;
                case BoilerControllerType.Nxg:
                    IsUserCodeSupported = false;
                    IsUsernameAndPasswordSupported = false;
                    IsLicenseSupported = true;
                    // Prefers the application license when one is present, otherwise the user has
                    // to pick a license file.
                    SelectedAuthenticationMode = IsApplicationLicenseAvailable
                        ? AuthenticationMode.ApplicationLicense
                        : AuthenticationMode.LicenseFile;
                    break;
                default:
                    // Throws for any other controller type, including DevelopmentConnectionStub, so the dialog
                    // cannot be built for those connections.
                    throw new ArgumentOutOfRangeException(nameof(type), type, "Boiler controller type not supported!");
            }

            // Only a User that supports several permission levels offers a permission change. The
            // offered levels run from its minimum to its maximum permission. A non-empty range
            // preselects the current permission and replaces the mode chosen above with
            // PermissionChange.
            if ((_Connection.StatusInfo.CurrentUser is User loggedInUser) && loggedInUser.DoesSupportsDifferentPermissionLevels)
            {
                AvailablePermissions = EnumExtensions.GetEnumValuesRange(loggedInUser.MinimumPermission, loggedInUser.MaximumPermission)
                    .ToList();
        
                IsPermissionChangeSupported = AvailablePermissions.Any();
                if (IsPermissionChangeSupported)
                {
                    SelectedPermission = loggedInUser.CurrentPermission;
                    SelectedAuthenticationMode = AuthenticationMode.PermissionChange;
                }
            }
            else
            {
                // Clears the permission state so no levels from an earlier run remain when the
                // current user no longer qualifies.
                IsPermissionChangeSupported = false;
                AvailablePermissions = null;
            }
        }

        /// <summary>
        /// Returns the final result and also stores it in ChangeUserResult, so the UI follows every
        /// step. Setting Authenticate first locks input and makes CancelCommand cancel instead of
        /// close.
        /// </summary>
        private async Task<ChangeUserResult> ChangeUserAsync(Communication.Connection.IBoilerConnection settings)
        {
            ChangeUserResult = new ChangeUserResult(ChangeUserState.Authenticate);
            try
            {
                // A leftover source is disposed before a new one is created, so the source
                // CancelCommand reaches always belongs to the current request.
                if (_CancellationTokenSource != null)
                {
                    Logger.Warn("Cancellation token source was not null while creating a new one.");
                    _CancellationTokenSource.SafeDispose(nameof(ChangeUserAsync));
                    _CancellationTokenSource = null;
                }

                _CancellationTokenSource = new CancellationTokenSource();
                CancellationToken cancellationToken = _CancellationTokenSource.Token;
                // Credentials are gathered after the token source exists, so CancelCommand can
                // already reach it while a license file is loading.
                LoginCredentials loginCredentials = await GetLoginCredentialsAsync().ConfigureAwait(continueOnCapturedContext: true);
                // A null credential means the input could not be turned into credentials: license
                // modes then report LicenseLoadFailed and all other modes report
                // InvalidCredentials. For example, user code "12a" fails int.TryParse and yields
                // InvalidCredentials without calling the model.
                ChangeUserResult = loginCredentials != null
                    ? await _Model.ChangeUserAsync(settings, loginCredentials, cancellationToken).ConfigureAwait(continueOnCapturedContext: true)
                        : new ChangeUserResult(SelectedAuthenticationMode == AuthenticationMode.ApplicationLicense || SelectedAuthenticationMode == AuthenticationMode.LicenseFile
                            ? ChangeUserState.LicenseLoadFailed
                            : ChangeUserState.InvalidCredentials);
                return ChangeUserResult;
            }
            catch (TaskCanceledException)
            {
                // Cancelled re-enables input through DoAcceptUserInput and is not counted by
                // HasAuthenticationError.
                ChangeUserResult = new ChangeUserResult(ChangeUserState.Cancelled);
                return ChangeUserResult;
            }
            catch (Exception exception)
            {
                Logger.Error("Error occurred while creating connection with authentication", exception);
                // Maps the exception to Timeout or UnknownError, then returns the result it
                // stored.
                HandleExceptionOnCreatingConnection(exception);
                return ChangeUserResult;
            }
            finally
            {
                // Runs on every path, so a token source never outlives a single request.
                _CancellationTokenSource.SafeDispose(nameof(ChangeUserAsync));
                _CancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Builds the request credentials for the selected mode; a null return means the input was
        /// unusable.
        /// </summary>
        private async Task<LoginCredentials> GetLoginCredentialsAsync()
        {
            switch (SelectedAuthenticationMode)
            {
                case AuthenticationMode.UserCode:
                    {
                        // AuthenticateCommand only reaches this point after CheckAllFieldsValid
                        // confirmed a non-empty code. The text must parse as an int: "0042" gives
                        // 42, while any non-digit or a value beyond the int range gives null.
                        string userCodeAsString = _BackingFieldUserCode.ToPlainString();
                        if (int.TryParse(userCodeAsString, out var userCode))
                        {
                            return new UserCodeCredentials(userCode);
                        }
                        return null;
                    }
                case AuthenticationMode.UserAndPassword:
                    return GetUserAndPasswordCredentials();
                case AuthenticationMode.LicenseFile:
                    // A null result from loading the file becomes LicenseLoadFailed in
                    // ChangeUserAsync.
                    return await ConnectionEstablishmentModel.LoadLicenseFileContentAsync(LicenseFilename).ConfigureAwait(continueOnCapturedContext: false);
                case AuthenticationMode.ApplicationLicense:
                    // Takes no input from the dialog.
                    return new ProgramLicenseFileCredentials();
                case AuthenticationMode.PermissionChange:
                    return new ChangePermissionAlreadyLoggedInCredentials(SelectedPermission);
                default:
                    throw new NotSupportedException($"Authentication mode {SelectedAuthenticationMode} not supported or implemented yet.");
            }
        }

        /// <summary>
        /// Trims the user name and hands over a read-only copy of the password, so the credentials
        /// do not depend on the bound SecureString that Dispose later disposes; a null password
        /// stays null.
        /// </summary>
        private UserAndPasswordCredentials GetUserAndPasswordCredentials()
        {
            string text = Username?.Trim() ?? string.Empty;
            SecureString secureString = _BackingFieldPassword?.Copy();
            secureString?.MakeReadOnly();
            return new UserAndPasswordCredentials(text, secureString);
        }

        /// <summary>
        /// Sets AreAllFieldsValid from only the fields the selected mode uses; the fields of other
        /// modes are ignored.
        /// </summary>
        private void CheckAllFieldsValid()
        {
            switch (SelectedAuthenticationMode)
            {
                case AuthenticationMode.UserCode:
                    AreAllFieldsValid = _BackingFieldUserCode != null && _BackingFieldUserCode.Length > 0;
                    break;
                case AuthenticationMode.LicenseFile:
                    AreAllFieldsValid = !string.IsNullOrEmpty(_BackingFieldLicenseFilename);
                    break;
                case AuthenticationMode.UserAndPassword:
                    AreAllFieldsValid = !string.IsNullOrEmpty(_BackingFieldUsername)
                                        && _BackingFieldPassword != null
                                        && _BackingFieldPassword.Length > 0;
                    break;
                case AuthenticationMode.ApplicationLicense:
                    AreAllFieldsValid = IsApplicationLicenseAvailable;
                    break;
                case AuthenticationMode.PermissionChange:
                    // A permission change needs no input beyond the selected level, which
                    // EnableSupportedAuthenticationModes preselects.
                    AreAllFieldsValid = true;
                    break;
                default:
                    Logger.Error($"[{nameof(CheckAllFieldsValid)}] Reached unexpected state. AuthenticationMode={SelectedAuthenticationMode}");
                    AreAllFieldsValid = false;
                    break;
            }
        }

        private void HandleExceptionOnCreatingConnection(Exception e)
        {
            // Matches the exception by its simple type name only: any type named
            // ExtendedSocketException becomes Timeout, and a subclass with another name becomes
            // UnknownError.
            ChangeUserResult = e.GetType().Name == "ExtendedSocketException"
                                   ? new ChangeUserResult(ChangeUserState.Timeout, e)
                                   : new ChangeUserResult(ChangeUserState.UnknownError, e);
        }

        public void Dispose()
        {
            // Disposes the token source, then the password and user code bound from the view, and
            // sets each field to null.
            _CancellationTokenSource.SafeDispose(nameof(Dispose));
            _CancellationTokenSource = null;
            _BackingFieldPassword.SafeDispose(nameof(Dispose));
            _BackingFieldPassword = null;
            _BackingFieldUserCode.SafeDispose(nameof(Dispose));
            _BackingFieldUserCode = null;
        }
    }
}
