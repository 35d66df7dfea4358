/*
 * Event payload that carries the info of the data source whose available values changed.
 */
using Visualization.App.Model.Common.DataSources.Info;

namespace Visualization.App.Model.TrendSystem.Source
{
    internal class AvailableValuesChangedEventArgs
    {
        public AbstractDataSourceInfo SourceInfo { get; }

        /// <summary>
        /// True only for a ConnectedBoiler source type; a null SourceInfo makes this throw.
        /// </summary>
        public bool IsConnection => SourceInfo.SourceType == global::Common.DataSourceType.ConnectedBoiler;

        public AvailableValuesChangedEventArgs(AbstractDataSourceInfo sourceInfo)
        {
            SourceInfo = sourceInfo;
        }
    }
}
