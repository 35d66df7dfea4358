/*
 * Declares the model for error logs across data sources. It fetches the entries of a source,
 * imports a log file as a new data source, exports entries with a file header and a checksum mode,
 * and closes a source by id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Checksum;

namespace Visualization.App.Model.Diagnosis.Errors
{
    internal interface IErrorLogsModel : IAbstractMultiSourceModel
    {
        /// <summary>
        /// A new error log entry of any live source.
        /// </summary>
        event EventHandler<ErrorEntryEventArgs> OnErrorLogReceived;

        Task<IReadOnlyList<ErrorEntry>> FetchErrorLogEntriesAsync(AbstractDataSourceInfo sourceInfo, CancellationToken cancellationToken);

        /// <summary>
        /// An import yields both its result and the data source made from the file. Progress goes
        /// to the handler, and the token cancels the import.
        /// </summary>
        Task<(ImportResult importResult, IImportedDataSource model)> ImportErrorLogsAsync(string filePath, EventHandler<ProgressChangedEventArgs> progressEventHandler, CancellationToken cancellationToken);

        Task<ExportResult> ExportErrorLogsAsync(string filePath, IReadOnlyList<ErrorEntry> errorEntries, FileHeader fileHeader, ChecksummingCsvExporter.ChecksumMode mode, EventHandler<ProgressChangedEventArgs> progressEventHandler);

        bool CloseDataSource(string sourceId);
    }
}
