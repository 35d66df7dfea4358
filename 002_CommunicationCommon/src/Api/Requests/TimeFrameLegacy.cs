/*
 * Single-day time frame with an enabled flag. It adds IsEnabled to the base minute pair, folds the
 * flag into equality and appends "(enabled)" or "(disabled)" to the base text. Equality runs
 * through a chain: == calls object.Equals, which calls the overridden Equals(object), which checks
 * the exact type and then calls the typed overload to compare the base minutes and the flag. The
 * hash code uses only the minutes. That stays consistent with equality because equal frames always
 * share them; two frames that differ only in IsEnabled simply get the same hash.
 */
using System;

namespace Communication.Common.Api.Requests
{
    /// <summary>
    /// Represents a period of time, not necessarily spanning multiple days
    /// </summary>
    [Serializable]
    public class TimeFrameLegacy : AbstractTimeFrame, IEquatable<TimeFrameLegacy>
    {
        /// <summary>
        /// Gets whether this frame is enabled or not. This has a impact on the times denoted in <see cref="AbstractTimeFrame.StartTotalMinutes"/> and <see cref="AbstractTimeFrame.EndTotalMinutes"/>, because only enabled frames will be considered for the actual heating swtich programm.
        /// </summary>
        public bool IsEnabled { get; }

        /// <summary>
        /// Creates a new <see cref="AbstractTimeFrame"/>
        /// </summary>
        /// <param name="startTotalMinutes">Count of minutes till the start of this <see cref="AbstractTimeFrame"/> of the day it is supposed to be used in</param>
        /// <param name="endTotalMinutes">Count of minutes till the end of this <see cref="AbstractTimeFrame"/> of the day it is supposed to be used in</param>
        /// <param name="isEnabled">Whether this frame is enabled or not</param>
        public TimeFrameLegacy(int startTotalMinutes, int endTotalMinutes, bool isEnabled)
            : base(startTotalMinutes, endTotalMinutes)
        {
            // The flag has no setter, so it cannot change after construction.
            IsEnabled = isEnabled;
        }



        /// <summary>
        /// Checks whether this instance is equal to another instance of an <see cref="AbstractTimeFrame"/>. Henceforth, checks whether the given field values are equal.
        /// </summary>
        /// <param name="other">The other <see cref="TimeFrameLegacy"/> to compare with</param>
        /// <returns><see langword="true"/> if the values of the given fields are equal</returns>
        public bool Equals(TimeFrameLegacy other)
        {
            // Uses this class's == operator, which reduces to object.Equals(other, null) and so
            // returns false for any non-null other without recursion.
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // base.Equals binds to the non-virtual AbstractTimeFrame.Equals(AbstractTimeFrame),
            // which compares the minutes; the flag is then compared here.
            return base.Equals(other) &&
                   IsEnabled == other.IsEnabled;
        }

        /// <summary>
        /// Checks whether this instance is equal to another object. Henceforth, checks whether the given field values are equal.
        /// </summary>
        /// <param name="obj">The other <see cref="TimeFrameLegacy"/> to compare with</param>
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

            // A class derived from TimeFrameLegacy fails this check even with identical values.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            // The cast is guaranteed by the type check above.
            return Equals((TimeFrameLegacy)obj);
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
        public static bool operator ==(TimeFrameLegacy left, TimeFrameLegacy right) => Equals(left, right);

        /// <summary>
        /// Checks the inequality of the specified parameters
        /// </summary>
        /// <param name="left">The left parameter</param>
        /// <param name="right">The right parameter</param>
        /// <returns><see langword="true"/> if the values of the given fields are unequal</returns>
        public static bool operator !=(TimeFrameLegacy left, TimeFrameLegacy right) => !Equals(left, right);

        /// <inheritdoc/>
        public override string ToString() => base.ToString() + (IsEnabled ? " (enabled)" : " (disabled)");
    }
}
