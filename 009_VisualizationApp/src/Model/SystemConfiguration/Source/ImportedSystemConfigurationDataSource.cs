/*
 * Wraps a system configuration that has already been loaded from a file, so it can be served
 * through the same data source interface as live connections. The constructor validates both
 * arguments and derives the category from the configuration type. Every later request returns that
 * stored instance without further work.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Communication.Common.Data.Configuration;
using Visualization.App.Model.Common.DataSources.Info;

namespace Visualization.App.Model.SystemConfiguration.Source
{
    internal class ImportedSystemConfigurationDataSource : ISystemConfigurationDataSource, Common.DataSources.IImportedDataSource
    {
        private readonly ISystemConfiguration _ConfigurationFile;

        public ImportedSystemConfigurationDataSource(ImportedDataSourceInfo dataSourceInfo, ISystemConfiguration configurationFile)
        {
            DataSourceInfo = dataSourceInfo ?? throw new ArgumentNullException(nameof(dataSourceInfo));
            _ConfigurationFile = configurationFile ?? throw new ArgumentNullException(nameof(configurationFile));

            // Only the Ibn and Cfg types map to a category; any other type makes construction
            // throw NotSupportedException, so no instance exists for an unmapped type.
            DataSourceCategory = _ConfigurationFile.Type switch
            {
                ISystemConfiguration.ConfigurationType.Ibn => ImportedDataSourceInfo.Category.ConfigurationIbn,
                ISystemConfiguration.ConfigurationType.Cfg => ImportedDataSourceInfo.Category.ConfigurationCfg,
                _ => throw new NotSupportedException($"File type '{_ConfigurationFile.Type}' is not supported or not implemented yet.")
            };
        }

        AbstractDataSourceInfo Common.DataSources.IDataSource.DataSourceInfo => DataSourceInfo;

        public ImportedDataSourceInfo.Category DataSourceCategory { get; }

        public ImportedDataSourceInfo DataSourceInfo { get; }

        public Task<ISystemConfiguration> GetSystemConfigurationAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(_ConfigurationFile);
        }
    }
}
