/*
 * Reads a semicolon-separated trend recording through a checksumming CSV reader, works out which
 * of several row layouts it uses, and writes its values, error events and connection events into
 * an import database through a trend DAO. Rows are buffered until one matches a known timestamp
 * layout. The buffered rows then become header rows (captions, IDs, units, value types) that
 * define trend lines keyed by CSV column index, and every later row goes through ProcessRow.
 * ProcessRow keeps only the value changes of each column, and AddCachedEntry moves them into a
 * bulk import cache whenever the timestamp moves on, adding a point with the previous value just
 * before each step. After the data rows, an entry holding every last value is appended, columns
 * that never parsed are dropped, an optional embedded XML tab configuration is read, and the
 * remaining lines are consumed for the checksum; any failure deletes the import database and
 * returns an error result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Common.Util;
using log4net;
using Org.BouncyCastle.Utilities.Date;
using Trend.Db.Dao;
using Trend.Db.Dao.Core;
using Trend.Db.Poco;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Checksum;
using Visualization.App.Model.Common.ImportExport.Csv;
using Visualization.App.Model.TrendSystem.Config.Tabs;
using Visualization.App.Model.TrendSystem.Config.Util;
using Visualization.App.Model.TrendSystem.Service.Data;
using Visualization.App.Model.TrendSystem.Statistics;
using Visualization.App.Utils;

namespace Visualization.App.Model.TrendSystem.IO.Import
{
    /// <summary>
    /// Imports a trend as CSV file.
    /// <para/>
    /// There are different known file formats:<br />
    /// - New SPS 4000 format<br />
    /// - New SPS 4000 with milliseconds format<br />
    /// - New LTC 32000 (software version >= 50 / frimware version >= 1.1.0) format<br />
    /// - Old / Legacy SPS 5000 software export format (v1.05)<br />
    /// - Extended TREC format  (SPS 5000 software version &gt;= 5.6.9)<br />
    /// <para/>
    /// There is no way two differentiate old and new SPS 4000, since newer SPS 4000 devices do not set or
    /// update the type header correctly (they leave the header as it was saved when imported from a legacy server).
    /// <para/>
    /// File specification descriptions can be found in the documents '01_Datensicherung_Prozesswerte_V510.pdf'
    /// , '01_V510_Datenimport_Prozesswerte_Datenschnittstelle.pdf' and "TREQ Dokumentation.pdf" from the software
    /// installation.
    /// </summary>
    internal class TrendCsvImporter : AbstractTrendImporter
    {
        /// <summary>
        /// Unknown is the default value and means detection is still running; every other member
        /// selects both the timestamp pattern in ProcessRow and the first data column index, which
        /// ProcessDataHeaders and ProcessRow must agree on.
        /// </summary>
        private enum TrendFileFormat
        {
            Unknown,
            Sps4000,
            Sps4000WithMilliseconds,
            Ltc32000,
            LegacySoftwareExport,
            ExtendedFileFormat
        }

        /// <summary>
        /// Values collected for one data column from the caption, ID, ValueType or Category, and
        /// Unit rows before a TrendLine is built from them.
        /// </summary>
        private class HeaderData
        {
            public string Id { get; set; }
            public ITrendLine.Type ValueType { get; set; }
            public string Unit { get; set; }
            public string Caption { get; set; }
        }

        #region Private fields

        /// <summary>
        /// Stays Unknown until TryDetectTrendFileFormat or the extended-format check in
        /// ProcessRowUnknownFormat recognises a row; the detection loop in ImportFile runs only
        /// while it is Unknown.
        /// </summary>
        private TrendFileFormat _Format;
        private ITrendDao _TrendDao;
        /// <summary>
        /// Keyed by CSV column index, not list position, so the same key works in
        /// _ColumnToIdLookupTable and _ParsedColumnsInfo; built in ProcessDataHeaders and pruned of
        /// columns without any parsed value at the end.
        /// </summary>
        private Dictionary<int, ITrendLine> _TrendLines;
        /// <summary>
        /// A new GUID per ImportFile call, shared by every TrendLine and by the resulting data
        /// source info.
        /// </summary>
        private string _SourceId;

        /// <summary>
        /// Per column, the value last moved into _ImportCache by AddCachedEntry; a later change is
        /// compared with it to decide whether a point holding the old value is needed right before
        /// the step.
        /// </summary>
        private readonly Dictionary<int, TrendValue> _BeforeChangesCache;
        /// <summary>
        /// Per column, the latest value that was accepted as a write; it drives change detection in
        /// ProcessRow and supplies the final all-values entry.
        /// </summary>
        private readonly Dictionary<int, TrendValue> _LastTrendValues;
        /// <summary>
        /// Changes found at the current row timestamp that have not reached _ImportCache yet;
        /// AddCachedEntry flushes and clears them once a row with another timestamp arrives.
        /// </summary>
        private readonly Dictionary<int, TrendValue> _TempValueChanges;
        /// <summary>
        /// Per column statistics, created on the first accepted value and updated on each further
        /// accepted write.
        /// </summary>
        private readonly Dictionary<int, TrendValueStatisticItemUpdatable> _Statistics;
        /// <summary>
        /// Entries in timestamp order waiting for a bulk write; the newest entry is held back
        /// during the main loop because AddCachedEntry may still merge values into it.
        /// </summary>
        private readonly List<TrendValuesEntry> _ImportCache;

        /// <summary>
        /// Rows read while the format is unknown; ProcessHeaders turns them into header rows and
        /// clears the list.
        /// </summary>
        private readonly List<IReadOnlyList<string>> _UnprocessedRows;
        /// <summary>
        /// Maps a data column index to its trend id; value cells in columns without an entry are
        /// logged and skipped.
        /// </summary>
        private readonly Dictionary<int, string> _ColumnToIdLookupTable;
        /// <summary>
        /// True once any value of the column parsed; false when the column's first non-parsing
        /// values came before any success. Columns still false after the import lose their trend
        /// line.
        /// </summary>
        private readonly Dictionary<int, bool> _ParsedColumnsInfo;

        /// <summary>
        /// Progress counter that starts at the first line after the file header; it also limits how
        /// many rows detection may read.
        /// </summary>
        private long _ProcessedLines;

        private readonly List<TrendValue> _BeforeChangesWriteCache = new List<TrendValue>();
        /// <summary>
        /// Timestamp of the row before the one whose changes are being flushed; long.MinValue means
        /// no row has been seen yet.
        /// </summary>
        private long _BeforeChangesTimestamp = long.MinValue;
        /// <summary>
        /// Timestamp in Unix milliseconds of the last data row, event rows excluded; long.MinValue
        /// until the first data row.
        /// </summary>
        private long _LastRowTimestamp = long.MinValue;
        /// <summary>
        /// DateTime.UnixEpoch marks "not set yet"; CreateDataSourceInfo then uses the current time
        /// as start.
        /// </summary>
        private DateTime _FirstRowTimestamp = DateTime.UnixEpoch;

        private readonly ILog _Logger;
        /// <summary>
        /// Date and time cells are joined with a space before parsing, so "01.02.23" and "12:00:00"
        /// become "01.02.23 12:00:00"; both two and four digit years are accepted.
        /// </summary>
        private readonly string[] _PossibleLtc3200TimestampFormats = {"dd.MM.yy HH:mm:ss", "dd.MM.yyyy HH:mm:ss"};
        /// <summary>
        /// Replaced in ImportFile according to the reader's detected decimal separator and used
        /// only for parsing value cells.
        /// </summary>
        private CultureInfo _ValueProcessingCulture = CultureInfo.InvariantCulture; // default to invariant

        #endregion Private fields

        /// <summary>
        /// Only allocates the caches; the DAO, format and trend lines are set during ImportFile,
        /// which does not reset these collections, so the collected state belongs to a single
        /// import run.
        /// </summary>
        public TrendCsvImporter(string filePath) : base(filePath)
        {
            _Logger = Logging.Logger.Default();
            _ImportCache = new List<TrendValuesEntry>(ImportExportDefinitions.BULK_IMPORT_CACHE_SIZE);
            _UnprocessedRows = new List<IReadOnlyList<string>>();
            _LastTrendValues = new Dictionary<int, TrendValue>();
            _TempValueChanges = new Dictionary<int, TrendValue>();
            _BeforeChangesCache = new Dictionary<int, TrendValue>();
            _ParsedColumnsInfo = new Dictionary<int, bool>();
            _Statistics = new Dictionary<int, TrendValueStatisticItemUpdatable>();
            _ColumnToIdLookupTable = new Dictionary<int, string>();
        }

        #region Overrides

        /// <summary>
        /// Runs the whole import synchronously on the calling thread and returns an already
        /// completed task; cancellation is only seen at the explicit ThrowIfCancellationRequested
        /// points.
        /// </summary>
        protected override Task<TrendImportResult> ImportFileAsync(LiteDbConnectionString importDbConnectionString, CancellationToken cancellationToken)
        {
            return Task.FromResult(ImportFile(importDbConnectionString, cancellationToken));
        }

        #endregion Overrides

        #region Private methods

        /// <summary>
        /// Never throws to the caller: every exception becomes an error result after
        /// CleanupInErrorCase, including cancellation, which lands in the general catch. On success
        /// the DAO, remaining trend lines, statistics and optional tab configuration are handed to
        /// the result.
        /// </summary>
        protected TrendImportResult ImportFile(LiteDbConnectionString importDbConnectionString, CancellationToken cancellationToken)
        {
            TrendTabConfiguration tabConfig = null;
            _SourceId = Guid.NewGuid().ToString();
            FileHeader fileHeader = null;
            List<ITrendLine> trendLines;
            TrendValueStatistics statistics;
            try
            {
                // These checks throw inside the try block, so they also end in the general catch
                // and come back as an error result.
                if (importDbConnectionString == null)
                {
                    throw new ArgumentNullException(nameof(importDbConnectionString), "No connection string provided.");
                }

                if (string.IsNullOrEmpty(ImportFilePath))
                {
                    throw new ArgumentException("CSV file path was empty! Cannot import trend file.");
                }

                _Logger.Info("[" + nameof(TrendCsvImporter) + "." + nameof(Import) + "]");

                if (!File.Exists(ImportFilePath))
                {
                    throw new FileNotFoundException("File to import not found", ImportFilePath);
                }

                cancellationToken.ThrowIfCancellationRequested();

                // The DAO must exist before any row is read, because ProcessIdHeader registers ids
                // with it and the main loop writes entries through it.
                _TrendDao = TrendDaoFactory.CreateForImport(importDbConnectionString, DbFileMode.Read);

                cancellationToken.ThrowIfCancellationRequested();

                using (ChecksummingCsvImporter importer = new ChecksummingCsvImporter(ImportFilePath, Separator.Semicolon))
                {
                    // A comma separator selects de-DE, anything else en-US; the separator
                    // character itself is then forced onto the culture below so value parsing uses
                    // exactly what the reader detected.
                    _ValueProcessingCulture = importer.DecimalSeparator == DecimalSeparator.Comma
                        ? new CultureInfo("de-DE")
                        : new CultureInfo("en-US");

                    _Logger.Info("[" + nameof(TrendCsvImporter) + "." + nameof(Import) + "] Value processing culture set to " + _ValueProcessingCulture.Name);
                    _ValueProcessingCulture.NumberFormat.NumberDecimalSeparator = ((char) importer.DecimalSeparator).ToString();

                    // Progress is measured in file lines; header parsing returns the line where
                    // data begins, which seeds _ProcessedLines.
                    SetProgressRange(importer.TotalLines);
                    fileHeader = CsvHeaderUtil.ParseCsvHeader(importer, out int initialLine);
                    _ProcessedLines = initialLine;
                    UpdateProgress(_ProcessedLines);

                    // Reads entries until a format is recognised or input ends; the lambda returns
                    // false for a null entry, which stops the loop. The row that reveals the
                    // format is already processed inside ProcessRowUnknownFormat, so the next loop
                    // starts with the row after it.
                    while (_Format == TrendFileFormat.Unknown &&
                           importer.NextEntry().Apply(x =>
                           {
                               if (x == null)
                               {
                                   return false;
                               }

                               ProcessRowUnknownFormat(x, importer.DecimalSeparator);

                               return true;
                           }))
                    {
                    }

                    // Input ended while every row was still unrecognised.
                    if (_Format == TrendFileFormat.Unknown)
                    {
                        throw new FileFormatException("The file format of this trend recording is not known. Cannot import file.");
                    }

                    // File format was found, process remaining rows
                    bool addedEntriesToDatabase = false;
                    // addedEntriesToDatabase only records that the cache reached
                    // BULK_IMPORT_CACHE_SIZE; the write itself happens at the start of the next
                    // row, before that row is processed.
                    bool configFound = false;
                    // Ends at end of input or at the config marker row; everything after the
                    // marker is read as raw lines by TryReadTrendConfiguration.
                    while (!configFound && importer.NextEntry().Apply(x =>
                    {
                        if (x == null)
                        {
                            return false;
                        }

                        cancellationToken.ThrowIfCancellationRequested();

                        // Empty rows are skipped without counting towards progress.
                        if (x.Count == 0)
                        {
                            return true;
                        }

                        if (x.Count == 1 && x[0].Equals("------BEGIN TREND CONFIG------", StringComparison.Ordinal))
                        {
                            configFound = true;
                            return false;
                        }

                        // Writes all entries except the newest one, which may still receive merged
                        // values from AddCachedEntry; with a cache size of 1000, the row after the
                        // one that fills the cache writes 999 entries and keeps 1.
                        if (addedEntriesToDatabase && _ImportCache.Count > 2) // initial insert complete
                        {
                            int amountToWrite = _ImportCache.Count - 1;
                            _TrendDao.BulkImportEntries(_ImportCache.Take(amountToWrite), false);
                            _ImportCache.RemoveRange(0, amountToWrite);
                            addedEntriesToDatabase = false;
                        }

                        ProcessRow(x);

                        if (_ImportCache.Count >= ImportExportDefinitions.BULK_IMPORT_CACHE_SIZE)
                        {
                            addedEntriesToDatabase = true;
                        }

                        return true;
                    }))
                    {
                        // ignore
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    // First flush the changes of the last row, then replace the last entry with
                    // one holding every column's last value, because changes at the last timestamp
                    // alone may not carry all columns.
                    AddCachedEntry();
                    AddLastEntryWithAllValues();

                    cancellationToken.ThrowIfCancellationRequested();

                    if (_ImportCache.IsNotEmpty())
                    {
                        _TrendDao.BulkImportEntries(_ImportCache, true);
                        _ImportCache.Clear();
                    }

                    // Columns still marked false never produced a single parsable value.
                    List<int> columnsWithoutData = _ParsedColumnsInfo
                        .Where(x => x.Value == false)
                        .Select(x => x.Key)
                        .ToList();

                    if (columnsWithoutData.IsNotEmpty())
                    {
                        foreach (int column in columnsWithoutData)
                        {
                            // Only the trend line is removed; the column's id stays in the lookup
                            // table and in the DAO id mapping made in ProcessIdHeader.
                            if (_TrendLines.Remove(column, out ITrendLine trendLine))
                            {
                                _Logger.Warn($"Could not parse a single value for column {column} - {trendLine?.Name ?? string.Empty}");
                            }
                        }
                    }

                    // Extends every statistic up to the last row timestamp, since values unchanged
                    // since their last write were never passed to Update.
                    UpdateStatisticsLastTimestamp(_LastRowTimestamp);

                    cancellationToken.ThrowIfCancellationRequested();

                    // Indexing and flushing happen after every entry has been handed to the DAO.
                    _TrendDao.EnsureIndex();
                    _TrendDao.FlushCache();

                    if (configFound)
                    {
                        tabConfig = TryReadTrendConfiguration(importer);
                    }

                    // Reads the remaining lines so the checksum covers the whole file before its
                    // state is copied into the header.
                    if (fileHeader != null)
                    {
                        // read the final checksum
                        while (importer.NextLine() != null)
                        {
                        }

                        fileHeader.ChecksumState = importer.ChecksumState;
                    }
                }
            }
            catch (FileFormatException ffe)
            {
                // FileFormatException maps to UnknownFileType, other FormatExceptions (for example
                // a timestamp that fails ParseExact in ProcessRow) map to InvalidFileFormat, and
                // anything else is wrapped as a generic exception result.
                CleanupInErrorCase();
                return TrendImportResult.FromError(ImportResultCode.UnknownFileType, ffe);
            }
            catch (FormatException fe)
            {
                CleanupInErrorCase();
                return TrendImportResult.FromError(ImportResultCode.InvalidFileFormat, fe);
            }
            catch (Exception e)
            {
                CleanupInErrorCase();
                return TrendImportResult.FromException(e);
            }

            // Reached only after a format was found, so ProcessHeaders has already created
            // _TrendLines.
            ImportedDataSourceInfo sourceInfo = CreateDataSourceInfo(fileHeader);
            trendLines = _TrendLines.Values.ToList();
            statistics = new TrendValueStatistics(_Statistics.Values.ToList());
            return TrendImportResult.FromSuccess(sourceInfo, _TrendDao, trendLines, statistics, tabConfig);
        }

        /// <summary>
        /// Either buffers the row as a possible header row or, once the format is known, turns the
        /// buffer into headers and processes the row as the first data row.
        /// </summary>
        private void ProcessRowUnknownFormat(IReadOnlyList<string> row, DecimalSeparator decimalSeparator)
        {
            // cancellation is checked in calling method since std cases are more likely

            if (row.Count == 0)
            {
                return; // nothing to do
            }

            // special case extended format: matches bad heuristic, thus we need to look further back
            if (_UnprocessedRows.Count == 3)
            {
                // When exactly three rows are buffered and they are Type;TREC, Version;… and
                // Timestamp;…, the format is set without testing the current row; ProcessHeaders
                // then uses the Timestamp row as the caption row and the current row goes to
                // ProcessRow.
                bool isExtendedFormatType = _UnprocessedRows[0].Count == 2 &&
                                            _UnprocessedRows[0][0].Equals("Type", StringComparison.Ordinal) &&
                                            _UnprocessedRows[0][1].Equals("TREC", StringComparison.Ordinal);

                bool versionRowFound = _UnprocessedRows[1].Count == 2 &&
                                       _UnprocessedRows[1][0].Equals("Version", StringComparison.Ordinal);

                bool timestampRowFound = _UnprocessedRows[2].Count == 2 &&
                                         _UnprocessedRows[2][0].Equals("Timestamp", StringComparison.Ordinal);

                if (isExtendedFormatType && versionRowFound && timestampRowFound)
                {
                    _Format = TrendFileFormat.ExtendedFileFormat;
                }
            }

            // The generic per-row test runs only if the three-row check did not already decide.
            if (_Format == TrendFileFormat.Unknown)
            {
                _Format = TryDetectTrendFileFormat(row, decimalSeparator);
            }
            // The post-increment reports the count before this row.
            UpdateProgress(_ProcessedLines++);

            if (_Format == TrendFileFormat.Unknown)
            {
                _UnprocessedRows.Add(row); // store unprocessed rows until a known format row is found

                // The limit is compared with _ProcessedLines, which started at the header's line
                // count, so header lines count towards it too.
                if (_ProcessedLines >= ImportExportDefinitions.ABORT_IMPORT_AFTER_UNKNOWN_ROWS)
                {
                    _UnprocessedRows.Clear();
                    throw new FileFormatException("The file format of this trend recording is not known. Cannot import file.");
                }
            }
            else // format found, process headers and current line
            {
                // ProcessHeaders empties the buffer, so this row is then handled as the first data
                // row.
                ProcessHeaders();
                ProcessRow(row);
            }
        }

        /// <summary>
        /// The order of the checks matters because several layouts start with a date; the first
        /// match wins, and a row matching none returns Unknown.
        /// </summary>
        private TrendFileFormat TryDetectTrendFileFormat(IReadOnlyList<string> row, DecimalSeparator decimalSeparator)
        {
            // Check Ltc32000 Case
            if (row.Count >= 2 &&
                DateTime.TryParseExact(row[0], new[] {"dd.MM.yy", "dd.MM.yyyy"}, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime _) &&
                DateTime.TryParseExact(row[1], "HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            {
                // A date alone in the first cell and a time in the second, e.g.
                // "01.02.23";"12:00:00"; the later checks all expect date and time in one cell, so
                // they would not match this row.
                return TrendFileFormat.Ltc32000;
            }

            // A copy of the invariant number format with the detected decimal separator, used only
            // for the numeric test of the second cell.
            NumberFormatInfo formatInfo = (NumberFormatInfo) CultureInfo.InvariantCulture.NumberFormat.Clone();
            formatInfo.NumberDecimalSeparator = ((char) decimalSeparator).ToString();

            // The first entry in the row must be a valid date, everything else depends on that.
            // This gives us a big chance to filter unwanted files from trying to open them as a trend.
            // Row contains more than one column and the second column value does not parse as double with current format info
            if (row.Count >= 2 &&
                DateTime.TryParseExact(row[0], "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out _) &&
                !double.TryParse(row[1], NumberStyles.Float, formatInfo, out _))
            {
                // A full timestamp followed by a cell that is not a number, such as a text column;
                // its data therefore starts at column 2.
                return TrendFileFormat.LegacySoftwareExport;
            }

            // Check SPS 4000 exports with timestamp format dd.MM.yyyy
            if (row.Count >= 1 &&
                DateTime.TryParseExact(row[0], "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            {
                // A whole-second timestamp is either plain or paired with a milliseconds column;
                // the first buffered row whose first cell is "Timestamp" decides, and "ms" in its
                // second cell selects the milliseconds variant.
                if (_UnprocessedRows?.Count > 0)
                {
                    foreach (IReadOnlyList<string> prev in _UnprocessedRows)
                    {
                        if (prev.Count > 0)
                        {
                            if (prev[0]?.Trim() == "Timestamp")
                            {
                                if (prev.Count > 1 && prev[1]?.Trim() == "ms")
                                {
                                    return TrendFileFormat.Sps4000WithMilliseconds;
                                }

                                return TrendFileFormat.Sps4000;
                            }
                        }
                    }
                }

                // No header hint was found, so the plain variant is assumed.
                return TrendFileFormat.Sps4000;
            }

            // Only reached when the whole-second pattern failed, so this matches timestamps with a
            // fraction such as "01.02.2023 12:00:00.250".
            if (row.Count >= 1 &&
                DateTime.TryParseExact(row[0], "dd.MM.yyyy HH:mm:ss.FFF", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            {
                return TrendFileFormat.ExtendedFileFormat;
            }

            return TrendFileFormat.Unknown;
        }

        /// <summary>
        /// The last buffered row, the one right before the first data row, is the caption row; rows
        /// starting with ID, Unit, ValueType or Category are data headers, and all other rows are
        /// logged as unknown metadata.
        /// </summary>
        private void ProcessHeaders()
        {
            if (_UnprocessedRows.IsEmpty())
            {
                _Logger.Error($"No header data to process!");
                throw new FileFormatException("No header data to process!");
            }

            List<IReadOnlyList<string>> dataHeader = new List<IReadOnlyList<string>>();
            List<IReadOnlyList<string>> metaDataHeaders = new List<IReadOnlyList<string>>();

            // The caption row must stay at index 0 because ProcessDataHeaders reads the captions
            // from headers[0].
            dataHeader.Add(_UnprocessedRows[_UnprocessedRows.Count - 1]);
            _UnprocessedRows.RemoveAt(_UnprocessedRows.Count - 1);

            foreach (IReadOnlyList<string> rawValues in _UnprocessedRows)
            {
                if (rawValues.Count == 0)
                {
                    continue;
                }

                string headerTitle = rawValues[0];
                switch (headerTitle)
                {
                    case "ID":
                    case "Unit":
                    case "ValueType":
                    case "Category":
                        dataHeader.Add(rawValues);
                        break;

                    default:
                        metaDataHeaders.Add(rawValues);
                        break;
                }
            }

            // Clearing the buffer lets ProcessRowUnknownFormat start with an empty buffer should
            // it be reached again.
            _UnprocessedRows.Clear();

            ProcessUnknownMetaDataHeaders(metaDataHeaders);
            ProcessDataHeaders(dataHeader);
        }

        private void ProcessUnknownMetaDataHeaders(IEnumerable<IReadOnlyList<string>> headers)
        {
            foreach (IReadOnlyList<string> row in headers)
            {
                string str = string.Join(';', row);
                _Logger.Warn($"[{nameof(TrendCsvImporter)}.{nameof(ProcessUnknownMetaDataHeaders)}] Unknown header line: {str}");
            }
        }

        /// <summary>
        /// Builds one HeaderData per data column and then one TrendLine per value, keyed by column
        /// index; string pair columns use two header slots but get a single trend line.
        /// </summary>
        private void ProcessDataHeaders(IReadOnlyList<IReadOnlyList<string>> headers)
        {
            if (headers.Count == 0)
            {
                throw new FileFormatException("No data headers found!");
            }

            // These start indexes must stay equal to the ones in ProcessRow, or values would be
            // assigned to the wrong columns.
            int dataStartIdx;
            switch (_Format)
            {
                case TrendFileFormat.Sps4000:
                    dataStartIdx = 1;
                    break;
                case TrendFileFormat.Sps4000WithMilliseconds:
                    dataStartIdx = 2;
                    break;
                case TrendFileFormat.Ltc32000:
                    dataStartIdx = 3;
                    break;
                case TrendFileFormat.LegacySoftwareExport:
                    dataStartIdx = 2;
                    break;
                case TrendFileFormat.ExtendedFileFormat:
                    dataStartIdx = 1;
                    break;

                default:
                    throw new FileFormatException("The file format of this trend recording is not known. Cannot process header.");
            }

            // The longest header row sets the column count: a caption row "Timestamp;A;B" with
            // start index 1 gives 2 headers, and a longer ID row would add slots without captions.
            int numHeaders = headers.Max(x => x.Count) - dataStartIdx;
            List<HeaderData> dataHeaders = Enumerable.Range(1, numHeaders).Select(x => new HeaderData()).ToList();

            // Captions come from the caption row only; slots beyond its length keep a null
            // caption.
            for (int i = dataStartIdx; i < headers[0].Count; i++)
            {
                dataHeaders[i - dataStartIdx].Caption = headers[0][i];
            }

            ProcessIdHeader(headers, dataStartIdx, dataHeaders);
            ParseValueTypeHeader(headers, dataStartIdx, dataHeaders);

            // The Unit row is optional; slots without a unit cell keep a null unit.
            IReadOnlyList<string> unitHeader = headers.FirstOrDefault(x => x.Count > 0 && x[0] == "Unit");
            if (unitHeader != null && unitHeader.Count != 0)
            {
                for (int i = dataStartIdx; i < unitHeader.Count; i++)
                {
                    dataHeaders[i - dataStartIdx].Unit = unitHeader[i];
                }
            }

            // Keys are i + dataStartIdx, so with start index 1 the first trend line sits at column
            // 1, matching the lookup keys used in ProcessRow.
            _TrendLines = new Dictionary<int, ITrendLine>();
            for (int i = 0; i < dataHeaders.Count; i++)
            {
                HeaderData header = dataHeaders[i];
                _TrendLines[i + dataStartIdx] = new TrendLine(_SourceId, header.Id, header.Caption, header.ValueType, header.Unit)
                {
                    SortingIndex = i
                };

                // The next slot holds the string half of the same value and gets no trend line;
                // with start index 1 and a pair in columns 1 and 2, the line is keyed 1 and the
                // next line starts at column 3.
                if (header.ValueType == ITrendLine.Type.IntStringPair || header.ValueType == ITrendLine.Type.StringList)
                {
                    ++i; // skip one extra row for these types the next row is from the same value
                }
            }
        }

        /// <summary>
        /// Fills the id of every slot and the column-to-id table, either from the ID row or
        /// generated, then registers all ids with the DAO before any value is written.
        /// </summary>
        private void ProcessIdHeader(IReadOnlyList<IReadOnlyList<string>> headers, int dataHeaderStartColumnIndex, List<HeaderData> dataHeaders)
        {
            IReadOnlyList<string> idHeader = headers.FirstOrDefault(x => x.Count > 0 && x[0] == "ID");
            if (idHeader != null && idHeader.Count != 0)
            {
                for (int i = dataHeaderStartColumnIndex; i < idHeader.Count; i++)
                {
                    if (string.IsNullOrWhiteSpace(idHeader[i]))
                    {
                        _Logger.Warn("Empty ID in header");
                        // Generated ids come from the current Unix milliseconds; the short sleep
                        // below lets the clock advance so the next empty cell gets a different id.
                        string generatedId = $"gen_{DateTimeUtilities.CurrentUnixMs()}";
                        dataHeaders[i - dataHeaderStartColumnIndex].Id = generatedId;
                        _ColumnToIdLookupTable.Add(i, generatedId);

                        // HACK this may not be ok, but it is a rare special case happening only when legacy server exports
                        Thread.Sleep(5);
                    }
                    else
                    {
                        dataHeaders[i - dataHeaderStartColumnIndex].Id = idHeader[i];
                        _ColumnToIdLookupTable.Add(i, idHeader[i]);
                    }
                }
            }
            else
            {
                // Without an ID row, ids are numbered from one per slot, e.g. "id_1" for the slot
                // at the data start column.
                for (int index = 0; index < dataHeaders.Count; index++)
                {
                    dataHeaders[index].Id = $"id_{index + 1}";
                    _ColumnToIdLookupTable.Add(index + dataHeaderStartColumnIndex, dataHeaders[index].Id);
                }
            }

            // Every slot is registered, including the string halves of pairs that get no trend
            // line of their own.
            IEnumerable<string> allIds = dataHeaders.Select(x => x.Id);
            _TrendDao.EnsureIdMapping(allIds);
        }

        /// <summary>
        /// A ValueType row wins over a Category row; with neither, every slot is Numeric. Empty or
        /// unknown cells leave the slot's type unchanged and are logged.
        /// </summary>
        private void ParseValueTypeHeader(IReadOnlyList<IReadOnlyList<string>> headers, int dataHeaderStartColumnIndex, List<HeaderData> dataHeaders)
        {
            // There are two types two specify the value type: 'ValueType' and 'Category'. 'ValueType' is newer, 'Category' is obsolete

            IReadOnlyList<string> newVariantHeader = headers.FirstOrDefault(x => x.Count > 0 && x[0] == "ValueType");
            if (newVariantHeader != null && newVariantHeader.Count > 0)
            {
                for (int i = dataHeaderStartColumnIndex; i < newVariantHeader.Count; i++)
                {
                    if (string.IsNullOrWhiteSpace(newVariantHeader[i]))
                    {
                        _Logger.Warn("Empty value type in header");
                        continue;
                    }

                    string str = newVariantHeader[i];
                    if (TryParseTypeHeaderValue(str, out ITrendLine.Type valueType))
                    {
                        dataHeaders[i - dataHeaderStartColumnIndex].ValueType = valueType;
                    }
                    else
                    {
                        _Logger.Error($"Failed to parse header type '{newVariantHeader[i]}'");
                    }
                }

                // The Category row is ignored whenever a ValueType row exists.
                return;
            }

            // try old variant
            IReadOnlyList<string> oldVariantHeader = headers.FirstOrDefault(x => x.Count > 0 && x[0] == "Category");
            if (oldVariantHeader != null && oldVariantHeader.Count > 0)
            {
                for (int i = dataHeaderStartColumnIndex; i < oldVariantHeader.Count; i++)
                {
                    if (string.IsNullOrWhiteSpace(oldVariantHeader[i]))
                    {
                        _Logger.Warn("Empty value type in header");
                        continue;
                    }

                    string str = oldVariantHeader[i];
                    if (TryParseTypeHeaderValueObsolete(str, out ITrendLine.Type valueType))
                    {
                        dataHeaders[i - dataHeaderStartColumnIndex].ValueType = valueType;
                    }
                    else
                    {
                        _Logger.Error($"Failed to parse header type '{oldVariantHeader[i]}'");
                    }
                }

                return;
            }

            // fall back to default
            dataHeaders.ForEach((x) => x.ValueType = ITrendLine.Type.Numeric);
        }

        /// <summary>
        /// Parses the row timestamp for the current format, routes event rows to ProcessEvent,
        /// flushes pending changes when the timestamp moves on, and records only value changes,
        /// first values and forced writes per column.
        /// </summary>
        private void ProcessRow(IReadOnlyList<string> row)
        {
            // cancellation is checked in calling method since std cases are more likely

            DateTime timestamp = _Format switch
            {
                TrendFileFormat.Sps4000 => DateTime.ParseExact(row[0], "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture),
                TrendFileFormat.Sps4000WithMilliseconds => DateTime.ParseExact(
                    $"{row[0].Trim()}.{row[1].Trim()}",
                    "dd.MM.yyyy HH:mm:ss.FFF",
                    CultureInfo.InvariantCulture),
                TrendFileFormat.Ltc32000 => DateTime.ParseExact($"{row[0]} {row[1]}", _PossibleLtc3200TimestampFormats, CultureInfo.InvariantCulture, DateTimeStyles.None),
                TrendFileFormat.LegacySoftwareExport => DateTime.ParseExact(row[0], "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture),
                TrendFileFormat.ExtendedFileFormat => DateTime.ParseExact(row[0], "dd.MM.yyyy HH:mm:ss.FFF", CultureInfo.InvariantCulture),
                _ => throw new FileFormatException("Unknown file format. Cant process timestamp")
            };
            // Only the first data row sets the start time; later rows never change it.
            if (_FirstRowTimestamp == DateTime.UnixEpoch)
            {
                _FirstRowTimestamp = timestamp;
            }

            // Millisecond timestamps are compared to spot rows that repeat the previous timestamp.
            long timestampMs = DateTimeUtilities.DateTimeToUnixMs(timestamp);

            // event rows can occur anywhere, they do not change with row timestamp
            if (row.Count > 1 && row[1] == "#")
            {
                // ReSharper disable once PossibleNullReferenceException
                ProcessEvent(timestampMs, row.Skip(2).ToList());
                // Event rows count for progress but do not update _LastRowTimestamp or flush
                // pending changes, so they can appear between data rows anywhere.
                UpdateProgress(_ProcessedLines++);
                return;
            }

            // Rows sharing a timestamp add to the same pending set; only a new timestamp flushes
            // the previous row's changes.
            if (_LastRowTimestamp != timestampMs)
            {
                AddCachedEntry();
            }

            // Must match the start indexes in ProcessDataHeaders.
            int dataStartIndex;
            switch (_Format)
            {
                case TrendFileFormat.Sps4000:
                    dataStartIndex = 1;
                    break;
                case TrendFileFormat.Sps4000WithMilliseconds:
                    dataStartIndex = 2;
                    break;
                case TrendFileFormat.Ltc32000:
                    dataStartIndex = 3;
                    break;
                case TrendFileFormat.LegacySoftwareExport:
                    dataStartIndex = 2;
                    break;
                case TrendFileFormat.ExtendedFileFormat:
                    dataStartIndex = 1;
                    break;

                default:
                    throw new FileFormatException("The file format of this trend recording is not known. Cannot process header.");
            }

            bool valueChangeWarningDisplayed = false;
            // Set after a string pair's key cell so the following string cell is not read as a
            // value of its own.
            bool skipNextValue = false;
            for (int i = dataStartIndex; i < row.Count; i++)
            {
                if (skipNextValue)
                {
                    skipNextValue = false;
                }
                else
                {
                    // Columns outside the header's column range have no id and are skipped.
                    if (!_ColumnToIdLookupTable.TryGetValue(i, out string id))
                    {
                        _Logger.Error("Tried to process a trend value without a known ID. Cannot assign value. " +
                                      $"Column Index={i}");
                        continue;
                    }

                    // String pair columns take their text from the next cell, which is then
                    // skipped; at the row's end the text stays empty.
                    bool isStringValue = _TrendLines.TryGetValue(i, out ITrendLine trendLine) && trendLine.IsStringValue;
                    string valueString = row[i];
                    string secondValue = string.Empty;

                    if (isStringValue && i + 1 < row.Count)
                    {
                        secondValue = row[i + 1];
                        skipNextValue = true;
                    }

                    // A parsed value marks the column valid; a failure on a valid column is logged
                    // and skipped; a failure on a column not yet seen, or only seen failing, keeps
                    // it marked invalid and is skipped silently.
                    if (!string.IsNullOrEmpty(valueString) && float.TryParse(valueString, NumberStyles.Float, _ValueProcessingCulture, out float valueFloat))
                    {
                        _ParsedColumnsInfo[i] = true;
                    }
                    else if (_ParsedColumnsInfo.TryGetValue(i, out bool isValid))
                    {
                        if (!isValid)
                        {
                            continue; // skip
                        }
                        _Logger.Warn($"Could not parse '{valueString}' while importing trend.");
                        continue;
                    }
                    else
                    {
                        _ParsedColumnsInfo[i] = false;
                        continue; // skip
                    }

                    bool hasOldValue = _LastTrendValues.TryGetValue(i, out TrendValue lastValue);
                    // A change needs a previous value and a difference above
                    // FLOAT_COMPARE_TOLERANCE; the first value of a column is written through the
                    // !hasOldValue branch instead.
                    bool valueChange = hasOldValue && Math.Abs(lastValue.Value - valueFloat) > FLOAT_COMPARE_TOLERANCE;
                    // An unchanged value is written again once
                    // INSERT_EXTRA_ITEM_AFTER_NO_CHANGE_FOR has passed since its last write, so
                    // long flat stretches still get points.
                    bool forcedWrite = hasOldValue && !valueChange &&
                                       (TimeSpan.FromMilliseconds(timestampMs - lastValue.TimeStampMs) >=
                                        ImportExportDefinitions.INSERT_EXTRA_ITEM_AFTER_NO_CHANGE_FOR);

                    // For string pairs an equal numeric key still counts as a change when the text
                    // differs from the last written text.
                    if (!valueChange && isStringValue)
                    {
                        if (lastValue is TrendStringValue sv)
                        {
                            valueChange = sv.StringValue != secondValue;
                        }
                    }

                    // filter some unneeded writes
                    if (!hasOldValue || valueChange || forcedWrite)
                    {
                        // The stored value carries the column's trend id, not the column index.
                        TrendValue newTrendValue = isStringValue
                            ? new TrendStringValue(id, valueFloat, timestampMs, secondValue)
                            : new TrendValue(id, valueFloat, timestampMs);

                        TrendLineValue trendLineValue = new TrendLineValue(newTrendValue);

                        // Statistics see only the accepted writes, not every parsed cell.
                        if (_Statistics.TryGetValue(i, out TrendValueStatisticItemUpdatable statistic))
                        {
                            statistic.Update(trendLineValue);
                        }
                        else
                        {
                            statistic = new TrendValueStatisticItemUpdatable(id, trendLineValue);
                            _Statistics.Add(i, statistic);
                        }

                        // A second change for the same column at the same timestamp removes the
                        // pending change instead of storing the new one, and raises the warning
                        // below.
                        if (_LastRowTimestamp == timestampMs && _TempValueChanges.Remove(i))
                        {
                            valueChangeWarningDisplayed = true;
                        }
                        else
                        {
                            _TempValueChanges[i] = newTrendValue;
                            _LastTrendValues[i] = newTrendValue;
                        }
                    }
                }
            }

            // Logged at most once per row, however many columns were affected.
            if (valueChangeWarningDisplayed)
            {
                _Logger.Warn($"Found row with same timestamp ({DateTimeUtilities.UnixMsToDateTime(timestampMs)}) again, but with different values. Some value changes get lost.");
            }

            // The timestamp is stored last so that AddCachedEntry, called at the start of the next
            // row, still sees this row's timestamp.
            UpdateProgress(_ProcessedLines++);
            _LastRowTimestamp = timestampMs;
        }

        /// <summary>
        /// Collects the raw lines up to the END marker into one XML string and parses it into a tab
        /// configuration; an empty block or any failure, which is logged, yields null without
        /// failing the import.
        /// </summary>
        private TrendTabConfiguration TryReadTrendConfiguration(ICsvFileImporter csvFileImporter)
        {
            try
            {
                StringBuilder xmlBuilder = new StringBuilder();

                string str;
                while ((str = csvFileImporter.NextLine()) != null)
                {
                    // The markers are compared case-insensitively here, while the main loop
                    // compares the BEGIN marker ordinally.
                    if ("------BEGIN TREND CONFIG------".Equals(str, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if ("------END TREND CONFIG------".Equals(str, StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }

                    // Lines are joined without any separator between them.
                    xmlBuilder.Append(str);
                }

                if (xmlBuilder.Length == 0)
                {
                    return null;
                }

                return TrendConfigurationUtil.FromXDocument(XDocument.Parse(xmlBuilder.ToString()), out _, true);
            }
            catch (Exception e)
            {
                _Logger.Error("Failed to parse embedded trend configuration.", e);
                return null;
            }
        }

        /// <summary>
        /// Moves the pending changes of the previous row into _ImportCache, preceded by old-value
        /// points at _BeforeChangesTimestamp. Example: 5 at t0, unchanged rows at t1 and t2, 7 at
        /// t3 gives entries 5@t0, 5@t2 and 7@t3, so the step appears between t2 and t3.
        /// </summary>
        private void AddCachedEntry()
        {
            // cancellation is checked in calling method since std cases are more likely

            if (_TempValueChanges.IsNotEmpty())
            {
                // add the last point before the changes so that zoomed in the step changes exactly
                if (_LastRowTimestamp != long.MinValue)
                {
                    // The list is reused; a new entry receives a copy via ToList, while Merge
                    // receives the list itself.
                    _BeforeChangesWriteCache.Clear();
                    foreach (KeyValuePair<int, TrendValue> kv in _TempValueChanges)
                    {
                        int mapId = kv.Key;
                        TrendValue trendValue = kv.Value;

                        // An old-value point is added only if the column had a flushed value, that
                        // value is not already at _BeforeChangesTimestamp, and it differs from the
                        // new value by at least the tolerance.
                        if (_BeforeChangesCache.TryGetValue(mapId, out TrendValue oldValue) && oldValue.TimeStampMs != _BeforeChangesTimestamp &&
                            Math.Abs(oldValue.Value - trendValue.Value) >= FLOAT_COMPARE_TOLERANCE)
                        {
                            // save prev
                            TrendValue beforeChange;
                            if (oldValue is TrendStringValue tsv)
                            {
                                beforeChange = new TrendStringValue(trendValue.Id, oldValue.Value, _BeforeChangesTimestamp, tsv.StringValue);
                            }
                            else
                            {
                                beforeChange = new TrendValue(trendValue.Id, oldValue.Value, _BeforeChangesTimestamp);
                            }

                            _BeforeChangesWriteCache.Add(beforeChange);
                        }
                    }

                    if (_BeforeChangesWriteCache.Count != 0)
                    {
                        // If the newest cached entry already has the before-change timestamp, the
                        // values are merged into it so each timestamp keeps a single entry.
                        if (_ImportCache.Count != 0 && _ImportCache[_ImportCache.Count - 1].Timestamp == _BeforeChangesTimestamp)
                        {
                            _ImportCache[_ImportCache.Count - 1].Merge(_BeforeChangesWriteCache);
                        }
                        else
                        {
                            _ImportCache.Add(new TrendValuesEntry(_BeforeChangesTimestamp, _BeforeChangesWriteCache.ToList()));
                        }
                    }
                }

                // The pending changes belong to the previous row, whose timestamp is still in
                // _LastRowTimestamp.
                TrendValuesEntry currentChanges = new TrendValuesEntry(_LastRowTimestamp, _TempValueChanges.Values.ToList());
                if (currentChanges.Values.Count != 0)
                {
                    _ImportCache.Add(currentChanges);
                }

                // reset
                foreach (KeyValuePair<int, TrendValue> kv in _TempValueChanges)
                {
                    // Flushed values become the reference for the next step.
                    int mapId = kv.Key;
                    TrendValue trendValue = kv.Value;
                    _BeforeChangesCache[mapId] = trendValue;
                }

                _TempValueChanges.Clear();
            }
            else
            {
                // write only timestamp
                if (_LastRowTimestamp != long.MinValue)
                {
                    // Nothing changed, so only the DAO's end time is moved forward to the previous
                    // row.
                    _TrendDao.UpdateEndTimeStampIfNewer(DateTimeUtilities.UnixMsToDateTime(_LastRowTimestamp));
                }
            }

            // After this, _BeforeChangesTimestamp names the row just flushed, which is the row
            // before whatever changes come next.
            _BeforeChangesTimestamp = _LastRowTimestamp;
        }

        /// <summary>
        /// Passes the last row time to each statistic without a new value, so their time ranges
        /// reach the end of the recording.
        /// </summary>
        private void UpdateStatisticsLastTimestamp(long lastTimestamp)
        {
            DateTime lastTime = DateTimeUtilities.UnixMsToDateTime(lastTimestamp);
            foreach (KeyValuePair<int, TrendValueStatisticItemUpdatable> kv in _Statistics)
            {
                (_, TrendValueStatisticItemUpdatable value) = kv;
                value.UpdateNoChange(lastTime);
            }
        }

        /// <summary>
        /// Replaces any entry at the last row timestamp with one holding every column's last
        /// accepted value. Example: if column A last changed at t5 and B at t9, the last timestamp
        /// t9 gets an entry with both A and B.
        /// </summary>
        private void AddLastEntryWithAllValues()
        {
            // cancellation is checked in calling method since std cases are more likely

            // remove last entry if it contains few value since we do not detect changes for the last entry,
            // thus it may contain not all data required
            if (_ImportCache.Count != 0 && _ImportCache[_ImportCache.Count - 1].Timestamp == _LastRowTimestamp)
            {
                _ImportCache.RemoveAt(_ImportCache.Count - 1);
            }

            // add all values for the last timestamp
            List<TrendValue> lastEntryToAdd = new List<TrendValue>();

            foreach (KeyValuePair<int, TrendValue> kv in _LastTrendValues)
            {
                (int _, TrendValue lastTrendValue) = kv;

                TrendValue newValue = lastTrendValue is TrendStringValue tsv
                    ? new TrendStringValue(lastTrendValue.Id, lastTrendValue.Value, _LastRowTimestamp, tsv.StringValue)
                    : new TrendValue(lastTrendValue.Id, lastTrendValue.Value, _LastRowTimestamp);
                lastEntryToAdd.Add(newValue);
            }

            TrendValuesEntry entry = new TrendValuesEntry(_LastRowTimestamp, lastEntryToAdd);
            _ImportCache.Add(entry);
        }

        /// <summary>
        /// Handles the cells after the "#" marker: Info, Warn, Alarm or Error with Arrived, Ack or
        /// Resolved, an error number and a description become error entries, and
        /// Event;ConnectionLost becomes a connection event; other rows are ignored.
        /// </summary>
        private void ProcessEvent(long timestamp, IReadOnlyList<string> row)
        {
            // cancellation is checked in calling method since std cases are more likely

            if (row.Count < 2)
            {
                _Logger.Error($"Invalid event row format: {string.Join(';', row)}");
                return;
            }

            // The first tuple item tells whether the category matched one of the four names, and
            // the second item is compared with those names below.
            bool isErrorArrivedOrResolved = row[0].EqualsAny("Info", "Warn", "Alarm", "Error").Item1;
            string errorType = row[0].EqualsAny("Info", "Warn", "Alarm", "Error").Item2;
            // Event definitions from SPS 5000 export and import documentation
            if (isErrorArrivedOrResolved)
            {
                // Error rows need category, event, number and description cells.
                if (row.Count < 4)
                {
                    _Logger.Error($"Invalid event row format: {string.Join(';', row)}");
                    return;
                }

                TrendErrorEntry.ErrorType type;
                if (errorType == "Info")
                {
                    type = TrendErrorEntry.ErrorType.Information;
                }
                else if (errorType == "Warn")
                {
                    type = TrendErrorEntry.ErrorType.Warning;
                }
                else if (errorType == "Error")
                {
                    type = TrendErrorEntry.ErrorType.Error;
                }
                else if (errorType == "Alarm")
                {
                    type = TrendErrorEntry.ErrorType.Alarm;
                }
                else // can never happen
                {
                    return;
                }

                TrendErrorEntry.ErrorEvent eEvent;
                if (row[1] == "Arrived")
                {
                    eEvent = TrendErrorEntry.ErrorEvent.Appeared;
                }
                else if (row[1] == "Ack")
                {
                    eEvent = TrendErrorEntry.ErrorEvent.Acknowledged;
                }
                else if (row[1] == "Resolved")
                {
                    eEvent = TrendErrorEntry.ErrorEvent.Resolved;
                }
                else
                {
                    return;
                }

                // int.Parse throws on a non-numeric error number, which ends the whole import with
                // an InvalidFileFormat result.
                _TrendDao.AddBoilerErrorEntry(new TrendErrorEntry
                {
                    Type = type,
                    Event = eEvent,
                    ErrorId = int.Parse(row[2], CultureInfo.InvariantCulture),
                    Description = row[3],
                    Timestamp = timestamp
                });
            }

            if (row[0] == "Event")
            {
                if (row.Count < 2)
                {
                    _Logger.Error($"Invalid event row format: {string.Join(';', row)}");
                    return;
                }

                // Only the ConnectionLost subtype is stored; other Event rows are dropped.
                if (row[1] == "ConnectionLost")
                {
                    _TrendDao.AddConnectionEventEntry(new TrendConnectionEvent
                    {
                        Timestamp = timestamp,
                        Event = TrendConnectionEvent.ConnectionEvent.ConnectionLost
                    });
                }
            }
        }

        /// <summary>
        /// Maps a ValueType cell to a line type; on false the out value is Numeric, but
        /// ParseValueTypeHeader only uses it on true.
        /// </summary>
        private static bool TryParseTypeHeaderValue(in string str, out ITrendLine.Type type)
        {
            // New variant header values:
            switch (str)
            {
                case "Numeric":
                    type = ITrendLine.Type.Numeric;
                    return true;

                case "Digital":
                    type = ITrendLine.Type.Digital;
                    return true;

                case "Boolean":
                    type = ITrendLine.Type.Boolean;
                    return true;

                // Both halves of a string pair map to IntStringPair; ProcessDataHeaders then skips
                // the second slot.
                case "StrKey": // extended file format
                case "StrVal": // extended file format
                    type = ITrendLine.Type.IntStringPair;
                    return true;

                default:
                    // Software exports have no type information, thus fall back to default.
                    // The value of the default might be wrong in some cases
                    type = ITrendLine.Type.Numeric;
                    return false;
            }
        }

        /// <summary>
        /// Maps an old Category cell to Numeric or Digital; unknown names return false.
        /// </summary>
        private static bool TryParseTypeHeaderValueObsolete(in string str, out ITrendLine.Type type)
        {
            // Old variant header values:
            switch (str)
            {
                case "CurrentValues":
                case "AnalogOut":
                case "Parameter":
                case "State":
                    type = ITrendLine.Type.Numeric;
                    return true;

                case "DigitalIn":
                case "DigitalOut":
                case "DigitalManualOperation":
                    type = ITrendLine.Type.Digital;
                    return true;
                default:
                    // Software exports have no type information, thus fall back to default.
                    // The value of the default might be wrong in some cases
                    type = ITrendLine.Type.Numeric;
                    return false;
            }
        }

        /// <summary>
        /// Marks the import database for deletion and disposes the DAO, so a failed import leaves
        /// no partial data; errors during cleanup are only logged.
        /// </summary>
        private void CleanupInErrorCase()
        {
            try
            {
                if (_TrendDao != null)
                {
                    _TrendDao.DeleteOnDispose = true;
                    _TrendDao.Dispose();
                    _TrendDao = null;
                }
            }
            catch (Exception e)
            {
                _Logger.Error("An exception occurred during cleanup of trend import.", e);
            }
        }

        /// <summary>
        /// Uses the first data row time as start, or the current time when no data row was read;
        /// the import time is always the current time.
        /// </summary>
        private ImportedDataSourceInfo CreateDataSourceInfo(FileHeader fileHeader)
        {
            DateTime start = _FirstRowTimestamp == DateTime.UnixEpoch ? DateTime.Now : _FirstRowTimestamp;
            return new ImportedDataSourceInfo(_SourceId, ImportedDataSourceInfo.Category.TrendRecording, DateTime.Now, start, ImportFilePath, fileHeader);
        }

        #endregion Private methods
    }
}
