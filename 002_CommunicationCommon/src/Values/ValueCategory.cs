/*
 * Serializable value categories, with Unknown at 0 and the other members counting up from there.
 */
using Communication.Common.Data;
using Communication.Common.Data.Text;

using System;

namespace Communication.Common.Values
{
    [Serializable]
    public enum ValueCategory
    {
        Unknown = 0,
        CurrentValue,
        DigitalInput,
        DigitalOutput,
        AnalogOutput,
        ManualOperation,
        /// <summary>
        /// The explicit 6 equals Parameter's implicit position, so GroupingEntry through Internal
        /// run from 7 to 17. A member inserted above it would also take 6, duplicating the value
        /// rather than shifting Parameter.
        /// </summary>
        Parameter = 6,
        GroupingEntry,
        TimeSchedule,
        State,
        StaticValue,
        CounterValue,
        Statistics,
        User,
        Array,
        AppInternals_CustomImpulse,
        AppInternals_Counter,
        Internal
    }
}
