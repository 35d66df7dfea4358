/*
 * Turns live values from a boiler connection into stored trend data and keeps running per-value
 * statistics. InitializeAsync loads the value descriptors and builds a trend line table. It then
 * registers this object as a value observer and subscribes to the values that may be recorded.
 * Each OnValuesReceived call passes values through the receive cache and then the write cache.
 * Those steps use _LastValuesCache to add artificial step and gap-filling points before
 * AddTrendValues writes to the DAO, updates statistics and raises OnNewTrendData. Connection
 * status changes start or stop a one-second timer that feeds empty updates into the same path
 * while the target is offline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Caching;
using Communication.Common.Client;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Service;
using Communication.Connection;
using Communication.Plugin;
using GalaSoft.MvvmLight.Ioc;
using Common;
using Common.Data;
using Common.Util;
using log4net;
using Logging;
using Org.BouncyCastle.Utilities.Date;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.TrendSystem.IO;
using Visualization.App.Model.TrendSystem.Service.Data;
using Visualization.App.Model.TrendSystem.Statistics;
using Trend.Db.Dao;
using Trend.Db.Poco;

namespace Visualization.App.Model.TrendSystem.Source
{
    /// <summary>
    /// Acts both as the trend data source queried by the UI and as the observer fed by the
    /// connection's data service. The per-call caches and counters below are shared by
    /// OnValuesReceived and the offline timer callback, which reuses that path.
    /// </summary>
    internal class LiveTrendDataSource : ITrendDataSource, ILiveDataSource, IValueObserver
    {
        /// <summary>
        /// Last known state of one value id, used to decide whether a new value needs an artificial
        /// point before it and whether a gap-filling repeat is due.
        /// </summary>
        private class LastValueInfo
        {
            public LastValueInfo(TrendValue value,
                long localWriteTimestamp,
                ulong updateCycle)
            {
                Update(value,
                    localWriteTimestamp,
                    updateCycle);
            }

            public TrendValue LastValue { get; private set; }

            /// <summary>
            /// Source timestamp of the stored value in Unix ms, or 0 when no value is stored.
            /// </summary>
            public long LastValueTimestamp
                => LastValue?.TimeStampMs ?? 0;

            /// <summary>
            ///     Local (!) Write TimeStamp in Unix ms
            /// </summary>
            public long LastWriteTimestamp { get; private set; }

            /// <summary>
            /// Value of _TrendValuesUpdateCycleCounter when this entry was last updated;
            /// UpdateWriteValuesCache compares it with the previous cycle to tell whether the value
            /// changed in the immediately preceding call.
            /// </summary>
            public ulong LastValueUpdateCycle { get; private set; }

            /// <summary>
            /// Set for every entry by CheckOfflineFlag after a connection loss, and cleared only
            /// when a changed value for this id arrives.
            /// </summary>
            public bool IsOffline { get; set; }

            public void Update(TrendValue value,
                long localWriteTimestamp,
                ulong updateCycle)
            {
                LastValue = value;
                LastWriteTimestamp = localWriteTimestamp;
                LastValueUpdateCycle = updateCycle;
            }
        }

        /// <summary>
        /// Binds a trend line to the descriptor it was built from; the table key and the
        /// subscription ids both come from the shared value id.
        /// </summary>
        private sealed class TrendLineValueDescriptorPair
        {
            public ITrendLine Trendline { get; }

            public IValueDescriptor ValueDescriptor { get; }

            public TrendLineValueDescriptorPair(ITrendLine trendline, IValueDescriptor valueDescriptor)
            {
                // Both objects must describe the same value id, otherwise the lookup by descriptor
                // id would return a trend line for another value.
                if (trendline.ValueId != valueDescriptor.Id)
                {
                    throw new ArgumentException("Value IDs do not match!");
                }
                Trendline = trendline;
                ValueDescriptor = valueDescriptor;
            }

            /// <summary>
            /// The hash combines the trend line's source id with the value id.
            /// </summary>
            public override int GetHashCode()
                => HashCode.Combine(Trendline.SourceId, ValueDescriptor.Id);
        }

        /// <summary>
        /// Period in ms of the offline timer, so empty updates are injected once per second while
        /// disconnected.
        /// </summary>
        private const int OFFLINE_TIMER_INTERVAL_MS = 1000;

        private static readonly TimeSpan INSERT_EXTRA_ITEM_AFTER_NO_CHANGE_FOR  = ImportExportDefinitions.INSERT_EXTRA_ITEM_AFTER_NO_CHANGE_FOR;

        /// <summary>
        /// Gap-filling repeats are stamped this far before _LastValueUpdateTimestamp, see
        /// InsertExtraValues.
        /// </summary>
        private static readonly TimeSpan INSERT_EXTRA_ITEM_TIMESTAMP_OFFSET = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Float changes up to this size count as "no change" when deciding whether to add a step
        /// point.
        /// </summary>
        private const float              FLOAT_VALUE_TOLERANCE              = 0.00001f;
#pragma warning disable IDE1006
        private readonly ILog _Logger = Logging.Logger.Default();
#pragma warning restore IDE1006
        private bool _IsDisposed;

        /// <summary>
        ///     Do not rename that, or pray it isn't used when the rename is done ;)
        /// </summary>
        private IBoilerConnection _Connection;

        /// <summary>
        ///     The trend data base.
        /// </summary>
        /// <remarks>Do not rename that, or pray it isn't used when the rename is done ;)</remarks>
        private ITrendDao _TrendDao;

        /// <summary>
        /// Keyed by value id; an empty dictionary marks the very first received batch, which seeds
        /// it directly.
        /// </summary>
        private readonly Dictionary<string,LastValueInfo> _LastValuesCache;

        /// <summary>
        /// Raised by OnConnectionLost and consumed once by CheckOfflineFlag on the next
        /// OnValuesReceived call.
        /// </summary>
        private bool _DoSetOfflineFlags;

        private readonly object _OverallStatisticLock = new object();

        /// <summary>
        /// Running statistics per value id, always accessed under _OverallStatisticLock because
        /// readers and the write path can run on different threads.
        /// </summary>
        private readonly Dictionary<string, TrendValueStatisticItemUpdatable> _OverallStatistic;

        /// <summary>
        /// True when the controller type sends its own timestamps; this selects both time
        /// difference handling and how _LastValueUpdateTimestamp advances.
        /// </summary>
        private readonly bool _DoesTargetTransfersTimestamp;

        /// <summary>
        /// Timestamp of the last save point; values newer than this that changed since an earlier
        /// cycle get an artificial point here.
        /// </summary>
        private DateTime _LastValueUpdateTimestamp;

        /// <summary>
        /// Local time of the last InsertExtraValues run, used to throttle gap filling.
        /// </summary>
        private DateTime _LastInsertExtraValuesTimestamp;

        /// <summary>
        /// Incremented once per processed batch and once per ignored empty batch, so stored cycle
        /// numbers show whether a value was seen in the call just before.
        /// </summary>
        private ulong _TrendValuesUpdateCycleCounter;

        /// <summary>
        /// Starts as Connected so that the first real status change is compared against a connected
        /// state.
        /// </summary>
        private ConnectionStatus _LastConnectionStatus = ConnectionStatus.Connected;

        /// <summary>
        /// Offset added to event timestamps; zero when the controller does not transfer timestamps.
        /// </summary>
        private TimeSpan _TimeDifference;

        /// <summary>
        /// Holds the current batch grouped by timestamp and sorted ascending; it is rebuilt at the
        /// start of every processed call.
        /// </summary>
        private readonly List<TrendValuesEntry> _TrendValuesEntryReceiveCache = new List<TrendValuesEntry>();

        /// <summary>
        /// Keyed by Unix ms timestamp so that values for the same instant end up in one entry;
        /// cleared on every UpdateWriteValuesCache call.
        /// </summary>
        private readonly Dictionary<long,TrendValuesEntry> _TrendValuesEntryWriteCache = new Dictionary<long, TrendValuesEntry>();

        /// <summary>
        /// Flat list of every value to write in this call, including artificial and gap-filling
        /// points, before grouping by timestamp.
        /// </summary>
        private readonly List<TrendValue> _ExtraTrendValuesCache = new List<TrendValue>();

        /// <summary>
        /// Ids this instance is currently subscribed to, used to compute add and remove deltas.
        /// </summary>
        private readonly List<string> _CurrentSubscribedValues = new List<string>();

        private readonly Dictionary<string, TrendLineValueDescriptorPair> _TrendLinesLookupTable = new Dictionary<string, TrendLineValueDescriptorPair>();

        /// <summary>Lock on us when accessing an item of <see cref="_TrendLinesLookupTable" />.</summary>
        private readonly ReaderWriterLockSlim _TrendLinesLookupTableLock = new ReaderWriterLockSlim();

        /// <summary>
        ///     Once we get the offline notification from the boiler, we have to
        ///     wait for the timer to trigger, till the offline phase starts.
        /// </summary>
        private readonly Timer _UpdateDuringOfflinePhaseTimer;

        #region Constructor / Dispose

        /// <summary>
        /// Only the event handlers are attached here; value delivery starts after InitializeAsync
        /// registers the observer.
        /// </summary>
        public LiveTrendDataSource(ITrendDao recordingDataBase, IBoilerConnection connection, string constantSourceId)
        {
            _TrendDao = recordingDataBase ?? throw new ArgumentNullException(nameof(recordingDataBase));
            _Connection = connection      ?? throw new ArgumentNullException(nameof(connection));

            _Connection.OnErrorLogReceived += ConnectionOnErrorLogReceived;
            _Connection.OnUserChanged      += OnUserOrComponentVisibilitiesChanged;
            _Connection.OnConfigurationChanged += OnComponentsConfigurationChanged;

            _Connection.OnTimeChanged += OnTimeChanged;

            _LastValuesCache = new Dictionary<string, LastValueInfo>();

            _OverallStatistic = new Dictionary<string, TrendValueStatisticItemUpdatable>();

            ConstantSourceId = constantSourceId;
            DataSourceInfo = new LiveDataSourceInfo(connection.ConnectionInfo.ConnectionId, connection.ConnectionInfo.ConnectedTimestamp);

            // Must run before OnTimeChanged, which reads this flag to decide whether the
            // connection's time difference applies.
            _DoesTargetTransfersTimestamp = DoesHandleTimeDifference(_Connection.ConnectionInfo.ControllerType);
            OnTimeChanged();
            // The initial save point is the current time shifted by the controller's time
            // difference, so the first received values compare against target time.
            _LastValueUpdateTimestamp        = DateTime.Now.Add(_TimeDifference);
            _LastInsertExtraValuesTimestamp = DateTime.Now;

            // Created without due time or period, so the timer stays idle until OnConnectionLost
            // calls Change.
            _UpdateDuringOfflinePhaseTimer = new Timer(UpdateDuringOfflinePhaseTimerCallback);
        }

        /// <summary>
        /// Repeated calls return early. Otherwise the method detaches from the connection first so
        /// no new callbacks arrive, then disposes the timer, the DAO and the table lock.
        /// </summary>
        public void Dispose()
        {
            if (_IsDisposed)
            {
                return;
            }
            _IsDisposed = true;


            // Reads the field into a local copy because the field is set to null further down.
            var connection = _Connection;
            if (connection != null)
            {
                connection.DataService.UnregisterObserver(this);
                connection.OnErrorLogReceived -= ConnectionOnErrorLogReceived;
                connection.OnUserChanged -= OnUserOrComponentVisibilitiesChanged;
                connection.OnConfigurationChanged -= OnComponentsConfigurationChanged;
                connection.OnTimeChanged -= OnTimeChanged;
            }

            _UpdateDuringOfflinePhaseTimer.Dispose();


            _Connection = null;
            _TrendDao?.Dispose();
            _TrendDao = null;

            _TrendLinesLookupTableLock.Dispose();
        }

        #endregion

        #region Public

        #region ITrendDataSource

        public TimeStampRange AvailableDataRange => new TimeStampRange(_TrendDao.StartTimestamp, _TrendDao.EndTimestamp);

        public string ConstantSourceId { get; }

        public event EventHandler<NewTrendDataEventArgs> OnNewTrendData;

        public event EventHandler<AvailableValuesChangedEventArgs> OnAvailableValuesChanged;

        /// <summary>
        /// Converts the range to Unix ms and passes the query straight to the DAO; after disposal
        /// it logs and returns null instead.
        /// </summary>
        public TrendDataBlock GetData(DateTime start, DateTime end, IReadOnlyList<string> valueIds, bool includeBefore, bool includeAfter)
        {
            if (_IsDisposed)
            {
                _Logger.Warn("Tried to access live trend data source, after is has been disposed!");
                return null;
            }

            long startMs = DateTimeUtilities.DateTimeToUnixMs(start);
            long endMs = DateTimeUtilities.DateTimeToUnixMs(end);
            return _TrendDao.GetTrendData(startMs, endMs, includeBefore, includeAfter, valueIds);
        }

        /// <summary>
        /// Returns trend lines from the lookup table under a read lock, filtered by visibility,
        /// binary type or recording permission. It returns null after disposal.
        /// </summary>
        [SuppressMessage("ReSharper", "ExceptionNotThrown")]
        public IReadOnlyList<ITrendLine> GetTrendLines(TrendLineFilter mode)
        {
            if (_IsDisposed)
            {
                return null;
            }

            _TrendLinesLookupTableLock.EnterReadLock();
            try
            {
                if (mode == TrendLineFilter.None)
                {
                    return _TrendLinesLookupTable.Values.Select(x => x.Trendline).ToList();
                }

                // Recording uses the higher of Service and the user's current permission, so
                // values visible at Service level are still recorded when a lower-ranked user is
                // logged in.
                Permission recordingFilterPermission = Permission.Service;
                if (mode == TrendLineFilter.Recording)
                {
                    var currentPermission = _Connection.StatusInfo.CurrentPermission;
                    if (currentPermission > recordingFilterPermission)
                    {
                        recordingFilterPermission = currentPermission;
                    }
                }

                return _TrendLinesLookupTable.Values.Where(
                    x =>
                    {
                        switch (mode)
                        {
                            case TrendLineFilter.None:
                                return true;
                            case TrendLineFilter.OnlyVisible:
                                return _Connection.IsValueVisible(x.ValueDescriptor);
                            case TrendLineFilter.OnlyVisibleBinary:
                                return x.Trendline.IsBinary && _Connection.IsValueVisible(x.ValueDescriptor);
                            case TrendLineFilter.Recording:
                                return _Connection.IsValueVisible(x.ValueDescriptor, recordingFilterPermission);
                            default:
                                throw new ArgumentOutOfRangeException(nameof(mode), mode, $"{nameof(TrendLineFilter)}.{mode} not implemented!");
                        }
                    }).Select(x => x.Trendline).ToList();
            }
            finally
            {
                _TrendLinesLookupTableLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Looks up one trend line by value id under a read lock; a null id, an unknown id or a
        /// disposed instance all give null.
        /// </summary>
        [SuppressMessage("ReSharper", "InvertIf")]
        public ITrendLine GetTrendline(string valueId)
        {
            if (_IsDisposed || valueId == null)
            {
                return null;
            }

            _TrendLinesLookupTableLock.EnterReadLock();
            try
            {
                if (_TrendLinesLookupTable.TryGetValue(valueId, out var trendline))
                {
                    return trendline.Trendline;
                }
            }
            finally
            {
                _TrendLinesLookupTableLock.ExitReadLock();
            }

            return null;
        }

        /// <summary>
        /// Only ids that already have statistics are returned. Each item is first brought forward
        /// to the given end time so that an unchanged value still covers the whole range.
        /// </summary>
        public IEnumerable<TrendValueStatisticItem> GetStatisticsForAllData(IReadOnlyList<string> valueIds, in DateTime availableRangeEndTimestamp)
        {
            if(_IsDisposed)
            {
                _Logger.Warn("Tried to access live trend data source, after is has been disposed!");
                return null;
            }

            // Copied into a local because an in parameter cannot be captured by the lambda below.
            var endTimeStamp = availableRangeEndTimestamp;
            TrendValueStatistics result;
            lock (_OverallStatisticLock)
            {
                result = new TrendValueStatistics(
                    valueIds.Where(x => _OverallStatistic.ContainsKey(x))
                        .Select(
                            x =>
                            {
                                var item = _OverallStatistic[x];
                                item.UpdateNoChange(endTimeStamp);
                                return item;
                            })
                        .ToList());
            }
            return result.ValueStatistics;
        }

        IReadOnlyTrendDao ITrendDataSource.GetDataAccessObject()
            => _TrendDao;

        #endregion

        #region ILiveDataSource

        public LiveDataSourceInfo DataSourceInfo { get; }

        AbstractDataSourceInfo IDataSource.DataSourceInfo => DataSourceInfo;

        #endregion

        #endregion

        #region Private

        /// <summary>
        /// Stores one controller error log entry in the trend database, with its text resolved, its
        /// event kind and severity mapped, and its time converted to Unix ms.
        /// </summary>
        private void ConnectionOnErrorLogReceived(object sender, NewErrorLogEventArgs args)
        {
            if (_TrendDao == null || _IsDisposed)
            {
                return;
            }

            // Uses the plain text if present; otherwise it resolves a text id through the language
            // manager for this connection's cache key. If neither is present, the description
            // stays null and is stored as an empty string.
            string description;
            if (!args.Entry.ErrorText.TryGet(out description))
            {
                if (args.Entry.ErrorText.TryGet(out ITextId key))
                {
                    ILanguageManager languageManager = SimpleIoc.Default.GetInstance<ILanguageManager>();
                    ConnectionCacheKey ccKey = _Connection.ConnectionInfo.CacheKey;
                    description = languageManager.GetString(key, ccKey);
                }
            }

            // Created is checked last, so an entry flagged both Solved and Created is stored as
            // Appeared; an entry with neither flag is stored as Acknowledged.
            TrendErrorEntry.ErrorEvent errorEvent = TrendErrorEntry.ErrorEvent.Acknowledged;
            if (args.Entry.EventFlags.HasFlag(ErrorLogEventFlags.Solved))
            {
                errorEvent = TrendErrorEntry.ErrorEvent.Resolved;
            }
            if (args.Entry.EventFlags.HasFlag(ErrorLogEventFlags.Created))
            {
                errorEvent = TrendErrorEntry.ErrorEvent.Appeared;
            }

            // Any severity outside the four mapped ones is stored as Error.
            TrendErrorEntry.ErrorType type = args.Entry.Error.Severity switch
            {
                Severity.Info => TrendErrorEntry.ErrorType.Information,
                Severity.Warning => TrendErrorEntry.ErrorType.Warning,
                Severity.Alarm => TrendErrorEntry.ErrorType.Alarm,
                Severity.Error => TrendErrorEntry.ErrorType.Error,
                _ => TrendErrorEntry.ErrorType.Error
            };

            var trendErrorEntry = new TrendErrorEntry
            {
                Description = description ?? string.Empty,
                ErrorId = args.Entry.Error.Key.Id,
                Event = errorEvent,
                Timestamp = DateTimeUtilities.DateTimeToUnixMs(args.Entry.TimeStamp),
                Type = type
            };

            _TrendDao?.AddBoilerErrorEntry(trendErrorEntry);
        }

        private void OnUserOrComponentVisibilitiesChanged(string connectionId)
        {
            UpdateSubscriptions(true);
        }

        /// <summary>
        /// Only visibility changes lead to a resubscription with a forced event; component change
        /// notifications are ignored here and any other reason is logged as fatal and thrown.
        /// </summary>
        private void OnComponentsConfigurationChanged(object sender, ConfigurationChangedEventArgs e)
        {
            switch (e.Reason)
            {
                case EventReason.VisibilityChanged:
                    OnUserOrComponentVisibilitiesChanged(e.ConnectionId);
                    break;
                case EventReason.ComponentsChanged:
                case EventReason.ComponentsChangingAborted:
                case EventReason.ComponentsChanging:
                    break;
                default:
                    Logger.Default().Fatal($"[{nameof(LiveTrendDataSource)}.{nameof(OnComponentsConfigurationChanged)}] Config change type '{e.Reason}' not implemented!");
                    throw new NotSupportedException($"Config change type '{e.Reason}' not implemented!");
            }
        }

        /// <summary>
        /// Returns null for NaN or infinite values so callers can drop them; int/string pair values
        /// keep their text so string trend lines can show it.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private TrendValue ConvertIValueToTrendValue(IValue val, long newTimestamp)
        {
            float value = val.AsTrendValue;
            if (float.IsNaN(value)  ||  float.IsInfinity(value))
            {
                _Logger.Warn($"Subscribed in trend to value, which cannot be represented as float! Type: {val.ValueType}");
                return null;
            }

            switch (val)
            {
                case IntStringPairValue vin:
                    return new TrendStringValue(val.Id, value, newTimestamp, vin.StringValue);
                default:
                    return new TrendValue(val.Id, value, newTimestamp);
            }
        }

        /// <summary>
        /// Feeds every written value, in the timestamp order of the entries, into its per-id
        /// statistic item, creating the item on the first occurrence of an id.
        /// </summary>
        private void UpdateOverallStatistics(IEnumerable<TrendValuesEntry> orderedWriteCache)
        {
            lock (_OverallStatisticLock)
            {
                foreach (TrendValuesEntry entry in orderedWriteCache)
                {
                    foreach (var trendValue in entry.Values)
                    {
                        var tlValue = new TrendLineValue(trendValue);
                        if (_OverallStatistic.TryGetValue(trendValue.Id, out TrendValueStatisticItemUpdatable keyValue))
                        {
                            keyValue.Update(tlValue);
                        }
                        else
                        {
                            keyValue = new TrendValueStatisticItemUpdatable(trendValue.Id, tlValue);
                            _OverallStatistic.Add(trendValue.Id, keyValue);
                        }
                    }
                }
            }
        }

        /// <summary>
        ///     Adds <see cref="_TrendValuesEntryReceiveCache" /> to <see cref="_TrendValuesEntryWriteCache" />.
        /// </summary>
        private IOrderedEnumerable<TrendValuesEntry> UpdateWriteValuesCache()
        {
            // Both caches are reused between calls, so they are reset here; the returned sequence
            // is lazy and must be materialised before the next call clears the dictionary again.
            _TrendValuesEntryWriteCache.Clear();
            _ExtraTrendValuesCache.Clear();

            // lastUpdateCycle is the counter before this call. Values updated in the previous call
            // carry exactly this number, so the isNewer test below recognises them.
            ulong lastUpdateCycle = _TrendValuesUpdateCycleCounter;
            _TrendValuesUpdateCycleCounter++;

            // The previous save point in Unix ms; it becomes the timestamp of artificial step
            // points.
            long nextSavedValuepointTimestamp = DateTimeUtilities.DateTimeToUnixMs(_LastValueUpdateTimestamp);
            long localDateTimeUnixMs = DateTimeUtilities.DateTimeToUnixMs(DateTime.Now);

            for (int i = 0;
                i < _TrendValuesEntryReceiveCache.Count;
                i++)
            {
                var curValueSet = _TrendValuesEntryReceiveCache[i];

                // On the very first batch the values are only recorded as last values and the
                // entry goes to the write cache as is, since there is nothing yet to compare
                // against.
                if (i == 0  &&  _LastValuesCache.IsEmpty())
                {
                    // first call
                    InitLastValuesCacheFirstItem(curValueSet);
                    continue;
                }

                for (int j = 0;
                    j < curValueSet.Values.Count;
                    j++)
                {
                    var curValue = curValueSet.Values[j];

                    if (_LastValuesCache.TryGetValue(curValue.Id,
                        out var lastValueInfo))
                    {
                        // Positive means newer than the stored value, zero means the same instant,
                        // and negative means it arrived out of order.
                        long timestampDiff = curValue.TimeStampMs - lastValueInfo.LastValueTimestamp;

                        bool overlayValue = false;

                        // A repeat of the same value at the same timestamp is skipped. A different
                        // value at the same timestamp replaces the earlier one and is marked as an
                        // overlay.
                        if (timestampDiff == 0)
                        {
                            bool isTheSame = lastValueInfo.LastValue.Value.Equals(curValue.Value);
                            _Logger.Warn(isTheSame
                                             ? "Received a new value with the same timestamp."
                                             : "Received a new value with the same timestamp but different value.");

                            if (isTheSame)
                            {
                                continue;
                            }

                            overlayValue = true;
                        }

                        // Out-of-order values are written at their own timestamp but do not
                        // replace the stored last value, so later comparisons still use the newest
                        // value.
                        if (timestampDiff < 0)
                        {
                            _Logger.Warn($"Received a new value with an older timestamp in {nameof(LiveTrendDataSource)}. Difference={timestampDiff}ms");
                            _ExtraTrendValuesCache.Add(curValue);
                        }
                        else
                        {
                            // A step point is only needed when the float moved beyond the
                            // tolerance or, for string values, the text changed.
                            if (Math.Abs(lastValueInfo.LastValue.Value - curValue.Value) > FLOAT_VALUE_TOLERANCE
                                || lastValueInfo.LastValue is TrendStringValue lastStringValue
                                      && curValue is TrendStringValue realStringValue
                                      && lastStringValue.StringValue != realStringValue.StringValue)
                            {
                                // Example: save point 10,000 ms, last value 5.0 at 9,000 ms stored
                                // in cycle 3, current cycle 5, new value 6.0 at 10,500 ms. arrived
                                // is true and isNewer is 3 >= 5, false, so 5.0 is also written at
                                // 10,000, giving a step instead of a ramp from 9,000.
                                bool arrivedInOnSaveCycle =
                                    curValue.TimeStampMs > nextSavedValuepointTimestamp;
                                // With the counter going 4 to 5 in one call, a value stored there
                                // has cycle 5; in the next call lastUpdateCycle is 5, so 5 >= 5 is
                                // true and no step point is added. An empty call in between raises
                                // the counter to 6 and makes this false.
                                bool isNewer = lastValueInfo.LastValueUpdateCycle >= lastUpdateCycle;
                                bool wasOffline = lastValueInfo.IsOffline;

                                if (arrivedInOnSaveCycle && !isNewer
                                    || overlayValue
                                    || wasOffline)
                                {
                                    var lastValue = lastValueInfo.LastValue;
                                    long artificialTimestamp;
                                    // After an offline phase the old value is repeated 1 ms before
                                    // the new one, e.g. 5.0 at 1,000 and 7.0 at 60,000 adds 5.0 at
                                    // 59,999, so the line stays flat through the gap.
                                    if (wasOffline)
                                    {
                                        artificialTimestamp = curValue.TimeStampMs - 1;
                                        lastValueInfo.IsOffline = false;
                                    }
                                    else
                                    {
                                        artificialTimestamp = nextSavedValuepointTimestamp;
                                    }

                                    var artificialValue = GetArtificialValue(lastValue, artificialTimestamp);

                                    // Removes the latest cached entry for this id at the previous
                                    // value's timestamp, which equals the new value's timestamp
                                    // here, so the replacing value is not written next to it.
                                    if (overlayValue)
                                    {
                                        // remove old artificial value for same timestamp
                                        var oldArtificial = _ExtraTrendValuesCache.LastOrDefault(
                                            x => x.TimeStampMs == lastValue.TimeStampMs
                                                 && x.Id == lastValue.Id);
                                        if (oldArtificial != null)
                                        {
                                            _ExtraTrendValuesCache.Remove(oldArtificial);
                                        }
                                    }
                                    _ExtraTrendValuesCache.Add(artificialValue);
                                }
                            }

                            // Every accepted newer value is written and becomes the last value,
                            // stamped with the local write time and the new cycle number.
                            _ExtraTrendValuesCache.Add(curValue);
                            lastValueInfo.Update(curValue,
                                localDateTimeUnixMs,
                                _TrendValuesUpdateCycleCounter);
                        }
                    }
                    else
                    {
                        // first occurence of value
                        _LastValuesCache[curValue.Id] = new LastValueInfo(curValue,
                            localDateTimeUnixMs,
                            _TrendValuesUpdateCycleCounter);
                        _ExtraTrendValuesCache.Add(curValue);
                    }
                }
            }

            // Groups all collected values by timestamp and merges them into existing write
            // entries, such as the one added by InitLastValuesCacheFirstItem.
            if (_ExtraTrendValuesCache.Count != 0)
            {
                var groupedExtraValues = _ExtraTrendValuesCache
                                       .GroupBy(x => x.TimeStampMs);
                foreach (var g in groupedExtraValues)
                {
                    long timestamp = g.Key;
                    var values = g.ToList();
                    if (_TrendValuesEntryWriteCache.TryGetValue(timestamp, out var entry))
                    {
                        entry.Merge(values);
                    }
                    else
                    {
                        var entryw = new TrendValuesEntry(timestamp, values);
                        _TrendValuesEntryWriteCache.Add(timestamp, entryw);
                    }
                }
            }

            return _TrendValuesEntryWriteCache.Values.OrderBy(x => x.Timestamp);
        }

        /// <summary>
        /// Copies the last value, including its text for string values, to a new timestamp without
        /// changing the value.
        /// </summary>
        private static TrendValue GetArtificialValue(TrendValue lastValue, long artificialTimestamp)
        {
            TrendValue artificialValue;
            if (lastValue is TrendStringValue lsval)
            {
                artificialValue = new TrendStringValue(lastValue.Id,
                    lastValue.Value,
                    artificialTimestamp,
                    lsval.StringValue);
            }
            else
            {
                artificialValue = new TrendValue(lastValue.Id,
                    lastValue.Value,
                    artificialTimestamp);
            }

            return artificialValue;
        }

        /// <summary>
        /// Writes the entries, updates statistics and notifies listeners only when there is
        /// something to write, then advances the save point.
        /// </summary>
        private void AddTrendValues(List<TrendValuesEntry> orderedWriteEntries, DateTime eventTimestamp)
        {
            bool hasValues = orderedWriteEntries.Count != 0;
            if (hasValues)
            {
                _TrendDao.AddValueEntries(orderedWriteEntries);
                UpdateOverallStatistics(orderedWriteEntries);
                OnNewTrendData?.Invoke(this,
                    new NewTrendDataEventArgs(orderedWriteEntries, this));
            }

            // When the target sends its own timestamps, the save point moves to the newest written
            // entry and stays put for an empty write. Otherwise it always moves to the shifted
            // event time.
            if (_DoesTargetTransfersTimestamp)
            {
                if (hasValues)
                {
                    // store the 'nextSavedValuepointTimestamp' (data queue timestamp)
                    // -> received values will be written again in the next save cycle if not
                    // newer than the last write cycle
                    // NOT: lastWriteTimestamp.Add(DAO_VALUE_WRITE_INTERVAL)
                    // -> we will miss one every second value otherwise
                    // (see: ProcedureExport, InsertOldValuesToNewExport, INSERT_EXTRA_ITEM_AFTER_NO_CHANGE_FOR etc.)

                    long dbTimestamp = orderedWriteEntries[orderedWriteEntries.Count - 1].Timestamp;
                    _LastValueUpdateTimestamp = DateTimeUtilities.UnixMsToDateTime(dbTimestamp);
                }
            }
            else
            {
                _LastValueUpdateTimestamp = eventTimestamp;
            }
        }

        /// <summary>
        ///     Adds <paramref name="firstEntry.Values" /> to <see cref="_LastValuesCache" /> and
        ///     <paramref name="firstEntry" /> to <see cref="_TrendValuesEntryWriteCache" />.
        /// </summary>
        /// <param name="firstEntry"></param>
        private void InitLastValuesCacheFirstItem(TrendValuesEntry firstEntry)
        {
            // Reaching this method with a non-empty cache is only logged; existing entries are
            // then overwritten for ids in this entry.
            if (_LastValuesCache.IsNotEmpty())
            {
                _Logger.Error("Called InitLastValuesCacheFirstItem although cache had items!");
            }

            foreach (var value in firstEntry.Values)
            {
                _LastValuesCache[value.Id] = new LastValueInfo(value,
                    DateTimeUtilities.DateTimeToUnixMs(DateTime.Now),
                    _TrendValuesUpdateCycleCounter);
            }

            // Replaces any entry already cached for this timestamp with the whole first entry.
            _TrendValuesEntryWriteCache[firstEntry.Timestamp] = firstEntry;
        }

        /// <summary>
        /// Drops NaN or infinite values, groups the rest by their DateTime timestamp, converts each
        /// group to an entry stamped in Unix ms and sorts the entries ascending.
        /// </summary>
        private void UpdateTrendValuesEntryReceiveCache(IEnumerable<IValue> valueUpdates)
        {
            _TrendValuesEntryReceiveCache.Clear();
            _TrendValuesEntryReceiveCache.AddRange(
                valueUpdates.Where(
                                x =>
                                {
                                    float value = x.AsTrendValue;
                                    if (float.IsInfinity(value)  ||  float.IsNaN(value))
                                    {
                                        return false;
                                    }
                                    return true;
                                })
                            .GroupBy(x => x.Timestamp)
                            .Select((grouping) =>
                            {
                                long timestamp = DateTimeUtilities.DateTimeToUnixMs(grouping.Key);
                                // Conversion can still yield null, and groups left empty after
                                // that become null and are removed below.
                                var values = grouping.Select(x => ConvertIValueToTrendValue(x, timestamp)).Where(x => x != null).ToList();
                                if (values.Count != 0)
                                {
                                    return new TrendValuesEntry(timestamp, values);
                                }
                                else
                                {
                                    return null;
                                }
                            })
                            .Where(x => x != null)
                            .OrderBy(x => x.Timestamp)
            );
        }

        /// <summary>
        ///     To fill holes in the trend lines we insert the last value with the current timestamp.
        ///     Do this, if the last value did not change in <see cref="INSERT_EXTRA_ITEM_AFTER_NO_CHANGE_FOR" />.
        ///     The additional items will be overlayed in the next insert round and then saved again if they
        ///     still did not change.
        /// </summary>
        private IReadOnlyCollection<IValue> InsertExtraValues(IReadOnlyCollection<IValue> receivedValues)
        {
            // Gap filling adds the last value of every id whose last local write is older than
            // INSERT_EXTRA_ITEM_AFTER_NO_CHANGE_FOR, so that unchanged values still appear in the
            // database.
            _LastInsertExtraValuesTimestamp = DateTime.Now;

            var newValues = new List<IValue>(receivedValues.Count);

            long currentCycleTimestamp = DateTimeUtilities.DateTimeToUnixMs(DateTime.Now);
            // Repeats are dated 60 s before the save point, which keeps them behind real values; a
            // repeat newer than the stored value refreshes its write time.
            DateTime lastValueUpdateTimestamp = _LastValueUpdateTimestamp.Subtract(INSERT_EXTRA_ITEM_TIMESTAMP_OFFSET);

            foreach (var (key, lastValueInfo) in _LastValuesCache)
            {
                var lastWriteTimestamp = lastValueInfo.LastWriteTimestamp;
                // A write timestamp of 0 is also treated as stale.
                if (lastWriteTimestamp == 0
                    || currentCycleTimestamp - lastWriteTimestamp > INSERT_EXTRA_ITEM_AFTER_NO_CHANGE_FOR.TotalMilliseconds)
                {
                    // Ids that came with the current batch need no repeat, since the real value is
                    // written anyway.
                    if (receivedValues.Any(x => x.Id.Equals(key, StringComparison.Ordinal)))
                    {
                        continue;
                    }

                    IValue newValue;
                    if (lastValueInfo.LastValue is TrendStringValue svalue)
                    {
                        // String values are rebuilt as int/string pairs with the float rounded by
                        // Math.Round, e.g. 2.6 becomes 3.
                        int intval = (int)Math.Round(svalue.Value);
                        newValue = new IntStringPairValue(key,
                            lastValueUpdateTimestamp,
                            intval,
                            svalue.StringValue,
                            false);
                    }
                    else
                    {
                        newValue = new FloatValue(key,
                            lastValueUpdateTimestamp,
                            lastValueInfo.LastValue.Value,
                            false);
                    }

                    newValues.Add(newValue);
                }
            }

            // Repeats come first and received values after them; grouping by timestamp later fixes
            // the order.
            newValues.AddRange(receivedValues);
            return newValues;
        }

        /// <summary>
        ///     Uses the desired communication method to retrieve all components that could potentially send CHART values.
        ///     Then all possible trend values are converted to corresponding ITrendLine objects.
        /// </summary>
        /// <exception cref="System.Exception">Failed to load available values in live trend data source!</exception>
        /// ReSharper disable once SuggestBaseTypeForParameter
        private async Task<IReadOnlyList<TrendLineValueDescriptorPair>> GetMetaInfoForAllValuesAsync()
        {
            // Throws when the components request fails; InitializeAsync and
            // ReloadAvailableTrendlinesAsync pass this exception on.
            GetComponentsResponse response = await _Connection.GetComponentsAsync(new GetComponentsRequest())
                                                             .ConfigureAwait(false);
            if (!response.WasSuccessful)
            {
                throw new Exception("Failed to load available values in live trend data source!");
            }

            var tlPairs = new List<TrendLineValueDescriptorPair>();

            // The index is increased for each descriptor tried, including those that give no trend
            // line, so indices follow the controller's value order and may have gaps.
            int sortingIndex = 0; // to maintain the same sorting as all values overview in boiler

            var trendlineBuilder = new TrendlineBuilder(ConstantSourceId,
                SimpleIoc.Default.GetInstance<ILanguageManager>(),
                _Connection.ConnectionInfo.CacheKey);

            // The plant status and boiler status come first, before the component and hardware
            // component values.
            IValueDescriptor desc = _Connection.StatusInfo.BoilerPlantStatusValue;
            if (desc != null)
            {
                var trendline = trendlineBuilder.ConvertDescriptorToTrendline(desc,
                    sortingIndex++,
                    false,
                    false);
                if (trendline != null)
                {
                    tlPairs.Add(new TrendLineValueDescriptorPair(trendline, desc));
                }
            }

            desc = _Connection.StatusInfo.BoilerStatusValue;
            if (desc != null)
            {
                var trendline = trendlineBuilder.ConvertDescriptorToTrendline(desc,
                    sortingIndex++,
                    false,
                    false);
                if (trendline != null)
                {
                    tlPairs.Add(new TrendLineValueDescriptorPair(trendline, desc));
                }
            }

            foreach (Component component in response.Components.Concat(response.HardwareComponents))
            {
                var newItems = component.GetAllValueDescriptors()
                                        .Select(x =>
                                         {
                                             var trendline = trendlineBuilder.ConvertDescriptorToTrendline(x,
                                                 sortingIndex++,
                                                 false,
                                                 false);
                                             if (trendline == null)
                                             {
                                                 return null;
                                             }
                                             return new TrendLineValueDescriptorPair(trendline, x);
                                         })
                                        .SkipNull();
                tlPairs.AddRange(newItems);
            }

            int countBefore = tlPairs.Count;
            // DistinctBy keeps the first pair for each descriptor id, so the status values win
            // over later duplicates.
            tlPairs = Enumerable.DistinctBy(tlPairs, x => x.ValueDescriptor.Id).ToList();
            int countAfter = tlPairs.Count;
            if (countBefore != countAfter)
            {
                _Logger.Debug($"[{nameof(LiveTrendDataSource)}] Filtered {countBefore - countAfter} values due to duplicate IDs!");
            }

            return tlPairs;
        }

        /// <summary>
        /// Synchronized takes a lock on this instance, so calls from configuration events and
        /// InitializeAsync run one at a time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void UpdateSubscriptions(bool doForceEvent = false)
        {
            List<string> newSubscribedIds = GetTrendLines(TrendLineFilter.Recording).Select(x => x.ValueId).ToList();

            // Computes set differences between the ids allowed for recording now and those
            // subscribed before; removals are sent before additions.
            var toAdd = newSubscribedIds.Except(_CurrentSubscribedValues).ToList();
            var toRemove = _CurrentSubscribedValues.Except(newSubscribedIds).ToList();

            // Unsubscribe from values
            if (toRemove.Count != 0)
            {
                _Logger.Debug($"[{nameof(LiveTrendDataSource)}.{nameof(UpdateSubscriptions)}] Unsubscribing {toRemove.Count} values.");
                _Connection.DataService.UpdateSubscriptionRemove(this, toRemove);
            }

            // Subscribe to values
            if (toAdd.Count != 0)
            {
                _Logger.Debug($"[{nameof(LiveTrendDataSource)}.{nameof(UpdateSubscriptions)}] Subscribing {toAdd.Count} values.");
                _Connection.DataService.UpdateSubscriptionAdd(this, toAdd);
            }

            // The stored list is replaced in full, so it always matches the last recording filter
            // result.
            _CurrentSubscribedValues.Clear();
            _CurrentSubscribedValues.AddRange(newSubscribedIds);
            _CurrentSubscribedValues.TrimExcess();

            // Notify
            if (doForceEvent || toRemove.Count != 0 || toAdd.Count != 0)
            {
                OnAvailableValuesChanged?.Invoke(this, new AvailableValuesChangedEventArgs(DataSourceInfo));
            }
        }

        /// <summary>
        /// Recomputes the offset applied to event timestamps; controllers that do not transfer
        /// timestamps keep a zero offset.
        /// </summary>
        private void OnTimeChanged()
        {
            _TimeDifference = _DoesTargetTransfersTimestamp
                                  ? _Connection.ConnectionInfo.TimeDifference
                                  : TimeSpan.Zero;
        }

        /// <summary>
        /// Stops the offline timer; exceptions from Change are logged rather than thrown into the
        /// status event.
        /// </summary>
        private void OnConnectionAlive()
        {
            _Logger.Info($"[{nameof(LiveTrendDataSource)}.{nameof(OnConnectionAlive)}]");

            if(_IsDisposed)
            {
                return;
            }

            try
            {
                _UpdateDuringOfflinePhaseTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            catch (Exception e)
            {
                _Logger.Error($"[{nameof(LiveTrendDataSource)}.{nameof(OnConnectionAlive)}]", e);
            }
        }

        /// <summary>
        /// Sets the flag so the next processed batch marks all last values offline, then starts the
        /// one-second offline timer.
        /// </summary>
        private void OnConnectionLost()
        {
            _Logger.Warn($"[{nameof(LiveTrendDataSource)}.{nameof(OnConnectionLost)}]");

            if (_IsDisposed)
            {
                return;
            }

            _DoSetOfflineFlags = true;

            try
            {
                _UpdateDuringOfflinePhaseTimer.Change(OFFLINE_TIMER_INTERVAL_MS,
                    OFFLINE_TIMER_INTERVAL_MS);
            }
            catch (Exception e)
            {
                _Logger.Error($"[{nameof(LiveTrendDataSource)}.{nameof(OnConnectionLost)}]", e);
            }
        }

        /// <summary>
        /// Runs on a timer thread. While the last known status is not connected, it feeds an empty,
        /// locally timestamped update into OnValuesReceived so the database end time keeps
        /// advancing.
        /// </summary>
        private void UpdateDuringOfflinePhaseTimerCallback(object a)
        {
            if (_LastConnectionStatus == ConnectionStatus.Connected
                || _LastConnectionStatus == ConnectionStatus.ConnectedUnstable)
            {
                return;
            }

            // call onValuesReceived with empty value updates
            var args = new ValueChangedEventArgs(_Connection.ConnectionInfo.ConnectionId,
                new List<IValue>(0),
                IValueDataService.NotifyMode.RequestedSamplingRate,
                DateTime.Now);
            OnValuesReceived(this, args);
        }

        /// <summary>
        /// Marks every cached value offline once, so the next change of each value gets a point 1
        /// ms before it instead of a line across the gap.
        /// </summary>
        private void CheckOfflineFlag()
        {
            if (!_DoSetOfflineFlags)
            {
                return;
            }

            foreach (var item in _LastValuesCache.Values)
            {
                item.IsOffline = true;
            }

            _DoSetOfflineFlags = false;
        }

        #endregion

        /// <summary>
        /// Only the two listed controller types are treated as not sending their own timestamps;
        /// every other type uses the connection's time difference.
        /// </summary>
        public static bool DoesHandleTimeDifference(BoilerControllerType type)
            => type switch
            {
                BoilerControllerType.Ltc3200 => false,
                BoilerControllerType.Sps4000 => false,
                _ => true
            };

        #region IValueObserver interface implementation

        /// <summary>
        /// Entry point for every batch from the data service and the offline timer. Empty batches
        /// either trigger gap filling or only advance the save point and the cycle counter.
        /// </summary>
        public void OnValuesReceived(object sender, ValueChangedEventArgs args)
        {
            if (_IsDisposed)
            {
                return;
            }

            // Applies a pending offline marking before any values of this batch are compared with
            // the cached last values.
            CheckOfflineFlag();

            // Brings the event time onto the target's clock when it transfers timestamps.
            var eventTimestamp = args.EventTimestamp.Add(_TimeDifference);

            IReadOnlyCollection<IValue> newValues;
            List<TrendValuesEntry> writeEntries;
            if (args.ValueUpdates.Count == 0)
            {
                // Even without values, the database end time moves forward so the available range
                // keeps growing.
                _TrendDao.UpdateEndTimeStampIfNewer(eventTimestamp);
                // Gap filling runs at most once per INSERT_EXTRA_ITEM_AFTER_NO_CHANGE_FOR,
                // measured on the local clock, for empty and non-empty batches alike.
                if (DateTime.Now.Subtract(_LastInsertExtraValuesTimestamp) > INSERT_EXTRA_ITEM_AFTER_NO_CHANGE_FOR)
                {
                    newValues = InsertExtraValues(args.ValueUpdates);
                }
                else
                {
                    // if the last value did not changed within the last second, the boiler might be in defrost.
                    // The dat service only returns values, if they jump one level or have a different string representation.
                    // We assume, that the value did'nt change if we receive 0 values after 1sec of the last
                    // non empty value set.
                    _LastValueUpdateTimestamp = eventTimestamp;

                    // Skipping a cycle here makes isNewer false for values stored before it, so
                    // the next change gets a step point at this event time.
                    _TrendValuesUpdateCycleCounter++;
                    return;
                }
            }
            else
            {
                newValues = DateTime.Now.Subtract(_LastInsertExtraValuesTimestamp) > INSERT_EXTRA_ITEM_AFTER_NO_CHANGE_FOR
                                ? InsertExtraValues(args.ValueUpdates)
                                : args.ValueUpdates;
            }

            // The three steps share the instance caches and must run in this order: group the
            // batch, compute what to write, then write it and move the save point.
            UpdateTrendValuesEntryReceiveCache(newValues);
            writeEntries = UpdateWriteValuesCache().ToList();
            AddTrendValues(writeEntries, eventTimestamp);
        }

        /// <summary>
        /// Acts only on changes of status; it starts or stops the offline timer only when the
        /// status switches between the connected group (Connected, ConnectedUnstable) and the other
        /// states.
        /// </summary>
        public void OnConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs args)
        {
            if (args.Status == _LastConnectionStatus)
            {
                return;
            }

            bool lastWasConnected = _LastConnectionStatus == ConnectionStatus.Connected
                                    || _LastConnectionStatus == ConnectionStatus.ConnectedUnstable;

            if ((args.Status == ConnectionStatus.Connected
                 || args.Status == ConnectionStatus.ConnectedUnstable) != lastWasConnected)
            {
                // Only Disconnected starts the offline phase; any other switch of connected state
                // stops the timer.
                if (args.Status == ConnectionStatus.Disconnected)
                {
                    OnConnectionLost();
                }
                else
                {
                    OnConnectionAlive();
                }
            }

            // Stored last, because the timer callback reads it to stop injecting empty updates
            // once connected again.
            _LastConnectionStatus = args.Status;
        }

        #endregion


        #region Init

        /// <summary>
        /// Rebuilds the trend line table from the controller, maps the ids in the DAO, registers
        /// the observer and subscribes. It returns false without registering when no trend lines
        /// exist.
        /// </summary>
        public async Task<bool> InitializeAsync()
        {
            IReadOnlyList<TrendLineValueDescriptorPair> trendLines = await GetMetaInfoForAllValuesAsync().ConfigureAwait(false);

            _TrendLinesLookupTableLock.EnterWriteLock();
            try
            {
                // The table is cleared and refilled under the write lock, so readers see either
                // the old or the full new set.
                _TrendLinesLookupTable.Clear();
                for (int i = 0; i < trendLines.Count; i++)
                {
                    var trendline = trendLines[i];
                    if (_TrendLinesLookupTable.ContainsKey(trendline.ValueDescriptor.Id))
                    {
                        _Logger.Warn($"[{nameof(LiveTrendDataSource)}.{nameof(InitializeAsync)}] Duplicate ID found! ({trendline.ValueDescriptor.Id})");
                        continue;
                    }
                    _TrendLinesLookupTable.Add(trendline.ValueDescriptor.Id, trendline);
                }
                _TrendLinesLookupTable.TrimExcess();
            }
            finally
            {
                _TrendLinesLookupTableLock.ExitWriteLock();
            }

            // When no trend lines are found, the table is left empty and nothing is registered or
            // subscribed.
            if (trendLines.Count > 0)
            {
                // ReSharper disable once AccessToModifiedClosure
                var ids = trendLines.Select(x => x.ValueDescriptor.Id).Distinct();
                _TrendDao.EnsureIdMapping(ids);

                // Registers for values at the requested sampling rate before subscribing, so the
                // subscription updates below reach this observer.
                _Connection.DataService.Register(this, IValueDataService.NotifyMode.RequestedSamplingRate);
                UpdateSubscriptions();

                return true;
            }
            _Logger.Fatal($"[{nameof(LiveTrendDataSource)}.{nameof(InitializeAsync)}] Could not find any value descriptors for the trend!");
            return false;
        }

        /// <summary>
        /// Re-runs the full initialisation; failure to find trend lines is only logged.
        /// </summary>
        public async Task ReloadAvailableTrendlinesAsync(bool doSuppressAvailableValuesChangedEvent = false)
        {
            _Logger.Debug($"[{nameof(LiveTrendDataSource)}.{nameof(ReloadAvailableTrendlinesAsync)}]");
            if (!await InitializeAsync().ConfigureAwait(false))
            {
                _Logger.Warn($"[{nameof(LiveTrendDataSource)}.{nameof(ReloadAvailableTrendlinesAsync)}] No trendlines found.");
            }

            // UpdateSubscriptions may already have raised this event when subscriptions changed,
            // so listeners can get it twice unless it is suppressed here.
            if (!doSuppressAvailableValuesChangedEvent)
            {
                OnAvailableValuesChanged?.Invoke(this, new AvailableValuesChangedEventArgs(DataSourceInfo));
            }
        }

        #endregion
    }
}
