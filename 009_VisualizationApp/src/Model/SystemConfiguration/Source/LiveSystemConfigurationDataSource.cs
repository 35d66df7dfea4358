/*
 * Serves the system configuration of a connected boiler by requesting it over a connection. That
 * connection is resolved once, at construction, from the connections manager registered in the
 * SimpleIoc container. Each call to GetSystemConfigurationAsync sends a fresh request, so results
 * reflect the device at call time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Communication.Common.Api.Requests.System;
using Communication.Common.Data.Configuration;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using Logging;
using Visualization.App.Model.Common.DataSources.Info;

namespace Visualization.App.Model.SystemConfiguration.Source
{
    internal class LiveSystemConfigurationDataSource : ISystemConfigurationDataSource, Common.DataSources.ILiveDataSource, IDisposable
    {
        private bool _IsDisposed;
        private IBoilerConnection _Connection;

        public LiveSystemConfigurationDataSource(LiveDataSourceInfo dataSourceInfo)
        {
            DataSourceInfo = dataSourceInfo ?? throw new ArgumentNullException(nameof(dataSourceInfo));

            IBoilerConnectionsManager connectionManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            _Connection = connectionManager.GetConnection(dataSourceInfo.SourceId);
            // A missing connection for the source ID fails construction with KeyNotFoundException
            // rather than producing a source that cannot answer.
            if (_Connection == null)
            {
                throw new KeyNotFoundException("Could not resolve connection for provided ID!");
            }
        }

        AbstractDataSourceInfo Common.DataSources.IDataSource.DataSourceInfo => DataSourceInfo;

        public LiveDataSourceInfo DataSourceInfo { get; }

        public async Task<ISystemConfiguration> GetSystemConfigurationAsync(CancellationToken cancellationToken)
        {
            GetSystemConfigurationRequest request = new GetSystemConfigurationRequest(cancellationToken);
            GetSystemConfigurationResponse response = await _Connection.GetSystemConfigurationAsync(request).ConfigureAwait(false);
            if (response.WasSuccessful)
            {
                return response.SystemConfiguration;
            }

            // Failures are logged with the response status code and reported to the caller as a
            // null result, not as an exception.
            Logger.Default().Error($"[{nameof(GetSystemConfigurationAsync)}] Failed to load configuration. Code={response.StatusCode}");
            return null;
        }

        public void Dispose()
        {
            if (_IsDisposed)
            {
                return;
            }

            // Repeated Dispose calls return early; disposal only drops the stored connection
            // reference and calls nothing on the connection.
            _IsDisposed = true;
            _Connection = null;
        }
    }
}
