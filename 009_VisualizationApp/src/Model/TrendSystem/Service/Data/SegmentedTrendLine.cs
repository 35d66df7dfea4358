/*
 * Reduces one value line to a bounded, time-ordered point set for charting. The range from
 * UpdateRange is cut into equal bins, and each bin keeps at most its earliest, latest, two lowest
 * and two highest values. The line also remembers the nearest value before the range, the nearest
 * value after it and the latest value seen. Insert feeds values in, IsDirty records changes until
 * ResetIsDirtyFlag, and GetLineValues assembles the points into a reused buffer. In
 * TrendLineValue, a timestamp of 0 marks an empty slot.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Common.Data;
using Org.BouncyCastle.Utilities.Date;
using Trend.Db.Poco;

namespace Visualization.App.Model.TrendSystem.Service.Data
{
    /// <summary>
    /// Holds no locks, so concurrent Insert and GetLineValues calls need outside synchronization.
    /// </summary>
    internal sealed class SegmentedTrendLine : ISegmentedTrendLine
    {
        // References to closest values which might be outside wiewrange but needed for draggin the graph around
        private TrendLineValue _ClosestValueBefore;
        /// <summary>
        /// Earliest value seen after _End. A timestamp of 0 means none has been seen yet.
        /// </summary>
        private TrendLineValue _ClosestValueAfter;
        /// <summary>
        /// Value with the latest timestamp ever inserted, in or out of range. Neither Clear nor
        /// UpdateRange resets it.
        /// </summary>
        private TrendLineValue _LastValue;

        /// <summary>
        /// Binned set for selecting the min/max data points of a line graph,
        /// <a href="https://stackoverflow.com/questions/33999011/method-to-select-the-min-max-n-data-points-for-a-line-graph">see here</a>
        /// </summary>
        private const int BINS_COUNT = 249;

        public string ValueId { get; }
        public string SourceId { get; }
        /// <summary>
        /// Starts true and is set by every change. Only ResetIsDirtyFlag clears it.
        /// </summary>
        public bool IsDirty { get; private set; }

        public SegmentedTrendLine(string sourceId, string valueId)
        {
            ValueId = valueId;
            SourceId = sourceId;

            // All bins are created up front, so Insert and GetLineValues never meet a null
            // segment.
            for(int i = 0; i < _Segments.Length; i++)
            {
                _Segments[i] = new TrendLineSegment();
            }

            IsDirty = true;
        }
        /// <summary>
        /// Updates the expected timestamps that divide the line.
        /// <remarks>This also empties the stored values that are outside the range.</remarks>
        /// </summary>
        public void UpdateRange(TimeStampRange lineRange)
        {
            var start = lineRange.StartMs;
            var end = lineRange.EndMs;

            // An empty or reversed range is logged and then handled like NULL_RANGE, which empties
            // the line.
            if (start >= end)
            {
                Logging.Logger.Default().Error("Passed invalid range to segmented trend line! Range: " + lineRange);
                lineRange = TimeStampRange.NULL_RANGE;
            }

            if(lineRange == TimeStampRange.NULL_RANGE)
            {
                _SegmentLength = Double.NaN;
                // With _End at Int64.MinValue, every later insert counts as lying after the range.
                // Only the earliest such value is kept, as _ClosestValueAfter, and the bins stay
                // empty because the length is NaN.
                _Start = Int64.MinValue;
                _End = Int64.MinValue;
                Clear(clearClosestBeforeAndAfter: true);
                return;
            }

            // Equal bounds leave the bins untouched and do not set IsDirty.
            if(_Start == start && _End == end)
            {
                return; // If values are equal -> return.
            }

            // The values are copied out first, because rearranging clears and refills the same
            // segments.
            var currentValues = _Segments
                .SelectMany(x => x.GetAllValidValues())
                .ToArray();

            _Start = start;
            _End = end;
            // E.g. a one hour range of 3,600,000 ms gives 3,600,000 / 249 ≈ 14,458 ms per bin.
            _SegmentLength = (_End - _Start) / (double) BINS_COUNT;

            // Saved here because RearrangeCurrentSegments clears both trackers.
            var oldClosestValueBefore = _ClosestValueBefore;
            var oldClosestValueAfter = _ClosestValueAfter;

            // Old values that now fall outside the range are not just dropped: Insert turns the
            // nearest of them into the before and after trackers.
            RearrangeCurrentSegments(currentValues);

            // New values of the closest out of range values might have been belonged to a different side.
            // Therefore re-insert them back if available.
            if(oldClosestValueBefore != TrendLineValue.UNDEFINED)
            {
                Insert(oldClosestValueBefore);
            }
            if(oldClosestValueAfter != TrendLineValue.UNDEFINED)
            {
                Insert(oldClosestValueAfter);
            }

            IsDirty = true;
        }

        /// <summary>
        /// Inserts a new value into the set.
        /// </summary>
        /// <param name="item">The value to insert.</param>
        /// <returns>
        /// The result indicates whether the value was inserted into the collection or if it was just skipped.
        /// </returns>
        public bool Insert(TrendValue item)
        {
			// Also save values that exceed the visible range in order to have a proper drag with proper values
			// to display for the new range.
			if (item.TimeStampMs < _Start && item.TimeStampMs >= _ClosestValueBefore.Timestamp)
			{
				// Keeps the latest of the values before the range. E.g. with _Start = 1,000, a
				// value at 900 replaces one at 800, but a value at 700 does not.
				_ClosestValueBefore = new TrendLineValue(item);
				IsDirty = true;
			}
			if (item.TimeStampMs > _End)
			{
				// Keeps the earliest value after the range. A timestamp of 0 means nothing is
				// stored yet.
				if (_ClosestValueAfter.Timestamp == 0 || item.TimeStampMs <= _ClosestValueAfter.Timestamp)
				{
					_ClosestValueAfter = new TrendLineValue(item);
					IsDirty = true;
				}
			}
			// Using >= lets a later insert with the same timestamp replace the stored latest
			// value.
			if (item.TimeStampMs >= _LastValue.Timestamp)
			{
				_LastValue = new TrendLineValue(item);
				IsDirty = true;
			}

			// The offset within the current window
			int index = GetSegmentIndex(item.TimeStampMs);
            // Values outside the bins, or any value while no range is set, report false even when
            // a tracker above has taken them.
            if (index == -1)
            { 
                return false;
            }

            var wasInserted = _Segments[index].Update(item);
            if(wasInserted)
            {
                IsDirty = true;
            }

            return wasInserted;
        }

        /// <summary>
		/// Inserts a new value into the set.
		/// </summary>
		/// <param name="item">The value to insert.</param>
        public bool Insert(in TrendLineValue item)
        {
            // Interpolated points can still go into bins, but they never become the before, after
            // or latest trackers.
            if (!item.IsInterpolated)
            {
                // Do not insert any interpolated values here.
                
                // Also save values that exceed the visible range in order to have a proper drag with proper values
                // to display for the new range.
                if (item.Timestamp < _Start && item.Timestamp >= _ClosestValueBefore.Timestamp)
                {
                    _ClosestValueBefore = item;
                    IsDirty = true;
                }
                if (item.Timestamp > _End)
                {
                    if (_ClosestValueAfter.Timestamp == 0 || item.Timestamp <= _ClosestValueAfter.Timestamp)
                    {
                        _ClosestValueAfter = item;
                        IsDirty = true;
                    }
                }
                if (item.Timestamp >= _LastValue.Timestamp)
                {
                    _LastValue = item;
                    IsDirty = true;
                }
            }

            // The offset withing the current window
            int index = GetSegmentIndex(item.Timestamp);
            if (index == -1)
            { 
                // Unlike the TrendValue overload, this returns the dirty flag, which may still be
                // true from earlier changes. It does not say whether this value was stored.
                return IsDirty;
            }

            var wasInserted = _Segments[index].Update(item);
            if(wasInserted)
            {
                IsDirty = true;
            }

            return IsDirty;
        }

        /// <summary>
        /// _LastValue and the available range end survive every clear.
        /// </summary>
        public void Clear(bool clearClosestBeforeAndAfter)
        {
            foreach(var segment in _Segments)
            {
                segment.Clear();
            }
            if(clearClosestBeforeAndAfter)
            {
                _ClosestValueAfter = default;
                _ClosestValueBefore = default;
            }

            IsDirty = true;
        }

        public void ResetIsDirtyFlag()
        {
            IsDirty = false;
        }

        /// <summary>
        /// Returns a span over an internal buffer that the next call overwrites, so callers must
        /// use or copy it first. Points come out in ascending time: the before tracker, the bins in
        /// order, then the latest or after value, then an optional end marker.
        /// </summary>
        public ReadOnlySpan<TrendLineValue> GetLineValues()
        {
            int lineValuesIndex = 0;
            // A timestamp of 0 means no value before the range has been seen.
            if (_ClosestValueBefore.Timestamp != 0)
            {
                _FullLineBuffer[lineValuesIndex++] = _ClosestValueBefore;
            }

            // Also order by time stamp value to have a collection that we can pass to a line chart directly...
            foreach (var segment in _Segments)
            {
                // Bins cover ascending time slices and each one yields its values sorted, so
                // concatenating them keeps the whole line ordered.
                foreach (var lineValue in segment.GetAllValidValues())
                {
                    _FullLineBuffer[lineValuesIndex++] = lineValue;
                }
            }

            // The latest value is appended only when it lies inside (_Start, _End]. Otherwise the
            // earliest value after the range closes the line.
            if (_LastValue.Timestamp > _Start && _LastValue.Timestamp <= _End)
            {
                // Keeps the latest value from appearing twice when it is already the final bin
                // value.
                if (lineValuesIndex == 0 || _FullLineBuffer[lineValuesIndex - 1] != _LastValue)
                {
                    _FullLineBuffer[lineValuesIndex++] = _LastValue;
                }
            }
            else if (_ClosestValueAfter.Timestamp != 0)
            {
                if (lineValuesIndex == 0 || _FullLineBuffer[lineValuesIndex - 1] != _ClosestValueAfter)
                {
                    _FullLineBuffer[lineValuesIndex++] = _ClosestValueAfter;
                }
            }

            // Either avaiable range end or current timestamp if the range was paused.
            if(_AvailableRangeEnd != Int64.MinValue && _AvailableRangeEnd > _Start)
            {
                if(lineValuesIndex != 0)
                {
                    var lastOne = _FullLineBuffer[lineValuesIndex - 1];
                    // E.g. a last point at 5,000 with value 3 and a range end at 8,000 add the
                    // interpolated point (8,000, 3).
                    if(lastOne.Timestamp < _AvailableRangeEnd)
                    {
                        // Synthetical value which marks the end of the data and will be
                        // used do draw a straight horizontal line to the end of the time range. 
                        _FullLineBuffer[lineValuesIndex++] = new TrendLineValue(
                            _AvailableRangeEnd, 
                            lastOne.Value, 
                            isInterpolated: true, 
                            stringValue: lastOne.StringValue
                        );
                    }
                }
            }

            return _FullLineBuffer.AsSpan(0, lineValuesIndex);
        }

        /// <inheritdoc/>
        public void UpdateEndTimestamp(Int64 timestampMs)
        {
            // Only an actual change marks the line dirty, so repeated calls with the same end
            // leave IsDirty as it is.
            if (_AvailableRangeEnd != timestampMs)
            {
                _AvailableRangeEnd = timestampMs;
                IsDirty = true;
            }
        }

        private Int32 GetSegmentIndex(Int64 timestamp)
        {
            // A NaN length means no range is set.
            if(Double.IsNaN(_SegmentLength))
            {
                return -1;
            }
            if (timestamp < _Start || timestamp > _End)
            {
                return -1;
            }
            // The end timestamp would compute to index 249, one past the last bin, so it is mapped
            // to bin 248. E.g. for the range 0 to 249,000 ms with 1,000 ms bins, 1,500 goes to bin
            // 1 and 249,000 to bin 248.
            if (timestamp == _End)
            {
                return BINS_COUNT - 1;
            }

            var index = (Int32) ((timestamp - _Start) / _SegmentLength);
            // Guards against rounding in the double division pushing an index out of bounds.
            if (index < 0 || index > BINS_COUNT - 1)
            {
                return -1;
            }

            return index;
        }

        private void RearrangeCurrentSegments(ReadOnlySpan<TrendLineValue> currentValues)
        {
            // Clearing also drops the before and after trackers; UpdateRange puts them back
            // afterwards.
            Clear(clearClosestBeforeAndAfter: true);
            foreach (var value in currentValues)
            {
                Insert(value);
            }

            IsDirty = true;
        }

        private readonly TrendLineSegment[] _Segments = new TrendLineSegment[BINS_COUNT];

        /// <summary>
        /// Sized for the worst case: 1 before value + 249 bins × 6 values + 1 latest or after value
        /// + 1 end marker = 1,497 points, which is within 1,501.
        /// </summary>
        private readonly TrendLineValue[] _FullLineBuffer = new TrendLineValue[TrendDataLoaderServiceDefs.TOTAL_LINE_POINTS];

        /// <summary>
        /// NaN together with Int64.MinValue bounds is the no-range state. It holds at construction
        /// and after a NULL_RANGE update.
        /// </summary>
        private Double _SegmentLength = Double.NaN;
        private Int64 _Start = Int64.MinValue;
        private Int64 _End = Int64.MinValue;
        /// <summary>
        /// Int64.MinValue means no end timestamp has been reported through UpdateEndTimestamp.
        /// </summary>
        private Int64 _AvailableRangeEnd = Int64.MinValue;
    } // End class.


    /// <summary>
    /// Defines a score-limited set of <see cref="TrendLineValue"/>s.
    /// </summary>
    internal sealed class TrendLineSegment
    {
        /* Preservation of line shape: If we always take the smallest and the
         * biggest Y values we will preserv the overall shape of the line. This
         * however is not enough to keep the visual folded-like appearance.
         * For this we save 2 spikes for each valley and peak 
         * whereas one is always the biggest or smallest value.
         * Array indices: 0 > smallest timestamp, [1-2] > low spikes, [3-4] > high spikes, 5 > biggest timestamp
         */

        private const Int32 INDEX_SMALLEST_TIMESTAMP = 0;
        private const Int32 INDEX_BIGGEST_TIMESTAMP = TrendDataLoaderServiceDefs.LINE_SEGMENT_SIZE - 1;
        /// <summary>
        /// First index of the upper low-spike slot (2). It decides in which time direction a tied
        /// low value may move.
        /// </summary>
        private const Int32 SPIKES_RANGE_HALF = 2;
        private const Int32 INDEX_BEGIN_SPIKES_LOW = INDEX_SMALLEST_TIMESTAMP + 1;
        private const Int32 INDEX_BEGIN_SPIKES_HIGH = 3;
        /// <summary>
        /// Values closer than 0.000001 count as equal in the spike tie-break.
        /// </summary>
        private const Double FLOAT_COMPARE_THRESHOLD = 0.000001f;

        /// <summary>
        /// A slot with timestamp 0 is empty. Clear refills every slot with UNDEFINED.
        /// </summary>
        private readonly TrendLineValue[] _AllValues = new TrendLineValue[TrendDataLoaderServiceDefs.LINE_SEGMENT_SIZE];

        /// <summary>
        /// Index, 1 or 2, of the low spike that holds the larger value, which is the one a new
        /// lower value replaces.
        /// </summary>
        private Int32 _IndexLowSpikesBiggestValue;
        /// <summary>
        /// Index, 3 or 4, of the high spike that holds the smaller value, which is the one a new
        /// higher value replaces.
        /// </summary>
        private Int32 _IndexHighSpikesSmallestValue;

        public TrendLineSegment() 
        {
            _IndexLowSpikesBiggestValue = 1;
            _IndexHighSpikesSmallestValue = INDEX_BEGIN_SPIKES_HIGH;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Update(TrendValue item)
        {
            var lineValue = new TrendLineValue(item);
            return Update(lineValue);
        }

        /// <summary>
        /// A value that replaces the earliest or latest slot pushes the old occupant back through
        /// Update, so it may still survive as a spike; interpolated occupants are dropped instead.
        /// Any other value is tried as both a low and a high spike.
        /// </summary>
        public bool Update(TrendLineValue item)
        {
            var currentTimestamp = item.Timestamp;

            // Check for first entry
            var smallestValueTimestamp = _AllValues[INDEX_SMALLEST_TIMESTAMP].Timestamp;
            // An empty first slot takes any value, so the first value put into a segment always
            // lands here.
            if(smallestValueTimestamp == 0 || currentTimestamp < smallestValueTimestamp)
            {
                var smallestValueBeforeReplace = _AllValues[INDEX_SMALLEST_TIMESTAMP];
                _AllValues[INDEX_SMALLEST_TIMESTAMP] = item;

                // This method is used to insert the replaced value into the array
                // if that value is not interpolated.
                if (smallestValueBeforeReplace.Timestamp != 0 && !smallestValueBeforeReplace.IsInterpolated)
                {
                    // The recursion ends because the displaced value is later than the new first
                    // value and cannot re-enter this branch.
                    Update(smallestValueBeforeReplace);
                }
                return true;
            }

            // Check for second entry
            var biggestValueTimestamp = _AllValues[INDEX_BIGGEST_TIMESTAMP].Timestamp;
            // The second value lands here unless it is earlier than the first, e.g. inserts at 10
            // and then 20 fill slot 0 and slot 5.
            if(biggestValueTimestamp == 0 || currentTimestamp > biggestValueTimestamp)
            {
                var biggestValueBeforeReplace = _AllValues[INDEX_BIGGEST_TIMESTAMP];
                _AllValues[INDEX_BIGGEST_TIMESTAMP] = item;

                // This method is used to insert the replaced value into the array
                // if that value is not interpolated.
                if (biggestValueBeforeReplace.Timestamp != 0 && !biggestValueBeforeReplace.IsInterpolated)
                {
                    Update(biggestValueBeforeReplace);
                }
                return true;
            }
            
            // Insert as spike...
            var wasSignificantLowSpike = InsertIfSignificantLowSpike(item);
            // Both checks always run, so one value can fill a low and a high slot at once.
            // Distinct in GetAllValidValues removes such duplicates from the output.
            if(InsertIfSignificantHighSpike(item))
            {
                wasSignificantLowSpike = true;
            }

            return wasSignificantLowSpike;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public IOrderedEnumerable<TrendLineValue> GetAllValidValues()
        {
            // Exclude all non-existing entities...
            return _AllValues
                .Where(x => x.Timestamp != 0)
                .Distinct()
                .OrderBy(x => x.Timestamp);
        }

        public void Clear()
        {
            // The spike indices go back to the first slot of each half, matching the constructor.
            Array.Fill(_AllValues, TrendLineValue.UNDEFINED);
            _IndexLowSpikesBiggestValue = 1;
            _IndexHighSpikesSmallestValue = INDEX_BEGIN_SPIKES_HIGH;
        }

        /// <summary>
        /// Labels each slot by its role for debugging. The tracked low and high index labels take
        /// precedence over the plain spike labels.
        /// </summary>
        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append("{ ");
            stringBuilder.Append(nameof(TrendLineValue));
            stringBuilder.AppendLine(": ");
            for (int i = 0; i < _AllValues.Length; i++)
            {
                var lineValue = _AllValues[i];
                stringBuilder.Append("Val " + i.ToString());
                stringBuilder.Append(" = ");
                stringBuilder.Append(lineValue.ToString());

                if (i == INDEX_SMALLEST_TIMESTAMP)
                {
                    stringBuilder.Append(" (smallest timestamp)");
                }
                else if (i == INDEX_BIGGEST_TIMESTAMP)
                {
                    stringBuilder.Append(" (biggest timestamp)");
                }

                else if (i == _IndexLowSpikesBiggestValue)
                {
                    stringBuilder.Append(" (low spike with biggest value)");
                }
                else if (i == _IndexHighSpikesSmallestValue)
                {
                    stringBuilder.Append(" (high spike with smallest value)");
                }

                else if (i >= INDEX_BEGIN_SPIKES_HIGH)
                {
                    stringBuilder.Append(" (high spike)");
                }
                else
                {
                    stringBuilder.Append(" (low spike)");
                }

                stringBuilder.AppendLine();
            }
            stringBuilder.Append("}");

            return stringBuilder.ToString();
        }

        /// <summary>
        /// While a low slot is empty, the value is stored without comparison. Once both are full, a
        /// value below the larger low spike replaces it, and the index moves to whichever slot now
        /// holds the larger value. E.g. with lows 7 (slot 1) and 2 (slot 2), inserting 1 replaces
        /// the 7 and the index moves to slot 2.
        /// </summary>
        private bool InsertIfSignificantLowSpike(in TrendLineValue item)
        {
            var currentValue = item.Value;

            // Check if there are any positions that are not set yet.
            for (int i = 1; i < INDEX_BEGIN_SPIKES_HIGH; i++)
            {
                var lineValue = _AllValues[i];
                if (lineValue.Timestamp == 0)
                {
                    _AllValues[i] = item;
                    // A newly stored value becomes the tracked one only when it exceeds the value
                    // at the tracked index.
                    if (i != _IndexLowSpikesBiggestValue && currentValue > _AllValues[_IndexLowSpikesBiggestValue].Value)
                    {
                        _IndexLowSpikesBiggestValue = i;
                    }
                    return true;
                }
            }

            var maxInArray = _AllValues[_IndexLowSpikesBiggestValue].Value;
            if (maxInArray > currentValue)
            {
                _AllValues[_IndexLowSpikesBiggestValue] = item;

                // Rescans slots 1-2 and keeps the index of the larger value.
                int newIndexOfSmallestValue = 1;
                for (int i = 2; i < INDEX_BEGIN_SPIKES_HIGH; i++)
                {
                    if (_AllValues[i].Value > _AllValues[newIndexOfSmallestValue].Value)
                    {
                        newIndexOfSmallestValue = i;
                    }
                }
                _IndexLowSpikesBiggestValue = newIndexOfSmallestValue;
                return true;
            }

            // Special case: Check for equality and shift to the right if
            // possible in this case.
            if(Math.Abs(maxInArray - currentValue) < FLOAT_COMPARE_THRESHOLD)
            {
                var isSpikeInUpperRange = _IndexLowSpikesBiggestValue >= SPIKES_RANGE_HALF;
                if (isSpikeInUpperRange && item.Timestamp > _AllValues[_IndexLowSpikesBiggestValue].Timestamp && !item.Equals(_AllValues[INDEX_BIGGEST_TIMESTAMP]))
                {
                    _AllValues[_IndexLowSpikesBiggestValue] = item;
                    return true;
                }
                else if (!isSpikeInUpperRange && item.Timestamp < _AllValues[_IndexLowSpikesBiggestValue].Timestamp && !item.Equals(_AllValues[INDEX_SMALLEST_TIMESTAMP]))
                {
                    _AllValues[_IndexLowSpikesBiggestValue] = item;
                    return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Mirrors the low-spike check for slots 3-4: a value above the smaller high spike replaces
        /// it, and the index moves to the slot that now holds the smaller value.
        /// </summary>
        private bool InsertIfSignificantHighSpike(in TrendLineValue item)
        {
            var currentValue = item.Value;

            // Check if there are any positions that are not set yet.
            for (int i = INDEX_BEGIN_SPIKES_HIGH; i < INDEX_BIGGEST_TIMESTAMP; i++)
            {
                var lineValue = _AllValues[i];
                if (lineValue.Timestamp == 0)
                {
                    _AllValues[i] = item;
                    if (i != _IndexHighSpikesSmallestValue && currentValue < _AllValues[_IndexHighSpikesSmallestValue].Value)
                    {
                        _IndexHighSpikesSmallestValue = i;
                    }
                    return true;
                }
            }

            var minInArray = _AllValues[_IndexHighSpikesSmallestValue].Value;
            if (minInArray < currentValue)
            {
                _AllValues[_IndexHighSpikesSmallestValue] = item;

                int newIndexOfBiggest = INDEX_BEGIN_SPIKES_HIGH;
                for (int i = INDEX_BEGIN_SPIKES_HIGH + 1; i < INDEX_BIGGEST_TIMESTAMP; i++)
                {
                    if (_AllValues[i].Value < _AllValues[newIndexOfBiggest].Value)
                    {
                        newIndexOfBiggest = i;
                    }
                }
                _IndexHighSpikesSmallestValue = newIndexOfBiggest;
                return true;
            }

            // Special case: Check for equality and shift to the right if
            // possible in this case.
            if (Math.Abs(minInArray - currentValue) < FLOAT_COMPARE_THRESHOLD)
            {
                // Slot 4 counts as the upper half here, so ties there move later and ties in slot
                // 3 move earlier.
                var isSpikeInUpperRange = _IndexHighSpikesSmallestValue >= INDEX_BEGIN_SPIKES_HIGH + 1;
                if (isSpikeInUpperRange && item.Timestamp > _AllValues[_IndexHighSpikesSmallestValue].Timestamp && !item.Equals(_AllValues[INDEX_BIGGEST_TIMESTAMP]))
                {
                    _AllValues[_IndexHighSpikesSmallestValue] = item;
                    return true;
                }
                else if (!isSpikeInUpperRange && item.Timestamp < _AllValues[_IndexHighSpikesSmallestValue].Timestamp && !item.Equals(_AllValues[INDEX_SMALLEST_TIMESTAMP]))
                {
                    _AllValues[_IndexHighSpikesSmallestValue] = item;
                    return true;
                }
            }

            return false;
        }
    } // End class.


    /// <summary>
    /// Stored by value in bins and buffers. The default instance, UNDEFINED, has timestamp 0, which
    /// the line code treats as no value.
    /// </summary>
    internal readonly struct TrendLineValue : IEquatable<TrendLineValue>
    {
        /// <summary>
        /// A default instance of <see cref="TrendLineValue"/>.
        /// </summary>
        public static readonly TrendLineValue UNDEFINED;

        /// <summary>
        /// The timestamp of the value.
        /// </summary>
        public Int64 Timestamp { get; }

        /// <summary>
        /// The value.
        /// </summary>
        public Single Value { get; }

        /// <summary>
        /// A value indicating whether this value is interpolated.
        /// </summary>
        /// <remarks>
        /// Defaults to <c>false</c>;
        /// </remarks>
        public bool IsInterpolated { get; }

        /// <summary>
        /// The string value of the trend value.
        /// </summary>
        public String StringValue { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="TrendLineValue"/> struct using a
        /// <see cref="TrendValue"/>.
        /// </summary>
        /// <param name="trendValue">Trend value.</param>
        public TrendLineValue(TrendValue trendValue)
        {
            Timestamp = trendValue.TimeStampMs;
            Value = trendValue.Value;
            IsInterpolated = false;

            // Only TrendStringValue inputs carry a string; all others get null.
            if(trendValue is TrendStringValue stringValue)
            {
                StringValue = stringValue.StringValue;
            }
            else
            {
                StringValue = null;
            }
        }

        public TrendLineValue(long timestamp, float value, bool isInterpolated, String stringValue = null)
        {
            Timestamp = timestamp;
            Value = value;
            IsInterpolated = isInterpolated;
            StringValue = stringValue;
        }

        public override string ToString()
        {
            // Empty values print as "--". Invariant culture keeps the text the same regardless of
            // machine settings.
            var valueStr = Timestamp == 0 ? "--" : Value.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
            var timeStampStr = Timestamp == 0 ? "--" : DateTimeUtilities.UnixMsToDateTime(Timestamp).ToString("dd.MM.yy HH:mm:ss.fff", CultureInfo.InvariantCulture);
            return "{" + nameof(TrendLineValue) + ": Timestamp=" + timeStampStr + "; Value=" + valueStr + "}" + (IsInterpolated ? " (interpolated)" : "");
        }

        /// <inheritdoc/>
        public bool Equals(TrendLineValue other)
        {
            // float.Equals treats two NaN values as equal, unlike ==, so NaN points still compare
            // equal here and are merged by Distinct.
            return Timestamp == other.Timestamp &&
                IsInterpolated == other.IsInterpolated &&
                Value.Equals(other.Value) &&
                StringValue == other.StringValue;
        }

        /// <inheritdoc/>
        public override bool Equals(object? obj)
        {
            if(obj is TrendLineValue other)
            {
                return Equals(other);
            }

            return false;
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // StringValue is left out of the hash. This still agrees with Equals, since equal
            // values share the three hashed fields.
            return HashCode.Combine(Timestamp, IsInterpolated, Value);
        }

        public static bool operator ==(TrendLineValue left, TrendLineValue right) => left.Equals(right);
        public static bool operator !=(TrendLineValue left, TrendLineValue right) => !left.Equals(right);

        static TrendLineValue()
        {
            UNDEFINED = new TrendLineValue();
        }
    } // End struct.
} // End namespace.
