/*
 * Opens, tracks and closes boiler controller connections. Opening picks a serial or Ethernet
 * adapter for the two legacy controller types, chooses an API client by controller type, and
 * connects through that client. It then rejects a second connection with the same cache key, loads
 * the language texts if needed, and registers the connection under a new GUID id. A failure at any
 * stage becomes a ConnectResultCode, and the connection, client and adapter are torn down. Closing
 * removes the entry from the shared map, then closes and disposes the connection, either awaited
 * or in a detached background task.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Communication.Common.Api;
using Communication.Common.Api.Requests.Lang;
using Communication.Common.Caching;
using Communication.Common.Client;
using Communication.Common.Data;
using Communication.Common.Data.Text;
using Communication.Connection;
using Communication.Legacy.Client;
using Communication.Medium;
using Communication.REST.Client;
using Common;
using Common.Util;
using Logging;

namespace Communication.Manager
{
    public sealed class BoilerConnectionsManager : IBoilerConnectionsManager, IAsyncDisposable
    {
        #region Fields

        /// <summary>
        /// Maps each connection id to its connection. An entry is added only as the last step of a
        /// fully successful open, and it is removed by CloseConnectionAsync or by the failure
        /// cleanup in OpenConnectionAsync.
        /// </summary>
        private readonly ConcurrentDictionary<string, IBoilerConnection> _ConnectionsMap =
            new ConcurrentDictionary<string, IBoilerConnection>();

        /// <summary>
        /// Set once by DisposeAsync, so a second DisposeAsync call returns at once; no other member
        /// reads it.
        /// </summary>
        private bool _IsDisposed;

        #endregion

        #region Implementation of IBoilerConnectionsManager

        /// <summary>
        /// Builds a new dictionary on every read, so callers get a snapshot that later opens and
        /// closes do not change.
        /// </summary>
        public IReadOnlyDictionary<string, IBoilerConnection> AvailableConnections =>
            _ConnectionsMap.ToDictionary(x => x.Key, x => x.Value);

        /// <summary>
        /// The result is Success with a non-null connection, or any other code with null. A token
        /// that is already cancelled returns Cancelled before any adapter or client is created.
        /// </summary>
        public async Task<(ConnectResultCode Result, IBoilerConnection? ConnectedInstance)> OpenConnectionAsync(
            ConnectArguments? arguments, ILanguageFileHandler? languageFileHandler,
            CancellationToken cancellationToken, EventHandler<ConnectProgressEventArgs>? progressEventHandler)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return (ConnectResultCode.Cancelled, null);
            }

            if (arguments == null)
            {
                Logger.Default().Fatal("Connect arguments were null!");
                return (ConnectResultCode.UnknownError, null);
            }

            // The id is created up front so the inner method can register the connection under it
            // as its final step.
            var connId = Guid.NewGuid().ToString();
            ICommunicationAdapter? adapter = null;
            
            // Only the legacy controller types get a physical adapter; for Nxg the adapter stays
            // null and InitializeApiClient returns the REST client, which does not need one.
            if (arguments.ControllerType == BoilerControllerType.Sps4000 ||
                arguments.ControllerType == BoilerControllerType.Ltc3200)
            {
                try
                {
                    adapter = InitializeCommunicationAdapter(arguments);
                }
                catch (Exception x)
                {
                    adapter.SafeDispose(nameof(OpenConnectionAsync));
                    Logger.Default().Error("Failed to initialize adapter for new connection.", x);
                    // An unsupported argument subtype ends up here as well, because
                    // InitializeCommunicationAdapter throws ArgumentOutOfRangeException for it.
                    return (ConnectResultCode.InterfaceError, null);
                }
            }

            // This call is outside any try, so an unsupported controller type, or a legacy type
            // without an adapter, reaches the caller as an exception rather than as a result code.
            var apiClient = InitializeApiClient(arguments.ControllerType, adapter);
            IBoilerConnection? connection = null;

            ConnectResultCode resultCode;

            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                (resultCode, connection) =
                    await OpenConnectionAsync(apiClient, connId, arguments, languageFileHandler, progressEventHandler, cancellationToken).ConfigureAwait(true);

                // If cancellation arrives after the inner call has already registered the
                // connection, the result becomes Cancelled and the cleanup below removes and
                // closes that registered entry.
                cancellationToken.ThrowIfCancellationRequested();

                // Callers rely on Success always carrying a connection; breaking that turns into
                // UnknownError below.
                if (resultCode == ConnectResultCode.Success && connection == null)
                {
                    throw new Exception("Connection was null, although the result code success was returned!");
                }
            }
            catch (TaskCanceledException)
            {
                resultCode = ConnectResultCode.Cancelled;
            }
            catch (OperationCanceledException)
            {
                resultCode = ConnectResultCode.Cancelled;
            }
            catch (Exception x)
            {
                Logger.Default().Error("Establishing connection failed", x);
                resultCode = ConnectResultCode.UnknownError;
            }

            // On success the adapter and client are left alone, since the registered connection
            // keeps using them.
            if (resultCode == ConnectResultCode.Success)
            {
                return (resultCode, connection);
            }

            // This undoes a registration made by the inner method when a later cancellation or
            // exception turned its success into a failure.
            if (_ConnectionsMap.ContainsKey(connId))
            {
                _ConnectionsMap.TryRemove(connId, out _);
            }

            try
            {
                // Non-blocking close, so the failure result is returned without waiting for the
                // connection to shut down; a null connection is a no-op.
                await CloseAndDisposeConnectionAsync(connection, false).ConfigureAwait(false);
            }
            catch (Exception x)
            {
                Logger.Default().Warn("Connection establishment failed. Cleanup of connection throw an exception", x);
            }

            // Each cleanup step has its own try, so a throwing client dispose still lets the
            // adapter be disposed.
            try
            {
                if (apiClient is IDisposable disposableApiClient)
                {
                    disposableApiClient.Dispose();
                }
            }
            catch (Exception x)
            {
                Logger.Default().Warn("Connection establishment failed. Cleanup of api client throw an exception", x);
            }

            try
            {
                adapter?.Dispose();
            }
            catch (Exception x)
            {
                Logger.Default().Warn("Connection establishment failed. Cleanup of adapter throw an exception", x);
            }

            return (resultCode, null);
        }

        /// <summary>
        /// Every adapter gets a 2000 ms timeout; serial ports also use the fixed baud rate and data
        /// bits, no parity and one stop bit. The null check throws before the switch runs, and an
        /// unmatched subtype falls through to the throw at the end.
        /// </summary>
        private static ICommunicationAdapter InitializeCommunicationAdapter(ConnectArguments arguments)
        {
            switch (arguments ?? throw new ArgumentNullException(nameof(arguments)))
            {
                case SerialConnectArguments serial:
                    return new SerialPortAdapter(serial.PortName, ApiDefinitions.BAUD_RATE, ApiDefinitions.DATA_BITS, Parity.None, StopBits.One,
                        TimeSpan.FromMilliseconds(2000));
                case IpEndPointConnectArguments ip:
                    return new EthernetAdapter(ip.IpEndPoint.Address, ip.IpEndPoint.Port,
                        TimeSpan.FromMilliseconds(2000));
                case HostnameEndPointConnectArguments host:
                    return new EthernetAdapter(host.Hostname, (int)host.Port, TimeSpan.FromMilliseconds(2000));
            }

            throw new ArgumentOutOfRangeException(nameof(arguments), "Provided connect arguments type is not implemented!");
        }

        /// <summary>
        /// The steps run in this order: validate inputs, create the connection, connect, check the
        /// cache key, load the language file, register. On the two explicit failure codes the
        /// method returns null, but on the exception paths it returns the already-disposed
        /// connection along with the failure code, and the outer method then runs its own cleanup
        /// on it.
        /// </summary>
        private async Task<(ConnectResultCode _ResultCode, IBoilerConnection? _Connection)> OpenConnectionAsync(IApiClient apiClient, 
            string connectionId, ConnectArguments connectArguments,
            ILanguageFileHandler? languageFileHandler,
            EventHandler<ConnectProgressEventArgs>? progressEventHandler,
            CancellationToken cancellationToken)
        {
            IBoilerConnection? connection = null;
            // Starting at UnknownError means an exception thrown before ConnectAsync returns
            // leaves UnknownError in place, because the general catch only rewrites Success.
            var connectResult = ConnectResultCode.UnknownError;

            try
            {
                if (apiClient == null)
                {
                    Logger.Default().Fatal("API client was null. Cannot establish connection!");
                    return (ConnectResultCode.UnknownError, null);
                }

                if (languageFileHandler == null)
                {
                    Logger.Default()
                        .Fatal("A language file handler instance has to be provided during the connection process!");
                    return (ConnectResultCode.UnknownError, null);
                }

                var connString = connectArguments.ToConnectionString();

                cancellationToken.ThrowIfCancellationRequested();

                // The connection object exists before the connect call so every failure branch
                // below has something to close, and so its ConnectionInfo can supply the cache key
                // once connected.
                connection = new BoilerConnection(apiClient, connectionId, connString, connectArguments.InitialRefreshInterval);

                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    connectResult = await apiClient.ConnectAsync(connectArguments, cancellationToken, progressEventHandler).ConfigureAwait(true);
                }
                catch (Exception x)
                {
                    Logger.Default().Error("Failed to establish connection.", x);
                    throw;
                }

                if (connectResult != ConnectResultCode.Success)
                {
                    await CloseAndDisposeConnectionAsync(connection, false).ConfigureAwait(false);

                    return (connectResult, null);
                }

                // Two live connections may not share a cache key. For example, if a registered
                // connection already has the same key as the new one, the new one is closed and
                // ConflictingCacheKey is returned.
                if (_ConnectionsMap.Any(x => x.Value.ConnectionInfo.CacheKey.Equals(connection.ConnectionInfo.CacheKey)))
                {
                    connectResult = ConnectResultCode.ConflictingCacheKey;

                    await CloseAndDisposeConnectionAsync(connection, false).ConfigureAwait(false);

                    return (connectResult, null);
                }

                cancellationToken.ThrowIfCancellationRequested();

                progressEventHandler?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.LoadLanguageFile));

                // A failed language load sets LanguageFileError, and the throw below sends control
                // to the general catch. That catch keeps LanguageFileError because the code is no
                // longer Success.
                if (!await LoadLanguageFileIfRequired(languageFileHandler, connection,
                    connectArguments.Language).ConfigureAwait(true))
                {
                    connectResult = ConnectResultCode.LanguageFileError;
                }

                if (connectResult != ConnectResultCode.Success)
                {
                    throw new Exception("Loading the language file failed!");
                }

                cancellationToken.ThrowIfCancellationRequested();

                progressEventHandler?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.FinalChecks));

                // Registration comes last, so the map only ever holds connections that got through
                // every earlier check. A duplicate id throws, which the general catch turns into
                // UnknownError.
                if (!_ConnectionsMap.TryAdd(connectionId, connection))
                {
                    throw new ArgumentException("A connection with the same ID already exists!");
                }
            }
            catch (TaskCanceledException)
            {
                await CloseAndDisposeConnectionAsync(connection, false).ConfigureAwait(false);

                connectResult = ConnectResultCode.Cancelled;
            }
            catch (OperationCanceledException)
            {
                await CloseAndDisposeConnectionAsync(connection, false).ConfigureAwait(false);

                connectResult = ConnectResultCode.Cancelled;
            }
            catch (Exception x)
            {
                Logger.Default().Error("An unexpected exception was thrown during connection establishment.", x);

                await CloseAndDisposeConnectionAsync(connection, false).ConfigureAwait(false);

                // An exception after a failed result keeps that specific code; only a previously
                // successful result is downgraded to UnknownError.
                if (connectResult == ConnectResultCode.Success)
                {
                    connectResult = ConnectResultCode.UnknownError;
                }
            }

            return (connectResult, connection);
        }

        /// <summary>
        /// Legacy controller types wrap the given adapter in the legacy ApiClient and throw if none
        /// was passed; Nxg uses RestApiClient and ignores the medium; any other type throws
        /// NotSupportedException.
        /// </summary>
        private static IApiClient InitializeApiClient(BoilerControllerType type, ICommunicationAdapter? medium = null)
        {
            switch (type)
            {
                case BoilerControllerType.Sps4000:
                case BoilerControllerType.Ltc3200:
                    if (medium == null)
                    {
                        throw new ArgumentNullException(nameof(medium), "Legacy connections require a communication medium (serial, ethernet)!");
                    }

                    return new ApiClient(medium, type);
                case BoilerControllerType.Nxg:
                    return new RestApiClient();
                default:
                    throw new NotSupportedException($"This controller type ({type}) is not supported yet.");
            }
        }

        /// <summary>
        /// Nxg controllers always fetch texts; others ask the handler whether the cached texts
        /// for this cache key and language are still needed.
        /// </summary>
        private static async Task<bool> LoadLanguageFileIfRequired(ILanguageFileHandler handler, IBoilerConnection connection,
            Language language)
        {
            // When the handler says no load is needed for this key and language, the method
            // returns true without making any request.
            var cacheKey = connection.ConnectionInfo.CacheKey;

            if (connection.ConnectionInfo.ControllerType == BoilerControllerType.Nxg ||
                handler.ShouldLoadLanguageFile(cacheKey, language))
            {
                // The load fails if the request is unsuccessful or if the handler rejects the
                // received texts; in either case one error is logged and false is returned.
                var response = await connection.GetLanguageFilesAsync(new GetLanguageFileRequest(language)).ConfigureAwait(true);
                
                var success = response.WasSuccessful;

                if (success)
                {
                    IReadOnlyDictionary<TextId, string> languageFile = response!.Texts;
                    success = handler.OnLanguageFileReceived(cacheKey, language, languageFile);
                }

                if (!success)
                {
                    Logger.Default()
                        .Error("Failed to load or set language file during connection establishment.");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Runs on the thread pool and always completes with true. In blocking mode the task
        /// finishes only after close and dispose are done. Otherwise close and dispose run in a
        /// detached task and this task finishes at once. Exceptions from close and dispose are
        /// logged, not rethrown.
        /// </summary>
        private static Task<bool> CloseAndDisposeConnectionAsync(IBoilerConnection? connection,
            bool doBlockingConnectionDisposal)
        {
            return Task.Run(async () =>
            {
                if (connection == null)
                {
                    return true;
                }

                void DisposeAction()
                {
                    try
                    {
                        connection.Dispose();
                    }
                    catch (Exception x)
                    {
                        Logger.Default().Error("An error occurred while trying to dispose the connection", x);
                    }
                }

                if (doBlockingConnectionDisposal)
                {
                    // If the connection does not implement IBoilerConnectionInternal, the cast
                    // yields null, the close step only logs a warning, and dispose still runs.
                    await CloseConnectionSafeAsync(connection as IBoilerConnectionInternal).ConfigureAwait(false);

                    DisposeAction();
                }
                else
                {
                    _ = Task.Run(async() =>
                    {
                        await CloseConnectionSafeAsync(connection as IBoilerConnectionInternal).ConfigureAwait(false);

                        DisposeAction();
                    });
                }

                return true;
            });
        }

        /// <summary>
        /// Returns null for a null or empty id and for any id that is not registered; it never
        /// throws.
        /// </summary>
        public IBoilerConnection? GetConnection(string connectionId)
        {
            if (string.IsNullOrEmpty(connectionId))
            {
                return null;
            }

            return !_ConnectionsMap.TryGetValue(connectionId, out var conn) ? null : conn;
        }

        private static async Task CloseConnectionSafeAsync(IBoilerConnectionInternal? connection)
        {
            if (connection == null)
            {
                Logger.Default().Warn("[CloseConnectionSafeAsync] Argument null");
                return;
            }
            try
            {
                await connection.CloseConnectionAsync().ConfigureAwait(false);
            }
            catch (Exception x)
            {
                Logger.Default().Error("An error occurred while trying to close the connection", x);
            }
        }

        /// <summary>
        /// The argument check runs inside Task.Run, so a bad id shows up as a faulted task rather
        /// than a synchronous throw. An unknown id completes with false.
        /// </summary>
        public Task<bool> CloseConnectionAsync(string connectionId, bool doBlockingConnectionDisposal)
        {
            return Task.Run(async () =>
            {
                if (string.IsNullOrEmpty(connectionId))
                {
                    throw new ArgumentException("Pass a valid connection ID!", nameof(connectionId));
                }

                if (!_ConnectionsMap.ContainsKey(connectionId))
                {
                    Logger.Default().Warn("Tried to remove connection that did not exist!");
                    return false; // Don't throw anything here. Consider the fact that the user 
                    // should've just checked 'AvailableConnections' and decided then
                    // not to use this function!
                }

                // If another caller removes the same id between the ContainsKey check and this
                // call, connection is null, the error is logged, and the close below does nothing
                // and returns true.
                if (!_ConnectionsMap.Remove(connectionId, out var connection))
                {
                    Logger.Default().Error("Failed to remove connection from internal dictionary");
                }

                return await CloseAndDisposeConnectionAsync(connection, doBlockingConnectionDisposal).ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Closes every id present at this moment in non-blocking mode. The returned task therefore
        /// completes once each entry is removed and its background close has started, not when the
        /// connections have finished closing.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_IsDisposed)
            {
                return;
            }

            _IsDisposed = true;

            // The keys are copied to a list first, so the removals made by CloseConnectionAsync do
            // not change the sequence being enumerated.
            var connections = _ConnectionsMap.Keys.ToList();

            await Task.WhenAll(connections.Select(connectionId => CloseConnectionAsync(connectionId, false)))
                .ConfigureAwait(false);
        }

        #endregion
    }
}
