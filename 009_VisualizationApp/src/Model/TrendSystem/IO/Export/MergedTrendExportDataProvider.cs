/*
 * Combines several trend recording sources, keyed by source id, into one export data provider that
 * also serves as the read-only trend DAO for reading their data. The constructor numbers the
 * sources from 1 in key enumeration order and computes the combined time range once. With more
 * than one source, each value id becomes "index#valueId" and each line name gets the resolved
 * source name appended. GetTrendData splits requested ids back per source, queries each source DAO
 * and merges the results by timestamp. With a single source, trend lines, ids and data requests
 * pass through unchanged, and GeTabConfigurationWithUniqueIds rewrites a tab config's ids to match
 * the trend lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Org.BouncyCastle.Utilities.Date;
using Trend.Db.Dao;
using Trend.Db.Poco;
using Trend.Db.Util;
using Visualization.App.Model.TrendSystem.Config.Tabs;

namespace Visualization.App.Model.TrendSystem.IO.Export
{
    internal sealed class MergedTrendExportDataProvider : ITrendExportDataProvider, IReadOnlyTrendDao
    {
        /// <summary>
        /// Sits between the numeric source index and the original value id, so source 2's value
        /// "temp" is exported as "2#temp".
        /// </summary>
        private const char UNIQUE_ID_SEPARATOR_CHAR = '#';

        /// <summary>
        /// One entry per source id, holding that source's DAO, its trend lines and its display
        /// name.
        /// </summary>
        private readonly IReadOnlyDictionary<string, MergedExportInfo> _MergedExportInfos;

        /// <summary>
        /// Maps each source id to its small integer index, so unique ids carry the index instead of
        /// the full source id string, and parsing can map the index back.
        /// </summary>
        private readonly BidirectionalMap<string, int> _SourceIdMapping;

        /// <summary>
        /// Computed once in the constructor from every source DAO and returned unchanged
        /// afterwards.
        /// </summary>
        private readonly long _StartTimestamp;
        private readonly long _EndTimestamp;

        public MergedTrendExportDataProvider(
            IReadOnlyDictionary<string, MergedExportInfo> mergedExportInfos)
        {
            _MergedExportInfos = mergedExportInfos ?? throw new ArgumentNullException(nameof(mergedExportInfos));
            // The first key doubles as the provider id; an empty dictionary makes First throw
            // here.
            Id = mergedExportInfos.First().Key;

            _SourceIdMapping = new BidirectionalMap<string, int>(mergedExportInfos.Count);

            // Map each source id to a sequential index starting at 1
            int sourceIndex = 1;
            // Indices follow key enumeration order, e.g. keys "A" and "B" map to 1 and 2.
            foreach (string sourceId in mergedExportInfos.Keys)
            {
                _SourceIdMapping.Add(sourceId, sourceIndex++);
            }

            // Find the earliest and latest timestamps of all trend library instances
            SetTotalTimestampRange(
                mergedExportInfos.Values.Select(x => x.TrendDao),
                out _StartTimestamp,
                out _EndTimestamp
            );
        }

        public string Id { get; }

        public IReadOnlyList<ITrendLine> GetTrendLines()
        {
            // With several sources each line is wrapped with a unique id and source-suffixed name,
            // and a source whose TrendLines is null contributes no lines.
            if (_MergedExportInfos.Count > 1)
            {
                // Only when there are several instances is it needed
                // to append a number to the id
                return _MergedExportInfos
                    .SelectMany(x =>
                    {
                        (string sourceId, MergedExportInfo mergedExportInfo) = x;

                        return (mergedExportInfo.TrendLines ?? Enumerable.Empty<ITrendLine>()).Select(t => CreateTrendLineWithUniqueId(sourceId, t));
                    })
                    .ToList();
            }

            // A single source's list is returned as it is, which can be null for a headerless
            // recording.
            return _MergedExportInfos.Values.First().TrendLines;
        }

        public IReadOnlyTrendDao GetRecordingDao()
        {
            // Returning this routes every data read through the merging logic below instead of a
            // single source DAO.
            return this;
        }

        #region IReadonlyTrendDao implementation

        long IReadOnlyTrendDao.StartTimestamp => _StartTimestamp;

        long IReadOnlyTrendDao.EndTimestamp => _EndTimestamp;

        bool IReadOnlyTrendDao.DeleteOnDispose { get; set; }

        /// <summary>
        /// No single database file backs the merged view.
        /// </summary>
        string IReadOnlyTrendDao.DatabaseFile => string.Empty;

        IEnumerable<TrendErrorEntry> IReadOnlyTrendDao.GetErrorEntries(
            long startTimestamp,
            long endTimestamp)
        {
            // Entries are concatenated source by source, without reordering by timestamp.
            return _MergedExportInfos.Values
                .SelectMany(x => x.TrendDao.GetErrorEntries(startTimestamp, endTimestamp));
        }

        IEnumerable<TrendConnectionEvent> IReadOnlyTrendDao.GetConnectionEvents(
            long startTimestamp,
            long endTimestamp)
        {
            return _MergedExportInfos.Values
                .SelectMany(x => x.TrendDao.GetConnectionEvents(startTimestamp, endTimestamp));
        }

        TrendDataBlock IReadOnlyTrendDao.GetTrendData(
            long startTimestamp,
            long endTimestamp,
            bool includeBefore,
            bool includeAfter,
            IReadOnlyList<string> valueIds)
        {
            // With one source the ids were never rewritten, so they can be passed straight to its
            // DAO.
            if (_MergedExportInfos.Count <= 1)
            {
                // Just forward the request to the only existing trend dao
                return _MergedExportInfos.Values
                    .First()
                    .TrendDao.GetTrendData(
                        startTimestamp,
                        endTimestamp,
                        includeBefore,
                        includeAfter,
                        valueIds
                    );
            }

            // Convert value ids into set of source-ids and value ids in that source
            // Request the trend data from each source id
            List<(string sourceId, TrendDataBlock trendData)> dataEntryTuples = valueIds
                .Select(x =>
                {
                    // Each id must be in "index#valueId" form, e.g. "2#temp" with B mapped to 2
                    // gives source "B" and value "temp".
                    ConvertBackFromUniqueValueId(
                        x,
                        out string sourceId,
                        out string valueId
                    );

                    return (sourceId, valueId);
                })
                .GroupBy(x => x.sourceId)
                .Select(group =>
                {
                    // After grouping, each source is queried once with only its own value ids, so
                    // sources that no requested id belongs to are never queried.
                    string sourceId = group.Key;
                    List<string> valueIdsInSource = group
                        .Select(x => x.valueId)
                        .ToList();

                    TrendDataBlock trendData = _MergedExportInfos[sourceId]
                        .TrendDao
                        .GetTrendData(
                            startTimestamp,
                            endTimestamp,
                            includeBefore,
                            includeAfter,
                            valueIdsInSource
                        );

                    return (sourceId, trendData);
                })
                .ToList();

            // Keyed by timestamp so values from different sources recorded at the same moment end
            // up in one entry.
            var mergedEntries = new Dictionary<long, TrendValuesEntry>();

            var mergedErrors = new List<TrendErrorEntry>();
            var mergedConnectionEvents = new List<TrendConnectionEvent>();

            foreach ((string sourceId, TrendDataBlock trendData) in dataEntryTuples)
            {
                // Merge errors and connection events
                mergedErrors.AddRange(trendData.Errors);
                mergedConnectionEvents.AddRange(trendData.ConnectionEvents);

                // Also rename the value ids in the TrendValuesEntry-instances
                //  before placing the values into the dictionary
                IEnumerable<TrendValuesEntry> renamedEntries = trendData.Entries
                    .Select(x => CreateValueEntryWithUniqueId(sourceId, x));

                // Merge values data in each data entry by timestamp
                foreach (TrendValuesEntry valueEntry in renamedEntries)
                {
                    // The first entry seen for a timestamp is stored and later ones are merged
                    // into it; e.g. "1#a" and "2#b" both at 1000 ms become one entry with two
                    // values. Mutating the stored entry leaves the source blocks untouched,
                    // because with several sources every entry here is a fresh copy.
                    if (mergedEntries.TryGetValue(valueEntry.Timestamp, out TrendValuesEntry entry))
                    {
                        entry.Merge(valueEntry.Values);
                    }
                    else
                    {
                        // Data entry with the timestamp doesn't exist in the dictionary,
                        // so create and add it
                        mergedEntries.Add(valueEntry.Timestamp, valueEntry);
                    }
                }
            }

            // Order merged errors and connection events by timestamp
            mergedErrors = mergedErrors
                .OrderBy(x => x.Timestamp)
                .ToList();
            // Sorting is needed because the lists were built source by source; for the same reason
            // the dictionary values are sorted by timestamp when building the result block.
            mergedConnectionEvents = mergedConnectionEvents
                .OrderBy(x => x.Timestamp)
                .ToList();

            // Create a new instance of TrendDataBlock
            // Make sure to sort the entries correctly while creating new
            // list
            return new TrendDataBlock(
                mergedEntries.Values.OrderBy(x => x.Timestamp).ToList(),
                mergedErrors,
                mergedConnectionEvents
            );
        }

        #endregion

        /// <summary>
        /// The source DAOs are not disposed here.
        /// </summary>
        public void Dispose()
        {
            // Nothing to dispose here, as the trend dao instances are handled
            // independently by other objects
        }

        /// <summary>
        /// Gets a copy of the config with the value ids of the line configurations
        /// changed into unique instances
        /// </summary>
        public TrendTabConfiguration GeTabConfigurationWithUniqueIds(TrendTabConfiguration config)
        {
            // A null config yields null rather than an exception.
            if (config == null)
            {
                return null;
            }

            // Clone the original config into a new instance of TrendTabConfiguration
            var cloned = (TrendTabConfiguration)config.Clone();

            // Change the value ids of the line configurations
            for (var i = 0; i < cloned.LineConfigurations.Count; i++)
            {
                // Changes are made only to the clone's line configurations.
                TrendLineConfiguration lineConfig = cloned.LineConfigurations[i];

                string uniqueValueId = GetUniqueValueId(lineConfig.SourceId, lineConfig.ValueId);

                // A null result means one source or an unknown source id, and the line keeps its
                // original value id.
                if (!string.IsNullOrEmpty(uniqueValueId))
                {
                    lineConfig.ValueId = uniqueValueId;
                }
            }

            return cloned;
        }

        /// <summary>
        /// Returns the "index#valueId" form only when ids are rewritten at all and the source id is
        /// known, otherwise null so callers can keep the original id.
        /// </summary>
        private string GetUniqueValueId(string sourceId, string valueId)
        {
            if (_MergedExportInfos.Count <= 1)
            {
                return null;
            }

            // Also don't do anything if source id doesn't exist
            if (!_SourceIdMapping.Forward.TryGet(sourceId, out _))
            {
                return null;
            }

            return ConvertToUniqueValueId(sourceId, valueId);
        }

        /// <summary>
        /// Finds the total bounds of all trend dao instances combined
        /// </summary>
        private static void SetTotalTimestampRange(
            IEnumerable<IReadOnlyTrendDao> trendDaoInstances,
            out long startMs,
            out long endMs)
        {
            // The Unix epoch timestamp marks an unset start or end, both as input from a DAO and
            // as the starting accumulator.
            long nullTimeStamp = DateTimeUtilities.DateTimeToUnixMs(DateTime.UnixEpoch);

            long minStartTimestamp = nullTimeStamp;
            long maxEndTimestamp = nullTimeStamp;

            foreach (IReadOnlyTrendDao trendDao in trendDaoInstances)
            {
                long start = trendDao.StartTimestamp;
                long end = trendDao.EndTimestamp;

                // Unset bounds are skipped, e.g. starts of epoch, 500 and 300 give 300; if every
                // source is unset, the epoch value is returned.
                if (start != nullTimeStamp)
                {
                    if (minStartTimestamp == nullTimeStamp || start < minStartTimestamp)
                    {
                        minStartTimestamp = start;
                    }
                }

                if (end != nullTimeStamp)
                {
                    if (maxEndTimestamp == nullTimeStamp || end > maxEndTimestamp)
                    {
                        maxEndTimestamp = end;
                    }
                }
            }

            startMs = minStartTimestamp;
            endMs = maxEndTimestamp;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private string ConvertToUniqueValueId(string sourceId, string valueId)
        {
            // The indexer requires the source id to be mapped, which holds for every key of the
            // source dictionary.
            int originalSourceId = _SourceIdMapping.Forward[sourceId];

            return $"{originalSourceId}{UNIQUE_ID_SEPARATOR_CHAR}{valueId}";
        }

        private void ConvertBackFromUniqueValueId(
            string uniqueId,
            out string sourceId,
            out string valueId)
        {
            // UniqueId is of form: "1#valueId123"
            string[] parts = uniqueId.Split(UNIQUE_ID_SEPARATOR_CHAR, StringSplitOptions.RemoveEmptyEntries);

            // The prefix is parsed with the invariant culture to match how the index was
            // formatted; a non-numeric prefix makes int.Parse throw.
            var originalSourceId = int.Parse(
                parts[0],
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture
            );

            // An index with no mapped source makes this lookup fail.
            sourceId = _SourceIdMapping.Reverse[originalSourceId];
            valueId = parts[1];
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private ITrendLine CreateTrendLineWithUniqueId(in string sourceId, in ITrendLine metaInfo)
        {
            // Called only from the several-source path of GetTrendLines, so the single-source
            // return is a fallback.
            if (_MergedExportInfos.Count > 1)
            {
                // Only when there are several instances is it needed
                // to append a number to the id
                string uniqueValueId = ConvertToUniqueValueId(sourceId, metaInfo.ValueId);

                // A missing source name becomes empty, e.g. "Pressure" from source "Line A"
                // becomes "Pressure (Line A)", and with no name "Pressure ()".
                string resolvedSourceName = _MergedExportInfos[sourceId]
                                                .ResolvedSourceName ?? string.Empty;

                string customName = $"{metaInfo.Name} ({resolvedSourceName})";

                // String-list lines get a wrapper that keeps ResolveValue, so value-to-text
                // resolution still works on the renamed line.
                if (metaInfo is IStringListTrendLine stringListTrendLine)
                {
                    return new StringListTrendLineWrapper(
                        stringListTrendLine,
                        uniqueValueId,
                        customName
                    );
                }

                return new TrendLineWrapper(
                    metaInfo,
                    uniqueValueId,
                    customName
                );
            }

            return metaInfo;
        }

        private TrendValuesEntry CreateValueEntryWithUniqueId(string sourceId, in TrendValuesEntry valueEntry)
        {
            if (_MergedExportInfos.Count > 1)
            {
                // Each value is copied with the rewritten id, keeping its value and timestamp, and
                // string values also keep their text.
                List<TrendValue> renamedValues = valueEntry.Values
                    .Select(x => {
                        string uniqueValueId = ConvertToUniqueValueId(sourceId, x.Id);

                        if (x is TrendStringValue stringValue)
                        {
                            // Also create a new instance
                            return new TrendStringValue(
                                uniqueValueId,
                                x.Value,
                                x.TimeStampMs,
                                stringValue.StringValue
                            );
                        }

                        return new TrendValue(
                            uniqueValueId,
                            x.Value,
                            x.TimeStampMs
                        );
                    })
                    .ToList();

                // Create a copy of the data entry but with the modified value ids
                return new TrendValuesEntry(
                    valueEntry.Timestamp,
                    renamedValues
                );
            }

            return valueEntry;
        }

        /// <summary>
        /// Per-source input: the DAO is required, while the trend lines and the resolved name may
        /// be null.
        /// </summary>
        internal class MergedExportInfo
        {
            public IReadOnlyTrendDao TrendDao { get; }
            public IReadOnlyList<ITrendLine> TrendLines { get; }
            public string ResolvedSourceName { get; }

            public MergedExportInfo(
                IReadOnlyTrendDao trendDao,
                IReadOnlyList<ITrendLine> trendLines,
                string resolvedSourceName
            )
            {
                TrendDao = trendDao ?? throw new ArgumentNullException(nameof(trendDao));
                // TrendLines may be null, 'cause some records are headerless
                TrendLines = trendLines;
                ResolvedSourceName = resolvedSourceName;
            }
        }

        /// <summary>
        /// Presents an existing trend line under a replacement id and name while forwarding every
        /// other property to the wrapped line.
        /// </summary>
        private class TrendLineWrapper : ITrendLine
        {
            protected readonly ITrendLine TrendLine;

            public TrendLineWrapper(
                ITrendLine trendLine,
                string customId,
                string customName)
            {
                TrendLine = trendLine ?? throw new ArgumentNullException(nameof(trendLine));

                ValueId = customId ?? throw new ArgumentNullException(nameof(customId));
                Name = customName ?? throw new ArgumentNullException(nameof(customName));
            }

            public ITrendLine.Type ValueType => TrendLine.ValueType;
            public string SourceId => TrendLine.SourceId;

            public string ValueId { get; }
            public string Name { get; }

            public int SortingIndex => TrendLine.SortingIndex;
            public string Unit => TrendLine.Unit;
            public Communication.Common.Values.TrendScaleInfo DefaultTrendScaleInfo => TrendLine.DefaultTrendScaleInfo;
            public Communication.Common.Values.ValueCategory ValueCategory => TrendLine.ValueCategory;
        }

        private class StringListTrendLineWrapper :
            TrendLineWrapper, IStringListTrendLine
        {
            public StringListTrendLineWrapper(
                IStringListTrendLine trendLine,
                string customId,
                string customName
            ) : base(trendLine, customId, customName)
            {
            }

            /// <summary>
            /// The cast holds because the constructor only accepts IStringListTrendLine instances.
            /// </summary>
            public string ResolveValue(int key)
            {
                return ((IStringListTrendLine)TrendLine).ResolveValue(key);
            }
        }
    } // class
}
