/*
 * Keeps a lock-guarded list of data sources for a derived model and keeps that list in step with
 * the data source manager. Construction seeds the list with the live connections the connections
 * manager already holds, then registers this object as an event listener. After that, added
 * connections, removal requests and removals arrive through the listener interface and are
 * forwarded to abstract hooks in the derived class. Imported sources enter only through
 * ImportedSourceAddedAsync. The public events fire after the list has been updated, and Dispose
 * unsubscribes and clears the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Visualization.App.Model.Common.DataSources.Events;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;

#nullable enable

namespace Visualization.App.Model.Common.DataSources
{
    /// <summary>
    /// An abstract class to help organize all kinds of types exposing multiple sources (i.e. wnd
    /// file(s) or live connection(s)).
    /// </summary>
    internal abstract class AbstractMultiSourceModel : IAbstractMultiSourceModel, IDataSourceAsyncEventListener, IDisposable
    {
        /// <summary>
        /// Every read and write of _Sources goes through this lock, because listener callbacks and
        /// the code after each ConfigureAwait(false) can run on other threads.
        /// </summary>
        private readonly object _SourcesLock = new object();

        private readonly List<AbstractDataSourceInfo> _Sources;
        private readonly ILog _Logger;

        protected AbstractMultiSourceModel()
        {
            _Logger = Logging.Logger.Default();
            _Sources = new List<AbstractDataSourceInfo>();

            // Seeding runs before subscribing, so existing connections are listed before any event
            // can arrive. Seeded sources never pass through OnSourceAddedInternalAsync.
            Initialize();
            SubscribeDataSourceManagerEvents();
        }

        #region Implementation of IAbstractMultiSourceModel

        public IReadOnlyList<AbstractDataSourceInfo> AvailableSources
        {
            get
            {
                lock (_SourcesLock)
                {
                    // A copy is taken under the lock, so the returned object is a snapshot and
                    // later adds and removes are not visible through it.
                    return _Sources.ToList().AsReadOnly();
                }
            }
        }

        public event EventHandler<DataSourceAddedEventArgs>? OnDataSourceAdded;

        public event EventHandler<DataSourceRemoveEventArgs>? OnDataSourceRemove;

        /// <summary>
        /// The source is listed before the derived hook runs, and it is not taken out of the list
        /// here when the hook returns false; only the event and the return value depend on the
        /// result.
        /// </summary>
        protected async Task<bool> ImportedSourceAddedAsync(AbstractDataSourceInfo sourceInfo)
        {
            lock (_SourcesLock)
            {
                _Sources.Add(sourceInfo);
            }

            bool wasSuccessfullyImported = await OnSourceAddedInternalAsync(sourceInfo)
                .ConfigureAwait(false);
            if (wasSuccessfullyImported)
            {
                var dataSourceAddedEventArgs = new DataSourceAddedEventArgs(sourceInfo);
                OnDataSourceAdded?.Invoke(this, dataSourceAddedEventArgs);
            }

            return wasSuccessfullyImported;
        }

        /// <summary>
        /// The derived class sets up its own state for the source and reports success; the result
        /// decides whether OnDataSourceAdded fires.
        /// </summary>
        protected abstract Task<bool> OnSourceAddedInternalAsync(AbstractDataSourceInfo sourceInfo);

        #endregion

        /// <summary>
        /// Called from the constructor before this object is subscribed, so no lock is taken. Each
        /// entry uses the dictionary key as the id and the connection's connected timestamp.
        /// </summary>
        private void Initialize()
        {
            // Gather all currently available connections. It is possible to add additional
            // connections once the application is already in progress. Afterwards the connection
            // manager will notify us about the newly added connection.
            var connectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            foreach ((string id, var connection) in connectionsManager.AvailableConnections)
            {
                _Sources.Add(new LiveDataSourceInfo(id, connection.ConnectionInfo.ConnectedTimestamp));
            }
        }

        private void SubscribeDataSourceManagerEvents()
        {
            var dataSourceManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();
            dataSourceManager.SubscribeToEvents(this);
        }

        private void UnsubscribeDataSourceManagerEvents()
        {
            var dataSourceManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();
            dataSourceManager.UnsubscribeFromEvents(this);
        }

        /// <summary>
        /// Both the duplicate check and the add happen inside one lock, so two concurrent events
        /// for the same id cannot both insert it. A duplicate id is logged and returns false
        /// without calling the hook. The new info takes its id from the connection's own
        /// ConnectionId.
        /// </summary>
        private async Task<bool> OnConnectionAddInternalAsync(DataSourceAddedEventArgs args)
        {
            var connId = args.SourceInfo.SourceId;

            AbstractDataSourceInfo? info;

            lock (_SourcesLock)
            {
                info = _Sources.FirstOrDefault(x => x.SourceId.Equals(connId, StringComparison.Ordinal));
                if (info == null)
                {
                    var connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>()
                        .GetConnection(connId);
                    info = new LiveDataSourceInfo(connection.ConnectionInfo.ConnectionId, connection.ConnectionInfo.ConnectedTimestamp);
                    _Sources.Add(info);
                }
                else
                {
                    _Logger.Error("A source with this id already exists! ID: " + connId);
                    return false;
                }
            }

            // The hook runs outside the lock because it is awaited, and a lock statement cannot
            // contain an await.
            bool wasSuccessfullyImported = await OnSourceAddedInternalAsync(info)
                .ConfigureAwait(false);
            if (wasSuccessfullyImported)
            {
                _Logger.Debug($"Source added: {info} ({GetType().Name})");

                var dataSourceAddedEventArgs = new DataSourceAddedEventArgs(info);
                OnDataSourceAdded?.Invoke(this, dataSourceAddedEventArgs);

                return true;
            }

            // On failure the newly created entry stays in the list, and no event is raised.
            _Logger.Error($"Failed to initialize source {info} ({GetType().Name})");
            return false;
        }

        /// <summary>
        /// Handles the veto step before a removal. Ids this model does not hold are approved with
        /// true. If the derived hook refuses, IsCanceled is set on the shared args, which is the
        /// only way the refusal reaches the caller, because the interface method returns a plain
        /// Task.
        /// </summary>
        private async Task<bool> OnDataSourceRemoveRequestedInternalAsync(DataSourceRemoveRequestedEventArgs args)
        {
            AbstractDataSourceInfo? rastFileInfo;

            lock (_SourcesLock)
            {
                rastFileInfo = _Sources.FirstOrDefault(check => check.SourceId.Equals(args.SourceInfo.SourceId, StringComparison.Ordinal));
            }

            if (rastFileInfo == null)
            {
                // This rastbuch file is not known to us or not required to check for removal.
                return true;
            }

            bool wasSuccessful = await OnSourceRemoveRequestedAsync(rastFileInfo)
                .ConfigureAwait(false);
            if (wasSuccessful == false)
            {
                _Logger.Info("Removal not possible in the current state. Aborting the removal. ID: " + args.SourceInfo.SourceId);

                args.IsCanceled = true;
            }

            return wasSuccessful;
        }

        /// <summary>
        /// Removal runs in this order: look up the entry, take it out of the list, raise
        /// OnDataSourceRemove, then call the derived hook. An unknown id counts as already removed
        /// and returns true.
        /// </summary>
        private async Task<bool> OnDataSourceRemoveInternalAsync(DataSourceRemoveEventArgs args)
        {
            var sourceId = args.SourceInfo.SourceId;

            AbstractDataSourceInfo? sourceInfo;

            lock (_SourcesLock)
            {
                sourceInfo = _Sources.FirstOrDefault(check => check.SourceId.Equals(sourceId, StringComparison.Ordinal));
                if (sourceInfo == null)
                {
                    _Logger.Debug("A source with this id does not exist! ID: " + sourceId);
                    return true;
                }
            }

            lock (_SourcesLock)
            {
                // The lock was released after the lookup, so the entry is checked again before
                // removing it, in case another removal took it out in between.
                if (_Sources.Contains(sourceInfo))
                {
                    if (!_Sources.Remove(sourceInfo))
                    {
                        _Logger.Error($"Failed to remove source from lookup table: {sourceInfo}");
                    }
                }
            }

            // Subscribers are notified before the derived hook runs, so they see the source gone
            // from the list even if the hook later fails.
            OnDataSourceRemove?.Invoke(this, args);

            bool wasSuccessfullyRemoved = await OnSourceRemoveInternalAsync(sourceInfo)
                .ConfigureAwait(false);
            if (wasSuccessfullyRemoved == false)
            {
                lock (_SourcesLock)
                {
                    if (_Sources.Contains(sourceInfo) == false)
                    {
                        // A failed removal puts the entry back at the end of the list, so its
                        // position changes. OnDataSourceRemove has already fired at this point and
                        // is not reversed. The Contains check prevents a second copy if the entry
                        // was re-added meanwhile.
                        _Sources.Add(sourceInfo);
                    }
                }

                _Logger.Warn($"Failed to remove source: {sourceInfo}");
            }

            return wasSuccessfullyRemoved;
        }

        protected abstract Task<bool> OnSourceRemoveInternalAsync(AbstractDataSourceInfo sourceInfo);

        protected abstract Task<bool> OnSourceRemoveRequestedAsync(AbstractDataSourceInfo sourceInfo);

        /// <summary>
        /// An override that does not call this base method leaves the model subscribed to the data
        /// source manager.
        /// </summary>
        public virtual void Dispose()
        {
            UnsubscribeDataSourceManagerEvents();

            lock (_SourcesLock)
            {
                _Sources.Clear();
            }
        }

        #region Implementation of IDataSourceAsyncEventListener

        /// <summary>
        /// Only connection events are handled here. Other sources reach the list through
        /// ImportedSourceAddedAsync, so other events return true without changing anything.
        /// </summary>
        Task<bool> IDataSourceAsyncEventListener.OnDataSourceAddedAsync(DataSourceAddedEventArgs eventArgs)
        {
            if (eventArgs.IsConnection == false)
            {
                return Task.FromResult(true);
            }

            return OnConnectionAddInternalAsync(eventArgs);
        }

        Task IDataSourceAsyncEventListener.OnDataSourceRemoveRequestAsync(DataSourceRemoveRequestedEventArgs eventArgs)
        {
            // The boolean result is dropped by the interface signature; the outcome travels
            // through the IsCanceled flag on the args.
            return OnDataSourceRemoveRequestedInternalAsync(eventArgs);
        }

        Task IDataSourceAsyncEventListener.OnDataSourceRemoveAsync(DataSourceRemoveEventArgs eventArgs)
        {
            return OnDataSourceRemoveInternalAsync(eventArgs);
        }

        #endregion
    }
}
