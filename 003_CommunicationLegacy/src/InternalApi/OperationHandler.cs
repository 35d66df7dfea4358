/*
 * Sits between a byte-level communication adapter and callers that want typed boiler-controller
 * requests, for two controller types that each have their own message builder and parser. Each
 * request is built into bytes, sent through the adapter and, apart from SetSystemTime, passed to
 * SendAndWaitForCallback with an out reply of the expected type. Received bytes go into a load
 * buffer; a dedicated parser thread swaps it with an unload buffer and feeds the bytes one by one
 * to the parser. The parser reports each finished message through one of the Callback overloads. A
 * reply matching the expected type and ID is stored and the wait handle is signalled;
 * heating-time, parameter-change and error-log messages that are not expected go to the subscribed
 * IBoilerTriggeredMessageCallback. HandleConnectionStatus keeps a rolling window of recent
 * results, derives a health value and status from it, and asks the adapter to reconnect when the
 * link looks lost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Common;
using Common.Util;
using Communication.Common.Client;
using Communication.Common.Data;
using Communication.Legacy.ProtocolImpl;
using Communication.Legacy.ProtocolImpl.MessageBuilder;
using Communication.Legacy.ProtocolImpl.MessageBuilder.Common;
using Communication.Legacy.ProtocolImpl.MessageBuilder.Ltc;
using Communication.Legacy.ProtocolImpl.MessageBuilder.Sps;
using Communication.Legacy.ProtocolImpl.MessageParser.Common;
using Communication.Legacy.ProtocolImpl.MessageParser.Ltc;
using Communication.Legacy.ProtocolImpl.MessageParser.Sps;
using Communication.Medium;
using log4net;
using Version = Communication.Common.Data.Version;

namespace Communication.Legacy.InternalApi
{
    internal sealed partial class OperationHandler : IOperationHandler, IDisposable, IParsedMessageCallback
    {
        /// <summary>
        /// Sleeping wait time of the parsing thread if there are no data to parse
        /// </summary>
        private const int EMPTY_BUFFER_WAIT_TIME_MS = 10;

        /// <summary>
        /// Allowed parameter ID for no ID to be set
        /// </summary>
        private const short NO_PARAM_ID_EXPECTED = -32768;

        /// <summary>
        /// Special parameter ID value indicating that a list is returned
        /// </summary>
        private const short LIST_EXPECTED = 32767;

        /// <summary>
        /// Time after which required actions are executed within a direct response to a normal interface command
        /// </summary>
        private const int EXECUTE_ROUTINE_REQUESTS_AFTER_MS = 2000;

        /// <summary>
        /// Implemented callback interface to handle responses triggered by the controller
        /// </summary>
        private IBoilerTriggeredMessageCallback _CallbackInterface;

        /// <summary>
        /// Guards every read and write of _CallbackInterface. Subscriber methods are invoked while
        /// this lock is held, so Subscribe and Dispose block until a running subscriber call
        /// returns.
        /// </summary>
        private readonly object _CallbackInterfaceLock = new object();

        /// <summary>
        /// Logger instance
        /// </summary>
        private readonly ILog _Logger = Logging.Logger.Default();

        /// <summary>
        /// Underlying medium to transmit bytes over
        /// </summary>
        private readonly ICommunicationAdapter _Medium;

        /// <summary>
        /// Data receive buffer to parse from when new data has been received
        /// </summary>
        private List<byte> _LoadBuffer = new List<byte>();
        
        /// <summary>
        /// Data receive buffer to be unloaded from partly
        /// </summary>
        private List<byte> _UnloadBuffer = new List<byte>();

        /// <summary>
        /// Lock object to avoid parallel buffer access while switching load and unload buffer
        /// </summary>
        private readonly object _LoadBufferLock = new object();

        /// <summary>
        /// Parser that handles message specifics that differ among boiler controller types
        /// </summary>
        private readonly AbstractMessageParser _MessageParser;

        /// <summary>
        /// Builder that handles message specifics that differ among boiler controller types
        /// </summary>
        private readonly AbstractMessageBuilder _MessageBuilder;

        /// <summary>
        /// Runs ParseContinuous until _ParserThreadKeepAlive is cleared; Dispose joins it and then
        /// sets the field to null.
        /// </summary>
        private Thread _ParserThread; // created and started in the constructor
        /// <summary>
        /// Loop condition for the parser thread: set to true just before the thread starts and set
        /// to false in Dispose to end the loop after its current pass.
        /// </summary>
        private bool _ParserThreadKeepAlive;
        /// <summary>
        /// Starts unsignalled. SaveExpectedMessage sets it right after storing _ParsedData, which
        /// lets a caller blocked on it pick up the reply. Dispose disposes it and sets the field to
        /// null.
        /// </summary>
        private ManualResetEventSlim _WaitHandle = new ManualResetEventSlim(false);
        /// <summary>
        /// Indicates which message callback will be called by the parser when a message has been parsed.
        /// </summary>
        private Type _ExpectedCallbackType;
        /// <summary>
        /// Indicates the ID (independently of the callback type) of the list entry where the
        /// call is expected and should be forwarded to the external interface (otherwise, it
        /// will throw an exception).
        /// </summary>
        private short _ExpectedCallbackParamId = NO_PARAM_ID_EXPECTED;
        /// <summary>
        /// Holds the last matching reply as a pair of error code and boxed message.
        /// SaveExpectedMessage writes it before the wait handle is set. It is null while no reply
        /// has been stored.
        /// </summary>
        private (ErrorCode errorCode, object parsedData)? _ParsedData;

        /// <summary>
        /// Version the builder and parser use when they encode and decode messages; it stays at
        /// ZeroVersion until a VersionAndSystemTimeReply carrying a non-zero version arrives.
        /// </summary>
        public Version ConnectedBoilerVersion
        {
            get => _ConnectedBoilerVersion;
            // Writes must go through this setter rather than the backing field, because it also
            // copies the version into the builder and the parser so all three stay in step.
            private set
            {
                _ConnectedBoilerVersion = value;
                _MessageBuilder.ConnectedBoilerVersion = _ConnectedBoilerVersion;
                _MessageParser.ConnectedBoilerVersion = _ConnectedBoilerVersion;
            }
        }
        /// <summary>
        /// ZeroVersion means no version has been detected yet. ExecuteRoutineRequests skips its
        /// polls in that state, and the version callback only adopts a received version without
        /// logging while the field still holds ZeroVersion.
        /// </summary>
        private Version _ConnectedBoilerVersion = Version.ZeroVersion;

        /// <summary>
        /// Expressing the current state of the connection the the boiler.
        /// </summary>
        public ConnectionStatus CurrentConnectionStatus { get; private set; } = ConnectionStatus.Connecting;

        /// <summary>
        /// Fixed in the constructor, where it picks which builder and parser pair is created.
        /// </summary>
        public BoilerControllerType BoilerControllerType { get; }

        /// <summary>
        /// Indicates if the periodic health check should be enabled. Periodic health check might be disabled if the controller
        /// is known to regularly fail responses that are not necessarily linked to communication issues.
        /// </summary>
        public bool IsPeriodicHealthAndNewErrorLogCheckEnabled { get; set; }

        /// <summary>
        /// Rolling window of the latest request results, at most ERROR_STATE_MAX_SAVED_STATES
        /// entries; HandleConnectionStatus drops the oldest entry before adding a new one once the
        /// window is full, and clears it after a successful reconnect.
        /// </summary>
        private readonly Queue<ErrorCode> _LastStatusErrorCodes = new Queue<ErrorCode>(ERROR_STATE_MAX_SAVED_STATES);
        /// <summary>
        /// Window size. With four entries the health value can only be 0, 0.25, 0.5, 0.75 or 1.
        /// </summary>
        private const int ERROR_STATE_MAX_SAVED_STATES = 4;
        /// <summary>
        /// Health must be strictly above this to count as Connected. With a full window of four,
        /// only 1.0 qualifies, so a single failure in the window already means ConnectedUnstable.
        /// </summary>
        private const double CONNECTION_HEALTH_THRESHOLD_UNSTABLE = 0.8;
        /// <summary>
        /// Latest time the routine requests have been executed
        /// </summary>
        private DateTime _LastRoutineRequestsExecutionTime = DateTime.UnixEpoch;
        /// <summary>
        /// Backoff delta [ms] that shall be awaited before trying to reconnect the adapter.
        /// </summary>
        private const int RECONNECT_ATTEMPT_BACKOFF_TIME_MS = 1500;

        /// <summary>
        /// Health reported with the last status change. UpdateConnectionStatus compares against it
        /// to suppress repeated events whose health differs by less than 0.01.
        /// </summary>
        private double _LastConnectionHealth;
        /// <summary>
        /// Set when a reconnect is attempted. While it stays true, a Connected result is held back
        /// at ConnectedUnstable until the window holds four results again.
        /// </summary>
        private bool _IsInReconnect;

        /// <summary>
        /// Builder and parser are picked by controller type. The parser receives this instance as
        /// its IParsedMessageCallback, so parsed messages arrive in the Callback overloads below.
        /// An unsupported type throws before the adapter event is subscribed and before the parser
        /// thread starts, so a failed construction leaves nothing attached or running.
        /// </summary>
        public OperationHandler(ICommunicationAdapter medium, BoilerControllerType type)
        {
            // A null adapter throws at once, before any other state is set up.
            _Medium = medium ?? throw new ArgumentNullException(nameof(medium));

            _Logger.Debug("Setting up legacy operation handler with type: " + type);
            BoilerControllerType = type;
            switch (type)
            {
                case BoilerControllerType.Ltc3200:
                    _MessageParser = new Ltc3200MessageParser(this);
                    _MessageBuilder = new Ltc3200MessageBuilder();
                    break;
                case BoilerControllerType.Sps4000:
                    _MessageParser = new Sps4000MessageParser(this);
                    _MessageBuilder = new Sps4000MessageBuilder();
                    break;
                default:
                    throw new NotSupportedException($"Controller type '{type}' is not supported/implemented!");
            }

            // Subscribed before the parser thread starts. Bytes received from this point on are
            // buffered even if the thread has not run its first pass yet.
            _Medium.DataReceived += Medium_DataReceived;

            // Must be true before Start; otherwise the thread's while loop would exit on its first
            // check.
            _ParserThreadKeepAlive = true;
            _ParserThread = new Thread(ParseContinuous)
            {
                Name = "LegacyApi" + '-' + nameof(OperationHandler)
            };
            _ParserThread.Start();
        }

        /// <summary>
        /// Passes the question to the builder for the current controller type.
        /// ExecuteRoutineRequests uses it so a poll is sent only for commands this controller
        /// knows.
        /// </summary>
        public bool IsCommandSupported(MessageBuilderDefs.CommandId cmd)
        {
            return _MessageBuilder.IsCommandSupported(cmd);
        }

        /// <summary>
        /// Replaces any earlier subscriber. Passing null stops forwarding, because every forward
        /// uses the null-conditional operator.
        /// </summary>
        public void Subscribe(IBoilerTriggeredMessageCallback callback)
        {
            lock (_CallbackInterfaceLock)
            {
                _CallbackInterface = callback;
            }
        }

        /// <summary>
        /// Writes straight to the adapter without waiting. Only SetSystemTime calls it in this
        /// class; every other request goes through SendAndWaitForCallback.
        /// </summary>
        private void Send(IReadOnlyList<byte> data)
        {
            _Medium.Send(data);
        }

        /// <summary>
        /// Runs on whatever thread the adapter raises the event on, so it only appends under the
        /// lock and leaves all parsing to the parser thread.
        /// </summary>
        private void Medium_DataReceived(object sender, AdapterDataEventArgs e)
        {
            lock (_LoadBufferLock)
            {
                _LoadBuffer.AddRange(e.Data);
            }
        }

        /// <summary>
        /// Double buffering: parsing works on _UnloadBuffer outside the lock, so the receive
        /// handler is never blocked during parsing. Each pass parses and clears the unload list,
        /// then swaps the lists under the lock if new bytes are waiting. Bytes that arrive during a
        /// pass are parsed on the next pass. For example, 5 bytes received now are swapped in at
        /// the end of this pass and handed to ParseFrame one at a time in the next pass.
        /// </summary>
        private void ParseContinuous()
        {
            while (_ParserThreadKeepAlive)
            {
                // The parser receives one byte per call and must keep any partial frame between
                // calls itself; only the parser thread touches _UnloadBuffer outside the swap, so
                // no lock is needed here.
                for (var i = 0; i < _UnloadBuffer.Count; i++)
                {
                    _MessageParser.ParseFrame(_UnloadBuffer[i]);
                }

                // The list must be empty before the swap, because it becomes the new load buffer
                // and would otherwise feed the same bytes to the parser again.
                _UnloadBuffer.Clear();

                var isEmpty = false;
                // switch load and unload buffer
                lock (_LoadBufferLock)
                {
                    // With nothing new received there is nothing to swap. The flag lets the sleep
                    // happen outside the lock, so the receive handler is not blocked for 10 ms.
                    if (_LoadBuffer.IsEmpty())
                    {
                        isEmpty = true;
                    }
                    else
                    {
                        // Swapping the references instead of copying means no bytes move; the
                        // cleared list simply becomes the target for new incoming data.
                        var buf = _UnloadBuffer;
                        _UnloadBuffer = _LoadBuffer;
                        _LoadBuffer = buf;
                    }
                }

                // Only an idle pass sleeps; when data keeps arriving, the loop parses the next
                // batch right away.
                if (isEmpty)
                {
                    Thread.Sleep(EMPTY_BUFFER_WAIT_TIME_MS);
                }
            }
        }

        // Returns false if the transmission failed (e.g. controller offline)
        private bool ExecuteRoutineRequests(CancellationToken cancellationToken)
        {
            // Runs up to three polls in turn: the visualization status byte, a ping, and the
            // new-errors request. Each poll is sent only if the current builder supports that
            // command. The polls pass checkForRoutineExecution false, so they cannot start another
            // routine run from inside this one.
            if (_ConnectedBoilerVersion == Version.ZeroVersion)
            {
                // do not execute routine requests if the controller version has not yet been detected
                return true;
            }

            // The timestamp is taken before the polls run, so it is updated even when the status
            // poll then times out and the method returns false.
            _LastRoutineRequestsExecutionTime = DateTime.Now;

            // Only a Timeout on this poll counts as the controller being offline; any other error
            // code, or the ping's result, does not change the return value.
            if (IsCommandSupported(MessageBuilderDefs.CommandId.GetVisualizationStatusByte))
            {
                var statusFlagsPollResult =
                    GetResponseWithoutRequestData<VisualizationStatusFlagReply>(
                        MessageBuilderDefs.CommandId.GetVisualizationStatusByte,
                        cancellationToken, null, checkForRoutineExecution:false);
                if (statusFlagsPollResult.errorCode == ErrorCode.Timeout)
                {
                    // status flags not available, controller offline
                    return false;
                }
            }

            // The ping reply and its error are discarded. The request is sent and awaited, but its
            // outcome has no effect on the result.
            if (IsCommandSupported(MessageBuilderDefs.CommandId.Ping))
            {
                GetResponseWithoutRequestData<PingReply>(MessageBuilderDefs.CommandId.Ping,
                    cancellationToken, null, checkForRoutineExecution: false);
            }

            // doExpectEarlyEndErrorCode keeps an EarlyEnd answer out of the error log. Only a
            // Success answer carries an entry that is passed on to the subscriber.
            if (IsCommandSupported(MessageBuilderDefs.CommandId.GetErrorsNew))
            {
                var (errorListEntry, responseError) = GetResponseWithoutRequestData<ErrorListEntryReply>(
                    MessageBuilderDefs.CommandId.GetErrorsNew,
                    cancellationToken, null, checkForRoutineExecution: false, doExpectEarlyEndErrorCode: true);

                if (responseError == ErrorCode.Success)
                {
                    // new error log entry
                    _Logger.Debug("A new error log (check for new entries) has been received");
                    lock (_CallbackInterfaceLock)
                    {
                        _CallbackInterface?.OnErrorLogReceived(errorListEntry);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Sends a command that needs no payload and waits for a reply of type T. A null timeoutMs
        /// uses the call form without a timeout argument; a value is passed on to
        /// SendAndWaitForCallback. Any failure is logged with the caller's member name, which the
        /// compiler supplies, except an EarlyEnd the caller said to expect. The reply is returned
        /// even on failure, so callers must check the error code.
        /// </summary>
        public (T result, ErrorCode errorCode) GetResponseWithoutRequestData<T>(
            MessageBuilderDefs.CommandId command,
            CancellationToken cancellation,
            int? timeoutMs,
            bool checkForRoutineExecution = true,
            bool doExpectEarlyEndErrorCode = false,
            [System.Runtime.CompilerServices.CallerMemberName] string callerName = null)
            where T : struct
        {
            var statusReqBuilt = _MessageBuilder.Build(command);
            var respError = timeoutMs != null
                ? SendAndWaitForCallback(statusReqBuilt, out T receivedList, cancellation, timeoutMs.Value, checkForRoutineExecution)
                : SendAndWaitForCallback(statusReqBuilt, out receivedList, cancellation, checkForRoutineExecution:checkForRoutineExecution);
            if (respError != ErrorCode.Success)
            {
                // Logging is skipped only when both conditions hold: the code is EarlyEnd and the
                // caller passed doExpectEarlyEndErrorCode. Any other failure is logged.
                if (respError != ErrorCode.EarlyEnd || !doExpectEarlyEndErrorCode)
                {
                    _Logger.Error($"{callerName} Failed to fetch response of type {typeof(T).Name}. Error Code={respError}");
                }
            }

            return (receivedList, respError);
        }

        /// <summary>
        /// Starts a list walk. _ExpectedCallbackParamId is set to LIST_EXPECTED, so the
        /// heating-time, error and parameter-changed callbacks accept a matching reply regardless
        /// of its ID. Menu-list walks first reset the parser's menu entry counter. EarlyEnd and
        /// Cancellation are not logged here.
        /// </summary>
        public ErrorCode GetFirstListEntry<T>(
            MessageBuilderDefs.CommandId commandFirstEntry,
            CancellationToken cancellation,
            out T entry,
            int timeout,
            [System.Runtime.CompilerServices.CallerMemberName] string callerName = null)
            where T : struct, IListEntry
        {
            // Only the menu list needs its parser counter reset when a walk starts; other list
            // types skip this step.
            if (commandFirstEntry == MessageBuilderDefs.CommandId.GetMenuListEntry)
            {
                _MessageParser.ResetMenuListEntryCounter();
            }

            _ExpectedCallbackParamId = LIST_EXPECTED;
            var firstEntryReqBuilt = _MessageBuilder.Build(commandFirstEntry);
            var respError = SendAndWaitForCallback(firstEntryReqBuilt, out entry, cancellation, timeout, checkForRoutineExecution: false);
            if (respError != ErrorCode.Success && respError != ErrorCode.EarlyEnd && respError != ErrorCode.Cancellation)
            {
                _Logger.Error($"{callerName} Failed to fetch response of type {typeof(T).Name}. Error Code={respError}");
            }

            return respError;
        }

        /// <summary>
        /// Requests the next entry of a list, or the same entry again when retrySame is true; the
        /// builder gets the negated flag, so it receives false for a repeat request. EarlyEnd is
        /// not logged, but unlike GetFirstListEntry a Cancellation is.
        /// </summary>
        public ErrorCode GetFurtherListEntry<T>(
            MessageBuilderDefs.CommandId commandFurtherEntry,
            bool retrySame,
            CancellationToken cancellation,
            out T entry,
            int timeout,
            [System.Runtime.CompilerServices.CallerMemberName] string callerName = null)
            where T : struct, IListEntry
        {
            // The builder is called before the expected ID is set; the order has no effect here,
            // since building does not read _ExpectedCallbackParamId.
            var nextEntryReqBuilt = _MessageBuilder.BuildNextEntryCommand(commandFurtherEntry, !retrySame);
            _ExpectedCallbackParamId = LIST_EXPECTED;
            var respError = SendAndWaitForCallback(nextEntryReqBuilt, out entry, cancellation, timeout, checkForRoutineExecution: false);
            if (respError != ErrorCode.Success && respError != ErrorCode.EarlyEnd)
            {
                _Logger.Error($"{callerName} Failed to fetch response of type {typeof(T).Name}. Error Code={respError}");
            }

            return respError;
        }

        /// <summary>
        /// The only simple callback that does not log when the reply was not expected; an
        /// unexpected ping reply is dropped silently.
        /// </summary>
        public void Callback(PingReply parsedData, ErrorCode errorCode)
        {
            SaveExpectedMessage(parsedData, errorCode);
        }

        /// <summary>
        /// Pattern shared by most overloads below: the reply is stored for the waiting request if
        /// its type is the expected one, and is otherwise only logged as an error and dropped.
        /// </summary>
        public void Callback(Echo parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(MenuListEntryReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(ParameterListEntryReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(CurrentValuesListEntryReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        /// <summary>
        /// The controller can also send heating-time entries on its own. A reply is stored for the
        /// waiting request only if that type is expected and either a list walk is running or the
        /// entry ID equals the requested ID. In every other case it goes to the subscriber. For
        /// example, while GetHeatingTimeById waits for ID 5, an entry with ID 7 is forwarded and
        /// the request keeps waiting.
        /// </summary>
        public void Callback(HeatingTimeListEntryReply parsedData, ErrorCode errorCode)
        {
            // check for whether a heating time response should be specificly forwarded to the middleware
            var shouldSaveExpected = _ExpectedCallbackType == typeof(HeatingTimeListEntryReply);
            var expectsCallbackByList = _ExpectedCallbackParamId == LIST_EXPECTED;
            var expectsCallbackByMatchingId = _ExpectedCallbackParamId == parsedData.Id;
            // When the check passes, SaveExpectedMessage is called and its result is ignored,
            // because the type was already compared against _ExpectedCallbackType.
            if (shouldSaveExpected && (expectsCallbackByList || expectsCallbackByMatchingId))
            {
                SaveExpectedMessage(parsedData, errorCode);
                return;
            }

            // forward heating time messages triggered by the boiler to the middleware
            _Logger.Debug($"A heating time update (triggered by the controller) has been received. ID = {parsedData.Id}");
            lock (_CallbackInterfaceLock)
            {
                _CallbackInterface?.OnHeatingTimeUpdateReceived(parsedData);
            }
        }

        public void Callback(InfoTextListEntryReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        /// <summary>
        /// Unlike the heating-time case, either an expected error type or a running list walk is
        /// enough to try storing, and nothing is compared against an ID. Forwarding to the
        /// subscriber happens whenever storing fails, for example while a list walk of another type
        /// is running, because SaveExpectedMessage still demands an exact type match.
        /// </summary>
        public void Callback(ErrorListEntryReply parsedData, ErrorCode errorCode)
        {
            // check for whether the error response should be specificly forwarded to the middleware
            var shouldSaveExpected = _ExpectedCallbackType == typeof(ErrorListEntryReply);
            var expectsCallbackByList = _ExpectedCallbackParamId == LIST_EXPECTED;
            if ((shouldSaveExpected || expectsCallbackByList) && SaveExpectedMessage(parsedData, errorCode))
            {
                return;
            }

            // forward error messages triggered by the boiler to the middleware
            _Logger.Debug("A new error log (triggered by the controller) has been received");
            lock (_CallbackInterfaceLock)
            {
                _CallbackInterface?.OnErrorLogReceived(parsedData);
            }
        }

        public void Callback(BoilerConfigurationReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }
        
        public void Callback(StringParameterTextsListEntryReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(UnitTextsListEntryReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(CurrentValuesReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        /// <summary>
        /// Only an unexpected reply reaches the conversion below. A successful single-value analog
        /// reply that arrives while a SetAnalogOutputReply is awaited is turned into that type: the
        /// value's automatic flag and value fill IsAutomaticMode and ValuePercentage. For example,
        /// a single value of 40 in manual mode becomes a set reply with ValuePercentage 40 and
        /// IsAutomaticMode false.
        /// </summary>
        public void Callback(AnalogOutputValuesByIdReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                // note: convert receive of analog outputs to set analog output reply in case we should have expected
                //       a set analog output reply so that the calling interface
                //       triggers the failure callback on the controller data
                // situation: a get analog output by ID response arrives while a set analog output response is expected
                if (errorCode == ErrorCode.Success && _ExpectedCallbackType != null && _ExpectedCallbackType == typeof(SetAnalogOutputReply) && parsedData.Values.Count == 1)
                {
                    // Structures:
                    // AnalogOutputValue(AnalogOutputValuesByIdReply) is equal to SetAnalogOutputReply
                    var value = parsedData.Values[0];
                    // The converted struct must be of exactly the expected type, because
                    // SaveExpectedMessage compares runtime types, not field layout.
                    var resultAsSet = new SetAnalogOutputReply
                    {
                        IsAutomaticMode = value.IsAutomaticMode,
                        ValuePercentage = value.Value
                    };

                    if (SaveExpectedMessage(resultAsSet, errorCode))
                    {
                        // Both message IDs are written as hex only for the warning text; they do
                        // not affect the handling.
                        var receivedMessageId = StringUtils.ToHexString((byte)MessageParserDefs.MessageId.AnalogOutputsById);
                        var expectedParamHex = StringUtils.ToHexString((byte)MessageParserDefs.MessageId.SetAnalogOutputValue);
                        _Logger.Warn($"Received message {receivedMessageId} (get analog output via " +
                                     $"ID) while expecting {expectedParamHex} (force analog output). " +
                                     "Transforming response to avoid timeout message.");
                        return;
                    }
                }

                // Reached when the conversion does not apply: an error code, no expected type,
                // another expected type, or a value count other than one.
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(DigitalOutputValuesByIdReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(DigitalInputValuesReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(DigitalManualOperationValuesReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        /// <summary>
        /// Same routing as heating times, matched on ParamId. For example, while SetParameterValue
        /// waits for parameter 12, a change report for parameter 30 goes to the subscriber and the
        /// request keeps waiting.
        /// </summary>
        public void Callback(ParameterChangedReply parsedData, ErrorCode errorCode)
        {
            // check for whether the message should be forwarded to the middleware
            var shouldSaveExpected = _ExpectedCallbackType == typeof(ParameterChangedReply);
            var expectsCallbackByList = _ExpectedCallbackParamId == LIST_EXPECTED;
            var expectsCallbackByMatchingId = _ExpectedCallbackParamId == parsedData.ParamId;
            if (shouldSaveExpected && (expectsCallbackByList || expectsCallbackByMatchingId))
            {
                SaveExpectedMessage(parsedData, errorCode);
                return;
            }

            // forward parameter updates triggered by the boiler to the middleware
            _Logger.Debug($"A parameter update (triggered by the controller) has been received: {parsedData}");
            lock (_CallbackInterfaceLock)
            {
                _CallbackInterface?.OnParameterUpdateReceived(parsedData);
            }
        }

        public void Callback(SetDefaultValuesReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(WaterBoilerStateReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(HeatingCircuitStateReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        /// <summary>
        /// Adopts a received version only if the reply succeeded and the version is above 0.0.0.0.
        /// The first such version is taken without logging; a later, different one is logged as an
        /// error and replaces the stored version through the property setter.
        /// </summary>
        public void Callback(VersionAndSystemTimeReply parsedData, ErrorCode errorCode)
        {
            // Update boiler controller version if the version has been received from the controller.
            // Log an error if a different version is received later on.
            if (errorCode == ErrorCode.Success && parsedData.Version > new Version(0, 0, 0, 0))
            {
                if (ConnectedBoilerVersion == Version.ZeroVersion)
                {
                    // Assigning through the property, not the field, also updates the builder and
                    // parser.
                    ConnectedBoilerVersion = parsedData.Version;
                }
                else
                {
                    if (!ConnectedBoilerVersion.Equals(parsedData.Version))
                    {
                        _Logger.Error($"Boiler controller version suddenly changed from " +
                                      $"{ConnectedBoilerVersion} to {parsedData.Version}");
                        ConnectedBoilerVersion = parsedData.Version;
                    }
                }
            }

            // The reply is handed over after the version is set, so the next request is built
            // for this version.
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(TouchVersionReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(VisualizationStatusFlagReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        /// <summary>
        /// A successful reply updates the builder's equipment-number flag before the reply is
        /// released to the waiting request, so requests built after it already use the new setting.
        /// </summary>
        public void Callback(CustomerAndBoilerDataReply parsedData, ErrorCode errorCode)
        {
            if (errorCode == ErrorCode.Success)
            {
                // update serial number sap support based on received boiler and customer data
                _MessageBuilder.IsSapEquipmentNumberSupported = parsedData.IncludesEquipmentNumberSap;
            }

            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(SetControllerLanguageReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }
        public void Callback(SetRequestedTextsLanguageReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(GetAccessRightsReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(BoilerRemoteControlReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(SetForcingReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(SetDigitalOutputReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(SetDigitalInputReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(SetAnalogOutputReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(SetManualOperationReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(AcknowledgeErrorReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(TriggerMasterDisplayButtonReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(SetBoilerReleaseReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(SetBoilerConfigurationReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(BoilerAndSystemConditionReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(BoilerConfigurationEntry parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(GetCountersArrayReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        public void Callback(SetInternalCounterReply parsedData, ErrorCode errorCode)
        {
            if (!SaveExpectedMessage(parsedData, errorCode))
            {
                _Logger.Error($"Unexpected message of type {parsedData.GetType()} has been received");
            }
        }

        /// <summary>
        /// Like the other request methods, passes checkForRoutineExecution true; whatever
        /// SendAndWaitForCallback does with that flag applies here, unlike the polls in
        /// ExecuteRoutineRequests that pass false.
        /// </summary>
        public (PingReply data, ErrorCode error) Ping(CancellationToken cancellation)
        {
            var statusReqBuilt = _MessageBuilder.Build(MessageBuilderDefs.CommandId.Ping);

            var error = SendAndWaitForCallback(statusReqBuilt, out PingReply echo, cancellation, checkForRoutineExecution:true);
            return (echo, error);
        }

        /// <summary>
        /// Sends the given echo payload and returns the controller's echo reply; the Echo callback
        /// matches on type alone, with no content check.
        /// </summary>
        public (Echo data, ErrorCode error) Echo(Echo echoText, CancellationToken cancellation)
        {
            var statusReqBuilt = _MessageBuilder.Build(echoText);

            var error = SendAndWaitForCallback(statusReqBuilt, out Echo echo, cancellation, checkForRoutineExecution:true);
            return (echo, error);
        }

        /// <summary>
        /// The requested ID is recorded so the heating-time callback can tell this reply from
        /// entries the controller sends on its own.
        /// </summary>
        public (HeatingTimeListEntryReply result, ErrorCode errorCode) GetHeatingTimeById(HeatingTimeListEntryByIdCall call,
            CancellationToken cancellationToken)
        {
            var statusReqBuilt = _MessageBuilder.Build(call);

            _ExpectedCallbackParamId = call.Id;
            var error = SendAndWaitForCallback(statusReqBuilt, out HeatingTimeListEntryReply result, cancellationToken, checkForRoutineExecution:true);
            return (result, error);
        }

        public (BoilerConfigurationReply result, ErrorCode errorCode) GetBoilerConfiguration(CancellationToken cancellationToken)
        {
            var statusReqBuilt = _MessageBuilder.Build(MessageBuilderDefs.CommandId.GetBoilerConfiguration);

            var error = SendAndWaitForCallback(statusReqBuilt, out BoilerConfigurationReply result, cancellationToken, checkForRoutineExecution:true);
            return (result, error);
        }

        /// <summary>
        /// Splits the ID list into requests of at most 124 entries and merges the replies in order.
        /// For example, 300 IDs are sent as 124, 124 and 52. An empty list returns
        /// FormatErrorRequest without sending anything. If any chunk fails, the values collected so
        /// far are returned together with that chunk's error.
        /// </summary>
        public (CurrentValuesReply result, ErrorCode errorCode) GetCurrentValues(CurrentValuesByIdCall request, CancellationToken cancellationToken)
        {
            if (request.IdsAndTypes.Count == 0)
            {
                return (new CurrentValuesReply(), ErrorCode.FormatErrorRequest);
            }

            var mergedReply = new CurrentValuesReply
                {RawValues = new List<CurrentValueRaw>(request.IdsAndTypes.Count)};
            for (var i = 0; i < request.IdsAndTypes.Count;)
            {
#pragma warning disable IDE0056 // suppress incorrect warning regarding potential out of range exception (bug since C#8)
                // Size of this chunk: whatever is left if fewer than 124 remain, otherwise 124. At
                // i = 248 of 300 it gives 52.
                var maxCount = (i + 124 > request.IdsAndTypes.Count)
                    ? (request.IdsAndTypes.Count - i)
                    : 124;
#pragma warning restore IDE0056
                var currentRequestValueIds = request.IdsAndTypes.Skip(i).Take(maxCount).ToList();
                var currentRequest = new CurrentValuesByIdCall {IdsAndTypes = currentRequestValueIds};
                var statusReqBuilt = _MessageBuilder.Build(currentRequest);
                var respError = SendAndWaitForCallback(statusReqBuilt, out CurrentValuesReply receivedList, cancellationToken, checkForRoutineExecution:true);
                if (respError != ErrorCode.Success)
                {
                    return (mergedReply, respError);
                }

                mergedReply.RawValues.AddRange(receivedList.RawValues);
                // The index advances by the number of IDs actually taken, so the loop ends exactly
                // at Count.
                i += currentRequestValueIds.Count;
            }

            return (mergedReply, ErrorCode.Success);
        }

        /// <summary>
        /// Same 124-per-request chunking, early exit on an empty list and return of partial results
        /// on error as GetCurrentValues, applied to analog output IDs.
        /// </summary>
        public (AnalogOutputValuesByIdReply result, ErrorCode errorCode) GetAnalogOutputValues(AnalogOutputValuesByIdCall request,
            CancellationToken cancellationToken)
        {
            if (request.Ids.Count == 0)
            {
                return (new AnalogOutputValuesByIdReply(), ErrorCode.FormatErrorRequest);
            }

            var mergedReply = new AnalogOutputValuesByIdReply { Values = new List<AnalogOutputValue>(request.Ids.Count) };
            for (var i = 0; i < request.Ids.Count;)
            {
#pragma warning disable IDE0056 // suppress incorrect warning regarding potential out of range exception (bug since C#8)
                var maxCount = (i + 124 > request.Ids.Count)
                    ? (request.Ids.Count - i)
                    : 124;
#pragma warning restore IDE0056
                var currentRequestValueIds = request.Ids.Skip(i).Take(maxCount).ToList();
                var currentRequest = new AnalogOutputValuesByIdCall { Ids = currentRequestValueIds };
                var statusReqBuilt = _MessageBuilder.Build(currentRequest);
                var respError = SendAndWaitForCallback(statusReqBuilt, out AnalogOutputValuesByIdReply receivedList, cancellationToken, checkForRoutineExecution:true);
                if (respError != ErrorCode.Success)
                {
                    return (mergedReply, respError);
                }

                mergedReply.Values.AddRange(receivedList.Values);
                i += currentRequestValueIds.Count;
            }

            return (mergedReply, ErrorCode.Success);
        }

        /// <summary>
        /// Same chunking scheme for digital outputs: chunks of 124, merged in order, with partial
        /// results kept when a chunk fails.
        /// </summary>
        public (DigitalOutputValuesByIdReply result, ErrorCode errorCode) GetDigitalOutputValues(DigitalOutputValuesByIdCall request,
            CancellationToken cancellationToken)
        {
            if (request.Ids.Count == 0)
            {
                return (new DigitalOutputValuesByIdReply(), ErrorCode.FormatErrorRequest);
            }

            var mergedReply = new DigitalOutputValuesByIdReply { Values = new List<DigitalOutputValue>(request.Ids.Count) };
            for (var i = 0; i < request.Ids.Count;)
            {
#pragma warning disable IDE0056 // suppress incorrect warning regarding potential out of range exception (bug since C#8)
                var maxCount = (i + 124 > request.Ids.Count)
                    ? (request.Ids.Count - i)
                    : 124;
#pragma warning restore IDE0056
                var currentRequestValueIds = request.Ids.Skip(i).Take(maxCount).ToList();
                var currentRequest = new DigitalOutputValuesByIdCall { Ids = currentRequestValueIds };
                var statusReqBuilt = _MessageBuilder.Build(currentRequest);
                var respError = SendAndWaitForCallback(statusReqBuilt, out DigitalOutputValuesByIdReply receivedList, cancellationToken, checkForRoutineExecution:true);
                if (respError != ErrorCode.Success)
                {
                    return (mergedReply, respError);
                }

                mergedReply.Values.AddRange(receivedList.Values);
                i += currentRequestValueIds.Count;
            }

            return (mergedReply, ErrorCode.Success);
        }

        /// <summary>
        /// Same chunking scheme for digital inputs; an empty ID list is rejected as
        /// FormatErrorRequest before anything is built.
        /// </summary>
        public (DigitalInputValuesReply result, ErrorCode errorCode) GetDigitalInputValues(DigitalInputValuesByIdsCall request, CancellationToken cancellationToken)
        {
            if (request.Ids.Count == 0)
            {
                return (new DigitalInputValuesReply(), ErrorCode.FormatErrorRequest);
            }

            var mergedReply = new DigitalInputValuesReply { Values = new List<DigitalInputValue>(request.Ids.Count) };
            for (var i = 0; i < request.Ids.Count;)
            {
#pragma warning disable IDE0056 // suppress incorrect warning regarding potential out of range exception (bug since C#8)
                var maxCount = (i + 124 > request.Ids.Count)
                    ? (request.Ids.Count - i)
                    : 124;
#pragma warning restore IDE0056
                var currentRequestValueIds = request.Ids.Skip(i).Take(maxCount).ToList();
                var currentRequest = new DigitalInputValuesByIdsCall { Ids = currentRequestValueIds };
                var statusReqBuilt = _MessageBuilder.Build(currentRequest);
                var respError = SendAndWaitForCallback(statusReqBuilt, out DigitalInputValuesReply receivedList, cancellationToken, checkForRoutineExecution:true);
                if (respError != ErrorCode.Success)
                {
                    return (mergedReply, respError);
                }

                mergedReply.Values.AddRange(receivedList.Values);
                i += currentRequestValueIds.Count;
            }

            return (mergedReply, ErrorCode.Success);
        }

        /// <summary>
        /// Same chunking scheme for manual-operation variables: chunks of 124, merged in order,
        /// with the first failing chunk's error returned.
        /// </summary>
        public (DigitalManualOperationValuesReply result, ErrorCode errorCode) GetDigitalManualOperationVariables(
            DigitalManualOperationVariableByIdsCall request, CancellationToken cancellationToken)
        {
            if (request.Ids.Count == 0)
            {
                return (new DigitalManualOperationValuesReply(), ErrorCode.FormatErrorRequest);
            }

            var mergedReply = new DigitalManualOperationValuesReply { Values = new List<DigitalManualOperationValue>(request.Ids.Count) };
            for (var i = 0; i < request.Ids.Count;)
            {
#pragma warning disable IDE0056 // suppress incorrect warning regarding potential out of range exception (bug since C#8)
                var maxCount = (i + 124 > request.Ids.Count)
                    ? (request.Ids.Count - i)
                    : 124;
#pragma warning restore IDE0056
                var currentRequestValueIds = request.Ids.Skip(i).Take(maxCount).ToList();
                var currentRequest = new DigitalManualOperationVariableByIdsCall { Ids = currentRequestValueIds };
                var statusReqBuilt = _MessageBuilder.Build(currentRequest);
                var respError = SendAndWaitForCallback(statusReqBuilt, out DigitalManualOperationValuesReply receivedList, cancellationToken, checkForRoutineExecution:true);
                if (respError != ErrorCode.Success)
                {
                    return (mergedReply, respError);
                }

                mergedReply.Values.AddRange(receivedList.Values);
                i += currentRequestValueIds.Count;
            }

            return (mergedReply, ErrorCode.Success);
        }

        /// <summary>
        /// The parameter ID is recorded before sending, in the same way as GetHeatingTimeById.
        /// </summary>
        public (ParameterListEntryReply result, ErrorCode errorCode) GetParameterListEntry(ParameterByIdCall call, CancellationToken cancellationToken)
        {
            var statusReqBuilt = _MessageBuilder.Build(call);

            _ExpectedCallbackParamId = call.ParamId;
            var error = SendAndWaitForCallback(statusReqBuilt, out ParameterListEntryReply result, cancellationToken, checkForRoutineExecution:true);
            return (result, error);
        }

        /// <summary>
        /// The ID is recorded so the parameter-changed callback stores only the report for this
        /// parameter and forwards reports for other parameters. checkForRoutineExecution is left at
        /// the default of SendAndWaitForCallback.
        /// </summary>
        public (ParameterChangedReply result, ErrorCode errorCode) SetParameterValue(SetParameterCall payload, CancellationToken cancellationToken)
        {
            var statusReqBuilt = _MessageBuilder.Build(payload);

            _ExpectedCallbackParamId = payload.ParamId;
            var error = SendAndWaitForCallback(statusReqBuilt, out ParameterChangedReply result, cancellationToken);
            return (result, error);
        }

        /// <summary>
        /// Same pattern as SetParameterValue: the heating-time ID is recorded and the reply goes
        /// through the ID-aware heating-time callback.
        /// </summary>
        public (HeatingTimeListEntryReply result, ErrorCode errorCode) SetHeatingTime(SetHeatingTimeCall time, CancellationToken cancellationToken)
        {
            var statusReqBuilt = _MessageBuilder.Build(time);

            _ExpectedCallbackParamId = time.Id;
            var error = SendAndWaitForCallback(statusReqBuilt, out HeatingTimeListEntryReply result, cancellationToken);
            return (result, error);
        }

        public (SetBoilerConfigurationReply data, ErrorCode error) SetConfigurationCodes(SetBoilerConfigurationCall config, 
            CancellationToken cancellationToken)
        {
            var statusReqBuilt = _MessageBuilder.Build(config);

            var respError = SendAndWaitForCallback(statusReqBuilt, out SetBoilerConfigurationReply receivedList, cancellationToken, checkForRoutineExecution:true);
            return (receivedList, respError);
        }

        public (SetDefaultValuesReply result, ErrorCode errorCode) ResetDefaultValues(SetDefaultValuesCall payload, CancellationToken cancellationToken)
        {
            var statusReqBuilt = _MessageBuilder.Build(payload);

            var error = SendAndWaitForCallback(statusReqBuilt, out SetDefaultValuesReply result, cancellationToken, checkForRoutineExecution:true);
            return (result, error);
        }

        /// <summary>
        /// Send-only. A cancelled token skips sending and still reports Success, and no reply is
        /// awaited. The returned SetSystemTimeReply is always a new default value.
        /// </summary>
        public (SetSystemTimeReply result, ErrorCode errorCode) SetSystemTime(SetSystemTimeCall payload, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return (new SetSystemTimeReply(), ErrorCode.Success);
            }

            var statusReqBuilt = _MessageBuilder.Build(payload);

            Send(statusReqBuilt);
            // no callback is messaged -> waiting or conditional check on ErrorCode.Timeout is unnecessary!
            return (new SetSystemTimeReply(), ErrorCode.Success);
        }

        public (TouchVersionReply result, ErrorCode errorCode) GetTouchVersion(TouchVersionCall payload, CancellationToken cancellationToken)
        {
            var statusReqBuilt = _MessageBuilder.Build(payload);

            var error = SendAndWaitForCallback(statusReqBuilt, out TouchVersionReply result, cancellationToken, checkForRoutineExecution:true);
            return (result, error);
        }

        public (CustomerAndBoilerDataReply result, ErrorCode errorCode) SetBoilerAndCustomerData(SetCustomerAndBoilerDataCall payload, CancellationToken cancellationToken)
        {
            var statusReqBuilt = _MessageBuilder.Build(payload);

            var error = SendAndWaitForCallback(statusReqBuilt, out CustomerAndBoilerDataReply result, cancellationToken, checkForRoutineExecution:true);
            return (result, error);
        }

        public (SetRequestedTextsLanguageReply result, ErrorCode errorCode) SetRequestedTextsLanguage(SetRequestedTextsLanguageCall payload, CancellationToken cancellationToken)
        {
            var statusReqBuilt = _MessageBuilder.Build(payload);

            var error = SendAndWaitForCallback(statusReqBuilt, out SetRequestedTextsLanguageReply result, cancellationToken, checkForRoutineExecution:true);
            return (result, error);
        }

        public (SetControllerLanguageReply result, ErrorCode errorCode) SetControlPanelLanguage(SetControllerLanguageCall payload, CancellationToken cancellationToken)
        {
            var statusReqBuilt = _MessageBuilder.Build(payload);

            var error = SendAndWaitForCallback(statusReqBuilt, out SetControllerLanguageReply result, cancellationToken, checkForRoutineExecution:true);
            return (result, error);
        }

        public (GetAccessRightsReply result, ErrorCode errorCode) GetAccessRights(GetAccessRightsCall payload, CancellationToken cancellationToken)
        {
            var statusReqBuilt = _MessageBuilder.Build(payload);

            var error = SendAndWaitForCallback(statusReqBuilt, out GetAccessRightsReply result, cancellationToken, checkForRoutineExecution:true);
            return (result, error);
        }

        /// <summary>
        /// Cancellation is checked before building, so a cancelled call never changes the parser's
        /// counter-array flag.
        /// </summary>
        public (GetCountersArrayReply result, ErrorCode errorCode) GetInternalCounters(GetCountersArrayCall payload, 
            CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return (new GetCountersArrayReply(), ErrorCode.Cancellation);
            }

            var statusReqBuilt = _MessageBuilder.Build(payload);

            var receivedList = new GetCountersArrayReply();
            try
            {
                // The parser is told to expect a counter-array response only while this request is
                // outstanding; the finally block clears the flag again even if sending or waiting
                // throws.
                _MessageParser.SetIsCounterArrayResponseExpected(true);
                var respError = SendAndWaitForCallback(statusReqBuilt, out receivedList, cancellationToken, checkForRoutineExecution:true);
                return (receivedList, respError);
            }
            finally
            {
                _MessageParser.SetIsCounterArrayResponseExpected(false);
            }
        }

        /// <summary>
        /// Checks for cancellation up front and returns Cancellation without building or sending;
        /// otherwise it is a plain request and wait.
        /// </summary>
        public (SetInternalCounterReply result, ErrorCode errorCode) SetInternalCounter(SetInternalCounterCall payload,
            CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return (new SetInternalCounterReply(), ErrorCode.Cancellation);
            }

            var statusReqBuilt = _MessageBuilder.Build(payload);

            var respError = SendAndWaitForCallback(statusReqBuilt, out SetInternalCounterReply receivedList, cancellationToken, checkForRoutineExecution: true);
            return (receivedList, respError);
        }

        public (BoilerRemoteControlReply result, ErrorCode errorCode) SetBoilerPowerState(BoilerRemoteControlCall payload, CancellationToken cancellationToken)
        {
            var statusReqBuilt = _MessageBuilder.Build(payload);

            var error = SendAndWaitForCallback(statusReqBuilt, out BoilerRemoteControlReply result, cancellationToken, checkForRoutineExecution:true);
            return (result, error);
        }

        /// <summary>
        /// On success the reply gets the circuit number of the request stamped on it; on failure
        /// the reply is returned as received.
        /// </summary>
        public (HeatingCircuitStateReply result, ErrorCode errorCode) GetHeatingCircuitState(HeatingCircuitStateCall payload, CancellationToken cancellationToken)
        {
            var statusReqBuilt = _MessageBuilder.Build(payload);

            var error = SendAndWaitForCallback(statusReqBuilt, out HeatingCircuitStateReply result, cancellationToken, checkForRoutineExecution:true);
            if (error == ErrorCode.Success)
            {
                result.CircuitNr = payload.CircuitNr;
            }

            return (result, error);
        }

        /// <summary>
        /// Unlike GetHeatingCircuitState, the circuit number is stamped onto the reply whatever the
        /// error code.
        /// </summary>
        public (HeatingCircuitStateReply result, ErrorCode errorCode) SetHeatingCircuitState(SetHeatingCircuitStateCall payload, CancellationToken cancellationToken)
        {
            var statusReqBuilt = _MessageBuilder.Build(payload);

            var error = SendAndWaitForCallback(statusReqBuilt, out HeatingCircuitStateReply result, cancellationToken, checkForRoutineExecution:true);
            result.CircuitNr = payload.CircuitNr;

            return (result, error);
        }

        /// <summary>
        /// On success the reply gets the boiler number of the request stamped on it, the same way
        /// the heating-circuit getter handles circuits.
        /// </summary>
        public (WaterBoilerStateReply result, ErrorCode errorCode) GetWaterBoilerState(WaterBoilerStateCall payload, CancellationToken cancellationToken)
        {
            var statusReqBuilt = _MessageBuilder.Build(payload);

            var error = SendAndWaitForCallback(statusReqBuilt, out WaterBoilerStateReply result, cancellationToken, checkForRoutineExecution:true);
            if (error == ErrorCode.Success)
            {
                result.BoilerNr = payload.BoilerNr;
            }

            return (result, error);
        }

        /// <summary>
        /// Returns the reply as received; no boiler number is copied onto it here.
        /// </summary>
        public (WaterBoilerStateReply result, ErrorCode errorCode) SetWaterBoilerState(SetWaterBoilerStateCall payload, CancellationToken cancellationToken)
        {
            var statusReqBuilt = _MessageBuilder.Build(payload);

            var error = SendAndWaitForCallback(statusReqBuilt, out WaterBoilerStateReply result, cancellationToken, checkForRoutineExecution:true);
            return (result, error);
        }

        public (SetForcingReply result, ErrorCode errorCode) EnableForcing(SetForcingCall payload,
            CancellationToken cancellationToken)
        {
            var statusReqBuilt = _MessageBuilder.Build(payload);

            var error = SendAndWaitForCallback(statusReqBuilt, out SetForcingReply result, cancellationToken, checkForRoutineExecution:true);
            return (result, error);
        }

        public (SetDigitalOutputReply result, ErrorCode errorCode) SetDigitalOutput(SetDigitalOutputCall payload, CancellationToken cancellationToken)
        {
            var statusReqBuilt = _MessageBuilder.Build(payload);

            var error = SendAndWaitForCallback(statusReqBuilt, out SetDigitalOutputReply result, cancellationToken, checkForRoutineExecution:true);
            return (result, error);
        }

        public (SetDigitalInputReply result, ErrorCode errorCode) SetDigitalInput(SetDigitalInputCall payload, CancellationToken cancellationToken)
        {
            var statusReqBuilt = _MessageBuilder.Build(payload);

            var error = SendAndWaitForCallback(statusReqBuilt, out SetDigitalInputReply result, cancellationToken, checkForRoutineExecution:true);
            return (result, error);
        }

        /// <summary>
        /// A manual-mode value above MANUAL_MAX is rejected with FormatErrorRequest and nothing is
        /// sent; in automatic mode the percentage is not checked.
        /// </summary>
        public (SetAnalogOutputReply result, ErrorCode errorCode) SetAnalogOutput(SetAnalogOutputCall payload, CancellationToken cancellationToken)
        {
            if (!payload.IsAutomaticMode && payload.ManualOperationPercentage > MessageBuilderDefs.PayloadConstants.SetAnalogOutput.MANUAL_MAX)
            {
                _Logger.Error($"Passed invalid analog output value '{payload.ManualOperationPercentage}' while trying to " +
                              $"set analog output. Aborting request.");
                return (new SetAnalogOutputReply(), ErrorCode.FormatErrorRequest);
            }

            var statusReqBuilt = _MessageBuilder.Build(payload);

            var error = SendAndWaitForCallback(statusReqBuilt, out SetAnalogOutputReply result, cancellationToken, checkForRoutineExecution:true);
            return (result, error);
        }

        public (SetManualOperationReply result, ErrorCode errorCode) SetManualOperationVariable(SetManualOperationCall payload,
            CancellationToken cancellationToken)
        {
            var statusReqBuilt = _MessageBuilder.Build(payload);

            var error = SendAndWaitForCallback(statusReqBuilt, out SetManualOperationReply result, cancellationToken, checkForRoutineExecution:true);
            return (result, error);
        }

        public (AcknowledgeErrorReply result, ErrorCode errorCode) AcknowledgeError(AcknowledgeErrorCall payload, CancellationToken cancellationToken)
        {
            var statusReqBuilt = _MessageBuilder.Build(payload);

            var error = SendAndWaitForCallback(statusReqBuilt, out AcknowledgeErrorReply result, cancellationToken, checkForRoutineExecution:true);
            return (result, error);
        }

        public (TriggerMasterDisplayButtonReply result, ErrorCode errorCode) TriggerButtonFunction(TriggerMasterDisplayButtonCall payload,
            CancellationToken cancellationToken)
        {
            var statusReqBuilt = _MessageBuilder.Build(payload);

            var error = SendAndWaitForCallback(statusReqBuilt, out TriggerMasterDisplayButtonReply result, cancellationToken, checkForRoutineExecution:true);
            return (result, error);
        }

        public (SetBoilerReleaseReply result, ErrorCode errorCode) SetBoilerReleaseCode(SetBoilerReleaseCall payload,
            CancellationToken cancellationToken)
        {
            var statusReqBuilt = _MessageBuilder.Build(payload);

            var error = SendAndWaitForCallback(statusReqBuilt, out SetBoilerReleaseReply result, cancellationToken, checkForRoutineExecution: true);
            return (result, error);
        }

        /// <summary>
        /// Raised from UpdateConnectionStatus on the thread that called HandleConnectionStatus, and
        /// only after CurrentConnectionStatus and the stored health have been updated.
        /// </summary>
        public event EventHandler<ConnectionStatusChangedEventArgs> OnConnectionStatusChanged;
        
        /// <summary>
        /// Passed straight to the parser; this class does nothing else with the IDs.
        /// </summary>
        public void SetFreeTextStringParameterIdsHint(IReadOnlyList<short> freeTextParameterIds)
        {
            _MessageParser.SetFreeTextStringParameterIdsHint(freeTextParameterIds);
        }

        /// <summary>
        /// Stores the message only if a type is expected and the message's runtime type is exactly
        /// that type. The stored data is written before the handle is set, so whoever wakes on it
        /// reads the new reply. Returns false when nothing is expected, leaving each caller to log
        /// or forward the message.
        /// </summary>
        private bool SaveExpectedMessage<T>(T parsedMessage, ErrorCode errorCode = ErrorCode.Success)
            where T : struct
        {
            if (_ExpectedCallbackType != null && parsedMessage.GetType() == _ExpectedCallbackType)
            {
                _ParsedData = (errorCode, parsedMessage);
                _WaitHandle.Set();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds one request result to the window and derives health as 1 minus the share of results
        /// that are neither Success nor Cancellation. For example, Success, Timeout, Success,
        /// Success gives health 0.75 and ConnectedUnstable. Health below 0.1, which means all
        /// failures, gives Disconnected, or stays Connecting if a connection is still being set up.
        /// That case waits 1500 ms and then asks the adapter to reconnect. The sleep blocks the
        /// calling thread.
        /// </summary>
        private void HandleConnectionStatus(ErrorCode code)
        {
            // update status messages
            if (_LastStatusErrorCodes.Count == ERROR_STATE_MAX_SAVED_STATES)
            {
                // Keeps the queue at most four long, so the average always covers only the latest
                // results.
                _LastStatusErrorCodes.Dequeue();
            }
            _LastStatusErrorCodes.Enqueue(code);

            // calculate the rolling connection health (average of last states)
            var failureRate = _LastStatusErrorCodes.Average(c => c == ErrorCode.Success || c == ErrorCode.Cancellation ? 0 : 1);
            // Cancelled requests count as healthy, so cancelling does not push the status towards
            // Disconnected.
            var health = 1 - failureRate;

            ConnectionStatus newConnectionStatus;
            if (health > CONNECTION_HEALTH_THRESHOLD_UNSTABLE)
            {
                newConnectionStatus = ConnectionStatus.Connected;
            }
            else if (health < 0.1)
            {
                newConnectionStatus = CurrentConnectionStatus == ConnectionStatus.Connecting
                    ? ConnectionStatus.Connecting
                    : ConnectionStatus.Disconnected;
            }
            else
            {
                newConnectionStatus = ConnectionStatus.ConnectedUnstable;
            }

            // handle initial connection (ensure at least four successful responses when transitioning from status
            // unstable to connected)
            if (_IsInReconnect)
            {
                // After a reconnect, Connected is downgraded to ConnectedUnstable until the
                // cleared window holds four results again. The fourth healthy result then clears
                // _IsInReconnect. For example, three successes after a reconnect give health 1 but
                // report ConnectedUnstable.
                if (newConnectionStatus == ConnectionStatus.Connected)
                {
                    if (_LastStatusErrorCodes.Count < ERROR_STATE_MAX_SAVED_STATES)
                    {
                        // wait until four communication results have been determined
                        newConnectionStatus = ConnectionStatus.ConnectedUnstable;
                    }
                    else
                    {
                        // complete reconnect handling
                        _IsInReconnect = false;
                    }
                }
                else if (newConnectionStatus == ConnectionStatus.ConnectedUnstable)
                {
                    // only a single communication result is available => keep reconnecting
                    if (_LastStatusErrorCodes.Count <= 1)
                    {
                        newConnectionStatus = ConnectionStatus.Connecting;
                    }
                }
            }

            // Published before any reconnect attempt, so listeners learn that the link is lost
            // before the backoff sleep starts.
            UpdateConnectionStatus(newConnectionStatus, health);

            switch (newConnectionStatus)
            {
                case ConnectionStatus.Disconnected:
                case ConnectionStatus.Connecting:
                    // Backoff before each attempt; with repeated failures, every call that lands
                    // here waits this long again.
                    Thread.Sleep(RECONNECT_ATTEMPT_BACKOFF_TIME_MS);

                    // update the status in case the reconnection attempt runs in parallel
                    UpdateConnectionStatus(ConnectionStatus.Connecting, health);
                    // Set before calling the adapter, so the results that follow a successful
                    // reconnect go through the four-result rule above.
                    _IsInReconnect = true;
                    var reconnectResult = _Medium.ReestablishConnection();
                    switch (reconnectResult)
                    {
                        case ICommunicationAdapter.ReestablishResult.NotSupported:
                            _Logger.Error("Connection reestablishing not supported by the adapter");
                            break;
                        case ICommunicationAdapter.ReestablishResult.Success:
                            _Logger.Info("New connection established successfully");
                            // The old failures must go, or they would keep health low and trigger
                            // another reconnect at once; the window refills from zero.
                            _LastStatusErrorCodes.Clear();
                            break;
                        case ICommunicationAdapter.ReestablishResult.Failed:
                            _Logger.Fatal(
                                "Reestablishing the connection failed. We will get here again the next time.");
                            // ensure the status is updated even in an attempt runs in parallel
                            // this also handles setting connection status to 'Disconnected' in case the controller cannot
                            // be reached anymore by the changed software setup
                            UpdateConnectionStatus(ConnectionStatus.Disconnected, health);
                            break;
                        default:
                            // Any result value not listed here throws instead of being ignored.
                            throw new NotImplementedException();
                    }
                    break;
            }
        }


        /// <summary>
        /// Publishes a status change unless the status is unchanged and health moved by less than
        /// 0.01, or the status is Connected both before and after. Log levels: warning on entering
        /// ConnectedUnstable or Disconnected, info on entering Connecting and on any published
        /// Connected. State is updated before the event is raised.
        /// </summary>
        private void UpdateConnectionStatus(ConnectionStatus status, double health)
        {
            // ignore unchanged
            if (status == CurrentConnectionStatus && Math.Abs(_LastConnectionHealth - health) < 0.01)
            {
                return;
            }

            // ignore update stable => already in 'connected' state
            if (status == ConnectionStatus.Connected && CurrentConnectionStatus == ConnectionStatus.Connected)
            {
                return;
            }

            // log update
            if (status == ConnectionStatus.ConnectedUnstable && CurrentConnectionStatus != ConnectionStatus.ConnectedUnstable)
            {
                _Logger.Warn($"Connection is getting unstable. Health={health}");
            }
            else if (status == ConnectionStatus.Disconnected && CurrentConnectionStatus != ConnectionStatus.Disconnected)
            {
                _Logger.Warn($"Connection lost. Health={health}");
            }
            else if (status == ConnectionStatus.Connecting && CurrentConnectionStatus != ConnectionStatus.Connecting)
            {
                _Logger.Info($"Connection is being established. Health={health}");
            }
            else if (status == ConnectionStatus.Connected)
            {
                _Logger.Info($"Connection established and healthy again. Health={health}");
            }

            // update status
            CurrentConnectionStatus = status;
            _LastConnectionHealth = health;
            OnConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(status, health));
        }

        /// <summary>
        /// Teardown order matters: detach from the adapter so no more bytes are appended, dispose
        /// the adapter, stop and join the parser thread, and only then dispose the parser. The wait
        /// handle and subscriber go last. _DisposedValue makes any second call do nothing.
        /// </summary>
        public void Dispose()
        {
            if (!_DisposedValue)
            {
                _DisposedValue = true;

                // detach from the receiving event
                // This must be done, otherwise the Medium remains rooted and the OperationHandler DOES NOT GET GARBAGE COLLECTED!
                _Medium.DataReceived -= Medium_DataReceived;
                _Medium?.Dispose();

                // finish and close parser thread
                _ParserThreadKeepAlive = false;
                // Join blocks until the loop sees the cleared flag, which can take up to one 10 ms
                // idle sleep plus one parse pass.
                _ParserThread.Join();
                _ParserThread = null;

                // disposing the parser will throw an exception if the parser is not idling
                _MessageParser?.Dispose();

                _WaitHandle?.Dispose();
                _WaitHandle = null;

                // do not clean up builder since we will not try to send any requests anymore

                lock (_CallbackInterfaceLock)
                {
                    // Cleared under the lock, so a subscriber call that is still running finishes
                    // before the reference is dropped.
                    _CallbackInterface = null;
                }
            }
        }
        /// <summary>
        /// Set at the start of the first Dispose call; later calls skip every step.
        /// </summary>
        private bool _DisposedValue = false;
    }
}
