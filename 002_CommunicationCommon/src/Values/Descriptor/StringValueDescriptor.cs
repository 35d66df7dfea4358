/*
 * Describes a free text value by its allowed length range and always reports
 * DescriptorType.StringValue. Without explicit lengths the range is 0 to 1000.
 */
using System;
using Communication.Common.Api.Requests;

namespace Communication.Common.Values.Descriptor
{
    /// <summary>
    /// A Descriptor to create a pure string selection
    /// </summary>
    [Serializable]
    public class StringValueDescriptor : AbstractValueDescriptor<string>
    {
        /// <summary>
        /// Gets the minimum length of the string value
        /// </summary>
        public int MinLength { get; }

        /// <summary>
        /// Gets the maximum length of the string value
        /// Set to one thousand per default
        /// </summary>
        public int MaxLength { get; } = 1000;

        /// <inheritdoc />
        /// <summary>
        /// StringValueDescriptor
        /// </summary>
        /// <param name="id">The id</param>
        public StringValueDescriptor(string id)
            : base(id)
        {
        }

        /// <inheritdoc />
        /// <summary>
        /// StringValueDescriptor
        /// </summary>
        /// <param name="id">The id</param>
        /// <param name="minLength">The minimum string length</param>
        /// <param name="maxLength">The maximum string length</param>
        public StringValueDescriptor(string id,
                                     int minLength,
                                     int maxLength)
            : base(id)
        {
            // Equal lengths are accepted, so (3, 3) allows exactly one length. A pair such as (5,
            // 3) throws ArgumentException before either property is assigned.
            if (minLength > maxLength)
            {
                throw new ArgumentException("Min length cannot be greater than max length!");
            }

            // These assignments replace the 1000 set by the property initializer, which runs
            // before this body.
            MinLength = minLength;
            MaxLength = maxLength;
        }

        /// <inheritdoc />
        public override DescriptorType DescriptorType => DescriptorType.StringValue;
    }
}
