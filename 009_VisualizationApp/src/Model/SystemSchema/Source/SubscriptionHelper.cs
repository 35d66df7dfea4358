/*
 * Counts how many subscribers want each value of each controller connection and passes those
 * subscriptions to that connection's value data service through one shared observer. The data
 * services are taken from all available connections at construction and are then kept in step by
 * the data-source add and remove events this class listens to. Counts outlive a connection, so
 * when a connection with the same cache key is added again, its counted values are registered and
 * subscribed in one batch. The data-services lock is never taken while the subscription lock is
 * held, and after Dispose the observer is null, so later calls only update counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Communication.Common.Caching;
using Communication.Common.Values;
using Communication.Common.Values.Service;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Logging;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Events;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.SystemSchema.Source;

namespace Visualization.App.Model.SystemSchema.Source
{
    /// <summary>
    /// Represents information about a subscription
    /// </summary>
    internal class SubscriptionHelperInfo
    {
        /// <summary>
        /// Gets the associated <see cref="ConnectionCacheKey"/>.
        /// </summary>
        public ConnectionCacheKey ConnectionCacheKey { get; }

        /// <summary>
        /// Gets the accociated value id.
        /// </summary>
        public string ValueId { get; }

        /// <summary>
        /// Gets or sets the subscriber counter.
        /// </summary>
        public int SubscribersCounter { get; set; }

        /// <summary>
        /// Creates a new instance of the <see cref="SubscriptionHelperInfo"/>.
        /// </summary>
        /// <param name="connectionCacheKey">The connection cache key.</param>
        /// <param name="valueId">The value ID.</param>
        public SubscriptionHelperInfo(ConnectionCacheKey connectionCacheKey, string valueId)
        {
            // The counter starts at zero here; callers set it to 1 when they create an entry and
            // change it afterwards.
            ConnectionCacheKey = connectionCacheKey;
            ValueId = valueId;
        }
    }

    /// <summary>
    /// Implements the counting and forwarding; it registers itself with the data-source manager on
    /// construction and unregisters in Dispose.
    /// </summary>
    internal class SubscriptionHelper : ISubscriptionHelper, IDataSourceAsyncEventListener, IDisposable
    {
        /// <summary>
        /// Reference counts per connection and value key; an entry is removed when its count drops
        /// to zero or when ClearSubscriptions runs.
        /// </summary>
        private readonly Dictionary<ConnectionAndValueKey, SubscriptionHelperInfo> _SubscriptionInfos;
        /// <summary>
        /// The current data service for each connection cache key; a value is forwarded to a
        /// service only while its key is present here.
        /// </summary>
        private readonly Dictionary<ConnectionCacheKey, IValueDataService> _ConnectionDataServices;
        private bool _IsDisposed;
        /// <summary>
        /// The one observer passed to every data service; Dispose sets it to null, after which all
        /// service calls are skipped.
        /// </summary>
        private IValueObserver _ValueUpdatesCallback;

        private readonly object _SubscriptionInfosLock = new object();
        private readonly object _ConnectionDataServicesLock = new object();

        private readonly ILog _Logger = Logger.Default();

        /// <inheritdoc />
        /// <param name="callback">The asynchronous callback.</param>
        public SubscriptionHelper(IValueObserver callback)
        {
            _ValueUpdatesCallback = callback ?? throw new ArgumentNullException(nameof(callback));
            _SubscriptionInfos = new Dictionary<ConnectionAndValueKey, SubscriptionHelperInfo>();
            _ConnectionDataServices = new Dictionary<ConnectionCacheKey, IValueDataService>();

            // Events are subscribed first and the map is then filled from the connections that
            // already exist, so both existing and later connections get an entry.
            SimpleIoc.Default.GetInstance<IDataSourceManager>().SubscribeToEvents(this);
            FillInitialDataServicesMap();
        }
       
        // Public API

        public void AddSubscription(ConnectionAndValueKey key)
        {
            lock (_SubscriptionInfosLock)
            {
                if (_SubscriptionInfos.TryGetValue(key, out var subscriptionHelperInfo))
                {
                    // Every call forwards the value id to the service, including repeats that only
                    // raise the count; a second AddSubscription of (K, a) makes the count 2 and
                    // sends a again.
                    subscriptionHelperInfo.SubscribersCounter++;
                }
                else
                {
                    _SubscriptionInfos[key] = new SubscriptionHelperInfo(key.CacheKey, key.ValueId)
                    {
                        SubscribersCounter = 1
                    };
                }
            }

            // The observer is read once into a local, so a Dispose running meanwhile cannot null
            // it between the check and the use.
            var callback = _ValueUpdatesCallback;
            if (callback == null)
            {
                return;
            }

            lock (_ConnectionDataServicesLock)
            {
                // Without a data service for this connection, only the count is kept; the value is
                // subscribed once the connection is added.
                if (_ConnectionDataServices.TryGetValue(key.CacheKey, out var dataService))
                {
                    dataService.UpdateSubscriptionAdd(callback, new[] { key.ValueId });
                }
            }
        }


        public void AddSubscriptionRange(IEnumerable<ConnectionAndValueKey> subscriptions)
        {
            // Groups the value ids by connection so each data service gets one call for all its
            // values; duplicates in the input count once each, so (K, a) given twice gives a count
            // of 2 and the list [a, a].
            var connectionAndValueIdsMap = new Dictionary<ConnectionCacheKey, List<string>>();

            lock (_SubscriptionInfosLock)
            {
                foreach (var key in subscriptions)
                {
                    // Set infos
                    if (_SubscriptionInfos.TryGetValue(key, out var subscriptionHelperInfo))
                    {
                        subscriptionHelperInfo.SubscribersCounter++;
                    }
                    else
                    {
                        _SubscriptionInfos[key] = new SubscriptionHelperInfo(key.CacheKey, key.ValueId)
                        {
                            SubscribersCounter = 1
                        };
                    }

                    // Collect grouped cacheKey->values 
                    if (connectionAndValueIdsMap.TryGetValue(key.CacheKey, out var valueList))
                    {
                        valueList.Add(key.ValueId);
                    }
                    else
                    {
                        connectionAndValueIdsMap[key.CacheKey] = new List<string> { key.ValueId };
                    }
                }
            }

            // An empty input ends here without taking the data-services lock.
            if (connectionAndValueIdsMap.Count == 0)
            {
                return;
            }

            lock (_ConnectionDataServicesLock)
            {
                foreach (var (cacheKey, valuesList) in connectionAndValueIdsMap)
                {
                    // Connections without a data service are skipped; their counts stay and are
                    // subscribed when the connection is added.
                    if (_ConnectionDataServices.TryGetValue(cacheKey, out var dataService))
                    {
                        var callback = _ValueUpdatesCallback;
                        if (callback == null)
                        {
                            return;
                        }

                        dataService.UpdateSubscriptionAdd(callback, valuesList);
                    }
                }
            }
        }

        public void RemoveSubscription(ConnectionAndValueKey key)
        {
            // Set when the key's count has reached zero and its entry has been removed.
            var key2Unregister = false;

            // cache key can be unregistered if connection id is gone in infos map
            var removeRegistration = false;

            lock (_SubscriptionInfosLock)
            {
                if (_SubscriptionInfos.TryGetValue(key, out var subscriptionHelperInfo))
                {
                    subscriptionHelperInfo.SubscribersCounter--;
                    key2Unregister = subscriptionHelperInfo.SubscribersCounter <= 0;
                    if (key2Unregister)
                    {
                        _SubscriptionInfos.Remove(key);
                        // When no remaining entry uses the same connection cache key, the observer
                        // is unregistered from that service as a whole instead of removing one
                        // value. For example, with counts (K, a)=1 and (K, b)=2, removing (K, a)
                        // removes only a, while removing (K, b) twice afterwards unregisters the
                        // observer.
                        removeRegistration = _SubscriptionInfos.Values.All(x => x.ConnectionCacheKey != key.CacheKey);
                    }
                }
            }

            // Unknown keys, and keys whose count is still above zero, change nothing on the
            // service.
            if (!key2Unregister)
            {
                return;
            }

            var callback = _ValueUpdatesCallback;

            if (callback == null)
            {
                return;
            }

            lock (_ConnectionDataServicesLock)
            {
                if (!_ConnectionDataServices.TryGetValue(key.CacheKey, out var dataService))
                {
                    return;
                }

                lock (_SubscriptionInfosLock)
                {
                    removeRegistration = _SubscriptionInfos.Values.All(x => x.ConnectionCacheKey != key.CacheKey);
                }

               
                if (removeRegistration)
                {
                    dataService.UnregisterObserver(callback);
                    return;
                }

                   
                dataService.UpdateSubscriptionRemove(callback, new[] { key.ValueId });
                
            }
        }

        /// <inheritdoc />
        public void ClearSubscriptions()
        {
            lock (_SubscriptionInfosLock)
            {
                // Counts are dropped even when the observer is already null, so nothing is
                // resubscribed when a connection is added later.
                _SubscriptionInfos.Clear();
            }

            var callback = _ValueUpdatesCallback;

            if (callback == null)
            {
                return;
            }

            lock (_ConnectionDataServicesLock)
            {
                // Every known data service unregisters the observer, whatever values were
                // subscribed on it.
                foreach (var dataService in _ConnectionDataServices.Values)
                {
                    dataService.UnregisterObserver(callback);
                }
            }
        }


       
        /// <summary>
        /// Called once from the constructor to take the data service of every existing connection;
        /// later connections arrive through OnDataSourceAddedAsync.
        /// </summary>
        private void FillInitialDataServicesMap()
        {
            var connectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();

            lock (_ConnectionDataServicesLock)
            {
                foreach (var connection in connectionsManager.AvailableConnections.Values)
                {
                    var connKey = connection.ConnectionInfo.CacheKey;
                    var dataservice = connection.DataService;
                    _ConnectionDataServices[connKey] = dataservice;
                }
            }
        }

        private void InitialSubscribeValuesForCacheKey(ConnectionCacheKey connKey, IValueDataService dataService)
        {
            List<string> valuesIdsList;
            lock (_SubscriptionInfosLock)
            {
                // The matching value ids are copied under the lock, so the service calls below run
                // without holding it.
                valuesIdsList = _SubscriptionInfos.Values
                    .Where(x => x.ConnectionCacheKey == connKey)
                    .Select(x => x.ValueId)
                    .ToList();
            }

            // A connection with no counted values is neither registered nor subscribed.
            if (valuesIdsList.Count == 0)
            {
                return;
            }

            // The observer is registered for connection-change notifications before the value
            // subscriptions are added in one batch.
            dataService.Register(_ValueUpdatesCallback, IValueDataService.NotifyMode.OnChangesOnly);
            dataService.UpdateSubscriptionAdd(_ValueUpdatesCallback, valuesIdsList);
        }

        // Events

        /// <inheritdoc />
        public Task<bool> OnDataSourceAddedAsync(DataSourceAddedEventArgs eventArgs)
        {
            // Only connection sources have a data service; other sources are acknowledged with
            // true and ignored.
            if (!eventArgs.IsConnection)
            {
                return Task.FromResult(true);
            }

            string sourceId = eventArgs.SourceInfo.SourceId;
            var connManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            var conn = connManager.GetConnection(sourceId);

            // A missing connection is logged and acknowledged, and the map is left unchanged.
            if (conn == null)
            {
                _Logger.Warn($"[{nameof(SubscriptionHelper)}.{nameof(OnDataSourceAddedAsync)}] Connection was null.");
                return Task.FromResult(true);
            }

            var connKey = conn.ConnectionInfo.CacheKey;
            var dataService = conn.DataService;

            lock (_ConnectionDataServicesLock)
            {
                // An existing entry for the same cache key is replaced by the new connection's
                // service.
                _ConnectionDataServices[connKey] = dataService;
            }

            // Values counted while this connection was absent are subscribed now.
            InitialSubscribeValuesForCacheKey(connKey, dataService);

            return Task.FromResult(true);
        }

        /// <inheritdoc />
        public Task OnDataSourceRemoveRequestAsync(DataSourceRemoveRequestedEventArgs eventArgs)
        {
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task OnDataSourceRemoveAsync(DataSourceRemoveEventArgs eventArgs)
        {
            if (!eventArgs.IsConnection)
            {
                return Task.FromResult(true);
            }

            string sourceId = eventArgs.SourceInfo.SourceId;
            var connManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            var conn = connManager.GetConnection(sourceId);

            if (conn == null)
            {
                _Logger.Warn($"[{nameof(SubscriptionHelper)}.{nameof(OnDataSourceRemoveAsync)}] Connection was null.");
                return Task.FromResult(true);
            }

            var dataService = conn.DataService;

            // The observer is unregistered from the service before the entry leaves the map, while
            // the counts in _SubscriptionInfos stay for a later add of the same cache key.
            dataService.UnregisterObserver(_ValueUpdatesCallback);

            var connKey = conn.ConnectionInfo.CacheKey;
            lock (_ConnectionDataServicesLock)
            {
                _ConnectionDataServices.Remove(connKey);
            }

            return Task.FromResult(true);
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Repeat calls return at once, so events are unsubscribed and observers unregistered
            // only once.
            if (_IsDisposed)
            {
                return;
            }

            _IsDisposed = true;

            SimpleIoc.Default.GetInstance<IDataSourceManager>().UnsubscribeFromEvents(this);
            // ClearSubscriptions runs while the observer is still set, so it can unregister it
            // from every service; the observer is cleared only afterwards.
            ClearSubscriptions();
            _ValueUpdatesCallback = null;
        }
    }
}
