using System.Collections.Generic;
using LiteDB;

namespace Trend.Db.Poco
{
    /// <summary>
    /// For storing a list of trend values in one block.
    /// This class only contains information about the packed serialized values, the actual serialization/compression
    /// is done by <see cref="Util.TrendDbSerializationUtil"/>
    /// </summary>
    internal class TrendValuesPage
    {
        /// <summary>
        /// For the db page page id.
        /// </summary>
        [BsonId]
        public long Id { get; set; }

        /// <summary>
        /// For min timestamp.
        /// </summary>
        [BsonField("min")]
        public long MinTimestamp { get; set; }

        /// <summary>
        /// For max timestamp.
        /// </summary>
        [BsonField("max")]
        public long MaxTimestamp { get; set; }

        /// <summary>
        /// Serialized and compressed values.
        /// </summary>
        [BsonField("val")]
        public List<TrendValuesEntry> Entries { get; set; }
    }
}
