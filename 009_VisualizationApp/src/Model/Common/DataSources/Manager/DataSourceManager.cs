/*
 * Keeps track of the application's data sources. A connection is opened through the connections
 * manager taken from the IoC container, a file is imported through a private import manager, and
 * each success is announced to every subscribed listener in turn. Closing lets the listeners veto
 * first unless forced. For a connection, listeners are notified before it closes; for an imported
 * file, the file is closed first and listeners are notified afterwards. Display names are created
 * lazily per source id and cached until the source closes. Renames of connections are also written
 * to the connection history.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Communication;
using Communication.Common.Caching;
using Communication.Common.Client;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Visualization.App.Model.Common.DataSources.Events;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Manager;
using Visualization.App.Model.History;

namespace Visualization.App.Model.Common.DataSources.Manager
{
    /// <summary>
    /// Live sources are the connections of the <see cref="IBoilerConnectionsManager"/>, imported
    /// sources those of the <see cref="IDataSourceImportManager"/>. Names of connections are kept
    /// in the connection history.
    /// </summary>
    internal class DataSourceManager : IDataSourceManager
    {
        private readonly ILog _Logger = Logging.Logger.Default();
        private readonly IDataSourceImportManager _ImportManager = new DataSourceImportManager();
        /// <summary>
        /// Kept in subscription order, which is the order RaiseAsync awaits them. Guarded by
        /// _ListenersLock.
        /// </summary>
        private readonly List<IDataSourceAsyncEventListener> _Listeners = new List<IDataSourceAsyncEventListener>();
        private readonly object _ListenersLock = new object();
        /// <summary>
        /// Filled lazily by GetSourceName and emptied per id on close, so a source reopened under
        /// the same id gets a freshly built name.
        /// </summary>
        private readonly ConcurrentDictionary<string, DataSourceName> _SourceNames = new ConcurrentDictionary<string, DataSourceName>();

        public event EventHandler<DataSourceManagerEventArgs> OnDataSourceRenamed;

        /// <summary>
        /// Looked up in the container on every access instead of being stored in a field.
        /// </summary>
        private static IBoilerConnectionsManager ConnectionsManager => SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();

        public void SubscribeToEvents(IDataSourceAsyncEventListener listener)
        {
            lock (_ListenersLock)
            {
                // Null and duplicate listeners are ignored, so each listener hears an event at
                // most once.
                if (listener != null && !_Listeners.Contains(listener))
                {
                    _Listeners.Add(listener);
                }
            }
        }

        public void UnsubscribeFromEvents(IDataSourceAsyncEventListener listener)
        {
            lock (_ListenersLock)
            {
                // Removing a listener that was never subscribed does nothing.
                _Listeners.Remove(listener);
            }
        }

        public async Task<ConnectResult> OpenConnectionAsync(ConnectArguments arguments, ILanguageFileHandler languageFileHandler, Func<IBoilerConnection, bool> onConnectionOpened,
            EventHandler<ConnectProgressEventArgs> progressEventHandler, CancellationToken cancellationToken)
        {
            var (resultCode, connection) = await ConnectionsManager.OpenConnectionAsync(arguments, languageFileHandler, cancellationToken, progressEventHandler).ConfigureAwait(false);
            // A Success code that comes without a connection is still treated as a failure.
            if (resultCode != ConnectResultCode.Success || connection == null)
            {
                // Maps that case to UnknownError, so a failed result never carries Success.
                return ConnectResult.FromError(resultCode == ConnectResultCode.Success ? ConnectResultCode.UnknownError : resultCode);
            }

            // A false from the callback is only logged. The connection stays open and is still
            // announced and returned as a success.
            if (onConnectionOpened != null && !onConnectionOpened(connection))
            {
                _Logger.Warn($"[{nameof(DataSourceManager)}] The opened connection {connection.ConnectionInfo.ConnectionId} was not fully registered.");
            }

            var info = new LiveDataSourceInfo(connection.ConnectionInfo.ConnectionId, connection.ConnectionInfo.ConnectedTimestamp);
            // The bool each listener returns is ignored here. All listeners are awaited before the
            // result is returned.
            await RaiseAsync(listener => listener.OnDataSourceAddedAsync(new DataSourceAddedEventArgs(info))).ConfigureAwait(false);
            return ConnectResult.FromSuccess(info);
        }

        public async Task<ImportResult> ImportFileAsync(string filePath, EventHandler<ProgressChangedEventArgs> progressEventHandler, CancellationToken cancellationToken)
        {
            var result = await _ImportManager.ImportFileAsync(filePath, progressEventHandler, cancellationToken).ConfigureAwait(false);
            // Listeners hear only of successful imports that carry source info. The import result
            // is returned unchanged either way.
            if (result.WasSuccessful && result.DataSourceInfo != null)
            {
                var info = result.DataSourceInfo;
                await RaiseAsync(listener => listener.OnDataSourceAddedAsync(new DataSourceAddedEventArgs(info))).ConfigureAwait(false);
            }

            return result;
        }

        public async Task<CloseResult> CloseDataSourceAsync(string sourceId, bool doForce = false, bool doBlockingConnectionDisposal = false)
        {
            // Open connections are checked before imported files, so an id present in both
            // resolves to the connection.
            var info = FindSourceInfo(sourceId);
            if (info == null)
            {
                // An unknown id fails with UnknownError and a KeyNotFoundException, and no event
                // is raised.
                return CloseResult.FromError(CloseResultCodeFlags.UnknownError, new KeyNotFoundException($"No data source with the id {sourceId}."));
            }

            if (!doForce)
            {
                // The same args instance goes to every listener, so a single veto cancels the
                // close even though later listeners still run.
                var request = new DataSourceRemoveRequestedEventArgs(info);
                await RaiseAsync(listener => listener.OnDataSourceRemoveRequestAsync(request)).ConfigureAwait(false);
                if (request.IsCanceled)
                {
                    // A veto returns Error with no exception, and the source and its cached name
                    // stay as they were.
                    return CloseResult.FromError(CloseResultCodeFlags.Error, null);
                }
            }

            var isConnection = info.SourceType == global::Common.DataSourceType.ConnectedBoiler;
            // Read before closing, while the connection can still be found. It is null for
            // imported files or when the connection is already gone.
            ConnectionCacheKey? cacheKey = isConnection ? ConnectionsManager.GetConnection(sourceId)?.ConnectionInfo.CacheKey : null;
            var removeArgs = new DataSourceRemoveEventArgs(info, cacheKey);

            CloseResult result;
            if (isConnection)
            {
                // Listeners hear of a connection's removal while it is still open.
                await RaiseAsync(listener => listener.OnDataSourceRemoveAsync(removeArgs)).ConfigureAwait(false);
                // A false from the connections manager becomes UnknownError, although the
                // listeners have already been told of the removal.
                result = await ConnectionsManager.CloseConnectionAsync(sourceId, doBlockingConnectionDisposal).ConfigureAwait(false)
                    ? CloseResult.FromSuccess()
                    : CloseResult.FromError(CloseResultCodeFlags.UnknownError, null);
            }
            else
            {
                // The import manager has the owning model close the file; the others hear of it afterwards.
                result = await _ImportManager.CloseFileAsync(sourceId, doForce).ConfigureAwait(false);
                // Listeners are notified even when CloseFileAsync reports an error.
                await RaiseAsync(listener => listener.OnDataSourceRemoveAsync(removeArgs)).ConfigureAwait(false);
            }

            // The cached name is dropped whatever the close result was. Only a veto or an unknown
            // id return before this point.
            _SourceNames.TryRemove(sourceId, out _);
            return result;
        }

        public IReadOnlyList<LiveDataSourceInfo> GetLiveDataSourceInfos()
        {
            // Infos are built fresh from the current connections, keyed by connection id.
            return ConnectionsManager.AvailableConnections
                .Select(x => new LiveDataSourceInfo(x.Key, x.Value.ConnectionInfo.ConnectedTimestamp))
                .ToList();
        }

        public IReadOnlyList<ImportedDataSourceInfo> GetImportedDataSourceInfos()
        {
            // OfType skips any source whose info is not an ImportedDataSourceInfo.
            return _ImportManager.AvailableDataSources.Values
                .Select(x => x.DataSourceInfo)
                .OfType<ImportedDataSourceInfo>()
                .ToList();
        }

        public DataSourceName GetSourceName(string sourceId)
        {
            // ConcurrentDictionary throws on a null key, hence the early return.
            if (sourceId == null)
            {
                return null;
            }

            if (_SourceNames.TryGetValue(sourceId, out var name))
            {
                return name;
            }

            // On a cache miss, any open source is looked up and named, not only sources that were
            // named before.
            var info = FindSourceInfo(sourceId);
            return info == null ? null : GetSourceName(info);
        }

        public DataSourceName GetSourceName(AbstractDataSourceInfo sourceInfo)
        {
            // Under contention GetOrAdd may run CreateSourceName more than once, but only one
            // result is stored and returned.
            return sourceInfo == null ? null : _SourceNames.GetOrAdd(sourceInfo.SourceId, _ => CreateSourceName(sourceInfo));
        }

        public void SetSourceName(AbstractDataSourceInfo sourceInfo, string name, bool isCustomName)
        {
            // Creates and caches the name if needed, so a rename works before any lookup; it
            // returns early only for a null info.
            var sourceName = GetSourceName(sourceInfo);
            if (sourceName == null)
            {
                return;
            }

            // With isCustomName false the given name is discarded and an empty custom name is
            // stored.
            sourceName.CustomName = isCustomName ? name : string.Empty;
            if (sourceInfo.SourceType == global::Common.DataSourceType.ConnectedBoiler)
            {
                // Only connections are written to the history, passing sourceName.Name as it reads
                // after the custom name was set.
                SimpleIoc.Default.GetInstance<IConnectionEntriesModel>().SetConnectionName(sourceInfo.SourceId, sourceName.Name, isCustomName);
            }

            // Raised synchronously on the caller's thread, for both kinds of source.
            OnDataSourceRenamed?.Invoke(this, new DataSourceManagerEventArgs(sourceInfo));
        }

        private AbstractDataSourceInfo FindSourceInfo(string sourceId)
        {
            var connection = ConnectionsManager.GetConnection(sourceId);
            if (connection != null)
            {
                // A new info object is built on every call, so infos from separate lookups are
                // different instances.
                return new LiveDataSourceInfo(sourceId, connection.ConnectionInfo.ConnectedTimestamp);
            }

            // Null when the id is neither an open connection nor an imported source.
            return _ImportManager.AvailableDataSources.TryGetValue(sourceId, out var imported) ? imported.DataSourceInfo : null;
        }

        /// <summary>
        /// An imported file is named after its file, a connection after its plant name or, without
        /// one, its address; a custom name from the connection history takes precedence.
        /// </summary>
        private DataSourceName CreateSourceName(AbstractDataSourceInfo sourceInfo)
        {
            var name = new DataSourceName(sourceInfo.SourceId);
            if (sourceInfo is ImportedDataSourceInfo imported)
            {
                // A null FilePath becomes an empty string, which yields an empty default name.
                name.DefaultName = Path.GetFileNameWithoutExtension(imported.FilePath ?? string.Empty);
                return name;
            }

            var connectionInfo = ConnectionsManager.GetConnection(sourceInfo.SourceId)?.ConnectionInfo;
            string plantName = null;
            // TryGet runs only when both the connection and its plant name exist; otherwise
            // plantName stays null.
            connectionInfo?.BoilerPlantName?.TryGet(out plantName);
            // Falls back from plant name to connection string to id. For example, a connection
            // that is no longer found gets its source id as default name.
            name.DefaultName = !string.IsNullOrWhiteSpace(plantName) ? plantName : connectionInfo?.ConnectionString ?? sourceInfo.SourceId;

            try
            {
                // The stored name is applied only when the history flags it as custom.
                var (storedName, isCustomName) = SimpleIoc.Default.GetInstance<IConnectionEntriesModel>().ResolveConnectionName(sourceInfo.SourceId);
                if (isCustomName)
                {
                    name.CustomName = storedName;
                }
            }
            catch (KeyNotFoundException)
            {
                // connections opened without a history entry keep their default name
            }

            return name;
        }

        /// <summary>
        /// The listeners are awaited one after another; a failing listener is logged and does not
        /// stop the others.
        /// </summary>
        private async Task RaiseAsync(Func<IDataSourceAsyncEventListener, Task> raise)
        {
            IDataSourceAsyncEventListener[] listeners;
            lock (_ListenersLock)
            {
                // The snapshot is taken under the lock, so listeners run without holding it and
                // changes made while raising do not affect this round.
                listeners = _Listeners.ToArray();
            }

            foreach (var listener in listeners)
            {
                try
                {
                    // Awaited one at a time, so a slow listener delays the later ones and the
                    // caller.
                    await raise(listener).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    // The exception is swallowed after logging, and the next listener still runs.
                    _Logger.Error($"[{nameof(DataSourceManager)}] Listener {listener.GetType().Name} failed.", e);
                }
            }
        }
    }
}
