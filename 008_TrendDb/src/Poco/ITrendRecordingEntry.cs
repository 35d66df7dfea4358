namespace Trend.Db.Poco
{
    /// <summary>
    /// Common view of a recorded entry (values, error or connection event) for ordering them by time.
    /// </summary>
    public interface ITrendRecordingEntry
    {
        /// <summary>
        /// Recording entry types.
        /// </summary>
        public enum EntryType
        {
            /// <summary>
            /// Trend values entry.
            /// </summary>
            Values,

            /// <summary>
            /// Error entry.
            /// </summary>
            Error,

            /// <summary>
            /// Connection event.
            /// </summary>
            ConnectionEvent
        }

        /// <summary>
        /// Timestamp in ms.
        /// </summary>
        long Timestamp { get; }

        /// <summary>
        /// Recording entry type.
        /// </summary>
        EntryType Type { get; }
    }
}
