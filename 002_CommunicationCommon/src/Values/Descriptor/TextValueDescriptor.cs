/*
 * Extends the string descriptor with the id of a default text, shown as a language-dependent
 * display name while the value itself stays the input string. It does not override DescriptorType,
 * so it reports StringValue like its base. Its length limits follow the same rules as the base.
 */
using System;
using Communication.Common.Api.Requests;
using Communication.Common.Data.Text;
using Communication.Common.Values.Concrete;

namespace Communication.Common.Values.Descriptor
{
    /// <summary>
    /// Represents a value that contains a string within its value.
    /// The value contains a default text id, which will be rendered as display name on loading the value manager - so the users will be able to read an actual language depending value,
    /// and the actual "input" string
    /// </summary>
    [Serializable]
    public class TextValueDescriptor : StringValueDescriptor
    {
        /// <summary>
        /// Gets the default text id
        /// </summary>
        public ITextId DefaultTextId { get; }

        /// <inheritdoc />
        /// <summary>
        /// Represents a value that contains a string within its value.
        /// The value contains a default text id, which will be rendered as display name on loading the value manager - so the users will be able to read an actual language depending value,
        /// and the actual "input" string
        /// </summary>
        /// <param name="id">id of the value</param>
        /// <param name="defaultTextId">the <see cref="TextId" /> for the default text</param>
        public TextValueDescriptor(string id,
                                   ITextId defaultTextId)
            : base(id)
        {
            // Lengths stay at the base defaults, a minimum of 0 and a maximum of 1000. The text id
            // is stored as given.
            DefaultTextId = defaultTextId;
        }

        /// <inheritdoc />
        /// <summary>
        /// Represents a value that contains a string within its value.
        /// The value contains a default text id, which will be rendered as display name on loading the value manager - so the users will be able to read an actual language depending value,
        /// and the actual "input" string
        /// </summary>
        /// <param name="id">id of the value</param>
        /// <param name="defaultTextId">the <see cref="TextId" /> for the default text</param>
        /// <param name="minLength">The minimum string length</param>
        /// <param name="maxLength">The maximum string length</param>
        public TextValueDescriptor(string id,
                                   ITextId defaultTextId,
                                   int minLength,
                                   int maxLength)
            : base(id, minLength, maxLength)
        {
            // The base constructor runs first, so a minimum above the maximum throws
            // ArgumentException before DefaultTextId is assigned.
            DefaultTextId = defaultTextId;
        }
    }
}
