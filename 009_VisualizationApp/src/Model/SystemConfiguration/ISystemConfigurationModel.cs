/*
 * Contract for boiler system configurations drawn from several sources. A configuration is read by
 * source id, imported from a file into a new data source, or exported with a file header. Import
 * and export report progress through the given handler and take a cancellation token. Connections
 * can be locked, filtered by configuration and controller type, and sources closed.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Communication.Common.Data.Configuration;
using Communication.Connection;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.ImportExport;
using Common;

namespace Visualization.App.Model.SystemConfiguration
{
    internal interface ISystemConfigurationModel : IAbstractMultiSourceModel
    {
        Task<ISystemConfiguration> GetSystemConfigurationAsync(string sourceId, CancellationToken cancellationToken);

        void LockConnection(string connectionId, bool doLock);

        IEnumerable<IBoilerConnection> GetCompatibleConnection(ISystemConfiguration.ConfigurationType configType, BoilerControllerType? controllerType);

        Task<(ImportResult importResult, IImportedDataSource resultSource)> ImportConfigurationAsync(string filePath, System.EventHandler<ProgressChangedEventArgs> progressEventHandler, CancellationToken cancellationToken);

        Task<ExportResult> ExportConfigurationAsync(string filePath, ISystemConfiguration configuration, FileHeader fileHeader, System.EventHandler<ProgressChangedEventArgs> progressEventHandler, CancellationToken cancellationToken);

        bool CloseDataSource(string sourceId);
    }
}
