/*
 * Holds one trend line as an OxyPlot line series drawn directly from a fixed-size point array.
 * Each UpdateDataPoints call rewrites that array from the start with the whole update. Timestamps
 * are stored as axis doubles and values in the scaled form set by the current offset, value-at-0
 * and value-at-100. The perpendicular modes insert an extra point at each value change so the line
 * steps. Tracker lookups and averages search the same array and convert values back with the same
 * scale. One lock covers the array, its last valid index and the rescaling done on a configuration
 * change.
 */
using System;
using System.Runtime.CompilerServices;
using Logging;
using Org.BouncyCastle.Utilities.Date;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Visualization.App.Model.TrendSystem;
using Visualization.App.Model.TrendSystem.Config.Tabs;
using Visualization.App.Model.TrendSystem.Service.Data;
using Visualization.App.Utils;

namespace Visualization.App.ViewModel.SubContent.TrendSystem.OxyPlot
{
    internal sealed class TrendLineSeries : LineSeries
    {
        #region Constants

        /// <summary>
        /// The thickness of the highlighted stroke is defined as the current thickness of the stroke plus a delta stored in this constant.
        /// </summary>
        private const double HIGHLIGHT_STROKE_THICKNESS_DELTA = 2;

        /// <summary>
        /// The tolerance value used to compare doubles for changes in the stored values.
        /// </summary>
        private const double SCALE_TOLERANCE = 0.000001;

        #endregion Constants

        #region Enums

        /// <summary>
        /// InclinedChanges joins consecutive samples directly; the other two modes add a step point
        /// at each value change, and IntegerStringPair also keeps a string per point.
        /// </summary>
        private enum UpdateMode
        {
            InclinedChanges = 0,
            PerpendicularChanges = 1,
            IntegerStringPair = 2
        }

        #endregion Enums

        #region Backing Fields

        /// <summary>
        /// Guards _Points, _PointStringValues, _LastValidPointIndex and rescaling; writers,
        /// averages, copies and tracker searches all take it.
        /// </summary>
        private readonly object _PointsUpdateLock = new object();
        /// <summary>
        /// Capacity is fixed at construction. Slots past the current data hold DataPoint.Undefined
        /// once cleared; X is a DateTimeAxis double and Y a scaled value.
        /// </summary>
        private readonly DataPoint[] _Points;
        /// <summary>
        /// Parallel to _Points by index and only allocated for IntegerStringPair, otherwise null;
        /// every use is guarded by the mode, a flag or a null-conditional.
        /// </summary>
        private readonly string[] _PointStringValues;
        private readonly UpdateMode _UpdateMode;
        /// <summary>
        /// Minus one means no data; otherwise it is the index of the last defined point and the
        /// upper bound for searches, averages and copies.
        /// </summary>
        private int _LastValidPointIndex = -1;
        /// <summary>
        /// The scale baked into every stored Y; it must match the buffer, so later changes go
        /// through ApplyConfigurationScale, which rewrites the points.
        /// </summary>
        private double _CurrentOffset;
        private double _CurrentValueAt100;
        private double _CurrentValueAt0;
        private TrendLineConfiguration _BackingFieldConfiguration;

        #endregion Backing Fields

        #region Properties

        #region Backing Field Properties

        public TrendLineConfiguration Configuration
        {
            get => _BackingFieldConfiguration;
            private set => _BackingFieldConfiguration = value;
        }

        #endregion Backing Field Properties

        public ITrendLine TrendLineInfo { get; }

        /// <summary>
        /// The identifier of this trend line.
        /// </summary>
        public string LineId => Configuration.CombinedId;

        /// <summary>
        /// True from construction until the first UpdateDataPoints call, even an empty one, and
        /// never set back to true.
        /// </summary>
        public bool IsEmpty { get; private set; } = true;

        public Axis Axis { get; set; }

        #endregion Properties

        public TrendLineSeries(ITrendLine trendLine,
                               TrendLineConfiguration initialConfiguration)
        {
            TrendLineInfo = trendLine ?? throw new ArgumentNullException(nameof(trendLine));
            Configuration = initialConfiguration ?? throw new ArgumentNullException(nameof(initialConfiguration), "Cannot init a trend line series without a configuration!");

            // The configuration must describe the same value as the trend line; a mismatch throws
            // before any buffer is allocated.
            if (trendLine.ValueId != initialConfiguration.ValueId)
                throw new ArgumentException("The trend line and the trend line configuration value IDs do not match!");

            // The mode, and with it the buffer sizes, is fixed for the life of the series.
            _UpdateMode = DetermineUpdateMode(trendLine.ValueType);
            InitializeItemsSource(_UpdateMode, out _Points, out _PointStringValues);

            // No smoothing is applied, so the line between points is straight.
            InterpolationAlgorithm = null;
            CanTrackerInterpolatePoints = true;
            LineJoin = LineJoin.Bevel;
            // Zero so no point is dropped for being too close to its neighbour.
            MinimumSegmentLength = 0d;
            Selectable = false;
            // The series reads the shared array itself, so in-place writes by the update methods
            // show on the next redraw without reassigning ItemsSource.
            ItemsSource = _Points;

            // Sets the scale fields directly without rescaling, since the buffer still holds only
            // undefined points.
            ApplyInitialConfiguration(initialConfiguration);
        }

        #region Public

        /// <summary>
        /// Changes stroke thickness of this series.
        /// </summary>
        /// <param name="doHighlight">
        ///   <paramref name="true"/> to highlight the series (set a bigger stroke thickness),
        ///   <paramref name="false"/> to dim the series (set the default stroke thickness).
        /// </param>
        public void Highlight(bool doHighlight)
        {
            // Thickness is read from the configuration each time, so dimming restores the
            // configured value. For example, 1 becomes 3 when highlighted and 1 again when dimmed.
            var configThickness = _BackingFieldConfiguration?.LineThickness;

            if (!configThickness.HasValue)
                return;

            var plotModel = PlotModel;

            // Without an attached plot model the stroke is left unchanged as well.
            if (plotModel?.SyncRoot is null)
                return;

            if (doHighlight)
                configThickness = GetHighlightStrokeThickness(configThickness.Value);

            StrokeThickness = configThickness.Value;

            // Redraws without asking the series to update their data, holding the model's SyncRoot
            // while doing so.
            lock (plotModel.SyncRoot)
                plotModel.InvalidatePlot(false);
        }

        /// <summary>
        /// Updates the trend line series with new data.
        /// </summary>
        /// <param name="update">The data update containing timestamps and values to be set.</param>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public void UpdateDataPoints(ReadOnlySpan<TrendLineValue> update)
        {
            // Cleared before taking the lock, and even when the update holds no entries.
            if (IsEmpty)
                IsEmpty = false;

            lock (_PointsUpdateLock)
            {
                // The old last index tells the writers how far stale points can reach, so they can
                // stop clearing once past it.
                var lastValidPointIndexBefore = _LastValidPointIndex;
                _LastValidPointIndex = -1;

                switch (_UpdateMode)
                {
                    case UpdateMode.InclinedChanges:
                        // Each mode writes from index 0, so an update replaces the previous
                        // contents rather than appending to them.
                        _LastValidPointIndex = UpdateDataPointModeInclined(ref update,
                                                                           lastValidPointIndexBefore);
                        break;
                    case UpdateMode.PerpendicularChanges:
                        _LastValidPointIndex = UpdateDataPointsModePerpendicular(ref update,
                                                                                 lastValidPointIndexBefore);
                        break;
                    // Same step logic as PerpendicularChanges, plus storing each entry's string in
                    // the parallel buffer.
                    case UpdateMode.IntegerStringPair:
                        _LastValidPointIndex = UpdateDataPointsModePerpendicular(ref update,
                                                                                 lastValidPointIndexBefore,
                                                                                 true);
                        break;
                    default:
                        Logger.Default().Fatal("[TrendLineSeries.UpdateDataPoints] Update mode not implemented!");
                        throw new NotSupportedException("Internal update mode not implemented!");
                }
            }
        }

        /// <summary>
        /// Change the current configuration.
        /// </summary>
        /// <param name="configuration">The new configuration of this trend line.</param>
        public void UpdateConfiguration(TrendLineConfiguration configuration)
        {
            // Bad input is logged and ignored, leaving the current configuration in place; nothing
            // is thrown.
            if (configuration is null)
            {
                Logger.Default().Fatal("Tried to update a trend line series with a null configuration!");
                return;
            }

            // LineId also reads CombinedId, so only configurations for this same line are
            // accepted, compared ordinally.
            if (!configuration.CombinedId.Equals(Configuration.CombinedId, StringComparison.Ordinal))
            {
                Logger.Default().Fatal("Tried to set a trend line configuration with a different combined ID!");
                return;
            }

            // Replaced before rescaling. ApplyConfigurationScale compares the new values with the
            // scale fields, not with the old configuration object.
            Configuration = configuration;
            ApplyConfigurationScale(configuration);

            IsVisible = configuration.IsEnabled;
            StrokeThickness = configuration.LineThickness;

            var color = configuration.LineColor;
            Color = OxyColor.FromArgb(color.A, color.R, color.G, color.B);
        }

        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public TrendLineValue GetTrackerValue(DataPoint trackerPoint)
        {
            // The timestamp is built from the tracker X, not from a stored sample, so it is the
            // tracker position turned back into Unix milliseconds.
            if (TryGetTrackerPointValue(ref trackerPoint, out var unscaledValue, out var stringValue))
                return new TrendLineValue(DateTimeUtilities.DateTimeToUnixMs(DateTimeAxis.ToDateTime(trackerPoint.X)),
                                          unscaledValue,
                                          false,
                                          stringValue);

            // Returned for an undefined tracker, a position outside the stored data, or an empty
            // buffer.
            return TrendLineValue.UNDEFINED;
        }

        /// <summary>
        /// Calculates the average of the values of this trend line for the passed range.
        /// </summary>
        /// <remarks>
        /// The returned average is <c>null</c> if the range end is earlier than range start or no valid data fell into the range.
        /// </remarks>
        /// <param name="rangeStart">The range start.</param>
        /// <param name="rangeEnd">The range end.</param>
        /// <returns>The average of the values.</returns>
        public double? GetAverage(DateTime rangeStart, DateTime rangeEnd)
        {
            // Equal start and end also give null, since the check uses greater-or-equal.
            if (rangeStart >= rangeEnd)
                return null;

            // Both ends are turned into the axis double form the buffer stores, so
            // CalculateAverage compares X values directly.
            var rangeEndDouble = DateTimeAxis.ToDouble(rangeEnd);
            var rangeStartDouble = DateTimeAxis.ToDouble(rangeStart);

            lock (_PointsUpdateLock)
                return CalculateAverage(rangeStartDouble, rangeEndDouble);
        }

        public TrendLineValue[] CopyCurrentBuffer()
        {
            lock (_PointsUpdateLock)
            {
                // An empty buffer yields the shared empty array, not null.
                if (_LastValidPointIndex < 0)
                    return Array.Empty<TrendLineValue>();

                // Only slots 0 to _LastValidPointIndex are copied, so the length follows the
                // current data, not the capacity.
                var result = new TrendLineValue[_LastValidPointIndex + 1];

                for (var idx = 0; idx <= _LastValidPointIndex; idx++)
                {
                    var point = _Points[idx];
                    var timestamp = DateTimeUtilities.DateTimeToUnixMs(DateTimeAxis.ToDateTime(point.X));
                    var value = Convert.ToSingle(point.Y);
                    // Null for every entry unless the series stores strings.
                    var strValue = _PointStringValues?[idx];
                    result[idx] = new TrendLineValue(timestamp,
                                                     value,
                                                     false,
                                                     strValue);
                }

                return result;
            }
        }

        #endregion Public

        #region Private

        #region Static Methods

        #region Line Initialisation Methods

        /// <summary>
        /// Integer-string pairs keep strings; string lists, digital and boolean values step; every
        /// other type is drawn inclined.
        /// </summary>
        private static UpdateMode DetermineUpdateMode(ITrendLine.Type type) => type switch
        {
            ITrendLine.Type.IntStringPair => UpdateMode.IntegerStringPair,
            ITrendLine.Type.StringList => UpdateMode.PerpendicularChanges,
            ITrendLine.Type.Digital => UpdateMode.PerpendicularChanges,
            ITrendLine.Type.Boolean => UpdateMode.PerpendicularChanges,
            _ => UpdateMode.InclinedChanges,
        };

        /// <summary>
        /// Prepares the item sources necessary for the trend line.
        /// </summary>
        /// <param name="updateMode">The update mode determining the number of entries and whether strings are stored.</param>
        private static void InitializeItemsSource(UpdateMode updateMode, out DataPoint[] pointBuffer, out string[] pointStringsBuffer)
        {
            int maxValuesCount;
            bool mustStoreStrings;

            // The perpendicular modes get the larger buffer. Updates longer than the capacity are
            // cut off by the writers.
            switch (updateMode)
            {
                case UpdateMode.InclinedChanges:
                    maxValuesCount = 1501;
                    mustStoreStrings = false;
                    break;
                case UpdateMode.PerpendicularChanges:
                    maxValuesCount = 3001;
                    mustStoreStrings = false;
                    break;
                case UpdateMode.IntegerStringPair:
                    maxValuesCount = 3001;
                    mustStoreStrings = true;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(updateMode), updateMode, "TrendLineSeries does not implement all update modes!");
            }

            pointBuffer = new DataPoint[maxValuesCount];
            // Every slot starts undefined, which is the state the NaN and Undefined checks in the
            // readers expect before the first update.
            Array.Fill(pointBuffer, DataPoint.Undefined);

            if (mustStoreStrings)
            {
                pointStringsBuffer = new string[maxValuesCount];
                // Strings start empty, not null, matching what the writers store for cleared
                // slots.
                Array.Fill(pointStringsBuffer, string.Empty);
            }
            else
            {
                pointStringsBuffer = null;
            }
        }

        #endregion Line Initialisation Methods

        /// <summary>
        /// Calculates a new average value between the range defined by the two parameters.
        /// </summary>
        /// <param name="rangeStart">The range start.</param>
        /// <param name="rangeEnd">The range end.</param>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private double? CalculateAverage(double rangeStart, double rangeEnd)
        {
            // No data, data wholly after the range or wholly before it give null before any
            // summing.
            if (_LastValidPointIndex < 0)
                return null;

            if (_Points[0].X > rangeEnd)
                return null;

            if (_Points[_LastValidPointIndex].X < rangeStart)
                return null;

            // variables for managing calculation
            double valuesSum = 0;
            double totalDuration = 0;
            // variables for managing the algorithm's process
            var startOfDuration = rangeStart;
            var alreadyInVisibleRange = false;
            var alreadyReachedRangeEnd = false;
            // variables for iteration
            var beforePoint = DataPoint.Undefined;
            double durationWithValue, valueWithDuration;
            int enumNo; DataPoint enumCurrent; double enumDuration; float enumNormalizedValue;
            // A step-wise, time-weighted average: each sample's absolute value counts for the time
            // until the next sample, clipped to the range. For example, points (0, 10) and (4, 20)
            // with range 1 to 6: 10 covers 1 to 4 and 20 covers 4 to 6, giving (30 + 40) / 5 = 14.
            for (enumNo = 0; enumNo <= _LastValidPointIndex; enumNo++)
            {
                enumCurrent = _Points[enumNo];

                if (!alreadyInVisibleRange)
                {
                    if (enumCurrent.X >= rangeStart)
                        alreadyInVisibleRange = true;
                    else
                    {
                        // Points before the range only remember themselves, so the last of them
                        // supplies the value in force at rangeStart.
                        beforePoint = enumCurrent;
                        continue;
                    }
                }

                enumDuration = Convert.ToDouble(enumCurrent.X - startOfDuration);

                // The first point at or past rangeEnd cuts its interval at rangeEnd, and the loop
                // ends after adding it.
                if (!alreadyReachedRangeEnd && enumCurrent.X >= rangeEnd)
                {
                    alreadyReachedRangeEnd = true;
                    enumDuration = rangeEnd - startOfDuration;
                }

                // With no point before rangeStart, the time before the first in-range sample is
                // not counted; averaging starts at that sample.
                if (beforePoint.Equals(DataPoint.Undefined))
                {
                    beforePoint = enumCurrent;
                    startOfDuration = enumCurrent.X;
                    continue;
                }

                // Stored Y is scaled, so it is converted back to absolute with the current scale
                // before weighting.
                enumNormalizedValue = ValueConversionUtil.ToAbsoluteValue(beforePoint.Y,
                                                                          _CurrentValueAt0,
                                                                          _CurrentValueAt100,
                                                                          _CurrentOffset);

                valueWithDuration = enumDuration * enumNormalizedValue;

                startOfDuration = enumCurrent.X;
                beforePoint = enumCurrent;

                totalDuration += enumDuration;
                valuesSum += valueWithDuration;

                if (alreadyReachedRangeEnd)
                    break;
            }

            // If the data end before rangeEnd, the last sample's value is held until rangeEnd, as
            // the 20 from 4 to 6 in the example above.
            if (!alreadyReachedRangeEnd && !beforePoint.Equals(DataPoint.Undefined))
            {
                durationWithValue = rangeEnd - beforePoint.X;
                enumNormalizedValue = ValueConversionUtil.ToAbsoluteValue(beforePoint.Y,
                                                                          _CurrentValueAt0,
                                                                          _CurrentValueAt100,
                                                                          _CurrentOffset);

                valueWithDuration = durationWithValue * enumNormalizedValue;

                totalDuration += durationWithValue;
                valuesSum += valueWithDuration;
            }

            // A zero total duration gives NaN or infinity, and both are mapped to null.
            var result = valuesSum / totalDuration;

            if (double.IsNaN(result) || double.IsInfinity(result))
                return null;

            return result;
        }

        private void ApplyInitialConfiguration(TrendLineConfiguration configuration)
        {
            _CurrentOffset = configuration.Offset;
            _CurrentValueAt0 = configuration.ValueAt0;
            _CurrentValueAt100 = configuration.ValueAt100;

            IsVisible = configuration.IsEnabled;
            StrokeThickness = configuration.LineThickness;

            var color = configuration.LineColor;
            Color = OxyColor.FromArgb(color.A, color.R, color.G, color.B);
        }

        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void ApplyConfigurationScale(in TrendLineConfiguration newConfiguration)
        {
            // Held for the whole rewrite, so no reader converts a point with the new scale before
            // that point has been rewritten.
            lock (_PointsUpdateLock)
            {
                var oldOffset = _CurrentOffset;
                var oldValueAt0 = _CurrentValueAt0;
                var oldValueAt100 = _CurrentValueAt100;

                _CurrentOffset = newConfiguration.Offset;
                _CurrentValueAt0 = newConfiguration.ValueAt0;
                _CurrentValueAt100 = newConfiguration.ValueAt100;

                // If all three values change by less than SCALE_TOLERANCE the points are left
                // alone, though the new values are still stored.
                if (Math.Abs(_CurrentOffset - oldOffset) < SCALE_TOLERANCE &&
                    Math.Abs(_CurrentValueAt0 - oldValueAt0) < SCALE_TOLERANCE &&
                    Math.Abs(_CurrentValueAt100 - oldValueAt100) < SCALE_TOLERANCE)
                    return;

                // Walks the whole capacity and skips undefined slots. Each Y is taken back to
                // absolute with the old scale and forward with the new one, so every point keeps
                // its absolute value.
                for (int pointIdx = 0; pointIdx < _Points.Length; pointIdx++)
                {
                    var point = _Points[pointIdx];

                    if (point.Equals(DataPoint.Undefined))
                        continue;

                    var oldValue = point.Y;
                    oldValue = ValueConversionUtil.ToAbsoluteValue(oldValue, oldValueAt0, oldValueAt100, oldOffset);
                    var newValue = ValueConversionUtil.ToPercentageValue(oldValue,
                                                                         _CurrentValueAt0,
                                                                         _CurrentValueAt100,
                                                                         _CurrentOffset);
                    _Points[pointIdx] = new DataPoint(point.X, newValue);
                }
            }
        }

        private int UpdateDataPointModeInclined(ref ReadOnlySpan<TrendLineValue> update,
                                                int lastValidPointIndexBefore,
                                                bool doFillStringBuffer = false)
        {
            // Starts at minus one, so an empty update returns minus one because no slot holds a
            // defined point.
            var indexOfLastValid = -1;

            // Points and update entries match one to one by index; entries past the capacity are
            // ignored.
            for (var i = 0; i < _Points.Length; i++)
            {
                if (i < update.Length)
                {
                    var entry = update[i];
                    // Unix milliseconds become DateTimeAxis doubles, the X form every reader
                    // assumes.
                    var xValue = DateTimeAxis.ToDouble(DateTimeUtilities.UnixMsToDateTime(entry.Timestamp));
                    var yValue = ValueConversionUtil.ToPercentageValue(entry.Value,
                                                                       _CurrentValueAt0,
                                                                       _CurrentValueAt100,
                                                                       _CurrentOffset);
                    _Points[i] = new DataPoint(xValue, yValue);

                    if (doFillStringBuffer)
                        _PointStringValues[i] = entry.StringValue ?? string.Empty;

                    indexOfLastValid = i;
                }
                else
                {
                    // Clearing continues one slot past the previous last valid index, or to the
                    // buffer end when there was no previous data. For example, old index 9 and an
                    // update of 5 clear slots 5 to 10.
                    _Points[i] = DataPoint.Undefined;

                    if (doFillStringBuffer)
                        _PointStringValues[i] = string.Empty;

                    if (lastValidPointIndexBefore < i &&
                        lastValidPointIndexBefore != -1)
                        break;
                }
            }

            return indexOfLastValid;
        }

        private int UpdateDataPointsModePerpendicular(ref ReadOnlySpan<TrendLineValue> update,
                                                      int lastValidPointIndexBefore,
                                                      bool doFillStringBuffer = false)
        {
            // As in the inclined mode, an empty update returns minus one.
            var indexOfLastValid = -1;
            // insertedPoints counts the step points added so far, so the buffer index is i +
            // insertedPoints. The loop ends when that index reaches the capacity, dropping the
            // rest of the update.
            for (int i = 0, insertedPoints = 0; (i + insertedPoints) < _Points.Length; i++)
            {
                if (i < update.Length)
                {
                    var entry = update[i];
                    var xValue = DateTimeAxis.ToDouble(DateTimeUtilities.UnixMsToDateTime(entry.Timestamp));
                    var yValue = ValueConversionUtil.ToPercentageValue(entry.Value,
                                                                       _CurrentValueAt0,
                                                                       _CurrentValueAt100,
                                                                       _CurrentOffset);

                    if (i > 0)
                    {
                        var lastEntry = update[i - 1];
                        // A change larger than 0.00001 first writes the new timestamp with the
                        // previous value, making a vertical step. For example, values 5 at t1 and
                        // 7 at t2 fill (t1, 5), (t2, 5), (t2, 7) in scaled form; equal values add
                        // no point.
                        if (Math.Abs(lastEntry.Value - entry.Value) > 0.00001)
                        {
                            var beforeY = ValueConversionUtil.ToPercentageValue(lastEntry.Value,
                                                                                _CurrentValueAt0,
                                                                                _CurrentValueAt100,
                                                                                _CurrentOffset);
                            var effectivePointIndex = i + insertedPoints;
                            _Points[effectivePointIndex] = new DataPoint(xValue, beforeY);

                            if (doFillStringBuffer)
                                _PointStringValues[effectivePointIndex] = lastEntry.StringValue ?? string.Empty;

                            insertedPoints++;
                        }
                    }

                    // The step point may take the last free slot; the entry itself is then not
                    // written and the loop ends.
                    if ((i + insertedPoints) < _Points.Length)
                    {
                        _Points[i + insertedPoints] = new DataPoint(xValue, yValue);
                        indexOfLastValid = i + insertedPoints;
                        if (doFillStringBuffer)
                            _PointStringValues[i + insertedPoints] = entry.StringValue ?? string.Empty;
                    }
                }
                else
                {
                    // Same clearing rule as the inclined mode, applied at buffer index i +
                    // insertedPoints.
                    _Points[i + insertedPoints] = DataPoint.Undefined;

                    if (doFillStringBuffer)
                        _PointStringValues[i + insertedPoints] = string.Empty;

                    if (lastValidPointIndexBefore < i &&
                        lastValidPointIndexBefore != -1)
                        break;
                }
            }

            return indexOfLastValid;
        }

        /// <summary>
        /// For example, a configured thickness of 1.5 gives 3.5.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double GetHighlightStrokeThickness(in double defaultStrokeThickness)
            => defaultStrokeThickness + HIGHLIGHT_STROKE_THICKNESS_DELTA;

        #endregion Static Methods

        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private bool TryGetTrackerPointValue(ref DataPoint trackerPoint,
                                             out float unscaledValue,
                                             out string stringValue)
        {
            unscaledValue = 0f;
            stringValue = string.Empty;

            // Undefined trackers and trackers left of the first sample are rejected; a NaN first X
            // means no data has been written yet.
            if (!trackerPoint.IsDefined())
                return false;

            if (trackerPoint.X < _Points[0].X ||
                double.IsNaN(_Points[0].X))
                return false;

            lock (_PointsUpdateLock)
            {
                if (_LastValidPointIndex < 0)
                    return false;

                // Rechecked under the lock against the current data bounds.
                if (_Points[0].X > trackerPoint.X ||
                    _Points[_LastValidPointIndex].X < trackerPoint.X)
                    return false;

                var lowerBound = 0;
                var upperBound = _LastValidPointIndex;
                var nearestLowerPointIdx = int.MinValue;

                // A binary search over X, which needs X ascending across the valid slots, so
                // updates must come in time order. The midpoint (lo + hi + 0.5) / 2, truncated,
                // equals the plain integer midpoint: lo 2 and hi 3 give 2.
                while (lowerBound <= upperBound)
                {
                    var currentIdx = (int)((lowerBound + upperBound + 0.5) / 2.0);
                    var currentX = _Points[currentIdx].X;

                    if (currentX > trackerPoint.X)
                        upperBound = currentIdx - 1;
                    else if (currentX < trackerPoint.X)
                    {
                        // Remembers the latest point left of the tracker for the fallback below.
                        nearestLowerPointIdx = currentIdx;
                        lowerBound = currentIdx + 1;
                    }
                    else
                    {
                        // At a step the buffer holds two points with the same X; the later one,
                        // carrying the new value, is used.
                        if (currentIdx < _Points.Length - 1 &&
                            _Points[currentIdx + 1].X == currentX)
                            currentIdx += 1;

                        var currentY = _Points[currentIdx].Y;
                        unscaledValue = ValueConversionUtil.ToAbsoluteValue(currentY,
                                                                            _CurrentValueAt0,
                                                                            _CurrentValueAt100,
                                                                            _CurrentOffset);

                        if (_UpdateMode == UpdateMode.IntegerStringPair)
                            stringValue = _PointStringValues[currentIdx] ?? string.Empty;

                        return true;
                    }
                }

                // With no exact match, the value of the last point before the tracker is held, so
                // even inclined lines report step-wise, not interpolated, values here.
                if (nearestLowerPointIdx != int.MinValue)
                {
                    var nearestLowerPointY = _Points[nearestLowerPointIdx].Y;
                    unscaledValue = ValueConversionUtil.ToAbsoluteValue(nearestLowerPointY,
                                                                        _CurrentValueAt0,
                                                                        _CurrentValueAt100,
                                                                        _CurrentOffset);
                    if (_UpdateMode == UpdateMode.IntegerStringPair)
                        stringValue = _PointStringValues[nearestLowerPointIdx] ?? string.Empty;

                    return true;
                }

                return false;
            }
        }

        #endregion Private
    }
}
