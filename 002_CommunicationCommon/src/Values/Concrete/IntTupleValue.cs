/*
 * Holds a pair of ints as a value that is always read-only. An internal EncodedValue takes part in
 * equality and also serves directly as the hash. Publicly built instances carry -1 as
 * EncodedValue. The pair has no single number for trends, so AsTrendValue is NaN.
 */
using System;
using System.Runtime.CompilerServices;

namespace Communication.Common.Values.Concrete
{
    /// <inheritdoc cref="ITuple" />
    /// <summary>
    /// Represents a tuple of two unspecified values
    /// </summary>
    public class IntTupleValue : AbstractValue<(int, int)>, IEquatable<IntTupleValue>
    {
        /// <summary>
        /// Stays -1 unless the internal constructor sets it.
        /// </summary>
        internal int EncodedValue { get; } = -1;

        /// <inheritdoc cref="ITuple" />
        /// <summary>
        /// Represents a tuple of two unspecified values
        /// </summary>
        /// <param name="id"> Id of the value </param>
        /// <param name="timeStamp">TimeStamp of this value's creation</param>
        /// <param name="firstValue">first value</param>
        /// <param name="secondValue">second value</param>
        public IntTupleValue(string id,
                             DateTime timeStamp,
                             int firstValue,
                             int secondValue)
            : base(id, timeStamp, (firstValue, secondValue), false)
        {
        }

        /// <summary>
        /// Only code in this assembly can attach an encoded value. The instance is still passed to
        /// the base as not editable.
        /// </summary>
        internal IntTupleValue(string id,
                               DateTime timeStamp,
                               int firstValue,
                               int secondValue,
                               int encodedValue)
            : base(id, timeStamp, (firstValue, secondValue), false)
        {
            EncodedValue = encodedValue;
        }

        /// <inheritdoc />
        public override float AsTrendValue => float.NaN;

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

            // The exact type match guards the cast to IntTupleValue.
            return other.GetType() == GetType()
                   && EqualsValueMembers((IntTupleValue)other);
        }

        /// <inheritdoc />
        public bool Equals(IntTupleValue other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return Timestamp == other.Timestamp
                   && EqualsValueMembers(other);
        }

        /// <summary>
        /// EqualsValueMembers
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool EqualsValueMembers(IntTupleValue other)
        {
            // The encoded value is compared first. A publicly built pair never equals one with the
            // same two ints whose encoded value is not -1.
            return EncodedValue == other.EncodedValue
                   && Value.Item1 == other.Value.Item1
                   && Value.Item2 == other.Value.Item2;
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
                   && Equals((IntTupleValue)obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Equal objects always share EncodedValue, so the hash is consistent with Equals.
            // Every publicly built instance hashes to -1 and is told apart only by Equals.
            return EncodedValue;
        }

        /// <summary>
        /// Equality operator
        /// </summary>
        /// <param name="left"></param>
        /// <param name="right"></param>
        public static bool operator ==(IntTupleValue left,
                                       IntTupleValue right)
        {
            return Equals(left, right);
        }

        /// <summary>
        /// Inequality operator
        /// </summary>
        /// <param name="left"></param>
        /// <param name="right"></param>
        public static bool operator !=(IntTupleValue left,
                                       IntTupleValue right)
        {
            return !Equals(left, right);
        }
    }
}
