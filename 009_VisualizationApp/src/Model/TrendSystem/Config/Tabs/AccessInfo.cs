using LiteDB;

namespace Visualization.App.Model.TrendSystem.Config.Tabs
{
    /// <summary>
    /// A LiteDB document recording an access key with a timestamp in ticks. The parameterless
    /// constructor lets LiteDB create instances when reading.
    /// </summary>
    internal class AccessInfo
    {
        #region Constants
        /// <summary>
        /// These short names are the field names stored in the database documents. Renaming them
        /// would leave existing records unreadable into these properties.
        /// </summary>
        internal const string BSON_ACCESS_KEY = "key";
        internal const string BSON_TIMESTAMP = "time";
        #endregion
        #region Construction
        public AccessInfo() { }
        public AccessInfo(string accessKey, long timestamp)
        {
            this.AccessKey = accessKey;
            this.Timestamp = timestamp;
        }
        #endregion
        #region Properties
        /// <summary>
        /// Gets or sets the database identifier.
        /// Required by LiteDB.
        /// </summary>
        [BsonId]
        public long Id { get; set; }
        /// <summary>
        /// Gets or sets the access timestamp of this <see cref="AccessInfo"/> instance in ticks.
        /// </summary>
        [BsonField(AccessInfo.BSON_TIMESTAMP)]
        public long Timestamp { get; set; }
        /// <summary>
        /// Gets or sets the access key that is stored in this <see cref="AccessInfo"/> instance.
        /// </summary>
        [BsonField(AccessInfo.BSON_ACCESS_KEY)]
        public string AccessKey { get; set; }
        #endregion
    }
}
