/*
 * Extends the option-list value with a manually chosen option id and a mode saying whether the
 * manual or the automatic choice is active. The constructor hands the current option, the
 * selectable keys and the default key to StringSelectionValue and only stores the manual id and
 * the mode itself. The factories create zeroed automatic or manual instances. AsTrendValue reports
 * whichever option id the mode selects, so trends show ids rather than texts. EqualsValueMembers
 * does its own comparison instead of calling the base one, adding the manual id and the mode to
 * the value, default key and key array.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Communication.Common.Values.Concrete
{
    /// <summary>
    /// A value that holds a id to a string (from the string database) and a modus if it is an automatically measured value or manually set by the user
    /// </summary>
    [Serializable]
    public class ManualStringSelectionValue : StringSelectionValue, IEquatable<ManualStringSelectionValue>
    {
        /// <summary>
        /// Gets the value that has been set manually
        /// </summary>
        public int ManualValue { get; }

        /// <summary>
        /// Gets the modus of this value
        /// </summary>
        public ValueMode Mode { get; }

        /// <summary>
        /// Complete constructor of the <see cref="ManualStringSelectionValue"/> class
        /// </summary>
        /// <param name="id">The t-nr of this value</param>
        /// <param name="timeStamp">The timestamp</param>
        /// <param name="value">The value</param>
        /// <param name="manualValue">The manual value</param>
        /// /// <param name="mode">The modus of this value</param>
        /// <param name="isEditable"><see langword="true"/> if this value is editable; else, <see langword="false"/></param>
        /// <param name="selectableValueKeys">Gets the keys of the values which are selectable. To display a value use the remaining translator class to get the asigned string in a specific language.</param>
        /// <param name="defaultValue">Gets the key of the default value</param>
        public ManualStringSelectionValue(string id, DateTime timeStamp, int value, int manualValue, ValueMode mode, bool isEditable, int[]? selectableValueKeys = null, int? defaultValue = null)
            : base(id, timeStamp, value, isEditable, selectableValueKeys, defaultValue)
        {
            this.ManualValue = manualValue;
            this.Mode = mode;
        }

        /// <summary>
        /// Creates a new <see cref="ManualStringSelectionValue"/> with default values that is not <see cref="ValueMode.Manual"/> and not filled
        /// </summary>
        /// <param name="id">The t-nr of this value</param>
        /// <param name="timeStamp">The time stamp of this value</param>
        /// <param name="isEditable"><see langword="true"/> if this value is editable; else, <see langword="false"/></param>
        /// <returns>A new instance of <see cref="ManualStringSelectionValue"/></returns>
        public static ManualStringSelectionValue CreateAutomaticValue(string id, DateTime timeStamp, bool isEditable = true)
        {
            // No selectable keys and no default are passed, so both stay null, and Value and
            // ManualValue are both option id 0.
            return new ManualStringSelectionValue(id, timeStamp, 0, 0, ValueMode.Automatic, isEditable);
        }

        /// <summary>
        /// Creates a new <see cref="ManualStringSelectionValue"/> with default values that is <see cref="ValueMode.Manual"/> and not filled
        /// </summary>
        /// <param name="id">The t-nr of this value</param>
        /// <param name="timeStamp">The time stamp</param>
        /// <param name="optionId">The selected string option by id</param>
        /// <param name="isEditable"><see langword="true"/> if this value is editable; else, <see langword="false"/></param>
        /// <returns>A new instance of <see cref="ManualStringSelectionValue"/></returns>
        public static ManualStringSelectionValue CreateManualValue(string id, DateTime timeStamp, int optionId, bool isEditable = true)
        {
            // The chosen option goes into ManualValue, not Value; e.g. CreateManualValue(id, t,
            // 12) has Value 0, ManualValue 12 and trends as 12.
            return new ManualStringSelectionValue(id, timeStamp, 0, optionId, ValueMode.Manual, isEditable);
        }

        /// <inheritdoc />
        public override float AsTrendValue => this.Mode == ValueMode.Manual ? this.ManualValue : this.Value;

        /// <inheritdoc />
        public override bool EqualsIgnoreTimestamp(IValue? other)
        {
            if (other == null)
            {
                return false;
            }

            // Requires the exact same runtime type, so a plain StringSelectionValue with matching
            // members is still unequal; timestamps are ignored.
            return ReferenceEquals(this, other)
                   || other.GetType() == this.GetType() && this.EqualsValueMembers((ManualStringSelectionValue)other);
        }

        /// <inheritdoc />
        public bool Equals(ManualStringSelectionValue? other)
        {
            if (other == null)
            {
                return false;
            }

            // Cannot use other.Equals: then we would get a recursive call.
            return ReferenceEquals(this, other)
                   || this.Timestamp == other.Timestamp && this.EqualsValueMembers(other);
        }

        /// <summary>
        /// Compares the current option, the default key (two nulls count as equal for int?), the
        /// manual option, the mode and the keys in the arrays.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool EqualsValueMembers(ManualStringSelectionValue other)
        {
            return this.Value == other.Value
                   && this.DefaultValue == other.DefaultValue
                   && this.ManualValue == other.ManualValue
                   && this.Mode == other.Mode
                   && (ReferenceEquals(this.SelectableValueKeys, other.SelectableValueKeys)
                       || this.SelectableValueKeys != null
                       && other.SelectableValueKeys != null
                       && this.SelectableValueKeys.SequenceEqual(other.SelectableValueKeys));
        }

        /// <inheritdoc />
        public override bool Equals(object? obj)
        {
            // The runtime type check guards the cast and keeps a base StringSelectionValue from
            // ever matching.
            return ReferenceEquals(this, obj)
                   || obj is not null
                   && obj.GetType() == this.GetType()
                   && this.Equals((ManualStringSelectionValue)obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // The hash uses only the key count and the default key, not Value or ManualValue, so
            // instances that differ only in the selected option share a hash.
            return HashCode.Combine(this.SelectableValueKeys?.Length, this.DefaultValue);
        }

        /// <inheritdoc />
        public static bool operator ==(ManualStringSelectionValue? left, ManualStringSelectionValue? right)
        {
            // Null on both sides is equal and null on one side is unequal; otherwise the virtual
            // Equals(object) decides.
            return object.Equals(left, right);
        }

        /// <inheritdoc />
        public static bool operator !=(ManualStringSelectionValue? left, ManualStringSelectionValue? right)
        {
            return !object.Equals(left, right);
        }
    }
}
