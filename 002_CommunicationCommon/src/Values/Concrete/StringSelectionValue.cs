/*
 * Represents a choice from a list of options, where the current value, the optional default and
 * the optional selectable keys are all integer ids that a translation lookup turns into text. The
 * constructor stores the keys and the default alongside the id it passes to AbstractValue, and
 * that id also serves as the trend value. Both equality methods compare the id, the default and
 * the keys through EqualsValueMembers, and Equals additionally requires equal timestamps.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Communication.Common.Values.Concrete
{
    /// <summary>
    /// A value that holds an id to a string (from the string database)
    /// </summary>
    [Serializable]
    public class StringSelectionValue : AbstractValue<int>, IEquatable<StringSelectionValue>
    {
        /// <summary>
        /// Gets the keys of the values which are selectable. 
        /// To display a value use the <see cref="ITranslationController"/> class to get the asigned string in a specific language.
        /// </summary>
        public int[]? SelectableValueKeys { get; }

        /// <summary>
        /// Gets the key of the default value
        /// </summary>
        public int? DefaultValue { get; }

        /// <summary>
        /// Complete constructor of the <see cref="StringSelectionValue"/> class
        /// </summary>
        /// <param name="id">The t-nr of this value</param>
        /// <param name="timeStamp">The timestamp</param>
        /// <param name="value">The value</param>
        /// <param name="isEditable"><see langword="true"/> if this value is editable; else, <see langword="false"/></param>
        /// <param name="selectableValueKeys">
        /// The keys of the values which are selectable. 
        /// To display a value use the <see cref="ITranslationController"/> class to get the asigned string in a specific language.
        /// </param>
        /// <param name="defaultValue">Gets the key of the default value</param>
        public StringSelectionValue(
            string id,
            DateTime timeStamp,
            int value,
            bool isEditable,
            int[]? selectableValueKeys = null,
            int? defaultValue = null)
            : base(id, timeStamp, value, isEditable)
        {
            // The array is stored as given, not copied, so later changes to the caller's array
            // show through SelectableValueKeys.
            this.SelectableValueKeys = selectableValueKeys;
            // Stays null when the caller passes no default.
            this.DefaultValue = defaultValue;
        }

        /// <inheritdoc />
        public override float AsTrendValue => this.Value;

        /// <inheritdoc />
        public override bool EqualsIgnoreTimestamp(IValue? other)
        {
            if (other == null)
            {
                return false;
            }

            // The runtime types must be identical, so a ManualStringSelectionValue never equals a
            // StringSelectionValue here even when the members match; timestamps are ignored.
            return ReferenceEquals(this, other)
                   || other.GetType() == this.GetType() && this.EqualsValueMembers((StringSelectionValue)other);
        }

        /// <inheritdoc />
        public bool Equals(StringSelectionValue? other)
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
        private bool EqualsValueMembers(StringSelectionValue other)
        {
            // The nullable default compares equal when both are null or both hold the same key.
            return this.Value == other.Value
                   && this.DefaultValue == other.DefaultValue
                   && (ReferenceEquals(this.SelectableValueKeys, other.SelectableValueKeys)
                       || this.SelectableValueKeys != null
                       && other.SelectableValueKeys != null
                       && this.SelectableValueKeys.SequenceEqual(other.SelectableValueKeys));
        }

        /// <inheritdoc />
        public override bool Equals(object? obj)
        {
            // Checks the type first and then calls the typed Equals, which also needs matching
            // timestamps.
            return ReferenceEquals(this, obj)
                   || obj is not null
                   && obj.GetType() == this.GetType()
                   && this.Equals((StringSelectionValue)obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Value is not part of the hash, so two instances that differ only in the selected id
            // share one.
            return HashCode.Combine(this.SelectableValueKeys?.Length, this.DefaultValue);
        }

        /// <inheritdoc />
        public static bool operator ==(StringSelectionValue? left, StringSelectionValue? right)
        {
            return object.Equals(left, right);
        }

        /// <inheritdoc />
        public static bool operator !=(StringSelectionValue? left, StringSelectionValue? right)
        {
            return !object.Equals(left, right);
        }
    }
}
