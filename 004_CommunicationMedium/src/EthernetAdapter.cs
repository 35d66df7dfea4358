/*
 * Connects to a TCP endpoint as soon as it is constructed, then runs a dedicated thread that
 * blocks on the network stream and raises DataReceived for each chunk it reads. Send writes
 * synchronously on the caller's thread and raises DataSent afterwards. IsReady turns true once
 * Init has connected, and false when Close runs, when the peer closes the connection, or when a
 * read fails; each change raises IsReadyChanged. Close stops the loop by closing the socket, which
 * ends the blocking read, and then joins the thread. ReestablishConnection is Close followed by a
 * fresh Init on the same endpoint.
 */
namespace Communication.Medium
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using log4net;
    using Logging;

    public sealed class EthernetAdapter : ICommunicationAdapter
    {
        #region Constants

        /// <summary>
        /// 260 bytes, the most that one Read call can hand to DataReceived; longer bursts arrive
        /// over several events.
        /// </summary>
        private const int READ_BUFFER_SIZE = byte.MaxValue + 5;

        #endregion

        #region Fields

        private readonly ILog _Logger = Logger.Default();

        private readonly IPEndPoint _EndPoint;
        private readonly TimeSpan _WriteTimeOut;

        private TcpClient _TcpClient;
        private NetworkStream _Stream;

        private bool _ReceiveThreadActive;
        private Thread _ReceiveThread;

        private bool _BackingFieldIsReady;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Connects inside the constructor, so a failed connect throws out of it and no adapter is
        /// returned.
        /// </summary>
        public EthernetAdapter(IPAddress ip, int port, TimeSpan writeTimeout)
        {
            IsDisposed = false;
            _EndPoint = new IPEndPoint(ip, port);
            _WriteTimeOut = writeTimeout;

            Init();
        }

        public EthernetAdapter(string hostname, int port, TimeSpan writeTimeout)
        {
            IsDisposed = false;
            // Takes the first address that DNS returns for the host; a host with no addresses
            // makes this indexer throw.
            IPAddress ip = Dns.GetHostEntry(hostname).AddressList[0];
            _EndPoint = new IPEndPoint(ip, port);
            _WriteTimeOut = writeTimeout;

            Init();
        }

        #endregion

        #region Properties

        public bool IsReady
        {
            get => _BackingFieldIsReady;
            private set
            {
                // Raises IsReadyChanged only on an actual change, and on whichever thread makes
                // it, including the receive thread.
                if (value == _BackingFieldIsReady) return;

                _BackingFieldIsReady = value;
                IsReadyChanged?.Invoke(this, new AdapterIsReadyChangedEventArgs(_BackingFieldIsReady, DateTime.UtcNow));
            }
        }

        #endregion

        #region Public Events

        public event EventHandler<AdapterDataEventArgs> DataReceived;

        public event EventHandler<AdapterDataEventArgs> DataSent;

        public event EventHandler<AdapterIsReadyChangedEventArgs> IsReadyChanged;

        #endregion

        #region Public Methods

        /// <summary>
        /// Idempotent through IsDisposed; also sets IsReady to false.
        /// </summary>
        public void Close()
        {
            if (IsDisposed) return;

            _Logger.Debug("Closing ethernet adapter");

            try
            {
                // These flags are cleared before the socket is closed. The receive loop's Read
                // then throws, but the loop sees _ReceiveThreadActive as false and does not log
                // that as a receive error.
                IsDisposed = true;
                _ReceiveThreadActive = false;
                IsReady = false;
                if (_TcpClient != null)
                {
                    _TcpClient.Client?
                              .Close();
                    _TcpClient.Close();
                    _TcpClient.Dispose();
                }
                else
                {
                    _Stream?.Dispose();
                    _Stream?.Close();
                }

                // Waits for the receive thread to exit; closing the client above is what unblocks
                // its infinite Read.
                _ReceiveThread?.Join();
                _ReceiveThread = null;
                _TcpClient = null;
                _Stream = null;
            }
            catch (Exception ex)
            {
                _Logger.Error($"An error occurred while closing the ethernet connection. Message: {ex.Message}");
            }
        }

        /// <summary>
        /// Write errors are only logged and suppress DataSent; DataSent is still raised when the
        /// stream is null.
        /// </summary>
        public void Send(IReadOnlyList<byte> data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            try
            {
                _Stream?.Write(data.ToArray());
            }
            catch (Exception ex)
            {
                _Logger.Error("Sending error", ex);
                return;
            }

            // Stamped in UTC, like received data.
            DataSent?.Invoke(this, new AdapterDataEventArgs(data, DateTime.UtcNow));
        }

        public ICommunicationAdapter.ReestablishResult ReestablishConnection()
        {
            try
            {
                _Logger.Info($"{nameof(EthernetAdapter)} is starting a reconnection attempt");

                // Close marks the adapter disposed; it is marked live again before Init below
                // reconnects.
                Close();
                IsDisposed = false;
                // Half-second pause between tearing down the old connection and connecting again.
                Thread.Sleep(500);
                Init();

                _Logger.Info($"{nameof(EthernetAdapter)} reconnection attempt finished");

                return ICommunicationAdapter.ReestablishResult.Success;
            }
            catch (Exception ex)
            {
                _Logger.Error($"Failed to restart the ethernet connection", ex);

                return ICommunicationAdapter.ReestablishResult.Failed;
            }
        }

        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            Close();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Connects synchronously, configures the stream, marks the adapter ready and starts a new
        /// receive thread. Each call replaces _TcpClient, _Stream and _ReceiveThread, so
        /// ReestablishConnection runs Close first to stop the previous thread.
        /// </summary>
        private void Init()
        {
            _TcpClient = new TcpClient();
            try
            {
                _TcpClient.Connect(_EndPoint);
            }
            catch
            {
                _TcpClient.Dispose();
                _TcpClient = null;
                throw;
            }
            // Disables Nagle batching so that small frames are sent immediately instead of waiting
            // to be coalesced.
            _TcpClient.NoDelay = true; // https://en.wikipedia.org/wiki/Nagle%27s_algorithm

            _Stream = _TcpClient.GetStream();
            // Reads block until data arrives, the peer closes, or the socket is closed. Only
            // writes time out, after the constructor's writeTimeout; for example, 2 s becomes 2000
            // ms.
            _Stream.ReadTimeout = Timeout.Infinite;
            _Stream.WriteTimeout = (int) _WriteTimeOut.TotalMilliseconds;
            if (!_Stream.CanRead) throw new IOException("The opened network stream does not support reading!");
            if (!_Stream.CanWrite) throw new IOException("The opened network stream does not support writing!");

            // Readiness is raised before the thread starts, so IsReadyChanged(true) comes before
            // any DataReceived for this connection.
            IsReady = true;
            _ReceiveThreadActive = true;
            _ReceiveThread = new Thread(ReceiveLoop)
            {
                Name = $"{nameof(EthernetAdapter)}-ReceiveLoop",
            };
            _ReceiveThread.Start();
        }

        private void ReceiveLoop()
        {
            // The buffer is reused for every read, so every event hands handlers a copy.
            byte[] readBuffer = new byte[READ_BUFFER_SIZE];
            try
            {
                while (_ReceiveThreadActive)
                {
                    // the second parameter and the return value means offset and count
                    // so data in readBuffer[numberOfRead..] will be dropped!!
                    int numberOfRead = _Stream.Read(readBuffer, 0, READ_BUFFER_SIZE);
                    DateTime timestamp = DateTime.UtcNow;

                    // A full read hands over a copy of all 260 bytes. A partial read copies only
                    // the bytes read; for example, 17 bytes read gives a 17-element list.
                    if (numberOfRead == READ_BUFFER_SIZE)
                    {
                        DataReceived?.Invoke(this, new AdapterDataEventArgs(readBuffer.ToArray(), timestamp));
                    }
                    else if (numberOfRead > 0)
                    {
                        List<byte> buffer = readBuffer.Take(numberOfRead)
                                                      .ToList();
                        DataReceived?.Invoke(this, new AdapterDataEventArgs(buffer, timestamp));
                    }
                    else
                    {
                        // the remote peer closed the connection
                        _ReceiveThreadActive = false;
                        // The loop ends here and no reconnect is attempted; a caller has to use
                        // ReestablishConnection.
                        IsReady = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any read error ends the thread for good and clears readiness; no reconnect
                // happens here.
                if (_ReceiveThreadActive) _Logger.Error("Receive error", ex);
                IsReady = false;
            }
        }

        #endregion
    }
}
