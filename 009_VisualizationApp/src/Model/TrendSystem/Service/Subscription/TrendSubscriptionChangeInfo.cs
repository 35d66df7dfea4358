/*
 * Immutable description of one subscription change: which source, whether ids are added or
 * removed, and which value ids. The id list is kept by reference, not copied.
 */
using System.Collections.Generic;

namespace Visualization.App.Model.TrendSystem.Service.Subscription
{
    internal readonly struct TrendSubscriptionChangeInfo
    {
        /// <summary>
        /// Creates an instance of <see cref="TrendSubscriptionChangeInfo"/>.
        /// </summary>
        /// <param name="sourceId">Source Id.</param>
        /// <param name="mode">Subscription mode.</param>
        /// <param name="valueIds">Collection of value Ids.</param>
        public TrendSubscriptionChangeInfo(string sourceId, SubscriptionMode mode, IReadOnlyList<string> valueIds)
        {
            SourceId = sourceId;
            ValueIds = valueIds;
            Mode = mode;
        }

        /// <summary>
        /// The source id.
        /// </summary>
        public string SourceId { get; }

        /// <summary>
        /// The list of value Ids to subscribe/unsubscribe.
        /// </summary>
        public IReadOnlyList<string> ValueIds { get; }

        /// <summary>
        /// Subscription mode.
        /// </summary>
        public SubscriptionMode Mode { get; }


        /// <summary>
        /// Subscribe adds ids to a source. Unsubscribe removes them, and
        /// TrendDataLoaderServiceSubscription.UpdateSubscription drops the source once it is empty.
        /// </summary>
        public enum SubscriptionMode
        {
            Subscribe,
            Unsubscribe
        }
    } // End struct.
} // End namespace.
