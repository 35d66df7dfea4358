/*
 * Controls automatic trend export per source id: states as combinable flags, enabling by user or
 * software with an optional start time, forced export, disabling, and notices of sources added or
 * removed. It is also called back when a trend store hits its size limit, given the available
 * range and an action taking a DateTime.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.TrendSystem.Source;
using Common;
using Common.Data;
using Trend.Db.Dao;

namespace Visualization.App.Model.TrendSystem.Manager
{
    /// <summary>
    /// Values 1, 2, 4 and 8 combine, for example IsEnabled | IsEnabledByUser = 3, and HasFlag on
    /// one stays true when others are also set.
    /// </summary>
    [Flags]
    internal enum AutoExportStateFlags
    {
        None = 0,
        IsEnabled = 1,
        IsEnabledByUser = 1 << 1,
        IsEnabledBySoftware = 1 << 2,
        IsCurrentlyExporting = 1 << 3,
    }

    internal interface ITrendSizeLimitReachedCallback
    {
        void OnTrendDaoSizeLimitReached(string sourceId, TimeStampRange availableRange, IReadOnlyTrendDao instance, Action<DateTime> freeSpaceAction);
    }

    internal interface IAutoTrendExportManager : ITrendSizeLimitReachedCallback
    {
        event EventHandler<AutoExportStateChangedEventArgs> OnAutoExportStateChanged;

        IReadOnlyList<AutoExportState> GetCurrentAutoExportStates();

        AutoExportState GetCurrentAutoExportState(string sourceId);

        bool EnableAutoExport(string sourceId, bool isTriggeredByUser, DateTime? exportStartTimestamp);

        Task<bool> ForceExportAsync(string sourceId);

        bool DisableAutoExport(string sourceId);

        void OnSourceAdded(LiveDataSourceInfo liveInfo, ITrendDataSource dataSource);

        void OnSourceRemove(string sourceId);
    }
}
