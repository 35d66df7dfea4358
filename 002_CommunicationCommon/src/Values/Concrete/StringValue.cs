/*
 * Holds a text value with optional minimum and maximum lengths, which only code in the same
 * assembly can change after construction. The second constructor sets the limits, and the first
 * leaves them null. EqualsValueMembers is protected so that TextValue can reuse it, and it
 * compares the text ordinally together with both limits. Equals adds the timestamp to that check,
 * while EqualsIgnoreTimestamp leaves it out. There is no numeric trend, and the hash depends on
 * the text alone.
 */
using System;
using System.Runtime.CompilerServices;

namespace Communication.Common.Values.Concrete
{
    /// <summary>
    /// A value that holds a string
    /// </summary>
    public class StringValue : AbstractValue<string>, IEquatable<StringValue>
    {
        /// <summary>
        /// Gets the minimum number of characters for this <see cref="StringValue"/>.
        /// </summary>
        public int? MinLength { get; internal set; }

        /// <summary>
        /// Gets the maximal number of characters for this <see cref="StringValue"/>.
        /// </summary>
        public int? MaxLength { get; internal set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="StringValue"/> class.
        /// </summary>
        /// <param name="id">The t-nr of this value</param>
        /// <param name="timeStamp">The timestamp of this value</param>
        /// <param name="value">The value</param>
        /// <param name="isEditable"><see langword="true"/> if this value is editable; else, <see langword="false"/></param>
        public StringValue(string id, DateTime timeStamp, string value, bool isEditable)
            : base(id, timeStamp, value, isEditable)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StringValue"/> class.
        /// </summary>
        /// <param name="id">The t-nr of this value</param>
        /// <param name="timeStamp">The timestamp of this value</param>
        /// <param name="value">The value</param>
        /// <param name="isEditable"><see langword="true"/> if this value is editable; else, <see langword="false"/></param>
        /// <param name="minLength">The minimal length for this <see cref="StringValue"/> set by the control.</param>
        /// <param name="maxLength">The maximal length for this <see cref="StringValue"/> set by the control.</param>
        public StringValue(string id, DateTime timeStamp, string value, bool isEditable, int? minLength, int? maxLength)
            : base(id, timeStamp, value, isEditable)
        {
            this.MinLength = minLength;
            this.MaxLength = maxLength;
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

            // Requires the same runtime type, so a TextValue and a StringValue never compare equal
            // here.
            return ReferenceEquals(this, other)
                   || other.GetType() == this.GetType() && this.EqualsValueMembers((StringValue)other);
        }

        /// <inheritdoc />
        public bool Equals(StringValue? other)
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
        protected bool EqualsValueMembers(StringValue other)
        {
            // Ordinal comparison is case-sensitive and independent of culture, so Abc and abc
            // differ, and two null texts count as equal. Each nullable limit matches only when
            // both sides are null or both hold the same number.
            return string.Equals(this.Value, other.Value, StringComparison.Ordinal)
                   && this.MinLength == other.MinLength
                   && this.MaxLength == other.MaxLength;
        }

        /// <inheritdoc />
        public override bool Equals(object? obj)
        {
            // The exact-type check keeps a TextValue from matching a StringValue with the same
            // text.
            return ReferenceEquals(this, obj)
                   || obj is not null
                   && obj.GetType() == this.GetType()
                   && this.Equals((StringValue)obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // A null text hashes to 0; otherwise the ordinal hash agrees with the ordinal
            // comparison above. The length limits are left out, so equal objects still share a
            // hash.
            return this.Value is null ? 0 : this.Value.GetHashCode(StringComparison.Ordinal);
        }

        /// <inheritdoc />
        public static bool operator ==(StringValue? left, StringValue? right)
        {
            return object.Equals(left, right);
        }

        /// <inheritdoc />
        public static bool operator !=(StringValue? left, StringValue? right)
        {
            return !object.Equals(left, right);
        }

        /// <summary>
        /// A null text prints as nothing after the prefix, because concatenation treats null as
        /// empty.
        /// </summary>
        public override string ToString() => "StringValue: Value=" + this.Value;
    }
}
