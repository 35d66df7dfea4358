/*
 * Backs a dialog for editing one numeric parameter (integer, float, analog output or manual float
 * value) and turns the edit into a new value object. The constructor works out every range once:
 * the general limits used by the slider, a manual-input range that Developer permission can widen
 * to the whole data type, and optional reference limits taken from a limited float value.
 * EditableValue and SliderEditableValue update each other through their backing fields, and each
 * one is clamped to its own range. Every change of EditableValue recomputes the difference to the
 * value read when the dialog opened. Validation checks EditableValue against the manual-input
 * range, and GetNewValue converts it back into the original value type.
 */
namespace Visualization.App.ViewModel.Dialog.Parameter
{
    using System;
       using Communication.Common.Values;
       using Communication.Common.Values.Concrete;
       using Communication.Common.Values.Descriptor;
       using Communication.Connection;
       using Visualization.App.Model.Common.Localization;
       using Visualization.App.Utils;

    /// <summary>
    /// Also implements IDataErrorInfo so WPF bindings can ask for per-property validation through
    /// the indexer. ValueAndDescriptor, ValueMode, IsInputValid, HasDefaultValue, Logger,
    /// ConverterCulture and RaisePropertyChanged are inherited, not declared here.
    /// </summary>
    internal class NumericParameterEditDialogViewModel : AbstractParameterEditDialogViewModel, System.ComponentModel.IDataErrorInfo
    {
        /// <summary>
        /// Absolute tolerance for every double comparison in this class, e.g. 2.00000005 and 2.0
        /// count as equal. For magnitudes like Int32.MaxValue it amounts to an exact match.
        /// </summary>
        private const double FLOATING_POINT_COMPARISON_TOLERANCE = 0.0000001;
        /// <summary>
        /// Step width used when the descriptor gives none, or gives a step below the tolerance.
        /// </summary>
        private const int DEFAULT_STEP_WIDTH = 1;
        /// <summary>
        /// Raw typed value. Unlike the slider copy, it may lie outside MinValue..MaxValue.
        /// </summary>
        private double _BackingFieldEditableValue;
        /// <summary>
        /// Slider position. Writes through EditableValue clamp it to MinValue..MaxValue; writes
        /// through SliderEditableValue clamp it to the reference range when one exists.
        /// </summary>
        private double _BackingFieldSliderEditableValue;
        private double _BackingFieldValueDifference;

        public NumericParameterEditDialogViewModel(IBoilerConnection connection, ValueAndDescriptor valueAndDescriptor, bool doUseForcingRequest)
            : base(connection, valueAndDescriptor, doUseForcingRequest)
        {
            // Computes every range in one pass. GetMinAndMaxValue throws when limits are declared
            // but cannot be resolved, so construction fails in that case.
            ValueRangePropertyValues valueRangePropertyValues = GetInputRangePropertyValues(connection, valueAndDescriptor);
            this.ManualInputMinValue = valueRangePropertyValues.ManualInputMinValue;
            this.ManualInputMaxValue = valueRangePropertyValues.ManualInputMaxValue;
            this.MinValue = valueRangePropertyValues.MinValue;
            this.MaxValue = valueRangePropertyValues.MaxValue;
            this.HasMinMaxRefValue = valueRangePropertyValues.HasMinMaxRefValue;
            this.MinRefValue = valueRangePropertyValues.MinRefValue;
            this.MaxRefValue = valueRangePropertyValues.MaxRefValue;
            this.IsExtendedManualInputAllowed = valueRangePropertyValues.IsExtendedInputAllowed;
            this.ExtendedManualInputHint = valueRangePropertyValues.ExtendedManualInputHint;

            this.UnitString = ValueConversionUtil.ToUnitString(this.ValueAndDescriptor);

            IValue currentValue = valueAndDescriptor.Value;
            // Throws ArgumentOutOfRangeException when the value has no numeric form.
            this.CurrentValue = GetValueAsDouble(currentValue);
            // Must come after the range and CurrentValue assignments above, because the setter
            // clamps the slider copy to MinValue..MaxValue and computes ValueDifference from
            // CurrentValue.
            this.EditableValue = this.CurrentValue;

            IValueDescriptor valueDescriptor = valueAndDescriptor.ValueDescriptor;
            // NaN when the descriptor declares no default.
            this.DefaultValue = GetDefaultValue(valueDescriptor);

            this.Decimals = GetValueDecimals(this.ValueAndDescriptor);
            this.StepWidth = GetValueStepWidth(this.ValueAndDescriptor);

            // EditableValue already equals CurrentValue here, so this normally finds the
            // difference unchanged and raises no notification.
            this.ValueDifference = 0.0;
        }

        /// <summary>
        /// True when the manual range is the data type's range rather than the configured limits.
        /// ExtendedManualInputHint then holds the localized text naming that type.
        /// </summary>
        public bool IsExtendedManualInputAllowed { get; }

        public string ExtendedManualInputHint { get; }

        /// <summary>
        /// Setting it raises a change notification, moves the slider to the value clamped to
        /// MinValue..MaxValue and recomputes ValueDifference. Example: with range 0..100 and a
        /// current value of 40, typing 150 stores 150, puts the slider at 100 and makes the
        /// difference +110.
        /// </summary>
        public double EditableValue
        {
            get => _BackingFieldEditableValue;

            set
            {
                // Changes within the tolerance are ignored. This also ends the round trip when
                // SliderEditableValue pushes its value back here.
                if (Math.Abs(_BackingFieldEditableValue - value) < FLOATING_POINT_COMPARISON_TOLERANCE)
                {
                    return;
                }

                _BackingFieldEditableValue = value;
                RaisePropertyChanged(nameof(this.EditableValue));

                double sliderValue = value;

                if (sliderValue < this.MinValue)
                {
                    sliderValue = this.MinValue;
                }

                if (sliderValue > this.MaxValue)
                {
                    sliderValue = this.MaxValue;
                }

                // Writes the slider backing field directly rather than through
                // SliderEditableValue, so the two setters do not keep calling each other.
                if (Math.Abs(_BackingFieldSliderEditableValue - sliderValue) >= FLOATING_POINT_COMPARISON_TOLERANCE)
                {
                    _BackingFieldSliderEditableValue = sliderValue;
                    RaisePropertyChanged(nameof(this.SliderEditableValue));
                }

                this.ValueDifference = _BackingFieldEditableValue - this.CurrentValue;
            }
        }

        public double MinValue { get; }

        public double MaxValue { get; }

        public double MinRefValue { get; }

        public double MaxRefValue { get; }

        /// <summary>
        /// Set only for LimitedFloatValue. When true, the slider uses MinRefValue..MaxRefValue
        /// instead of MinValue..MaxValue.
        /// </summary>
        public bool HasMinMaxRefValue { get; }

        /// <summary>
        /// Limits that hit a type extreme or infinity show as a name. Any other value shows in N
        /// format with Decimals digits in ConverterCulture, followed by the unit. All the other
        /// formatted properties follow the same pattern.
        /// </summary>
        public string FormattedMinValueString => this.TryGetSpecialFormattedValueString(this.MinValue, out string specialFormattedMinValueString)
            ? specialFormattedMinValueString
            : $"{this.MinValue.ToString($"N{this.Decimals}", this.ConverterCulture)} {this.UnitString}";

        public string FormattedMaxValueString => this.TryGetSpecialFormattedValueString(this.MaxValue, out string specialFormattedMaxValueString)
            ? specialFormattedMaxValueString
            : $"{this.MaxValue.ToString($"N{this.Decimals}", this.ConverterCulture)} {this.UnitString}";

        public string FormattedMinRefValueString => this.TryGetSpecialFormattedValueString(this.MinRefValue, out string specialFormattedMinRefValueString)
            ? specialFormattedMinRefValueString
            : $"{this.MinRefValue.ToString($"N{this.Decimals}", this.ConverterCulture)} {this.UnitString}";

        public string FormattedMaxRefValueString => this.TryGetSpecialFormattedValueString(this.MaxRefValue, out string specialFormattedMaxRefValueString)
            ? specialFormattedMaxRefValueString
            : $"{this.MaxRefValue.ToString($"N{this.Decimals}", this.ConverterCulture)} {this.UnitString}";

        /// <summary>
        /// Clamps the incoming slider position to the reference range when one exists, otherwise to
        /// MinValue..MaxValue, then forwards the clamped value to EditableValue. Example: with
        /// reference range 10..90, dragging to 95 stores 90 and sets EditableValue to 90.
        /// </summary>
        public double SliderEditableValue
        {
            get => _BackingFieldSliderEditableValue;

            set
            {
                if (this.HasMinMaxRefValue)
                {
                    if (value < this.MinRefValue)
                    {
                        value = this.MinRefValue;
                    }

                    if (value > this.MaxRefValue)
                    {
                        value = this.MaxRefValue;
                    }
                }
                else
                {
                    if (value < this.MinValue)
                    {
                        value = this.MinValue;
                    }

                    if (value > this.MaxValue)
                    {
                        value = this.MaxValue;
                    }
                }

                if (Math.Abs(_BackingFieldSliderEditableValue - value) < FLOATING_POINT_COMPARISON_TOLERANCE)
                {
                    return;
                }

                _BackingFieldSliderEditableValue = value;
                RaisePropertyChanged(nameof(this.SliderEditableValue));
                // EditableValue then clamps again to MinValue..MaxValue. That check finds the
                // slider already at this value unless the reference range reaches past the general
                // limits.
                this.EditableValue = value;
            }
        }

        /// <summary>
        /// Bounds that Validate checks. They can be wider than MinValue..MaxValue (the developer
        /// type range) or narrower (the reference range for non-developers).
        /// </summary>
        public double ManualInputMinValue { get; }

        public double ManualInputMaxValue { get; }

        public string UnitString { get; }

        /// <summary>
        /// Digits used by every formatted string and by the rounding in GetNewValue's FloatValue
        /// branch.
        /// </summary>
        public int Decimals { get; }

        public float StepWidth { get; }

        public double DefaultValue { get; }

        /// <summary>
        /// A NaN default passes the special-value checks, because every comparison with NaN is
        /// false. It is then printed with the culture's NaN symbol.
        /// </summary>
        public string FormattedDefaultValueString => this.TryGetSpecialFormattedValueString(this.DefaultValue, out string specialFormattedDefaultValueString)
            ? specialFormattedDefaultValueString
            : $"{this.DefaultValue.ToString($"N{this.Decimals}", this.ConverterCulture)} {this.UnitString}";

        /// <summary>
        /// The value read when the dialog was built. It stays fixed for the dialog's lifetime and
        /// is the baseline for ValueDifference.
        /// </summary>
        public double CurrentValue { get; }

        public string FormattedCurrentValueString => this.TryGetSpecialFormattedValueString(this.CurrentValue, out string specialFormattedCurrentValueString)
            ? specialFormattedCurrentValueString
            : $"{this.CurrentValue.ToString($"N{this.Decimals}", this.ConverterCulture)} {this.UnitString}";

        public double ValueDifference
        {
            get => _BackingFieldValueDifference;
            // Only the constructor and EditableValue's setter write it. The formatted string is
            // notified too because it is recomputed on every read.
            private set
            {
                if (Math.Abs(_BackingFieldValueDifference - value) < FLOATING_POINT_COMPARISON_TOLERANCE)
                {
                    return;
                }

                _BackingFieldValueDifference = value;
                RaisePropertyChanged(nameof(this.ValueDifference));
                RaisePropertyChanged(nameof(this.FormattedValueDifferenceString));
            }
        }

        public string FormattedValueDifferenceString
        {
            get
            {
                double valueDifference = this.ValueDifference;
                string formattedValueDifference = $"{valueDifference.ToString($"N{this.Decimals}", this.ConverterCulture)} {this.UnitString}";

                // Zero and positive differences get a leading plus sign, e.g. 2.5 with one decimal
                // shows +2.5 and zero shows +0.0. Negative values already carry the culture's
                // minus sign from N formatting.
                return valueDifference >= 0.0 ? "+" + formattedValueDifference : formattedValueDifference;
            }
        }

        /// <summary>
        /// Applies the descriptor default through EditableValue, so the slider and the difference
        /// follow. Without a default it only logs a warning.
        /// </summary>
        protected override void SetDefaultValue()
        {
            if (!this.HasDefaultValue)
            {
                this.Logger.Warn("Tried to set default value, although the value does not have a default value!");
                return;
            }

            this.EditableValue = this.DefaultValue;
        }

        /// <summary>
        /// Builds the value to send in the shape of the original type. Integer conversions use
        /// Convert, which rounds halves to the nearest even number (2.5 becomes 2, 3.5 becomes 4)
        /// and throws OverflowException outside the target range.
        /// </summary>
        protected override IValue GetNewValue(Type originalValueType, string valueId)
        {
            if (originalValueType == typeof(IntValue))
            {
                IntValue originalValue = this.ValueAndDescriptor.Value as IntValue;
                // Keeps the original integer width, or falls back to Int32T when the stored value
                // is not an IntValue.
                IntValue.IntType intType = originalValue?.Type ?? IntValue.IntType.Int32T;

                // As long as no frontend value editing is supported for unit size values of type 'int64' we can safely omit handling of this format here...
                return new IntValue(valueId, DateTime.Now, Convert.ToInt64(this.EditableValue), true, intType);
            }

            if (originalValueType == typeof(AnalogOutputValue))
            {
                // In automatic mode the edited number is not sent; only an automatic-mode value is
                // built.
                return this.ValueMode != ValueMode.Automatic
                    ? AnalogOutputValue.CreateManualValue(valueId, DateTime.Now, Convert.ToInt32(this.EditableValue), true)
                    : AnalogOutputValue.CreateAutomaticValue(valueId, DateTime.Now, true);
            }

            if (originalValueType == typeof(ManualFloatValue))
            {
                return this.ValueMode != ValueMode.Automatic
                    ? ManualFloatValue.CreateManualValue(valueId, DateTime.Now, Convert.ToSingle(this.EditableValue), true)
                    : ManualFloatValue.CreateAutomaticValue(valueId, DateTime.Now, true);
            }

            // Any other type becomes a FloatValue rounded to Decimals and carrying Decimals as its
            // accuracy, e.g. 3.14159 with 2 decimals is sent as 3.14.
            return new FloatValue(valueId, DateTime.Now, (float)Math.Round(this.EditableValue, this.Decimals), true, this.Decimals);
        }

        /// <summary>
        /// Switching to automatic discards the manual edit. EditableValue returns to CurrentValue,
        /// which moves the slider back and sets the difference to zero.
        /// </summary>
        protected override void OnValueModeChanged(ValueMode oldMode, ValueMode newMode)
        {
            if (newMode == ValueMode.Automatic)
            {
                this.EditableValue = this.CurrentValue;
            }
        }

        /// <summary>
        /// Reuses the IDataErrorInfo check. Validate also writes IsInputValid as a side effect.
        /// </summary>
        protected override bool VerifyIsInputValid()
        {
            return string.IsNullOrEmpty(this.Validate(nameof(this.EditableValue)));
        }

        private static double GetValueAsDouble(in IValue value)
        {
            if (!ValueConversionUtil.TryConvertToNumericValue(in value, out double valueAsDouble))
            {
                throw new ArgumentOutOfRangeException(nameof(value), $"Value type '{value?.GetType().Name}' not supported or not implemented for a numeric value edit dialog.");
            }

            return valueAsDouble;
        }

        /// <summary>
        /// Only analog output, float and int descriptors are handled, matching the numeric cases of
        /// the factory. Any other descriptor with a default throws.
        /// </summary>
        private static double GetDefaultValue(in IValueDescriptor valueDescriptor)
        {
            if (!valueDescriptor.HasDefaultValue)
            {
                // SetDefaultValue checks HasDefaultValue before this value is used.
                return double.NaN;
            }

            return valueDescriptor switch
            {
                AnalogOutputValueDescriptor analogOutputValueDescriptor => analogOutputValueDescriptor.DefaultValue.Value,
                FloatValueDescriptor floatValueDescriptor => floatValueDescriptor.DefaultValue,
                IntValueDescriptor intValueDescriptor => intValueDescriptor.DefaultValue,
                _ => throw new ArgumentOutOfRangeException(nameof(valueDescriptor), $"Value descriptor type '{valueDescriptor.GetType().Name}' not supported or not implemented for a numeric value edit dialog."),
            };
        }

        /// <summary>
        /// Precedence runs as follows: float descriptor decimals, then 0 for analog outputs, then a
        /// non-negative DecimalsAccuracy of a FloatValue. Everything else, including integers and a
        /// negative accuracy, gets 0.
        /// </summary>
        private static int GetValueDecimals(in ValueAndDescriptor valueAndDescriptor)
        {
            IValueDescriptor valueDescriptor = valueAndDescriptor.ValueDescriptor;
            IValue value = valueAndDescriptor.Value;

            if (valueDescriptor is FloatValueDescriptor floatValueDescriptor)
            {
                return floatValueDescriptor.Decimals;
            }

            if (valueDescriptor is AnalogOutputValueDescriptor)
            {
                return 0;
            }

            if (value is FloatValue floatValue)
            {
                if (floatValue.DecimalsAccuracy >= 0)
                {
                    return floatValue.DecimalsAccuracy;
                }

                return 0;
            }

            return 0;
        }

        private static float GetValueStepWidth(in ValueAndDescriptor valueAndDescriptor)
        {
            IValueDescriptor valueDescriptor = valueAndDescriptor.ValueDescriptor;

            if (valueDescriptor is FloatValueDescriptor floatValueDescriptor)
            {
                // The negated comparison also sends NaN to the default, because NaN >= anything is
                // false. For example, 0 or NaN gives 1, while 0.5 stays 0.5.
                return !(floatValueDescriptor.StepWidth >= FLOATING_POINT_COMPARISON_TOLERANCE) ? DEFAULT_STEP_WIDTH : floatValueDescriptor.StepWidth;
            }

            return DEFAULT_STEP_WIDTH;
        }

        /// <summary>
        /// Decides the slider range, the typing range and the reference range. Developer permission
        /// or higher decides whether values that have limits may be typed beyond them, up to the
        /// data type's range.
        /// </summary>
        private static ValueRangePropertyValues GetInputRangePropertyValues(IBoilerConnection connection, ValueAndDescriptor valueAndDescriptor)
        {
            double minValue, maxValue;
            double manualInputMinValue, manualInputMaxValue;
            bool isExtendedInputAllowed = false;
            string extendedManualInputHint = string.Empty;
            // Relies on the enum's ordering: any permission at or above Developer qualifies.
            bool canGetExtendedRange = connection.StatusInfo.CurrentPermission >= Communication.Common.Api.Requests.Permission.Developer;

            if (valueAndDescriptor.HasLimits)
            {
                GetMinAndMaxValue(valueAndDescriptor, out double generalMinValue, out double generalMaxValue);
                manualInputMinValue = generalMinValue;
                manualInputMaxValue = generalMaxValue;
                minValue = generalMinValue;
                maxValue = generalMaxValue;

                // With limits, the slider stays inside them, and only developers get the type
                // range for typing. For example, an Int32 parameter limited to 0..50 accepts
                // -2147483648..2147483647 for a developer and 0..50 for anyone else.
                if (canGetExtendedRange &&
                    GetActualTypeMinAndMaxValue(valueAndDescriptor, out double actualMinValue, out double actualMaxValue, out string formattedActualRangeType))
                {
                    manualInputMinValue = actualMinValue;
                    manualInputMaxValue = actualMaxValue;
                    isExtendedInputAllowed = true;

                    string extendedRangeHintFormat = ViewLocalizationManager.Instance.TXT_EXTENDED_RANGE_DEVELOPER;
                    // The localized format receives the type name, such as Int32 or Float.
                    extendedManualInputHint = string.Format(System.Globalization.CultureInfo.InvariantCulture, extendedRangeHintFormat, formattedActualRangeType);
                }
            }
            else
            {
                // Without limits, the type range serves as both slider and input range, and the
                // extended hint is set whatever the permission. Analog outputs get 0..100 and no
                // hint.
                if (GetActualTypeMinAndMaxValue(valueAndDescriptor, out double actualMinValue, out double actualMaxValue, out string formattedActualRangeType))
                {
                    isExtendedInputAllowed = true;

                    string extendedRangeHintFormat = ViewLocalizationManager.Instance.TXT_EXTENDED_RANGE_DEVELOPER;
                    extendedManualInputHint = string.Format(System.Globalization.CultureInfo.InvariantCulture, extendedRangeHintFormat, formattedActualRangeType);
                }

                // The out values are assigned even when the call returns false, so they can be
                // used here in both cases.
                manualInputMinValue = actualMinValue;
                manualInputMaxValue = actualMaxValue;
                minValue = actualMinValue;
                maxValue = actualMaxValue;
            }

            // Reference limits exist only for LimitedFloatValue, and a missing side falls back to
            // the general limit. For example, MinRef 10 with no MaxRef on limits 0..100 gives
            // 10..100.
            bool hasMinMaxRefValue = GetMinAndMaxRefValue(valueAndDescriptor, minValue, maxValue, out double minRefValue, out double maxRefValue);

            if (hasMinMaxRefValue)
            {
                // Non-developers may type only within the reference range. Developers keep the
                // manual range chosen above.
                if (!canGetExtendedRange)
                {
                    manualInputMinValue = minRefValue;
                    manualInputMaxValue = maxRefValue;
                }
            }

            return new ValueRangePropertyValues(minValue, maxValue, manualInputMinValue, manualInputMaxValue, minRefValue, maxRefValue, hasMinMaxRefValue, isExtendedInputAllowed, extendedManualInputHint);
        }

        /// <summary>
        /// Reads the static limits first, then lets resolved referenced limits overwrite them, so a
        /// referenced limit wins when both exist. Either side still NaN at the end throws, e.g. a
        /// static minimum with no maximum of either kind.
        /// </summary>
        private static void GetMinAndMaxValue(in ValueAndDescriptor valueAndDescriptor, out double minValue, out double maxValue)
        {
            minValue = double.NaN;
            maxValue = double.NaN;

            if (valueAndDescriptor.HasStaticLimits)
            {
                switch (valueAndDescriptor.ValueDescriptor)
                {
                    case AnalogOutputValueDescriptor analogOutputValueDescriptor:
                        if (analogOutputValueDescriptor.HasStaticMinValue && analogOutputValueDescriptor.MinValue.TryGet(out AnalogOutputValue analogOutputMinValue))
                        {
                            minValue = analogOutputMinValue.Value;
                        }

                        if (analogOutputValueDescriptor.HasStaticMaxValue && analogOutputValueDescriptor.MaxValue.TryGet(out AnalogOutputValue analogOutputMaxValue))
                        {
                            maxValue = analogOutputMaxValue.Value;
                        }
                        break;
                    case FloatValueDescriptor floatValueDescriptor:
                        if (floatValueDescriptor.HasStaticMinValue && floatValueDescriptor.MinValue.TryGet(out float floatMinValue))
                        {
                            minValue = floatMinValue;
                        }

                        if (floatValueDescriptor.HasStaticMaxValue && floatValueDescriptor.MaxValue.TryGet(out float floatMaxValue))
                        {
                            maxValue = floatMaxValue;
                        }
                        break;
                    case IntValueDescriptor intValueDescriptor:
                        if (intValueDescriptor.HasStaticMinValue && intValueDescriptor.MinValue.TryGet(out long intMinValue))
                        {
                            minValue = intMinValue;
                        }

                        if (intValueDescriptor.HasStaticMaxValue && intValueDescriptor.MaxValue.TryGet(out long intMaxValue))
                        {
                            maxValue = intMaxValue;
                        }
                        break;
                    default:
                        // Static limits on any descriptor other than analog output, float or int
                        // are rejected.
                        throw new ArgumentOutOfRangeException(nameof(valueAndDescriptor), $"Value descriptor type '{valueAndDescriptor.ValueDescriptor?.GetType().Name}' not supported or not implemented for a numeric value edit dialog.");
                }
            }

            if (valueAndDescriptor.HasReferencedLimits && valueAndDescriptor.TryGetReferencedLimits(out IValue minLimitValue, out IValue maxLimitValue))
            {
                // A null referenced side leaves the static value, or NaN, in place.
                if (minLimitValue is not null)
                {
                    ValueConversionUtil.TryConvertToNumericValue(in minLimitValue, out minValue);
                }

                if (maxLimitValue is not null)
                {
                    ValueConversionUtil.TryConvertToNumericValue(in maxLimitValue, out maxValue);
                }
            }

            if (double.IsNaN(minValue) || double.IsNaN(maxValue))
            {
                throw new Exception("Failed to set minimum and/or maximum value!");
            }
        }

        /// <summary>
        /// Returns the full range of the value's data type and its name for the hint. It returns
        /// false only for analog outputs, whose fixed 0..100 range is still passed out. Integer
        /// kinds are read from the value, not the descriptor, and any value that is not an IntValue
        /// counts as float.
        /// </summary>
        private static bool GetActualTypeMinAndMaxValue(in ValueAndDescriptor valueAndDescriptor, out double minValue, out double maxValue, out string formattedValueRange)
        {
            IValueDescriptor valueDescriptor = valueAndDescriptor.ValueDescriptor;
            IValue value = valueAndDescriptor.Value;

            if (valueDescriptor is AnalogOutputValueDescriptor)
            {
                minValue = 0.0;
                maxValue = 100.0;
                formattedValueRange = string.Empty;
                return false;
            }

            if (value is IntValue intValue)
            {
                switch (intValue.Type)
                {
                    case IntValue.IntType.Int32T:
                        minValue = int.MinValue;
                        maxValue = int.MaxValue;
                        formattedValueRange = $"Int32";
                        break;

                    case IntValue.IntType.Int64T:
                        // As doubles, these extremes are approximations; long.MaxValue, for
                        // instance, becomes 2^63.
                        minValue = long.MinValue;
                        maxValue = long.MaxValue;
                        formattedValueRange = $"Int64";
                        break;

                    case IntValue.IntType.UInt32T:
                        minValue = uint.MinValue;
                        maxValue = uint.MaxValue;
                        formattedValueRange = $"UInt32";
                        break;

                    case IntValue.IntType.UInt64T:
                        minValue = ulong.MinValue;
                        maxValue = ulong.MaxValue;
                        formattedValueRange = $"UInt64";
                        break;

                    // Unknown integer kinds are treated as Int32.
                    default:
                        minValue = int.MinValue;
                        maxValue = int.MaxValue;
                        formattedValueRange = $"Int32";
                        break;
                }
            }
            else
            {
                // float.MinValue is the most negative float, not the smallest positive one, so
                // this range is symmetric around zero.
                minValue = float.MinValue;
                maxValue = float.MaxValue;
                formattedValueRange = $"Float";
            }

            return true;
        }

        private static bool GetMinAndMaxRefValue(in ValueAndDescriptor valueAndDescriptor, in double minValue, in double maxValue, out double minRefValue, out double maxRefValue)
        {
            minRefValue = double.NaN;
            maxRefValue = double.NaN;

            if (valueAndDescriptor.Value is LimitedFloatValue limitedFloatValue)
            {
                minRefValue = limitedFloatValue.MinRefValue ?? minValue;
                maxRefValue = limitedFloatValue.MaxRefValue ?? maxValue;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Replaces type extremes and infinities with readable names plus the unit. Given the
        /// tolerance, a match must be exact in practice. UInt32 and UInt64 extremes have no entry
        /// here and are formatted as ordinary numbers.
        /// </summary>
        private bool TryGetSpecialFormattedValueString(double numericValue, out string formattedString)
        {
            if (Math.Abs(float.MinValue - numericValue) < FLOATING_POINT_COMPARISON_TOLERANCE)
            {
                formattedString = $"Float.MinValue {this.UnitString}";
                return true;
            }

            if (Math.Abs(float.MaxValue - numericValue) < FLOATING_POINT_COMPARISON_TOLERANCE)
            {
                formattedString = $"Float.MaxValue {this.UnitString}";
                return true;
            }

            if (double.IsPositiveInfinity(numericValue))
            {
                formattedString = $"+∞ {this.UnitString}";
                return true;
            }

            if (double.IsNegativeInfinity(numericValue))
            {
                formattedString = $"-∞ {this.UnitString}";
                return true;
            }

            if (Math.Abs(double.MinValue - numericValue) < FLOATING_POINT_COMPARISON_TOLERANCE)
            {
                formattedString = $"Double.MinValue {this.UnitString}";
                return true;
            }

            if (Math.Abs(double.MaxValue - numericValue) < FLOATING_POINT_COMPARISON_TOLERANCE)
            {
                formattedString = $"Double.MaxValue {this.UnitString}";
                return true;
            }

            if (Math.Abs(int.MinValue - numericValue) < FLOATING_POINT_COMPARISON_TOLERANCE)
            {
                formattedString = $"Int32.MinValue {this.UnitString}";
                return true;
            }

            if (Math.Abs(int.MaxValue - numericValue) < FLOATING_POINT_COMPARISON_TOLERANCE)
            {
                formattedString = $"Int32.MaxValue {this.UnitString}";
                return true;
            }

            if (Math.Abs(long.MinValue - numericValue) < FLOATING_POINT_COMPARISON_TOLERANCE)
            {
                formattedString = $"Int64.MinValue {this.UnitString}";
                return true;
            }

            if (Math.Abs(long.MaxValue - numericValue) < FLOATING_POINT_COMPARISON_TOLERANCE)
            {
                formattedString = $"Int64.MaxValue {this.UnitString}";
                return true;
            }

            formattedString = string.Empty;
            return false;
        }
             #region Validation

    /// <summary>
    /// WPF facade property for individual property error messages.
    /// </summary>
    public string Error => null;

    /// <summary>
    /// Property used by WPF to query the validation error of a single property.
    /// </summary>
    public string this[string columnName] => Validate(columnName);

    /// <summary>
    /// Validates the given property and returns error message or <see cref="string.Empty"/>.
    /// </summary>
    /// <param name="propertyName">Name of property.</param>
    private string Validate(string propertyName)
    {
        string error = string.Empty;
        bool isValid = true;

               // Only EditableValue is validated. Any other property name yields no error.
               if (propertyName == nameof(EditableValue))
               {
                   // The bounds are inclusive. A NaN EditableValue fails both comparisons and is
                   // reported as out of range.
                   if (!(ManualInputMaxValue >= EditableValue && EditableValue >= ManualInputMinValue))
                   {
                       isValid = false;
                       error = ViewLocalizationManager.Instance.VALIDATION_NUMBER_BOUNDARY_ERROR;
                   }
               }

        // Each query also updates the inherited IsInputValid flag with the result.
        this.IsInputValid = isValid;
        return error;
    }
        #endregion // Validation


        /// <summary>
        /// Immutable carrier that lets the range calculation hand its nine results back to the
        /// constructor at once.
        /// </summary>
        private readonly struct ValueRangePropertyValues
        {
            public ValueRangePropertyValues(double minValue, double maxValue, double manualInputMinValue, double manualInputMaxValue, double minRefValue, double maxRefValue, bool hasMinMaxRefValue, bool isExtendedInputAllowed, string extendedManualInputHint)
            {
                this.MinValue = minValue;
                this.MaxValue = maxValue;
                this.ManualInputMinValue = manualInputMinValue;
                this.ManualInputMaxValue = manualInputMaxValue;
                this.MinRefValue = minRefValue;
                this.MaxRefValue = maxRefValue;
                this.HasMinMaxRefValue = hasMinMaxRefValue;
                this.IsExtendedInputAllowed = isExtendedInputAllowed;
                this.ExtendedManualInputHint = extendedManualInputHint;
            }

            public double MinValue { get; }

            public double MaxValue { get; }

            public double ManualInputMinValue { get; }

            public double ManualInputMaxValue { get; }

            public double MinRefValue { get; }

            public double MaxRefValue { get; }

            public bool HasMinMaxRefValue { get; }

            public bool IsExtendedInputAllowed { get; }

            public string ExtendedManualInputHint { get; }
        }
    }
}
