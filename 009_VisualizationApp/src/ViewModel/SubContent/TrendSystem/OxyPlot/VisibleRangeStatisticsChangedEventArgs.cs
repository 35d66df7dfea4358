using System;
using System.Collections.Immutable;

namespace Visualization.App.ViewModel.SubContent.TrendSystem.OxyPlot
{
    /// <summary>
    /// Contains the calculated averages for each visible trend line.
    /// </summary>
    internal sealed class VisibleRangeStatisticsChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Keyed by trend line identifier; null means no average could be computed for that range.
        /// </summary>
        public ImmutableDictionary<string, double?> VisibleAverage { get; }

        public VisibleRangeStatisticsChangedEventArgs(ImmutableDictionary<string, double?> visibleAverage)
        {
            VisibleAverage = visibleAverage;
        }
    }
}
