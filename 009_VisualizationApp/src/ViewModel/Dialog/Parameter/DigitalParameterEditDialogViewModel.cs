using System;
using Communication.Connection;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Descriptor;
using System.Diagnostics.CodeAnalysis;
using Logging;

namespace Visualization.App.ViewModel.Dialog.Parameter
{
    /// <summary>
    ///     The ViewModel implementation for a parameter edit dialog of digital values.
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    internal class DigitalParameterEditDialogViewModel : AbstractParameterEditDialogViewModel
    {
        /// <summary>
        /// Backing field for the on/off state shown in the dialog.
        /// </summary>
        private bool _IsEnabled;

        /// <summary>
        ///     Initializes a new instance of the <see cref="DigitalParameterEditDialogViewModel" /> class.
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
        public DigitalParameterEditDialogViewModel(
            [NotNull] IBoilerConnection connection,
            ValueAndDescriptor valueAndDescriptor,
            bool doUseForcingRequest)
            : base(connection, valueAndDescriptor, doUseForcingRequest)
        {
            var valueDescriptor = valueAndDescriptor.ValueDescriptor;
            // The default is read before the current value, but neither depends on the other.
            DefaultValue = GetDefaultValue(valueDescriptor);
            // Assigning through the property raises PropertyChanged only if the current value is
            // true, because the field starts as false.
            IsEnabled = GetCurrentValue(valueAndDescriptor);
        }

        /// <summary>
        ///     Gets or sets a value indicating whether this <see cref="DigitalParameterEditDialogViewModel" /> is enabled.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is enabled; otherwise, <c>false</c>.
        /// </value>
        public bool IsEnabled
        {
            get => _IsEnabled;
            set
            {
                if (_IsEnabled == value)
                {
                    return;
                }

                _IsEnabled = value;
                RaisePropertyChanged(nameof(IsEnabled));
            }
        }

        /// <summary>
        /// Gets the default value.
        /// </summary>
        /// <value>
        /// The default value.
        /// </value>
        public bool DefaultValue
        {
            get;
        }

        /// <inheritdoc />
        protected override void SetDefaultValue()
        {
            if (!HasDefaultValue)
            {
                Logger.Warn($"Tried to set default value, although the value does not have a default value!");
                return;
            }

            // When there is no default, DefaultValue is the placeholder false, and the guard above
            // keeps it from being applied.
            IsEnabled = DefaultValue;
        }

        /// <inheritdoc />
        protected override IValue GetNewValue(
            Type originalValueType,
            string valueId)
        {
            // The original value type picks the output type, so the same dialog writes back int,
            // manual-operation, boolean or digital values unchanged in kind.
            if (originalValueType == typeof(IntValue))
            {
                return new IntValue(valueId, DateTime.Now, IsEnabled ? 1 : default, true, IntValue.IntType.Int32T);
            }

            if (originalValueType == typeof(ManualOperationValue))
            {
                return new ManualOperationValue(valueId, DateTime.Now, IsEnabled, true);
            }

            if (originalValueType == typeof(BooleanValue))
            {
                return new BooleanValue(valueId, DateTime.Now, IsEnabled, true);
            }

            // In automatic mode the on/off state is not sent, because CreateAutomaticValue takes
            // none.
            if (HasValueMode)
            {
                return ValueMode == ValueMode.Automatic
                    ? DigitalValue.CreateAutomaticValue(valueId, DateTime.Now, isEditable: true)
                    : DigitalValue.CreateManualValue(valueId, DateTime.Now, IsEnabled, isEditable: true);
            }

            // Without a value mode, the value is sent with the default ValueMode.
            return new DigitalValue(valueId, DateTime.Now, IsEnabled, default(ValueMode), isEditable: true);
        }

        /// <inheritdoc />
        protected override bool VerifyIsInputValid()
        {
            // An on/off switch cannot be out of range, so input is always valid.
            return true;
        }

        /// <summary>
        /// Gets the default value from the given <see cref="IValueDescriptor"/>.
        /// </summary>
        /// <param name="valueDescriptor">The value descriptor.</param>
        /// <returns>
        /// The default value if one was defined or <see langword="false"/>, if not.
        /// </returns>
        /// <exception cref="InvalidOperationException">Failed to extract default value for digital parameter dialog. Descriptor type is {valueDescriptor.GetType().Name}</exception>
        private static bool GetDefaultValue(in IValueDescriptor valueDescriptor)
        {
            // The placeholder false keeps DefaultValue defined. SetDefaultValue checks
            // HasDefaultValue, so the placeholder is never applied.
            if (!valueDescriptor.HasDefaultValue)
            {
                // In this case it doesn't matter whether it's set to true or false, as there is no default value
                return false;
            }

            // ManualOperationValueDescriptor is tested first, so it wins if it also derives from
            // one of the later descriptor types.
            switch (valueDescriptor)
            {
                case ManualOperationValueDescriptor manualOperationValueDescriptor:
                    return manualOperationValueDescriptor.DefaultValue;
                case BooleanValueDescriptor booleanValueDescriptor:
                    return booleanValueDescriptor.DefaultValue;
                case IntValueDescriptor intValueDescriptor:
                    // Any nonzero integer default counts as true. For example, 2 gives true and 0
                    // gives false.
                    return Convert.ToBoolean(intValueDescriptor.DefaultValue);
                case DigitalValueDescriptor digitalValueDescriptor:
                    // Only the on/off part of the digital default is used; its mode part is
                    // ignored here.
                    return digitalValueDescriptor.DefaultValue.Item1;
            }

            // An unknown descriptor type that does have a default ends construction with this
            // exception.
            throw new InvalidOperationException($"Failed to extract default value for digital parameter dialog. Descriptor type is {valueDescriptor.GetType().Name}");
        }

        /// <summary>
        /// Gets the current value from the given <see cref="IValue"/>.
        /// </summary>
        /// <param name="valueAndDescriptor">The value and descriptor.</param>
        /// <returns>
        /// The current value if it could be extracted or <see langword="false"/>, if not.
        /// </returns>
        private static bool GetCurrentValue(in ValueAndDescriptor valueAndDescriptor)
        {
            var value = valueAndDescriptor.Value;

            // A null or unmapped value is logged and shown as off instead of failing the dialog.
            if (value == null)
            {
                Logging.Logger.Default().Warn($"[{nameof(DigitalParameterEditDialogViewModel)}] Value was null.");
                return default;
            }

            switch (value)
            {
                case BooleanValue booleanValue:
                    return booleanValue.Value;
                case DigitalValue digitalValue:
                    return digitalValue.Value.Item1;
                case IntValue intValue:
                    // As with the default, any nonzero integer reads as on.
                    return Convert.ToBoolean(intValue.Value);
                case ManualOperationValue manualOperationValue:
                    return manualOperationValue.Value;
                default:
                    Logging.Logger.Default().Warn($"[{nameof(DigitalParameterEditDialogViewModel)}] Value of type {value.GetType().Name}. Mapping not implemented.");
                    return default;
            }
        }
    }
}
