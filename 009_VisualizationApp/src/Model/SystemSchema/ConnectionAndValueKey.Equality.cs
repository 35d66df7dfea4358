/*
 * Gives the key value equality over its cache key and value id, a hash that matches that equality,
 * and an order by boiler number, then software version, then value id.
 */
using System;

namespace Visualization.App.Model.SystemSchema
{
    internal readonly partial struct ConnectionAndValueKey
    {
        public bool Equals(ConnectionAndValueKey other)
        {
            // Value ids compare ordinally, so ids that differ only in case are different keys.
            // This matches the CompareOrdinal used by CompareTo.
            return _CacheKey.Equals(other._CacheKey) && string.Equals(ValueId, other.ValueId, StringComparison.Ordinal);
        }

        public override int GetHashCode() => HashCode.Combine(_CacheKey, ValueId);

        /// <summary>
        /// Orders by boiler number, then software version, then value id.
        /// </summary>
        public int CompareTo(ConnectionAndValueKey other)
        {
            int result = _CacheKey.BoilerNumber.CompareTo(other._CacheKey.BoilerNumber);
            if (result == 0)
            {
                result = _CacheKey.BoilerSoftwareVersion.CompareTo(other._CacheKey.BoilerSoftwareVersion);
            }

            return result != 0 ? result : string.CompareOrdinal(ValueId, other.ValueId);
        }
    }
}
