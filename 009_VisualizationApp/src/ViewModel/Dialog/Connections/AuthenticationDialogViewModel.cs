/*
 * Collects authentication input for one connection, decides which login modes to offer from the
 * controller type and whether an application license is present, and then tries to open the
 * connection. On resume it rechecks license availability and the supported modes, fills the inputs
 * from the stored credentials and revalidates them; with auto connect it then connects right away.
 * The commands write the current input back into the shared ConnectionSettings as new credentials,
 * then give a clone to the connection model with a cancellation token and a progress callback.
 * Setters revalidate the input, and ConnectResult drives the error flags. The dialog ends through
 * Completion with Submit, Back or Cancel.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Client;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.ConnectionEstablishment;
using Visualization.App.Utils;
using Visualization.App.View.Dialog;
using Microsoft.Win32;
using Common;
using Common.Util;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Licensing;

namespace Visualization.App.ViewModel.Dialog.Connections
{
    #region Class AuthenticationDialogViewModel

    /// <summary>
    /// State sits in private backing fields behind properties that raise change notifications.
    /// _ConnectionSettings is the caller's object, and the commands modify it. The connection model
    /// is resolved from SimpleIoc when the instance is created. The class implements IDisposable
    /// because it holds a cancellation source and the two SecureString inputs.
    /// </summary>
    internal class AuthenticationDialogViewModel : AbstractDialogViewModel, IDisposable
    {
        #region Private Members

        //--------------------------------------------------------------------------------------
        private readonly IConnectionEstablishmentModel _Model = SimpleIoc.Default.GetInstance<IConnectionEstablishmentModel>();

        //--------------------------------------------------------------------------------------
        private readonly ConnectionSettings _ConnectionSettings;

        //--------------------------------------------------------------------------------------
        private readonly bool _DoPerformAutoConnect;

        //--------------------------------------------------------------------------------------
        private CancellationTokenSource _CancellationTokenSource;

        #endregion

        #region Private Fields

        //--------------------------------------------------------------------------------------
        private AuthenticationMode _BackingFieldSelectedAuthenticationMode;

        //--------------------------------------------------------------------------------------
        private bool _BackingFieldIsUserCodeSupported;

        //--------------------------------------------------------------------------------------
        private bool _BackingFieldIsUsernameAndPasswordSupported;

        //--------------------------------------------------------------------------------------
        private bool _IsProgramLicenseSupported;

        //--------------------------------------------------------------------------------------
        private bool _BackingFieldIsLicenseSupported;

        //--------------------------------------------------------------------------------------
        private bool _BackingFieldIsApplicationLicenseAvailable;

        //--------------------------------------------------------------------------------------
        private SecureString _BackingFieldUserCode;

        //--------------------------------------------------------------------------------------
        private string _BackingFieldLicenseFilename = string.Empty;

        //--------------------------------------------------------------------------------------
        private string _BackingFieldUsername = string.Empty;

        //--------------------------------------------------------------------------------------
        private SecureString _BackingFieldPassword;

        //--------------------------------------------------------------------------------------

        private bool _BackingFieldDoSaveCredentials;

        //--------------------------------------------------------------------------------------
        private bool _BackingFieldDoAddFurtherConnection;

        //--------------------------------------------------------------------------------------
        private bool _BackingFieldIsConnecting;

        //--------------------------------------------------------------------------------------
        private bool _BackingFieldIsCancelling;

        //--------------------------------------------------------------------------------------
        private ConnectStage? _BackingFieldConnectStage;

        //--------------------------------------------------------------------------------------
        private string _BackingFieldConnectStageCounter = string.Empty;

        //--------------------------------------------------------------------------------------
        private ConnectResult _BackingFieldConnectResult = ConnectResult.FromError(ConnectResultCode.Init);

        //--------------------------------------------------------------------------------------
        private bool _BackingFieldAreAllFieldsValid;

        //--------------------------------------------------------------------------------------

        private IAsyncCommand _BackingFieldCancelCommand;

        //--------------------------------------------------------------------------------------
        private IAsyncCommand _BackingFieldBackCommand;

        //--------------------------------------------------------------------------------------
        private IAsyncCommand _BackingFieldsAuthenticateCommand;

        //--------------------------------------------------------------------------------------
        private IAsyncCommand _BackingFieldContinueWithoutAuthenticationCommand;

        //--------------------------------------------------------------------------------------
        private IAsyncCommand _BackingFieldOpenLicenseFileDialogCommand;

        #endregion

        #region Construction

        //--------------------------------------------------------------------------------------
        /// <param name="settings">Connection settings to be configured.</param>
        /// <param name="doPerformAutoConnect">If true, a connect with the given settings is performed on resume.</param>
        public AuthenticationDialogViewModel(ConnectionSettings settings, bool doPerformAutoConnect = false)
        {
            // A null settings object fails here, at construction, instead of inside the mode
            // setup, which reads BoilerControllerType right away.
            _ConnectionSettings = settings ?? throw new ArgumentNullException(nameof(settings));
            // This flag is only read in OnResumeAsync, so the automatic connect runs on every
            // resume and never at construction.
            _DoPerformAutoConnect = doPerformAutoConnect;

            // License availability must be known before the mode setup, because for Nxg
            // IsProgramLicenseSupported is copied from IsApplicationLicenseAvailable.
            EnableApplicationLicenseIfAvailable();
            EnableSupportedAuthenticationModes(_ConnectionSettings.BoilerControllerType);
        }

        #endregion

        #region Public Overrides

        //--------------------------------------------------------------------------------------
        public override async Task OnResumeAsync()
        {
            LogOnResume();

            // Allow for changing the license control while there is no connection created.
            EnableApplicationLicenseIfAvailable();

            // This must run after the license check, because for Nxg the support for the
            // application license copies IsApplicationLicenseAvailable.
            EnableSupportedAuthenticationModes(_ConnectionSettings.BoilerControllerType);
            // Filling the inputs changes SelectedAuthenticationMode, which revalidates too early,
            // and writes the secure strings through their backing fields, which skip the setters.
            // So validity is computed again on the next line, once all inputs are in place.
            AutoFillInputFields(_ConnectionSettings);
            CheckAllFieldsValid();

            // The automatic connect uses the stored settings and credentials as they are. Unlike
            // the commands, it does not first rebuild the credentials from the input fields.
            if (_DoPerformAutoConnect)
            {
                var connectResult = await ConnectAsync(_ConnectionSettings)
                    .ConfigureAwait(false);

                // A failed auto connect only logs a warning. ConnectAsync has already stored the
                // result in ConnectResult, and the dialog stays open unless DoContinueOnError is
                // set.
                if (!connectResult.WasSuccessful)
                {
                    Logger.Warn($"Auto connect failed ({connectResult.ResultCode}).");
                }
            }
        }

        //--------------------------------------------------------------------------------------
        public override Task OnSuspendAsync()
        {
            LogOnSuspend();

            // Nothing is released on suspend. Inputs and settings stay as they are until the next
            // resume fills them again.
            return Task.CompletedTask;
        }

        //--------------------------------------------------------------------------------------
        public override string WindowTitle => ViewLocalizationManager.Instance.TXT_AUTHENTICATE_CONNECTION;

        //--------------------------------------------------------------------------------------
        private void EnableApplicationLicenseIfAvailable()
        {
            // The handler is looked up from the container on each call, so a change in the license
            // file between resumes is picked up.
            var softwareLicenseHandler = SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>();
            // Availability is true only when LicenseFileVisualization4 is non-null. The setter
            // revalidates the inputs only when this value actually changes.
            IsApplicationLicenseAvailable = softwareLicenseHandler.LicenseFileVisualization4 != null;
        }

        //--------------------------------------------------------------------------------------
        private void EnableSupportedAuthenticationModes(BoilerControllerType type)
        {
            // Only Ltc3200, Sps4000 and Nxg are handled. Any other controller type throws, including from
            // the constructor.
            switch (type)
            {
                // Ltc3200 and Sps4000 get identical flags: only the user code mode is offered.
                case BoilerControllerType.Ltc3200:
                    IsUserCodeSupported = true;
                    // Username and password is switched off in every branch of this switch, so no
                    // handled controller type offers it.
                    IsUsernameAndPasswordSupported = false;
                    IsLicenseSupported = false;
                    IsProgramLicenseSupported = false;
                    break;

                case BoilerControllerType.Sps4000:
                    IsUserCodeSupported = true;
                    IsUsernameAndPasswordSupported = false;
                    IsLicenseSupported = false;
                    IsProgramLicenseSupported = false;
                    break;

                // For Nxg, IsLicenseSupported is switched on. IsProgramLicenseSupported follows
                // the availability found by EnableApplicationLicenseIfAvailable, which is why that
                // call must come first.
                case BoilerControllerType.Nxg:
                    IsUserCodeSupported = false;
                    IsUsernameAndPasswordSupported = false;
                    IsLicenseSupported = true;
                    IsProgramLicenseSupported = IsApplicationLicenseAvailable;
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, "Boiler controller type not supported!");
            }
        }

        //--------------------------------------------------------------------------------------
        private void AutoFillInputFields(ConnectionSettings settings)
        {
            // Both check boxes are restored from the settings on every resume. Only
            // UpdateConnectionSettingsAsync, called by the commands, writes them back.
            DoAddFurtherConnection = settings.DoAddFurtherConnection;
            DoSaveCredentials = settings.DoSaveCredentials;

            // Text inputs start empty and are only refilled below by the matching credentials
            // case. For example, stored UserCodeCredentials leave both Username and
            // LicenseFilename empty.
            LicenseFilename = string.Empty;
            Username = string.Empty;

            // The secure strings are created when missing, because FillSecureString and
            // CopySecureString below call Clear on the target, which must not be null.
            if (UserCode == null)
            {
                UserCode = new SecureString();
            }

            if (Password == null)
            {
                Password = new SecureString();
            }

            // Clearing works in place on the same instances, so the setters' reference check sees
            // no change and raises nothing. The two explicit notifications make the bindings
            // refresh anyway.
            UserCode.Clear();
            Password.Clear();

            RaisePropertyChanged(nameof(UserCode));
            RaisePropertyChanged(nameof(Password));

            // The mode is chosen by the runtime type of the stored credentials.
            // AutoFillInputFields runs inside OnResumeAsync without a catch, so an unlisted type
            // ends the resume with an exception.
            switch (settings.LoginCredentials)
            {
                case null:
                    // For Nxg without stored credentials, the installed application license is
                    // preferred when one is available. It is also written into the settings right
                    // away.
                    if (settings.BoilerControllerType == BoilerControllerType.Nxg)
                    {
                        // If a license is available, the mode becomes ApplicationLicense and the
                        // settings get ProgramLicenseFileCredentials. If not, the mode becomes
                        // LicenseFile with an empty filename, which CheckAllFieldsValid rejects
                        // until a file is chosen.
                        SelectedAuthenticationMode = IsApplicationLicenseAvailable
                            ? AuthenticationMode.ApplicationLicense
                            : AuthenticationMode.LicenseFile;

                        if (SelectedAuthenticationMode == AuthenticationMode.ApplicationLicense)
                        {
                            settings.LoginCredentials = new ProgramLicenseFileCredentials();
                        }
                    }
                    else
                    {
                        // Other controller types without stored credentials start in user code
                        // mode with an empty code, which counts as invalid until text is entered.
                        SelectedAuthenticationMode = AuthenticationMode.UserCode;
                    }

                    break;

                case UserCodeCredentials credentials:
                    SelectedAuthenticationMode = AuthenticationMode.UserCode;
                    // The value is written into the backing field by ref, skipping the UserCode
                    // setter, so the notification is raised by hand. The concatenation turns the
                    // stored code into text, for example 1234 becomes "1234".
                    FillSecureString(credentials.UserCode + "", ref _BackingFieldUserCode);
                    RaisePropertyChanged(nameof(UserCode));
                    break;

                case UserAndPasswordCredentials credentials:
                    SelectedAuthenticationMode = AuthenticationMode.UserAndPassword;
                    Username = credentials.User;
                    // The stored password is turned into plain text and appended character by
                    // character into the dialog's own Password instance. The dialog therefore
                    // edits a separate object, not the SecureString inside the credentials.
                    CopySecureString(credentials.Password, ref _BackingFieldPassword);
                    RaisePropertyChanged(nameof(Password));
                    break;

                case LicenseFileCredentials credentials:
                    SelectedAuthenticationMode = AuthenticationMode.LicenseFile;
                    // Only the path is restored. The file itself is read again on connect, in
                    // GetLoginCredentialsAsync.
                    LicenseFilename = credentials.LicenseFilePath;
                    break;
                case ProgramLicenseFileCredentials _:
                    // This mode needs no input, so its validity depends only on
                    // IsApplicationLicenseAvailable.
                    SelectedAuthenticationMode = AuthenticationMode.ApplicationLicense;
                    break;

                default:
                    throw new NotSupportedException($"Login credentials of type {settings.LoginCredentials.GetType().Name} are not supported ot not implemented yet.");
            }
        }

        //--------------------------------------------------------------------------------------
        private static void CopySecureString(SecureString source, ref SecureString target)
        {
            // The source is turned into a plain string by ToPlainString. FillSecureString then
            // clears the target and appends each character of that string.
            FillSecureString(source.ToPlainString(), ref target);
        }

        //--------------------------------------------------------------------------------------
        private static void FillSecureString(string source, ref SecureString target)
        {
            // The target is cleared before the null check, so a null source leaves it empty
            // instead of keeping its old content.
            target.Clear();
            if (source == null)
            {
                return;
            }

            // Characters are appended one at a time, so "42" gives a length of 2. That length is
            // what the checks in CheckAllFieldsValid look at.
            foreach (char c in source)
            {
                target.AppendChar(c);
            }
        }

        //--------------------------------------------------------------------------------------
        private async Task UpdateConnectionSettingsAsync(ConnectionSettings settings, bool doIgnoreCredentials)
        {
            // CheckAllFieldsValid and ConnectAsync both read this flag. When it is true, every
            // input counts as valid and the missing-credentials check in ConnectAsync is skipped.
            settings.DoIgnoreInvalidCredentials = doIgnoreCredentials;
            settings.DoAddFurtherConnection = DoAddFurtherConnection;
            settings.DoSaveCredentials = DoSaveCredentials;
            (settings.LoginCredentials as IDisposable).SafeDispose();
            settings.LoginCredentials = null;
            // The new credentials come from the selected mode and the current input, and they may
            // be null, for example for a user code that is not a number.
            settings.LoginCredentials = await GetLoginCredentialsAsync()
                .ConfigureAwait(false);
        }

        //--------------------------------------------------------------------------------------
        private async Task<ConnectResult> ConnectAsync(ConnectionSettings settings)
        {
            // Resetting to Init replaces the result of any earlier attempt, and the setter
            // re-raises the derived error properties.
            ConnectResult = ConnectResult.FromError(ConnectResultCode.Init);
            ConnectionSettings clonedSettings = null;

            try
            {
                // These three values drive the progress display. ConnectProgressCallback updates
                // the stage and counter while the model works, and the finally block resets them.
                IsConnecting = true;
                ConnectStage = Communication.Common.Client.ConnectStage.Connecting;
                ConnectStageCounter = string.Empty;

                // Clone settings and work on a copy.
                clonedSettings = (ConnectionSettings)settings.Clone();

                // This reads the clone, whose flags UpdateConnectionSettingsAsync has just
                // written. If DoIgnoreInvalidCredentials is set, null credentials go on to the
                // model as they are.
                if (!clonedSettings.DoIgnoreInvalidCredentials && clonedSettings.LoginCredentials == null)
                {
                    // At this point we clicked either connect or save or continue without authentication and all inputs
                    // were valid and no credentials could be created -> Create dummy error result and show to user.
                    ConnectResultCode errorCode = ConnectResultCode.InvalidLoginCredentials;

                    // Both license modes report LoginLicenseLoadFailed so the view can show a
                    // license-specific message. Every other mode falls back to
                    // InvalidLoginCredentials. Both codes are in the HasAuthenticationError
                    // list.
                    if (SelectedAuthenticationMode == AuthenticationMode.ApplicationLicense
                        || SelectedAuthenticationMode == AuthenticationMode.LicenseFile)
                    {
                        errorCode = ConnectResultCode.LoginLicenseLoadFailed;
                    }

                    // No exception is thrown here, so the check below still decides: with
                    // DoContinueOnError set, the dialog closes with Submit even after this locally
                    // made error.
                    ConnectResult = ConnectResult.FromError(errorCode);
                }
                else
                {
                    // A source left over from an earlier attempt is disposed and replaced. From
                    // then on, CancelCommand can only reach the newest source.
                    if (_CancellationTokenSource != null)
                    {
                        Logger.Warn($"Cancellation token source was not null while creating a new one.");
                        _CancellationTokenSource.SafeDispose();
                    }

                    _CancellationTokenSource = new CancellationTokenSource();
                    CancellationToken token = _CancellationTokenSource.Token;

                    // The model gets the clone, the progress callback and the token. Its result
                    // goes through the setter, which refreshes the derived error properties.
                    ConnectResult =
                        await _Model.CreateConnectionAsync(clonedSettings, ConnectProgressCallback, token)
                            .ConfigureAwait(false);
                }

                // Success, or DoContinueOnError on the caller's settings, ends the dialog with
                // Submit. Any other result leaves the dialog open, with the error available
                // through ConnectResult.
                if (ConnectResult.WasSuccessful || settings.DoContinueOnError)
                {
                    Completion?.TrySetResult(DialogResult.Submit);
                }
            }
            catch (Exception e)
            {
                Logger.Error($"Error occurred while creating connection with authentication", e);

                // Exceptions are not rethrown. They become a NotReachable or UnknownError result,
                // and the dialog stays open.
                HandleExceptionOnCreatingConnection(e);
            }
            finally
            {
                // This block runs after success, failure and exceptions alike, so IsConnecting and
                // IsCancelling are always reset once an attempt ends.
                IsConnecting = false;
                IsCancelling = false;
                ConnectStage = null;
                ConnectStageCounter = string.Empty;
                // The clone and the cancellation source exist only for this attempt. Setting the
                // field to null tells CancelCommand that there is nothing left to cancel.
                clonedSettings.SafeDispose();
                _CancellationTokenSource.SafeDispose();
                _CancellationTokenSource = null;
            }

            // The property is returned, not a local, so a result set by the exception handler is
            // returned as well.
            return ConnectResult;
        }

        //--------------------------------------------------------------------------------------
        private async Task<LoginCredentials> GetLoginCredentialsAsync()
        {
            // Credentials are built for the selected mode, reading the backing fields directly
            // rather than the properties.
            switch (SelectedAuthenticationMode)
            {
                case AuthenticationMode.UserCode:
                    // The plain text is parsed as an integer, so "0042" gives 42. Text that is not
                    // an integer, or is outside the int range, gives null, which ConnectAsync
                    // reports as InvalidLoginCredentials unless credentials are ignored.
                    if (int.TryParse(_BackingFieldUserCode.ToPlainString(), out int intUserCode))
                    {
                        return new UserCodeCredentials(intUserCode);
                    }
                    else
                    {
                        return null;
                    }

                case AuthenticationMode.UserAndPassword:
                    return GetUserAndPasswordCredentials();

                case AuthenticationMode.LicenseFile:
                    // The license file is read at connect time, so its current content is used,
                    // not its content when it was picked.
                    return await ConnectionEstablishmentModel.LoadLicenseFileContentAsync(LicenseFilename)
                        .ConfigureAwait(false);

                case AuthenticationMode.ApplicationLicense:
                    // These credentials are created without arguments; no dialog input goes into
                    // them.
                    return new ProgramLicenseFileCredentials();

                default:
                    // An unknown mode throws here, inside the command, after
                    // UpdateConnectionSettingsAsync has already disposed and cleared the old
                    // credentials.
                    var message = $"Authentication mode {SelectedAuthenticationMode} not supported or implemented yet.";
                    throw new NotSupportedException(message);
            }
        }

        //--------------------------------------------------------------------------------------
        /// <summary>
        /// Converts the internal password representation to UserAndPasswordCredentials with a read-only copy of the password.
        /// </summary>
        private UserAndPasswordCredentials GetUserAndPasswordCredentials()
        {
            // Surrounding spaces are trimmed, so " admin " becomes "admin", and a null name
            // becomes an empty string.
            string user = Username?.Trim() ?? string.Empty;
            // The copy is made read-only, so the credentials own a separate password that cannot
            // change. Later edits to Password, or its disposal, do not reach it. A null password
            // gives null.
            SecureString password = _BackingFieldPassword?.Copy();
            password?.MakeReadOnly();

            return new UserAndPasswordCredentials(user, password);
        }

        //--------------------------------------------------------------------------------------
        private void CheckAllFieldsValid()
        {
            // While credentials are ignored, the inputs are not checked at all. This stays true
            // until a command writes false into the settings again.
            if (_ConnectionSettings.DoIgnoreInvalidCredentials)
            {
                AreAllFieldsValid = true;
                return;
            }

            switch (SelectedAuthenticationMode)
            {
                case AuthenticationMode.UserCode:
                    // Only emptiness is checked here. A code such as "12a" passes and only fails
                    // later, in GetLoginCredentialsAsync.
                    AreAllFieldsValid = _BackingFieldUserCode != null && _BackingFieldUserCode.Length > 0;
                    break;

                case AuthenticationMode.LicenseFile:
                    // Only the name is checked. Whether the file exists or can be loaded is found
                    // out on connect.
                    AreAllFieldsValid = !string.IsNullOrEmpty(_BackingFieldLicenseFilename);
                    break;

                case AuthenticationMode.UserAndPassword:
                    // Both a non-empty name and a non-empty password are required.
                    AreAllFieldsValid = !string.IsNullOrEmpty(_BackingFieldUsername)
                                        && _BackingFieldPassword != null && _BackingFieldPassword.Length > 0;
                    break;

                case AuthenticationMode.ApplicationLicense:
                    // Selecting this mode while no application license is available keeps the
                    // inputs invalid.
                    AreAllFieldsValid = IsApplicationLicenseAvailable;
                    break;

                default:
                    // An unknown mode is logged and reported as invalid instead of throwing.
                    Logger.Error($"[{nameof(CheckAllFieldsValid)}] Reached unexpected state. AuthenticationMode={SelectedAuthenticationMode}");
                    AreAllFieldsValid = false;
                    return;
            }
        }

        //--------------------------------------------------------------------------------------
        private void HandleExceptionOnCreatingConnection(Exception e)
        {
            ConnectResult result;

            // The exception type is matched by its simple name only, so a class with the same name
            // in any namespace matches too. Everything else maps to UnknownError.
            if (e.GetType().Name == "ExtendedSocketException")
            {
                result = ConnectResult.FromError(ConnectResultCode.NotReachable, e);
            }
            else
            {
                result = ConnectResult.FromError(ConnectResultCode.UnknownError, e);
            }

            // The result goes through the setter so that ConnectResultCode, HasConnectError and
            // HasAuthenticationError are raised again.
            ConnectResult = result;
        }

        //--------------------------------------------------------------------------------------
        private void ConnectProgressCallback(object sender, ConnectProgressEventArgs args)
        {
            // Each call from the model during CreateConnectionAsync replaces the shown stage.
            ConnectStage = args.Stage;

            if (args.CurrentStageCounter.HasValue)
            {
                // The counter only changes when a value is given, so a stage without a counter
                // keeps the previous number. A counter of 3 is shown as "3".
                ConnectStageCounter = args.CurrentStageCounter + "";
            }
        }

        #endregion

        #region Public Properties

        //--------------------------------------------------------------------------------------
        public AuthenticationMode SelectedAuthenticationMode
        {
            get => _BackingFieldSelectedAuthenticationMode;
            set
            {
                // The equality guard avoids repeated notifications and repeated revalidation when
                // the same mode is set again.
                if (_BackingFieldSelectedAuthenticationMode == value)
                {
                    return;
                }

                _BackingFieldSelectedAuthenticationMode = value;
                RaisePropertyChanged(nameof(SelectedAuthenticationMode));

                // Switching modes revalidates at once because each mode checks different inputs.
                // For example, moving from UserCode to ApplicationLicense makes validity follow
                // IsApplicationLicenseAvailable.
                CheckAllFieldsValid();
            }
        }

        //--------------------------------------------------------------------------------------
        public bool IsUserCodeSupported
        {
            get => _BackingFieldIsUserCodeSupported;
            // The setter is private, and inside the class only EnableSupportedAuthenticationModes
            // sets it.
            private set
            {
                if (_BackingFieldIsUserCodeSupported == value)
                {
                    return;
                }

                _BackingFieldIsUserCodeSupported = value;
                RaisePropertyChanged(nameof(IsUserCodeSupported));
            }
        }

        //--------------------------------------------------------------------------------------
        public bool IsUsernameAndPasswordSupported
        {
            get => _BackingFieldIsUsernameAndPasswordSupported;
            set
            {
                if (_BackingFieldIsUsernameAndPasswordSupported == value)
                {
                    return;
                }

                _BackingFieldIsUsernameAndPasswordSupported = value;
                RaisePropertyChanged(nameof(IsUsernameAndPasswordSupported));
            }
        }

        //--------------------------------------------------------------------------------------
        public bool IsProgramLicenseSupported
        {
            get => _IsProgramLicenseSupported;
            set
            {
                if (_IsProgramLicenseSupported == value) return;
                _IsProgramLicenseSupported = value;
                RaisePropertyChanged(nameof(IsProgramLicenseSupported));
            }
        }

        //--------------------------------------------------------------------------------------
        public bool IsLicenseSupported
        {
            get => _BackingFieldIsLicenseSupported;
            set
            {
                if (_BackingFieldIsLicenseSupported == value)
                {
                    return;
                }

                _BackingFieldIsLicenseSupported = value;
                RaisePropertyChanged(nameof(IsLicenseSupported));
            }
        }

        //--------------------------------------------------------------------------------------
        public bool IsApplicationLicenseAvailable
        {
            get => _BackingFieldIsApplicationLicenseAvailable;
            // The setter is private, and inside the class only EnableApplicationLicenseIfAvailable
            // sets it.
            private set
            {
                if (_BackingFieldIsApplicationLicenseAvailable == value)
                {
                    return;
                }

                _BackingFieldIsApplicationLicenseAvailable = value;
                RaisePropertyChanged(nameof(IsApplicationLicenseAvailable));

                // A change in availability revalidates, which matters when ApplicationLicense is
                // the selected mode.
                CheckAllFieldsValid();
            }
        }

        //--------------------------------------------------------------------------------------
        public SecureString UserCode
        {
            get => _BackingFieldUserCode;
            set
            {
                // SecureString is compared by reference, so editing the same instance never passes
                // this guard. Code that changes an instance in place has to raise the notification
                // itself.
                if (_BackingFieldUserCode == value)
                {
                    return;
                }

                _BackingFieldUserCode = value;
                RaisePropertyChanged(nameof(UserCode));

                CheckAllFieldsValid();
            }
        }

        //--------------------------------------------------------------------------------------
        public string LicenseFilename
        {
            get => _BackingFieldLicenseFilename;
            set
            {
                // Strings are compared by value, so setting the same path again neither notifies
                // nor revalidates.
                if (_BackingFieldLicenseFilename == value)
                {
                    return;
                }

                _BackingFieldLicenseFilename = value;
                RaisePropertyChanged(nameof(LicenseFilename));

                CheckAllFieldsValid();
            }
        }

        //--------------------------------------------------------------------------------------
        public string Username
        {
            get => _BackingFieldUsername;
            set
            {
                if (_BackingFieldUsername == value)
                {
                    return;
                }

                _BackingFieldUsername = value;
                RaisePropertyChanged(nameof(Username));

                CheckAllFieldsValid();
            }
        }

        //--------------------------------------------------------------------------------------
        public SecureString Password
        {
            get => _BackingFieldPassword;
            set
            {
                if (_BackingFieldPassword == value)
                {
                    return;
                }

                _BackingFieldPassword = value;
                RaisePropertyChanged(nameof(Password));

                CheckAllFieldsValid();
            }
        }

        //--------------------------------------------------------------------------------------
        public bool DoSaveCredentials
        {
            get => _BackingFieldDoSaveCredentials;
            set
            {
                // This flag is not validated. UpdateConnectionSettingsAsync copies it into the
                // settings.
                if (_BackingFieldDoSaveCredentials == value) return;
                _BackingFieldDoSaveCredentials = value;
                RaisePropertyChanged(nameof(DoSaveCredentials));
            }
        }

        //--------------------------------------------------------------------------------------
        public bool DoAddFurtherConnection
        {
            get => _BackingFieldDoAddFurtherConnection;
            set
            {
                if (_BackingFieldDoAddFurtherConnection == value) return;
                _BackingFieldDoAddFurtherConnection = value;
                RaisePropertyChanged(nameof(DoAddFurtherConnection));
            }
        }

        //--------------------------------------------------------------------------------------
        public bool IsConnecting
        {
            get => _BackingFieldIsConnecting;
            // Only ConnectAsync sets this value. CancelCommand reads it to choose between aborting
            // a connect and closing the dialog.
            private set
            {
                if (_BackingFieldIsConnecting == value)
                {
                    return;
                }

                _BackingFieldIsConnecting = value;
                RaisePropertyChanged(nameof(IsConnecting));
            }
        }

        //--------------------------------------------------------------------------------------
        public bool IsCancelling
        {
            get => _BackingFieldIsCancelling;
            // CancelCommand sets this to true, and the finally block in ConnectAsync resets it.
            private set
            {
                if (_BackingFieldIsCancelling == value)
                {
                    return;
                }

                _BackingFieldIsCancelling = value;
                RaisePropertyChanged(nameof(IsCancelling));
            }
        }

        //--------------------------------------------------------------------------------------
        public ConnectStage? ConnectStage
        {
            get => _BackingFieldConnectStage;
            // The value is null whenever no connect attempt is running.
            private set
            {
                if (_BackingFieldConnectStage == value)
                {
                    return;
                }

                _BackingFieldConnectStage = value;
                RaisePropertyChanged(nameof(ConnectStage));
            }
        }

        //--------------------------------------------------------------------------------------
        public string ConnectStageCounter
        {
            get => _BackingFieldConnectStageCounter;
            // The counter is kept as text so that an empty string can stand for no counter.
            private set
            {
                if (_BackingFieldConnectStageCounter == value)
                {
                    return;
                }

                _BackingFieldConnectStageCounter = value;
                RaisePropertyChanged(nameof(ConnectStageCounter));
            }
        }

        //--------------------------------------------------------------------------------------
        public ConnectResultCode ConnectResultCode => ConnectResult.ResultCode;

        //--------------------------------------------------------------------------------------
        public ConnectResult ConnectResult
        {
            get => _BackingFieldConnectResult;
            private set
            {
                if (_BackingFieldConnectResult == value)
                {
                    return;
                }

                // Four notifications are raised because ConnectResultCode, HasConnectError and
                // HasAuthenticationError are computed from this value and have no setters of their
                // own.
                _BackingFieldConnectResult = value;
                RaisePropertyChanged(nameof(ConnectResult));
                RaisePropertyChanged(nameof(ConnectResultCode));
                RaisePropertyChanged(nameof(HasConnectError));
                RaisePropertyChanged(nameof(HasAuthenticationError));
            }
        }

        //--------------------------------------------------------------------------------------
        public bool HasConnectError => ConnectResultCode.IsError();

        //--------------------------------------------------------------------------------------
        public bool HasAuthenticationError
        {
            get
            {
                // The array is rebuilt on every read, and Contains only tests membership. So the
                // property is true exactly when the code is InvalidLoginCredentials or
                // LoginLicenseLoadFailed.
                var authenticationErrors = new[]
                {
                    ConnectResultCode.InvalidLoginCredentials,
                    ConnectResultCode.LoginLicenseLoadFailed,

                    ConnectResultCode.InvalidLoginCredentials,
                    ConnectResultCode.InvalidLoginCredentials,
                    ConnectResultCode.InvalidLoginCredentials,
                    ConnectResultCode.InvalidLoginCredentials,
                    ConnectResultCode.InvalidLoginCredentials,
                    ConnectResultCode.InvalidLoginCredentials,
                    ConnectResultCode.InvalidLoginCredentials
                };

                return authenticationErrors.Contains(ConnectResultCode);
            }
        }

        //--------------------------------------------------------------------------------------
        public bool AreAllFieldsValid
        {
            // The setter is public, but inside the class only CheckAllFieldsValid writes it. The
            // commands read it to decide whether to connect.
            get => _BackingFieldAreAllFieldsValid;
            set
            {
                if (_BackingFieldAreAllFieldsValid == value)
                {
                    return;
                }

                _BackingFieldAreAllFieldsValid = value;
                RaisePropertyChanged(nameof(AreAllFieldsValid));
            }
        }

        //--------------------------------------------------------------------------------------
        public IAsyncCommand CancelCommand => _BackingFieldCancelCommand ??= new AsyncCommand(() =>
        {
            // The same command either aborts a running attempt or closes the dialog, depending on
            // IsConnecting.
            if (IsConnecting)
            {
                try
                {
                    // The source can be null while IsConnecting is true. For example, the
                    // missing-credentials branch of ConnectAsync never creates one.
                    if (_CancellationTokenSource == null)
                    {
                        Logger.Warn("Failed to cancel connect. CancellationTokenSource was null.");
                    }
                    else
                    {
                        IsCancelling = true;
                        // Cancel only signals the token. The attempt ends when the model reacts to
                        // it, and the finally block in ConnectAsync then resets IsCancelling and
                        // the source.
                        _CancellationTokenSource.Cancel();
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Failed to cancel connect.", e);
                }
            }
            else
            {
                // Without a running attempt, the dialog closes with Cancel. Unlike BackCommand, no
                // input is written back into the settings.
                Completion?.TrySetResult(DialogResult.Cancel);
            }
        }, this);

        //--------------------------------------------------------------------------------------
        public IAsyncCommand BackCommand => _BackingFieldBackCommand ??= new AsyncCommand(async () =>
        {
            // The current input is written into the shared settings first, so they carry the
            // edited credentials and flags when the dialog returns Back.
            await UpdateConnectionSettingsAsync(_ConnectionSettings, doIgnoreCredentials: false)
                .ConfigureAwait(true);

            Completion.TrySetResult(DialogResult.Back);
        }, this);

        //--------------------------------------------------------------------------------------
        public IAsyncCommand AuthenticateCommand => _BackingFieldsAuthenticateCommand ??= new AsyncCommand(async () =>
        {
            // The settings are updated first, so the credentials built from the input are already
            // in _ConnectionSettings when ConnectAsync clones it.
            await UpdateConnectionSettingsAsync(_ConnectionSettings, doIgnoreCredentials: false)
                .ConfigureAwait(true);
            // Validation runs with DoIgnoreInvalidCredentials now false. Invalid input stops here,
            // with no connect and no change to ConnectResult.
            CheckAllFieldsValid();

            if (AreAllFieldsValid)
            {
                // The returned result is not used here, because ConnectAsync closes the dialog
                // itself on success.
                await ConnectAsync(_ConnectionSettings)
                    .ConfigureAwait(true);
            }
        }, this);

        //--------------------------------------------------------------------------------------
        public IAsyncCommand ContinueWithoutAuthenticationCommand => _BackingFieldContinueWithoutAuthenticationCommand ??= new AsyncCommand(async () =>
        {
            // Passing true marks the settings to ignore invalid credentials. CheckAllFieldsValid
            // on the next line therefore always reports valid, and a connect is tried even with
            // empty input.
            await UpdateConnectionSettingsAsync(_ConnectionSettings, doIgnoreCredentials: true)
                .ConfigureAwait(true);
            CheckAllFieldsValid();

            if (AreAllFieldsValid)
            {
                // ConnectAsync skips its missing-credentials check because of this flag and gives
                // the model whatever credentials could be built, which may be null.
                await ConnectAsync(_ConnectionSettings)
                    .ConfigureAwait(true);
            }
        }, this);

        //--------------------------------------------------------------------------------------
        public IAsyncCommand OpenLicenseFileDialogCommand => _BackingFieldOpenLicenseFileDialogCommand ??= new AsyncCommand(() =>
        {
            // The filter offers .lic files first and all files second, each with a localized
            // label.
            OpenFileDialog dialog = new OpenFileDialog
            {
                Filter = ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_LIC_FILES + " (.lic)|*.lic|" +
                         ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_ALL_FILES + " (*.*)|*.*"
            };

            // Any result other than Submit leaves the path and the mode unchanged.
            if (dialog.ShowDialogCentered() != DialogResult.Submit)
            {
                return;
            }

            // The path is set before the mode so that switching to LicenseFile validates against
            // the new path. The path setter also revalidates on its own.
            LicenseFilename = dialog.FileName;
            SelectedAuthenticationMode = AuthenticationMode.LicenseFile;
        }, this);

        #endregion

        //--------------------------------------------------------------------------------------
        public void Dispose()
        {
            // The cancellation source and both secure inputs are released and their fields set to
            // null. If the dialog is resumed again, AutoFillInputFields creates new secure
            // strings.
            _CancellationTokenSource.SafeDispose();
            _CancellationTokenSource = null;
            _BackingFieldPassword.SafeDispose();
            _BackingFieldPassword = null;
            _BackingFieldUserCode.SafeDispose();
            _BackingFieldUserCode = null;
        }
    }

    #endregion
}
