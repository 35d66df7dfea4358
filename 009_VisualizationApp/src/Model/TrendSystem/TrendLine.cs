/*
 * Holds the descriptive data of a trend line and defines value equality over it: source and value
 * ids, display name, value type, unit, category, sorting index and default scale. The short
 * constructor rejects null identity strings and normalises the unit. The long constructor chains
 * to it and adds category, sorting and scale. Equality compares every field, while hashing uses
 * only the type and the two ids, so equal lines always hash alike. Derived lines such as the
 * string list variant build on both constructors and on this equality.
 */
using System;
using Communication.Common.Values;

namespace Visualization.App.Model.TrendSystem
{
    /// <summary>
    ///     A basic TrendLine implementation.
    /// </summary>
    internal class TrendLine : ITrendLine, IEquatable<TrendLine>
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="TrendLine" /> class.
        /// </summary>
        /// <param name="sourceId">The connection source id</param>
        /// <param name="valueId">The value id</param>
        /// <param name="name">The value name</param>
        /// <param name="valueType">The value type</param>
        /// <param name="unit">The unit of the value or null for unitless value types</param>
        public TrendLine(string sourceId, string valueId, string name, ITrendLine.Type valueType, string unit)
        {
            // A null source id, value id or name throws, so these three properties are never null
            // after construction.
            SourceId = sourceId ?? throw new ArgumentNullException(nameof(sourceId));
            ValueId = valueId ?? throw new ArgumentNullException(nameof(valueId));
            Name = name ?? throw new ArgumentNullException(nameof(name));
            ValueType = valueType;
            // A null unit becomes empty, so a unitless line compares equal whether null or an
            // empty string was passed.
            Unit = unit ?? string.Empty;
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="TrendLine" /> class.
        /// </summary>
        /// <param name="sourceId">The connection source id</param>
        /// <param name="valueId">The value id</param>
        /// <param name="name">The value name</param>
        /// <param name="unit">The unit of the value</param>
        /// <param name="valueCategory">The value category</param>
        /// <param name="sortingIndex">The list index when sorting is applied</param>
        /// <param name="defaultTrendScaleInfo">The plugin default trend scale info or null, if not applicable</param>
        public TrendLine(string sourceId, string valueId, string name, ITrendLine.Type valueType, string unit,
            ValueCategory valueCategory,
            int sortingIndex, TrendScaleInfo defaultTrendScaleInfo) : this(sourceId, valueId, name, valueType, unit)
        {
            // When only the short constructor is used, category and sorting index keep their
            // default values and scale info stays null.
            ValueCategory = valueCategory;
            SortingIndex = sortingIndex;
            DefaultTrendScaleInfo = defaultTrendScaleInfo;
        }

        /// <inheritdoc />
        public ITrendLine.Type ValueType { get; }

        /// <inheritdoc />
        public string SourceId { get; }

        /// <inheritdoc />
        public string ValueId { get; }

        /// <inheritdoc />
        public string Name { get; }

        /// <inheritdoc />
        public int SortingIndex { get; set; }

        /// <inheritdoc />
        public string Unit { get; }

        /// <inheritdoc />
        public TrendScaleInfo DefaultTrendScaleInfo { get; }

        /// <inheritdoc />
        public ValueCategory ValueCategory { get; set; }

        public override string ToString()
        {
            // Example: a line named "Temp" with value id "T1" and type StringList prints
            // "TrendLine (StringList): Temp | T1"; nameof always yields TrendLine, even for
            // derived instances.
            return $"{nameof(TrendLine)} ({ValueType}): {Name} | {ValueId}";
        }

        /// <summary>
        ///     Indicates whether this instance and a specified other are equal.
        /// </summary>
        /// <param name="other">The other</param>
        /// <returns><c>True</c> if equal, otherwise <c>false</c></returns>
        public bool Equals(TrendLine other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            // Ids and name use ordinal string equality; Unit and scale info go through static
            // object.Equals, so a null scale info equals only another null.
            return ValueType == other.ValueType && SourceId == other.SourceId && ValueId == other.ValueId &&
                   Name == other.Name
                   && SortingIndex == other.SortingIndex && Equals(Unit, other.Unit) &&
                   Equals(DefaultTrendScaleInfo, other.DefaultTrendScaleInfo) &&
                   ValueCategory == other.ValueCategory;
        }

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requiring the exact runtime type, not an is-check, keeps a derived instance from
            // equaling a plain TrendLine when all compared fields agree.
            if (obj.GetType() != GetType()) return false;
            return Equals((TrendLine) obj);
        }

        public override int GetHashCode()
        {
            // Uses only a subset of the fields Equals compares, so lines that differ only in name,
            // unit, sorting, category or scale share a hash yet still compare unequal.
            return HashCode.Combine((int) ValueType, SourceId, ValueId);
        }

        public static bool operator ==(TrendLine left, TrendLine right)
        {
            // Same null handling as object.Equals: two nulls are equal, and one null is never
            // equal to an instance.
            return Equals(left, right);
        }

        public static bool operator !=(TrendLine left, TrendLine right)
        {
            return !Equals(left, right);
        }
    }
}
