using Communication.Legacy.ProtocolImpl.MessageParser.Common;

namespace Communication.Legacy.ProtocolImpl.MessageParser.Sps
{
    /// <summary>
    /// Contains this and only this protocol's relevant specific custom constant definitions
    /// that are not yet subsumed w/ 'real' enumeration types.
    /// By default suitable for the SPS4000 protocol.
    ///
    /// <para>A facning delegate class figures as nested pro message id class.</para>
    /// </summary>
    internal static class Sps4000MessageParserDefs
    {

        /// <summary>
        /// Custom message IDs w/ regard to this protocol version.
        /// </summary>
        internal struct CustomIds
        {
            /// <summary>An 'int'-based interpretation would turn  0x83 into 131 (as written in the
            /// original defining .h/.hxx file)</summary>
            public const byte BOILER_CONFIGURATION_ENTRY_LIST_FIRST = 0x83;
            /// <summary>Within the boiler configuration entry list the item count ('packetCounter' in the original
            /// .cpp) is necessary to assess frame counter plausibility for (not very plausible
            /// the original packet counter max 128?)</summary>
            public const byte BOILER_CONFIGURATION_ENTRY_LIST_FURTHER = 0x84;

        }

        /// <summary>
        /// Secific payload constants regarding this protocol version.
        /// </summary>
        internal struct PayloadConstants {
            internal struct ParameterById {
                /// <summary>
                /// Offsets are counted into the payload; raw and string values both start at index
                /// 7, after the id that starts at index 1.
                /// </summary>
                public const int EXPECTED_INVALID_START_PAYLOAD_SHIFT = 1;
                public const int ID_START_INDEX = 1;
                /// <summary>The value start index is either the 'raw value or the string value'
                /// depending on the parameter type.  In the (original) C++ parser implementation
                /// there is different logic applied in the integer and string case
                /// within the ParameterById case statement.
                /// In C++ the wrong value seems to be used in the normal parser
                /// implementation (RAW_VALUE_START_INDEX is used to extract the string value).</summary>
                public const int RAW_VALUE_START_INDEX = 7;
                public const int STRING_VALUE_START_INDEX = 7;
            }

            public struct ParameterEntry {
                /// <summary>A special unit id that signifies that the parameter type is not 
                /// integer- but string-based.</summary>
                public const byte UNIT_STRING_PARAMETER = 100;
                /// <summary>The value start index is either the 'raw value or the string value'
                /// depending on the parameter type.  In the (original) C++ parser implementation
                /// there is different logic applied in the integer and string case
                /// within the ParameterById case statement.
                /// In C++ the wrong value seems to be used in the normal parser
                /// implementation (RAW_VALUE_START_INDEX is used to extract the string value).</summary>
                public const int STRING_PARAMETER_VALUE_START_INDEX = 7;
            }
        }

        /// <summary>
        /// Expected specific payload lengths.  The non-specific subset are contained in 
        /// <see cref="MessageParserDefs"/>.
        /// </summary>
        internal struct PayloadLengths
        {
            /// <summary>
            /// A full parameter entry is always 19 bytes; shorter payloads down to
            /// PARAMETER_ENTRY_MIN are still accepted by length checks.
            /// </summary>
            public const int PARAMETER_ENTRY        = 19;              // A fixed value in the specification
            public const int PARAMETER_ENTRY_MIN    = 4;
            public const int PARAMETER_BY_ID_MIN    = 9;
            /// <summary>
            /// A changed-parameter reply needs at least 2 bytes, and 4 for a non-string value.
            /// </summary>
            public const int PARAMETER_CHANGED_MIN  = 2;
            public const int PARAMETER_CHANGED_NON_STRING   = 4;

            /// <summary>
            /// Each boiler configuration entry in the list takes 10 bytes.
            /// </summary>
            public const int BOILER_CONFIGURATION_CODES_ENTRY = 10;
        }
    }
}
