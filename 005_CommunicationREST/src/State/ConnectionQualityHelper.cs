using System;
using System.Collections.Generic;
using Communication.Common.Api.Requests;

namespace Communication.REST.State
{
	internal sealed class ConnectionQualityHelper
	{
		/// <summary>
		/// Sliding window of recent samples; _SampleAccumulator always holds the sum of the queue.
		/// </summary>
		private readonly Queue<double> _Samples = new Queue<double>();
		private readonly object _SamplesLock = new object();

		private const int DEFAULT_WINDOW_SIZE = 3;
		/// <summary>
		/// A change must exceed 0.05 to count; with a window of 3, one sample moves Health by a
		/// third, so each change is reported.
		/// </summary>
		private const double HEALTH_COMPARE_THRESHOLD = 0.05;

		private readonly int _WindowSize;

		private double _SampleAccumulator;

		/// <summary>
		/// Normalized 0.0-1.0, 1.0 being no communication errors.
		/// </summary>
		public double Health { get; private set; }

		public const double HEALTH_MAX = 1.0;
		public const double HEALTH_MIN = 0.0;

		/// <summary>
		/// Health starts at 0.0 until the first sample or Reset.
		/// </summary>
		public ConnectionQualityHelper(int windowSize = DEFAULT_WINDOW_SIZE)
		{
			if (windowSize < 1)
			{
				throw new ArgumentOutOfRangeException(nameof(windowSize), "Window size has to be greater 0!");
			}

			_WindowSize = windowSize;
		}

		/// <summary>
		/// Resets internal window average with single sample value.
		/// </summary>
		/// <param name="health">Value from 0.0-1.0 to fill average window with.</param>
		public void Reset(double health)
		{
			if (health < HEALTH_MIN)
			{
				health = HEALTH_MIN;
			}
			else if (health > HEALTH_MAX)
			{
				health = HEALTH_MAX;
			}

			lock (_SamplesLock)
			{
				_SampleAccumulator = 0.0;
				_Samples.Clear();

				// Leaves one sample in the window, so Health equals the clamped value until new
				// samples arrive.
				AddSample(health);
			}
		}

		/// <summary>
		/// Monitors incoming responses and tries to calculate connection quality.
		/// Self-clock to algorithm is tied to incoming responses, not the (optional) WATCHDOG_GETSTATUS call, nor to any other call.
		/// </summary>
		/// <param name="responseCode">Response code for the latest request.</param>
		/// <returns>True if the connection quality changed notably.</returns>
		public bool OnResponse(ResponseState.StatusCode responseCode)
		{
			double lastHealth = Health;

			// is communication error
			bool commError = responseCode == ResponseState.StatusCode.ServiceUnavailable
				|| responseCode == ResponseState.StatusCode.InvalidResponse;

			AddSample(commError ? HEALTH_MIN : HEALTH_MAX);

			double newHealth = Health;
			return Math.Abs(lastHealth - newHealth) > HEALTH_COMPARE_THRESHOLD;
		}

		private void AddSample(double newSample)
		{
			lock (_SamplesLock)
			{
				// add sample
				_SampleAccumulator += newSample;
				_Samples.Enqueue(newSample);

				// rid off oldest
				if (_Samples.Count > _WindowSize)
				{
					// Keeps the window at most _WindowSize. With window 3, samples 1,1,0 give
					// Health 0.667, and one more 1 drops the oldest and gives 0.667 again.
					_SampleAccumulator -= _Samples.Dequeue();
				}

				// calculate average
				Health = _SampleAccumulator / _Samples.Count;
			}
		}
	}
}
