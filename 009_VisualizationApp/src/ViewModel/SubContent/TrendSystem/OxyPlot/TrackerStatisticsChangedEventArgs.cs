using System;
using System.Collections.Generic;
using Visualization.App.Model.TrendSystem.Service.Data;

namespace Visualization.App.ViewModel.SubContent.TrendSystem.OxyPlot
{
    /// <summary>
    /// Stores the values for the differences between the current tracker line position and the start position.
    /// </summary>
    internal class TrackerStatisticsChangedEventArgs : EventArgs
    {
        #region Read-Only Properties

        /// <summary>
        /// False means no tracker statistics are available, and Statistics is then typically left
        /// null.
        /// </summary>
        public bool TrackerStatisticsAvailable { get; }
        /// <summary>
        /// Keyed by trend line identifier; may be null, since the constructor defaults it to null.
        /// </summary>
        public IDictionary<string, TrendLineValue> Statistics { get; }

        #endregion Read-Only Properties

        public TrackerStatisticsChangedEventArgs(bool trackerStatisticsAvailable,
                                                 IDictionary<string, TrendLineValue> statistics = null)
        {
            TrackerStatisticsAvailable = trackerStatisticsAvailable;
            Statistics = statistics;
        }
    }
}
