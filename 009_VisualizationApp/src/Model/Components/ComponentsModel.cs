/*
 * Caches the component lists of each registered boiler connection and passes value-subscription
 * calls through to that connection's data service. Connections come from the
 * IBoilerConnectionsManager held in SimpleIoc, looked up by connection ID on every call. The cache
 * holds one slot per source and is filled by GetComponentsAsync on first use. It is cleared by
 * configuration-change events and by source removal. One lock guards the cache and a version
 * counter, so a fetch that finishes after an invalidation does not write its now stale result
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Caching;
using Communication.Common.Values.Service;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Logging;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Info;

namespace Visualization.App.Model.Components
{
    internal sealed class ComponentsModel : AbstractMultiSourceModel, IComponentsModel
    {
        #region Fields

        /// <summary>
        /// Its token goes into every components request, so cancelling it in Dispose aborts fetches
        /// still in flight; it is null after Dispose.
        /// </summary>
        private CancellationTokenSource _TokenSource;

        /// <summary>
        /// One slot per source ID, holding the normal and hardware lists separately; a null half
        /// means that half is not loaded yet.
        /// </summary>
        private readonly Dictionary<string, (IReadOnlyCollection<Component> Components,
            IReadOnlyCollection<Component> HardwareComponents)> _ComponentsCache;

        private readonly object _ComponentsCacheLock = new object();

        /// <summary>
        /// Raised on every invalidation or removal; a fetch records it before awaiting and stores
        /// its result only if it is unchanged afterwards.
        /// </summary>
        private int _CacheVersion;

        private readonly ILog _Logger = Logger.Default();

        #endregion Fields
        
        #region Constructors

        /// <summary>
        /// Runs after the base constructor, so AvailableSources is already readable here and each
        /// configured source gets an empty slot.
        /// </summary>
        public ComponentsModel()
        {
            _TokenSource = new CancellationTokenSource();
            _ComponentsCache = new Dictionary<string, (IReadOnlyCollection<Component>, IReadOnlyCollection<Component>)>(1);

            foreach (var availableSource in AvailableSources)
            {
                _ComponentsCache.Add(availableSource.SourceId, (null, null));
            }
        }

        #endregion Constructors

        #region Events

        public event Action OnComponentsReloaded;

        #endregion Events

        /// <summary>
        /// Cancels pending requests before releasing the token source, then empties the cache under
        /// the lock.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            if (_TokenSource != null)
            {
                if (!_TokenSource.IsCancellationRequested)
                {
                    _TokenSource.Cancel();
                }
                _TokenSource.Dispose();
                _TokenSource = null;
            }

            lock (_ComponentsCacheLock)
            {
                _ComponentsCache.Clear();
            }
        }

        /// <summary>
        /// Returns null on any error (bad ID, unregistered source, missing connection, failed
        /// response) and an empty array only when neither list was requested. The result
        /// concatenates the requested lists, normal components first.
        /// </summary>
        public async Task<IReadOnlyCollection<Component>> GetComponentsAsync(string connectionId, bool doIncludeComponents, bool doIncludeHardwareComponents)
        {
            if (string.IsNullOrEmpty(connectionId))
            {
                _Logger.Error($"[{GetType().Name}.GetComponentsAsync] Passed invalid connection ID!");
                return null;
            }

            if (!doIncludeComponents && !doIncludeHardwareComponents)
            {
                // Cannot query on anything.
                _Logger.Warn($"[{GetType().Name}.GetComponentsAsync] Did not request any components.");
                // An empty result rather than null, so callers can tell "nothing asked for" from a
                // failure.
                return Array.Empty<Component>();
            }

            // Check cache first
            int cacheVersion;
            lock (_ComponentsCacheLock)
            {
                // Captured inside the same lock as the cache read, so a later comparison detects
                // any invalidation that happened during the await.
                cacheVersion = _CacheVersion;
                if (!_ComponentsCache.ContainsKey(connectionId))
                {
                    _Logger.Error($"[{GetType().Name}.GetComponentsAsync] Source was not registered!");
                    return null;
                }

                var (cmps, hCmps) = _ComponentsCache[connectionId];
                var toRet = new List<Component>();
                // The cache counts as a hit when any requested half is loaded. If both halves are
                // requested and only one is present, only that half is returned, without a
                // request.
                var isCached = false;
                if (doIncludeComponents && cmps != null)
                {
                    toRet.AddRange(cmps);
                    isCached = true;
                }

                if (doIncludeHardwareComponents && hCmps != null)
                {
                    toRet.AddRange(hCmps);
                    isCached = true;
                }

                if (isCached)
                {
                    return toRet;
                }
            }

            // Cache empty. Request from controller
            var request = new GetComponentsRequest(_TokenSource.Token);
            var connectionManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            var connection = connectionManager.GetConnection(connectionId);
            if (null == connection)
            {
                _Logger.Error($"[{GetType().Name}.GetComponentsAsync] Connection was null! Cannot load components.");
                return null;
            }

            // ConfigureAwait(true) resumes on the captured context, so the code below runs on the
            // caller's context.
            var response = await connection.GetComponentsAsync(request).ConfigureAwait(true);
            // Cache response
            if (response.WasSuccessful)
            {
                lock (_ComponentsCacheLock)
                {
                    // Example: a fetch starts at version 3, a configuration change bumps the
                    // version to 4 during the await, and the result is returned but not cached.
                    // The ContainsKey check keeps a source removed meanwhile from being added
                    // again.
                    if (cacheVersion == _CacheVersion && _ComponentsCache.ContainsKey(connectionId))
                    {
                        _ComponentsCache[connectionId] = (response.Components, response.HardwareComponents);
                    }
                }

                // Return response
                var toRet = new List<Component>();
                if (doIncludeComponents && response.Components != null)
                {
                    toRet.AddRange(response.Components);
                }

                if (doIncludeHardwareComponents && response.HardwareComponents != null)
                {
                    toRet.AddRange(response.HardwareComponents);
                }
                return toRet;
            }

            // The response's status code is logged, nothing is cached, and the next call requests
            // again.
            _Logger.Error($"[{GetType().Name}.GetComponentsAsync] Failed to load components: {response.StatusCode}");
            return null;
        }

        /// <summary>
        /// Does nothing, apart from a log entry, if the source is not configured here or has no
        /// live connection.
        /// </summary>
        public void RegisterForValueChanges(string connectionId, IValueObserver observer)
        {
            if (AvailableSources.All(x => x.SourceId != connectionId))
            {
                _Logger.Error($"[{GetType().Name}.RegisterForValueChanges] Requested source is not configured in this model!");
                return;
            }
            var connectionManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            var connection = connectionManager.GetConnection(connectionId);
            if (null == connection)
            {
                _Logger.Error($"[{GetType().Name}.RegisterForValueChanges] Failed to fetch a connection with the given connection ID! Cannot register for value updates.");
                return;
            }

            connection.DataService.Register(observer, IValueDataService.NotifyMode.RequestedSamplingRate);
        }

        /// <summary>
        /// Has no source check, and a missing connection is silently ignored.
        /// </summary>
        public void UnregisterFromValueChanges(string connectionId, IValueObserver observer)
        {
            var connectionManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            var connection = connectionManager.GetConnection(connectionId);
            connection?.DataService.UnregisterObserver(observer);
        }

        public void UpdateValueSubscriptionAdd(string connectionId, IValueObserver observer, IReadOnlyCollection<string> valueIds)
        {
            if (AvailableSources.All(x => x.SourceId != connectionId))
            {
                _Logger.Error($"[{GetType().Name}.UpdateValueSubscriptionAdd] Requested source is not configured in this model!");
                return;
            }

            var connectionManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            var connection = connectionManager.GetConnection(connectionId);
            if (null == connection)
            {
                _Logger.Error($"[{GetType().Name}.UpdateValueSubscriptionAdd] Failed to fetch a connection with the given connection ID! Cannot register for value updates.");
                return;
            }

            connection.DataService.UpdateSubscriptionAdd(observer, valueIds);
        }

        public void UpdateValueSubscriptionRemove(string connectionId, IValueObserver observer, IReadOnlyCollection<string> valueIds)
        {
            if (AvailableSources.All(x => x.SourceId != connectionId))
            {
                _Logger.Error($"[{GetType().Name}.UpdateValueSubscriptionRemove] Requested source is not configured in this model!");
                return;
            }

            var connectionManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            var connection = connectionManager.GetConnection(connectionId);
            if (null == connection)
            {
                _Logger.Error($"[{GetType().Name}.UpdateValueSubscriptionRemove] Failed to fetch a connection with the given connection ID! Cannot register for value updates.");
                return;
            }

            connection.DataService.UpdateSubscriptionRemove(observer, valueIds);
        }

        /// <summary>
        /// Returns the default ConnectionCacheKey when the source is unknown or has no connection,
        /// so callers cannot tell these cases apart from the key alone.
        /// </summary>
        public ConnectionCacheKey GetCacheKey(string connectionId)
        {
            if (AvailableSources.All(x => x.SourceId != connectionId))
            {
                _Logger.Error($"[{GetType().Name}.GetCacheKey] Requested source is not configured in this model!");
                return default;
            }
            var connectionManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            var connection = connectionManager.GetConnection(connectionId);
            if (null == connection)
            {
                _Logger.Error($"[{GetType().Name}.GetCacheKey] Failed to fetch a connection with the given connection ID! Cannot register for value updates.");
                return default;
            }

            return connection.ConnectionInfo.CacheKey;
        }

        public void OnControllerConfigurationChanged(Communication.Common.Client.ConfigurationChangedEventArgs e)
        {
            // The event args record which handlers have already processed the change. If this type
            // is listed, the method returns without invalidating or raising OnComponentsReloaded.
            if (e.IsHandledBy(nameof(ComponentsModel)))
            {
                return; // Already updated cache somewhere.
            }

            lock (_ComponentsCacheLock)
            {
                if (_ComponentsCache.ContainsKey(e.ConnectionId))
                {
                    // Invalidate cache 
                    _ComponentsCache[e.ConnectionId] = (null, null);
                    // The bump makes fetches still in flight discard their results rather than
                    // write back data loaded before the change.
                    _CacheVersion++;
                }
            }

            e.SetHandledBy(nameof(ComponentsModel));
            // Raised outside the lock, even when the connection ID had no cache slot.
            OnComponentsReloaded?.Invoke();
        }

        protected override Task<bool> OnSourceAddedInternalAsync(AbstractDataSourceInfo sourceInfo)
        {
            lock (_ComponentsCacheLock)
            {
                // Dictionary.Add throws if the source ID already has a slot.
                _ComponentsCache.Add(sourceInfo.SourceId, (null, null));
            }

            return Task.FromResult(true);
        }

        protected override Task<bool> OnSourceRemoveInternalAsync(AbstractDataSourceInfo sourceInfo)
        {
            // Nothing to do here; the cache slot was already removed in
            // OnSourceRemoveRequestedAsync.
            return Task.FromResult(true);
        }

        protected override Task<bool> OnSourceRemoveRequestedAsync(AbstractDataSourceInfo sourceInfo)
        {
            lock (_ComponentsCacheLock)
            {
                _ComponentsCache.Remove(sourceInfo.SourceId);
                // Stops a fetch in flight for the removed source from reporting its result as
                // storable; its ContainsKey check would also fail.
                _CacheVersion++;
            }

            return Task.FromResult(true);
        }
    }
}
