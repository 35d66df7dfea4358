/*
 * Keys a connection cache by boiler software version plus boiler number, with equality and hashing
 * built from those same two values so that lookups in hash-based collections find matching
 * entries.
 */
using System;
using Communication.Common.Data;
using JetBrains.Annotations;
using Version = Communication.Common.Data.Version;

namespace Communication.Common.Caching
{
    public readonly struct ConnectionCacheKey : IEquatable<ConnectionCacheKey>
    {
        [NotNull]
        public Version BoilerSoftwareVersion { get; }

        public long BoilerNumber { get; }

        public ConnectionCacheKey([NotNull] Version boilerSoftwareVersion, long boilerNumber)
        {
            BoilerSoftwareVersion = boilerSoftwareVersion;
            BoilerNumber = boilerNumber;
        }

        #region Equality members

        public bool Equals(ConnectionCacheKey other)
        {
            // Static object.Equals accepts a null version, as in a default-constructed key, and
            // otherwise defers to the version type's own Equals.
            return Equals(BoilerSoftwareVersion, other.BoilerSoftwareVersion) && BoilerNumber == other.BoilerNumber;
        }

        public override bool Equals(object? obj)
        {
            return obj is ConnectionCacheKey key && Equals(key);
        }

        public override int GetHashCode()
        {
            // Hashes exactly the fields Equals compares, so equal keys always share a hash code.
            return HashCode.Combine(BoilerSoftwareVersion, BoilerNumber);
        }

        public static bool operator ==(ConnectionCacheKey left, ConnectionCacheKey right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(ConnectionCacheKey left, ConnectionCacheKey right)
        {
            return !(left == right);
        }

        #endregion
    }
}
