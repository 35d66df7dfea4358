using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;

using Visualization.App.Model.Common.ImportExport;

using Common.Util;

namespace Visualization.App.Model.TrendSystem.IO.Import
{
	/// <summary>
	/// Abstract base class for trend importer implementations.
	/// </summary>
	internal abstract class AbstractTrendImporter : ITrendImporter
	{
		/// <summary>
		/// Tolerance for comparing float values, since exact equality is unreliable after parsing
		/// formatted values such as those written with two decimals.
		/// </summary>
		protected const float FLOAT_COMPARE_TOLERANCE = 0.000001f;

		/// <summary>
		/// Initializes the common settings for trend importer objects.
		/// </summary>
		/// <param name="filePath">The path to the file to import.</param>
		protected AbstractTrendImporter(string filePath)
		{
			// Whitespace-only paths are rejected here as well, not only null and empty ones.
			if(string.IsNullOrWhiteSpace(filePath))
			{
				throw new System.ArgumentException("Invalid file path (null or empty).");
			}

			ImportFilePath = filePath;
		}
		/// <inheritdoc/>
		public string ImportFilePath { get; }

		/// <inheritdoc/>
		public event EventHandler<ProgressChangedEventArgs>? OnProgressChanged;

		/// <inheritdoc/>
		public Task<TrendImportResult> ImportAsync(LiteDbConnectionString importDbConnectionString, CancellationToken cancellationToken)
		{
			// Task.Run moves the whole import, including any synchronous start of the derived
			// implementation, off the calling thread, which keeps a UI caller responsive.
			return Task.Run(async () => await ImportFileAsync(importDbConnectionString, cancellationToken)
				.ConfigureAwait(false));
		}

		/// <summary>
		/// Specifies the number of progress steps (progress range maximum value) and sets the progress step
		/// value range to 0-100 (min 0, max 100).
		/// </summary>
		/// <param name="maxValue">The maximum value of total progress steps.</param>
		protected void SetProgressRange(long maxValue)
		{
			SetProgressRange(maxValue, 0, 100);
		}

		/// <summary>
		/// Specifies the number of progress steps (progress range maximum value) and sets the progress step
		/// value range to the specified range.
		/// </summary>
		/// <param name="maxValue">The maximum value of total progress steps.</param>
		/// <param name="progressStart">The progress value to set as starting point.</param>
		/// <param name="progressEnd">The progress value to set as ending point.</param>
		protected void SetProgressRange(long maxValue, double progressStart, double progressEnd)
		{
			// Zero is allowed; UpdateProgress then reports nothing and returns the last reported
			// value.
			if(maxValue < 0)
			{
				throw new ArgumentException($"{maxValue} needs to be a positive value!", nameof(maxValue));
			}
			if(progressStart > progressEnd)
			{
				throw new ArgumentException($"{progressStart} cannot be greater than {progressEnd}!", nameof(progressStart));
			}

			// The step range always starts at zero; only the upper end is configurable.
			_MinValue = 0;
			_MaxValue = maxValue;
			_ProgressStartValue = progressStart;
			_ProgressEndValue = progressEnd;
		}

		/// <summary>
		/// Sets the progress value. This will raise an <see cref="OnProgressChanged"/> event, if the new progress value
		/// is sufficiently different than the previously reported value (progress reporting throttling) or if the same step number
		/// (value) is specified as the current max value.
		/// </summary>
		/// <param name="value">The step progress value. This should be the step where we are now.</param>
		/// <returns>The actual progress in percent.</returns>
		protected double UpdateProgress(long value)
		{
			var rangeSize = _MaxValue - _MinValue;

			// A zero range would divide by zero, so no event is raised and the previous value is
			// kept.
			if(rangeSize == 0)
			{
				return _LastReportedProgress;
			}

			// The value is not clamped, so steps outside 0..max give progress outside start..end.
			var normalizedValue = (value - _MinValue) / (double)rangeSize;

			// Interpolate
			var actualProgress = _ProgressStartValue + (_ProgressEndValue - _ProgressStartValue) * normalizedValue;

			// Calculate delta based on value range
			var minDeltaForUpdateEvent = 100d / rangeSize * 50;
			// Example: with 1000 steps the raw delta is 100/1000*50 = 5 percent; with 100000 steps
			// it is 0.05 and is raised to the floor of 0.1. Small ranges can produce a delta above
			// 100, so only the final step reports.
			minDeltaForUpdateEvent = Math.Max(minDeltaForUpdateEvent, 0.1);

			// The final step always reports, so listeners see completion even when the last change
			// is below the threshold.
			if((value == _MaxValue) ||
				Math.Abs(actualProgress - _LastReportedProgress) > minDeltaForUpdateEvent)
			{
				// The threshold is measured from the last reported value, not the last computed
				// one, so slow drift still triggers an event eventually.
				_LastReportedProgress = actualProgress;
				OnProgressChanged?.Invoke(this, new ProgressChangedEventArgs(actualProgress));
			}

			// The computed progress is returned even when no event was raised.
			return actualProgress;
		}

		/// <summary>
		/// Performs the actual import of trend data from file. Needs to be implemented in the derived classes.
		/// </summary>
		/// <param name="importDbConnectionString">Where to import the trend data.</param>
		/// <param name="cancellationToken">A optional cancellation token.</param>
		/// <returns>The result of the import.</returns>
		protected abstract Task<TrendImportResult> ImportFileAsync(LiteDbConnectionString importDbConnectionString, CancellationToken cancellationToken);

		private long _MinValue;
		private long _MaxValue;
		private double _ProgressStartValue;
		private double _ProgressEndValue;
		private double _LastReportedProgress;
	}
}
