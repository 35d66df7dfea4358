/*
 * Converts legacy menu entries to numeric string IDs and back, and builds prefixed text IDs.
 * ToUniqueId packs a 16-bit entry ID into the upper half of an int and the display type code into
 * the lower 16 bits, then writes the int as invariant decimal text. FromUniqueId and
 * TryGetTypeFromUniqueId unpack such strings. GetUniqueId uses GetCategory to decide which entry
 * field to pack. GetTextId joins a type prefix with numbers, and ToCommonType relies on it for
 * legacy unit bytes.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using Communication.Common.Data;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Legacy.ProtocolImpl;
using Logging;
using Org.BouncyCastle.Security;

namespace Communication.Legacy.Util;

internal static class UniqueIdUtil
{
    /// <summary>
    /// SHIFT and MASK define the packed layout: entry ID above bit 16, display type code in the low
    /// 16 bits.
    /// </summary>
    private const int SHIFT = 16;
    private const int MASK = 0xFFFF;
    private const string TEXT_ID_PREFIX_CAPTION = "capt_";
    private const string TEXT_ID_PREFIX_INFO = "info_";
    private const string TEXT_ID_PREFIX_UNIT = "unit_";
    private const string TEXT_ID_PARAMETER_TEXT = "param_";

    public enum TextType
    {
        Caption,
        InfoText,
        UnitText,
        StringParameterText
    }
    
    /// <summary>
    /// Only the byte alternative yields a text ID, for example unit byte 5 becomes "unit_5". A
    /// string alternative returns null silently. A byte alternative whose TryGet fails logs an
    /// error and also returns null.
    /// </summary>
    public static ITextId? ToCommonType(Variant<byte, string> legacyUnit)
    {
        if (legacyUnit.IsOfType(typeof(byte)))
        {
            if (legacyUnit.TryGet(out byte legacyUnitValue))
            {
                return GetTextId(TextType.UnitText, legacyUnitValue);
            }

            Logger.Default().Error("Unit type expected as unit ID, but the ID cannot be received.");
        }

        return null;
    }

    public static string GetUniqueId(MenuListEntryReply entry)
    {
        // Grouping entries and TimeScheduleReserved are keyed by ListIndex, all others by ParamId.
        // TimeScheduleReserved needs its own check because GetCategory maps it to TimeSchedule,
        // not GroupingEntry.
        if (GetCategory(entry.DisplayType) == ValueCategory.GroupingEntry ||
            entry.DisplayType == MenuEntryDisplayType.TimeScheduleReserved)
        {
            return ToUniqueId(entry.ListIndex, entry.DisplayType);
        }

        return ToUniqueId(entry.ParamId, entry.DisplayType);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static string ToUniqueId(short originalId, MenuEntryDisplayType type)
    {
        // The byte cast limits the type code to 0..255, so it always fits under MASK.
        int code = Convert.ToInt32((byte)type);
        // Example: originalId 3 and code 10 give 3 << 16 = 196608, plus 10 = 196618, written as
        // "196618". A negative originalId gives a negative int, for example -1 yields -65526.
        int uniqueId = (originalId << SHIFT) + code;
        return uniqueId.ToString(CultureInfo.InvariantCulture);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static short FromUniqueId(string uniqueId, out MenuEntryDisplayType type)
    {
        // NumberStyles.None accepts only decimal digits, with no sign, whitespace or separators.
        // Any other text, or a value beyond the int range, throws InvalidKeyException.
        if (!Int32.TryParse(uniqueId, NumberStyles.None, CultureInfo.InvariantCulture, out int uniqueIdValue))
        {
            throw new InvalidKeyException($"Invalid ID '{uniqueId}' used within legacy API!");
        }

        // The right shift recovers the upper half, and the mask recovers the lower half. For
        // 196618 this gives ID 3 and code 10.
        var originalId = (short)(uniqueIdValue >> SHIFT);
        var code = (short)(uniqueIdValue & MASK);
        // Only the low byte of the masked code becomes the type. Values that are not defined in
        // the enum pass through unchecked.
        type = (MenuEntryDisplayType)(byte)code;
        return originalId;
    }
    
    /// <summary>
    /// Try to get <see cref="MenuEntryDisplayType"/> from given <paramref name="uniqueId"/>.
    /// Null, empty, whitespace, not numeric or not valid <paramref name="uniqueId"/> will result in <see cref="MenuEntryDisplayType.Unknown"/>
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool TryGetTypeFromUniqueId(string? uniqueId, out MenuEntryDisplayType type)
    {
        // Parses the same way as FromUniqueId but reports failure by returning false instead of
        // throwing. The packed entry ID is discarded.
        if (string.IsNullOrWhiteSpace(uniqueId) || 
            !Int32.TryParse(uniqueId, NumberStyles.None, CultureInfo.InvariantCulture, out int uniqueIdValue))
        {
            type = MenuEntryDisplayType.Unknown;
            return false;
        }

        var code = (short)(uniqueIdValue & MASK);
        type = (MenuEntryDisplayType)(byte)code;
        return true;
    }
        
    /// <summary>
    /// Each listed display type maps to a fixed category. Display types without a case are resolved
    /// by their raw code in the default branch.
    /// </summary>
    public static ValueCategory GetCategory(MenuEntryDisplayType displayType)
    {
        switch (displayType)
        {
            case MenuEntryDisplayType.IntegerParameter:
            case MenuEntryDisplayType.BooleanParameter:
            case MenuEntryDisplayType.StringParameterSecondaryBoiler:
            case MenuEntryDisplayType.TimeParameter:
            case MenuEntryDisplayType.WeekdayParameter:
            case MenuEntryDisplayType.SwitchingTimesWeekdayParameter:
            case MenuEntryDisplayType.StringSelectionOperationMode:
            case MenuEntryDisplayType.SelectionMenuControlDevices:
            case MenuEntryDisplayType.PumpConfigurationMenu:
            case MenuEntryDisplayType.SelectionMaterial:
            case MenuEntryDisplayType.SelectionIgnitionMode:
            case MenuEntryDisplayType.AssignHeatingCircuitToADisplay:
            case MenuEntryDisplayType.AssignDhwTankToADisplay:
            case MenuEntryDisplayType.BoilerSelection:
            case MenuEntryDisplayType.BoilerSelectionP4:
            case MenuEntryDisplayType.PumpControllerMode:
            case MenuEntryDisplayType.SensorConfigurationMenu:
                return ValueCategory.Parameter;
            case MenuEntryDisplayType.IntegerReadonly:
            case MenuEntryDisplayType.StringReadonly:
            case MenuEntryDisplayType.StringReadonlyRemoteAdjuster:
            case MenuEntryDisplayType.IntegerUnsignedReadonly:
                return ValueCategory.CurrentValue;
            case MenuEntryDisplayType.BinaryInputManipulatable:
                return ValueCategory.DigitalInput;
            case MenuEntryDisplayType.BinaryOutputManipulatable:
                return ValueCategory.DigitalOutput;
            case MenuEntryDisplayType.AnalogOutputManipulatable:
            case MenuEntryDisplayType.TwoValuesEntry:
                return ValueCategory.AnalogOutput;
            case MenuEntryDisplayType.ManualOperationBinaryOutput:
                return ValueCategory.ManualOperation;
            case MenuEntryDisplayType.SelectionMenu:
            case MenuEntryDisplayType.SelectionMenu2:
            case MenuEntryDisplayType.SelectionMenu3:
            case MenuEntryDisplayType.SelectionMenuBoiler2:
            case MenuEntryDisplayType.SelectionMenuBoiler2OperationMode:
            case MenuEntryDisplayType.SelectionMenuOptions:
            case MenuEntryDisplayType.AssignDisplay:
            case MenuEntryDisplayType.AssignDisplaySelection:
                return ValueCategory.GroupingEntry;
            case MenuEntryDisplayType.ShowOperationalState:
            case MenuEntryDisplayType.HeatingCircuitOperationMode:
                return ValueCategory.State;
            case MenuEntryDisplayType.ConfigurationMenu:
            case MenuEntryDisplayType.OptionsMenu:
            case MenuEntryDisplayType.OptionsMenuIfNoConfiguration:
            case MenuEntryDisplayType.MenuSelectionSmallText:
                return ValueCategory.StaticValue;
            default:
                // Codes without an explicit case fall back to GroupingEntry, except 222 and 223, which
                // get their own category.
                byte code = (byte)displayType;
                if (code == (byte)MenuEntryDisplayType.TimeScheduleReserved || code == (byte)MenuEntryDisplayType.TimeScheduleWindowReserved)
                {
                    return ValueCategory.TimeSchedule;
                }

                return ValueCategory.GroupingEntry;
        }
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ValueCategory GetCategory(string uniqueId)
    {
        // The unpacked entry ID is ignored. Because FromUniqueId throws on unparsable text, this
        // overload throws in the same cases.
        FromUniqueId(uniqueId, out MenuEntryDisplayType type);
        return GetCategory(type);
    }
    
    /// <summary>
    /// The identifiers follow the prefix, separated by underscores. For example, Caption with 4 and
    /// 2 gives "capt_4_2", and no identifiers leaves just "capt_".
    /// </summary>
    public static TextId GetTextId(TextType type, params int[] identifiers)
    {
        string prefix;
        switch (type)
        {
            case TextType.Caption:
                prefix = TEXT_ID_PREFIX_CAPTION;
                break;
            case TextType.InfoText:
                prefix = TEXT_ID_PREFIX_INFO;
                break;
            case TextType.UnitText:
                prefix = TEXT_ID_PREFIX_UNIT;
                break;
            case TextType.StringParameterText:
                prefix = TEXT_ID_PARAMETER_TEXT;
                break;
            default:
                // TextType values without a prefix case throw here.
                throw new ArgumentOutOfRangeException(nameof(type), type,
                    $"Text ID generation type {type} not implemented!");
        }

        string id = prefix + string.Join('_', identifiers);
        // The cast relies on a string conversion defined by TextId.
        return (TextId)id;
    }
}
