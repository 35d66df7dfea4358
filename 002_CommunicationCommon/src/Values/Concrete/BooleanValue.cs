/*
 * Holds a boolean setting plus an optional default value that only this assembly can set. Equals
 * and == require the same runtime type, timestamp, value and default. EqualsIgnoreTimestamp
 * ignores only the timestamp. For trends, true maps to 1 and false to 0.
 */
using System;
using System.Runtime.CompilerServices;

namespace Communication.Common.Values.Concrete
{
    /// <inheritdoc />
    /// <summary>
    /// Represents a boolean value which can be set
    /// </summary>
    public class BooleanValue : AbstractValue<bool>, IEquatable<BooleanValue>
    {
        /// <summary>
        /// These are the trend numbers for the two states, returned by AsTrendValue.
        /// </summary>
        private const float TREND_VALUE_TRUE = 1.0f;
        private const float TREND_VALUE_FALSE = 0.0f;

        /// <summary>
        /// Gets the default value
        /// </summary>
        public bool? DefaultValue { get; internal set; }

        /// <inheritdoc />
        /// <summary>
        /// Represents a boolean value which can be set
        /// </summary>
        /// <param name="id"> Id of the value </param>
        /// <param name="timeStamp">Timestamp of this value's creation</param>
        /// <param name="value">Value</param>
        /// <param name="isEditable">true, if this value can be set; false if it is read-only</param>
        public BooleanValue(string id,
                            DateTime timeStamp,
                            bool value,
                            bool isEditable)
            : base(id, timeStamp, value, isEditable)
        {
        }

        /// <inheritdoc />
        public override float AsTrendValue => Value ? TREND_VALUE_TRUE : TREND_VALUE_FALSE;

        /// <inheritdoc />
        public override bool EqualsIgnoreTimestamp(IValue other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return other.GetType() == GetType()
                   && EqualsValueMembers((BooleanValue)other);
        }

        /// <inheritdoc />
        public bool Equals(BooleanValue other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // The timestamp is checked first, then the value and the default.
            return Timestamp == other.Timestamp
                   && EqualsValueMembers(other);
        }

        /// <summary>
        /// EqualsValueMembers
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool EqualsValueMembers(BooleanValue other)
        {
            // DefaultValue is a nullable bool, so null equals null but null never equals false.
            // Two values that are both false compare unequal when one has DefaultValue null and
            // the other has false.
            return Value == other.Value
                   && DefaultValue == other.DefaultValue;
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return obj.GetType() == GetType()
                   && Equals((BooleanValue)obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Only the value is hashed. Objects equal under Equals always share it, even though
            // the default and the timestamp are left out.
            return Value.GetHashCode();
        }

        /// <summary>
        /// Equality operator
        /// </summary>
        /// <param name="left"></param>
        /// <param name="right"></param>
        public static bool operator ==(BooleanValue left,
                                       BooleanValue right)
        {
            // Static object.Equals handles null on either side before it calls the virtual Equals.
            return Equals(left, right);
        }

        /// <summary>
        /// Inequality operator
        /// </summary>
        /// <param name="left"></param>
        /// <param name="right"></param>
        public static bool operator !=(BooleanValue left,
                                       BooleanValue right)
        {
            return !Equals(left, right);
        }
    }
}
