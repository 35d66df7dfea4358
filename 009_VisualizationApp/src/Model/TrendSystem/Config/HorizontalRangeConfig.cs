using System;
using System.Runtime.CompilerServices;

using Common.Data;

namespace Visualization.App.Model.TrendSystem.Config
{
    /// <summary>
    /// Encapsulates the visible time range of a trend, which is the horizontal range of a trend display. 
    /// </summary>
    internal sealed class HorizontalRangeConfig
    {
        /// <summary>
        /// The timestamp when the range was last updated in continuous update mode.
        /// Use only while the <see cref="_UpdateMode"/> is set to <see cref="UpdateMode.Continuous"/>.
        /// </summary>
        private DateTime _LastContinuousUpdateTimestamp = DateTime.MinValue;


        /// <summary>
        /// True => Overriding the range is allowed, false => Overriding the range is not allowed.
        /// </summary>
        private bool _DoAllowOverride;

        /// <summary>
        /// The duration of the visible range of the trend. 
        /// </summary>
        private TimeSpan _VisibleDuration;

        /// <summary>
        /// The end point of the visible range of the trend. 
        /// </summary>
        private DateTime _VisibleRangeEnd;

        /// <summary>
        /// The mode that is used to update the displayed range. 
        /// </summary>
        private UpdateMode _UpdateMode;


        /// <summary>
        /// Initializes a new instance of the <see cref="HorizontalRangeConfig"/> class. 
        /// </summary>
        /// <param name="initialRange">The initial displayed range that the trend starts with.</param>
        /// <param name="doAllowOverride">
        ///     True to allow override, false to disallow override. 
        ///     If override is disabled it can be re-enabled by calling the method <see cref="EnableRangeOverride(bool)"/>. 
        ///     Calls to <see cref="OverrideCurrentRange(TimeStampRange)"/> will be ignored until override is enabled.
        /// </param>
        public HorizontalRangeConfig(TimeStampRange initialRange, bool doAllowOverride)
        {
            // Only the end and the duration are stored; the start is derived on every read. For
            // example, 10:00 to 10:05 stores end 10:05 and a duration of 5 minutes.
            _VisibleRangeEnd = initialRange.End;
            _VisibleDuration = initialRange.End.Subtract(initialRange.Start);

            _DoAllowOverride = doAllowOverride;
        }


        /// <summary>
        /// Enables or disables the override of the range.
        /// If overrides are enabled calls to <see cref="OverrideCurrentRange(TimeStampRange)"/> will be allowed.
        /// </summary>
        /// <param name="doEnable">True to enable override, false to disable override. </param>
        public void EnableRangeOverride(bool doEnable)
        {
            _DoAllowOverride = doEnable;
        }

        /// <summary>
        /// Sets the update mode of this instance to either <see cref="UpdateMode.Continuous"/> or <see cref="UpdateMode.None"/>. 
        /// </summary>
        /// <param name="doEnable">
        ///     True to set the update mode to <see cref="UpdateMode.Continuous"/>, 
        ///     false to set the update mode to <see cref="UpdateMode.None"/>.
        /// </param>
        public void EnableContinuousUpdateMode(bool doEnable)
        {
            if (doEnable && _UpdateMode != UpdateMode.Continuous)
            {
                // Stamping the current time here makes the first read in continuous mode advance
                // only by the time since enabling. Without it, the advance would be measured from
                // an older or minimum timestamp.
                _LastContinuousUpdateTimestamp = DateTime.Now;
                _UpdateMode = UpdateMode.Continuous;
            }
            else if (!doEnable && _UpdateMode == UpdateMode.Continuous)
            {
                // The range is read while still in continuous mode so it includes the time elapsed
                // up to now. Applying it afterwards freezes the window where it was last shown. If
                // overrides are disallowed, that call is ignored, and the end already advanced by
                // this read is kept.
                var currentRange = GetCurrentRange();

                _UpdateMode = UpdateMode.None;
                _LastContinuousUpdateTimestamp = DateTime.MinValue;

                OverrideCurrentRange(currentRange);
            }
        }


        /// <summary>
        /// Gets the currently displayed range of the trend.
        /// </summary>
        /// <returns>The currently displayed range. </returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public TimeStampRange GetCurrentRange()
        {
            // The method is synchronized because reading also writes the end and the timestamp.
            // Only this method takes the lock.
            if (_UpdateMode == UpdateMode.Continuous)
            {
                var now = DateTime.Now;

                var lastUpdateTimestamp = _LastContinuousUpdateTimestamp;
                // MinValue marks that no continuous update has been stamped yet. In that case
                // NULL_RANGE is returned instead of a window.
                if (lastUpdateTimestamp == DateTime.MinValue)
                {
                    return TimeStampRange.NULL_RANGE;
                }

                var elapsed = now.Subtract(lastUpdateTimestamp);

                // The window slides while the duration is kept. For example, with an end of 10:05,
                // 5 minutes of duration and 2 seconds elapsed, the range becomes 10:00:02 to
                // 10:05:02.
                _VisibleRangeEnd = _VisibleRangeEnd.Add(elapsed);
                _LastContinuousUpdateTimestamp = now;
            }

            return new TimeStampRange(_VisibleRangeEnd.Subtract(_VisibleDuration), _VisibleRangeEnd);
        }

        /// <summary>
        /// Overrides the currently displayed range by assigning a custom range. 
        /// </summary>
        /// <param name="range">The range that shall be applied. </param>
        public void OverrideCurrentRange(TimeStampRange range)
        {
            if (!_DoAllowOverride)
            {
                return;
            }

            // The timestamp is restarted so that in continuous mode the window keeps moving from
            // the newly assigned end. Without this, time elapsed before the override would be
            // added on top of it.
            _LastContinuousUpdateTimestamp = _UpdateMode == UpdateMode.Continuous ? DateTime.Now : DateTime.MinValue;

            _VisibleRangeEnd = range.End;
            _VisibleDuration = range.End.Subtract(range.Start);
        }



        /// <summary>
        /// Defines multiple update modes.
        /// </summary>
        private enum UpdateMode
        {
            /// <summary>
            /// Indicates that no automatic updates are performed on the range.
            /// </summary>
            None,

            /// <summary>
            /// Indicates that the range is updated continuously to show the most recent data. 
            /// </summary>
            Continuous,
        }
    }
}
