/*
 * Describes a value holding a PointOfTimeValue and always reports DescriptorType.PointOfTime. Its
 * bounds reach AbstractValueDescriptor<PointOfTimeValue> in one of two forms: as PointOfTimeValue
 * literals, or as ids of other values. Only the id-only constructor and the all-literal
 * constructor are public. Every form that names the minimum, the maximum or both by id is private,
 * and outside code reaches it only through the three static Create… factories, which pass their
 * arguments through unchanged. In every form the default value is a literal.
 */
using System;
using Communication.Common.Api.Requests;
using Communication.Common.Values.Concrete;

namespace Communication.Common.Values.Descriptor
{
    /// <summary>
    /// Represents a value that respresent a point of time
    /// The <see cref="IAbstractValue{TValue}.Value"/> will be set to zero as such would be invalid...
    /// </summary>
    [Serializable]
    public class PointOfTimeValueDescriptor : AbstractValueDescriptor<PointOfTimeValue>
    {
        /// <inheritdoc />
        /// <summary>
        /// Represents a value that respresent a point of time
        /// The <see cref="IAbstractValue{TValue}.Value"/> will be set to zero as such would be invalid...
        /// </summary>
        /// <param name="id">The value id</param>
        public PointOfTimeValueDescriptor(string id)
            : base(id)
        {
        }

        /// <inheritdoc />
        /// <summary>
        /// Creates a new <see cref="T:Communication.Common.Values.Descriptor.PointOfTimeValueDescriptor" /> with its literals given
        /// </summary>
        /// <param name="id">id of the value</param>
        /// <param name="minValue">the minimal possible value</param>
        /// <param name="maxValue">the maximal possible value</param>
        /// <param name="defaultValue">the initial value</param>
        public PointOfTimeValueDescriptor(string id,
                                          PointOfTimeValue minValue,
                                          PointOfTimeValue maxValue,
                                          PointOfTimeValue defaultValue)
            : base(id, minValue, maxValue, defaultValue)
        {
        }

        /// <inheritdoc />
        /// <summary>
        /// Creates a new <see cref="T:Communication.Common.Values.Descriptor.PointOfTimeValueDescriptor" /> with its min- and max-values being references with their ids given
        /// </summary>
        /// <param name="id">id of the value</param>
        /// <param name="minValueId">the id of the value that contains the minimal possible value</param>
        /// <param name="maxValueId">the id of the value that contains the maximal possible value</param>
        /// <param name="defaultValue">the initial value</param>
        private PointOfTimeValueDescriptor(string id,
                                           string minValueId,
                                           string maxValueId,
                                           PointOfTimeValue defaultValue)
            : base(id, minValueId, maxValueId, defaultValue)
        {
        }

        /// <inheritdoc />
        /// <summary>
        /// Creates a new <see cref="T:Communication.Common.Values.Descriptor.PointOfTimeValueDescriptor" /> with only the minimal value being a literal
        /// </summary>
        /// <param name="id">id of the value</param>
        /// <param name="minValue">the minimal possible value</param>
        /// <param name="maxValueId">the id of the value that contains the maximal possible value</param>
        /// <param name="defaultValue">the initial value</param>
        private PointOfTimeValueDescriptor(string id,
                                           PointOfTimeValue minValue,
                                           string maxValueId,
                                           PointOfTimeValue defaultValue)
            : base(id, minValue, maxValueId, defaultValue)
        {
        }

        /// <inheritdoc />
        /// <summary>
        /// Creates a new <see cref="T:Communication.Common.Values.Descriptor.PointOfTimeValueDescriptor" /> with only the maximal value being a literal
        /// </summary>
        /// <param name="id">id of the value</param>
        /// <param name="minValueId">the id of the value that contains the minimal possible value</param>
        /// <param name="maxValue">the maximal possible value</param>
        /// <param name="defaultValue">the initial value</param>
        private PointOfTimeValueDescriptor(string id,
                                           string minValueId,
                                           PointOfTimeValue maxValue,
                                           PointOfTimeValue defaultValue)
            : base(id, minValueId, maxValue, defaultValue)
        {
        }

        /// <summary>
        /// Creates a new <see cref="T:Communication.Common.Values.Descriptor.PointOfTimeValueDescriptor" /> with its min- and max-values being references with their ids given
        /// </summary>
        /// <param name="id">id of the value</param>
        /// <param name="minValueId">the id of the value that contains the minimal possible value</param>
        /// <param name="maxValueId">the id of the value that contains the maximal possible value</param>
        /// <param name="defaultValue">the initial value</param>
        public static PointOfTimeValueDescriptor CreateWithReferencedMinMaxValue(string id,
                                                                                 string minValueId,
                                                                                 string maxValueId,
                                                                                 PointOfTimeValue defaultValue)
        {
            // Both bounds are string ids of other values, so the descriptor keeps only these two
            // ids for its limits, while the default stays a literal PointOfTimeValue. Both middle
            // arguments are typed string, so this call resolves to the private (string, string,
            // string, PointOfTimeValue) constructor. That constructor forwards the four arguments
            // to the base in the same order. It is the only way outside code can build a
            // point-of-time descriptor whose limits are both held elsewhere.
            return new PointOfTimeValueDescriptor(id, minValueId, maxValueId, defaultValue);
        }

        /// <summary>
        /// Creates a new <see cref="T:Communication.Common.Values.Descriptor.PointOfTimeValueDescriptor" /> with only the maximal value being a reference
        /// </summary>
        /// <param name="id">id of the value</param>
        /// <param name="minValue">the minimal possible value</param>
        /// <param name="maxValueId">the id of the value that contains the maximal possible value</param>
        /// <param name="defaultValue">the initial value</param>
        public static PointOfTimeValueDescriptor CreateWithReferencedMaxValue(string id,
                                                                              PointOfTimeValue minValue,
                                                                              string maxValueId,
                                                                              PointOfTimeValue defaultValue)
        {
            // The minimum is a literal and the maximum is an id, so the argument types select the
            // private constructor typed (string, PointOfTimeValue, string, PointOfTimeValue). The
            // base then receives a literal lower bound and a referenced upper bound. The default
            // remains a literal, as in every other form. Nothing in this factory checks that the
            // literal minimum lies below whatever the referenced value holds. The arguments reach
            // the base exactly as given.
            return new PointOfTimeValueDescriptor(id, minValue, maxValueId, defaultValue);
        }

        /// <summary>
        /// Creates a new <see cref="T:Communication.Common.Values.Descriptor.PointOfTimeValueDescriptor" /> with only the minimal value being a reference
        /// </summary>
        /// <param name="id">id of the value</param>
        /// <param name="minValueId">the id of the value that contains the minimal possible value</param>
        /// <param name="maxValue">the maximal possible value</param>
        /// <param name="defaultValue">the initial value</param>
        public static PointOfTimeValueDescriptor CreateWithReferencedMinValue(string id,
                                                                              string minValueId,
                                                                              PointOfTimeValue maxValue,
                                                                              PointOfTimeValue defaultValue)
        {
            // This is the mirror of CreateWithReferencedMaxValue: the minimum is an id and the
            // maximum is a literal. The argument types select the private (string, string,
            // PointOfTimeValue, PointOfTimeValue) constructor. That constructor forwards all four
            // arguments to the base unchanged. Nothing here relates the literal maximum or the
            // default to the value behind minValueId.
            return new PointOfTimeValueDescriptor(id, minValueId, maxValue, defaultValue);
        }

        /// <inheritdoc />
        public override DescriptorType DescriptorType => DescriptorType.PointOfTime;
    }
}
