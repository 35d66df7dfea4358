/*
 * Declares the import manager behind the data source manager. It imports a file, lists the
 * imported sources by id, and closes one by id, forced or not.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Manager;

namespace Visualization.App.Model.Common.ImportExport.Manager
{
    internal interface IDataSourceImportManager
    {
        Task<ImportResult> ImportFileAsync(string filePath, EventHandler<ProgressChangedEventArgs> progressEventHandler, CancellationToken cancellationToken);

        IReadOnlyDictionary<string, IImportedDataSource> AvailableDataSources { get; }

        Task<CloseResult> CloseFileAsync(string sourceId, bool doForce);
    }
}
