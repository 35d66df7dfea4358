/*
 * Base for value data services: it tracks observers and the value ids each wants, and merges those
 * ids into one distinct list. The derived service learns of that list through OnEnable,
 * OnSubscriptionsChanged and OnDisable. Derived services push values through the protected
 * NotifyObservers, which gives each observer only its own ids. ValueCache, which only derived code
 * adds to, supplies the first values to a new subscription. The last connection status is replayed
 * to later registrants, and a disconnect empties the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Communication.Common.Client;
using log4net;
using Logging;

namespace Communication.Common.Values.Service
{
    internal abstract class AbstractValueDataServiceBase : IValueDataService
    {
        /// <summary>
        /// Distinct union of all subscriptions' ids, replaced only by RebuildValuesOfInterestList
        /// and guarded by _SubscribedValueIdsLock.
        /// </summary>
        private readonly List<string> _SubscribedValueIds = new List<string>();
        private readonly object _SubscribedValueIdsLock = new object();
        private readonly List<ValueDataServiceSubscription> _Subscriptions = new List<ValueDataServiceSubscription>();
        private readonly object _SubscriptionsLock = new object();
        protected readonly ILog Logger = Logging.Logger.Default();
        protected readonly object ValueCacheLock = new object();
        /// <summary>
        /// Tracks whether OnEnable has run without a later OnDisable; read and written only inside
        /// RebuildValuesOfInterestList under both locks.
        /// </summary>
        private bool _IsEnabled;

        /// <summary>
        /// Null until the first status notification; Register replays it to each observer.
        /// </summary>
        private ConnectionStatusChangedEventArgs? _LastConnectionStatusChangedEventArgs;
        protected readonly Dictionary<string, IValue> ValueCache;

        protected AbstractValueDataServiceBase()
        {
            ValueCache = new Dictionary<string, IValue>();
        }


        public abstract TimeSpan RequestInterval { get; set; }

        public IReadOnlyList<string> CurrentSubscribedValueIds
        {
            get
            {
                lock (_SubscribedValueIdsLock)
                {
                    // A copy is returned so callers can enumerate it after the lock is released.
                    return _SubscribedValueIds.ToList();
                }
            }
        }

        public abstract string ConnectionId { get; }


        /// <summary>
        /// Re-registering keeps the observer's ids and only updates its mode. No rebuild runs,
        /// since a new subscription starts with no ids. The stored status is replayed on every
        /// call, even for an already registered observer.
        /// </summary>
        public void Register(IValueObserver observer, IValueDataService.NotifyMode mode)
        {
            if (observer is null) throw new ArgumentNullException(nameof(observer));

            lock (_SubscriptionsLock)
            {
                var currentSubscription = _Subscriptions.FirstOrDefault(x => x.Observer == observer);
                if (currentSubscription is null)
                {
                    currentSubscription = new ValueDataServiceSubscription(observer, mode);
                    _Subscriptions.Add(currentSubscription);
                }
                else if (currentSubscription.NotifyMode != mode)
                {
                    Logger.Warn($"The observer is already subscribed! Updating notification mode to {mode}");
                    currentSubscription.NotifyMode = mode;
                }
                else
                {
                    Logger.Debug($"The observer is already subscribed with the same mode: {mode}.");
                }
            }

            if (_LastConnectionStatusChangedEventArgs is {})
            {
                observer.OnConnectionStatusChanged(this, _LastConnectionStatusChangedEventArgs);
            }
        }

        /// <summary>
        ///     Unregisters a subscriber
        /// </summary>
        /// <param name="observer">The subscriber, which wants to stop receiving updates.</param>
        public void UnregisterObserver(IValueObserver observer)
        {
            if (observer is null) throw new ArgumentNullException(nameof(observer));

            lock (_SubscriptionsLock)
            {
                var item = _Subscriptions.FirstOrDefault(x => x.Observer == observer);
                if (item is null) return;
                _Subscriptions.Remove(item);
            }

            // Rebuild takes the locks itself; dropping this observer's ids may trigger
            // OnSubscriptionsChanged or OnDisable.
            RebuildValuesOfInterestList();
        }

        /// <summary>
        ///     Notifies the observer.
        /// </summary>
        public void UpdateSubscriptionAdd(IValueObserver observer, IReadOnlyCollection<string> valueIds)
        {
            IValueDataService.NotifyMode notifyMode;
            lock (_SubscriptionsLock)
            {
                // Calling Register while holding the lock works because C# locks are reentrant on
                // the same thread; an unknown observer gets OnChangesOnly mode.
                if (_Subscriptions.All(x => x.Observer != observer))
                {
                    Register(observer, IValueDataService.NotifyMode.OnChangesOnly);
                }

                var subscription = _Subscriptions.First(x => x.Observer == observer);
                subscription.AddIds(valueIds);
                notifyMode = subscription.NotifyMode;
            }

            // Cached values go out before the rebuild, so the observer has them before the derived
            // service hears of the new ids. For example, ids {A,B} with only A cached gives one
            // event holding A.
            if (valueIds.Any())
            {
                InitialNotify(observer, valueIds, notifyMode);
            }

            RebuildValuesOfInterestList();
        }

        public void UpdateSubscriptionRemove(IValueObserver observer, IReadOnlyCollection<string> valueIds)
        {
            lock (_SubscriptionsLock)
            {
                var subscription = _Subscriptions.FirstOrDefault(x => x.Observer == observer);
                // An unknown observer is ignored without a rebuild; removing all ids leaves the
                // observer registered with an empty list.
                if (subscription is null) return;

                subscription.RemoveIds(valueIds);
            }

            RebuildValuesOfInterestList();
        }

        public void NotifyObservers(ConnectionStatusChangedEventArgs connectionStatusChangedEvent)
        {
            // Stored first, so observers that register afterward receive this status too.
            _LastConnectionStatusChangedEventArgs = connectionStatusChangedEvent;
            // Emptying the cache on disconnect keeps InitialNotify from sending values from the
            // old connection.
            if (connectionStatusChangedEvent.Status == Communication.Common.Client.ConnectionStatus.Disconnected)
            {
                lock (ValueCacheLock)
                {
                    ValueCache.Clear();
                }
            }

            if (_LastConnectionStatusChangedEventArgs is {})
            {
                List<IValueObserver> observersLocal;
                lock (_SubscriptionsLock)
                {
                    // Observers are copied under the lock and called outside it, so a callback may
                    // register or unregister.
                    observersLocal = _Subscriptions.Select(x => x.Observer).ToList();
                }

                observersLocal.ForEach(x => x.OnConnectionStatusChanged(this, connectionStatusChangedEvent));
                // The derived hook runs only after every observer has been told.
                OnConnectionStatusChanged(_LastConnectionStatusChangedEventArgs);
            }
        }

        public void ClearCache()
        {
            lock (ValueCacheLock)
            {
                ValueCache?.Clear();
            }
        }

        /// <summary>
        /// Each collection is cleared under its own lock, one at a time, so no two locks are held
        /// together.
        /// </summary>
        public virtual void Dispose()
        {
            lock (_SubscribedValueIdsLock)
            {
                _SubscribedValueIds.Clear();
            }

            lock (_SubscriptionsLock)
            {
                _Subscriptions.Clear();
            }

            lock (ValueCacheLock)
            {
                ValueCache.Clear();
            }
        }

        /// <summary>
        /// Locks are always taken subscriptions first, then subscribed ids; other code must keep
        /// this order to avoid deadlock. The enabled flag is checked and set under both locks, but
        /// the hooks run outside them: a derived service may wait in OnDisable for a poll whose
        /// notifications take the subscriptions lock.
        /// </summary>
        private void RebuildValuesOfInterestList()
        {
            List<string>? idsChanged = null;
            List<string> oldSubscribedIds;
            bool enable;
            bool disable;
            lock (_SubscriptionsLock)
            {
                lock (_SubscribedValueIdsLock)
                {
                    // The old list is copied so it can be compared and passed to
                    // OnSubscriptionsChanged.
                    oldSubscribedIds = _SubscribedValueIds.ToList();
                    _SubscribedValueIds.Clear();
                    var newSubscriptions = new List<string>();
                    foreach (var subscription in _Subscriptions)
                    {
                        newSubscriptions.AddRange(subscription.SubscribedIds);
                    }

                    // Distinct keeps first-occurrence order, so subscriptions [A,B] and [B,C] give
                    // [A,B,C].
                    _SubscribedValueIds.AddRange(newSubscriptions.Distinct());
                    _SubscribedValueIds.TrimExcess();

                    // SequenceEqual is order-sensitive, so the same ids in a new order, e.g. [B,A]
                    // after [A,B], count as a change.
                    if (!oldSubscribedIds.SequenceEqual(_SubscribedValueIds))
                    {
                        idsChanged = _SubscribedValueIds.ToList();
                    }

                    // True when the current list of subscribed ids is non-empty, whether or not it
                    // changed.
                    var hasSubscribedIds = _SubscribedValueIds.Count != 0;
                    // Enable and disable fire only on transitions between empty and non-empty;
                    // going from [A] to [A,B] calls only OnSubscriptionsChanged.
                    enable = hasSubscribedIds && !_IsEnabled;
                    disable = !hasSubscribedIds && _IsEnabled;
                    _IsEnabled = hasSubscribedIds;
                }
            }

            // On the first ids OnEnable runs before OnSubscriptionsChanged. On the last removal,
            // OnSubscriptionsChanged receives an empty list before OnDisable runs.
            if (enable)
            {
                Logger.Debug("Enabling value data service...");
                OnEnable();
            }

            if (idsChanged != null)
            {
                OnSubscriptionsChanged(oldSubscribedIds, idsChanged);
            }

            if (disable)
            {
                Logger.Debug("Disabling value data service...");
                OnDisable();
            }
        }

        private void InitialNotify(IValueObserver observer, IReadOnlyCollection<string> valueIds, IValueDataService.NotifyMode mode)
        {
            lock (ValueCacheLock)
            {
                // Only requested ids present in the cache are sent; nothing is sent when none are
                // cached.
                var valuesToNotify = ValueCache
                    .Where(x => valueIds.Contains(x.Key))
                    .Select(x => x.Value)
                    .ToList();
                
                if (valuesToNotify.Any())
                {
                    // The observer is called while ValueCacheLock is held.
                    observer.OnValuesReceived(this, new ValueChangedEventArgs(ConnectionId, valuesToNotify, mode, DateTime.Now));
                }
            }
        }

        protected abstract void OnEnable();

        protected abstract void OnDisable();

        protected abstract void OnSubscriptionsChanged(IReadOnlyList<string> oldIdsOfInterest, IReadOnlyList<string> currentIdsOfInterest);

        /// <summary>
        /// Each observer gets only updates for its ids. An observer in RequestedSamplingRate mode
        /// is called even with an empty list: updates [A] and ids [B] give it an empty event.
        /// </summary>
        protected void NotifyObservers(IReadOnlyList<IValue> updates)
        {
            // One timestamp is shared by all events of this call.
            var now = DateTime.Now;
            lock (_SubscriptionsLock)
            {
                // A copy is walked, so an observer may unregister or change its subscription from
                // inside its callback; the lock stays held, so UnregisterObserver still waits for a
                // running notification.
                foreach (var subscription in _Subscriptions.ToList())
                {
                    var interestedIds = subscription.SubscribedIds;
                    var mode = subscription.NotifyMode;
                    var filtered = updates.Where(x => interestedIds.Contains(x.Id)).ToList();

                    if (filtered.Count > 0 || mode == IValueDataService.NotifyMode.RequestedSamplingRate)
                    {
                        var valueChangedEventArgs = new ValueChangedEventArgs(ConnectionId, filtered, mode, now);
                        subscription.Observer.OnValuesReceived(this, valueChangedEventArgs);
                    }
                }
            }
        }

        /// <summary>
        /// Empty by default; runs after observers have seen each status change.
        /// </summary>
        protected virtual void OnConnectionStatusChanged(ConnectionStatusChangedEventArgs eventArgs)
        {
        }

        /// <summary>
        /// Takes only _SubscribedValueIdsLock, so derived hooks, which run outside the locks, can
        /// call it.
        /// </summary>
        protected IReadOnlyList<string> GetCurrentSubscribedValues()
        {
            lock (_SubscribedValueIdsLock)
            {
                return _SubscribedValueIds.ToList();
            }
        }
    }
}
