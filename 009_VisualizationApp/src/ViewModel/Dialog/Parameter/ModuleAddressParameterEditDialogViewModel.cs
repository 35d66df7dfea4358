using System;
using System.ComponentModel;
using Communication.Connection;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Descriptor;
using System.Diagnostics.CodeAnalysis;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Utils;
using Communication.Common.Caching;
using Logging;

namespace Visualization.App.ViewModel.Dialog.Parameter
{
    /// <summary>
    ///     The ViewModel implementation for a parameter edit dialog of module address configuration values.
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    internal class ModuleAddressParameterEditDialogViewModel : AbstractParameterEditDialogViewModel, IDataErrorInfo
    {
        /// <summary>
        /// This is null when the descriptor has no default, and FormattedDefaultValue and
        /// SetDefaultValue both check for that.
        /// </summary>
        private readonly ModuleConfigurationValue _DefaultValue;
        private readonly ModuleConfigurationValueDescriptor _ValueDescriptor;
        private readonly ConnectionCacheKey _CacheKey;

        private int _ModuleValue;
        private int _AddressValue;
        /// <summary>
        ///     Initializes a new instance of the <see cref="ModuleAddressParameterEditDialogViewModel" /> class.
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
        public ModuleAddressParameterEditDialogViewModel(
            [NotNull] IBoilerConnection connection,
            ValueAndDescriptor valueAndDescriptor,
            bool doUseForcingRequest)
            : base(connection, valueAndDescriptor, doUseForcingRequest)
        {
            // The descriptor is checked before the value, so a wrong descriptor is reported even
            // if the value is also wrong.
            if (!(valueAndDescriptor.ValueDescriptor is ModuleConfigurationValueDescriptor castedValueDescriptor))
            {
                throw new InvalidOperationException($"Cannot create a module address configuration parameter dialog for another descriptor type.");
            }
            this._ValueDescriptor = castedValueDescriptor;
            this._CacheKey = valueAndDescriptor.ConnectionCacheKey;
            _DefaultValue = castedValueDescriptor.HasDefaultValue ? castedValueDescriptor.DefaultValue : null;

            if (!(valueAndDescriptor.Value is ModuleConfigurationValue castedModuleConfigurationValue))
            {
                throw new InvalidOperationException($"Cannot create a module address configuration parameter dialog for another value type.");
            }

            // Module and address are set before the limits exist, so the first validation can only
            // run after construction.
            ModuleValue = castedModuleConfigurationValue.Value.Item1;
            AddressValue = castedModuleConfigurationValue.Value.Item2;
            // The limits are computed once here. Referenced limits that change later do not reach
            // an open dialog.
            GetMinAndMaxValues(valueAndDescriptor, castedValueDescriptor,
                               out int moduleMin, out int moduleMax, out int addressMin, out int addressMax);
            ModuleMinValue = moduleMin;
            ModuleMaxValue = moduleMax;
            AddressMinValue = addressMin;
            AddressMaxValue = addressMax;
        }

        /// <summary>
        ///     Gets or sets the module value.
        /// </summary>
        public int ModuleValue
        {
            get => _ModuleValue;
            set
            {
                if (_ModuleValue == value)
                {
                    return;
                }

                _ModuleValue = value;
                RaisePropertyChanged(nameof(ModuleValue));
            }
        }
        /// <summary>
        ///     Gets or sets the address value.
        /// </summary>
        public int AddressValue
        {
            get => _AddressValue;
            set
            {
                if (_AddressValue == value)
                {
                    return;
                }

                _AddressValue = value;
                RaisePropertyChanged(nameof(AddressValue));
            }
        }

        /// <summary>
        /// Gets the minimum value of <see cref="ModuleValue"/>.
        /// </summary>
        public int ModuleMinValue
        {
            get;
        }
        /// <summary>
        /// Gets the maximum value of <see cref="ModuleValue"/>.
        /// </summary>
        public int ModuleMaxValue
        {
            get;
        }

        /// <summary>
        /// Gets the minimum value of <see cref="AddressValue"/>.
        /// </summary>
        public int AddressMinValue
        {
            get;
        }
        /// <summary>
        /// Gets the maximum value of <see cref="AddressValue"/>.
        /// </summary>
        public int AddressMaxValue
        {
            get;
        }

        /// <summary>
        /// Gets the current value.
        /// </summary>
        public string FormattedCurrentValue => ValueConversionUtil.ToString(ValueAndDescriptor, ConverterCulture);

        /// <summary>
        /// Gets the default value.
        /// </summary>
        public string FormattedDefaultValue
        {
            get
            {
                if (!(_DefaultValue is null))
                {
                    var valueAndDescriptor = new ValueAndDescriptor(_ValueDescriptor, this._CacheKey, _DefaultValue);
                    return ValueConversionUtil.ToString(valueAndDescriptor, ConverterCulture);
                }

                // With no default, an empty string is shown instead of a formatted value.
                return String.Empty;
            }
        }

        /// <summary>
        /// Gets the formatted module value range.
        /// </summary>
        public string FormattedModuleValueRange
        {
            get
            {
                // For example, limits 1 and 16 display as "(1 – 16)", with an en dash.
                return $"({ModuleMinValue} – {ModuleMaxValue})";
            }
        }

        /// <summary>
        /// Gets the formatted address value range.
        /// </summary>
        public string FormattedAddressValueRange
        {
            get
            {
                return $"({AddressMinValue} – {AddressMaxValue})";
            }
        }

        /// <inheritdoc />
        protected override void SetDefaultValue()
        {
            // Both flags are checked, because the descriptor may report a default while the stored
            // copy is null.
            if (!HasDefaultValue || _DefaultValue is null)
            {
                Logger.Warn($"Tried to set default value, although the value does not have a default value!");
                return;
            }

            ModuleValue = _DefaultValue.Value.Item1;
            AddressValue = _DefaultValue.Value.Item2;
        }

        /// <inheritdoc />
        protected override IValue GetNewValue(
            Type originalValueType,
            string valueId)
        {
            // Only module and address are sent. The original value type is ignored because this
            // dialog handles a single value type.
            return new ModuleConfigurationValue(
                valueId,
                DateTime.Now,
                ModuleValue,
                AddressValue,
                isEditable: true);
        }

        /// <inheritdoc />
        protected override bool VerifyIsInputValid()
        {
            // Both parts are validated even if the first fails. Each call overwrites IsInputValid,
            // so validation order matters.
            var moduleValid = String.IsNullOrEmpty(Validate(nameof(ModuleValue)));
            var addressValid = String.IsNullOrEmpty(Validate(nameof(AddressValue)));

            // The combined result is returned, because IsInputValid only reflects the last
            // property validated.
            return moduleValid && addressValid;
        }

        /// <summary>
        /// Gets the minimum and maximum values for the current module address configuration values.
        /// </summary>
        /// <param name="valueAndDescriptor">The value and descriptor (only used to extract limits).</param>
        /// <param name="castedValueDescriptor">The casted value descriptor (used for static limits).</param>
        /// <param name="moduleMin">The module minimum.</param>
        /// <param name="moduleMax">The module maximum.</param>
        /// <param name="addressMin">The address minimum.</param>
        /// <param name="addressMax">The address maximum.</param>
        private static void GetMinAndMaxValues(
            ValueAndDescriptor valueAndDescriptor,
            ModuleConfigurationValueDescriptor castedValueDescriptor,
            out int moduleMin,
            out int moduleMax,
            out int addressMin,
            out int addressMax)
        {
            // Int32.MinValue marks a bound as not found. A real limit equal to Int32.MinValue
            // would therefore be taken as missing.
            moduleMin = Int32.MinValue;
            moduleMax = Int32.MinValue;

            addressMin = Int32.MinValue;
            addressMax = Int32.MinValue;

            if (castedValueDescriptor.HasStaticMinValue &&
                castedValueDescriptor.MinValue.TryGet(out ModuleConfigurationValue minValue))
            {
                moduleMin = minValue.Value.Item1;
                addressMin = minValue.Value.Item2;
            }

            if (castedValueDescriptor.HasStaticMaxValue &&
                castedValueDescriptor.MaxValue.TryGet(out ModuleConfigurationValue maxValue))
            {
                moduleMax = maxValue.Value.Item1;
                addressMax = maxValue.Value.Item2;
            }

            // Referenced limits are applied after the static ones, so they override the static
            // ones for each bound they supply.
            if (valueAndDescriptor.HasReferencedLimits &&
                valueAndDescriptor.TryGetReferencedLimits(out var referencedMin, out var referencedMax))
            {
                // A referenced bound of another value type is ignored, and the static or missing
                // value stays.
                if (referencedMin is ModuleConfigurationValue minModConfVal)
                {
                    moduleMin = minModConfVal.Value.Item1;
                    addressMin = minModConfVal.Value.Item2;
                }

                if (referencedMax is ModuleConfigurationValue maxModConfVal)
                {
                    moduleMax = maxModConfVal.Value.Item1;
                    addressMax = maxModConfVal.Value.Item2;
                }
            }

            // If either module bound is missing, both fall back to 0–100, so a known bound is
            // discarded too.
            if (moduleMin == Int32.MinValue || moduleMax == Int32.MinValue)
            {
                Logging.Logger.Default().Warn($"Could not fetch the minimum and/or maximum value for the module part of a module address configuration.");
                moduleMin = 0;
                moduleMax = 100;
            }

            // An inverted range such as 50–10 would reject every input, so it also falls back to
            // 0–100.
            if (moduleMin > moduleMax)
            {
                Logging.Logger.Default().Warn($"Received invalid minimum/maximum value combination for the module part of a module address configuration.");
                moduleMin = 0;
                moduleMax = 100;
            }

            // The address bounds fall back on their own, independent of the module bounds.
            if (addressMin == Int32.MinValue || addressMax == Int32.MinValue)
            {
                Logging.Logger.Default().Warn($"Could not fetch the minimum and/or maximum value for the address part of a module address configuration.");
                addressMin = 0;
                addressMax = 100;
            }

            if (addressMin > addressMax)
            {
                Logging.Logger.Default().Warn($"Received invalid minimum/maximum value combination for the address part of a module address configuration.");
                addressMin = 0;
                addressMax = 100;
            }
        }

        /// <summary>
        /// Gets an error message indicating what is wrong with this object.
        /// </summary>
        /// <value>
        /// The error.
        /// </value>
        public string Error => null;

        /// <summary>
        /// Gets the error message for the property with the given name.
        /// </summary>
        /// <param name="columnName">The propertyname.</param>
        /// <returns>
        /// The validation error message for the given property.
        /// </returns>
        public string this[string columnName] => Validate(columnName);

        /// <summary>
        /// Validates the specified property.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <returns>
        /// The validation error if there is one for the given property or <see cref="String.Empty"/> otherwise.
        /// </returns>
        private string Validate(string propertyName)
        {
            // Unknown property names return an empty string and set IsInputValid to true.
            string result = String.Empty;
            bool inputValid = true;
            switch (propertyName)
            {
                case nameof(ModuleValue):
                    // Both bounds are inclusive, so a value equal to the minimum or the maximum is
                    // accepted.
                    if (!(ModuleValue <= ModuleMaxValue && ModuleValue >= ModuleMinValue))
                    {
                        inputValid = false;
                        result = ViewLocalizationManager.Instance.VALIDATION_NUMBER_BOUNDARY_ERROR;
                    }
                    break;
                case nameof(AddressValue):
                    if (!(AddressValue <= AddressMaxValue && AddressValue >= AddressMinValue))
                    {
                        inputValid = false;
                        result = ViewLocalizationManager.Instance.VALIDATION_NUMBER_BOUNDARY_ERROR;
                    }
                    break;
            }

            // Each call overwrites the shared flag with the result for this property alone, so a
            // valid address entry can clear an earlier module error.
            IsInputValid = inputValid;
            return result;
        }
    }
}
