namespace Trend.Db.Poco
{
    /// <summary>
    /// Error entry that appeared or resolved.
    /// </summary>
    public sealed class TrendErrorEntry : ITrendRecordingEntry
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
        /// Recording entry type.
        /// </summary>
        ITrendRecordingEntry.EntryType ITrendRecordingEntry.Type => ITrendRecordingEntry.EntryType.Error;

        /// <summary>
        /// For error numbers.
        /// </summary>
        [LiteDB.BsonField("err_id")]
        public int ErrorId { get; set; }

        /// <summary>
        /// For a text.
        /// </summary>
        [LiteDB.BsonField("desc")]
        public string Description { get; set; }

        /// <summary>
        /// For the error-type.
        /// </summary>
        [LiteDB.BsonField("type")]
        public ErrorType Type { get; set; }

        /// <summary>
        /// Additional error event state types.
        /// </summary>
        public enum ErrorEvent
        {
            /// <summary>
            /// An error appeared.
            /// </summary>
            Appeared,

            /// <summary>
            /// An error was gone.
            /// </summary>
            Resolved,

            /// <summary>
            /// An error was acknowledged by an operator.
            /// </summary>
            Acknowledged
        }

        /// <summary>
        /// Event, what happened with the error.
        /// </summary>
        [LiteDB.BsonField("event")]
        public ErrorEvent Event { get; set; }

        /// <summary>
        /// Error Types.
        /// </summary>
        public enum ErrorType
        {
            /// <summary>
            /// Informational error (non-harmful).
            /// </summary>
            Information,
    
            /// <summary>
            /// Warning error (non-harmful, but potentially hazardous).
            /// </summary>
            Warning,
    
            /// <summary>
            /// Potentially harmful error.
            /// </summary>
            Error,
    
            /// <summary>
            /// Harmful Alarm (Critically dangerous error).
            /// </summary>
            Alarm
        }
    }
}
