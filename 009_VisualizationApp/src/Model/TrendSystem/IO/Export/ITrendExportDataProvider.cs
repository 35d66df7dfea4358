/*
 * Feeds a trend export: an id, the trend lines and read-only access to recorded data.
 */
using System.Collections.Generic;
using Visualization.App.Model.Common.DataSources.Info;
using Trend.Db.Dao;

namespace Visualization.App.Model.TrendSystem.IO.Export
{
    internal interface ITrendExportDataProvider
    {
        string Id { get; }

        IReadOnlyList<ITrendLine> GetTrendLines();

        IReadOnlyTrendDao GetRecordingDao();
    }
}
