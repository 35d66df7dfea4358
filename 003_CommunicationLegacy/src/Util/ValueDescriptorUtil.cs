/*
 * Turns menu list entries read from a legacy boiler controller into value descriptors, and builds
 * a few extra descriptors that have no menu entry of their own. ConvertToValueDescriptor switches
 * on the entry's display type. It looks up the matching parameter or current-values metadata by
 * the raw parameter ID, calls one private factory helper, and then stamps caption and info text
 * IDs, category, configuration info, permissions and counter limits onto the result. When a
 * factory helper returns null, the failure is logged with the entry's details and null is
 * returned. A separate pass, UpdateFullQualifiedCaptionTextIds, prefixes each value's caption with
 * its component's caption; the only state shared across calls is the static logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Data;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Descriptor;
using Communication.Legacy.ProtocolImpl;
using Permission = Communication.Common.Api.Requests.Permission;
using Common;
using Common.Util;
using log4net;
using Logging;
using ReservedValueIds = Communication.Legacy.ProtocolImpl.ReservedValueIds;

namespace Communication.Legacy.Util
    {
    /// <summary>
    /// Stateless helper class: every member is static and works only on its arguments, apart from
    /// the shared static logger at the end of the class.
    /// </summary>
    internal static class ValueDescriptorUtil
        {
        /// <summary>
        /// Used only by CreateFreeTextStringParameterDescriptor as the upper length bound of the
        /// free-text descriptor built for the PumpControllerMode entry on Sps4000 controllers.
        /// </summary>
        private const int MAX_TEXT_VALUE_LENGTH = 250; // see LTC32 protocol, value field length spec

        /// <summary>
        /// Returns null when the entry cannot or should not be shown; otherwise returns a fully
        /// populated descriptor. Only the StringParameterSecondaryBoiler case can throw, and only
        /// for a controller type other than Ltc3200 or Sps4000. The three dictionaries are looked
        /// up with the entry's raw ParamId, and the text list is filtered by list ID. The counter
        /// dictionary may be null, which disables the counter adjustment.
        /// </summary>
        public static IValueDescriptor ConvertToValueDescriptor(
            MenuListEntryReply menuListEntry,
            IReadOnlyDictionary<short, CurrentValuesListEntryReply> currentValuesMeta,
            IReadOnlyDictionary<short, ParameterListEntryReply> parameterValuesMeta,
            IReadOnlyList<StringParameterTextsListEntryReply> stringParameterTexts,
            IReadOnlyDictionary<short, byte> counterValuesInformation,
            BoilerControllerType type)
            {
            // The raw ID is the key into both metadata dictionaries and the counter dictionary;
            // valueId is the string identity given to the descriptor.
            var rawParamId = menuListEntry.ParamId;
            var valueId = UniqueIdUtil.GetUniqueId(menuListEntry);

            // Assume that most values are read-only, so assume this as default for non-overridable entries
            var isReadonly = true;
            // Filled by the switch branches only on failure; it ends up in the log message when
            // result is null.
            var additionalErrorInfo = string.Empty;
            // Cleared only by the time schedule branch so that its failure is logged as a warning
            // instead of an error.
            var reportErrorAsError = true;

            // Set by branches that assign their own ValueCategory, so the default category mapping
            // after the switch does not overwrite it.
            var skipDefaultValueCategoryAssignment = false;
            // Each branch either leaves this null (failure, logged below) or sets a descriptor;
            // two branches return null directly and skip the log.
            IValueDescriptorWritable result = null;
            // Branches that call CreateStringSelectionParameterDescriptor receive isReadonly
            // through an out parameter, which replaces the default of true. Some of these branches
            // then force it back to true afterwards.
            switch(menuListEntry.DisplayType)
                {
                // isReadonly is cleared even when no metadata was found; that has no effect
                // because a null result returns before permissions are assigned.
                case MenuEntryDisplayType.BooleanParameter:
                    result = CreateBooleanParameterValueDescriptor(valueId, parameterValuesMeta, rawParamId);
                    if(result == null)
                        {
                        additionalErrorInfo = "Matching parameter list entry was not found.";
                        }

                    isReadonly = false;
                    break;
                // The parameter's DecimalPlaces decides the representation: for example, 1 decimal
                // place gives a float descriptor, and 0 gives an int descriptor.
                case MenuEntryDisplayType.IntegerParameter:
                    if(parameterValuesMeta.TryGetValue(rawParamId, out var intParamMeta))
                        {
                        result = intParamMeta.DecimalPlaces > 0
                            ? CreateFloatParameterValueDescriptor(valueId, intParamMeta, menuListEntry.DisplayType)
                            : CreateIntParameterValueDescriptor(valueId, intParamMeta, menuListEntry.DisplayType);
                        }
                    else
                        {
                        additionalErrorInfo = "Matching parameter list entry was not found.";
                        }

                    isReadonly = false;
                    break;
                // Read-only measured values come from the current-values list, not the parameter
                // list; isReadonly stays true, so the write permission becomes None.
                case MenuEntryDisplayType.IntegerReadonly:
                case MenuEntryDisplayType.IntegerUnsignedReadonly:
                    if(currentValuesMeta.TryGetValue(rawParamId, out var intCurrentValuesMeta))
                        {
                        result = intCurrentValuesMeta.DecimalPlaces > 0
                            ? CreateFloatValueDescriptor(valueId, intCurrentValuesMeta)
                            : CreateIntValueDescriptor(valueId, intCurrentValuesMeta);
                        }
                    else
                        {
                        additionalErrorInfo = "Matching current values list entry was not found.";
                        }

                    break;
                // isReadonly stays true here, so WritePermission ends up None; the helper marks
                // the descriptor IsOverridable instead.
                case MenuEntryDisplayType.ManualOperationBinaryOutput:
                    result = CreateManualOperationValueDescriptor(valueId);
                    break;
                case MenuEntryDisplayType.BinaryOutputManipulatable:
                    result = CreateDigitalValueDescriptor(valueId);
                    break;
                case MenuEntryDisplayType.AnalogOutputManipulatable:
                case MenuEntryDisplayType.TwoValuesEntry:
                    result = CreateAnalogOutputValueDescriptor(valueId);
                    break;
                case MenuEntryDisplayType.BinaryInputManipulatable:
                    result = CreateDigitalValueDescriptor(valueId);
                    break;
                // On Sps4000 this entry is an editable free-text string; every other controller
                // type gets a selection from string list 18.
                case MenuEntryDisplayType.PumpControllerMode:
                    if(type == BoilerControllerType.Sps4000)
                        {
                        result = CreateFreeTextStringParameterDescriptor(valueId);
                        isReadonly = false;
                        break;
                        }

                    // The helper both decides writability (it is writable unless the fixed limits
                    // collapse to one value) and reports the reason for any failure.
                    result = CreateStringSelectionParameterDescriptor(valueId, 18, stringParameterTexts, parameterValuesMeta, rawParamId, menuListEntry.DisplayType, out isReadonly, out additionalErrorInfo);
                    break;
                // The string list ID depends on the controller type, so it is resolved before the
                // shared selection helper is called.
                case MenuEntryDisplayType.StringParameterSecondaryBoiler:
                    int listId;
                    switch(type)
                        {
                        case BoilerControllerType.Ltc3200:
                            listId = 5;
                            break;
                        case BoilerControllerType.Sps4000:
                            // On Sps4000, parameter 442 shares list 5 with Ltc3200; any other
                            // parameter uses its own ParamId as the list ID.
                            if(menuListEntry.ParamId == 442)
                                {
                                listId = 5;
                                }
                            else
                                {
                                listId = menuListEntry.ParamId;
                                }

                            break;
                        default:
                            // Thrown out of ConvertToValueDescriptor to the caller; this path is
                            // not logged through LogValueDescriptorError.
                            throw new ArgumentException("Invalid type for legacy API", nameof(type));
                        }

                    result = CreateStringSelectionParameterDescriptor(valueId, listId, stringParameterTexts, parameterValuesMeta, rawParamId, menuListEntry.DisplayType, out isReadonly, out additionalErrorInfo);
                    break;
                case MenuEntryDisplayType.WeekdayParameter:
                case MenuEntryDisplayType.SwitchingTimesWeekdayParameter:
                    result = CreateStringSelectionParameterDescriptor(valueId, 8, stringParameterTexts, parameterValuesMeta, rawParamId, menuListEntry.DisplayType, out isReadonly, out additionalErrorInfo);
                    break;
                case MenuEntryDisplayType.StringSelectionOperationMode:
                    result = CreateStringSelectionParameterDescriptor(valueId, 7, stringParameterTexts, parameterValuesMeta, rawParamId, menuListEntry.DisplayType, out isReadonly, out additionalErrorInfo);
                    break;
                case MenuEntryDisplayType.SelectionIgnitionMode:
                    result = CreateStringSelectionParameterDescriptor(valueId, 4, stringParameterTexts, parameterValuesMeta, rawParamId, menuListEntry.DisplayType, out isReadonly, out additionalErrorInfo);
                    break;
                case MenuEntryDisplayType.SelectionMenuControlDevices:
                    result = CreateStringSelectionParameterDescriptor(valueId, 6, stringParameterTexts, parameterValuesMeta, rawParamId, menuListEntry.DisplayType, out isReadonly, out additionalErrorInfo);
                    // The selection is always read-only for this display type, whatever the helper
                    // reported through isReadonly.
                    isReadonly = true;
                    break;
                case MenuEntryDisplayType.SelectionMaterial:
                    result = CreateStringSelectionParameterDescriptor(valueId, 3, stringParameterTexts, parameterValuesMeta, rawParamId, menuListEntry.DisplayType, out isReadonly, out additionalErrorInfo);
                    isReadonly = true;
                    break;
                case MenuEntryDisplayType.HeatingCircuitOperationMode:
                    result = CreateStringSelectionParameterDescriptor(valueId, 30, stringParameterTexts, parameterValuesMeta, rawParamId, menuListEntry.DisplayType, out isReadonly, out additionalErrorInfo);
                    break;
                case MenuEntryDisplayType.BoilerSelectionP4:
                    result = CreateStringSelectionParameterDescriptor(valueId, 1, stringParameterTexts, parameterValuesMeta, rawParamId, menuListEntry.DisplayType, out isReadonly, out additionalErrorInfo);
                    isReadonly = true;
                    break;
                case MenuEntryDisplayType.BoilerSelection:
                    // Uses two string lists, 0 and 2. This helper has no isReadonly output, so the
                    // entry is marked read-only right after it.
                    result = CreateDoubleStringSelectionParameterDescriptor(valueId, 0, 2, stringParameterTexts, parameterValuesMeta, rawParamId, menuListEntry.DisplayType, out additionalErrorInfo);
                    isReadonly = true;
                    break;
                case MenuEntryDisplayType.StringReadonlyRemoteAdjuster:
                    result = CreateStringSelectionParameterDescriptor(valueId, 13, stringParameterTexts, parameterValuesMeta, rawParamId, menuListEntry.DisplayType, out isReadonly, out additionalErrorInfo);
                    isReadonly = true;
                    break;
                case MenuEntryDisplayType.AssignHeatingCircuitToADisplay:
                    result = CreateStringSelectionParameterDescriptor(valueId, 14, stringParameterTexts, parameterValuesMeta, rawParamId, menuListEntry.DisplayType, out isReadonly, out additionalErrorInfo);
                    break;
                case MenuEntryDisplayType.AssignDhwTankToADisplay:
                    result = CreateStringSelectionParameterDescriptor(valueId, 15, stringParameterTexts, parameterValuesMeta, rawParamId, menuListEntry.DisplayType, out isReadonly, out additionalErrorInfo);
                    break;
                case MenuEntryDisplayType.TimeParameter:
                    // A missing parameter entry leaves result null and isReadonly true; only a
                    // found entry becomes writable.
                    if(parameterValuesMeta.TryGetValue(rawParamId, out var timeParameterMeta))
                        {
                        result = CreateTimeParameterDescriptor(valueId, timeParameterMeta, menuListEntry.DisplayType);
                        isReadonly = false;
                        }
                    else
                        {
                        additionalErrorInfo = "Matching parameter list entry was not found for time parameter.";
                        }

                    break;
                case MenuEntryDisplayType.TimeScheduleReserved:
                    // Only Ltc3200 gets a real time schedule descriptor; other controllers get a
                    // plain string descriptor. Either way the entry is treated as writable.
                    result = type == BoilerControllerType.Ltc3200
                        ? CreateTimeScheduleParameterDescriptor(valueId, menuListEntry, ref additionalErrorInfo)
                        : CreateStringValueDescriptor(valueId);
                    isReadonly = false;
                    // additionalErrorInfo is set only by the schedule helper when it fails, so a
                    // non-empty value here means result is null. The log below then uses warning
                    // level.
                    if(!string.IsNullOrEmpty(additionalErrorInfo))
                        {
                        reportErrorAsError = false; // time schedules might support the scanned LTC version, but this legacy GSC version might not
                        }

                    break;
                case MenuEntryDisplayType.StringReadonly:
                    // The helper's writability output is discarded, so isReadonly keeps its
                    // default of true and the entry is never writable.
                    result = CreateStringSelectionParameterDescriptor(valueId, 19, stringParameterTexts, parameterValuesMeta, rawParamId, menuListEntry.DisplayType, out _, out additionalErrorInfo);
                    break;
                case MenuEntryDisplayType.PumpConfigurationMenu:
                case MenuEntryDisplayType.SensorConfigurationMenu:
                    // The helper returns null only when rawParamId has no parameter list entry.
                    result = CreateModuleConfigurationParameterDescriptor(valueId, parameterValuesMeta, rawParamId, menuListEntry.DisplayType);
                    if(result == null)
                        {
                        additionalErrorInfo = "Matching parameter list entry was not found.";
                        }

                    isReadonly = false;
                    break;
                case MenuEntryDisplayType.ConfigurationMenu:
                    // The helper decides whether it has already chosen the category (an entry with
                    // a sub-level gets StaticValue) and reports that through the skip flag.
                    result = CreateConfigurationSelectionMenuValueDescriptor(valueId, in menuListEntry, out skipDefaultValueCategoryAssignment);
                    break;
                case MenuEntryDisplayType.SelectionMenuOptions:
                    // The helper returns null for next levels outside the configured set. These
                    // entries are dropped silently, without the error log below.
                    result = CreateOptionSelectionMenuValueDescriptor(valueId, in menuListEntry);
                    if(result == null)
                        {
                        return null; // no option entry without next level
                        }

                    break;
                case MenuEntryDisplayType.OptionsMenu:
                case MenuEntryDisplayType.OptionsMenuIfNoConfiguration:
                    result = CreateOptionsValueDescriptor(valueId);
                    break;
                case MenuEntryDisplayType.ShowOperationalState:
                    // Returns before the log, so these entries are silently dropped. Boiler state
                    // is built through CreateBoilerStatusValueDescriptor instead.
                    return null; // We found a better representation
                case MenuEntryDisplayType.MenuSelectionSmallText:
                    result = CreateStringValueDescriptor(valueId);
                    // On Ltc3200 the category comes from the default mapping below; on every other
                    // type it is fixed to StaticValue here, and the skip flag protects it.
                    if(type != BoilerControllerType.Ltc3200)
                        {
                        result.ValueCategory = ValueCategory.StaticValue;
                        skipDefaultValueCategoryAssignment = true;
                        }

                    break;
                default:
                    // Any display type not listed falls back to a string descriptor, which is
                    // read-only because isReadonly keeps its default.
                    result = CreateStringValueDescriptor(valueId);
                    break;
                }

            // All null results that reach this point came from failed metadata lookups or empty
            // string lists; additionalErrorInfo says which.
            if(result == null)
                {
                LogValueDescriptorError(menuListEntry, additionalErrorInfo, reportErrorAsError);
                return null;
                }

            // Caption text is keyed by the entry's list index, and info text by its InfoId; both
            // are assigned to every descriptor, whatever its type.
            var captionTextId = UniqueIdUtil.GetTextId(UniqueIdUtil.TextType.Caption, menuListEntry.ListIndex);
            var infoTextId = UniqueIdUtil.GetTextId(UniqueIdUtil.TextType.InfoText, menuListEntry.InfoId);

            result.CaptionTextId = captionTextId;
            result.InfoTextId = infoTextId;
            // Replaces any category a factory helper set, unless the branch asked to keep it.
            // CreateStringValueDescriptor's CurrentValue default is also replaced here.
            if(!skipDefaultValueCategoryAssignment)
                {
                result.ValueCategory = UniqueIdUtil.GetCategory(menuListEntry.DisplayType);
                }

            result.ConfigurationInfo = GetConfigurationInfo(menuListEntry);
            result.ReadPermission = EnumConversionUtil.ToCommonType(menuListEntry.Permission);
            // Overwrites the WritePermission a helper may have set, for example None from
            // CreateStringValueDescriptor. A writable entry gets exactly the permission needed to
            // read it.
            result.WritePermission = isReadonly ? Permission.None : result.ReadPermission;

            // Only entries that ended up as CurrentValue can become counters. This runs after the
            // category is assigned, because that assignment can change the category.
            if(counterValuesInformation != null && result.ValueCategory == ValueCategory.CurrentValue)
                {
                // Runs after the category assignment above, because only the final category
                // decides whether the entry can become a counter.
                AdjustToCounterValueIfNecessary(counterValuesInformation, rawParamId, menuListEntry.DisplayType, result);
                }

            return result;
            }

        /// <summary>
        /// Reclassifies the descriptor as a CounterValue when the raw ID is a reserved fixed
        /// counter ID or a key of the counter array dictionary. It then resets the limits to a
        /// counter range that fits the descriptor's concrete type.
        /// </summary>
        private static void AdjustToCounterValueIfNecessary(IReadOnlyDictionary<short, byte> counterValuesInformation, short rawParamId, MenuEntryDisplayType displayType, IValueDescriptorWritable result)
            {
            if(counterValuesInformation == null)
                {
                return;
                }

            // Two independent sources can mark an ID as a counter: the reserved fixed IDs and the
            // IDs reported in the counter array information. Either one is enough.
            var isFixedIdCounterValue = ReservedValueIds.CounterValues.IsFixedIdCounterValue(rawParamId);
            var isCounterArrayValue = counterValuesInformation.ContainsKey(rawParamId);

            if(!isFixedIdCounterValue && !isCounterArrayValue)
                {
                return;
                }

            // An ID found in both sources is only reported; processing continues and treats it as
            // a counter.
            if(isFixedIdCounterValue && isCounterArrayValue)
                {
                LOGGER.Warn($"[{nameof(ValueDescriptorUtil)}.{nameof(AdjustToCounterValueIfNecessary)}] {rawParamId} is a fixed counter ID and a counter array ID!");
                }

            result.ValueCategory = ValueCategory.CounterValue;

            if(result is IntValueDescriptor intResult)
                {
                // A signed read-only integer is limited to 0..32767 (short.MaxValue). Any other
                // display type, such as IntegerUnsignedReadonly, gets the full unsigned 16-bit
                // range 0..65535.
                if(displayType == MenuEntryDisplayType.IntegerReadonly)
                    {
                    intResult.MinValue = new Variant<long, string>(0);
                    intResult.MaxValue = new Variant<long, string>(short.MaxValue);
                    }
                else
                    {
                    intResult.MinValue = new Variant<long, string>(ushort.MinValue);
                    intResult.MaxValue = new Variant<long, string>(ushort.MaxValue);
                    }

                // The pellet fill level keeps the lower bound set above, but its upper bound is
                // replaced by the dedicated maximum constant.
                if(isFixedIdCounterValue && ReservedValueIds.CounterValues.ID_PELLETS_FILL_LEVEL == rawParamId)
                    {
                    // 113 is Betriebsstunden in Prozent (BetrStdProz), whose max value is 100
                    intResult.MaxValue = new Variant<long, string>(ReservedValueIds.CounterValues.PELLETS_FILL_LEVEL_MAX);
                    }
                }
            else if(result is FloatValueDescriptor floatResult)
                {
                // Float counters always get 0..65535, with no split by signedness.
                floatResult.MinValue = new Variant<float, string>(ushort.MinValue);
                floatResult.MaxValue = new Variant<float, string>(ushort.MaxValue);

                if(isFixedIdCounterValue && ReservedValueIds.CounterValues.ID_PELLETS_FILL_LEVEL == rawParamId)
                    {
                    // 113 is Betriebsstunden in Prozent (BetrStdProz), whose max value is 100
                    floatResult.MaxValue = new Variant<float, string>(ReservedValueIds.CounterValues.PELLETS_FILL_LEVEL_MAX);
                    }
                }
            else if(result is BooleanValueDescriptor boolResult)
                {
                boolResult.MinValue = new Variant<bool, string>(false);
                boolResult.MaxValue = new Variant<bool, string>(true);
                }
            else
                {
                // Other descriptor types keep their category change, but their limits are left as
                // they were.
                Logger.Default().Warn($"Cannot set max value for counter value of value descriptor type {result.GetType().Name}");
                }
            }

        /// <summary>
        /// Copies the menu entry's configuration group, code and the three option masks unchanged,
        /// so that visibility rules can be evaluated later.
        /// </summary>
        private static ConfigurationInfo GetConfigurationInfo(MenuListEntryReply menuListEntry)
            {
            return new ConfigurationInfo(
                menuListEntry.ConfigurationGroup,
                menuListEntry.ConfigurationCode,
                menuListEntry.OptionSet,
                menuListEntry.OptionAnd,
                menuListEntry.OptionClear);
            }

        /// <summary>
        /// Builds a read-only state descriptor from string list 30 for a heating circuit. It does
        /// not rely on a menu entry; its ID is derived from the circuit number and the
        /// HeatingCircuitOperationMode display type. Convert.ToInt16 throws OverflowException for
        /// circuit numbers outside the short range.
        /// </summary>
        public static IValueDescriptor CreateHeatingCircuitStatusValueDescriptor(in int circuitNumber, IReadOnlyList<StringParameterTextsListEntryReply> stringParameterTextEntries)
            {
            var valueDescriptor = CreateStaticStringSelectionParameterDescriptor(UniqueIdUtil.ToUniqueId(Convert.ToInt16(circuitNumber), MenuEntryDisplayType.HeatingCircuitOperationMode),
                30,
                stringParameterTextEntries,
                out var additionalErrorInfo);

            // A null result means list 30 had no entries in the supplied texts; that is logged
            // here and null is returned to the caller.
            if (valueDescriptor == null)
                {
                LOGGER.Error($"Failed to create static heating circuit status value descriptor. Reason: {additionalErrorInfo}");
                return null;
                }

            // Unlike ConvertToValueDescriptor, this sets no caption or info text IDs and no read
            // permission; only category, write permission and visibility are set here.
            valueDescriptor.ValueCategory = ValueCategory.State;
            valueDescriptor.WritePermission = Permission.None;
            valueDescriptor.ConfigurationInfo = GetAlwaysVisibleConfigurationInfo();
            return valueDescriptor;
            }

        public static IValueDescriptor CreateBoilerStatusValueDescriptor(in int boilerNumber, IReadOnlyList<StringParameterTextsListEntryReply> stringParameterTextEntries)
            {
            // Same pattern for a boiler, using string list 31 and the ShowOperationalState display
            // type. ConvertToValueDescriptor drops menu entries of that display type, so this is
            // where boiler state gets its descriptor.
            var valueDescriptor = CreateStaticStringSelectionParameterDescriptor(UniqueIdUtil.ToUniqueId(Convert.ToInt16(boilerNumber), MenuEntryDisplayType.ShowOperationalState),
                31,
                stringParameterTextEntries,
                out var additionalErrorInfo);

            if (valueDescriptor == null)
                {
                LOGGER.Error($"Failed to create static boiler status value descriptor. Reason: {additionalErrorInfo}");
                return null;
                }

            valueDescriptor.ValueCategory = ValueCategory.State;
            valueDescriptor.WritePermission = Permission.None;
            valueDescriptor.ConfigurationInfo = GetAlwaysVisibleConfigurationInfo();
            return valueDescriptor;
            }

        /// <summary>
        /// Uses the always-visible group and code constants with all three option masks set to
        /// zero, so the value is not tied to any configuration option.
        /// </summary>
        internal static ConfigurationInfo GetAlwaysVisibleConfigurationInfo()
            {
            return new ConfigurationInfo(ComponentVisibilityUtil.MENU_GROUP_ALWAYS_VISIBLE, ComponentVisibilityUtil.MENU_CODE_ALWAYS_VISIBLE, 0, 0, 0);
            }

        /// <summary>
        /// Generic read-only string descriptor. The CurrentValue category and None write permission
        /// set here are defaults only. Inside ConvertToValueDescriptor, both are normally replaced
        /// after the switch.
        /// </summary>
        private static IValueDescriptorWritable CreateStringValueDescriptor(string valueId)
            {
            IValueDescriptorWritable valueDescriptor = new StringValueDescriptor(valueId);
            valueDescriptor.IsOverridable = false;
            valueDescriptor.WritePermission = Permission.None;
            valueDescriptor.ValueCategory = ValueCategory.CurrentValue;
            return valueDescriptor;
            }

        /// <summary>
        /// An entry whose NextLevel is the no-sub-level marker keeps the default category mapping.
        /// An entry that opens a sub-level is fixed to StaticValue, and the caller is told to keep
        /// that category.
        /// </summary>
        private static IValueDescriptorWritable CreateConfigurationSelectionMenuValueDescriptor(string valueId, in MenuListEntryReply menuEntry, out bool skipDefaultValueCategoryAssignment)
            {
            IValueDescriptorWritable valueDescriptor = new StringValueDescriptor(valueId);
            valueDescriptor.IsOverridable = false;
            if(menuEntry.NextLevel == MenuTreeUtil.TreeGenerationDefinitions.MENU_ENTRY_NO_SUB_LEVEL)
                {
                skipDefaultValueCategoryAssignment = false;
                return valueDescriptor; // no subsequent options
                }

            valueDescriptor.ValueCategory = ValueCategory.StaticValue;
            skipDefaultValueCategoryAssignment = true;
            return valueDescriptor;
            }

        private static IValueDescriptorWritable CreateOptionSelectionMenuValueDescriptor(string valueId, in MenuListEntryReply menuEntry)
            {
            // Only option menus whose next level is in this set produce a descriptor. The returned
            // null makes ConvertToValueDescriptor drop the entry without logging.
            var notIgnoredNextLevels = ConfigurationMenuDefinitions.GetNotIgnoredNextLevelsForOptionMenus();

            var nextLevelId = menuEntry.NextLevel;
            if(notIgnoredNextLevels.Contains(nextLevelId))
                {
                IValueDescriptorWritable valueDescriptor = new StringValueDescriptor(valueId);
                valueDescriptor.IsOverridable = false;
                // ConvertToValueDescriptor does not set the skip flag for this display type, so
                // when called from there, this category is replaced by the default mapping.
                valueDescriptor.ValueCategory = ValueCategory.StaticValue;
                return valueDescriptor;
                }

            return null;
            }

        private static IValueDescriptorWritable CreateOptionsValueDescriptor(string valueId)
            {
            IValueDescriptorWritable valueDescriptor = new StringValueDescriptor(valueId);
            valueDescriptor.IsOverridable = false;
            // Same as above: when reached through ConvertToValueDescriptor, this StaticValue
            // category is replaced by UniqueIdUtil.GetCategory's result.
            valueDescriptor.ValueCategory = ValueCategory.StaticValue;
            return valueDescriptor;
            }

        /// <summary>
        /// Builds an integer parameter descriptor from scaled limits. A non-zero LimitOffsetMin or
        /// LimitOffsetMax means that limit is another parameter's live value instead of a constant.
        /// That parameter's ID is this parameter's Id plus the offset; for example, Id 100 with
        /// LimitOffsetMax 1 references parameter 101 under the same display type.
        /// </summary>
        private static IValueDescriptorWritable CreateIntParameterValueDescriptor(string valueId, ParameterListEntryReply paramInfo, MenuEntryDisplayType displayType)
            {
            // All three values go through the same raw-to-scaled conversion, which uses the
            // parameter's scale and decimal places, and are then converted to int. They are
            // computed even when a referenced limit later makes min or max unused.
            var minValue = Convert.ToInt32(RawValueScalingUtil.ConvertFromRawValue(paramInfo.MinValue, paramInfo.Scale, (int)paramInfo.DecimalPlaces, RawValueScalingUtil.ValueType.Minimum));
            var maxValue = Convert.ToInt32(RawValueScalingUtil.ConvertFromRawValue(paramInfo.MaxValue, paramInfo.Scale, (int)paramInfo.DecimalPlaces, RawValueScalingUtil.ValueType.Maximum));
            var defaultValue = Convert.ToInt32(RawValueScalingUtil.ConvertFromRawValue(paramInfo.DefaultValue, paramInfo.Scale, (int)paramInfo.DecimalPlaces, RawValueScalingUtil.ValueType.DefaultValue));

            IValueDescriptorWritable valueDescriptor;
            // Four cases are checked in order: both limits referenced, only the minimum, only the
            // maximum, or both fixed. The default is always the fixed scaled value.
            if(paramInfo.LimitOffsetMin != 0 && paramInfo.LimitOffsetMax != 0)
                {
                // The sum is cast to short, so an ID beyond the short range wraps around instead
                // of failing.
                var referencedMinValueId = UniqueIdUtil.ToUniqueId((short)(paramInfo.Id + paramInfo.LimitOffsetMin), displayType);
                var referencedMaxValueId = UniqueIdUtil.ToUniqueId((short)(paramInfo.Id + paramInfo.LimitOffsetMax), displayType);
                valueDescriptor = IntValueDescriptor.CreateWithReferencedMinMaxValue(valueId, referencedMinValueId, referencedMaxValueId, defaultValue);
                }
            else if(paramInfo.LimitOffsetMin != 0)
                {
                var referencedMinValueId = UniqueIdUtil.ToUniqueId((short)(paramInfo.Id + paramInfo.LimitOffsetMin), displayType);
                valueDescriptor = IntValueDescriptor.CreateWithReferencedMinValue(valueId, referencedMinValueId, maxValue, defaultValue);
                }
            else if(paramInfo.LimitOffsetMax != 0)
                {
                var referencedMaxValueId = UniqueIdUtil.ToUniqueId((short)(paramInfo.Id + paramInfo.LimitOffsetMax), displayType);
                valueDescriptor = IntValueDescriptor.CreateWithReferencedMaxValue(valueId, minValue, referencedMaxValueId, defaultValue);
                }
            else
                {
                valueDescriptor = new IntValueDescriptor(valueId, minValue, maxValue, defaultValue);
                }

            valueDescriptor.IsOverridable = false;
            valueDescriptor.Unit = UniqueIdUtil.ToCommonType(paramInfo.Unit);
            return valueDescriptor;
            }

        /// <summary>
        /// A measured integer carries no limits or default; it gets its unit and an optional
        /// default trend scale from the current-values metadata.
        /// </summary>
        private static IValueDescriptorWritable CreateIntValueDescriptor(string valueId, CurrentValuesListEntryReply currentValuesMeta)
            {
            IValueDescriptorWritable valueDescriptor = new IntValueDescriptor(valueId);
            valueDescriptor.IsOverridable = false;
            valueDescriptor.Unit = UniqueIdUtil.ToCommonType(currentValuesMeta.Unit);
            valueDescriptor.DefaultTrendScaleInfo = ExtractDefaultTrendScaleInfo(currentValuesMeta);
            return valueDescriptor;
            }

        /// <summary>
        /// Returns null when the parameter list has no entry for rawParamId;
        /// ConvertToValueDescriptor turns that into a logged failure.
        /// </summary>
        private static IValueDescriptorWritable CreateBooleanParameterValueDescriptor(string valueId, IReadOnlyDictionary<short, ParameterListEntryReply> parameterValuesMeta, short rawParamId)
            {
            if(!parameterValuesMeta.TryGetValue(rawParamId, out var metaEntry))
                {
                return null;
                }

            // The raw default is used without scaling; for a numeric raw value, Convert.ToBoolean
            // makes any non-zero default true.
            var defaultValue = Convert.ToBoolean(metaEntry.DefaultValue);
            IValueDescriptorWritable valueDescriptor = new BooleanValueDescriptor(valueId, defaultValue);
            valueDescriptor.IsOverridable = false;
            return valueDescriptor;
            }

        private static IValueDescriptorWritable CreateAnalogOutputValueDescriptor(string valueId)
            {
            // Analog outputs are overridable and always shown in percent, whatever unit the
            // controller reports.
            IValueDescriptorWritable valueDescriptor = new AnalogOutputValueDescriptor(valueId);
            valueDescriptor.IsOverridable = true;
            valueDescriptor.Unit = new TextId("reserved_unit_percentage");
            return valueDescriptor;
            }

        private static IValueDescriptorWritable CreateManualOperationValueDescriptor(string valueId)
            {
            // Overridable, with no unit or limits; the caller leaves it read-only, so overriding
            // is the only way to change it.
            IValueDescriptorWritable valueDescriptor = new ManualOperationValueDescriptor(valueId);
            valueDescriptor.IsOverridable = true;
            return valueDescriptor;
            }

        private static IValueDescriptorWritable CreateDigitalValueDescriptor(string valueId)
            {
            // Shared by both manipulatable binary inputs and binary outputs.
            IValueDescriptorWritable valueDescriptor = new DigitalValueDescriptor(valueId);
            valueDescriptor.IsOverridable = true;
            return valueDescriptor;
            }

        /// <summary>
        /// Time parameters arrive as scaled integers in HHMM form. Each limit and the default is
        /// decoded to minutes since midnight and wrapped in a PointOfTimeValue. Referenced limits
        /// work as for integer parameters.
        /// </summary>
        private static IValueDescriptorWritable CreateTimeParameterDescriptor(string valueId, ParameterListEntryReply paramInfo, MenuEntryDisplayType displayType)
            {
            var minValue = Convert.ToInt32(RawValueScalingUtil.ConvertFromRawValue(paramInfo.MinValue, paramInfo.Scale, (int)paramInfo.DecimalPlaces, RawValueScalingUtil.ValueType.Minimum));
            var maxValue = Convert.ToInt32(RawValueScalingUtil.ConvertFromRawValue(paramInfo.MaxValue, paramInfo.Scale, (int)paramInfo.DecimalPlaces, RawValueScalingUtil.ValueType.Maximum));
            var defaultValue = Convert.ToInt32(RawValueScalingUtil.ConvertFromRawValue(paramInfo.DefaultValue, paramInfo.Scale, (int)paramInfo.DecimalPlaces, RawValueScalingUtil.ValueType.DefaultValue));

            // All three point values carry the Unix epoch as their timestamp, so only their minute
            // counts differ.
            var dummyTimestamp = DateTime.UnixEpoch;
            var minPointValue = new PointOfTimeValue(valueId, dummyTimestamp, DecodeTimeParameterLimitAndDefaultValue(minValue), true);
            var maxPointValue = new PointOfTimeValue(valueId, dummyTimestamp, DecodeTimeParameterLimitAndDefaultValue(maxValue), true);
            var defaultPointValue = new PointOfTimeValue(valueId, dummyTimestamp, DecodeTimeParameterLimitAndDefaultValue(defaultValue), true);

            IValueDescriptorWritable valueDescriptor;
            if(paramInfo.LimitOffsetMin != 0 && paramInfo.LimitOffsetMax != 0)
                {
                var referencedMinValueId = UniqueIdUtil.ToUniqueId((short)(paramInfo.Id + paramInfo.LimitOffsetMin), displayType);
                var referencedMaxValueId = UniqueIdUtil.ToUniqueId((short)(paramInfo.Id + paramInfo.LimitOffsetMax), displayType);
                valueDescriptor = PointOfTimeValueDescriptor.CreateWithReferencedMinMaxValue(valueId, referencedMinValueId, referencedMaxValueId, defaultPointValue);
                }
            else if(paramInfo.LimitOffsetMin != 0)
                {
                var referencedMinValueId = UniqueIdUtil.ToUniqueId((short)(paramInfo.Id + paramInfo.LimitOffsetMin), displayType);
                valueDescriptor = PointOfTimeValueDescriptor.CreateWithReferencedMinValue(valueId, referencedMinValueId, maxPointValue, defaultPointValue);
                }
            else if(paramInfo.LimitOffsetMax != 0)
                {
                var referencedMaxValueId = UniqueIdUtil.ToUniqueId((short)(paramInfo.Id + paramInfo.LimitOffsetMax), displayType);
                valueDescriptor = PointOfTimeValueDescriptor.CreateWithReferencedMaxValue(valueId, minPointValue, referencedMaxValueId, defaultPointValue);
                }
            else
                {
                valueDescriptor = new PointOfTimeValueDescriptor(valueId, minPointValue, maxPointValue, defaultPointValue);
                }

            valueDescriptor.IsOverridable = false;
            return valueDescriptor;
            }

        /// <summary>
        /// Splits an HHMM integer into hours and minutes and returns minutes since midnight. For
        /// example, 1330 gives 13 * 60 + 30 = 810, and 2359 gives 1439.
        /// </summary>
        private static int DecodeTimeParameterLimitAndDefaultValue(int encoded)
            {
            var encodedHours = encoded / 100;
            var encodedMinutes = encoded % 100;
            return (encodedHours * 60) + encodedMinutes;
            }

        /// <summary>
        /// Builds an Ltc3200 weekly schedule from consecutive window IDs. On failure it returns
        /// null and writes the reason into the caller's additionalErrorInfo through the ref
        /// parameter.
        /// </summary>
        private static IValueDescriptorWritable CreateTimeScheduleParameterDescriptor(string valueId, MenuListEntryReply menuEntry, ref string additionalErrorInfo)
            {
            var nextLevel = menuEntry.NextLevel;
            var currentLevel = menuEntry.CurrentLevel;

            // The start ID is looked up from the entry's current and next menu levels; -1 means
            // this level pair has no known schedule.
            var timeScheduleWindowStartId = HeatingTimesDefinitions.Ltc3200.GetHeatingTimesStartId(currentLevel, nextLevel);
            if(timeScheduleWindowStartId == -1)
                {
                additionalErrorInfo = "Could not fetch the window start ID for heating time entry. Current level: " +
                                      $"{currentLevel}; Next level: {nextLevel}";
                return null;
                }

            var windows = new List<TimeScheduleWindow>(HeatingTimesDefinitions.NUM_OF_WINDOWS);
            for(var i = 0; i < HeatingTimesDefinitions.NUM_OF_WINDOWS; i++)
                {
                // The post-increment gives each window its own ID: the first window uses the start
                // ID, the next one start + 1, and so on.
                var windowId = UniqueIdUtil.ToUniqueId(timeScheduleWindowStartId++, MenuEntryDisplayType.TimeScheduleWindowReserved);

                // i = 0 <=> Monday
                // i = 6 <=> Sunday
                var equivalentDayOfWeek = (DayOfWeek)(((uint)(i + 1)) % 7);
                windows.Add(new TimeScheduleWindow(equivalentDayOfWeek, windowId));
                }

            IValueDescriptorWritable valueDescriptor = new TimeScheduleValueDescriptorLegacy(valueId, windows);
            valueDescriptor.IsOverridable = false;
            return valueDescriptor;
            }

        /// <summary>
        /// Builds a single-list selection from the texts of list stringListId, with limits from the
        /// parameter metadata. On failure it returns null with isReadonly true and the reason in
        /// additionalErrorInfo. On success the entry is writable unless both limits are fixed and
        /// min &gt;= max.
        /// </summary>
        private static IValueDescriptorWritable CreateStringSelectionParameterDescriptor(string valueId, int stringListId, IReadOnlyList<StringParameterTextsListEntryReply> stringParameterTextEntries, IReadOnlyDictionary<short, ParameterListEntryReply> parameterValuesMeta, short rawParamId, MenuEntryDisplayType displayType, out bool isReadonly, out string additionalErrorInfo)
            {
            if(!parameterValuesMeta.TryGetValue(rawParamId, out var metaEntry))
                {
                additionalErrorInfo = "Matching parameter list entry was not found.";
                isReadonly = true;
                return null;
                }

            // Options are keyed by ValueId, and each caption text ID is derived from the list ID
            // and the value. Two entries with the same ValueId in one list make ToDictionary throw
            // ArgumentException.
            var options = stringParameterTextEntries
                .Where(x => x.ListId == stringListId)
                .Select(x => x.ValueId)
                .ToDictionary(x => (int)x, x =>
                    {
                    var captionId = UniqueIdUtil.GetTextId(UniqueIdUtil.TextType.StringParameterText, stringListId, x);
                    return new StringSelectionOption(x, captionId);
                    });

            // An empty option set is a failure even when the parameter metadata exists.
            if(options.IsEmpty())
                {
                additionalErrorInfo = $"Did not find any string selection options. ListID={stringListId}";
                isReadonly = true;
                return null;
                }

            additionalErrorInfo = string.Empty;
            var minValue = Convert.ToInt32(RawValueScalingUtil.ConvertFromRawValue(metaEntry.MinValue, metaEntry.Scale, (int)metaEntry.DecimalPlaces, RawValueScalingUtil.ValueType.Minimum));
            var maxValue = Convert.ToInt32(RawValueScalingUtil.ConvertFromRawValue(metaEntry.MaxValue, metaEntry.Scale, (int)metaEntry.DecimalPlaces, RawValueScalingUtil.ValueType.Maximum));
            var defaultValue = Convert.ToInt32(RawValueScalingUtil.ConvertFromRawValue(metaEntry.DefaultValue, metaEntry.Scale, (int)metaEntry.DecimalPlaces, RawValueScalingUtil.ValueType.DefaultValue));

            // Referenced limits keep the entry writable, because their real range is only known at
            // runtime from the referenced values.
            isReadonly = false;
            IValueDescriptorWritable valueDescriptor;
            if(metaEntry.LimitOffsetMin != 0 && metaEntry.LimitOffsetMax != 0)
                {
                var referencedMinValueId = UniqueIdUtil.ToUniqueId((short)(metaEntry.Id + metaEntry.LimitOffsetMin), displayType);
                var referencedMaxValueId = UniqueIdUtil.ToUniqueId((short)(metaEntry.Id + metaEntry.LimitOffsetMax), displayType);
                valueDescriptor = StringSelectionValueDescriptor.CreateWithReferencedMinMaxValue(valueId, options, referencedMinValueId, referencedMaxValueId, defaultValue);
                }
            else if(metaEntry.LimitOffsetMin != 0)
                {
                var referencedMinValueId = UniqueIdUtil.ToUniqueId((short)(metaEntry.Id + metaEntry.LimitOffsetMin), displayType);
                valueDescriptor = StringSelectionValueDescriptor.CreateWithReferencedMinValue(valueId, options, referencedMinValueId, maxValue, defaultValue);
                }
            else if(metaEntry.LimitOffsetMax != 0)
                {
                var referencedMaxValueId = UniqueIdUtil.ToUniqueId((short)(metaEntry.Id + metaEntry.LimitOffsetMax), displayType);
                valueDescriptor = StringSelectionValueDescriptor.CreateWithReferencedMaxValue(valueId, options, minValue, referencedMaxValueId, defaultValue);
                }
            else
                {
                valueDescriptor = new StringSelectionValueDescriptor(valueId, options, minValue, maxValue, defaultValue);
                // Fixed limits with no room to choose, such as min 3 and max 3, make the selection
                // read-only. Callers may still override isReadonly.
                if (minValue >= maxValue)
                    {
                    isReadonly = true;
                    }
                }

            valueDescriptor.IsOverridable = false;
            return valueDescriptor;
            }

        /// <summary>
        /// Like CreateStringSelectionParameterDescriptor, but the options come from two string
        /// lists. It reports no writability; the BoilerSelection caller always marks the entry
        /// read-only.
        /// </summary>
        private static IValueDescriptorWritable CreateDoubleStringSelectionParameterDescriptor(string valueId, int firstStringListId, int secondStringListId, IReadOnlyList<StringParameterTextsListEntryReply> stringParameterTextEntries, IReadOnlyDictionary<short, ParameterListEntryReply> parameterValuesMeta, short rawParamId, MenuEntryDisplayType displayType, out string additionalErrorInfo)
            {
            if(!parameterValuesMeta.TryGetValue(rawParamId, out var metaEntry))
                {
                additionalErrorInfo = "Matching parameter list entry was not found.";
                return null;
                }

            // These Where queries are deferred and only run when ToDictionary enumerates them;
            // both lists are built before either is checked for emptiness.
            var firstStringListEntries = stringParameterTextEntries
                .Where(x => x.ListId == firstStringListId);

            var secondStringListEntries = stringParameterTextEntries
                .Where(x => x.ListId == secondStringListId);

            var firstStringListOptions = firstStringListEntries
                .Select(x => x.ValueId)
                .ToDictionary(x => (int)x, x =>
                    {
                    var captionId = UniqueIdUtil.GetTextId(UniqueIdUtil.TextType.StringParameterText, firstStringListId, x);
                    return new StringSelectionOption(x, captionId);
                    });
            var secondStringListOptions = secondStringListEntries
                .Select(x => x.ValueId)
                .ToDictionary(x => (int)x, x =>
                    {
                    var captionId = UniqueIdUtil.GetTextId(UniqueIdUtil.TextType.StringParameterText, secondStringListId, x);
                    return new StringSelectionOption(x, captionId);
                    });

            // The first list is checked first, so when both lists are empty, the error names only
            // the first list ID.
            if(firstStringListOptions.IsEmpty())
                {
                additionalErrorInfo = $"Did not find any string selection options for the first string list (double string selection). ListID={firstStringListId}";
                return null;
                }

            if(secondStringListOptions.IsEmpty())
                {
                additionalErrorInfo = $"Did not find any string selection options for the second string list (double string selection). ListID={secondStringListId}";
                return null;
                }

            additionalErrorInfo = string.Empty;
            var minValue = Convert.ToInt32(RawValueScalingUtil.ConvertFromRawValue(metaEntry.MinValue, metaEntry.Scale, (int)metaEntry.DecimalPlaces, RawValueScalingUtil.ValueType.Minimum));
            var maxValue = Convert.ToInt32(RawValueScalingUtil.ConvertFromRawValue(metaEntry.MaxValue, metaEntry.Scale, (int)metaEntry.DecimalPlaces, RawValueScalingUtil.ValueType.Maximum));
            var defaultValue = Convert.ToInt32(RawValueScalingUtil.ConvertFromRawValue(metaEntry.DefaultValue, metaEntry.Scale, (int)metaEntry.DecimalPlaces, RawValueScalingUtil.ValueType.DefaultValue));

            IValueDescriptorWritable valueDescriptor;
            if(metaEntry.LimitOffsetMin != 0 && metaEntry.LimitOffsetMax != 0)
                {
                var referencedMinValueId = UniqueIdUtil.ToUniqueId((short)(metaEntry.Id + metaEntry.LimitOffsetMin), displayType);
                var referencedMaxValueId = UniqueIdUtil.ToUniqueId((short)(metaEntry.Id + metaEntry.LimitOffsetMax), displayType);
                valueDescriptor = DoubleStringSelectionValueDescriptor.CreateWithReferencedMinMaxValue(valueId, firstStringListOptions, secondStringListOptions, referencedMinValueId, referencedMaxValueId, defaultValue);
                }
            else if(metaEntry.LimitOffsetMin != 0)
                {
                var referencedMinValueId = UniqueIdUtil.ToUniqueId((short)(metaEntry.Id + metaEntry.LimitOffsetMin), displayType);
                valueDescriptor = DoubleStringSelectionValueDescriptor.CreateWithReferencedMinValue(valueId, firstStringListOptions, secondStringListOptions, referencedMinValueId, maxValue, defaultValue);
                }
            else if(metaEntry.LimitOffsetMax != 0)
                {
                var referencedMaxValueId = UniqueIdUtil.ToUniqueId((short)(metaEntry.Id + metaEntry.LimitOffsetMax), displayType);
                valueDescriptor = DoubleStringSelectionValueDescriptor.CreateWithReferencedMaxValue(valueId, firstStringListOptions, secondStringListOptions, minValue, referencedMaxValueId, defaultValue);
                }
            else
                {
                valueDescriptor = new DoubleStringSelectionValueDescriptor(valueId, firstStringListOptions, secondStringListOptions, minValue, maxValue, defaultValue);
                }

            valueDescriptor.IsOverridable = false;
            return valueDescriptor;
            }

        /// <summary>
        /// Creates a value descriptor for a non-editable string selection entry which does not exist on the LTC,
        /// e.g. statically populated by the GSC itself
        /// </summary>
        private static IValueDescriptorWritable CreateStaticStringSelectionParameterDescriptor(string valueId, int stringListId, IReadOnlyList<StringParameterTextsListEntryReply> stringParameterTextEntries, out string additionalErrorInfo)
            {
            var options = stringParameterTextEntries
                .Where(x => x.ListId == stringListId)
                .Select(x => x.ValueId)
                .ToDictionary(x => (int)x, x =>
                    {
                    var captionId = UniqueIdUtil.GetTextId(UniqueIdUtil.TextType.StringParameterText, stringListId, x);
                    return new StringSelectionOption(x, captionId);
                    });

            if(options.IsEmpty())
                {
                additionalErrorInfo = $"Did not find any string selection options. ListID={stringListId}";
                return null;
                }

            additionalErrorInfo = string.Empty;
            IValueDescriptorWritable valueDescriptor = new StringSelectionValueDescriptor(valueId, options);
            valueDescriptor.IsOverridable = false;
            return valueDescriptor;
            }

        private static IValueDescriptorWritable CreateFreeTextStringParameterDescriptor(string valueId)
            {
            // The allowed length runs from 0 up to MAX_TEXT_VALUE_LENGTH characters.
            IValueDescriptorWritable valueDescriptor = new StringValueDescriptor(valueId, 0, MAX_TEXT_VALUE_LENGTH);
            valueDescriptor.IsOverridable = false;
            return valueDescriptor;
            }

        /// <summary>
        /// Returns null when rawParamId has no parameter list entry. Otherwise it builds module
        /// configuration limits and a default from scaled integers, converted with
        /// FromIntegerLegacy.
        /// </summary>
        private static IValueDescriptorWritable CreateModuleConfigurationParameterDescriptor(string valueId, IReadOnlyDictionary<short, ParameterListEntryReply> parameterValuesMeta, short rawParamId, MenuEntryDisplayType displayType)
            {
            if(!parameterValuesMeta.TryGetValue(rawParamId, out var paramInfo))
                {
                return null;
                }

            var minValue = Convert.ToInt32(RawValueScalingUtil.ConvertFromRawValue(paramInfo.MinValue, paramInfo.Scale, (int)paramInfo.DecimalPlaces, RawValueScalingUtil.ValueType.Minimum));
            var maxValue = Convert.ToInt32(RawValueScalingUtil.ConvertFromRawValue(paramInfo.MaxValue, paramInfo.Scale, (int)paramInfo.DecimalPlaces, RawValueScalingUtil.ValueType.Maximum));
            var defaultValue = Convert.ToInt32(RawValueScalingUtil.ConvertFromRawValue(paramInfo.DefaultValue, paramInfo.Scale, (int)paramInfo.DecimalPlaces, RawValueScalingUtil.ValueType.DefaultValue));

            // Without the limit offset, this has the same behavior as an integer
            var convertedDefaultValue = ModuleConfigurationValue.FromIntegerLegacy(string.Empty, defaultValue, IValue.TIME_STAMP_DEFAULT, true);
            var convertedMinValue = ModuleConfigurationValue.FromIntegerLegacy(string.Empty, minValue, IValue.TIME_STAMP_DEFAULT, true);
            var convertedMaxValue = ModuleConfigurationValue.FromIntegerLegacy(string.Empty, maxValue, IValue.TIME_STAMP_DEFAULT, true);

            IValueDescriptorWritable valueDescriptor;
            if(paramInfo.LimitOffsetMin != 0 && paramInfo.LimitOffsetMax != 0)
                {
                // Unlike the other builders, the referenced IDs are computed from rawParamId
                // rather than paramInfo.Id, again cast to short.
                var referencedMinValueId = UniqueIdUtil.ToUniqueId((short)(rawParamId + paramInfo.LimitOffsetMin), displayType);
                var referencedMaxValueId = UniqueIdUtil.ToUniqueId((short)(rawParamId + paramInfo.LimitOffsetMax), displayType);
                valueDescriptor = new ModuleConfigurationValueDescriptor(valueId, referencedMinValueId, referencedMaxValueId, convertedDefaultValue);
                }
            else if(paramInfo.LimitOffsetMin != 0)
                {
                var referencedMinValueId = UniqueIdUtil.ToUniqueId((short)(rawParamId + paramInfo.LimitOffsetMin), displayType);
                valueDescriptor = new ModuleConfigurationValueDescriptor(valueId, referencedMinValueId, convertedMaxValue, convertedDefaultValue);
                }
            else if(paramInfo.LimitOffsetMax != 0)
                {
                var referencedMaxValueId = UniqueIdUtil.ToUniqueId((short)(rawParamId + paramInfo.LimitOffsetMax), displayType);
                valueDescriptor = new ModuleConfigurationValueDescriptor(valueId, convertedMinValue, referencedMaxValueId, convertedDefaultValue);
                }
            else
                {
                valueDescriptor = new ModuleConfigurationValueDescriptor(valueId, convertedMinValue, convertedMaxValue, convertedDefaultValue);
                }

            valueDescriptor.IsOverridable = false;
            return valueDescriptor;
            }

        private static IValueDescriptorWritable CreateFloatValueDescriptor(string valueId, CurrentValuesListEntryReply currentValuesMeta)
            {
            // The decimal places from the current-values metadata set the float precision; no
            // limits or default are given.
            IValueDescriptorWritable valueDescriptor = new FloatValueDescriptor(valueId, (int)currentValuesMeta.DecimalPlaces);
            valueDescriptor.IsOverridable = false;
            valueDescriptor.Unit = UniqueIdUtil.ToCommonType(currentValuesMeta.Unit);
            valueDescriptor.DefaultTrendScaleInfo = ExtractDefaultTrendScaleInfo(currentValuesMeta);
            return valueDescriptor;
            }

        private static IValueDescriptorWritable CreateFloatParameterValueDescriptor(string valueId, ParameterListEntryReply paramInfo, MenuEntryDisplayType displayType)
            {
            // Same structure as CreateIntParameterValueDescriptor, but the scaled values are kept
            // as float and the decimal places are passed on to every constructor.
            var minValue = Convert.ToSingle(RawValueScalingUtil.ConvertFromRawValue(paramInfo.MinValue, paramInfo.Scale, (int)paramInfo.DecimalPlaces, RawValueScalingUtil.ValueType.Minimum));
            var maxValue = Convert.ToSingle(RawValueScalingUtil.ConvertFromRawValue(paramInfo.MaxValue, paramInfo.Scale, (int)paramInfo.DecimalPlaces, RawValueScalingUtil.ValueType.Maximum));
            var defaultValue = Convert.ToSingle(RawValueScalingUtil.ConvertFromRawValue(paramInfo.DefaultValue, paramInfo.Scale, (int)paramInfo.DecimalPlaces, RawValueScalingUtil.ValueType.DefaultValue));

            IValueDescriptorWritable valueDescriptor;
            if(paramInfo.LimitOffsetMin != 0 && paramInfo.LimitOffsetMax != 0)
                {
                var referencedMinValueId = UniqueIdUtil.ToUniqueId((short)(paramInfo.Id + paramInfo.LimitOffsetMin), displayType);
                var referencedMaxValueId = UniqueIdUtil.ToUniqueId((short)(paramInfo.Id + paramInfo.LimitOffsetMax), displayType);
                valueDescriptor = FloatValueDescriptor.CreateWithReferencedMinMaxValue(valueId, (int)paramInfo.DecimalPlaces, referencedMinValueId, referencedMaxValueId, defaultValue);
                }
            else if(paramInfo.LimitOffsetMin != 0)
                {
                var referencedMinValueId = UniqueIdUtil.ToUniqueId((short)(paramInfo.Id + paramInfo.LimitOffsetMin), displayType);
                valueDescriptor = FloatValueDescriptor.CreateWithReferencedMinValue(valueId, (int)paramInfo.DecimalPlaces, referencedMinValueId, maxValue, defaultValue);
                }
            else if(paramInfo.LimitOffsetMax != 0)
                {
                var referencedMaxValueId = UniqueIdUtil.ToUniqueId((short)(paramInfo.Id + paramInfo.LimitOffsetMax), displayType);
                valueDescriptor = FloatValueDescriptor.CreateWithReferencedMaxValue(valueId, (int)paramInfo.DecimalPlaces, minValue, referencedMaxValueId, defaultValue);
                }
            else
                {
                valueDescriptor = new FloatValueDescriptor(valueId, (int)paramInfo.DecimalPlaces, minValue, maxValue, defaultValue);
                }

            valueDescriptor.IsOverridable = false;
            valueDescriptor.Unit = UniqueIdUtil.ToCommonType(paramInfo.Unit);
            return valueDescriptor;
            }

        /// <summary>
        /// Returns null when the metadata provides no 100% scale value. It also returns null, with
        /// a warning, when that value is zero or negative. Otherwise the range runs from 0 to that
        /// value with no offset; for example, a value of 120 gives 0 to 120.
        /// </summary>
        private static TrendScaleInfo ExtractDefaultTrendScaleInfo(CurrentValuesListEntryReply currentValuesMeta)
            {
            var defaultTrendScaleValueAt100Percent = RawValueScalingUtil.GetDefaultTrendScaleValueAt100Percent(currentValuesMeta);
            if(defaultTrendScaleValueAt100Percent == null)
                {
                return null;
                }

            var nonNullValue = defaultTrendScaleValueAt100Percent.Value;
            if(nonNullValue <= 0.0)
                {
                LOGGER.Warn($"Received a default trend scaling information (visu-scale) of {nonNullValue}; Ignoring that value.");
                return null;
                }

            return new TrendScaleInfo(nonNullValue, valueAt0Percent: 0.0, offset: 0.0);
            }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void LogValueDescriptorError(MenuListEntryReply menuEntry, string additionalInfo, bool asError = true)
            {
            var msg = $"Failed to create value descriptor for menu entry:\n" +
                      $"Caption='{menuEntry.Caption}'; " +
                      $"\nDisplayType={StringUtils.ToHexString((byte)menuEntry.DisplayType)} ({(byte)menuEntry.DisplayType}); " +
                      $"\nParameterID={menuEntry.ParamId};" +
                      $"\nLevel={menuEntry.CurrentLevel};" +
                      $"\nNextLevel={menuEntry.NextLevel};" +
                      $"\nListIndex={menuEntry.ListIndex};" +
                      $"\nAdditional Info: {additionalInfo}";
            if(asError)
                {
                LOGGER.Error(msg);
                }
            else
                {
                LOGGER.Warn(msg);
                }
            }

        /// <summary>
        /// A null list is ignored. Only boilers, heating circuits and hot water tanks are updated;
        /// other component types keep their FullQualifiedCaptionTextId unchanged.
        /// </summary>
        public static void UpdateFullQualifiedCaptionTextIds(IReadOnlyList<Component> components)
            {
            if(components == null)
                {
                return;
                }

            foreach(var component in components)
                {
                switch(component.Type)
                    {
                    case ComponentType.Boiler:
                    case ComponentType.HeatingCircuit:
                    case ComponentType.HotWaterTank:
                        UpdateFullQualifiedCaptionTextIdForComponent(component);
                        break;
                    }
                }
            }

        /// <summary>
        /// Sets each value's full caption as a composite of the component caption, a ':' separator
        /// and the value's own caption. Traverse also visits the component itself, which is
        /// skipped.
        /// </summary>
        private static void UpdateFullQualifiedCaptionTextIdForComponent(Component component)
            {
            var componentTextId = component.CaptionTextId;
            var separatorTextId = new ConstantTextId(":", false, true);
            component.Values.Traverse((valueDesc, level) =>
                {
                if(valueDesc == component)
                    {
                    return; // <Meta Component> handling
                    }

                // The cast throws InvalidCastException if a traversed descriptor does not
                // implement IValueDescriptorWritable.
                var fullQualifiedCaptionTextId = new CompositeTextId(new[] { componentTextId, separatorTextId, valueDesc.CaptionTextId });
                ((IValueDescriptorWritable)valueDesc).FullQualifiedCaptionTextId = fullQualifiedCaptionTextId;
                });
            }

        /// <summary>
        /// Shared by all methods in this class except AdjustToCounterValueIfNecessary's final
        /// warning, which calls Logger.Default() directly.
        /// </summary>
        private static readonly ILog LOGGER = Logger.Default();
        }
    }
