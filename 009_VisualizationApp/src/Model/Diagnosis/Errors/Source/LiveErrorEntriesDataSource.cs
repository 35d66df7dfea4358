/*
 * Adapts a live boiler connection into an error entry data source. A fetch sends a request through
 * the connection and wraps each returned log in an ErrorEntry tagged with the connection's cache
 * key. Entries pushed by the connection are wrapped the same way and re-raised as
 * OnNewErrorEntryReceived. The connection subscription made in the constructor lasts until
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common.Data;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Client;
using Communication.Connection;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.Exceptions;

namespace Visualization.App.Model.Diagnosis.Errors.Source
{
    internal class LiveErrorEntriesDataSource : IErrorEntriesDataSource, ILiveDataSource, IDisposable
    {
        private readonly LiveDataSourceInfo _DataSourceInfo;
        private readonly IBoilerConnection _BoilerConnection;

        public LiveErrorEntriesDataSource(LiveDataSourceInfo sourceInfo, IBoilerConnection connection)
        {
            _BoilerConnection = connection ?? throw new ArgumentNullException(nameof(connection), "A live error entries data source needs a valid connection!");
            _DataSourceInfo = sourceInfo ?? throw new ArgumentNullException(nameof(sourceInfo), "Did not pass a data source info!");

            // This subscription keeps the source attached to the connection until Dispose removes
            // it, so a source dropped without being disposed still receives pushed logs.
            _BoilerConnection.OnErrorLogReceived += ConnectionOnErrorLogReceived;
        }

        #region IErrorEntriesDataSource
        
        public event EventHandler<ErrorEntryEventArgs> OnNewErrorEntryReceived;

        public AbstractDataSourceInfo DataSourceInfo => _DataSourceInfo;

        public async Task<IReadOnlyList<ErrorEntry>> GetErrorLogEntriesAsync(CancellationToken cancellationToken)
        {
            var request = new GetErrorLogsRequest(cancellationToken);
            var response = await _BoilerConnection.GetErrorLogsAsync(request).ConfigureAwait(false);

            if (response.WasSuccessful)
            {
                // The cache key is read after the response arrives and is shared by all entries of
                // this fetch.
                var cacheKey = _BoilerConnection.ConnectionInfo.CacheKey;
                return response.ErrorLogs.Select(x => new ErrorEntry(x, cacheKey)).ToList();
            }

            // A cancelled status or a cancelled token becomes OperationCanceledException, and any
            // other failure status surfaces as GenericResponseException carrying that status.
            if (response.StatusCode == ResponseState.StatusCode.Cancelled || cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException("Canceled fetching error log entries.", cancellationToken);
            }

            throw new GenericResponseException(response.StatusCode);
        }
        #endregion

        #region ILiveDataSource

        LiveDataSourceInfo ILiveDataSource.DataSourceInfo => _DataSourceInfo;

        #endregion
        
        #region IDisposable

        public void Dispose()
        {
            if (_BoilerConnection != null)
            {
                _BoilerConnection.OnErrorLogReceived -= ConnectionOnErrorLogReceived;
            }
        }
        
        #endregion

        /// <summary>
        /// No ErrorEntry is built when nobody is subscribed. The re-raised event keeps the
        /// connection as its sender rather than this source, while the args carry this source's ID.
        /// </summary>
        private void ConnectionOnErrorLogReceived(object sender, NewErrorLogEventArgs e)
        {
            if (e?.Entry == null || OnNewErrorEntryReceived == null)
            {
                return;
            }

            // Wrap this log entry in an analysis entity
            var entry = new ErrorEntry(e.Entry, e.CacheKey);

            // Create the event args with change info
            OnNewErrorEntryReceived?.Invoke(sender, new ErrorEntryEventArgs(entry, true, DataSourceInfo.SourceId));
        }
    }
}
