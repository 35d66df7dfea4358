/*
 * Holds a point of time as a whole number of minutes and reports that number directly as its trend
 * value. EqualsIgnoreTimestamp goes through the private EqualsValueMembers, while the typed Equals
 * also requires equal timestamps. The hash and the operators build on the same integer.
 */
using System;
using System.Runtime.CompilerServices;

namespace Communication.Common.Values.Concrete
{
    /// <summary>
    /// A value that holds a point of time value
    /// </summary>
    [Serializable]
    public class PointOfTimeValue : AbstractValue<int>, IEquatable<PointOfTimeValue>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PointOfTimeValue"/> class.
        /// </summary>
        /// <param name="id">The t-nr of this value</param>
        /// <param name="timeStamp">The timestamp of this value</param>
        /// <param name="timeInMinutes">The value that represents a specific point of time</param>
        /// <param name="isEditable"><see langword="true"/> if this value is editable; else, <see langword="false"/></param>
        public PointOfTimeValue(string id, DateTime timeStamp, int timeInMinutes, bool isEditable)
            : base(id, timeStamp, timeInMinutes, isEditable)
        {
        }

        /// <inheritdoc />
        public override float AsTrendValue => this.Value;

        /// <inheritdoc />
        public override bool EqualsIgnoreTimestamp(IValue? other)
        {
            if (other == null)
            {
                return false;
            }

            // Only instances of exactly the same runtime type are compared by their minutes.
            return ReferenceEquals(this, other)
                   || other.GetType() == this.GetType() && this.EqualsValueMembers((PointOfTimeValue)other);
        }

        /// <inheritdoc />
        public bool Equals(PointOfTimeValue? other)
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
        private bool EqualsValueMembers(PointOfTimeValue other)
        {
            // Plain integer comparison of the minute counts.
            return this.Value == other.Value;
        }

        /// <inheritdoc />
        public override bool Equals(object? obj)
        {
            // The exact-type check keeps subclasses from matching and guards the cast that
            // follows.
            return ReferenceEquals(this, obj)
                   || obj is not null
                   && obj.GetType() == this.GetType()
                   && this.Equals((PointOfTimeValue)obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Int32 hashing returns the number itself, so a value of 390 minutes hashes to 390.
            return this.Value.GetHashCode();
        }

        /// <inheritdoc />
        public static bool operator ==(PointOfTimeValue? left, PointOfTimeValue? right)
        {
            // Two nulls are equal and a single null is unequal; otherwise Equals(object) decides.
            return object.Equals(left, right);
        }

        /// <inheritdoc />
        public static bool operator !=(PointOfTimeValue? left, PointOfTimeValue? right)
        {
            return !object.Equals(left, right);
        }
    }
}
