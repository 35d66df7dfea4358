/*
 * Describes a digital value whose content pairs an on/off flag with a ValueMode, constructed from
 * its id alone.
 */
using System;

namespace Communication.Common.Values.Descriptor
{
    [Serializable]
    public class DigitalValueDescriptor : AbstractValueDescriptor<(bool isOn, ValueMode mode)>
    {
        public DigitalValueDescriptor(string id) : base(id)
        {
        }

        public override DescriptorType DescriptorType => DescriptorType.Digital;
    }
}
