/*
 * Describes an integer value held as a long. Public constructors cover the unbounded case and
 * literal minimum, maximum and default. Limits given as ids of other values go through the three
 * static factories, which call private constructors so each mix of literal and referenced limits
 * has its own name.
 */
using System;

namespace Communication.Common.Values.Descriptor
{
    [Serializable]
    public class IntValueDescriptor : AbstractValueDescriptor<long>
    {
        public IntValueDescriptor(string id) : base(id)
        {

        }

        public IntValueDescriptor(string id, long minValue, long maxValue, long defaultValue) : base(id, minValue, maxValue, defaultValue)
        {
            
        }

        private IntValueDescriptor(string id, string minValueId, string maxValueId, long defaultValue) : base(
            id, minValueId, maxValueId, defaultValue)
        {
        }

        private IntValueDescriptor(string id, long minValue, string maxValueId, long defaultValue) : base(
            id, minValue, maxValueId, defaultValue)
        {
        }

        private IntValueDescriptor(string id, string minValueId, long maxValue, long defaultValue) : base(
            id, minValueId, maxValue, defaultValue)
        {
        }

        /// <summary>
        /// Both limits are given as value ids; only the default is a literal long.
        /// </summary>
        public static IntValueDescriptor CreateWithReferencedMinMaxValue(string id, string minValueId, string maxValueId, long defaultValue)
        {
            return new IntValueDescriptor(id, minValueId, maxValueId, defaultValue);
        }

        /// <summary>
        /// For example, CreateWithReferencedMaxValue("a", 0, "b", 5) fixes the minimum at 0, names
        /// value b as the maximum and defaults to 5.
        /// </summary>
        public static IntValueDescriptor CreateWithReferencedMaxValue(string id, long minValue, string maxValueId, long defaultValue)
        {
            return new IntValueDescriptor(id, minValue, maxValueId, defaultValue);
        }

        public static IntValueDescriptor CreateWithReferencedMinValue(string id, string minValueId, long maxValue, long defaultValue)
        {
            return new IntValueDescriptor(id, minValueId, maxValue, defaultValue);
        }

        public override DescriptorType DescriptorType => DescriptorType.IntValue;
    }
}
