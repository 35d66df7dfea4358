using System;
using Communication.Common.Caching;
using Visualization.App.Model.Common.DataSources.Info;

namespace Visualization.App.Model.Common.DataSources.Events
{
    internal class DataSourceAddedEventArgs : EventArgs
    {
        public DataSourceAddedEventArgs(AbstractDataSourceInfo sourceInfo)
        {
            SourceInfo = sourceInfo ?? throw new ArgumentNullException(nameof(sourceInfo));
        }

        public AbstractDataSourceInfo SourceInfo { get; }

        public bool IsConnection => SourceInfo.SourceType == global::Common.DataSourceType.ConnectedBoiler;
    }

    /// <summary>
    /// Asks the listeners whether a source may be removed; any listener may veto by setting
    /// <see cref="IsCanceled"/>.
    /// </summary>
    internal class DataSourceRemoveRequestedEventArgs : DataSourceAddedEventArgs
    {
        public DataSourceRemoveRequestedEventArgs(AbstractDataSourceInfo sourceInfo) : base(sourceInfo)
        {
        }

        public bool IsCanceled { get; set; }
    }

    internal class DataSourceRemoveEventArgs : DataSourceAddedEventArgs
    {
        public DataSourceRemoveEventArgs(AbstractDataSourceInfo sourceInfo, ConnectionCacheKey? cacheKey) : base(sourceInfo)
        {
            CacheKey = cacheKey;
        }

        /// <summary>
        /// The cache key of the removed connection; null for imported sources.
        /// </summary>
        public ConnectionCacheKey? CacheKey { get; }
    }

    internal class DataSourceManagerEventArgs : EventArgs
    {
        public DataSourceManagerEventArgs(AbstractDataSourceInfo dataSourceInfo)
        {
            DataSourceInfo = dataSourceInfo;
        }

        public AbstractDataSourceInfo DataSourceInfo { get; }
    }
}
