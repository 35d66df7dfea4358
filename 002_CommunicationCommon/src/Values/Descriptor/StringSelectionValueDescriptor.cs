/*
 * StringSelectionOption bundles one selectable choice: an integer key, the text id shown for it,
 * and optionally an icon id and the permission needed to pick it. StringSelectionValueDescriptor
 * describes a value whose content is a plain int. It pairs that int with a read-only dictionary
 * from each allowed number to its option, so a client can show option texts while only the number
 * is exchanged. Bounds and default reach AbstractValueDescriptor<int> as int literals, or, for min
 * and max, as ids of other values. The id-only and all-literal constructors are public. The mixed
 * and referenced ones are protected and are exposed through three static factories.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Communication.Common.Api.Requests;
using Communication.Common.Data.Text;

namespace Communication.Common.Values.Descriptor
{
    /// <summary>
    /// SelectionOption
    /// </summary>
    [Serializable]
    public class StringSelectionOption
    {
        /// <summary>
        /// Gets the assigned value
        /// </summary>
        public int Key { get; }

        /// <summary>
        /// Gets the id of the text to display
        /// </summary>
        public ITextId TextId { get; }

        /// <summary>
        /// Gets an icon to show
        /// </summary>
        public string IconId { get; }

        /// <summary>
        /// Gets all permissions needed to change the value based on this selection option id
        /// </summary>
        public Permission WritePermission { get; }

        /// <summary>
        /// Creates the object
        /// </summary>
        /// <param name="key">the match</param>
        /// <param name="textId">the <see cref="ITextId" /> for the display name</param>
        public StringSelectionOption(int key,
                                     ITextId textId)
        {
            // This short form leaves IconId null and WritePermission at the default of its type.
            // All members are get-only, so an option cannot change after construction.
            Key = key;
            TextId = textId;
        }

        /// <summary>
        /// Creates the object
        /// </summary>
        /// <param name="key">the match</param>
        /// <param name="textId">the <see cref="ITextId" /> for the display name</param>
        /// <param name="iconId">the identifier to receive an image representing this selection option value</param>
        /// <param name="writePermission">the permissions to which selecting this option is restricted</param>
        public StringSelectionOption(int key,
                                     ITextId textId,
                                     string iconId,
                                     Permission writePermission)
        {
            // All four members are set once here. Nothing ties Key to the dictionary key under
            // which the option is later stored in PossibleValues, so the two can differ.
            Key = key;
            TextId = textId;
            IconId = iconId;
            WritePermission = writePermission;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // Builds a one-line text of the form StringSelectionOption { Key=5, TextId='…',
            // IconId=…, WritePermission=… }. The properties always appear in this fixed order.
            var str = new StringBuilder();
            str.Append(nameof(StringSelectionOption));
            str.Append(" { ");
            // The key is formatted with the invariant culture, so the text, including the sign of
            // a negative key, does not depend on the current culture.
            str.Append(nameof(Key)).Append("=").Append(Key.ToString(CultureInfo.InvariantCulture));
            str.Append(", ");
            // TextId goes through StringBuilder.Append(object), which appends the object's own
            // ToString text. When TextId is null it appends nothing, leaving just the two quotes.
            str.Append(nameof(TextId)).Append("='").Append(TextId).Append("'");
            str.Append(", ");
            // IconId is not quoted. For options made with the two-argument constructor it is null,
            // so the text reads IconId= with nothing after the sign.
            str.Append(nameof(IconId)).Append("=").Append(IconId);
            str.Append(", ");
            // WritePermission is likewise appended through its own ToString text.
            str.Append(nameof(WritePermission)).Append("=").Append(WritePermission);
            str.Append(" }");

            return str.ToString();
        }
    }

    /// <summary>
    /// Represents a value that can hold a selection of presets as values
    /// <see cref="IValueDescriptor.DescriptorType" /> is set to <see cref="Values.DescriptorType.StringSelection" />
    /// Their value itself is a normal <see cref="int" />
    /// </summary>
    [Serializable]
    public class StringSelectionValueDescriptor : AbstractValueDescriptor<int>
    {
        /// <summary>
        /// Gets a dictionary that maps from i to j for a in to-display value i and returned value j
        /// </summary>
        public IReadOnlyDictionary<int, StringSelectionOption> PossibleValues { get; }

        /// <summary>
        /// Creates a new <see cref="StringSelectionValueDescriptor" /> for objects without any other referencing values
        /// </summary>
        /// <param name="id">id of the value</param>
        /// <param name="possibleValues">a <see cref="IReadOnlyDictionary{TKey,TValue}" /> containing the possible values as key and the corresponding <see cref="ITextId" />'s as value</param>
        public StringSelectionValueDescriptor(string id,
                                              IReadOnlyDictionary<int, StringSelectionOption> possibleValues)
            : base(id)
        {
            // The dictionary is kept as the very reference passed in. No min, max or default is
            // set here, because the base receives only the id.
            PossibleValues = possibleValues;
        }

        /// <summary>
        /// Creates a new <see cref="StringSelectionValueDescriptor" /> for objects with min and max values as literals visible in the following:
        /// <example>
        /// OptionsTextIds:
        /// [2] => ("opt1" ,\0)
        /// [5] => ("opt2", \0)
        /// DefaultValue = 5;
        /// minValue = 2;
        /// maxValue = 42;
        /// </example>
        /// </summary>
        /// <param name="id">id of the value</param>
        /// <param name="possibleValues">a <see cref="IReadOnlyDictionary{TKey,TValue}" /> containing the possible values as key and the corresponding <see cref="ITextId" />'s as value</param>
        /// <param name="minValueId">the minimal possible value</param>
        /// <param name="maxValueId">the maximal possible value</param>
        /// <param name="defaultValueId">the initial value</param>
        public StringSelectionValueDescriptor(string id,
                                              IReadOnlyDictionary<int, StringSelectionOption> possibleValues,
                                              int minValueId,
                                              int maxValueId,
                                              int defaultValueId)
            : base(id, minValueId, maxValueId, defaultValueId)
        {
            // Despite their names, minValueId, maxValueId and defaultValueId are int literals that
            // the base gets as minimum, maximum and default. In the documented example, keys 2 and
            // 5 are selectable, the default is 5 and the literal range runs from 2 to 42. This
            // constructor does not check that the default or the bounds appear among the
            // dictionary keys.
            PossibleValues = possibleValues;
        }

        /// <summary>
        /// Creates a new <see cref="StringSelectionValueDescriptor" /> for objects with their min and max refering to other values given by id's.
        /// </summary>
        /// <param name="id">id of the value</param>
        /// <param name="possibleValues">a <see cref="IReadOnlyDictionary{TKey,TValue}" /> containing the possible values as key and the corresponding <see cref="ITextId" />'s as value</param>
        /// <param name="referencedMinValueId">the id of the minimal possible values value</param>
        /// <param name="referencedMaxValueId">the id of the maximal possible values value</param>
        /// <param name="defaultValueId">the initial value</param>
        protected StringSelectionValueDescriptor(string id,
                                                 IReadOnlyDictionary<int, StringSelectionOption> possibleValues,
                                                 string referencedMinValueId,
                                                 string referencedMaxValueId,
                                                 int defaultValueId)
            : base(id, referencedMinValueId, referencedMaxValueId, defaultValueId)
        {
            // Both bounds are string ids of other values, while the default stays an int literal.
            // This overload is protected, so outside code reaches it only through
            // CreateWithReferencedMinMaxValue or through a subclass.
            PossibleValues = possibleValues;
        }

        /// <summary>
        /// Creates a new <see cref="StringSelectionValueDescriptor" /> for objects with only the maximal value being a reference to another value given by id.
        /// </summary>
        /// <param name="id">id of the value</param>
        /// <param name="possibleValues">a <see cref="IReadOnlyDictionary{TKey,TValue}" /> containing the possible values as key and the corresponding <see cref="ITextId" />'s as value</param>
        /// <param name="minValueId">the minimal possible value</param>
        /// <param name="referencedMaxValueId">the id of the maximal possible values value</param>
        /// <param name="defaultValueId">the initial value</param>
        protected StringSelectionValueDescriptor(string id,
                                                 IReadOnlyDictionary<int, StringSelectionOption> possibleValues,
                                                 int minValueId,
                                                 string referencedMaxValueId,
                                                 int defaultValueId)
            : base(id, minValueId, referencedMaxValueId, defaultValueId)
        {
            // The minimum is an int literal and the maximum is named by id. Outside code reaches
            // this overload only through CreateWithReferencedMaxValue.
            PossibleValues = possibleValues;
        }

        /// <summary>
        /// Creates a new <see cref="StringSelectionValueDescriptor" /> for objects with only the minimal value being a reference to another value given by id.
        /// </summary>
        /// <param name="id">id of the value</param>
        /// <param name="possibleValues">a <see cref="IReadOnlyDictionary{TKey,TValue}" /> containing the possible values as key and the corresponding <see cref="ITextId" />'s as value</param>
        /// <param name="referencedMinValueId">the id of the minimal possible values value</param>
        /// <param name="maxValueId">the maximal possible value</param>
        /// <param name="defaultValueId">the initial value</param>
        protected StringSelectionValueDescriptor(string id,
                                                 IReadOnlyDictionary<int, StringSelectionOption> possibleValues,
                                                 string referencedMinValueId,
                                                 int maxValueId,
                                                 int defaultValueId)
            : base(id, referencedMinValueId, maxValueId, defaultValueId)
        {
            // The minimum is named by id and the maximum is an int literal. Outside code reaches
            // this overload only through CreateWithReferencedMinValue.
            PossibleValues = possibleValues;
        }

        /// <summary>
        /// Creates a new <see cref="StringSelectionValueDescriptor" /> for objects with their min and max refering to other values given by id's.
        /// </summary>
        /// <param name="id">id of the value</param>
        /// <param name="optionsTextIds">a <see cref="IReadOnlyDictionary{TKey,TValue}" /> containing the possible values as key and the corresponding <see cref="ITextId" />'s as value</param>
        /// <param name="referencedMinValueId">the id of the minimal possible values value</param>
        /// <param name="referencedMaxValueId">the id of the maximal possible values value</param>
        /// <param name="defaultValueId">the id of the value holding the initial value</param>
        public static StringSelectionValueDescriptor CreateWithReferencedMinMaxValue(string id,
                                                                                     IReadOnlyDictionary<int, StringSelectionOption> optionsTextIds,
                                                                                     string referencedMinValueId,
                                                                                     string referencedMaxValueId,
                                                                                     int defaultValueId)
        {
            // Every argument is forwarded unchanged, and the two string bounds select the (string,
            // string) overload. Int and string never convert into each other implicitly, so each
            // factory maps to exactly one protected constructor.
            return new StringSelectionValueDescriptor(id, optionsTextIds, referencedMinValueId, referencedMaxValueId, defaultValueId);
        }

        /// <summary>
        /// Creates a new <see cref="StringSelectionValueDescriptor" /> for objects with only the maximal value being a reference to another value given by id.
        /// </summary>
        /// <param name="id">id of the value</param>
        /// <param name="optionsTextIds">a <see cref="IReadOnlyDictionary{TKey,TValue}" /> containing the possible values as key and the corresponding <see cref="ITextId" />'s as value</param>
        /// <param name="minValueId">the minimal possible value</param>
        /// <param name="referencedMaxValueId">the id of the maximal possible values value</param>
        /// <param name="defaultValueId">the id of the value holding the initial value</param>
        public static StringSelectionValueDescriptor CreateWithReferencedMaxValue(string id,
                                                                                  IReadOnlyDictionary<int, StringSelectionOption> optionsTextIds,
                                                                                  int minValueId,
                                                                                  string referencedMaxValueId,
                                                                                  int defaultValueId)
        {
            // Here the int minimum and the string maximum select the protected (int, string)
            // overload.
            return new StringSelectionValueDescriptor(id, optionsTextIds, minValueId, referencedMaxValueId, defaultValueId);
        }

        /// <summary>
        /// Creates a new <see cref="StringSelectionValueDescriptor" /> for objects with only the minimal value being a reference to another value given by id.
        /// </summary>
        /// <param name="id">id of the value</param>
        /// <param name="optionsTextIds">a <see cref="IReadOnlyDictionary{TKey,TValue}" /> containing the possible values as key and the corresponding <see cref="ITextId" />'s as value</param>
        /// <param name="referencedMinValueId">the id of the minimal possible values value</param>
        /// <param name="maxValueId">the maximal possible value</param>
        /// <param name="defaultValueId">the id of the value holding the initial value</param>
        public static StringSelectionValueDescriptor CreateWithReferencedMinValue(string id,
                                                                                  IReadOnlyDictionary<int, StringSelectionOption> optionsTextIds,
                                                                                  string referencedMinValueId,
                                                                                  int maxValueId,
                                                                                  int defaultValueId)
        {
            // The string minimum and the int maximum select the protected (string, int) overload.
            // The options dictionary is passed on under the parameter name optionsTextIds.
            return new StringSelectionValueDescriptor(id, optionsTextIds, referencedMinValueId, maxValueId, defaultValueId);
        }

        /// <inheritdoc />
        public override DescriptorType DescriptorType => DescriptorType.StringSelection;
    }
}
