/*
 * Result codes, list entry contract, enums and the request/reply records of the legacy protocol
 * that the message builders and parsers read and fill. Byte layouts follow the builders and
 * parsers: enums carried as two bytes are ushort based, all others a single byte.
 */
using System;
using System.Collections.Generic;

namespace Communication.Legacy.ProtocolImpl
{
    /// <summary>
    /// Result of a single protocol operation.
    /// </summary>
    internal enum ErrorCode
    {
        Success = 0,
        /// <summary>A list reply that carries only its 'Next' byte.</summary>
        EarlyEnd,
        FormatError,
        FormatErrorRequest,
        NotSupported,
        Timeout,
        Cancellation,
        ValidationFailed,
        UnknownError
    }

    /// <summary>
    /// An entry of a list that is read entry by entry.
    /// </summary>
    internal interface IListEntry
    {
        /// <summary>
        /// True if the controller announced a further entry after this one.
        /// </summary>
        bool HasFurtherEntries();
    }

    /// <summary>
    /// Carried as two bytes; 0 is the reply of a refused request.
    /// </summary>
    internal enum BoilerOnOff : ushort
    {
        Unknown   = 0,
        Automatic = 1,
        Off       = 2
    }

    /// <summary>
    /// The wire values are the indices of the heating circuit state text list; Unknown lies outside
    /// them.
    /// </summary>
    internal enum HeatingCircuitState : byte
    {
        Off                 = 0,
        Automatic           = 1,
        ExtraHeating        = 2,
        Lowering            = 3,
        PermaLowering       = 4,
        Party               = 5,
        PermaPartyViaFra    = 6,
        HolidayProgram      = 7,
        WarmUpProgramActive = 8,
        External            = 9,
        ChimneySweepActive  = 10,
        OffViaFra           = 11,
        PermaLoweringViaFra = 12,
        AutoViaThermostat   = 13,
        Unknown             = 255
    }

    /// <summary>
    /// Functions of the master display buttons, carried as two bytes; 0 is not a function.
    /// </summary>
    internal enum ButtonFunctionId : ushort
    {
        Unknown                   = 0,
        ExtraHeating              = 1,
        ChimneySweeperNominalLoad = 2,
        ChimneySweeperPartialLoad = 3,
        CleaningService           = 4,
        Automatic                 = 5,
        Off                       = 6
    }

    /// <summary>
    /// Release state of the boiler, carried as two bytes; 0 is not a release code.
    /// </summary>
    internal enum BoilerReleaseCode : ushort
    {
        Unknown           = 0,
        Inactive          = 1,
        ActiveReleased    = 2,
        ActiveNotReleased = 3
    }

    /// <summary>
    /// Area and kind of an error log entry in one byte.
    /// </summary>
    [Flags]
    internal enum AreaTypeFlags : byte
    {
        Boiler      = 1 << 0,
        Delivery    = 1 << 1,
        Environment = 1 << 2,
        Info        = 1 << 3,
        Warning     = 1 << 4,
        Error       = 1 << 5,
        Alarm       = 1 << 6
    }

    /// <summary>
    /// Event of an error log entry.
    /// </summary>
    internal enum ErrorEvent : byte
    {
        Unknown = 0,
        Arrived = 1,
        Ack     = 2,
        Gone    = 3
    }

    internal struct AcknowledgeErrorCall
    {
        public short ErrorId;
    }

    internal struct AcknowledgeErrorReply
    {
        public short ErrorId;
    }

    internal struct BoilerAndSystemConditionReply
    {
        public byte SystemState;
        public byte BoilerState;
        public string SystemStateText;
        public string BoilerStateText;
    }

    /// <summary>
    /// The configuration codes in group order.
    /// </summary>
    internal struct BoilerConfigurationReply
    {
        public List<BoilerConfigurationEntry> BoilerConfigurationCodes;
    }

    internal struct BoilerRemoteControlCall
    {
        public BoilerOnOff OnOff;
    }

    internal struct BoilerRemoteControlReply
    {
        public BoilerOnOff SystemState;
    }

    internal struct CurrentValuesByIdCall
    {
        /// <summary>
        /// Only the IDs are sent; the display types tell how the replied values are read.
        /// </summary>
        public IReadOnlyList<(short RawId, MenuEntryDisplayType DisplayType)> IdsAndTypes;
    }

    internal struct CustomerAndBoilerDataReply
    {
        public uint CustomerNumber;
        public uint BoilerNumber;
        public uint EquipmentNumberSap;
        public bool IncludesEquipmentNumberSap;
    }

    internal struct GetAccessRightsCall
    {
        public ushort Code;
    }

    internal struct GetAccessRightsReply
    {
        public Permission Permission;
    }

    internal struct GetCountersArrayCall
    {
    }

    internal struct GetCountersArrayReply
    {
        public List<(byte InternalId, short RawId)> IdMappings;
    }

    internal struct HeatingCircuitStateCall
    {
        public byte CircuitNr;
    }

    /// <summary>
    /// CircuitNr is not part of the reply; it is taken over from the request.
    /// </summary>
    internal struct HeatingCircuitStateReply
    {
        public bool ChangeWasAttempted;
        public HeatingCircuitState State;
        public byte CircuitNr;
    }

    internal struct HeatingTimeListEntryByIdCall
    {
        public short Id;
    }

    internal struct PingReply
    {
    }

    /// <summary>
    /// The controller does not answer a set time request.
    /// </summary>
    internal struct SetSystemTimeReply
    {
    }
}
