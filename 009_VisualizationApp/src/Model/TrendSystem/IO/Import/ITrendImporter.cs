/*
 * Imports trend data from a LiteDbConnectionString with cancellation, reporting progress through
 * OnProgressChanged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Visualization.App.Model.Common.ImportExport;
using Common.Util;

namespace Visualization.App.Model.TrendSystem.IO.Import
{
    internal interface ITrendImporter
    {
        event System.EventHandler<ProgressChangedEventArgs> OnProgressChanged;
        Task<TrendImportResult> ImportAsync(LiteDbConnectionString importDbConnectionString, CancellationToken cancellationToken);
    }
}
