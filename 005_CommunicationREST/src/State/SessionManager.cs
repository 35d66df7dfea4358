using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using static Communication.Common.Api.Requests.ResponseState;
using Communication.Common.Client;
using Communication.REST.ModelApi.Protocol.Shared;
using Communication.REST.State.States;
using Communication.REST.WebSocket;
using Common.Util;

namespace Communication.REST.State
{
    using State = Communication.REST.State.States.State;

    /// <summary> Manages the context and the state based on which the current behaviour of a <see cref="Client.RestApiClient"/> is determined. </summary>
    /// <remarks>
    /// <para> Since events are immutable and thus any state related change occurs in a serial fashion, this is inherently thread-safe by design. </para>
    /// </remarks>
    internal sealed class SessionManager : IContextManager, IWebSocketStatusListener, IDisposable
    {
        /// <summary> All possible transitions. </summary>
        private readonly Dictionary<StateTransitionTrigger, State> _Transitions;

        /// <summary> A task for processing items of the <see cref="_ProcessingQueue"/>. </summary>
        private Task _ProcessingQueueTask;

        /// <summary> Provides a means of synchronizing the lifetime of <see cref="_ProcessingQueueTask"/>. </summary>
        /// <remarks> Calling <see cref="CancellationTokenSource.Cancel"/> will cause the current task or the next task to complete in a canceled state. </remarks>
        private readonly CancellationTokenSource _ProcessingQueueCancellationTokenSource;

        /// <summary> Events that are queued for processing. BlockingCollection blocks when Events are consumed and the queue is empty. </summary>
        private readonly BlockingCollection<Event> _ProcessingQueue;

        /// <summary> The current state. </summary>
        private AbstractState _CurrentState;

        public Context Context { get; }

        public event Action<State> OnStateChanged;

        private readonly log4net.ILog _Logger = Logging.Logger.Default();

        /// <summary>
        /// The manager registers itself with the context before anything can post events, so events
        /// posted from states reach this queue.
        /// </summary>
        public SessionManager()
        {
            Context = new Context();
            Context.SetContextManager(this);
            _Transitions = SetupTransitions();
            _ProcessingQueue = new BlockingCollection<Event>(new ConcurrentQueue<Event>());
            _ProcessingQueueCancellationTokenSource = new CancellationTokenSource();
        }

        public async Task<ConnectResultCode> InitAsync(ConnectArguments arguments, EventHandler<ConnectProgressEventArgs> progressListener, CancellationToken cancellationToken)
        {
            // The initial state is built here because InitializeState refuses InitialConnect; it
            // needs the connect arguments and the token.
            var initialState = new InitialConnectState(arguments, Context, cancellationToken) { ProgressListener = progressListener };
            await ChangeStateAsync(initialState).ConfigureAwait(false);
            // OnEnterAsync of the initial state is expected to have queued the event that decides
            // the first transition; an empty queue is only logged.
            if (_ProcessingQueue.Count == 0)
            {
                // This should never occur since it means there was no event to process that caused one of the connection- or init success or failure states.
                _Logger.Error($"[{nameof(SessionManager)}.{nameof(InitAsync)}] Expected at least one message to process. Actual count was 0.");
            }

            // Initially, processing queue task is started since we need to connect in order to obtain an initial connection state.
            // Later, we do not stop processing for the entirety of the application's lifetime.
            _ProcessingQueueTask = ProcessQueueMessages(_ProcessingQueueCancellationTokenSource.Token);

            // Read after the consumer has started, so a queued event may already be moving the
            // state machine away from the initial state.
            var connectResultCode = initialState.ResultCode;
            // A failed connect has mostly queued CloseRequested, which the consumer turns into the
            // move to Closed; moving here as well would run two state changes at once.
            if (connectResultCode != ConnectResultCode.Success && !_ProcessingQueue.IsAddingCompleted)
            {
                // Move to closed state.
                var closedState = InitializeState(State.Closed);
                // A failed connect ends in Closed, so later events find no transition except from
                // states listed in the table.
                await ChangeStateAsync(closedState).ConfigureAwait(false);
            }
            return connectResultCode;
        }

        public async Task ShutdownAsync()
        {
            // Set first so socket state changes raised while closing do not post reconnect events.
            _IsShuttingDown = true;

            // Posting CloseRequested also completes the queue, which lets the consumer loop end
            // and the awaited task finish; a Closed state entered without it still needs it.
            if (!_ProcessingQueue.IsAddingCompleted)
            {
                PostEvent(Event.CloseRequested);
            }
            if (_ProcessingQueueTask != null)
            {
                // Waits for the consumer to drain and exit; it exits on its own once the queue is
                // completed and empty.
                await _ProcessingQueueTask.ConfigureAwait(false);
            }

            var finalState = _CurrentState.State;
            if (finalState != State.Closed)
            {
                _Logger.Error($"[{nameof(SessionManager)}.{nameof(ShutdownAsync)}] Expected state: {State.Closed}, Actual: {finalState}");
            }
        }

        public void OnModelApiEvent(ModelApiEvent modelApiEvent)
        {
            if (modelApiEvent == null) return;

            bool isHandled;
            // A configuration change is always posted as ConfigurationInvalid, whatever the
            // current state; in states with no transition for it the event is dropped.
            if (modelApiEvent.EventCode == ModelApiEventCode.ConfigChanged)
            {
                PostEvent(Event.ConfigurationInvalid);
                isHandled = true;
            }
            else
            {
                isHandled = _CurrentState?.OnModelApiEvent(modelApiEvent) ?? false;
            }

            if (isHandled)
            {
                _Logger.Info($"[{nameof(SessionManager)}.{nameof(OnModelApiEvent)}] Handled model API event: {modelApiEvent.EventCode}");
            }
        }

        public bool PostEvent(Event ev)
        {
            // Only a single event type can be suppressed at a time; null suppresses nothing.
            var suppressedEvent = _SuppressEvent;
            if (suppressedEvent == ev)
            {
                _Logger.Debug($"[{nameof(SessionManager)}.{nameof(PostEvent)}] Event '{ev}' suppressed.");
                return false;
            }

            try
            {
                if (_ProcessingQueue.IsAddingCompleted)
                {
                    _Logger.Warn($"[{nameof(SessionManager)}.{nameof(PostEvent)}] Processing queue already marked as completed. Event '{ev}' ignored.");
                    return false;
                }

                // Pending events are discarded so none are handled after the close is queued.
                if (ev == Event.CloseRequested)
                {
                    // EXPL: Remove all other events, i.e. communicationApi events will not get triggered anymore by a potentially hanging async operation.
                    while (_ProcessingQueue.TryTake(out var e))
                    {
                        _Logger.Debug($"[{nameof(SessionManager)}.{nameof(PostEvent)}] Event '{e}' not processed due to '{ev}' event.");
                    }
                }

                var success = true;
                if (_ProcessingQueue.TryAdd(ev) == false)
                {
                    _Logger.Warn($"[{nameof(SessionManager)}.{nameof(PostEvent)}] Event '{ev}' was not added.");
                    success = false;
                }
                // Completing after the add means CloseRequested is the last item; later posts fail
                // the IsAddingCompleted check.
                if (ev == Event.CloseRequested)
                {
                    // EXPL: No further events should be posted beyond the queue's close event.
                    _ProcessingQueue.CompleteAdding();
                }
                return success;
            }
            catch (ObjectDisposedException exception)
            {
                _Logger.Warn($"[{nameof(SessionManager)}.{nameof(PostEvent)}] Processing queue was disposed. (Event '{ev}')", exception);
            }
            catch (InvalidOperationException operationException)
            {
                _Logger.Warn($"[{nameof(SessionManager)}.{nameof(PostEvent)}] Action was not allowed. (Event '{ev}')", operationException);
            }

            return false;
        }

        public void ReportResponseStatusCode(StatusCode responseStatusCode)
        {
            // Copied to a local because the consumer task may replace the current state at the
            // same time.
            var state = _CurrentState;
            if (state == null)
            {
                _Logger.Error($"[{nameof(SessionManager)}.{nameof(ReportResponseStatusCode)}] current state was null.");
                return;
            }
            state.OnResponseStatus(responseStatusCode);
        }

        private bool _IsShuttingDown;
        private Event? _SuppressEvent;

        public void SuppressEvent(Event? suppressEvent)
        {
            _SuppressEvent = suppressEvent;
        }

        public void OnWebSocketStateChanged(WebSocketState state)
        {
            // Ignored during shutdown so no reconnect can be queued once closing started.
            if (_IsShuttingDown) return;

            if (state == WebSocketState.Connected)
            {
                PostEvent(Event.WebsocketConnected);
            }
            else if (state == WebSocketState.Disconnected || state == WebSocketState.Faulted)
            {
                PostEvent(Event.WebsocketInterrupted);
            }
        }

        #region State Transitions

        /// <summary>
        /// Only the pairs listed here cause a transition; every other state and event pair is
        /// dropped without a log.
        /// </summary>
        private static Dictionary<StateTransitionTrigger, State> SetupTransitions()
        {
            var result = new Dictionary<StateTransitionTrigger, State>
            {
                // Note that once our user closed our connection, we cannot reconnect.
                { new StateTransitionTrigger(State.InitialConnect, Event.WebsocketConnected), State.Connected },
                { new StateTransitionTrigger(State.InitialConnect, Event.CloseRequested), State.Closed },

                // Note: we react to all unhandled close requests (e.g. program shutdown) by now closing immediately.
                { new StateTransitionTrigger(State.Connected, Event.WebsocketInterrupted), State.Reconnect },
                { new StateTransitionTrigger(State.Connected, Event.RestApiAuthError), State.Reconnect },
                { new StateTransitionTrigger(State.Connected, Event.RestApiRepeatedTimeouts), State.Reconnect },
                { new StateTransitionTrigger(State.Connected, Event.StateTransitionError), State.Reconnect },
                { new StateTransitionTrigger(State.Connected, Event.CloseRequested), State.Closed },
                { new StateTransitionTrigger(State.Connected, Event.ConfigurationInvalid), State.ConfigurationChanging },

                { new StateTransitionTrigger(State.Reconnect, Event.WebsocketConnected), State.Connected },
                { new StateTransitionTrigger(State.Reconnect, Event.StateTransitionError), State.Reconnect },
                { new StateTransitionTrigger(State.Reconnect, Event.CloseRequested), State.Closed },

                { new StateTransitionTrigger(State.ConfigurationChanging, Event.WebsocketInterrupted), State.Reconnect },
                { new StateTransitionTrigger(State.ConfigurationChanging, Event.RestApiAuthError), State.Reconnect },
                { new StateTransitionTrigger(State.ConfigurationChanging, Event.RestApiRepeatedTimeouts), State.Reconnect },
                { new StateTransitionTrigger(State.ConfigurationChanging, Event.StateTransitionError), State.Reconnect },
                { new StateTransitionTrigger(State.ConfigurationChanging, Event.CloseRequested), State.Closed },
                { new StateTransitionTrigger(State.ConfigurationChanging, Event.ConfigurationReloaded), State.Connected },
            };

            result.TrimExcess();
            return result;
        }

        /// <summary> Checks whether the current state indicates a next state and whether this next state could actually be set based on the passed in event. </summary>
        private bool TryGetNextState(Event @event, out State nextState)
        {
            // Requires a current state; it is always set before the consumer starts, by InitAsync.
            var stateTransitionTrigger = new StateTransitionTrigger(_CurrentState.State, @event);
            return _Transitions.TryGetValue(stateTransitionTrigger, out nextState);
        }

        private async Task ChangeStateAsync(AbstractState newState)
        {
            if (newState == null) throw new ArgumentNullException(nameof(newState));

            var previousState = _CurrentState;
            // The new state is assigned before the old one exits, so events and status reports
            // arriving during the switch already go to the new state.
            _CurrentState = newState;

            if (previousState != null)
            {
                // The old state is exited and disposed before the new one is entered, so two
                // states are never active at once.
                await previousState.OnExitAsync().ConfigureAwait(false);
                (previousState as IDisposable)?.Dispose();
            }
            await newState.OnEnterAsync().ConfigureAwait(false);
            OnStateChanged?.Invoke(newState.State);
        }
        #endregion State Transitions

        #region Processing Queue Consumer Task

        /// <summary> Creates a task that waits for new events and processes them. Maintains lifetime until the process is closed. The task catches all thrown exceptions, so it will never re-throw an exception. </summary>
        private Task ProcessQueueMessages(CancellationToken cancellationToken)
        {
            // Runs on the thread pool because Take blocks the thread while the queue is empty.
            return Task.Run(async () =>
            {
                _Logger.Debug($"[{nameof(SessionManager)}.{nameof(ProcessQueueMessages)}] Enter");

                var doKeepProcessing = true;
                while (doKeepProcessing)
                {
                    try
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            _Logger.Debug($"[{nameof(SessionManager)}.{nameof(ProcessQueueMessages)}] Cancellation requested.");
                            doKeepProcessing = false;
                            continue;
                        }

                        // IsCompleted is true only once adding is complete and every queued event
                        // is taken, so CloseRequested is still processed.
                        if (_ProcessingQueue.IsCompleted)
                        {
                            _Logger.Debug($"[{nameof(SessionManager)}.{nameof(ProcessQueueMessages)}] Processing queue completed.");
                            doKeepProcessing = false;
                        }
                    }
                    catch (ObjectDisposedException exception)
                    {
                        // This should never occur since a consumer task should be canceled before the manager is disposed.
                        _Logger.Error($"[{nameof(SessionManager)}.{nameof(ProcessQueueMessages)}] Cancellation token and/or processing queue are already disposed.", exception);
                        doKeepProcessing = false;
                    }
                    catch (Exception exception)
                    {
                        _Logger.Error($"[{nameof(SessionManager)}.{nameof(ProcessQueueMessages)}] An exception occurred while checking for loop conditions.", exception);
                        doKeepProcessing = false;
                    }

                    if (doKeepProcessing)
                    {
                        try
                        {
                            await ProcessNextQueueMessageAsync(cancellationToken).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException exception)
                        {
                            // Cancellation from Dispose ends Take with this exception; it is only
                            // logged when the token was not the cause.
                            if (cancellationToken.IsCancellationRequested == false)
                            {
                                _Logger.Warn($"[{nameof(SessionManager)}.{nameof(ProcessQueueMessages)}] An unexpected OperationCanceledException occurred.", exception);
                            }
                        }
                        catch (Exception exception)
                        {
                            _Logger.Error($"[{nameof(SessionManager)}.{nameof(ProcessQueueMessages)}] An exception occurred.", exception);
                        }
                    }
                }
                _Logger.Debug($"[{nameof(SessionManager)}.{nameof(ProcessQueueMessages)}] Exit");
            });
        }

        /// <summary> Processes the next event from the processing queue asynchronously or for as long as there are no events available and the cancellation token is not triggered. </summary>
        private async Task ProcessNextQueueMessageAsync(CancellationToken cancellationToken)
        {
            // Blocks until an event arrives; throws when the queue is completed and empty or the
            // token is cancelled.
            var eventToProcess = _ProcessingQueue.Take(cancellationToken);

            // Events with no transition from the current state are consumed and ignored.
            if (TryGetNextState(eventToProcess, out var nextState))
            {
                try
                {
                    var state = InitializeState(nextState);
                    await ChangeStateAsync(state).ConfigureAwait(false);
                }
                catch
                {
                    // A failed transition posts StateTransitionError so the table can move to
                    // Reconnect; the exception is rethrown for the loop to log.
                    PostEvent(Event.StateTransitionError);
                    throw;
                }
            }
        }

        private AbstractState InitializeState(State nextState)
        {
            #region Switch-case
            AbstractState result;
            switch (nextState)
            {
                case State.InitialConnect:
                    // InitialConnect is never a transition target, so only a wrong table entry
                    // could reach this.
                    throw new InvalidOperationException("The initial connect state requires special arguments!");
                case State.Connected:
                    result = new ConnectedState(Context);
                    break;
                case State.Reconnect:
                    result = new ReconnectState(Context);
                    break;
                case State.Closed:
                    result = new ClosedState(Context);
                    break;
                case State.ConfigurationChanging:
                    result = new ConfigurationChangingState(Context);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(nextState), nextState, "State not implemented");
            }
            #endregion Switch-case

            return result;
        }
        #endregion Processing Queue Consumer Task

        #region IDisposable Support

        private bool _IsDisposed;
        public void Dispose()
        {
            if (_IsDisposed) return;
            // Marked first so a second call returns even while the first is still running.
            _IsDisposed = true;

            var cancellationTokenSource = _ProcessingQueueCancellationTokenSource;
            if (cancellationTokenSource != null)
            {
                // Cancel before disposing so a consumer blocked in Take wakes up instead of
                // waiting forever.
                if (cancellationTokenSource.IsCancellationRequested == false)
                {
                    cancellationTokenSource.Cancel();
                }
                cancellationTokenSource.SafeDispose();
            }

            _ProcessingQueue.SafeDispose();

            // Detaches from the context so later context calls log and drop their input instead of
            // reaching a disposed queue.
            Context.SetContextManager(null);
        }
        #endregion IDisposable Support
    }
}
