/*
 * Holds a float reading with an accuracy setting and an optional minimum, maximum and default.
 * Values compare with a tolerance: they count as equal when they differ by no more than an amount
 * derived from DecimalsAccuracy, provided the accuracy and the three optional members match
 * exactly. Equals and == also require the same timestamp and runtime type, while
 * EqualsIgnoreTimestamp ignores the timestamp. The comparison helpers are protected, so derived
 * types can reuse them.
 */
using System;
using System.Runtime.CompilerServices;

namespace Communication.Common.Values.Concrete
{
    /// <inheritdoc />
    /// <summary>
    /// Represents a float value
    /// </summary>
    public class FloatValue : AbstractValue<float>, IEquatable<FloatValue>
    {
        /// <summary>
        /// Gets the minimum decimals to consider in compareing
        /// </summary>
        public int DecimalsAccuracy { get; }

        /// <summary>
        /// Gets the maximum value / constraint
        /// </summary>
        public float? Maximum { get; }

        /// <summary>
        /// Gets the minimum value / constraint
        /// </summary>
        public float? Minimum { get; }

        /// <summary>
        /// Gets the default value
        /// </summary>
        public float? DefaultValue { get; }

        /// <inheritdoc />
        /// <summary>
        /// Represents a float value
        /// </summary>
        /// <param name="id"> Id of the value </param>
        /// <param name="timeStamp">Timestamp of the value</param>
        /// <param name="value">value</param>
        /// <param name="isEditable">true, if this value can be set; false if it is read-only</param>
        /// <param name="accuracy">the amount of meaningful digits after floating point; maximum definable is <see cref="byte.MaxValue" />; maximum applied is 8</param>
        public FloatValue(string id,
                          DateTime timeStamp,
                          float value,
                          bool isEditable,
                          int accuracy = 0)
            : base(id, timeStamp, value, isEditable)
        {
            // This form leaves Minimum, Maximum and DefaultValue null, and stores accuracy exactly
            // as given.
            DecimalsAccuracy = accuracy;
        }

        /// <inheritdoc />
        public FloatValue(string id,
                          DateTime timeStamp,
                          float value,
                          bool isEditable,
                          float? minimum,
                          float? maximum,
                          float? defaultValue,
                          int accuracy = 0)
            : base(id, timeStamp, value, isEditable)
        {
            // All three optional members are stored as given, and each may be null.
            DecimalsAccuracy = accuracy;
            Minimum = minimum;
            Maximum = maximum;
            DefaultValue = defaultValue;
        }

        /// <inheritdoc />
        public override float AsTrendValue => Value;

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

            // The exact type match guards the cast, so a LimitedFloatValue never equals a plain
            // FloatValue.
            return other.GetType() == GetType()
                   && EqualsValueMembers((FloatValue)other);
        }

        /// <inheritdoc />
        public bool Equals(FloatValue other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // The timestamp must match exactly. Only the float value itself is compared with a
            // tolerance.
            return Timestamp == other.Timestamp
                   && EqualsValueMembers(other);
        }

        /// <summary>
        /// EqualsValueMembers
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected bool EqualsValueMembers(FloatValue other)
        {
            // The tolerance comes from this instance's accuracy, but the other side's accuracy
            // must also be equal, so both sides use the same tolerance. With accuracy 2, 1.2345
            // and 1.2350 differ by 0.0005, which is within 0.001, so they are equal; 1.234 and
            // 1.236 differ by 0.002 and are not. The nullable members use Equals, so null matches
            // null.
            var tolerance = GetToleranceFloat();
            return Math.Abs(Value - other.Value) <= tolerance
                   && DecimalsAccuracy == other.DecimalsAccuracy
                   && Minimum.Equals(other.Minimum)
                   && Maximum.Equals(other.Maximum)
                   && DefaultValue.Equals(other.DefaultValue);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected float GetToleranceFloat()
        {
            // An accuracy n from 1 to 6 gives a tolerance of 10 to the power of -(n+1), one
            // decimal finer than the requested digits: 1 gives 0.01 and 6 gives 0.0000001. Zero,
            // negative numbers and anything above 6 all fall to the default of 0.00000001.
            switch (DecimalsAccuracy)
            {
                case 1:
                    return 0.01f;
                case 2:
                    return 0.001f;
                case 3:
                    return 0.0001f;
                case 4:
                    return 0.00001f;
                case 5:
                    return 0.000001f;
                case 6:
                    return 0.0000001f;
                default:
                    return 0.00000001f;
            }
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

            // An exact type match is required before the typed Equals adds the timestamp check.
            return obj.GetType() == GetType()
                   && Equals((FloatValue)obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Value is compared with a tolerance, so only the exactly compared members are hashed.
            unchecked
            {
                var hash = Timestamp.GetHashCode();
                hash = (hash * 397) ^ DecimalsAccuracy;
                hash = (hash * 397) ^ Minimum.GetHashCode();
                hash = (hash * 397) ^ Maximum.GetHashCode();
                hash = (hash * 397) ^ DefaultValue.GetHashCode();
                return hash;
            }
        }

        /// <summary>
        /// Equality operator
        /// </summary>
        /// <param name="left"></param>
        /// <param name="right"></param>
        public static bool operator ==(FloatValue left,
                                       FloatValue right)
        {
            return Equals(left, right);
        }

        /// <summary>
        /// Inequality operator
        /// </summary>
        /// <param name="left"></param>
        /// <param name="right"></param>
        public static bool operator !=(FloatValue left,
                                       FloatValue right)
        {
            return !Equals(left, right);
        }
    }
}
