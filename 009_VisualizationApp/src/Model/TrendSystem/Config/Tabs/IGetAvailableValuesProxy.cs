/*
 * Lookup of source ids by type and of trend lines per source, filtered by TrendLineFilter, or
 * singly by source and value id.
 */
using System.Collections.Generic;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.TrendSystem.Source;
using Common;

namespace Visualization.App.Model.TrendSystem.Config.Tabs
{
    internal interface IGetAvailableValuesProxy
    {
        IReadOnlyList<string> GetAvailableSourceIds(DataSourceType forType);

        IReadOnlyList<ITrendLine> GetTrendlinesForSource(string constantSourceId, TrendLineFilter mode);
        ITrendLine GetTrendline(string sourceId, string valueId);
    }
}
