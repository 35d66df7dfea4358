using System;

namespace Communication.Common.Values.Descriptor
{
    /// <summary>
    ///     Described a value, which contains a single precision float.
    /// </summary>
    [Serializable]
    public class FloatValueDescriptor : AbstractValueDescriptor<float>
    {
        /// <summary>
        ///     Gets the amount of decimal places on this float value.
        /// </summary>
        public int Decimals { get; }

        /// <summary>
        /// Gets the difference between two possible float numbers. If the number is defined to be -1, it can be ignored.
        /// </summary>
        public float StepWidth { get; internal set; }
        
        /// <summary>
        ///     Instantiates this value descriptor.
        /// </summary>
        /// <param name="id">The value id, this descriptor is for.</param>
        /// <param name="decimals">The amount of decimals this value has.</param>
        public FloatValueDescriptor(string id, int decimals, float stepWidth = -1) : base(id)
        {
            if (decimals < 0)
            {
                throw new ArgumentException("Cannot have a negative number for the amount of decimal places!",
                    nameof(decimals));
            }

            Decimals = decimals;
            StepWidth = stepWidth;
        }

        /// <summary>
        ///     Instantiates this value descriptor.
        /// </summary>
        /// <param name="id">The value id, this descriptor is for.</param>
        /// <param name="decimals">The amount of decimals this value has.</param>
        /// <param name="minValue">The lower limit of the value.</param>
        /// <param name="maxValue">The upper limit of the value.</param>
        /// <param name="defaultValue">The default value.</param>
        public FloatValueDescriptor(string id, int decimals, float minValue, float maxValue, float defaultValue, float stepWidth = -1) : base(id, minValue, maxValue, defaultValue)
        {
            if (decimals < 0)
            {
                throw new ArgumentException("Cannot have a negative number for the amount of decimal places!",
                    nameof(decimals));
            }

            Decimals = decimals;
            StepWidth = stepWidth;
        }

        /// <summary>
        /// Private; these constructors set StepWidth to the -1 "no step" value.
        /// </summary>
        private FloatValueDescriptor(string id, int decimals, string minValueId, string maxValueId, float defaultValue) : base(id, minValueId, maxValueId, defaultValue)
        {
            if (decimals < 0)
            {
                throw new ArgumentException("Cannot have a negative number for the amount of decimal places!",
                    nameof(decimals));
            }

            Decimals = decimals;
            StepWidth = -1;
        }

        /// <summary>
        /// The minimum is fixed and the maximum is the id of another value.
        /// </summary>
        private FloatValueDescriptor(string id, int decimals, float minValue, string maxValueId, float defaultValue) : base(id, minValue, maxValueId, defaultValue)
        {
            if (decimals < 0)
            {
                throw new ArgumentException("Cannot have a negative number for the amount of decimal places!",
                    nameof(decimals));
            }

            Decimals = decimals;
            StepWidth = -1;
        }

        /// <summary>
        /// The minimum is the id of another value and the maximum is fixed.
        /// </summary>
        private FloatValueDescriptor(string id, int decimals, string minValueId, float maxValue, float defaultValue) : base(id, minValueId, maxValue, defaultValue)
        {
            if (decimals < 0)
            {
                throw new ArgumentException("Cannot have a negative number for the amount of decimal places!",
                    nameof(decimals));
            }

            Decimals = decimals;
            StepWidth = -1;
        }

        /// <summary>
        /// Both limits are taken from other values. A StepWidth can only be set afterwards, and
        /// only from inside this assembly.
        /// </summary>
        public static FloatValueDescriptor CreateWithReferencedMinMaxValue(string id, int decimals, string minValueId, string maxValueId, float defaultValue)
        {
            return new FloatValueDescriptor(id, decimals, minValueId, maxValueId, defaultValue);
        }

        public static FloatValueDescriptor CreateWithReferencedMaxValue(string id, int decimals, float minValue, string maxValueId, float defaultValue)
        {
            return new FloatValueDescriptor(id, decimals, minValue, maxValueId, defaultValue);
        }

        public static FloatValueDescriptor CreateWithReferencedMinValue(string id, int decimals, string minValueId, float maxValue, float defaultValue)
        {
            return new FloatValueDescriptor(id, decimals, minValueId, maxValue, defaultValue);
        }

        public override DescriptorType DescriptorType => DescriptorType.FloatValue;
    }
}
