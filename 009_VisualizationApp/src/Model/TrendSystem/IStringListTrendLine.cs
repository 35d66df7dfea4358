/*
 * Trend line whose integer values stand for strings, turned back into text by ResolveValue.
 */
using Visualization.App.Model.Plugins.OpcServer;
using Visualization.App.Model.Common.DataSources.Info;
using Common;
using Common.Data;

namespace Visualization.App.Model.TrendSystem
{
    internal interface IStringListTrendLine : ITrendLine
    {
        string ResolveValue(int key);
    }
}
