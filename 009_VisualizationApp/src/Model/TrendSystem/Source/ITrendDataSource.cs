using System;
using System.Collections.Generic;
using Common.Data;
using Trend.Db.Dao;
using Trend.Db.Poco;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.TrendSystem.Statistics;

namespace Visualization.App.Model.TrendSystem.Source
{
    internal enum TrendLineFilter
    {
        /// <summary>All known trend lines.</summary>
        None,
        /// <summary>The lines that are recorded.</summary>
        Recording,
        OnlyVisible,
        OnlyVisibleBinary
    }

    /// <summary>
    /// A source of recorded trend values: a live connection that records or an imported file.
    /// </summary>
    internal interface ITrendDataSource : IDataSource, IDisposable
    {
        /// <summary>
        /// An id that stays the same for the same controller across connections.
        /// </summary>
        string ConstantSourceId { get; }

        event EventHandler<NewTrendDataEventArgs> OnNewTrendData;

        event EventHandler<AvailableValuesChangedEventArgs> OnAvailableValuesChanged;

        TimeStampRange AvailableDataRange { get; }

        TrendDataBlock GetData(DateTime start, DateTime end, IReadOnlyList<string> valueIds, bool includeBefore, bool includeAfter);

        IReadOnlyList<ITrendLine> GetTrendLines(TrendLineFilter mode);

        ITrendLine GetTrendline(string valueId);

        IEnumerable<TrendValueStatisticItem> GetStatisticsForAllData(IReadOnlyList<string> valueIds, in DateTime availableRangeEndTimestamp);

        IReadOnlyTrendDao GetDataAccessObject();
    }

    internal class NewTrendDataEventArgs : EventArgs
    {
        public NewTrendDataEventArgs(IReadOnlyList<TrendValuesEntry> valueUpdates, ITrendDataSource source)
        {
            ValueUpdates = valueUpdates;
            Source = source;
        }

        public IReadOnlyList<TrendValuesEntry> ValueUpdates { get; }

        public ITrendDataSource Source { get; }
    }
}
