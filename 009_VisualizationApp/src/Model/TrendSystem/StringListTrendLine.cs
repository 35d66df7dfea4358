/*
 * Represents a trend line whose recorded values are integer keys into a fixed options list, and
 * turns each key into translated text on demand. The constructor passes identity, unit, category,
 * sorting and scale data to the base class with the type fixed to StringList. It keeps the options
 * map, language manager and connection cache key for later lookups. ResolveValue maps a key to a
 * text id through the options map, then asks the language manager for that text under the cache
 * key. Equality and hashing extend the base class by also taking the cache key into account.
 */
using System;
using System.Collections.Generic;
using Communication.Common.Caching;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Plugin;
using Visualization.App.Model.Common.Localization;

namespace Visualization.App.Model.TrendSystem
{
    /// <summary>
    ///     A TrendLine implementation for StringList.
    /// </summary>
    internal partial class StringListTrendLine : TrendLine, IStringListTrendLine, IEquatable<StringListTrendLine>
    {
        /// <summary>
        /// Passed with every text lookup and folded into the hash code, so otherwise identical
        /// lines with different cache keys usually hash apart.
        /// </summary>
        private readonly ConnectionCacheKey _CacheKey;

        /// <summary>
        /// Keys are the stored numbers; a key missing from this map resolves to null rather than
        /// throwing.
        /// </summary>
        private readonly IReadOnlyDictionary<int, ITextId> _OptionsMap;

        private readonly ILanguageManager _LangManager;


        /// <summary>
        ///     Initializes a new instance of the <see cref="StringListTrendLine" /> class.
        /// </summary>
        /// <param name="sourceId">The connection source id</param>
        /// <param name="valueId">The value id</param>
        /// <param name="name">The value name</param>
        /// <param name="unit">The unit of the value</param>
        /// <param name="valueCategory">The value category</param>
        /// <param name="sortingIndex">The list index when sorting is applied</param>
        /// <param name="defaultTrendScaleInfo">The plugin default trend scale info or null, if not applicable</param>
        /// <param name="langManager">The language file resolver</param>
        /// <param name="cacheKey">The plugin connection cache key</param>
        /// <param name="optionsMap">The map of value keys to their language file string representation</param>
        public StringListTrendLine(string sourceId, string valueId, string name, string unit,
            ValueCategory valueCategory,
            int sortingIndex,
            TrendScaleInfo defaultTrendScaleInfo, ILanguageManager langManager, ConnectionCacheKey cacheKey,
            IReadOnlyDictionary<int, ITextId> optionsMap)
            : base(sourceId, valueId, name, ITrendLine.Type.StringList, unit, valueCategory, sortingIndex,
                defaultTrendScaleInfo)
        {
            _CacheKey = cacheKey;
            // A null options map or language manager fails construction at once, so ResolveValue
            // needs no null checks; the cache key is stored as given.
            _OptionsMap = optionsMap ?? throw new ArgumentNullException(nameof(optionsMap));
            _LangManager = langManager ?? throw new ArgumentNullException(nameof(langManager));
        }

        /// <summary>
        /// Example: with a map holding only key 1 mapped to text id A, key 1 yields the language
        /// manager's string for A under this line's cache key, while key 2 yields null.
        /// </summary>
        public string ResolveValue(int key)
        {
            if (_OptionsMap.TryGetValue(key, out var textId)) return _LangManager.GetString(textId, _CacheKey);
            return null;
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact runtime type must match, so a plain TrendLine never equals a
            // StringListTrendLine even when the base fields agree.
            if (obj.GetType() != GetType()) return false;
            return Equals((StringListTrendLine) obj);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(base.GetHashCode(), _CacheKey);
        }

        public static bool operator ==(StringListTrendLine left, StringListTrendLine right)
        {
            // Static object.Equals returns true for two nulls and false for one null; otherwise it
            // calls the virtual Equals above.
            return Equals(left, right);
        }

        public static bool operator !=(StringListTrendLine left, StringListTrendLine right)
        {
            return !Equals(left, right);
        }
    }
}
