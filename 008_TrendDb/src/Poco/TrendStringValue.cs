using System;
using System.Text;
using JetBrains.Annotations;

namespace Trend.Db.Poco
{
    /// <summary>
    /// Trend value including a string payload for advanced value recording.
    /// </summary>
    [PublicAPI]
    public sealed class TrendStringValue : TrendValue
    {
        /// <summary>
        /// This holds the UTF-8 bytes, encoded once and then reused by size counting and
        /// serialization.
        /// </summary>
        private byte[] _StringValueBytes = null;

        /// <summary>
        /// Additional string payload.
        /// </summary>
        public string StringValue { get; }

#pragma warning disable CS8618 // Non-nullable field must contain a value.
        public TrendStringValue(string id, float value, long timeStampMs, string stringValue)
            : base(id, value, timeStampMs)
        {
            // A null string is stored as empty, so the payload is never null.
            StringValue = stringValue ?? string.Empty;
        }

        internal TrendStringValue(string id, float value, string stringValue)
            : base(id, value)
        {
            StringValue = stringValue ?? string.Empty;
        }
#pragma warning restore CS8618 // Non-nullable field must contain a value.

        /// <summary>
        /// The encoding is done lazily on first use. This works because StringValue is read-only.
        /// </summary>
        internal byte[] StringValueBytes => _StringValueBytes ?? (_StringValueBytes = Encoding.UTF8.GetBytes(StringValue ?? string.Empty));

        /// <summary>
        /// Get the string representation of this value.
        /// </summary>
        /// <returns>String representation.</returns>
        public override string ToString()
        {
            return base.ToString() + $" '{StringValue}' byte[{StringValueBytes.Length}]";
        }
    }
}
