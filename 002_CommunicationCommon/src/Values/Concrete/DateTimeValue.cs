/*
 * Holds a date and time as a DateTimeOffset, separate from the DateTime timestamp of the reading
 * itself. Unlike the other value types here, the typed Equals and == compare only the held
 * DateTimeOffset and not the timestamp. For two DateTimeValue objects, Equals and
 * EqualsIgnoreTimestamp therefore give the same result. Both comparisons go by instant in time,
 * not by offset. For trends, the instant becomes Unix seconds, converted to float.
 */
using System;
using System.Runtime.CompilerServices;

namespace Communication.Common.Values.Concrete
{
    /// <inheritdoc />
    /// <summary>
    /// Represents a date and time value
    /// </summary>
    [Serializable]
    public class DateTimeValue : AbstractValue<DateTimeOffset>, IEquatable<DateTimeValue>
    {
        /// <inheritdoc />
        /// <summary>
        /// Represents a date-time value
        /// </summary>
        /// <param name="id"> Id of the value </param>
        /// <param name="timestamp">Timestamp of the value</param>
        /// <param name="value">date and time</param>
        /// <param name="isEditable">true, if this value can be set; false if it is read-only</param>
        public DateTimeValue(string id,
                             DateTime timestamp,
                             DateTimeOffset value,
                             bool isEditable)
            : base(id, timestamp, value, isEditable)
        {
        }

        /// <inheritdoc />
        public override float AsTrendValue => Value.ToUnixTimeSeconds();

        /// <inheritdoc />
        public override bool EqualsIgnoreTimestamp(IValue other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // The exact type match guards the cast to DateTimeValue.
            return other.GetType() == GetType()
                   && EqualsValueMembers((DateTimeValue)other);
        }

        /// <inheritdoc />
        public bool Equals(DateTimeValue other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // The timestamp is not part of this comparison. DateTimeOffset.Equals compares UTC
            // instants, so 12:00 at +01:00 and 11:00 at +00:00 count as equal.
            return Value.Equals(other.Value);
        }

        /// <summary>
        /// EqualsValueMembers
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool EqualsValueMembers(DateTimeValue other)
        {
            // The DateTimeOffset == operator also compares instants, so this agrees with the typed
            // Equals above.
            return Value == other.Value;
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
                   && Equals((DateTimeValue)obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // DateTimeOffset hashes its UTC instant, so values that are equal across different
            // offsets also hash alike.
            return Value.GetHashCode();
        }

        /// <summary>
        /// Equality operator
        /// </summary>
        /// <param name="left"></param>
        /// <param name="right"></param>
        public static bool operator ==(DateTimeValue left,
                                       DateTimeValue right)
        {
            return Equals(left, right);
        }

        /// <summary>
        /// Inequality operator
        /// </summary>
        /// <param name="left"></param>
        /// <param name="right"></param>
        public static bool operator !=(DateTimeValue left,
                                       DateTimeValue right)
        {
            return !Equals(left, right);
        }
    }
}
