/*
 * Holds a schedule as an ordered read-only list of time frames and has no numeric trend. Equality
 * compares the timestamps and the lists element by element in order, using each
 * AbstractTimeFrame's own Equals; EqualsIgnoreTimestamp compares only the lists. The hash folds in
 * every element's hash in the same order, and ToString prints each frame on its own line inside
 * braces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Communication.Common.Api.Requests;

namespace Communication.Common.Values.Concrete
{
    /// <summary>
    /// A value that holds a schedule
    /// </summary>
    [Serializable]
    public class TimeScheduleValue : AbstractValue<IReadOnlyList<AbstractTimeFrame>>, IEquatable<TimeScheduleValue>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TimeScheduleValue"/> class.
        /// </summary>
        /// <param name="id">The t-nr of this value</param>
        /// <param name="timeStamp">The timestamp of this value</param>
        /// <param name="value">The value that is a collection of schedules</param>
        /// <param name="isEditable"><see langword="true"/> if this value is editable; else, <see langword="false"/></param>
        public TimeScheduleValue(string id, DateTime timeStamp, IReadOnlyList<AbstractTimeFrame> value, bool isEditable)
            : base(id, timeStamp, value, isEditable)
        {
        }

        /// <inheritdoc />
        public override float AsTrendValue => float.NaN;

        /// <inheritdoc />
        public override bool EqualsIgnoreTimestamp(IValue? other)
        {
            if (other == null)
            {
                return false;
            }

            // Only instances of the same runtime type are compared, and the timestamp is not
            // considered.
            return ReferenceEquals(this, other)
                   || other.GetType() == this.GetType() && this.EqualsValueMembers((TimeScheduleValue)other);
        }

        /// <inheritdoc />
        public bool Equals(TimeScheduleValue? other)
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
        private bool EqualsValueMembers(TimeScheduleValue other)
        {
            // SequenceEqual needs equal lengths and pairwise-equal frames at each index, so the
            // same frames in a different order are unequal; it throws if either list is null.
            return this.Value.SequenceEqual(other.Value);
        }

        /// <inheritdoc />
        public override bool Equals(object? obj)
        {
            return ReferenceEquals(this, obj)
                   || obj is not null
                   && obj.GetType() == this.GetType()
                   && this.Equals((TimeScheduleValue)obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // A null list hashes to 0 so that the loop below never runs on null.
            if (this.Value == null)
            {
                return 0;
            }

            var hashCode = new HashCode();
            // Adds the hashes in list order, which matches the order-sensitive equality; an empty
            // list yields the hash of an empty HashCode.
            foreach (var element in this.Value)
            {
                hashCode.Add(element.GetHashCode());
            }

            return hashCode.ToHashCode();
        }

        /// <inheritdoc />
        public static bool operator ==(TimeScheduleValue? left, TimeScheduleValue? right)
        {
            return object.Equals(left, right);
        }

        /// <inheritdoc />
        public static bool operator !=(TimeScheduleValue? left, TimeScheduleValue? right)
        {
            return !object.Equals(left, right);
        }

        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("TimeSchedule {");
            // Each frame's ToString is written on its own line between the opening and closing
            // brace lines.
            foreach (var timeFrame in Value)
            {
                stringBuilder.AppendLine(timeFrame.ToString());
            }

            stringBuilder.AppendLine("}");
            return stringBuilder.ToString();
        }
    }
}
