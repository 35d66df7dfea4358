using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Communication.Common.Data.Configuration;
using log4net;
using Logging;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Checksum;
using Visualization.App.Model.Common.ImportExport.Csv;

namespace Visualization.App.Model.SystemConfiguration.IO.Shared
{
    /// <summary>
    /// Exporter for <see cref="ISystemConfiguration"/>s
    /// </summary>
    /// <typeparam name="T">The specific implementation of the <see cref="ISystemConfiguration"/> interface</typeparam>
    internal abstract class AbstractSystemConfigurationCsvExporter<T>
        where T : ISystemConfiguration
    {
        /// <summary>
        /// The encoding to use to exporter the file
        /// </summary>
        private const string ENCODING = "ISO-8859-1";

        /// <summary>
        /// The minimum percentage change to trigger a <see cref="OnProgressChanged"/> event
        /// </summary>
        private const double MIN_PROGRESS_CHANGE = 1;

        /// <summary>
        /// Flag that indicates the last progress that was sent via the OnProgressChanged event
        /// </summary>
        private double _LastProgress;


        /// <summary>
        /// Gets the file version to be written as the first line of the file
        /// </summary>
        /// <returns>Returns the file version to be written as the first line of the file</returns>
        protected abstract int GetFileFormatVersion();

        /// <summary>
        /// Method that writes the <paramref name="configuration"/>s content to the <paramref name="exporter"/>
        /// </summary>
        /// <param name="exporter">The <see cref="ICsvFileExporter"/> to use for writing</param>
        /// <param name="configuration">The <see cref="ISystemConfiguration"/> to be written to the stream</param>
        /// <returns>Returns the <see cref="ExportResult"/> with the status of the export process</returns>
        protected abstract ExportResult WriteConfiguration(ICsvFileExporter exporter, T configuration);


        /// <summary>
        /// Occurs when the export progress changed
        /// </summary>
        public event EventHandler<ProgressChangedEventArgs> OnProgressChanged;


        /// <summary>
        /// Asynchronously exports the <paramref name="configurationFile"/> to the desired target
        /// </summary>
        /// <param name="filePath">The path of the file where to export the configuration to</param>
        /// <param name="configurationFile">The <see cref="ISystemConfiguration"/></param>
        /// <param name="headerInfo">The <see cref="FileHeader"/> to use for the exported file</param>
        /// <param name="overrideIfExists">Flag indicating whether or not to override a file if it exists at the target destination</param>
        /// <param name="cancellationToken">A <see cref="CancellationToken"/> that allows users to cancel the operation</param>
        /// <returns>Returns a <see cref="Task{TResult}"/> that indicates the status of the export process</returns>
        public Task<ExportResult> ExportAsync(string filePath, T configurationFile, FileHeader headerInfo, bool overrideIfExists, CancellationToken cancellationToken)
        {
            // Runs the blocking file export on a separate long-running thread. If the token is
            // already cancelled, the task is cancelled before Export starts.
            return Task.Factory.StartNew(
                () => { return Export(filePath, configurationFile, headerInfo, overrideIfExists, cancellationToken); }, cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// Exports the <paramref name="configurationFile"/> to the desired target
        /// </summary>
        /// <param name="filePath">The path of the file where to export the configuration to</param>
        /// <param name="configurationFile">The <see cref="ISystemConfiguration"/></param>
        /// <param name="headerInfo">The <see cref="FileHeader"/> to use for the exported file</param>
        /// <param name="overrideIfExists">Flag indicating whether or not to override a file if it exists at the target destination</param>
        /// <param name="cancellationToken">A <see cref="CancellationToken"/> that allows users to cancel the operation</param>
        /// <returns>Returns the <see cref="ExportResult"/> that indicates the status of the export process</returns>
        public ExportResult Export(string filePath, T configurationFile, FileHeader headerInfo, bool overrideIfExists, CancellationToken cancellationToken)
        {
            // Every failure, including cancellation, comes back as an ExportResult and is not
            // thrown.
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    // A blank path is reported as DirectoryNotFoundException, which the catch
                    // below turns into a result.
                    throw new DirectoryNotFoundException("Passed an empty file path as target!");
                }

                if (configurationFile == null)
                {
                    return ExportResult.FromError(ExportResultCode.NothingToExport, new ArgumentNullException(nameof(configurationFile)));
                }

                CreateDirectoryIfNotExists(filePath);
                cancellationToken.ThrowIfCancellationRequested();

                // ISO-8859-1 is one byte per character, so characters outside Latin-1 cannot be
                // kept as they are.
                Encoding encoding = Encoding.GetEncoding(ENCODING);
                ChecksummingCsvExporter exporter = new ChecksummingCsvExporter(filePath, encoding, Separator.Semicolon, overrideIfExists);
                try
                {
                    return ExportInternal(exporter, configurationFile, headerInfo, cancellationToken);
                }
                finally
                {
                    // Disposing the exporter after the configuration is written releases the file.
                    exporter?.Dispose();
                }
            }
            catch (Exception e)
            {
                return ExportResult.FromException(e);
            }
        }

        /// <summary>
        /// Exports the <paramref name="configurationFile"/> to the desired target
        /// </summary>
        /// <param name="exporter">The <see cref="ICsvFileExporter"/> to use for exporting</param>
        /// <param name="configurationFile">The <see cref="ISystemConfiguration"/></param>
        /// <param name="headerInfo">The <see cref="FileHeader"/> to use for the exported file</param>
        /// /// <param name="cancellationToken">A <see cref="CancellationToken"/> that allows users to cancel the operation</param>
        /// <returns>Returns the <see cref="ExportResult"/> that indicates the status of the export process</returns>
        internal ExportResult Export(ICsvFileExporter exporter, T configurationFile, FileHeader headerInfo, CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (configurationFile == null)
                {
                    return ExportResult.FromError(ExportResultCode.NothingToExport, new ArgumentNullException(nameof(configurationFile)));
                }

                return ExportInternal(exporter, configurationFile, headerInfo, cancellationToken);
            }
            catch (Exception e)
            {
                return ExportResult.FromException(e);
            }
        }

        /// <summary>
        /// Exports the <paramref name="configurationFile"/> to the desired target
        /// </summary>
        /// <param name="exporter">The <see cref="ICsvFileExporter"/> to use for exporting</param>
        /// <param name="configurationFile">The <see cref="ISystemConfiguration"/></param>
        /// <param name="headerInfo">The <see cref="FileHeader"/> to use for the exported file</param>
        /// /// <param name="cancellationToken">A <see cref="CancellationToken"/> that allows users to cancel the operation</param>
        /// <returns>Returns the <see cref="ExportResult"/> that indicates the status of the export process</returns>
        private ExportResult ExportInternal(ICsvFileExporter exporter, T configurationFile, FileHeader headerInfo, CancellationToken cancellationToken)
        {
            // A null header is replaced by an empty built header, so the file always starts with a
            // header.
            if (headerInfo == null)
            {
                Logger.Warn("Passed null file header. Writing empty header info.");
                headerInfo = FileHeader.CreateBuilder().Build();
            }

            // The header must be written before the configuration body.
            WriteFileHeader(exporter, headerInfo);
            cancellationToken.ThrowIfCancellationRequested();

            return WriteConfiguration(exporter, configurationFile);
        }

        /// <summary>
        /// Writes the <paramref name="headerInfo"/> to the <paramref name="exporter"/>
        /// </summary>
        /// <param name="exporter">The <see cref="ICsvFileExporter"/> to write to</param>
        /// <param name="headerInfo">The <see cref="FileHeader"/> to use</param>
        private void WriteFileHeader(ICsvFileExporter exporter, FileHeader headerInfo)
        {
            // The format version from the subclass always overrides any version set in the header
            // passed in.
            FileHeader actualHeader = FileHeader.CreateBuilder(headerInfo)
                                                .SetFileTypeVersion(GetFileFormatVersion())
                                                .Build();

            CsvHeaderUtil.SerializeCsvHeader(exporter, actualHeader);
        }

        /// <summary>
        /// Path.GetFullPath makes a relative path resolve against the current directory before the
        /// parent folder is taken.
        /// </summary>
        private void CreateDirectoryIfNotExists(string filePath)
        {
            string path = Path.GetDirectoryName(Path.GetFullPath(filePath));
            if (Directory.Exists(path))
            {
                return;
            }

            // If creating the folder with permissions fails, it is created again with default
            // permissions. Any exception from that second try goes to Export's catch.
            if (!DirectoryUtil.TryCreateDirectoryWithPermissions(path, out _))
            {
                Logger.Error($"Failed to create missing directories '{path}'");
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// Raises the <see cref="OnProgressChanged"/> event
        /// </summary>
        /// <param name="percent">The progress that was made.</param>
        protected void UpdateProgress(double percent)
        {
            /* Limit the percentage range*/
            if (percent < 0d)
            {
                percent = 0d;
            }
            else if (percent > 100d)
            {
                percent = 100d;
            }

            /* Only update if the progress changed enough */
            if (Math.Abs(percent - _LastProgress) >= MIN_PROGRESS_CHANGE)
            {
                ProgressChangedEventArgs eventArgs = new ProgressChangedEventArgs(percent);
                OnProgressChanged?.Invoke(this, eventArgs);
                _LastProgress = percent;
            }
        }

        /// <summary>
        /// The logger to use for this class.
        /// </summary>
        protected readonly ILog Logger;


        /// <summary>
        /// Initializes a new instance of the <see cref="AbstractSystemConfigurationCsvExporter{T}"/> class.
        /// </summary>
        protected AbstractSystemConfigurationCsvExporter()
        {
            Logger = Logging.Logger.Default();
        }
    }
}
