/*
 * Extends the string value with an optional default text id, which only the second constructor
 * sets and which otherwise stays null. Equality reuses StringValue's protected EqualsValueMembers
 * for the text and length limits and adds a comparison of the default text id, and Equals further
 * requires equal timestamps. The hash is derived from the base hash alone, and ToString prints
 * both the text and the id.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Communication.Common.Data.Text;

namespace Communication.Common.Values.Concrete
{
    /// <summary>
    /// A value that holds a string given by the customer
    /// </summary>
    [Serializable]
    public class TextValue : StringValue, IEquatable<TextValue>
    {
        /// <summary>
        /// Gets the default text s-tnr.
        /// </summary>
        [MaybeNull]
        public ITextId DefaultTextId { get; internal set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="TextValue"/> class.
        /// </summary>
        /// <param name="id">The t-nr of this value</param>
        /// <param name="timeStamp">The timestamp of this value</param>
        /// <param name="value">The value</param>
        /// <param name="isEditable"><see langword="true"/> if this value is editable; else, <see langword="false"/></param>
        public TextValue(string id, DateTime timeStamp, string value, bool isEditable)
            : base(id, timeStamp, value, isEditable)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TextValue"/> class.
        /// </summary>
        /// <param name="id">The t-nr of this value</param>
        /// <param name="timeStamp">The timestamp of this value</param>
        /// <param name="value">The value</param>
        /// <param name="isEditable"><see langword="true"/> if this value is editable; else, <see langword="false"/></param>
        /// <param name="minLength">The minimal length for this <see cref="StringValue"/> set by the control.</param>
        /// <param name="maxLength">The maximal length for this <see cref="StringValue"/> set by the control.</param>
        /// <param name="defaultTextId">The default text id.</param>
        public TextValue(string id, DateTime timeStamp, string value, bool isEditable, int? minLength, int? maxLength, ITextId defaultTextId)
            : base(id, timeStamp, value, isEditable, minLength, maxLength)
        {
            // The id is stored by reference, and its own Equals decides later comparisons in
            // EqualsValueMembers.
            this.DefaultTextId = defaultTextId;
        }

        /// <inheritdoc />
        public override float AsTrendValue => float.NaN;

        /// <inheritdoc />
        public override bool EqualsIgnoreTimestamp(IValue? other)
        {
            if (other == null)
            {
                return false;
            }

            // The runtime types must match exactly, so a StringValue with the same text is
            // unequal.
            return ReferenceEquals(this, other)
                   || other.GetType() == this.GetType() && this.EqualsValueMembers((TextValue)other);
        }

        /// <inheritdoc />
        public bool Equals(TextValue? other)
        {
            if (other == null)
            {
                return false;
            }

            // Cannot use other.Equals: then we would get a recursive call.
            return ReferenceEquals(this, other)
                   || this.Timestamp == other.Timestamp && this.EqualsValueMembers(other);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool EqualsValueMembers(TextValue other)
        {
            // base.EqualsValueMembers checks the text ordinally and both length limits. The static
            // object.Equals then treats two null ids as equal and one null as unequal, and
            // otherwise calls the id's Equals.
            return base.EqualsValueMembers(other)
                   && Equals(this.DefaultTextId, other.DefaultTextId);
        }

        /// <inheritdoc />
        public override bool Equals(object? obj)
        {
            // Checks the type before the cast, and the typed Equals then adds the timestamp.
            return ReferenceEquals(this, obj)
                   || obj is not null
                   && obj.GetType() == this.GetType()
                   && this.Equals((TextValue)obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Wraps the StringValue hash, which comes from the text only. Equal TextValues have
            // equal texts, so they always hash alike even though DefaultTextId is ignored.
            return HashCode.Combine(base.GetHashCode());
        }

        /// <inheritdoc />
        public static bool operator ==(TextValue? left, TextValue? right)
        {
            return object.Equals(left, right);
        }

        /// <inheritdoc />
        public static bool operator !=(TextValue? left, TextValue? right)
        {
            return !object.Equals(left, right);
        }
        
        /// <summary>
        /// A null id prints as nothing in the interpolation.
        /// </summary>
        public override string ToString() => $"{nameof(TextValue)}: Value={this.Value}, DefaultTextId={this.DefaultTextId}";
    }
}
