/*
 * Holds one observer, its notify mode and the value ids it wants. AbstractValueDataServiceBase
 * changes these only while holding its subscriptions lock.
 */
using System.Collections.Generic;

namespace Communication.Common.Values.Service
{
    internal class ValueDataServiceSubscription
    {
        private readonly List<string> _SubscribedIds;

        public ValueDataServiceSubscription(IValueObserver observer,
            IValueDataService.NotifyMode mode)
        {
            Observer = observer;
            _SubscribedIds = new List<string>();
            NotifyMode = mode;
        }

        public IValueObserver Observer { get; }

        public IValueDataService.NotifyMode NotifyMode { get; set; }

        /// <summary>
        ///     The value ids that this observer is interested in.
        /// </summary>
        public IReadOnlyCollection<string> SubscribedIds
        {
            // Returns the live list, not a copy, so readers see later AddIds and RemoveIds
            // changes.
            get => _SubscribedIds;
        }

        public void AddIds(IEnumerable<string> ids)
        {
            foreach (var id in ids)
            {
                // Duplicates are skipped, so adding an id twice leaves one entry, and a single
                // RemoveIds call drops it.
                if (!_SubscribedIds.Contains(id)) _SubscribedIds.Add(id);
            }
        }

        public void RemoveIds(IEnumerable<string> ids)
        {
            foreach (var id in ids)
            {
                _SubscribedIds.Remove(id);
            }
        }
    }
}
