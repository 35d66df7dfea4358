/*
 * Extends a text identifier so that, after the base class looks up its text, every occurrence of
 * one placeholder token in that text is replaced with a value. Equality and hashing cover the base
 * identifier plus the placeholder and its value, so ids sharing a text key but carrying different
 * values are not equal.
 */
using System;
using System.Collections.Generic;

namespace Communication.Common.Data.Text
{
    /// <summary>
    /// Extends the <see cref="TextId"/> to support placeholder values.
    /// E.g. "Hello {name}!" where {name} is the placeholder.
    /// </summary>
    [Serializable]
    public class PlaceholderTextId : TextId, IEquatable<PlaceholderTextId>
    {
        /// <summary>
        /// Creates a new instance of <see cref="PlaceholderTextId"/>.
        /// </summary>
        /// <param name="value">The text ID value.</param>
        /// <param name="placeholder">The placeholder to replace, e.g. "{name}".</param>
        /// <param name="placeholderValue">The value to apply to replace the <paramref name="placeholder"/>.</param>
        public PlaceholderTextId(string value, string placeholder, object placeholderValue) : base(value)
        {
            // Neither argument is checked: a null placeholder turns ResolveText into a plain base
            // lookup, and a null value is inserted as empty text.
            Placeholder = placeholder;
            PlaceholderValue = placeholderValue;
        }

        /// <summary>
        /// The placeholder to replace, e.g. "{name}".
        /// </summary>
        public string Placeholder { get; }

        /// <summary>
        /// The value to apply to replace the <see cref="Placeholder"/>.
        /// </summary>
        public object PlaceholderValue { get; }

        /// <inheritdoc />
        public override string ToString()
        {
            // Appends the substitution for diagnostics, for example " [{count} -> 3]" after the
            // base text.
            return base.ToString() + $" [{Placeholder} -> {PlaceholderValue}]";
        }
        
        /// <inheritdoc />
        public override string ResolveText(IReadOnlyDictionary<TextId, string>? texts, Func<ITextId, string>? onTextNotFoundCallback)
        {
            string text = base.ResolveText(texts, onTextNotFoundCallback);
            // Substitution is skipped when the resolved text is blank or lacks the exact,
            // case-sensitive placeholder, and the base result is returned unchanged.
            if (Placeholder != null && !string.IsNullOrWhiteSpace(text) && text.Contains(Placeholder, StringComparison.Ordinal))
            {
                string placeholderValue = PlaceholderValue?.ToString() ?? "";
                // Replaces every occurrence, so "{n} of {n}" with value 2 becomes "2 of 2"; the
                // value's own ToString decides its formatting.
                return text.Replace(Placeholder, placeholderValue, StringComparison.Ordinal);
            }

            return text;
        }

        /// <inheritdoc />
        public bool Equals(PlaceholderTextId other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // The value is compared with object.Equals, so boxed numbers of different types, such
            // as int 1 and long 1, are not equal.
            return base.Equals(other) && Placeholder == other.Placeholder && Equals(PlaceholderValue, other.PlaceholderValue);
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

            // Requires the exact runtime type, so a plain TextId with the same value never equals
            // a PlaceholderTextId.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((PlaceholderTextId)obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            return HashCode.Combine(base.GetHashCode(), Placeholder, PlaceholderValue);
        }

        /// <summary>Checks if the two instances are equal.</summary>
        public static bool operator ==(PlaceholderTextId left, PlaceholderTextId right)
        {
            // The static object.Equals handles null on either side before calling the virtual
            // Equals above.
            return Equals(left, right);
        }

        /// <summary>Checks if the two instances are not equal.</summary>
        public static bool operator !=(PlaceholderTextId left, PlaceholderTextId right)
        {
            return !Equals(left, right);
        }
    }
}
