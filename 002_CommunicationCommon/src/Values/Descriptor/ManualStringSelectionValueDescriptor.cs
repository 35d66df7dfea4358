using System;
using System.Collections.Generic;

namespace Communication.Common.Values.Descriptor
{
    /// <summary>
    /// Selection descriptor that reports the plain StringSelection type; only the class type tells
    /// it apart from its base.
    /// </summary>
    [Serializable]
    public class ManualStringSelectionValueDescriptor : StringSelectionValueDescriptor
    {
        /// <summary>
        ///     Constructor taking the ID and the only possible value of the value descriptor.
        /// </summary>
        /// <param name="id">The identifier for the value represented by the value descriptor.</param>
        /// <param name="possibleValues">
        ///     The range of possible value for this value. The key of the dictionary is the value id
        ///     and the value of the dictionary is the string id to display.
        /// </param>
        public ManualStringSelectionValueDescriptor(string id, IReadOnlyDictionary<int, StringSelectionOption> possibleValues) : base(id, possibleValues)
        {
        }

        /// <summary>
        ///     Constructor taking the ID and the only possible value of the value descriptor.
        /// </summary>
        /// <param name="id">The identifier for the value represented by the value descriptor.</param>
        /// <param name="possibleValues">
        ///     The range of possible value for this value. The key of the dictionary is the value id
        ///     and the value of the dictionary is the string id to display.
        /// </param>
        /// <param name="minValueId">The id of the lower limit of the value.</param>
        /// <param name="maxValueId">The id of the uper limit of the value.</param>
        /// <param name="defaultValueId">
        ///     The id of the default value.
        /// </param>
        public ManualStringSelectionValueDescriptor(string id, IReadOnlyDictionary<int, StringSelectionOption> possibleValues, int minValueId, int maxValueId, int defaultValueId) : base(id, possibleValues, minValueId, maxValueId, defaultValueId)
        {

        }

        /// <summary>
        /// Protected so subclasses can use the forms where limits are ids of other values.
        /// </summary>
        protected ManualStringSelectionValueDescriptor(string id, IReadOnlyDictionary<int, StringSelectionOption> possibleValues,
            string referencedMinValueId, string referencedMaxValueId, int defaultValueId) : base(id,
            possibleValues, referencedMinValueId, referencedMaxValueId, defaultValueId)
        {
        }

        /// <summary>
        /// The minimum is an option key and the maximum is the id of another value.
        /// </summary>
        protected ManualStringSelectionValueDescriptor(string id, IReadOnlyDictionary<int, StringSelectionOption> possibleValues,
            int minValueId, string referencedMaxValueId, int defaultValueId) : base(
            id, possibleValues, minValueId, referencedMaxValueId, defaultValueId)
        {
        }

        /// <summary>
        /// The minimum is the id of another value and the maximum is an option key.
        /// </summary>
        protected ManualStringSelectionValueDescriptor(string id, IReadOnlyDictionary<int, StringSelectionOption> possibleValues,
            string referencedMinValueId, int maxValueId, int defaultValueId) : base(
            id, possibleValues, referencedMinValueId, maxValueId, defaultValueId)
        {
        }

        /// <summary>
        /// Both limits are read from other values; the default stays an option key.
        /// </summary>
        public static ManualStringSelectionValueDescriptor CreateWithReferencedMinMaxValue(string id, IReadOnlyDictionary<int, StringSelectionOption> optionsTextIds, string referencedMinValueId, string referencedMaxValueId, int defaultValueId)
        {
            return new ManualStringSelectionValueDescriptor(id, optionsTextIds, referencedMinValueId, referencedMaxValueId, defaultValueId);
        }

        /// <summary>
        /// Only the maximum is read from another value.
        /// </summary>
        public static ManualStringSelectionValueDescriptor CreateWithReferencedMaxValue(string id, IReadOnlyDictionary<int, StringSelectionOption> optionsTextIds, int minValueId, string referencedMaxValueId, int defaultValueId)
        {
            return new ManualStringSelectionValueDescriptor(id, optionsTextIds, minValueId, referencedMaxValueId, defaultValueId);
        }

        /// <summary>
        /// Only the minimum is read from another value.
        /// </summary>
        public static ManualStringSelectionValueDescriptor CreateWithReferencedMinValue(string id, IReadOnlyDictionary<int, StringSelectionOption> optionsTextIds, string referencedMinValueId, int maxValueId, int defaultValueId)
        {
            return new ManualStringSelectionValueDescriptor(id, optionsTextIds, referencedMinValueId, maxValueId, defaultValueId);
        }

        /// <summary>
        /// Uses the same descriptor type as its base, so code switching on DescriptorType cannot
        /// tell the two apart.
        /// </summary>
        public override DescriptorType DescriptorType => DescriptorType.StringSelection;
    }
}
