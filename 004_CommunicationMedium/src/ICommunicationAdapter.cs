/*
 * Contract shared by EthernetAdapter and SerialPortAdapter: byte-level Send, events for data sent
 * and received and for readiness changes, plus Close, Dispose and reconnection.
 */
namespace Communication.Medium
{
    using System;
    using System.Collections.Generic;

    public interface ICommunicationAdapter : IDisposable
    {
        #region Types, Enums & Delegates

        /// <summary>
        /// Outcome of ReestablishConnection; the shown adapters report Success or Failed, and catch
        /// their own exceptions to do so.
        /// </summary>
        public enum ReestablishResult
        {
            NotSupported,
            Success,
            Failed
        }

        #endregion

        #region Public Events

        event EventHandler<AdapterDataEventArgs> DataReceived;

        event EventHandler<AdapterDataEventArgs> DataSent;

        event EventHandler<AdapterIsReadyChangedEventArgs> IsReadyChanged;

        #endregion

        #region Properties

        bool IsDisposed { get; }

        bool IsReady { get; }

        #endregion

        #region Methods

        void Send(IReadOnlyList<byte> data);

        void Close();

        ICommunicationAdapter.ReestablishResult ReestablishConnection();

        #endregion
    }
}
