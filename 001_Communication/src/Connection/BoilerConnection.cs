/*
 * Wraps one API client so that callers get a request interface tied to a single connection ID.
 * Each request method first checks the closed and disposed flags. A live request is stamped with
 * the client and passed to RequestWrapper.RunCommandAsync under that ID; a closed or disposed
 * connection gets a Cancelled response instead. Events from the client are raised again with the
 * connection ID filled in. Connection status events also go to a data service that is created
 * lazily, or are held until it exists. Close stops forwarding events and closes the client, while
 * Dispose releases the client and data service and removes the registered action 15 seconds later.
 */
using System;
using System.Threading.Tasks;
using Common;
using Common.Util;
using Communication.Common.Api;
using Communication.Common.Api.Requests;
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
using Communication.Common.Caching;
using Communication.Common.Client;
using Communication.Common.Connection.Proxy;
using Communication.Common.Data;
using Communication.Common.Values;
using Communication.Common.Values.Service;
using Communicator.Action;
using Communicator.Command;
using JetBrains.Annotations;
using Logging;

namespace Communication.Connection {
    /// <summary>
    /// Front for one boiler link. Every request is stamped with this connection's client and sent
    /// to the command queue under ConnectionId. Once closed or disposed, requests return a
    /// Cancelled response instead of throwing.
    /// </summary>
    public sealed class BoilerConnection : IBoilerConnection, IBoilerConnectionInternal, IConnectionProxy {

        /// <summary>
        /// Delay in seconds used by the background task in Dispose, so the action under
        /// ConnectionId is removed from ActionManager about 15 seconds after Dispose returns.
        /// </summary>
        private const int REMOVE_COMMUNICATOR_ACTION_DELAY_SEC = 15;

        /// <summary>
        /// Set only by Dispose and read by every request method; once true, requests get a
        /// Cancelled response.
        /// </summary>
        private bool _IsDisposed = false;
        /// <summary>
        /// Set only by CloseConnectionAsync; it has the same effect on requests as _IsDisposed, but
        /// close does not dispose the client or the data service.
        /// </summary>
        private bool _IsClosed = false;

        /// <summary>
        /// Assigned in the constructor and set to null by Dispose; CloseConnectionAsync copies it
        /// to a local and null-checks it, so a close after Dispose skips the client part.
        /// </summary>
        private IApiClient _ApiClient;
        /// <summary>
        /// The data service is only created on the first read of DataService. Dispose disposes it
        /// only if it was created, then drops the Lazy.
        /// </summary>
        private Lazy<IValueDataService> _LazyDataService;
        /// <summary>
        /// Holds the latest status event that arrived before the data service existed. Each new
        /// arrival overwrites it, so only the last one is replayed, once, by the Lazy factory.
        /// </summary>
        private ConnectionStatusChangedEventArgs _LazyDataServiceCachedConnectionStatusEvent;

        /// <summary>
        /// Checked in the constructor to be neither null, empty nor whitespace; it keys both the
        /// command queue and the ActionManager entry.
        /// </summary>
        private readonly string _ConnectionId;
        /// <summary>
        /// Not validated, so it may be null; it is only copied into ConnectionInfo.
        /// </summary>
        private readonly string _ConnectionString;
        /// <summary>
        /// Local time at construction, reported as ConnectionInfo.ConnectedTimestamp.
        /// </summary>
        private readonly DateTime _ConnectionEstablishedTimestamp;

        /// <summary>
        /// Guards only the add and remove accessors of the error log event; other fields are read
        /// and written without it.
        /// </summary>
        private readonly object _ObjectLock = new object();

        /// <summary>
        /// Validation order matters: the client is checked and given this proxy before the
        /// connection ID is checked, so a blank ID throws after SetProxy has already run.
        /// </summary>
        internal BoilerConnection([NotNull] IApiClient apiClient, [NotNull] string connectionId,
                [NotNull] string connectionString, TimeSpan refreshInterval) {
            // A null client throws at once, before any use of the client.
            _ApiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient), "Cannot create a connection without an API client!");
            _ApiClient.SetProxy(this);

            // IsNullOrWhiteSpace rejects null, "" and strings such as "  ", and all three throw
            // ArgumentNullException.
            if (string.IsNullOrWhiteSpace(connectionId)) {
                throw new ArgumentNullException(nameof(connectionId), "Cannot create a connection with an empty or null connection ID");
            }

            _ConnectionId = connectionId;
            _ConnectionString = connectionString;
            // DateTime.Now is local time, not UTC.
            _ConnectionEstablishedTimestamp = DateTime.Now;

            // Lazy<T> built from only a factory uses the thread-safe ExecutionAndPublication mode,
            // so concurrent first reads of DataService run this factory once.
            _LazyDataService = new Lazy<IValueDataService>(() => {
                Logger.Default().Debug("Creating data service...");
                // The refreshInterval from the constructor is captured by the closure and used
                // only when the service is first created.
                IValueDataService dataService = _ApiClient.CreateDataService(refreshInterval, _ConnectionId);
                if (!(_LazyDataServiceCachedConnectionStatusEvent is null)) {
                    // Replays the status event that arrived before creation, so new observers
                    // start from the last known status and not from nothing.
                    dataService.NotifyObservers(_LazyDataServiceCachedConnectionStatusEvent);
                    // Cleared after the replay so the status handler's cache and this factory
                    // never deliver the same event twice.
                    _LazyDataServiceCachedConnectionStatusEvent = null;
                }
                return dataService;
            });

            // These four handlers are removed again in CloseConnectionAsync and Dispose. Subscribe
            // a new client event there too, or it keeps firing after close.
            _ApiClient.OnNewErrorLog += OnNewErrorLog;
            _ApiClient.OnConnectionStatusChanged += OnApiClientConnectionStatusChanged;
            _ApiClient.OnForcingEnabledChanged += OnApiClientForcingEnabledChanged;
            _ApiClient.OnConfigurationChanged += OnApiClientConfigurationChanged;
        }

        /// <inheritdoc />
        public bool IsFeatureSupported(IBoilerApi.ApiFeature feature) {
            // Passed straight to the client, with no closed or disposed check.
            return _ApiClient.IsFeatureSupported(feature);
        }

        /// <inheritdoc />
        public Task<PongResponse> PingAsync(PingRequest request) {
            // Each public request checks closed or disposed first. It answers with a
            // Cancelled response rather than throwing, so callers always get a response
            // object.
            if (_IsDisposed || _IsClosed) {
                // The method is not async, so the Cancelled response is wrapped with
                // Task.FromResult.
                return Task.FromResult(new PongResponse(ResponseState.StatusCode.Cancelled));
            }

            // Uses the default SILENT run type.
            return CheckConfigureAndEnqueueRequestAsync<PongResponse, PingRequest>(request);
        }

        /// <inheritdoc />
        public async Task<LoginResponse> LoginAsync(LoginRequest request) {
            if (_IsDisposed || _IsClosed) {
                return new LoginResponse(ResponseState.StatusCode.Cancelled);
            }

            // Once the response arrives, OnUserChanged is raised whatever the response's status
            // code, including a failed login.
            LoginResponse response = await CheckConfigureAndEnqueueRequestAsync<LoginResponse, LoginRequest>(request).ConfigureAwait(false);

            // A handler that throws is logged and swallowed, so the login response still reaches
            // the caller.
            try {
                OnUserChanged?.Invoke(ConnectionId);
            } catch (Exception e) {
                Logger.Default().Error("An error occurred in on user changed event.", e);
            }

            return response;
        }

        /// <inheritdoc />
        public async Task<LogoutResponse> LogoutAsync(LogoutRequest request) {
            if (_IsDisposed || _IsClosed) {
                return new LogoutResponse(ResponseState.StatusCode.Cancelled);
            }

            // As in LoginAsync, OnUserChanged is raised after any logout response, whether it
            // succeeded or failed.
            LogoutResponse response = await CheckConfigureAndEnqueueRequestAsync<LogoutResponse, LogoutRequest>(request).ConfigureAwait(false);

            try {
                OnUserChanged?.Invoke(ConnectionId);
            } catch (Exception e) {
                Logger.Default().Error("An error occurred in on user changed event.", e);
            }

            return response;
        }

        /// <inheritdoc />
        public Task<GetComponentsResponse> GetComponentsAsync(GetComponentsRequest request) {
            if (_IsDisposed || _IsClosed) {
                return Task.FromResult(new GetComponentsResponse(ResponseState.StatusCode.Cancelled));
            }

            // This is the only request sent with RunType.REGULAR; every other request uses the
            // default SILENT.
            return CheckConfigureAndEnqueueRequestAsync<GetComponentsResponse, GetComponentsRequest>(request, RequestCommand.RunType.REGULAR);
        }

        /// <inheritdoc />
        public Task<GetValuesResponse> GetValuesAsync(GetValuesRequest request) {
            if (_IsDisposed || _IsClosed) {
                return Task.FromResult(new GetValuesResponse(ResponseState.StatusCode.Cancelled));
            }

            return CheckConfigureAndEnqueueRequestAsync<GetValuesResponse, GetValuesRequest>(request);
        }

        /// <inheritdoc />
        public Task<SetValueResponse> SetValueAsync(SetValueRequest request) {
            if (_IsDisposed || _IsClosed) {
                return Task.FromResult(new SetValueResponse(ResponseState.StatusCode.Cancelled));
            }

            return CheckConfigureAndEnqueueRequestAsync<SetValueResponse, SetValueRequest>(request);
        }

        /// <inheritdoc />
        public Task<ForceValueResponse> ForceValueAsync(ForceValueRequest request) {
            if (_IsDisposed || _IsClosed) {
                return Task.FromResult(new ForceValueResponse(ResponseState.StatusCode.Cancelled));
            }

            return CheckConfigureAndEnqueueRequestAsync<ForceValueResponse, ForceValueRequest>(request);
        }

        /// <inheritdoc />
        public Task<EnableForcingResponse> EnableForcingAsync(EnableForcingRequest request) {
            if (_IsDisposed || _IsClosed) {
                return Task.FromResult(new EnableForcingResponse(ResponseState.StatusCode.Cancelled));
            }

            return CheckConfigureAndEnqueueRequestAsync<EnableForcingResponse, EnableForcingRequest>(request);
        }

        /// <inheritdoc />
        public Task<GetLanguageFileResponse> GetLanguageFilesAsync(GetLanguageFileRequest request) {
            if (_IsDisposed || _IsClosed) {
                return Task.FromResult(new GetLanguageFileResponse(ResponseState.StatusCode.Cancelled));
            }

            return CheckConfigureAndEnqueueRequestAsync<GetLanguageFileResponse, GetLanguageFileRequest>(request);
        }

        /// <inheritdoc />
        public Task<GetVersionsResponse> GetVersionsAsync(GetVersionsRequest request) {
            if (_IsDisposed || _IsClosed) {
                return Task.FromResult(new GetVersionsResponse(ResponseState.StatusCode.Cancelled));
            }

            return CheckConfigureAndEnqueueRequestAsync<GetVersionsResponse, GetVersionsRequest>(request);
        }

        /// <inheritdoc />
        public Task<GetCustomerInfoResponse> GetCustomerInfoAsync(GetCustomerInfoRequest request) {
            if (_IsDisposed || _IsClosed) {
                return Task.FromResult(new GetCustomerInfoResponse(ResponseState.StatusCode.Cancelled));
            }

            return CheckConfigureAndEnqueueRequestAsync<GetCustomerInfoResponse, GetCustomerInfoRequest>(request);
        }

        /// <inheritdoc />
        public Task<SetCustomerInfoResponse> SetCustomerInfoAsync(SetCustomerInfoRequest request) {
            if (_IsDisposed || _IsClosed) {
                return Task.FromResult(new SetCustomerInfoResponse(ResponseState.StatusCode.Cancelled));
            }

            return CheckConfigureAndEnqueueRequestAsync<SetCustomerInfoResponse, SetCustomerInfoRequest>(request);
        }

        /// <inheritdoc />
        public Task<GetErrorLogsResponse> GetErrorLogsAsync(GetErrorLogsRequest request) {
            if (_IsDisposed || _IsClosed) {
                return Task.FromResult(new GetErrorLogsResponse(ResponseState.StatusCode.Cancelled));
            }

            return CheckConfigureAndEnqueueRequestAsync<GetErrorLogsResponse, GetErrorLogsRequest>(request);
        }

        /// <inheritdoc />
        public Task<AcknowledgeErrorResponse> AcknowledgeErrorAsync(AcknowledgeErrorRequest request) {
            if (_IsDisposed || _IsClosed) {
                return Task.FromResult(new AcknowledgeErrorResponse(ResponseState.StatusCode.Cancelled));
            }

            return CheckConfigureAndEnqueueRequestAsync<AcknowledgeErrorResponse, AcknowledgeErrorRequest>(request);
        }

        /// <inheritdoc />
        public Task<GetSystemDateTimeResponse> GetSystemDateTimeAsync(GetSystemDateTimeRequest request) {
            if (_IsDisposed || _IsClosed) {
                return Task.FromResult(new GetSystemDateTimeResponse(ResponseState.StatusCode.Cancelled));
            }

            return CheckConfigureAndEnqueueRequestAsync<GetSystemDateTimeResponse, GetSystemDateTimeRequest>(request);
        }

        /// <inheritdoc />
        public async Task<SetSystemDateTimeResponse> SetSystemDateTimeAsync(SetSystemDateTimeRequest request) {
            if (_IsDisposed || _IsClosed) {
                return new SetSystemDateTimeResponse(ResponseState.StatusCode.Cancelled);
            }

            // Awaited, rather than returned directly, so that OnTimeChanged fires after the
            // response has arrived.
            SetSystemDateTimeResponse response = await CheckConfigureAndEnqueueRequestAsync<SetSystemDateTimeResponse, SetSystemDateTimeRequest>(request)
                                                     .ConfigureAwait(false);

            // Raised whatever the response status. Handler exceptions are logged and swallowed so
            // the response is still returned.
            try {
                OnTimeChanged?.Invoke();
            } catch (Exception e) {
                Logger.Default().Error("[BoilerConnection.SetSystemDateTimeAsync] An exception occurred.", e);
            }

            return response;
        }

        /// <inheritdoc />
        public Task<ResetResponse> ResetAsync(ResetRequest request) {
            if (_IsDisposed || _IsClosed) {
                return Task.FromResult(new ResetResponse(ResponseState.StatusCode.Cancelled));
            }

            return CheckConfigureAndEnqueueRequestAsync<ResetResponse, ResetRequest>(request);
        }

        /// <inheritdoc />
        public Task<SetBoilerLanguageResponse> SetBoilerLanguageAsync(SetBoilerLanguageRequest request) {
            if (_IsDisposed || _IsClosed) {
                return Task.FromResult(new SetBoilerLanguageResponse(ResponseState.StatusCode.Cancelled));
            }

            return CheckConfigureAndEnqueueRequestAsync<SetBoilerLanguageResponse, SetBoilerLanguageRequest>(request);
        }

        /// <inheritdoc />
        public Task<RemoteControlResponse> RemoteControlAsync(RemoteControlRequest request) {
            if (_IsDisposed || _IsClosed) {
                return Task.FromResult(new RemoteControlResponse(ResponseState.StatusCode.Cancelled));
            }

            return CheckConfigureAndEnqueueRequestAsync<RemoteControlResponse, RemoteControlRequest>(request);
        }

        /// <inheritdoc />
        public Task<TriggerFunctionResponse> TriggerFunctionAsync(TriggerFunctionRequest request) {
            if (_IsDisposed || _IsClosed) {
                return Task.FromResult(new TriggerFunctionResponse(ResponseState.StatusCode.Cancelled));
            }

            return CheckConfigureAndEnqueueRequestAsync<TriggerFunctionResponse, TriggerFunctionRequest>(request);
        }

        /// <inheritdoc />
        public Task<SetBoilerReleaseCodeResponse> SetBoilerReleaseCodeAsync(SetBoilerReleaseCodeRequest request) {
            if (_IsDisposed || _IsClosed) {
                return Task.FromResult(new SetBoilerReleaseCodeResponse(ResponseState.StatusCode.Cancelled));
            }

            return CheckConfigureAndEnqueueRequestAsync<SetBoilerReleaseCodeResponse, SetBoilerReleaseCodeRequest>(request);
        }

        /// <inheritdoc />
        public Task<GetSystemConfigurationResponse> GetSystemConfigurationAsync(GetSystemConfigurationRequest request) {
            if (_IsDisposed || _IsClosed) {
                return Task.FromResult(new GetSystemConfigurationResponse(ResponseState.StatusCode.Cancelled));
            }

            return CheckConfigureAndEnqueueRequestAsync<GetSystemConfigurationResponse, GetSystemConfigurationRequest>(request);
        }

        /// <inheritdoc />
        public Task<SetSystemConfigurationResponse> SetSystemConfigurationAsync(SetSystemConfigurationRequest request) {
            if (_IsDisposed || _IsClosed) {
                // This response type takes a second constructor argument, which is passed as null
                // for the Cancelled case.
                return Task.FromResult(new SetSystemConfigurationResponse(ResponseState.StatusCode.Cancelled, null));
            }

            return CheckConfigureAndEnqueueRequestAsync<SetSystemConfigurationResponse, SetSystemConfigurationRequest>(request);
        }

        /// <inheritdoc />
        public bool IsValueVisible(IValueDescriptor valueDescriptor, Common.Api.Requests.Permission? filterPermission) {
            return _ApiClient.IsValueVisible(valueDescriptor, filterPermission);
        }

        /// <inheritdoc />
        public string ConnectionId => _ConnectionId;

        /// <inheritdoc />
        public ConnectionStatus ConnectionStatus => _ApiClient.ConnectionStatus;

        /// <inheritdoc />
        Task<InternalTaskResponse> IConnectionProxy.ExecuteInternalTaskAsync(InternalTaskRequest request) {
            if (_IsDisposed || _IsClosed) {
                // The Cancelled response carries the request's TaskId, so the caller can match it
                // to the internal task it started.
                return Task.FromResult(new InternalTaskResponse(request.TaskId, ResponseState.StatusCode.Cancelled));
            }

            return CheckConfigureAndEnqueueRequestAsync<InternalTaskResponse, InternalTaskRequest>(request);
        }

        /// <inheritdoc />
        Task IBoilerConnectionInternal.CloseConnectionAsync() {
            // Repeat calls finish at once with a completed task and do nothing else.
            if (_IsClosed) {
                return Task.CompletedTask;
            }

            // Set before anything else, so requests issued from here on get Cancelled
            // instead of being queued.
            _IsClosed = true;

            // Cancels the action registered under this ID, if one exists. The action is not
            // removed here; only Dispose removes it.
            ActionManager.Instance.GetAction(ConnectionId)?.Cancel();

            // The local copy is null after Dispose has run. The close then still marks the
            // connection closed and cancels the action, but skips the client.
            IApiClient apiClient = _ApiClient;
            if (apiClient is null) {
                return Task.CompletedTask;
            }

            // The handlers are detached before CloseAsync, so status changes raised while the
            // client is closing are not forwarded.
            apiClient.OnConnectionStatusChanged -= OnApiClientConnectionStatusChanged;
            apiClient.OnNewErrorLog -= OnNewErrorLog;
            apiClient.OnForcingEnabledChanged -= OnApiClientForcingEnabledChanged;
            apiClient.OnConfigurationChanged -= OnApiClientConfigurationChanged;

            // The returned task is the client's own close task, so awaiting it waits for the
            // client to finish closing.
            return apiClient.CloseAsync();
        }

        public void Dispose() {
            // Repeat calls do nothing. Dispose never sets _IsClosed, but _IsDisposed alone makes
            // requests return Cancelled.
            if (_IsDisposed) {
                return;
            }

            _IsDisposed = true;

            // Removing a handler that is not attached is a no-op for C# events, so Dispose after
            // CloseConnectionAsync is harmless.
            _ApiClient.OnConnectionStatusChanged -= OnApiClientConnectionStatusChanged;
            _ApiClient.OnNewErrorLog -= OnNewErrorLog;
            _ApiClient.OnForcingEnabledChanged -= OnApiClientForcingEnabledChanged;
            _ApiClient.OnConfigurationChanged -= OnApiClientConfigurationChanged;

            // Checking IsValueCreated first avoids running the factory, and so creating the
            // service, only to dispose it.
            if (_LazyDataService.IsValueCreated) {
                _LazyDataService.Value?.SafeDispose();
            }
            _LazyDataService = null;

            (_ApiClient as IDisposable)?.SafeDispose();
            _ApiClient = null;

            // Not awaited: Dispose returns before the removal runs. ConnectionId comes from a
            // readonly field, so it stays usable in the delayed task.
            Task.Run(async () => {
                await Task.Delay(TimeSpan.FromSeconds(REMOVE_COMMUNICATOR_ACTION_DELAY_SEC)).ConfigureAwait(true);

                // The return value from RemoveAction is only logged as a warning when false; the
                // task ends either way.
                if (!ActionManager.Instance.RemoveAction(ConnectionId)) {
                    Logger.Default().Warn("[BoilerConnection.Dispose] Failed to remove action.");
                }
            });
        }

        #region Internal

        /// <summary>
        /// Configures a request, sends it to the Communicator thread and enqueues it. This returns a task which will be completed with a response once the
        /// response arrives.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private Task<TResponse> CheckConfigureAndEnqueueRequestAsync<TResponse, TRequest>(
                TRequest request, RequestCommand.RunType runType = RequestCommand.RunType.SILENT) where TResponse : AbstractResponse where TRequest : AbstractRequest {
            // A null request throws, unlike a closed connection, which returns Cancelled; the
            // public methods do their closed check before this one.
            if (request is null) {
                throw new ArgumentNullException(nameof(request), "Can't send null requests!");
            }

            // Changes the caller's request object in place, replacing any client it already held,
            // so the queued command runs against this connection's client.
            request.ApiClient = _ApiClient;

            // The task finishes when the response for this request arrives from the command run
            // under ConnectionId.
            return RequestWrapper.RunCommandAsync<TResponse>(request, ConnectionId, runType);
        }

        /// <inheritdoc cref="IBoilerConnection.ConnectionInfo"/>
        public ConnectionInfo ConnectionInfo => new ConnectionInfo {
                BoilerId = _ApiClient.BoilerInformation.BoilerId,
                ManufacturerId = _ApiClient.BoilerInformation.ManufacturerId,
                BoilerSoftwareVersion = _ApiClient.BoilerSoftwareVersion,
                ControllerType = _ApiClient.ConnectedControllerType,
                ConnectionId = _ConnectionId,
                ConnectionString = _ConnectionString,
                ConnectedTimestamp = _ConnectionEstablishedTimestamp,
                BoilerPlantName = _ApiClient.BoilerPlantName,
                BoilerType = _ApiClient.BoilerType,
                TimeDifference = _ApiClient.TimeDifference
        };

        /// <inheritdoc cref="IBoilerConnection.StatusInfo"/>
        public StatusInfo StatusInfo => new StatusInfo {
                CurrentUser = _ApiClient.CurrentUser,
                CurrentPermission = _ApiClient.CurrentPermission,
                BoilerPlantStatusValue = _ApiClient.BoilerPlantStatusValue,
                BoilerStatusValue = _ApiClient.BoilerStatusValue,
                CurrentConnectionStatus = _ApiClient.ConnectionStatus,
                IsForcingEnabled = _ApiClient.IsForcingEnabled
        };

        /// <inheritdoc />
        public IValueDataService DataService => _LazyDataService.Value;

        #endregion

        #region Error Logs

        /// <summary>
        /// Private backing event for the explicit IBoilerConnection.OnErrorLogReceived. Subscribers
        /// attach through the locked accessors, and it is raised by OnNewErrorLog.
        /// </summary>
        private event EventHandler<NewErrorLogEventArgs> OnErrorLogReceivedEvent;

        /// <inheritdoc />
        event EventHandler<NewErrorLogEventArgs> IBoilerConnection.OnErrorLogReceived {
            // Subscribing and unsubscribing take _ObjectLock, but raising the event in
            // OnNewErrorLog does not.
            add {
                lock (_ObjectLock) {
                    OnErrorLogReceivedEvent += value;
                }
            }
            remove {
                lock (_ObjectLock) {
                    OnErrorLogReceivedEvent -= value;
                }
            }
        }

        /// <summary>
        /// Fills in the client's own args object, not a copy, before passing it on.
        /// </summary>
        private void OnNewErrorLog(object sender, NewErrorLogEventArgs eventArgs) {
            Logger.Default().Debug($"OnNewErrorLog: Received [{eventArgs.Entry}]");

            eventArgs.ConnectionId = ConnectionId;
            // ConnectionInfo builds a full new snapshot from the client on each read; only its
            // BoilerSoftwareVersion and BoilerId feed the cache key.
            eventArgs.CacheKey = ConnectionInfo.CacheKey;

            // Raised with this connection as the sender, whereas the status and forcing events
            // pass on the client's sender.
            OnErrorLogReceivedEvent?.Invoke(this, eventArgs);
        }

        #endregion

        #region Connection Status

        /// <inheritdoc />
        public event EventHandler<ConnectionStatusChangedEventArgs> OnConnectionStatusChanged;

        /// <summary>
        /// Null args are logged and dropped: neither subscribers nor the data service hear about
        /// that change.
        /// </summary>
        private void OnApiClientConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs e) {
            if (e is null) {
                Logger.Default().Error("Received null events args in OnApiClientConnectionStatusChanged");
                return;
            }

            e.ConnectionId = ConnectionId;

            // Subscribers run before the data service is notified, and they see the client's
            // sender.
            OnConnectionStatusChanged?.Invoke(sender, e);

            // If the service exists it is notified now; otherwise the event is stored for the
            // factory to replay. Only the latest event is kept, for example Connected overwrites
            // an earlier Connecting.
            if (_LazyDataService.IsValueCreated) {
                DataService?.NotifyObservers(e);
            } else {
                // update will be happening when data service is created:
                _LazyDataServiceCachedConnectionStatusEvent = e;
            }
        }

        /// <inheritdoc />
        public event EventHandler<ForcingEnabledChangedEventArgs> OnForcingEnabledChanged;

        /// <summary>
        /// Passed on as it is, without setting ConnectionId, unlike the status and configuration
        /// events.
        /// </summary>
        private void OnApiClientForcingEnabledChanged(object sender, ForcingEnabledChangedEventArgs e) {
            OnForcingEnabledChanged?.Invoke(sender, e);
        }

        /// <summary>
        /// Raised with ConnectionId after every login or logout response arrives.
        /// </summary>
        public event Action<string> OnUserChanged;

        #endregion

        #region Configuration

        /// <summary>
        /// Raised with the client's sender after ConnectionId is written into the args.
        /// </summary>
        public event EventHandler<ConfigurationChangedEventArgs> OnConfigurationChanged;

        private void OnApiClientConfigurationChanged(object sender, ConfigurationChangedEventArgs e) {
            // Writes into the client's args object before subscribers see it.
            e.ConnectionId = ConnectionId;
            OnConfigurationChanged?.Invoke(sender, e);
        }

        #endregion

        #region System Time

        /// <summary>
        /// Raised with no arguments after each SetSystemDateTimeAsync response.
        /// </summary>
        public event Action OnTimeChanged;

        #endregion
    }

    /// <summary>
    /// Snapshot of a connection's identity and boiler details. The setters are internal, and
    /// BoilerConnection builds a new instance on every read of its ConnectionInfo property.
    /// </summary>
    public class ConnectionInfo {

        /// <summary>
        /// Starts as an Unknown boiler type until the connection fills it from the client.
        /// </summary>
        public BoilerTypeInfo BoilerType { get; internal set; } = new BoilerTypeInfo(Common.Data.BoilerType.Unknown);

        /// <summary>
        /// Holds either a value descriptor or a plain string, whichever the client supplies.
        /// </summary>
        public Variant<IValueDescriptor, string> BoilerPlantName { get; internal set; }

        public Common.Data.Version BoilerSoftwareVersion { get; internal set; }

        public long BoilerId { get; internal set; }

        public long ManufacturerId { get; internal set; }

        /// <summary>
        /// Computed on each read from BoilerSoftwareVersion and BoilerId only. Two snapshots with
        /// the same version and boiler ID therefore produce keys from the same inputs, even if
        /// their connection IDs differ.
        /// </summary>
        public ConnectionCacheKey CacheKey => new ConnectionCacheKey(BoilerSoftwareVersion, BoilerId);

        public string ConnectionId { get; internal set; }

        public string ConnectionString { get; internal set; }

        public DateTime ConnectedTimestamp { get; internal set; }

        public BoilerControllerType ControllerType { get; internal set; }

        /// <summary>
        /// Starts as zero until filled from the client.
        /// </summary>
        public TimeSpan TimeDifference { get; internal set; } = TimeSpan.Zero;
    }
}
