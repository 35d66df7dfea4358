/*
 * Builds the option list for a dialog that picks one integer key from a string-selection
 * descriptor's named options, then turns the chosen key back into a value of the parameter's
 * original type. The constructor computes the options and the current key statically and hands
 * both to the selection base class. Nxg controllers get options filtered by write permission and
 * the value's selectable keys; others get every descriptor key between the effective min and max
 * limits. Either way, a current key that is not offered is listed first as a non-selectable entry,
 * so the present state stays visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Descriptor;
using Communication.Connection;
using GalaSoft.MvvmLight.Ioc;
using Logging;
using Visualization.App.Model.Common.Localization;
using Visualization.App.ViewModel.Dialog;

namespace Visualization.App.ViewModel.Dialog.Parameter
{
    internal class StringSelectionParameterEditDialogViewModel : AbstractSelectionParameterDialogViewModel<int>
    {
        public StringSelectionParameterEditDialogViewModel(IBoilerConnection connection, ValueAndDescriptor valueAndDescriptor, bool doUseForcingRequest)
            : base(connection, valueAndDescriptor, doUseForcingRequest, GetAvailableOptions(valueAndDescriptor, connection), GetSelectedOption(valueAndDescriptor))
        {
        }

        protected override IValue GetNewValue(Type originalValueType, string valueId)
        {
            // Key of the option chosen through the base class.
            var currentSelection = SelectedOption.Key;

            // The original type decides the result type, so the parameter is written back as the
            // type it was read as. For booleans, key 1 means true and any other key means false.
            if (originalValueType == typeof(BooleanValue))
            {
                return new BooleanValue(valueId, DateTime.Now, currentSelection == 1, true); // Hard coded as ON_VALUE from Plugin.IO.BooleanParameter.
            }

            if (originalValueType == typeof(ManualStringSelectionValue))
            {
                // Any mode other than Automatic writes the selected key as a manual value;
                // Automatic writes an automatic value without a key.
                if (ValueMode != ValueMode.Automatic)
                {
                    return ManualStringSelectionValue.CreateManualValue(valueId, DateTime.Now, currentSelection, true);
                }

                return ManualStringSelectionValue.CreateAutomaticValue(valueId, DateTime.Now, true);
            }

            if (originalValueType == typeof(StringSelectionValue))
            {
                return new StringSelectionValue(valueId, DateTime.Now, currentSelection, true, null, null);
            }

            // Every other original type falls back to a 32-bit IntValue carrying the key.
            return new IntValue(valueId, DateTime.Now, currentSelection, true, IntValue.IntType.Int32T);
        }

        protected override bool VerifyIsInputValid()
        {
            // Selections come only from the computed list, so any of them is accepted.
            return true;
        }

        private static IReadOnlyList<SelectionOption<int>> GetAvailableOptions(ValueAndDescriptor valueAndDescriptor, IBoilerConnection connection)
        {
            // A descriptor of any other type throws ArgumentOutOfRangeException before any option
            // is built.
            if (!(valueAndDescriptor.ValueDescriptor is StringSelectionValueDescriptor))
            {
                throw new ArgumentOutOfRangeException(nameof(valueAndDescriptor), $"The parameter edit dialog does not support the type '{valueAndDescriptor.ValueDescriptor.GetType().Name}'");
            }

            // Computed once here and passed to either builder, so the default flags and the
            // current-entry handling agree.
            var defaultValue = GetDefaultOption(valueAndDescriptor);
            var currentOption = GetSelectedOption(valueAndDescriptor);

            // Nxg controllers filter by write permission and currently selectable keys; other
            // controller types use the min/max key range.
            var availableOptions = connection.ConnectionInfo.ControllerType switch
            {
                Common.BoilerControllerType.Nxg => GetAvailableOptions(valueAndDescriptor, currentOption, defaultValue, connection.StatusInfo.CurrentPermission),
                _ => GetAvailableOptionsLegacy(valueAndDescriptor, currentOption, defaultValue)
            };

            // An empty list is only logged; it is still returned to the base class.
            if (availableOptions.Count == 0)
            {
                Logging.Logger.Default().Error($"[StringSelectionParameterEditDialogViewModel.GetAvailableOptions] Not a single option was returned!");
            }

            return availableOptions;
        }

        /// <summary>
        /// Options follow the descriptor's PossibleValues enumeration order and carry localized
        /// labels and icon ids.
        /// </summary>
        private static IReadOnlyList<SelectionOption<int>> GetAvailableOptions(ValueAndDescriptor valueAndDescriptor, int currentOption, int? defaultValue, Communication.Common.Api.Requests.Permission currentPermission)
        {
            if (!(valueAndDescriptor.ValueDescriptor is StringSelectionValueDescriptor valueDescriptor))
            {
                throw new ArgumentOutOfRangeException(nameof(valueAndDescriptor), $"The parameter edit dialog does not support the type '{valueAndDescriptor.ValueDescriptor.GetType().Name}'");
            }

            // Filter for available options based on the user's permission.
            IEnumerable<KeyValuePair<int, StringSelectionOption>> availableOptions = valueDescriptor.PossibleValues.Where(x => x.Value.WritePermission <= currentPermission);

            // For string selection values we can filter not only for the possible, but the currently selectable options.
            if (valueAndDescriptor.Value is StringSelectionValue stringSelectionValue)
            {
                // A null key list means no further restriction, so every permitted option stays
                // offered.
                if (stringSelectionValue.SelectableValueKeys != null)
                {
                    var allowedKeys = stringSelectionValue.SelectableValueKeys;
                    // Example: permitted keys {0,1,2} and selectable keys {1,2,7} leave options 1
                    // and 2.
                    availableOptions = availableOptions.Where(x => allowedKeys.Contains(x.Key));
                }
            }
            else
            {
                Logging.Logger.Default().Warn($"[StringSelectionParameterEditDialogViewModel.GetAvailableOptions] Latest value is of type '{valueAndDescriptor.Value?.GetType().Name}'. Filtering for only selectable values not possible.");
            }

            // Labels are resolved per connection cache key by the language manager taken from the
            // IoC container.
            var languageManager = SimpleIoc.Default.GetInstance<ILanguageManager>();

            var possibleOptions = new List<SelectionOption<int>>();

            var doesCurrentOptionExistInSelectableOptions = false;
            foreach (var (value, option) in availableOptions)
            {
                // Compared against a nullable key, so this is false whenever there is no default.
                var isDefaultOption = defaultValue == value;
                var optionLabel = languageManager.GetString(option.TextId, valueAndDescriptor.ConnectionCacheKey);
                possibleOptions.Add(new SelectionOption<int>(value, optionLabel, isDefaultOption, true, option.IconId));

                if (value == currentOption)
                {
                    doesCurrentOptionExistInSelectableOptions = true;
                }
            }

            // For example, current key 0 with offered options 1 and 2 produces the list 0 (not
            // selectable), 1, 2.
            if (!doesCurrentOptionExistInSelectableOptions)
            {
                // Current selected option IS NOT within the selectable values, add it on top, with state NOT selectable.
                if (valueDescriptor.PossibleValues.TryGetValue(currentOption, out var currentValueOption))
                {
                    var isDefaultOption = defaultValue == currentOption;
                    var currentOptionText = languageManager.GetString(currentValueOption.TextId, valueAndDescriptor.ConnectionCacheKey);
                    var itemToAdd = new SelectionOption<int>(currentOption, currentOptionText, isDefaultOption, false, currentValueOption.IconId);
                    possibleOptions.Insert(0, itemToAdd);
                }
                else
                {
                    // A current key missing from the descriptor is not listed at all; only a
                    // warning is logged.
                    Logging.Logger.Default().Warn($"[StringSelectionParameterEditDialogViewModel.GetAvailableOptions] Current selection not in possible values list.");
                }
            }

            return possibleOptions;
        }

        /// <summary>
        /// The key range starts at the smallest and largest descriptor keys; LINQ Min and Max throw
        /// InvalidOperationException if PossibleValues is empty.
        /// </summary>
        private static IReadOnlyList<SelectionOption<int>> GetAvailableOptionsLegacy(ValueAndDescriptor valueAndDescriptor, int currentOption, int? defaultValue)
        {
            if (!(valueAndDescriptor.ValueDescriptor is StringSelectionValueDescriptor valueDescriptor))
            {
                throw new ArgumentOutOfRangeException(nameof(valueAndDescriptor), $"The parameter edit dialog does not support the type '{valueAndDescriptor.ValueDescriptor.GetType().Name}'");
            }

            var minOption = valueDescriptor.PossibleValues.Select(x => x.Key).Min();
            var maxOption = valueDescriptor.PossibleValues.Select(x => x.Key).Max();

            // Static limits override the key range, and referenced limits, applied after them,
            // override those in turn.
            if (valueAndDescriptor.HasLimits)
            {
                if (valueDescriptor.HasStaticMinValue && valueDescriptor.MinValue.TryGet(out int minValueFromDescriptor))
                {
                    minOption = minValueFromDescriptor;
                }

                if (valueDescriptor.HasStaticMaxValue && valueDescriptor.MaxValue.TryGet(out int maxValueFromDescriptor))
                {
                    maxOption = maxValueFromDescriptor;
                }

                if (valueAndDescriptor.HasReferencedLimits)
                {
                    if (valueAndDescriptor.TryGetReferencedLimits(out var minValueFromConnection, out var maxValueFromConnection))
                    {
                        if (minValueFromConnection != null)
                        {
                            // ConvertToInt throws ArgumentException for value types it does not
                            // handle.
                            minOption = ConvertToInt(minValueFromConnection);
                        }

                        if (maxValueFromConnection != null)
                        {
                            maxOption = ConvertToInt(maxValueFromConnection);
                        }
                    }
                }
            }

            // Checked after all overrides, so a referenced min of 4 against a static max of 3
            // throws.
            if (minOption > maxOption)
            {
                throw new InvalidOperationException("Cannot provide a selection if minimum allowed value is higher than the max allowed value.");
            }

            var languageManager = SimpleIoc.Default.GetInstance<ILanguageManager>();

            var selectableOptions = new List<SelectionOption<int>>();

            var doesCurrentOptionExistInSelectableOptions = false;
            // Walks every integer in the range, so gaps in the keys are skipped with a warning.
            // Keys {0,1,2,5} with static max 3 yield 0, 1, 2 and one warning for 3.
            for (var selectableOption = minOption; selectableOption <= maxOption; selectableOption++)
            {
                if (!valueDescriptor.PossibleValues.TryGetValue(selectableOption, out var optionWithText))
                {
                    Logging.Logger.Default().Warn($"Did not find option for string selection value.");
                    continue;
                }

                var isDefaultOption = defaultValue == selectableOption;
                var optionLabel = languageManager.GetString(optionWithText.TextId, valueAndDescriptor.ConnectionCacheKey);
                // Legacy options carry no icon id.
                selectableOptions.Add(new SelectionOption<int>(selectableOption, optionLabel, isDefaultOption, true, null));

                if (selectableOption == currentOption)
                {
                    doesCurrentOptionExistInSelectableOptions = true;
                }
            }

            // Same current-entry handling as the Nxg builder, also without an icon.
            if (!doesCurrentOptionExistInSelectableOptions)
            {
                // Current selected option is not within the selectable values, add it on top, with state not selectable.
                if (valueDescriptor.PossibleValues.TryGetValue(currentOption, out var currentValueOption))
                {
                    var isDefaultOption = defaultValue == currentOption;
                    var currentOptionText = languageManager.GetString(currentValueOption.TextId, valueAndDescriptor.ConnectionCacheKey);
                    var itemToAdd = new SelectionOption<int>(currentOption, currentOptionText, isDefaultOption, false, null);
                    selectableOptions.Insert(0, itemToAdd);
                }
                else
                {
                    Logging.Logger.Default().Warn($"[StringSelectionParameterEditDialogViewModel.GetAvailableOptionsLegacy] Current selection not in possible values list.");
                }
            }

            return selectableOptions;
        }

        /// <summary>
        /// Returns the key of the current value; ConvertToInt throws when the value is not an
        /// IntValue, BooleanValue or StringSelectionValue.
        /// </summary>
        private static int GetSelectedOption(ValueAndDescriptor valueAndDescriptor)
        {
            var valueDescriptor = valueAndDescriptor.ValueDescriptor;
            var value = valueAndDescriptor.Value;

            if (!(valueDescriptor is StringSelectionValueDescriptor))
            {
                throw new ArgumentOutOfRangeException(nameof(valueAndDescriptor), $"The parameter edit dialog does currently support the type '{valueAndDescriptor.ValueDescriptor.GetType().Name}'");
            }

            return ConvertToInt(value);
        }

        private static int? GetDefaultOption(ValueAndDescriptor valueAndDescriptor)
        {
            var valueDescriptor = valueAndDescriptor.ValueDescriptor;
            var value = valueAndDescriptor.Value;

            if (!(valueDescriptor is StringSelectionValueDescriptor stringSelectionValueDescriptor))
            {
                throw new ArgumentOutOfRangeException(nameof(valueAndDescriptor), $"The parameter edit dialog does currently support the type '{valueAndDescriptor.ValueDescriptor.GetType().Name}'");
            }

            //  Check if instance itself is defining a default value.
            if (value is StringSelectionValue stringSelectionValueInstance && stringSelectionValueInstance.DefaultValue != null)
            {
                return stringSelectionValueInstance.DefaultValue;
            }

            // Otherwise check if value descriptor define default value.
            return !valueDescriptor.HasDefaultValue ? (int?)null : stringSelectionValueDescriptor.DefaultValue;
        }

        /// <summary>
        /// IntValue is cast to int. BooleanValue maps to 1 or 0, matching the key 1 that
        /// GetNewValue treats as true. StringSelectionValue gives its key.
        /// </summary>
        private static int ConvertToInt(IValue value)
        {
            if (value is IntValue intValue)
            {
                return (int)intValue.Value;
            }

            if (value is BooleanValue booleanValue)
            {
                return booleanValue.Value ? 1 : 0;
            }

            if (value is StringSelectionValue stringSelectionValue)
            {
                return stringSelectionValue.Value;
            }

            throw new ArgumentException($"Cannot extract selected value. Type '{value.GetType().Name}' is not supported.");
        }
    }
}
