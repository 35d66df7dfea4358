/*
 * Holds an integer and a string as one tuple value, exposed as IntegerValue and StringValue. The
 * class is sealed and read-only unless true is passed for isEditable. Unlike its sibling value
 * types, its equality also compares IsEditable. The integer alone stands for the pair in trends.
 */
using System;
using System.Runtime.CompilerServices;

namespace Communication.Common.Values.Concrete
{
    /// <inheritdoc />
    /// <summary>
    /// Represents a tuple of a <see cref="int" /> and a <see cref="string" /> value
    /// </summary>
    public sealed class IntStringPairValue : AbstractValue<(int, string)>, IEquatable<IntStringPairValue>
    {
        /// <summary>
        /// Gets the integer value
        /// </summary>
        public int IntegerValue => Value.Item1;

        /// <summary>
        /// Gets the string value
        /// </summary>
        public string StringValue => Value.Item2;

        /// <inheritdoc />
        /// <summary>
        /// Represents a tuple of a <see cref="int" /> and a <see cref="string" /> value
        /// </summary>
        /// <param name="id"> Id of the value </param>
        /// <param name="timeStamp">The timestamp of the value</param>
        /// <param name="intValue">the <see cref="int" /> value</param>
        /// <param name="stringValue">the <see cref="string" /> value</param>
        /// <param name="isEditable">true, if this value is editable (can be altered)</param>
        public IntStringPairValue(string id,
                                  DateTime timeStamp,
                                  int intValue,
                                  string stringValue,
                                  bool isEditable = false)
            : base(id,
                   timeStamp,
                   (intValue, stringValue),
                   isEditable)
        {
        }

        /// <inheritdoc />
        public override float AsTrendValue => IntegerValue;

        /// <inheritdoc />
        public override bool EqualsIgnoreTimestamp(IValue other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // The exact type match guards the cast to IntStringPairValue.
            return other.GetType() == GetType()
                   && EqualsValueMembers((IntStringPairValue)other);
        }

        /// <inheritdoc />
        public bool Equals(IntStringPairValue other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // The timestamp must match before the two parts and the editable flag are compared.
            return Timestamp == other.Timestamp
                   && EqualsValueMembers(other);
        }

        /// <summary>
        /// EqualsValueMembers
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool EqualsValueMembers(IntStringPairValue other)
        {
            // String == is ordinal and null-safe, so two null strings are equal. IsEditable must
            // also match, so an editable pair and a read-only pair with the same contents are
            // unequal.
            return IntegerValue == other.IntegerValue
                   && StringValue == other.StringValue
                   && IsEditable == other.IsEditable;
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            // The is pattern already yields false for null. Because the class is sealed, this type
            // test is as strict as the GetType comparison used in the other value types.
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return obj is IntStringPairValue value
                   && Equals(value);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Hashes the integer and the string but not IsEditable or the timestamp, which stays
            // consistent with Equals. HashCode.Combine accepts a null string.
            return HashCode.Combine(IntegerValue, StringValue);
        }

        /// <summary>
        /// Equality operator
        /// </summary>
        /// <param name="left"></param>
        /// <param name="right"></param>
        public static bool operator ==(IntStringPairValue left,
                                       IntStringPairValue right)
        {
            return Equals(left, right);
        }

        /// <summary>
        /// Inequality operator
        /// </summary>
        /// <param name="left"></param>
        /// <param name="right"></param>
        public static bool operator !=(IntStringPairValue left,
                                       IntStringPairValue right)
        {
            return !Equals(left, right);
        }
    }
}
