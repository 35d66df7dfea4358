/*
 * Immutable pair of times marking where a schedule phase begins and ends. The converter reads both
 * as offsets from the start of the hour scale and treats an End before Start as zero length.
 */
using System;

namespace Visualization.App.View.Controls
{
    public readonly struct TimeSpanTuple : IEquatable<TimeSpanTuple>
    {
        public TimeSpan Start { get; }

        public TimeSpan End { get; }

        public TimeSpanTuple(TimeSpan start, TimeSpan end)
        {
            Start = start;
            End = end;
        }

        /// <summary>
        /// Two tuples are equal only if both Start and End match, and GetHashCode combines the same
        /// two fields, so equal tuples hash alike.
        /// </summary>
        public bool Equals(TimeSpanTuple other)
        {
            return this.Start.Equals(other.Start)
                   && this.End.Equals(other.End);
        }

        /// <summary>
        /// Null, or an object of any other type, compares unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is TimeSpanTuple tuple)
            {
                return Equals(tuple);
            }

            return false;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Start, End);
        }

        public static bool operator ==(TimeSpanTuple left, TimeSpanTuple right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(TimeSpanTuple left, TimeSpanTuple right)
        {
            return !left.Equals(right);
        }
    }
}
