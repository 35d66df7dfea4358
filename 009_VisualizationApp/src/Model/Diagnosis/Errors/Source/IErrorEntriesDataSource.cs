/*
 * Declares an error log data source that hands out its current entries on request and raises an
 * event for each newly received entry.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Visualization.App.Model.Common.DataSources;

namespace Visualization.App.Model.Diagnosis.Errors.Source
{
    internal interface IErrorEntriesDataSource : IDataSource
    {
        event EventHandler<ErrorEntryEventArgs> OnNewErrorEntryReceived;

        Task<IReadOnlyList<ErrorEntry>> GetErrorLogEntriesAsync(CancellationToken cancellationToken);
    }
}
