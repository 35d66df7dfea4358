/*
 * Holds an int output level, a percentage according to its summary, together with the ValueMode
 * that produced it. Construction rejects ValueMode.None. Two factories build automatic values
 * at level 0, or manual values at a given level. Equals and == require the exact runtime type, an
 * equal Timestamp and equal mode and level, while EqualsIgnoreTimestamp compares only mode and
 * level. The hash uses only mode and level, so it stays consistent with both comparisons.
 */
using System;
using System.Runtime.CompilerServices;

namespace Communication.Common.Values.Concrete
{
    /// <inheritdoc />
    /// <summary>
    /// Represents an automatic or manual value; encapsulates an <see cref="int" /> value reflecting percentage
    /// </summary>
    [Serializable]
    public class AnalogOutputValue : AbstractValue<int>, IEquatable<AnalogOutputValue>
    {
        /// <summary>
        /// Gets the <see cref="Values.ValueMode" />.
        /// This specifies the mode of the value, so is it created manual or automatic, e.g. its arithmetic average.
        /// </summary>
        public ValueMode ValueMode { get; }

        /// <inheritdoc />
        /// <summary>
        /// Represents an automatic or manual value
        /// </summary>
        /// <param name="id"> Id of the value </param>
        /// <param name="timeStamp">The timestamp of the value</param>
        /// <param name="value">Value</param>
        /// <param name="valueMode">The <see cref="Values.ValueMode" /> of the value</param>
        /// <param name="isEditable">true, if this value can be set; false if it is read-only</param>
        /// <exception cref="T:System.ArgumentException"></exception>
        public AnalogOutputValue(string id,
                                 DateTime timeStamp,
                                 int value,
                                 ValueMode valueMode,
                                 bool isEditable)
            : base(id, timeStamp, value, isEditable)
        {
            // None is refused with an ArgumentException naming valueMode, so every instance
            // carries a mode other than None.
            if (valueMode == ValueMode.None)
            {
                throw new ArgumentException("A value mode needs to be specified!", nameof(valueMode));
            }

            ValueMode = valueMode;
        }

        /// <summary>
        /// Creates an automatic value
        /// </summary>
        /// <param name="id"> Id of the value </param>
        /// <param name="timeStamp">The timestamp of the value</param>
        /// <param name="isEditable">true, if this value can be set; false if it is read-only</param>
        public static AnalogOutputValue CreateAutomaticValue(string id,
                                                             DateTime timeStamp,
                                                             bool isEditable = true)
        {
            // An automatic value gets default, which for int is 0, as its level. The caller cannot
            // supply one.
            return new AnalogOutputValue(id, timeStamp, default, ValueMode.Automatic, isEditable);
        }

        /// <summary>
        /// Creates a manual value
        /// </summary>
        /// <param name="id"> Id of the value </param>
        /// <param name="timeStamp">The timestamp of the value</param>
        /// <param name="value">Value</param>
        /// <param name="isEditable">true, if this value can be set; false if it is read-only</param>
        public static AnalogOutputValue CreateManualValue(string id,
                                                          DateTime timeStamp,
                                                          int value,
                                                          bool isEditable = true)
        {
            return new AnalogOutputValue(id, timeStamp, value, ValueMode.Manual, isEditable);
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // Wraps the base text with the mode in front and a percent sign after, as in Manual -
            // …%.
            return $"{ValueMode} - {base.ToString()}%";
        }

        /// <inheritdoc />
        public override float AsTrendValue => Convert.ToSingle(Value);

        /// <inheritdoc />
        public override bool EqualsIgnoreTimestamp(IValue other)
        {
            // This method accepts any IValue. After the null and identity shortcuts, the exact
            // type check guards the cast, so a derived or unrelated value returns false instead of
            // throwing.
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return other.GetType() == GetType()
                   && EqualsValueMembers((AnalogOutputValue)other);
        }

        /// <inheritdoc />
        public bool Equals(AnalogOutputValue other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // The timestamp must match exactly before the value members are compared.
            return Timestamp == other.Timestamp
                   && EqualsValueMembers(other);
        }

        /// <summary>
        /// EqualsValueMembers
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool EqualsValueMembers(AnalogOutputValue other)
        {
            // The mode is compared first, then the level. An automatic value and a manual value at
            // the same level are therefore not equal.
            return ValueMode == other.ValueMode
                   && Value == other.Value;
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // An exact type match is required, so an instance of a derived type never equals a
            // plain AnalogOutputValue. The typed Equals then adds the timestamp check.
            return obj.GetType() == GetType()
                   && Equals((AnalogOutputValue)obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // The hash covers only mode and level. Objects equal under either comparison always
            // agree on these two members, so they always share a hash.
            return HashCode.Combine((int)ValueMode, Value);
        }

        /// <summary>
        /// Equality operator
        /// </summary>
        /// <param name="left"></param>
        /// <param name="right"></param>
        public static bool operator ==(AnalogOutputValue left,
                                       AnalogOutputValue right)
        {
            // Calls the static object.Equals, which returns true for two nulls and false when only
            // one side is null. Otherwise it calls the virtual Equals(object), so neither null
            // operand causes an exception.
            return Equals(left, right);
        }

        /// <summary>
        /// Inequality operator
        /// </summary>
        /// <param name="left"></param>
        /// <param name="right"></param>
        public static bool operator !=(AnalogOutputValue left,
                                       AnalogOutputValue right)
        {
            return !Equals(left, right);
        }
    }
}
