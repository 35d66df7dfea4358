/*
 * Shared base for heating-program time frames. It holds two minute counts measured from midnight
 * of a day and gives value equality, hashing and an HH:MM text form. Subclasses add their own
 * fields and build their typed Equals on top of the base typed Equals. The object overload insists
 * on the exact runtime type, so through Equals(object) or the == operator a frame never equals an
 * instance of another subclass.
 */
using System;

namespace Communication.Common.Api.Requests
{
    /// <summary>
    /// Represents a period of time, not necessarily spanning multiple days
    /// </summary>
    [Serializable]
    public abstract class AbstractTimeFrame : IEquatable<AbstractTimeFrame>
    {
        /// <summary>
        /// Gets the total count of minutes from <i>Y 00:00 </i>to the start of this <see cref="AbstractTimeFrame"/> in the coresponding day of the week
        /// </summary>
        public int StartTotalMinutes { get; }
        /// <summary>
        /// Gets the total count of minutes from <i>Y 00:00 </i>to the end of this <see cref="AbstractTimeFrame"/> in the coresponding day of the week
        /// </summary>
        public int EndTotalMinutes { get; }

        /// <summary>
        /// Creates a new <see cref="AbstractTimeFrame"/>
        /// </summary>
        /// <param name="startTotalMinutes">Count of minutes till the start of this <see cref="AbstractTimeFrame"/> of the day it is supposed to be used in</param>
        /// <param name="endTotalMinutes">Count of minutes till the end of this <see cref="AbstractTimeFrame"/> of the day it is supposed to be used in</param>
        protected AbstractTimeFrame(int startTotalMinutes, int endTotalMinutes)
        {
            // No range check: the values are stored as given, and 0 to 1440 is only a convention
            // of callers such as TimeFrame.GetFrameForDay.
            StartTotalMinutes = startTotalMinutes;
            EndTotalMinutes = endTotalMinutes;
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            // Splits the minutes into hours and minutes, e.g. 350 gives 5 and 50, printed as
            // "05:50"; 1440 prints as "24:00" rather than wrapping to "00:00".
            int startHours = StartTotalMinutes / 60;
            int startMins = StartTotalMinutes % 60;

            int endHours = EndTotalMinutes / 60;
            int endMins = EndTotalMinutes % 60;
            return $"TimeFrame {{start: {startHours:D2}:{startMins:D2}, end: {endHours:D2}:{endMins:D2}}}";
        }



        /// <summary>
        /// Checks whether this instance is equal to another instance of an <see cref="AbstractTimeFrame"/>. Henceforth, checks whether the given field values are equal.
        /// </summary>
        /// <param name="other">The other <see cref="AbstractTimeFrame"/> to compare with</param>
        /// <returns><see langword="true"/> if the values of the given fields are equal</returns>
        public bool Equals(AbstractTimeFrame other)
        {
            // This == resolves to the operator below, which calls object.Equals(left, null) and
            // returns false for a non-null instance without re-entering this method.
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Only the two minute counts are compared here; the runtime type check lives in
            // Equals(object).
            return StartTotalMinutes.Equals(other.StartTotalMinutes) &&
                   EndTotalMinutes.Equals(other.EndTotalMinutes);
        }

        /// <summary>
        /// Checks whether this instance is equal to another object. Henceforth, checks whether the given field values are equal.
        /// </summary>
        /// <param name="obj">The other <see cref="AbstractTimeFrame"/> to compare with</param>
        /// <returns><see langword="true"/> if the values of the given fields are equal</returns>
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

            // Requires the exact same runtime type, so frames of different classes with equal
            // minutes are unequal on this path.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            // The cast cannot fail after the type check; it selects the typed overload above.
            return Equals((AbstractTimeFrame)obj);
        }

        /// <summary>
        /// Gets the hash code of this instance
        /// </summary>
        /// <returns>The hash code</returns>
        public override int GetHashCode() => HashCode.Combine(StartTotalMinutes, EndTotalMinutes);

        /// <summary>
        /// Checks the equality of the specified parameters
        /// </summary>
        /// <param name="left">The left parameter</param>
        /// <param name="right">The right parameter</param>
        /// <returns><see langword="true"/> if the values of the given fields are equal</returns>
        public static bool operator ==(AbstractTimeFrame left, AbstractTimeFrame right) => Equals(left, right);

        /// <summary>
        /// Checks the inequality of the specified parameters
        /// </summary>
        /// <param name="left">The left parameter</param>
        /// <param name="right">The right parameter</param>
        /// <returns><see langword="true"/> if the values of the given fields are unequal</returns>
        public static bool operator !=(AbstractTimeFrame left, AbstractTimeFrame right) => !Equals(left, right);
    }
}
