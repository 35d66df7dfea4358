/*
 * Event data raised when an adapter's readiness flips, carrying the new IsReady value and the time
 * the change was observed.
 */
namespace Communication.Medium
{
    using System;

    public class AdapterIsReadyChangedEventArgs : EventArgs
    {
        #region Constructors and Destructors

        public AdapterIsReadyChangedEventArgs(bool isReady, DateTime timestamp)
        {
            IsReady = isReady;
            Timestamp = timestamp;
        }

        #endregion

        #region Properties

        public bool IsReady { get; }

        public DateTime Timestamp { get; }

        #endregion
    }
}
