/*
 * Describes a DateTimeValue whose minimum and maximum can each be a literal value or the id of
 * another value. The public constructors cover the unbounded case and fully literal limits. Mixed
 * or referenced limits use private constructors that are reachable only through the three static
 * factories, so each combination has its own name.
 */
using System;
using Communication.Common.Values.Concrete;

namespace Communication.Common.Values.Descriptor
{
    [Serializable]
    public class DateTimeValueDescriptor : AbstractValueDescriptor<DateTimeValue>
    {
        public DateTimeValueDescriptor(string id) : base(id)
        {
            
        }

        public DateTimeValueDescriptor(string id, DateTimeValue minValue, DateTimeValue maxValue,
            DateTimeValue defaultValue) : base(id, minValue, maxValue, defaultValue)
        {
        }

        /// <summary>
        /// Both limits are given as ids of other values rather than as DateTimeValue instances.
        /// </summary>
        private DateTimeValueDescriptor(string id, string minValueId, string maxValueId,
            DateTimeValue defaultValue) : base(id, minValueId, maxValueId, defaultValue)
        {
        }

        private DateTimeValueDescriptor(string id, DateTimeValue minValue, string maxValueId,
            DateTimeValue defaultValue) : base(id, minValue, maxValueId, defaultValue)
        {
        }

        private DateTimeValueDescriptor(string id, string minValueId, DateTimeValue maxValue,
            DateTimeValue defaultValue) : base(id, minValueId, maxValue, defaultValue)
        {
        }

        /// <summary>
        /// Each factory forwards to the private constructor with the matching parameter types; only
        /// the default stays a literal in every case.
        /// </summary>
        public static DateTimeValueDescriptor CreateWithReferencedMinMaxValue(string id, string minValueId, string maxValueId, DateTimeValue defaultValue)
        {
            return new DateTimeValueDescriptor(id, minValueId, maxValueId, defaultValue);
        }

        public static DateTimeValueDescriptor CreateWithReferencedMaxValue(string id, DateTimeValue minValue, string maxValueId, DateTimeValue defaultValue)
        {
            return new DateTimeValueDescriptor(id, minValue, maxValueId, defaultValue);
        }

        public static DateTimeValueDescriptor CreateWithReferencedMinValue(string id, string minValueId, DateTimeValue maxValue, DateTimeValue defaultValue)
        {
            return new DateTimeValueDescriptor(id, minValueId, maxValue, defaultValue);
        }
        
        public override DescriptorType DescriptorType => DescriptorType.DateTime;
    }
}
