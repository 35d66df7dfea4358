/*
 * Holds exactly one value of either TLeft or TRight, with a flag recording which side is active.
 * The constructors and the Set overloads write the flag and the active field and reset the other
 * field to its default, and every reader checks the flag first. That reset keeps the inactive
 * field at default, which Equals and GetHashCode rely on because they include both fields. When
 * TLeft and TRight are the same type, the overloads are ambiguous at the call site.
 */
using System;
using System.Collections.Generic;

namespace Communication.Common.Data
{
    /// <summary>
    /// Variant Type which can hold either of the given types, but not both at the same time.
    /// WARNING: NOT THREAD-SAFE!
    /// </summary>
    /// <typeparam name="TLeft">Type 1</typeparam>
    /// <typeparam name="TRight">Type 2</typeparam>
    [Serializable]
    public class Variant<TLeft, TRight> : IEquatable<Variant<TLeft, TRight>>
    {
        /// <summary>
        /// True when TLeft is active; the readers use it to pick the backing field.
        /// </summary>
        private bool _IsTypeLeft;
        private TLeft _BackingFieldTypeLeft;
        private TRight _BackingFieldTypeRight;

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="value">Variant Value of type <see cref="TLeft"/></param>
        public Variant(TLeft value)
        {
            this._IsTypeLeft = true;
            this._BackingFieldTypeLeft = value;
            // Clearing the unused side keeps equality and hashing consistent; e.g. two left
            // variants holding 5 both carry default on the right.
            this._BackingFieldTypeRight = default;
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="value">Variant Value of type <see cref="TRight"/></param>
        public Variant(TRight value)
        {
            this._IsTypeLeft = false;
            this._BackingFieldTypeRight = value;
            this._BackingFieldTypeLeft = default;
        }

        /// <summary>
        /// Checks whether the Variant is of the given <see cref="Type"/>.
        /// </summary>
        /// <param name="type">Type that should be checked if matched by variant.</param>
        /// <returns>
        /// <see langword="true"/>: variant holds the given type.
        /// <see langword="false"/>: variant doesn't hold the given type.
        /// </returns>
        public bool IsOfType(Type type) => this._IsTypeLeft ? typeof(TLeft) == type : typeof(TRight) == type;

        /// <summary>
        /// Checks whether the value in the Variant is of type <see cref="TLeft"/>.
        /// </summary>
        /// <returns>
        /// <see langword="true"/>: variant is of type TLeft.
        /// <see langword="false"/>: variant is of type TRight.
        /// </returns>
        public bool IsLeft() => this._IsTypeLeft;

        /// <summary>
        /// Checks whether the value in the Variant is of type <see cref="TRight"/>.
        /// </summary>
        /// <returns>
        /// <see langword="true"/>: variant is of type TRight.
        /// <see langword="false"/>: variant is of type TLeft.
        /// </returns>
        public bool IsRight() => !this._IsTypeLeft;

        /// <summary>
        /// Sets the value to the given TLeft.
        /// </summary>
        /// <param name="value">Value to set.</param>
        public void Set(TLeft value)
        {
            this._IsTypeLeft = true;
            this._BackingFieldTypeLeft = value;
            // Clearing the right field on a switch drops the old right value; e.g. for
            // Variant<int, string>, Set(5) after holding a string leaves the string field null.
            this._BackingFieldTypeRight = default;
        }

        /// <summary>
        /// Sets the value to the given TRight.
        /// </summary>
        /// <param name="value">Value to set.</param>
        public void Set(TRight value)
        {
            this._IsTypeLeft = false;
            this._BackingFieldTypeRight = value;
            this._BackingFieldTypeLeft = default;
        }

        /// <summary>
        /// Tries to get the value <see cref="TLeft"/>.
        /// </summary>
        /// <param name="value">Value that will be read from variant.</param>
        /// <returns>
        /// <see langword="true"/>: success.
        /// <see langword="false"/>: value was of type TRight. Value of "value" will be default.
        /// </returns>
        public bool TryGet(out TLeft value)
        {
            if (this._IsTypeLeft)
            {
                value = this._BackingFieldTypeLeft;
                return true;
            }

            // On the wrong side the out value is default and the result is false, so callers must
            // check the return before using the value.
            value = default;
            return false;
        }

        /// <summary>
        /// Tries to get the value <see cref="TRight"/>.
        /// </summary>
        /// <param name="value">Value that will be read from variant.</param>
        /// <returns>
        /// <see langword="true"/>: success.
        /// <see langword="false"/>: value was of type TLeft. Value of "value" will be default.
        /// </returns>
        public bool TryGet(out TRight value)
        {
            if (!this._IsTypeLeft)
            {
                value = this._BackingFieldTypeRight;
                return true;
            }

            value = default;
            return false;
        }

        /// <summary>
        /// Gets the value <see cref="TLeft"/>.
        /// </summary>
        /// <param name="value">Value that will be read from variant.</param>
        public void Get(out TLeft value)
        {
            if (this._IsTypeLeft)
            {
                value = this._BackingFieldTypeLeft;
                return;
            }

            // Unlike TryGet, this does not report the wrong side: the value silently becomes
            // default, e.g. 0 for an int, which cannot be told apart from a stored 0.
            value = default;
        }

        /// <summary>
        /// Gets the value <see cref="TRight"/>.
        /// </summary>
        /// <param name="value">Value that will be read from variant.</param>
        public void Get(out TRight value)
        {
            if (!this._IsTypeLeft)
            {
                value = this._BackingFieldTypeRight;
                return;
            }

            value = default;
        }

        /// <summary>
        /// Compares the flag and both backing fields with the default equality comparers. Because
        /// the inactive field always holds default, two variants are equal exactly when they are on
        /// the same side with equal active values.
        /// </summary>
        public bool Equals(Variant<TLeft, TRight>? other)
        {
            if (other is null)
            {
                return false;
            }

            // Cannot use other.Equals: then we would get a recursive call.
            return ReferenceEquals(this, other)
                   || this._IsTypeLeft == other._IsTypeLeft
                   && EqualityComparer<TLeft>.Default.Equals(this._BackingFieldTypeLeft, other._BackingFieldTypeLeft)
                   && EqualityComparer<TRight>.Default.Equals(this._BackingFieldTypeRight, other._BackingFieldTypeRight);
        }

        /// <summary>
        /// Checks the exact runtime type before the cast, so a derived Variant never equals a base
        /// one.
        /// </summary>
        public override bool Equals(object? obj)
        {
            return ReferenceEquals(this, obj)
                   || obj is not null
                   && obj.GetType() == this.GetType()
                   && this.Equals((Variant<TLeft, TRight>)obj);
        }

        public override int GetHashCode()
        {
            // Hashes the same three fields that Equals compares, so equal variants hash alike;
            // HashCode.Combine accepts null fields.
            return HashCode.Combine(this._IsTypeLeft, this._BackingFieldTypeLeft, this._BackingFieldTypeRight);
        }

        public static bool operator ==(Variant<TLeft, TRight>? left, Variant<TLeft, TRight>? right)
        {
            // Two nulls compare equal and one null compares unequal; otherwise Equals(object)
            // decides.
            return object.Equals(left, right);
        }

        public static bool operator !=(Variant<TLeft, TRight>? left, Variant<TLeft, TRight>? right)
        {
            return !object.Equals(left, right);
        }
    }
}
