using System;

namespace Visualization.App.Model.Common.DataSources.Info
{
    /// <summary>
    /// A live connection to a controller, identified by its connection id.
    /// </summary>
    internal sealed class LiveDataSourceInfo : AbstractDataSourceInfo
    {
        public LiveDataSourceInfo(string connectionId, DateTime connectedTimestamp)
            : base(connectionId, global::Common.DataSourceType.ConnectedBoiler)
        {
            ConnectedTimestamp = connectedTimestamp;
        }

        public DateTime ConnectedTimestamp { get; }
    }
}
