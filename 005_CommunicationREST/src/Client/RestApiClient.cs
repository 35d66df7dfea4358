/*
 * Connects the shared client interfaces to a boiler controller over a REST API and a WebSocket. A
 * session manager owns a context that holds the REST API implementation, the Model API
 * implementation, the caches, the current user and the data service, and this class reads all of
 * these from the context each time it needs them. Most requests are passed straight to the REST
 * implementation; a few also use a cache or update the context. The WebSocket wrapper created in
 * the constructor calls back into OnMessageReceived. That method deserializes each message with
 * the Model API implementation and sends value changes to the data service, custom events to the
 * session manager, and error-log entries to OnNewErrorLog subscribers. Dispose releases the
 * session manager first, then the WebSocket, the data service and the context.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Communication.Common.Api;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.Forcing;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Internal;
using Communication.Common.Api.Requests.Lang;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Api.Requests.Reset;
using Communication.Common.Api.Requests.System;
using Communication.Common.Api.Requests.Values;
using Communication.Common.Client;
using Communication.Common.Connection.Proxy;
using Communication.Common.Data;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Common.Values.Service;
using Communication.REST.ModelApi.Data.Shared;
using Communication.REST.ModelApi.Protocol.Shared;
using Communication.REST.ModelApi.Protocol.Shared.Def;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using Communication.REST.ModelApi.Protocol.v0_0_1.Messages;
using Communication.REST.RestApi.Shared;
using Communication.REST.RestApi.Shared.Requests;
using Communication.REST.Service;
using Communication.REST.State;
using Communication.REST.State.States;
using Communication.REST.WebSocket;
using log4net;
using JetBrains.Annotations;
using Logging;
using Communication.Common.Api.Requests;
using Communication.REST.ModelApi.Protocol.v0_0_1;
using Common;

namespace Communication.REST.Client
{
    /// <summary>
    /// API client used for using REST API.
    /// </summary>
    public sealed class RestApiClient : IApiClient, IBoilerApi, IWebSocketReceiveCallback, IDisposable
    {
        #region - Private Fields -

        /// <summary>
        /// The logger instance.
        /// </summary>
        private readonly ILog _Logger = Logger.Default();

        /// <summary>
        /// The session manager.
        /// </summary>
        private readonly SessionManager _SessionManager;

        /// <summary>
        /// The context.
        /// </summary>
        private readonly Context _Context;

        /// <summary>
        /// Boolean flag whether the API client is disposed.
        /// </summary>
        private bool _IsDisposed;

        #endregion - Private Fields -



        #region - Constructor -

        /// <summary>
        /// Creates a new API client instance.
        /// </summary>
        public RestApiClient()
        {
            // The session manager is created first because the context is taken from it. The
            // client keeps both, and the event accessors below subscribe directly on the context.
            _SessionManager = new SessionManager();
            _Context = _SessionManager.Context;

            // The client itself is passed as the receive callback, so incoming WebSocket messages
            // reach OnMessageReceived. The wrapper is stored on the context, which is where
            // Dispose later finds it.
            _Context.WebSocket = new WebSocketWrapper(this, _SessionManager, _Context.RemoteCertificateValidator);
        }

        /// <summary>
        /// Event that notifies about changes of the connection status.
        /// </summary>
        public event EventHandler<ConnectionStatusChangedEventArgs> OnConnectionStatusChanged
        {
            // Handlers are added to the context's event rather than stored here, so they fire
            // wherever the context raises that event. Of the events declared in this class, only
            // OnNewErrorLog has its own backing storage.
            add => _SessionManager.Context.OnConnectionStatusChanged += value;
            remove => _SessionManager.Context.OnConnectionStatusChanged -= value;
        }

        /// <summary>
        /// Event that notifies when a new error log has been received.
        /// </summary>
        public event EventHandler<NewErrorLogEventArgs>? OnNewErrorLog;

        /// <summary>
        /// Event that notifies when forcing has been enabled or disabled.
        /// </summary>
        public event EventHandler<ForcingEnabledChangedEventArgs>? OnForcingEnabledChanged
        {
            // Like the connection-status event, forcing subscriptions live on the context, not on
            // the client.
            add => _SessionManager.Context.OnForcingEnabledChanged += value;
            remove => _SessionManager.Context.OnForcingEnabledChanged -= value;
        }

        /// <summary>
        /// Event that notifies that the configuration of the remote device has been changed and that caches must be flushed.
        /// </summary>
        public event EventHandler<ConfigurationChangedEventArgs>? OnConfigurationChanged
        {
            // Configuration-change subscriptions are also forwarded to the context, which owns
            // raising them.
            add => _SessionManager.Context.OnConfigurationChanged += value;
            remove => _SessionManager.Context.OnConfigurationChanged -= value;
        }

        #endregion - Constructor -



        #region - Connection -

        /// <summary>
        /// Asynchronous connect to device.
        /// </summary>
        /// <param name="arguments">Arguments.</param>
        /// <param name="cancellationToken">A token for cancelling the operation.</param>
        /// <param name="progressEventHandler">Optional progress event handler.</param>
        /// <returns>The connection was successful?</returns>
        public Task<ConnectResultCode> ConnectAsync([NotNull] ConnectArguments arguments, CancellationToken cancellationToken, EventHandler<ConnectProgressEventArgs>? progressEventHandler = null)
        {
            // An already cancelled token returns Cancelled at once, without reporting progress and
            // without touching the session.
            if (cancellationToken.IsCancellationRequested)
            {
                return Task.FromResult(ConnectResultCode.Cancelled);
            }

            // The Connecting stage is reported synchronously on the caller's thread, before the
            // setup work is queued.
            progressEventHandler?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.Connecting));

            // Session setup runs on the thread pool; any exception it throws is logged and turned
            // into UnknownError, so the returned task completes with a result code rather than faulting.
            return Task.Run(async () =>
            {
                try
                {
                    // The token and progress handler are passed to InitAsync, so cancellation
                    // after the early check and later progress stages are left to the session
                    // manager. ConfigureAwait(false) keeps the continuation off any captured
                    // context.
                    return await _SessionManager.InitAsync(arguments, progressEventHandler, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _Logger.Error("[RestApiClient.ConnectAsync] An exception occurred.", ex);
                    return ConnectResultCode.UnknownError;
                }
            });
        }

        ///<inheritdoc cref="IApiClient.CreateDataService"/>
        IValueDataService? IApiClient.CreateDataService(TimeSpan initialInterval, string connectionId)
        {
            // Null, empty or whitespace IDs throw here, outside the try block. This exception
            // therefore reaches the caller instead of being turned into a null return.
            if (string.IsNullOrWhiteSpace(connectionId))
            {
                throw new ArgumentNullException(nameof(connectionId), "Did not provide a valid connection ID");
            }

            try
            {
                var cache = _SessionManager.Context.Cache;

                // The cached initial values are read and then overwritten with null. So only the
                // first data service created after they were cached receives them, and later calls
                // get whatever the cache returns after that update.
                var initialValuesCache   = cache.GetInitialValuesCache();
                cache.UpdateInitialValuesCache(null);

                var dataService = new DataService(connectionId, initialValuesCache);
                // The new service replaces the context's previous one. From then on, values from
                // GetValues requests and WebSocket model changes are sent to it.
                _SessionManager.Context.DataService = dataService;

                // The current status and health are pushed right away, so observers start from a
                // known connection state instead of waiting for the next change.
                var (status, health) = _Context.GetConnectionStatus();
                dataService.NotifyObservers(new ConnectionStatusChangedEventArgs(status, health));
                return dataService;
            }
            catch (Exception ex)
            {
                // Any failure after the connection ID check is logged and produces null rather
                // than an exception.
                _Logger.Error("[RestApiClient.CreateDataService] An error occurred.", ex);
                return null;
            }
        }

        /// <summary>
        /// Gets the details about the boiler's software version.
        /// </summary>
        public Common.Data.Version BoilerSoftwareVersion => _Context.BoilerSoftwareVersion;

        ///<inheritdoc cref="IBoilerApi.BoilerInformation"/>
        public BoilerInformation BoilerInformation => _Context.BoilerInformation;

        /// <summary>
        /// Gets the current logged in user.
        /// </summary>
        public Communication.Common.Api.Requests.Login.User? CurrentUser => _Context.CurrentUser;

        /// <summary>
        /// Gets the current used permission of the user.
        /// </summary>
        public Permission CurrentPermission => _Context.CurrentUserPermission ?? Permission.Everyone;

        ///<inheritdoc cref="ILowLevelApiClient.SetProxy"/>
        void IApiClient.SetProxy(IConnectionProxy? connectionProxy)
        {
        }

        ///<inheritdoc cref="ILowLevelApiClient.BoilerPlantStatusValue" />
        public IValueDescriptor BoilerPlantStatusValue { get; }

        ///<inheritdoc cref="ILowLevelApiClient.BoilerStatusValue" />
        public IValueDescriptor BoilerStatusValue { get; }

        ///<inheritdoc cref="ILowLevelApiClient.BoilerPlantName" />
        public Variant<IValueDescriptor, string> BoilerPlantName { get; }

        ///<inheritdoc cref="ILowLevelApiClient.ConnectedControllerType"/>
        public BoilerControllerType ConnectedControllerType => BoilerControllerType.Nxg;

        ///<inheritdoc cref="ILowLevelApiClient.ConnectionStatus"/>
        public ConnectionStatus ConnectionStatus => _Context.GetConnectionStatus().Item1;

        ///<inheritdoc cref="ILowLevelApiClient.IsForcingEnabled"/>
        public bool IsForcingEnabled => _Context.IsForcingEnabled;

        ///<inheritdoc cref="ILowLevelApiClient.BoilerType"/>
        public BoilerTypeInfo BoilerType => new BoilerTypeInfo(Common.Data.BoilerType.Unknown, string.Empty);

        ///<inheritdoc cref="ILowLevelApiClient.TimeDifference"/>
        public TimeSpan TimeDifference => Context.TimeDifference;

        ///<inheritdoc />
        public bool IsValueVisible(IValueDescriptor valueDescriptor, Permission? filterPermission)
        {
            if (valueDescriptor is null)
            {
                _Logger.Error("[RestApiClient.IsValueVisible] Descriptor was null.");
                return false;
            }

            // An explicit filter permission takes precedence over the user's own. With no filter
            // and nobody logged in, CurrentPermission falls back to Everyone, so only values whose
            // read permission is no higher than Everyone are visible.
            return (filterPermission ?? CurrentPermission) >= valueDescriptor.ReadPermission;
        }

        ///<inheritdoc />
        public async Task CloseAsync()
        {
            _Logger.Info("[RestApiClient.CloseAsync]");
            // The field is copied to a local variable, and the null check and the shutdown call
            // both use that local.
            var sessionManager = _SessionManager;
            if (sessionManager is null)
            {
                _Logger.Warn("[RestApiClient.CloseAsync] Session manager was null.");
                return;
            }

            // CloseAsync only shuts the session down and does not set the disposed flag. Dispose
            // is still needed to release the WebSocket, the data service and the context.
            await sessionManager.ShutdownAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Disposes resources allocated by this instance.
        /// </summary>
        public void Dispose()
        {
            // Repeated calls return at once, so this method disposes each resource at most once.
            if (_IsDisposed)
            {
                return;
            }

            _IsDisposed = true;
            // The session manager is disposed first. The WebSocket and data service are reached
            // through the context, so they are disposed before the context itself is released
            // last.
            _SessionManager?.Dispose();
            if (!(_Context is null))
            {
                _Context.WebSocket?.Dispose();
                _Context.DataService?.Dispose();
                _Context.Dispose();
            }
        }

        #endregion - Connection -
        


        #region - WebSocket -

        ///<inheritdoc cref="IWebSocketReceiveCallback.OnMessageReceived"/>
        void IWebSocketReceiveCallback.OnMessageReceived(in WebSocketMessage message)
        {
            // A message without JSON text is dropped with a warning.
            var str = message.JsonString;
            if (str is null)
            {
                _Logger.Warn("[RestApiClient.OnMessageReceived] Received messages was null.");
                return;
            }

            // The Model API implementation is read from the context for every message. If none is
            // set, the message is logged as fatal and dropped.
            var protocol = _Context.ModelApiImpl;
            if (protocol is null)
            {
                _Logger.Fatal("[RestApiClient.OnMessageReceived] Model API implementation was null.");
                return;
            }

            // The deserialized message may be null; ProcessModelApiWebsocketMessage ignores a null
            // message.
            var parsedMessage = protocol.DeserializeMessage(str);
            ProcessModelApiWebsocketMessage(parsedMessage);
        }

        #endregion - WebSocket -



        #region - RestAPI -

        /// <summary>
        /// Returns whether the given <paramref name="feature"/> is supported via REST API by this device.
        /// </summary>
        /// <param name="feature">Feature to check.</param>
        /// <returns>Whether the feature is supported by this device.</returns>
        public bool IsFeatureSupported(IBoilerApi.ApiFeature feature)
        {
            // Whether a feature is supported is decided entirely by the REST implementation held
            // on the context.
            return _Context.RestApiImpl.IsFeatureSupported(feature);
        }

        ///<inheritdoc cref="IBoilerApi.ProcessRequest(Communication.Common.Api.Requests.System.PingRequest)"/>
        public PongResponse ProcessRequest(PingRequest request)
        {
            // The cast calls the IBoilerApi version of ProcessRequest on the REST implementation.
            // The plain forwarding methods below use the same pattern and change neither the
            // request nor the response.
            return ((IBoilerApi)_Context.RestApiImpl).ProcessRequest(request);
        }

        ///<inheritdoc cref="IBoilerApi.ProcessRequest(LoginRequest)"/>
        public LoginResponse ProcessRequest(LoginRequest request)
        {
            // A null request and a request without credentials both return InvalidCredentials
            // without contacting the device.
            if (request?.Credentials is null)
            {
                _Logger.Warn("[RestApiClient.LoginRequest] Did not provide any login credentials.");
                return new LoginResponse(LoginFailureReason.InvalidCredentials);
            }

            LoginResponse response;
            try
            {
                // RestApiAuthError is passed to the session manager's event suppression for the
                // duration of the login call. The finally block then passes null, which also
                // happens when the call throws.
                _SessionManager.SuppressEvent(Event.RestApiAuthError);
                response = ((IBoilerApi)_Context.RestApiImpl).ProcessRequest(request);
            }
            finally
            {
                _SessionManager.SuppressEvent(null);
            }
            
            // On failure, the context's current user and saved credentials are left as they were.
            if (!response.WasSuccessful)
            {
                _Logger.Warn($"[{nameof(RestApiClient)}.{nameof(LoginRequest)}] Failed to login user: {response.StatusCode}");
                return response;
            }
            
            // On success, the returned user info becomes the current user, and the credentials
            // used are saved on the context for later use.
            _Context.CurrentUser = response.UserInfo;
            _Context.SaveUserCredentials(request.Credentials);
            
            return response;
        }

        ///<inheritdoc cref="IBoilerApi.ProcessRequest(LogoutRequest)" />
        public LogoutResponse ProcessRequest(LogoutRequest request)
        {
            // With no current permission on the context, logout counts as already done. It reports
            // Success without calling the device and without clearing saved credentials.
            if (_Context.CurrentUserPermission is null)
            {
                _Logger.Warn("[RestApiClient.LogoutRequest] No user was logged in at the time.");
                return new LogoutResponse(ResponseState.StatusCode.Success);
            }

            // The device is asked to log out only when a user permission is present on the
            // context.
            var response = ((IBoilerApi)_Context.RestApiImpl).ProcessRequest(request);
            if (!response.WasSuccessful)
            {
                _Logger.Error($"[{nameof(RestApiClient)}.{nameof(LogoutRequest)}] Failed to login user: {response.StatusCode}");
            }
            // Saved credentials are cleared even when the device reports a failed logout. The
            // current user is not changed by this method.
            _Context.SaveUserCredentials(null);
            
            return response;
        }

        ///<inheritdoc cref="IBoilerApi.ProcessRequest(GetComponentsRequest)" />
        public GetComponentsResponse ProcessRequest(GetComponentsRequest request)
        {
            // The cache is used when either list is non-empty. For example, no components but one
            // hardware component still returns the cached pair. The device is queried only when
            // both lists are null or empty.
            var cache = _Context.Cache;
            var (comp, hardComp) = cache.GetComponentsCache();
            if ((!(comp is null) && comp.Count > 0) || (!(hardComp is null) && hardComp.Count > 0))
            {
                return new GetComponentsResponse(comp, hardComp); 
            }
            
            // Instead of forwarding the GetComponentsRequest, a GetUiStructureRequest with the
            // same cancellation token is sent, and its response is returned as-is.
            var response = _Context.RestApiImpl.ProcessRequest(new GetUiStructureRequest(request.CancellationToken));
            if (response.WasSuccessful)
            {
                // Only successful responses fill the cache. Unlike the language file cache, this
                // cache is not cleared on read, so later calls keep being answered from it.
                cache.UpdateComponentsCache(response.Components, response.HardwareComponents);
            }

            return response;
        }

        ///<inheritdoc cref="IBoilerApi.ProcessRequest(GetValuesRequest)" />
        public GetValuesResponse ProcessRequest(GetValuesRequest request)
        {
            // Values read by request go through the same REST path as the other forwarders.
            var response = ((IBoilerApi)_Context.RestApiImpl).ProcessRequest(request);
            if (response.WasSuccessful)
            {
                // Successful reads are also pushed to the data service, so its observers see
                // polled values as well as WebSocket updates. Without a data service, the values
                // are only returned to the caller.
                _Context.DataService?.Notify(response.Values);
            }
            
            return response;
        }

        ///<inheritdoc cref="IBoilerApi.ProcessRequest(SetValueRequest)" />
        public SetValueResponse ProcessRequest(SetValueRequest request)
        {
            // The new value is logged before the request is forwarded unchanged; the
            // null-conditional access applies only to the log text.
            _Logger.Info($"[{nameof(RestApiClient)}.{nameof(SetValueRequest)}] Value: {request?.NewValue}");
            return ((IBoilerApi)_Context.RestApiImpl).ProcessRequest(request);
        }

        ///<inheritdoc cref="IBoilerApi.ProcessRequest(ForceValueRequest)" />
        public ForceValueResponse ProcessRequest(ForceValueRequest request)
        {
            return ((IBoilerApi)_Context.RestApiImpl).ProcessRequest(request);
        }

        ///<inheritdoc cref="IBoilerApi.ProcessRequest(EnableForcingRequest)" />
        public EnableForcingResponse ProcessRequest(EnableForcingRequest request)
        {
            return ((IBoilerApi)_Context.RestApiImpl).ProcessRequest(request);
        }

        /// <inheritdoc cref="IBoilerApi.ProcessRequest(GetLanguageFileRequest)" />
        public GetLanguageFileResponse ProcessRequest(GetLanguageFileRequest request)
        {
            // The cached language file is used only if it holds at least one entry.
            var cache = _Context.Cache;
            var languageFile = cache.GetLanguageFileCache();
            if (languageFile != null && languageFile.Count > 0)
            {
                // The cache is cleared when it is served, so each cached file is returned once.
                // First call: fetch and cache. Second call: serve from cache and clear it. Third
                // call: fetch again.
                cache.UpdateLanguageFileCache(null);
                return new GetLanguageFileResponse(languageFile); 
            }
            
            var response = ((IBoilerApi)_Context.RestApiImpl).ProcessRequest(request);
            if (response.WasSuccessful)
            {
                // Only a successful response fills the cache for the next call.
                cache.UpdateLanguageFileCache(response.Texts);
            }
            
            return response;
        }

        ///<inheritdoc cref="IBoilerApi.ProcessRequest(GetVersionsRequest)" />
        public GetVersionsResponse ProcessRequest(GetVersionsRequest request)
        {
            return ((IBoilerApi)_Context.RestApiImpl).ProcessRequest(request);
        }

        ///<inheritdoc cref="IBoilerApi.ProcessRequest(GetCustomerInfoRequest)" />
        public GetCustomerInfoResponse ProcessRequest(GetCustomerInfoRequest request)
        {
            return ((IBoilerApi)_Context.RestApiImpl).ProcessRequest(request);
        }

        ///<inheritdoc cref="IBoilerApi.ProcessRequest(SetCustomerInfoRequest)" />
        public SetCustomerInfoResponse ProcessRequest(SetCustomerInfoRequest request)
        {
            return ((IBoilerApi)_Context.RestApiImpl).ProcessRequest(request);
        }

        ///<inheritdoc cref="IBoilerApi.ProcessRequest(GetErrorLogsRequest)" />
        public GetErrorLogsResponse ProcessRequest(GetErrorLogsRequest request)
        {
            return ((IBoilerApi)_Context.RestApiImpl).ProcessRequest(request);
        }

        ///<inheritdoc cref="IBoilerApi.ProcessRequest(AcknowledgeErrorRequest)" />
        public AcknowledgeErrorResponse ProcessRequest(AcknowledgeErrorRequest request)
        {
            return ((IBoilerApi)_Context.RestApiImpl).ProcessRequest(request);
        }

        ///<inheritdoc cref="IBoilerApi.ProcessRequest(GetSystemDateTimeRequest)" />
        public GetSystemDateTimeResponse ProcessRequest(GetSystemDateTimeRequest request)
        {
            return ((IBoilerApi)_Context.RestApiImpl).ProcessRequest(request);
        }

        ///<inheritdoc cref="IBoilerApi.ProcessRequest(SetSystemDateTimeRequest)" />
        public SetSystemDateTimeResponse ProcessRequest(SetSystemDateTimeRequest request)
        {
            var restApi      = _Context.RestApiImpl;
            // The UTC time is captured before the request is sent, so the measured offset includes
            // the round trip.
            var time         = DateTime.UtcNow;
            var response = ((IBoilerApi)restApi).ProcessRequest(request);
            if (response.WasSuccessful)
            {
                // The offset is the device time minus the captured UTC time. For example, a device
                // time of 12:00:05 with a captured 12:00:00 gives five seconds. It is stored on
                // the Context type rather than on this client's context instance, and the
                // TimeDifference property reads it back.
                Context.TimeDifference = response.DateTime.Subtract(time);
            }

            return response;
        }

        ///<inheritdoc cref="IBoilerApi.ProcessRequest(ResetRequest)" />
        public ResetResponse ProcessRequest(ResetRequest request)
        {
            return ((IBoilerApi)_Context.RestApiImpl).ProcessRequest(request);
        }

        ///<inheritdoc cref="IBoilerApi.ProcessRequest(SetBoilerLanguageRequest)" />
        public SetBoilerLanguageResponse ProcessRequest(SetBoilerLanguageRequest request)
        {
            return ((IBoilerApi)_Context.RestApiImpl).ProcessRequest(request);
        }

        ///<inheritdoc cref="IBoilerApi.ProcessRequest(RemoteControlRequest)" />
        public RemoteControlResponse ProcessRequest(RemoteControlRequest request)
        {
            return ((IBoilerApi)_Context.RestApiImpl).ProcessRequest(request);
        }

        ///<inheritdoc cref="IBoilerApi.ProcessRequest(TriggerFunctionRequest)" />
        public TriggerFunctionResponse ProcessRequest(TriggerFunctionRequest request)
        {
            return ((IBoilerApi)_Context.RestApiImpl).ProcessRequest(request);
        }

        ///<inheritdoc cref="IBoilerApi.ProcessRequest(SetBoilerReleaseCodeRequest)" />
        public SetBoilerReleaseCodeResponse ProcessRequest(SetBoilerReleaseCodeRequest request)
        {
            return ((IBoilerApi)_Context.RestApiImpl).ProcessRequest(request);
        }

        ///<inheritdoc cref="IBoilerApi.ProcessRequest(GetSystemConfigurationRequest)" />
        public GetSystemConfigurationResponse ProcessRequest(GetSystemConfigurationRequest request)
        {
            return ((IBoilerApi)_Context.RestApiImpl).ProcessRequest(request);
        }

        ///<inheritdoc cref="IBoilerApi.ProcessRequest(SetSystemConfigurationRequest)" />
        public SetSystemConfigurationResponse ProcessRequest(SetSystemConfigurationRequest request)
        {
            return ((IBoilerApi)_Context.RestApiImpl).ProcessRequest(request);
        }

        ///<inheritdoc cref="IBoilerApi.ProcessRequest(InternalTaskRequest)" />
        InternalTaskResponse IBoilerApi.ProcessRequest(InternalTaskRequest request)
        {
            // This is an explicit interface implementation, so it is reachable only through an
            // IBoilerApi reference.
            return ((IBoilerApi)_Context.RestApiImpl).ProcessRequest(request);
        }

        #endregion - RestAPI -
        

        #region - ModelAPI -

        /// <summary>
        /// Process the given <paramref name="message"/> as a Model API message.
        /// This function will call the appropriate event handling methods for the known message types.
        /// </summary>
        /// <param name="message">Message to process. May be null.</param>
        private void ProcessModelApiWebsocketMessage(IModelApiMessage? message)
        {
            // Null messages, for example ones that failed to deserialize, are ignored without
            // logging.
            if (message is null)
            {
                return;
            }

            // Exceptions from the handlers are logged together with the message type and are not
            // rethrown. They therefore do not propagate back into OnMessageReceived.
            try
            {
                switch (message)
                {
                    case ModelChangesMessage modelChangesMessage:
                        ProcessWebSocketModelChangesMessage(modelChangesMessage);
                        break;
                    
                    case CustomMessage customMessage:
                        ProcessWebSocketCustomMessage(customMessage);
                        break;
                    
                    // Message types other than model changes and custom messages are logged as
                    // fatal and otherwise ignored.
                    default:
                        _Logger.Fatal($"[{nameof(RestApiClient)}.{nameof(ProcessModelApiWebsocketMessage)}] Not implemented message type: {message.GetType().FullName}!");
                        break;
                }
            }
            catch (Exception ex)
            {
                _Logger.Error($"[{nameof(RestApiClient)}.{nameof(ProcessModelApiWebsocketMessage)}] An error occurred. Message type: {message.GetType().Name}", ex);
            }
        }

        /// <summary>
        /// Processes received web socket message of type <see cref="ModelChangesMessage"/> (i.e. some software values changed).
        /// </summary>
        /// <param name="modelChangesMessage">The model changes message.</param>
        private void ProcessWebSocketModelChangesMessage(ModelChangesMessage modelChangesMessage)
        {
            var modelChanges = modelChangesMessage.Changes;
            // The DTO converter is looked up on the context each time; without it, the changes are
            // dropped.
            var parser = _Context.ModelApiImpl?.DtoConverter;
            if (parser is null)
            {
                _Logger.Fatal($"[{nameof(RestApiClient)}.{nameof(ProcessWebSocketModelChangesMessage)}] Parser is null.");
                return;
            }

            // The updates are parsed and collected into a list before the data service is checked,
            // so parsing runs even when no service will receive the values.
            var values = parser.ParseValueUpdates(modelChanges).ToList();
            
            var service = _Context.DataService;
            if (service is null)
            {
                _Logger.Warn($"[{nameof(RestApiClient)}.{nameof(ProcessWebSocketModelChangesMessage)}] Data service is null.");
                return;
            }

            // All parsed values from one message are delivered to the data service as a single
            // batch.
            service.Notify(values);
        }

        /// <summary>
        /// Processes received web socket message of type <see cref="CustomMessage"/> (i.e. error log or forcing status changed).
        /// </summary>
        /// <param name="customEventMessage">The model changes message.</param>
        private void ProcessWebSocketCustomMessage(CustomMessage customEventMessage)
        {
            var parser = _Context.ModelApiImpl?.DtoConverter;
            if (parser is null)
            {
                _Logger.Fatal($"[{nameof(RestApiClient)}.{nameof(ProcessWebSocketCustomMessage)}] DTO converter is null.");
                return;
            }

            // Both the DTO converter and the message interpreter are required; if either is
            // missing, the message is logged as fatal and dropped.
            var messageInterpreter = _Context.ModelApiImpl?.MessageInterpreter;
            if (messageInterpreter is null)
            {
                _Logger.Fatal($"[{nameof(RestApiClient)}.{nameof(ProcessWebSocketCustomMessage)}] Message interpreter is null.");
                return;
            }
            
            var eventCode = customEventMessage.CustomCode;
            // The raw timestamp is converted by the interpreter. A null payload leaves the models
            // null, and null is passed on to GetEvent.
            var timestamp = messageInterpreter.ConvertTimestamp(customEventMessage.Timestamp);
            var models = customEventMessage.Payload?.ToList();

            var modelApiEvent = parser.GetEvent(eventCode, timestamp, models);
            // The event goes to the session manager, which decides how it is raised to the
            // context's subscribers.
            _SessionManager.OnModelApiEvent(modelApiEvent);

            // An error log message carries error history entries; each is raised as a new error log.
            if (modelApiEvent.EventCode == ModelApiEventCode.ErrorsChanged && models != null)
            {
                // Each payload model may yield several error-log entries, and the out value of
                // ToErrorLogs is discarded. Every entry is raised in order as a separate event,
                // and nothing happens when there are no subscribers.
                foreach (var entry in models.SelectMany(model => parser.ToErrorLogs(model, out _)))
                {
                    OnNewErrorLog?.Invoke(this, new NewErrorLogEventArgs(entry));
                }
            }
        }

        #endregion - ModelAPI -
    }
}
