using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Common.Data;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Checksum;
using Visualization.App.Model.TrendSystem.Config.Tabs;

// ReSharper disable once CheckNamespace
namespace Visualization.App.Model.TrendSystem.IO.Export
{
    /// <summary>
    /// A storage class that hold all the settings for exporting data
    /// </summary>
    internal class ExportSettings
    {
        /// <summary>
        /// Export mode
        /// </summary>
        public enum ExportMode
        {
            /// <summary>
            /// Export the visible data from selected trendlines in a specific trend display/system
            /// </summary>
            SelectedTrendLines,

            /// <summary>
            /// Export all available data from the recording database
            /// </summary>
            AllAvailableData
        }

        /// <summary>
        /// This property determines if the export system should export data
        /// from the visible trend lines or from database recording file.
        /// (<see cref="ExportMode"/>)
        /// </summary>
        public ExportMode Mode { get; set; }

        /// <summary>
        /// The time range to be exported.
        /// Only used if <see cref="Mode"/> is <see cref="ExportMode.AllAvailableData"/>
        /// </summary>
        public TimeStampRange Range { get; set; } = TimeStampRange.NULL_RANGE;

        /// <summary>
        /// Interval used for data decimation when exporting
        /// </summary>
        public TimeSpan ExportInterval { get; set; } = TimeSpan.Zero;

        /// <summary>
        /// File path to output file. The key to the dictionary is the filetype (CSV or XLS).
        /// </summary>
        public Dictionary<string, string> FilePaths { get; set; }

        /// <summary>
        /// Dictionary with valueId as key and resolved source name as value
        /// that should be used instead of the source name when exporting
        /// to spreadsheet/csv
        /// </summary>
        public Dictionary<string, string> ResolvedSourceNames { get; set; }

        /// <summary>
        /// The culture info used used in import/export csv
        /// </summary>
        public CultureInfo CultureInfo
        {
            // Null unless assigned; nothing in this class provides a default culture for CSV
            // export.
            get;
            set;
        }

        /// <summary>
        /// File header options. Used for exporting to csv.
        /// </summary>
        public FileHeader FileHeaderInfo
        {
            // Null unless assigned; this class sets no default header options.
            get;
            set;
        }

        /// <summary>
        /// A checksum mode. When set, it also produes a .sha256 file
        /// along with the actual Csv
        /// </summary>
        public ChecksummingCsvExporter.ChecksumMode ChecksumMode
        {
            // Defaults to Append, so a new settings instance is created with a checksum mode
            // already set.
            get;
            set;
        } = ChecksummingCsvExporter.ChecksumMode.Append;
    }
}
