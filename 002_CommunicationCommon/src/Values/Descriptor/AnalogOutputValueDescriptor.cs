/*
 * Describes an analog output value whose limits are fixed AnalogOutputValue instances, and reports
 * the AnalogOutput descriptor type.
 */
using System;
using Communication.Common.Values.Concrete;

namespace Communication.Common.Values.Descriptor
{
    [Serializable]
    public class AnalogOutputValueDescriptor : AbstractValueDescriptor<AnalogOutputValue>
    {
        private const int MIN_VALUE = 0;
        private const int MAX_VALUE = 100;

        public override DescriptorType DescriptorType => DescriptorType.AnalogOutput;

        /// <summary>
        /// The minimum pairs 0 with Automatic mode and the maximum pairs 100 with Manual mode; both
        /// use the default timestamp.
        /// </summary>
        public AnalogOutputValueDescriptor(string id) : base(id, new AnalogOutputValue("fixed", IValue.TIME_STAMP_DEFAULT, MIN_VALUE, ValueMode.Automatic, true), new AnalogOutputValue("fixed", IValue.TIME_STAMP_DEFAULT, MAX_VALUE, ValueMode.Manual, true))
        {
        }
    }
}
