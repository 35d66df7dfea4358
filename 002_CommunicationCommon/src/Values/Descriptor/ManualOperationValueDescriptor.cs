/*
 * A BooleanValueDescriptor built from an id only, reporting the ManualOperation descriptor type
 * instead of Boolean.
 */
using System;

namespace Communication.Common.Values.Descriptor
{
    [Serializable]
    public class ManualOperationValueDescriptor : BooleanValueDescriptor
    {
        public ManualOperationValueDescriptor(string id) : base(id)
        {
        }

        public override DescriptorType DescriptorType => DescriptorType.ManualOperation;
    }
}
