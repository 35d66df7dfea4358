/*
 * Holds the constants that reply parsing works with: the id byte of each reply message, the mode
 * and status bytes inside payloads, and the text replies listed for forcing. It also holds the
 * fixed or minimum payload lengths. One helper returns where the party-switch value sits, which
 * depends on controller type and firmware version. All values except that helper's result are
 * compile-time constants.
 */
using Common;
using Communication.Common.Data;

namespace Communication.Legacy.ProtocolImpl.MessageParser.Common
{
    internal static class MessageParserDefs
    {
        // ReSharper disable InconsistentNaming

        /// <summary>
        /// Reads MessageIds of the according boiler technology.
        /// </summary>
        internal enum MessageId : byte
        {
            /// <summary>
            /// Values are the raw id bytes, and the enum is byte-backed, so a received id byte can
            /// be cast straight to it.
            /// </summary>
            Ping = 0x21,
            Echo = 0x22,
            MenuListEntry = 0x37,
            ParameterListEntry = 0x35,
            CurrentValuesListEntry = 0x31,
            HeatingTimesListEntry = 0x42,
            HeatingTimesViaId = 0x57,
            InfoTextsListEntry = 0x52,
            ErrorListEntry = 0x47,
            ErrorNew = 0x56,
            BoilerConfiguration = 0x40,
            StringParameterTextsListEntry = 0x61,
            UnitTextsListEntry = 0x81,
            CurrentValuesById = 0x30,
            AnalogOutputsById = 0x45,
            DigitalOutputsById = 0x44,
            DigitalInputsById = 0x46,
            DigitalManualOperationVariablesById = 0x6E,
            ParameterValueHasChanged = 0x39,
            ParameterValue = 0x55,
            HeatingTimeChanged = 0x50,
            SetBoilerConfiguration = 0x5B,
            Reset = 0x68,
            BoilerAndSystemCondition = 0x51,
            SystemTimeAndVersion = 0x41,
            TouchVersion = 0x89,
            VisualizationStatusFlags = 0x5E,
            CustomerAndBoilerData = 0x60,
            RequestedTextsLanguage = 0x5D,
            ControllerLanguage = 0x72,
            AccessLevel = 0x5F,
            BoilerRemoteControl = 0x64,
            HeatingCircuitState = 0x83,
            WaterBoilerState = 0x84,
            SetForcing = 0x7E,
            SetDigitalOutputValue = 0x58,
            SetDigitalInputValue = 0x5A,
            SetAnalogOutputValue = 0x59,
            SetDigitalManualOperationVariable = 0x6D,
            ExternalCommand = 0x63,
            GetCounterArray = 0x5C,
            /// <summary>
            /// Shares 0x5C with GetCounterArray, so casting 0x5C gives a value equal to both names,
            /// and the id byte alone cannot tell these two replies apart.
            /// </summary>
            SetCounterValue = 0x5C
        }

        internal struct PayloadConstants
        {
            internal struct AnalogOutputValues
            {
                /// <summary>
                /// 0xFF lies outside the 0..100 manual range set by SetAnalogOutput.MANUAL_MAX, so
                /// it can mark automatic mode without clashing with a manual value.
                /// </summary>
                public const byte MODE_AUTOMATIC = 0xFF;
            }

            internal struct DigitalInputValues
            {
                /// <summary>
                /// Digital outputs and manual operation values use the same three bytes, which lets
                /// the single DigitalIOCommand enum cover all of them.
                /// </summary>
                public const byte MODE_MANUAL_OFF = 0x30;
                public const byte MODE_MANUAL_ON = 0x31;
                public const byte MODE_AUTOMATIC = 0x41;
            }

            internal struct DigitalManualOperationValues
            {
                public const byte MODE_MANUAL_OFF = 0x30;
                public const byte MODE_MANUAL_OFF_BUGFIX = 0x00;
                public const byte MODE_MANUAL_ON = 0x31;
                public const byte MODE_AUTO_FALLBACK = 0x41;
            }

            internal struct DigitalOutputValues
            {
                public const byte MODE_AUTOMATIC = 0x41;
                public const byte MODE_MANUAL_OFF = 0x30;
                public const byte MODE_MANUAL_ON = 0x31;
            }

            internal struct ExternalFunctions
            {
                public const byte SUB_COMMAND_ACK_ERROR = 0x01;
                public const byte SUB_COMMAND_TRIGGER_BUTTON = 0x02;
                public const byte SUB_COMMAND_BOILER_RELEASE_CODE = 0x03;
            }

            internal struct HeatingTimes
            {
                /// <summary>
                /// Highest phase byte for a real time: with hours*10 plus tens of minutes, 240 is
                /// 24:00, and the builder uses 241 for a disabled phase.
                /// </summary>
                public const int HEATING_TIME_PHASE_MAX_VALUE = 240;
            }

            internal struct ResetToDefaultValues
            {
                public const byte SUCCESS = 0x01;
                public const byte FAILURE = 0x00;
            }

            internal struct SetAnalogOutput
            {
                public const byte AUTOMATIC = 0xFF;
                public const byte MANUAL_MAX = 100;
            }

            internal struct SetForcing
            {
                /// <summary>
                /// Forcing replies are text. The on and off answers are listed in several
                /// spellings, some with a trailing semicolon.
                /// </summary>
                public const string FORCING_ON_OPTION1 = "OK;TEST START";
                public const string FORCING_ON_OPTION2 = "OK;TEST START;";
                public const string FORCING_OFF_OPTION1 = "OK;TEST STOP";
                public const string FORCING_OFF_OPTION2 = "OK;TEST STOPP;";
                public const string FORCING_OFF_OPTION3 = "OK;TEST STOP;";
            }

            internal struct SoftwareVersion
            {
                /// <summary>
                /// These are the 8 bytes by which the full system time and version reply exceeds
                /// the short one: 11 + 8 = 19.
                /// </summary>
                public const int RELEASE_DATE_BYTES_COUNT = 8;
            }
        }
        /// <summary>
        /// Mode byte of digital inputs, outputs and manual operation variables.
        /// </summary>
        internal enum DigitalIOCommand : byte
        {
            /// <summary>
            /// The values are taken from DigitalOutputValues, so the enum and those constants stay
            /// equal.
            /// </summary>
            OFF = PayloadConstants.DigitalOutputValues.MODE_MANUAL_OFF,
            ON = PayloadConstants.DigitalOutputValues.MODE_MANUAL_ON,
            AUTOMATIC = PayloadConstants.DigitalOutputValues.MODE_AUTOMATIC
        }

        /// <summary>
        /// Status byte of the reset to default values reply.
        /// </summary>
        internal enum OperationResult : byte
        {
            FAILED = PayloadConstants.ResetToDefaultValues.FAILURE,
            SUCCESS = PayloadConstants.ResetToDefaultValues.SUCCESS
        }
        // ReSharper restore InconsistentNaming

        /// <summary>
        /// Reads fixed [expected] payload lengths.
        /// </summary>
        internal struct PayloadLengths
        {
            /// <summary>
            /// A one-byte list reply, much shorter than the full entries listed below it.
            /// </summary>
            public const int LIST_ENTRY_SHORT = 1;
            public const int PING = 0;

            /// <summary>
            /// Names ending in _MIN are lower bounds on the payload length; the others are exact
            /// lengths.
            /// </summary>
            public const int MENU_LIST_ENTRY_MIN = 29;
            public const int CURRENT_VALUES_LIST_ENTRY_MIN = 9;
            public const int HEATING_TIMES_LIST_ENTRY = 11;
            public const int INFO_TEXTS_LIST_ENTRY_MIN = 3;
            public const int ERROR_LIST_ENTRY_MIN = 11;
            public const int BOILER_CONFIGURATION = 8;
            public const int BOILER_CONFIGURATION_CHANGED = 9;
            public const int STRING_PARAMETER_TEXT_ENTRY_MIN = 5;
            public const int UNIT_TEXT_ENTRY_MIN = 2;

            /// <summary>
            /// For by-id replies, n values take n times this many bytes; for example, three current
            /// values take 6 bytes.
            /// </summary>
            public const int CURRENT_VALUES_BY_ID_BYTES_PER_VALUE = 2;
            public const int ANALOG_OUTPUT_VALUES_BY_ID_BYTES_PER_VALUE = 2;
            public const int DIGITAL_OUTPUT_VALUES_BY_ID_BYTES_PER_VALUE = 2;
            public const int DIGITAL_INPUT_VALUES_BY_ID_BYTES_PER_VALUE = 2;
            public const int DIGITAL_MANUAL_OPERATION_VALUES_BY_ID_BYTES_PER_VALUE = 1;
            public const int PARAMETER_CHANGED = 4;
            /// <summary>
            /// Success and failure replies differ in length, 3 bytes against 1, so the length alone
            /// separates them.
            /// </summary>
            public const int RESET_TO_DEFAULT_VALUES_SUCCESS = 3;
            public const int RESET_TO_DEFAULT_VALUES_FAIL = 1;

            public const int BOILER_AND_SYSTEM_CONDITION_MIN = 2;

            public const int SYSTEM_TIME_AND_VERSION_SHORT = 11;
            /// <summary>
            /// 19 = SYSTEM_TIME_AND_VERSION_SHORT (11) + SoftwareVersion.RELEASE_DATE_BYTES_COUNT
            /// (8).
            /// </summary>
            public const int SYSTEM_TIME_AND_VERSION_FULL = 19;
            public const int VISUALIZATION_STATUS_FLAG = 1;
            public const int CUSTOMER_BOILER_DATA = 8;
            /// <summary>
            /// This variant, which includes the SAP equipment number, is 4 bytes longer than
            /// CUSTOMER_BOILER_DATA.
            /// </summary>
            public const int CUSTOMER_BOILER_DATA_INCLUSIVE_SAP = 12;

            public const int SET_REQUESTED_TEXTS_LANGUAGE = 1;
            public const int SET_BOILER_CONTROLLER_LANGUAGE = 2;
            public const int GET_ACCESS_RIGHTS = 1;

            public const int BOILER_REMOTE_CONTROL = 2;
            public const int HEATING_CIRCUIT_STATE = 2;
            public const int WATER_BOILER_STATE = 2;

            public const int SET_DIGITAL_OUTPUT_MIN = 1;
            public const int SET_DIGITAL_INPUT_MIN = 1;
            public const int SET_ANALOG_OUTPUT_MIN = 1;
            public const int SET_MANUAL_OPERATION_VARIABLE_MIN = 1;

            public const int EXTERNAL_FUNCTION_MIN = 1;
            public const int EXTERNAL_FUNCTION_ACKNOWLEDGE_ERROR = 2;
            public const int EXTERNAL_FUNCTION_TRIGGER_BUTTON = 2;
            public const int EXTERNAL_FUNCTION_BOILER_RELEASE_CODE = 2;

            /// <summary>
            /// Counter array payloads come in groups of 3 bytes; for example, 9 bytes hold three
            /// groups.
            /// </summary>
            public const int COUNTER_ARRAY_MULTIPLE_OF = 3;
            public const int SET_COUNTER = 1;
        }

        public static int GetPartySwitchValueOffset(BoilerControllerType controllerType, Version softwareVersion)
        {
            if (controllerType == BoilerControllerType.Sps4000)
            {
                if (softwareVersion >= new Version(50, 4, 4, 15))
                {
                    return 2;
                }
            }
            else if (controllerType == BoilerControllerType.Ltc3200)
            {
                return 2;
            }

            return 1;
        }
    }
}
