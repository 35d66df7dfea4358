/*
 * Loads historical and live trend values for the subscribed value IDs of data sources that share
 * one source type, keeps them in segmented trend lines and pushes them to one observer. Public
 * calls such as subscription changes, visible range requests and statistics requests only record
 * what is wanted and then signal a background thread. That thread waits on an auto-reset event,
 * runs one loading pass and sleeps for a cool-down time before it waits again. Each pass refreshes
 * the total available range, picks a zoom level from the width of the visible range, then either
 * shifts the line bins or reloads for the new zoom, loads only the gaps beyond the range already
 * provided, merges live values buffered from source events and notifies the observer. Separate
 * locks guard the observer and subscription, the data sources, the trend lines, the visible range
 * and the incoming value buffers. Dispose stops and joins the thread before it detaches sources
 * and clears the buffers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using log4net;
using Visualization.App.Model.TrendSystem.Service.Callbacks;
using Common;
using Common.Data;
using Common.Util;
using Trend.Db.Dao;
using Trend.Db.Poco;
using Visualization.App.Model.TrendSystem.Service.Data;
using Visualization.App.Model.TrendSystem.Service.Subscription;
using Visualization.App.Model.TrendSystem.Source;
using Visualization.App.Model.TrendSystem.Statistics;

namespace Visualization.App.Model.TrendSystem.Service
{
    /// <summary>
    /// Implements ITrendDataLoaderService with one dedicated background thread per instance. Public
    /// members may be called from any thread. The loading work, the zoom and bin handling and the
    /// merging of buffered live values run on the service thread.
    /// </summary>
    internal sealed class TrendDataLoaderService : ITrendDataLoaderService
    {
        private readonly ILog _Logger = Logging.Logger.Default();

        /// <summary>
        /// Constant ID of the primary source. UpdateAndGetTotalRange always counts this source
        /// toward the total range, even when the observer has no subscription for it.
        /// </summary>
        private readonly string _PrimarySourceId;

        /// <summary>
        /// Set once by Dispose. The service loop, TriggerServiceExecution and the steps inside the
        /// loop check it, so the thread ends after its current wait or pass.
        /// </summary>
        private bool _DisposedValue;
        private const string SERVICE_THREAD_NAME = "TrendDataLoaderService";

        /// <summary>
        /// maximum amount of incoming trend value entries which may be cached before cleaning up.
        /// </summary>
        private const int CACHE_MAX_VALUE_ENTRIES_COUNT = 2000;

        /// <summary>
        /// Set by RequestStatistics and cleared at the start of the next ExecuteService pass before
        /// the statistics are loaded.
        /// </summary>
        private bool _IsLatestStatisticsRequested;
        /// <summary>
        /// Zoom level of the previous pass. It starts as Undefined, and GetZoomLevel returns
        /// Undefined only for a negative span, so the first pass that has a range takes the
        /// zoom-change path.
        /// </summary>
        private TrendZoomLevel _ZoomLevel;
        /// <summary>
        /// Last visible range the service thread actually processed, written under
        /// _VisibleRangeLock.
        /// </summary>
        private TimeStampRange _VisibleRange;

        /// <summary>
        /// Each Set wakes the loop for exactly one pass. Several Set calls made before the thread
        /// waits again collapse into a single pass.
        /// </summary>
        private AutoResetEvent _ResetEventSlim;
        private Thread _ServiceThread;

        private object _VisibleRangeLock = new object();
        /// <summary>
        /// Newest range passed to RequestData. The service thread reads it when it wakes, so ranges
        /// requested between two passes are skipped and only the latest one is loaded. It stays
        /// NULL_RANGE until the first request, so earlier passes only handle statistics.
        /// </summary>
        private TimeStampRange _NextVisibleRange = TimeStampRange.NULL_RANGE;

        private object _ObserverAndSubscriptionInfoLock = new object();
        /// <summary>
        /// Holds the observer and the subscribed value IDs per source ID. It is null while no
        /// observer is set.
        /// </summary>
        private TrendDataLoaderServiceSubscription _ObserverAndSubscriptionInfo;

        /// <summary>
        /// Tracks value IDs that are subscribed but not yet loaded, and the range whose data was
        /// already provided to the observer.
        /// </summary>
        private readonly TrendDataLoaderServiceCacheInfoItem _CacheInfoItem = new TrendDataLoaderServiceCacheInfoItem();

        private object _DataSourcesLock = new object();
        /// <summary>
        /// Loadable sources of SourceTypesOfInterest, keyed by ConstantSourceId. Dispose sets it to
        /// null.
        /// </summary>
        private Dictionary<string, ITrendDataSource> _DataSources;

        /// <summary>
        /// Trend lines per source, then per value ID. The constructor creates an empty inner
        /// dictionary for every source it is given, whatever that source's type.
        /// </summary>
        private readonly Dictionary<ITrendDataSource, Dictionary<string, SegmentedTrendLine>> _TrendLines;
        /// <summary>
        /// Time range the bins of all lines currently cover. It is normally wider than the visible
        /// range; see GetSuggestedLineRange.
        /// </summary>
        private TimeStampRange _TrendLinesRange;

        /// <summary>
        /// Active incoming buffer that SourceOnNewTrendData appends to.
        /// ApplyCachedIncomingValuesAndSwapBuffers exchanges it with _NewValuesCacheBufferTwo under
        /// _NewValuesCacheLock, so events keep filling one buffer while the service thread merges
        /// the other.
        /// </summary>
        private Dictionary<ITrendDataSource, List<TrendValuesEntry>> _NewValuesCacheBuffer = new Dictionary<ITrendDataSource, List<TrendValuesEntry>>(1);
        private Dictionary<ITrendDataSource, List<TrendValuesEntry>> _NewValuesCacheBufferTwo = new Dictionary<ITrendDataSource, List<TrendValuesEntry>>(1);

        private readonly object _NewValuesCacheLock = new object();
        private readonly object _TrendLinesLock = new object();

        /// <summary>
        /// Only sources whose type equals the primary source's type become loadable. ToDictionary
        /// throws if two of them share a ConstantSourceId. The total range is computed before any
        /// subscription exists, so at first it covers only the primary source. The thread starts
        /// last, after every field it reads has been set.
        /// </summary>
        public TrendDataLoaderService(ITrendDataSource primaryDataSource, IReadOnlyList<ITrendDataSource> sources, TimeStampRange initialVisibleRange)
        {
            SourceTypesOfInterest = primaryDataSource.DataSourceInfo.SourceType;

            _PrimarySourceId = primaryDataSource.ConstantSourceId;

            _VisibleRange = initialVisibleRange;

            _DataSources = sources.Where(x => x.DataSourceInfo.SourceType == SourceTypesOfInterest)
                                  .ToDictionary(x => x.ConstantSourceId, x => x);

            // initial update of the available total trend range
            UpdateAndGetTotalRange();
            // Every passed source gets an empty line dictionary, including sources of other types,
            // which are never loaded from.
            _TrendLines = sources.ToDictionary(x => x, x => new Dictionary<string, SegmentedTrendLine>());
            // The first line range is the initial visible range padded by GetSuggestedLineRange,
            // so lines created for early subscriptions already have bins.
            _TrendLinesRange = GetSuggestedLineRange(initialVisibleRange);

            // Starts unsignaled, so the loop blocks until the first trigger.
            _ResetEventSlim = new AutoResetEvent(false);
            _ServiceThread = new Thread(ServiceLoop)
            {
                Name = SERVICE_THREAD_NAME,
                IsBackground = true,
                Priority = ThreadPriority.Normal
            };
            _ServiceThread.Start();
        }

        /// <summary>
        /// Earliest start to latest end over the primary source and all subscribed sources. It is
        /// NULL_RANGE when none of them reports data, and only UpdateAndGetTotalRange sets it.
        /// </summary>
        public TimeStampRange AvailableRange { get; private set; }

        /// <summary>
        /// Playing or Paused as set by Resume and Pause. It is reported to the observer, but the
        /// loading path shown here does not read it.
        /// </summary>
        public TrendServiceState State { get; private set; }
        public DataSourceType SourceTypesOfInterest { get; }

        #region ITrendDataLoaderService

        /// <summary>
        /// A null observer drops the subscription, resets the cache info and empties both incoming
        /// buffers. A non-null observer replaces any current one with a fresh subscription object
        /// and logs a warning if one existed. In both cases the caller's observer, if not null,
        /// receives the current state and the available range right away, with no lines and no
        /// statistics.
        /// </summary>
        public void SetObserver(ITrendUpdatesObserver observer)
        {
            bool isObserverResetting = false;
            lock (_ObserverAndSubscriptionInfoLock)
            {
                if (observer == null)
                {
                    _ObserverAndSubscriptionInfo = null;
                    _CacheInfoItem.Reset();
                    isObserverResetting = true;
                }
                else
                {
                    if (_ObserverAndSubscriptionInfo != null)
                    {
                        _Logger.Warn("Overriding the observer for a trend service instance!");
                        _CacheInfoItem.Reset();
                    }
                    _ObserverAndSubscriptionInfo = new TrendDataLoaderServiceSubscription(observer);
                }
            }

            // The buffers are cleared after the subscription lock is released, so this method
            // never holds both locks at once.
            if (isObserverResetting)
            {
                lock (_NewValuesCacheLock)
                {
                    _NewValuesCacheBuffer?.Clear();
                    _NewValuesCacheBufferTwo?.Clear();
                }
            }
            observer?.OnTrendStateChanged(new TrendServiceStateChangedEventArgs(State));
            observer?.OnTrendData(new TrendDataEventArgs(AvailableRange, null, null));
        }

        /// <summary>
        /// Applies a subscribe or unsubscribe change. Newly added value IDs are queued in the cache
        /// info and loaded later by the service thread, while unsubscribed IDs lose their lines at
        /// once. Event handlers are then attached to or detached from sources whose subscribed
        /// state changed. Throws InvalidOperationException if no observer is set.
        /// </summary>
        public void UpdateSubscription(TrendSubscriptionChangeInfo changeInfo)
        {
            IReadOnlyList<string> newValueIdsForLoading;
            IReadOnlyList<string> oldSubscriptionSourceIds;
            IReadOnlyList<string> newSubscriptionSourceIds;
            ITrendDataSource source;

            lock (_ObserverAndSubscriptionInfoLock)
            {
                if (_ObserverAndSubscriptionInfo == null)
                {
                    throw new InvalidOperationException("Cannot update subscription if no one is subscribed!");
                }

                // The source ID lists before and after the change are both taken under the same
                // lock, so the later comparison sees one consistent change.
                oldSubscriptionSourceIds = _ObserverAndSubscriptionInfo.SubscribedValueIdsPerSource.Keys.ToList();
                newValueIdsForLoading = _ObserverAndSubscriptionInfo.UpdateSubscription(changeInfo);
                newSubscriptionSourceIds = _ObserverAndSubscriptionInfo.SubscribedValueIdsPerSource.Keys.ToList();
            }
            lock (_DataSourcesLock)
            {
                // The source is looked up under its own lock after the subscription lock is
                // released. It is null when the ID is not a loadable source.
                source = _DataSources.ContainsKey(changeInfo.SourceId) ? _DataSources[changeInfo.SourceId] : null;
            }

            if (newValueIdsForLoading.Count > 0)
            {
                // An unknown source is logged and the method returns before the handler and
                // cleanup steps below, although the subscription object has already been changed.
                if (source == null)
                {
                    _Logger.Error("Subscribed to non-configured source!");
                    return;
                }

                _CacheInfoItem.AddNewSubscribedValueIds(changeInfo.SourceId, newValueIdsForLoading);
                TriggerServiceExecution();
            }
            else if (changeInfo.Mode == TrendSubscriptionChangeInfo.SubscriptionMode.Unsubscribe && source
         != null)
            {
                lock (_TrendLinesLock)
                {
                    // Only the lines of the listed value IDs are removed. Other lines of the same
                    // source stay.
                    if (_TrendLines.TryGetValue(source, out var linesPerSource))
                    {
                        foreach (string unsubscribed in changeInfo.ValueIds)
                        {
                            linesPerSource.Remove(unsubscribed);
                        }
                    }
                }
            }

            // When the list of subscribed source IDs is unchanged, no handlers need attaching or
            // detaching.
            if (oldSubscriptionSourceIds.SequenceEqual(newSubscriptionSourceIds))
            {
                return;
            }

            // update callbacks of sources
            List<ITrendDataSource> sourcesWithoutSubscription = new List<ITrendDataSource>();
            lock (_DataSourcesLock)
            {
                // Sources that no longer have any subscribed value stop delivering live values
                // here, and their lines are dropped below.
                foreach (string sourceId in oldSubscriptionSourceIds.Except(newSubscriptionSourceIds))
                {
                    if (_DataSources.TryGetValue(sourceId, out ITrendDataSource src))
                    {
                        src.OnNewTrendData -= SourceOnNewTrendData;
                        sourcesWithoutSubscription.Add(src);
                    }
                }

                // Sources that gained their first subscribed value start delivering live values
                // into the incoming buffer.
                foreach (string sourceId in newSubscriptionSourceIds.Except(oldSubscriptionSourceIds))
                {
                    if (_DataSources.TryGetValue(sourceId, out ITrendDataSource src))
                    {
                        src.OnNewTrendData += SourceOnNewTrendData;
                    }
                }
            }

            // cleanup 
            if (sourcesWithoutSubscription.Count > 0)
            {
                // The lines are removed after the data source lock is released, so the two locks
                // are taken one after the other.
                lock (_TrendLinesLock)
                {
                    foreach (ITrendDataSource src in sourcesWithoutSubscription)
                    {
                        _TrendLines.Remove(src);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a snapshot: ToList copies each value list, so later subscription changes do not
        /// show up in the result. Without an observer it returns an empty dictionary.
        /// </summary>
        public IImmutableDictionary<string, IReadOnlyList<string>> GetCurrentSubscription()
        {
            lock (_ObserverAndSubscriptionInfoLock)
            {
                if (_ObserverAndSubscriptionInfo == null)
                {
                    return new Dictionary<string, IReadOnlyList<string>>().ToImmutableDictionary();
                }
                else
                {
                    return _ObserverAndSubscriptionInfo.SubscribedValueIdsPerSource.ToImmutableDictionary(x => x.Key, x => x.Value.ToList() as IReadOnlyList<string>);
                }
            }
        }

        /// <summary>
        /// Idempotent. The observer is notified only when the state actually changes to Playing.
        /// </summary>
        public void Resume()
        {
            if (State == TrendServiceState.Playing)
            {
                return;
            }

            State = TrendServiceState.Playing;
            NotifyServiceStateChanged(new TrendServiceStateChangedEventArgs(TrendServiceState.Playing));
        }

        /// <summary>
        /// Idempotent. The observer is notified only when the state actually changes to Paused.
        /// </summary>
        public void Pause()
        {
            if (State == TrendServiceState.Paused)
            {
                return;
            }

            State = TrendServiceState.Paused;
            NotifyServiceStateChanged(new TrendServiceStateChangedEventArgs(TrendServiceState.Paused));
        }

        /// <summary>
        /// Sources of another type are ignored silently, and a duplicate ID is logged while the
        /// existing source is kept. No handler is attached here; that happens in UpdateSubscription
        /// once a subscription names the source. Its line dictionary is created by
        /// LoadDataForNewSubscribedTrendLines when needed.
        /// </summary>
        public void AddAvailableSource(ITrendDataSource source)
        {
            if (source.DataSourceInfo.SourceType != SourceTypesOfInterest)
            {
                return;
            }

            lock (_DataSourcesLock)
            {
                if (_DataSources.ContainsKey(source.ConstantSourceId))
                {
                    _Logger.Warn("Tried to add source " + source.ConstantSourceId + " although it was already added to the service");
                    return;
                }
                _DataSources.Add(source.ConstantSourceId, source);
            }
        }

        /// <summary>
        /// Removes the source from the subscription, the trend lines and the loadable sources in
        /// that order, each under its own lock. The handler is detached only if the source was
        /// registered.
        /// </summary>
        public void RemoveAvailableSource(ITrendDataSource source)
        {
            lock (_ObserverAndSubscriptionInfoLock)
            {
                _ObserverAndSubscriptionInfo?.RemoveSource(source.ConstantSourceId);
            }

            lock (_TrendLinesLock)
            {
                _TrendLines.Remove(source);
            }

            lock (_DataSourcesLock)
            {
                if (!_DataSources.ContainsKey(source.ConstantSourceId))
                {
                    return;
                }
                _DataSources.Remove(source.ConstantSourceId);

                source.OnNewTrendData -= SourceOnNewTrendData;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void RequestData(TimeStampRange visibleRange)
        {
            if (visibleRange == TimeStampRange.NULL_RANGE)
            {
                return;
            }
            _NextVisibleRange = visibleRange;
            TriggerServiceExecution();
        }

        /// <summary>
        /// The flag is read by the next pass, which loads statistics even if no visible range was
        /// requested yet.
        /// </summary>
        public void RequestStatistics()
        {
            _IsLatestStatisticsRequested = true;
            TriggerServiceExecution();
        }

        /// <summary>
        /// Has no effect after Dispose, because the thread reference is cleared there.
        /// </summary>
        public void SetServiceThreadPriority(ThreadPriority priority)
        {
            if (_ServiceThread != null)
            {
                _ServiceThread.Priority = priority;
            }
        }

        #endregion

        /// <summary>
        /// Despite their names, lastTime collects the smallest Start and firstTime the largest End
        /// of the counted sources. For example, sources covering 10:00–12:00 and 11:00–13:00 give
        /// 10:00–13:00. If no counted source moves both values off their starting values, the
        /// result is NULL_RANGE. The result is also stored in AvailableRange.
        /// </summary>
        private TimeStampRange UpdateAndGetTotalRange()
        {
            var lastTime = DateTime.MaxValue;
            var firstTime = DateTime.UnixEpoch;

            HashSet<string> subscribedSources;
            lock (_ObserverAndSubscriptionInfoLock)
            {
                // Snapshot of the subscribed source IDs. It is empty when there is no observer,
                // which leaves only the primary source.
                subscribedSources = _ObserverAndSubscriptionInfo?.SubscribedValueIdsPerSource.Keys.ToHashSet() ?? new HashSet<string>();
            }
            subscribedSources.Add(_PrimarySourceId);

            lock (_DataSourcesLock)
            {
                foreach ((string _, ITrendDataSource source) in _DataSources)
                {
                    if (!subscribedSources.Contains(source.ConstantSourceId))
                    {
                        continue;
                    }

                    TimeStampRange range = source.AvailableDataRange;
                    // A source whose range starts at DateTime.MaxValue or ends at or before the
                    // Unix epoch does not move these values.
                    if (range.Start < lastTime)
                    {
                        lastTime = range.Start;
                    }
                    if (range.End > firstTime)
                    {
                        firstTime = range.End;
                    }
                }
            }

            TimeStampRange totalRange;
            if (lastTime == DateTime.MaxValue || firstTime == DateTime.UnixEpoch)
            {
                totalRange = TimeStampRange.NULL_RANGE;
            }
            else
            {
                totalRange = new TimeStampRange(lastTime, firstTime);
            }

            AvailableRange = totalRange;

            return totalRange;
        }

        #region notifications

        private void NotifyServiceStateChanged(TrendServiceStateChangedEventArgs args)
        {
            ITrendUpdatesObserver observer;
            lock (_ObserverAndSubscriptionInfoLock)
            {
                observer = _ObserverAndSubscriptionInfo?.Observer;
            }

            observer?.OnTrendStateChanged(args);
        }

        private void NotifyServiceLoadingStateChanged(LoadingEventArgs args)
        {
            ITrendUpdatesObserver observer;
            lock (_ObserverAndSubscriptionInfoLock)
            {
                observer = _ObserverAndSubscriptionInfo?.Observer;
            }

            observer?.OnTrendLoadingStateChanged(args);
        }

        private void NotifyNewTrendData(TrendDataEventArgs args)
        {
            ITrendUpdatesObserver observer;
            lock (_ObserverAndSubscriptionInfoLock)
            {
                observer = _ObserverAndSubscriptionInfo?.Observer;
            }
            observer?.OnTrendData(args);
        }

        #endregion

        #region ServiceLoop

        /// <summary>
        /// The outer loop logs any exception from a pass and re-enters the inner loop, so the
        /// thread ends only once _DisposedValue is set. Dispose sets the event to release the final
        /// wait.
        /// </summary>
        private void ServiceLoop()
        {
            while (!_DisposedValue)
            {
                try
                {
                    while (!_DisposedValue)
                    {
                        _ResetEventSlim.WaitOne();
                        if (!_DisposedValue)
                        {
                            // The visible range is read when the thread wakes, not when the
                            // trigger was raised.
                            ExecuteService(_NextVisibleRange);
                        }
                        if (!_DisposedValue)
                        {
                            // The cool-down limits how often passes run. A trigger raised during
                            // the sleep leaves the event set, so the next pass starts right after
                            // it.
                            Thread.Sleep(TrendDataLoaderServiceDefs.COOL_DOWN_TIME);
                        }
                    }
                }
                catch (Exception e)
                {
                    _Logger.Error("The trend service loop had thrown an exception!", e);
                }

                if (!_DisposedValue)
                {
                    _Logger.Info("Restarting trend service. DisposedValue was not set yet.");
                }
            }
        }

        /// <summary>
        /// Once disposed, no further wake-ups are signalled.
        /// </summary>
        private void TriggerServiceExecution()
        {
            if (_DisposedValue)
            {
                return;
            }
            _ResetEventSlim?.Set();
        }

        /// <summary>
        /// One pass of the service. First it sends statistics if they were requested, even before
        /// any range was requested. It stops early without a range, without an observer, without
        /// subscriptions or without any available data. When the request lies outside the available
        /// data, only statistics are sent, and only if the available range changed. Otherwise it
        /// loads new subscriptions, handles an equal or changed zoom level, and finally merges
        /// buffered live values.
        /// </summary>
        private void ExecuteService(TimeStampRange requestedVisibleRange)
        {
            if (_IsLatestStatisticsRequested)
            {
                _IsLatestStatisticsRequested = false;
                var overallStatistics = LoadAllOverallStatistics();
                if (overallStatistics != null && overallStatistics.Count > 0)
                {
                    NotifyDirtyTrendLines(AvailableRange, overallStatistics);
                }
                // The flag is cleared before loading, so a request made during loading is handled
                // on the next run triggered by its event.
            }

            // Passes before the first RequestData get here with NULL_RANGE and only handle
            // statistics.
            if (requestedVisibleRange == TimeStampRange.NULL_RANGE)
            {
                return;
            }

            lock (_VisibleRangeLock)
            {
                _VisibleRange = requestedVisibleRange;
            }

            lock (_ObserverAndSubscriptionInfoLock)
            {
                // Without an observer or without any subscribed source, nothing would receive the
                // data.
                if (_ObserverAndSubscriptionInfo?.Observer == null || _ObserverAndSubscriptionInfo.SubscribedValueIdsPerSource.Count == 0)
                {
                    return;
                }
            }

            TimeStampRange oldAvailableRange = AvailableRange;
            TimeStampRange availableDataRange = UpdateAndGetTotalRange();

            // Compares the available range before and after the refresh, so statistics are
            // reloaded only when new data widened or moved it.
            var availableRangeChanged = !oldAvailableRange.Equals(availableDataRange);

            if (availableDataRange == TimeStampRange.NULL_RANGE)
            {
                return;
            }

            // The request lies entirely outside the stored data, so there is nothing to load for
            // it.
            if (!availableDataRange.Overlaps(requestedVisibleRange))
            {
                if (availableRangeChanged)
                {
                    var overallStatistics = LoadAllOverallStatistics();
                    NotifyDirtyTrendLines(availableDataRange, overallStatistics);
                }
                return;
            }

            // One timestamp is shared by reference across every load in this pass, so intermediate
            // notifications are throttled over all of them together, not per load.
            var loadingTimestamp = DateTime.Now;

            // New lines are created before any zoom or bin handling, so they are re-binned and
            // filled together with the existing lines.
            LoadDataForNewSubscribedTrendLines(ref loadingTimestamp);

            TrendZoomLevel newLevel = GetZoomLevel(requestedVisibleRange);

            TimeStampRange oldLineRange;
            lock (_TrendLinesLock)
            {
                oldLineRange = _TrendLinesRange;
            }
            // Padded range that the lines would cover for this request.
            TimeStampRange newLineRange = GetSuggestedLineRange(requestedVisibleRange);

            if (newLevel == _ZoomLevel)
            {
                // When the bins shift, the gaps below are measured against the new line range
                // instead of the old one.
                if (ShouldShiftBins(oldLineRange, requestedVisibleRange))
                {
                    RearrangeBins(newLineRange);
                    oldLineRange = newLineRange;
                }
                HandleEqualZoomLevel(oldLineRange, availableRangeChanged, availableDataRange, ref loadingTimestamp);
            }
            else
            {
                // The padded line range is passed both as the range to load and as the new bin
                // range.
                HandleZoomLevelChange(_ZoomLevel, newLevel, newLineRange, newLineRange, ref loadingTimestamp);
            }

            _ZoomLevel = newLevel;

            // Live values are merged after the history loads of this pass. The observer is
            // notified only if a merged value changed a line, and the end timestamps of
            // ConnectedBoiler lines are updated first.
            if (ApplyCachedIncomingValuesAndSwapBuffers())
            {
                UpdateSegmentedTrendLinesLastValue();
                NotifyDirtyTrendLines(availableDataRange);
            }
        }

        /// <summary>
        /// Handler for live values, run on whichever thread raises the source event. It keeps only
        /// the value IDs subscribed for that source, drops entries left empty by filtering and
        /// appends the rest to the active buffer.
        /// </summary>
        private void SourceOnNewTrendData(object sender, NewTrendDataEventArgs e)
        {
            if (e.Source == null || string.IsNullOrEmpty(e.Source.ConstantSourceId))
            {
                _Logger.Warn("Source ID was not set in NewTrendDataEventArgs");
                return;
            }

            string sourceId = e.Source.ConstantSourceId;
            IReadOnlyList<string> valueIdsOfInterest;
            lock (_ObserverAndSubscriptionInfoLock)
            {
                if (_ObserverAndSubscriptionInfo == null)
                {
                    return;
                }

                if (!_ObserverAndSubscriptionInfo.SubscribedValueIdsPerSource.ContainsKey(sourceId))
                {
                    return;
                }

                valueIdsOfInterest = _ObserverAndSubscriptionInfo.SubscribedValueIdsPerSource[sourceId];
            }

            if (e.ValueUpdates == null || e.ValueUpdates.Count == 0 || valueIdsOfInterest.Count == 0)
            {
                return;
            }

            // The query is lazy. It runs when the buffer code below reads it, which happens inside
            // the buffer lock.
            IEnumerable<TrendValuesEntry> filteredList = e.ValueUpdates.Select(x => x.GetFilteredEntry(valueIdsOfInterest))
                                                          .Where(x => x != null && x.Values.Count != 0);

            lock (_NewValuesCacheLock)
            {
                if (_NewValuesCacheBuffer.TryGetValue(e.Source, out var existingValues))
                {
                    existingValues.AddRange(filteredList);
                }
                else
                {
                    List<TrendValuesEntry> newList = filteredList.ToList();
                    // An empty list is not stored, so a source with nothing new does not make the
                    // buffer look non-empty to ApplyCachedIncomingValuesAndSwapBuffers.
                    if (newList.IsNotEmpty())
                    {
                        _NewValuesCacheBuffer[e.Source] = newList;
                    }
                }

                // Counts entries, not single values, across all sources in the active buffer. With
                // 2001 entries the limit of 2000 is exceeded and both buffers are discarded,
                // losing those live values.
                int totalNewValuesCount = _NewValuesCacheBuffer.Sum(x => x.Value.Count);
                if (totalNewValuesCount > CACHE_MAX_VALUE_ENTRIES_COUNT)
                {
                    _Logger.Warn("[TrendDataLoaderService.SourceOnNewTrendData] The incoming "
                                   + $"trend value entries cache exceeds the threshold (current size: {totalNewValuesCount}). "
                                   + "Cleaning the cache to free memory.");
                    lock (_NewValuesCacheLock)
                    {
                        _NewValuesCacheBuffer?.Clear();
                        // The second buffer is replaced rather than cleared, since the service
                        // thread may be merging it at the same moment.
                        _NewValuesCacheBufferTwo = new Dictionary<ITrendDataSource, List<TrendValuesEntry>>(1);
                    }
                }
            }
        }

        /// <summary>
        /// Sends every line of every source, not only the changed ones, together with the total
        /// range and optional statistics, then resets each line's dirty flag once the observer call
        /// returns. With no lines at all, the observer receives null for the lines.
        /// </summary>
        private void NotifyDirtyTrendLines(TimeStampRange totalRange, IReadOnlyDictionary<string, TrendValueStatistics> overallStatistics = null)
        {
            List<SegmentedTrendLine> segmentedTrendLines = null;
            lock (_TrendLinesLock)
            {
                if (_TrendLines.Count != 0)
                {
                    segmentedTrendLines = _TrendLines.SelectMany(x => x.Value.Values)
                                       .ToList();
                }
            }

            var eventArgs = new TrendDataEventArgs(totalRange, segmentedTrendLines, overallStatistics);
            NotifyNewTrendData(eventArgs);

            segmentedTrendLines?.ForEach(x => x.ResetIsDirtyFlag());
        }

        /// <summary>
        /// Creates lines for the value IDs queued by UpdateSubscription, binned over the current
        /// line range. TryAdd leaves an existing line for the same ID unchanged. If nothing has
        /// been provided yet, it only sends statistics and the empty new lines, and the zoom or gap
        /// handling in the same pass loads their data. Otherwise it loads the already provided
        /// range for the new IDs, with statistics and the neighbouring points on both sides.
        /// </summary>
        private void LoadDataForNewSubscribedTrendLines(ref DateTime loadingTimestamp)
        {
            if (!_CacheInfoItem.TryGetNewSubscribedValueIds(out IReadOnlyDictionary<string, List<string>> subscribeValueIdsPerSource))
            {
                return;
            }

            ImmutableDictionary<string, ITrendDataSource> sources;
            lock (_DataSourcesLock)
            {
                // Snapshot of the sources, so the loop below runs without holding the data source
                // lock.
                sources = _DataSources.ToImmutableDictionary();
            }

            lock (_TrendLinesLock)
            {
                if (_TrendLinesRange == TimeStampRange.NULL_RANGE)
                {
                    _Logger.Error("Initialized trendlines with NULL range.");
                }
            }

            foreach ((string sourceId, List<string> valueIds) in subscribeValueIdsPerSource)
            {
                if (!sources.TryGetValue(sourceId, out ITrendDataSource source))
                {
                    _Logger.Error("Source was not available for new subscribed ID.");
                    continue;
                }

                Dictionary<string, SegmentedTrendLine> linesPerSource;
                lock (_TrendLinesLock)
                {
                    // The dictionary is looked up under the lock and then filled under the lock
                    // again below.
                    _TrendLines.TryGetValue(source, out linesPerSource);
                }

                // Lines go into the live dictionary under _TrendLinesLock, since unsubscribing
                // removes lines from it on another thread.
                if (linesPerSource != null)
                {
                    lock (_TrendLinesLock)
                    {
                        foreach (string valueId in valueIds)
                        {
                            var newLine = new SegmentedTrendLine(sourceId, valueId);
                            newLine.UpdateRange(_TrendLinesRange);
                            linesPerSource.TryAdd(valueId, newLine);
                        }
                    }
                }
                else
                {
                    // A new dictionary is filled outside the lock and then registered. TryAdd
                    // keeps a dictionary that is already registered for this source.
                    linesPerSource = new Dictionary<string, SegmentedTrendLine>();
                    foreach (string valueId in valueIds)
                    {
                        var newLine = new SegmentedTrendLine(sourceId, valueId);
                        newLine.UpdateRange(_TrendLinesRange);
                        linesPerSource.TryAdd(valueId, newLine);
                    }

                    lock (_TrendLinesLock)
                    {
                        _TrendLines.TryAdd(source, linesPerSource);
                    }
                }
            }

            // NULL_RANGE here means no pass has provided any range to the observer yet.
            TimeStampRange cachedRange = _CacheInfoItem.AlreadyProvidedRange;
            if (cachedRange == TimeStampRange.NULL_RANGE)
            {
                TimeStampRange availableRange = AvailableRange;
                if (availableRange != TimeStampRange.NULL_RANGE)
                {
                    var overallStatistics = LoadAllOverallStatistics();
                    NotifyDirtyTrendLines(availableRange, overallStatistics);
                }
                return;
            }

            foreach ((string sourceId, List<string> newSubscribed) in subscribeValueIdsPerSource)
            {
                if (newSubscribed.Count == 0)
                {
                    continue;
                }

                ITrendDataSource source;
                lock (_DataSourcesLock)
                {
                    if (!_DataSources.TryGetValue(sourceId, out source))
                    {
                        _Logger.Debug("Tried to load new subscribed values, but source was not configured. This may happen if the source was already removed again.");
                        continue;
                    }
                }

                if (source != null)
                {
                    // The arguments request statistics and the points just before and just after
                    // the range.
                    LoadTrendDataInPartitions(source, newSubscribed, cachedRange, true, true, true, ref loadingTimestamp);
                }
            }
        }

        /// <summary>
        /// Clamps the range to the source's available range and returns early if the clamped range
        /// is empty or does not overlap it. The range is then loaded in chunks of at most
        /// MAX_LOAD_RANGE_AT_ONCE, announced to the observer with Loading and Done events. After a
        /// chunk that changed something, the observer is notified only once
        /// INTERMEDIATE_NOTIFY_AFTER_MS has passed since loadingTimestamp, and the final chunk
        /// always notifies.
        /// </summary>
        private void LoadTrendDataInPartitions(ITrendDataSource source, IReadOnlyList<string> valueIds, TimeStampRange range, bool loadStatistics, bool includeBefore, bool includeAfter, ref DateTime loadingTimestamp)
        {
            if (source == null)
            {
                _Logger.Error("Tried to load data from a null source.");
                return;
            }

            if (valueIds.Count == 0)
            {
                _Logger.Warn("Tried to load data without specifying any value IDs.");
                return;
            }

            TimeStampRange availableSourceRange = source.AvailableDataRange;
            // The total range is captured once and sent with every notification of this call.
            TimeStampRange availableRange = AvailableRange;

            if (range.StartMs < availableSourceRange.StartMs)
            {
                range.StartMs = availableSourceRange.StartMs;
            }

            if (range.EndMs > availableSourceRange.EndMs)
            {
                range.EndMs = availableSourceRange.EndMs;
            }

            if (range.TotalTimeSpan.TotalMilliseconds == 0)
            {
                return;
            }

            if (availableSourceRange.TotalTimeSpan.TotalMilliseconds == 0)
            {
                return;
            }

            if (!range.Overlaps(availableSourceRange))
            {
                return;
            }

            if (range.TotalTimeSpan.TotalMilliseconds == 0)
            {
                return;
            }

            NotifyServiceLoadingStateChanged(new LoadingEventArgs(LoadingEventArgs.LoadingState.Loading, range));
            var remainingRange = range;

            bool reachedEnd = false;
            bool statisticsLoaded = false;
            bool serviceInvokeRequested = false;
            TrendValueStatistics statistics = null;
            do
            {
                // Shortens the window so that no more than the allowed span is fetched at once.
                if (remainingRange.TotalTimeSpan > TrendDataLoaderServiceDefs.MAX_LOAD_RANGE_AT_ONCE)
                {
                    remainingRange.End = remainingRange.Start.Add(TrendDataLoaderServiceDefs.MAX_LOAD_RANGE_AT_ONCE);
                }

                // Statistics are fetched once per call and cover all data up to the source's
                // available end, not only the loaded range.
                if (loadStatistics && !statisticsLoaded)
                {
                    var statisticsEnumerable = source.GetStatisticsForAllData(valueIds, availableSourceRange.End);
                    if (statisticsEnumerable != null)
                    {
                        statistics = new TrendValueStatistics(statisticsEnumerable.ToList());
                        statisticsLoaded = true;
                        serviceInvokeRequested = true;
                    }
                }

                // The neighbouring points are requested only at the outer edges. For example, a
                // range split into three chunks asks for the point before only with the first
                // chunk and for the point after only with the chunk that ends at the range end.
                bool localIncludeBeforeFlag = includeBefore && remainingRange.StartMs == range.StartMs;
                bool localIncludeAfterFlag = includeAfter && remainingRange.EndMs == range.EndMs;

                TrendDataBlock dataBlock = source.GetData(remainingRange.Start, remainingRange.End, valueIds, localIncludeBeforeFlag, localIncludeAfterFlag);
                // Forces a notification when the chunk changed at least one line.
                if (UpdateSegmentedTrendLines(source, dataBlock?.Entries))
                {
                    serviceInvokeRequested = true;
                }

                // The last chunk always notifies and ends the loop.
                if (remainingRange.EndMs >= range.EndMs)
                {
                    serviceInvokeRequested = true;
                    reachedEnd = true;

                    // ConnectedBoiler lines also get the source's available end as their end
                    // timestamp.
                    if (source.DataSourceInfo.SourceType == DataSourceType.ConnectedBoiler)
                    {
                        UpdateSegmentedTrendLinesLastValue(source, availableSourceRange.End);
                    }
                }
                else
                {
                    // Advances the window by the chunk length plus 1 ms, so the next chunk starts
                    // after the previous end. Its end is then clamped to the requested end.
                    remainingRange.Add(TrendDataLoaderServiceDefs.MAX_LOAD_RANGE_AT_ONCE.Add(TimeSpan.FromMilliseconds(1)));
                    if (remainingRange.End > range.End)
                    {
                        remainingRange.End = range.End;
                    }
                }

                if (serviceInvokeRequested)
                {
                    if (!reachedEnd)
                    {
                        if ((DateTime.Now - loadingTimestamp).TotalMilliseconds < TrendDataLoaderServiceDefs.INTERMEDIATE_NOTIFY_AFTER_MS)
                        {
                            // In a do-while, continue jumps to the loop condition. reachedEnd is
                            // false here, so loading goes on and the pending notification is sent
                            // with a later chunk.
                            continue;
                        }
                    }

                    // Statistics are sent with the first notification after they were loaded and
                    // cleared afterwards, so later notifications of this call carry none.
                    var stats = statistics != null
                                    ? new Dictionary<string, TrendValueStatistics>(1)
                                  {
                                      { source.ConstantSourceId, statistics }
                                  }
                                    : null;
                    NotifyDirtyTrendLines(availableRange, stats);

                    // Restarts the throttling interval, also for later loads in the same pass.
                    loadingTimestamp = DateTime.Now;
                    statistics = null;
                    serviceInvokeRequested = false;
                }
            } while (!reachedEnd);

            NotifyServiceLoadingStateChanged(new LoadingEventArgs(LoadingEventArgs.LoadingState.Done, range));
        }

        /// <summary>
        /// Inserts each value into the line with the same value ID of this source. Values without a
        /// line and sources without a line dictionary are skipped. Returns true if any Insert
        /// reported a change. The inserts run outside the trend lines lock.
        /// </summary>
        private bool UpdateSegmentedTrendLines(ITrendDataSource source, IReadOnlyList<TrendValuesEntry> entries)
        {
            if (entries == null || entries.Count == 0)
            {
                return false;
            }

            if (source == null)
            {
                _Logger.Error("Tried to update trendline data without a valid source!");
                return false;
            }

            bool shouldInvokeNotification = false;

            Dictionary<string, SegmentedTrendLine> linesPerSourceId;
            lock (_TrendLinesLock)
            {
                if (!_TrendLines.TryGetValue(source, out linesPerSourceId))
                {
                    return false;
                }
            }

            if (linesPerSourceId == null)
            {
                return false;
            }

            for (var i = 0; i < entries.Count; i++)
            {
                IReadOnlyList<TrendValue> values = entries[i]
                                       .Values;
                for (var j = 0; j < values.Count; j++)
                {
                    TrendValue trendValue = values[j];
                    if (linesPerSourceId.TryGetValue(trendValue.Id, out SegmentedTrendLine toUpdate))
                    {
                        if (toUpdate.Insert(trendValue))
                        {
                            shouldInvokeNotification = true;
                        }
                    }
                }
            }

            return shouldInvokeNotification;
        }

        /// <summary>
        /// Sets the end timestamp of every line of the source. The end is converted to Unix
        /// milliseconds, and the sentinel times MinValue, MaxValue and UnixEpoch become
        /// long.MinValue.
        /// </summary>
        private void UpdateSegmentedTrendLinesLastValue(ITrendDataSource source, in DateTime availableRangeEndTimestamp)
        {
            if (source == null)
            {
                _Logger.Error("Tried to update trendline data without a valid source!");
                return;
            }

            Dictionary<string, SegmentedTrendLine> linesPerSourceId;
            lock (_TrendLinesLock)
            {
                if (!_TrendLines.TryGetValue(source, out linesPerSourceId))
                {
                    return;
                }
            }

            if (linesPerSourceId == null)
            {
                return;
            }

            long unixEnd;
            if (availableRangeEndTimestamp == DateTime.MinValue || availableRangeEndTimestamp == DateTime.MaxValue || availableRangeEndTimestamp == DateTime.UnixEpoch)
            {
                unixEnd = long.MinValue;
            }
            else
            {
                unixEnd = Org.BouncyCastle.Utilities.Date.DateTimeUtilities.DateTimeToUnixMs(availableRangeEndTimestamp);
            }

            foreach ((string valueId, SegmentedTrendLine toUpdate) in linesPerSourceId)
            {
                toUpdate.UpdateEndTimestamp(unixEnd);
            }
        }

        /// <summary>
        /// Applies the available end of every ConnectedBoiler source to its lines. Sources whose
        /// end is one of the sentinel times are skipped.
        /// </summary>
        private void UpdateSegmentedTrendLinesLastValue()
        {
            IReadOnlyList<ITrendDataSource> realtimeSources;
            lock (_DataSourcesLock)
            {
                realtimeSources = _DataSources.Values.Where(x => x.DataSourceInfo.SourceType == DataSourceType.ConnectedBoiler)
                                 .ToList();
            }
            foreach (ITrendDataSource src in realtimeSources)
            {
                DateTime endTime = src.AvailableDataRange.End;
                if (endTime == DateTime.MinValue || endTime == DateTime.MaxValue || endTime == DateTime.UnixEpoch)
                {
                    continue;
                }
                UpdateSegmentedTrendLinesLastValue(src, endTime);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private bool ApplyCachedIncomingValuesAndSwapBuffers()
        {
            Dictionary<ITrendDataSource, List<TrendValuesEntry>> incomingBuffer;
            lock (_NewValuesCacheLock)
            {
                incomingBuffer = _NewValuesCacheBuffer;           // Cached updates
                _NewValuesCacheBuffer = _NewValuesCacheBufferTwo; // Cleared lists which are filled while the service merges data
                _NewValuesCacheBufferTwo = incomingBuffer;        // Put cached updates into second buffer for merging data
            }

            if (incomingBuffer.Count == 0)
            {
                return false;
            }

            bool wasLineUpdated = false;

            foreach ((ITrendDataSource src, List<TrendValuesEntry> value) in incomingBuffer)
            {
                Dictionary<string, SegmentedTrendLine> linesPerSource;
                lock (_TrendLinesLock)
                {
                    // Values of a source without lines, such as one already unsubscribed, are
                    // dropped.
                    if (!_TrendLines.TryGetValue(src, out linesPerSource))
                    {
                        continue;
                    }
                }

                if (linesPerSource != null)
                {
                    foreach (TrendValue pair in value.SelectMany(x => x.Values))
                    {
                        if (linesPerSource.TryGetValue(pair.Id, out SegmentedTrendLine line))
                        {
                            if (line.Insert(pair))
                            {
                                wasLineUpdated = true;
                            }
                        }
                    }
                }
            }

            // The merged buffer is emptied so that it can serve as the active buffer after the
            // next swap.
            incomingBuffer.Clear();

            return wasLineUpdated;
        }

        /// <summary>
        /// Loads statistics up to AvailableRange.End for each subscribed source that is still
        /// loadable. It returns null when there are no sources, when the subscription is empty or
        /// when there is no observer, because the null-conditional then yields null. Sources
        /// missing from the snapshot or returning null statistics are left out of the result.
        /// </summary>
        private IReadOnlyDictionary<string, TrendValueStatistics> LoadAllOverallStatistics()
        {
            Dictionary<string, ITrendDataSource> sources;
            lock (_DataSourcesLock)
            {
                sources = _DataSources.ToDictionary(x => x.Key, x => x.Value);
            }

            if (sources.Count == 0)
            {
                return null;
            }

            IReadOnlyDictionary<string, List<string>> subscribedValuesToLoad;
            lock (_ObserverAndSubscriptionInfoLock)
            {
                // With no observer this comparison is false, and subscribedValuesToLoad below
                // becomes null.
                if (_ObserverAndSubscriptionInfo?.SubscribedValueIdsPerSource.Count == 0)
                {
                    return null;
                }

                subscribedValuesToLoad = _ObserverAndSubscriptionInfo?.SubscribedValueIdsPerSource;
            }

            DateTime availableRangeEnd = AvailableRange.End;
            return subscribedValuesToLoad?.Select(x => !sources.TryGetValue(x.Key, out ITrendDataSource src)
                                                           ? (null, null)
                                                           : (Key: x.Key, Value: src.GetStatisticsForAllData(x.Value, availableRangeEnd))
                       )
                                        .Where(x => x.Key != null && x.Value != null)
                                        .ToDictionary(x => x.Key, x => new TrendValueStatistics(x.Value.ToList()));
        }

        /// <summary>
        /// Sets the new line range, re-bins every line to it, then loads data for all lines over
        /// the request clamped to the available range. The first branch loads the whole clamped
        /// range and the second only the parts before and after the cached range. The first branch
        /// runs when the new level has a smaller value than the old one, which means a shorter
        /// visible span.
        /// </summary>
        private void HandleZoomLevelChange(TrendZoomLevel oldLevel, TrendZoomLevel newLevel, TimeStampRange requestRange, TimeStampRange lineRange, ref DateTime loadingTimestamp)
        {
            if (oldLevel == newLevel)
            {
                _Logger.Warn("Called HandleZoomLevelChange without a zoom level change.");
            }

            // Range provided before this change, read before it is trimmed below.
            TimeStampRange cachedRange = _CacheInfoItem.AlreadyProvidedRange;
            var updateData = new List<(ITrendDataSource src, IReadOnlyList<string> subscribedValues)>();
            Dictionary<ITrendDataSource, Dictionary<string, SegmentedTrendLine>> trendLinesCopy;
            lock (_TrendLinesLock)
            {
                if (lineRange != TimeStampRange.NULL_RANGE)
                {
                    _TrendLinesRange = lineRange;
                }

                // Shallow copy of the outer dictionary, so re-binning and loading run without the
                // trend lines lock.
                trendLinesCopy = _TrendLines.ToDictionary(x => x.Key, x => x.Value);
            }

            foreach ((ITrendDataSource src, var lines) in trendLinesCopy)
            {
                if (lineRange != TimeStampRange.NULL_RANGE)
                {
                    foreach ((string _, SegmentedTrendLine line) in lines)
                    {
                        line.UpdateRange(lineRange);
                    }

                    _CacheInfoItem.AlreadyProvidedRange.Trim(lineRange);
                }

                updateData.Add((src, lines.Keys.ToList()));
            }

            // Clamps the request to the total available range.
            if (requestRange.StartMs < AvailableRange.StartMs)
            {
                requestRange.StartMs = AvailableRange.StartMs;
            }

            if (requestRange.EndMs > AvailableRange.EndMs)
            {
                requestRange.EndMs = AvailableRange.EndMs;
            }

            foreach ((ITrendDataSource source, IReadOnlyList<string> valueIds) in updateData)
            {
                // zoom out -> load more points to both sides
                if (oldLevel > newLevel)
                {
                    LoadTrendDataInPartitions(source, valueIds, requestRange, false, true, true, ref loadingTimestamp);
                }
                // zoom in -> just complete the area between both ranges
                else
                {
                    if (requestRange.StartMs < cachedRange.StartMs)
                    {
                        // This range runs from the requested start to the cached end, so it also
                        // spans the cached part. Only the point before is requested.
                        var toLoadBefore = new TimeStampRange(requestRange.StartMs, cachedRange.EndMs);
                        LoadTrendDataInPartitions(source, valueIds, toLoadBefore, false, true, false, ref loadingTimestamp);
                    }

                    if (requestRange.EndMs > cachedRange.EndMs)
                    {
                        // Loads from the cached end up to the requested end, with only the point
                        // after.
                        var toLoadAfter = new TimeStampRange(cachedRange.EndMs, requestRange.EndMs);
                        LoadTrendDataInPartitions(source, valueIds, toLoadAfter, false, false, true, ref loadingTimestamp);
                    }
                }
            }

            // The clamped request becomes the range the observer has been given.
            _CacheInfoItem.AlreadyProvidedRange = requestRange;
        }

        /// <summary>
        /// The first parameter receives the current line range (after any bin shift) from
        /// ExecuteService, not the visible range; the gaps are measured against that range.
        /// </summary>
        private void HandleEqualZoomLevel(TimeStampRange requestRange, bool hasAvailableRangeChanged, TimeStampRange totalRange, ref DateTime loadingTimestamp)
        {
            // Range provided before this pass. Gaps are measured against this value.
            TimeStampRange alreadyProvidedRange = _CacheInfoItem.AlreadyProvidedRange;
            var updateData = new List<(ITrendDataSource src, IReadOnlyList<string> subscribedValues)>();
            lock (_TrendLinesLock)
            {
                // Only sources that still have lines take part, and their value IDs are copied
                // under the lock.
                foreach ((ITrendDataSource src, Dictionary<string, SegmentedTrendLine> lines) in _TrendLines)
                {
                    if (lines.Keys.Count != 0)
                    {
                        updateData.Add((src, lines.Keys.ToList()));
                    }
                }
            }

            if (requestRange.StartMs < AvailableRange.StartMs)
            {
                requestRange.StartMs = AvailableRange.StartMs;
            }

            if (requestRange.EndMs > AvailableRange.EndMs)
            {
                requestRange.EndMs = AvailableRange.EndMs;
            }

            foreach ((ITrendDataSource source, IReadOnlyList<string> valueIds) in updateData)
            {
                // For example, with 10:00–11:00 provided and a line range of 9:50–11:20, the code
                // loads 9:50–11:00 and 11:00–11:20. Both loads request the neighbouring points on
                // both sides.
                if (requestRange.StartMs < alreadyProvidedRange.StartMs)
                {
                    var toLoadBefore = new TimeStampRange(requestRange.StartMs, alreadyProvidedRange.EndMs);
                    LoadTrendDataInPartitions(source, valueIds, toLoadBefore, false, true, true, ref loadingTimestamp);
                }

                if (requestRange.EndMs > alreadyProvidedRange.EndMs)
                {
                    var toLoadAfter = new TimeStampRange(alreadyProvidedRange.EndMs, requestRange.EndMs);
                    LoadTrendDataInPartitions(source, valueIds, toLoadAfter, false, true, true, ref loadingTimestamp);
                }
            }

            // trigger changed since the total range was adapted
            if (hasAvailableRangeChanged)
            {
                IReadOnlyDictionary<string, TrendValueStatistics> overallStats = LoadAllOverallStatistics();
                NotifyDirtyTrendLines(totalRange, overallStats);
            }
            else
            {
                // The observer is notified even when no gap was loaded.
                NotifyDirtyTrendLines(totalRange);
            }

            // The clamped line range becomes the provided range for the next pass.
            _CacheInfoItem.AlreadyProvidedRange = requestRange;
        }

        /// <summary>
        /// Returns true when there is no line range yet, when the visible range sticks out of it,
        /// or when less than REARRANGE_EARLY is left between the visible end and the line end. The
        /// last case shifts the bins early, before a forward-moving visible range reaches the line
        /// end.
        /// </summary>
        private bool ShouldShiftBins(TimeStampRange currentLineRange, TimeStampRange visibleRange)
        {
            if (visibleRange == TimeStampRange.NULL_RANGE)
            {
                _Logger.Warn("Passed NULL_RANGE as current visible range.");
                return false;
            }

            if (currentLineRange == TimeStampRange.NULL_RANGE)
            {
                return true;
            }

            if (!currentLineRange.Contains(visibleRange))
            {
                return true;
            }

            return currentLineRange.EndMs - visibleRange.EndMs < TrendDataLoaderServiceDefs.REARRANGE_EARLY.TotalMilliseconds;
        }

        /// <summary>
        /// Stores the new range under the lock and re-bins the lines after releasing it.
        /// </summary>
        private void RearrangeBins(TimeStampRange newLineRange)
        {
            List<Dictionary<string, SegmentedTrendLine>> allLines;
            lock (_TrendLinesLock)
            {
                _TrendLinesRange = newLineRange;

                allLines = _TrendLines.Values.ToList();
            }

            foreach (Dictionary<string, SegmentedTrendLine> linesPerSource in allLines)
            {
                foreach (SegmentedTrendLine line in linesPerSource.Values)
                {
                    line.UpdateRange(newLineRange);
                }
            }

            _CacheInfoItem.AlreadyProvidedRange.Trim(newLineRange);
        }

        /// <summary>
        /// Pads the visible range by 5% on each side, with the total padding capped at
        /// LOAD_BEHAVIOUR_EXTRA_MAX, then widens it symmetrically to at least
        /// LOAD_BEHAVIOUR_MIN_LOAD_RANGE. For example, a 60-minute view gets 6 minutes of padding
        /// in total, so 3 minutes on each side. The missing width is halved with integer division,
        /// so an odd number of milliseconds adds one millisecond less than missing.
        /// </summary>
        private TimeStampRange GetSuggestedLineRange(TimeStampRange visibleRange)
        {
            double extra = visibleRange.TotalTimeSpan.TotalMilliseconds * 0.05 * 2;
            if (extra > TrendDataLoaderServiceDefs.LOAD_BEHAVIOUR_EXTRA_MAX.TotalMilliseconds)
            {
                extra = TrendDataLoaderServiceDefs.LOAD_BEHAVIOUR_EXTRA_MAX.TotalMilliseconds;
            }

            long extraEach = Convert.ToInt64(extra / 2);
            var suggestedLineRange = new TimeStampRange(visibleRange.StartMs - extraEach, visibleRange.EndMs + extraEach);

            if (suggestedLineRange.EndMs - suggestedLineRange.StartMs < TrendDataLoaderServiceDefs.LOAD_BEHAVIOUR_MIN_LOAD_RANGE.TotalMilliseconds)
            {
                long missingRange = Convert.ToInt64(TrendDataLoaderServiceDefs.LOAD_BEHAVIOUR_MIN_LOAD_RANGE.TotalMilliseconds - (suggestedLineRange.EndMs - suggestedLineRange.StartMs));
                suggestedLineRange.StartMs -= missingRange / 2;
                suggestedLineRange.EndMs += missingRange / 2;
            }

            // An empty or inverted result falls back to the unpadded visible range.
            if (suggestedLineRange.StartMs == suggestedLineRange.EndMs || suggestedLineRange.StartMs > suggestedLineRange.EndMs)
            {
                _Logger.Error("Calculated invalid suggested trend line range: " + suggestedLineRange);
                return visibleRange;
            }

            return suggestedLineRange;
        }

        /// <summary>
        /// Enum.GetValues returns the levels ordered by value, so this picks the first level whose
        /// value in seconds is greater than the span. For example, 90 s gives Level3 (120), and
        /// exactly 50 s gives Level3 as well, because the comparison is strict. A negative span
        /// returns Undefined.
        /// </summary>
        private static TrendZoomLevel GetZoomLevel(TimeStampRange range)
        {
            double seconds = range.TotalTimeSpan.TotalSeconds;
            foreach (TrendZoomLevel candidate in (TrendZoomLevel[])Enum.GetValues(typeof(TrendZoomLevel)))
            {
                if (seconds < (int)candidate)
                {
                    return candidate;
                }
            }

            return TrendZoomLevel.Level8;
        }

        #endregion

        /// <summary>
        /// A second call returns at once. The thread is woken and joined before sources are
        /// detached and buffers cleared, so no pass is running while the state is torn down.
        /// </summary>
        public void Dispose()
        {
            if (_DisposedValue)
            {
                return;
            }
            _DisposedValue = true;

            _ResetEventSlim?.Set();
            // The loop sees _DisposedValue after the wake-up and exits, so Join returns once a
            // running pass has finished.
            _ServiceThread?.Join();

            _ResetEventSlim?.Dispose();
            _ResetEventSlim = null;
            _ServiceThread = null;

            lock (_DataSourcesLock)
            {
                // Detaches the live-value handler from every source, whether or not it was
                // attached.
                foreach (ITrendDataSource src in _DataSources.Values)
                {
                    src.OnNewTrendData -= SourceOnNewTrendData;
                }
                _DataSources.Clear();
                _DataSources = null;
            }
            lock (_ObserverAndSubscriptionInfoLock)
            {
                _ObserverAndSubscriptionInfo = null;
            }
            lock (_NewValuesCacheLock)
            {
                _NewValuesCacheBuffer?.Clear();
                _NewValuesCacheBufferTwo?.Clear();
            }
        }

        /// <summary>
        /// Each value is the exclusive upper bound, in seconds, of the visible span for that level,
        /// in ascending order. Level18 uses Int32.MaxValue to catch every larger span.
        /// </summary>
        private enum TrendZoomLevel
        {
            Undefined = 0,
            Level1 = 25,
            Level2 = 50,
            Level3 = 2 * 60,
            Level4 = 5 * 60,
            Level5 = 15 * 60,
            Level6 = 30 * 60,
            Level7 = 60 * 60,
            Level8 = 2 * 60 * 60,
            Level9 = 4 * 60 * 60,
            Level10 = 6 * 60 * 60,
            Level11 = 8 * 60 * 60,
            Level12 = 12 * 60 * 60,
            Level13 = 16 * 60 * 60,
            Level14 = 20 * 60 * 60,
            Level15 = 24 * 60 * 60,
            Level16 = 2 * 24 * 60 * 60,
            Level17 = 4 * 24 * 60 * 60,
            Level18 = Int32.MaxValue
        }
    }
}
