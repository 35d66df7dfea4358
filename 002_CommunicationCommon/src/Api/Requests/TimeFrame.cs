/*
 * Heating-program time frame that can span several days of the week, with a start day and minute
 * and an end day and minute. DoesAffectDay decides whether a day lies in the span by walking the
 * week from StartDay to EndDay, wrapping past Saturday. GetFrameForDay uses it to return that
 * day's minute window. AsSingleDayFrames splits a multi-day frame into one same-day frame per
 * covered day by calling GetFrameForDay for each day. Equality compares both days and both minute
 * counts, and Clone copies all four immutable values into a new instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common.Util;

namespace Communication.Common.Api.Requests
{
    /// <summary>
    /// Represents period of time, representing a timespan over multiple days
    /// </summary>
    [Serializable]
    public class TimeFrame : AbstractTimeFrame, IEquatable<TimeFrame>, ICloneable
    {
        /// <summary>
        /// Gets the start day of this <see cref="TimeFrame"/>
        /// </summary>
        public DayOfWeek StartDay { get; }

        /// <summary>
        /// Gets the end day of this <see cref="TimeFrame"/>
        /// </summary>
        public DayOfWeek EndDay { get; }

        /// <summary>
        /// Creates a new <see cref="TimeFrame"/>
        /// </summary>
        /// <param name="startDay">The start day of this <see cref="TimeFrame"/></param>
        /// <param name="startTotalMinutes">Count of minutes till the start of this <see cref="TimeFrame"/> of the <see cref="StartDay"/></param>
        /// <param name="endDay">The end day of this <see cref="TimeFrame"/></param>
        /// <param name="endTotalMinutes">Count of minutes till the end of this <see cref="TimeFrame"/> of the <see cref="EndDay"/></param>
        public TimeFrame(DayOfWeek startDay, int startTotalMinutes, DayOfWeek endDay, int endTotalMinutes)
            : base(startTotalMinutes, endTotalMinutes)
        {
            // Days are stored as given; a start day after the end day, such as Friday to Monday,
            // is a valid frame that wraps over the weekend.
            StartDay = startDay;
            EndDay = endDay;
        }



        /// <summary>
        /// Checks whether this instance is equal to another instance of a <see cref="TimeFrame"/>. Henceforth, checks whether the given field values are equal.
        /// </summary>
        /// <param name="other">The other <see cref="TimeFrame"/> to compare with</param>
        /// <returns><see langword="true"/> if the values of the given fields are equal</returns>
        public bool Equals(TimeFrame other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // base.Equals binds to the non-virtual AbstractTimeFrame.Equals(AbstractTimeFrame) for
            // the minutes, and then both days are compared.
            return base.Equals(other)
                && StartDay.Equals(other.StartDay)
                && EndDay.Equals(other.EndDay);
        }

        /// <summary>
        /// Checks whether this instance is equal to another object. Henceforth, checks whether the given field values are equal.
        /// </summary>
        /// <param name="obj">The other <see cref="TimeFrame"/> to compare with</param>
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

            // Exact type match is required, so a TimeFrame never equals a TimeFrameLegacy even
            // when the minutes match.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((TimeFrame)obj);
        }

        /// <summary>
        /// Gets the hash code of this instance
        /// </summary>
        /// <returns>The hash code</returns>
        public override int GetHashCode() => HashCode.Combine(StartDay, StartTotalMinutes, EndDay, EndTotalMinutes);

        /// <summary>
        /// Checks the equality of the specified parameters
        /// </summary>
        /// <param name="left">The left parameter</param>
        /// <param name="right">The right parameter</param>
        /// <returns><see langword="true"/> if the values of the given fields are equal</returns>
        public static bool operator ==(TimeFrame left, TimeFrame right) => Equals(left, right);

        /// <summary>
        /// Checks the inequality of the specified parameters
        /// </summary>
        /// <param name="left">The left parameter</param>
        /// <param name="right">The right parameter</param>
        /// <returns><see langword="true"/> if the values of the given fields are unequal</returns>
        public static bool operator !=(TimeFrame left, TimeFrame right) => !Equals(left, right);

        /// <inheritdoc/>
        public override string ToString() => base.ToString() + $" ({StartDay} - {EndDay})";

        /// <summary>
        /// Gets whether the specified <see cref="DayOfWeek"/> is affected by this <see cref="TimeFrame"/>
        /// </summary>
        /// <param name="dayOfWeek">The <see cref="DayOfWeek"/> to check</param>
        /// <returns><see langword="true"/> if this <see cref="TimeFrame"/> affects the specified <see cref="DayOfWeek"/> somehow</returns>
        public bool DoesAffectDay(DayOfWeek dayOfWeek)
        {
            // The start and end days always count as affected, whatever their minutes.
            if (dayOfWeek == StartDay || dayOfWeek == EndDay)
            {
                return true;
            }

            // With equal days only that one day is affected. Without this return, the walk below
            // would wrap a full week and report every day as affected.
            if (StartDay == EndDay)
            {
                return false;
            }

            // DayOfWeek values run from Sunday (0) to Saturday (6), so i % 7 walks Sunday first
            // and wraps back to Sunday after Saturday.
            DayOfWeek[] allValues = Enum.GetValues(typeof(DayOfWeek)).Cast<DayOfWeek>().ToArray();
            bool hadStartYet = false;
            bool reachedEndDay = false;
            // i counts steps over at most two passes of the week. The loop ends after 15 steps
            // even if StartDay or EndDay is not a defined DayOfWeek value, and then the method
            // returns false.
            int i = 0; // Safety net!
            do
            {
                int index = i++ % 7;
                DayOfWeek value = allValues[index];
                // Once the start day has been passed, the first match of EndDay stops the walk,
                // and any match of dayOfWeek before it lies inside the span. Example, Friday to
                // Monday, asking for Sunday: step 5 hits Friday and sets the flag, step 6 passes
                // Saturday, and step 7 wraps to Sunday and returns true. Asking for Wednesday, the
                // walk reaches Monday at step 8 and ends with false.
                if (hadStartYet)
                {
                    if (value == EndDay)
                    {
                        reachedEndDay = true;
                    }
                    else if (value == dayOfWeek)
                    {
                        return true;
                    }
                }
                else if (value == StartDay)
                {
                    hadStartYet = true;
                }
            } while (!reachedEndDay && i <= 7 * 2);

            // Reached when EndDay came before dayOfWeek, or when the 15-step limit ran out without
            // a match.
            return false;
        }

        /// <summary>
        /// Gets a tuple containing the minutes of day of the specified <paramref name="dayOfWeek"/>. If the <paramref name="dayOfWeek"/> is the same as <see cref="StartDay"/>, the Item1 will equal <see cref="AbstractTimeFrame.StartTotalMinutes"/>, same for <see cref="EndDay"/> and Item2.<br />
        /// If you use <see cref="StartDay"/> and <see cref="EndDay"/> (and they are equal), the result corresponds to <see cref="AbstractTimeFrame.StartTotalMinutes"/> and <see cref="AbstractTimeFrame.EndTotalMinutes"/>.<br />
        /// Otherwise you will always have that <c>StartTotalMinutes</c> is 0 and that <c>EndTotalMinutes</c> is <c>24*60</c>, excluding <see cref="StartDay"/> and/or <see cref="EndDay"/>, where <c>StartTotalMinutes = <see cref="AbstractTimeFrame.StartTotalMinutes"/></c> and/or <c>EndTotalMinutes = <see cref="AbstractTimeFrame.EndTotalMinutes"/></c>.
        /// </summary>
        /// <param name="dayOfWeek">The <see cref="DayOfWeek"/> to get the frame for</param>
        /// <returns>A tuple where Item1 represents <c>StartTotalMinutes</c> and Item2 represents <c>EndTotalMinutes</c><br />or <c>(-1, -1)</c> if <see cref="DoesAffectDay(DayOfWeek)"/> returned <see langword="false"/></returns>
        public (int, int) GetFrameForDay(DayOfWeek dayOfWeek)
        {
            // When both days equal the requested day, the stored minutes are returned unchanged,
            // even if the end lies before the start.
            if (StartDay == dayOfWeek && EndDay == dayOfWeek)
            {
                return (StartTotalMinutes, EndTotalMinutes);
            }

            // (-1, -1) marks an unaffected day. This includes every other day when StartDay equals
            // EndDay.
            if (!DoesAffectDay(dayOfWeek))
            {
                return (-1, -1);
            }

            // Example for Monday 350 to Friday 465: Monday gives (350, 1440), Wednesday gives (0,
            // 1440), Friday gives (0, 465) and Saturday gives (-1, -1). 1440 is 24 * 60, the end
            // of the day.
            if (StartDay == dayOfWeek)
            {
                return (StartTotalMinutes, 1440);
            }
            // Checked after the start day, so the first day keeps its start minute and the last
            // day starts at midnight.
            if (EndDay == dayOfWeek)
            {
                return (0, EndTotalMinutes);
            }

            return (0, 1440);
        }

        /// <summary>
        /// Converts the current <see cref="TimeFrame"/> into an <see cref="IEnumerable{TimeFrame}"/>. If <see cref="StartDay"/> is <see cref="DayOfWeek.Monday"/> and <see cref="EndDay"/> is Friday, the output probably looks like this:
        /// <list type="">
        /// <item><description><c>(Monday)    05:50:00 - 24:00:00</c></description></item>
        /// <item><description><c>(Tuesday)   00:00:00 - 24:00:00</c></description></item>
        /// <item><description><c>(Wednesday) 00:00:00 - 24:00:00</c></description></item>
        /// <item><description><c>(Thursday)  00:00:00 - 24:00:00</c></description></item>
        /// <item><description><c>(Friday)    00:00:00 - 07:45:00</c></description></item>
        /// </list>
        /// </summary>
        /// <returns>An <see cref="IEnumerable{TimeFrame}"/> containing <see cref="TimeFrame"/>s for each day-of-week that is covered by this <see cref="TimeFrame"/></returns>
        public IEnumerable<TimeFrame> AsSingleDayFrames()
        {
            // As an iterator, nothing here runs until the result is enumerated. A same-day frame
            // is yielded as this very instance, not a copy.
            if (StartDay == EndDay)
            {
                yield return this;
            }
            else
            {
                // GetEnumValuesStartingWith supplies the order of days from StartDay onwards; the
                // loop relies on that order reaching EndDay to stop.
                IEnumerable<DayOfWeek> allDaysOfWeek = EnumExtensions.GetEnumValuesStartingWith(StartDay);
                foreach (DayOfWeek currentDay in allDaysOfWeek)
                {
                    // Captured before the yield so the loop can break right after emitting the end
                    // day; otherwise the walk would go on through whatever days the sequence still
                    // holds.
                    bool isLastDay = currentDay == EndDay;
                    (int startTotalMinutes, int endTotalMinutes) = GetFrameForDay(currentDay);

                    // Each emitted frame has equal start and end days, so it prints and compares
                    // as a single-day frame. Monday 350 to Wednesday 465 yields Monday (350,
                    // 1440), Tuesday (0, 1440) and Wednesday (0, 465).
                    yield return new TimeFrame(currentDay, startTotalMinutes, currentDay, endTotalMinutes);

                    if (isLastDay)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Clones the current <see cref="TimeFrame"/>
        /// </summary>
        /// <returns>A new instance of <see cref="TimeFrame"/> that is a clone of this instance</returns>
        public object Clone() => new TimeFrame(StartDay, StartTotalMinutes, EndDay, EndTotalMinutes);
    }
}
