namespace Trend.Db.Poco
{
    /// <summary>
    /// Connection event that changes the connection state.
    /// </summary>
    public class TrendConnectionEvent : ITrendRecordingEntry
    {
        /// <summary>
        /// Database-Id.
        /// </summary>
        [LiteDB.BsonId]
        public long Id { get; set; }

        /// <summary>
        /// Timestamp.
        /// </summary>
        [LiteDB.BsonField("timestamp")]
        public long Timestamp { get; set; }

        /// <summary>
        /// Connection event types.
        /// </summary>
        public enum ConnectionEvent
        {
            /// <summary>
            /// Undefined state.
            /// </summary>
            None,

            /// <summary>
            /// Connection lost.
            /// </summary>
            ConnectionLost,

            /// <summary>
            /// Connection alive.
            /// </summary>
            ConnectionAlive
        }

        /// <summary>
        /// Recording entry type.
        /// </summary>
        public ITrendRecordingEntry.EntryType Type => ITrendRecordingEntry.EntryType.ConnectionEvent;

        /// <summary>
        /// Event that occured.
        /// </summary>
        [LiteDB.BsonField("event")]
        public ConnectionEvent Event { get; set; }
    }
}
