/*
 * Wraps a System.IO.Ports.SerialPort as an ICommunicationAdapter that keeps trying to open the
 * named port and reads from it on its own background thread. The constructor derives a partition
 * size from the baud rate and frame size, builds the port and starts the thread. Serial port
 * events, OnError and Dispose all wake that thread through one shared AutoResetEvent. Reads,
 * writes and reopen attempts all take _Lock, so the background reader, Send, ReestablishConnection
 * and Dispose do not use the port at the same time. Dispose cancels a shared token, joins the
 * thread and then disposes the port.
 */
namespace Communication.Medium
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Ports;
    using System.Linq;
    using System.Threading;
    using log4net;
    using Logging;

    /// <summary>
    /// Thrown by Send when OpenSerialPort fails before a partition is written; it carries no
    /// message or inner exception.
    /// </summary>
    public class SerialPortOpeningException : Exception
    {
        #region Constructors and Destructors

        public SerialPortOpeningException()
        {
        }

        #endregion
    }

    public sealed class SerialPortAdapter : ICommunicationAdapter
    {
        #region Fields & Properties

        /// <summary>
        /// Default for both the response time and the port-open polling time in the shorter
        /// constructors.
        /// </summary>
        private static readonly TimeSpan DEFAULT_RESPONSE_TIME = TimeSpan.FromMilliseconds(100);
        private readonly ILog _Logger = Logger.Default();
        /// <summary>
        /// _Lock guards every use of _SerialPort by the reader, Send, ReestablishConnection and
        /// Dispose. _SendLock is taken only by Send, always before _Lock, so the two are never
        /// acquired in opposite order.
        /// </summary>
        private readonly object _Lock = new object();
        private readonly object _SendLock = new object();

        /// <summary>
        /// A copy of the source's token, taken at construction; the reader, the port event handler
        /// and Send check it, and it stays readable after Dispose sets the source to null.
        /// </summary>
        private readonly CancellationToken _CancellationToken;

        /// <summary>
        /// Bytes per write chunk, sized so that one chunk takes about _ResponseTime to transmit;
        /// the read and write buffer sizes also derive from it.
        /// </summary>
        private readonly int _PartitionSize;
        private readonly TimeSpan _ResponseTime;
        private readonly TimeSpan _PortOpenPollingTime;

        private CancellationTokenSource _CancellationTokenSource;

        private SerialPort _SerialPort;
        private readonly SerialPortParameters _SerialPortParameters;

        private Thread _BackgroundThread;
        /// <summary>
        /// Wakes the background thread. It is set by the constructor, by serial port events, by
        /// OnError and by Dispose; being auto-reset, it releases one wait per Set.
        /// </summary>
        private AutoResetEvent _ExecuteSignal;

        private bool _BackingFieldIsReady;

        #endregion

        #region Constructors and Destructors

        public SerialPortAdapter(string portName,
            int baudRate,
            int dataBits,
            Parity parity,
            StopBits stopBits)
            : this(portName, baudRate, dataBits, parity, stopBits, DEFAULT_RESPONSE_TIME, DEFAULT_RESPONSE_TIME)
        {
        }

        /// <summary>
        /// Uses responseTime as the port-open polling time as well.
        /// </summary>
        public SerialPortAdapter(string portName,
            int baudRate,
            int dataBits,
            Parity parity,
            StopBits stopBits,
            TimeSpan responseTime)
            : this(portName, baudRate, dataBits, parity, stopBits, responseTime, responseTime)
        {
        }

        public SerialPortAdapter(string portName,
            int baudRate,
            int dataBits,
            Parity parity,
            StopBits stopBits,
            TimeSpan responseTime,
            TimeSpan portOpenPollingTime)
        {
            IsDisposed = false;
            _CancellationTokenSource = new CancellationTokenSource();
            _CancellationToken = _CancellationTokenSource.Token;

            try
            {
                _ResponseTime = responseTime;
                _PortOpenPollingTime = portOpenPollingTime;
                // The backing field is already false here, so no IsReadyChanged event is raised;
                // the background thread sets IsReady once OpenSerialPort succeeds.
                IsReady = false;
                _ExecuteSignal = new AutoResetEvent(false);

                _SerialPortParameters.PortName = portName;
                _SerialPortParameters.BaudRate = baudRate;
                _SerialPortParameters.DataBits = dataBits;
                _SerialPortParameters.Parity = parity;
                _SerialPortParameters.StopBits = stopBits;

                // Integer baud divided by the double frame size gives frames per second. For
                // example, 9600 baud with 8N1 frames of 10 bits gives 960, and a 100 ms response
                // time gives round(0.1 × 960) = 96 bytes per partition.
                double framesPerSecond = baudRate / GetFrameSize(dataBits, parity, stopBits);
                _PartitionSize = (int) Math.Round(_ResponseTime.TotalSeconds * framesPerSecond);
                // Very low baud rates or a tiny response time can round to zero. A partition must
                // be at least one byte, because GetPartitions rejects smaller sizes.
                if (_PartitionSize <= 0)
                {
                    _PartitionSize = 1;
                }

                // The write buffer holds eight partitions; with the 96-byte example that is 768
                // bytes.
                _SerialPortParameters.WriteBufferSize = 8 * _PartitionSize;
                // Allows 1.5 times the time one partition needs on the wire, in milliseconds; for
                // example, 1500 × 96 / 960 = 150 ms.
                var writeTimeout = (int) Math.Round(1500 * _PartitionSize / framesPerSecond);
                if (writeTimeout <= 0)
                {
                    writeTimeout = 10;
                }

                _SerialPortParameters.WriteTimeout = writeTimeout;

                CreateSerialPort();

                // A background thread, so it does not keep the process alive; it runs at raised
                // priority to keep reads prompt.
                _BackgroundThread = new Thread(BackgroundThreadEntryPoint)
                {
                    IsBackground = true,
                    Name = GetType()
                          .FullName + ".BackgroundThread",
                    Priority = ThreadPriority.AboveNormal
                };

                // Signalled before Start, so the thread's first pass goes straight to opening the
                // port.
                _ExecuteSignal.Set();
                _BackgroundThread.Start();
            }
            catch
            {
                // Dispose must cope with partial construction here, for example a thread that was
                // never started or a null port.
                Dispose();
                throw;
            }
        }

        #endregion

        /// <summary>
        /// Builds a fresh SerialPort from the stored parameters and wires its events to
        /// OnSerialPortEvent. It is called from the constructor and again whenever an open attempt
        /// fails, so each replacement instance gets the same settings and handlers.
        /// </summary>
        private void CreateSerialPort()
        {
            _SerialPort = new SerialPort();
            _SerialPort.DataReceived += OnSerialPortEvent;
            _SerialPort.ErrorReceived += OnSerialPortEvent;
            _SerialPort.PinChanged += OnSerialPortEvent;

            _SerialPort.PortName = _SerialPortParameters.PortName;
            _SerialPort.BaudRate = _SerialPortParameters.BaudRate;
            _SerialPort.DataBits = _SerialPortParameters.DataBits;
            _SerialPort.Parity = _SerialPortParameters.Parity;
            _SerialPort.StopBits = _SerialPortParameters.StopBits;
            _SerialPort.WriteBufferSize = _SerialPortParameters.WriteBufferSize;
            _SerialPort.WriteTimeout = _SerialPortParameters.WriteTimeout;
            _SerialPort.ReadBufferSize = 8 * _PartitionSize;
            // With a zero read timeout, Read returns only bytes already buffered; the reader
            // checks BytesToRead first so that it never reads from an empty buffer.
            _SerialPort.ReadTimeout = 0;
            _SerialPort.Handshake = Handshake.None;
            _SerialPort.RtsEnable = false;
            _SerialPort.DtrEnable = true;
            _SerialPort.Encoding = System.Text.Encoding.ASCII;
            _SerialPort.NewLine = Environment.NewLine;
            _SerialPort.ParityReplace = 0;
            _SerialPort.DiscardNull = false;
            // Raises DataReceived for every single byte, so the reader wakes as soon as anything
            // arrives.
            _SerialPort.ReceivedBytesThreshold = 1;
        }

        /// <summary>
        /// Closes the port and wakes the reader. The reader's next pass goes through
        /// OpenSerialPort, which reopens the port or starts polling. Only an IOException from Close
        /// is caught here.
        /// </summary>
        private void OnError()
        {
            try
            {
                _SerialPort.Close();
            }
            catch (IOException ex)
            {
                _Logger.Debug(ex);
            }

            _ExecuteSignal.Set();
        }

        /// <summary>
        /// The data, error and pin events all just wake the reader, which does the reading itself;
        /// events are ignored once cancellation has been requested.
        /// </summary>
        private void OnSerialPortEvent(object sender, EventArgs e)
        {
            if (_CancellationToken.IsCancellationRequested) return;

            _ExecuteSignal.Set();
        }

        /// <summary>
        /// Opens the port if needed and returns the resulting IsReady, updating it on every path.
        /// Callers hold _Lock, because this method may replace _SerialPort.
        /// </summary>
        private bool OpenSerialPort()
        {
            if (_SerialPort.IsOpen)
            {
                IsReady = true;
                return IsReady;
            }

            try
            {
                // Only ports that the system currently lists are tried, so an absent device yields
                // false without calling Open.
                if (SerialPort.GetPortNames()
                              .Contains(_SerialPort.PortName))
                {
                    _Logger.Debug($"Opening port ({_SerialPort.PortName})");
                    // Open runs on its own thread so that a call that never returns can be bounded
                    // by Join(1500). Exceptions are swallowed there, and failure is detected
                    // afterwards through IsOpen.
                    var openThread = new Thread(() =>
                                {
                                    try
                                    {
                                        _SerialPort.Open();
                                    }
                                    catch (Exception)
                                    {
                                        // nothing to do
                                    }
                                })
                    {
                        Name = "openThread"
                    };
                    openThread.Start();

                    // Open has not returned after 1.5 s. Abort, Interrupt and a second join are
                    // each wrapped separately so that one throwing does not skip the rest. The
                    // stuck SerialPort is then dropped and replaced.
                    if (!openThread.Join(1500))
                    {
                        try
                        {
                            openThread.Abort();
                        }
                        catch (Exception)
                        {
                            IsReady = false;
                        }

                        try
                        {
                            openThread.Interrupt();
                        }
                        catch (Exception)
                        {
                            IsReady = false;
                        }

                        try
                        {
                            openThread.Join(1500);
                        }
                        catch (Exception)
                        {
                            IsReady = false;
                        }

                        _SerialPort.Dispose();
                        _SerialPort = null;

                        CreateSerialPort();

                        IsReady = false;
                    }
                    else if (!_SerialPort.IsOpen)
                    {
                        _SerialPort.Dispose();
                        _SerialPort = null;

                        CreateSerialPort();

                        IsReady = false;
                    }
                    else
                    {
                        IsReady = true;
                    }
                }
                else
                {
                    IsReady = false;
                }
            }
            catch (Exception)
            {
                IsReady = false;
            }

            return IsReady;
        }

        /// <summary>
        /// Null after Dispose.
        /// </summary>
        public string PortName => _SerialPort?.PortName;

        private void BackgroundThreadEntryPoint()
        {
            // `timeout` is captured by the lambda below, so its value carries over when
            // KeepAliveUntilCancelled re-enters the loop.
            TimeSpan infinite = TimeSpan.FromMilliseconds(-1);
            TimeSpan timeout = TimeSpan.Zero;

            KeepAliveUntilCancelled(() =>
            {
                while (!_CancellationToken.IsCancellationRequested)
                {
                    // Waits zero at first, _ResponseTime while the port cannot be opened
                    // (polling), and indefinitely once the port is open, until a port event,
                    // OnError or Dispose sets the signal.
                    _ExecuteSignal.WaitOne(timeout);
                    if (_CancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    lock (_Lock)
                    {
                        // Checked again inside the lock, because Dispose may have cancelled while
                        // this thread was waiting for _Lock.
                        if (_CancellationToken.IsCancellationRequested) break;

                        if (!OpenSerialPort())
                        {
                            timeout = _ResponseTime;
                            continue;
                        }

                        timeout = infinite;

                        int bytesToRead;
                        try
                        {
                            // Throws InvalidOperationException when the port is closed; OnError
                            // then resets it and wakes the loop again.
                            bytesToRead = _SerialPort.BytesToRead;
                        }
                        catch (InvalidOperationException)
                        {
                            OnError();

                            continue;
                        }

                        // Pin-change and error events wake the loop without data, so an empty
                        // buffer just returns to the wait.
                        if (bytesToRead < 1) continue;

                        var data = new byte[bytesToRead];
                        int read;
                        try
                        {
                            read = _SerialPort.Read(data,
                                                    0,
                                                    data.Length);
                        }
                        catch (InvalidOperationException ex)
                        {
                            _Logger.Error("Serial Port - InvalidOperationException", ex);
                            OnError();

                            continue;
                        }
                        catch (IOException ex)
                        {
                            _Logger.Error("Serial Port - IOException", ex);
                            OnError();
                            // break leaves the while loop, so the lambda returns and
                            // KeepAliveUntilCancelled logs that and runs it again.
                            break;
                        }
                        catch (TimeoutException ex)
                        {
                            _Logger.Error("Serial Port - Timeout", ex);
                            OnError();
                            break;
                        }
                        catch (Exception ex)
                        {
                            _Logger.Error("Serial Port - Exception", ex);
                            OnError();
                            break;
                        }

                        // A zero-byte read closes the port and restarts the loop, the same way as
                        // the errors above.
                        if (read == 0)
                        {
                            _SerialPort.Close();
                            break;
                        }

                        // A full read passes the array itself. A shorter read wraps it without
                        // copying; for example, 12 bytes counted and 9 read gives a segment of the
                        // first 9.
                        if (read == data.Length)
                        {
                            OnDataReceived(data);
                        }
                        else
                        {
                            OnDataReceived(new ArraySegment<byte>(data,
                                                                  0,
                                                                  read));
                        }
                    }
                }
            },
                                    _CancellationToken);
        }

        /// <summary>
        /// Reruns the function until the token is cancelled, logging each normal return and each
        /// exception while doing so.
        /// </summary>
        private void KeepAliveUntilCancelled(Action function, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    function();

                    if (!cancellationToken.IsCancellationRequested)
                    {
                        _Logger.Error($"[{nameof(SerialPortAdapter)}.{nameof(KeepAliveUntilCancelled)}] BackgroundThreadEntry ended. Reentering the method to keep it alive.");
                    }
                }
                catch (Exception e)
                {
                    bool reentering = !cancellationToken.IsCancellationRequested;
                    _Logger.Error(reentering ? $"[{nameof(SerialPortAdapter)}.{nameof(KeepAliveUntilCancelled)}] BackgroundThreadEntry error. Reentering the method to keep it alive." : $"[{nameof(SerialPortAdapter)}.{nameof(KeepAliveUntilCancelled)}] BackgroundThreadEntry error. Cancel requested.", e);
                }
            }
        }

        #region Public Events

        public event EventHandler<AdapterDataEventArgs> DataReceived;

        private void OnDataReceived(AdapterDataEventArgs e)
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            DataReceived?.Invoke(this, e);
        }

        /// <summary>
        /// Stamps received data with local time.
        /// </summary>
        private void OnDataReceived(IReadOnlyList<byte> data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            OnDataReceived(new AdapterDataEventArgs(data, DateTime.Now));
        }

        public event EventHandler<AdapterDataEventArgs> DataSent;

        private void OnDataSent(AdapterDataEventArgs e)
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            DataSent?.Invoke(this, e);
        }

        /// <summary>
        /// Stamps sent data with local time, once per partition written.
        /// </summary>
        private void OnDataSent(IReadOnlyList<byte> data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            OnDataSent(new AdapterDataEventArgs(data, DateTime.Now));
        }

        public event EventHandler<AdapterIsReadyChangedEventArgs> IsReadyChanged;

        private void OnIsReadyChanged(AdapterIsReadyChangedEventArgs e)
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            IsReadyChanged?.Invoke(this, e);
        }

        private void OnIsReadyChanged(bool isReady)
        {
            OnIsReadyChanged(new AdapterIsReadyChangedEventArgs(isReady, DateTime.Now));
        }

        #region IsReady

        public bool IsReady
        {
            // Reports false after Dispose regardless of the backing field.
            get => _BackingFieldIsReady && !IsDisposed;

            // Raises IsReadyChanged only on a real change, on whichever thread changes it: the
            // reader, or a caller of Send or ReestablishConnection.
            private set
            {
                if (_BackingFieldIsReady == value) return;

                _BackingFieldIsReady = value;
                OnIsReadyChanged(value);
            }
        }

        #endregion

        /// <summary>
        /// Bits per character on the wire: start bit, data bits, an optional parity bit and the
        /// stop bits. For example, 8N1 gives 1 + 8 + 0 + 1 = 10, and 7E2 gives 1 + 7 + 1 + 2 = 11;
        /// StopBits.None adds nothing.
        /// </summary>
        private static double GetFrameSize(int dataBits, Parity parity, StopBits stopBits)
        {
            double result = 1 + dataBits;
            if (parity != Parity.None)
            {
                result++;
            }

            switch (stopBits)
            {
                case StopBits.One:
                    result++;
                    break;
                case StopBits.OnePointFive:
                    result += 1.5;
                    break;
                case StopBits.Two:
                    result += 2;
                    break;
            }

            return result;
        }

        /// <summary>
        /// Splits the data lazily into partitionSize chunks plus one shorter remainder. For
        /// example, 10 bytes with size 4 yield 4, 4 and 2. Because this is an iterator, the
        /// argument checks run on the first MoveNext rather than at the call. Every full chunk is
        /// the same array refilled, so each one must be used before advancing.
        /// </summary>
        private static IEnumerable<byte[]> GetPartitions(IReadOnlyList<byte> data, int partitionSize)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (partitionSize < 1) throw new ArgumentOutOfRangeException(nameof(partitionSize), partitionSize, "Partition size must be positive.");

            // A byte[] is copied with Array.Copy; any other list is copied element by element
            // through its indexer.
            if (data is byte[] array)
            {
                int fullPartitions = data.Count / partitionSize;
                if (fullPartitions > 0)
                {
                    var partition = new byte[partitionSize];
                    for (int i = 0; i < fullPartitions; i++)
                    {
                        Array.Copy(array, i * partitionSize, partition, 0, partitionSize);
                        yield return partition;
                    }
                }

                int start = fullPartitions * partitionSize;
                if (start < data.Count)
                {
                    int remainingCount = data.Count - start;
                    var remaining = new byte[remainingCount];
                    Array.Copy(array, start, remaining, 0, remainingCount);
                    yield return remaining;
                }
            }
            else
            {
                int fullPartitions = data.Count / partitionSize;
                if (fullPartitions > 0)
                {
                    var partition = new byte[partitionSize];
                    for (int i = 0; i < fullPartitions; i++)
                    {
                        int partitionStart = partitionSize * i;
                        for (int j = 0; j < partitionSize; j++)
                        {
                            partition[j] = data[partitionStart + j];
                        }

                        yield return partition;
                    }
                }

                int start = fullPartitions * partitionSize;
                if (start < data.Count)
                {
                    int remainingCount = data.Count - start;
                    var remaining = new byte[remainingCount];
                    for (int i = 0; i < remainingCount; i++)
                    {
                        remaining[i] = data[start + i];
                    }

                    yield return remaining;
                }
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Writes the data one partition at a time. _SendLock keeps the partitions of concurrent
        /// Send calls from interleaving, while _Lock is released between partitions so the reader
        /// can run in between.
        /// </summary>
        public void Send(IReadOnlyList<byte> data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));

            lock (_SendLock)
            {
                foreach (byte[] partition in GetPartitions(data, _PartitionSize))
                {
                    lock (_Lock)
                    {
                        // After Dispose has started, the remaining partitions are dropped
                        // silently.
                        if (_CancellationToken.IsCancellationRequested) return;

                        if (!OpenSerialPort())
                        {
                            // Partitions already written stay sent, and their DataSent events have
                            // already been raised.
                            throw new SerialPortOpeningException();
                        }

                        try
                        {
                            _SerialPort.Write(partition,
                                              0,
                                              partition.Length);
                            OnDataSent(partition);
                        }
                        catch (InvalidOperationException)
                        {
                            OnError();
                            break;
                        }
                        catch (TimeoutException)
                        {
                            OnError();
                            break;
                        }
                        catch (IOException)
                        {
                            OnError();
                            break;
                        }
                        catch (Exception)
                        {
                            OnError();
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when there is no port or it is already closed. Pending buffers are
        /// discarded before closing, and errors are only logged. IsReady is left unchanged; the
        /// next OpenSerialPort call reopens the port.
        /// </summary>
        public void Close()
        {
            if (_SerialPort == null) return;
            if (!_SerialPort.IsOpen) return;

            try
            {
                _SerialPort.DiscardOutBuffer();
                _SerialPort.DiscardInBuffer();
                _Logger.Debug($"Closing port ({_SerialPort.PortName})");
                _SerialPort.Close();
            }
            catch (Exception ex)
            {
                _Logger.Debug(ex.Message);
            }
        }

        /// <summary>
        /// Close and reopen each take _Lock separately, so the half-second pause does not block the
        /// reader or Send. Success is reported only if the port is open afterwards.
        /// </summary>
        public ICommunicationAdapter.ReestablishResult ReestablishConnection()
        {
            try
            {
                _Logger.Info($"{nameof(SerialPortAdapter)} is starting a reconnection attempt");

                lock (_Lock)
                {
                    Close();
                }

                Thread.Sleep(500);
                // Success is reported only if the port is open afterwards.
                bool opened;
                lock (_Lock)
                {
                    opened = OpenSerialPort();
                }

                return opened
                    ? ICommunicationAdapter.ReestablishResult.Success
                    : ICommunicationAdapter.ReestablishResult.Failed;
            }
            catch (Exception ex)
            {
                _Logger.Error($"Failed to restart the serial connection", ex);

                return ICommunicationAdapter.ReestablishResult.Failed;
            }
        }

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Cancels and signals first so the reader leaves its wait and loop, then joins it. The
        /// Unstarted check covers a constructor that failed before Start. The port is closed and
        /// disposed under _Lock, and IsDisposed is set last, which turns IsReady false.
        /// </summary>
        public void Dispose()
        {
            _CancellationTokenSource?.Cancel();
            _ExecuteSignal?.Set();
            if (_BackgroundThread != null)
            {
                if (!_BackgroundThread.ThreadState.HasFlag(ThreadState.Unstarted))
                {
                    _BackgroundThread.Join();
                }

                _BackgroundThread = null;
            }

            lock (_Lock)
            {
                if (_SerialPort != null)
                {
                    Close();

                    try
                    {
                        _Logger.Debug($"Disposing port ({_SerialPort.PortName})");
                        _SerialPort.Dispose();
                    }
                    catch (Exception ex)
                    {
                        _Logger.Debug(ex);
                    }

                    _SerialPort.DataReceived -= OnSerialPortEvent;
                    _SerialPort.Disposed -= OnSerialPortEvent;
                    _SerialPort.ErrorReceived -= OnSerialPortEvent;
                    _SerialPort.PinChanged -= OnSerialPortEvent;
                    _SerialPort = null;
                }

                if (_ExecuteSignal != null)
                {
                    _ExecuteSignal.Dispose();
                    _ExecuteSignal = null;
                }

                if (_CancellationTokenSource != null)
                {
                    _CancellationTokenSource.Dispose();
                    _CancellationTokenSource = null;
                }

                IsDisposed = true;
            }
        }

        #endregion
    }
}
