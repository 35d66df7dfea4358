using Communication.Common.Api.Requests.System;
using Communication.Common.Data;
using Communication.Legacy.ProtocolImpl;
using CommonBoilerReleaseCode = Communication.Common.Api.Requests.System.BoilerReleaseCode;
using CommonPermission = Communication.Common.Api.Requests.Permission;
using CommonResetMethod = Communication.Common.Api.Requests.Reset.ResetMethod;
using BoilerReleaseCode = Communication.Legacy.ProtocolImpl.BoilerReleaseCode;
using ResetMethod = Communication.Legacy.ProtocolImpl.ResetMethod;

namespace Communication.Legacy.Util
{
    /// <summary>
    /// Conversions of protocol enums to the types of the communication API.
    /// </summary>
    internal static class EnumConversionUtil
    {
        /// <summary>
        /// Maps a protocol permission to the API permission of the same level; an unknown value
        /// gives Nobody.
        /// </summary>
        public static CommonPermission ToCommonType(Permission permission)
        {
            switch (permission)
            {
                case Permission.All:
                    return CommonPermission.Everyone;
                case Permission.Customer:
                    return CommonPermission.Customer;
                case Permission.Expert:
                    return CommonPermission.Expert;
                case Permission.Service:
                case Permission.ServicePlus:
                    return CommonPermission.Service;
                case Permission.DeveloperOption1:
                case Permission.DeveloperOption2:
                    return CommonPermission.Developer;
                default:
                    return CommonPermission.Nobody;
            }
        }

        /// <summary>
        /// True for the parameters whose value is an index into a string parameter text list.
        /// </summary>
        public static bool IsStringListDisplayType(this MenuEntryDisplayType displayType)
        {
            switch (displayType)
            {
                case MenuEntryDisplayType.StringParameterSecondaryBoiler:
                case MenuEntryDisplayType.WeekdayParameter:
                case MenuEntryDisplayType.SwitchingTimesWeekdayParameter:
                case MenuEntryDisplayType.StringSelectionOperationMode:
                case MenuEntryDisplayType.SelectionMenuControlDevices:
                case MenuEntryDisplayType.SelectionMaterial:
                case MenuEntryDisplayType.SelectionIgnitionMode:
                case MenuEntryDisplayType.AssignHeatingCircuitToADisplay:
                case MenuEntryDisplayType.AssignDhwTankToADisplay:
                case MenuEntryDisplayType.BoilerSelection:
                case MenuEntryDisplayType.BoilerSelectionP4:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The protocol counts the languages from German = 0, the API from German = 1.
        /// </summary>
        public static LanguageIndex ToLegacyType(Language language)
        {
            return (LanguageIndex)((int)language - (int)Language.German);
        }

        public static ResetMethod ToLegacyType(CommonResetMethod method)
        {
            switch (method)
            {
                case CommonResetMethod.UseDefaultMaterials:
                    return ResetMethod.MaterialDefaultValues;
                case CommonResetMethod.UseBoilerDefaultValues:
                    return ResetMethod.BoilerDefaultValues;
                case CommonResetMethod.EepromReset:
                    return ResetMethod.EepromReset;
                case CommonResetMethod.FactoryReset:
                    return ResetMethod.FactoryReset;
                default:
                    return ResetMethod.Unknown;
            }
        }

        public static BoilerOnOff ToLegacyType(PowerState state)
        {
            return state == PowerState.Off ? BoilerOnOff.Off : BoilerOnOff.Automatic;
        }

        public static PowerState ToCommonType(BoilerOnOff state)
        {
            return state == BoilerOnOff.Off ? PowerState.Off : PowerState.Automatic;
        }

        /// <summary>
        /// The button functions are numbered from 1 in the order of the API functions.
        /// </summary>
        public static ButtonFunctionId ToLegacyType(Function function)
        {
            return (ButtonFunctionId)((int)function + 1);
        }

        public static Function ToCommonType(ButtonFunctionId function)
        {
            return (Function)((int)function - 1);
        }

        /// <summary>
        /// The release codes are numbered from 1 in the order of the API codes.
        /// </summary>
        public static BoilerReleaseCode ToLegacyType(CommonBoilerReleaseCode code)
        {
            return (BoilerReleaseCode)((int)code + 1);
        }

        public static CommonBoilerReleaseCode ToCommonType(BoilerReleaseCode code)
        {
            return (CommonBoilerReleaseCode)((int)code - 1);
        }
    }
}
