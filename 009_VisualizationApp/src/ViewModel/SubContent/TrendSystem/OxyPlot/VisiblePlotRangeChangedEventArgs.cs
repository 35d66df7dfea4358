using System;
using Common.Data;

namespace Visualization.App.ViewModel.SubContent.TrendSystem.OxyPlot
{
    /// <summary>
    /// Saves the visible plot range for the current trend line series selection.
    /// </summary>
    internal class VisiblePlotRangeChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The time range shown for the current selection of trend line series.
        /// </summary>
        public TimeStampRange VisiblePlotRange { get; }

        public VisiblePlotRangeChangedEventArgs(TimeStampRange visiblePlotRange)
        {
            VisiblePlotRange = visiblePlotRange;
        }
    }
}
