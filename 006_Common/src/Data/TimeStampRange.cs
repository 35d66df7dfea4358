/*
 * Holds a start and end instant for trend data and does interval arithmetic on them: containment,
 * overlap, intersection, hull, shifting and trimming. The two DateTime fields hold the state, and
 * the millisecond properties convert through the BouncyCastle Unix helpers on every read and
 * write. Nothing before the Unix epoch is stored. The setters drop such a value with a warning,
 * while the constructors collapse the whole range to NULL_RANGE. NULL_RANGE, with both ends at the
 * epoch, serves as the empty marker that Intersect returns and that Add and Trim pass over.
 */
using System;

using Org.BouncyCastle.Utilities.Date;

namespace Common.Data
{
    public struct TimeStampRange : IEquatable<TimeStampRange>
    {
        private DateTime _Start;

        private DateTime _End;

        static readonly long UNIX_EPOCH_MS = DateTimeUtilities.DateTimeToUnixMs(DateTimeUtilities.UnixEpoch);

        /// <summary>
        /// Any range with both ends exactly at the epoch equals this value, so Add, Trim and
        /// ToString treat it as empty. default(TimeStampRange) has both ends at DateTime.MinValue
        /// and is not equal to it.
        /// </summary>
        public static readonly TimeStampRange NULL_RANGE = new TimeStampRange(DateTime.UnixEpoch, DateTime.UnixEpoch);

        public long StartMs
        {
            get => DateTimeUtilities.DateTimeToUnixMs(_Start);
            set
            {
                // A rejected value is not clamped: the previous start stays and only a warning is
                // logged.
                if (value < UNIX_EPOCH_MS)
                {
                    Logging.Logger.Default().Warn("Tried to set timestamp range start (ms) outside the maximum bounds!");
                    return;
                }

                _Start = DateTimeUtilities.UnixMsToDateTime(value);
            }
        }

        public long EndMs
        {
            get => DateTimeUtilities.DateTimeToUnixMs(End);
            set
            {
                if (value < UNIX_EPOCH_MS)
                {
                    Logging.Logger.Default().Warn("Tried to set timestamp range end (ms) outside the maximum bounds!");
                    return;
                }

                End = DateTimeUtilities.UnixMsToDateTime(value);
            }
        }

        public DateTime Start
        {
            get => _Start;
            set
            {
                // Start is not checked against End, so a start later than the end is accepted and
                // TotalTimeSpan then turns negative.
                if (value < DateTime.UnixEpoch)
                {
                    Logging.Logger.Default().Warn("Tried to set timestamp range start outside the maximum bounds!");
                    return;
                }

                _Start = value;
            }
        }

        public DateTime End
        {
            get => _End;
            set
            {
                if (value < DateTime.UnixEpoch)
                {
                    Logging.Logger.Default().Warn("Tried to set timestamp range end outside the maximum bounds!");
                    return;
                }

                _End = value;
            }
        }

        /// <summary>
        /// Computed from the millisecond values, so it is negative when End lies before Start, and
        /// NULL_RANGE gives TimeSpan.Zero.
        /// </summary>
        public TimeSpan TotalTimeSpan => TimeSpan.FromMilliseconds(EndMs - StartMs);

        public TimeStampRange(long startMs, long endMs)
        {
            // If either end is before the epoch, both are reset, so the result is NULL_RANGE
            // rather than a half-valid range. For example, a start one millisecond before the
            // epoch gives NULL_RANGE whatever the end is.
            if (startMs < UNIX_EPOCH_MS || endMs < UNIX_EPOCH_MS)
            {
                Logging.Logger.Default().Warn("Tried to set timestamp range outside the maximum bounds!");
                startMs = UNIX_EPOCH_MS;
                endMs = UNIX_EPOCH_MS;
            }

            _Start = DateTimeUtilities.UnixMsToDateTime(startMs);
            _End = DateTimeUtilities.UnixMsToDateTime(endMs);
        }

        public TimeStampRange(DateTime start, DateTime end)
        {
            // Follows the same rule as the millisecond constructor but compares against
            // DateTime.UnixEpoch directly. Start and end are not reordered.
            if (start < DateTime.UnixEpoch || end < DateTime.UnixEpoch)
            {
                Logging.Logger.Default().Warn("Tried to set timestamp range outside the maximum bounds!");
                start = NULL_RANGE.Start;
                end = NULL_RANGE.End;
            }

            _Start = start;
            _End = end;
        }

        /// <summary>
        /// Determines whether a second range is entirely contained inside this range.
        /// </summary>
        public bool Contains(TimeStampRange other) => other.Start >= Start && other.End <= End;

        /// <summary>
        /// Determines whether a second range has any overlap with this range.
        /// </summary>
        public bool Overlaps(TimeStampRange other) => Start <= other.End && other.Start <= End;   //https://stackoverflow.com/questions/563198/whats-the-most-efficent-way-to-calculate-where-two-rectangles-intersect

        public TimeStampRange Intersect(TimeStampRange other)
        {
            // Bounds are inclusive, so ranges that only touch still overlap: 10:00–11:00 with
            // 11:00–12:00 gives the zero-length range 11:00–11:00.
            if (Start <= other.End && other.Start <= End)  //if has any overlap
            {
                // Takes the later of the two starts and the earlier of the two ends, so
                // 10:00–12:00 with 11:00–13:00 gives 11:00–12:00.
                DateTime intersectionStart = Start;
                DateTime intersectionEnd = End;
                if (other.Start > intersectionStart)
                {
                    intersectionStart = other.Start;
                }

                if (other.End < intersectionEnd)
                {
                    intersectionEnd = other.End;
                }

                //intersectionEnd >= intersectionStart  is always true because otherwise there is no overlap
                if (intersectionStart > intersectionEnd)
                {
                    return new TimeStampRange(intersectionEnd, intersectionStart);
                }

                return new TimeStampRange(intersectionStart, intersectionEnd);
            }

            // Disjoint ranges give NULL_RANGE, which looks the same as a real intersection lying
            // exactly at the epoch.
            return NULL_RANGE;
        }

        public TimeStampRange Add(TimeStampRange other)
        {
            // NULL_RANGE acts as the identity on either side, so folding many ranges with Add can
            // start from NULL_RANGE.
            if (this == NULL_RANGE)
            {
                return other;
            }
            if (other == NULL_RANGE)
            {
                return this;
            }

            // Returns the hull, not a set union: 10:00–11:00 added to 13:00–14:00 gives
            // 10:00–14:00, with the gap included.
            var minStart = Start < other.Start ? Start : other.Start;
            var maxEnd = End > other.End ? End : other.End;

            return new TimeStampRange(minStart, maxEnd);
        }

        /// <summary>
        /// Adds both start and end of the internal TimeStampRange with the provided TimeSpan.
        /// Used to apply an offset. Never truncates so total timespan remains unchanged!
        /// </summary>
        public void Add(TimeSpan offset)
        {
            Start = Start.Add(offset);
            End = End.Add(offset);
        }

        /// <summary>
        /// Modifies the current range so that its start/end are not before/after the other range's start/end.
        /// Warning: Range size can change if start/end is modified!
        /// </summary>
        public void Trim(TimeStampRange range)
        {
            // Trimming against NULL_RANGE leaves this range unchanged instead of collapsing it to
            // the epoch.
            if (range.Equals(NULL_RANGE))
            {
                return;
            }

            // Each end is clamped only if it lies outside the other range, so 10:00–12:00 trimmed
            // by 11:00–13:00 becomes 11:00–12:00. Trimming by a range that does not overlap leaves
            // Start after End.
            if (Start < range.Start)
            {
                Start = range.Start;
            }
            if (End > range.End)
            {
                End = range.End;
            }
        }

        public override string ToString()
        {
            // The short date and long time formats come from the current culture, so the text
            // differs between cultures.
            if (Equals(NULL_RANGE))
            {
                return "NULL_RANGE";
            }

            return $"{Start.ToShortDateString()} {Start.ToLongTimeString()} - {End.ToShortDateString()} {End.ToLongTimeString()}";
        }

        public bool Equals(TimeStampRange other)
        {
            // DateTime equality compares ticks only, so ranges with equal instants but different
            // DateTimeKind are equal. GetHashCode hashes the same ticks so the two stay
            // consistent.
            return other.Start == Start && other.End == End;
        }

        public override bool Equals(object obj)
        {
            if (obj is TimeStampRange range)
            {
                return Equals(range);
            }

            return false;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Start.Ticks, End.Ticks);
        }

        public static bool operator ==(TimeStampRange left, TimeStampRange right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(TimeStampRange left, TimeStampRange right)
        {
            return !left.Equals(right);
        }
    }
}
