using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Communication.Common.Data.Configuration;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Csv;
using Visualization.App.Model.Common.ImportExport.Checksum;

namespace Visualization.App.Model.SystemConfiguration.IO.Shared
{
    /// <summary>
    /// Abstract base class for a CSV <see cref="ISystemConfiguration"/> importer.
    /// </summary>
    internal abstract class AbstractSystemConfigurationCsvImporter
    {
        private long _ProcessedLines;
        private long _TotalRows;


        protected readonly log4net.ILog Logger = Logging.Logger.Default();


        /// <summary>
        /// Processes the given file content with concrete importers.
        /// </summary>
        /// <param name="csvFileImporter">The importer to use.</param>
        /// <param name="processingCulture">The culture used for parsing values.</param>
        /// <param name="parsedFileHeader">The already parsed file header.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The parse result.</returns>
        protected abstract (ImportResultCode Code, ISystemConfiguration ImportedConfiguration) ParseFileContent(ICsvFileImporter csvFileImporter, CultureInfo processingCulture, FileHeader parsedFileHeader, CancellationToken cancellationToken);

        /// <summary>
        /// Imports the given file asynchronously. Any exceptions thrown inside of the task will be converted to a failed import result.
        /// </summary>
        /// <param name="filePath">The path to the file to import.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The import result.</returns>
        public Task<(ImportResult Result, ISystemConfiguration Value)> ImportAsync(string filePath, CancellationToken cancellationToken)
        {
            // LongRunning asks the default scheduler for a dedicated thread, so a large file read
            // synchronously does not hold a pool thread. If the token is already cancelled, the
            // task is cancelled before Import runs, and awaiting it throws instead of returning a
            // failed result.
            return Task.Factory.StartNew(() =>
            {
                return Import(filePath, cancellationToken);
            }, cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// Imports the given files synchronously. Any exceptions that are thrown will be converted into a failed import result.
        /// </summary>
        /// <param name="filePath">The path to the file to import.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The import result.</returns>
        public (ImportResult Result, ISystemConfiguration Value) Import(string filePath, CancellationToken cancellationToken)
        {
            // Every failure below, including argument, missing-file and cancellation exceptions,
            // ends in the catch and becomes a failed ImportResult with a null configuration.
            // Callers therefore never see an exception from this method.
            try
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    throw new ArgumentException("Invalid file path specified!", nameof(filePath));
                }

                Logger.Info($"[{nameof(AbstractSystemConfigurationCsvImporter)}.{nameof(Import)}]");

                if (!File.Exists(filePath))
                {
                    throw new FileNotFoundException("File to import not found", filePath);
                }

                cancellationToken.ThrowIfCancellationRequested();

                // The importer computes the checksum while lines are read. Its ChecksumState is
                // only meaningful after ParseFileContent has consumed the file, and it is disposed
                // when this method leaves.
                using var importer = new ChecksummingCsvImporter(filePath, Separator.Semicolon);

                // Determine used decimal separator
                var processingCulture = importer.DecimalSeparator == DecimalSeparator.Comma ? new CultureInfo("de-DE") : new CultureInfo("en-US");
                Logger.Debug($"[{nameof(AbstractSystemConfigurationCsvImporter)}.{nameof(Import)}] Processing culture set to {processingCulture.Name}");
                // The separator detected in the file is forced onto the chosen culture. Number
                // parsing then follows the file even if the culture's defaults differ. For
                // example, a comma file parses "21,5" as 21.5 with de-DE.
                processingCulture.NumberFormat.NumberDecimalSeparator = ((char)importer.DecimalSeparator).ToString();

                // The counters are reset on each call, so one instance can import several files
                // one after another. Concurrent imports on the same instance would share these
                // fields.
                _ProcessedLines = 0;
                _TotalRows = importer.TotalLines;

                cancellationToken.ThrowIfCancellationRequested();

                // The header parser reports how many lines it consumed, so the progress count
                // stays aligned with the lines the subclass reads next.
                FileHeader fileHeader = CsvHeaderUtil.ParseCsvHeader(importer, out int parsedLines);
                OnLineParsed(parsedLines);

                var parseResult = ParseFileContent(importer, processingCulture, fileHeader, cancellationToken);

                var result = parseResult.Code;
                var resultInfoFile = parseResult.ImportedConfiguration;

                // This is assigned after the body is parsed, because the checksum covers the whole
                // file and is not complete before that.
                fileHeader.ChecksumState = importer.ChecksumState;

                // ReSharper disable once ConvertIfStatementToReturnStatement
                if (result != ImportResultCode.Success)
                {
                    // A non-success code from the subclass is reported as an error without data
                    // source info, and any configuration it returned is dropped.
                    return (ImportResult.FromError(result, null), null);
                }

                ImportedDataSourceInfo info = CreateDataSourceInfo(filePath, fileHeader);

                return (ImportResult.FromSuccess(info), resultInfoFile);
            }
            catch (Exception exception)
            {
                var error = ImportResult.FromException(exception);
                return (error, null);
            }
        }


        /// <summary>
        /// Creates the <see cref="ImportedDataSourceInfo"/> for the given import.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="fileHeader">The file header.</param>
        /// <returns>The data source info.</returns>
        private static ImportedDataSourceInfo CreateDataSourceInfo(string filePath, FileHeader fileHeader)
        {
            // A new random id is generated per import, so importing the same file twice yields two
            // distinct data sources.
            var id = Guid.NewGuid().ToString();

            var creationTime = DateTime.MinValue;

            if (creationTime == DateTime.MinValue)
            {
                try
                {
                    // The file's last write time stands in for the creation time. Any I/O or
                    // permission error is swallowed so that metadata never fails an import.
                    creationTime = File.GetLastWriteTime(filePath);
                }
                catch (Exception)
                {
                    // Ignored
                }
            }

            if (creationTime == DateTime.MinValue)
            {
                // If no timestamp could be obtained, the current time is used so the info always
                // carries a usable date.
                creationTime = DateTime.Now;
            }

            // Files are treated as IBN unless the header explicitly says CFG. This includes a null
            // header.
            ImportedDataSourceInfo.Category category = ImportedDataSourceInfo.Category.ConfigurationIbn;

            if (fileHeader != null && fileHeader.FileType == FileType.SystemConfigurationCfg)
            {
                category = ImportedDataSourceInfo.Category.ConfigurationCfg;
            }

            return new ImportedDataSourceInfo(id, category, DateTime.Now, creationTime,
                                              filePath, fileHeader);
        }


        #region Progress Indicator

        /// <summary>
        /// Event occured when the progress has changed.
        /// </summary>
        public event EventHandler<ProgressChangedEventArgs> OnProgressChanged;

        /// <summary>
        /// Called when the importer has parsed one line.
        /// </summary>
        protected void OnLineParsed(int parsedLines = 1)
        {
            _ProcessedLines += parsedLines;

            // Progress is the share of consumed lines in the total line count. For example, 50 of
            // 200 lines gives 25.0.
            var relativeProgressInPercent = ((double)_ProcessedLines / _TotalRows) * 100.0;
            // The value is clamped to 0..100 because the parsed line count can exceed the
            // importer's line total.
            if (relativeProgressInPercent < 0.0)
            {
                relativeProgressInPercent = 0.0;
            }
            if (relativeProgressInPercent > 100.0)
            {
                relativeProgressInPercent = 100.0;
            }

            OnProgressChanged?.Invoke(this, new ProgressChangedEventArgs(relativeProgressInPercent));
        }

        #endregion
    }
}
