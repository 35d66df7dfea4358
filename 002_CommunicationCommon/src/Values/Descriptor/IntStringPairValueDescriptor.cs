/*
 * Describes an IntStringPairValue and exposes every base constructor form publicly. These forms
 * are: no limits, a default only, literal limits with or without a default, and each mix of
 * literal and id-referenced limits. Unlike most descriptors here it is sealed.
 */
using Communication.Common.Values.Concrete;

namespace Communication.Common.Values.Descriptor
{
    public sealed class IntStringPairValueDescriptor : AbstractValueDescriptor<IntStringPairValue>
    {
        public IntStringPairValueDescriptor(string id) : base(id)
        {

        }

        public IntStringPairValueDescriptor(string id, IntStringPairValue defaultValue) : base(id, defaultValue)
        {

        }

        public IntStringPairValueDescriptor(string id, IntStringPairValue minValue, IntStringPairValue maxValue) : base(id, minValue, maxValue)
        {

        }

        public IntStringPairValueDescriptor(string id, IntStringPairValue minValue, IntStringPairValue maxValue, IntStringPairValue defaultValue) : base(id, minValue, maxValue, defaultValue)
        {

        }

        /// <summary>
        /// The string arguments are ids of other values used as limits. A call passing null for
        /// both limits is ambiguous among the four-argument overloads and does not compile.
        /// </summary>
        public IntStringPairValueDescriptor(string id, string minValueId, string maxValueId, IntStringPairValue defaultValue) : base(id, minValueId, maxValueId, defaultValue)
        {

        }

        public IntStringPairValueDescriptor(string id, IntStringPairValue minValue, string maxValueId, IntStringPairValue defaultValue) : base(id, minValue, maxValueId, defaultValue)
        {

        }

        public IntStringPairValueDescriptor(string id, string minValueId, IntStringPairValue maxValue, IntStringPairValue defaultValue) : base(id, minValueId, maxValue, defaultValue)
        {
        }

        public override DescriptorType DescriptorType => DescriptorType.IntStringPair;
    }
}
