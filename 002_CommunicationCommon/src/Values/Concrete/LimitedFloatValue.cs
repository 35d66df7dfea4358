/*
 * Adds an optional minimum reference value and maximum reference value to a FloatValue. The class
 * defines no equality of its own, so the inherited FloatValue comparison applies. That comparison
 * checks the exact runtime type, but it does not compare these two members.
 */
using System;

namespace Communication.Common.Values.Concrete
{
    /// <inheritdoc />
    /// <summary>
    /// Represents a limited float value
    /// </summary>
    [Serializable]
    public class LimitedFloatValue : FloatValue
    {
        /// <summary>
        /// Gets the minimum reference value
        /// </summary>
        public float? MinRefValue { get; }

        /// <summary>
        /// Gets the maximum reference value
        /// </summary>
        public float? MaxRefValue { get; }

        /// <inheritdoc />
        public LimitedFloatValue(string id,
                                 DateTime timeStamp,
                                 float value,
                                 bool isEditable,
                                 float? minRefValue,
                                 float? maxRefValue,
                                 int accuracy = 0)
            : base(id, timeStamp, value, isEditable, accuracy)
        {
            // In this form the base's minimum, maximum and default stay null.
            MinRefValue = minRefValue;
            MaxRefValue = maxRefValue;
        }

        /// <inheritdoc />
        public LimitedFloatValue(string id,
                                 DateTime timeStamp,
                                 float value,
                                 bool isEditable,
                                 float? minimum,
                                 float? maximum,
                                 float? defaultValue,
                                 float? minRefValue,
                                 float? maxRefValue,
                                 int accuracy = 0)
            : base(id, timeStamp, value, isEditable, minimum, maximum, defaultValue, accuracy)
        {
            // All three base limits and both reference values are set here, and each may be null
            // independently of the others.
            MinRefValue = minRefValue;
            MaxRefValue = maxRefValue;
        }
    }
}
