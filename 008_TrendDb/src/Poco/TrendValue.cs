using System;
using LiteDB;
using Org.BouncyCastle.Utilities.Date;

namespace Trend.Db.Poco
{
    /// <summary>
    /// Single trend value.
    /// </summary>
    public class TrendValue
    {
        /// <summary>
        /// For the value id.
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// For value.
        /// </summary>
        public float Value { get; }

        /// <summary>
        /// Timestamp in ms.
        /// </summary>
        [BsonIgnore]
        public long TimeStampMs { get; internal set; }
        
        /// <summary>
        /// Timestamp as date time.
        /// </summary>
        [BsonIgnore]
        public DateTime TimeStamp => DateTimeUtilities.UnixMsToDateTime(TimeStampMs);

        /// <summary>
        /// TrendValue are always created in the process which creates the value-entry which includes the timestamp.
        /// To avoid storing the same DateTime information multiple time inside the database, we strip the timestamp before storing a value
        /// and set the timestamp in the value only after it gets deserialized as part as value-entry.
        /// 
        /// If the timestamp needs to be accessed while it is new just create a complete <see cref="TrendValuesEntry"/> and
        /// access the values through it, this will then automatically propagate the timestamp from the entry to the values.
        /// 
        /// An alternative option is to create the <see cref="TrendValuesEntry"/> first and then to update the
        /// <see cref="TimeStampMs"/> property of the values individually.
        /// 
        /// Constructor.
        /// </summary>
        /// <param name="id">Id of the value.</param>
        /// <param name="value">Value.</param>
        /// <param name="timeStampMs">Optional timestamp.</param>
        public TrendValue(string id, float value, long timeStampMs)
        {
            Id = id;
            Value = value;
            // A timestamp of 0 is treated as "not set" by ToString.
            TimeStampMs = timeStampMs;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="id">Id of the value.</param>
        /// <param name="value">Value.</param>
        [BsonCtor]
        internal TrendValue(string id, float value)
        {
            // The timestamp stays 0 until the owning entry sets it after deserialization.
            Id = id;
            Value = value;
        }

        /// <summary>
        /// Get the string representation of this value.
        /// </summary>
        /// <returns>String representation.</returns>
        public override string ToString()
        {
            const string format = "N2";
            // When the timestamp is 0, the value is shown as "--" as well, not only the date.
            string valueStr = TimeStampMs == 0
                ? "--"
                : Value.ToString(format, System.Globalization.CultureInfo.InvariantCulture);  // just to make sure floats are shown with a point instead of comma (de-de)

            string dateTimeStr = TimeStampMs == 0
                ? "--"
                : DateTimeUtilities.UnixMsToDateTime(TimeStampMs).ToString("dd.MM.yy HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);

            return "{" + GetType().Name + ": Timestamp=" + dateTimeStr + "; Value=" + valueStr + "; ID=" + Id + "}";
        }
    }
}
