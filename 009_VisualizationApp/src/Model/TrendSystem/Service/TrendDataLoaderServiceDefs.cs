/*
 * Collects the fixed tuning values of the trend loader: the grace time and range limits for
 * loading, the extra margin added around a view window, when to re-plan loading early, when
 * partial results are published, and how many points a reduced line holds. The TimeSpan values are
 * readonly fields filled once by the static constructor, and the numeric values are compile-time
 * constants. TOTAL_LINE_POINTS and LINE_SEGMENT_SIZE set the buffer and bin sizes used by
 * SegmentedTrendLine.
 */
using System;
using System.Threading;
using Common.Data;

namespace Visualization.App.Model.TrendSystem.Service
{
    /// <summary>
    /// Internal defnitions and constants for the trend data loader service.
    /// </summary>
    internal static class TrendDataLoaderServiceDefs
    {
        /// <summary>
        /// Value added to the required loading time to get a grace period for loading (in milliseconds).
        /// </summary>
        /// <remarks>
        /// The total loading time required by the source will also be within a certain limit.
        /// </remarks>
        public static readonly TimeSpan COOL_DOWN_TIME;

        /// <summary>
        /// Maximum load/cache range that the start time of a trend window can be away from the end time
        /// of the range that was already loaded/cached.
        /// </summary>
        /// <returns>A time span.</returns>
        public static readonly TimeSpan MAX_LOAD_RANGE_AT_ONCE;

        /// <summary>
        /// The percentage applied to the width of the view window for calculating the new range to load.
        /// </summary>
        public const double LOAD_BEHAVIOUR_EXTRA_PERCENTAGE = 0.05; // => 5 percent of the view window width

        /// <summary>
        /// Maximum absolute extra when loading more trend data.
        /// </summary>
        public static readonly TimeSpan LOAD_BEHAVIOUR_EXTRA_MAX; // => 30 minutes absolute

        /// <summary>
        /// If the load window is smaller than this value, it will be increased by this ratio.
		/// <remarks>Required to avoid load flooding, e.g. on automatic resizing.</remarks>
        /// </summary>
		public static readonly TimeSpan LOAD_BEHAVIOUR_MIN_LOAD_RANGE;

		/// <summary>
		/// If the visible window is smaller than this value, then the load range will be rearranged
		/// before already the range cache is exhausted.
		/// </summary>
		/// <remarks>This compensates for network IO delays if the range end is getting close. Therefore
		/// we are preparing early in order to have the data in time.</remarks>
		public static readonly TimeSpan REARRANGE_EARLY;

        /// <summary>
		/// Delay in milliseconds after which intermediate results are published through the
		/// <see cref="TrendDataLoaderService.DataUpdate"/> event.
		/// </summary>
		/// <remarks>
		/// At this point the loading takes about 2.2 seconds, at which time relevant stuff
		/// should be finished.
		/// </remarks>
		public const Int32 INTERMEDIATE_NOTIFY_AFTER_MS = 2200;

		/// <summary>
		/// Amount of points that the final line graph should be represented as.
		/// </summary>
		public const Int32 TOTAL_LINE_POINTS = 1501;

		/// <summary>
        /// The amount of values kept per line segment.
        /// </summary>
        public const Int32 LINE_SEGMENT_SIZE = 6;

        /// <summary>
        /// The thread priority for a normel loading.
        /// </summary>
        public const ThreadPriority DEFAULT_THREAD_PRIORITY = ThreadPriority.Normal;

        // Just initializedand not defined as a const because else
        // we need to define several numer.
        static TrendDataLoaderServiceDefs()
	    {
			// 50 ms of grace added on top of the loading time that the source needs.
			COOL_DOWN_TIME = TimeSpan.FromMilliseconds(50);
			// One hour. A window start farther than this from the end of the cached range lies
			// beyond what is loaded at once.
			MAX_LOAD_RANGE_AT_ONCE = TimeSpan.FromMinutes(60); // SecondsPerMinute x MinutesPerHour
			// 30 minute cap on the extra. With the 5 percent extra, a 2 hour view window gets 6
			// minutes, and only windows wider than 10 hours reach this cap.
			LOAD_BEHAVIOUR_EXTRA_MAX = TimeSpan.FromMinutes(30);
			// 30 s floor for the load window. At 5 percent, a view window would have to be 10
			// minutes wide before its extra alone reaches this size.
			LOAD_BEHAVIOUR_MIN_LOAD_RANGE = TimeSpan.FromSeconds(30);
			// 5 s. View windows narrower than this re-plan their load range before the cached
			// range runs out.
			REARRANGE_EARLY = TimeSpan.FromSeconds(5);
		}
    }
}
