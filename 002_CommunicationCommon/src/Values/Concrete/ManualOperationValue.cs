/*
 * Wraps a single on/off flag for manual operation and maps it to 1 or 0 for trend output. Equality
 * follows the pattern of the other values: EqualsIgnoreTimestamp and Equals both compare the flag
 * through EqualsValueMembers, and Equals also requires equal timestamps. The operators delegate to
 * object.Equals for null handling.
 */
using System;
using System.Runtime.CompilerServices;

namespace Communication.Common.Values.Concrete
{
    /// <summary>
    /// A value to turn on and off the manual operation
    /// </summary>
    public class ManualOperationValue : AbstractValue<bool>, IEquatable<ManualOperationValue>
    {
        /// <summary>
        /// The value for trend values, if the value is on.
        /// </summary>
        private const float TREND_VALUE_IS_ON = 1.0f;

        /// <summary>
        /// The value for trend values, if the value is off.
        /// </summary>
        private const float TREND_VALUE_IS_OFF = 0.0f;

        /// <summary>
        /// Initializes a new instance of the <see cref="ManualOperationValue"/> class.
        /// </summary>
        /// <param name="id">The t-nr of this value.</param>
        /// <param name="timeStamp">The timestamp of this value.</param>
        /// <param name="isTurnedOn"><see langword="true"/> if manual operation is turned on.</param>
        /// <param name="isEditable"><see langword="true"/> if null this value is editable; else, <see langword="false"/>.</param>
        public ManualOperationValue(string id, DateTime timeStamp, bool isTurnedOn, bool isEditable = true)
            : base(id, timeStamp, isTurnedOn, isEditable)
        {
        }

        /// <inheritdoc />
        public override float AsTrendValue => this.Value ? TREND_VALUE_IS_ON : TREND_VALUE_IS_OFF;

        /// <inheritdoc />
        public override bool EqualsIgnoreTimestamp(IValue? other)
        {
            if (other == null)
            {
                return false;
            }

            // Type identity is required, not assignability, so only two instances of the same
            // runtime class are compared by their flag.
            return ReferenceEquals(this, other)
                   || other.GetType() == this.GetType() && this.EqualsValueMembers((ManualOperationValue)other);
        }

        /// <inheritdoc />
        public bool Equals(ManualOperationValue? other)
        {
            if (other == null)
            {
                return false;
            }

            // Cannot use other.Equals: then we would get a recursive call.
            return ReferenceEquals(this, other)
                   || this.Timestamp == other.Timestamp && this.EqualsValueMembers(other);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool EqualsValueMembers(ManualOperationValue other)
        {
            return this.Value == other.Value;
        }

        /// <inheritdoc />
        public override bool Equals(object? obj)
        {
            // The type check comes before the cast, so a boxed bool or any other object yields
            // false rather than an exception.
            return ReferenceEquals(this, obj)
                   || obj is not null
                   && obj.GetType() == this.GetType()
                   && this.Equals((ManualOperationValue)obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Only two hash values occur, one per flag state; equal instances always share a flag,
            // so they also share a hash.
            return this.Value.GetHashCode();
        }

        /// <inheritdoc />
        public static bool operator ==(ManualOperationValue? left, ManualOperationValue? right)
        {
            // Two nulls compare equal, and one null compares unequal without the other operand's
            // members being read.
            return object.Equals(left, right);
        }

        /// <inheritdoc />
        public static bool operator !=(ManualOperationValue? left, ManualOperationValue? right)
        {
            return !object.Equals(left, right);
        }
    }
}
