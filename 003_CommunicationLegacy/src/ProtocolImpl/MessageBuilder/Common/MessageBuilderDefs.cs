/*
 * Gathers the command bytes and fixed payload values that request builders need when assembling
 * messages for the boiler controller. CommandId gives the byte for each request, and several
 * members share one value (0x60, 0x83, 0x84, 0x5C), so the byte alone does not tell a get from a
 * set. PayloadConstants nests one struct per request kind, holding mode characters, limits, fixed
 * ids and per-entry byte counts. Nothing here keeps state; every member is a compile-time
 * constant.
 */
using System.Linq;
using System.Runtime.InteropServices;
using Common.Util;


namespace Communication.Legacy.ProtocolImpl.MessageBuilder.Common
{
    /// <summary>
    /// Contains relevant data on how to build messages
    /// </summary>
    internal static class MessageBuilderDefs
    {
        internal enum CommandId : byte
        {
            Unknown        = 0x00,
            Ping           = 0x20,
            // Are called 'View...' or 'Change...' in the SPS 4000 document

            // Remote control commands 
            Echo                         = 0x22,
            GetMenuListEntry             = 0x37,
            /// <summary>
            /// Each NextOrSameAgain member is its list command plus one, e.g. 0x37 + 1 = 0x38, so
            /// changing a base value also moves its follow-up command.
            /// </summary>
            GetMenuListEntryNextOrSameAgain = (GetMenuListEntry + 1),
            GetParameterListEntry        = 0x35,
            GetParameterListNextOrSameAgain = (GetParameterListEntry + 1),
            GetParameterTextsListEntry   = 0x61,
            GetParameterTextsListEntryNextOrSameAgain = (GetParameterTextsListEntry + 1),
            SetParameterValue            = 0x39,
            GetParameterValue            = 0x55,
            GetCurrentValuesListEntry            = 0x31,
            GetCurrentValuesListEntryNextOrSameAgain = (GetCurrentValuesListEntry + 1),
            GetHeatingTimesListEntry     = 0x42,
            GetHeatingTimesListEntryNextOrSameAgain = (GetHeatingTimesListEntry + 1),
            GetHeatingTimeById           = 0x57,
            SetHeatingTime               = 0x50,
            GetInfoTextsListEntry        = 0x52,
            GetInfoTextsListEntryNextOrSameAgain = (GetInfoTextsListEntry + 1),
            GetErrorsListEntry           = 0x47,
            GetErrorsListEntryNextOrSameAgain = GetErrorsListEntry + 1,
            GetErrorsNew                 = 0x56,
            GetBoilerConfiguration              = 0x40,
            SetBoilerConfiguration       = 0x5B,
            GetBoilerConfigurationSpsList = 0x83,
            /// <summary>
            /// 0x83 + 1 = 0x84, the same byte as GetBoilerState and SetBoilerState below, while
            /// 0x83 itself equals GetHeatingCircuitState.
            /// </summary>
            GetBoilerConfigurationSpsListNextOrSameAgain = (GetBoilerConfigurationSpsList + 1),
            GetUnitTextsListEntry           = 0x81,
            GetUnitTextsListEntryNextOrSameAgain = GetUnitTextsListEntry + 1, 
            GetCurrentValuesById         = 0x30,
            GetAnalogOutputsById         = 0x45,
            GetDigitalOutputsById        = 0x44,
            GetDigitalInputsById         = 0x46,
            GetDigitalManualOperationVariablesById = 0x6E,
            ResetToDefaultValues         = 0x68,
            GetBoilerAndSystemCondition  = 0x51,
            SetSystemTime                = 0x54,
            GetSystemTimeAndVersion      = 0x41,
            GetTouchVersion              = 0x89,
            GetVisualizationStatusByte   = 0x5e,
            /// <summary>
            /// Members with equal values compare equal, so a switch over CommandId cannot have both
            /// of them as case labels, and Enum.ToString on 0x60 may return either name.
            /// </summary>
            GetCustomerAndBoilerData        = 0x60,  // See GET_CUSTOMER_DATA_ID in UserDataIds
            SetCustomerAndBoilerData        = 0x60,  // See SET_CUSTOMER_DATA_ID in UserDataIds
            SetRequestedTextsLanguage       = 0x5D,
            SetControllerLanguage        = 0x72,
            GetAccessLevel               = 0x5F,
            GetInternalCounter           = 0x5c,
            /// <summary>
            /// An alias, so reading and setting the internal counter send the same byte 0x5C.
            /// </summary>
            SetInternalCounter           = GetInternalCounter,
            BoilerRemoteControl             = 0x64,
            GetHeatingCircuitState       = 0x83, // !!! Distinguish GET from SET
            SetHeatingCircuitState       = 0x83,
            GetBoilerState               = 0x84,  // !!! Distinguish GET from SET
            SetBoilerState               = 0x84,
            SetForcing                   = 0x7E,
            SetDigitalOutputValue        = 0x58,
            SetDigitalInputValue         = 0x5A,
            SetAnalogOutputValue         = 0x59,
            SetDigitalManualOperationVariable = 0x6D,
            ExternalCommand              = 0x63,  // CF. 'ExternalCommand' i.e. .h:190
            #region SUBCOMMANDS 
            /// <summary>
            /// These sub-command values share this enum with the command bytes and equal the
            /// ExternalFunctions constants, so they only make sense after an ExternalCommand byte.
            /// </summary>
            ExternalSubCommandAckError        = 0x01,  // See 'ExternalCommand'
            ExternalSubCommandAckTriggerButton = 0x02,  // See 'ExternalCommand'
            ExternalSubCommandBoilerReleaseCode   = 0x03,  // See 'ExternalCommand'
            // (GetCallbackBoilerRelease are all BM_SET_BOILER_RELEASE in SPS 400.  In the SPS 4000,
            // the difference is that GetCallbackBoilerRelease doesn't have any payload whereas
            // ExternalSubCommandBoilerRelease has 1 byte payload.)
            #endregion //SUBCOMMANDS
        }

        internal struct PayloadConstants
        {
            internal struct CounterArray 
            {
                //!!! Only the below is necessary to retrieve the auxiliary counter $
                public const byte REQUEST_FIXED_PAYLOAD_ID = 100;
            }

            internal struct CurrentValues 
            {
                /// <summary>
                /// With two bytes per requested entry, a request for three entries carries 6
                /// payload bytes.
                /// </summary>
                public const int REQUEST_ENTRY_BYTE_COUNT = 2;
            }

            internal struct DigitalInputValues
            {
                /// <summary>
                /// Modes travel as ASCII characters: 'A' is 0x41, '0' is 0x30 and '1' is 0x31.
                /// </summary>
                public const byte MODE_AUTOMATIC = (byte)'A';
                public const byte MODE_MANUAL_OFF = (byte)'0';
                public const byte MODE_MANUAL_ON = (byte)'1';
                public const int REQUEST_ENTRY_BYTE_COUNT = 2;
            }

            internal struct DigitalManualOperationValues
            {
                /// <summary>
                /// Unlike the digital input and output structs, there is no automatic mode
                /// character here, only off and on.
                /// </summary>
                public const byte MODE_MANUAL_OFF = (byte)'0';
                public const byte MODE_MANUAL_ON = (byte)'1';
                public const int REQUEST_ENTRY_BYTE_COUNT = 2;
            }

            internal struct DigitalOutputValues
            {
                public const byte MODE_AUTOMATIC = (byte)'A';
                public const byte MODE_MANUAL_OFF = (byte)'0';
                public const byte MODE_MANUAL_ON = (byte)'1';
                public const int REQUEST_ENTRY_BYTE_COUNT = 2;
            }

            internal struct ExternalFunctions
            {
                /// <summary>
                /// Same values as the ExternalSubCommand members of CommandId, kept as plain bytes
                /// for writing into a payload.
                /// </summary>
                public const byte SUB_COMMAND_ACK_ERROR = 0x01;
                public const byte SUB_COMMAND_TRIGGER_BUTTON = 0x02;
                public const byte SUB_COMMAND_BOILER_RELEASE_CODE = 0x03;
            }

            internal struct HeatingTimes
            {
                /// <summary>
                /// 24 * 60 / 6 = 240, a full day of 1440 minutes counted in six-minute steps.
                /// </summary>
                public const int HEATING_TIME_PHASE_MAX_VALUE = 24 * 60 / 6;
                /// <summary>
                /// Matches the four Phase fields of SetHeatingTimeCall.
                /// </summary>
                public const int PHASES = 4;
            }

            internal struct SetAnalogOutput
            {
                /// <summary>
                /// 0xFF (255) lies outside the manual range 0 to 100, so automatic mode cannot be
                /// mistaken for a percentage.
                /// </summary>
                public const byte AUTOMATIC = (byte)0xFF;
                public const byte MANUAL_MAX = (byte)100;
                public const int REQUEST_ENTRY_BYTE_COUNT = 2;
            }

            internal struct SetForcing {
                //  Currently TOUCH Panel Firmware V 7.2.802 is not sending 
                //  SPSForcingMessage.lastState as "on" or "off" but as "-3" instead.
                // /* If command = 0x20, it is P4TEST (in protocol,Process input communication):
                //       ....
                //       ....
                //       payload 'P4TEST-2604' - set boiler to test mode
                //             or
                //       payload 'P4TEST-STOP' break test operation
                public const string ACTIVATE   = "P4TEST-2604";
                public const string DEACTIVATE = "P4TEST-STOP";    
            }

            internal struct SoftwareVersion {
                /// <summary>
                /// Upper bound for touch display numbering, compared with the byte TouchId of
                /// TouchVersionCall.
                /// </summary>
                public const int NUMBER_OF_TOUCH_DISPLAYS = 7; 
            }

            internal struct StateValues {
                /// <summary>
                /// Upper bounds for circuit and tank numbers, typed short so they compare directly
                /// with short ids.
                /// </summary>
                public const short MAX_NUM_HEATING_CIRCUIT = 17;
                public const short MAX_NUM_HOT_WATER_TANK = 7;
            }
        }
    }
}
