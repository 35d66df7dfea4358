/*
 * Every data source exposes the info that identifies it. Live sources narrow that info to the live
 * kind, and imported sources add the category of their file.
 */
using Visualization.App.Model.Common.DataSources.Info;

namespace Visualization.App.Model.Common.DataSources
{
    internal interface IDataSource
    {
        AbstractDataSourceInfo DataSourceInfo { get; }
    }

    internal interface ILiveDataSource : IDataSource
    {
        new LiveDataSourceInfo DataSourceInfo { get; }
    }

    internal interface IImportedDataSource : IDataSource
    {
        ImportedDataSourceInfo.Category DataSourceCategory { get; }
    }
}
