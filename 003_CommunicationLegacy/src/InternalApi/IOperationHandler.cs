/*
 * Declares the contract between the legacy protocol code and its callers: one interface for the
 * messages the controller pushes and one for the operations that callers start. Callers register a
 * push receiver with Subscribe and watch the connection-status event. Most operations take a
 * request payload and a CancellationToken and return a tuple of the reply and an ErrorCode, so a
 * failure comes back as a value rather than an exception. List reads return the ErrorCode directly
 * and hand the entry out through an out parameter. The handler is IDisposable, so its owner must
 * dispose it when done.
 */
using System;
using System.Threading;
using Common;
using Communication.Common.Client;
using Communication.Legacy.ProtocolImpl;
using Communication.Legacy.ProtocolImpl.MessageBuilder.Common;
using Version = Communication.Common.Data.Version;

namespace Communication.Legacy.InternalApi
{
    /// <summary>
    /// Receives the messages that the controller sends on its own.
    /// </summary>
    internal interface IBoilerTriggeredMessageCallback
    {
        /// <summary>
        /// Each callback takes the reply type of its pushed message and returns void, so a receiver
        /// cannot answer the controller through this interface.
        /// </summary>
        void OnErrorLogReceived(ErrorListEntryReply errorListEntry);

        void OnHeatingTimeUpdateReceived(HeatingTimeListEntryReply heatingTime);

        void OnParameterUpdateReceived(ParameterChangedReply parameter);
    }

    /// <summary>
    /// The operations of the legacy protocol: each sends one request and waits for its reply.
    /// </summary>
    internal interface IOperationHandler : IDisposable
    {
        /// <summary>
        /// Version here is the alias for Communication.Common.Data.Version, not System.Version,
        /// which the using System import would otherwise make ambiguous.
        /// </summary>
        Version ConnectedBoilerVersion { get; }

        /// <summary>
        /// Read-only, like ConnectedBoilerVersion, so callers can query the connected controller's
        /// type but cannot set it.
        /// </summary>
        BoilerControllerType BoilerControllerType { get; }

        /// <summary>
        /// This is the only property with a setter, so a caller can turn the check on and off at
        /// runtime.
        /// </summary>
        bool IsPeriodicHealthAndNewErrorLogCheckEnabled { get; set; }

        /// <summary>
        /// Follows the standard EventHandler pattern: each subscriber receives the sender and a
        /// ConnectionStatusChangedEventArgs.
        /// </summary>
        event EventHandler<ConnectionStatusChangedEventArgs> OnConnectionStatusChanged;

        /// <summary>
        /// Returns a bool for a command id, so a caller can test a command before sending it
        /// instead of handling a failed reply.
        /// </summary>
        bool IsCommandSupported(MessageBuilderDefs.CommandId cmd);

        /// <summary>
        /// Takes a single IBoilerTriggeredMessageCallback. Pushed messages reach the caller through
        /// these callbacks and not through the operation return values.
        /// </summary>
        void Subscribe(IBoilerTriggeredMessageCallback callback);

        /// <summary>
        /// Takes the ids as a read-only list of short values, so the handler receives them without
        /// being able to change the list through this reference.
        /// </summary>
        void SetFreeTextStringParameterIdsHint(System.Collections.Generic.IReadOnlyList<short> freeTextParameterIds);

        (T result, ErrorCode errorCode) GetResponseWithoutRequestData<T>(MessageBuilderDefs.CommandId command,
            CancellationToken cancellation, int? timeoutMs = null, bool checkForRoutineExecution = true,
            bool doExpectEarlyEndErrorCode = false,
            [System.Runtime.CompilerServices.CallerMemberName] string callerName = null) where T : struct;

        /// <summary>
        /// Unlike the tuple operations, the entry comes back through out and the status as the
        /// return value. T must be a struct that implements IListEntry. Here timeout is required,
        /// while it is optional for GetResponseWithoutRequestData. The compiler fills callerName
        /// with the calling member's name unless the caller passes one.
        /// </summary>
        ErrorCode GetFirstListEntry<T>(MessageBuilderDefs.CommandId commandFirstEntry, CancellationToken cancellation,
            out T entry, int timeout, [System.Runtime.CompilerServices.CallerMemberName] string callerName = null)
            where T : struct, IListEntry;

        /// <summary>
        /// Same shape as GetFirstListEntry, with an extra bool retrySame before the token. It is
        /// also constrained to struct types that implement IListEntry.
        /// </summary>
        ErrorCode GetFurtherListEntry<T>(MessageBuilderDefs.CommandId commandFurtherEntry, bool retrySame,
            CancellationToken cancellation, out T entry, int timeout,
            [System.Runtime.CompilerServices.CallerMemberName] string callerName = null) where T : struct, IListEntry;

        (PingReply data, ErrorCode error) Ping(CancellationToken cancellation);

        (Echo data, ErrorCode error) Echo(Echo echoText, CancellationToken cancellation);

        (HeatingTimeListEntryReply result, ErrorCode errorCode) GetHeatingTimeById(HeatingTimeListEntryByIdCall call, CancellationToken cancellationToken);

        (BoilerConfigurationReply result, ErrorCode errorCode) GetBoilerConfiguration(CancellationToken cancellationToken);

        (CurrentValuesReply result, ErrorCode errorCode) GetCurrentValues(CurrentValuesByIdCall request, CancellationToken cancellationToken);

        (AnalogOutputValuesByIdReply result, ErrorCode errorCode) GetAnalogOutputValues(AnalogOutputValuesByIdCall request, CancellationToken cancellationToken);

        (DigitalOutputValuesByIdReply result, ErrorCode errorCode) GetDigitalOutputValues(DigitalOutputValuesByIdCall request, CancellationToken cancellationToken);

        (DigitalInputValuesReply result, ErrorCode errorCode) GetDigitalInputValues(DigitalInputValuesByIdsCall request, CancellationToken cancellationToken);

        (DigitalManualOperationValuesReply result, ErrorCode errorCode) GetDigitalManualOperationVariables(DigitalManualOperationVariableByIdsCall request, CancellationToken cancellationToken);

        (ParameterListEntryReply result, ErrorCode errorCode) GetParameterListEntry(ParameterByIdCall call, CancellationToken cancellationToken);

        (ParameterChangedReply result, ErrorCode errorCode) SetParameterValue(SetParameterCall payload, CancellationToken cancellationToken);

        (HeatingTimeListEntryReply result, ErrorCode errorCode) SetHeatingTime(SetHeatingTimeCall time, CancellationToken cancellationToken);

        (SetBoilerConfigurationReply data, ErrorCode error) SetConfigurationCodes(SetBoilerConfigurationCall config, CancellationToken cancellationToken);

        (SetDefaultValuesReply result, ErrorCode errorCode) ResetDefaultValues(SetDefaultValuesCall payload, CancellationToken cancellationToken);

        (SetSystemTimeReply result, ErrorCode errorCode) SetSystemTime(SetSystemTimeCall payload, CancellationToken cancellationToken);

        (TouchVersionReply result, ErrorCode errorCode) GetTouchVersion(TouchVersionCall payload, CancellationToken cancellationToken);

        (CustomerAndBoilerDataReply result, ErrorCode errorCode) SetBoilerAndCustomerData(SetCustomerAndBoilerDataCall payload, CancellationToken cancellationToken);

        (SetRequestedTextsLanguageReply result, ErrorCode errorCode) SetRequestedTextsLanguage(SetRequestedTextsLanguageCall payload, CancellationToken cancellationToken);

        (SetControllerLanguageReply result, ErrorCode errorCode) SetControlPanelLanguage(SetControllerLanguageCall payload, CancellationToken cancellationToken);

        (GetAccessRightsReply result, ErrorCode errorCode) GetAccessRights(GetAccessRightsCall payload, CancellationToken cancellationToken);

        (GetCountersArrayReply result, ErrorCode errorCode) GetInternalCounters(GetCountersArrayCall payload, CancellationToken cancellationToken);

        (SetInternalCounterReply result, ErrorCode errorCode) SetInternalCounter(SetInternalCounterCall payload, CancellationToken cancellationToken);

        (BoilerRemoteControlReply result, ErrorCode errorCode) SetBoilerPowerState(BoilerRemoteControlCall payload, CancellationToken cancellationToken);

        (HeatingCircuitStateReply result, ErrorCode errorCode) GetHeatingCircuitState(HeatingCircuitStateCall payload, CancellationToken cancellationToken);

        (HeatingCircuitStateReply result, ErrorCode errorCode) SetHeatingCircuitState(SetHeatingCircuitStateCall payload, CancellationToken cancellationToken);

        (WaterBoilerStateReply result, ErrorCode errorCode) GetWaterBoilerState(WaterBoilerStateCall payload, CancellationToken cancellationToken);

        (WaterBoilerStateReply result, ErrorCode errorCode) SetWaterBoilerState(SetWaterBoilerStateCall payload, CancellationToken cancellationToken);

        (SetForcingReply result, ErrorCode errorCode) EnableForcing(SetForcingCall payload, CancellationToken cancellationToken);

        (SetDigitalOutputReply result, ErrorCode errorCode) SetDigitalOutput(SetDigitalOutputCall payload, CancellationToken cancellationToken);

        (SetDigitalInputReply result, ErrorCode errorCode) SetDigitalInput(SetDigitalInputCall payload, CancellationToken cancellationToken);

        (SetAnalogOutputReply result, ErrorCode errorCode) SetAnalogOutput(SetAnalogOutputCall payload, CancellationToken cancellationToken);

        (SetManualOperationReply result, ErrorCode errorCode) SetManualOperationVariable(SetManualOperationCall payload, CancellationToken cancellationToken);

        (AcknowledgeErrorReply result, ErrorCode errorCode) AcknowledgeError(AcknowledgeErrorCall payload, CancellationToken cancellationToken);

        (TriggerMasterDisplayButtonReply result, ErrorCode errorCode) TriggerButtonFunction(TriggerMasterDisplayButtonCall payload, CancellationToken cancellationToken);

        (SetBoilerReleaseReply result, ErrorCode errorCode) SetBoilerReleaseCode(SetBoilerReleaseCall payload, CancellationToken cancellationToken);
    }
}
