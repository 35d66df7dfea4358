/*
 * Describes a boolean value, built from an id with or without a default, and reports the Boolean
 * descriptor type, which subclasses may override.
 */
using System;

namespace Communication.Common.Values.Descriptor
{
    [Serializable]
    public class BooleanValueDescriptor : AbstractValueDescriptor<bool>
    {
        public string MinPathId { get; }

        public string MaxPathId { get; }

        public BooleanValueDescriptor(string id) : base(id)
        {

        }

        public BooleanValueDescriptor(string id, bool defaultValue) : base(id, defaultValue)
        {

        }

        public override DescriptorType DescriptorType => DescriptorType.Boolean;
    }
}
