/*
 * Describes a weekly schedule value. It records which TimeScheduleType layout the schedule uses
 * and reports DescriptorType.TimeSchedule for this class and every subclass.
 */
using System;
using Communication.Common.Values.Concrete;

namespace Communication.Common.Values.Descriptor
{
    /// <summary>
    /// Represents a time schedule value
    /// </summary>
    [Serializable]
    public class TimeScheduleValueDescriptor : AbstractValueDescriptor<TimeScheduleValue>
    {
        /// <summary>
        /// Creates the descriptor with a schedule of type <see cref="TimeScheduleType.ValueAsWeek" />
        /// </summary>
        /// <param name="id">id of the value</param>
        public TimeScheduleValueDescriptor(string id)
            : base(id)
        {
            // Public callers always get the ValueAsWeek layout.
            ScheduleType = TimeScheduleType.ValueAsWeek;
        }

        /// <summary>
        /// Creates the descriptor with the given schedule type
        /// </summary>
        /// <param name="id">id of the value</param>
        /// <param name="type">the <see cref="TimeScheduleType" /> of the schedule</param>
        protected TimeScheduleValueDescriptor(string id,
                                              TimeScheduleType type)
            : base(id)
        {
            // Only derived descriptors can choose another layout, as the legacy descriptor does
            // with ValuePerDay.
            ScheduleType = type;
        }

        /// <summary>
        /// Gets the type of the schedule
        /// </summary>
        public TimeScheduleType ScheduleType { get; }

        /// <inheritdoc />
        public override DescriptorType DescriptorType => DescriptorType.TimeSchedule;
    }
}
