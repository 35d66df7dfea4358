using System;
using System.Collections.Generic;

namespace Communication.Common.Values.Service
{
    /// <summary>
    /// Carries one batch of value updates for one connection; the list may be empty for
    /// RequestedSamplingRate observers.
    /// </summary>
    public class ValueChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The list is stored as given, not copied.
        /// </summary>
        public ValueChangedEventArgs(string connectionId, IReadOnlyList<IValue> valueUpdates, IValueDataService.NotifyMode mode, DateTime eventTimestamp)
        {
            ConnectionId = connectionId;
            ValueUpdates = valueUpdates;
            NotifyMode = mode;
            EventTimestamp = eventTimestamp;
        }

        /// <summary>
        ///     Gets the timestamp at which this event was raised.
        /// </summary>
        public DateTime EventTimestamp { get; }

        /// <summary>
        ///     Gets the connection, that sent that data.
        /// </summary>
        public string ConnectionId { get; }

        /// <summary>
        ///     Gets the value updates, that were received from the controller.
        /// </summary>
        public IReadOnlyList<IValue> ValueUpdates { get; }

        /// <summary>
        ///     Gets the notification mode by which these value updates were created.
        /// </summary>
        public IValueDataService.NotifyMode NotifyMode { get; }
    }
}
