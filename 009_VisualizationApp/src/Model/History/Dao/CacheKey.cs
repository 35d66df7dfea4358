/*
 * Maps a communication-layer ConnectionCacheKey to a flat key with five stored values, and maps it
 * back. Each conversion copies the values one by one. Equality, hashing and both operators all use
 * the same five values, so keys that match value by value act as one key in lookups.
 */
using System;
using Communication.Common.Caching;
using LiteDB;
using Communication.Common.Data;

namespace Visualization.App.Model.History.Dao
{
    class CacheKey : IEquatable<CacheKey>
    {
        /// <summary>
        /// Stored documents use these BSON field names, so changing one leaves existing values
        /// unmapped.
        /// </summary>
        [BsonField("BoilerId")]
        public long BoilerNumber { get; set; }

        [BsonField("Major")]
        public int VersionMajor { get; set; }

        [BsonField("Minor")]
        public int VersionMinor { get; set; }

        [BsonField("Build")]
        public int VersionBuild { get; set; }

        [BsonField("Revision")]
        public int VersionRevision { get; set; }

        /// <summary>
        /// Reads the number and the four version parts straight from the key, so a null key throws.
        /// </summary>
        [BsonIgnore]
        public static CacheKey FromConnectionCacheKey(ConnectionCacheKey key)
        {
            return new CacheKey
            {
                BoilerNumber = key.BoilerNumber,
                VersionMajor = key.BoilerSoftwareVersion.Major,
                VersionMinor = key.BoilerSoftwareVersion.Minor,
                VersionBuild = key.BoilerSoftwareVersion.Build,
                VersionRevision = key.BoilerSoftwareVersion.Revision
            };
        }

        [BsonIgnore]
        public static ConnectionCacheKey ToConnectionCacheKey(CacheKey key)
        {
            // Rebuilds the version from its four parts, then passes it before the boiler number.
            return new ConnectionCacheKey(new Communication.Common.Data.Version(key.VersionMajor,
                key.VersionMinor,
                key.VersionBuild,
                key.VersionRevision),
                key.BoilerNumber);
        }

        public bool Equals(CacheKey other)
        {
            if (ReferenceEquals(other, null))
                return false;
            if (ReferenceEquals(this, other))
                return true;
            return BoilerNumber == other.BoilerNumber &&
                   VersionMajor == other.VersionMajor &&
                   VersionMinor == other.VersionMinor &&
                   VersionBuild == other.VersionBuild &&
                   VersionRevision == other.VersionRevision;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, null))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // An exact type match means a derived-type instance never equals a base instance.
            if (obj.GetType() != GetType())
                return false;
            return Equals((CacheKey)obj);
        }

        public override int GetHashCode()
        {
            // Hashes the same five values that Equals compares, so equal keys share a hash code.
            return HashCode.Combine(BoilerNumber, VersionMajor, VersionMinor, VersionBuild, VersionRevision);
        }

        public static bool operator ==(CacheKey left, CacheKey right)
        {
            // Static object.Equals handles null on either side, and two nulls compare equal.
            return Equals(left, right);
        }

        public static bool operator !=(CacheKey left, CacheKey right)
        {
            return !Equals(left, right);
        }
    }
}
