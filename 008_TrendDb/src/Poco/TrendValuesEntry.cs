using System.Collections.Generic;
using System.Linq;
using LiteDB;
using Logging;
using Org.BouncyCastle.Utilities.Date;

namespace Trend.Db.Poco
{
    /// <summary>
    /// For a trend data entry that contains all information for one timestamp (=minimal addressable element for queries).
    /// This class only unpacks the serialized trend values, the actual serialization/compression is done by the TrendDbSerializationUtil.
    /// </summary>
    public sealed class TrendValuesEntry : ITrendRecordingEntry
    {
        private static readonly IReadOnlyList<TrendValue> DEFAULT_EMPTY_LIST = new List<TrendValue>(0);

        /// <summary>
        /// For the timestamp.
        /// </summary>
        public long Timestamp { get; }

        /// <summary>
        /// Type of the entry.
        /// </summary>
        public ITrendRecordingEntry.EntryType Type => ITrendRecordingEntry.EntryType.Values;

        /// <summary>
        /// Value entries.
        /// </summary>
        public IReadOnlyList<TrendValue> Values { get; internal set; }

        /// <summary>
        /// Get a filtered entry that only contains the provided subset of ids.
        /// </summary>
        /// <param name="valueIds">Value ids of interest.</param>
        /// <returns>New filtered entry or null if no value matches the selection.</returns>
        public TrendValuesEntry? GetFilteredEntry(IReadOnlyList<string> valueIds)
        {
            // Values are matched by Id through a linear search of the list.
            List<TrendValue> values = Values.Where(x => valueIds.Contains(x.Id)).ToList();
            if (values.Count == 0)
                return null;

            return new TrendValuesEntry(Timestamp, values);
        }

        /// <summary>
        /// Constructor for the deserializer.
        /// </summary>
        [BsonCtor]
        public TrendValuesEntry()
        {
            // This placeholder gives the deserializer a non-null list until it sets the real
            // values.
            Values = DEFAULT_EMPTY_LIST;  // temporary
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="timestamp">Timestamp of the entry.</param>
        /// <param name="values">Value entries.</param>
        public TrendValuesEntry(long timestamp, IReadOnlyList<TrendValue> values)
        {
            Timestamp = timestamp;
            Values = values ?? new List<TrendValue>(0);
        }

        /// <summary>
        /// Merge the provided list of values into this entry.
        /// </summary>
        /// <param name="extraValues">Value to merge into this value entry.</param>
        public void Merge(IEnumerable<TrendValue> extraValues)
        {
            if (extraValues == null)
            {
                Logger.Default().Error("Called Merge with a null argument!");
                return;
            }

            // Duplicate Ids already in Values would make ToDictionary throw.
            Dictionary<string, TrendValue> currentEntries = Values.ToDictionary(x => x.Id, x => x);
            foreach (TrendValue extraValue in extraValues)
            {
                // Only values whose timestamp equals the entry's are accepted, so new values must
                // have their timestamp set first.
                if (extraValue.TimeStampMs != Timestamp)
                {
                    Logger.Default().Error("Tried to add a value into an entry with another timestamp!");
                    continue;
                }

                if (currentEntries.ContainsKey(extraValue.Id))
                {
                    // just accept this fact and skip this value
                    Logger.Default().Warn("Tried to merge a duplicate value into an entry!");
                    continue;
                }

                currentEntries.Add(extraValue.Id, extraValue);
            }

            // The result follows the dictionary's order, so value order is not guaranteed after a
            // merge.
            Values = currentEntries.Values.ToList();
        }

        /// <summary>
        /// Get the string representation of this value.
        /// </summary>
        /// <returns>String representation.</returns>
        public override string ToString()
        {
            return $"{nameof(TrendValuesEntry)} {{ {DateTimeUtilities.UnixMsToDateTime(Timestamp):dd.MM.yy HH:mm.ss.fff} ValueCount={Values.Count}}}";
        }
    }
}
