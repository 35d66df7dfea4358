using System.Collections.Generic;
using JetBrains.Annotations;
using Trend.Db.Poco;

namespace Trend.Db.Dao
{
    /// <summary>
    /// Block of trend data.
    /// </summary>
    [PublicAPI]
    public class TrendDataBlock
    {
        /// <summary>
        /// Value entries.
        /// </summary>
        public IReadOnlyList<TrendValuesEntry> Entries { get; }

        /// <summary>
        /// Error entries.
        /// </summary>
        public IReadOnlyList<TrendErrorEntry> Errors { get; }

        /// <summary>
        /// Connection events.
        /// </summary>
        public IReadOnlyList<TrendConnectionEvent> ConnectionEvents { get; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="entries">Value entries.</param>
        /// <param name="errors">Error entries.</param>
        /// <param name="connectionEvents">Connection events.</param>
        public TrendDataBlock(IReadOnlyList<TrendValuesEntry> entries, IReadOnlyList<TrendErrorEntry> errors, IReadOnlyList<TrendConnectionEvent> connectionEvents)
        {
            // Null inputs become empty lists, so consumers can enumerate without null checks.
            Entries = entries ?? new List<TrendValuesEntry>(0);
            Errors = errors ?? new List<TrendErrorEntry>(0);
            ConnectionEvents = connectionEvents ?? new List<TrendConnectionEvent>(0);
        }
    }
}
