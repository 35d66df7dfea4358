using System;

namespace Visualization.App.Model.Common.DataSources.Info
{
    /// <summary>
    /// Identifies one data source (a live connection or an imported file) by its id and type.
    /// </summary>
    internal abstract class AbstractDataSourceInfo
    {
        protected AbstractDataSourceInfo(string sourceId, global::Common.DataSourceType sourceType)
        {
            SourceId = sourceId ?? throw new ArgumentNullException(nameof(sourceId));
            SourceType = sourceType;
        }

        public string SourceId { get; }

        public global::Common.DataSourceType SourceType { get; }

        public override string ToString() => $"{SourceType} {SourceId}";
    }
}
