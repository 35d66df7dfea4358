using System;
using System.Collections.Generic;
using Communication.Connection;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Descriptor;
using Visualization.App.Model.Common.Localization;
using System.Diagnostics.CodeAnalysis;
using Visualization.App.Utils;

namespace Visualization.App.ViewModel.Dialog.Parameter
{
    /// <summary>
    ///     The ViewModel implementation for a parameter edit dialog of the type <see cref="bool" />.
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    internal class BooleanParameterEditDialogViewModel : AbstractSelectionParameterDialogViewModel<bool>
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="BooleanParameterEditDialogViewModel" /> class.
        /// </summary>
        /// <param name="connection">The boiler connection.</param>
        /// <param name="valueAndDescriptor">The value and descriptor.</param>
        /// <param name="doUseForcingRequest">
        ///     if set to <c>true</c> then the value is intended to be edited by a forcing request,
        ///     if set to <c>false</c> then the normal editing is used.
        /// </param>
        /// <exception cref="InvalidParameterTypeError">
        ///     Value is <see langword="null" />.
        ///     or
        ///     Incorrect parameter edit dialog for <paramref name="valueAndDescriptor" /> used.
        /// </exception>
        public BooleanParameterEditDialogViewModel(
            [NotNull] IBoilerConnection connection,
            ValueAndDescriptor valueAndDescriptor,
            bool doUseForcingRequest)
            : base(connection, valueAndDescriptor, doUseForcingRequest, GetAvailableOptions(valueAndDescriptor), GetSelectedOption(valueAndDescriptor))
        {
        }

        /// <inheritdoc />
        protected override IValue GetNewValue(
            Type originalValueType,
            string valueId)
        {
            // SelectedOption is null when the current value matched no option, and reading Key
            // would then throw.
            bool editedValue = SelectedOption.Key;
            // Integer-backed boolean parameters are written back as an IntValue, so the device
            // keeps its original value type.
            if (originalValueType == typeof(IntValue))
            {
                // True becomes 1 and false becomes default, which is 0, tagged as a boolean
                // integer.
                return new IntValue(
                    valueId,
                    DateTime.Now,
                    editedValue ? 1 : default,
                    true,
                    IntValue.IntType.Int32T);
            }

            return new BooleanValue(
                valueId,
                DateTime.Now,
                editedValue,
                true);
        }

        /// <inheritdoc />
        protected override bool VerifyIsInputValid()
        {
            // Any choice from the fixed yes/no list is in range, so there is nothing to check.
            return true;
        }

        /// <summary>
        ///     Gets the available options from the value and descriptor combination.
        /// </summary>
        /// <param name="valueAndDescriptor">The value and descriptor.</param>
        /// <returns>The available selection options</returns>
        /// <exception cref="ArgumentOutOfRangeException">The parameter edit dialog does not support the type '{descriptor.GetType().Name}'</exception>
        private static IReadOnlyList<SelectionOption<bool>> GetAvailableOptions(ValueAndDescriptor valueAndDescriptor)
        {
            // This check runs before the base constructor, because it is called from the base()
            // argument list, so a wrong descriptor fails before any base setup.
            if (!(valueAndDescriptor.ValueDescriptor is BooleanValueDescriptor))
            {
                throw new ArgumentOutOfRangeException(nameof(valueAndDescriptor), $"The parameter edit dialog does not support the type '{valueAndDescriptor.ValueDescriptor.GetType().Name}'");
            }

            bool? defaultOption = GetDefaultOption(valueAndDescriptor);

            // With a default present, exactly one of the two options is flagged as default: the
            // one whose key equals the descriptor default.
            if (defaultOption.HasValue)
            {
                return new List<SelectionOption<bool>>(2)
                {
                    new SelectionOption<bool>(false, GetLocalizedStringForValue(false), !defaultOption.Value, true),
                    new SelectionOption<bool>(true, GetLocalizedStringForValue(true), defaultOption.Value, true)
                };
            }

            // Without a default, neither option is flagged, so the base DefaultValue stays null.
            return new List<SelectionOption<bool>>(2)
            {
                new SelectionOption<bool>(false, GetLocalizedStringForValue(false), false, true),
                new SelectionOption<bool>(true, GetLocalizedStringForValue(true), false, true)
            };
        }

        /// <summary>
        ///     Gets the selected option that resembles the current value.
        /// </summary>
        /// <param name="valueAndDescriptor">
        ///     The value and descriptor.
        /// </param>
        /// <returns>
        /// The selected option
        /// </returns>
        /// <exception cref="ArgumentOutOfRangeException">The parameter edit dialog does currently support the type '{descriptor.GetType().Name}'</exception>
        /// <exception cref="ArgumentException">The value cannot be edited to type boolean! Value type: {valueAndDescriptor.Value?.GetType().Name}</exception>
        private static bool GetSelectedOption(ValueAndDescriptor valueAndDescriptor)
        {
            if (!(valueAndDescriptor.ValueDescriptor is BooleanValueDescriptor))
            {
                throw new ArgumentOutOfRangeException(nameof(valueAndDescriptor), $"The parameter edit dialog does currently support the type '{valueAndDescriptor.ValueDescriptor.GetType().Name}'");
            }

            var value = valueAndDescriptor.Value;
            // The conversion is left to ValueConversionUtil; a value it cannot turn into a bool,
            // including null, ends construction with an ArgumentException.
            if (!ValueConversionUtil.TryConvertToBooleanValue(value, out bool boolean))
            {
                throw new ArgumentException($"The value cannot be edited to type boolean! Value type: {valueAndDescriptor.Value?.GetType().Name}", nameof(valueAndDescriptor));
            }

            return boolean;
        }

        /// <summary>
        /// Gets the default option from the value and descriptor combination.
        /// </summary>
        /// <param name="valueAndDescriptor">
        ///     The value and descriptor.
        /// </param>
        /// <returns>
        /// The selected default as an option
        /// </returns>
        /// <exception cref="ArgumentOutOfRangeException">The parameter edit dialog does currently support the type '{descriptor.GetType().Name}'</exception>
        private static bool? GetDefaultOption(ValueAndDescriptor valueAndDescriptor)
        {
            var valueDescriptor = valueAndDescriptor.ValueDescriptor;
            if (!(valueDescriptor is BooleanValueDescriptor castedValueDescriptor))
            {
                throw new ArgumentOutOfRangeException(nameof(valueAndDescriptor), $"The parameter edit dialog does currently support the type '{valueAndDescriptor.ValueDescriptor.GetType().Name}'");
            }

            // HasDefaultValue is read from the descriptor before casting its value, so descriptors
            // without a default yield null rather than a stored placeholder.
            if (!valueDescriptor.HasDefaultValue)
            {
                return null;
            }

            return castedValueDescriptor.DefaultValue;
        }

        /// <summary>
        ///     Gets the localized string for value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>
        /// The name of the value.
        /// </returns>
        private static string GetLocalizedStringForValue(in bool value)
        {
            var localizationManager = ViewLocalizationManager.Instance;

            // Option labels come from the current view localization, so they are fixed when the
            // dialog is built.
            return value ? localizationManager.TXT_YES : localizationManager.TXT_NO;
        }
    }
}
