/*
 * Runs the steps that connect this client to a device over REST. It configures the REST and model
 * APIs for the versions the device reports, fetches the device ID, pairs or authenticates with a
 * stored API key and server certificate, logs a user in, aligns clocks and loads the UI structure.
 * Derived connect states call the protected methods as steps, and they share state through Context
 * (RestApiImpl, ModelApiImpl, DeviceId, certificate validator, time difference and cache). Most
 * steps check the cancellation token, report a progress stage and return a ConnectResultCode.
 * ConnectInitializeApiClientAsync must succeed first, because later steps use Context.RestApiImpl
 * without a null check.
 */
using System;
using System.Linq;
using System.IdentityModel.Tokens.Jwt;
using System.Net.WebSockets;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Api.Requests.System;
using Communication.Common.Client;
using Communication.REST.ModelApi.Data;
using Communication.REST.ModelApi.Data.Shared;
using Communication.REST.ModelApi.Protocol;
using Communication.REST.ModelApi.Protocol.Shared.Def;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using Communication.REST.Pairing;
using Communication.REST.RestApi;
using Communication.REST.RestApi.Shared;
using Communication.REST.RestApi.Shared.Requests;
using Common.Util;
using Communication.REST.Client;
using Communication.REST.Exceptions;
using Communication.REST.WebSocket;
using Org.BouncyCastle.Security;

namespace Communication.REST.State.States
{
    /// <summary>
    /// Base for connect states. It holds the reusable connect steps and the helpers that build or
    /// swap the REST API, the model API protocol and its DTO converter.
    /// </summary>
    internal abstract class AbstractConnectState : AbstractState
    {
        /// <summary>
        /// Wait in milliseconds between UI structure requests while the server answers
        /// ServiceUnavailable.
        /// </summary>
        private const int RETRY_LOAD_COMPONENTS_BACKOFF_MS = 1000;

        /// <summary>
        /// Threshold for logging a clock difference. Math.Abs is applied first, so both +12 s and
        /// -12 s (12000 ms &gt;= 10000) are logged, while 9.9 s is not.
        /// </summary>
        private const int TIME_DIFF_MS_LOG_WARNING = 10000;

        /// <inheritdoc />
        protected AbstractConnectState(Context context)
            : base(context)
        {
        }

        /// <summary>
        /// Works in two phases. First it uses an initial configuration (endpoint, no API key, 15 s
        /// timeout) to ask the device for its versions. Then it rebuilds the REST API, DTO
        /// converter and model protocol for those versions with the default configuration. It
        /// returns Success only when the REST API, the model API and its converter are all non-null
        /// afterwards.
        /// </summary>
        protected async Task<ConnectResultCode> ConnectInitializeApiClientAsync(
            ConnectArguments arguments,
            EventHandler<ConnectProgressEventArgs> progressEventHandler,
            CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return ConnectResultCode.Cancelled;
            }

            progressEventHandler?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.Connecting));

            // Clears the trusted server certificate before the first request.
            // ConnectAuthenticateClient sets it again from the stored pairing info.
            Context.RemoteCertificateValidator.SetTrustedCertificate(null);

            var initialApiConfiguration = GetInitialApiConfiguration(arguments);
            var restApi = Context.RestApiImpl;
            // On the first connect there is no REST API yet, so one is built for the latest known
            // version. Otherwise the existing instance keeps its version and only gets the initial
            // configuration.
            if (restApi == null)
            {
                InitializeRestApi(RestApiFactory.LatestApiVersion, initialApiConfiguration);
            }
            else
            {
                restApi.UpdateConfiguration(initialApiConfiguration);
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return ConnectResultCode.Cancelled;
            }

            var restApiVersionRequest = new GetSystemVersionsRequest(cancellationToken);
            // The version query runs with the initial configuration. Failures are mapped with
            // isInitialRequest set, so Forbidden becomes ProtocolError here rather than
            // NotReachable.
            var getVersionResponse = Context.RestApiImpl.ProcessRequest(restApiVersionRequest);
            if (!getVersionResponse.WasSuccessful)
            {
                Logger.Warn($"[{GetType().Name}.{nameof(ConnectInitializeApiClientAsync)}] Failed to request " +
                             $"system versions: {getVersionResponse.StatusCode}");
                return ConvertResponseCodeToConnectResult(getVersionResponse.StatusCode, true);
            }

            var restApiVersion = getVersionResponse.RestApiVersion;
            var modelApiDataVersion = getVersionResponse.ModelApiDataVersion;
            var modelApiProtocolVersion = getVersionResponse.ModelApiProtocolVersion;
            var softwareVersion = getVersionResponse.SoftwareVersion;

            Logger.Info($"[{GetType().Name}.{nameof(ConnectInitializeApiClientAsync)}] System versions:\r\n" +
                         $"Software:             {softwareVersion}\r\n" +
                         $"Rest-API:             {restApiVersion}\r\n" +
                         $"Model-API-Protocol:   {modelApiProtocolVersion}\r\n" +
                         $"Model-API-Data:       {modelApiDataVersion}\r\n");

            // The reported software version string is parsed into a Version and stored on the
            // context.
            Context.BoilerSoftwareVersion = new Communication.Common.Data.Version(softwareVersion);

            // Same endpoint and timeout as the initial configuration, plus the API key that
            // GetDefaultApiConfiguration derives.
            var defaultApiConfiguration = GetDefaultApiConfiguration(initialApiConfiguration);
            try
            {
                // The REST API is replaced only if the reported version differs; a matching
                // version just gets the new configuration.
                InitializeRestApi(restApiVersion, defaultApiConfiguration);

                // The converter is resolved first because the model protocol is constructed with
                // it, and a null converter makes InitializeModelApiProtocol throw.
                var modelApiDtoConverter = await InitializeModelApiDtoConverterAsync(modelApiDataVersion).ConfigureAwait(false);
                InitializeModelApiProtocol(modelApiProtocolVersion, modelApiDtoConverter);
            }
            catch (VersionNotSupportedException versionNotSupportedException)
            {
                Logger.Fatal($"[{GetType().Name}.{nameof(ConnectInitializeApiClientAsync)}] Some version is not supported. " +
                              $"Min={versionNotSupportedException.MinVersion}, Max={versionNotSupportedException.MaxVersion}, " +
                              $"Requested={versionNotSupportedException.RequestedVersion}", versionNotSupportedException);
                // A requested version above the supported maximum means this client is too old.
                // Any other unsupported version means the device side is outdated. Example: Max=3,
                // Requested=4 gives VisuUpdateRequired, while Requested=1 gives
                // DeviceProtocolOutdated.
                return versionNotSupportedException.RequestedVersion > versionNotSupportedException.MaxVersion ? 
                    ConnectResultCode.VersionIncompatibleVisuUpdateRequired : ConnectResultCode.VersionIncompatibleDeviceProtocolOutdated;
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return ConnectResultCode.Cancelled;
            }

            // The initialize helpers log but still store a null factory result. These checks turn
            // such a null into UnknownError instead of letting later steps fail.
            var api = Context.RestApiImpl;
            if (api == null)
            {
                Logger.Fatal($"[{GetType().Name}.{nameof(ConnectInitializeApiClientAsync)}] REST API was null.");
                return ConnectResultCode.UnknownError;
            }

            var modelApi = Context.ModelApiImpl;
            if (modelApi == null)
            {
                Logger.Fatal($"[{GetType().Name}.{nameof(ConnectInitializeApiClientAsync)}] Model API protocol was null.");
                return ConnectResultCode.UnknownError;
            }

            var modelApiDataParser = modelApi.DtoConverter;
            if (modelApiDataParser == null)
            {
                Logger.Fatal($"[{GetType().Name}.{nameof(ConnectInitializeApiClientAsync)}] Model API data parser was null.");
                return ConnectResultCode.UnknownError;
            }

            return ConnectResultCode.Success;
        }

        /// <summary>
        /// Workflow:
        ///  - Request device ID for both new devices and already paired devices.?
        /// </summary>
        protected ConnectResultCode ConnectGetDeviceId(
            EventHandler<ConnectProgressEventArgs> progressEventHandler,
            CancellationToken cancellationToken)
        {
            // Unlike the other steps that return a value, this one reports no failure through an
            // exception. A cancelled token returns before any request is sent.
            if (cancellationToken.IsCancellationRequested)
            {
                return ConnectResultCode.Cancelled;
            }

            // The device ID request is reported to listeners as the LoadInitialData stage.
            progressEventHandler?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.LoadInitialData));

            var getDeviceIdRequest = new GetDeviceIdRequest(cancellationToken);
            var getDeviceIdResponse = Context.RestApiImpl.ProcessRequest(getDeviceIdRequest);
            if (!getDeviceIdResponse.WasSuccessful)
            {
                Logger.Warn($"[{GetType().Name}.{nameof(ConnectGetDeviceId)}] Fetching the device ID failed: " +
                             $"{getDeviceIdResponse.StatusCode}");
                return ConvertResponseCodeToConnectResult(getDeviceIdResponse.StatusCode);
            }

            // A successful status is not enough. A blank ID returns ProtocolError and leaves
            // Context.DeviceId unchanged.
            if (string.IsNullOrWhiteSpace(getDeviceIdResponse.DeviceId))
            {
                Logger.Warn($"[{GetType().Name}.{nameof(ConnectGetDeviceId)}] The received device ID was null or empty!");
                return ConnectResultCode.ProtocolError;
            }

            // PairDevice reads the ID from here, so this step must run before pairing.
            Context.DeviceId = getDeviceIdResponse.DeviceId;
            return ConnectResultCode.Success;
        }
        
        /// <summary>
        /// Workflow:
        ///  - Authenticate the device via cached authentication key.
        /// </summary>
        protected ConnectResultCode ConnectAuthenticateClient(
            string deviceId,
            EventHandler<ConnectProgressEventArgs> progressEventHandler,
            CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return ConnectResultCode.Cancelled;
            }

            progressEventHandler?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.Authenticate));

            // A blank ID here is a caller error rather than a device answer, so it maps to
            // UnknownError.
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                Logger.Fatal($"[{GetType().Name}.{nameof(ConnectAuthenticateClient)}] Device ID was null or empty!");
                return ConnectResultCode.UnknownError;
            }

            // The read-only DAO is disposed when the using block ends, on every return and on the
            // thrown exception.
            using (var pairingInfoDao = Context.GetPairingInfoDao(isReadOnly: true))
            {
                // Missing pairing info maps to UnknownError. HasValidPairingInformation can tell a
                // caller beforehand whether pairing is needed.
                if (!pairingInfoDao.TryGetPairingInfo(deviceId, out var apiKey, out var serverCertificate))
                {
                    Logger.Fatal($"[{GetType().Name}.{nameof(ConnectAuthenticateClient)}] Could not fetch API key!");
                    return ConnectResultCode.UnknownError;
                }

                var api = Context.RestApiImpl;

                if (serverCertificate == null)
                {
                    Logger.Fatal($"[{GetType().Name}.{nameof(ConnectAuthenticateClient)}] Server certificate was null!");
                    return ConnectResultCode.UnknownError;
                }

                // The certificate stored at pairing is set as trusted before the login request is
                // sent to the server.
                Context.RemoteCertificateValidator.SetTrustedCertificate(serverCertificate);

                // The key stored at pairing replaces the default key in a clone of the current
                // configuration, which is then applied.
                var configuration = api.ApiConfiguration.Clone();
                configuration.ApiKey = apiKey;
                api.UpdateConfiguration(configuration);


                var request = new RestClientLoginRequest(cancellationToken);
                var response = api.ProcessRequest(request);
                if (!response.WasSuccessful)
                {
                    Logger.Warn($"[{GetType().Name}.{nameof(ConnectAuthenticateClient)}] " +
                                 $"Client authentication failed: {response.StatusCode}");

                    // Unauthorized is the only failure that throws, as InvalidKeyException, so
                    // callers must catch it to react to a rejected key. Every other failure is
                    // mapped to a result code.
                    if (response.StatusCode == ResponseState.StatusCode.Unauthorized)
                    {
                        throw new InvalidKeyException("API key seems to be invalid!");
                    }

                    return ConvertResponseCodeToConnectResult(response.StatusCode);
                }

                var jwtToken = response.JwtToken;
                // The session ID comes from a claim in the returned token. Without that claim the
                // login counts as a ProtocolError.
                if (!DecodeJwtToken(jwtToken, out var sessionId))
                {
                    Logger.Error($"[{GetType().Name}.{nameof(ConnectAuthenticateClient)}] Invalid token or cannot process the token.");
                    return ConnectResultCode.ProtocolError;
                }

                // From here on, requests carry the JWT together with the existing configuration
                // values.
                var newApiConfiguration = new ApiConfiguration(api.ApiConfiguration, jwtToken);
                api.UpdateConfiguration(newApiConfiguration);
                // The session ID doubles as the model API participant ID.
                Context.ModelApiImpl.ParticipantId = sessionId;

                var websocketEndpointString = response.WebSocketUrl;
                // If parsing fails, the JWT configuration and ParticipantId applied above stay in
                // place even though ProtocolError is returned.
                if (!WebSocketEndpointInfo.TryParse(websocketEndpointString, out var websocketInfo))
                {
                    Logger.Error($"[{GetType().Name}.{nameof(ConnectAuthenticateClient)}] " +
                                  $"Failed to parse websocket endpoint: '{websocketEndpointString}'");
                    return ConnectResultCode.ProtocolError;
                }

                // The parsed endpoint is left on the context for the WebSocket connection.
                Context.WebSocketEndpointInfo = websocketInfo;
                return ConnectResultCode.Success;
            }
        }

        /// <summary>
        /// Workflow:
        ///  - Either authenticate the user as provided or
        ///  - Don't authenticate the user (if supported).
        /// </summary>
        protected ConnectResultCode ConnectAuthenticateUser(
            ConnectArguments arguments,
            EventHandler<ConnectProgressEventArgs> progressEventHandler,
            CancellationToken cancellationToken,
            out LoginCredentials actualCredentials)
        {
            // Cleared first so every early return leaves the out value null. Only a successful
            // login sets it.
            actualCredentials = null;

            if (cancellationToken.IsCancellationRequested)
            {
                return ConnectResultCode.Cancelled;
            }

            progressEventHandler?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.Authenticate));

            // The ignore-invalid-credentials flag is what allows falling back to a connection
            // without a user login.
            bool doAllowAnonymousUser = arguments.DoIgnoreInvalidCredentials;
            // With no credentials and no fallback allowed, the step fails without sending any
            // request.
            if (arguments.LoginCredentials == null && !doAllowAnonymousUser)
            {
                Logger.Error($"[{GetType().Name}.{nameof(ConnectAuthenticateUser)}] " +
                              $"No credentials for login specified and invalid credentials are not ignored.");
                return ConnectResultCode.InvalidLoginCredentials;
            }

            var api = Context.RestApiImpl;
            if (arguments.LoginCredentials != null)
            {
                var request = new LoginRequest(arguments.LoginCredentials, cancellationToken);
                var response = api.ProcessRequest(request);
                if (response.WasSuccessful)
                {
                    var userInfo = response.UserInfo;
                    Context.CurrentUser = userInfo;
                    Logger.Debug($"[{GetType().Name}.{nameof(ConnectAuthenticateUser)}] Successfully authenticated as {userInfo.CurrentPermission}.");
                    // A clone of the credentials that actually logged in is handed back. Callers
                    // get a separate copy from the one in the arguments.
                    actualCredentials = (LoginCredentials) arguments.LoginCredentials.Clone();
                    return ConnectResultCode.Success;
                }

                // Forbidden always ends the step, even when the fallback is allowed. It maps to
                // NotReachable because isInitialRequest is false.
                if (response.StatusCode == ResponseState.StatusCode.Forbidden)
                {
                    return ConvertResponseCodeToConnectResult(response.StatusCode);
                }

                // Unauthorized without a fallback is reported by failure reason. Unauthorized with
                // a fallback allowed falls through to the anonymous path below.
                if (!doAllowAnonymousUser && response.StatusCode == ResponseState.StatusCode.Unauthorized)
                {
                    Logger.Warn($"[{GetType().Name}.{nameof(ConnectAuthenticateUser)}] " +
                                 "Authentication failed due to invalid credentials.");
                    
                    // Every listed failure reason maps to InvalidLoginCredentials. Only a reason
                    // missing from this list gives UnknownError.
                    switch (response.LoginFailureReason)
                    {
                        case LoginFailureReason.UnknownError:
                            return ConnectResultCode.InvalidLoginCredentials;
                        case LoginFailureReason.UserMissing:
                            return ConnectResultCode.InvalidLoginCredentials;
                        case LoginFailureReason.InvalidCredentials:
                            return ConnectResultCode.InvalidLoginCredentials;
                        case LoginFailureReason.FullAccessBlocked:
                            return ConnectResultCode.InvalidLoginCredentials;
                        case LoginFailureReason.GuestAccessBlocked:
                            return ConnectResultCode.InvalidLoginCredentials;
                        case LoginFailureReason.PasswordExpired:
                            return ConnectResultCode.InvalidLoginCredentials;
                        case LoginFailureReason.NewPasswordInvalid:
                            return ConnectResultCode.InvalidLoginCredentials;
                        default:
                            return ConnectResultCode.UnknownError;
                    }
                }
                
                // Any other failure status is mapped and returned, so only Unauthorized with the
                // fallback allowed reaches the anonymous path.
                if (response.StatusCode != ResponseState.StatusCode.Unauthorized)
                {
                    return ConvertResponseCodeToConnectResult(response.StatusCode);
                }
            }

            if (!doAllowAnonymousUser)
            {
                return ConnectResultCode.InvalidLoginCredentials;
            }

            // Reached with either no credentials or rejected credentials, both with the fallback
            // allowed. CurrentUser is cleared so a user from an earlier login is not kept.
            Logger.Debug($"[{GetType().Name}.{nameof(ConnectAuthenticateUser)}] Skipping user login.");
            Context.CurrentUser = null;
            actualCredentials = null;
            return ConnectResultCode.Success;
        }

        protected ConnectResultCode ConnectSynchronizeTime(
            ConnectArguments arguments,
            EventHandler<ConnectProgressEventArgs> progressEventHandler,
            CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return ConnectResultCode.Cancelled;
            }

            var api = Context.RestApiImpl;

            // Unless the controller clock should be set, the device clock is left alone and only
            // the difference is measured. This branch reports no progress stage.
            if (arguments.SynchronizeTime != ConnectArguments.TimeSyncOption.SyncTimeOfController)
            {
                var resultCode = QueryTimeDifference(out var timeDiff, cancellationToken);
                if (resultCode == ConnectResultCode.Success)
                {
                    Context.TimeDifference = timeDiff;
                }
                // QueryTimeDifference's result code is passed through, and the difference is
                // stored only on success.
                return resultCode;
            }

            progressEventHandler?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.SynchronizeTime));

            // The UTC time is captured before the request, and the difference is the device time
            // minus it. Example: sent 10:00:00.000 and device reports 10:00:00.250, giving a
            // TimeDifference of 250 ms.
            var startTimeNow = DateTime.UtcNow;
            var synchronizeTimeRequest = new SetSystemDateTimeRequest(startTimeNow, cancellationToken);
            var synchronizeTimeResponse = api.ProcessRequest(synchronizeTimeRequest);
            // A failed or cancelled request carries no device time, so the difference is kept.
            if (synchronizeTimeResponse.WasSuccessful)
            {
                Context.TimeDifference = synchronizeTimeResponse.DateTime.Subtract(startTimeNow);
            }

            // Only cancellation fails this branch. Any other failure is logged, and the step still
            // returns Success with the previous TimeDifference.
            if (synchronizeTimeResponse.StatusCode == ResponseState.StatusCode.Cancelled)
            {
                return ConnectResultCode.Cancelled;
            }

            if (synchronizeTimeResponse.StatusCode != ResponseState.StatusCode.Success)
            {
                Logger.Warn($"[{GetType().Name}.{nameof(ConnectSynchronizeTime)}] Failed to synchronize time");
            }
            else
            {
                // Warns when the device reports a time more than one second after the time that
                // was sent, e.g. 1.4 s.
                var diffReceivedSeconds = (synchronizeTimeResponse.DateTime - startTimeNow).TotalSeconds;
                if (diffReceivedSeconds > 1)
                {
                    Logger.Warn(
                        $"[{GetType().Name}.{nameof(ConnectSynchronizeTime)}] Synced time does not match: Sent {startTimeNow.ToLongTimeString()}, Received {synchronizeTimeResponse.DateTime.ToLongTimeString()}");
                }
            }

            return ConnectResultCode.Success;
        }

        protected ConnectResultCode ConnectLoadUiStructure(
            EventHandler<ConnectProgressEventArgs> progressEventHandler,
            CancellationToken cancellationToken,
            out UiStructure uiStructure)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                uiStructure = null;
                return ConnectResultCode.Cancelled;
            }

            progressEventHandler?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.LoadMenu));

            var api = Context.RestApiImpl;
            // The current configuration is saved, and a 30 s timeout is used for this request. The
            // finally block restores the saved configuration on every exit path, including returns
            // from inside the loop.
            var defaultConfig = api.ApiConfiguration.Clone();
            var extendedConfig = defaultConfig.CloneWithTimeout(TimeSpan.FromMilliseconds(30000));
            api.UpdateConfiguration(extendedConfig);
            try
            {
                GetUiStructureResponse uiStructureResponse;
                bool retryRequired;
                // There is no retry limit. Only a status other than ServiceUnavailable or a
                // cancelled token ends the loop. Thread.Sleep blocks the calling thread and does
                // not watch the token, so cancellation is seen up to one second later.
                do
                {
                    // retry while the UI structure is not ready on the server
                    var uiStructureRequest = new GetUiStructureRequest(cancellationToken);
                    uiStructureResponse = api.ProcessRequest(uiStructureRequest);
                    retryRequired = uiStructureResponse.StatusCode == ResponseState.StatusCode.ServiceUnavailable &&
                                    !cancellationToken.IsCancellationRequested;
                    if (retryRequired)
                    {
                        Logger.Warn($"[{GetType().Name}.{nameof(ConnectLoadUiStructure)}] UI structure not ready yet. " +
                                    $"Retrying in {TimeSpan.FromMilliseconds(RETRY_LOAD_COMPONENTS_BACKOFF_MS).TotalSeconds:N1} seconds.");
                        Thread.Sleep(RETRY_LOAD_COMPONENTS_BACKOFF_MS);
                    }
                    else
                    {
                        // Cancellation is checked before the status, so a cancelled token gives
                        // Cancelled whatever status came back.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            uiStructure = null;
                            return ConnectResultCode.Cancelled;
                        }

                        if (!uiStructureResponse.WasSuccessful)
                        {
                            uiStructure = null;
                            return ConvertResponseCodeToConnectResult(uiStructureResponse.StatusCode);
                        }
                    }
                } while (retryRequired);

                // A successful response can still carry no structure, which maps to UnknownError.
                uiStructure = uiStructureResponse.UiStructure;
                if (uiStructure == null)
                {
                    Logger.Error($"[{GetType().Name}.{nameof(ConnectLoadUiStructure)}] " +
                                  "Received UI structure was null.");
                    return ConnectResultCode.UnknownError;
                }

                // Null InitialValues counts as 0. A missing value list only logs a warning and
                // does not fail the step.
                var initialValuesCount = uiStructure.InitialValues?.Count ?? 0;
                Logger.Debug($"[{GetType().Name}.{nameof(ConnectLoadUiStructure)}] Received {initialValuesCount} initial values.");
                if (initialValuesCount == 0)
                {
                    Logger.Warn($"[{GetType().Name}.{nameof(ConnectLoadUiStructure)}] No initial values provided.");
                }
                
                // The component cache is only refreshed with a non-null structure, so a failed
                // load leaves the old cache in place.
                Context.Cache.UpdateComponentsCache(uiStructure.Components, uiStructure.HardwareComponents);
            }
            finally
            {
                api.UpdateConfiguration(defaultConfig);
            }

            return ConnectResultCode.Success;
        }

        /// <summary>
        /// Maps a REST status to a connect result. Forbidden depends on isInitialRequest: true
        /// gives ProtocolError and false gives NotReachable. Timeout, BadRequest, ValidationFailed
        /// and any unlisted status give UnknownError, and Unauthorized gives
        /// InvalidLoginCredentials.
        /// </summary>
        protected static ConnectResultCode ConvertResponseCodeToConnectResult(ResponseState.StatusCode statusCode, bool isInitialRequest = false)
        {
            switch (statusCode)
            {
                case ResponseState.StatusCode.Success:
                    return ConnectResultCode.Success;

                case ResponseState.StatusCode.BadRequest:
                    return ConnectResultCode.UnknownError;

                case ResponseState.StatusCode.Forbidden:
                    return isInitialRequest ? 
                        ConnectResultCode.ProtocolError :
                        ConnectResultCode.NotReachable;

                case ResponseState.StatusCode.UnknownError:
                    return ConnectResultCode.ProtocolError;

                case ResponseState.StatusCode.Timeout:
                    return ConnectResultCode.UnknownError;

                case ResponseState.StatusCode.Cancelled:
                    return ConnectResultCode.Cancelled;

                case ResponseState.StatusCode.InvalidResponse:
                    return ConnectResultCode.ProtocolError;

                case ResponseState.StatusCode.ValidationFailed:
                    return ConnectResultCode.UnknownError;

                case ResponseState.StatusCode.Unauthorized:
                    return ConnectResultCode.InvalidLoginCredentials;

                default:
                    return ConnectResultCode.UnknownError;
            }
        }

        /// <summary>
        /// Workflow:
        ///  - Pair a new device with the boiler (using the defined pairing info object).
        /// </summary>
        protected ConnectResultCode PairDevice(
            EventHandler<ConnectProgressEventArgs> progressEventHandler,
            CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return ConnectResultCode.Cancelled;
            }

            progressEventHandler?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.Pair));

            // Relies on ConnectGetDeviceId having set Context.DeviceId earlier. A blank value
            // fails as UnknownError before any request is sent.
            var deviceId = Context.DeviceId;
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                Logger.Fatal($"[{GetType().Name}.{nameof(PairDevice)}] Device ID was null or empty!");
                return ConnectResultCode.UnknownError;
            }

            // The request is built from the cancellation token alone and uses whatever
            // configuration the REST API currently has.
            var pairingRequest = new PairDeviceRequest(cancellationToken);
            var pairingResponse = Context.RestApiImpl.ProcessRequest(pairingRequest);
            if (!pairingResponse.WasSuccessful)
            {
                Logger.Warn($"[{GetType().Name}.{nameof(PairDevice)}] Client pairing failed: " +
                             $"{pairingResponse.StatusCode.ToString()}");
                return ConvertResponseCodeToConnectResult(pairingResponse.StatusCode);
            }

            Logger.Info($"[{GetType().Name}.{nameof(PairDevice)}] Paired device '{deviceId}' successfully.");

            // A writable DAO stores the returned API key and certificate under the device ID.
            // ConnectAuthenticateClient and HasValidPairingInformation later read them from there.
            using (var pairingInfoDao = Context.GetPairingInfoDao(isReadOnly: false))
            {
                pairingInfoDao.UpdatePairingInfo(deviceId, pairingResponse.ApiKey, pairingResponse.Certificate);
                return ConnectResultCode.Success;
            }
        }

        /// <summary>
        /// Reports whether pairing info exists for the device and its stored certificate is within
        /// its validity window right now. A blank ID throws instead of returning false.
        /// </summary>
        protected bool HasValidPairingInformation(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                Logger.Fatal($"[{GetType().Name}.{nameof(HasValidPairingInformation)}] Device ID was null or empty.");
                throw new ArgumentNullException(nameof(deviceId));
            }

            using (var pairingInfoDao = Context.GetPairingInfoDao(isReadOnly: true))
            {
                if (!pairingInfoDao.TryGetPairingInfo(deviceId, out _, out var serverCertificate))
                {
                    // no pairing information found
                    return false;
                }

                // The check uses the local clock. A certificate that is not yet valid or has
                // expired gives false, which a caller handles the same way as missing pairing
                // info. The stored API key is not checked.
                if (DateTime.Now < serverCertificate.NotBefore || DateTime.Now > serverCertificate.NotAfter)
                {
                    Logger.Fatal($"[{GetType().Name}.{nameof(HasValidPairingInformation)}] Stored certificate is not valid " +
                                   $"({serverCertificate.NotBefore:F} until {serverCertificate.NotAfter:F}).");
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Endpoint from the connect arguments, no API key and a 15 s timeout. This configuration
        /// is only used for the version query and as the base for the default configuration.
        /// </summary>
        private static ApiConfiguration GetInitialApiConfiguration(ConnectArguments connectArguments)
        {
            return new ApiConfiguration(EndpointConfiguration.GetApiEndpoint(connectArguments), null)
            {
                Timeout = TimeSpan.FromMilliseconds(15000)
            };
        }

        /// <summary>
        /// Clones the base configuration and sets an API key decrypted with AesOperation from an
        /// embedded Base64 value. A null base throws.
        /// </summary>
        private static ApiConfiguration GetDefaultApiConfiguration(ApiConfiguration baseConfig)
        {
            if (baseConfig == null)
            {
                throw new ArgumentNullException(nameof(baseConfig));
            }

            var apiConfiguration = baseConfig.Clone();
            var apiKey = AesOperation.DecryptString(Encoding.UTF8.GetString(Convert.FromBase64String("vMk/MTD7m7LpoNffopwC1klF5N93wk8JG1vbbm87HrBGehT/P4eGREs1fSZvl+/1Maf7ljLQ7qCqu0Rm9K6knX==")),
                "YOUR_DECRYPTION_KEY");
            apiConfiguration.ApiKey = apiKey;
            return apiConfiguration;
        }

        /// <summary>
        /// Reuses the current REST API when its version equals the requested one and only applies
        /// the new configuration. Otherwise the factory builds a new one, and even a null result is
        /// stored on the context.
        /// </summary>
        private void InitializeRestApi(Version version, ApiConfiguration configuration)
        {
            if (version == null)
            {
                throw new ArgumentNullException(nameof(version));
            }

            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            var restApi = Context.RestApiImpl;
            if (restApi != null && restApi.Version.Equals(version))
            {
                restApi.UpdateConfiguration(configuration);
                return;
            }

            if (restApi != null)
            {
                Logger.Info($"[{GetType().Name}.{nameof(InitializeRestApi)}] Switching from version " +
                             $"{restApi.Version.ToString(3) ?? "-"} to {version}");
            }

            restApi = RestApiFactory.GetApi(version, configuration, Context);
            
            if (restApi == null)
            {
                Logger.Fatal($"[{GetType().Name}.{nameof(InitializeRestApi)}] Result was null.");
            }

            Context.RestApiImpl = restApi;
        }

        /// <summary>
        /// When the protocol version matches, the protocol is kept and only its converter is
        /// swapped, if it is a different instance. An existing null converter is not replaced on
        /// this path. Otherwise a new protocol is built around the converter, and a null result is
        /// stored as well.
        /// </summary>
        private void InitializeModelApiProtocol(Version version, IModelApiDtoConverter modelApiDtoConverter)
        {
            if (version == null)
            {
                throw new ArgumentNullException(nameof(version));
            }

            if (modelApiDtoConverter == null)
            {
                throw new ArgumentNullException(nameof(modelApiDtoConverter));
            }

            var modelApi = Context.ModelApiImpl;
            if (modelApi != null && modelApi.Version.Equals(version))
            {
                var modelApiDataParser = modelApi.DtoConverter;
                if (modelApiDataParser != null && modelApiDataParser != modelApiDtoConverter)
                {
                    Logger.Info($"[{GetType().Name}.{nameof(InitializeModelApiProtocol)}] Switching data parser version from " +
                                 $"{modelApiDataParser.Version.ToString(3) ?? "-"} to {modelApiDtoConverter.Version.ToString(3)}");
                    modelApi.DtoConverter = modelApiDtoConverter;
                }

                return;
            }

            if (modelApi != null)
            {
                Logger.Info($"[{GetType().Name}.{nameof(InitializeModelApiProtocol)}] Switching from version " +
                             $"{modelApi.Version.ToString(3) ?? "-"} to {version}");
            }
            
            modelApi = ModelApiProtocolFactory.GetApi(version, modelApiDtoConverter);
            
            if (modelApi == null)
            {
                Logger.Fatal($"[{GetType().Name}.{nameof(InitializeModelApiProtocol)}] Result was null.");
            }

            Context.ModelApiImpl = modelApi;
        }

        /// <summary>
        /// Returns the converter already attached to the model API when its version matches.
        /// Otherwise the factory is asked for a converter for the requested version. A null result
        /// is logged and returned, not thrown.
        /// </summary>
        private async Task<IModelApiDtoConverter> InitializeModelApiDtoConverterAsync(Version version)
        {
            if (version == null)
            {
                throw new ArgumentNullException(nameof(version));
            }

            var modelApiDataParser = Context.ModelApiImpl?.DtoConverter;
            if (modelApiDataParser != null && modelApiDataParser.Version.Equals(version))
            {
                return modelApiDataParser;
            }

            if (modelApiDataParser != null)
            {
                Logger.Info($"[{GetType().Name}.{nameof(InitializeModelApiDtoConverterAsync)}] Switching from version " +
                             $"{modelApiDataParser.Version.ToString(3) ?? "-"} to {version}");
            }

            var dtoConverter = await ModelApiDtoConverterFactory.GetConverterAsync(version).ConfigureAwait(false);

            if (dtoConverter == null)
            {
                Logger.Fatal($"[{GetType().Name}.{nameof(InitializeModelApiDtoConverterAsync)}] Result was null.");
            }

            return dtoConverter;
        }

        /// <summary>
        /// Parses the token and takes the first claim whose type equals sessionId, ignoring case. A
        /// parse exception or a blank claim value gives false with a null session ID.
        /// </summary>
        private bool DecodeJwtToken(string jwtToken, out string sessionId)
        {
            try
            {
                var handler = new JwtSecurityTokenHandler();
                var securityToken = handler.ReadJwtToken(jwtToken);

                var sessionIdClaim = securityToken.Claims.FirstOrDefault(x => 
                    "sessionId".Equals(x.Type, StringComparison.OrdinalIgnoreCase));
                sessionId = sessionIdClaim?.Value;
                if (string.IsNullOrWhiteSpace(sessionId))
                {
                    Logger.Fatal($"[{GetType().Name}.{nameof(DecodeJwtToken)}] No session ID claim found!");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error($"[{GetType().Name}.{nameof(DecodeJwtToken)}] An exception was thrown.", ex);
                sessionId = null;
                return false;
            }
        }

        /// <summary>
        /// Measures the difference without setting the device clock. The reference time is taken
        /// before the request, so request latency is included. Example: before 10:00:00.000 and
        /// device reports 10:00:12.000 gives +12 s, which is logged as at least 10000 ms.
        /// </summary>
        private ConnectResultCode QueryTimeDifference(out TimeSpan timeDiff, CancellationToken cancellationToken)
        {
            var api = Context.RestApiImpl;

            var beforeRequestTime = DateTime.UtcNow;
            var getSystemDateTimeRequest = new GetSystemDateTimeRequest(cancellationToken);
            var getSystemDateTimeResponse = api.ProcessRequest(getSystemDateTimeRequest);

            if (getSystemDateTimeResponse.StatusCode != ResponseState.StatusCode.Success)
            {
                Logger.Warn($"[{GetType().Name}.{nameof(ConnectSynchronizeTime)}] Failed to request current system time");
                // On failure the difference is zero, and the caller does not store it.
                timeDiff = default;
                return ConvertResponseCodeToConnectResult(getSystemDateTimeResponse.StatusCode);
            }

            timeDiff = getSystemDateTimeResponse.DateTime.Subtract(beforeRequestTime);
            if (Math.Abs(timeDiff.TotalMilliseconds) >= TIME_DIFF_MS_LOG_WARNING)
            {
                Logger.Warn($"[{GetType().Name}.{nameof(ConnectSynchronizeTime)}] " +
                             $"Time difference: {timeDiff}");
            }

            return ConnectResultCode.Success;
        }
    }
}
