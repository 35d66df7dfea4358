/*
 * Holds a measured float together with a separately stored manual value and a mode that says which
 * of the two is in force. Both constructors pass the reading and its limits on to FloatValue and
 * only add the manual part, while the factory methods build empty automatic or manual instances
 * with zeroed numbers. Equality comes in two strengths: EqualsIgnoreTimestamp compares only the
 * value members, and Equals also demands identical timestamps. Both funnel into the private
 * EqualsValueMembers, which extends the FloatValue comparison with mode and manual value. The
 * operators route through object.Equals, so null on either side is handled before any member is
 * read.
 */
using System;
using System.Runtime.CompilerServices;

namespace Communication.Common.Values.Concrete
{
    /// <summary>
    /// A value that holds a float value and a modus if it is an automatically measured value or manually set by the user
    /// </summary>
    public class ManualFloatValue : FloatValue, IEquatable<ManualFloatValue>
    {
        /// <summary>
        /// Gets the value that has been set manually
        /// </summary>
        public float ManualValue { get; }

        /// <summary>
        /// Gets the modus of this value
        /// </summary>
        public ValueMode Mode { get; }

        /// <summary>
        /// Complete constructor of the <see cref="ManualFloatValue"/> class
        /// </summary>
        /// <param name="id">The t-nr of this value</param>
        /// <param name="timeStamp">The timestamp of this value</param>
        /// <param name="value">The value</param>
        /// <param name="manualValue">The manual value</param>
        /// <param name="mode">The modus of this value</param>
        /// <param name="isEditable"><see langword="true"/> if this value is editable; else, <see langword="false"/></param>
        /// <param name="accuracy">The accuracy after the decimal point</param>
        public ManualFloatValue(string id, DateTime timeStamp, float value, float manualValue, ValueMode mode, bool isEditable, int accuracy = 0)
            : base(id, timeStamp, value, isEditable, accuracy)
        {
            this.ManualValue = manualValue;
            this.Mode = mode;
        }

        /// <summary>
        /// Complete constructor of the <see cref="ManualFloatValue"/> class with Minimum, Maximum and DefaultValue
        /// </summary>
        /// <param name="id">The t-nr of this value</param>
        /// <param name="timestamp">The timestamp of this value</param>
        /// <param name="value">The value</param>
        /// <param name="manualValue">The manual value</param>
        /// <param name="mode">The modus of this value</param>
        /// <param name="isEditable"><see langword="true"/> if this value is editable; else, <see langword="false"/></param>
        /// <param name="minimum">The minimun value for the value to check.</param>
        /// <param name="maximum">The maximum value for the value to check.</param>
        /// <param name="defaultValue">The default value.</param>
        /// <param name="accuracy">The accuracy after the decimal point</param>
        public ManualFloatValue(string id, DateTime timestamp, float value, float manualValue, ValueMode mode, bool isEditable, float? minimum, float? maximum, float? defaultValue, int accuracy = 0)
            : base(id, timestamp, value, isEditable, minimum, maximum, defaultValue, accuracy)
        {
            this.ManualValue = manualValue;
            this.Mode = mode;
        }

        /// <summary>
        /// Creates a new <see cref="ManualFloatValue"/> with default values that is not <see cref="ValueMode.Manual"/> and not filled
        /// </summary>
        /// <param name="id">The t-nr of this value</param>
        /// <param name="timeStamp">The timestamp of this value</param>
        /// <param name="isEditable"><see langword="true"/> if this value is editable; else, <see langword="false"/></param>
        /// <returns>A new instance of <see cref="ManualFloatValue"/></returns>
        public static ManualFloatValue CreateAutomaticValue(string id, DateTime timeStamp, bool isEditable = true)
        {
            // Both numbers are zero and the mode is Automatic, so AsTrendValue returns the zero
            // reading.
            return new ManualFloatValue(id, timeStamp, 0, 0, ValueMode.Automatic, isEditable, 0);
        }

        /// <summary>
        /// Creates a new <see cref="ManualFloatValue"/> with default values that is <see cref="ValueMode.Manual"/> and not filled
        /// </summary>
        /// <param name="id">The t-nr of this value</param>
        /// <param name="timeStamp">The timestamp of this value</param>
        /// <param name="value">The value to set</param>
        /// <param name="isEditable"><see langword="true"/> if this value is editable; else, <see langword="false"/></param>
        /// <returns>A new instance of <see cref="ManualFloatValue"/></returns>
        public static ManualFloatValue CreateManualValue(string id, DateTime timeStamp, float value, bool isEditable = true)
        {
            // The given number goes into ManualValue while the measured Value stays zero, and
            // because the mode is Manual, AsTrendValue returns the given number; e.g.
            // CreateManualValue(id, t, 45f) trends as 45.
            return new ManualFloatValue(id, timeStamp, 0, value, ValueMode.Manual, isEditable, 0);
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

            // The exact runtime types must match, so a subclass instance never equals a
            // ManualFloatValue here, and the timestamp is not part of this comparison.
            return ReferenceEquals(this, other)
                   || other.GetType() == this.GetType() && this.EqualsValueMembers((ManualFloatValue)other);
        }

        /// <inheritdoc />
        public bool Equals(ManualFloatValue? other)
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
        /// Shared by both equality methods. Mode must match exactly, while the manual values only
        /// need to lie within GetToleranceFloat() of each other; with a tolerance of 0.05, manual
        /// values 20.00 and 20.04 count as equal.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool EqualsValueMembers(ManualFloatValue other)
        {
            return base.EqualsValueMembers(other)
                   && this.Mode == other.Mode
                   && Math.Abs(this.ManualValue - other.ManualValue) <= this.GetToleranceFloat();
        }

        /// <inheritdoc />
        public override bool Equals(object? obj)
        {
            // The runtime type is checked before the cast, so the cast cannot throw and objects of
            // other classes in the hierarchy never compare equal.
            return ReferenceEquals(this, obj)
                   || obj is not null
                   && obj.GetType() == this.GetType()
                   && this.Equals((ManualFloatValue)obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Value and ManualValue are compared with a tolerance, so only the base's exactly
            // compared members are hashed.
            return base.GetHashCode();
        }

        /// <inheritdoc />
        public static bool operator ==(ManualFloatValue? left, ManualFloatValue? right)
        {
            // object.Equals returns true for two nulls and false for exactly one null; otherwise
            // it calls the virtual Equals(object) above.
            return object.Equals(left, right);
        }

        /// <inheritdoc />
        public static bool operator !=(ManualFloatValue? left, ManualFloatValue? right)
        {
            return !object.Equals(left, right);
        }
    }
}
