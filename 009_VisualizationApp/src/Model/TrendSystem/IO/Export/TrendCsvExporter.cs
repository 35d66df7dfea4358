/*
 * Writes trend recordings to semicolon-separated ISO-8859-1 CSV files through a checksumming
 * exporter, and reports progress as it goes. ExportAsync runs Export on a long-running task.
 * Export checks its inputs and drops providers without trend lines. In SelectedTrendLines mode it
 * merges every remaining source into one file; otherwise it writes one file per configured path.
 * Each file gets, in order, an optional meta header, five column header lines, resampled value
 * rows interleaved with error and event rows, and the tab configuration as XML, cut down to the
 * exported lines. ExportAllValues rebuilds the fields _CurrentFullEntry and _RowBuffer for each
 * file, and WriteCurrentFullEntry reads them for every row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Common.Data;
using Common.Licensing;
using log4net;
using Logging;
using Org.BouncyCastle.Utilities.Date;
using Trend.Db.Dao;
using Trend.Db.Poco;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Checksum;
using Visualization.App.Model.Common.ImportExport.Csv;
using Visualization.App.Model.TrendSystem.Config.Tabs;
using Visualization.App.Model.TrendSystem.Config.Util;

namespace Visualization.App.Model.TrendSystem.IO.Export
{
    /// <summary>
    /// Holds per-file export state in instance fields, so one instance produces its files one after
    /// another.
    /// </summary>
    internal class TrendCsvExporter : IDisposable
    {
        /// <summary>
        /// Culture used only to format value cells; timestamps and error IDs use the invariant
        /// culture instead.
        /// </summary>
        private const string EXPORT_CULTURE = "de-DE";

        /// <summary>
        /// Stamped into every written file header together with the TrendRecording file type.
        /// </summary>
        private const int FILE_FORMAT_VERSION = 1;

        /// <summary>
        /// A comma decimal separator is safe here because cells are separated by semicolons, and
        /// FixString turns semicolons in text into commas.
        /// </summary>
        private readonly CultureInfo _CultureInfo = new CultureInfo(EXPORT_CULTURE)
        {
            NumberFormat =
            {
                NumberDecimalSeparator = ','.ToString()
            }
        };

        private readonly ILog _Logger = Logger.Default();

        /// <summary>
        /// Last known value per ValueId, carried forward so that each row shows the newest value at
        /// or before its timestamp. Entries start as NaN, so a column stays empty until its first
        /// value arrives.
        /// </summary>
        private Dictionary<string, TrendValue> _CurrentFullEntry;

        /// <summary>
        /// Length of each GetTrendData fetch, 900000 ms, so a long range is read in slices rather
        /// than all at once.
        /// </summary>
        private static readonly TimeSpan EXPORT_FETCH_DATA_BLOCK_SIZE = TimeSpan.FromMinutes(15);

        /// <summary>
        /// Encoding used by every file this class creates.
        /// </summary>
        private static readonly Encoding ENCODING = Encoding.GetEncoding("ISO-8859-1");

        /// <summary>
        /// Row array reused for every value row: one timestamp cell, one cell per trend line, plus
        /// one extra cell per StringList or IntStringPair line.
        /// </summary>
        private string[] _RowBuffer;

        /// <summary>
        /// Start export with the given settings.
        /// </summary>
        public Task<ExportResult> ExportAsync(ExportSettings settings, IReadOnlyList<ITrendExportDataProvider> dataProviders, TrendTabConfiguration configuration, bool overrideIfExists)
        {
            // No cancellation token is passed, so a started export runs to completion. The
            // null-argument exceptions in Export fault the returned task; every other failure
            // comes back as an ExportResult.
            return Task.Factory.StartNew(() =>
                        {
                            return Export(settings, dataProviders, configuration, overrideIfExists);
                        },
                        CancellationToken.None,
                        TaskCreationOptions.LongRunning,
                        TaskScheduler.Default);
        }

        /// <inheritdoc cref="ExportAsync"/>
        private ExportResult Export(ExportSettings settings, IReadOnlyList<ITrendExportDataProvider> dataProviders, TrendTabConfiguration configuration, bool overrideIfExists)
        {
            _Logger.Info($"[{nameof(TrendCsvExporter)}.{nameof(Export)}] Range: {settings.Range}, Mode: {settings.Mode}, Interval: {settings.ExportInterval:g}");

            if (dataProviders == null)
                throw new ArgumentNullException(nameof(dataProviders));

            if (configuration == null)
                throw new ArgumentNullException(nameof(configuration));

            // An empty selection returns before any progress event is raised.
            if (dataProviders.Count == 0)
            {
                _Logger.Error("Selection was empty. Nothing to export.");
                return ExportResult.FromError(ExportResultCode.NothingToExport);
            }

            // Progress starts at 0 here, and each file's value export restarts from 0 and ends at
            // 100.
            OnProgressChanged?.Invoke(this, new ProgressChangedEventArgs(0.0));

            try
            {
                // A provider counts as having data when it has trend lines, whatever its recorded
                // time span; the time range is checked per file later.
                var providersWithData = dataProviders.Where(x => x.GetTrendLines().Any()).ToList();
                if (providersWithData.Count == 0)
                {
                    _Logger.Warn("Only empty data providers available. Aborting trend export.");
                    return ExportResult.FromError(ExportResultCode.NothingToExport);
                }

                // SelectedTrendLines merges all sources into one file. AllAvailableData and any
                // other mode value fall through to one file per path.
                switch (settings.Mode)
                {
                    case ExportSettings.ExportMode.SelectedTrendLines:
                    {
                        // A provider without an entry in FilePaths keeps a null path. The merged
                        // export takes the first non-empty path among all providers.
                        var exportInfos = providersWithData.Select(dataProvider =>
                        {
                            string path = null;
                            if (settings.FilePaths.TryGetValue(dataProvider.Id, out var outPath))
                            {
                                path = outPath;
                            }

                            var info = new ExportInfo
                            {
                                SourceId = dataProvider.Id,
                                FilePath = path,
                                DataAccessObject = dataProvider.GetRecordingDao(),
                                TrendLines = dataProvider.GetTrendLines(),
                            };

                            // A missing resolved name only logs a warning, and the source is
                            // merged with an empty SourceName.
                            string resolvedSourceName = string.Empty;
                            if (settings.ResolvedSourceNames.TryGetValue(dataProvider.Id, out var outResolvedSourceName))
                            {
                                resolvedSourceName = outResolvedSourceName;
                            }
                            else
                            {
                                _Logger.Warn("[TrendCsvExporter.Export] Did not find resolved source name.");
                            }

                            info.SourceName = resolvedSourceName;
                            return info;
                        }).ToList();

                        return MergeExportSelectedData(exportInfos, settings, overrideIfExists, configuration);
                    }
                    case ExportSettings.ExportMode.AllAvailableData:
                    default:
                    {
                        // Iterates the configured paths, not the providers, so a provider without
                        // a path is not exported, and a path whose source has no provider is
                        // logged and skipped. An exception for one file leaves the loop through
                        // the catch below, and later paths are not written.
                        foreach (var (sourceIdKey, path) in settings.FilePaths)
                        {
                            var dataProvider = providersWithData.FirstOrDefault(x => x.Id == sourceIdKey);
                            if (dataProvider == null)
                            {
                                _Logger.Error($"[TrendCsvExporter.Export] Data provider not found in export all data mode.");
                                continue;
                            }

                            var exportInfo = new ExportInfo
                            {
                                SourceId = sourceIdKey,
                                FilePath = path,
                                DataAccessObject = dataProvider.GetRecordingDao(),
                                TrendLines = dataProvider.GetTrendLines(),
                            };
                            ExportAllAvailableData(exportInfo, settings, overrideIfExists, configuration);
                        }

                        break;
                    }
                }
            }
            catch (Exception e)
            {
                // Turns any failure into a result, including the range and interval exceptions
                // thrown by ExportAllValues.
                return ExportResult.FromException(e);
            }

            // Also reached in per-file mode when no path matched a provider, or when individual
            // files reported NothingToExport.
            return ExportResult.FromSuccess();
        }

        /// <summary>
        /// Export all available data for the given data access object and metadata.
        /// </summary>
        private ExportResult ExportAllAvailableData(ExportInfo exportInfo, ExportSettings settings, bool overrideIfExists, TrendTabConfiguration tabConfiguration)
        {
            _Logger.Info("ExportAllAvailableData: " + Path.GetFileName(exportInfo.FilePath));

            // Returns before a file is created when the requested range and the recording's span
            // do not intersect.
            if (!settings.Range.Overlaps(new TimeStampRange(exportInfo.DataAccessObject.StartTimestamp, exportInfo.DataAccessObject.EndTimestamp)))
            {
                _Logger.Warn($"No data found within requested range ({settings.Range}). Nothing to export here.");
                return ExportResult.FromError(ExportResultCode.NothingToExport);
            }

            // The file is opened here, and overrideIfExists decides what happens when it already
            // exists. The finally block disposes it even if a later write throws.
            var exporter = new ChecksummingCsvExporter(exportInfo.FilePath, ENCODING, Separator.Semicolon, overrideIfExists) {ChecksummingMode = settings.ChecksumMode};
            try
            {
                ExportMetaHeader(exporter, settings.FileHeaderInfo);
                // columnOrder is the sorted line list; it drives the value rows and the
                // configuration purge, so all three stay aligned.
                ExportDataMetaHeader(exporter, exportInfo.TrendLines, out var columnOrder);
                ExportAllValues(exporter, exportInfo.DataAccessObject, settings, columnOrder);
                // PurgeTrendConfig changes the tab configuration in place. In this mode the same
                // instance is passed for every file, so each file purges a copy of it.
                var fileConfiguration = (TrendTabConfiguration) tabConfiguration?.Clone();
                PurgeTrendConfig(fileConfiguration, columnOrder);
                ExportTrendConfiguration(exporter, fileConfiguration);
                return ExportResult.FromSuccess();
            }
            finally
            {
                exporter?.Dispose();
            }
        }

        private ExportResult MergeExportSelectedData(IReadOnlyList<ExportInfo> exportInfos, ExportSettings settings,
                                                     bool overrideIfExists, TrendTabConfiguration tabConfiguration)
        {
            // Picks the first non-empty path, e.g. sources A (no path) and B ("b.csv") give
            // "b.csv"; all other paths are ignored.
            var path = exportInfos.FirstOrDefault(x => !string.IsNullOrEmpty(x.FilePath))?.FilePath;
            if (path == null)
            {
                _Logger.Error("No valid filename passed for merged trend export.");
                return ExportResult.FromError(ExportResultCode.InvalidPath);
            }

            _Logger.Info("MergeExportSelectedData: " + Path.GetFileName(path));

            // Sources whose recorded span misses the range are dropped before the file is created,
            // so nothing is written when none remain.
            exportInfos = exportInfos.Where(x => settings.Range.Overlaps(new TimeStampRange(x.DataAccessObject.StartTimestamp, x.DataAccessObject.EndTimestamp))).ToList();

            if (exportInfos.Count == 0)
            {
                _Logger.Warn("No trend source with any data in the configured range! Nothing to export.");
                return ExportResult.FromError(ExportResultCode.NothingToExport);
            }

            // The using declaration disposes the file when the method returns or throws.
            using var exporter = new ChecksummingCsvExporter(path, ENCODING, Separator.Semicolon, overrideIfExists) {ChecksummingMode = settings.ChecksumMode};

            ExportMetaHeader(exporter, settings.FileHeaderInfo);

            // Keys the merged view by SourceId; ToDictionary throws on two infos with the same
            // SourceId.
            var mergedDao = CreateMergedDaoView(exportInfos);

            // For the merged view all IDs "must" be unique, as the user can't resolve ambiguities. Create a copy with unique IDs
            tabConfiguration = mergedDao.GeTabConfigurationWithUniqueIds(tabConfiguration);

            // Header and value rows come from the merged view, so the columns of all sources share
            // one timestamp column.
            ExportDataMetaHeader(exporter, mergedDao.GetTrendLines(), out var columnOrder);
            ExportAllValues(exporter, mergedDao, settings, columnOrder);

            PurgeTrendConfig(tabConfiguration, columnOrder);
            ExportTrendConfiguration(exporter, tabConfiguration);

            return ExportResult.FromSuccess();
        }

        /// <summary>
        /// Keeps only the line configurations whose CombinedId equals "SourceId:ValueId" of an
        /// exported line, e.g. source "S1" and value "V7" give "S1:V7". The list is changed in
        /// place, and a null configuration is left alone.
        /// </summary>
        private static void PurgeTrendConfig(TrendTabConfiguration tabConfiguration, IReadOnlyList<ITrendLine> trendLines)
        {
            if (tabConfiguration != null)
            {
                var combinedIds = trendLines.Select(x => x.SourceId + ":" + x.ValueId).ToHashSet();

                tabConfiguration.LineConfigurations.RemoveAll(x => !combinedIds.Contains(x.CombinedId));
            }
        }

        private static MergedTrendExportDataProvider CreateMergedDaoView(IEnumerable<ExportInfo> exportInfos)
        {
            var mergedInfos = exportInfos.ToDictionary(x => x.SourceId, x => new MergedTrendExportDataProvider.MergedExportInfo(x.DataAccessObject, x.TrendLines, x.SourceName));
            return new MergedTrendExportDataProvider(mergedInfos);
        }

        /// <summary>
        /// Without header info the file starts straight with the column header lines. The builder
        /// copies the given header and forces the file type and format version.
        /// </summary>
        private static void ExportMetaHeader(ICsvFileExporter exporter, FileHeader metaData)
        {
            if (metaData == null)
                return;

            FileHeader fixedMetaData = FileHeader.CreateBuilder(metaData)
                                                 .SetFileType(FileType.TrendRecording)
                                                 .SetFileTypeVersion(FILE_FORMAT_VERSION)
                                                 .Build();
            CsvHeaderUtil.SerializeCsvHeader(exporter, fixedMetaData);
        }

        private static void ExportDataMetaHeader(ICsvFileExporter exporter, IReadOnlyList<ITrendLine> valueMetaInfos, out IReadOnlyList<ITrendLine> columnOrder)
        {
            // Columns are ordered by SourceId, then by SortingIndex within a source.
            var orderedList = valueMetaInfos.OrderBy(x => x.SourceId).ThenBy(x => x.SortingIndex).ToList();
            columnOrder = orderedList.AsReadOnly();
            // The extra 15 only presizes the lists; string-typed lines add at most one cell each.
            int count = orderedList.Count + 15;
            var idsLine = new List<string>(count) { "ID" };
            var valueTypesLine = new List<string>(count) { "ValueType" };
            var unitsLine = new List<string>(count) { "Unit" };
            var valuesLine = new List<string>(count) { "Timestamp" };
            for (int i = 0; i < orderedList.Count; i++)
            {
                var metaInfo = orderedList[i];
                // The ID is written unchanged, while unit and name pass through FixString to keep
                // each of them in one cell.
                string id = metaInfo.ValueId ?? string.Empty;
                string unit = FixString(metaInfo.Unit ?? string.Empty);
                string valueName = FixString(metaInfo.Name ?? string.Empty);
                string valueType = GetDataHeaderValueTypeString(metaInfo.ValueType);
                idsLine.Add(id);
                valueTypesLine.Add(valueType);
                unitsLine.Add(unit);
                valuesLine.Add(valueName);
                // String-typed lines take two adjacent columns with the same ID, unit and name,
                // typed StrKey then StrVal; e.g. one Numeric and one StringList line give
                // ID;a;b;b.
                if (metaInfo.ValueType == ITrendLine.Type.IntStringPair || metaInfo.ValueType == ITrendLine.Type.StringList)
                {
                    idsLine.Add(id);
                    valueTypesLine.Add(GetDataHeaderValueTypeString(metaInfo.ValueType, true));
                    unitsLine.Add(unit);
                    valuesLine.Add(valueName);
                }
            }

            exporter.Write(idsLine);
            exporter.Write(valueTypesLine);
            exporter.Write(unitsLine);
            // The blank line separates the metadata lines from the column-name line that heads the
            // data rows.
            exporter.WriteEmptyLine();
            exporter.Write(valuesLine);
        }

        /// <summary>
        /// Only the string types depend on isSecondColumn; unknown types are written as Numeric.
        /// </summary>
        private static string GetDataHeaderValueTypeString(ITrendLine.Type type, bool isSecondColumn = false)
        {
            return type switch
            {
                ITrendLine.Type.Numeric => "Numeric",
                ITrendLine.Type.Digital => "Digital",
                ITrendLine.Type.Boolean => "Boolean",
                ITrendLine.Type.StringList => isSecondColumn ? "StrVal" : "StrKey",
                ITrendLine.Type.IntStringPair => isSecondColumn ? "StrVal" : "StrKey",
                _ => "Numeric"
            };
        }

        private void ExportAllValues(ICsvFileExporter exporter, IReadOnlyTrendDao dao, ExportSettings settings,
                                     IReadOnlyList<ITrendLine> columnOrder)
        {
            OnProgressChanged?.Invoke(this, new ProgressChangedEventArgs(0.0));
            // ValueIds must be unique within columnOrder, as ToDictionary throws on a duplicate.
            _CurrentFullEntry = columnOrder.ToDictionary(x => x.ValueId, x => new TrendValue(x.ValueId, float.NaN, dao.StartTimestamp));
            var validIdList = _CurrentFullEntry.Keys.ToList();
            // Same width as the header: e.g. three lines, one of them StringList, give 1 + 3 + 1 =
            // 5 cells.
            int columnCount = columnOrder.Count(x => x.ValueType == ITrendLine.Type.StringList || x.ValueType == ITrendLine.Type.IntStringPair)
                            + columnOrder.Count + 1;
            _RowBuffer = new string[columnCount];

            // The requested range is clipped to the recording, e.g. 0–10000 against a recording of
            // 2000–8000 becomes 2000–8000. A range that lies fully outside the recording throws
            // here.
            long fromTs = settings.Range.StartMs;
            long toTs = settings.Range.EndMs;
            if (fromTs > toTs)
            {
                throw new ArgumentException("Invalid specified export range!", nameof(settings));
            }
            else
            {
                if (fromTs < dao.StartTimestamp)
                    fromTs = dao.StartTimestamp;
                if (toTs > dao.EndTimestamp)
                    toTs = dao.EndTimestamp;
                if (fromTs > toTs)
                    throw new InvalidOperationException("Invalid export range after limiting it to the available data range!");
            }

            long currentTs = fromTs;

            // Convert.ToInt64 rounds the interval to whole milliseconds, so an interval below half
            // a millisecond becomes 0 and is rejected.
            long targetInterval = Convert.ToInt64(settings.ExportInterval.TotalMilliseconds);
            if (targetInterval == 0)
            {
                throw new ArgumentException("Cannot export with an interval of 0 milliseconds!", nameof(settings));
            }

            // Target timestamps step from fromTs by the interval, independent of where the fetch
            // blocks start and end.
            long currentTargetTs = fromTs;

            do
            {
                bool isFirstTs = currentTs == fromTs;
                // The first block includes fromTs; later blocks start 1 ms after the previous end
                // so a boundary timestamp is not fetched twice, e.g. 0–900000, then
                // 900001–1800001.
                long start = isFirstTs ? fromTs : currentTs + 1;
                long end = start + Convert.ToInt64(EXPORT_FETCH_DATA_BLOCK_SIZE.TotalMilliseconds);
                if (end > toTs)
                {
                    end = toTs;
                }

                if (start < dao.StartTimestamp)
                    start = dao.StartTimestamp;
                if (end > dao.EndTimestamp)
                    end = dao.EndTimestamp;
                if (end > toTs)
                    end = toTs;

                // An empty block only advances currentTs; continue jumps to the loop condition.
                // When fromTs equals toTs the first block is empty, so no rows are written.
                if (start == end)
                {
                    currentTs = end;
                    continue;
                }
                if (start > end)
                    throw new InvalidOperationException("Start timestamp was bigger than end timestamp in export!");

                // Only the IDs of the exported columns are fetched.
                var trendDataBlock = dao.GetTrendData(start, end, isFirstTs, idList: validIdList);

                var allEventsInRange = new List<ITrendRecordingEntry>();
                allEventsInRange.AddRange(trendDataBlock.Errors);
                allEventsInRange.AddRange(trendDataBlock.ConnectionEvents);
                allEventsInRange.AddRange(trendDataBlock.Entries);

                // OrderBy is stable, so at equal timestamps errors come before connection events,
                // which come before values.
                var orderedEvents = new Queue<ITrendRecordingEntry>(allEventsInRange.OrderBy(x => x.Timestamp));

                // A row is written for every target timestamp up to the end of the fetched block.
                // For example, from 0 with a 1000 ms interval and a block ending at 2500, rows are
                // written at 0, 1000 and 2000, and 3000 waits for the next block.
                while (currentTargetTs <= end)
                {
                    // Everything at or before the target is applied first: values update the
                    // carried state, while errors and events are written at once as their own
                    // rows, ahead of this target's value row.
                    while (orderedEvents.TryPeek(out var next) && next.Timestamp <= currentTargetTs)
                    {
                        if (next.Type == ITrendRecordingEntry.EntryType.Values)
                        {
                            UpdateCurrentFullEntry((TrendValuesEntry) next);
                        }
                        else
                        {
                            WriteErrorOrEvent(exporter, next);
                        }

                        orderedEvents.Dequeue();
                    }

                    // A row is written for every target, repeating the carried values when nothing
                    // new arrived.
                    WriteCurrentFullEntry(exporter, currentTargetTs, columnOrder);
                    currentTargetTs += targetInterval;

                    // E.g. from 0 to 10000 with a 1000 ms interval, advancing the target to 3000
                    // reports 30 %. The last step can exceed 100.
                    double percentage = (currentTargetTs - fromTs) / (double) (toTs - fromTs) * 100.0;
                    OnProgressChanged?.Invoke(this, new ProgressChangedEventArgs(percentage));
                }

                // Entries after the block's last target are consumed now, so their values carry
                // into the first row of the next block, and their error or event rows are written
                // before it.
                while (orderedEvents.TryPeek(out var next))
                {
                    if (next.Type == ITrendRecordingEntry.EntryType.Values)
                    {
                        UpdateCurrentFullEntry((TrendValuesEntry) next);
                    }
                    else
                    {
                        WriteErrorOrEvent(exporter, next);
                    }

                    orderedEvents.Dequeue();
                }

                // The loop ends once a block reaches toTs; the last row is the last target not
                // beyond it.
                currentTs = end;
            }
            while (currentTs < toTs);

            OnProgressChanged?.Invoke(this, new ProgressChangedEventArgs(100.0));
        }

        private void WriteCurrentFullEntry(ICsvFileExporter exporter, long timestamp, IReadOnlyList<ITrendLine> columnOrder)
        {
            // Rebuilds the buffer with the same width formula as ExportAllValues if it is missing.
            if (_RowBuffer == null)
            {
                _Logger.Warn("Row buffer was null!");
                int columnCount = columnOrder.Count(x => x.ValueType == ITrendLine.Type.StringList || x.ValueType == ITrendLine.Type.IntStringPair)
                                + columnOrder.Count + 1;
                _RowBuffer = new string[columnCount];
            }

            // E.g. 1000 ms gives "01.01.1970 00:00:01.000".
            DateTime time = DateTimeUtilities.UnixMsToDateTime(timestamp);
            string timestampString = time.ToString("dd.MM.yyyy HH:mm:ss.fff", CultureInfo.InvariantCulture);
            _RowBuffer[0] = timestampString;
            // offset counts the extra cells added so far by string-typed columns, so the cell
            // index is i + offset.
            int offset = 1;

            for (int i = 0; i < columnOrder.Count; i++)
            {
                var metaInfo = columnOrder[i];
                var value = _CurrentFullEntry[metaInfo.ValueId];

                // NaN and infinite values give an empty cell; others get at most two decimals with
                // a comma, e.g. 2.5f gives "2,5" and 3f gives "3".
                string valueString = float.IsNaN(value.Value) || float.IsInfinity(value.Value) ? string.Empty : string.Format(_CultureInfo, "{0:0.##}", value.Value);
                _RowBuffer[i + offset] = valueString;
                if (metaInfo.ValueType == ITrendLine.Type.IntStringPair)
                {
                    offset++;
                    // The text comes only from a TrendStringValue; the NaN placeholder or a plain
                    // value gives an empty cell.
                    string strValue = ((value as TrendStringValue)?.StringValue) ?? string.Empty;
                    _RowBuffer[i + offset] = strValue;
                }
                else if (metaInfo.ValueType == ITrendLine.Type.StringList)
                {
                    offset++;
                    var stringListMetaInfo = (IStringListTrendLine) metaInfo;
                    // The numeric value is rounded to a list index, e.g. 1.6 resolves index 2; an
                    // unresolved index gives an empty cell.
                    int stringIndex = (int) Math.Round(value.Value);
                    var strValue = stringListMetaInfo.ResolveValue(stringIndex) ?? string.Empty;
                    _RowBuffer[i + offset] = strValue;
                }
            }

            exporter.Write(_RowBuffer);
        }

        private void WriteErrorOrEvent(ICsvFileExporter exporter, ITrendRecordingEntry errorOrEvent)
        {
            if (errorOrEvent is null || (errorOrEvent.Type != ITrendRecordingEntry.EntryType.Error && errorOrEvent.Type != ITrendRecordingEntry.EntryType.ConnectionEvent))
            {
                _Logger.Warn("Passed null or invalid type to write error event to trend export.");
                return;
            }

            DateTime time = DateTimeUtilities.UnixMsToDateTime(errorOrEvent.Timestamp);
            string timestamp = time.ToString("dd.MM.yyyy HH:mm:ss.fff", CultureInfo.InvariantCulture);

            // Event rows start with the timestamp and a "#" marker in place of values, e.g.
            // ts;#;Warn;Arrived;42;text or ts;#;Event;ConnectionLost.
            var values = new List<string> { timestamp, "#" };

            if (errorOrEvent.Type == ITrendRecordingEntry.EntryType.Error)
            {
                var error = (TrendErrorEntry) errorOrEvent;

                // The four levels are written as Info, Warn, Error and Alarm, the names the
                // importer reads back.
                string errorType = error.Type switch
                {
                    TrendErrorEntry.ErrorType.Information => "Info",
                    TrendErrorEntry.ErrorType.Warning => "Warn",
                    TrendErrorEntry.ErrorType.Error => "Error",
                    TrendErrorEntry.ErrorType.Alarm => "Alarm",
                    _ => "Unknown",
                };
                values.Add(errorType);

                // Appeared is written as "Arrived" and Acknowledged as "Ack".
                string errorEvent = error.Event switch
                {
                    TrendErrorEntry.ErrorEvent.Appeared => "Arrived",
                    TrendErrorEntry.ErrorEvent.Resolved => "Resolved",
                    TrendErrorEntry.ErrorEvent.Acknowledged => "Ack",
                    _ => "Unknown"
                };
                values.Add(errorEvent);

                values.Add(error.ErrorId.ToString(CultureInfo.InvariantCulture));

                string errorDesc = error.Description ?? string.Empty;
                // Line breaks and semicolons are replaced so the description stays in its own
                // cell.
                errorDesc = FixString(errorDesc);
                values.Add(errorDesc);
            }
            else
            {
                var connectionEvent = (TrendConnectionEvent) errorOrEvent;

                string eventType = connectionEvent.Event switch
                {
                    TrendConnectionEvent.ConnectionEvent.ConnectionLost => "ConnectionLost",
                    _ => null
                };

                // Only ConnectionLost is written; any other connection event produces no row.
                if (eventType is null)
                    return;

                values.Add("Event");
                values.Add(eventType);
            }

            exporter.Write(values);
        }

        /// <summary>
        /// Appends the configuration as one XML block behind two empty lines, between begin and end
        /// marker lines.
        /// </summary>
        private void ExportTrendConfiguration(ICsvFileExporter exporter, in TrendTabConfiguration tabConfiguration)
        {
            if (tabConfiguration == null)
            {
                _Logger.Warn("Trend trend configuration was null or empty for trend CSV export.");
                return;
            }

            string configXml;
            using (var stringWriter = new Utf8StringWriter())
            {
                try
                {
                    var xml = TrendConfigurationUtil.GetXDocument(tabConfiguration, string.Empty, false);
                    // No indentation, and newlines inside text are written as character
                    // references, so the XML adds no raw line breaks.
                    var settings = new XmlWriterSettings
                    {
                        Indent = false,
                        Async = false,
                        CloseOutput = true,
                        Encoding = Encoding.UTF8,
                        NewLineHandling = NewLineHandling.Entitize,
                        NewLineOnAttributes = false,
                    };

                    using var xmlWriter = XmlWriter.Create(stringWriter, settings);
                    xml.WriteTo(xmlWriter);
                    xmlWriter.Flush();
                }
                catch (Exception e)
                {
                    // A failure is only logged; whatever the writer holds is still read below, and
                    // an empty result skips the block.
                    _Logger.Warn("Fail to create trend configuration XML export for trend CSV export.", e);
                }

                var stringBuilder = stringWriter.GetStringBuilder();
                configXml = stringBuilder.ToString();
            }

            // An empty XML string leaves the file without a configuration block.
            if (string.IsNullOrEmpty(configXml))
            {
                _Logger.Warn("Trend configuration XML for trend CSV export was empty.");
                return;
            }

            exporter.WriteEmptyLine();
            exporter.WriteEmptyLine();
            exporter.WritePlainString("------BEGIN TREND CONFIG------");
            exporter.WritePlainString(configXml);
            exporter.WritePlainString("------END TREND CONFIG------");
        }

        /// <summary>
        /// Each CRLF, CR or LF becomes one space and each semicolon a comma, e.g. "a\r\nb;c"
        /// becomes "a b,c"; null is returned as null.
        /// </summary>
        private static string FixString(string input)
        {
            if (input == null)
                return null;
            input = Regex.Replace(input, @"\r\n?|\n", " ");
            input = input.Replace(';', ',');
            return input;
        }

        /// <summary>
        /// Values with IDs outside the exported columns are logged and skipped. A later entry for
        /// the same ID overwrites an earlier one, so the latest value before a target wins.
        /// </summary>
        private void UpdateCurrentFullEntry(TrendValuesEntry newEntry)
        {
            for (int i = 0; i < newEntry.Values.Count; i++)
            {
                var newValue = newEntry.Values[i];
                if (!_CurrentFullEntry.ContainsKey(newValue.Id))
                {
                    _Logger.Error("Unknown data ID " + newValue.Id);
                    continue;
                }

                _CurrentFullEntry[newValue.Id] = newValue;
            }
        }

        /// <summary>
        /// Raised on the export task's thread, not on the caller's thread.
        /// </summary>
        public event EventHandler<ProgressChangedEventArgs> OnProgressChanged;

        /// <summary>
        /// Per-source bundle of target path, display name, recording access and trend lines;
        /// FilePath is null for sources without a configured path.
        /// </summary>
        private class ExportInfo
        {
            public string SourceId { get; set; }

            public string FilePath { get; set; }

            public string SourceName { get; set; }

            public IReadOnlyTrendDao DataAccessObject { get; set; }

            public IReadOnlyList<ITrendLine> TrendLines { get; set; }
        }

        #region IDisposable Support

        private bool _DisposedValue;

        /// <summary>
        /// Only drops the carried values and the row buffer; each method that opens a file disposes
        /// that file itself.
        /// </summary>
        public void Dispose()
        {
            if (_DisposedValue)
                return;

            _CurrentFullEntry = null;
            _RowBuffer = null;

            _DisposedValue = true;
        }

        #endregion
    }
}
