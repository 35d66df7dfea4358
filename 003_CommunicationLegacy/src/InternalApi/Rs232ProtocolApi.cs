/*
 * Wraps an IOperationHandler that speaks the legacy RS232 boiler protocol and offers its
 * operations as IValue objects keyed by unique string IDs. Reads go through GetValues: it decodes
 * each unique ID into a raw ID and display type, groups the IDs by ValueCategory, runs one
 * category-specific request path per group and converts raw replies with the shared
 * RawValueScalingUtil. Writes take the mirror route through SetValuesForCategory and the
 * ConvertToRaw helpers. The Request* methods check IsCommandSupported and forward to one handler
 * call, while RequestList pages through list replies with retries. Scaling information, and the
 * counter lookup table for counter writes, must be loaded before values are converted.
 */
using Common;
using Common.Util;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Client;
using Communication.Common.Data;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Legacy.ProtocolImpl;
using Communication.Legacy.ProtocolImpl.MessageBuilder.Common;
using Communication.Legacy.ProtocolImpl.MessageParser.Common;
using Communication.Legacy.Util;
using Communication.Medium;
using log4net;
using Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using AnalogOutputValue = Communication.Common.Values.Concrete.AnalogOutputValue;
using ApiDefinitions = Communication.Common.Api.ApiDefinitions;
using TimeFrameLegacy = Communication.Common.Api.Requests.TimeFrameLegacy;

namespace Communication.Legacy.InternalApi
{
    /// <summary>
    /// This interface is the api that uses the legacy RS232 protocol.
    /// It was designed with the Api in mind so <see cref="IValue"/> and <see cref="IValue"/> types are used.
    /// It uses a <see cref="IOperationHandler"/> underneath for achieving all the operations defined by the legacy rs232 protocol.
    /// 
    /// <br/>
    /// Not range checks are performed inside this class. With the option <see cref="Util.RawValueScalingUtil.DoRangeChecks"/> range checks can be performed when performing value conversions.
    /// </summary>
    internal class Rs232ProtocolApi : IDisposable
    {
        /// <summary>
        /// One shared empty result returned by several NotSupported paths. It is a List behind a
        /// read-only interface, so no caller may cast it back and add to it; otherwise every later
        /// empty result would carry those items.
        /// </summary>
        private static readonly IReadOnlyCollection<IValue> EMPTY_VALUE_COLLECTION = new List<IValue>(0);
        /// <summary>
        /// Nullable because Dispose sets it to null. Members that use the ! operator then throw
        /// NullReferenceException, while IsCommandSupported and
        /// EnableHealthChecksAndNewErrorLogsTrigger test for null first and degrade instead.
        /// </summary>
        private IOperationHandler? _OperationHandler;
        /// <summary>
        /// Holds the per-ID scaling rules loaded by SetValueConversionInformation. Every
        /// raw-to-value and value-to-raw conversion in this class reads it, so its content decides
        /// the numbers clients see and the raw numbers sent to the controller.
        /// </summary>
        private readonly RawValueScalingUtil _RawValueScalingUtil;
        private readonly ILog _Logger;
        /// <summary>
        /// Maps a counter's raw value ID to the one-byte internal counter ID that the controller
        /// expects when a counter outside the fixed ID set is written. Only
        /// RequestSetCounterValuesById looks entries up; GetCurrentCounterLookupTableInformation
        /// only copies it.
        /// </summary>
        private readonly Dictionary<short, byte> _InternalCountersLookupTable = new Dictionary<short, byte>();
        /// <summary>
        /// Guards every read and write of the lookup table, so a reload cannot interleave with a
        /// lookup during a counter write or with the copy made by
        /// GetCurrentCounterLookupTableInformation.
        /// </summary>
        private readonly object _InternalCountersLookupTableLock = new object();

        /// <summary>
        /// If the current connection is successful and valid, this will return the connected boiler's version.
        /// </summary>
        public Communication.Common.Data.Version? ConnectedBoilerVersion
        {
            get
            {
                // Reads straight through to the handler. After Dispose the field is null, so this
                // getter throws NullReferenceException; it is also read by ConvertRawValue for the
                // remote adjuster offset.
                return _OperationHandler!.ConnectedBoilerVersion;
            }
        }
        /// <summary>
        /// The boiler controller type that is currently connected (after a connection was successful).
        /// </summary>
        public BoilerControllerType BoilerControllerType
        {
            get
            {
                // Several conversions branch on this value: Sps4000 changes error-group mapping
                // and how PumpControllerMode parameters are read and written, and Ltc3200 changes
                // severity mapping and how configuration codes are requested. It must therefore
                // describe the connected controller before those methods run.
                return _OperationHandler!.BoilerControllerType;
            }
        }

        /// <summary>
        /// Re-raises the handler's connection status changes to users of this class; it is wired in
        /// the constructor and unwired in Dispose.
        /// </summary>
        public event EventHandler<ConnectionStatusChangedEventArgs>? OnConnectionStatusChanged;

        private void OnOperationHandlerConnectionStatusChanged(object? sender, ConnectionStatusChangedEventArgs args)
        {
            // Forwards the original sender, so subscribers receive the operation handler as sender
            // rather than this instance; with no subscriber the null-conditional call does
            // nothing.
            OnConnectionStatusChanged?.Invoke(sender, args);
        }

        /// <summary>
        /// The established time difference between boiler and PC which must be added to some boiler readout value in order
        /// to get the real time stamp.
        /// 
        /// See also <see cref="GetTimestampNow"/>.
        /// </summary>
        public TimeSpan TimeDifference { get; set; } = TimeSpan.Zero;

        public Rs232ProtocolApi(ICommunicationAdapter medium, BoilerControllerType type, IBoilerTriggeredMessageCallback? callback)
        {
            // The logger and scaling helper are created first; the scaling helper starts empty and
            // produces correct numbers only after SetValueConversionInformation has been called.
            _Logger = Logger.Default();
            _RawValueScalingUtil = new RawValueScalingUtil();
            // Each instance builds its own OperationHandler on the given medium and controller
            // type; the optional callback is handed to it for boiler-triggered messages, and
            // Dispose later replaces it with null.
            _OperationHandler = new OperationHandler(medium, type);
            _OperationHandler.Subscribe(callback);
            // Subscribing here forwards status changes from the end of construction on; Dispose
            // removes this handler again before disposing the operation handler.
            _OperationHandler.OnConnectionStatusChanged += OnOperationHandlerConnectionStatusChanged;
        }

        /// <summary>
        /// Enable (default) or disable health checks against the boiler controller. More specifically, the status of the
        /// first network/field bus connection and the check if new error logs have been created. They may be used to trigger
        /// new actions or a resynchronization of the whole boiler data.
        /// 
        /// This state is shared for all <see cref="Rs232ProtocolApi"/> instances (also referring to legacy api users).
        /// It should be reset to the default after disposing of the last instance of this class or the last legacy api user.
        /// </summary>
        /// <param name="enable">True, to enable health checks (default). No enable to disable them;</param>
        public void EnableHealthChecksAndNewErrorLogsTrigger(bool enable)
        {
            // After Dispose the handler is null and the call does nothing. The flag is stored on
            // the handler, so this class keeps no copy of it and a new instance does not see an
            // earlier setting through this field.
            if (_OperationHandler != null)
            {
                _OperationHandler.IsPeriodicHealthAndNewErrorLogCheckEnabled = enable;
            }
        }

        /// <summary>
        /// Sets a list of IDs from free-text strings parameters. These parameters and their IDs are necessary in order to correctly communicate with the legacy boiler protocol.
        /// Without conversion it cannot be determined whether a request parameter is a free-text string. Note that some static hard-coded IDs are tested prior whether the entry could be an free-text string.
        /// This list may be cleared at <see cref="Dispose"/>.
        /// </summary>
        /// <param name="freeTextParameterIds">An IReadOnlyList containing string parameters ids.</param>
        public void SetFreeTextStringParameterIdsHint(IReadOnlyList<short> freeTextParameterIds)
        {
            // Passed straight to the handler. Unlike the health-check switch this uses the !
            // operator, so a call after Dispose throws NullReferenceException.
            _OperationHandler!.SetFreeTextStringParameterIdsHint(freeTextParameterIds);
        }

        /// <summary>
        /// Sets the scaling information for all raw values. Must be set prior any get/set values operation. Otherwise invalid conversions are applied.
        /// </summary>
        /// <param name="scalingInfos">An enumeration of all scaling information.</param>
        public void SetValueConversionInformation(IEnumerable<RawValueScalingInformation> scalingInfos)
        {
            // Clearing first makes each call a full replacement: IDs absent from the new
            // enumeration lose their scaling instead of keeping rules from a previous load.
            _RawValueScalingUtil.Clear();
            foreach (var scalingInfo in scalingInfos)
            {
                // Each entry is added in enumeration order; how repeated IDs are treated is
                // decided inside RawValueScalingUtil.AddConversionInformation.
                _RawValueScalingUtil.AddConversionInformation(scalingInfo);
            }
            // Trimming after the load frees unused capacity, since the rule set stays fixed until
            // the next full replacement.
            _RawValueScalingUtil.TrimExcess();
        }

        /// <summary>
        /// Sets the lookup table-like table of internal counter IDs (just-in-time) from received <see cref="CounterInfoListEntry"/>.
        /// This table is required to correctly set counter values (not only read). It must be set by the client after it has internally loaded all raw-ID-to-counter-ID mapping from the boiler controller.
        /// This table may be cleared at <see cref="Dispose"/>.
        /// </summary>
        /// <param name="counterIdsTable">A read-only list dedicated for the lookup table-like usage (index=raw-id(short), value=counter-id(byte)).</param>
        public void SetCounterLookupTableInformation(IReadOnlyList<(byte InternalId, short RawId)> counterIdsTable)
        {
            // Entries with raw ID 0 are filtered out and never reach the table. The filter is
            // lazy, so it is evaluated inside the lock below. Example: [(3,100),(5,0),(7,100)]
            // keeps only raw ID 100, and because the later pair overwrites the earlier one the
            // table ends as {100 → 7}.
            IEnumerable<(byte InternalId, short RawId)> internalCounterIdsAndRawIds = counterIdsTable.Where(x => x.RawId != 0);

            lock (_InternalCountersLookupTableLock)
            {
                // Clear and refill happen under one lock hold, so a concurrent counter write sees
                // either the old table or the complete new one, never a half-filled table.
                _InternalCountersLookupTable.Clear();
                foreach ((byte internalId, short rawId) in internalCounterIdsAndRawIds)
                {
                    _InternalCountersLookupTable[rawId] = internalId;
                }
                // The table is not changed again until the next reload, so trimming releases
                // capacity left over from a larger previous table.
                _InternalCountersLookupTable.TrimExcess();
            }
        }

        /// <summary>
        /// Gets the currently locally stored counter lookup table. Note that, this is just for debugging purposes and may be removed in the future. For operations, a caller should store its own lookup table.
        /// </summary>
        /// <returns>The table is a read-only dictionary where index=key=raw-id(short), value=counter-id(byte).</returns>
        public IReadOnlyDictionary<short, byte> GetCurrentCounterLookupTableInformation()
        {
            lock (_InternalCountersLookupTableLock)
            {
                // Returns a fresh dictionary copied while the lock is held, so the caller can
                // enumerate it without the lock and later reloads do not change it.
                return _InternalCountersLookupTable.ToDictionary(x => x.Key, x => x.Value);
            }
        }
        
        /// <summary>
        /// Use this to get a timestamp for values for now.
        /// </summary>
        /// <returns><see cref="DateTime.Now"/> with kind <see cref="DateTimeKind.Local"/>.</returns>
        public DateTime GetTimestampNow()
        {
            // DateTime.Now already has Local kind, so SpecifyKind keeps the value and only states
            // the kind explicitly. Every value timestamp created in this class comes from this
            // method.
            return DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Local);
        }

        public bool IsCommandSupported(MessageBuilderDefs.CommandId cmd, bool logWarning = true)
        {
            // A null handler means Dispose has run. Returning false here makes every guarded
            // Request* method answer NotSupported instead of throwing on the ! dereference that
            // follows the check.
            if (_OperationHandler == null)
            {
                _Logger.Fatal("Operation handler was null. This should not happen");
                return false;
            }
            // The decision is left to the handler, which knows the connected controller;
            // logWarning lets callers probe support without filling the log with warnings.
            bool supported = _OperationHandler.IsCommandSupported(cmd);
            if (!supported && logWarning)
            {
                _Logger.Warn($"Command {cmd} ({((byte)cmd).ToHexString()}) is not supported!");
            }

            return supported;
        }

        /// <summary>
        /// Requests the raw-values from the boiler controller for the given value IDs. Note that you must provide the unique value IDs and NOT the raw-IDs!
        /// The destination value types can be found by calling <see cref="UniqueIdUtil.GetCategory(MenuEntryDisplayType)"/>.
        /// </summary>
        /// <param name="uniqueValueIds">A list of unique value IDs.</param>
        /// <param name="values">The complete list of values. For each not recognized value ID null must be returned or the list may countain less values than requested.</param>
        /// <param name="cancellationToken">A cancellation token which can be used to cancel the operation (e.g. <see cref="TimeoutThreadCanceller.Token"/>).</param>
        /// <param name="progressAction">An optional action, which is invoked for every received value (raw-value converted to an <see cref="IValue"/>).</param>
        /// <returns>An error code.</returns>
        public ErrorCode GetValues(
            IReadOnlyList<string> uniqueValueIds,
            out IReadOnlyList<IValue> values,
            CancellationToken cancellationToken,
            Action<IValue>? progressAction = null)
        {
            // Null or empty input is rejected as a request format error before anything is sent;
            // the out list is assigned on every path, so callers never receive null.
            if (uniqueValueIds == null
                || uniqueValueIds.Count == 0)
            {
                values = new List<IValue>(0);
                return ErrorCode.FormatErrorRequest;
            }
            // A token that is already cancelled returns before any controller traffic; later
            // cancellation is handled inside each category path.
            if (cancellationToken.IsCancellationRequested)
            {
                values = new List<IValue>(0);
                return ErrorCode.Cancellation;
            }

            //request status codes
            bool requestBoilerPlantStatus = false;
            // The two status flags collect the pseudo-IDs during the loop, so the combined status
            // request is sent at most once per call even if an ID appears twice.
            bool requestBoilerStatus = false;

            var idsAndTypes = new List<(short RawId, MenuEntryDisplayType Type)>(uniqueValueIds.Count);
            for (int i = 0; i < uniqueValueIds.Count; i++)
            {
                string currentId = uniqueValueIds[i];
                // The two status pseudo-IDs are not decoded by UniqueIdUtil; they only set flags
                // and are answered from one combined status request after all categories have been
                // read.
                if (currentId.Equals("boiler_plant_status", StringComparison.Ordinal))
                {
                    requestBoilerPlantStatus = true;
                    continue;
                }
                if (currentId.Equals("boiler_status", StringComparison.Ordinal))
                {
                    requestBoilerStatus = true;
                    continue;
                }

                // Every other ID is decoded into its raw ID and display type; the display type
                // later decides both the category group and how the raw reply is converted.
                short rawId = UniqueIdUtil.FromUniqueId(currentId, out MenuEntryDisplayType displayType);
                idsAndTypes.Add((rawId, displayType));
            }
            //group them
            var groups = idsAndTypes.GroupBy(x => UniqueIdUtil.GetCategory(x.Type));

            // The capacity also counts the status IDs and is only a size hint; nothing depends on
            // it matching the result count.
            var responseValues = new List<IValue>(uniqueValueIds.Count);
            // Starts as UnknownError, so a request holding only status IDs creates no groups and
            // still has an error to report if the status request also fails.
            ErrorCode errorCode = ErrorCode.UnknownError;
            foreach (IGrouping<ValueCategory, (short, MenuEntryDisplayType)> group in groups)
            {
                ValueCategory category = group.Key;
                //get data and add to list
                var idsToRequest = group.ToList();
                // Each category runs its own request path. errorCode is overwritten by every
                // group, so after the loop it holds only the last group's result; a failed group
                // contributes no values but does not stop later groups.
                errorCode = GetValuesForCategory(category, idsToRequest, out IReadOnlyCollection<IValue>? responseForCategory, progressAction, cancellationToken);
                if (errorCode == ErrorCode.Success)
                {
                    // All category paths assign a non-null collection on success, so the ! only
                    // silences the compiler's nullability warning.
                    responseValues.AddRange(responseForCategory!);
                }
            }

            //if status codes must be requested, request and interpret them
            if (requestBoilerPlantStatus || requestBoilerStatus)
            {
                // Both status values come from a single GetBoilerAndSystemCondition request even
                // if only one was asked for. A failure here only leaves the status values out; it
                // does not change errorCode.
                ErrorCode statusErrorCode = RequestGetBoilerAndSystemStatus(cancellationToken, out IValue boilerPlantStatusValue, out IValue boilerStatusValue);
                if (statusErrorCode == ErrorCode.Success)
                {
                    if (requestBoilerPlantStatus)
                    {
                        responseValues.Add(boilerPlantStatusValue);
                    }
                    if (requestBoilerStatus)
                    {
                        responseValues.Add(boilerStatusValue);
                    }
                }
            }

            //set values
            values = responseValues;
            // Any returned value counts as success even when some groups failed. Example:
            // parameters return 3 values and the digital input group fails, so the caller gets
            // Success with 3 values. Only when nothing came back is the last group's code
            // returned; a status-only request that succeeds returns Success because its values
            // were added.
            if (values.Count > 0)
            {
                return ErrorCode.Success;
            }
            return errorCode;
        }

        /// <summary>
        /// Sets (executes) the requested value at the boiler controller. 
        /// One of <see cref="UniqueIdUtil.ManualOperationId"/>, <see cref="UniqueIdUtil.DigitalOutputManualModeId"/>, <see cref="UniqueIdUtil.AnalogOutputManualModeId"/> 
        /// or <see cref="UniqueIdUtil.DigitalInputManualModeId"/> may only be set in combination with corresponding *Value parameters. See <see cref="ApiDefinitions"/> for them.
        /// </summary>
        /// <param name="value">The value which should be set.</param>
        /// <param name="cancellationToken">A cancellation token which can be used to cancel the operation (e.g. <see cref="TimeoutThreadCanceller.Token"/>).</param>
        /// <param name="responseValue">The response value which is finally returned by the boiler.</param>
        /// <returns>An error code.</returns>
        public ErrorCode SetValue(IValue value, CancellationToken cancellationToken, out IValue? responseValue)
        {
            //input checks
            if (value == null)
            {
                responseValue = null;
                // A null value is a request format error; responseValue is null on every failure
                // path of this method.
                return ErrorCode.FormatErrorRequest;
            }
            if (cancellationToken.IsCancellationRequested)
            {
                responseValue = null;
                // A cancelled token returns before the category is even resolved, so nothing is
                // sent.
                return ErrorCode.Cancellation;
            }

            //set value
            ValueCategory category = UniqueIdUtil.GetCategory(value.Id);
            var values = new List<IValue> { value };
            // A single value goes through the same category path as a batch, wrapped in a
            // one-element list, so a counter value still runs inside the forcing wrapper.
            ErrorCode errorCode = SetValuesForCategory(category, values, out IReadOnlyCollection<IValue>? responseValues, cancellationToken);
            // Unless the category path answers Success with exactly one value, responseValue stays
            // null and the path's own code is returned as is. A path that succeeded but produced
            // no value therefore returns Success with a null responseValue.
            if (errorCode != ErrorCode.Success
                || responseValues?.Count != 1)
            {
                responseValue = null;
                return errorCode;
            }
            // The count check above ensures First() finds exactly one element.
            responseValue = responseValues.First();
            return ErrorCode.Success;
        }

        /// <summary>
        /// Sets (executes) the requested values at the boiler controller. 
        /// One of <see cref="UniqueIdUtil.ManualOperationId"/>, <see cref="UniqueIdUtil.DigitalOutputManualModeId"/>, <see cref="UniqueIdUtil.AnalogOutputManualModeId"/> 
        /// or <see cref="UniqueIdUtil.DigitalInputManualModeId"/> may only be set in combination with corresponding *Value parameters. See <see cref="ApiDefinitions"/> for them.
        /// </summary>
        /// <param name="values">The values which should be set.</param>
        /// <param name="cancellationToken">A cancellation token which can be used to cancel the operation (e.g. <see cref="TimeoutThreadCanceller.Token"/>).</param>
        /// <param name="responseValues">The response values which are finally returned by the boiler.</param>
        /// <returns>An error code.</returns>
        public ErrorCode SetValues(IReadOnlyList<IValue> values, CancellationToken cancellationToken, out IReadOnlyList<IValue> responseValues)
        {
            //input checks
            if (values == null
                || values.Count == 0)
            {
                responseValues = new List<IValue>(0);
                // Null or empty input is rejected before any write; the out list is still assigned
                // an empty list.
                return ErrorCode.FormatErrorRequest;
            }
            if (cancellationToken.IsCancellationRequested)
            {
                responseValues = new List<IValue>(0);
                // A token cancelled before the first group stops the call before anything is
                // written.
                return ErrorCode.Cancellation;
            }

            //group
            var groups = values.GroupBy(x => UniqueIdUtil.GetCategory(x.Id));
            // Groups are sent in the order their category first appears in the input, and the
            // responses are appended in that same group order, not in input order.
            var responses = new List<IValue>(values.Count);
            //set values
            foreach (IGrouping<ValueCategory, IValue> group in groups)
            {
                ValueCategory category = group.Key;
                var valuesForCategory = group.ToList();
                // The first failing group ends the whole call with an empty response list. Writes
                // from earlier groups have already reached the controller and are not undone, so
                // the caller cannot tell from the result which of them took effect.
                ErrorCode errorCode = SetValuesForCategory(category, valuesForCategory, out IReadOnlyCollection<IValue>? responseValuesForCategory, cancellationToken);
                if (errorCode != ErrorCode.Success)
                {
                    responseValues = new List<IValue>(0);
                    return errorCode;
                }
                // Only reached on Success, where every category path assigns a non-null
                // collection.
                responses.AddRange(responseValuesForCategory!);
            }

            responseValues = responses;
            // Success here means every group succeeded, although a group may have produced fewer
            // responses than values it sent.
            return ErrorCode.Success;
        }

        /// <summary>
        /// Request the pure Status8 of the boiler. If this communication succeeds, a connection to the boiler was successfully made.
        /// </summary>
        /// <param name="cancellation">Cancellation state.</param>
        /// <returns>Reply ErrorCode of OperationHandler::Ping.</returns>
        public ErrorCode RequestPing(CancellationToken cancellation)
        {
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.Echo))
            {
                return ErrorCode.NotSupported;
            }
            
            // The handler returns a reply and error pair; only the error code in Item2 is passed
            // on and the reply itself is dropped.
            return _OperationHandler!.Ping(cancellation).Item2;
        }
        
        /// <summary>
        /// Request the echo reply from the boiler. If this communication succeeds, a connection to the boiler was successfully made.
        /// </summary>
        /// <param name="cancellation">Cancellation state.</param>
        /// <returns>Reply ErrorCode of OperationHandler::Echo.</returns>
        public ErrorCode RequestEcho(CancellationToken cancellation)
        {
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.Echo))
            {
                return ErrorCode.NotSupported;
            }
            
            (Echo reply, var responseError) = _OperationHandler!.Echo(new Echo { Text = "hello" }, cancellation);
            // A reply that arrived with different text is treated as a failed round trip and
            // reported as ValidationFailed. The text is only compared when the handler reported
            // Success, so transport errors pass through unchanged.
            if (responseError == ErrorCode.Success && reply.Text != "hello")
            {
                _Logger.Error("Echo returned another text. Expected: 'hello', Actual: '" + reply.Text + "'");
                return ErrorCode.ValidationFailed;
            }
            return responseError;
        }

        /// <summary>
        /// Request the menu entry list from the boiler. After this method call the communication should still be fine.
        /// </summary>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
        /// <param name="menuEntries">The returned menu entries by the boiler.</param>
        /// <param name="receivedItemsCountHandler">Optionally, a received items count handler (event) can be added to display the progress of the action. This event is triggered after each successful (part) response.</param>
        /// <returns>ErrorCode of communication adapter.</returns>
        public ErrorCode RequestMenuEntryList(CancellationToken cancellationToken, out List<MenuListEntryReply> menuEntries, EventHandler<int>? receivedItemsCountHandler = null)
        {
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.GetMenuListEntry))
            {
                menuEntries = new List<MenuListEntryReply>(0);
                return ErrorCode.NotSupported;
            }
            
            // The first command starts the list; every later page is fetched with the second
            // command, which RequestList also reuses for the repeat request after a failed reply.
            const MessageBuilderDefs.CommandId firstEntryCmd = MessageBuilderDefs.CommandId.GetMenuListEntry;
            const MessageBuilderDefs.CommandId furtherEntriesCmd = MessageBuilderDefs.CommandId.GetMenuListEntryNextOrSameAgain;
            // menuEntries can hold a partial list when RequestList stops after repeated failures
            // or a cancellation, so callers must check the returned code before treating the list
            // as complete.
            return RequestList(firstEntryCmd, furtherEntriesCmd, out menuEntries, receivedItemsCountHandler, cancellationToken);
        }

        /// <summary>
        /// Request the parameters list of the boiler. After this method call the communication should still be fine.
        /// </summary>
        /// <param name="cancellation">Cancellation state.</param>
        /// <param name="parameterEntries">The returned parameter entries of the boiler.</param>
        /// <param name="receivedItemsCountHandler">Optionally, a received items count handler (event) can be added to display the progress of the action. This event is triggered after each successful (part) response.</param>
        /// <returns>ErrorCode of communication adapter.</returns>
        public ErrorCode RequestParameterMetaInfoList(CancellationToken cancellation, out List<ParameterListEntryReply> parameterEntries, EventHandler<int>? receivedItemsCountHandler = null)
        {
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.GetParameterListEntry))
            {
                parameterEntries = new List<ParameterListEntryReply>(0);
                return ErrorCode.NotSupported;
            }
            
            const MessageBuilderDefs.CommandId firstEntryCmd = MessageBuilderDefs.CommandId.GetParameterListEntry;
            const MessageBuilderDefs.CommandId furtherEntriesCmd = MessageBuilderDefs.CommandId.GetParameterListNextOrSameAgain;
            // Uses RequestList's default timeout; the progress handler receives a running count
            // that can exceed the number of entries in the list, because short replies are counted
            // too.
            return RequestList(firstEntryCmd, furtherEntriesCmd, out parameterEntries, receivedItemsCountHandler, cancellation);
        }

        /// <summary>
        /// Request the current values meta info list of the boiler. After this method call the communication should still be fine.
        /// </summary>
        /// <param name="cancellation">Cancellation state.</param>
        /// <param name="currentValueEntries">The returned current value entries of the boiler.</param>
        /// <param name="receivedItemsCountHandler">Optionally, a received items count handler (event) can be added to display the progress of the action. This event is triggered after each successful (part) response.</param>
        /// <returns>ErrorCode of communication adapter.</returns>
        public ErrorCode RequestCurrentValuesMetaInfoList(CancellationToken cancellation, out List<CurrentValuesListEntryReply> currentValueEntries, EventHandler<int>? receivedItemsCountHandler = null)
        {
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.GetCurrentValuesListEntry))
            {
                currentValueEntries = new List<CurrentValuesListEntryReply>(0);
                return ErrorCode.NotSupported;
            }
            
            const MessageBuilderDefs.CommandId firstEntryCmd = MessageBuilderDefs.CommandId.GetCurrentValuesListEntry;
            const MessageBuilderDefs.CommandId furtherEntriesCmd = MessageBuilderDefs.CommandId.GetCurrentValuesListEntryNextOrSameAgain;
            // Like the other list requests, the reply entries are de-duplicated by value inside
            // RequestList before they are returned.
            return RequestList(firstEntryCmd, furtherEntriesCmd, out currentValueEntries, receivedItemsCountHandler, cancellation);
        }

        /// <summary>
        /// Request the heating times list of the boiler. After this method call the communication should still be fine.
        /// </summary>
        /// <param name="cancellation">Cancellation state.</param>
        /// <param name="heatingTimeEntries">The returned heating time entries of the boiler.</param>
        /// <param name="receivedItemsCountHandler">Optionally, a received items count handler (event) can be added to display the progress of the action. This event is triggered after each successful (part) response.</param>
        /// <returns>ErrorCode of communication adapter.</returns>
        public ErrorCode RequestHeatingTimesList(CancellationToken cancellation, out List<HeatingTimeListEntryReply> heatingTimeEntries, EventHandler<int>? receivedItemsCountHandler = null)
        {
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.GetHeatingTimesListEntry))
            {
                heatingTimeEntries = new List<HeatingTimeListEntryReply>(0);
                return ErrorCode.NotSupported;
            }
            
            const MessageBuilderDefs.CommandId firstEntryCmd = MessageBuilderDefs.CommandId.GetHeatingTimesListEntry;
            const MessageBuilderDefs.CommandId furtherEntriesCmd = MessageBuilderDefs.CommandId.GetHeatingTimesListEntryNextOrSameAgain;
            // Heating time entries are fetched as a full list here; RequestHeatingTimesById
            // instead reads single schedules by ID for GetValues.
            return RequestList(firstEntryCmd, furtherEntriesCmd, out heatingTimeEntries, 
                receivedItemsCountHandler, cancellation);
        }

        /// <summary>
        /// Request the information texts (for bit values) list of the boiler. After this method call the communication should still be fine.
        /// </summary>
        /// <param name="cancellation">Cancellation state.</param>
        /// <param name="infoTexts">The returned information text lists entries of the boiler.</param>
        /// <param name="receivedItemsCountHandler">Optionally, a received items count handler (event) can be added to display the progress of the action. This event is triggered after each successful (part) response.</param>
        /// <returns>ErrorCode of communication adapter.</returns>
        public ErrorCode RequestInfoTextsList(CancellationToken cancellation, out List<InfoTextListEntryReply> infoTexts, EventHandler<int>? receivedItemsCountHandler = null)
        {
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.GetInfoTextsListEntry))
            {
                infoTexts = new List<InfoTextListEntryReply>(0);
                return ErrorCode.NotSupported;
            }
            
            const MessageBuilderDefs.CommandId firstEntryCmd = MessageBuilderDefs.CommandId.GetInfoTextsListEntry;
            const MessageBuilderDefs.CommandId furtherEntriesCmd = MessageBuilderDefs.CommandId.GetInfoTextsListEntryNextOrSameAgain;
            // The returned texts are handed over as the controller sent them; no mapping to values
            // happens in this class.
            return RequestList(firstEntryCmd, furtherEntriesCmd, out infoTexts, 
                receivedItemsCountHandler, cancellation);
        }

        /// <summary>
        /// Request the error lists list of the boiler. After this method call the communication should still be fine.
        /// </summary>
        /// <param name="cancellation">Cancellation state.</param>
        /// <param name="errorListEntries">The returned error list entries of the boiler.</param>
        /// <param name="receivedItemsCountHandler">Optionally, a received items count handler (event) can be added to display the progress of the action. This event is triggered after each successful (part) response.</param>
        /// <returns>ErrorCode of communication adapter.</returns>
        public ErrorCode RequestErrorsList(CancellationToken cancellation, out List<ErrorListEntryReply> errorListEntries, EventHandler<int>? receivedItemsCountHandler = null)
        {
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.GetErrorsListEntry))
            {
                errorListEntries = new List<ErrorListEntryReply>(0);
                return ErrorCode.NotSupported;
            }
            
            const MessageBuilderDefs.CommandId firstEntryCmd = MessageBuilderDefs.CommandId.GetErrorsListEntry;
            const MessageBuilderDefs.CommandId furtherEntriesCmd = MessageBuilderDefs.CommandId.GetErrorsListEntryNextOrSameAgain;
            // The error list is paged with a per-entry timeout of 6000 instead of RequestList's
            // default of 2000, in whatever unit the handler applies to its timeout argument.
            var error = RequestList(
                firstEntryCmd, 
                furtherEntriesCmd, 
                out errorListEntries, 
                receivedItemsCountHandler, 
                cancellation,
                6000);

            return error;
        }

        /// <summary>
        /// Request the new errors list. After this method call the communication should still be fine.
        /// </summary>
        /// <param name="cancellation">Cancellation state.</param>
        /// <param name="errorListEntries">The returned error list entries of the boiler.</param>
        /// <param name="receivedItemsCountHandler">Optionally, a received items count handler (event) can be added to display the progress of the action. This event is triggered after each successful (part) response.</param>
        /// <returns>ErrorCode of communication adapter.</returns>
        public ErrorCode RequestNewErrorsList(CancellationToken cancellation, out List<ErrorListEntryReply> errorListEntries, EventHandler<int>? receivedItemsCountHandler = null)
        {
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.GetErrorsNew))
            {
                errorListEntries = new List<ErrorListEntryReply>(0);
                return ErrorCode.NotSupported;
            }
            
            const MessageBuilderDefs.CommandId firstEntryCmd = MessageBuilderDefs.CommandId.GetErrorsNew;
            const MessageBuilderDefs.CommandId furtherEntriesCmd = MessageBuilderDefs.CommandId.GetErrorsListEntryNextOrSameAgain;
            // Only the first command differs from RequestErrorsList: new errors start with
            // GetErrorsNew but continue with the same GetErrorsListEntryNextOrSameAgain command as
            // the full error list, and they use the default timeout.
            return RequestList(firstEntryCmd, furtherEntriesCmd, out errorListEntries, receivedItemsCountHandler, cancellation);
        }

        /// <summary>
        /// Request the configuration codes list of the boiler. For new controllers (MCU, SPS) this request MUST happen while the SPS (not BCU) is releases. Otherwise the reply will be out of date.
        /// After this method call the communication should still be fine.
        /// </summary>
        /// <param name="cancellation">Cancellation state.</param>
        /// <param name="response">The returned boiler configuration codes of the boiler.</param>
        /// <param name="receivedItemsCountHandler">Optionally, a received items count handler (event) can be added to display the progress of the action. This event is triggered after each successful (part) response.</param>
        /// <returns>An error code.</returns>
        public ErrorCode RequestConfigurationCodes(CancellationToken cancellation, out BoilerConfigurationReply response, EventHandler<int>? receivedItemsCountHandler = null)
        {
            if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetBoilerConfiguration))
            {
                response = default;
                return ErrorCode.NotSupported;
            }
            // Ltc3200 controllers answer the configuration in one reply; every other controller
            // type pages it as a list of BoilerConfigurationEntry items through RequestList.
            if (_OperationHandler!.BoilerControllerType == BoilerControllerType.Ltc3200)
            {
                (response, ErrorCode bcuErrorCode) = _OperationHandler.GetBoilerConfiguration(cancellation);
                return bcuErrorCode;
            }
            ErrorCode errorCode = RequestList(
                MessageBuilderDefs.CommandId.GetBoilerConfigurationSpsList,
                MessageBuilderDefs.CommandId.GetBoilerConfigurationSpsListNextOrSameAgain,
                out List<BoilerConfigurationEntry> configurationEntries,
                receivedItemsCountHandler,
                cancellation);
            // The reply is built even when RequestList failed, so the caller gets whatever entries
            // arrived (possibly none) together with the error code.
            response = new BoilerConfigurationReply { BoilerConfigurationCodes = configurationEntries };
            return errorCode;
        }

        /// <summary>
        /// Request the translated texts of the boiler. After this method call the communication should still be fine.
        /// </summary>
        /// <param name="cancellation">Cancellation state.</param>
        /// <param name="parameterTexts">The returned parameters texts lists entries of the boiler.</param>
        /// <param name="receivedItemsCountHandler">Optionally, a received items count handler (event) can be added to display the progress of the action. This event is triggered after each successful (part) response.</param>
        /// <returns>ErrorCode of communication adapter.</returns>
        public ErrorCode RequestStringParameterTextsList(CancellationToken cancellation,
            out List<StringParameterTextsListEntryReply> parameterTexts, EventHandler<int>? receivedItemsCountHandler = null)
        {
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.GetParameterTextsListEntry))
            {
                parameterTexts = new List<StringParameterTextsListEntryReply>(0);
                return ErrorCode.NotSupported;
            }
            
            const MessageBuilderDefs.CommandId firstEntryCmd = MessageBuilderDefs.CommandId.GetParameterTextsListEntry;
            const MessageBuilderDefs.CommandId furtherEntriesCmd = MessageBuilderDefs.CommandId.GetParameterTextsListEntryNextOrSameAgain;
            // Parameter texts and unit texts below use separate command pairs but the same paging,
            // retry and de-duplication logic.
            return RequestList(firstEntryCmd, furtherEntriesCmd, out parameterTexts, receivedItemsCountHandler, cancellation);
        }

        /// <summary>
        /// Request the translated texts of the boiler. After this method call the communication should still be fine.
        /// </summary>
        /// <param name="cancellation">Cancellation state.</param>
        /// <param name="unitTexts">The returned unit texts lists entries of the boiler.</param>
        /// <param name="receivedItemsCountHandler">Optionally, a received items count handler (event) can be added to display the progress of the action. This event is triggered after each successful (part) response.</param>
        /// <returns>ErrorCode of communication adapter.</returns>
        public ErrorCode RequestUnitTextsList(CancellationToken cancellation, out List<UnitTextsListEntryReply> unitTexts,
            EventHandler<int>? receivedItemsCountHandler = null)
        {
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.GetUnitTextsListEntry))
            {
                unitTexts = new List<UnitTextsListEntryReply>(0);
                return ErrorCode.NotSupported;
            }
            
            const MessageBuilderDefs.CommandId firstEntryCmd = MessageBuilderDefs.CommandId.GetUnitTextsListEntry;
            const MessageBuilderDefs.CommandId furtherEntriesCmd = MessageBuilderDefs.CommandId.GetUnitTextsListEntryNextOrSameAgain;
            // The language of returned texts is controlled elsewhere; the list itself is fetched
            // without any language argument here.
            return RequestList(firstEntryCmd, furtherEntriesCmd, out unitTexts, receivedItemsCountHandler, cancellation);
        }

        /// <summary>
        /// Sets the switch times of the selected weekday. After this method call the communication should still be fine.
        /// </summary>
        /// <param name="request">Request.</param>
        /// <param name="cancellation">Cancellation state.</param>
        /// <param name="response">The returned (checksum corrected) response.</param>
        /// <returns>ErrorCode of communication adapter.</returns>
        public ErrorCode RequestSetHeatingTime(
            SetHeatingTimeCall request, CancellationToken cancellation, 
            out HeatingTimeListEntryReply response)
        {
            // Every forwarding Request* method follows this shape: an unsupported command returns
            // NotSupported with a default response and sends nothing; otherwise the handler's
            // reply and error code are passed through unchanged.
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.SetHeatingTime))
            {
                response = default;
                return ErrorCode.NotSupported;
            }
            (response, ErrorCode responseError) = _OperationHandler!.SetHeatingTime(request, cancellation);
            // response carries the handler's reply as it was returned; callers should only rely on
            // it when the code is Success.
            return responseError;
        }
        
        /// <summary>
        /// Sets the configurations codes the selected weekday or all weekdays. After this method call the communication should still be fine.
        /// </summary>
        /// <param name="request">Request.</param>
        /// <param name="cancellation">Cancellation state.</param>
        /// <param name="response">The returned (checksum corrected) response.</param>
        /// <returns>ErrorCode of communication adapter.</returns>
        public ErrorCode RequestSetBoilerConfigurationCode(
            SetBoilerConfigurationCall request, CancellationToken cancellation,
            out SetBoilerConfigurationReply response)
        {
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.SetBoilerConfiguration))
            {
                response = default;
                return ErrorCode.NotSupported;
            }
            (response, ErrorCode responseError) = _OperationHandler!.SetConfigurationCodes(request, cancellation);
            // The reply type differs from the request type; nothing in this method inspects the
            // reply before returning the error code.
            return responseError;
        }
        
        /// <summary>
        /// Reset the SPS parameters to the default or information in EEPROM. After this method call the communication should still be fine.
        /// </summary>
        /// <param name="request">Request.</param>
        /// <param name="cancellation">Cancellation state.</param>
        /// <param name="response">The returned (checksum corrected) response.</param>
        /// <returns>ErrorCode of communication adapter.</returns>
        public ErrorCode RequestSetToDefaultValues(
            SetDefaultValuesCall request, CancellationToken cancellation,
            out SetDefaultValuesReply response)
        {
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.ResetToDefaultValues))
            {
                response = default;
                return ErrorCode.NotSupported;
            }
            (response, ErrorCode responseError) = _OperationHandler!.ResetDefaultValues(request, cancellation);
            // No local state is reset after defaults are restored; any scaling information or
            // lookup tables loaded earlier stay in place until the caller reloads them.
            return responseError;
        }

        private ErrorCode RequestGetBoilerAndSystemStatus(CancellationToken cancellation, out IValue boilerPlantStatusValue, out IValue boilerStatusValue)
        {
            // Both outs start as null!, so every failure return leaves them null; GetValues only
            // reads them after a Success.
            boilerPlantStatusValue = null!;
            boilerStatusValue = null!;
            //check if command is supported
            if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetBoilerAndSystemCondition))
            {
                // A controller without this command makes GetValues silently omit the status
                // pseudo-IDs, since GetValues ignores a non-Success code here.
                return ErrorCode.NotSupported;
            }

            (BoilerAndSystemConditionReply reply, ErrorCode responseError) =
                _OperationHandler!.GetResponseWithoutRequestData<BoilerAndSystemConditionReply>(MessageBuilderDefs.CommandId.GetBoilerAndSystemCondition, cancellation);
            if (responseError == ErrorCode.Success)
            {
                // Both status values share one timestamp and carry the numeric state together with
                // the controller's text. They are built with the same trailing false flag that
                // ConvertRawValue uses for current values, whereas parameter values pass true.
                DateTime currentTime = GetTimestampNow();
                boilerPlantStatusValue = new IntStringPairValue("boiler_plant_status", currentTime, (int)reply.SystemState, reply.SystemStateText, false);
                boilerStatusValue = new IntStringPairValue("boiler_status", currentTime, (int)reply.BoilerState, reply.BoilerStateText, false);
            }
            return responseError;
        }
        
        /// <summary>
        /// Sets the system time (performed by the boiler controller). After this method call the communication should still be fine.
        /// </summary>
        /// <param name="request">Request.</param>
        /// <param name="cancellationToken">A cancellation token which can be used to cancel the operation (e.g. <see cref="TimeoutThreadCanceller.Token"/>).</param>
        /// <param name="response">Checksum corrected reply message.</param>
        /// <returns>ErrorCode of communication adapter.</returns>
        public ErrorCode RequestSetSystemTime(SetSystemTimeCall request, CancellationToken cancellationToken, out SetSystemTimeReply response)
        {
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.SetSystemTime))
            {
                response = default;
                return ErrorCode.NotSupported;
            }
            (response, ErrorCode responseError) = _OperationHandler!.SetSystemTime(request, cancellationToken);
            // The handler performs the time change; the reply type is passed back unchanged for
            // the caller to inspect.
            return responseError;
        }

        public ErrorCode RequestGetVersionAndSystemTime(CancellationToken cancellationToken, out VersionAndSystemTimeReply response, int? timeoutMs = null)
        {
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.GetSystemTimeAndVersion))
            {
                response = default;
                return ErrorCode.NotSupported;
            }
            
            (response, ErrorCode responseError) = _OperationHandler!.GetResponseWithoutRequestData<VersionAndSystemTimeReply>(MessageBuilderDefs.CommandId.GetSystemTimeAndVersion, cancellationToken, timeoutMs);
            // timeoutMs is passed through unchanged, null included, so callers can give this
            // single request its own timeout.
            return responseError;
        }
        
        public ErrorCode RequestGetTouchVersions(TouchVersionCall request, CancellationToken cancellationToken, out TouchVersionReply response)
        {
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.GetTouchVersion))
            {
                response = default;
                return ErrorCode.NotSupported;
            }
            (response, ErrorCode responseError) = _OperationHandler!.GetTouchVersion(request, cancellationToken);
            // Version details come from the request object, which selects what is asked; the reply
            // is passed back without interpretation.
            return responseError;
        }
        
        public ErrorCode RequestGetVisualizationStatusCode(CancellationToken cancellationToken, out VisualizationStatusFlagReply response)
        {
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.GetVisualizationStatusByte))
            {
                response = default;
                return ErrorCode.NotSupported;
            }
            
            (response, ErrorCode responseError) = _OperationHandler!.GetResponseWithoutRequestData<VisualizationStatusFlagReply>(MessageBuilderDefs.CommandId.GetVisualizationStatusByte, cancellationToken);
            // ExecuteWithForcingEnabled uses this reply to test the ForcingIsEnabled flag before
            // counter writes, with CancellationToken.None.
            return responseError;
        }

        public ErrorCode RequestGetCustomerAndBoilerData(CancellationToken cancellationToken, out CustomerAndBoilerDataReply response)
        {
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.GetCustomerAndBoilerData))
            {
                response = default;
                return ErrorCode.NotSupported;
            }
            
            (response, ErrorCode responseError) = _OperationHandler!.GetResponseWithoutRequestData<CustomerAndBoilerDataReply>(MessageBuilderDefs.CommandId.GetCustomerAndBoilerData, cancellationToken);
            // The reply holds the data as read; RequestSetCustomerAndBoilerData returns the same
            // reply type after writing.
            return responseError;
        }
        
        public ErrorCode RequestSetCustomerAndBoilerData(SetCustomerAndBoilerDataCall request, CancellationToken cancellationToken, out CustomerAndBoilerDataReply response)
        {
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.GetCustomerAndBoilerData))
            {
                response = default;
                return ErrorCode.NotSupported;
            }
            (response, ErrorCode responseError) = _OperationHandler!.SetBoilerAndCustomerData(request, cancellationToken);
            return responseError;
        }

        public ErrorCode RequestSetTextsLanguage(SetRequestedTextsLanguageCall request, CancellationToken cancellationToken, out SetRequestedTextsLanguageReply response)
        {
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.SetRequestedTextsLanguage))
            {
                response = default;
                return ErrorCode.NotSupported;
            }
            (response, ErrorCode responseError) = _OperationHandler!.SetRequestedTextsLanguage(request, cancellationToken);
            // This overload sets the language of texts requested over the protocol; the overload
            // below, selected by the request type, sets the controller panel language.
            return responseError;
        }
        
        public ErrorCode RequestSetTextsLanguage(SetControllerLanguageCall request, CancellationToken cancellationToken, out SetControllerLanguageReply response)
        {
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.SetControllerLanguage))
            {
                response = default;
                return ErrorCode.NotSupported;
            }
            (response, ErrorCode responseError) = _OperationHandler!.SetControlPanelLanguage(request, cancellationToken);
            // Both language overloads share the method name, so the compiler picks one by the
            // request argument's type.
            return responseError;
        }

        public ErrorCode RequestGetAccessRights(GetAccessRightsCall request, CancellationToken cancellationToken, out GetAccessRightsReply response)
        {
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.GetAccessLevel))
            {
                response = default;
                return ErrorCode.NotSupported;
            }
            (response, ErrorCode responseError) = _OperationHandler!.GetAccessRights(request, cancellationToken);
            // The access level is obtained from the handler; this class does not store it or
            // restrict other calls based on it.
            return responseError;
        }
        
        public ErrorCode RequestRemoteControl(BoilerRemoteControlCall request, CancellationToken cancellationToken, out BoilerRemoteControlReply response)
        {
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.BoilerRemoteControl))
            {
                response = default;
                return ErrorCode.NotSupported;
            }
            (response, ErrorCode responseError) = _OperationHandler!.SetBoilerPowerState(request, cancellationToken);
            // The request is forwarded to the handler's SetBoilerPowerState; the reply carries the
            // controller's answer.
            return responseError;
        }
        
        public ErrorCode RequestSetHeatingCircuitStatus(SetHeatingCircuitStateCall request, CancellationToken cancellationToken, out HeatingCircuitStateReply response)
        {
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.GetBoilerConfigurationSpsList))
            {
                response = default;
                return ErrorCode.NotSupported;
            }
            (response, ErrorCode responseError) = _OperationHandler!.SetHeatingCircuitState(request, cancellationToken);
            // A single circuit state is written here; reading circuit states for GetValues happens
            // in RequestGetHeatingCircuitStates.
            return responseError;
        }
        
        public ErrorCode RequestGetWaterBoilerStatus(WaterBoilerStateCall request, CancellationToken cancellationToken, out WaterBoilerStateReply response)
        {
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.GetBoilerConfigurationSpsListNextOrSameAgain))
            {
                response = default;
                return ErrorCode.NotSupported;
            }
            (response, ErrorCode responseError) = _OperationHandler!.GetWaterBoilerState(request, cancellationToken);
            // The tank number in the request is passed unchanged; unlike RequestWaterBoilerStates
            // no shift from a 1-based ID is applied here.
            return responseError;
        }
        
        public ErrorCode RequestSetWaterBoilerStatus(SetWaterBoilerStateCall request, CancellationToken cancellationToken, out WaterBoilerStateReply response)
        {
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.GetBoilerConfigurationSpsListNextOrSameAgain))
            {
                response = default;
                return ErrorCode.NotSupported;
            }
            (response, ErrorCode responseError) = _OperationHandler!.SetWaterBoilerState(request, cancellationToken);
            // The written state is only echoed in the reply; no value object is built for it.
            return responseError;
        }
        
        public ErrorCode RequestSetForcing(SetForcingCall request, CancellationToken cancellationToken, out SetForcingReply response)
        {
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.SetForcing))
            {
                response = default;
                return ErrorCode.NotSupported;
            }
            (response, ErrorCode responseError) = _OperationHandler!.EnableForcing(request, cancellationToken);
            // Also used by ExecuteWithForcingEnabled to switch forcing on and off around counter
            // writes, always with CancellationToken.None there.
            return responseError;
        }
        
        public ErrorCode RequestAcknowledgeError(AcknowledgeErrorCall request, CancellationToken cancellationToken, out AcknowledgeErrorReply response)
        {
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.ExternalSubCommandAckError))
            {
                response = default;
                return ErrorCode.NotSupported;
            }
            (response, ErrorCode responseError) = _OperationHandler!.AcknowledgeError(request, cancellationToken);
            // Acknowledgement goes through the handler's AcknowledgeError; the reply is passed
            // back without checking whether the error left the list.
            return responseError;
        }
        
        public ErrorCode RequestTriggerButton(TriggerMasterDisplayButtonCall request, CancellationToken cancellationToken, out TriggerMasterDisplayButtonReply response)
        {
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.ExternalSubCommandAckTriggerButton))
            {
                response = default;
                return ErrorCode.NotSupported;
            }
            (response, ErrorCode responseError) = _OperationHandler!.TriggerButtonFunction(request, cancellationToken);
            // The button is named by the request; the handler sends it as an external sub-command.
            return responseError;
        }
        
        public ErrorCode RequestSetReleaseCode(SetBoilerReleaseCall request, CancellationToken cancellationToken, out SetBoilerReleaseReply response)
        {
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.ExternalSubCommandBoilerReleaseCode))
            {
                response = default;
                return ErrorCode.NotSupported;
            }
            (response, ErrorCode responseError) = _OperationHandler!.SetBoilerReleaseCode(request, cancellationToken);
            // The release code is forwarded as given; no validation of its content happens here.
            return responseError;
        }

        public ErrorCode RequestGetCountersArray(GetCountersArrayCall request, CancellationToken cancellationToken, out GetCountersArrayReply response)
        {
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.GetInternalCounter))
            {
                response = default;
                return ErrorCode.NotSupported;
            }
            (response, ErrorCode responseError) = _OperationHandler!.GetInternalCounters(request, cancellationToken);
            // Counters are read as an array here; writing a counter goes through
            // RequestSetCounterValuesById and the counter lookup table instead.
            return responseError;
        }

        /// <summary>
        /// Checks if <see cref="RawValueScalingInformation"/> is available from a previous call to <see cref="SetValueConversionInformation"/>.
        /// </summary>
        /// <param name="paramId">The raw parameter ID.</param>
        /// <returns>True, if scaling info for the ID is present and a conversion is possible.</returns>
        public bool HasScalingInformationForParameterId(int paramId)
        {
            // Only the Parameter category is queried; scaling rules for current values are not
            // visible through this method.
            return _RawValueScalingUtil.HasScalingInformationForId(RawValueScalingInformation.Category.Parameter, paramId);
        }
        
        /// <summary>
        /// Tries to get the corresponding <see cref="ErrorGroup"/> from <see cref="AreaTypeFlags"/>. Note: Some flags do not represent an error group (e.g. acknowledgement states) and cannot be cast!
        /// </summary>
        /// <param name="areaTypeFlags">The flags.</param>
        /// <param name="errorGroup">The corresponding error group or unknown, which indicates that the call was not successful.</param>
        /// <returns>A boolean indicating whether the (potentially new) area type flags could be parsed.</returns>
        public bool TryGetGroupFromAreaTypeFlags(AreaTypeFlags areaTypeFlags, out ErrorGroup errorGroup)
        {
            // For Sps4000 every flag combination maps to Boiler and succeeds, including flags that
            // carry no area at all.
            if (this.BoilerControllerType == BoilerControllerType.Sps4000)
            {
                errorGroup = ErrorGroup.Boiler;
                return true;
            }
            // Areas are tested in a fixed order, so flags with several areas set resolve to the
            // first match: Boiler, then Delivery, then Environment. Example: Delivery combined
            // with Environment yields Delivery.
            if (areaTypeFlags.HasFlag(AreaTypeFlags.Boiler))
            {
                errorGroup = ErrorGroup.Boiler;
                return true;
            }
            if (areaTypeFlags.HasFlag(AreaTypeFlags.Delivery))
            {
                errorGroup = ErrorGroup.Delivery;
                return true;
            }
            if (areaTypeFlags.HasFlag(AreaTypeFlags.Environment))
            {
                errorGroup = ErrorGroup.Environment;
                return true;
            }

            // Flags without any of the three areas, such as pure acknowledgement states, give
            // Unknown and false.
            errorGroup = ErrorGroup.Unknown;
            return false;
        }

        /// <summary>
        /// Tries to get the corresponding <see cref="Severity"/> from <see cref="AreaTypeFlags"/>. Note: Some flags do not represent an error group (e.g. acknowledgement states) and cannot be cast!
        /// </summary>
        /// <param name="areaTypeFlags">The flags.</param>
        /// <param name="severity">The corresponding severity or default, which indicates that the call was not successful.</param>
        /// <returns>A boolean indicating whether the (potentially new) area type flags could be parsed.</returns>
        public bool TryGetSeverityFromAreaTypeFlags(AreaTypeFlags areaTypeFlags, out Severity severity)
        {
            // Tested in the order Alarm, Error, Info, Warning, so the first match wins. Example: a
            // value carrying both Alarm and Warning reports Alarm.
            if (areaTypeFlags.HasFlag(AreaTypeFlags.Alarm))
            {
                severity = Severity.Alarm;
                return true;
            }

            if (areaTypeFlags.HasFlag(AreaTypeFlags.Error))
            {
                severity = Severity.Error;
                return true;
            }

            if (areaTypeFlags.HasFlag(AreaTypeFlags.Info))
            {
                // Ltc3200 controllers have their Info flag reported as Warning severity; all other
                // controller types keep Info.
                severity = this.BoilerControllerType == BoilerControllerType.Ltc3200 ? Severity.Warning : Severity.Info;
                return true;
            }

            if (areaTypeFlags.HasFlag(AreaTypeFlags.Warning))
            {
                severity = Severity.Warning;
                return true;
            }
            //in this case it is not an error flag (several other states are possible!).

            severity = Severity.Warning;
            // A false return still sets severity to Warning, so callers must check the result
            // before using the severity.
            return false;
        }

        /// <summary>
        /// Tries to set an <see cref="ErrorLogEventFlags"/> from an <see cref="ErrorEvent"/>.
        /// </summary>
        /// <param name="eventStatus">The event status flag.</param>
        /// <param name="eventFlags">The resulting flags if the call is successful, otherwise <see cref="ErrorLogEventFlags.None"/>.</param>
        /// <returns>True if the cast was successfully, otherwise false.</returns>
        public static bool TryGetEventFlagsFromAreaTypeFlags(ErrorEvent eventStatus, out ErrorLogEventFlags eventFlags)
        {
            // None is assigned up front so an unknown event state leaves a defined value on the
            // false path.
            eventFlags = ErrorLogEventFlags.None;
            // Arrived, Ack and Gone map one-to-one to Created, Acknowledged and Solved; any other
            // ErrorEvent returns false. The method is static because it needs neither the handler
            // nor the controller type.
            if (eventStatus == ErrorEvent.Arrived)
            {
                eventFlags = ErrorLogEventFlags.Created;
                return true;
            }

            if (eventStatus == ErrorEvent.Ack)
            {
                eventFlags = ErrorLogEventFlags.Acknowledged;
                return true;
            }

            if (eventStatus == ErrorEvent.Gone)
            {
                eventFlags = ErrorLogEventFlags.Solved;
                return true;
            }
            //invalid state
            return false;
        }

        /// <summary>
        /// Pages through a controller list: one first-entry request, then further-entry requests
        /// while the last entry reports more to come. caller is filled by the compiler with the
        /// calling method's name and is logged and passed to the handler. T is a struct
        /// implementing IListEntry, so HasFurtherEntries can be read from every reply and Distinct
        /// compares entries by value.
        /// </summary>
        private ErrorCode RequestList<T>(MessageBuilderDefs.CommandId firstEntryCmd,
                                         MessageBuilderDefs.CommandId furtherEntriesCmd,
                                         out List<T> result,
                                         EventHandler<int>? receivedItemsCountHandler,
                                         CancellationToken cancellation,
                                         int timeout = 2000,
                                         [CallerMemberName] string? caller = null) where T : struct, IListEntry
        {
            // result is always a fresh list, so even early returns hand the caller a non-null
            // list.
            result = new List<T>();

            // Counts every reply that advanced the list, including short EarlyEnd replies that add
            // no entry, so the progress number can exceed result.Count.
            int receivedItemsCount = 0;

            //1. First entry
            ErrorCode responseError = _OperationHandler!.GetFirstListEntry<T>(firstEntryCmd, cancellation, out T currentListEntry, timeout, caller);

            //special case: sometimes a single entry is returned:
            if (responseError == ErrorCode.EarlyEnd && !currentListEntry.HasFurtherEntries())
            {
                _Logger.Warn(caller + " Received a short response for type " + typeof(T).Name
                                    + " (only 'next' field set to no without any further payload) already at the first entry!"
                                    + $"\nCommands: {((byte)firstEntryCmd).ToHexString()} ({firstEntryCmd}), {((byte)furtherEntriesCmd).ToHexString()} ({furtherEntriesCmd})");
                // A first reply flagged EarlyEnd that reports no further entries is taken as an
                // empty list: the method returns Success with zero items and never enters the
                // paging loop.
                return ErrorCode.Success;
            }

            // Only Success and EarlyEnd go on to paging; any other first-entry error is returned
            // at once with an empty result, without retries.
            switch (responseError)
            {
                case ErrorCode.Success:
                case ErrorCode.EarlyEnd:
                    // An EarlyEnd first reply that still reports further entries adds nothing but
                    // paging continues from it.
                    if (responseError == ErrorCode.Success)
                    {
                        result.Add(currentListEntry);
                        receivedItemsCountHandler?.Invoke(this, ++receivedItemsCount);
                    }
                    //2. Further entries
                    bool askOneMoreTime = false;
                    // Counts consecutive failed requests; it resets on every full entry, so three
                    // failures, a success and three more failures do not abort.
                    int currentRetryCount = 0;
                    // Read from the first entry even when it was a short EarlyEnd reply; its flag
                    // alone decides whether paging starts.
                    bool furtherEntriesAvailable = currentListEntry.HasFurtherEntries();
                    // Counts short replies that still claim more entries. Only a full entry resets
                    // it, so ten of them without a full entry in between end the list.
                    int earlyEndLoopDetectionCounter = 0;
                    // Loops while the last accepted reply promised more, or while a failed request
                    // has to be repeated.
                    while (furtherEntriesAvailable || askOneMoreTime)
                    {
                        // Assigned by the out argument of the next call; when that call fails it
                        // is not read before the next pass.
                        T nextListEntry;
                        // askOneMoreTime is true only on the pass right after a failure, so the
                        // handler is told that this request repeats the previous one instead of
                        // advancing to a new entry.
                        responseError = _OperationHandler.GetFurtherListEntry(furtherEntriesCmd, askOneMoreTime, cancellation, out nextListEntry, timeout, caller);
                        //we received the requested resent (this time), so set it back to false
                        askOneMoreTime = false;
                        if (responseError == ErrorCode.Success)
                        {
                            //note, due to limited speed of CAN bus, the connection might be reset by error!
                            earlyEndLoopDetectionCounter = 0;
                            // Both counters reset on a full entry, so earlier failures and short
                            // replies no longer count toward their limits.
                            currentRetryCount = 0;
                            result.Add(nextListEntry);
                            receivedItemsCountHandler?.Invoke(this, ++receivedItemsCount);
                            //note: must be last because this will start a new request (overwritten by the one before)
                            furtherEntriesAvailable = nextListEntry.HasFurtherEntries();
                        }
                        else if (responseError == ErrorCode.EarlyEnd)
                        {
                            //just increase the progress
                            receivedItemsCountHandler?.Invoke(this, ++receivedItemsCount);
                            // A short reply adds no entry, but its further flag still steers the
                            // loop.
                            furtherEntriesAvailable = nextListEntry.HasFurtherEntries();
                            earlyEndLoopDetectionCounter += (furtherEntriesAvailable ? 1 : 0);
                            // Ten short replies that all promise more end the list, so a
                            // controller repeating them cannot keep the loop running forever; the
                            // entries collected so far are kept.
                            if (earlyEndLoopDetectionCounter >= 10)
                            {
                                _Logger.Warn($"Received {earlyEndLoopDetectionCounter} times a short entry with next set to 'true' in a row. "
                                             + "Aborting loading the list..."
                                             + $"\nCommands: {((byte)firstEntryCmd).ToHexString()} ({firstEntryCmd}), {((byte)furtherEntriesCmd).ToHexString()} ({furtherEntriesCmd})");
                                furtherEntriesAvailable = false;
                            }
                            // The short reply is turned into Success, so if it turns out to be the
                            // last one the method reports Success.
                            responseError = ErrorCode.Success;
                        }
                        else if (responseError == ErrorCode.Cancellation)
                        {
                            //do not inc progress
                            furtherEntriesAvailable = false;
                            _Logger.Warn(caller + $" Cancellation of loading list has been requested." +
                                $"Commands: {((byte)firstEntryCmd).ToHexString()} ({firstEntryCmd}), {((byte)furtherEntriesCmd).ToHexString()} ({furtherEntriesCmd})");
                        }
                        else
                        {
                            //didn't receive an expected response (CAN failed, checksum failed,...)
                            //=> retry (receivedItemsCount not incremented)
                            askOneMoreTime = true;
                            // Example: the first failure sets the count to 1 and waits the backoff
                            // for 1; failures 2 and 3 retry again; the fourth consecutive failure
                            // exceeds 3 and returns that error. The entries gathered so far stay
                            // in result without de-duplication.
                            currentRetryCount++;

                            if (currentRetryCount > 3)
                            {
                                //early abort
                                return responseError;
                            }
                            // The pause length comes from ApiDefinitions.GetRetryBackoffTime for
                            // the current attempt number. Thread.Sleep blocks the calling thread,
                            // and the cancellation token is not observed during the pause.
                            Thread.Sleep(ApiDefinitions.GetRetryBackoffTime(currentRetryCount));
                            _Logger.Info($"{caller} previous entry of type {typeof(T).Name}; " +
                                $"Retry {currentRetryCount}; " + $"Commands: {((byte)firstEntryCmd).ToHexString()} ({firstEntryCmd}), {((byte)furtherEntriesCmd).ToHexString()} ({furtherEntriesCmd})");
                            continue;
                        }
                    }

                    // Repeat requests can deliver the same entry twice, so duplicates are removed
                    // after paging; Distinct keeps the first occurrence of each entry and
                    // preserves the original order.
                    int originalResultsCount = result.Count;
                    result = result.Distinct().ToList();
                    int filteredResultsCount = result.Count;
                    if (originalResultsCount != filteredResultsCount)
                    {
                        _Logger.Warn($"Discarded {originalResultsCount - filteredResultsCount} duplicate list entries! " +
                              $"Commands: {((byte)firstEntryCmd).ToHexString()} ({firstEntryCmd}), {((byte)furtherEntriesCmd).ToHexString()} ({furtherEntriesCmd})");
                    }

                    //done
                    break;
                default:
                    //early abort
                    return responseError;
            }
            // Reached after the loop: Success when the last reply was a full or short entry,
            // Cancellation when paging was cancelled. In the cancelled case the partial,
            // de-duplicated list is still handed out.
            return responseError;
        }

        private ErrorCode GetValuesForCategory(ValueCategory category, IReadOnlyList<(short RawId, MenuEntryDisplayType DisplayType)> idsAndTypes,
            out IReadOnlyCollection<IValue> responseValues, Action<IValue>? progressAction, CancellationToken cancellationToken)
        {
            // Checked again per group because GetValues calls this once per category; after a
            // cancellation every remaining group returns at once without traffic.
            if (cancellationToken.IsCancellationRequested)
            {
                responseValues = new List<IValue>(0);
                return ErrorCode.Cancellation;
            }

            // Grouping entries only structure the menu; asking for them fails the group with
            // NotSupported, and GetValues carries on with the other groups.
            if (category == ValueCategory.GroupingEntry)
            {
                _Logger.Error("Tried to request the values of a menu grouping entries (which do not have any actual values)!");
                responseValues = new List<IValue>(0);
                return ErrorCode.NotSupported;
            }
            if (category == ValueCategory.CurrentValue
                || category == ValueCategory.CounterValue)
            {
                // Counter values share the current-values read path with CurrentValue entries.
                return RequestCurrentValuesById(idsAndTypes, out responseValues, progressAction, cancellationToken);
            }
            if (category == ValueCategory.Parameter)
            {
                return RequestParameterValuesById(idsAndTypes, out responseValues, progressAction, cancellationToken);
            }
            if (category == ValueCategory.DigitalInput)
            {
                return RequestDigitalInputValuesById(idsAndTypes, out responseValues, progressAction, cancellationToken);
            }
            if (category == ValueCategory.DigitalOutput)
            {
                return RequestDigitalOutputValuesById(idsAndTypes, out responseValues, progressAction, cancellationToken);
            }
            if (category == ValueCategory.ManualOperation)
            {
                return RequestDigitalManualOperationVariablesById(idsAndTypes, out responseValues, progressAction, cancellationToken);
            }
            if (category == ValueCategory.AnalogOutput)
            {
                return RequestAnalogOutputValuesById(idsAndTypes, out responseValues, progressAction, cancellationToken);
            }
            if (category == ValueCategory.TimeSchedule)
            {
                return RequestHeatingTimesById(idsAndTypes, out responseValues, progressAction, cancellationToken);
            }
            if (category == ValueCategory.StaticValue)
            {
                return RequestStaticValuesById(idsAndTypes, out responseValues, progressAction, cancellationToken);
            }
            if (category == ValueCategory.State)
            {
                //filter
                var heatingCircuits = idsAndTypes.Where(x => x.DisplayType == MenuEntryDisplayType.HeatingCircuitOperationMode).Select(x => x.RawId).ToList();
                // Within the State category only heating circuit operation modes and operational
                // states of hot water tanks are served; State entries with any other display type
                // are dropped without a log entry.
                ErrorCode errorCode = RequestGetHeatingCircuitStates(heatingCircuits, out var hkValues, progressAction, cancellationToken);
                // A failure in the heating-circuit part discards everything, so the hot water tank
                // part is not requested at all.
                if (errorCode != ErrorCode.Success)
                {
                    responseValues = new List<IValue>(0);
                    return errorCode;
                }

                var hwz = idsAndTypes.Where(x => x.DisplayType == MenuEntryDisplayType.ShowOperationalState).Select(x => x.RawId).ToList();
                errorCode = RequestWaterBoilerStates(hwz, out var hwzValues, progressAction, cancellationToken);
                if (errorCode != ErrorCode.Success)
                {
                    responseValues = new List<IValue>(0);
                    return errorCode;
                }
                // Heating-circuit values come first and hot water tank values after them,
                // regardless of the requested order.
                responseValues = hkValues.Concat(hwzValues).ToList();
                return ErrorCode.Success;
            }
            responseValues = new List<IValue>(0);
            // Categories not listed above fail the group with NotSupported; GetValues still
            // continues with the remaining groups.
            _Logger.Error($"Tried to request values of category {category}, which is not implemented.");
            return ErrorCode.NotSupported;
        }

        private ErrorCode RequestCurrentValuesById(IReadOnlyList<(short RawId, MenuEntryDisplayType DisplayType)> idsAndTypes, 
            out IReadOnlyCollection<IValue> responseValues, Action<IValue>? progressAction, CancellationToken cancellationToken)
        {
            var values = new List<IValue>(idsAndTypes.Count);

            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.GetCurrentValuesById))
            {
                responseValues = values;
                _Logger.Warn("Requesting the current values by ID is not supported!");
                return ErrorCode.NotSupported;
            }

            // One timestamp is taken before the request and shared by every value of this batch.
            DateTime dateTimeNow = GetTimestampNow();
            //1. Request
            var request = new CurrentValuesByIdCall { IdsAndTypes = idsAndTypes };
            (CurrentValuesReply response, ErrorCode responseError) = _OperationHandler!.GetCurrentValues(request, cancellationToken);
            if (responseError != ErrorCode.Success)
            {
                responseValues = values;
                return responseError;
            }

            //some early checks
            int requestedValuesCount = idsAndTypes.Count;
            // Replies are matched to requests by position, so a reply of a different length cannot
            // be paired and the whole batch fails with FormatError and no values.
            int receivedValuesCount = response.RawValues.Count;
            if (requestedValuesCount != receivedValuesCount)
            {
                _Logger.Error("Requested " + requestedValuesCount + " current values but received " + receivedValuesCount);
                responseValues = values;
                return ErrorCode.FormatError;
            }
            // Index i pairs the i-th requested ID and display type with the i-th raw value.
            for (int i = 0; i < receivedValuesCount; i++)
            {
                (short rawId, MenuEntryDisplayType type) = request.IdsAndTypes[i];
                CurrentValueRaw rawValue = response.RawValues[i];

                ValueCategory category = UniqueIdUtil.GetCategory(type);
                // Entries whose display type does not map to CurrentValue are logged and skipped;
                // the other entries of the batch still go through.
                if (category != ValueCategory.CurrentValue)
                {
                    _Logger.Error(
                        $"Internal value mapping error while parsing 'current values response'. Expected value category: {ValueCategory.CurrentValue}, Actual: {category}");
                    continue;
                }

                // Display types that ConvertRawValue does not handle yield null and are left out
                // without changing the error code.
                IValue? interpretedValue = ConvertRawValue(type, rawValue, rawId, dateTimeNow);

                if (interpretedValue is not null)
                {
                    values.Add(interpretedValue);
                    progressAction?.Invoke(interpretedValue);
                }
            }
            responseValues = values;
            // Returns Success here even if every entry was skipped, unlike the parameter path,
            // which falls back to the last request error when nothing came back.
            return responseError;
        }

        private IValue? ConvertRawValue(MenuEntryDisplayType type, CurrentValueRaw rawValue, short rawId, DateTime timeStamp)
        {
            // The unique ID is rebuilt from the raw ID and display type, so returned values carry
            // the same ID scheme the caller used.
            string id = UniqueIdUtil.ToUniqueId(rawId, type);
            if (type == MenuEntryDisplayType.IntegerReadonly)
            {
                // The scaling rules for the raw ID decide whether the result is a FloatValue,
                // which keeps numberOfPostDigits for display, or a rounded IntValue.
                bool isFloatingPoint = _RawValueScalingUtil.IsFloatingPointValue(
                    RawValueScalingInformation.Category.CurrentValue, rawId, out int numberOfPostDigits);
                
                // The signed 16-bit view of the raw value is scaled here; the unsigned branch
                // below reads UInt16Value instead.
                double value = 
                    _RawValueScalingUtil.ConvertFromRawValue(RawValueScalingInformation.Category.CurrentValue, 
                        rawId, 
                        rawValue.Int16Value,
                        RawValueScalingUtil.ValueType.ActualValue);

                // Non-float values are rounded with Math.Round, which rounds midpoints to even: a
                // scaled 2.5 becomes 2 and 3.5 becomes 4.
                if (isFloatingPoint)
                {
                    return new FloatValue(id, timeStamp, Convert.ToSingle(value), false, numberOfPostDigits);
                }
                else
                {
                    //note: legacy supports long values only! See also below
                    return new IntValue(id, timeStamp, Convert.ToInt32(Math.Round(value)), false, IntValue.IntType.Int32T);
                }
            }
            else if (type == MenuEntryDisplayType.IntegerUnsignedReadonly)
            {
                // Same steps as the signed branch, except that UInt16Value is scaled and the
                // integer is tagged UInt32T.
                bool isFloatingPoint = _RawValueScalingUtil.IsFloatingPointValue(
                    RawValueScalingInformation.Category.CurrentValue, rawId, out int numberOfPostDigits);

                double value =
                    _RawValueScalingUtil.ConvertFromRawValue(RawValueScalingInformation.Category.CurrentValue,
                        rawId,
                        rawValue.UInt16Value,
                        RawValueScalingUtil.ValueType.ActualValue);

                if (isFloatingPoint)
                {
                    return new FloatValue(id, timeStamp, Convert.ToSingle(value), false, numberOfPostDigits);
                }
                else
                {
                    //note: legacy supports long values only! See also below
                    return new IntValue(id, timeStamp, Convert.ToInt32(Math.Round(value)), false, IntValue.IntType.UInt32T);
                }
            }
            else if (type == MenuEntryDisplayType.StringReadonly)
            {
                // String-type current values are not resolved to text here; the scaled number is
                // rounded and returned as an Int32 value.
                double value =
                    _RawValueScalingUtil.ConvertFromRawValue(RawValueScalingInformation.Category.CurrentValue,
                        rawId,
                        rawValue.Int16Value,
                        RawValueScalingUtil.ValueType.ActualValue);
                return new IntValue(id, timeStamp, Convert.ToInt32(Math.Round(value)), false, IntValue.IntType.Int32T);
            }
            else if (type == MenuEntryDisplayType.StringReadonlyRemoteAdjuster)
            {
                int innerValue = Convert.ToInt32(Math.Round(
                    _RawValueScalingUtil.ConvertFromRawValue(RawValueScalingInformation.Category.CurrentValue,
                        rawId,
                        rawValue.Int16Value,
                        RawValueScalingUtil.ValueType.ActualValue)));
                // Remote adjuster values get an offset from MessageParserDefs that depends on
                // controller type and connected version. Example: a scaled 2 with an offset of 1
                // is returned as 3. Reading ConnectedBoilerVersion through the ! operator needs a
                // live handler.
                innerValue += MessageParserDefs.GetPartySwitchValueOffset(BoilerControllerType, _OperationHandler!.ConnectedBoilerVersion);
                return new IntValue(id, timeStamp, innerValue, false, IntValue.IntType.Int32T);
            }

            // Any other display type is logged and yields null, which the caller drops.
            _Logger.Error($"Value interpretation (current value) not implemented for menu entry display type {((byte)type).ToHexString()} ({(byte)type}):"
                        + $"\nRaw-ID: {rawId}"
                        + $"\nRaw-Value: {rawValue}");
            return null;
        }

        private ErrorCode RequestParameterValuesById(IReadOnlyList<(short RawId, MenuEntryDisplayType DisplayType)> idsAndTypes,
            out IReadOnlyCollection<IValue> responseValues, Action<IValue>? progressAction, CancellationToken cancellationToken)
        {
            var values = new List<IValue>(idsAndTypes.Count);

            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.GetParameterValue))
            {
                responseValues = values;
                _Logger.Warn("Requesting the parameter values by ID is not supported!");
                return ErrorCode.NotSupported;
            }

            // Holds the error of the most recent request; it is only returned when no value at all
            // was collected.
            ErrorCode receivedResponseError = ErrorCode.UnknownError;
            for (int i = 0; i < idsAndTypes.Count; i++)
            {
                // Checked before each request because parameters are read one by one; values read
                // before the cancellation are still handed back.
                if (cancellationToken.IsCancellationRequested)
                {
                    responseValues = values;
                    return ErrorCode.Cancellation;
                }

                var (id, _) = idsAndTypes[i];
                var request = new ParameterByIdCall { ParamId = id };
                (ParameterListEntryReply response, ErrorCode responseError) = _OperationHandler!.GetParameterListEntry(request, cancellationToken);
                receivedResponseError = responseError;
                // A failed request only skips that parameter; the loop goes on with the next ID.
                if (responseError == ErrorCode.Success)
                {
                    // A mismatched ID is only logged, not rejected; string parameters are exempt
                    // from the check, and the value is still stored under the requested raw ID.
                    if (request.ParamId != response.Id
                        && !response.IsStringParameter)
                    {
                        _Logger.Warn($"Received parameter value ID ({request.ParamId}) does not match the requested one ({response.Id}).");
                    }

                    MenuEntryDisplayType type = idsAndTypes[i].DisplayType;
                    short rawId = idsAndTypes[i].RawId;
                    ParameterValueRaw rawValue = response.RawValue;

                    ValueCategory category = UniqueIdUtil.GetCategory(type);
                    if (category != ValueCategory.Parameter)
                    {
                        _Logger.Error($"Internal value mapping error while trying to parse a parameter by ID. Expected value category: {ValueCategory.Parameter}, Actual: {category}"
                                    + $"\nMenu entry display type: {type}"
                                    + $"\nRaw-ID: {rawId}"
                                    + $"\nRaw-Value: {rawValue}");
                        continue;
                    }

                    // The public parameter overload does the conversion and stamps its own time on
                    // each value.
                    IValue? interpretedValue = ConvertRawValue(type, rawValue, rawId);
                    if (interpretedValue is not null)
                    {
                        values.Add(interpretedValue);
                        progressAction?.Invoke(interpretedValue);
                    }
                }
            }

            responseValues = values;
            // Success when at least one value converted. Otherwise the last request's code is
            // returned, which is Success when that request worked but no value could be converted,
            // and UnknownError if the loop never ran.
            if (responseValues.Count != 0)
            {
                return ErrorCode.Success;
            }
            return receivedResponseError;
        }

        /// <summary>
        /// Converts the given raw-value and raw-id to an <see cref="IValue"/>. Note that more information are required than just raw-id. 
        /// For example its <see cref="MenuEntryDisplayType"/> needs to be known. Therefore use this method with care!
        /// </summary>
        /// <param name="type">The corresponding <see cref="MenuEntryDisplayType"/>.</param>
        /// <param name="rawValue">The raw-value to convert.</param>
        /// <param name="rawId">The raw-id of the value.</param>
        /// <returns>The converted <see cref="IValue"/>.</returns>
        public IValue? ConvertRawValue(MenuEntryDisplayType type, ParameterValueRaw rawValue, short rawId)
        {
            string id = UniqueIdUtil.ToUniqueId(rawId, type);
            // Unlike the current-value overload, each parameter gets its own timestamp here, and
            // every result is built with the trailing flag true.
            DateTime timeStamp = GetTimestampNow();
            if (type == MenuEntryDisplayType.IntegerParameter)
            {
                // As with current values, the scaling rules decide between a FloatValue with post
                // digits and a rounded IntValue.
                bool isFloatingPoint = _RawValueScalingUtil.IsFloatingPointValue(
                    RawValueScalingInformation.Category.Parameter, rawId, out int numberOfPostDigits);
                
                double value = _RawValueScalingUtil.ConvertFromRawValue(RawValueScalingInformation.Category.Parameter,
                        rawId,
                        rawValue.Value,
                        RawValueScalingUtil.ValueType.ActualValue);

                if (isFloatingPoint)
                {
                    return new FloatValue(id, timeStamp, Convert.ToSingle(value), true, numberOfPostDigits);
                }
                else
                {
                    return new IntValue(id, timeStamp, Convert.ToInt32(Math.Round(value)), true, IntValue.IntType.Int32T);
                }
            }
            else if (type == MenuEntryDisplayType.BooleanParameter)
            {
                // Convert.ToBoolean on the scaled number is true for any non-zero result: 1 and
                // 2.5 both give true, only 0 gives false.
                bool value = Convert.ToBoolean(_RawValueScalingUtil.ConvertFromRawValue(RawValueScalingInformation.Category.Parameter, 
                    rawId, rawValue.Value, RawValueScalingUtil.ValueType.ActualValue));
                return new BooleanValue(id, timeStamp, value, true);
            }
            else if (type.IsStringListDisplayType())
            {
                // String-list parameters keep their scaled number; only boiler selection splits
                // it, every other string-list type becomes a rounded Int32 value.
                double innerValue = _RawValueScalingUtil.ConvertFromRawValue(RawValueScalingInformation.Category.Parameter,
                        rawId,
                        rawValue.Value,
                        RawValueScalingUtil.ValueType.ActualValue);
                if (type == MenuEntryDisplayType.BoilerSelection)
                {
                    // Convert.ToInt16 rounds to the nearest integer, midpoints to even, and throws
                    // OverflowException outside -32768 to 32767.
                    short rawResult = Convert.ToInt16(innerValue);
                    // The high part is everything above the low four bits and the low part is the
                    // lower four bits. Example: 53 (0x35) gives partOne 3 and partTwo 5; the
                    // unsplit number is kept as the third argument.
                    int partOne = rawResult >> 4;
                    int partTwo = rawResult & ((1 << 4) - 1);
                    return new IntTupleValue(id, timeStamp, partOne, partTwo, rawResult);
                }

                return new IntValue(id, timeStamp, Convert.ToInt32(Math.Round(innerValue)), true, IntValue.IntType.Int32T);
            }
            else if (type == MenuEntryDisplayType.PumpControllerMode)
            {
                // On Sps4000 this parameter arrives as a free-text string and is returned
                // unscaled; other controllers send a number that goes through the normal scaling.
                if (BoilerControllerType == BoilerControllerType.Sps4000)
                {
                    //the only where the free-text string value is correct for the communication API
                    //because it is not scaled and the value received by the boiler is machine(OS) independent UTF-8.
                    if (rawValue.StringValue is null)
                    {
                        _Logger.Error("Value interpretation (parameter) expected a free-text string value but it was null."
                                       + $"\nMenu entry display type: {((byte)type).ToHexString()} ({(byte)type})"
                                       + $"\nRaw-ID: {rawId}"
                                       + $"\nRaw-Value: {rawValue}");
                        // A null string is logged and replaced with an empty string, so the caller
                        // still receives a value for the ID.
                        return new StringValue(id, timeStamp, string.Empty, true);
                    }
                    return new StringValue(id, timeStamp, rawValue.StringValue, true);
                }
                else
                {
                    // The non-Sps number is rounded to an Int32 value after scaling, the same way
                    // as string-list parameters.
                    double doubleValue = _RawValueScalingUtil.ConvertFromRawValue(RawValueScalingInformation.Category.Parameter, rawId, rawValue.Value, RawValueScalingUtil.ValueType.ActualValue);
                    return new IntValue(id, timeStamp, Convert.ToInt32(Math.Round(doubleValue)), true, IntValue.IntType.Int32T);
                }
            }
            else if (type == MenuEntryDisplayType.PumpConfigurationMenu
                  || type == MenuEntryDisplayType.SensorConfigurationMenu)
            {
                // Pump and sensor configuration menus become a ModuleConfigurationValue built from
                // the rounded integer; ConvertToRawParameterValue reverses this with
                // ModuleConfigurationValue.GetRawValue.
                int intValue = Convert.ToInt32(Math.Round(_RawValueScalingUtil.ConvertFromRawValue(RawValueScalingInformation.Category.Parameter,
                        rawId,
                        rawValue.Value,
                        RawValueScalingUtil.ValueType.ActualValue)));

                return ModuleConfigurationValue.FromIntegerLegacy(id, intValue, timeStamp, true);
            }
            else if (type == MenuEntryDisplayType.TimeParameter)
            {
                // Time parameters are kept as a rounded integer count in timeInMinutes;
                // ConvertToRawParameterValue writes them back from a PointOfTimeValue.
                int timeInMinutes = (int)Math.Round(_RawValueScalingUtil.ConvertFromRawValue(RawValueScalingInformation.Category.Parameter,
                        rawId,
                        rawValue.Value,
                        RawValueScalingUtil.ValueType.ActualValue));
                return new PointOfTimeValue(id, timeStamp, timeInMinutes, true);
            }

            // Unhandled parameter display types are logged and yield null, which callers leave out
            // of their results.
            _Logger.Error($"Value interpretation (parameter) not implemented for type {((byte)type).ToHexString()} ({(byte)type})."
                        + $"\nRaw-ID: {rawId}"
                        + $"\nRaw-Value: {rawValue}");
            return null;
        }

        private ErrorCode RequestGetHeatingCircuitStates(IReadOnlyList<short> heatingCircuitIds, out IReadOnlyCollection<IValue> responseValues, Action<IValue>? progressAction, CancellationToken cancellationToken)
        {
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.GetBoilerConfigurationSpsList))
            {
                responseValues = EMPTY_VALUE_COLLECTION;
                return ErrorCode.NotSupported;
            }

            // Sized for one value per requested circuit; invalid circuit numbers are skipped, so
            // the final list can be shorter.
            var values = new List<IValue>(heatingCircuitIds.Count);
            foreach (short heatingCircuitId in heatingCircuitIds)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    responseValues = values;
                    return ErrorCode.Cancellation;
                }

                // IDs are 1-based while the request counts circuits from 0. Example: ID 1 becomes
                // circuit 0; ID 0 gives -1 and is skipped with a warning, as is any number above
                // MAX_NUM_HEATING_CIRCUIT.
                int circuitNr = (int)heatingCircuitId - 1;
                if (circuitNr < 0 || circuitNr > MessageBuilderDefs.PayloadConstants.StateValues.MAX_NUM_HEATING_CIRCUIT)
                {
                    _Logger.Warn("Failed to request heating circuit status. Invalid heating circuit number " + circuitNr);
                    continue;
                }
                var call = new HeatingCircuitStateCall
                {
                    CircuitNr = Convert.ToByte(circuitNr)
                };
                (HeatingCircuitStateReply reply, ErrorCode responseError) = _OperationHandler!.GetHeatingCircuitState(call, cancellationToken);
                // One failed circuit discards the values of every circuit read before it and
                // returns that error.
                if (responseError != ErrorCode.Success)
                {
                    _Logger.Error("Failed to request heating circuit status. ErrorCode=" + responseError 
                        + $"\nCircuit Number: {call.CircuitNr}");
                    responseValues = new List<IValue>(0);
                    return responseError;
                }

                //received values are from id 0 to 17, but we need them different (0 - 17 is okay for now)

                short internalRawId = Convert.ToInt16(reply.CircuitNr + 1);

                // The value ID is rebuilt from the reply's circuit number shifted back to 1-based
                // (circuit 0 → ID 1), not from the requested ID, and the state enum is passed on
                // as its byte value.
                int innerValue = Convert.ToInt32((byte)reply.State);
                var value = new IntValue(
                    UniqueIdUtil.ToUniqueId(internalRawId, MenuEntryDisplayType.HeatingCircuitOperationMode),
                    GetTimestampNow(), innerValue, false, IntValue.IntType.Int32T);
                
                // progressAction runs before the value is added to the list, the reverse of the
                // order used by most other read paths here.
                progressAction?.Invoke(value);
                values.Add(value);
            }
            responseValues = values;
            return ErrorCode.Success;
        }

        private ErrorCode RequestWaterBoilerStates(IReadOnlyList<short> boilerIds, out IReadOnlyCollection<IValue> responseValues, Action<IValue>? progressAction, CancellationToken cancellationToken)
        {
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.GetBoilerConfigurationSpsListNextOrSameAgain))
            {
                responseValues = EMPTY_VALUE_COLLECTION;
                return ErrorCode.NotSupported;
            }
            
            // Sized for one value per requested tank; out-of-range tank numbers are skipped, so
            // the list can be shorter.
            var values = new List<IValue>(boilerIds.Count);
            foreach (short boilerId in boilerIds)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    responseValues = values;
                    return ErrorCode.Cancellation;
                }

                // Same 1-based scheme as the heating circuits: ID 3 becomes tank 2 in the request,
                // checked against MAX_NUM_HOT_WATER_TANK.
                int boilerNr = (int)boilerId - 1;
                if (boilerNr < 0 || boilerNr > MessageBuilderDefs.PayloadConstants.StateValues.MAX_NUM_HOT_WATER_TANK)
                {
                    _Logger.Warn("Failed to request hot water tank status. Invalid hot water tank number " + boilerNr);
                    continue;
                }

                var call = new WaterBoilerStateCall
                {
                    BoilerNr = Convert.ToByte(boilerId - 1)
                };
                (WaterBoilerStateReply reply, ErrorCode responseError) = _OperationHandler!.GetWaterBoilerState(call, cancellationToken);
                // A failure drops all tank values read so far and ends the call with that error.
                if (responseError != ErrorCode.Success)
                {
                    _Logger.Error("Failed to request hot water tank status. ErrorCode=" + responseError
                        + $"\nHot water tank number: {call.BoilerNr}");
                    responseValues = new List<IValue>(0);
                    return responseError;
                }

                //received values are from id 0 to 7 (which is okay for now)

                short internalRawId = Convert.ToInt16(reply.BoilerNr + 1);

                // The value ID again comes from the reply's tank number plus one, with the state
                // enum stored as its byte value.
                int innerValue = Convert.ToInt32((byte)reply.State);
                var value = new IntValue(
                    UniqueIdUtil.ToUniqueId(internalRawId, MenuEntryDisplayType.ShowOperationalState),
                    GetTimestampNow(), innerValue, false, IntValue.IntType.Int32T);

                progressAction?.Invoke(value);
                values.Add(value);
            }
            responseValues = values;
            return ErrorCode.Success;
        }

        private ErrorCode RequestDigitalInputValuesById(IReadOnlyList<(short RawId, MenuEntryDisplayType DisplayType)> idsAndTypes, out IReadOnlyCollection<IValue> responseValues, Action<IValue>? progressAction, CancellationToken cancellationToken)
        {
            var values = new List<IValue>(idsAndTypes.Count);

            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.GetDigitalInputsById))
            {
                responseValues = values;
                _Logger.Warn("Requesting the digital input values by ID is not supported!");
                return ErrorCode.NotSupported;
            }

            // One timestamp covers the whole batch, since all inputs arrive in a single reply.
            DateTime dateTimeNow = GetTimestampNow();
            //1. Request
            var request = new DigitalInputValuesByIdsCall { Ids = idsAndTypes.Select(x => x.RawId).ToList() };
            (DigitalInputValuesReply response, ErrorCode responseError) = _OperationHandler!.GetDigitalInputValues(request, cancellationToken);
            if (responseError != ErrorCode.Success)
            {
                _Logger.Error("Failed to request digital input values by ID. ErrorCode=" + responseError
                    + $"\nRequest: {request}");

                responseValues = values;
                return responseError;
            }

            //some early checks
            int requestedValuesCount = idsAndTypes.Count;
            // Pairing is positional, so a reply count that differs from the request count fails
            // the whole batch with FormatError and no values.
            int receivedValuesCount = response.Values.Count;
            if (requestedValuesCount != receivedValuesCount)
            {
                _Logger.Error("Requested " + requestedValuesCount + " digital input values but received " + receivedValuesCount);
                responseValues = values;
                return ErrorCode.FormatError;
            }
            for (int i = 0; i < receivedValuesCount; i++)
            {
                // The raw ID is taken from the request list, which was built from idsAndTypes in
                // the same order, so index i still pairs with display type i.
                short rawId = request.Ids[i];
                DigitalInputValue rawValue = response.Values[i];
                MenuEntryDisplayType type = idsAndTypes[i].DisplayType;
                string id = UniqueIdUtil.ToUniqueId(rawId, type);
                ValueCategory category = UniqueIdUtil.GetCategory(type);
                // Entries whose display type does not belong to DigitalInput are logged and
                // skipped; the rest of the batch is still converted.
                if (category != ValueCategory.DigitalInput)
                {
                    _Logger.Error(
                        $"Internal value mapping error while parsing digital input response values. Expected value category: {ValueCategory.DigitalInput}, Actual: {category}"
                        + $"\nRaw-ID: {rawId}"
                        + $"\nRaw-Value: {rawValue}"
                        + $"\nMenu entry display type: {((byte)type).ToHexString()} ({(byte)type})");
                    continue;
                }

                // The reply's automatic flag decides the ValueMode; the on/off state comes from
                // IsTurnedOn.
                ValueMode mode = rawValue.IsAutomaticMode ? ValueMode.Automatic : ValueMode.Manual;

                var value = new DigitalValue(id, dateTimeNow, rawValue.IsTurnedOn, mode, true);
                values.Add(value);
                progressAction?.Invoke(value);
            }

            responseValues = values;
            if (values.Count != 0)
            {
                return ErrorCode.Success;
            }
            return responseError;
        }

        private ErrorCode RequestAnalogOutputValuesById(IReadOnlyList<(short RawId, MenuEntryDisplayType DisplayType)> idsAndTypes,
            out IReadOnlyCollection<IValue> responseValues, Action<IValue>? progressAction, CancellationToken cancellationToken)
        {
            var values = new List<IValue>(idsAndTypes.Count);

            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.GetAnalogOutputsById))
            {
                responseValues = values;
                _Logger.Warn("Requesting the analog output values by ID is not supported!");
                return ErrorCode.NotSupported;
            }

            // All analog outputs of the request share this timestamp, because they arrive in one
            // reply.
            DateTime dateTimeNow = GetTimestampNow();
            //1. Request
            var request = new AnalogOutputValuesByIdCall { Ids = idsAndTypes.Select(x => x.RawId).ToList() };
            (AnalogOutputValuesByIdReply response, ErrorCode responseError) = _OperationHandler!.GetAnalogOutputValues(request, cancellationToken);
            if (responseError != ErrorCode.Success)
            {
                _Logger.Error("Failed to request analog output values. ErrorCode=" + responseError
                    + $"\nRequest: {request}");

                responseValues = values;
                return responseError;
            }

            //some early checks
            int requestedValuesCount = idsAndTypes.Count;
            // As with digital inputs, a count mismatch makes pairing impossible and fails the
            // batch with FormatError.
            int receivedValuesCount = response.Values.Count;
            if (requestedValuesCount != receivedValuesCount)
            {
                _Logger.Error("Requested " + requestedValuesCount + " analog output values but received " + receivedValuesCount);
                responseValues = values;
                return ErrorCode.FormatError;
            }
            for (int i = 0; i < receivedValuesCount; i++)
            {
                MenuEntryDisplayType type = idsAndTypes[i].DisplayType;
                short rawId = request.Ids[i];
                ProtocolImpl.AnalogOutputValue rawValue = response.Values[i];
                string id = UniqueIdUtil.ToUniqueId(rawId, type);
                ValueCategory category = UniqueIdUtil.GetCategory(type);
                // Entries whose display type is not an analog output are logged and skipped; the
                // others are still returned.
                if (category != ValueCategory.AnalogOutput)
                {
                    _Logger.Error(
                        $"Internal value mapping error while parsing analog output response values. Expected value category: {ValueCategory.AnalogOutput}, Actual: {category}"
                        + $"\nRaw-ID: {rawId}"
                        + $"\nRaw-Value: {rawValue}"
                        + $"\nMenu entry display type: {((byte)type).ToHexString()} ({(byte)type})");
                    continue;
                }

                // Analog outputs carry an integer level together with the same automatic or manual
                // mode flag as digital values.
                ValueMode mode = rawValue.IsAutomaticMode ? ValueMode.Automatic : ValueMode.Manual;
                int intValue = rawValue.Value;

                var value = new AnalogOutputValue(id, dateTimeNow, intValue, mode, true);
                values.Add(value);
                progressAction?.Invoke(value);
            }

            responseValues = values;
            if (values.Count != 0)
            {
                return ErrorCode.Success;
            }
            return responseError;
        }

        private ErrorCode RequestDigitalOutputValuesById(IReadOnlyList<(short RawId, MenuEntryDisplayType DisplayType)> idsAndTypes, 
            out IReadOnlyCollection<IValue> responseValues, Action<IValue>? progressAction, CancellationToken cancellationToken)
        {
            var values = new List<IValue>(idsAndTypes.Count);

            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.GetDigitalOutputsById))
            {
                responseValues = values;
                _Logger.Warn("Requesting the digital output values by ID is not supported!");
                return ErrorCode.NotSupported;
            }

            // The digital outputs of the request are read in one reply and share this timestamp.
            DateTime dateTimeNow = GetTimestampNow();
            //1. Request
            var request = new DigitalOutputValuesByIdCall { Ids = idsAndTypes.Select(x => x.RawId).ToList() };
            (DigitalOutputValuesByIdReply response, ErrorCode responseError) = _OperationHandler!.GetDigitalOutputValues(request, cancellationToken);
            if (responseError != ErrorCode.Success)
            {
                _Logger.Error("Failed to request digital output values. ErrorCode=" + responseError
                    + $"\nRequest: {request}");

                responseValues = values;
                return responseError;
            }

            //some early checks
            int requestedValuesCount = idsAndTypes.Count;
            int receivedValuesCount = response.Values.Count;
            // A reply count different from the request count fails the whole batch with
            // FormatError and no values.
            if (requestedValuesCount != receivedValuesCount)
            {
                _Logger.Error("Requested " + requestedValuesCount + " digital output values but received " + receivedValuesCount);
                responseValues = values;
                return ErrorCode.FormatError;
            }
            for (int i = 0; i < receivedValuesCount; i++)
            {
                short rawId = request.Ids[i];
                DigitalOutputValue rawValue = response.Values[i];
                MenuEntryDisplayType type = idsAndTypes[i].DisplayType;
                string id = UniqueIdUtil.ToUniqueId(rawId, type);
                ValueCategory category = UniqueIdUtil.GetCategory(type);
                if (category != ValueCategory.DigitalOutput)
                {
                    _Logger.Error(
                        $"Internal value mapping error while parsing digital input response values. Expected value category: {ValueCategory.DigitalOutput}, Actual: {category}"
                        + $"\nRaw-ID: {rawId}"
                        + $"\nRaw-Value: {rawValue}"
                        + $"\nMenu entry display type: {((byte)type).ToHexString()} ({(byte)type})");
                    continue;
                }

                // Output mode and state are taken from the reply in the same way as for digital
                // inputs.
                ValueMode mode = rawValue.IsAutomaticMode ? ValueMode.Automatic : ValueMode.Manual;

                var value = new DigitalValue(id, dateTimeNow, rawValue.IsTurnedOn, mode, true);
                values.Add(value);
                progressAction?.Invoke(value);
            }

            responseValues = values;
            if (values.Count != 0)
            {
                return ErrorCode.Success;
            }
            return responseError;
        }

        private ErrorCode RequestDigitalManualOperationVariablesById(IReadOnlyList<(short RawId, MenuEntryDisplayType DisplayType)> idsAndTypes, 
            out IReadOnlyCollection<IValue> responseValues, Action<IValue>? progressAction, CancellationToken cancellationToken)
        {
            var values = new List<IValue>(idsAndTypes.Count);

            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.GetDigitalOutputsById))
            {
                responseValues = values;
                _Logger.Warn("Requesting the digital manual operation variables by ID is not supported!");
                return ErrorCode.NotSupported;
            }

            // Manual operation variables are read in one reply and share this timestamp.
            DateTime dateTimeNow = GetTimestampNow();
            //1. Request
            var request = new DigitalManualOperationVariableByIdsCall { Ids = idsAndTypes.Select(x => x.RawId).ToList() };
            (DigitalManualOperationValuesReply response, ErrorCode responseError) = _OperationHandler!.GetDigitalManualOperationVariables(request, cancellationToken);
            if (responseError != ErrorCode.Success)
            {
                _Logger.Error("Failed to request digital manual operations variables by ID. ErrorCode=" + responseError
                    + $"\nRequest: {request}");

                responseValues = values;
                return responseError;
            }

            //some early checks
            int requestedValuesCount = idsAndTypes.Count;
            int receivedValuesCount = response.Values.Count;
            // Positional pairing again: any count mismatch fails the batch with FormatError.
            if (requestedValuesCount != receivedValuesCount)
            {
                _Logger.Error("Requested " + requestedValuesCount + " manual operation values but received " + receivedValuesCount);
                responseValues = values;
                return ErrorCode.FormatError;
            }
            for (int i = 0; i < receivedValuesCount; i++)
            {
                short rawId = request.Ids[i];
                DigitalManualOperationValue rawValue = response.Values[i];
                MenuEntryDisplayType type = idsAndTypes[i].DisplayType;
                string id = UniqueIdUtil.ToUniqueId(rawId, type);
                ValueCategory category = UniqueIdUtil.GetCategory(type);
                if (category != ValueCategory.ManualOperation)
                {
                    _Logger.Error(
                        $"Internal value mapping error while parsing digital manual operation variables response. Expected value category: {ValueCategory.ManualOperation}, Actual: {category}"
                        + $"\nRaw-ID: {rawId}"
                        + $"\nRaw-Value: {rawValue}"
                        + $"\nMenu entry display type: {((byte)type).ToHexString()} + ({(byte)type})");
                    continue;
                }

                // Manual operation variables carry only an on/off state and no mode.
                var value = new ManualOperationValue(id, dateTimeNow, rawValue.IsTurnedOn, true);
                values.Add(value);
                progressAction?.Invoke(value);
            }

            responseValues = values;
            if (values.Count != 0)
            {
                return ErrorCode.Success;
            }
            return responseError;
        }

        private ErrorCode RequestHeatingTimesById(IReadOnlyList<(short RawId, MenuEntryDisplayType DisplayType)> idsAndTypes, 
            out IReadOnlyCollection<IValue> responseValues, Action<IValue>? progressAction, CancellationToken cancellationToken)
        {
            var values = new List<IValue>(idsAndTypes.Count);

            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.GetHeatingTimeById))
            {
                responseValues = values;
                _Logger.Warn("Requesting the heating time value by ID is not supported!");
                return ErrorCode.NotSupported;
            }

            // Holds the error of the most recent request; it is only returned when no value was
            // collected.
            ErrorCode receivedResponseError = ErrorCode.UnknownError;
            for (int i = 0; i < idsAndTypes.Count; i++)
            {
                // Checked before each request, since schedules are read one ID at a time; values
                // gathered before the cancellation are returned.
                if (cancellationToken.IsCancellationRequested)
                {
                    responseValues = values;
                    return ErrorCode.Cancellation;
                }

                var (rawId, menuEntryDisplayType) = idsAndTypes[i];
                //"workaround": for some reserved element don't run the read timeout and add a placeholder instead (they must be listable, otherwise the value is missing!)
                if (menuEntryDisplayType == MenuEntryDisplayType.TimeScheduleWindowReserved)
                {
                    // Reserved schedule windows are answered locally with a fixed placeholder
                    // StringValue and no controller request, so the ID still appears in the
                    // result; the placeholder is not passed to progressAction.
                    string id = UniqueIdUtil.ToUniqueId(rawId, menuEntryDisplayType);
                    values.Add(new StringValue(id, GetTimestampNow(), "Placeholder", true));
                    continue;
                }

                var request = new HeatingTimeListEntryByIdCall { Id = rawId };
                (HeatingTimeListEntryReply response, ErrorCode responseError) = _OperationHandler!.GetHeatingTimeById(request, cancellationToken);
                receivedResponseError = responseError;
                // A failed ID is logged and skipped; later IDs are still requested.
                if (responseError != ErrorCode.Success)
                {
                    _Logger.Error($"Failed to request heating time. ID={request.Id}; ErrorCode={responseError}");
                    continue;
                }

                MenuEntryDisplayType type = menuEntryDisplayType;
                short receivedRawId = rawId;
                HeatingTimeListEntryReply receivedValueReply = response;

                ValueCategory category = UniqueIdUtil.GetCategory(type);
                // A display type outside TimeSchedule is logged and skipped, even though the
                // controller already answered for it.
                if (category != ValueCategory.TimeSchedule)
                {
                    _Logger.Error("Internal value mapping error while parsing heating time response. "
                        + $"Expected value category: {ValueCategory.TimeSchedule}, Actual: {category}"
                        + $"\nRaw-ID: {receivedRawId}"
                        + $"\nRaw-Value: {receivedValueReply}"
                        + $"\nMenu entry display type: {((byte)type).ToHexString()} ({(byte)type})");
                    continue;
                }

                // Conversion always yields a value, so every successful reply of the right
                // category ends up in the result.
                TimeScheduleValue value = ConvertRawValue(receivedRawId, type, receivedValueReply);
                values.Add(value);
                progressAction?.Invoke(value);
            }

            responseValues = values;
            // Placeholders count as values, so a request that names only reserved windows returns
            // Success without any controller traffic.
            if (responseValues.Count != 0)
            {
                return ErrorCode.Success;
            }

            return receivedResponseError;
        }

        /// <summary>
        /// Converts the raw value to the value understood by the API/clients.
        /// Note that the raw id may be important for the value conversion.
        /// </summary>
        /// <param name="rawId">Prima key for this value (specified by the boiler controller).</param>
        /// <param name="menuEntryDisplayType">Type for this value (required for conversion).</param>
        /// <param name="receivedValueReply">The received raw-value.</param>
        /// <returns>The converted value.</returns>
        public TimeScheduleValue ConvertRawValue(short rawId, MenuEntryDisplayType menuEntryDisplayType, HeatingTimeListEntryReply receivedValueReply)
        {
            //convert reply of API to time frames
            string idForTimeScheduleValue = UniqueIdUtil.ToUniqueId(rawId, menuEntryDisplayType);

            // The reply's four phases map in order to the schedule's time frames; disabled phases
            // are kept, so the list always holds four entries.
            var rawTimeFrames = new List<TimeFrameLegacy>(MessageBuilderDefs.PayloadConstants.HeatingTimes.PHASES)
            {
                receivedValueReply.Phase1.ToCommonType(),
                receivedValueReply.Phase2.ToCommonType(),
                receivedValueReply.Phase3.ToCommonType(),
                receivedValueReply.Phase4.ToCommonType()
            };

            // The timestamp is taken at conversion time and the value is built with the trailing
            // flag true, as parameter values are.
            return new TimeScheduleValue(idForTimeScheduleValue, GetTimestampNow(), rawTimeFrames, true);
        }

        private SetHeatingTimeCall ConvertToRawValue(short rawId, TimeScheduleValue receivedValue)
        {
            // Each frame goes through TimeFrameLegacy and ToLegacyType to become a protocol phase,
            // keeping the schedule's frame order.
            var rawTimeFrames = receivedValue.Value
                .Select(x => ((TimeFrameLegacy)x).ToLegacyType()).ToList();

            // Frames beyond PHASES are only warned about; the request below takes indexes 0 to 3,
            // so extra frames are not sent.
            int differenceToFourPhases = rawTimeFrames.Count - MessageBuilderDefs.PayloadConstants.HeatingTimes.PHASES;
            if (differenceToFourPhases > 0)
            {
                _Logger.Warn($"Tried to convert a heating time with more than "
                    + $"{MessageBuilderDefs.PayloadConstants.HeatingTimes.PHASES} phases. "
                    + $"The legacy API only supports a fixed amount."
                    + $"\nRaw-ID: {rawId}"
                    + $"\nRaw-Value: {receivedValue}");
            }
            // Short schedules are padded with disabled phases from 0 to 0 minutes. Example: a
            // schedule with two frames gets disabled frames appended until the list reaches PHASES
            // entries, and those travel as switched-off phases.
            while (rawTimeFrames.Count < MessageBuilderDefs.PayloadConstants.HeatingTimes.PHASES)
            {
                rawTimeFrames.Add(new HeatingTimePhase
                {
                    IsEnabled = false,
                    StartTotalMinutes = 0,
                    EndTotalMinutes = 0
                });
            }

            return new SetHeatingTimeCall
            {
                Id = rawId,
                Phase1 = rawTimeFrames[0],
                Phase2 = rawTimeFrames[1],
                Phase3 = rawTimeFrames[2],
                Phase4 = rawTimeFrames[3]
            };
        }
        private ErrorCode RequestStaticValuesById(IReadOnlyList<(short RawId, MenuEntryDisplayType DisplayType)> idsAndTypes, 
            out IReadOnlyCollection<IValue> responseValues, Action<IValue>? progressAction, CancellationToken cancellationToken)
        {
            var values = new List<IValue>(idsAndTypes.Count);

            // No controller request is made for static entries; each only gets an empty
            // StringValue, so the menu item exists in the result.
            DateTime currentTime = GetTimestampNow();

            for (int i = 0; i < idsAndTypes.Count; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    responseValues = values;
                    return ErrorCode.Cancellation;
                }

                var (id, type) = idsAndTypes[i];
                // Only the four listed menu display types are accepted; any other type is logged
                // and skipped.
                if (type != MenuEntryDisplayType.OptionsMenu
                    && type != MenuEntryDisplayType.OptionsMenuIfNoConfiguration
                    && type != MenuEntryDisplayType.MenuSelectionSmallText
                    && type != MenuEntryDisplayType.ConfigurationMenu)
                {
                    _Logger.Error($"Failed to request static value. ID={id}; DisplayType={type}");
                    continue;
                }

                string idAsString = UniqueIdUtil.ToUniqueId(id, type);
                var value = new StringValue(idAsString, currentTime, string.Empty, false);
                values.Add(value);

                progressAction?.Invoke(value);
            }

            responseValues = values;
            // With nothing accepted the result is UnknownError, because there is no controller
            // error to pass on.
            if (responseValues.Count != 0)
            {
                return ErrorCode.Success;
            }
            return ErrorCode.UnknownError;
        }

        private ErrorCode SetValuesForCategory(ValueCategory category, IReadOnlyList<IValue> valuesForCategory,
            out IReadOnlyCollection<IValue> responseValues, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                //not set even if something was already done!
                responseValues = new List<IValue>(0);
                // Returned before any write for this group; earlier groups of SetValues may
                // already have been written.
                return ErrorCode.Cancellation;
            }
            if (category == ValueCategory.GroupingEntry)
            {
                // Unlike the read path, which answers NotSupported, a grouping entry here throws
                // ArgumentException, which propagates out of SetValue and SetValues.
                throw new ArgumentException("Tried to set the value of a menu grouping entry!", nameof(category));
            }
            // Counter writes run inside ExecuteWithForcingEnabled, which reads the forcing flag
            // and switches forcing on for the write if it was off. The lambda returns the error
            // code and responses as a tuple because the out variable only exists inside the
            // lambda.
            if (category == ValueCategory.CurrentValue
                || category == ValueCategory.CounterValue) //see also: IsCurrentValueForForcingDisplayType
            {
                (bool success, (ErrorCode responseError, IReadOnlyCollection<IValue>? responseValuesForCategory)) = 
                    ExecuteWithForcingEnabled(() => (RequestSetCounterValuesById(valuesForCategory, out IReadOnlyCollection<IValue>? responseValuesForCounter, 
                        cancellationToken), responseValuesForCounter));
                // success is false only when the forcing status could not be read; in that case
                // nothing was written and the group fails with UnknownError.
                if (!success)
                {
                    _Logger.Error("Could not enable forcing for setting counter values.");
                    responseValues = EMPTY_VALUE_COLLECTION;
                    return ErrorCode.UnknownError;
                }
                // A failed switch-on of forcing does not show here: the counter write still ran
                // and its own result is returned.
                responseValues = responseValuesForCategory!;
                return responseError;
            }
            if (category == ValueCategory.Parameter)
            {
                return RequestSetParameterValuesById(valuesForCategory, out responseValues, cancellationToken);
            }
            if (category == ValueCategory.DigitalInput)
            {
                return RequestForceDigitalInputValuesById(valuesForCategory, out responseValues, cancellationToken);
            }
            if (category == ValueCategory.DigitalOutput)
            {
                return RequestForceDigitalOutputValuesById(valuesForCategory, out responseValues, cancellationToken);
            }
            if (category == ValueCategory.ManualOperation)
            {
                return RequestForceDigitalManualOperationVariablesById(valuesForCategory, out responseValues, cancellationToken);
            }
            if (category == ValueCategory.AnalogOutput)
            {
                return RequestForceAnalogOutputValuesById(valuesForCategory, out responseValues, cancellationToken);
            }
            if (category == ValueCategory.TimeSchedule)
            {
                return RequestSetHeatingTimesById(valuesForCategory, out responseValues, cancellationToken);
            }
            // Categories without a write path fail the group with NotSupported, which makes
            // SetValues stop at this group.
            responseValues = new List<IValue>(0);
            _Logger.Warn($"Tried to set values of category {category}, which is not implemented.");
            return ErrorCode.NotSupported;
        }

        private ErrorCode RequestSetParameterValuesById(IReadOnlyList<IValue> values, out IReadOnlyCollection<IValue> responseValues, CancellationToken cancellationToken)
        {
            var responses = new List<IValue>(values.Count);

            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.SetParameterValue))
            {
                responseValues = responses;
                _Logger.Warn("Setting the parameter values by ID is not supported!");
                return ErrorCode.NotSupported;
            }

            ErrorCode receivedResponseError = ErrorCode.UnknownError;
            for (int i = 0; i < values.Count; i++)
            {
                // Cancellation drops responses already gathered, although the parameters written
                // before it keep their new values.
                if (cancellationToken.IsCancellationRequested)
                {
                    //not set even if something was already done!
                    responseValues = new List<IValue>(0);
                    return ErrorCode.Cancellation;
                }

                IValue value = values[i];
                // A value that cannot be converted ends the whole batch with UnknownError and
                // drops earlier responses; earlier parameters have already been written.
                if (!ConvertToRawParameterValue(value, out ParameterValueRaw rawValue, out short rawId))
                {
                    //e.g. no auto conversion, or invalid values
                    _Logger.Error($"Failed to convert parameter to raw value! Value: {value}");
                    responseValues = new List<IValue>(0);
                    return ErrorCode.UnknownError;
                }

                var request = new SetParameterCall
                {
                    ParamId = rawId,
                    RawValue = rawValue
                };
                (ParameterChangedReply response, ErrorCode responseError) = _OperationHandler!.SetParameterValue(request, cancellationToken);
                receivedResponseError = responseError;
                // A failed write only skips this value; the remaining ones are still sent.
                if (responseError != ErrorCode.Success)
                {
                    _Logger.Warn($"Failed to set parameter. ErrorCode={responseError}"
                        + $"\nRaw-ID: {rawId}"
                        + $"\nRaw-Value: {rawValue}");
                    continue;
                }

                //convert the value returned by the boiler controller
                UniqueIdUtil.FromUniqueId(value.Id, out MenuEntryDisplayType displayType);
                // The response is converted with the display type of the requested unique ID but
                // with the raw ID the controller reports, so the returned value shows what the
                // controller stored.
                IValue? changedValue = ConvertRawValue(displayType, response.RawValue, response.ParamId);
                if (changedValue is not null)
                {
                    responses.Add(changedValue);
                }
            }

            responseValues = responses;
            // Success if any write produced a value; otherwise the last write's code is returned.
            if (responseValues.Count != 0)
            {
                return ErrorCode.Success;
            }
            return receivedResponseError;
        }

        /// <summary>
        /// Requests setting the raw value for the given id.
        /// </summary>
        /// <param name="request">Raw request.</param>
        /// <param name="cancellationToken">A cancellation token which can be used to cancel the operation (e.g. <see cref="TimeoutThreadCanceller.Token"/>).</param>
        /// <returns>Response error code.</returns>
        public ErrorCode RequestSetParameterValueById(SetParameterCall request, CancellationToken cancellationToken)
        {
            // Raw variant for callers that built a SetParameterCall themselves, for example
            // through TryConvertToRawParameterValue; the reply value is neither converted nor
            // returned.
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.SetParameterValue))
            {
                _Logger.Warn("Setting the parameter values by ID is not supported!");
                return ErrorCode.NotSupported;
            }

            (ParameterChangedReply response, ErrorCode responseError) = _OperationHandler!.SetParameterValue(request, cancellationToken);
            // Failures are logged and the code is returned; Success only means the handler
            // reported Success.
            if (responseError != ErrorCode.Success)
            {
                _Logger.Warn($"Failed to set parameter. ErrorCode={responseError}"
                    + $"\nRaw-ID: {request.ParamId}"
                    + $"\nRaw-Value: {request.RawValue}");
            }

            return responseError;
        }

        private bool ConvertToRawParameterValue(IValue parameterValue, out ParameterValueRaw rawValue, out short rawId)
        {
            MenuEntryDisplayType type;
            // The display type encoded in the unique ID decides which IValue subtypes are accepted
            // for the value.
            rawId = UniqueIdUtil.FromUniqueId(parameterValue.Id, out type);

            _Logger.Debug($"Trying to convert to raw parameter value: {rawId}, type: {type}");

            //Only supported as IntValue
            bool onlyTypeError = false;
            // onlyTypeError records that the display type is handled but the IValue subtype did
            // not fit, so the final log can tell a type mismatch from an unhandled display type.
            if (type == MenuEntryDisplayType.IntegerParameter)
            {
                if (parameterValue is IntValue intParamValue)
                {
                    // IntegerParameter accepts IntValue and FloatValue. The scaled result is
                    // narrowed with Convert.ToInt16, which rounds midpoints to even and throws
                    // OverflowException outside the Int16 range. Example: a scaled 12.5 is sent as
                    // 12.
                    long longValue = intParamValue.Value;
                    double rawParamValue = _RawValueScalingUtil
                        .ConvertToRawValue(RawValueScalingInformation.Category.Parameter, rawId, longValue);
                    rawValue = new ParameterValueRaw
                    {
                        Value = Convert.ToInt16(rawParamValue)
                    };
                    return true;
                }

                if (parameterValue is FloatValue floatParamValue)
                {
                    // The float keeps its fraction through scaling; only the final Convert.ToInt16
                    // rounds it.
                    float floatValue = floatParamValue.Value;
                    double rawParamValue = _RawValueScalingUtil
                        .ConvertToRawValue(RawValueScalingInformation.Category.Parameter, rawId, floatValue);
                    rawValue = new ParameterValueRaw
                    {
                        Value = Convert.ToInt16(rawParamValue)
                    };
                    return true;
                }

                onlyTypeError = true;
            }
            else if (type == MenuEntryDisplayType.BooleanParameter)
            {
                if (parameterValue is BooleanValue boolParamValue)
                {
                    // true becomes 1 and false 0 before scaling, and the scaled number is narrowed
                    // to Int16.
                    short innerValue = Convert.ToInt16(boolParamValue.Value);
                    double rawParamValue = _RawValueScalingUtil
                        .ConvertToRawValue(RawValueScalingInformation.Category.Parameter, rawId, innerValue);
                    rawValue = new ParameterValueRaw
                    {
                        Value = Convert.ToInt16(rawParamValue)
                    };
                    return true;
                }
                onlyTypeError = true;
            }
            else if (type.IsStringListDisplayType())
            {
                //a bit hacky: internally both types map to IntValue
                if (parameterValue is IntValue intValue)
                {
                    // IntValue.Value is narrowed to Int16 before scaling, so a value outside
                    // -32768 to 32767 throws OverflowException here.
                    short innerValue = Convert.ToInt16(intValue.Value);
                    double innerParamValue = _RawValueScalingUtil
                        .ConvertToRawValue(RawValueScalingInformation.Category.Parameter, rawId, innerValue);
                    rawValue = new ParameterValueRaw
                    {
                        Value = Convert.ToInt16(innerParamValue)
                    };
                    return true;
                }
                onlyTypeError = true;
            }
            else if (type == MenuEntryDisplayType.PumpControllerMode)
            {
                //a bit hacky: for MCU it is a string option, for SPS it is an free-text string, although it contains an enum value
                if (parameterValue is StringValue stringValue)
                {
                    //should only be mapped to a free-text string for SPS
                    if (BoilerControllerType != BoilerControllerType.Sps4000)
                    {
                        _Logger.Error("Tried to parse raw parameter value as string, which should only be for the SPS a free-text string value."
                               + $"\nRaw-ID: {rawId}"
                               + $"\nString value: {stringValue}"
                               + $"\nMenu entry display type: {((byte)type).ToHexString()} ({(byte)type})");
                        // A string is accepted only on Sps4000; on other controllers the method
                        // returns false with an empty raw value, which makes
                        // RequestSetParameterValuesById fail the batch.
                        rawValue = new ParameterValueRaw();
                        return false;
                    }

                    // On Sps4000 the string is sent as it is, without any scaling.
                    rawValue = new ParameterValueRaw
                    {
                        StringValue = stringValue.Value
                    };
                    return true;
                }

                //MCU case: handed in as single int value
                if (parameterValue is IntValue intValue2)
                {
                    // On other controllers the integer is scaled and narrowed like the other
                    // numeric parameters.
                    double innerParamValue = _RawValueScalingUtil
                        .ConvertToRawValue(RawValueScalingInformation.Category.Parameter, rawId, intValue2.Value);
                    rawValue = new ParameterValueRaw
                    {
                        Value = Convert.ToInt16(innerParamValue)
                    };
                    return true;
                }
                onlyTypeError = true;
            }
            else if (type == MenuEntryDisplayType.PumpConfigurationMenu
                  || type == MenuEntryDisplayType.SensorConfigurationMenu)
            {
                //hack: (up till now) identical hack: the value is internally mapped to multiple SPS parameters/raw-values,.
                if (parameterValue is ModuleConfigurationValue stringListValue)
                {
                    // The module configuration is folded back into one integer by
                    // ModuleConfigurationValue.GetRawValue before scaling.
                    int innerValue = ModuleConfigurationValue.GetRawValue(stringListValue);
                    double innerParamValue = _RawValueScalingUtil
                        .ConvertToRawValue(RawValueScalingInformation.Category.Parameter, rawId, innerValue);
                    rawValue = new ParameterValueRaw
                    {
                        Value = Convert.ToInt16(innerParamValue)
                    };
                    return true;
                }
                onlyTypeError = true;
            }

            // This test is a separate if rather than part of the chain; it only matters for
            // TimeParameter, since the chain above covers the other handled types.
            if (type == MenuEntryDisplayType.TimeParameter)
            {
                //hack: due to several reasons this is handled different (e.g. being stored for display inside controller different being entered) 
                //stored internally as Integer! 
                //see: IsTimeParameterDisplayType
                if (parameterValue is PointOfTimeValue intValue)
                {
                    // The PointOfTimeValue integer is scaled and narrowed to Int16 in the same way
                    // as the other numeric cases.
                    int innerValue = intValue.Value;
                    double innerParamValue = _RawValueScalingUtil
                        .ConvertToRawValue(RawValueScalingInformation.Category.Parameter, rawId, innerValue);
                    rawValue = new ParameterValueRaw
                    {
                        Value = Convert.ToInt16(innerParamValue)
                    };
                    return true;
                }
            }

            // Every false return except the rejected string case arrives here with a default raw
            // value and an error log.
            string errorMessage = onlyTypeError ? "Invalid type match during converting high-level parameter value to legacy raw-value."
                : "Value conversion form high-level parameter to raw-value not implemented.";
            errorMessage += $"\nMenu entry display: {((byte)type).ToHexString()} ({(byte)type})"
                          + $"\nValue type: {parameterValue.GetType().Name}"
                          + $"\nValue: {parameterValue}";
            _Logger.Error(errorMessage);
            rawValue = default;
            return false;
        }

        public bool TryConvertToRawParameterValue(short rawId, int intValue, out ParameterValueRaw rawValue)
        {
            // Without scaling information for the raw ID nothing is converted and false is
            // returned, so no unscaled number is produced. Convert.ToInt16 still throws
            // OverflowException when the scaled result leaves the Int16 range.
            if (!_RawValueScalingUtil.HasScalingInformationForId(RawValueScalingInformation.Category.Parameter, rawId))
            {
                rawValue = default;
                return false;
            }

            double innerValue = _RawValueScalingUtil
                .ConvertToRawValue(RawValueScalingInformation.Category.Parameter, rawId, intValue);
            rawValue = new ParameterValueRaw
            {
                Value = Convert.ToInt16(innerValue)
            };
            return true;
        }
        public bool TryConvertToRawParameterValue(short rawId, float floatValue, out ParameterValueRaw rawValue)
        {
            // Same checks as the int overload, but the float keeps its fraction until
            // Convert.ToInt16 rounds the scaled result.
            if (!_RawValueScalingUtil.HasScalingInformationForId(RawValueScalingInformation.Category.Parameter, rawId))
            {
                rawValue = default;
                return false;
            }

            double innerValue = _RawValueScalingUtil
                .ConvertToRawValue(RawValueScalingInformation.Category.Parameter, rawId, floatValue);
            rawValue = new ParameterValueRaw
            {
                Value = Convert.ToInt16(innerValue)
            };
            return true;
        }

        private ErrorCode RequestSetCounterValuesById(IReadOnlyList<IValue> values, out IReadOnlyCollection<IValue> responseValues, CancellationToken cancellationToken)
        {
            var responses = new List<IValue>(values.Count);
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.GetInternalCounter))
            {
                responseValues = responses;
                _Logger.Warn("Setting the counter values by ID is not supported!");
                return ErrorCode.NotSupported;
            }

            // Holds the outcome of the latest write or read-back; it is only returned when no
            // value came back.
            ErrorCode currentErrorCode = ErrorCode.UnknownError;
            for (int i = 0; i < values.Count; i++)
            {
                // Cancellation drops responses already gathered, even though earlier counters were
                // written.
                if (cancellationToken.IsCancellationRequested)
                {
                    responseValues = new List<IValue>(0);
                    return ErrorCode.Cancellation;
                }

                IValue counterValue = values[i];
                // Counter values are scaled with the CurrentValue category and become unsigned
                // 16-bit raw values.
                if (!ConvertToRawCounterValue(counterValue, out ushort rawValue, out short rawId))
                {
                    _Logger.Error($"Failed to convert counter value to raw value! Value: {counterValue}");
                    responseValues = new List<IValue>(0);
                    return ErrorCode.UnknownError;
                }

                // Fixed counter IDs are sent with their raw ID and a mode looked up for that ID;
                // all other counters need the lookup table loaded by
                // SetCounterLookupTableInformation and are written in CounterArrayValue mode.
                bool isFixedCounterId = ReservedValueIds.CounterValues.IsFixedIdCounterValue(rawId);
                short internalId;
                if (isFixedCounterId)
                {
                    internalId = rawId;
                }
                else
                {
                    lock (_InternalCountersLookupTableLock)
                    {
                        // A raw ID absent from the table stops the batch with UnknownError, so no
                        // counter outside the fixed set can be written before the table is loaded.
                        if (!_InternalCountersLookupTable.TryGetValue(rawId, out byte idValue))
                        {
                            _Logger.Error("Could not find internal counter ID for setting a new value. " +
                                "Current value ID: " + rawId);
                            responseValues = new List<IValue>(0);
                            return ErrorCode.UnknownError;
                        }
                        // The stored byte is widened to short, the type of the request's
                        // CounterId.
                        internalId = Convert.ToInt16(idValue);
                    }
                }

                SetCounterMode counterMode = isFixedCounterId 
                    ? ReservedValueIds.CounterValues.GetModeForFixedIdCounterValue(rawId)
                    : SetCounterMode.CounterArrayValue;
                // Undefined can only come from the fixed-ID mode lookup; it stops the batch before
                // anything is sent for this counter.
                if (counterMode == SetCounterMode.Undefined)
                {
                    _Logger.Error($"Invalid counter mode for setting a counter value! Value: {counterValue}, Raw ID: {rawId}");
                    responseValues = new List<IValue>(0);
                    return ErrorCode.UnknownError;
                }

                var request = new SetInternalCounterCall
                {
                    CounterId = internalId,
                    RawValue = rawValue,
                    Mode = counterMode
                };

                (SetInternalCounterReply response, ErrorCode responseError) = _OperationHandler!.SetInternalCounter(request, cancellationToken);
                currentErrorCode = responseError;
                // The controller can answer correctly but report WasSuccessful false; that case is
                // turned into UnknownError below so it does not look like success.
                if (responseError != ErrorCode.Success
                    || !response.WasSuccessful)
                {
                    _Logger.Warn($"Failed to set counter value. ErrorCode={responseError}" + 
                        $"\nSuccess-Flag: {response.WasSuccessful}" +
                        $"\nRaw-ID: {rawId}" +
                        $"\nInternal-ID: {internalId}" +
                        $"\nRaw-Value: {rawValue}");

                    if (responseError == ErrorCode.Success)
                    {
                        //special case: "success" reply of the boiler controller returns false
                        currentErrorCode = ErrorCode.UnknownError;
                    }
                    // A failed write skips the read-back and continues with the next counter.
                    continue;
                }

                //loading the value again also updates the writable field of the input value
                currentErrorCode = GetValues(
                    new List<string> {counterValue.Id},
                    out IReadOnlyList<IValue> counterResponse,
                    cancellationToken);
                // The counter is read back through GetValues with the same token, inside the
                // forcing wrapper; if that read fails the counter produces no response, although
                // the write itself succeeded.
                if (currentErrorCode == ErrorCode.Success)
                {
                    responses.AddRange(counterResponse);
                }
                else
                {
                    _Logger.Warn("Failed to request current value after setting counter value.");
                }
            }
            responseValues = responses;

            // Success if any counter was read back after writing; otherwise the last write or
            // read-back code.
            if (responseValues.Count != 0)
            {
                return ErrorCode.Success;
            }
            return currentErrorCode;
        }

        private bool ConvertToRawCounterValue(IValue counterValue, out ushort rawValue, out short rawId)
        {
            MenuEntryDisplayType type;
            rawId = UniqueIdUtil.FromUniqueId(counterValue.Id, out type);
            
            _Logger.Debug($"Trying to convert to raw counter value: {rawId}, type: {type}");

            // IntValue, FloatValue and BooleanValue are accepted whatever the display type. The
            // scaled result goes through Convert.ToUInt16, which rounds midpoints to even and
            // throws OverflowException below 0 or above 65535.
            if (counterValue is IntValue intParamValue)
            {
                long longValue = intParamValue.Value;
                double rawParamValue = _RawValueScalingUtil
                    .ConvertToRawValue(RawValueScalingInformation.Category.CurrentValue, rawId, longValue);
                rawValue = Convert.ToUInt16(rawParamValue);
                return true;
            }

            if (counterValue is FloatValue floatParamValue)
            {
                float floatValue = floatParamValue.Value;
                double rawParamValue = _RawValueScalingUtil
                    .ConvertToRawValue(RawValueScalingInformation.Category.CurrentValue, rawId, floatValue);
                rawValue = Convert.ToUInt16(rawParamValue);
                return true;
            }

            if (counterValue is BooleanValue booleanValue)
            {
                // Booleans become 1 or 0 and are then scaled like any other number.
                int innerValue = booleanValue.Value ? 1 : 0;
                double rawParamValue = _RawValueScalingUtil
                    .ConvertToRawValue(RawValueScalingInformation.Category.CurrentValue, rawId, innerValue);
                rawValue = Convert.ToUInt16(rawParamValue);
                return true;
            }

            // Any other IValue subtype is logged and rejected, which makes
            // RequestSetCounterValuesById stop the batch with UnknownError.
            string errorMessage = "Value conversion form high-level counter value to raw-value not implemented.";
            errorMessage += $"\nMenu entry display: {((byte)type).ToHexString()} ({(byte)type})"
                          + $"\nValue type: {counterValue.GetType().Name}"
                          + $"\nValue: {counterValue}";
            _Logger.Error(errorMessage);
            rawValue = default;
            return false;
        }

        private ErrorCode RequestForceDigitalInputValuesById(IReadOnlyList<IValue> digitalInputValues, out IReadOnlyCollection<IValue> responseValues, CancellationToken cancellationToken)
        {
            var values = new List<IValue>(digitalInputValues.Count);

            //legacy specific command: very specific usage/implementation
            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.SetDigitalInputValue))
            {
                responseValues = values;
                _Logger.Warn("Setting the digital input values by ID is not supported!");
                return ErrorCode.NotSupported;
            }

            // Starts at Success, so a batch that finishes reports Success; every break below stops
            // the batch and keeps the values already written.
            ErrorCode receivedResponseError = ErrorCode.Success;
            for (int i = 0; i < digitalInputValues.Count; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    receivedResponseError = ErrorCode.Cancellation;
                    break;
                }

                IValue inputValue = digitalInputValues[i];
                short rawId = UniqueIdUtil.FromUniqueId(inputValue.Id, out MenuEntryDisplayType type);
                ValueCategory category = UniqueIdUtil.GetCategory(type);
                // A wrong category or IValue subtype stops the batch with FormatErrorRequest
                // before anything is sent for that value.
                if (category != ValueCategory.DigitalInput)
                {
                    _Logger.Error($"Tried to set a digital input value with a value of the category {category}."
                                + $"\nRaw-ID: {rawId}"
                                + $"\nValue: {inputValue}");
                    receivedResponseError = ErrorCode.FormatErrorRequest;
                    break;
                }

                var castedInputValue = inputValue as DigitalValue;
                if (castedInputValue == null)
                {
                    _Logger.Error($"Tried to set a digital input value with a value of type {inputValue.GetType().Name}."
                                + $"\nRaw-ID: {rawId}"
                                + $"\nValue: {inputValue}");
                    receivedResponseError = ErrorCode.FormatErrorRequest;
                    break;
                }

                // Automatic mode sets IsAutomaticMode; any other ValueMode is sent as manual with
                // the requested on/off state.
                var rawValue = new DigitalInputValue
                {
                    IsTurnedOn = castedInputValue.Value.IsTurnedOn,
                    IsAutomaticMode = castedInputValue.Value.ValueMode == ValueMode.Automatic
                };

                var request = new SetDigitalInputCall { Id = rawId, Value = rawValue };
                (SetDigitalInputReply response, ErrorCode responseError) = _OperationHandler!.SetDigitalInput(request, cancellationToken);
                receivedResponseError = responseError;
                if (responseError != ErrorCode.Success)
                {
                    _Logger.Error("Failed to set digital input value. ErrorCode=" + responseError
                        + $"\nRaw-ID: {rawId}"
                        + $"\nRaw-Value: {rawValue}");
                    break;
                }

                IValue newParamValue;
                // In automatic mode the reply's on/off state is not used; the input is read again
                // to get the state and mode the controller applied.
                if (response.Value.IsAutomaticMode)
                {
                    //in this case the value has changed (out of reach of control)
                    (DigitalInputValuesReply response2, ErrorCode responseError2) = _OperationHandler.GetDigitalInputValues(new DigitalInputValuesByIdsCall { Ids = new List<short> { rawId } }, cancellationToken);
                    // Overriding responseError2 here means Values[0] below is only read when
                    // exactly one value came back.
                    if (response2.Values.Count != 1)
                    {
                        _Logger.Error($"Failed to load actual digital input value, after setting it to automatic. Unexpected number of received values. Expected: 1, Actual: {response2.Values.Count}"
                                      + $"\nRequested raw-ID: {rawId}"
                                      + $"\nReceived response: {response2}");
                        responseError2 = ErrorCode.UnknownError;
                    }

                    if (responseError2 == ErrorCode.Success)
                    {
                        //request again (not too important, if something fails we know the current raw ID)
                        ValueMode newValueMode = response2.Values[0].IsAutomaticMode ? ValueMode.Automatic : ValueMode.Manual;
                        newParamValue = new DigitalValue(inputValue.Id, GetTimestampNow(), response2.Values[0].IsTurnedOn, newValueMode, true);
                    }
                    else 
                    {
                        _Logger.Error("Failed to load actual digital input value, after setting it to automatic. ErrorCode=" + responseError2
                                      + $"\nRaw-ID: {rawId}");
                        responseValues = new List<IValue>(0);
                        // A failed read-back ends the batch and discards the values of earlier
                        // inputs, although they were already written.
                        return responseError2;
                    }
                }
                else
                {
                    // Without automatic mode the reply's on/off state is stored and the mode is
                    // set to Manual.
                    newParamValue = new DigitalValue(inputValue.Id, GetTimestampNow(), response.Value.IsTurnedOn, ValueMode.Manual, true);
                }
                values.Add(newParamValue);

                //no progress
            }
            responseValues = values;
            // Returns the values written so far together with the code of the last step, so a
            // mid-batch error can come with a non-empty list.
            return receivedResponseError;
        }

        private ErrorCode RequestForceDigitalOutputValuesById(IReadOnlyList<IValue> digitalOutputValues, out IReadOnlyCollection<IValue> responseValues, CancellationToken cancellationToken)
        {
            var values = new List<IValue>(digitalOutputValues.Count);

            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.SetDigitalOutputValue))
            {
                responseValues = values;
                _Logger.Warn("Setting the digital output values by ID is not supported!");
                return ErrorCode.NotSupported;
            }

            // Same flow as the digital inputs: start at Success and stop at the first failing
            // value, keeping what was already written.
            ErrorCode receivedResponseError = ErrorCode.Success;

            for (int i = 0; i < digitalOutputValues.Count; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    receivedResponseError = ErrorCode.Cancellation;
                    break;
                }

                IValue outputValue = digitalOutputValues[i];
                short rawId = UniqueIdUtil.FromUniqueId(outputValue.Id, out MenuEntryDisplayType type);
                ValueCategory category = UniqueIdUtil.GetCategory(type);
                // A value of another category or subtype stops the batch with FormatErrorRequest
                // before anything is sent for it.
                if (category != ValueCategory.DigitalOutput)
                {
                    _Logger.Error($"Tried to set a digital output value with a value of the category {category}."
                                + $"\nRaw-ID: {rawId}"
                                + $"\nMenu entry display type: {((byte)type).ToHexString()} ({(byte)type})"
                                + $"\nValue: {outputValue}");
                    receivedResponseError = ErrorCode.FormatErrorRequest;
                    break;
                }

                var castedOutputValue = outputValue as DigitalValue;
                if (castedOutputValue == null)
                {
                    _Logger.Error($"Tried to set a digital output value with a value of type {outputValue.GetType().Name}."
                                + $"\nRaw-ID: {rawId}"
                                + $"\nMenu entry display type: {((byte)type).ToHexString()} ({(byte)type})"
                                + $"\nValue: {outputValue}");
                    receivedResponseError = ErrorCode.FormatErrorRequest;
                    break;
                }

                var rawValue = new DigitalOutputValue
                {
                    IsTurnedOn = castedOutputValue.Value.IsTurnedOn,
                    IsAutomaticMode = castedOutputValue.Value.ValueMode == ValueMode.Automatic
                };

                var request = new SetDigitalOutputCall { Id = rawId, Value = rawValue };
                (SetDigitalOutputReply response, ErrorCode responseError) = _OperationHandler!.SetDigitalOutput(request, cancellationToken);
                receivedResponseError = responseError;
                if (responseError != ErrorCode.Success)
                {
                    _Logger.Error($"Failed to set a digital output value. ErrorCode={responseError}"
                        + $"\nRaw-ID: {rawId}"
                        + $"\nRaw-Value: {rawValue}"
                        + $"\nMenu entry display type: {((byte)type).ToHexString()} ({(byte)type})");
                    break;
                }

                IValue newParamValue;
                // In automatic mode the controller decides the output, so it is read back instead
                // of trusting the reply's state.
                if (response.Value.IsAutomaticMode)
                {
                    //in this case the value has changed (out of reach of control)
                    (DigitalOutputValuesByIdReply response2, ErrorCode responseError2) = _OperationHandler.GetDigitalOutputValues(new DigitalOutputValuesByIdCall { Ids = new List<short> { rawId } }, cancellationToken);
                    // Overriding responseError2 ensures Values[0] is only read when exactly one
                    // value arrived.
                    if (response2.Values.Count != 1)
                    {
                        _Logger.Error($"Failed to load actual digital output value, after setting it to automatic. Unexpected number of received values. Expected: 1, Actual: {response2.Values.Count}"
                            + $"\nRequested raw ID: {rawId}"
                            + $"\nMenu entry display type: {((byte)type).ToHexString()} ({(byte)type})"
                            + $"\nResponse: {response2}");
                        responseError2 = ErrorCode.UnknownError;
                    }

                    if (responseError2 == ErrorCode.Success)
                    {
                        //request again (not too important, if something fails we know the current raw ID)
                        ValueMode newValueMode = response2.Values[0].IsAutomaticMode ? ValueMode.Automatic : ValueMode.Manual;
                        newParamValue = new DigitalValue(outputValue.Id, GetTimestampNow(), response2.Values[0].IsTurnedOn, newValueMode, true);
                    }
                    else 
                    {
                        _Logger.Error("Failed to load actual digital output value, after setting it to automatic. ErrorCode=" + responseError2
                            + $"\nRequested raw ID: {rawId}"
                            + $"\nMenu entry display type: {((byte)type).ToHexString()} ({(byte)type})");
                        responseValues = new List<IValue>(0);
                        // A failed read-back ends the batch and drops values from earlier outputs
                        // that were already written.
                        return responseError2;
                    }
                }
                else
                {
                    // In manual mode the reply's state is taken directly and the mode is fixed to
                    // Manual.
                    newParamValue = new DigitalValue(outputValue.Id, GetTimestampNow(), response.Value.IsTurnedOn, ValueMode.Manual, true);
                }
                values.Add(newParamValue);

                //no progress
            }
            responseValues = values;
            return receivedResponseError;
        }

        private ErrorCode RequestForceDigitalManualOperationVariablesById(IReadOnlyList<IValue> manualOperationValues, out IReadOnlyCollection<IValue> responseValues, CancellationToken cancellationToken)
        {
            var values = new List<IValue>(manualOperationValues.Count);

            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.SetDigitalManualOperationVariable))
            {
                responseValues = values;
                _Logger.Warn("Setting the digital manual operation values by ID is not supported!");
                return ErrorCode.NotSupported;
            }

            // Starts at Success; the loop breaks at the first failure and keeps the values written
            // before it.
            ErrorCode receivedResponseError = ErrorCode.Success;

            for (int i = 0; i < manualOperationValues.Count; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    receivedResponseError = ErrorCode.Cancellation;
                    break;
                }

                IValue manualOperationValue = manualOperationValues[i];
                short rawId = UniqueIdUtil.FromUniqueId(manualOperationValue.Id, out MenuEntryDisplayType type);
                ValueCategory category = UniqueIdUtil.GetCategory(type);
                // A value of another category or subtype stops the batch with FormatErrorRequest.
                if (category != ValueCategory.ManualOperation)
                {
                    _Logger.Error($"Tried to set a digital manual operation value with a value of the category {category}."
                                + $"\nRaw-ID: {rawId}"
                                + $"\nValue: {manualOperationValue}"
                                + $"\nMenu entry display type: {((byte)type).ToHexString()} ({(byte)type})");
                    receivedResponseError = ErrorCode.FormatErrorRequest;
                    break;
                }

                var castedOutputValue = manualOperationValue as ManualOperationValue;
                if (castedOutputValue == null)
                {
                    _Logger.Error($"Tried to set a digital manual operation value with a value of type {manualOperationValue.GetType().Name}."
                                + $"\nRaw-ID: {rawId}"
                                + $"\nValue: {manualOperationValue}"
                                + $"\nMenu entry display type: {((byte)type).ToHexString()} ({(byte)type})");
                    receivedResponseError = ErrorCode.FormatErrorRequest;
                    break;
                }

                // Only the on/off state is sent; manual operation variables have no mode.
                var rawValue = new DigitalManualOperationValue
                {
                    IsTurnedOn = castedOutputValue.Value
                };

                var request = new SetManualOperationCall { Id = rawId, Value = rawValue };
                (SetManualOperationReply response, ErrorCode responseError) = _OperationHandler!.SetManualOperationVariable(request, cancellationToken);
                receivedResponseError = responseError;
                if (responseError != ErrorCode.Success)
                {
                    _Logger.Error($"Failed to set manual operation variable. ErrorCode={responseError}"
                                    + $"\nRaw-ID: {rawId}"
                                    + $"\nValue: {manualOperationValue}"
                                    + $"\nRaw-Value: {rawValue}"
                                    + $"\nMenu entry display type: {((byte)type).ToHexString()} ({(byte)type})");
                    break;
                }

                // The stored value comes from the controller's reply, not from the request.
                var newParamValue = new ManualOperationValue(manualOperationValue.Id, GetTimestampNow(), response.Value.IsTurnedOn, true);
                values.Add(newParamValue);

                //no progress
            }
            responseValues = values;
            return receivedResponseError;
        }

        private ErrorCode RequestForceAnalogOutputValuesById(IReadOnlyList<IValue> analogOutputValues, out IReadOnlyCollection<IValue> responseValues, CancellationToken cancellationToken)
        {
            var values = new List<IValue>(analogOutputValues.Count);

            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.SetAnalogOutputValue))
            {
                responseValues = values;
                _Logger.Warn("Setting the analog output values by ID is not supported!");
                return ErrorCode.NotSupported;
            }

            // Starts at Success; the loop breaks at the first failure and returns what was written
            // so far.
            ErrorCode receivedResponseError = ErrorCode.Success;

            for (int i = 0; i < analogOutputValues.Count; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    receivedResponseError = ErrorCode.Cancellation;
                    break;
                }

                IValue analogOutputValue = analogOutputValues[i];
                short rawId = UniqueIdUtil.FromUniqueId(analogOutputValue.Id, out MenuEntryDisplayType type);
                ValueCategory category = UniqueIdUtil.GetCategory(type);
                // A value of another category or subtype stops the batch with FormatErrorRequest.
                if (category != ValueCategory.AnalogOutput)
                {
                    _Logger.Error($"Tried to set an analog output value with a value of the category {category}."
                                + $"\nRaw-ID: {rawId}"
                                + $"\nValue: {analogOutputValue}"
                                + $"\nMenu entry display type: {((byte)type).ToHexString()} ({(byte)type})");
                    receivedResponseError = ErrorCode.FormatErrorRequest;
                    break;
                }

                var castedOutputValue = analogOutputValue as AnalogOutputValue;
                if (castedOutputValue == null)
                {
                    _Logger.Error($"Tried to set an analog output value with a value of type {analogOutputValue.GetType().Name}."
                                + $"\nRaw-ID: {rawId}"
                                + $"\nValue: {analogOutputValue}"
                                + $"\nMenu entry display type: {((byte)type).ToHexString()} ({(byte)type})");
                    receivedResponseError = ErrorCode.FormatErrorRequest;
                    break;
                }

                // Convert.ToByte throws OverflowException when the value is outside 0 to 255,
                // before any request is sent; automatic mode is taken from the value's ValueMode.
                var request = new SetAnalogOutputCall {
                    Id = rawId, 
                    IsAutomaticMode = castedOutputValue.ValueMode == ValueMode.Automatic, 
                    ManualOperationPercentage = Convert.ToByte(castedOutputValue.Value)
                };
                (SetAnalogOutputReply response, ErrorCode responseError) = _OperationHandler!.SetAnalogOutput(request, cancellationToken);
                receivedResponseError = responseError;
                if (responseError != ErrorCode.Success)
                {
                    _Logger.Error($"Failed to set analog output value. ErrorCode={responseError}"
                                    + $"\nRaw-ID: {rawId}"
                                    + $"\nValue: {analogOutputValue}"
                                    + $"\nRequest: {request}"
                                    + $"\nMenu entry display type: {((byte)type).ToHexString()} ({(byte)type})");
                    break;
                }

                // The controller's reported percentage and mode become the returned value, not the
                // requested ones.
                var newParamValue = new AnalogOutputValue(analogOutputValue.Id, GetTimestampNow(), response.ValuePercentage,
                    response.IsAutomaticMode ? ValueMode.Automatic : ValueMode.Manual, true);
                values.Add(newParamValue);
            }
            responseValues = values;
            return receivedResponseError;
        }

        private ErrorCode RequestSetHeatingTimesById(IReadOnlyList<IValue> heatingTimes, out IReadOnlyCollection<IValue> responseValues, CancellationToken cancellationToken)
        {
            var values = new List<IValue>(heatingTimes.Count);

            if (!IsCommandSupported(
                    MessageBuilderDefs.CommandId.SetHeatingTime))
            {
                responseValues = values;
                _Logger.Warn("Setting the heating time values by ID is not supported!");
                return ErrorCode.NotSupported;
            }

            // Starts at Success; the loop breaks at the first failure and returns the schedules
            // written so far.
            ErrorCode receivedResponseError = ErrorCode.Success;

            for (int i = 0; i < heatingTimes.Count; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    receivedResponseError = ErrorCode.Cancellation;
                    break;
                }

                IValue heatingTimeValue = heatingTimes[i];
                short rawId = UniqueIdUtil.FromUniqueId(heatingTimeValue.Id, out MenuEntryDisplayType type);
                ValueCategory category = UniqueIdUtil.GetCategory(type);
                // A value of another category or subtype stops the batch with FormatErrorRequest.
                if (category != ValueCategory.TimeSchedule)
                {
                    _Logger.Error($"Tried to set an heating (switching) times value with a value of the category {category}."
                                + $"\nRaw-ID: {rawId}"
                                + $"\nValue: {heatingTimeValue}"
                                + $"\nMenu entry display type: {((byte)type).ToHexString()} ({(byte)type})");
                    receivedResponseError = ErrorCode.FormatErrorRequest;
                    break;
                }

                var castedOutputValue = heatingTimeValue as TimeScheduleValue;
                if (castedOutputValue == null)
                {
                    _Logger.Error($"Tried to set an heating (switching) times value with a value of type {heatingTimeValue.GetType().Name}."
                                + $"\nRaw-ID: {rawId}"
                                + $"\nValue: {heatingTimeValue}"
                                + $"\nMenu entry display type: {((byte)type).ToHexString()} ({(byte)type})");
                    receivedResponseError = ErrorCode.FormatErrorRequest;
                    break;
                }

                // Conversion pads or cuts the schedule to the fixed phase count before sending.
                SetHeatingTimeCall request = ConvertToRawValue(rawId, castedOutputValue);
                (HeatingTimeListEntryReply response, ErrorCode responseError) = _OperationHandler!.SetHeatingTime(request, cancellationToken);
                receivedResponseError = responseError;
                if (responseError != ErrorCode.Success)
                {
                    _Logger.Error($"Failed to set heating time. ErrorCode={responseError}"
                                    + $"\nRaw-ID: {rawId}"
                                    + $"\nValue: {heatingTimeValue}"
                                    + $"\nRaw-Value: {request}"
                                    + $"\nMenu entry display type: {((byte)type).ToHexString()} ({(byte)type})");
                    break;
                }

                // The returned schedule is converted from the controller's reply, so it reflects
                // what the controller stored.
                TimeScheduleValue newParamValue = ConvertRawValue(rawId, type, response);
                values.Add(newParamValue);
                //no progress
            }
            responseValues = values;
            return receivedResponseError;
        }

        /// <summary>
        /// Runs func with forcing switched on and restores the previous state afterwards. The
        /// returned bool is false only when the forcing status could not be read, in which case
        /// func never runs.
        /// </summary>
        private (bool, T) ExecuteWithForcingEnabled<T>(Func<T> func)
        {
            // CancellationToken.None is used for the status read and both forcing switches, so a
            // cancelled caller cannot leave forcing switched on; func still receives the caller's
            // token through its closure.
            ErrorCode errorCode = RequestGetVisualizationStatusCode(CancellationToken.None, out VisualizationStatusFlagReply visualizationStatus);
            if (errorCode != ErrorCode.Success)
            {
                _Logger.Error("Failed to request current status flag.");
                return (false, default!);
            }

            // If forcing was already on it is neither switched on nor off, so a state set
            // elsewhere is left untouched.
            bool alreadyEnabled = visualizationStatus.Status.IsFlagSet(VisualizationStatusFlag.ForcingIsEnabled);
            try
            {
                if (!alreadyEnabled)
                {
                    _Logger.Info("Temporary enable forcing...");
                    errorCode = RequestSetForcing(new SetForcingCall { Enabled = true }, CancellationToken.None, out SetForcingReply forcingReply);
                    if (errorCode != ErrorCode.Success
                        || !forcingReply.IsEnabled)
                    {
                        // A failed switch-on is only logged; func still runs and reports its own
                        // errors.
                        _Logger.Warn($"Forcing could not be enabled. ErrorCode={errorCode}");
                    }
                }
                return (true, func.Invoke());
            }
            finally
            {
                // The finally block also runs when func throws, so forcing switched on here is
                // switched off again in that case too.
                if (!alreadyEnabled)
                {
                    _Logger.Info("Disable forcing again...");
                    errorCode = RequestSetForcing(new SetForcingCall { Enabled = false }, CancellationToken.None, out SetForcingReply forcingReply);
                    if (errorCode != ErrorCode.Success
                        || forcingReply.IsEnabled)
                    {
                        _Logger.Error($"Forcing could not be disabled. ErrorCode={errorCode}");
                    }
                }
            }
        }

        public void Dispose()
        {
            // Detaches the event handler and the boiler callback before disposing the handler,
            // then clears the field, so IsCommandSupported reports every command as unsupported
            // from then on.
            _OperationHandler!.OnConnectionStatusChanged -= OnOperationHandlerConnectionStatusChanged;
            _OperationHandler?.Subscribe(null);
            _OperationHandler?.Dispose();
            _OperationHandler = null;
        }
    }
}
