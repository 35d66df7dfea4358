/*
 * Describes an imported file as a data source whose base type is always Imported. It carries the
 * file's category, import and creation timestamps, path, and an optional header.
 */
using System;
using System.IO;
using Visualization.App.Model.Common.ImportExport;

namespace Visualization.App.Model.Common.DataSources.Info
{
    /// <summary>
    /// A file imported into the application, with the kind of data it holds.
    /// </summary>
    internal sealed class ImportedDataSourceInfo : AbstractDataSourceInfo
    {
        public enum Category
        {
            TrendRecording,
            ConfigurationIbn,
            ConfigurationCfg,
            ErrorLog
        }

        public ImportedDataSourceInfo(string sourceId, Category category, DateTime importTimestamp, DateTime creationTimestamp, string filePath, FileHeader fileHeader = null)
            : base(sourceId, global::Common.DataSourceType.Imported)
        {
            DataSourceCategory = category;
            ImportTimestamp = importTimestamp;
            CreationTimestamp = creationTimestamp;
            FilePath = filePath;
            // Stays null when the caller omits the header, because of the constructor's default.
            FileHeader = fileHeader;
        }

        public Category DataSourceCategory { get; }

        public DateTime ImportTimestamp { get; }

        public DateTime CreationTimestamp { get; }

        public string FilePath { get; }

        /// <summary>
        /// Computed from FilePath on each read. A null FilePath gives a null name, and the same
        /// holds for Directory.
        /// </summary>
        public string FileName => Path.GetFileName(FilePath);

        public string Directory => Path.GetDirectoryName(FilePath);

        public FileHeader FileHeader { get; }
    }
}
