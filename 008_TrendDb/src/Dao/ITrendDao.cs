using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using Trend.Db.Poco;

namespace Trend.Db.Dao
{
    /// <summary>
    /// Read and write access to a trend database.
    /// </summary>
    [PublicAPI]
    public interface ITrendDao : IReadOnlyTrendDao
    {
        /// <summary>
        /// Ensure the indices of the collections.
        /// </summary>
        void EnsureIndex();

        /// <summary>
        /// Raise the size limit of the database.
        /// </summary>
        /// <param name="sizeInMb">New limit in mb.</param>
        /// <returns>True if the limit was changed.</returns>
        bool UpdateSizeLimit(long sizeInMb);

        /// <summary>
        /// Register internal ids for the unknown value ids.
        /// </summary>
        void EnsureIdMapping(IEnumerable<string> ids);

        /// <summary>
        /// Add an error entry.
        /// </summary>
        void AddBoilerErrorEntry(TrendErrorEntry errorEntry);

        /// <summary>
        /// Add a connection event.
        /// </summary>
        void AddConnectionEventEntry(TrendConnectionEvent eventEntry);

        /// <summary>
        /// Add live value entries.
        /// </summary>
        void AddValueEntries(IEnumerable<TrendValuesEntry> entries);

        /// <summary>
        /// Write the cached value entries to the database.
        /// </summary>
        void FlushCache();

        /// <summary>
        /// Add imported value entries in bulk.
        /// </summary>
        /// <param name="entries">Entries in ascending order.</param>
        /// <param name="last">True for the last call, so the remaining entries are written.</param>
        void BulkImportEntries(IEnumerable<TrendValuesEntry> entries, bool last = false);

        /// <summary>
        /// Move the end timestamp to the provided time if it is newer.
        /// </summary>
        void UpdateEndTimeStampIfNewer(DateTime timestamp);
    }
}
