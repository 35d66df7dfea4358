/*
 * Writes a list of error log entries to a semicolon-separated CSV file with a checksum, away from
 * the caller's thread. ExportAsync starts Export on a long-running task. Export opens the
 * checksumming exporter, writes the file header marked as error log type version 1, then a fixed
 * column header, then one row per entry. Progress goes out through OnProgressChanged from 0,
 * through per-row percentages, to 100, and every event is raised on the export task's thread.
 * Failures come back as an ExportResult instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Checksum;
using Visualization.App.Model.Common.ImportExport.Csv;

namespace Visualization.App.Model.Diagnosis.Errors.IO
{
    internal class ErrorLogCsvExporter
    {
        /// <summary>
        /// Options for one export: the target file path and how the checksum is written, appended
        /// by default.
        /// </summary>
        public class ExportSettings
        {
            public string Path { get; set; }
            public ChecksummingCsvExporter.ChecksumMode ChecksumMode { get; set; }
                = ChecksummingCsvExporter.ChecksumMode.Append;
        }

        #region Private Static Members

        /// <summary>
        /// Stored in the file header as the file type version, so readers can tell which row layout
        /// the file uses.
        /// </summary>
        private const int FILE_VERSION = 1;
        private static readonly Encoding ENCODING = Encoding.GetEncoding("ISO-8859-1");

        #endregion

        private readonly ILog _Logger = Logging.Logger.Default();

        /// <summary>
        /// A single six-slot array that ExportAllValues refills for every row. Its slots line up
        /// with the columns named in ExportDataHeader.
        /// </summary>
        private string[] _RowBuffer;

        #region Public Events

        public event EventHandler<ProgressChangedEventArgs> OnProgressChanged;

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns at once. The task ends with the result of Export and does not fault from export
        /// errors, because Export catches them. The task ignores cancellation.
        /// </summary>
        public Task<ExportResult> ExportAsync(
            ExportSettings settings,
            IReadOnlyList<ErrorEntry> entries,
            FileHeader metaData,
            bool overrideIfExists = true)
        {
            return Task.Factory.StartNew(() => Export(settings, entries, metaData, overrideIfExists),
                CancellationToken.None,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);
        }

        #endregion

        #region Private Methods

        private ExportResult Export(
            ExportSettings settings,
            IReadOnlyList<ErrorEntry> entries,
            FileHeader metaData,
            bool overrideIfExists)
        {
            // Set zero percent to initialize progress bar.
            OnProgressChanged?.Invoke(this, new ProgressChangedEventArgs(0.0d));

            try
            {
                // overrideIfExists is passed straight to the exporter, and the checksum mode from
                // the settings is set before any line is written. The using block closes the
                // exporter before the success progress event fires.
                using (ChecksummingCsvExporter exporter = new ChecksummingCsvExporter(settings.Path, ENCODING,
                    Separator.Semicolon, overrideIfExists)
                {
                    ChecksummingMode = settings.ChecksumMode
                })
                {
                    _Logger.Info("Export: " + settings.Path);

                    // Copies the caller's header and then forces type and version, so any values
                    // the caller set for these two are replaced.
                    var completeMetaData = FileHeader.CreateBuilder(metaData)
                        .SetFileType(FileType.ErrorLog)
                        .SetFileTypeVersion(FILE_VERSION)
                        .Build();

                    CsvHeaderUtil.SerializeCsvHeader(exporter, completeMetaData);
                    ExportDataHeader(exporter);
                    ExportAllValues(exporter, entries);
                }
            }
            catch (Exception e)
            {
                // Errors are returned as a result, not thrown. No completion progress is raised
                // for a failed export.
                return ExportResult.FromException(e);
            }

            OnProgressChanged?.Invoke(this, new ProgressChangedEventArgs(100.0d));
            return ExportResult.FromSuccess();
        }

        private static void ExportDataHeader(ICsvFileExporter exporter)
        {
            exporter.Write("Timestamp",
                           "Code",
                           "Type",
                           "State",
                           "Scope",
                           "Message");
        }

        private void ExportAllValues(ICsvFileExporter exporter, IReadOnlyList<ErrorEntry> entries)
        {
            _RowBuffer = new string[6];
            int written = 0;

            foreach (var entry in entries)
            {
                // The invariant culture keeps a fixed day.month.year, 24-hour layout whatever the
                // machine locale.
                _RowBuffer[0] = entry.Timestamp.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                // D3 pads the code to at least three digits: 7 becomes "007", while 1234 stays
                // "1234".
                _RowBuffer[1] = entry.Code.ToString("D3", CultureInfo.InvariantCulture);
                _RowBuffer[2] = ImportExportDefinitions.ToString(entry.Type);
                _RowBuffer[3] = ImportExportDefinitions.ToString(entry.State);
                _RowBuffer[4] = ImportExportDefinitions.ToString(entry.Scope);
                // A null message is written as an empty cell.
                _RowBuffer[5] = entry.Message ?? string.Empty;

                exporter.Write(_RowBuffer);
                written++;
                // Percentage of entries written so far. With 4 entries this gives 25, 50, 75 and
                // 100. For an empty list the loop never runs, so only the final 100 from Export is
                // raised.
                OnProgressChanged?.Invoke(this, new ProgressChangedEventArgs(100.0d * written / entries.Count));
            }
        }

        #endregion
    }
}
