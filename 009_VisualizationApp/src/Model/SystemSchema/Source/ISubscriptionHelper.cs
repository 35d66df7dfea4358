/*
 * Manages value subscriptions keyed by connection and value: add one or many, remove one, or clear
 * all.
 */
using System.Collections.Generic;

namespace Visualization.App.Model.SystemSchema.Source
{
    internal interface ISubscriptionHelper
    {
        void AddSubscription(ConnectionAndValueKey key);
        void AddSubscriptionRange(IEnumerable<ConnectionAndValueKey> subscriptions);
        void RemoveSubscription(ConnectionAndValueKey key);
        void ClearSubscriptions();
    }
}
