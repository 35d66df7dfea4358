/*
 * Two serializable schedule layouts numbered implicitly: ValuePerDay 0 and ValueAsWeek 1.
 */
using System;

namespace Communication.Common.Values.Descriptor
{
    [Serializable]
    public enum TimeScheduleType
    {
        ValuePerDay,
        ValueAsWeek
    }
}
