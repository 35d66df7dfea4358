/*
 * Holds an integer in a long, together with an IntType tag naming the integer type it stands for;
 * the tag defaults to Int32T. Equals and == need the same runtime type and timestamp, but only the
 * number itself is compared. The tag therefore never affects equality or the hash. For trends the
 * long is converted to float.
 */
using System;
using System.Runtime.CompilerServices;

namespace Communication.Common.Values.Concrete
{
    /// <inheritdoc />
    /// <summary>
    /// Represents an integer value
    /// </summary>
    public class IntValue : AbstractValue<long>, IEquatable<IntValue>
    {
        /// <summary>
        /// The type of the integer
        /// </summary>
        public enum IntType
        {
            /// <summary>
            /// the <see cref="uint" /> type
            /// </summary>
            UInt32T,

            /// <summary>
            /// the <see cref="int" /> type
            /// </summary>
            Int32T,

            /// <summary>
            /// the <see cref="ulong" /> type
            /// </summary>
            UInt64T,

            /// <summary>
            /// the <see cref="long" /> type
            /// </summary>
            Int64T
        }

        /// <summary>
        /// Gets the <see cref="IntType" /> of the value
        /// </summary>
        public IntType Type { get; }

        /// <inheritdoc />
        /// <summary>
        /// Represents an integer value
        /// </summary>
        /// <param name="id"> Id of the value </param>
        /// <param name="timeStamp">TimeStamp of this value's creation</param>
        /// <param name="value">Value</param>
        /// <param name="isEditable">true, if this value can be set; false if it is read-only</param>
        /// <param name="type">the <see cref="IntType" /> of the stored integer</param>
        public IntValue(string id,
                        DateTime timeStamp,
                        long value,
                        bool isEditable,
                        IntType type = IntType.Int32T)
            : base(id, timeStamp, value, isEditable)
        {
            // The tag is stored independently of the value.
            Type = type;
        }

        /// <inheritdoc />
        public override float AsTrendValue => Convert.ToSingle(Value);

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

            // The exact type match guards the cast to IntValue.
            return other.GetType() == GetType()
                   && EqualsValueMembers((IntValue)other);
        }

        /// <inheritdoc />
        public bool Equals(IntValue other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // The timestamp must match before the number is compared.
            return Timestamp == other.Timestamp
                   && EqualsValueMembers(other);
        }

        /// <summary>
        /// EqualsValueMembers
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool EqualsValueMembers(IntValue other)
        {
            // Only the number counts, so an Int32T 5 and an Int64T 5 with the same timestamp are
            // equal.
            return Value == other.Value;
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

            return obj.GetType() == GetType()
                   && Equals((IntValue)obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Hashing only the number keeps values with different tags but equal numbers on the
            // same hash.
            return Value.GetHashCode();
        }

        /// <summary>
        /// Equality operator
        /// </summary>
        /// <param name="left"></param>
        /// <param name="right"></param>
        public static bool operator ==(IntValue left,
                                       IntValue right)
        {
            return Equals(left, right);
        }

        /// <summary>
        /// Inequality operator
        /// </summary>
        /// <param name="left"></param>
        /// <param name="right"></param>
        public static bool operator !=(IntValue left,
                                       IntValue right)
        {
            return !Equals(left, right);
        }
    }
}
