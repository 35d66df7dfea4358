using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using Trend.Db.Poco;

namespace Trend.Db.Dao
{
    /// <summary>
    /// Read access to a trend database.
    /// </summary>
    [PublicAPI]
    public interface IReadOnlyTrendDao : IDisposable
    {
        /// <summary>
        /// Timestamp of the oldest entry in ms.
        /// </summary>
        long StartTimestamp { get; }

        /// <summary>
        /// Timestamp of the youngest entry in ms.
        /// </summary>
        long EndTimestamp { get; }

        /// <summary>
        /// Delete the database file when disposed.
        /// </summary>
        bool DeleteOnDispose { get; set; }

        /// <summary>
        /// Path of the database file.
        /// </summary>
        string DatabaseFile { get; }

        /// <summary>
        /// Get the error entries within the range (inclusive).
        /// </summary>
        IEnumerable<TrendErrorEntry> GetErrorEntries(long startTimestamp, long endTimestamp);

        /// <summary>
        /// Get the connection events within the range (inclusive).
        /// </summary>
        IEnumerable<TrendConnectionEvent> GetConnectionEvents(long startTimestamp, long endTimestamp);

        /// <summary>
        /// Get values, errors and connection events within the range (inclusive).
        /// </summary>
        /// <param name="startTimestamp">Start in ms.</param>
        /// <param name="endTimestamp">End in ms.</param>
        /// <param name="includeBefore">Also look for the last values before the start.</param>
        /// <param name="includeAfter">Also look for the first values after the end.</param>
        /// <param name="idList">Value ids of interest.</param>
        /// <returns>Data block.</returns>
        TrendDataBlock GetTrendData(long startTimestamp, long endTimestamp, bool includeBefore, bool includeAfter = false, IReadOnlyList<string> idList = null);
    }
}
