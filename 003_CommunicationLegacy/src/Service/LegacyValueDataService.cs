/*
 * Keeps a cache of values read over the boiler connection and tells observers which values
 * changed. A timer callback sends one GetValuesRequest per tick, built from two lists: ids polled
 * on every tick, and non-polling ids that still need one fetch. A non-polling id leaves its list
 * once a reply carries its value. Subscription changes, a new set of available descriptors, a
 * disconnect or an explicit reload refill these lists and ask the timer to fire early. Initialize
 * must run before the interval setter, OnEnable or OnDisable, either through the public
 * constructor or after CreatePartialInitialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common.Timer;
using Common.Util;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Values;
using Communication.Common.Client;
using Communication.Common.Connection.Proxy;
using Communication.Common.Values;
using Communication.Common.Values.Service;
using Communication.Legacy.ProtocolImpl;
using Communication.Legacy.Util;
using JetBrains.Annotations;

namespace Communication.Legacy.Service
{
    /// <summary>
    /// ValueCache, ValueCacheLock, NotifyObservers and GetCurrentSubscribedValues are inherited
    /// from the base class, and this class overrides its OnEnable, OnDisable,
    /// OnSubscriptionsChanged and OnConnectionStatusChanged hooks.
    /// </summary>
    internal class LegacyValueDataService : AbstractValueDataServiceBase
    {
        private const HighResolutionTimerBase.Mode TIMER_ACCURACY = HighResolutionTimerBase.Mode.MostAccurate;
        private const string TIMER_THREAD_NAME = "LegacyValueDataService-Thread";

        /// <summary>
        /// Ids requested on every tick; this list is rebuilt from the current subscriptions or from
        /// the available descriptors and only holds ids for which IsPollingValue is true.
        /// </summary>
        private readonly List<string> _PollingRequestIds = new List<string>(0);
        /// <summary>
        /// Non-polling ids that still need one fetch; an id leaves this list only when a reply
        /// contains a value for it, so an unanswered id is requested again on the next tick.
        /// </summary>
        private readonly List<string> _NewSubscribedNonPollingIds = new List<string>(0);
        private readonly object _RequestIdsLock = new object();

        /// <summary>
        /// Descriptors last passed to UpdateAvailableValues; they are read only when the request
        /// lists are rebuilt for the subscribe-to-all mode.
        /// </summary>
        private readonly List<IValueDescriptor> _AvailableValues = new List<IValueDescriptor>();
        private readonly object _AvailableValuesLock = new object();

        [CanBeNull] private IConnectionProxy _ConnectionProxy;
        private TimeSpan _RequestInterval;
        [CanBeNull] private HighResolutionTimerAsync _RequestTimer;
        /// <summary>
        /// Cancelled first in Dispose, so a callback already awaiting a reply discards that reply
        /// instead of touching the cache.
        /// </summary>
        [NotNull] private readonly CancellationTokenSource _CancellationTokenSource;

        private bool _Initialized;
        private bool _IsDisposed;
        private bool _IsSubscribedToAll;

        /// <summary>
        /// Rejects a null proxy and a blank id, with an explicit connectionId taking precedence
        /// over the proxy's own ConnectionId; no timer exists yet, so Initialize still has to run.
        /// </summary>
        private LegacyValueDataService([NotNull] IConnectionProxy proxy, [CanBeNull] string connectionId = null)
        {
            if (proxy == null)
            {
                throw new ArgumentNullException(nameof(proxy));
            }

            string connId = connectionId ?? proxy.ConnectionId;
            if (string.IsNullOrWhiteSpace(connId))
            {
                throw new ArgumentException("Did not provide a valid connection ID!");
            }

            ConnectionId = connId;
            _ConnectionProxy = proxy;
            _CancellationTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Returns a service without a timer; until Initialize runs, OnEnable, OnDisable and any
        /// change of the interval throw, while UpdateAvailableValues and TriggerReload skip the
        /// timer through their null checks.
        /// </summary>
        [NotNull]
        public static LegacyValueDataService CreatePartialInitialized([NotNull] IConnectionProxy proxy)
        {
            return new LegacyValueDataService(proxy);
        }

        public LegacyValueDataService([NotNull] IConnectionProxy connectionProxy, TimeSpan interval, string connectionId) : this(connectionProxy, connectionId)
        {
            Initialize(interval);
        }

        public override TimeSpan RequestInterval
        {
            get
            {
                return _RequestInterval;
            }
            set
            {
                // Assigning the current value returns before the initialization check, so that
                // assignment never throws.
                if (value == _RequestInterval)
                {
                    return;
                }

                if (!_Initialized)
                {
                    throw new InvalidOperationException("Data service not initialized yet!");
                }

                _RequestInterval = value;
                // The timer takes milliseconds as a float, so an interval of 1.5 seconds becomes
                // 1500f.
                _RequestTimer.Interval = Convert.ToSingle(_RequestInterval.TotalMilliseconds);
            }
        }
        public override string ConnectionId { get; }

        public override void Dispose()
        {
            // A second call returns at once.
            if (_IsDisposed)
            {
                return;
            }

            _IsDisposed = true;

            // Cancelling before the timer is stopped makes an in-flight callback see
            // IsCancellationRequested after its await and return without updating the cache or
            // notifying.
            _CancellationTokenSource.Cancel();
            base.Dispose();

            //NOTE: Pause timer completely to ensure the timer callback doesn't fire anymore after timer has been disposed
            _RequestTimer?.UnsubscribeElapsed(TimerElapsedCallback);
            _RequestTimer?.Stop();
            _RequestTimer = null;
            _ConnectionProxy = null;

            _CancellationTokenSource.Dispose();
        }

        /// <summary>
        /// Creates and subscribes the timer but does not start it, since OnEnable does that; a
        /// second call throws, so a service built with the public constructor must not be
        /// initialized again.
        /// </summary>
        public void Initialize(TimeSpan interval)
        {
            if (_Initialized)
            {
                throw new InvalidOperationException("Service is already initialized!");
            }

            _RequestInterval = interval;
            _RequestTimer = new HighResolutionTimerAsync(Convert.ToSingle(_RequestInterval.TotalMilliseconds),
                                                         TIMER_ACCURACY, TIMER_THREAD_NAME);
            _RequestTimer.SubscribeElapsed(TimerElapsedCallback);

            _Initialized = true;
        }

        /// <summary>
        /// Merges values into the cache without notifying observers; for an id already cached an
        /// equal timestamp keeps the cached value, and ids not yet cached are added as given.
        /// </summary>
        public void SetInitialValueCache([NotNull] IEnumerable<IValue> initialCache)
        {
            lock (ValueCacheLock)
            {
                foreach (IValue value in initialCache)
                {
                    if (ValueCache.TryGetValue(value.Id, out IValue cacheValue))
                    {
                        //INFO: We only accept more recent values here! 
                        //      Cached value may be older than initial cache if it was updated after initial cache was calculated
                        if (cacheValue.Timestamp < value.Timestamp)
                        {
                            ValueCache[value.Id] = value;
                        }
                    }
                    else
                    {
                        ValueCache.Add(value.Id, value);
                    }
                }
            }
        }

        /// <summary>
        /// Sends one pushed value through the same comparison as a timer reply, so observers hear
        /// of it only if it differs from the cached value in more than its timestamp.
        /// </summary>
        public void OnValueUpdateReceived([NotNull] IValue updateValue)
        {
            if (updateValue == null)
            {
                throw new ArgumentNullException(nameof(updateValue));
            }

            IReadOnlyList<IValue> changedValues = GetChangesAndUpdateValueCaches(new List<IValue> {updateValue});
            if (changedValues.Count > 0)
            {
                NotifyObservers(changedValues);
            }
        }

        /// <summary>
        /// Replaces the descriptor list as a whole; in the subscribe-to-all mode the request lists
        /// are rebuilt, and the timer fires early only if that rebuild changed them.
        /// </summary>
        public void UpdateAvailableValues([NotNull] IReadOnlyList<IValueDescriptor> availableValues)
        {
            lock (_AvailableValuesLock)
            {
                _AvailableValues.Clear();
                _AvailableValues.AddRange(availableValues);
                _AvailableValues.TrimExcess();
            }

            if (_IsSubscribedToAll && UpdateRequestValueIdsForAllSubscribed())
            {
                _RequestTimer?.RequestRaiseTimerElapsedEarly();
            }
        }

        /// <summary>
        /// Once the cache is empty, every value in the next reply counts as new and is reported to
        /// observers, and the reload re-queues the subscribed non-polling ids.
        /// </summary>
        public void ClearCachesAndTriggerReload()
        {
            lock (ValueCacheLock)
            {
                ValueCache.Clear();
            }

            TriggerReload();
        }

        /// <summary>
        /// A blank id returns false with a null value and does not look at the cache.
        /// </summary>
        public bool TryGetCachedValue(string valueId, out IValue cachedValue)
        {
            if (string.IsNullOrWhiteSpace(valueId))
            {
                cachedValue = null;
                return false;
            }

            lock (ValueCache)
            {
                return ValueCache.TryGetValue(valueId, out cachedValue);
            }
        }

        /// <summary>
        /// Runs on each tick: it builds one request from both lists and awaits the proxy. The reply
        /// is dropped after disposal, on failure, or while the connection is down. Otherwise
        /// answered non-polling ids are removed, the cache is updated and observers are notified
        /// with the changed values, even when that list is empty.
        /// </summary>
        private async Task<IAsyncResult> TimerElapsedCallback(object sender, HighResolutionTimerElapsedEventArgs e)
        {
            // A tick that arrives after Stop does nothing.
            if (!_RequestTimer.IsRunning)
            {
                return Task.CompletedTask;
            }

            GetValuesRequest request = null;
            bool hasNonPollingValues = false;

            lock (_RequestIdsLock)
            {
                List<string> tempCombinedIds = null;

                // A copy is built so that the pending ids are sent without extending
                // _PollingRequestIds itself; for example, polling [a, b] and pending [h] give a
                // request for [a, b, h].
                if (_NewSubscribedNonPollingIds.Count > 0)
                {
                    tempCombinedIds = new List<string>(_PollingRequestIds);
                    tempCombinedIds.AddRange(_NewSubscribedNonPollingIds);
                    hasNonPollingValues = true;
                }
                else if (_PollingRequestIds.Count > 0)
                {
                    tempCombinedIds = _PollingRequestIds;
                }

                if (tempCombinedIds?.Count > 0)
                {
                    request = new GetValuesRequest(tempCombinedIds, _CancellationTokenSource.Token);
                }
            }

            // With nothing to request, or after disposal, no call is made.
            if (request == null || _CancellationTokenSource.IsCancellationRequested)
            {
                return Task.CompletedTask;
            }

            GetValuesResponse response = await _ConnectionProxy.GetValuesAsync(request).ConfigureAwait(false);

            if (_CancellationTokenSource.IsCancellationRequested || !response.WasSuccessful)
            {
                return Task.CompletedTask;
            }

            // Even a successful reply is ignored while the proxy reports Disconnected or Lost.
            ConnectionStatus connectionStatus = _ConnectionProxy.ConnectionStatus;
            if (connectionStatus == ConnectionStatus.Disconnected || connectionStatus == ConnectionStatus.Disconnected)
            {
                return Task.CompletedTask;
            }

            // Clear temporary new subscribed non-polling ids if they received values
            if (hasNonPollingValues)
            {
                lock (_RequestIdsLock)
                {
                    // Only ids that the reply contains, compared ordinally, are removed; in the
                    // example above, a reply holding a, b and h empties the pending list, so the
                    // next tick asks for [a, b] only.
                    _NewSubscribedNonPollingIds.RemoveAll(x => response.Values.Any(v => v.Id.Equals(x, StringComparison.Ordinal)));
                }
            }

            IReadOnlyList<IValue> changedValues = GetChangesAndUpdateValueCaches(response.Values);
            NotifyObservers(changedValues);

            return Task.FromResult(changedValues.Count);
        }

        protected override void OnEnable()
        {
            if (!_Initialized)
            {
                throw new InvalidOperationException("Data service not initialized yet!");
            }

            _RequestTimer.Start();
            // Fires the first request right away instead of after a full interval.
            _RequestTimer.RequestRaiseTimerElapsedEarly();
        }

        protected override void OnDisable()
        {
            if (!_Initialized)
            {
                throw new InvalidOperationException("Data service not initialized yet!");
            }

            _RequestTimer.Stop();
        }

        /// <summary>
        /// Any explicit subscription ends the subscribe-to-all mode. Ids that are new to both lists
        /// decide whether the timer fires early: a new polling id always does, a new non-polling id
        /// only if it is not yet cached. Example: polling [a] and current [a, b, h], with b polling
        /// and h uncached, give polling [a, b], pending [h] and an early tick.
        /// </summary>
        protected override void OnSubscriptionsChanged(IReadOnlyList<string> oldIdsOfInterest, IReadOnlyList<string> currentIdsOfInterest)
        {
            if (_IsSubscribedToAll)
            {
                _IsSubscribedToAll = false;
            }

            bool speedupTimer = false;
            List<string> newNonPollingValueIds = null;
            lock (_RequestIdsLock)
            {
                // Only interested on actual changes! Disregard removed or potentially added non-polling values 
                // since this is only meant to help speed up the current process
                var addedIds = currentIdsOfInterest.Except(_PollingRequestIds)
                                                   .Except(_NewSubscribedNonPollingIds).ToList();

                // addedIds has to be computed before this rebuild because it compares against the
                // old list; non-polling ids that were removed from the subscriptions stay pending.
                _PollingRequestIds.Clear();
                _PollingRequestIds.AddRange(currentIdsOfInterest.Where(IsPollingValue));

                foreach (string addValueId in addedIds)
                {
                    if (IsPollingValue(addValueId))
                    {
                        speedupTimer = true;
                    }
                    else
                    {
                        if (newNonPollingValueIds == null)
                        {
                            newNonPollingValueIds = new List<string> {addValueId};
                        }
                        else
                        {
                            newNonPollingValueIds.Add(addValueId);
                        }
                    }
                }
            }

            if (newNonPollingValueIds != null)
            {
                // Remove non-polling values who are already in the value cache since we already have their values
                lock (ValueCacheLock)
                {
                    // Walks backwards so that RemoveAt does not shift indices still to be visited.
                    for (int i = newNonPollingValueIds.Count - 1; i >= 0; i--)
                    {
                        string valueId = newNonPollingValueIds[i];
                        if (ValueCache.ContainsKey(valueId))
                        {
                            newNonPollingValueIds.RemoveAt(i);
                        }
                    }
                }

                // Add remaining non-polling values to the temporary new subscribe list
                if (newNonPollingValueIds.Count > 0)
                {
                    lock (_RequestIdsLock)
                    {
                        _NewSubscribedNonPollingIds.AddRange(newNonPollingValueIds);
                        speedupTimer = true;
                    }
                }
            }

            if (speedupTimer)
            {
                _RequestTimer.RequestRaiseTimerElapsedEarly();
            }
        }

        /// <summary>
        /// Rebuilds both request lists from the available descriptors and returns whether the
        /// request set changed. Each descriptor expands to its own id plus any referenced min and
        /// max ids, so descriptor x with only a min id m yields [x, m], and duplicates are dropped.
        /// </summary>
        private bool UpdateRequestValueIdsForAllSubscribed()
        {
            bool changed;

            // Delta includes dependent min/max values per value descriptor
            List<string> allDescriptorIds;
            lock (_AvailableValuesLock)
            {
                allDescriptorIds = _AvailableValues.SelectMany(x =>
                {
                    if (!x.HasReferencedMinValue && !x.HasReferencedMaxValue)
                    {
                        return x.Id.Yield();
                    }

                    x.GetReferencedMinMaxValueIds(out string minId, out string maxId);

                    // ReSharper disable once ConvertIfStatementToReturnStatement
                    if (minId == null && maxId == null)
                    {
                        return x.Id.Yield();
                    }
                    if (minId != null && maxId != null)
                    {
                        return new[] {x.Id, minId, maxId};
                    }
                    if (minId != null)
                    {
                        return new[] {x.Id, minId};
                    }

                    return new[] {x.Id, maxId};
                }).Distinct().ToList();
            }

            var polledIds = allDescriptorIds.Where(IsPollingValue).ToList();
            lock (_RequestIdsLock)
            {
                // SequenceEqual is order-sensitive, so the same ids in a different order also
                // count as a change.
                changed = !polledIds.SequenceEqual(_PollingRequestIds);
                _PollingRequestIds.Clear();
                _PollingRequestIds.AddRange(polledIds);
            }

            var staticIds = allDescriptorIds.Where(x => !IsPollingValue(x)).ToList();
            List<string> cachedValueIds;

            lock (ValueCacheLock)
            {
                cachedValueIds = (from cachedValue in ValueCache
                                  let valueId = cachedValue.Key
                                  where !IsPollingValue(valueId)
                                  select cachedValue.Key).ToList();
            }

            // Only non-polling ids without a cached value are queued, and the pending list is
            // replaced rather than extended.
            var notCachedIds = staticIds.Except(cachedValueIds).ToList();

            // Check if added non-polling ids changed the request list
            if (!changed)
            {
                changed = notCachedIds.Count > 0;
            }

            lock (_RequestIdsLock)
            {
                _NewSubscribedNonPollingIds.Clear();
                _NewSubscribedNonPollingIds.AddRange(notCachedIds);
            }

            return changed;
        }

        /// <summary>
        /// Stores every value, unchanged ones included, so the cache keeps the newest timestamp. It
        /// returns only values that were absent or that differ in more than their timestamp. An
        /// empty input returns a new empty list without taking the lock.
        /// </summary>
        private IReadOnlyList<IValue> GetChangesAndUpdateValueCaches(IReadOnlyList<IValue> values)
        {
            if (values.Count == 0)
            {
                return new List<IValue>(0);
            }

            var changedValues = new List<IValue>();

            lock (ValueCacheLock)
            {
                for (int j = 0; j < values.Count; j++)
                {
                    IValue value = values[j];
                    if (ValueCache.TryGetValue(value.Id, out IValue cacheValue))
                    {
                        if (!cacheValue.EqualsIgnoreTimestamp(value))
                        {
                            changedValues.Add(value);
                        }

                        ValueCache[value.Id] = value;
                    }
                    else
                    {
                        ValueCache.Add(value.Id, value);
                        changedValues.Add(value);
                    }
                }
            }

            return changedValues;
        }

        /// <summary>
        /// Decides whether an id is fetched on every tick. The two named status ids always are. Any
        /// other id gets a category from its display type, and only the Heatingtime and
        /// HeatingtimeList categories are fetched once instead of polled.
        /// </summary>
        private bool IsPollingValue(string valueId)
        {
            // Some values are always needed and have to be polled!
            if ("boiler_status".Equals(valueId, StringComparison.Ordinal) ||
                "boiler_plant_status".Equals(valueId, StringComparison.Ordinal))
            {
                return true;
            }

            UniqueIdUtil.FromUniqueId(valueId, out MenuEntryDisplayType displayType);
            var category = UniqueIdUtil.GetCategory(displayType);

            return category != ValueCategory.TimeSchedule && category != ValueCategory.TimeSchedule;
        }

        /// <summary>
        /// After disposal, or with a null argument, nothing happens; only a change to Disconnected
        /// triggers a reload, so values fetched only once get fetched again.
        /// </summary>
        protected override void OnConnectionStatusChanged(ConnectionStatusChangedEventArgs eventArgs)
        {
            if (_IsDisposed || eventArgs == null)
            {
                return;
            }

            if (eventArgs.Status != ConnectionStatus.Disconnected)
            {
                return;
            }

            TriggerReload();
        }

        /// <summary>
        /// Queues each subscribed non-polling id once, skipping ids already pending, and asks the
        /// timer to fire early; polling ids need no reload because every tick requests them, and
        /// the null check covers a service without a timer.
        /// </summary>
        private void TriggerReload()
        {
            IReadOnlyList<string> currentSubscribedValues = GetCurrentSubscribedValues();

            // Non-Polling only for explicit reload of values!
            var nonPollingValues = new List<string>(currentSubscribedValues.Count);
            nonPollingValues.AddRange(currentSubscribedValues.Where(x => !IsPollingValue(x)));

            // One or multiple unsubscribes and the same number of subscribes trigger multiple reloads if value id is used more than once --> Only send same request id once
            nonPollingValues = nonPollingValues.Distinct().ToList();

            lock (_RequestIdsLock)
            {
                var add = nonPollingValues.Where(x => !_NewSubscribedNonPollingIds.Contains(x));
                _NewSubscribedNonPollingIds.AddRange(add);
            }

            _RequestTimer?.RequestRaiseTimerElapsedEarly();
        }
    }
}
