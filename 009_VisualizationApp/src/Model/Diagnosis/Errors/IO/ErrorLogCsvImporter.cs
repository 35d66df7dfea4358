/*
 * Reads a semicolon-separated error log into ErrorEntry objects plus an ImportResult that
 * describes the file as an imported data source. Parse drives the flow: it reads the header first,
 * then ParseErrorEntries walks the remaining rows. It keeps six-field rows with a parseable
 * timestamp and folds short follow-up rows into the previous entry's message. Field text is mapped
 * to enums through ImportExportDefinitions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Checksum;
using Visualization.App.Model.Common.ImportExport.Csv;

namespace Visualization.App.Model.Diagnosis.Errors.IO
{
    internal class ErrorLogCsvImporter : IErrorLogImporter
    {
        /// <summary>
        /// Data rows must have exactly six fields, one per header column; any other count drops the
        /// row.
        /// </summary>
        private const int HEADER_COLUMN_COUNT = 6;

        private readonly log4net.ILog _Logger = Logging.Logger.Default();


        public (ImportResult importResult, IList<ErrorEntry> errorEntries) Parse(string filePath)
        {
            _Logger.Info("[ErrorLogCsvImporter.Parse]");

            // An empty path gives a null ImportResult and no entries.
            if (string.IsNullOrEmpty(filePath))
            {
                _Logger.Warn("No filePath given.");
                return (null, new List<ErrorEntry>());
            }

            using (var importer = new ChecksummingCsvImporter(filePath, Separator.Semicolon))
            {
                var fileHeader = CsvHeaderUtil.ParseCsvHeader(importer, out _);

                var errorEntries = ParseErrorEntries(importer);
                if (fileHeader != null)
                {
                    // Copied after every row has been read rather than right after the header.
                    fileHeader.ChecksumState = importer.ChecksumState;
                }

                return (ImportResult.FromSuccess(CreateDataSourceInfo(filePath, fileHeader)), errorEntries);
            }
        }

        private ErrorEntry ParseErrorEntry(IReadOnlyCollection<string> entry)
        {
            var entryList = entry.ToList();
            if (entryList.Count != HEADER_COLUMN_COUNT)
            {
                return null;
            }

            // MinValue marks both the header row and an unreadable time, so either one drops the
            // row.
            if (ParseDateTime(entryList[0]) == DateTime.MinValue)
            {
                return null;
            }

            var timestamp = ParseDateTime(entryList[0]);
            var errorCode = ParseErrorCode(entryList[1]);
            var type = ImportExportDefinitions.TypeFromString(entryList[2]);
            var state = ImportExportDefinitions.StateFromString(entryList[3]);
            var scope = ImportExportDefinitions.ScopeFromString(entryList[4]);
            var message = entryList[5]?.Trim() ?? string.Empty;

            return new ErrorEntry(timestamp, type, state, errorCode, scope, message);
        }

        private IList<ErrorEntry> ParseErrorEntries(ICsvFileImporter importer)
        {
            var entries = new List<ErrorEntry>();
            while (importer.NextEntry() is IReadOnlyCollection<string> fields)
            {
                var entry = ParseErrorEntry(fields);
                if (entry != null)
                {
                    // Following rows with fewer than two fields continue the message, and a null
                    // peek compares false and ends the loop. For example, message "Pump" plus a
                    // one-field row "stalled" gives "Pump", a newline, then "stalled"; blank rows
                    // are consumed but add nothing.
                    while (importer.PeekNextEntry()?.Count < 2)
                    {
                        var errorMessageEntry = importer.NextEntry();
                        var joinedErrorMessage = string.Join(", ", errorMessageEntry);
                        if (!string.IsNullOrWhiteSpace(joinedErrorMessage))
                        {
                            entry.Message += Environment.NewLine + joinedErrorMessage;
                        }
                    }

                    entries.Add(entry);
                }
            }

            return entries;
        }

        /// <summary>
        /// int.TryParse leaves 0 on failure, so a non-numeric code is stored as 0.
        /// </summary>
        private int ParseErrorCode(string errorCode)
        {
            if (!int.TryParse(errorCode?.Trim(), out var res))
            {
                _Logger.Warn("Error while parsing error code " + errorCode);
            }

            return res;
        }

        /// <summary>
        /// Tries the fixed format with the invariant culture, then the current culture's general
        /// parsing; the header word returns MinValue without a warning.
        /// </summary>
        private DateTime ParseDateTime(string timestamp)
        {
            var t = timestamp?.Trim() ?? string.Empty;

            if ("Timestamp".Equals(t, StringComparison.OrdinalIgnoreCase))
            {
                return DateTime.MinValue;
            }

            if (DateTime.TryParseExact(t, ImportExportDefinitions.TIMESTAMP_FORMAT,
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var res))
            {
                return res;
            }

            if (DateTime.TryParse(t, out res))
            {
                return res;
            }

            _Logger.Warn("Error while parsing timestamp " + timestamp);
            return DateTime.MinValue;
        }


        private static ImportedDataSourceInfo CreateDataSourceInfo(
            string filePath,
            FileHeader fileHeader)
        {
            // A new GUID per import, so the same file imported twice becomes two sources.
            var sourceId = Guid.NewGuid().ToString();

            var logFileTimestamp = DateTime.MinValue;
            if (logFileTimestamp == DateTime.MinValue)
            {
                // The file's last write time dates the log; if reading it throws or the value
                // stays MinValue, the current time is used.
                try
                {
                    logFileTimestamp = File.GetLastWriteTime(filePath);
                }
                catch (Exception)
                {
                    // ignored
                }
            }

            if (logFileTimestamp == DateTime.MinValue)
            {
                logFileTimestamp = DateTime.Now;
            }

            const ImportedDataSourceInfo.Category type = ImportedDataSourceInfo.Category.ErrorLog;
            return new ImportedDataSourceInfo(sourceId, type, DateTime.Now, logFileTimestamp, filePath, fileHeader);
        }
    }
}
