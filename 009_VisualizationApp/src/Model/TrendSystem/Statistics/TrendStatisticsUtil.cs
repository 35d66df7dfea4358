/*
 * Computes per-value trend statistics: a fixed snapshot type, and an updatable one that tracks
 * minimum, maximum, latest value and a time-weighted average as live values arrive. The average is
 * the sum of each value times the milliseconds it held, divided by the total weight, and
 * UpdateAverageContinuously adds one such term. Update commits a term for the previous value and
 * then moves the latest value. UpdateNoChange only previews the average up to a given time and
 * leaves the stored sums unchanged.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Logging;

using Visualization.App.Model.TrendSystem.Service.Data;

namespace Visualization.App.Model.TrendSystem.Statistics
{
	internal static class TrendStatisticsUtil
	{
		/// <summary>
		/// Weights the previous value by how long it held, in ms. Example: lastValue 10 from 1000
		/// to 1500 adds 500 to weightsSum and 5000 to valueSumWeighted.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal static void UpdateAverageContinuously(double lastValue, long newValueTimeStamp, long lastValueTimeStamp, ref double valueSumWeighted, ref double weightsSum)
		{
			// Equal or older timestamps add nothing, so no term ever gets a zero or negative
			// weight.
			if (newValueTimeStamp <= lastValueTimeStamp)
			{
				return;
			}

			if (double.IsNaN(lastValue) || double.IsInfinity(lastValue))
			{
				// Do not update average for undefined value
				return;
			}

			long weightForLatestValue = newValueTimeStamp - lastValueTimeStamp;
			if(weightForLatestValue == 0)
			{
				return;
			}

			double valueWeighted = weightForLatestValue * lastValue;

			weightsSum += weightForLatestValue;
			valueSumWeighted += valueWeighted;
		}
	}


	internal class TrendValueStatisticItem
    {
        public string ValueId { get; }

        public float Average { get; protected set; }

        public TrendLineValue Maximum { get; protected set; }

        public TrendLineValue Minimum { get; protected set; }

        public TrendLineValue LatestValue { get; protected set; } = TrendLineValue.UNDEFINED;

        public TrendValueStatisticItem(string valueId, float average, TrendLineValue maximum, TrendLineValue minimum)
        {
            ValueId = valueId;
            Average = average;
            Maximum = maximum;
            Minimum = minimum;
        }
    }

    internal class TrendValueStatisticItemUpdatable : TrendValueStatisticItem
    {
        private long _ActualValueUpdateTimestamp;

        private double _WeightedValuesSum;
        private double _WeightsSum;

        /// <summary>
        /// Seeds the average with the first value at weight 1, so Average equals that value until
        /// time passes; e.g. value 4 gives sums 4 and 1.
        /// </summary>
        public TrendValueStatisticItemUpdatable(string valueId, TrendLineValue value) : base(valueId, value.Value, value, value)
        {
            long valueTimestamp = value.Timestamp;
            // Rejects timestamps before the Unix epoch, that is, negative Unix milliseconds.
            if (valueTimestamp < Org.BouncyCastle.Utilities.Date.DateTimeUtilities.DateTimeToUnixMs(DateTime.UnixEpoch))
            {
                throw new ArgumentOutOfRangeException(nameof(value), "Initialized updateable statistic with invalid initial timestamp!");
            }

            LatestValue = value;

            _ActualValueUpdateTimestamp = valueTimestamp;

            float convertedValue = value.Value;
            _WeightedValuesSum = convertedValue;
            _WeightsSum = 1.0;
        }

        public void Update(TrendLineValue trendValue)
        {
            long valueTimestamp = trendValue.Timestamp;
            // An equal timestamp is accepted: the average gets no new term, but latest, minimum
            // and maximum can still change.
            if (valueTimestamp < _ActualValueUpdateTimestamp)
            {
                Logger.Default().Warn("Received value with an older timestamp. Cannot update continuously updated statistic.");
                // This may happen because we subscribe to the events before we start the request(s) for the initial data,
                // so it could be that we may receive a value that is older than data in our cache
                return;
            }

            float convertedValue = trendValue.Value;

            // The term uses the previous LatestValue because the new value has not held for any
            // time yet. Example: 4 seeded at 1000, then 6 at 2000 adds 4000 and 1000, giving
            // 4004/1001 ≈ 4.0.
            TrendStatisticsUtil.UpdateAverageContinuously(LatestValue.Value, valueTimestamp, _ActualValueUpdateTimestamp, ref _WeightedValuesSum, ref _WeightsSum);

            Average = Convert.ToSingle(_WeightedValuesSum / _WeightsSum);
            _ActualValueUpdateTimestamp = valueTimestamp;
            LatestValue = trendValue;

            // A zero timestamp marks the minimum or maximum as unset, so the first real value
            // replaces it.
            if (convertedValue < Minimum.Value || Minimum.Timestamp == 0)
            {
                Minimum = trendValue;
            }

            if (convertedValue > Maximum.Value || Maximum.Timestamp == 0)
            {
                Maximum = trendValue;
            }
        }

        /// <summary>
        /// Works on copies of the sums, so repeated calls don't pile up. Continuing the example, a
        /// lastTimestamp of 3000 ms adds 6000 and 1000 to the copies, so Average shows 10004/2001 ≈
        /// 5.0 while the stored sums stay 4004/1001.
        /// </summary>
        public void UpdateNoChange(in DateTime lastTimestamp)
        {
            // Skips a NaN latest value and the sentinel timestamps DateTime.MaxValue and anything
            // at or before the epoch.
            if (float.IsNaN(LatestValue.Value) ||
                lastTimestamp == DateTime.MaxValue ||
                lastTimestamp <= DateTime.UnixEpoch)
            {
                return;
            }

            long lastTimestampAsUnixMs = Org.BouncyCastle.Utilities.Date.DateTimeUtilities.DateTimeToUnixMs(lastTimestamp);
            if (_ActualValueUpdateTimestamp >= lastTimestampAsUnixMs)
            {
                // Nothing to update
                return;
            }

            // Just update the average (but don't change any other parameter)
            double currentValueSumWeighted = _WeightedValuesSum,
                   currentValueWeightsSum = _WeightsSum;

            TrendStatisticsUtil.UpdateAverageContinuously(LatestValue.Value, lastTimestampAsUnixMs, _ActualValueUpdateTimestamp, ref currentValueSumWeighted, ref currentValueWeightsSum);

            Average = Convert.ToSingle(currentValueSumWeighted / currentValueWeightsSum);
        }
    }

    /// <summary>
    /// Holds one statistic item per value; ImportedTrendDataSource indexes them by ValueId.
    /// </summary>
    internal class TrendValueStatistics
    {
        public IReadOnlyList<TrendValueStatisticItem> ValueStatistics { get; }

        public TrendValueStatistics(IReadOnlyList<TrendValueStatisticItem> valueStatistics)
        {
            ValueStatistics = valueStatistics;
        }
    }
}
