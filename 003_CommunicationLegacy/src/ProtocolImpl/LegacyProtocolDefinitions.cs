/*
 * Holds fixed values of the older serial protocol: frame limits and start bytes, entry flags,
 * control characters with replacement bytes, and minimum software versions. Every member is a
 * constant or a static read-only field shared by the protocol code.
 */
using System.Collections.Generic;
using Communication.Common.Data;

namespace Communication.Legacy.ProtocolImpl
{
    internal static class LegacyProtocolDefinitions
    {
        public const int MAX_DATA_LEN = 0xFA; // 250
        public const int FRAME_OVERHEAD = 6;
        public const byte START_1 = 0x02;
        public const byte START_2 = 0xFD;

        public const byte DEFAULT_MODE = 0x00;

        public const byte NEXT_ENTRY = 0x01;
        public const byte SAME_ENTRY = 0x00;

        public static readonly Version MIN_VERSION_LTC3200 = new Version(50, 0, 0, 0);
    }

    internal static class ControlCharacters
    {
        /// <summary>
        /// Each entry pairs a Value byte with two replacement bytes; the entries are private and
        /// can only be reached through ALL.
        /// </summary>
        private static readonly ControlCharacter START = new ControlCharacter {Value = 0x02, Replacement1 = 0x02, Replacement2 = 0x00},
                                                 XON_XOFF = new ControlCharacter {Value = 0xFE, Replacement1 = 0xFE, Replacement2 = 0x00},
                                                 XON = new ControlCharacter {Value = 0x11, Replacement1 = 0xFE, Replacement2 = 0x12},
                                                 XOFF = new ControlCharacter {Value = 0x13, Replacement1 = 0xFE, Replacement2 = 0x14},
                                                 PLUS = new ControlCharacter {Value = 0x2B, Replacement1 = 0x2B, Replacement2 = 0x00};

        /// <summary>
        /// ALL keeps the five entries in a fixed order: START, XON_XOFF, XON, XOFF, PLUS.
        /// </summary>
        public static readonly IReadOnlyList<ControlCharacter> ALL = new List<ControlCharacter> {START, XON_XOFF, XON, XOFF, PLUS};

        /// <summary>
        /// A mutable struct, so each element read from ALL is a copy, and changing it leaves the
        /// list unchanged.
        /// </summary>
        internal struct ControlCharacter
        {
            public byte Value;
            public byte Replacement1;
            public byte Replacement2;
        }
    }

    internal static class SoftwareVersionDeviceTypesMapping
    {
        public static readonly Version VERSION_C70_MIN = new Version(2, 0, 0, 0);
        public static readonly Version VERSION_PP65_MIN = new Version(1, 0, 0, 0);
    }

    internal static class SoftwareVersionSpecialHandlingDefinitions
    {
        public static readonly Version VERSION_SPS_MIN_CACHING = new Version(1, 9, 0, 0);
    }
}
