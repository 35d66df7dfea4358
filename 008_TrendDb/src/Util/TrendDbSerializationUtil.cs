using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using LiteDB;
using Logging;
using Trend.Db.Poco;

namespace Trend.Db.Util
{
    /// <summary>
    /// Utility for handling trend db value serialization and compression.
    /// </summary>
    internal class TrendDbSerializationUtil
    {
        /// <summary>
        /// Type tag for a value that is only a float. Any other tag is read as a float plus a
        /// string.
        /// </summary>
        private const byte VALUE_TYPE_SIMPLE = 0x10;
        private const byte VALUE_TYPE_INT_KEY_STRING_VALUE = 0x20;

        private const int VALUE_TYPE_BYTES_COUNT = 1;
        private const int VALUE_ID_BYTES_COUNT = 2;
        private const int FLOAT_VALUE_BYTES_COUNT = 4;
        internal const int STRING_LENGTH_BYTES_COUNT = 2;
        /// <summary>
        /// A simple value takes 7 bytes: a 2-byte id, a 1-byte type and a 4-byte float. A string
        /// value adds a 2-byte length and the UTF-8 bytes, so "ab" takes 11 bytes.
        /// </summary>
        internal const int VALUE_OVERALL_BYTES_COUNT_DEFAULT = VALUE_ID_BYTES_COUNT + VALUE_TYPE_BYTES_COUNT + FLOAT_VALUE_BYTES_COUNT;

        /// <summary>
        /// The stored format is little-endian, so big-endian hosts reverse the bytes on both write
        /// and read.
        /// </summary>
        private static readonly bool IS_LITTLE_ENDIAN = BitConverter.IsLittleEndian;

        // 4 kb minus some page overhead is used for write bundling to try to minimize
        // amount of write operations into the database
        private const int DATA_PAGE_HALF_BYTES_COUNT = 4096 - 30;

        private BidirectionalMap<string, ushort> _IdMapping;

        /// <summary>
        /// Optional callback that gets invoked if a serialization/compression encounters an value id that is not included in the provided mapping.
        /// </summary>
        public Func<string, ushort> OnUnknownInternalIdCallback { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="idMapping">Required mapping of internal ids to ValueIds.</param>
        public TrendDbSerializationUtil(BidirectionalMap<string, ushort> idMapping)
        {
            _IdMapping = idMapping;
        }

        /// <summary>
        /// Get the number of values to write. In most cases it will be 1, but if the last value is very large, it is possible for the entry
        /// to write multiple to fill the divisible 2 data page large page.
        /// </summary>
        /// <param name="cache">Current cache of entries to bundle.</param>
        /// <returns>Number of values to write from the cache.</returns>
        public static int GetNumberOfEntriesToWrite(IReadOnlyList<TrendValuesEntry> cache)
        {
            // An empty cache writes nothing.
            if (cache.Count == 0)
                return 0;

            bool eightKbComplete = false;
            int writeCount = 0;
            int writeSize = 0;
            
            // Entries are summed until the threshold is reached. With 7-byte values, 600
            // single-value entries give 4200 bytes and reach 4066 at entry 581, so 580 are
            // written.
            while (!eightKbComplete && writeCount < cache.Count)
            {
                int curSize = cache[writeCount].Values.Sum(x => x.GetSerializedBytesCount());
                writeCount++;
                writeSize += curSize;

                if (writeSize >= DATA_PAGE_HALF_BYTES_COUNT)
                {
                    // Step back one entry to stay under the threshold, but always write at least
                    // one, even when a single entry is over it.
                    if (writeCount > 1)
                        writeCount--;  // keep some extra space on the page

                    eightKbComplete = true;
                }
            }

            // Writing waits until the threshold is reached, so smaller caches return 0 and stay
            // cached.
            if (!eightKbComplete)
                return 0;

            return writeCount;
        }

        /// <summary>
        /// Replace the currently used id mapping with the new mapping.
        /// </summary>
        /// <param name="newMapping">New id mapping.</param>
        public void UpdateIdMapping(BidirectionalMap<string, ushort> newMapping)
        {
            // The mapping is swapped atomically, so readers see either the old map or the new one,
            // never a mix.
            Interlocked.Exchange(ref _IdMapping, newMapping);
        }

        /// <summary>
        /// Get all internal ids matching the provided list of public ids. Ids that are not mapped are skipped and
        /// not provided as output.
        /// </summary>
        /// <param name="publicIds">Public ids to look up.</param>
        /// <returns>Mapped internal ids.</returns>
        public ushort[] GetInternalIds(IReadOnlyList<string> publicIds)
        {
            return _IdMapping.Forward.GetAll(publicIds);
        }

        #region DeserializeCompressed

        /// <summary>
        /// Deserialize a compressed trend entry as a trend values entry.
        /// </summary>
        /// <param name="valueEntryBson">Serialized bson package from the database containing a compressed values entry.</param>
        /// <returns>Values entry.</returns>
        public TrendValuesEntry DeserializeCompressedTrendValueEntry(BsonValue valueEntryBson)
        {
            // Both a C# null and a BSON null give null.
            if (valueEntryBson == null || BsonValue.Null == valueEntryBson)
                return null;

            long timeStamp = valueEntryBson["_id"].AsInt64;
            byte[] serializedValues = valueEntryBson["v"].AsBinary;

            if (serializedValues == null || serializedValues.Length == 0)
                return null;

            // The capacity assumes all values are simple, the smallest encoding. It is only a size
            // hint.
            List<TrendValue> values = new List<TrendValue>(serializedValues.Length / VALUE_OVERALL_BYTES_COUNT_DEFAULT);

            int offset = 0;
            while (offset < serializedValues.Length)
            {
                ushort id = DeserializeId(serializedValues, ref offset);
                bool mappedId = _IdMapping.Reverse.TryGet(id, out string strId);
                // An unmapped id is logged, but its bytes are still consumed to keep the offset
                // aligned. The value itself is dropped.
                if (!mappedId)
                {
                    Logger.Default().Fatal("Cannot deserialize trend value. ID mapping does not contain the required information!");
                }

                byte type = DeserializeType(serializedValues, ref offset);
                float floatValue = DeserializeFloatValue(serializedValues, ref offset);

                if (type == VALUE_TYPE_SIMPLE)
                {
                    if (mappedId)
                        values.Add(new TrendValue(strId, floatValue, timeStamp));
                    // A simple value has no string part, so it moves on to the next record.
                    continue;
                }

                // VALUE_TYPE_INT_KEY_STRING_VALUE
                ushort stringLength = DeserializeStringLength(serializedValues, ref offset);
                // The string is read even for an unmapped id so that the offset moves past it.
                string strValue = DeserializeStringValue(serializedValues, ref offset, stringLength);

                if (mappedId)
                    values.Add(new TrendStringValue(strId, floatValue, timeStamp, strValue));
            }

            return new TrendValuesEntry(timeStamp, values);
        }

        /// <summary>
        /// Deserialize a array of compressed trend entries as a list of trend values entries while only reading values of the provided ids and ignoring all other values.
        /// Only the trend values matching the time period and the requested ids are included. In addition the resulting list does not contain
        /// any value-entries that contain no relevant values.
        /// </summary>
        /// <param name="valueEntriesArray">Serialized bson package from the database containing a array of compressed values entries.</param>
        /// <param name="idsOfInterest">Array of internal ids of interest.</param>
        /// <param name="minTimestamp">Minimum timestamp of interest (inclusive).</param>
        /// <param name="maxTimestamp">Maximum timestamp of interest (inclusive).</param>
        /// <returns>Values entries.</returns>
        public IReadOnlyList<TrendValuesEntry> DeserializeCompressedTrendValueEntries(BsonArray valueEntriesArray, ushort[] idsOfInterest, long minTimestamp, long maxTimestamp)
        {
            // Null input or an empty id list gives null rather than an empty list.
            if (valueEntriesArray == null || valueEntriesArray == BsonValue.Null || idsOfInterest == null || idsOfInterest.Length == 0)
                return null;
            List<TrendValuesEntry> valueEntries = new List<TrendValuesEntry>(valueEntriesArray.Count);
            for (int i = 0; i < valueEntriesArray.Count; i++)
            {
                BsonDocument valueEntryBson = valueEntriesArray[i]?.AsDocument;
                if (valueEntryBson == null)
                    continue;
                long timeStamp = valueEntryBson["_id"].AsInt64;
                // Both bounds are inclusive.
                if (timeStamp < minTimestamp || timeStamp > maxTimestamp)
                    continue;

                byte[] serializedValues = valueEntryBson["v"].AsBinary;

                if (serializedValues == null || serializedValues.Length == 0)
                    continue;

                List<TrendValue> values = new List<TrendValue>(serializedValues.Length / VALUE_OVERALL_BYTES_COUNT_DEFAULT);

                int offset = 0;
                while (offset < serializedValues.Length)
                {
                    ushort id = DeserializeId(serializedValues, ref offset);
                    bool containsId = idsOfInterest.Contains(id);

                    bool mappedId = _IdMapping.Reverse.TryGet(id, out string strId);
                    if (!mappedId)
                    {
                        Logger.Default().Fatal("Cannot deserialize trend value. ID mapping does not contain the required information!");
                    }

                    byte type = DeserializeType(serializedValues, ref offset);
                    // A simple value that isn't requested is skipped without decoding the float.
                    if (type == VALUE_TYPE_SIMPLE && !containsId)
                    {
                        offset += FLOAT_VALUE_BYTES_COUNT;
                        continue;
                    }

                    float floatValue = DeserializeFloatValue(serializedValues, ref offset);

                    if (type == VALUE_TYPE_SIMPLE)
                    {
                        if (mappedId)
                            values.Add(new TrendValue(strId, floatValue, timeStamp));
                        continue;
                    }

                    // VALUE_TYPE_INT_KEY_STRING_VALUE
                    ushort stringLength = DeserializeStringLength(serializedValues, ref offset);

                    // The string length must be read before an unwanted string record can be
                    // skipped.
                    if (!containsId)
                    {
                        offset += stringLength;
                        continue;
                    }

                    string strValue = DeserializeStringValue(serializedValues, ref offset, stringLength);

                    if (mappedId)
                        values.Add(new TrendStringValue(strId, floatValue, timeStamp, strValue));
                }

                // Entries with no matching values are left out.
                if (values.Count != 0)
                    valueEntries.Add(new TrendValuesEntry(timeStamp, values));
            }

            return valueEntries;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static ushort DeserializeId(byte[] buffer, ref int offset)
        {
            // done in 3 lines to make it more readable
            ArraySegment<byte> idBytes = new ArraySegment<byte>(buffer, offset, VALUE_ID_BYTES_COUNT);
            // The offset moves forward as each field is read. Callers rely on this to walk records
            // one after another.
            offset += VALUE_ID_BYTES_COUNT;

            if (!IS_LITTLE_ENDIAN)
                idBytes = idBytes.Reverse().ToArray();

            return BitConverter.ToUInt16(idBytes);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static byte DeserializeType(byte[] buffer, ref int offset)
        {
            byte type = buffer[offset];
            offset += VALUE_TYPE_BYTES_COUNT;

            return type;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static float DeserializeFloatValue(byte[] buffer, ref int offset)
        {
            // done in 3 lines to make it more readable
            ArraySegment<byte> floatBytes = new ArraySegment<byte>(buffer, offset, FLOAT_VALUE_BYTES_COUNT);
            offset += FLOAT_VALUE_BYTES_COUNT;

            if (!IS_LITTLE_ENDIAN)
                floatBytes = floatBytes.Reverse().ToArray();

            return BitConverter.ToSingle(floatBytes);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static ushort DeserializeStringLength(byte[] buffer, ref int offset)
        {
            // done in 3 lines to make it more readable
            ArraySegment<byte> lenBytes = new ArraySegment<byte>(buffer, offset, STRING_LENGTH_BYTES_COUNT);
            offset += STRING_LENGTH_BYTES_COUNT;

            if (!IS_LITTLE_ENDIAN)
                lenBytes = lenBytes.Reverse().ToArray();

            return BitConverter.ToUInt16(lenBytes);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static string DeserializeStringValue(byte[] buffer, ref int offset, int stringLength)
        {
            // A zero-length string is valid and consumes no bytes.
            if (stringLength == 0)
            {
                // no offset increment required here
                return string.Empty;
            }

            ArraySegment<byte> stringBytes = new ArraySegment<byte>(buffer, offset, stringLength);
            offset += stringLength;

            return Encoding.UTF8.GetString(stringBytes);
        }

        #endregion

        /// <summary>
        /// Serialize and compress the provided trend entry into a reduced amount of bytes to store in the trend database.
        /// If an entry gets serialized that is not mapped, <see cref="OnUnknownInternalIdCallback"/> gets invoked if that is set.
        /// </summary>
        /// <param name="entry">Entry to serialize.</param>
        /// <returns>Compressed and serialized entry.</returns>
        public BsonValue SerializeAndCompressTrendValueEntry(TrendValuesEntry entry)
        {
            if (entry == null)
            {
                Logger.Default().Error("Tried to serialize null trend values entry!");
                return BsonValue.Null;
            }

            BsonDocument raw = new BsonDocument
            {
                ["_id"] = entry.Timestamp
            };

            // The buffer is sized exactly from the same byte counting used for write bundling, so
            // the two must stay in step.
            byte[] valuesBytes = new byte[entry.Values.GetSerializedBytesCount()];

            int offset = 0;
            for (int i = 0; i < entry.Values.Count; i++)
            {
                TrendValue val = entry.Values[i];

                if (!_IdMapping.Forward.TryGet(val.Id, out ushort id))
                {
                    // The callback can assign a new id for an unmapped value.
                    if (OnUnknownInternalIdCallback != null)
                        id = OnUnknownInternalIdCallback(val.Id);
                    else
                    {
                        Logger.Default().Fatal("Cannot serialize trend value. ID mapping does not contain the required information!");
                        // With no callback, an unmapped value is stored with ushort.MaxValue as
                        // its id.
                        id = ushort.MaxValue;
                    }
                }

                TrendStringValue stringValue = val as TrendStringValue;
                byte[] idBytes = BitConverter.GetBytes(id);

                byte valTypeByte = stringValue == null ? VALUE_TYPE_SIMPLE : VALUE_TYPE_INT_KEY_STRING_VALUE;
                byte[] floatValueBytes = BitConverter.GetBytes(val.Value);

                if (!IS_LITTLE_ENDIAN)
                {
                    Array.Reverse(idBytes);
                    Array.Reverse(floatValueBytes);
                }

                valuesBytes[offset++] = idBytes[0];
                valuesBytes[offset++] = idBytes[1];

                valuesBytes[offset++] = valTypeByte;

                valuesBytes[offset++] = floatValueBytes[0];
                valuesBytes[offset++] = floatValueBytes[1];
                valuesBytes[offset++] = floatValueBytes[2];
                valuesBytes[offset++] = floatValueBytes[3];

                if (stringValue != null)
                {
                    byte[] stringBytes = stringValue.StringValueBytes;
                    // The length is cast to ushort, so strings over 65535 UTF-8 bytes would not
                    // fit the 2-byte length field.
                    ushort stringLength = (ushort) stringBytes.Length;
                    byte[] stringLengthBytes = BitConverter.GetBytes(stringLength);

                    if (!IS_LITTLE_ENDIAN)
                        Array.Reverse(stringLengthBytes);

                    valuesBytes[offset++] = stringLengthBytes[0];
                    valuesBytes[offset++] = stringLengthBytes[1];

                    // Exactly stringLength bytes are copied, matching the length prefix that the
                    // reader uses.
                    for (ushort j = 0; j < stringLength; j++)
                    {
                        valuesBytes[offset++] = stringBytes[j];
                    }
                }
            }

            raw["v"] = valuesBytes;
            return raw;
        }
    }
}
