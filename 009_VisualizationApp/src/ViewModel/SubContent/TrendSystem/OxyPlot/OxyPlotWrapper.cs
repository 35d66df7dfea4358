/*
 * Keeps an OxyPlot PlotModel in step with trend line data and turns plot interaction into
 * statistics events. The model holds a primary vertical axis at index 0, a date-time horizontal
 * axis at index 1, and one extra right-side axis for each enabled line whose axis is shown. Line
 * series live both in the model's Series list and in a dictionary keyed by line id, and both are
 * changed together under the model's SyncRoot lock. OnTrendData pushes new values into the
 * matching series, redraws, and asks for fresh visible-range averages. Axis and tracker events
 * feed Rx subjects that sample them on background schedulers before the statistics and range
 * events are raised. Setup must run before tracker or rescale work, because that code reads the
 * axes by index 0 and 1.
 */
#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CDE.MVVM.Command;
using Common.Data;
using Common.Util;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Logging;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Visualization.App.Model.Settings;
using Visualization.App.Model.TrendSystem;
using Visualization.App.Model.TrendSystem.Config.Tabs;
using Visualization.App.Model.TrendSystem.Service;
using Visualization.App.Model.TrendSystem.Service.Callbacks;
using Visualization.App.Model.TrendSystem.Service.Data;
using Visualization.App.Utils;
using DataPoint = OxyPlot.DataPoint;
using LinearAxis = OxyPlot.Axes.LinearAxis;
using ScreenPoint = OxyPlot.ScreenPoint;

namespace Visualization.App.ViewModel.SubContent.TrendSystem.OxyPlot
{
    internal sealed class OxyPlotWrapper : ITrendUpdatesObserver, IDisposable, ITrendLineHighlighter
    {
        /// <summary>
        /// Smallest span the primary vertical axis and every secondary axis may be zoomed to, in
        /// axis units.
        /// </summary>
        private const double AXIS_VERTICAL_MIN_RANGE = 0.1;
        public const int AXIS_KEY_VERTICAL = 0;

        private const string AXIS_VERTICAL_STRING_FORMAT = "N1";

        /// <summary>
        /// Five seconds. It is the default for MinimumAllowedRange, the floor used outside live
        /// mode in UpdateHorizontalRangeBoundaries, and the source of the horizontal axis
        /// MinimumRange.
        /// </summary>
        private static readonly TimeSpan AXIS_HORIZONTAL_MIN_RANGE = TimeSpan.FromSeconds(5);
        private const string AXIS_HORIZONTAL_DEFAULT_STRING_FORMAT = "HH:mm:ss\ndd.MM.yyyy";

        /// <summary>
        /// Tracker positions are sampled at this interval, so a moving mouse causes at most one
        /// statistics update per 700 ms.
        /// </summary>
        private static readonly TimeSpan TRACKER_SAMPLE_INTERVAL = TimeSpan.FromMilliseconds(700);
        private static readonly TimeSpan UPDATE_VISIBLE_AVERAGE_STATISTICS_SAMPLE_INTERVAL = TimeSpan.FromMilliseconds(1000);
        private static readonly TimeSpan VISIBLE_PLOT_RANGE_CHANGED_SAMPLE_INTERVAL = TimeSpan.FromMilliseconds(1000);
        /// <summary>
        /// Static, so every instance shares this scheduler. An EventLoopScheduler runs its work on
        /// one dedicated thread, which keeps tracker statistics updates from overlapping each
        /// other.
        /// </summary>
        private static readonly IScheduler TRACKER_CHANGED_SCHEDULER = new EventLoopScheduler();

        private const int SECONDARY_AXIS_DISTANCE = 10;
        public const int AXIS_KEY_HORIZONTAL = 1;
        /// <summary>
        /// Extra millisecond added to the end of the visible range in UpdateHorizontalRangeVisible.
        /// GetHorizontalRange subtracts it again, so the two methods round-trip the same range.
        /// </summary>
        private const int AXIS_HORIZONTAL_EXTRA_MS_FLICKERING_FIX = 1;
        private readonly ILog _Logger = Logger.Default();
        /// <summary>
        /// OnTrendData switches from a sequential loop to Parallel.ForEach once a batch holds this
        /// many line updates.
        /// </summary>
        private const int UPDATE_PARALLEL_IF_GREATER_OR_EQUAL = 50;

        /// <summary>
        /// Every change to Series or Axes in this class happens under this model's SyncRoot lock,
        /// so a render never sees a half-updated model.
        /// </summary>
        public PlotModel OxyPlotModel { get; } = new ViewResolvingPlotModel();

        /// <summary>
        /// The minimum allow range for a valid plot.
        /// </summary>
        public TimeSpan MinimumAllowedRange { get; set; } = AXIS_HORIZONTAL_MIN_RANGE;

        private bool _IsOxyPlotConfigured;
        /// <summary>
        /// Gates nearly every InvalidatePlot call. While it is false, data and configuration
        /// changes are stored but not redrawn, and OnTrendData does not request new averages.
        /// </summary>
        private bool _IsOxyPlotInvalidationEnabled;

        private BehaviorSubject<ScreenPoint?>? _TrackerPositionChangedSubject;
        private Subject<Unit>? _UpdateVisibleAverageStatisticsSubject;
        private BehaviorSubject<TimeStampRange>? _VisibleRangeChangedSubject;

        private IDisposable? _TrackerPositionChangedSubscription;
        private IDisposable? _UpdateVisibleAverageStatisticsSubscription;
        private IDisposable? _VisibleRangeChangedSubscription;

        /// <summary>
        /// Maps line id to series and mirrors OxyPlotModel.Series. Add, remove and replace update
        /// both together, and lookups by incoming updates, configuration changes and highlighting
        /// go through this dictionary.
        /// </summary>
        private readonly ConcurrentDictionary<string, TrendLineSeries> _TrendLines =
            new ConcurrentDictionary<string, TrendLineSeries>();

        private readonly DateTimeAxis _HorizontalAxis;
        /// <summary>
        /// Time added on both sides of a requested range before it is applied to the horizontal
        /// axis. GetHorizontalRange removes it again when reading the range back.
        /// </summary>
        private readonly TimeSpan _HorizontalPadding;

        /// <summary>
        /// Reused for each average computation. It is copied into an immutable dictionary before
        /// the event is raised, so later clears don't affect handlers.
        /// </summary>
        private readonly Dictionary<string, double?> _VisibleAverageStatisticBuffer =
            new Dictionary<string, double?>();

        private readonly LinearAxis _VerticalAxis;

        /// <summary>
        /// Last primary vertical range that triggered a secondary rescale. Both values start at 0,
        /// so the first transform change away from 0 always rescales.
        /// </summary>
        private double _OldPrimaryVerticalActualMin;
        private double _OldPrimaryVerticalActualMax;

        /// <summary>
        /// Only builds the two primary axes. They join the model in Setup, and the Rx pipelines are
        /// created in SetupReactiveSubjects.
        /// </summary>
        public OxyPlotWrapper(TimeSpan horizontalPadding)
        {
            this._HorizontalPadding = horizontalPadding;
            this._HorizontalAxis = this.CreateHorizontalAxis();
            this._VerticalAxis = OxyPlotWrapper.CreateVerticalAxis();
        }

        public event EventHandler<TrackerStatisticsChangedEventArgs>? OnTrackerStatisticsChanged;
        public event EventHandler<VisibleRangeStatisticsChangedEventArgs>? OnVisibleRangeStatisticsChanged;
        public event EventHandler<VisiblePlotRangeChangedEventArgs>? OnVisiblePlotRangeChanged;

        /// <summary>
        /// Creates the subjects for visible average statistics and visible range changes and their subscribers.
        /// </summary>
        public void SetupReactiveSubjects()
        {
            // Calling this again first disposes the previous subscription and subject, so repeated
            // setup does not leave a second pipeline running.
            if (this._UpdateVisibleAverageStatisticsSubject is not null ||
                this._UpdateVisibleAverageStatisticsSubscription is not null)
            {
                this._UpdateVisibleAverageStatisticsSubscription.SafeDispose();
                this._UpdateVisibleAverageStatisticsSubject.SafeDispose();
            }

            // Each axis change pushes a Unit here. Sampling at one second means a burst of pan or
            // zoom steps causes a single average computation on the task pool.
            this._UpdateVisibleAverageStatisticsSubject = new Subject<Unit>();
            this._UpdateVisibleAverageStatisticsSubscription = this._UpdateVisibleAverageStatisticsSubject
                .Sample(UPDATE_VISIBLE_AVERAGE_STATISTICS_SAMPLE_INTERVAL)
                .SubscribeOn(TaskPoolScheduler.Default)
                .ObserveOn(TaskPoolScheduler.Default)
                .Latest()
                .Subscribe(
                    x => this.UpdateVisibleAverageStatistics(x),
                    ex => this._Logger.Error(nameof(this._UpdateVisibleAverageStatisticsSubject), ex)
                );

            if (this._VisibleRangeChangedSubject is not null
                || this._VisibleRangeChangedSubscription is not null)
            {
                this._VisibleRangeChangedSubscription.SafeDispose();
                this._VisibleRangeChangedSubject.SafeDispose();
            }

            // The behavior subject is seeded with the current range. DistinctUntilChanged below
            // then drops samples that repeat the last range, so OnVisiblePlotRangeChanged fires
            // only when the range really moves.
            var latestRange = this.GetHorizontalRange();
            this._VisibleRangeChangedSubject = new BehaviorSubject<TimeStampRange>(latestRange);
            this._VisibleRangeChangedSubscription = this._VisibleRangeChangedSubject
                .Sample(VISIBLE_PLOT_RANGE_CHANGED_SAMPLE_INTERVAL)
                .SubscribeOn(TaskPoolScheduler.Default)
                .ObserveOn(TaskPoolScheduler.Default)
                .DistinctUntilChanged()
                .Latest()
                .Subscribe(
                    this.NotifyVisiblePlotRangeChanged,
                    ex => this._Logger.Error(nameof(this._UpdateVisibleAverageStatisticsSubject), ex)
                );
        }

        /// <summary>
        /// Tears down all three pipelines and nulls the fields. The null-conditional pushes
        /// elsewhere then become no-ops until SetupReactiveSubjects runs again. The tracker
        /// pipeline is rebuilt lazily by the next tracker event.
        /// </summary>
        public void DisposeReactiveSubjects()
        {
            this._TrackerPositionChangedSubscription?.Dispose();
            this._TrackerPositionChangedSubscription = null;
            this._TrackerPositionChangedSubject?.Dispose();
            this._TrackerPositionChangedSubject = null;

            this._UpdateVisibleAverageStatisticsSubscription?.Dispose();
            this._UpdateVisibleAverageStatisticsSubscription = null;
            this._UpdateVisibleAverageStatisticsSubject?.Dispose();
            this._UpdateVisibleAverageStatisticsSubject = null;

            this._VisibleRangeChangedSubscription?.Dispose();
            this._VisibleRangeChangedSubscription = null;
            this._VisibleRangeChangedSubject?.Dispose();
            this._VisibleRangeChangedSubject = null;
        }

        /// <summary>
        /// Removes every series from both the model and the dictionary in one locked step.
        /// Secondary axes are left in place.
        /// </summary>
        public void ClearOxyPlotModel()
        {
            lock (this.OxyPlotModel.SyncRoot)
            {
                this.OxyPlotModel.Series.Clear();
                this._TrendLines.Clear();
                this.OxyPlotModel.InvalidatePlot(true);
            }
        }

        public void Setup()
        {
            // Only the first call configures the model. Later calls return at once, even if the
            // culture settings have changed since.
            if (this._IsOxyPlotConfigured)
                return;

            lock (this.OxyPlotModel.SyncRoot)
            {
                // Workaround since source cannot be passed over apparently..
                var appSettings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings;
                this.OxyPlotModel.Culture = appSettings?.CultureSettings.UiCulture;

                this.OxyPlotModel.PlotAreaBorderColor = OxyColor.FromUInt32(0xFFEFEFEF);
                // Insertion order matters: the vertical axis becomes Axes[0] and the horizontal
                // axis Axes[1]. RescaleSecondaryAxis, UpdateTrackerRelatedStatistics and
                // UpdateSecondaryAxes all index the axes on that basis.
                this.OxyPlotModel.Axes.Clear();
                this.OxyPlotModel.Axes.Add(this._VerticalAxis);
                this.OxyPlotModel.Axes.Add(this._HorizontalAxis);
            }

            this._IsOxyPlotConfigured = true;
        }

        /// <summary>
        /// Builds the horizontal label format from the UI culture: long time pattern, a newline,
        /// then short date pattern. A blank pattern or any exception while reading settings falls
        /// back to the default format.
        /// </summary>
        private string GetDateAxisStringFormat()
        {
            try
            {
                var dtFormat = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings.CultureSettings.UiCulture
                    .DateTimeFormat;
                var shortDatePattern = dtFormat.ShortDatePattern;
                var longTimePattern = dtFormat.LongTimePattern;

                if (string.IsNullOrWhiteSpace(shortDatePattern) || string.IsNullOrWhiteSpace(longTimePattern))
                {
                    this._Logger.Error(
                        $"[{nameof(this.GetDateAxisStringFormat)}] Invalid date or time pattern. Date='{shortDatePattern}', Time='{longTimePattern}'");
                    return OxyPlotWrapper.AXIS_HORIZONTAL_DEFAULT_STRING_FORMAT;
                }

                // For the en-US culture this yields "h:mm:ss tt\nM/d/yyyy", so time and date
                // appear on two label lines.
                return $"{longTimePattern}\n{shortDatePattern}";
            }
            catch (Exception e)
            {
                this._Logger.Error($"[{nameof(this.GetDateAxisStringFormat)}]", e);
            }

            return OxyPlotWrapper.AXIS_HORIZONTAL_DEFAULT_STRING_FORMAT;
        }

        /// <summary>
        /// Update the overlapping secondary axis.
        /// </summary>
        private void VerticalAxisOnTransformChanged(object? sender, EventArgs e)
        {
            // Runs on every transform change of the primary vertical axis, which can be frequent.
            // A null sender ends the call.
            var primaryVerticalAxis = (Axis?)sender;
            if (primaryVerticalAxis is null)
                return;  // Abort

            // Rescales only when the actual maximum or minimum moved by more than 0.01. For
            // example, a change from 0–100 to 0–100.005 is ignored, while 0–100 to 0–100.02
            // rescales.
            if (!(Math.Abs(primaryVerticalAxis.ActualMaximum - this._OldPrimaryVerticalActualMax) > 0.01) &&
                !(Math.Abs(primaryVerticalAxis.ActualMinimum - this._OldPrimaryVerticalActualMin) > 0.01))
            {
                return;
            }

            // The stored values are updated only after a rescale, so small drifts add up until
            // together they pass the threshold.
            this.RescaleSecondaryAxis();
            this._OldPrimaryVerticalActualMax = primaryVerticalAxis.ActualMaximum;
            this._OldPrimaryVerticalActualMin = primaryVerticalAxis.ActualMinimum;
        }

        /// <summary>
        /// Any AxisChanged event on the primary vertical axis, such as a pan, rescales without the
        /// threshold check.
        /// </summary>
        private void VerticalAxisOnAxisChanged(object? sender, AxisChangedEventArgs e)
        {
            this.RescaleSecondaryAxis();
        }

        /// <summary>
        /// Affects only calls made after it. Nothing is redrawn when invalidation is switched back
        /// on.
        /// </summary>
        public void EnableInvalidate(in bool enable)
        {
            this._IsOxyPlotInvalidationEnabled = enable;
        }

        /// <summary>
        /// Each call with true attaches another set of handlers, so true and false calls have to be
        /// paired to avoid duplicate statistics and rescales.
        /// </summary>
        public void EnableOxyplotModelEvents(bool subscribe)
        {
            lock (this.OxyPlotModel.SyncRoot)
            {
                if (subscribe)
                {
                    this._HorizontalAxis.AxisChanged += this.OxyPlotModel_HorizontalDateTimeAxisChanged;
                    this._VerticalAxis.AxisChanged += this.VerticalAxisOnAxisChanged;
                    this._VerticalAxis.TransformChanged += this.VerticalAxisOnTransformChanged;
                    this.OxyPlotModel.TrackerChanged += this.OxyPlotModel_TrackerChanged;
                }
                else
                {
                    this._HorizontalAxis.AxisChanged -= this.OxyPlotModel_HorizontalDateTimeAxisChanged;
                    this._VerticalAxis.AxisChanged -= this.VerticalAxisOnAxisChanged;
                    this._VerticalAxis.TransformChanged -= this.VerticalAxisOnTransformChanged;
                    this.OxyPlotModel.TrackerChanged -= this.OxyPlotModel_TrackerChanged;
                }
            }
        }

        /// <summary>
        /// Swaps the whole set of lines. Without reuse, every entry gets a new series, including
        /// entries that are not selected. With reuse, unselected entries are skipped and existing
        /// series are kept.
        /// </summary>
        public void ReplaceConfiguredTrendLines(
            IReadOnlyList<(ITrendLine line, TrendLineConfiguration configuration)> trendLineConfigurations,
            bool doReuseExisting)
        {
            if (doReuseExisting)
            {
                this.ReplaceConfiguredTrendLinesReuseExisting(trendLineConfigurations);
                return;
            }

            // The series are built outside the lock, so the locked section only swaps lists and
            // the render thread is blocked for a shorter time.
            var newTrendLineSeries = new List<TrendLineSeries>(trendLineConfigurations.Count);
            for (var index = 0; index < trendLineConfigurations.Count; index++)
            {
                var (line, configuration) = trendLineConfigurations[index];
                var series = new TrendLineSeries(line, configuration);
                newTrendLineSeries.Add(series);
            }

            lock (this.OxyPlotModel.SyncRoot)
            {
                this.OxyPlotModel.Series.Clear();
                this._TrendLines.Clear();

                for (var index = 0; index < newTrendLineSeries.Count; index++)
                {
                    var series = newTrendLineSeries[index];
                    // A repeated line id keeps the first series. The later one is logged and left
                    // out of the model.
                    if (!this._TrendLines.TryAdd(series.LineId, series))
                    {
                        this._Logger.Error("Failed to add trend line series!");
                        continue;
                    }

                    this.OxyPlotModel.Series.Add(series);
                }

                // Secondary axes are rebuilt from the new dictionary, which also rescales them
                // against the primary axis.
                this.UpdateSecondaryAxes();

                if (this._IsOxyPlotInvalidationEnabled)
                    this.OxyPlotModel.InvalidatePlot(true);
            }
        }

        /// <summary>
        ///     Adds a new configured smart line and corresponding real values to the plot. Invalidates the plot to enforce
        ///     redrawing.
        /// </summary>
        /// <param name="trendLine"></param>
        /// <param name="initialConfiguration"></param>
        public void AddTrendLine(ITrendLine? trendLine, TrendLineConfiguration? initialConfiguration)
        {
            // The series is built before the lock is taken. A duplicate line id is logged and the
            // new series is thrown away.
            var trendLineSeries = new TrendLineSeries(trendLine, initialConfiguration);

            lock (this.OxyPlotModel.SyncRoot)
            {
                // An id that is already in the dictionary stops the series from being added to
                // the model.
                if (!this._TrendLines.TryAdd(trendLineSeries.LineId, trendLineSeries))
                {
                    this._Logger.Error("Failed to add trend line configuration to current used configurations!");
                    return;
                }

                this.OxyPlotModel.Series.Add(trendLineSeries);

                // Secondary axes are rebuilt only when the new line shows its own axis, because
                // other lines don't change the axis set.
                if (trendLineSeries.Configuration.IsAxisVisible)
                    this.UpdateSecondaryAxes();

                if (this._IsOxyPlotInvalidationEnabled)
                    this.OxyPlotModel.InvalidatePlot(true);
            }
        }

        /// <summary>
        /// Looks the series up by CombinedId. A configuration whose id was never added is logged
        /// and has no effect.
        /// </summary>
        public void RemoveTrendLine(TrendLineConfiguration lineConfiguration)
        {
            if (lineConfiguration == null)
                return;

            lock (this.OxyPlotModel.SyncRoot)
            {
                if (!this._TrendLines.TryRemove(lineConfiguration.CombinedId, out var series))
                {
                    this._Logger.Error(
                        "Tried to remove line series that was not added yet: " + lineConfiguration.ValueId);
                    return;
                }

                this.OxyPlotModel.Series.Remove(series);

                // Axes are rebuilt only if the removed line had a visible axis. Its series Axis
                // link is not used after the removal.
                if (lineConfiguration.IsAxisVisible)
                    this.UpdateSecondaryAxes();

                if (this._IsOxyPlotInvalidationEnabled)
                    this.OxyPlotModel.InvalidatePlot(true);
            }
        }

        /// <summary>
        /// Applies a batch of configuration changes under one lock. Flags are collected across the
        /// batch, so the axes are rebuilt, rescaled and redrawn at most once, however many lines
        /// changed.
        /// </summary>
        public void UpdateTrendLineConfigurationRange(
            IReadOnlyCollection<(TrendLineConfiguration? oldConfiguration, TrendLineConfiguration newConfiguration)>
                updates)
        {
            lock (this.OxyPlotModel.SyncRoot)
            {
                var needsInvalidation = false;
                var needsSecondaryAxisRecreation = false;
                var needsSecondaryAxisRescale = false;
                var lineSeriesConfigurationUpdated = false;
                foreach (var (outdatedLineConfiguration, lineConfiguration) in updates)
                {
                    var lineId = lineConfiguration.CombinedId;
                    // A null old configuration makes each comparison true, because a value
                    // compared with null is unequal. A brand-new configuration therefore counts as
                    // changed in every field.
                    var isEnabledChanged = lineConfiguration.IsEnabled != outdatedLineConfiguration?.IsEnabled;
                    var isAxisVisibleChanged =
                        lineConfiguration.IsAxisVisible != outdatedLineConfiguration?.IsAxisVisible;
                    var isColorChanged = lineConfiguration.LineColor != outdatedLineConfiguration?.LineColor;
                    var ranges = lineConfiguration.ValueAt0 != outdatedLineConfiguration?.ValueAt0 ||
                                 lineConfiguration.ValueAt100 != outdatedLineConfiguration?.ValueAt100 ||
                                 lineConfiguration.Offset != outdatedLineConfiguration?.Offset;

                    var doUpdateGraphics = isEnabledChanged || ranges || isAxisVisibleChanged || isColorChanged;

                    if (!this._TrendLines.TryGetValue(lineId, out var series))
                    {
                        this._Logger.Error(
                            "Failed to fetch trend line series, while updating it's configuration.");
                        // A missing line is skipped. The rest of the batch, the axis update and
                        // the invalidation below still run.
                        continue;
                    }

                    lineSeriesConfigurationUpdated = true;
                    series.UpdateConfiguration(lineConfiguration);

                    if (doUpdateGraphics)
                    {
                        // Enabled, axis visibility or color changes need new axis objects, since
                        // each axis takes its line's color. A range or offset change only needs a
                        // rescale.
                        if (isEnabledChanged || isAxisVisibleChanged || isColorChanged)
                            needsSecondaryAxisRecreation = true;

                        needsSecondaryAxisRescale = true;
                        needsInvalidation = true;
                    }
                }

                // The rebuild already rescales, so a batch with both flags set rescales twice.
                // Neither call depends on the other's result.
                if (needsSecondaryAxisRecreation)
                    this.UpdateSecondaryAxes();
                if (needsSecondaryAxisRescale)
                    this.RescaleSecondaryAxis();

                // Nothing is redrawn if every id in the batch was missing. Otherwise updateData is
                // true only when graphics-relevant fields changed, so a change limited to other
                // fields skips the data update.
                if (lineSeriesConfigurationUpdated && this._IsOxyPlotInvalidationEnabled)
                    this.OxyPlotModel.InvalidatePlot(needsInvalidation);
            }
        }

        /// <summary>
        /// Same change detection as the batch method, but for a single line with its own lock and
        /// redraw.
        /// </summary>
        public void UpdateTrendLineConfiguration(TrendLineConfiguration lineConfiguration,
            TrendLineConfiguration? oldConfiguration)
        {
            this._Logger.Debug("UpdateTrendLineConfiguration: " + lineConfiguration.ValueId);

            var lineId = lineConfiguration.CombinedId;
            var isEnabledChanged = lineConfiguration.IsEnabled != oldConfiguration?.IsEnabled;
            var isAxisVisibleChanged = lineConfiguration.IsAxisVisible != oldConfiguration?.IsAxisVisible;
            var isColorChanged = lineConfiguration.LineColor != oldConfiguration?.LineColor;
            var ranges = lineConfiguration.ValueAt0 != oldConfiguration?.ValueAt0 ||
                         lineConfiguration.ValueAt100 != oldConfiguration?.ValueAt100 ||
                         lineConfiguration.Offset != oldConfiguration?.Offset;

            var doUpdateGraphics = isEnabledChanged || ranges || isAxisVisibleChanged || isColorChanged;

            // The lookup happens before any lock is taken. An unknown id returns before the
            // configuration is applied anywhere.
            if (!this._TrendLines.TryGetValue(lineId, out var series))
            {
                this._Logger.Error(
                    "Failed to fetch trend line series, while updating it's configuration.");
                return;
            }

            if (doUpdateGraphics)
            {
                // Lock to not risk in something like this: leading to not updated second axis
                lock (this.OxyPlotModel.SyncRoot)
                {
                    series.UpdateConfiguration(lineConfiguration);

                    if (isEnabledChanged || isAxisVisibleChanged || isColorChanged)
                        this.UpdateSecondaryAxes();
                    if (this._IsOxyPlotInvalidationEnabled)
                        this.OxyPlotModel.InvalidatePlot(true);

                    // Here the rescale runs after the invalidation request but still inside the
                    // lock, so the next render cannot start before the axis zoom is applied.
                    this.RescaleSecondaryAxis();
                }
            }
            else
            {
                // Nothing drawn depends on the changed fields, so the configuration is applied
                // without the lock and the redraw skips the data update.
                series.UpdateConfiguration(lineConfiguration);
                if (this._IsOxyPlotInvalidationEnabled)
                    this.OxyPlotModel.InvalidatePlot(false);
            }
        }

        /// <summary>
        /// Pins the primary vertical axis. This call invalidates even while invalidation is
        /// switched off through EnableInvalidate.
        /// </summary>
        public void SetVerticalAxisRange(double lowerBound, double higherBound)
        {
            lock (this.OxyPlotModel.SyncRoot)
            {
                this._VerticalAxis.Minimum = lowerBound;
                this._VerticalAxis.Maximum = higherBound;
                // Reset drops any earlier pan of the axis, so the new Minimum and Maximum are what
                // get drawn. The change then reaches secondary axes through the primary axis'
                // change events.
                this._VerticalAxis.Reset();
                this.OxyPlotModel.InvalidatePlot(false);
            }
        }

        /// <summary>
        ///     Returns the range of the vertical axis. Only readable, when the plot is initialized.
        /// </summary>
        /// <param name="lowerBound"></param>
        /// <param name="higherBound"></param>
        public void GetVerticalAxisRange(out double lowerBound, out double higherBound)
        {
            lock (this.OxyPlotModel.SyncRoot)
            {
                lowerBound = this._VerticalAxis.ActualMinimum;
                higherBound = this._VerticalAxis.ActualMaximum;
            }
        }

        /// <summary>
        /// Returns the current visible horizontal axis range. 
        /// </summary>
        /// <returns>The visible time range.</returns>
        public TimeStampRange GetHorizontalRange()
        {
            // Returns the horizontal range minus padding and the extra millisecond, which is the
            // inverse of UpdateHorizontalRangeVisible. A NaN bound, as OxyPlot reports before the
            // axis has a range, gives NULL_RANGE.
            var recordMax = this._HorizontalAxis.ActualMaximum;
            var recordMin = this._HorizontalAxis.ActualMinimum;

            var recordMinOrMaxIsUndefined = double.IsNaN(recordMin) || double.IsNaN(recordMax);
            if (recordMinOrMaxIsUndefined)
            {
                recordMax = this._HorizontalAxis.ActualMaximum;
                recordMin = this._HorizontalAxis.ActualMinimum;
            }

            // The values are read a second time when either first read was NaN. NULL_RANGE is
            // returned only if a bound is still NaN after the second read.
            if (recordMinOrMaxIsUndefined && (double.IsNaN(recordMin) || double.IsNaN(recordMax)))
            {
                this._Logger.Warn(
                    $"[{nameof(OxyPlotWrapper)}.{nameof(this.GetHorizontalRange)}] OxyPlot returned an invalid actual range.");
                return TimeStampRange.NULL_RANGE;
            }

            // For example, with 30 s padding and an axis spanning 09:59:30 to 10:05:30.001, this
            // returns 10:00:00 to 10:05:00.
            var minimum = DateTimeAxis.ToDateTime(recordMin).Add(this._HorizontalPadding);
            var maximum = DateTimeAxis.ToDateTime(recordMax).AddMilliseconds(-1).Subtract(this._HorizontalPadding);

            return new TimeStampRange(minimum, maximum);
        }

        /// <summary>
        /// Sets the horizontal axis boundaries according to the given range
        /// </summary>
        /// <param name="availableRange">The valid initial time range.</param>
        /// <param name="isLiveMode">When true, the axis is not allowed to be shorter than in <see cref="ITrendModel.DEFAULT_VISIBLE_RANGE_LIVE" />.</param>
        public void UpdateHorizontalRangeBoundaries(TimeStampRange availableRange, bool isLiveMode)
        {
            // Sets how far the user may pan or zoom, through AbsoluteMinimum and AbsoluteMaximum,
            // without moving the visible range. Empty or inverted ranges are ignored.
            if (availableRange == TimeStampRange.NULL_RANGE || availableRange.Start >= availableRange.End)
                return;   // Only update for valid ranges

            if (isLiveMode)
            {
                // In live mode a range shorter than the live default is widened backward from its
                // end, so the end time stays fixed.
                if (availableRange.TotalTimeSpan < ITrendModel.DEFAULT_VISIBLE_RANGE_LIVE)
                    availableRange.Start = availableRange.End.Subtract(ITrendModel.DEFAULT_VISIBLE_RANGE_LIVE);
            }
            else if (availableRange.TotalTimeSpan < AXIS_HORIZONTAL_MIN_RANGE)
                availableRange.Start = availableRange.End.Subtract(AXIS_HORIZONTAL_MIN_RANGE);

            // Example outside live mode, with 10 s padding: a range from 12:00:00 to 12:00:03 is
            // shorter than five seconds, so Start becomes 11:59:58. Then End becomes 12:00:13.002
            // and Start 11:59:48.
            availableRange.End = availableRange.End.AddMilliseconds(2);
            availableRange.End = availableRange.End.Add(this._HorizontalPadding);
            availableRange.Start = availableRange.Start.Subtract(this._HorizontalPadding);

            var oxyPlotStart = DateTimeAxis.ToDouble(availableRange.Start);
            var oxyPlotEnd = DateTimeAxis.ToDouble(availableRange.End);

            this._HorizontalAxis.AbsoluteMinimum = oxyPlotStart;
            this._HorizontalAxis.AbsoluteMaximum = oxyPlotEnd;
        }

        /// <summary>
        /// Moves the visible window. Padding and one extra millisecond are added here, and
        /// GetHorizontalRange removes both again.
        /// </summary>
        public void UpdateHorizontalRangeVisible(TimeStampRange visibleRange)
        {
            if (visibleRange == TimeStampRange.NULL_RANGE || visibleRange.Start >= visibleRange.End)
                return;  // Only update for valid ranges

            visibleRange.End = visibleRange.End.AddMilliseconds(AXIS_HORIZONTAL_EXTRA_MS_FLICKERING_FIX);
            visibleRange.End = visibleRange.End.Add(this._HorizontalPadding);
            visibleRange.Start = visibleRange.Start.Subtract(this._HorizontalPadding);

            var oxyPlotStart = DateTimeAxis.ToDouble(visibleRange.Start);
            var oxyPlotEnd = DateTimeAxis.ToDouble(visibleRange.End);
            // Zoom fires AxisChanged, which feeds the average and visible-range pipelines once
            // events are enabled.
            this._HorizontalAxis.Zoom(oxyPlotStart, oxyPlotEnd);
        }

        private DateTimeAxis CreateHorizontalAxis()
        {
            // Starts with a 30-minute window ending at construction time, with bounds from the
            // Unix epoch to now. MinimumRange is a fixed date minus that date less five seconds,
            // which is five seconds in OxyPlot's day-based axis units (5 / 86400 ≈ 0.0000579).
            // IntervalLength 180 spaces major labels about 180 units apart.
            var dateTimeAxis = new DateTimeAxis
            {
                Position = AxisPosition.Bottom,
                AbsoluteMinimum = DateTimeAxis.ToDouble(DateTime.UnixEpoch),
                AbsoluteMaximum = DateTimeAxis.ToDouble(DateTime.Now),
                Minimum = DateTimeAxis.ToDouble(DateTime.Now.Subtract(TimeSpan.FromMinutes(30))),
                Maximum = DateTimeAxis.ToDouble(DateTime.Now),
                MinimumRange =
                    DateTimeAxis.ToDouble(new DateTime(2020, 1, 1)) -
                    DateTimeAxis.ToDouble(new DateTime(2020, 1, 1).Subtract(AXIS_HORIZONTAL_MIN_RANGE)),
                IntervalLength = 180,
                IntervalType = DateTimeIntervalType.Auto,
                StringFormat = this.GetDateAxisStringFormat(),
                TextColor = OxyColor.FromUInt32(0xFF757575),
                TickStyle = TickStyle.None,
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineColor = OxyColor.FromUInt32(0xFFEFEFEF),
                IsZoomEnabled = true,
                IsPanEnabled = true,
            };
            return dateTimeAxis;
        }

        private static LinearAxis CreateVerticalAxis()
        {
            // The user can pan the primary vertical axis but not zoom it. Labels show one decimal
            // place because of the N1 format.
            var linearAxis = new LinearAxis
            {
                MinimumRange = OxyPlotWrapper.AXIS_VERTICAL_MIN_RANGE,
                Position = AxisPosition.Left,
                StringFormat = OxyPlotWrapper.AXIS_VERTICAL_STRING_FORMAT,
                TextColor = OxyColor.FromUInt32(0xFF757575),
                TickStyle = TickStyle.None,
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineColor = OxyColor.FromUInt32(0xFFEFEFEF),
                IsZoomEnabled = false,
                IsPanEnabled = true,
            };
            return linearAxis;
        }

        /// <summary>
        /// OxyPlot raises this when the tracker moves or hides. A hidden tracker clears the
        /// statistics and drops the sampling pipeline. A visible one pushes its screen position
        /// through a sampled pipeline that runs on the shared tracker scheduler.
        /// </summary>
        private void OxyPlotModel_TrackerChanged(object? sender, TrackerEventArgs e)
        {
            ScreenPoint? screenCoordinates = null;
            // A hit position with a zero X or Y is pushed as null, so the statistics are reported
            // as inactive for that sample.
            if (e.HitResult != null && e.HitResult.Position.X != 0d && e.HitResult.Position.Y != 0d)
                screenCoordinates = e.HitResult.Position;

            // Null hit result means the tracker disappeared. The clearing call runs on the task
            // pool, and the pipeline is disposed so the next tracker event rebuilds it.
            if (e.HitResult == null)
            {
                Task.Run(() => this.UpdateTrackerRelatedStatistics(null)).FireAndForgetSafeAsync();

                this._TrackerPositionChangedSubscription?.Dispose();
                this._TrackerPositionChangedSubscription = null;
                this._TrackerPositionChangedSubject?.Dispose();
                this._TrackerPositionChangedSubject = null;

                return;
            }

            // The first event after a hide builds the pipeline, seeded with the current position,
            // and returns. Later events only push new positions.
            if (this._TrackerPositionChangedSubject is null)
            {
                this._TrackerPositionChangedSubject = new BehaviorSubject<ScreenPoint?>(screenCoordinates);
                this._TrackerPositionChangedSubscription = this._TrackerPositionChangedSubject
                    .Sample(OxyPlotWrapper.TRACKER_SAMPLE_INTERVAL)
                    .RepeatLastValueDuringSilence(OxyPlotWrapper.TRACKER_SAMPLE_INTERVAL)
                    .SubscribeOn(OxyPlotWrapper.TRACKER_CHANGED_SCHEDULER)
                    .ObserveOn(OxyPlotWrapper.TRACKER_CHANGED_SCHEDULER)
                    .Latest()
                    .OnErrorResumeNext(Observable.Return<ScreenPoint?>(null))
                    .Subscribe(
                        this.UpdateTrackerRelatedStatistics,
                        exception => Logger.Default().Error(
                            $"{nameof(this._TrackerPositionChangedSubject)}", exception)
                    );
                return;
            }

            this._TrackerPositionChangedSubject?.OnNext(screenCoordinates);
        }

        /// <summary>
        /// Drops NULL_RANGE samples, which GetHorizontalRange returns while the axis range is still
        /// undefined.
        /// </summary>
        private void NotifyVisiblePlotRangeChanged(TimeStampRange range)
        {
            if (range == TimeStampRange.NULL_RANGE)
                return;

            this.OnVisiblePlotRangeChanged?.Invoke(this, new VisiblePlotRangeChangedEventArgs(range));
        }

        /// <summary>
        /// Reset changes and changes that moved neither bound are ignored. Any other pan or zoom
        /// requests new averages and pushes the new visible range.
        /// </summary>
        private void OxyPlotModel_HorizontalDateTimeAxisChanged(object? sender, AxisChangedEventArgs e)
        {
            if (e.ChangeType == AxisChangeTypes.Reset
                || (e.DeltaMinimum == 0d && e.DeltaMaximum == 0d))
            {
                return;
            }

            this._UpdateVisibleAverageStatisticsSubject?.OnNext(Unit.Default);

            var currentRange = this.GetHorizontalRange();
            this._VisibleRangeChangedSubject?.OnNext(currentRange);
        }

        /// <summary>
        /// Converts the sampled screen point to data coordinates using the horizontal axis
        /// (Axes[1]) and the primary vertical axis (Axes[0]). It then reports the tracker value of
        /// each visible line. A null or undefined point reports the tracker as inactive with no
        /// values.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void UpdateTrackerRelatedStatistics(ScreenPoint? trackerScreenPoint)
        {
            if (trackerScreenPoint == null)
            {
                this.OnTrackerStatisticsChanged?.Invoke(
                    this, new TrackerStatisticsChangedEventArgs(false, null));
                return;
            }

            var currentDataPoint =
                Axis.InverseTransform(trackerScreenPoint.Value, this.OxyPlotModel.Axes[1],
                    this.OxyPlotModel.Axes[0]);
            if (!currentDataPoint.IsDefined())
            {
                this.OnTrackerStatisticsChanged?.Invoke(
                    this, new TrackerStatisticsChangedEventArgs(false, null));
                return;
            }

            // Only visible series get an entry, so handlers have to treat a missing key as a
            // hidden line.
            var trackerResults = new Dictionary<string, TrendLineValue>(this._TrendLines.Count);
            foreach ((string lineKey, TrendLineSeries series) in this._TrendLines)
            {
                if (series.IsVisible == false)
                    continue;

                var latestEntry = series.GetTrackerValue(currentDataPoint);
                trackerResults.Add(lineKey, latestEntry);
            }

            this.OnTrackerStatisticsChanged?.Invoke(
                this, new TrackerStatisticsChangedEventArgs(true, trackerResults));
        }

        /// <summary>
        /// Computes each line's average over the visible time range, without padding, and raises
        /// one event with all of them. Hidden lines are included.
        /// </summary>
        private void UpdateVisibleAverageStatistics(Unit ignored, bool isRetry = false)
        {
            var currentRange = this.GetHorizontalRange();
            if (currentRange == TimeStampRange.NULL_RANGE)
            {
                // Retry
                if (!isRetry)
                {
                    // An undefined range is retried once at once. A second failure is logged and
                    // no event is raised.
                    this.UpdateVisibleAverageStatistics(ignored, isRetry: true);
                    return;
                }

                this._Logger.Warn(
                    $"[{nameof(OxyPlotWrapper)}.{nameof(this.UpdateVisibleAverageStatistics)}] OxyPlot returned an invalid current range.");
                return;
            }

            var plotFrom = currentRange.Start;
            var plotUntil = currentRange.End;

            // The shared buffer is cleared before each run, so lines removed since the last run
            // disappear from the results.
            this._VisibleAverageStatisticBuffer.Clear();
            foreach ((string key, TrendLineSeries series) in this._TrendLines)
            {
                this._VisibleAverageStatisticBuffer.Add(key,
                    series.GetAverage(plotFrom, plotUntil));
            }

            this.OnVisibleRangeStatisticsChanged?.Invoke(
                this,
                new VisibleRangeStatisticsChangedEventArgs(
                    this._VisibleAverageStatisticBuffer.ToImmutableDictionary()));
        }

        /// <summary>
        /// Deletes every axis after the two primary ones and adds one right-side axis per enabled
        /// line with a visible axis. Tiers count up from 0 in dictionary order. For example, three
        /// lines where the second hides its axis get tiers 0 and 1.
        /// </summary>
        private void UpdateSecondaryAxes()
        {
            lock (this.OxyPlotModel.SyncRoot)
            {
                // Delete all second axes
                const int primaryAxisCount = 2;

                // Gets smarter quite easy by collapsing secondary axes.
                // But implementation will very unlikely change for the next decade
                var positionTier = 0;
                // Removes from the end down to index 2, so indices of axes still to be removed
                // don't shift during the loop.
                for (var index = this.OxyPlotModel.Axes.Count - 1; index > primaryAxisCount - 1; index--)
                    this.OxyPlotModel.Axes.RemoveAt(index);

                foreach (TrendLineSeries lineSeries
                    in this._TrendLines.Values)
                {
                    var lineConfiguration = lineSeries.Configuration;
                    // Series that are skipped keep their old Axis reference. RescaleSecondaryAxis
                    // only walks axes still in the model, so those stale links are not used there.
                    if (!lineConfiguration.IsAxisVisible || !lineConfiguration.IsEnabled)
                        continue;

                    var yAxis = new LinearAxis
                    {
                        MinimumRange = OxyPlotWrapper.AXIS_VERTICAL_MIN_RANGE,
                        StringFormat = OxyPlotWrapper.AXIS_VERTICAL_STRING_FORMAT,
                        TickStyle = TickStyle.Outside,
                        MinorTickSize = 0,   // Hide minor ticks
                        IsZoomEnabled = false,
                        IsPanEnabled = false,
                        Position = AxisPosition.Right,
                        PositionTier = positionTier,
                        AxisDistance = OxyPlotWrapper.SECONDARY_AXIS_DISTANCE,
                        AxislineColor = lineSeries.Color,
                        MajorGridlineColor = lineSeries.Color,
                        TextColor = lineSeries.Color,
                    };
                    this.OxyPlotModel.Axes.Add(yAxis);
                    // This link is how RescaleSecondaryAxis later finds the configuration that
                    // belongs to each axis.
                    lineSeries.Axis = yAxis;
                    positionTier++;
                }

                // Rescale newly updated axes
                this.RescaleSecondaryAxis();
            }
        }

        /// <summary>
        /// Matches each secondary axis to the primary axis, so a line drawn in primary units reads
        /// in its own units on its own axis. The primary bounds are turned into absolute values
        /// with that line's ValueAt0, ValueAt100 and Offset.
        /// </summary>
        private void RescaleSecondaryAxis()
        {
            // Skip as long there are only primary axes
            if (this.OxyPlotModel.Axes.Count <= 2)
                return;

            // Primary bounds are read before the lock, so a change between this read and the loop
            // is picked up only by the next rescale.
            var actualMaximum = this.OxyPlotModel.Axes[0].ActualMaximum;
            var actualMinimum = this.OxyPlotModel.Axes[0].ActualMinimum;

            lock (this.OxyPlotModel.SyncRoot)
            {
                foreach (var axis in this.OxyPlotModel.Axes.Skip(2))
                {
                    try
                    {
                        var lineSeries = (TrendLineSeries) this.OxyPlotModel.Series.
                            FirstOrDefault(series => ((TrendLineSeries) series).Axis == axis);
                        if (lineSeries == null)
                            continue;
                        var configuration = lineSeries.Configuration;

                        // OxyPlot ignores Zoom on an axis whose zoom is disabled, so zoom is
                        // switched on only for this call. Switching it off again keeps the user
                        // from zooming the axis directly.
                        axis.IsZoomEnabled = true;
                        var lower = ValueConversionUtil.ToAbsoluteValue(actualMinimum,
                            configuration.ValueAt0,
                            configuration.ValueAt100,
                            configuration.Offset);
                        var higher = ValueConversionUtil.ToAbsoluteValue(actualMaximum,
                            configuration.ValueAt0,
                            configuration.ValueAt100,
                            configuration.Offset);

                        axis.Zoom(lower, higher);
                        axis.IsZoomEnabled = false;
                    }
                    catch (Exception e)
                    {
                        this._Logger.Error("Could not find trend series for given axis", e);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps existing series objects for line ids that remain, so their loaded data points
        /// survive a configuration change. Ids not in the new list are dropped, and new ids get
        /// fresh series.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void ReplaceConfiguredTrendLinesReuseExisting(
            IReadOnlyList<(ITrendLine line, TrendLineConfiguration configuration)> trendLineConfigurations)
        {
            var newTrendLineSeries = new List<TrendLineSeries>();
            // An immutable snapshot of the current dictionary, so lookups in the loop are
            // unaffected by the clear done later under the lock.
            var usedTrendLines = this._TrendLines.ToImmutableDictionary();

            for (var index = 0; index < trendLineConfigurations.Count; index++)
            {
                var (line, configuration) = trendLineConfigurations[index];
                var lineId = configuration.CombinedId;

                // Unselected configurations are left out. Their series are removed from the plot
                // when the dictionary is rebuilt.
                if (!configuration.IsSelected)
                    continue;  // Skip adding config if it's not used

                // The configuration of a reused series is updated here, outside the model lock.
                // The swap of the lists below happens under the lock.
                if (!usedTrendLines.TryGetValue(lineId, out var series))
                {
                    // Create new line series and configuration
                    series = new TrendLineSeries(line, configuration);
                }
                else
                {
                    // Update existing line series and configuration
                    series.UpdateConfiguration(configuration);
                }

                newTrendLineSeries.Add(series);
            }

            lock (this.OxyPlotModel.SyncRoot)
            {
                this.OxyPlotModel.Series.Clear();
                this._TrendLines.Clear();

                newTrendLineSeries.ForEach(
                    x =>
                    {
                        if (this._TrendLines.TryAdd(x.LineId, x))
                            this.OxyPlotModel.Series.Add(x);
                        else
                            this._Logger.Error("Failed to add line series!");
                    });

                this.UpdateSecondaryAxes();

                if (this._IsOxyPlotInvalidationEnabled)
                    this.OxyPlotModel.InvalidatePlot(true);
            }
        }

        /// <summary>
        /// Applies new values to series whose key is SourceId, a colon, and ValueId. Updates whose
        /// key has no series are ignored. A series is refilled only when the update is dirty or the
        /// series is still empty.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public void OnTrendData(TrendDataEventArgs trendDataEventArgs)
        {
            if (trendDataEventArgs.TrendLineUpdates == null)
                return;
            var updatesCount = trendDataEventArgs.TrendLineUpdates.Count;
            if (updatesCount == 0)
                return;

            lock (this.OxyPlotModel.SyncRoot)
            {
                // Large batches are spread over threads. The dictionary is concurrent, and each
                // update touches a different series, so parallel lookups and fills don't collide.
                if (updatesCount >= OxyPlotWrapper.UPDATE_PARALLEL_IF_GREATER_OR_EQUAL)
                {
                    Parallel.ForEach(trendDataEventArgs.TrendLineUpdates,
                        update =>
                        {
                            var lineId = update.SourceId + ":" + update.ValueId;
                            if (this._TrendLines.TryGetValue(lineId, out var preparedLineSeries) &&
                                (update.IsDirty || preparedLineSeries.IsEmpty))
                            {
                                preparedLineSeries.UpdateDataPoints(update.GetLineValues());
                            }
                        });
                }
                else
                {
                    foreach (var update in trendDataEventArgs.TrendLineUpdates)
                    {
                        var lineId = update.SourceId + ":" + update.ValueId;
                        if (this._TrendLines.TryGetValue(lineId, out var preparedLineSeries) &&
                            (update.IsDirty || preparedLineSeries.IsEmpty))
                        {
                            preparedLineSeries.UpdateDataPoints(update.GetLineValues());
                        }
                    }
                }

                if (this._IsOxyPlotInvalidationEnabled)
                    this.OxyPlotModel.InvalidatePlot(true);
            }

            // Runs after the lock is released, so the average computation does not wait behind
            // this update. It is skipped while invalidation is off.
            if (this._IsOxyPlotInvalidationEnabled)
                this._UpdateVisibleAverageStatisticsSubject?.OnNext(Unit.Default);
        }

        public void OnTrendLoadingStateChanged(LoadingEventArgs loadingEventArgs)
        {
            // not used right now
        }

        public void OnTrendStateChanged(TrendServiceStateChangedEventArgs stateChangedEventArgs)
        {
            // not used right now
        }

        /// <summary>
        /// Null or empty ids are logged and ignored. An id with no series is silently ignored.
        /// </summary>
        public void HighlightTrendLine(string? lineId, bool doHighlight)
        {
            if (string.IsNullOrEmpty(lineId))
            {
                this._Logger.Warn($"[{nameof(OxyPlotWrapper.HighlightTrendLine)}] ID was null or empty.");
                return;
            }

            if (this._TrendLines.TryGetValue(lineId, out var lineSeries))
                lineSeries.Highlight(doHighlight);
        }

        /// <summary>
        /// Only the Rx subjects and subscriptions are disposed. Series, axes and model event
        /// handlers stay as they are.
        /// </summary>
        public void Dispose()
        {
            this.DisposeReactiveSubjects();
        }
    }
}
