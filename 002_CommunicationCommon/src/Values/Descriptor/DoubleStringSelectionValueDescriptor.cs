using System;
using System.Collections.Generic;

namespace Communication.Common.Values.Descriptor
{
    /// <summary>
    /// Selection with a second option set next to the first; both map an int option id to a
    /// StringSelectionOption.
    /// </summary>
    [Serializable]
    public class DoubleStringSelectionValueDescriptor : StringSelectionValueDescriptor
    {
        /// <summary>
        ///     Gets the second possible values. The key of the dictionary is the value id and the value of the dictionary is the
        ///     string id to display.
        /// </summary>
        public IReadOnlyDictionary<int, StringSelectionOption> SecondPossibleValues { get; }


        /// <summary>
        ///     Constructor taking the ID and the possible values of the value descriptor.
        /// </summary>
        /// <param name="id">The identifier for the value represented by the value descriptor.</param>
        /// <param name="firstPossibleValues">
        ///     The range of possible value for this value. The key of the dictionary is the value id
        ///     and the value of the dictionary is the string id to display.
        /// </param>
        public DoubleStringSelectionValueDescriptor(string id, IReadOnlyDictionary<int, StringSelectionOption> firstPossibleValues,
            IReadOnlyDictionary<int, StringSelectionOption> secondOptionsTextIds) : base(id, firstPossibleValues)
        {
            // A null second set is rejected at once; the first set goes to the base constructor.
            SecondPossibleValues = secondOptionsTextIds ?? throw new ArgumentNullException(nameof(secondOptionsTextIds));
        }

        /// <summary>
        ///     Constructor taking the ID and the possible values of the value descriptor.
        /// </summary>
        /// <param name="id">The identifier for the value represented by the value descriptor.</param>
        /// <param name="firstPossibleValues">
        ///     The range of possible value for this value. The key of the dictionary is the value id
        ///     and the value of the dictionary is the string id to display.
        /// </param>
        /// <param name="minValueId">The lower limit of the value.</param>
        /// <param name="maxValueId">The upper limit of the value.</param>
        /// <param name="defaultValueId">
        ///     The default value.
        /// </param>
        public DoubleStringSelectionValueDescriptor(string id, IReadOnlyDictionary<int, StringSelectionOption> firstPossibleValues,
            IReadOnlyDictionary<int, StringSelectionOption> secondOptionsTextIds, int minValueId, int maxValueId, int defaultValueId) : base(id, firstPossibleValues, minValueId, maxValueId, defaultValueId)
        {
            SecondPossibleValues = secondOptionsTextIds ?? throw new ArgumentNullException(nameof(secondOptionsTextIds));
        }

        /// <summary>
        /// Private; both limits are ids of other values rather than option keys. Reached only
        /// through the factory methods.
        /// </summary>
        private DoubleStringSelectionValueDescriptor(string id, IReadOnlyDictionary<int, StringSelectionOption> firstPossibleValues,
            IReadOnlyDictionary<int, StringSelectionOption> secondOptionsTextIds, string referencedMinValueId, string referencedMaxValueId, int defaultValueId) : base(
                id, firstPossibleValues, referencedMinValueId, referencedMaxValueId, defaultValueId)
        {
            SecondPossibleValues = secondOptionsTextIds ?? throw new ArgumentNullException(nameof(secondOptionsTextIds));
        }

        /// <summary>
        /// The minimum is an option key and the maximum is the id of another value.
        /// </summary>
        private DoubleStringSelectionValueDescriptor(string id, IReadOnlyDictionary<int, StringSelectionOption> firstPossibleValues,
            IReadOnlyDictionary<int, StringSelectionOption> secondOptionsTextIds, int minValueId, string referencedMaxValueId, int defaultValueId) : base(
            id, firstPossibleValues, minValueId, referencedMaxValueId, defaultValueId)
        {
            SecondPossibleValues = secondOptionsTextIds ?? throw new ArgumentNullException(nameof(secondOptionsTextIds));
        }

        /// <summary>
        /// The minimum is the id of another value and the maximum is an option key.
        /// </summary>
        private DoubleStringSelectionValueDescriptor(string id, IReadOnlyDictionary<int, StringSelectionOption> firstPossibleValues,
            IReadOnlyDictionary<int, StringSelectionOption> secondOptionsTextIds, string referencedMinValueId, int maxValueId, int defaultValueId) : base(
            id, firstPossibleValues, referencedMinValueId, maxValueId, defaultValueId)
        {
            SecondPossibleValues = secondOptionsTextIds ?? throw new ArgumentNullException(nameof(secondOptionsTextIds));
        }

        /// <summary>
        /// Both limits are read from other values; the default is still an option key.
        /// </summary>
        public static DoubleStringSelectionValueDescriptor CreateWithReferencedMinMaxValue(string id, IReadOnlyDictionary<int, StringSelectionOption> firstOptionsTextIds, IReadOnlyDictionary<int, StringSelectionOption> secondOptionsTextIds, string referencedMinValueId, string referencedMaxValueId, int defaultValueId)
        {
            return new DoubleStringSelectionValueDescriptor(id, firstOptionsTextIds, secondOptionsTextIds, referencedMinValueId, referencedMaxValueId, defaultValueId);
        }

        /// <summary>
        /// Only the maximum limit is read from another value.
        /// </summary>
        public static DoubleStringSelectionValueDescriptor CreateWithReferencedMaxValue(string id, IReadOnlyDictionary<int, StringSelectionOption> firstOptionsTextIds, IReadOnlyDictionary<int, StringSelectionOption> secondOptionsTextIds, int minValueId, string referencedMaxValueId, int defaultValueId)
        {
            return new DoubleStringSelectionValueDescriptor(id, firstOptionsTextIds, secondOptionsTextIds, minValueId, referencedMaxValueId, defaultValueId);
        }

        /// <summary>
        /// Only the minimum limit is read from another value.
        /// </summary>
        public static DoubleStringSelectionValueDescriptor CreateWithReferencedMinValue(string id, IReadOnlyDictionary<int, StringSelectionOption> firstOptionsTextIds, IReadOnlyDictionary<int, StringSelectionOption> secondOptionsTextIds, string referencedMinValueId, int maxValueId, int defaultValueId)
        {
            return new DoubleStringSelectionValueDescriptor(id, firstOptionsTextIds, secondOptionsTextIds, referencedMinValueId, maxValueId, defaultValueId);
        }
    }
}
