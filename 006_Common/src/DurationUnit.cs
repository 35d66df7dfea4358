/*
 * Enumerates time units in an order that is not by size: Minutes is 1 and Milliseconds is 2, so
 * comparing values numerically does not rank the units.
 */
namespace Common
{
    /// <summary>
    /// Duration unit that describes a duration of time.
    /// </summary>
    public enum DurationUnit
    {
        Microseconds,
        Minutes,
        Milliseconds,
        Seconds,
        Hours,
        Days,
        Years
    }
}
