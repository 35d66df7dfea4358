/*
 * Edits a time of day held as whole minutes after midnight, 0 to 1440, through two linked inputs:
 * an integer EditableValue for typed entry and a double SliderEditableValue for a slider. The
 * constructor sets the slider range (MinValue/MaxValue) and the typed-entry range
 * (ManualInputMinValue/ManualInputMaxValue) from the descriptor's static and referenced limits.
 * For users with Service permission or higher, only the typed range widens. The two setters feed
 * each other, clamping the slider copy and keeping ValueDifference against the value read at open
 * time. Validate also sets the base IsInputValid flag, and GetNewValue packs the edited minutes
 * into a new PointOfTimeValue.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Descriptor;
using Communication.Connection;
using Common;
using GalaSoft.MvvmLight;
using Logging;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Utils;

namespace Visualization.App.ViewModel.Dialog.Parameter
{
    internal class PointOfTimeParameterEditDialogViewModel : AbstractParameterEditDialogViewModel, IDataErrorInfo
    {
        private const int DATA_TYPE_MIN_VALUE = 0;

        /// <summary>
        /// Upper end of the full range is 24 hours in minutes, 1440, so 24:00 can be entered as
        /// well as 00:00.
        /// </summary>
        private const int DATA_TYPE_MAX_VALUE = 24 * 60;

        /// <summary>
        /// Stays empty unless the constructor enables the extended typed range; it then holds the
        /// localized hint with "00:00 - 24:00" filled into its placeholder.
        /// </summary>
        public string ExtendedManualInputHint { get; } = string.Empty;


        public PointOfTimeParameterEditDialogViewModel(IBoilerConnection connection, ValueAndDescriptor valueAndDescriptor, bool doUseForcingRequest)
            : base(connection, valueAndDescriptor, doUseForcingRequest)
        {
            // Without limits MinValue, MaxValue and the manual input bounds span the full data
            // type range, 00:00 to 24:00.
            if (valueAndDescriptor.HasLimits)
            {
                // Example: static limits 06:00-18:00 give 360 and 1080 for both the slider bounds
                // and the typed bounds; the permission check below may then widen only the typed
                // bounds.
                GetMinAndMaxValue(valueAndDescriptor, out var minValue, out var maxValue);
                ManualInputMinValue = minValue;
                ManualInputMaxValue = maxValue;
                MinValue = minValue;
                MaxValue = maxValue;

                // Extended range for maintenance.
                if (connection.StatusInfo.CurrentPermission >= Communication.Common.Api.Requests.Permission.Service)
                {
                    // Only the typed-entry range widens; MinValue and MaxValue keep the descriptor
                    // limits, so the slider stays inside them while Validate accepts any time of
                    // day.
                    ManualInputMinValue = DATA_TYPE_MIN_VALUE;
                    ManualInputMaxValue = DATA_TYPE_MAX_VALUE;
                    IsExtendedManualInputAllowed = true;
                    var hintWithPlaceholders = ViewLocalizationManager.Instance.TXT_EXTENDED_RANGE_DEVELOPER;
                    ExtendedManualInputHint = string.Format(CultureInfo.InvariantCulture, hintWithPlaceholders, "00:00 - 24:00");
                }
            }
            else
            {
                ManualInputMaxValue = DATA_TYPE_MAX_VALUE;
                MaxValue = DATA_TYPE_MAX_VALUE;
            }

            // Throws ArgumentOutOfRangeException when the value is not a PointOfTimeValue, so the
            // dialog can only open on point-of-time values.
            CurrentValue = GetValueAsTotalMinutes(valueAndDescriptor.Value);
            // Going through the EditableValue setter also positions the slider, clamped into
            // MinValue..MaxValue, and yields a difference of 0.
            EditableValue = CurrentValue;

            // Yields 0 when the descriptor has no default, and throws when the descriptor is not a
            // PointOfTimeValueDescriptor.
            DefaultValue = GetDefaultValue(valueAndDescriptor.ValueDescriptor);

            ValueDifference = 0;
        }

        #region Editing Values

        public bool IsExtendedManualInputAllowed { get; }

        /// <summary>
        /// Minutes entered by the user may lie outside MinValue..MaxValue when the extended typed
        /// range applies, which is why the slider keeps its own backing field.
        /// </summary>
        private int _BackingFieldEditableValue;

        public int EditableValue
        {
            get => _BackingFieldEditableValue;
            set
            {
                // Equal values return before any notification, which ends the back-and-forth with
                // SliderEditableValue when it writes a rounded value here.
                if (_BackingFieldEditableValue == value)
                {
                    return;
                }

                _BackingFieldEditableValue = value;
                RaisePropertyChanged(nameof(EditableValue));

                // Only the slider copy is clamped: with slider range 360-1080 and a typed 1200,
                // EditableValue stays 1200 while the slider shows 1080.
                var sliderValue = value;
                if (sliderValue < MinValue)
                {
                    sliderValue = MinValue;
                }
                if (sliderValue > MaxValue)
                {
                    sliderValue = MaxValue;
                }
                // Because EditableValue is a whole number, the 0.9 threshold lets every change of
                // one minute or more move the slider. Writing the backing field directly avoids
                // re-entering the SliderEditableValue setter.
                if (Math.Abs(_BackingFieldSliderEditableValue - sliderValue) >= 0.9)
                {
                    _BackingFieldSliderEditableValue = sliderValue;
                    RaisePropertyChanged(nameof(SliderEditableValue));
                }

                // Recomputed on every change; e.g. a current value of 480 and an edited value of
                // 510 give 30.
                ValueDifference = _BackingFieldEditableValue - CurrentValue;
            }
        }

        public int MinValue { get; }

        public int MaxValue { get; }

        /// <summary>
        /// Formatted through GetStringFromTotalMinutes, so the bounds read like the parameter's own
        /// value.
        /// </summary>
        public string FormattedMinValueString => GetStringFromTotalMinutes(MinValue);

        public string FormattedMaxValueString => GetStringFromTotalMinutes(MaxValue);

        /// <summary>
        /// Holds fractional slider positions; both setters keep it within MinValue..MaxValue.
        /// </summary>
        private double _BackingFieldSliderEditableValue;

        public double SliderEditableValue
        {
            get => _BackingFieldSliderEditableValue;
            set
            {
                // Clamp value, so that it is not higher or lower that the valid range.
                if (value < MinValue)
                {
                    value = MinValue;
                }
                if (value > MaxValue)
                {
                    value = MaxValue;
                }

                // Moves under 0.9 minutes are dropped: dragging from 600 to 600.4 changes nothing,
                // while 601.2 is stored and sets EditableValue to 601.
                if (Math.Abs(_BackingFieldSliderEditableValue - value) < 0.9)
                {
                    return;
                }

                _BackingFieldSliderEditableValue = value;
                RaisePropertyChanged(nameof(SliderEditableValue));

                // EditableValue's setter then finds the slider within 0.9 of the rounded value and
                // does not write back, so the fractional position is kept.
                EditableValue = (int)Math.Round(value); // Valid minutes at the moment, in later steps make parameterizable.
            }
        }

        /// <summary>
        /// Typed-entry bounds are checked by Validate. They equal MinValue/MaxValue unless the
        /// Service-permission extension sets them to 0 and 1440.
        /// </summary>
        public int ManualInputMinValue { get; }

        public int ManualInputMaxValue { get; }

        #endregion

        #region Default Value

        public int DefaultValue { get; }

        public string FormattedDefaultValueString => GetStringFromTotalMinutes(DefaultValue);

        #endregion

        #region Current Value

        /// <summary>
        /// Read once at construction; ValueDifference and its formatted string are measured against
        /// it.
        /// </summary>
        public int CurrentValue { get; }

        public string FormattedCurrentValueString => GetStringFromTotalMinutes(CurrentValue);

        private int _BackingFieldValueDifference;

        public int ValueDifference
        {
            get => _BackingFieldValueDifference;
            // Only the EditableValue setter changes it, and FormattedValueDifferenceString is
            // raised too because it is derived from this value.
            private set
            {
                if (_BackingFieldValueDifference == value)
                {
                    return;
                }

                _BackingFieldValueDifference = value;
                RaisePropertyChanged(nameof(ValueDifference));
                RaisePropertyChanged(nameof(FormattedValueDifferenceString));
            }
        }

        public string FormattedValueDifferenceString
        {
            get
            {
                // Formats the magnitude as a minutes duration and prefixes the sign. Zero shows
                // with "+", and -45 gives "-" before the duration text for 45 minutes.
                var valueDifference = ValueDifference;
                var diffStr = GetStringFromTotalMinutes(Math.Abs(valueDifference), true);
                if (valueDifference >= 0)
                {
                    return $"+{diffStr}";
                }

                return $"-{diffStr}";
            }
        }

        #endregion

        protected override void SetDefaultValue()
        {
            // Without a default, only a warning is logged and EditableValue is left unchanged.
            if (!HasDefaultValue)
            {
                Logger.Warn("Tried to set default value, although the value does not have a default value!");
                return;
            }

            EditableValue = DefaultValue;
        }
        /// <summary>
        /// originalValueType is ignored; the result is a PointOfTimeValue with the edited minutes
        /// and the current local time as timestamp.
        /// </summary>
        protected override IValue GetNewValue(Type originalValueType, string valueId)
        {
            return new PointOfTimeValue(valueId, DateTime.Now, EditableValue, true);
        }

        protected override bool VerifyIsInputValid()
        {
            // Validate also sets IsInputValid as a side effect, so this check refreshes that flag
            // too.
            return string.IsNullOrEmpty(Validate(nameof(EditableValue)));
        }

        private string GetStringFromTotalMinutes(int totalMinutes, bool isValueDiff = false)
        {
            // Differences are durations, not times of day, so they bypass the descriptor's
            // formatting.
            if (isValueDiff)
            {
                return ValueConversionUtil.GetDurationString(totalMinutes, DurationUnit.Minutes, DurationUnit.Minutes, ConverterCulture);
            }
            // Wraps the minutes in a temporary PointOfTimeValue under the dialog's own descriptor
            // and cache key, so ToStringWithUnit formats it as it would the parameter itself.
            var value = new PointOfTimeValue(ValueAndDescriptor.ValueDescriptor.Id, DateTime.Now, totalMinutes, true);
            var valueAndDescriptor = new ValueAndDescriptor(ValueAndDescriptor.ValueDescriptor, ValueAndDescriptor.ConnectionCacheKey, value);
            return ValueConversionUtil.ToStringWithUnit(valueAndDescriptor, ConverterCulture);
        }

        private static int GetValueAsTotalMinutes(in IValue value)
        {
            if (value is PointOfTimeValue pointOfTimeValue)
            {
                return pointOfTimeValue.Value;
            }

            // A null value also ends up here, with an empty type name in the message.
            throw new ArgumentOutOfRangeException(nameof(value), $"Value type '{value?.GetType().Name}' not supported or not implemented for a point of time value edit dialog.");
        }

        private static int GetDefaultValue(in IValueDescriptor valueDescriptor)
        {
            if (!valueDescriptor.HasDefaultValue)
            {
                return 0;
            }

            if (valueDescriptor is PointOfTimeValueDescriptor pointOfTimeValueDescriptor)
            {
                return pointOfTimeValueDescriptor.DefaultValue.Value;
            }

            throw new ArgumentOutOfRangeException(nameof(valueDescriptor), $"Value descriptor type '{valueDescriptor.GetType().Name}' not supported or not implemented for a point of time value edit dialog.");
        }

        private static void GetMinAndMaxValue(in ValueAndDescriptor valueAndDescriptor, out int minValue, out int maxValue)
        {
            // Each bound starts at the full range and is replaced independently, so a descriptor
            // giving only a minimum keeps the maximum at 1440.
            minValue = DATA_TYPE_MIN_VALUE;
            maxValue = DATA_TYPE_MAX_VALUE;

            // Static limits require a PointOfTimeValueDescriptor; any other descriptor type throws
            // here.
            if (valueAndDescriptor.HasStaticLimits)
            {
                if (valueAndDescriptor.ValueDescriptor is PointOfTimeValueDescriptor pointOfTimeValueDescriptor)
                {
                    if (pointOfTimeValueDescriptor.HasStaticMinValue && pointOfTimeValueDescriptor.MinValue.TryGet(out PointOfTimeValue minValueStatic))
                    {
                        minValue = minValueStatic.Value;
                    }

                    if (pointOfTimeValueDescriptor.HasStaticMaxValue && pointOfTimeValueDescriptor.MaxValue.TryGet(out PointOfTimeValue maxValueStatic))
                    {
                        maxValue = maxValueStatic.Value;
                    }
                }
                else
                {
                    throw new ArgumentOutOfRangeException(nameof(valueAndDescriptor), $"Value descriptor type '{valueAndDescriptor.ValueDescriptor?.GetType().Name}' not supported or not implemented for a numeric value edit dialog.");
                }
            }

            // Applied after the static limits, so a resolvable referenced bound overrides the
            // static one. For example, static min 360 and a referenced min converting to 419.6
            // give 420. A reference that is null or fails conversion keeps the earlier bound.
            if (valueAndDescriptor.HasReferencedLimits)
            {
                if (valueAndDescriptor.TryGetReferencedLimits(out var minValueReferenced, out var maxValueReferenced))
                {
                    if (minValueReferenced != null)
                    {
                        if (ValueConversionUtil.TryConvertToNumericValue(minValueReferenced, out var convertedMinValue))
                        {
                            minValue = (int)Math.Round(convertedMinValue);
                        }
                    }

                    if (maxValueReferenced != null)
                    {
                        if (ValueConversionUtil.TryConvertToNumericValue(maxValueReferenced, out var convertedMaxValue))
                        {
                            maxValue = (int)Math.Round(convertedMaxValue);
                        }
                    }
                }
            }
        }

        #region IdataErrorInfo members to support input fields validation

        /// <summary>
        /// There is no object-level error; only the EditableValue column is checked.
        /// </summary>
        public string Error => null;

        public string this[string columnName] => Validate(columnName);

        /// <summary>
        /// Any property name other than EditableValue returns an empty message and also sets
        /// IsInputValid to true.
        /// </summary>
        private string Validate(string propertyName)
        {
            var errorMessage = string.Empty;

            var insertedValueIsValid = true;

            // Validate input of changed properties here.
                           switch (propertyName)
                       {
                                    // The value must satisfy both the typed-entry bounds and
                                    // 0-1440. With typed bounds 360-1080, 1200 fails and yields
                                    // the localized invalid-range message.
                                    case nameof(EditableValue):
                                        // Check that present value is not empty, exceeds the boundaries and is of specified data type.
                                        if (ManualInputMaxValue >= EditableValue && EditableValue >= ManualInputMinValue && EditableValue >= 0 && EditableValue <= DATA_TYPE_MAX_VALUE)
                                        {
                                            break;
                                        }

                                        insertedValueIsValid = false;
                                        errorMessage = ViewLocalizationManager.Instance.VALIDATION_INVALID_TIME_RANGE;
                                        break;
                       }

            IsInputValid = insertedValueIsValid;

            return errorMessage;
        }

        #endregion
    }
}
