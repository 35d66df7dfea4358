/*
 * Decides which protocol commands an LTC 3200 controller may receive, based on the boiler software
 * version stored on the builder. It also logs a warning before the customer and boiler data
 * message is built. Until a version is known, every command except the version query is refused
 * with an exception, so GetSystemTimeAndVersion has to be sent and its version stored first. After
 * that, ungated commands are always supported. Gated commands compare the connected version with a
 * minimum from VersionRestrictions, reached through the Ltc3200MessageBuilderDefs alias. The Build
 * override only adds a warning and leaves the encoding to the base builder.
 */
using System;
using System.Collections.Generic;
using Common.Util;
using Communication.Common.Data;
using Communication.Legacy.ProtocolImpl.MessageBuilder.Common;
using Ltc3200MessageBuilderDefs = Communication.Legacy.ProtocolImpl.MessageParser.Ltc.Ltc3200MessageParserDefs;
using Logging;
using Version = Communication.Common.Data.Version;

namespace Communication.Legacy.ProtocolImpl.MessageBuilder.Ltc
{
    /// <summary>
    /// Specialises the support check and one Build overload; everything else comes from
    /// AbstractMessageBuilder.
    /// </summary>
    internal class Ltc3200MessageBuilder : AbstractMessageBuilder
    {
        /// <summary>
        /// The answer depends on the version held by this builder, so the same command can be
        /// unsupported before a version change and supported after it.
        /// </summary>
        public override bool IsCommandSupported(MessageBuilderDefs.CommandId cmd)
        {
            // A gated answer would be meaningless against the zero version, so this fails loudly
            // instead of returning false; only the version query itself may run while the version
            // is unknown.
            if (cmd != MessageBuilderDefs.CommandId.GetSystemTimeAndVersion && ConnectedBoilerVersion == Version.ZeroVersion)
            {
                // The command byte is logged in hex next to its enum name, so the error can be
                // matched against raw traffic.
                var message =
                    $"Tried to send command {StringUtils.ToHexString((byte)cmd)} ({cmd}) with unknown boiler software version! Call GetVersion first!";
                Logger.Error(message);
                // The exception is thrown after logging, so the message reaches the log even if
                // the caller catches the exception.
                throw new InvalidOperationException(message);
            }

            // Gated cases use >=, so a connected version exactly equal to the listed minimum
            // counts as supported.
            switch (cmd)
            {
                case MessageBuilderDefs.CommandId.Ping:
                    return true;
                case MessageBuilderDefs.CommandId.Echo:
                    return true;
                case MessageBuilderDefs.CommandId.GetMenuListEntry:
                    return true;
                case MessageBuilderDefs.CommandId.GetMenuListEntryNextOrSameAgain:
                    return true;
                case MessageBuilderDefs.CommandId.GetParameterListEntry:
                    return true;
                case MessageBuilderDefs.CommandId.GetParameterListNextOrSameAgain:
                    return true;
                case MessageBuilderDefs.CommandId.GetParameterTextsListEntry:
                    return true;
                case MessageBuilderDefs.CommandId.GetParameterTextsListEntryNextOrSameAgain:
                    return true;
                case MessageBuilderDefs.CommandId.SetParameterValue:
                    return true;
                case MessageBuilderDefs.CommandId.GetParameterValue:
                    return true;
                case MessageBuilderDefs.CommandId.GetCurrentValuesListEntry:
                    return true;
                case MessageBuilderDefs.CommandId.GetCurrentValuesListEntryNextOrSameAgain:
                    return true;
                case MessageBuilderDefs.CommandId.GetHeatingTimesListEntry:
                    return true;
                case MessageBuilderDefs.CommandId.GetHeatingTimesListEntryNextOrSameAgain:
                    return true;
                case MessageBuilderDefs.CommandId.GetHeatingTimeById:
                    return true;
                case MessageBuilderDefs.CommandId.SetHeatingTime:
                    return true;
                case MessageBuilderDefs.CommandId.GetInfoTextsListEntry:
                    return true;
                case MessageBuilderDefs.CommandId.GetInfoTextsListEntryNextOrSameAgain:
                    return true;
                case MessageBuilderDefs.CommandId.GetErrorsListEntry:
                    return true;
                case MessageBuilderDefs.CommandId.GetErrorsListEntryNextOrSameAgain:
                    return true;
                case MessageBuilderDefs.CommandId.GetErrorsNew:
                    return true;
                case MessageBuilderDefs.CommandId.GetBoilerConfiguration:
                    // Reading and writing the boiler configuration each have their own minimum,
                    // checked independently.
                    return ConnectedBoilerVersion >= Ltc3200MessageBuilderDefs.VersionRestrictions.MIN_VERSION_CONFIGURATION_CODES;
                case MessageBuilderDefs.CommandId.SetBoilerConfiguration:
                    return ConnectedBoilerVersion >= Ltc3200MessageBuilderDefs.VersionRestrictions.MIN_VERSION_SET_BOILER_CONFIGURATION_CODE;
                case MessageBuilderDefs.CommandId.GetUnitTextsListEntry:
                    // The first-entry and next-entry requests of the unit text list share one
                    // minimum, so either both pass or neither does.
                    return ConnectedBoilerVersion >= Ltc3200MessageBuilderDefs.VersionRestrictions.MIN_VERSION_UNITS_LIST;
                case MessageBuilderDefs.CommandId.GetUnitTextsListEntryNextOrSameAgain:
                    return ConnectedBoilerVersion >= Ltc3200MessageBuilderDefs.VersionRestrictions.MIN_VERSION_UNITS_LIST;
                case MessageBuilderDefs.CommandId.GetCurrentValuesById:
                    return true;
                case MessageBuilderDefs.CommandId.GetAnalogOutputsById:
                    return true;
                case MessageBuilderDefs.CommandId.GetDigitalOutputsById:
                    return true;
                case MessageBuilderDefs.CommandId.GetDigitalInputsById:
                    return true;
                case MessageBuilderDefs.CommandId.GetDigitalManualOperationVariablesById:
                    return ConnectedBoilerVersion >= Ltc3200MessageBuilderDefs.VersionRestrictions.MIN_VERSION_MANUAL_OPERATION_VALUES;
                case MessageBuilderDefs.CommandId.ResetToDefaultValues:
                    return ConnectedBoilerVersion >= Ltc3200MessageBuilderDefs.VersionRestrictions.MIN_VERSION_RESET_TO_DEFAULT_VALUES;
                case MessageBuilderDefs.CommandId.GetBoilerAndSystemCondition:
                    return true;
                case MessageBuilderDefs.CommandId.SetSystemTime:
                    return true;
                // Also reached while the version is still zero, because the guard above lets only
                // this command through.
                case MessageBuilderDefs.CommandId.GetSystemTimeAndVersion:
                    return true;
                case MessageBuilderDefs.CommandId.GetTouchVersion:
                    return ConnectedBoilerVersion >= Ltc3200MessageBuilderDefs.VersionRestrictions.MIN_VERSION_TOUCH_VERSION;
                case MessageBuilderDefs.CommandId.GetVisualizationStatusByte:
                    return ConnectedBoilerVersion >= Ltc3200MessageBuilderDefs.VersionRestrictions.MIN_VERSION_VISUALIZATION_STATUS_FLAG;
                case MessageBuilderDefs.CommandId.GetCustomerAndBoilerData:
                    return ConnectedBoilerVersion >= Ltc3200MessageBuilderDefs.VersionRestrictions.MIN_VERSION_CUSTOMER_AND_BOILER_DATA;
                case MessageBuilderDefs.CommandId.SetRequestedTextsLanguage:
                    return ConnectedBoilerVersion >= Ltc3200MessageBuilderDefs.VersionRestrictions.MIN_VERSION_SET_REQUESTED_TEXTS_LANGUAGE;
                case MessageBuilderDefs.CommandId.SetControllerLanguage:
                    return true;
                case MessageBuilderDefs.CommandId.GetAccessLevel:
                    return ConnectedBoilerVersion >= Ltc3200MessageBuilderDefs.VersionRestrictions.MIN_VERSION_GET_ACCESS_RIGHTS;
                case MessageBuilderDefs.CommandId.GetInternalCounter:
                    return ConnectedBoilerVersion >= Ltc3200MessageBuilderDefs.VersionRestrictions.MIN_VERSION_COUNTERS;
                case MessageBuilderDefs.CommandId.BoilerRemoteControl:
                    return true;
                case MessageBuilderDefs.CommandId.GetBoilerConfigurationSpsList:
                    return ConnectedBoilerVersion >= Ltc3200MessageBuilderDefs.VersionRestrictions.MIN_VERSION_HEATING_CIRCUIT_STATE;
                case MessageBuilderDefs.CommandId.GetBoilerConfigurationSpsListNextOrSameAgain:
                    return ConnectedBoilerVersion >= Ltc3200MessageBuilderDefs.VersionRestrictions.MIN_VERSION_WATER_BOILER_STATE;
                case MessageBuilderDefs.CommandId.SetForcing:
                    return ConnectedBoilerVersion >= Ltc3200MessageBuilderDefs.VersionRestrictions.MIN_VERSION_SET_FORCING;
                case MessageBuilderDefs.CommandId.SetDigitalOutputValue:
                    return ConnectedBoilerVersion >= Ltc3200MessageBuilderDefs.VersionRestrictions.MIN_VERSION_SET_DIGITAL_OUTPUT;
                case MessageBuilderDefs.CommandId.SetDigitalInputValue:
                    return ConnectedBoilerVersion >= Ltc3200MessageBuilderDefs.VersionRestrictions.MIN_VERSION_SET_DIGITAL_INPUT;
                case MessageBuilderDefs.CommandId.SetAnalogOutputValue:
                    return ConnectedBoilerVersion >= Ltc3200MessageBuilderDefs.VersionRestrictions.MIN_VERSION_SET_ANALOG_OUTPUT;
                case MessageBuilderDefs.CommandId.SetDigitalManualOperationVariable:
                    return ConnectedBoilerVersion >= Ltc3200MessageBuilderDefs.VersionRestrictions.MIN_VERSION_SET_MANUAL_OPERATION_VARIABLE;
                case MessageBuilderDefs.CommandId.ExternalCommand:
                    return true;
                case MessageBuilderDefs.CommandId.ExternalSubCommandAckError:
                    return true;
                case MessageBuilderDefs.CommandId.ExternalSubCommandAckTriggerButton:
                    return true;
                case MessageBuilderDefs.CommandId.ExternalSubCommandBoilerReleaseCode:
                    return true;
                // Any command id without a case here throws rather than being reported as
                // unsupported.
                default:
                    throw new ArgumentOutOfRangeException(nameof(cmd), cmd, null);
            }
        }

        /// <summary>
        /// Only adds a diagnostic; the payload goes to the base builder unchanged, whatever the
        /// check finds.
        /// </summary>
        public override IReadOnlyList<byte> Build(SetCustomerAndBoilerDataCall payload)
        {
            // Warns only when all three hold: the controller is older than the SAP-capable
            // version, SAP numbers are enabled on the builder, and a non-zero number was supplied.
            // A zero number never warns.
            if (ConnectedBoilerVersion < Ltc3200MessageBuilderDefs.VersionRestrictions.MIN_VERSION_BOILER_DATA_EQUIPMENT_SAP &&
                IsSapEquipmentNumberSupported &&
                payload.EquipmentNumberSap != 0)
            {
                Logger.Warn($"Manufacturer ID (SAP equipment number) for command 'Set Customer and Boiler Date' was not expected. " +
                            $"Minimum required version: {Ltc3200MessageBuilderDefs.VersionRestrictions.MIN_VERSION_BOILER_DATA_EQUIPMENT_SAP}, " +
                            $"actual: {ConnectedBoilerVersion}");
            }

            // Encoding is left to AbstractMessageBuilder, so whether the SAP number ends up in the
            // message is decided there.
            return base.Build(payload);
        }
    }
}
