/*
 * Tracks one automatic export for a data source: when it started and last ran, which errors are
 * pending, and two one-shot timers. The data age timer and the error timer fire at times chosen by
 * the caller. Both raise OnAutoExportTimerElapsed with a reason saying which timer fired. The
 * timers and the error map use separate locks, so timer changes and error bookkeeping do not block
 * each other. Dispose cancels both timers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Communication.Common.Api.Requests.Errors;
using Logging;
using Visualization.App.Model.TrendSystem.Source;

namespace Visualization.App.Model.TrendSystem.Manager {
	/// <summary>
	/// Class for tracking the state of an auto export.
	/// </summary>
	internal class AutoExportInfo : IDisposable
	{
		public enum ScheduleTimerReason
		{
			DataAgeThreshold,
			ErrorReceived
		}

		private readonly Object _TimersLock = new Object();
		private readonly Object _TrackedErrorsLock = new Object();

		/// <summary>
		/// First-seen time per error key. Later reports of the same key keep the original
		/// timestamp.
		/// </summary>
		private readonly Dictionary<ErrorEntryKey, DateTime> _TrackedErrors;

		private Timer? _AgeThresholdReachedTimer = null;
		private Timer? _ErrorExportTimer = null;

		public AutoExportInfo(AutoExportState exportState,
			ITrendDataSource dataSource)
		{
			ExportState = exportState ?? throw new ArgumentNullException(nameof(exportState));
			DataSource = dataSource ?? throw new ArgumentNullException(nameof(dataSource));

			_TrackedErrors = new Dictionary<ErrorEntryKey, DateTime>();
		}

		/// <summary>
		/// Raised by System.Threading.Timer on a thread-pool thread, so handlers must not assume
		/// the UI thread.
		/// </summary>
		public event Action<AutoExportInfo, ScheduleTimerReason> OnAutoExportTimerElapsed;

		/// <summary>
		/// The state of the auto export.
		/// </summary>
		public AutoExportState ExportState { get; }

		/// <summary>
		/// The data source.
		/// </summary>
		public ITrendDataSource DataSource { get; }

		/// <summary>
		/// The timestamp when the auto export started, using <see cref="DateTime.Now"/>.
		/// </summary>
		public DateTime? ExportStartTimestamp { get; set; }

		/// <summary>
		/// The last timestamp when the auto export was executed, using <see cref="DateTime.Now"/>.
		/// </summary>
		public DateTime? LastAutoExportTimeStamp { get; set; }

		/// <summary>
		/// A value indicating whether there are tracked errors.
		/// </summary>
		public bool HasTrackedErrors
		{
			get
			{
				lock (_TrackedErrorsLock)
					return _TrackedErrors.Count > 0;
			}
		}


		/// <summary>
		/// Returns false when the time is less than 500 ms away, or when a timer exists and
		/// doOverride is false. Otherwise it creates or reschedules a one-shot timer. E.g. a time 2
		/// s ahead gives a 2 s delay, while 300 ms ahead is rejected.
		/// </summary>
		public bool ScheduleDataAgeTimer(DateTime executionTimestamp, bool doOverride)
		{
			var duration = executionTimestamp.Subtract(DateTime.Now);
			if (duration < TimeSpan.FromMilliseconds(500))
			{
				Logger.Default().Warn("Tried to schedule data age timer with an invalid time (at least 500ms in the future is required). Duration: " + duration);
				return false;
			}

			lock (_TimersLock)
			{
				if (_AgeThresholdReachedTimer is null)
				{
					_AgeThresholdReachedTimer = new Timer(OnScheduledDataAgeTimerElapsed, null, duration, Timeout.InfiniteTimeSpan);
					return true;
				}

				if(!doOverride)
				{
					Logger.Default().Warn("Data age timer was already scheduled.");
					return false;
				}
				
				return _AgeThresholdReachedTimer.Change(duration, Timeout.InfiniteTimeSpan);
			}
		}
		public void CancelDataAgeTimer()
		{
			lock (_TimersLock)
			{
				// The timer is stopped before it is disposed. Setting the field to null lets a
				// later call create a fresh timer.
				_AgeThresholdReachedTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
				_AgeThresholdReachedTimer?.Dispose();
				_AgeThresholdReachedTimer = null;
			}
		}

		public void TrackError(ErrorEntryKey key, DateTime timestamp)
		{
			if (key == null)
				return;

			lock (_TrackedErrorsLock)
			{
				if(!_TrackedErrors.ContainsKey(key))
					_TrackedErrors[key] = timestamp;
			}
		}
		public void UntrackError(ErrorEntryKey key)
		{
			if (key == null)
				return;

			lock (_TrackedErrorsLock)
				_TrackedErrors.Remove(key);
		}
		public void ClearTrackedErrors()
		{
			lock (_TrackedErrorsLock)
			{
				_TrackedErrors.Clear();
				// Shrinks the emptied dictionary's storage to room for about three entries, so a
				// past burst of errors does not keep a large table alive.
				_TrackedErrors.TrimExcess(3);
			}
		}
		/// <summary>
		/// Unlike the data age timer, a time less than 500 ms away is raised to 500 ms rather than
		/// rejected, so a past timestamp fires after 500 ms.
		/// </summary>
		public bool ScheduleErrorAutoExportTimer(DateTime executionTimestamp, bool doOverride)
		{
			var duration = executionTimestamp.Subtract(DateTime.Now);
			if (duration < TimeSpan.FromMilliseconds(500))
				duration = TimeSpan.FromMilliseconds(500);

			lock (_TimersLock)
			{
				if (_ErrorExportTimer is null)
				{
					_ErrorExportTimer = new Timer(OnErrorExportTimerElapsed, null, duration, Timeout.InfiniteTimeSpan);
					return true;
				}

				if(!doOverride)
				{
					Logger.Default().Warn("Error export timer was already scheduled.");
					return false;
				}
				
				return _ErrorExportTimer.Change(duration, Timeout.InfiniteTimeSpan);
			}
		}
		public void CancelErrorExportTimer()
		{
			lock (_TimersLock)
			{
				_ErrorExportTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
				_ErrorExportTimer?.Dispose();
				_ErrorExportTimer = null;
			}
		}

		/// <summary>
		/// A timer that has fired stays in its field until it is cancelled. Until then, scheduling
		/// it again without doOverride is refused.
		/// </summary>
		private void OnScheduledDataAgeTimerElapsed(Object state)
		{
			OnAutoExportTimerElapsed?.Invoke(this, ScheduleTimerReason.DataAgeThreshold);
		}
		private void OnErrorExportTimerElapsed(Object state)
		{
			OnAutoExportTimerElapsed?.Invoke(this, ScheduleTimerReason.ErrorReceived);
		}

		public void Dispose()
		{
			CancelDataAgeTimer();
			CancelErrorExportTimer();
		}
	} // End class.
} // End namespace.
