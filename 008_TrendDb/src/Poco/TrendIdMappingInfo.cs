using LiteDB;

namespace Trend.Db.Poco
{
    /// <summary>
    /// Id mapping table to quickly load and map the internal byte-ids into the value ids at runtime.
    /// </summary>
    internal class TrendIdMappingInfo
    {
        /// <summary>
        /// Private id.
        /// </summary>
        [BsonId]
        public ushort InternalId { get; set; }

        /// <summary>
        /// Value Id.
        /// </summary>
        [BsonField("ValueId")]
        public string ValueId { get; set; }
    }
}
