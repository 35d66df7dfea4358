/*
 * Bundles one data update for listeners: the total range of available data, the reduced lines that
 * changed, and overall statistics keyed by string. Receivers read line points through the
 * ISegmentedTrendLine interface.
 */
using System.Collections.Generic;
using Common.Data;
using Visualization.App.Model.TrendSystem.Service.Data;
using Visualization.App.Model.TrendSystem.Statistics;

namespace Visualization.App.Model.TrendSystem.Service.Callbacks
{
    /// <summary>
    /// Unlike the other event data classes here, this one does not derive from EventArgs. The
    /// constructor stores the given references; it copies nothing.
    /// </summary>
    internal class TrendDataEventArgs
    {
        /// <summary>Data event args</summary>
        /// <param name="totalRange">The time stamp range of the total available data set.</param>
        /// <param name="updates">List of trend data updates per requested value id</param>
        /// <param name="overallStatistics">
        /// The overall statistics of all <see cref="TrendLineValue"/>s belonging to a trend group.
        /// </param>
        internal TrendDataEventArgs(TimeStampRange totalRange, IReadOnlyList<ISegmentedTrendLine> updates, IReadOnlyDictionary<string, TrendValueStatistics> overallStatistics)
        {
            TrendLineUpdates = updates;
            TotalDataRange = totalRange;
            OverallStatistics = overallStatistics;
        }

		/// <summary>The time stamp range of the total available data set.</summary>
		public TimeStampRange TotalDataRange { get; }

        /// <summary>
        /// The overall statistics of all <see cref="TrendLineValue"/>s belonging to a trend group.
        /// </summary>
        public IReadOnlyDictionary<string, TrendValueStatistics> OverallStatistics { get; }

        /// <summary>
        /// List Of trend data updates per requested value id
        /// </summary>
        public IReadOnlyList<ISegmentedTrendLine> TrendLineUpdates { get; }
    } // End class.
} // End namespace.
