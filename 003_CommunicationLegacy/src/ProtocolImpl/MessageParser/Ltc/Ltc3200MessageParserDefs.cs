/*
 * Holds constants for parsing Ltc3200 messages: minimum software versions per feature, message
 * ids, and payload lengths and indices. Every member is static or const, and the structs only
 * group names, since none of them has instance fields.
 */
using Communication.Common.Data;

namespace Communication.Legacy.ProtocolImpl.MessageParser.Ltc
{
    internal static class Ltc3200MessageParserDefs
    {
        #region Initialization

        internal struct VersionRestrictions
        {
            public static readonly Version MIN_VERSION_CONFIGURATION_CODES = new Version(50, 4, 4, 10);
            public static readonly Version MIN_VERSION_UNITS_LIST = new Version(50, 4, 5, 14);

            public static readonly Version MIN_VERSION_MANUAL_OPERATION_VALUES = new Version(50, 4, 5, 13);

            public static readonly Version MIN_VERSION_SET_BOILER_CONFIGURATION_CODE = new Version(50, 4, 4, 10);
            public static readonly Version MIN_VERSION_RESET_TO_DEFAULT_VALUES = new Version(50, 4, 5, 11);

            public static readonly Version MIN_VERSION_SOFTWARE_RELEASE_DATE = new Version(50, 4, 4, 14);
            public static readonly Version MIN_VERSION_TOUCH_VERSION = new Version(50, 4, 4, 12);

            public static readonly Version MIN_VERSION_VISUALIZATION_STATUS_FLAG = new Version(50, 4, 4, 12);
            public static readonly Version MIN_VERSION_CUSTOMER_AND_BOILER_DATA = new Version(50, 4, 4, 12);
            public static readonly Version MIN_VERSION_BOILER_DATA_EQUIPMENT_SAP = new Version(53, 4, 5, 6);

            public static readonly Version MIN_VERSION_SET_REQUESTED_TEXTS_LANGUAGE = new Version(50, 4, 4, 12);
            public static readonly Version MIN_VERSION_GET_ACCESS_RIGHTS = new Version(50, 4, 4, 12);

            public static readonly Version MIN_VERSION_HEATING_CIRCUIT_STATE = new Version(50, 4, 5, 14);
            public static readonly Version MIN_VERSION_WATER_BOILER_STATE = new Version(50, 4, 5, 14);

            public static readonly Version MIN_VERSION_SET_FORCING = new Version(50, 4, 4, 10);
            public static readonly Version MIN_VERSION_SET_DIGITAL_OUTPUT = new Version(50, 4, 4, 10);

            public static readonly Version MIN_VERSION_SET_DIGITAL_INPUT = new Version(50, 4, 4, 10);
            public static readonly Version MIN_VERSION_SET_ANALOG_OUTPUT = new Version(50, 4, 4, 10);

            public static readonly Version MIN_VERSION_SET_MANUAL_OPERATION_VARIABLE = new Version(50, 4, 5, 13);

            public static readonly Version MIN_VERSION_COUNTERS = new Version(50, 4, 4, 13);
        }
    
        /// <summary>
        /// Backed by byte, so each id fits in a single byte; Ping is the only id defined.
        /// </summary>
        internal enum Ltc3200MessageId : byte
        {
            //COMMUNICATION
            Ping = 0x01,
        }

        #endregion Initialization

        #region Payload

        internal struct PayloadLengths
        {
            public const int PARAMETER_ENTRY = 18;
            /// <summary>
            /// Evaluates to 8. Since the raw value starts at index 7, a payload of exactly this
            /// length leaves only index 7 from that point on.
            /// </summary>
            public const int PARAMETER_BY_ID_MIN = 1 + 2 * 2 + 3;
        }

        internal struct PayloadConstants
        {
            internal struct ParameterById
            {
                public const int ID_START_INDEX = 1;
                /// <summary>
                /// Evaluates to 7, six bytes past the id start at index 1.
                /// </summary>
                public const int RAW_VALUE_START_INDEX = 1 + 2 * 2 + 1 + 1;
            }

            public struct ParameterEntry
            {
                /// <summary>
                /// Three distinct byte values, 0, 1 and 2, so a single byte can select among them.
                /// </summary>
                public const byte NO_OFFSET = 0;
                public const byte OFFSET_MAX = 1;
                public const byte OFFSET_MIN = 2;
            }
        }

        #endregion Payload
    }
}
