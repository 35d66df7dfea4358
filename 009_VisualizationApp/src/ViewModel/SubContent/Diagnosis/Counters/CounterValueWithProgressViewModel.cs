/*
 * Extends a counter row with a percentage fill level between the static min and max limits of its
 * value descriptor. The constructor reads those limits once through SetMinMaxValues, after the
 * base constructor has stored the value info. ProgressValue is not stored but computed on every
 * read from the current value and the two limits, then clamped to 0..100. Because of that, the
 * MinValue and MaxValue setters and the UpdateValue and ResetValue overrides raise a change for
 * ProgressValue, so bindings read it again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Communication.Common.Values;
using Communication.Common.Values.Descriptor;
using Common;
using Visualization.App.Model.Common;
using Visualization.App.Utils;

namespace Visualization.App.ViewModel.SubContent.Diagnosis.Counters
{
    internal class CounterValueWithProgressViewModel : CounterValueViewModel
    {
        /// <summary>
        /// Limit changes smaller than this are treated as equal, so the MinValue and MaxValue
        /// setters skip both the store and the change events.
        /// </summary>
        private const double FLOATING_POINT_TOLERANCE = 1e-6;

        #region init properties
        public CounterValueWithProgressViewModel(ValueAndDescriptor valueAndDescriptor)
            : base(valueAndDescriptor)
        {
            // Runs after the base constructor, so ValueInfo and its descriptor are already checked
            // for null at this point.
            this.SetMinMaxValues(valueAndDescriptor.ValueDescriptor);
        }

        public double ProgressValue
        {
            get
            {
                var max = this.MaxValue;
                var min = this.MinValue;
                var valueRange = max - min;

                // The range check is exact, so it only avoids the division below: if neither
                // static limit was found, both stay 0 and the bar shows 0.
                if (valueRange == 0 || this.ValueInfo.Value == null)
                {
                    return 0;
                }

                var value = this.ValueInfo.Value;
                if (!ValueConversionUtil.TryConvertToNumericValue(in value, out var valueToinspect))
                {
                    var valueInfo = this.ValueInfo;
                    this.Logger.Warn($"Failed to convert to numeric value ({ValueConversionUtil.ToString(in valueInfo, CultureInfo.InvariantCulture)})");
                    return 0;
                }

                // Example: min 0, max 200 and value 50 give 50 * 100 / 200 = 25; a value of 250
                // gives 125, which the next checks cut down to 100.
                var progress = (valueToinspect - min) * 100 / valueRange;
                if (progress < 0)
                {
                    progress = 0;
                }

                if (progress > 100)
                {
                    progress = 100;
                }
                return progress;
            }
        }

        private double _BackingFieldMaxValue;
        public double MaxValue
        {
            get
            {
                return this._BackingFieldMaxValue;
            }
            set
            {
                if (Math.Abs(this._BackingFieldMaxValue - value) < FLOATING_POINT_TOLERANCE)
                {
                    return;
                }
                this._BackingFieldMaxValue = value;
                this.RaisePropertyChanged(nameof(MaxValue));
                this.RaisePropertyChanged(nameof(ProgressValue));
            }
        }

        private double _BackingFieldMinValue;
        public double MinValue
        {
            get
            {
                return this._BackingFieldMinValue;
            }
            set
            {
                if (Math.Abs(this._BackingFieldMinValue - value) < FLOATING_POINT_TOLERANCE)
                {
                    return;
                }
                this._BackingFieldMinValue = value;
                this.RaisePropertyChanged(nameof(MinValue));
                this.RaisePropertyChanged(nameof(ProgressValue));
            }
        }
        #endregion

        #region overrides/overloads
        public override void UpdateValue(IReadOnlyList<IValue> values)
        {
            base.UpdateValue(values);

            // Raised even when the base found no change, because the cost is only a re-read of the
            // computed value.
            this.RaisePropertyChanged(nameof(ProgressValue));
        }

        public override void ResetValue()
        {
            base.ResetValue();

            this.RaisePropertyChanged(nameof(ProgressValue));
        }
        #endregion

        /// <summary>
        /// Only int and float descriptors are read; for any other descriptor type a static limit is
        /// silently left at its current value, which starts at 0.
        /// </summary>
        private void SetMinMaxValues(IValueDescriptor valueDescriptor)
        {
            if (valueDescriptor.HasStaticMinValue)
            {
                if (valueDescriptor is IntValueDescriptor intDescriptor)
                {
                    // The long is widened to double when stored, so very large counts can lose
                    // precision in the bar.
                    intDescriptor.MinValue.Get(out long minValue);
                    this.MinValue = minValue;
                }
                else if (valueDescriptor is FloatValueDescriptor floatDescriptor)
                {
                    floatDescriptor.MinValue.Get(out float minValue);
                    this.MinValue = minValue;
                }
            }
            else
            {
                this.Logger.Warn("Counter values with progress with non-static min value is not supported yet.");
            }

            if (valueDescriptor.HasStaticMaxValue)
            {
                if (valueDescriptor is IntValueDescriptor intDescriptor)
                {
                    intDescriptor.MaxValue.Get(out long maxValue);
                    this.MaxValue = maxValue;
                }
                else if (valueDescriptor is FloatValueDescriptor floatDescriptor)
                {
                    floatDescriptor.MaxValue.Get(out float maxValue);
                    this.MaxValue = maxValue;
                }
            }
            else
            {
                this.Logger.Warn("Counter values with progress with non-static max value is not supported yet.");
            }
        }
    }
}
