using System;
using System.IO;
using System.Net.Security;
using System.Net.WebSockets;
using System.Threading;
using Communication.REST.Security;
using Communication.REST.Utils;
using Common.Util;
using log4net;
using Logging;

namespace Communication.REST.WebSocket
{
	/// <summary>
	/// A thread safe wrapper for System.Net.WebSocket.ClientWebSocket.
	/// </summary>
	internal sealed class WebSocketWrapper : IDisposable
	{
		/// <summary>
		/// One ReceiveAsync call reads at most this many bytes; longer messages are gathered over
		/// several reads into the memory stream.
		/// </summary>
		private const int WEBSOCKET_RECEIVE_BYTE_BUFFER_SIZE = 1024;
		private const int RECEIVE_BUFFER_DEFAULT_SIZE = 1024;
		private const int DEFAULT_MESSAGE_BUFFERS_SIZE = 64;
		/// <summary>
		/// When the process buffer is empty the process thread sleeps this long, so callbacks can
		/// lag behind receipt by up to about 250 ms.
		/// </summary>
		private const int PROCESS_THREAD_SLEEP_TIME_MS = 250;
		/// <summary>
		/// Pause before a crashed loop retries, so a failing socket does not spin the thread.
		/// </summary>
		private const int THREAD_RESTART_TIME_ON_ERROR_MS = 100;
		internal const int WEBSOCKET_CONNECT_TIMEOUT_MS_DEFAULT = 7000;
		private const int WEBSOCKET_DISCONNECT_TIMEOUT_MS = 2000;
		private readonly object _BuffersLock = new object();
		private readonly ILog _Logger = Logger.Default();

		private WebSocketState _BackingFieldCurrentState = WebSocketState.Disconnected;

		private IWebSocketReceiveCallback _ReceiveCallback;
		private IWebSocketStatusListener _StatusListener;

		private ClientWebSocket _WebSocket;
		private Thread _ReceiveThread;
		private Thread _ProcessThread;

		private CancellationTokenSource _CancellationTokenSource;

		/// <summary>
		/// Double buffering: the receive thread only appends to _ReceiveBuffer under _BuffersLock,
		/// and the process thread swaps the two lists under the same lock and then reads
		/// _ProcessBuffer without it.
		/// </summary>
		private System.Collections.Generic.List<WebSocketMessage> _ReceiveBuffer;
		private System.Collections.Generic.List<WebSocketMessage> _ProcessBuffer;

		private bool _IsDisposed;
		private bool _DoTryKeepAlive;
		private readonly IRemoteCertificateValidator _RemoteCertificateValidator;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="receiveCallback">Web socket message receive callback.</param>
		/// <param name="statusListener">Web socket status listener (connect, disconnect, etc.)</param>
		/// <param name="remoteCertificateValidator">Remote certificate validator (optional). Can be null and if so the default server certificate validation is used.</param>
		public WebSocketWrapper(IWebSocketReceiveCallback receiveCallback, IWebSocketStatusListener statusListener, IRemoteCertificateValidator remoteCertificateValidator)
		{
			// Callback and listener are mandatory here; Dispose sets both to null afterwards.
			_ReceiveCallback = receiveCallback ?? throw new ArgumentNullException(nameof(receiveCallback));
			_StatusListener = statusListener ?? throw new ArgumentNullException(nameof(statusListener));

			_RemoteCertificateValidator = remoteCertificateValidator;

			// initialize buffers
			_ReceiveBuffer = new System.Collections.Generic.List<WebSocketMessage>(DEFAULT_MESSAGE_BUFFERS_SIZE);
			_ProcessBuffer = new System.Collections.Generic.List<WebSocketMessage>(DEFAULT_MESSAGE_BUFFERS_SIZE);
		}

		/// <summary>
		/// Gets or sets current connection state. On change, will call <see cref="IWebSocketStatusListener"/> to update listeners about it.
		/// </summary>
		public WebSocketState CurrentState
		{
			get => _BackingFieldCurrentState;
			private set
			{
				// already this state
				if (_BackingFieldCurrentState == value)
				{
					return;
				}

				_BackingFieldCurrentState = value;

				// The listener is called on whichever thread changed the state, including the
				// receive thread.
				_StatusListener?.OnWebSocketStateChanged(_BackingFieldCurrentState);
			}
		}

		/// <summary>
		/// Connects to a websocket.
		/// Multi thread safe.
		/// </summary>
		/// <param name="websocketUrl">Web socket url to connect to. Must be valid uri in a form of wss://IP:PORT.</param>
		/// <param name="timeoutMs">Timeout to connect in milliseconds.</param>
		/// <returns>True if calls succeeds, false otherwise.</returns>
		public bool Connect(Uri websocketUrl, int timeoutMs = WEBSOCKET_CONNECT_TIMEOUT_MS_DEFAULT)
		{
			// Zero or a negative timeout is rejected before any state is touched.
			if (timeoutMs <= 0)
			{
				throw new ArgumentOutOfRangeException(nameof(timeoutMs), "Timeout has to be greater 0!");
			}

			if (websocketUrl == null)
			{
				throw new ArgumentNullException(nameof(websocketUrl));
			}

			// set auto reconnect flag so if the socket crashes we restart it
			_DoTryKeepAlive = true;

			// already connected or connecting
			if (CurrentState == WebSocketState.Connected || CurrentState == WebSocketState.Connecting)
			{
				_Logger.Warn($"[WebSocketWrapper.Connect] Already connected or connecting.");
				return false;
			}

			// stop worker threads left from a previous session before starting new ones; a worker
			// that calls Connect itself is not joined, it ends on the cancelled token
			if (_ReceiveThread != null || _ProcessThread != null)
			{
				_CancellationTokenSource?.Cancel();
				if (_ReceiveThread != Thread.CurrentThread) _ReceiveThread?.Join();
				if (_ProcessThread != Thread.CurrentThread) _ProcessThread?.Join();
				_ReceiveThread = null;
				_ProcessThread = null;
				_CancellationTokenSource?.Dispose();
				_CancellationTokenSource = null;
			}

			// create cancellation token source if not yet made
			if (_CancellationTokenSource == null)
			{
				// Reused across reconnects until Disconnect cancels and disposes it; both worker
				// threads read their token from it at start-up.
				_CancellationTokenSource = new CancellationTokenSource();
			}
			// connect
			if (!ConnectWebSocket(websocketUrl, TimeSpan.FromMilliseconds(timeoutMs)))
			{
				return false;
			}

			// start the message receive thread
			StartMessageReceiveThread();

			// start package processing thread
			StartMessageProcessThread();

			return true;
		}

		/// <summary>
		/// Closes current websocket and does cleanup and resource release.
		/// Multi thread safe.
		/// </summary>
		/// <param name="reason">Reason sent with the close handshake.</param>
		public void Disconnect(string reason)
		{
			// set auto reconnect flag to false
			_DoTryKeepAlive = false;

			// check if already disconnected
			if (CurrentState == WebSocketState.Disconnected)
			{
				_Logger.Warn($"[WebSocketWrapper.Disconnect] Already disconnected.");
			}

			// check if disconnection already in progress
			if (CurrentState != WebSocketState.Disconnected && CurrentState != WebSocketState.Disconnecting)
			{
				CurrentState = WebSocketState.Disconnecting;
			}

			// websocket needs to be closed first
			DisconnectWebSocket(reason);

			bool didCancel = false;

			// cancel all background processing
			try
			{
				if (_CancellationTokenSource == null)
				{
					_Logger.Warn($"[WebSocketWrapper.Disconnect] Cancellation token source was null.");
				}
				else
				{
					// request cancellation for tasks
					_CancellationTokenSource.Cancel();
					didCancel = true;
				}
			}
			catch (ObjectDisposedException e)
			{
				_Logger.Error($"[WebSocketWrapper.Disconnect] Cancellation token source was disposed.", e);
			}

			// Blocks until both loops exit. The process loop can need up to a full sleep period to
			// notice the cancel.
			_ReceiveThread?.Join();
			_ProcessThread?.Join();
			_ReceiveThread = null;
			_ProcessThread = null;

			// dispose cancellation token source
			if (didCancel)
			{
				_CancellationTokenSource.Dispose();
				_CancellationTokenSource = null;
			}

			// clear recv and process buffers
			lock (_BuffersLock)
			{
				_ReceiveBuffer.Clear();
				_ProcessBuffer.Clear();

				// Shrinks the lists back so one large burst does not keep memory held after a
				// disconnect.
				_ReceiveBuffer.Capacity = DEFAULT_MESSAGE_BUFFERS_SIZE;
				_ProcessBuffer.Capacity = DEFAULT_MESSAGE_BUFFERS_SIZE;
			}

			// set disconnected status
			CurrentState = WebSocketState.Disconnected;
		}

		/// <summary>
		/// Starts web socket data receive thread.
		/// </summary>
		private void StartMessageReceiveThread()
		{
			_ReceiveThread = new System.Threading.Thread(ReceiveThreadLoop)
			{
				Name = "WebSocketReceiveThread",
				IsBackground = true
			};

			_ReceiveThread.Start();
		}

		/// <summary>
		/// Starts web socket received data processing.
		/// </summary>
		private void StartMessageProcessThread()
		{
			_ProcessThread = new System.Threading.Thread(ProcessThreadLoop)
			{
				Name = "WebSocketProcessThread",
				IsBackground = true
			};

			_ProcessThread.Start();
		}

		/// <summary>
		/// Receives web socket messages in a thread.
		/// </summary>
		private void ReceiveThreadLoop()
		{
			_Logger.Debug($"[WebSocketWrapper.ReceiveThreadLoop] Starting web socket messages receive thread.");

			// preallocate 1024 bytes for one receive
			byte[] buffer = new byte[WEBSOCKET_RECEIVE_BYTE_BUFFER_SIZE];

			// Collects the fragments of a single message; it is reset after each message and its
			// capacity trimmed back.
			using (var memoryStream = new MemoryStream())
			{
				memoryStream.Capacity = RECEIVE_BUFFER_DEFAULT_SIZE;

				CancellationToken ct = _CancellationTokenSource.Token;
				CancellationToken localCt = _CancellationTokenSource.Token;

				// Checked once before the loop; after that, keepAlive is recomputed from the token
				// and _DoTryKeepAlive after every message or error.
				bool keepAlive = !_IsDisposed && !localCt.IsCancellationRequested;
				do
				{
					try
					{
						// listen
						while (keepAlive)
						{
							// lost
							if (_WebSocket == null)
							{
								_Logger.Error($"[WebSocketWrapper.ReceiveThreadLoop] Web socket was null.");

								// check if keep working
								keepAlive = !localCt.IsCancellationRequested && _DoTryKeepAlive;

								// check if loop again
								if (keepAlive)
								{
									// A null socket is polled at this interval until a reconnect
									// or cancellation.
									Thread.Sleep(THREAD_RESTART_TIME_ON_ERROR_MS);
								}

								continue;
							}

							// clear memory stream
							if (memoryStream.Position != 0)
							{
								memoryStream.Seek(0, SeekOrigin.Begin);
								memoryStream.SetLength(0);
							}

							// load memory stream with data until _ct.IsCancellationRequested
							bool loopMore = false;
							do
							{
								// buffer
								ArraySegment<byte> segment = new ArraySegment<byte>(buffer);

								// read some
								WebSocketReceiveResult result = _WebSocket.ReceiveAsync(segment, localCt).GetAwaiter().GetResult();

								// copy to write stream
								if (result.Count > 0)
								{
									memoryStream.Write(buffer, 0, result.Count);
								}

								// receive lost, closing
								if (result.CloseStatus.HasValue)
								{
									_Logger.Warn($"[WebSocketWrapper.ReceiveThreadLoop] Web socket remote endpoint initiated closing handshake. Reason={result.CloseStatusDescription}");

									// mark closing as if app initiated this. This could potentially cause an infinite receive-send-receive-send loop
									// but we should never get a close packet in a normal operation
									CurrentState = WebSocketState.Faulted;
								}

								// loop while not good end condition
								loopMore = result.EndOfMessage == false && ct.IsCancellationRequested == false && result.CloseStatus.HasValue == false;
							} while (loopMore);

							// received message length
							int messageLength = (int)memoryStream.Length;

							// no data received
							if (messageLength == 0)
							{
								// Empty messages, such as a bare close frame, are dropped without
								// being queued.
								continue;
							}

							// we got some data in byte buffer
							byte[] messageBytes = memoryStream.GetBuffer();

							// queue message for processing
							WebSocketMessage message = new WebSocketMessage(in messageBytes, messageLength);
							lock (_BuffersLock)
							{
								_ReceiveBuffer.Add(message);
							}

							// clear the stream
							memoryStream.Seek(0, SeekOrigin.Begin);
							memoryStream.SetLength(0);

							// trim buffer backing store to what is being used and no more
							if (memoryStream.Capacity > RECEIVE_BUFFER_DEFAULT_SIZE && messageLength < RECEIVE_BUFFER_DEFAULT_SIZE)
							{
								// Capacity is reduced only after a small message, so a run of
								// large messages keeps its larger buffer.
								memoryStream.Capacity = RECEIVE_BUFFER_DEFAULT_SIZE;
							}

							// check if keep loop running
							keepAlive = !localCt.IsCancellationRequested && _DoTryKeepAlive;
						}
					}
					catch (Exception e)
					{
						// check if keep running
						keepAlive = !localCt.IsCancellationRequested && _DoTryKeepAlive;

						// invalid state
						if (_WebSocket?.State != System.Net.WebSockets.WebSocketState.Open)
						{
							// received disconnect while waiting for a package
							if (CurrentState != WebSocketState.Disconnecting)
							{
								// got invalid state without disconnect
								_Logger.Error($"[{nameof(WebSocketWrapper)}.{nameof(ReceiveThreadLoop)}] Invalid websocket state: {_WebSocket?.State}");

								// mark faulted
								CurrentState = WebSocketState.Faulted;
							}

							// not going to work anymore
							keepAlive = false;
						}

						if (keepAlive)
						{
							_Logger.Warn($"[WebSocketWrapper.ReceiveThreadLoop] Web socket messages receive loop crashed. Restarting the receive loop.", e);

							// after websocket has started it will get constantly terminated unless a sleep is here
							Thread.Sleep(THREAD_RESTART_TIME_ON_ERROR_MS);
						}
						else if (!(e is OperationCanceledException))
						{
							// do not spam if normal operation was just cancelled
							_Logger.Error($"[WebSocketWrapper.ReceiveThreadLoop] Web socket messages receive loop crashed. keepAlive=false", e);
						}
					}
				} while (keepAlive);

				_Logger.Debug($"[WebSocketWrapper.ReceiveThreadLoop] Stopping web socket messages receive thread.");
			}
		}

		/// <summary>
		/// Processes received web socket messages in a thread.
		/// </summary>
		private void ProcessThreadLoop()
		{
			_Logger.Debug($"[WebSocketWrapper.ProcessThreadLoop] Starting web socket messages process thread.");

			CancellationToken localCt = _CancellationTokenSource.Token;
			bool keepAlive = !_IsDisposed && !localCt.IsCancellationRequested;
			do
			{
				try
				{
					// listen
					while (keepAlive)
					{
						// process messages
						int bufCount = _ProcessBuffer.Count;
						// Callbacks run on this thread, one after another, in receive order; a
						// throwing callback skips the rest of the batch.
						try
						{
							for (int i = 0; i < bufCount; i++)
							{
								WebSocketMessage message = _ProcessBuffer[i];

								_ReceiveCallback.OnMessageReceived(in message);
							}
						}
						finally
						{
							// done !
							_ProcessBuffer.Clear();
						}

						// trim down
						if (_ProcessBuffer.Capacity > DEFAULT_MESSAGE_BUFFERS_SIZE && bufCount < DEFAULT_MESSAGE_BUFFERS_SIZE)
						{
							_ProcessBuffer.Capacity = DEFAULT_MESSAGE_BUFFERS_SIZE;
						}

						// flip buffers
						lock (_BuffersLock)
						{
							// Only the reference swap is locked; the receive thread keeps
							// appending to the other list meanwhile.
							var temp = _ProcessBuffer;
							_ProcessBuffer = _ReceiveBuffer;
							_ReceiveBuffer = temp;
						}

						// check if breath
						if (_ProcessBuffer.Count == 0)
						{
							// no message to process, sleep while
							Thread.Sleep(PROCESS_THREAD_SLEEP_TIME_MS);
						}

						// loop it
						keepAlive = !localCt.IsCancellationRequested && _DoTryKeepAlive;
					}
				}
				catch (Exception e)
				{
					// check if keep running
					keepAlive = !localCt.IsCancellationRequested && _DoTryKeepAlive;

					// should keep going
					if (keepAlive)
					{
						_Logger.Warn($"[WebSocketWrapper.ProcessThreadLoop] Web socket messages process loop crashed. Restarting the processing loop.", e);

						// after websocket has started it will get constantly terminated unless a sleep is here
						Thread.Sleep(THREAD_RESTART_TIME_ON_ERROR_MS);
					}
					else
					{
						// fatal loop crash
						_Logger.Error($"[WebSocketWrapper.ProcessThreadLoop] Web socket messages process loop crashed. keepAlive=false", e);
					}
				}
			} while (keepAlive);

			_Logger.Debug($"[WebSocketWrapper.ProcessThreadLoop] Stopping web socket messages process thread.");
		}

		/// <summary>
		/// Connects the web socket.
		/// </summary>
		private bool ConnectWebSocket(Uri url, TimeSpan timeOut)
		{
			// set state
			CurrentState = WebSocketState.Connecting;

			// if already connected, disconnect first
			if (_WebSocket != null)
			{
				try
				{
					// Disposes the previous socket before a new one replaces the field, so it is
					// never leaked.
					DisconnectWebSocket("Cleanup for reconnect.");
				}
				catch (Exception e)
				{
					_Logger.Error($"[WebSocketWrapper.ConnectWebSocket] Failed to dispose old web socket.", e);
				}
			}

			// create new web socket for this session
			_WebSocket = new ClientWebSocket();

			// add remote certificate handler
			if (_RemoteCertificateValidator != null)
			{
				// The validator is attached before ConnectAsync so the TLS handshake uses it.
				_WebSocket.Options.RemoteCertificateValidationCallback += _RemoteCertificateValidator.ServerCertificateValidationCallback;
			}

			try
			{
				// timeout for completing the request
				using (CancellationTokenSource tokenSource = new CancellationTokenSource(timeOut))
				{
					// connect
					_WebSocket.ConnectAsync(url, tokenSource.Token).GetAwaiter().GetResult();
					_Logger.Debug($"[WebSocketWrapper.ConnectWebSocket] Connected to web socket.");

					// set state
					CurrentState = WebSocketState.Connected;
				}
			}
			catch (OperationCanceledException)
			{
				// A connect timeout ends up here as a cancellation.
				_Logger.Error($"[WebSocketWrapper.ConnectWebSocket] Failed to connect web socket. Timeout.");

				// abnormal disconnect
				CurrentState = WebSocketState.Disconnected;
				return false;
			}
			catch (Exception e)
			{
				_Logger.Error($"[WebSocketWrapper.ConnectWebSocket] Failed to connect web socket.", e);

				// abnormal disconnect
				CurrentState = WebSocketState.Disconnected; return false;
			}

			return true;
		}

		/// <summary>
		/// Disconnects from the web socket.
		/// </summary>
		private void DisconnectWebSocket(string reason)
		{
			// make local reference
			ClientWebSocket ws = _WebSocket;
			if (ws == null)
			{
				return;
			}

			try
			{
				_Logger.Debug($"[WebSocketWrapper.DisconnectWebSocket] State={_WebSocket?.State}");

				// normal disconnection
				if (ws.State == System.Net.WebSockets.WebSocketState.Open)
				{
					// Bounds the close so a peer that does not answer cannot block Disconnect for
					// more than 2 seconds.
					using (var tokenSource = new CancellationTokenSource(WEBSOCKET_DISCONNECT_TIMEOUT_MS))
					{
						// close output socket
						ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure,
							reason ?? string.Empty,
							tokenSource.Token).GetAwaiter().GetResult();

						_Logger.Debug($"[WebSocketWrapper.DisconnectWebSocket] State={_WebSocket?.State}");
					}
				}

				// clean validation event
				if (_RemoteCertificateValidator != null)
				{
					try
					{
						ws.Options.RemoteCertificateValidationCallback -= _RemoteCertificateValidator.ServerCertificateValidationCallback;
					}
					catch (InvalidOperationException)
					{
						// already removed, bail out
					}
				}
			}
			catch (OperationCanceledException)
			{
				_Logger.Error($"[WebSocketWrapper.DisconnectWebSocket] Failed to close websocket. Timeout.");
			}
			catch (Exception e)
			{
				_Logger.Error($"[WebSocketWrapper.DisconnectWebSocket] Failed to close websocket.", e);
			}
			finally
			{
				// dispose old
				_WebSocket.SafeDispose($"{nameof(DisconnectWebSocket)}");

				// force new connection after this
				_WebSocket = null;
			}
		}

		/// <inheritdoc />
		public void Dispose()
		{
			// check if already disposed
			if (_IsDisposed)
			{
				return;
			}

			// Set first so repeated or reentrant Dispose calls return at once.
			_IsDisposed = true;

			_DoTryKeepAlive = false;

			// Cancels before the socket is disposed, so blocked receives fail and both threads can
			// exit for the Join below.
			_CancellationTokenSource?.Cancel();

			// disconnect
			ClientWebSocket ws = _WebSocket;
			if (ws != null)
			{
				// clean validation event
				if (_RemoteCertificateValidator != null)
				{
					_WebSocket.Options.RemoteCertificateValidationCallback -= _RemoteCertificateValidator.ServerCertificateValidationCallback;
				}

				ws.Dispose();
			}
			_WebSocket = null;

			_ReceiveThread?.Join();
			_ProcessThread?.Join();
			_ReceiveThread = null;
			_ProcessThread = null;

			_CancellationTokenSource?.Dispose();

			// Dropping these makes the CurrentState setter skip notification on later changes.
			_ReceiveCallback = null;
			_StatusListener = null;

			CurrentState = WebSocketState.Disconnected;
		}
	}
}
