/*
 * Disposable service that IApiClient.CreateDataService builds from an initial RequestInterval and
 * a connection ID. It passes value updates and connection status changes to IValueObserver
 * instances. Observers are registered with a NotifyMode, and their subscriptions change as value
 * IDs are added or removed.
 */
using Communication.Common.Client;

using System;
using System.Collections.Generic;

namespace Communication.Common.Values.Service
{
    public interface IValueDataService : IDisposable
    {
        TimeSpan RequestInterval { get; set; }

        string ConnectionId { get; }

        IReadOnlyList<string> CurrentSubscribedValueIds { get; }

        /// <summary>
        /// Nested in the interface, so callers refer to it as IValueDataService.NotifyMode;
        /// OnChangesOnly is 0 and is Register's default.
        /// </summary>
        enum NotifyMode
        {
            OnChangesOnly,

            RequestedSamplingRate
        }

        void Register(IValueObserver observer, NotifyMode notifyMode = NotifyMode.OnChangesOnly);

        void UnregisterObserver(IValueObserver observer);

        void UpdateSubscriptionAdd(IValueObserver observer, IReadOnlyCollection<string> valueIds);

        void UpdateSubscriptionRemove(IValueObserver observer, IReadOnlyCollection<string> valueIds);

        /// <summary>
        /// Takes the same event arguments that IValueObserver.OnConnectionStatusChanged receives.
        /// </summary>
        void NotifyObservers(ConnectionStatusChangedEventArgs connectionStatusChangedEvent);

        void ClearCache();
    }
}
