using System;
using System.Linq;

namespace Communication.Legacy.ProtocolImpl
{
    internal interface IParsedMessageCallback
    {
        /// <summary>
        /// Each reply type has its own overload, so the parser picks the target at compile time by
        /// the static type of the parsed record; a new reply record needs a new overload here and
        /// in every implementer.
        /// </summary>
        void Callback(PingReply parsedData, ErrorCode errorCode = ErrorCode.Success);
        void Callback(Echo parsedData, ErrorCode errorCode = ErrorCode.Success);
        void Callback(MenuListEntryReply parsedData, ErrorCode errorCode = ErrorCode.Success);
        void Callback(ParameterListEntryReply parsedData, ErrorCode errorCode = ErrorCode.Success);
        void Callback(CurrentValuesListEntryReply parsedData, ErrorCode errorCode = ErrorCode.Success);
        void Callback(HeatingTimeListEntryReply parsedData, ErrorCode errorCode = ErrorCode.Success);
        void Callback(InfoTextListEntryReply parsedData, ErrorCode errorCode = ErrorCode.Success);
        void Callback(ErrorListEntryReply parsedData, ErrorCode errorCode = ErrorCode.Success);
        void Callback(BoilerConfigurationReply parsedData, ErrorCode errorCode = ErrorCode.Success);
        void Callback(StringParameterTextsListEntryReply parsedData, ErrorCode errorCode = ErrorCode.Success);
        void Callback(UnitTextsListEntryReply parsedData, ErrorCode errorCode = ErrorCode.Success);
        void Callback(CurrentValuesReply parsedData, ErrorCode errorCode = ErrorCode.Success);
        void Callback(AnalogOutputValuesByIdReply parsedData, ErrorCode errorCode = ErrorCode.Success);
        void Callback(DigitalOutputValuesByIdReply parsedData, ErrorCode errorCode = ErrorCode.Success);
        void Callback(DigitalInputValuesReply parsedData, ErrorCode errorCode = ErrorCode.Success);
        void Callback(DigitalManualOperationValuesReply parsedData, ErrorCode errorCode = ErrorCode.Success);
        void Callback(ParameterChangedReply parsedData, ErrorCode errorCode = ErrorCode.Success);
        void Callback(SetBoilerConfigurationReply parsedData, ErrorCode errorCode = ErrorCode.Success);
        void Callback(SetDefaultValuesReply parsedData, ErrorCode errorCode = ErrorCode.Success);
        void Callback(BoilerAndSystemConditionReply parsedData, ErrorCode errorCode = ErrorCode.Success);
        void Callback(VersionAndSystemTimeReply parsedData, ErrorCode errorCode = ErrorCode.Success);
        void Callback(TouchVersionReply parsedData, ErrorCode errorCode = ErrorCode.Success);
        /// <summary>
        /// From here on the second parameter is named error instead of errorCode, which matters to
        /// callers that pass it by name.
        /// </summary>
        void Callback(VisualizationStatusFlagReply parsedData, ErrorCode error = ErrorCode.Success);
        void Callback(CustomerAndBoilerDataReply parsedData, ErrorCode error = ErrorCode.Success);
        void Callback(SetRequestedTextsLanguageReply parsedData, ErrorCode error = ErrorCode.Success);
        void Callback(SetControllerLanguageReply parsedData, ErrorCode error = ErrorCode.Success);
        void Callback(GetAccessRightsReply parsedData, ErrorCode error = ErrorCode.Success);
        void Callback(BoilerRemoteControlReply parsedData, ErrorCode error = ErrorCode.Success);
        void Callback(HeatingCircuitStateReply parsedData, ErrorCode error = ErrorCode.Success);
        void Callback(WaterBoilerStateReply parsedData, ErrorCode error = ErrorCode.Success);
        void Callback(SetForcingReply parsedData, ErrorCode error = ErrorCode.Success);
        void Callback(SetDigitalOutputReply parsedData, ErrorCode error = ErrorCode.Success);
        void Callback(SetDigitalInputReply parsedData, ErrorCode error = ErrorCode.Success);
        void Callback(SetAnalogOutputReply parsedData, ErrorCode error = ErrorCode.Success);
        void Callback(SetManualOperationReply parsedData, ErrorCode error = ErrorCode.Success);
        void Callback(AcknowledgeErrorReply parsedData, ErrorCode error = ErrorCode.Success);
        void Callback(TriggerMasterDisplayButtonReply parsedData, ErrorCode error = ErrorCode.Success);
        void Callback(SetBoilerReleaseReply parsedData, ErrorCode error = ErrorCode.Success);
        /// <summary>
        /// This overload takes a bare configuration entry rather than a reply wrapper, unlike its
        /// neighbours.
        /// </summary>
        void Callback(BoilerConfigurationEntry parsedData, ErrorCode error = ErrorCode.Success);
        void Callback(GetCountersArrayReply parsedData, ErrorCode error = ErrorCode.Success);
        void Callback(SetInternalCounterReply parsedData, ErrorCode error = ErrorCode.Success);
    }

    /// <summary>
    /// The numeric values are sent as a single byte to select a language, so entries must not be
    /// renumbered.
    /// </summary>
    internal enum LanguageIndex : byte
    {
        German   = 0,
        English  = 1,
        French   = 2,
        Italian  = 3,
        Slovenian= 4,
        Czech    = 5,
        Polish   = 6,
        Swedish  = 7,
        Spanish  = 8,
        Hungarian= 9,
        Finnish  = 10,
        Danish   = 11,
        Dutch    = 12,
        Russian  = 13,
        Serbian  = 14,
        Croatian = 15,
        Slovak   = 16,
    }

    /// <summary>
    /// Values mirror the byte the controller sends; gaps such as 2, 27, 28 and 74 to 77 have no
    /// member, so a cast from the wire can yield an unnamed value.
    /// </summary>
    internal enum MenuEntryDisplayType : byte
    {
        /// <summary>
        /// This is only a placeholder since 'displayType' is uint8 instead of uint16 in the response, i.e.,
        /// a matching enumeration element could not be found.
        /// </summary>
        Unknown                         = 0,
        SelectionMenu                   = 1,
        IntegerReadonly                 = 3,
        StringReadonly                  = 4,
        [System.Obsolete]
        CurrentDateReadonly             = 5,
        [System.Obsolete]
        CurrentTimeReadonly             = 6,
        IntegerParameter                = 7,
        BooleanParameter                = 8,
        StringParameterSecondaryBoiler  = 9,
        TimeParameter                   = 10,
        WeekdayParameter                = 11,
        [System.Obsolete]
        SetDate                         = 12,
        [System.Obsolete]
        SetTime                         = 13,
        ConfigurationMenu               = 14,
        OptionsMenu                     = 15,
        [System.Obsolete]
        SetLoginCode                    = 16,
        BinaryOutputManipulatable       = 17,
        AnalogOutputManipulatable       = 18,
        BinaryInputManipulatable        = 19,
        [System.Obsolete]
        CurrentErrorList                = 20,
        [System.Obsolete]
        FactoryReset                    = 21,
        [System.Obsolete]
        SoftwareVersion                 = 22,
        [System.Obsolete]
        ManualOperationMenu             = 23,
        [System.Obsolete]
        ManualOperationForwardBackwards = 24,
        ManualOperationBinaryOutput     = 25,
        [System.Obsolete]
        WeekProgram                     = 26,
        [System.Obsolete]
        LanguageSelection               = 29,
        [System.Obsolete]
        ShowErrorBuffer                 = 30,
        [System.Obsolete]
        DeleteErrorBuffer               = 31,
        ShowOperationalState            = 34,
        [System.Obsolete]
        LoadHeatingTimesDefaultProgram  = 35,
        [System.Obsolete("Time schedules are extracted differently and their display type is overwritten "   + 
                         "with a reserved value.")]
        SwitchingTimesParameter         = 38,
        /// <summary>Includes also the work time parameter i.a. type.</summary>
        SwitchingTimesWeekdayParameter  = 39,
        HydraulicSelection              = 42,
        [System.Obsolete]
        DefaultSchemaParameterConfiguration = 44,
        SelectionMenu2                  = 45,
        SelectionMenu3                  = 46,
        StringSelectionOperationMode    = 47,
        [System.Obsolete]
	    DefaultSchemaParameterPositionSelection = 48,
        [System.Obsolete]
        ReadOnlyBusValues               = 49,
        SelectionMenuControlDevices     = 50,
        [System.Obsolete]
        ErrorInformation                = 51,
        SelectionMenuBoiler2            = 52,
        SelectionMenuBoiler2OperationMode = 53,
        StringReadonlyRemoteAdjuster    = 54,
        SelectionMenuOptions            = 55,
        OptionsMenuIfNoConfiguration    = 56,
        PumpConfigurationMenu           = 57,
        [System.Obsolete]
        ShowCurrentSwitchingTimes       = 58,
        TwoValuesEntry                  = 59,
        SelectionMaterial               = 60,
        SelectionIgnitionMode           = 61,
        AssignDisplay                   = 62,
        AssignDisplaySelection          = 63,
        AssignHeatingCircuitToADisplay  = 64,
        AssignDhwTankToADisplay         = 65,
        [System.Obsolete]
        ConfigureDateAndTime            = 66,
        BoilerSelection                 = 67,
        BoilerSelectionP4               = 68,
        MenuSelectionSmallText          = 69,
        IntegerUnsignedReadonly         = 70,
        PumpControllerMode              = 71,
        [System.Obsolete]
        DemoSoftwareSelection           = 72,
        [System.Obsolete]
        SelectionPartialLoadChimneySweeper = 73,
        HeatingCircuitOperationMode     = 78,
        SensorConfigurationMenu         = 79,

        // RESERVED
        /// <summary>Do not use this. Set by the (software) data entry manager.</summary>
        TimeScheduleReserved            = 222,      // DO NOT USE
        /// <summary>Do not use this. Set by the (software) data entry manager in the case
        ///          that an invalid data entry is encountered.</summary>
        TimeScheduleWindowReserved      = 223,  // DO NOT USE
    }

    /// <summary>
    /// Carried as a byte flag; only 0 and 1 are named.
    /// </summary>
    internal enum NextEntry : byte
    {
        No  = 0,
        Yes = 1,
    }

    /// <summary>
    /// Customer and Expert are built from bits, so Expert equals 3 and contains the Customer bit,
    /// while later levels are plain numbers; a flag test such as HasFlag(Customer) is also true for
    /// Expert and for ServicePlus and DeveloperOption2, whose values 5 and 7 have bit 0 set.
    /// </summary>
    internal enum Permission : byte
    {
        All            = 0,
        Customer       = (1 << 0),
        Expert         = (1 << 1) | Customer,
        Service        = 4,
        ServicePlus    = 5,
        DeveloperOption1 = 6,
        DeveloperOption2 = 7,
        Nobody           = 9,  // As given in the SPS 4000 protocol document.
    }

    /// <summary>
    /// The numbers are the values the controller expects to select a reset, not an ordering; a
    /// value outside them is not named here.
    /// </summary>
    internal enum ResetMethod : ushort
    {
        Unknown               = 0,
        MaterialDefaultValues = 659,
        BoilerDefaultValues   = 786,
        EepromReset           = 1377,
        FactoryReset          = 1378
    }

    /// <summary>
    /// ManualOperationPercentage is meant to be 0 to 100, with 0xFF in the payload standing for
    /// automatic mode as in PayloadConstants.SetAnalogOutput.
    /// </summary>
    internal struct SetAnalogOutputCall
    {
        public short Id;
        public bool IsAutomaticMode;
        public byte ManualOperationPercentage;
    }

    internal struct SetAnalogOutputReply
    {
        public bool IsAutomaticMode;
        public byte ValuePercentage;
    }

    /// <summary>
    /// OptionSet and OptionClear are separate masks, so bits can be set and cleared in one request.
    /// </summary>
    internal struct SetBoilerConfigurationCall
    {
        public byte ConfigurationGroup;
        public uint ConfigurationCode;
        public uint OptionSet;
        public uint OptionClear;
    }

    internal struct SetBoilerConfigurationReply
    {
        public BoilerConfigurationEntry BoilerConfigurationCode;
    }

    internal struct SetBoilerReleaseCall
    {
        public BoilerReleaseCode Code;
    }

    internal struct SetBoilerReleaseReply
    {
        public BoilerReleaseCode Code;
    }

    internal struct SetControllerLanguageCall
    {
        public LanguageIndex Language;
    }

    internal struct SetControllerLanguageReply
    {
        public LanguageIndex Language;
        public bool          WasSuccessful;
    }

    /// <summary>
    /// Enumeration representing the according internal boiler controller counter for the
    /// set internal counter call.
    /// The integrated controller (SPS4000) actually distinguishes at most 7 different types of internal
    /// counters (where type 6 refers to the <see cref="CounterArrayValue"/>).
    /// This enumeration purely exists for the sake of comprehension.  We only use some of the
    /// available counter types by the controller (the remaining are even for a SPS400 system rather
    /// of little/no use).
    /// </summary>
    public enum SetCounterMode : byte
    {
        /// <summary>The undefined/sanity check mode.  It is pro forma illegal in the actual communication
        /// with the integrated boiler controller.</summary>
        Undefined = 0,
        /// <summary>Shall be always nul i.e. is not supported.  The 'ignition starts' cannot be
        /// reset (only increased).</summary>
        IgnitionStarts = 1,
        /// <summary>The collector operation hours counter can only be set to 0 (reset).</summary>
        CollectorOperatingHours = 2,
        /// <summary>The fire preservation counter can be set to arbitrary values greater 0
        /// which thus configures an according remaining preservation counter limit.</summary>
        FirePreservationCounter = 3,
        /// <summary>The delete error buffer counter which determines the number of active
        /// soft errors i.e. those remaining after a call to the SPS controller "Reset Counter
        /// of Backup Errors".  Setting a value greater than 0 doesn't actually have any effect
        /// since setting the value to 0 resets the counter after which it increases w/ every
        /// error event until it reaches its limit of 50 (where after it restarts from 0).
        /// If the boiler device status is in error mode (i.e. Red) then the counter will be
        /// immediately set back to 1 after a zero reset i.e. a reset reset doesn't make sense
        /// and actually doesn't work.</summary>
        DeleteErrorBuffer = 4,
        /// <summary>The operating hours counter can only be reset/set to 0.</summary>
        OperatingHours = 5,
        /// <summary>The P4 unknown/custom array internal counter array which in the first place
        /// does not exist natively i.e. cannot be retrieved directly from the controller
        /// (see the auxiliary counter array specification to retrieve the array's values).
        /// It is set to the value '15' from which never to zero reset.</summary>
        CounterArrayValue = 6,
        /// <summary>Sets the pellets level to the indicator who will convert this 
        /// raw value (which is ignorant on the used capacity) to a relative/relevant value by x / 174</summary>
        PelletsLevel = 7,
    }

    /// <summary>
    /// Each number is a 32-bit unsigned value.
    /// </summary>
    internal struct SetCustomerAndBoilerDataCall
    {
        public uint CustomerNumber;
        public uint BoilerNumber;
        public uint EquipmentNumberSap;
    }

    internal struct SetDefaultValuesCall
    {
        public ResetMethod Method;
    }

    internal struct SetDefaultValuesReply
    {
        public ResetMethod Method;
        public bool        WasAccepted;
    }

    internal struct SetDigitalInputCall
    {
        public short Id;
        public DigitalInputValue Value;
    }

    internal struct SetDigitalInputReply
    {
        public DigitalInputValue Value;
    }

    internal struct SetDigitalOutputCall
    {
        public short Id;
        public DigitalOutputValue Value;
    }

    internal struct SetDigitalOutputReply
    {
        public DigitalOutputValue Value;
    }

    internal struct SetForcingCall
    {
        public bool Enabled;
    }

    internal struct SetForcingReply
    {
        public bool IsEnabled;
    }

    internal struct SetHeatingCircuitStateCall
    {
        public byte CircuitNr;
        public HeatingCircuitState State;
    }

    internal struct SetHeatingTimeCall
    {
        public short Id;
        public HeatingTimePhase Phase1;
        public HeatingTimePhase Phase2;
        public HeatingTimePhase Phase3;
        public HeatingTimePhase Phase4;
    }

    /// <summary>
    /// RawValue is 16-bit unsigned, so a counter can be set to at most 65535; which values are
    /// allowed depends on Mode, as described on SetCounterMode.
    /// </summary>
    internal struct SetInternalCounterCall
    {
        public SetCounterMode Mode;
        public short CounterId;
        public ushort RawValue;
    }

    internal struct SetInternalCounterReply
    {
        public bool WasSuccessful;
    }

    internal struct SetManualOperationCall
    {
        public short Id;
        public DigitalManualOperationValue Value;
    }

    internal struct SetManualOperationReply
    {
        public DigitalManualOperationValue Value;
    }

    internal struct SetRequestedTextsLanguageCall
    {
        public LanguageIndex Index;
    }

    internal struct SetRequestedTextsLanguageReply
    {
        public LanguageIndex Language;
    }

    internal struct SetSystemTimeCall
    {
        public DateTime SystemTime;
    }

    internal struct SetWaterBoilerStateCall
    {
        public byte BoilerNr;
        public WaterBoilerState State;
    }

    internal struct TouchVersionCall
    {
        public byte TouchId;
    }

    internal struct TouchVersionReply
    {
        public Communication.Common.Data.Version Version;
    }

    internal struct TriggerMasterDisplayButtonCall
    {
        public ButtonFunctionId Function;
    }

    internal struct TriggerMasterDisplayButtonReply
    {
        public ButtonFunctionId Function;
    }

    /// <summary>
    /// Starts at 1 for None, so a zero value marks a unit that was not read or not recognised.
    /// </summary>
    internal enum Unit : int
    {
        Unknown = 0,
        None = 1,
        RoundsPerMinute = 2,
        Microsecond = 3,
        Pascal = 4,
        Minute = 5,
        Millivolt = 6,
        Meter = 7,
        DegreeCelsius = 8,
        Degree = 9,
        Millibar = 10,
        Millisecond = 11,
        Kilowatt = 12,
        Hertz = 13,
        MeterPerSecond = 14,
        Percent = 15
    }

    internal struct VersionAndSystemTimeReply
    {
        public Communication.Common.Data.Version Version;
        public DateTime SystemTime;
    }

    /// <summary>
    /// Only bits 0 and 7 are named; the other bits of the status byte may be set and must be
    /// ignored rather than treated as invalid.
    /// </summary>
    [Flags]
    internal enum VisualizationStatusFlag : byte
    {
        None = 0,
        HasErrors       = 1 << 0,
        ForcingIsEnabled= 1 << 7
    }

    internal struct VisualizationStatusFlagReply
    {
        public VisualizationStatusFlag Status;
    }

    /// <summary>
    /// Unknown is 255, outside the wire values 0 to 4, so it can stand for a state that was not
    /// read without clashing with Off.
    /// </summary>
    internal enum WaterBoilerState : byte
    {
        Unknown           = 255,
        Off               = 0,
        Automatic         = 1,
        ExtraLoading      = 2,
        ExtraHeating      = 3,
        HolidayProgram    = 4
    }

    internal struct WaterBoilerStateCall
    {
        public byte BoilerNr;
    }

    /// <summary>
    /// BoilerNr is an int here, while the matching call record uses a byte.
    /// </summary>
    internal struct WaterBoilerStateReply
    {
        public bool           WasChangeAttempted;
        public WaterBoilerState State;
        public int            BoilerNr;
    }
}
