/*
 * Runs the background retry loop that re-establishes a lost connection to the boiler. OnEnterAsync
 * records the user's previous permission, marks the connection as disconnected, clears cached
 * values and starts ReconnectLoop on the thread pool. Each try builds connect arguments from the
 * saved credentials and runs ReconnectAsync, which repeats the whole connect sequence: API setup,
 * device ID, pairing, client and user login, role restore, time check, UI structure reload and web
 * socket connect. Failed tries wait for a delay that grows with the try count. OnExitAsync cancels
 * the shared token and waits for the loop to finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common.Util;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Api.Requests.Values;
using Communication.Common.Client;
using Communication.Common.Values;
using Communication.REST.Client;
using Communication.REST.Exceptions;
using Communication.REST.Pairing;
using Communication.REST.WebSocket;
using Logging;
using Org.BouncyCastle.Security;

namespace Communication.REST.State.States
{
    /// <summary>
    /// Class to attempt reconnecting to the boiler.
    /// </summary>
    internal class ReconnectState : AbstractConnectState, IDisposable
    {
        /// <summary>
        /// The cancellation token source.
        /// </summary>
        private readonly CancellationTokenSource _CancellationTokenSource;

        /// <summary>
        /// The reconnect task.
        /// </summary>
        private Task? _ReconnectTask;

        /// <summary>
        /// The timestamp when this state is entered.
        /// </summary>
        private DateTime _EntryTimestamp;

        /// <summary>
        /// Counter incremented for each attempt.
        /// </summary>
        private int _TryCounter;

        /// <summary>
        /// Indicates if the instance got disposed.
        /// </summary>
        private bool _IsDisposed;

        /// <summary>
        /// The requested permission role for the current user from before the reconnect attempt.
        /// </summary>
        private Permission? _TargetPermission;

        /// <inheritdoc />
        public ReconnectState( Context context ) : base(context)
        {
            // Created once per instance and never replaced. Once OnExitAsync cancels it, it stays
            // cancelled, so a later OnEnterAsync on the same instance would start a loop that
            // stops at its first check.
            _CancellationTokenSource = new CancellationTokenSource();
        }

        #region IState Implementation

        /// <inheritdoc />
        public override State State => State.Reconnect;

        /// <inheritdoc />
        public override async Task OnEnterAsync()
        {
            // Read before anything else so the role held before the drop is kept. ReconnectAsync
            // restores it after the user logs in again.
            _TargetPermission = Context.CurrentUser?.CurrentPermission;
            Context.UpdateConnectionStatus(ConnectionStatus.Disconnected);
            // Values cached before the drop are discarded so observers are not served stale data;
            // the UI structure reload refills the initial values later.
            Context.DataService.ClearCache();

            // Used only to log how long the state has been retrying.
            _EntryTimestamp = DateTime.Now;
            await base.OnEnterAsync().ConfigureAwait(false);

            // Not awaited, so OnEnterAsync returns while retries go on in the background. The task
            // is kept so OnExitAsync can wait for it.
            _ReconnectTask = ReconnectLoop(_CancellationTokenSource.Token);
        }

        /// <inheritdoc />
        public override async Task OnExitAsync()
        {
            // The token is cancelled only after the base exit logic has run. Awaiting the task
            // afterwards ensures no try is still running when the state is left.
            await base.OnExitAsync().ConfigureAwait(false);

            CancelReconnect();

            await _ReconnectTask!.ConfigureAwait(false);
        }

        #endregion

        /// <summary>
        /// Executes the reconnect loop.
        /// </summary>
        /// <returns>
        /// Returns the created task.
        /// </returns>
        private Task ReconnectLoop( CancellationToken cancellationToken )
        {
            // The loop runs until a try succeeds or cancellation is seen. Exceptions from a single
            // try are logged and the loop moves on to the next try, so one failure never ends
            // retrying.
            return Task.Run(async () =>
            {
                Logger.Debug($"[{nameof(ReconnectState)}.{nameof(ReconnectLoop)}] Enter");

                var keepRetrying = true;

                while ( keepRetrying )
                {
                    try
                    {
                        // Checked once per pass, before each try. A cancellation during a try or a
                        // backoff wait therefore takes effect on the next pass.
                        if ( cancellationToken.IsCancellationRequested )
                        {
                            Logger.Debug($"[{nameof(ReconnectState)}.{nameof(ReconnectLoop)}] Cancellation requested.");
                            keepRetrying = false;
                        }
                    }
                    catch ( ObjectDisposedException e )
                    {
                        Logger.Error($"[{nameof(ReconnectState)}.{nameof(ReconnectLoop)}] Cancellation token is already disposed.", e);
                        keepRetrying = false;
                    }
                    catch ( Exception e )
                    {
                        Logger.Error($"[{nameof(ReconnectState)}.{nameof(ReconnectLoop)}] An exception occurred while checking for loop conditions.", e);
                        keepRetrying = false;
                    }

                    if ( keepRetrying )
                    {
                        try
                        {
                            // Counts every try since the instance was created; it is not reset
                            // within the instance and drives GetBackoffTime.
                            _TryCounter++;
                            var elapsedTime = DateTime.Now.Subtract(_EntryTimestamp);
                            Logger.Info($"[{nameof(ReconnectState)}.{nameof(ReconnectLoop)}] Try number {_TryCounter}. " +
                                        $"Time already spent in this state: {elapsedTime:g}. " +
                                        $"Current backoff time: {GetBackoffTime(_TryCounter).TotalSeconds} seconds.");

                            var webSocket = Context.WebSocket;
                            // A web socket left open or half open from the old session is closed
                            // first so the try starts from a known state.
                            if ( webSocket.CurrentState != WebSocketState.Disconnected )
                            {
                                Logger.Warn($"[{nameof(ReconnectState)}.{nameof(ReconnectLoop)}] Websocket as not in expected state. Actual state: '{webSocket.CurrentState}'.");
                                webSocket.Disconnect("Disconnecting for clean state when attempting to perform a clean reconnect.");
                            }

                            // The status shows Connecting during a try and switches back to
                            // Disconnected only while waiting out a backoff.
                            Context.UpdateConnectionStatus(ConnectionStatus.Connecting);

                            // The arguments own the saved credentials from this point. The finally
                            // block below disposes them after the try, whether it succeeds, fails
                            // or throws.
                            var arguments = GetReconnectArguments();
                            ConnectResultCode connectResultCode;

                            try
                            {
                                connectResultCode = await ReconnectAsync(arguments, cancellationToken).ConfigureAwait(false);
                            }
                            finally
                            {
                                (arguments.LoginCredentials as IDisposable)?.SafeDispose(nameof(ReconnectLoop));
                            }
                            

                            // Only Success ends the loop. Every other result code, including
                            // Cancelled, leads to a backoff and another pass.
                            if ( connectResultCode == ConnectResultCode.Success )
                            {
                                Logger.Info($"[{nameof(ReconnectState)}.{nameof(ReconnectLoop)}] Reconnect successful.");
                                keepRetrying = false;
                            }
                            else
                            {
                                Logger.Info($"[{nameof(ReconnectState)}.{nameof(ReconnectLoop)}] Reconnect failed with result '{connectResultCode}'.");
                            }

                            if ( keepRetrying )
                            {
                                // Uses the same counter value the log line reported. Example: on
                                // try 5 the wait is 2 seconds; on tries 1 and 2 it is zero, so the
                                // next try starts at once and the status stays Connecting.
                                var backoffTime = GetBackoffTime(_TryCounter);
                                if ( backoffTime != TimeSpan.Zero )
                                {
                                    Context.UpdateConnectionStatus(ConnectionStatus.Disconnected);
                                    // Cancelling the token ends the wait early with an
                                    // OperationCanceledException, which the catch below absorbs.
                                    // The next pass then sees the cancellation and leaves the
                                    // loop. An exception thrown earlier in a try skips this wait
                                    // entirely.
                                    await Task.Delay(backoffTime, cancellationToken).ConfigureAwait(false);
                                }
                            }
                        }
                        catch ( OperationCanceledException e )
                        {
                            // Task was cancelled outside of this method and not because of an exception occurring in this method
                            if ( !cancellationToken.IsCancellationRequested )
                            {
                                // Reached only when the cancellation did not come from this
                                // state's token; the loop keeps retrying.
                                Logger.Warn($"[{nameof(ReconnectState)}.{nameof(ReconnectLoop)}] An unexpected OperationCanceledException occurred.", e);
                            }
                        }
                        catch ( Exception e )
                        {
                            Logger.Error($"[{nameof(ReconnectState)}.{nameof(ReconnectLoop)}] An exception occurred.", e);
                        }
                    }
                }

                Logger.Debug($"[{nameof(ReconnectState)}.{nameof(ReconnectLoop)}] Exit");
            });
        }

        /// <summary>
        /// Gets the connect arguments for the reconnect attempt.
        /// </summary>
        /// <returns>
        /// Returns the connect arguments.
        /// </returns>
        private ConnectArguments GetReconnectArguments()
        {
            // Credentials are fetched before the builder so they can be disposed if building
            // fails; on success they pass to the returned arguments and the caller disposes them.
            var credentials = Context.GetSavedUserCredentials();

            try
            {
                var builder = Context.ReconnectArgumentsBase.GetInitializedBuilder();
                builder.SetLoginCredentials(credentials);
                // Invalid saved credentials must not stop the reconnect, and the component cache
                // is kept rather than deleted.
                builder.SetDoIgnoreInvalidCredentials(true);
                builder.SetDoDeleteCache(false);
                builder.SetSynchronizeTime(ConnectArguments.TimeSyncOption.JustValidate);

                return builder.Build();
            }
            catch
            {
                (credentials as IDisposable)?.SafeDispose(nameof(GetReconnectArguments));

                // Rethrown so the loop's catch logs the failure and counts it as a failed try.
                throw;
            }
        }

        /// <summary>
        /// Gets the backoff time depending on the number of tries.
        /// </summary>
        /// <param name="numberOfTry">
        /// The number of the current try.
        /// </param>
        /// <returns>
        /// Returns the backoff time.
        /// </returns>
        private static TimeSpan GetBackoffTime( int numberOfTry )
        {
            // Case order matters, because each pattern catches every count below its bound. Tries
            // 1–2 get no wait, 3–9 get 2 s, 10–19 get 3 s, 20–99 get 5 s, and from 100 on 10 s.
            switch ( numberOfTry )
            {
                case < 3:
                    return TimeSpan.Zero;
                case < 10:
                    return TimeSpan.FromSeconds(2);
                case < 20:
                    return TimeSpan.FromSeconds(3);
                case < 100:
                    return TimeSpan.FromSeconds(5);
                default:
                    return TimeSpan.FromSeconds(10);
            }
        }

        /// <summary>
        /// Reconnects to the boiler.
        /// </summary>
        /// <param name="arguments">
        /// The connect arguments.
        /// </param>
        /// <returns>
        /// Returns the connect result code.
        /// </returns>
        private async Task<ConnectResultCode> ReconnectAsync( ConnectArguments arguments, CancellationToken cancellationToken )
        {
            // Each step returns its failure code at once, so ReconnectLoop logs it and backs off.
            // Later steps rely on state left in Context by earlier ones, such as the device ID.
            var resultCode = await ConnectInitializeApiClientAsync(arguments, null, cancellationToken).ConfigureAwait(false);
            if ( resultCode != ConnectResultCode.Success )
            {
                Logger.Warn($"[{nameof(ReconnectState)}.{nameof(ReconnectAsync)}] API initialization failed: " + resultCode);
                return resultCode;
            }

            resultCode = ConnectGetDeviceId(null, cancellationToken);
            if ( resultCode != ConnectResultCode.Success )
            {
                Logger.Warn($"[{nameof(ReconnectState)}.{nameof(ReconnectAsync)}] Fetching device ID failed: " + resultCode);
                return resultCode;
            }

            // Pairing runs only when no valid pairing information exists for the device ID fetched
            // just before.
            if ( !HasValidPairingInformation(Context.DeviceId) )
            {
                Logger.Info($"[{nameof(ReconnectState)}.{nameof(ReconnectAsync)}] Device '{Context.DeviceId}' requires pairing.");

                resultCode = PairDevice(null, cancellationToken);

                if ( resultCode != ConnectResultCode.Success )
                {
                    Logger.Warn($"[{nameof(ReconnectState)}.{nameof(ReconnectAsync)}] Pairing failed: " + resultCode);
                    return resultCode;
                }
            }

            try
            {
                resultCode = ConnectAuthenticateClient(Context.DeviceId, null, cancellationToken);
            }
            catch ( InvalidKeyException e )
            {
                // A rejected key makes the stored pairing for this device invalid, so it is
                // deleted. The failure is reported as invalid login credentials and the loop
                // retries.
                Logger.Error($"[{nameof(ReconnectState)}.{nameof(ReconnectAsync)}] Invalid API key.", e);
                using ( var pairingInfoDao = Context.GetPairingInfoDao() )
                {
                    pairingInfoDao.DeletePairingInfo(Context.DeviceId);
                    resultCode = ConnectResultCode.InvalidLoginCredentials;
                }
            }

            if ( resultCode != ConnectResultCode.Success )
            {
                Logger.Warn($"[{nameof(ReconnectState)}.{nameof(ReconnectAsync)}] Client authentication failed: " + resultCode);
                return resultCode;
            }

            resultCode = ConnectAuthenticateUser(arguments, null, cancellationToken, out var credentials);
            // The credentials produced by user login are disposed when this block ends, on every
            // return path below, after they have been saved for the next reconnect.
            using ( credentials as IDisposable )
            {
                if ( resultCode != ConnectResultCode.Success )
                {
                    Logger.Warn($"[{nameof(ReconnectState)}.{nameof(ReconnectAsync)}] User authentication failed: " + resultCode);
                    return resultCode;
                }

                Context.SaveUserCredentials(credentials);

                // The role is changed only if a role was recorded on entry and the current one
                // differs. Example: entered as Guest, logged back in with another role, so Guest
                // is requested again.
                if ( _TargetPermission != null && Context.CurrentUserPermission != _TargetPermission )
                {
                    resultCode = ConnectChangeUserRole(_TargetPermission.Value, cancellationToken);
                }

                // A failed role change is only logged. The attempt continues, and resultCode is
                // overwritten by the time step below.
                if ( resultCode != ConnectResultCode.Success )
                {
                    Logger.Warn($"[{nameof(ReconnectState)}.{nameof(ReconnectAsync)}] Changing user role failed: " + resultCode);
                }

                resultCode = ConnectSynchronizeTime(arguments, null, cancellationToken);
                if ( resultCode != ConnectResultCode.Success )
                {
                    Logger.Warn($"[{nameof(InitialConnectState)}.{nameof(ReconnectAsync)}] Time synchronization failed: " + resultCode);
                    return resultCode;
                }

                // With both flags set to true, every successful login leads to a full reload
                // through the UI structure endpoint.
                const bool useUiStructureEndpoint = true;

                var isConfigurationChanged = true;

                if ( isConfigurationChanged )
                {
                    // We need to fetch all components and their values again
                    Context.Cache.SetConfigurationChangedFlag();

                    if ( useUiStructureEndpoint )
                    {
                        // On failure the initial values cache is set to null so no partial data
                        // from this try remains.
                        resultCode = ConnectLoadUiStructure(null, cancellationToken, out var uiStructure);
                        if ( resultCode != ConnectResultCode.Success )
                        {
                            Context.Cache.UpdateInitialValuesCache(null);
                            Logger.Warn($"[{nameof(ReconnectState)}.{nameof(ReconnectAsync)}] Fetching components failed: " + resultCode);
                            return resultCode;
                        }

                        // A successful call can still yield no structure; this case is reported as
                        // UnknownError so the loop retries.
                        if ( uiStructure == null )
                        {
                            Logger.Warn($"[{nameof(ReconnectState)}.{nameof(ReconnectAsync)}] UI structure was null.");
                            return ConnectResultCode.UnknownError;
                        }

                        Context.Cache.UpdateInitialValuesCache(uiStructure.InitialValues);
                    }
                    else
                    {
                        resultCode = LoadAllComponentValues(cancellationToken, out var values);
                        if ( resultCode != ConnectResultCode.Success )
                        {
                            Context.Cache.UpdateInitialValuesCache(null);
                            Logger.Warn($"[{nameof(ReconnectState)}.{nameof(ReconnectAsync)}] Fetching values failed: " + resultCode);
                            return resultCode;
                        }

                        Context.Cache.UpdateInitialValuesCache(values);
                    }
                }

                var webSocket = Context.WebSocket;
                var websocketDetails = Context.WebSocketEndpointInfo;

                // The URI is built from the connect arguments plus the port and scheme flag stored
                // in Context.
                var webSocketEndpoint = EndpointConfiguration.GetWebsocketEndpoint(arguments, websocketDetails.Port, websocketDetails.IsSecureWebSocket);

                // An earlier socket still connecting or connected is closed so Connect starts on a
                // fresh socket.
                if ( webSocket.CurrentState == WebSocketState.Connected || webSocket.CurrentState == WebSocketState.Connecting )
                {
                    webSocket.Disconnect("Cleanup for reconnect.");
                }

                // Connect blocks up to the default timeout. A false result is mapped to
                // NotReachable so the loop backs off and retries.
                if ( !webSocket.Connect(new Uri(webSocketEndpoint), WebSocketWrapper.WEBSOCKET_CONNECT_TIMEOUT_MS_DEFAULT) )
                {
                    Logger.Warn($"[{nameof(ReconnectState)}.{nameof(ReconnectAsync)}] Failed to connect web socket.");
                    return ConnectResultCode.NotReachable;
                }

                Logger.Info($"[{nameof(ReconnectState)}.{nameof(ReconnectAsync)}] Reconnected successfully. Configuration changed: {isConfigurationChanged}");
                return ConnectResultCode.Success;
            }
        }

        /// <summary>
        /// Changes the user role back the permission before the reconnect process.
        /// In most cases, the permission will be "Guest".
        /// This method is needed, because we cannot register a user for another permission role when 
        /// we previously got accepted by the DPCP server.
        /// </summary>
        /// <param name="targetPermission">
        /// The permission that we were before the disconnect and now want to be again.
        /// </param>
        /// <returns>
        /// Returns whether the action was a success.
        /// If true, the user role was changed.
        /// This also means, that the credentials were reset.
        /// </returns>
        private ConnectResultCode ConnectChangeUserRole( Permission targetPermission, CancellationToken cancellationToken )
        {
            if ( cancellationToken.IsCancellationRequested )
            {
                return ConnectResultCode.Cancelled;
            }

            Logger.Debug($"[{nameof(ReconnectState)}.{nameof(ConnectChangeUserRole)}] Requesting {targetPermission} user role.");

            // Sent with the existing session rather than new credentials, asking the server to
            // switch the logged-in user to the target role.
            var authRequest = new LoginRequest(new ChangePermissionAlreadyLoggedInCredentials(targetPermission), cancellationToken);
            var connectResponse = Context.RestApiImpl.ProcessRequest(authRequest);
            if ( !connectResponse.WasSuccessful )
            {
                return ConvertResponseCodeToConnectResult(connectResponse.StatusCode, false);
            }

            return ConnectResultCode.Success;
        }

        /// <summary>
        /// Collects the value IDs of all cached components and hardware components, requests them
        /// in one call and returns what arrives. Both the request result and an empty ID set count
        /// as Success.
        /// </summary>
        private ConnectResultCode LoadAllComponentValues( CancellationToken cancellationToken, out IReadOnlyList<IValue>? values )
        {
            if ( cancellationToken.IsCancellationRequested )
            {
                values = null;
                return ConnectResultCode.Cancelled;
            }

            var (components, hardwareComponents) = Context.Cache.GetComponentsCache();

            // Grouping entries are skipped, and duplicate IDs shared by several components are
            // requested only once.
            var valueIds = components.Concat(hardwareComponents)
                                             .SelectMany(x => x.GetAllValueDescriptors())
                                             .Where(x => x.ValueCategory != ValueCategory.GroupingEntry)
                                             .Select(x => x.Id)
                                             .Distinct()
                                             .ToList();

            // With no IDs to request, no request is sent; an empty list and Success are returned.
            if ( valueIds.Count == 0 )
            {
                Logger.Warn($"[{nameof(ReconnectState)}.{nameof(LoadAllComponentValues)}] No value IDs to request!");
                values = new List<IValue>(0);
                return ConnectResultCode.Success;
            }

            Logger.Debug($"[{nameof(ReconnectState)}.{nameof(LoadAllComponentValues)}] Requesting {valueIds.Count} values.");

            var valuesRequest = new GetValuesRequest(valueIds, cancellationToken);
            var requestResult = Context.RestApiImpl.ProcessRequest(valuesRequest);
            if ( !requestResult.WasSuccessful )
            {
                values = null;
                return ConvertResponseCodeToConnectResult(requestResult.StatusCode, false);
            }

            values = requestResult.Values;

            // A successful response with no values is treated as an error, because IDs were
            // requested.
            if ( values == null || values.Count == 0 )
            {
                Logger.Error($"[{nameof(ReconnectState)}.{nameof(LoadAllComponentValues)}] Received no values!");
                return ConnectResultCode.UnknownError;
            }

            // Log which values in detail (if any) were missing
            if ( values.Count < valueIds.Count )
            {
                // Only counts are compared, so this runs when fewer values arrive than were
                // requested. Example: 5 IDs requested and 3 received logs "2 values were not
                // received:" followed by "[1] id" and "[2] id".
                var receivedIdHashSet = values.Select(x => x.Id).ToHashSet();
                var missingIds = valueIds.Where(x => !receivedIdHashSet.Contains(x)).ToList();

                var stringBuilder = new System.Text.StringBuilder();
                stringBuilder.Append(missingIds.Count);
                stringBuilder.AppendLine(" values were not received:");

                for ( var i = 0; i < missingIds.Count; i++ )
                {
                    stringBuilder.Append('[');
                    stringBuilder.Append(i + 1);
                    stringBuilder.Append("] ");
                    stringBuilder.AppendLine(missingIds[ i ]);
                }

                Logger.Error($"[{nameof(ReconnectState)}.{nameof(LoadAllComponentValues)}] {stringBuilder}");
            }

            return ConnectResultCode.Success;
        }

        /// <summary>
        /// Cancels the reconnect thread.
        /// </summary>
        /// <param name="caller">
        /// The caller method name.
        /// </param>
        private void CancelReconnect([System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            // After Dispose the token source must not be touched, so cancelling becomes a no-op.
            if ( _IsDisposed )
            {
                return;
            }

            try
            {
                // Cancel is called only once; later calls see the flag and skip it.
                if ( !_CancellationTokenSource.IsCancellationRequested )
                {
                    _CancellationTokenSource.Cancel();
                }
            }
            catch ( ObjectDisposedException )
            {
                // The caller name from CallerMemberName shows which method tried to cancel.
                Logger.Error($"[{nameof(ReconnectState)}.{caller}] Cancellation token source was already disposed.");
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Repeated calls do nothing, so the token source is disposed only once.
            if ( _IsDisposed )
            {
                return;
            }

            // Set before disposing so that CancelReconnect, which checks this flag, stops using
            // the token source.
            _IsDisposed = true;
            _CancellationTokenSource.SafeDispose(nameof(Dispose));
        }
    }
}
