/*
 * Event data for bytes sent or received by a communication adapter, with when it happened; the
 * constructor rejects null data.
 */
namespace Communication.Medium
{
    using System;
    using System.Collections.Generic;

    public class AdapterDataEventArgs : EventArgs
    {
        public AdapterDataEventArgs(IReadOnlyList<byte> data, DateTime timestamp)
        {
            Data = data ?? throw new ArgumentNullException(nameof(data));
            Timestamp = timestamp;
        }

        public IReadOnlyList<byte> Data { get; }
        public DateTime Timestamp { get; }
    }
}
