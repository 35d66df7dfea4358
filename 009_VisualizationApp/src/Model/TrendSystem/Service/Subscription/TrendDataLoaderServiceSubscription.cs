/*
 * Keeps, for one observer, the value ids subscribed per source, and applies subscribe or
 * unsubscribe changes to that map. UpdateSubscription returns only the ids that a subscribe call
 * actually added. An unsubscribe always returns an empty list and drops a source once its last id
 * is gone. The dictionary is not locked, so concurrent changes need outside synchronization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Visualization.App.Model.TrendSystem.Service.Callbacks;

namespace Visualization.App.Model.TrendSystem.Service.Subscription
{
    /// <summary>
    /// The read-only view exposes the live lists, so holders of SubscribedValueIdsPerSource see
    /// later changes.
    /// </summary>
    internal class TrendDataLoaderServiceSubscription
    {
        // Per source the value Ids to subscribe to.
        private readonly Dictionary<string, List<string>> _SubscribedValueIdsPerSource;


        public TrendDataLoaderServiceSubscription(ITrendUpdatesObserver observer)
        {
            Observer = observer;
            _SubscribedValueIdsPerSource = new Dictionary<string, List<string>>();
        }

        /// <summary>
        /// The observer to receive value updates on.
        /// </summary>
        public ITrendUpdatesObserver Observer { get; }
		
        /// <summary>
        /// All the entries that contain the source ID as the key and an array of value IDs
        /// that belong to the source as the value.
        /// </summary>
		public IReadOnlyDictionary<string, List<string>> SubscribedValueIdsPerSource => _SubscribedValueIdsPerSource;


        /// <summary>
        /// Returns only the ids that were not subscribed before. E.g. with current [a, b],
        /// subscribing [b, c] returns [c] and stores [a, b, c]. For a new source the incoming list
        /// is returned as is, including any repeats it contains.
        /// </summary>
        public IReadOnlyList<string> UpdateSubscription(TrendSubscriptionChangeInfo changeInfo)
        {
            if (changeInfo.Mode == TrendSubscriptionChangeInfo.SubscriptionMode.Subscribe)
            {
                if(!_SubscribedValueIdsPerSource.ContainsKey(changeInfo.SourceId))
                {
                    // ToList copies the ids, so the stored list does not depend on the caller's
                    // collection.
                    _SubscribedValueIdsPerSource.Add(changeInfo.SourceId, changeInfo.ValueIds.ToList());

                    return  changeInfo.ValueIds;
                }

                var currentIds = _SubscribedValueIdsPerSource[changeInfo.SourceId];
                var newlySubscribedIds = changeInfo.ValueIds.Where(x => !currentIds.Contains(x)).ToList();
                if(newlySubscribedIds.Count > 0)
                {
                    currentIds.AddRange(newlySubscribedIds);
                }

                return  newlySubscribedIds;
            } 
            else 
            {
                if(!_SubscribedValueIdsPerSource.ContainsKey(changeInfo.SourceId))
                {
                    // Nothing to do, because the source is not subscribed...
                    return new List<string>(0);
                }

                // Unknown ids are ignored. Once the last id is removed, the source entry is
                // dropped, so no source ever maps to an empty list.
                _SubscribedValueIdsPerSource[changeInfo.SourceId].RemoveAll(x => changeInfo.ValueIds.Contains(x));
                if(_SubscribedValueIdsPerSource[changeInfo.SourceId].Count == 0)
                {
                    _SubscribedValueIdsPerSource.Remove(changeInfo.SourceId);
                }

                return new List<string>(0);
            }
        }

        /// <summary>
        /// Removes a source from the tracking list. This also removes all
        /// subscriptions to value ids of this source.
        /// </summary>
        /// <param name="sourceId">The source id to remove.</param>
        public void RemoveSource(string sourceId)
        {
            _SubscribedValueIdsPerSource.Remove(sourceId);
        }
    }
}
