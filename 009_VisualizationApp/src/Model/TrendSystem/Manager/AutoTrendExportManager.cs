/*
 * Keeps one auto-export record per live trend source, keyed by source ID, and writes that source's
 * stored trend data to CSV files. Exports happen on a recurring data-age timer, after warning or
 * alarm error logs, on demand, or when the trend database reaches its size limit. Sources are
 * registered through OnSourceAdded and removed through OnSourceRemove. Enabling a source arms a
 * timer whose callback exports the range since the last export and then re-arms itself. Every
 * export goes through ExportWithRetriesAsync and then ExportAsync, and the per-record
 * LastAutoExportTimeStamp and ExportStartTimestamp decide the next start, the next timer time and
 * how much old data may be deleted.
 */
using CDE.MVVM.Command;
using Common.Data;
using Common.Util;
using Communication.Common.Api.Requests.Errors;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using Trend.Db.Dao;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Util;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Common.Progress;
using Visualization.App.Model.Settings;
using Visualization.App.Model.TrendSystem.Config.Tabs;
using Visualization.App.Model.TrendSystem.IO.Export;
using Visualization.App.Model.TrendSystem.Source;
using Severity = Visualization.App.ViewModel.Dialog.Generic.Severity;

namespace Visualization.App.Model.TrendSystem.Manager
{
    /// <summary>
    /// Allows to automatically export captured trend data, if the condition is met.
    /// Exports only the data that is currently stored in the respective trend data source.
    /// </summary>
    internal class AutoTrendExportManager : IAutoTrendExportManager, ITrendSizeLimitReachedCallback, IDisposable
    {
        /// <summary>
        /// Extension handed to the file-naming helper for every path that GetFilePathForExport
        /// builds.
        /// </summary>
        private const string EXPORT_FILE_EXTENSION = ".csv";

        /// <summary>
        /// We must have at least 1 hour intervals -> prevent too many export in a short amount of time.
        /// </summary>
        private const int MIN_EXPORT_AFTER_SECONDS_VALUE = 3600;

        /// <summary>
        /// We subtract 1 minutes on the end to export, since it might be that the data is still being captured.
        /// </summary>
        private const int EXPORT_RANGE_OFFSET_MS = 60_000;

        /// <summary>
        /// We use at most 3 retries when exporting.
        /// </summary>
        private const int EXPORT_RETRIES = 3;

        /// <summary>
        /// When doing a retry we back off for 5 sec
        /// </summary>
        private const int EXPORT_RETRY_BACKOFF_MS = 5_000;

        /// <summary>
        /// In case the auto export fails (e.g. UI may not be ready during startup), we fall-back to a 5 minutes rescheduling
        /// method.
        /// </summary>
        private const int RESCHEDULE_ON_FAILURE_OFFSET_MS = 300_000;

        /// <summary>
        /// In case of DaoSizeLimitReached, by default we will keep the last 4hours of the stored trend data.
        /// This prevents a trend data lost in case of a firmware-side error.
        ///
        /// Example of a firmware-side error: Controller splits data transmission due to internal buffer overflow, causes apparent loss of entire data
        /// even though there exists a small time range which is never overwritten. CMM could potentially delete this data at a later date,
        /// eg. betweenn power failures.
        /// </summary>
        private const int DEFAULT_DELETE_MINUTES_ON_MAX_SIZE_REACHED = 240; // 4 hours

        /// <summary>
        /// In case of DaoSizeLimitReached, the upper limit by which time we will delete data.
        /// </summary>
        private const int MAX_DELETE_MINUTES_ON_MAX_SIZE_REACHED = 1_440; // 1 day

        /// <summary>
        /// In case of DaoSizeLimitReached, by default we will try to delete the oldest 25% of the current stored data, if the
        /// total available range would otherwise fall below the decreased default constant.
        /// </summary>
        private const float MAX_DELETE_AVAILABLE_RANGE_PERCENTAGE = 0.25f;

        /// <summary>
        /// In case of DaoSizeLimitReached, by default we will delete the oldest 25% of the stored data (if 25% is higher than
        /// 60 minutes). We require at least 1 hours till delete to prevent unbounded data loss.
        /// </summary>
        private const int MIN_DELETE_MINUTES_ON_MAX_SIZE_REACHED = 60;

        /// <summary>
        /// Guards the dictionary. It also guards the check-and-set of the per-source exporting flag
        /// in ExportWithRetriesAsync, so two exports for the same source cannot both start.
        /// </summary>
        private readonly object _AutoExportInfosLock = new object();
        /// <summary>
        /// Filled by OnSourceAdded and emptied by OnSourceRemove. The same ID is used to resolve
        /// the connection whose error logs are watched, and Add throws if a source ID is registered
        /// twice.
        /// </summary>
        private readonly Dictionary<string, AutoExportInfo> _AutoExportInfos; // Key = Connection ID

        private readonly log4net.ILog _Logger = Logging.Logger.Default();

        /// <summary>
        /// Interval between exports and the length of each initial catch-up piece. The constructor
        /// and the settings handler write it, and both clamp it to at least 3600 seconds.
        /// </summary>
        private TimeSpan _AutoExportAfter;

        /// <summary>
        /// Handed to FireAndForgetSafeAsync for every background export task. It is a property, so
        /// the caller assigns it after construction.
        /// </summary>
        public CDE.MVVM.Command.IErrorHandler ErrorHandler { get; set; }

        /// <summary>
        /// Reads the settings through the SimpleIoc container, so the settings model must be
        /// registered before this manager is created. Example: a cache max age of 30 minutes (1800
        /// s) is below 3600, so the interval becomes one hour.
        /// </summary>
        public AutoTrendExportManager()
        {
            _AutoExportInfos = new Dictionary<string, AutoExportInfo>();

            // The interval is derived from the trend cache max age, so data is exported at the
            // same pace at which the cache ages out.
            var settingsModel = SimpleIoc.Default.GetInstance<ISettingsModel>();
            var trendSystemSettings = settingsModel.AppSettings.TrendSystemSettings;

            // Double-level safety net: Here and in the UI
            _AutoExportAfter = trendSystemSettings.TrendCacheMaxAge.TotalSeconds >= MIN_EXPORT_AFTER_SECONDS_VALUE
                ? trendSystemSettings.TrendCacheMaxAge
                : TimeSpan.FromSeconds(MIN_EXPORT_AFTER_SECONDS_VALUE);

            // Dispose removes this handler again; until then the settings model keeps a reference
            // to this manager.
            settingsModel.AppSettings.OnTrendSystemsSettingsChanged += OnTrendSystemSettingsChanged;
        }

        /// <summary>
        /// Callers read the three argument positions: OnSourceAdded fills the first with the new
        /// state, OnSourceRemove fills the second with the removed state, and enable/disable fill
        /// the third with the updated state.
        /// </summary>
        public event EventHandler<AutoExportStateChangedEventArgs> OnAutoExportStateChanged;

        /// <summary>
        /// The list is built inside the lock, so callers can enumerate it afterwards without
        /// holding the lock. The state objects in it are the live ones, not copies.
        /// </summary>
        public IReadOnlyList<AutoExportState> GetCurrentAutoExportStates()
        {
            lock (_AutoExportInfosLock)
            {
                return _AutoExportInfos.Select(x => x.Value.ExportState).ToList();
            }
        }

        public AutoExportState GetCurrentAutoExportState(string sourceId)
        {
            // Null or blank IDs return null without taking the lock. Unknown IDs also return null.
            if (string.IsNullOrWhiteSpace(sourceId))
            {
                return null;
            }

            lock (_AutoExportInfosLock)
            {
                // Stays null when the ID is not registered.
                AutoExportState state = null;

                if (_AutoExportInfos.TryGetValue(sourceId, out var autoExportInfo))
                {
                    state = autoExportInfo.ExportState;
                }

                return state;
            }
        }

        /// <summary>
        /// Enables export for one source, either by the user or by the error-log handler
        /// (isTriggeredByUser false). It returns false only when the source is unknown. It always
        /// re-arms the data-age timer, and for the user it may also start a background catch-up of
        /// data older than one interval.
        /// </summary>
        public bool EnableAutoExport(string sourceId, bool isTriggeredByUser, DateTime? exportStartTimestamp)
        {
            // The record is looked up under the lock and then changed outside it, so the lock is
            // not held during timer scheduling or event raising.
            _Logger.Info($"[{nameof(EnableAutoExport)}]: byUser={isTriggeredByUser}, exportStartTimestamp={exportStartTimestamp}");

            AutoExportInfo infos = null;
            lock (_AutoExportInfosLock)
            {
                if (_AutoExportInfos.TryGetValue(sourceId, out var info))
                {
                    infos = info;
                }
            }

            // An unknown source changes nothing and raises no event.
            if (infos == null)
            {
                _Logger.Warn($"[{nameof(EnableAutoExport)}]: byUser={isTriggeredByUser}; State not found in lookup table.");
                return false;
            }

            // Prevent overwriting reference stamp
            if (infos.ExportState.IsEnabledBySoftware && !exportStartTimestamp.HasValue)
            {
                // When the software has already enabled export after an error and the caller gives
                // no new start, the earlier pre-error start is kept. Example: software enabled
                // with start 13:30, then the user enables with no stamp, so 13:30 remains the
                // reference.
                exportStartTimestamp = infos.ExportStartTimestamp;
            }

            // The flag passed here is what IsEnabledByUser and IsEnabledBySoftware report later.
            // The error handler uses those flags to decide whether to react.
            infos.ExportState.MarkAutoExportEnabled(isTriggeredByUser);
            // May store null, in which case the export start later falls back to the last export
            // or to the start of the available data.
            infos.ExportStartTimestamp = exportStartTimestamp;

            // A user enable takes over from error-driven export. Once tracked errors are cleared,
            // later error resets return early in OnErrorLogReceived and schedule no error export.
            if (isTriggeredByUser)
            {
                infos.CancelErrorExportTimer();
                infos.ClearTrackedErrors();
            }

            // Arms the timer at once. GetDefaultDataAgeScheduleTime never returns less than one
            // minute ahead, so this cannot fire immediately.
            infos.ScheduleDataAgeTimer(GetDefaultDataAgeScheduleTime(infos), true);

            // Start export now and reschedule
            if (isTriggeredByUser && IsInitialExportRequired(infos))
            {
                // The catch-up runs off the calling thread. Its awaited completion advances
                // LastAutoExportTimeStamp, so the timer is rescheduled afterwards from the new
                // reference.
                _ = Task.Run(async () =>
                {
                    // Wait until export completes
                    await RunInitialExportsAsync(infos).ConfigureAwait(false);

                    // Now we can safely schedule
                    infos.ScheduleDataAgeTimer(GetDefaultDataAgeScheduleTime(infos), true);
                }).FireAndForgetSafeAsync(ErrorHandler);
            }

            // The updated state goes in the third position, which marks a change to an existing
            // source.
            OnAutoExportStateChanged?.Invoke(this, new AutoExportStateChangedEventArgs(null, null, infos.ExportState));
            return true;
        }

        /// <summary>
        /// Looks up the record under the lock. An unknown ID reaches DisableExport as null, which
        /// logs and returns false.
        /// </summary>
        public bool DisableAutoExport(string sourceId)
        {
            _Logger.Info($"[{nameof(DisableAutoExport)}]");

            AutoExportInfo info = null;
            lock (_AutoExportInfosLock)
            {
                if (_AutoExportInfos.TryGetValue(sourceId, out var infoTmp))
                {
                    info = infoTmp;
                }
            }

            return DisableExport(info);
        }

        /// <summary>
        /// Exports on demand from GetStartTimestamp up to the full available end. Unlike the timer
        /// path, the last minute is not trimmed. The method returns true when there is no data and
        /// false for an empty or reversed range, an unknown source or a failed export.
        /// </summary>
        public async Task<bool> ForceExportAsync(string sourceId)
        {
            _Logger.Info($"[{nameof(ForceExportAsync)}]");

            AutoExportInfo exportInfo = null;
            lock (_AutoExportInfosLock)
            {
                if (_AutoExportInfos.TryGetValue(sourceId, out var info))
                {
                    exportInfo = info;
                }
            }

            if (exportInfo == null)
            {
                _Logger.Warn($"[{nameof(ForceExportAsync)}] Could not find export info.");
                return false;
            }

            // The range is read once, so start and end both come from the same snapshot.
            var availableRange = exportInfo.DataSource.AvailableDataRange;

            var exportStart = GetStartTimestamp(exportInfo, availableRange);
            var exportEnd = availableRange.End;

            // A start at or below zero milliseconds means nothing is stored. That case counts as
            // success because there is nothing to export.
            if (availableRange.StartMs <= 0)
            {
                _Logger.Warn($"[{nameof(ForceExportAsync)}] No data available.");
                return true;
            }

            // Example: the last export ended at 12:00 and the stored data also ends at 12:00, so
            // the start equals the end and nothing is written.
            if (exportStart >= exportEnd)
            {
                _Logger.Warn($"[{nameof(ForceExportAsync)}] Invalid export range.");
                return false;
            }

            // The file name is derived from the export start.
            var filePath = GetFilePathForExport(exportInfo, exportStart);

            var success = await ExportWithRetriesAsync(exportInfo, filePath, new TimeStampRange(exportStart, exportEnd)).ConfigureAwait(false);

            if (success)
            {
                // Advancing the last-export stamp makes the next timer export continue from here
                // instead of repeating this range.
                exportInfo.LastAutoExportTimeStamp = exportEnd;
            }

            return success;
        }

        /// <summary>
        /// Registers a source with export disabled. It subscribes to the record's timer callbacks
        /// and to the connection's error logs, then raises the event with the new state in the
        /// first position.
        /// </summary>
        public void OnSourceAdded(LiveDataSourceInfo liveInfo, ITrendDataSource dataSource)
        {
            if (liveInfo == null || dataSource == null)
            {
                _Logger.Error($"[{nameof(OnSourceAdded)}] Argument was null.");
                return;
            }

            // New sources always start disabled. Export begins only through EnableAutoExport,
            // which the error-log handler can also call.
            var exportState = new AutoExportState(liveInfo);
            exportState.MarkAutoExportDisabled();
            lock (_AutoExportInfosLock)
            {
                var info = new AutoExportInfo(exportState, dataSource);
                // Both timer kinds report back here. OnSourceRemove detaches this handler before
                // disposing the record.
                info.OnAutoExportTimerElapsed += OnScheduledAutoExportTimerElapsed;
                _AutoExportInfos.Add(liveInfo.SourceId, info);
            }

            // Track errors for auto-exports
            SubscribeToNewErrorLogs(liveInfo.SourceId);

            // Raised outside the lock so handlers cannot deadlock against the dictionary.
            OnAutoExportStateChanged?.Invoke(this, new AutoExportStateChangedEventArgs(exportState, null, null));
        }

        /// <summary>
        /// Removes and disposes a source's record, then raises the event with the removed state in
        /// the second position and detaches the error-log handler. Blank or unknown IDs do nothing
        /// beyond logging.
        /// </summary>
        public void OnSourceRemove(string sourceId)
        {
            if (string.IsNullOrWhiteSpace(sourceId))
            {
                _Logger.Error($"[{nameof(OnSourceRemove)}] Argument was null.");
                return;
            }

            AutoExportState exportState = null;

            lock (_AutoExportInfosLock)
            {
                if (_AutoExportInfos.TryGetValue(sourceId, out var info))
                {
                    exportState = info.ExportState;
                    // Removal, handler detach and disposal all happen inside one lock. No lookup
                    // can return the record while it is being torn down.
                    _AutoExportInfos.Remove(sourceId);

                    info.OnAutoExportTimerElapsed -= OnScheduledAutoExportTimerElapsed;
                    info.Dispose();
                }
            }

            // An unknown source raises no event and leaves the connection subscription alone.
            if (exportState == null)
            {
                return;
            }

            OnAutoExportStateChanged?.Invoke(this, new AutoExportStateChangedEventArgs(null, exportState, null));

            // If the connection can no longer be resolved, there is nothing to unsubscribe from.
            var connection = SimpleIoc.Default.GetInstance<Communication.Manager.IBoilerConnectionsManager>().GetConnection(sourceId);
            if (connection != null)
            {
                connection.OnErrorLogReceived -= OnErrorLogReceived;
            }
        }

        /// <summary>
        /// Returns the suggested start time-stamp. Prefers the stored start time, otherwise the most current stored data,
        /// otherwise the availables start time.
        /// </summary>
        private static DateTime GetStartTimestamp(AutoExportInfo exportInfo, TimeStampRange availableRange)
        {
            // Uses the available start as the base and replaces it with the stored start when one
            // exists. The last export then wins only when it is later still.
            var exportStart = availableRange.Start;
            var refStartTimestamp = exportInfo.ExportStartTimestamp;
            var lastExport = exportInfo.LastAutoExportTimeStamp;
            if (refStartTimestamp != null)
            {
                exportStart = refStartTimestamp.Value;
            }

            // Example: stored start 10:00 and last export 12:00 give 12:00. A last export at 09:00
            // gives 10:00. With neither set, the available start is used.
            if (lastExport != null && lastExport > exportStart)
            {
                exportStart = lastExport.Value;
            }

            return exportStart;
        }

        /// <summary>
        /// Disables export and drops the stored start, but keeps LastAutoExportTimeStamp. A later
        /// enable therefore resumes after the last exported end.
        /// </summary>
        private bool DisableExport(AutoExportInfo info)
        {
            if (info == null)
            {
                _Logger.Warn($"[{nameof(DisableAutoExport)}] State not found in lookup table.");
                return false;
            }

            info.ExportState.MarkAutoExportDisabled();
            // Clearing the start means the next enable picks up a new reference, unless the
            // software path supplies one again.
            info.ExportStartTimestamp = null;

            // Cancel scheduled timer
            info.CancelDataAgeTimer();
            info.CancelErrorExportTimer();

            // The updated state goes in the third position, as for enabling.
            OnAutoExportStateChanged?.Invoke(this,
                new AutoExportStateChangedEventArgs(null, null, info.ExportState));

            return true;
        }

        /// <summary>
        /// Hooks the error-log stream of the connection that has the same ID as the trend source,
        /// so error-driven export can react to it.
        /// </summary>
        private void SubscribeToNewErrorLogs(string connectionId)
        {
            if (string.IsNullOrWhiteSpace(connectionId))
            {
                _Logger.Error($"[{nameof(AutoTrendExportManager)}.{nameof(SubscribeToNewErrorLogs)}] Connection ID was null or empty.");
                return;
            }
            
            var connection = SimpleIoc.Default.GetInstance<Communication.Manager.IBoilerConnectionsManager>().GetConnection(connectionId);
            if (connection == null)
            {
                _Logger.Error($"[{nameof(AutoTrendExportManager)}.{nameof(SubscribeToNewErrorLogs)}] Connection could not be resolved.");
                return;
            }
            
            // Removing before adding keeps the handler subscribed exactly once, even if this runs
            // twice for the same connection.
            connection.OnErrorLogReceived -= OnErrorLogReceived;
            connection.OnErrorLogReceived += OnErrorLogReceived;
        }
        
        /// <summary>
        /// Drives error-triggered export. A new warning or alarm enables software export that
        /// starts IncludeBefore minutes before the error, unless the user already enabled export or
        /// the feature is off. When the last tracked error is reset, the error export timer is
        /// armed IncludeAfter minutes ahead.
        /// </summary>
        private void OnErrorLogReceived(object sender, Communication.Common.Client.NewErrorLogEventArgs e)
        {
            // Discard all log-types below warning
            var entry = e.Entry;
            // Only Warning and Alarm are handled; every other severity returns at once.
            var severity = entry.Error.Severity;
            if (severity != Communication.Common.Api.Requests.Errors.Severity.Warning &&
                severity != Communication.Common.Api.Requests.Errors.Severity.Alarm)
            {
                return;
            }

            AutoExportInfo exportInfo;
            lock (_AutoExportInfosLock)
            {
                // An error for a connection without an export record is logged and dropped.
                if (!_AutoExportInfos.TryGetValue(e.ConnectionId, out exportInfo))
                {
                    _Logger.Error($"[{nameof(AutoTrendExportManager)}.{nameof(OnErrorLogReceived)}] No export info found.");
                    return;
                }
            }

            var errorKey = entry.Error.Key;
            var timeStamp = entry.TimeStamp;
            // A single entry can carry several flags. Reset is checked first, so an entry that is
            // both created and solved is treated as a reset.
            var isNewErrorLog = entry.EventFlags.HasFlag(ErrorLogEventFlags.Created);
            var isErrorLogReset = entry.EventFlags.HasFlag(ErrorLogEventFlags.Deleted) ||
                                  entry.EventFlags.HasFlag(ErrorLogEventFlags.Solved);

            var settingsModel = SimpleIoc.Default.GetInstance<ISettingsModel>();

            if (isErrorLogReset)
            {
                // Handle as individual error that was reset
                if (!exportInfo.HasTrackedErrors || !exportInfo.ExportState.IsEnabledBySoftware)
                {
                    return;
                }

                // Example: two errors are tracked and one is solved. One remains tracked, so no
                // timer is armed yet.
                exportInfo.UntrackError(errorKey);

                if (!exportInfo.HasTrackedErrors)
                {
                    // Example: the last error is solved at 15:00 with IncludeAfter of 10 minutes,
                    // so the error export fires at 15:10. That export then also disables auto
                    // export.
                    var exportStartTimeStamp = DateTime.Now
                        .AddMinutes(settingsModel.AppSettings.TrendSystemSettings.AutoExportOnErrorsIncludeAfter.TotalMinutes);
                    exportInfo.ScheduleErrorAutoExportTimer(exportStartTimeStamp, true);
                }
            }
            else if (isNewErrorLog)
            {
                // Handle new error log
                if (exportInfo.ExportState.IsEnabledByUser)
                {
                    // A user-enabled export already covers all data, so new errors neither track
                    // nor re-enable anything.
                    return;
                }

                if (!settingsModel.AppSettings.TrendSystemSettings.IsAutoExportOnErrorsEnabled)
                {
                    return;
                }

                // A new error cancels any pending error export, so the export window extends until
                // all errors are reset again.
                exportInfo.CancelErrorExportTimer();

                exportInfo.TrackError(errorKey, timeStamp);

                // Export will follow next
                if (!exportInfo.ExportState.IsEnabled)
                {
                    // Example: an error at 14:00 with IncludeBefore of 30 minutes gives an export
                    // start of 13:30. If software export is already active, the first error's
                    // start stays in place.
                    var includeBeforeStamp = timeStamp.AddMinutes(-1 *
                                                                  settingsModel.AppSettings.TrendSystemSettings
                                                                      .AutoExportOnErrorsIncludeBefore.TotalMinutes);
                    EnableAutoExport(e.ConnectionId, false, includeBeforeStamp);
                }
            }
        }

        /// <summary>
        /// Routes elapsed timers. Any reason other than DataAgeThreshold is handled as an error
        /// export and followed by DisableExport. The error export runs on a background task, and if
        /// the state is already disabled when that task finishes, its finally block does not re-arm
        /// the data-age timer.
        /// </summary>
        private void OnScheduledAutoExportTimerElapsed(AutoExportInfo associatedExportInfo, AutoExportInfo.ScheduleTimerReason reason)
        {
            _Logger.Info($"[{nameof(OnScheduledAutoExportTimerElapsed)}] Reason: {reason}; Source: {associatedExportInfo.DataSource}");

            if (reason == AutoExportInfo.ScheduleTimerReason.DataAgeThreshold)
            {
                OnDataAgeThresholdTimerElapsed(associatedExportInfo);
            }
            else
            {
                OnErrorExportTimerElapsed(associatedExportInfo);
                DisableExport(associatedExportInfo);
            }
        }

        /// <summary>
        /// This is fired when the time-span is over since the last data age threshold finished exporting.
        ///
        /// Note that this method must never call 'GetCurrentTime'<br></br>
        /// If the timer gets run before the export is over, it would lead to bugs.
        /// </summary>
        /// <param name="associatedExportInfo"></param>
        private void OnDataAgeThresholdTimerElapsed(AutoExportInfo associatedExportInfo)
        {
            // With no stored data the timer is simply re-armed one interval ahead. Passing false
            // sets a floor of one hour.
            var availableRange = associatedExportInfo.DataSource.AvailableDataRange;
            if (availableRange.StartMs <= 0)
            {
                _Logger.Warn($"[{nameof(OnScheduledAutoExportTimerElapsed)}] No data available (anymore).");
                var scheduledTime = DateTime.Now.Add(_AutoExportAfter);
                RescheduleDataAgeTimer(associatedExportInfo, scheduledTime, false);
                return;
            }

            var exportStart = GetStartTimestamp(associatedExportInfo, availableRange);
            // Example: available data ends at 12:00, so the export ends at 11:59. With a start of
            // 11:00 the exported range is 11:00 to 11:59.
            var exportEnd = availableRange.End.Subtract(TimeSpan.FromMilliseconds(EXPORT_RANGE_OFFSET_MS));

            // Example: the last export ended at 11:59:30 and the data ends at 12:00, so the
            // trimmed end of 11:59 lies before the start and nothing is exported.
            if (exportStart >= exportEnd)
            {
                if (exportEnd.Subtract(exportStart).TotalMilliseconds < EXPORT_RANGE_OFFSET_MS)
                {
                    _Logger.Warn($"[{nameof(OnScheduledAutoExportTimerElapsed)}] Skipping the export. Export range too small ({exportEnd.Subtract(exportStart)}).");
                }
                else
                {
                    _Logger.Error($"[{nameof(OnScheduledAutoExportTimerElapsed)}] Aborting the export. Export range invalid ({exportStart} - {exportEnd}).");
                }
                // The available start plus five minutes is usually already past. Because
                // fromFailure is true, RescheduleDataAgeTimer moves it to at least five minutes
                // from now.
                var rescheduleTimeStamp =
                    associatedExportInfo.DataSource.AvailableDataRange.Start.AddMilliseconds(RESCHEDULE_ON_FAILURE_OFFSET_MS);
                RescheduleDataAgeTimer(associatedExportInfo, rescheduleTimeStamp, true);
                return;
            }

            // The export runs off the timer's thread. The finally block below re-arms the timer
            // only while export is still enabled.
            _ = Task.Run(async () =>
            {
                bool success = false;
                try
                {
                    var filePath = GetFilePathForExport(associatedExportInfo, exportStart);
                    success = await ExportWithRetriesAsync(associatedExportInfo, filePath,
                        new TimeStampRange(exportStart, exportEnd)).ConfigureAwait(false);
                    if (success)
                    {
                        // Only a successful export moves the reference, so a failed range is tried
                        // again from the same start.
                        associatedExportInfo.LastAutoExportTimeStamp = exportEnd;
                    }
                }
                finally
                {
                    // On success the next run comes one full interval after the exported end. On
                    // failure it comes in 5 minutes. The finally block makes sure the timer is
                    // armed again, even when an exception is thrown, unless auto export was
                    // switched off meanwhile.
                    var scheduleNext = success
                        ? exportEnd.Add(_AutoExportAfter)
                        : DateTime.Now.AddMilliseconds(RESCHEDULE_ON_FAILURE_OFFSET_MS);

                    if (associatedExportInfo.ExportState.IsEnabled)
                    {
                        RescheduleDataAgeTimer(associatedExportInfo, scheduleNext, !success);
                    }
                }
            }).FireAndForgetSafeAsync(ErrorHandler);
        }

        /// <summary>
        /// Exports the error window up to the current time, with no one-minute trim. The start
        /// prefers the stored pre-error start over the last export. Example: stored start 13:30 and
        /// last export 14:00 give 13:30, unlike GetStartTimestamp, which would give 14:00.
        /// </summary>
        private void OnErrorExportTimerElapsed(AutoExportInfo associatedExportInfo)
        {
            var availableRange = associatedExportInfo.DataSource.AvailableDataRange;
            if (availableRange.StartMs <= 0)
            {
                // Without stored data nothing is exported. The caller still disables export
                // afterwards.
                _Logger.Warn($"[{nameof(OnErrorExportTimerElapsed)}] No data available (anymore).");
                return;
            }

            DateTime exportStart =
                associatedExportInfo.ExportStartTimestamp ??
                associatedExportInfo.LastAutoExportTimeStamp ??
                associatedExportInfo.DataSource.AvailableDataRange.Start;

            // The end is taken from the clock, not from the stored data, so the range may extend
            // past the last stored sample.
            DateTime exportEnd = DateTime.Now;

            // Happens when the stored start lies at or after the current time.
            if (exportStart >= exportEnd)
            {
                _Logger.Error($"Invalid export range (trend error export)");
                return;
            }

            _ = Task.Run(async () =>
            {
                bool success = false;
                try
                {
                    var filePath = GetFilePathForExport(associatedExportInfo, exportStart);
                    success = await ExportWithRetriesAsync(associatedExportInfo, filePath,
                        new TimeStampRange(exportStart, exportEnd)).ConfigureAwait(false);
                    if (success)
                    {
                        associatedExportInfo.LastAutoExportTimeStamp = exportEnd;
                    }
                }
                finally
                {
                    // Same rescheduling rule as the data-age path: one interval after the exported
                    // end on success, five minutes from now on failure.
                    var scheduleNext = success
                        ? exportEnd.Add(_AutoExportAfter)
                        : DateTime.Now.AddMilliseconds(RESCHEDULE_ON_FAILURE_OFFSET_MS);

                    if (associatedExportInfo.ExportState.IsEnabled)
                    {
                        RescheduleDataAgeTimer(associatedExportInfo, scheduleNext, !success);
                    }
                }
            }).FireAndForgetSafeAsync(ErrorHandler);
        }

        /// <summary>
        /// Arms the data-age timer no earlier than five minutes from now after a failure, or one
        /// hour from now otherwise. Example: a successful export ending at 11:59 with a one-hour
        /// interval asks for 12:59; at 12:00 that is earlier than 13:00, so 13:00 is used.
        /// </summary>
        private void RescheduleDataAgeTimer(AutoExportInfo associatedExportInfo, DateTime rescheduleTimeStamp, bool fromFailure)
        {
            var minTimeSpan = fromFailure
                ? TimeSpan.FromMilliseconds(RESCHEDULE_ON_FAILURE_OFFSET_MS)
                : TimeSpan.FromSeconds(MIN_EXPORT_AFTER_SECONDS_VALUE);

            if (rescheduleTimeStamp < DateTime.Now.Add(minTimeSpan))
            {
                _Logger.Warn($"[{nameof(OnScheduledAutoExportTimerElapsed)}] Passed invalid schedule time (may just be too short). Original scheduling time: {rescheduleTimeStamp}");
                rescheduleTimeStamp = DateTime.Now.Add(minTimeSpan);
            }

            _Logger.Info($"[{nameof(OnScheduledAutoExportTimerElapsed)}] Rescheduling the trend data age timer. Next execution on: {rescheduleTimeStamp.ToString("G", CultureInfo.InvariantCulture)}");
            // A false result from scheduling is only logged. The source then has no armed data-age
            // timer until something schedules it again.
            if (!associatedExportInfo.ScheduleDataAgeTimer(rescheduleTimeStamp, true))
            {
                _Logger.Fatal($"[{nameof(OnScheduledAutoExportTimerElapsed)}] Failed to reschedule the timer!!");
            }
        }

        /// <summary>
        /// Builds the export path from the configured auto-export directory. It falls back to the
        /// default trend export directory, then to a folder under the per-user application data
        /// folder. The file name comes from the source info, the export start and a localized
        /// suffix.
        /// </summary>
        private string GetFilePathForExport(AutoExportInfo associatedExportInfo, DateTime timestampToUse)
        {
            var trendSystemSettings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings.TrendSystemSettings;
            var exportDirectory = trendSystemSettings.AutoTrendExportDirectory;

            if (string.IsNullOrWhiteSpace(exportDirectory))
            {
                _Logger.Warn($"Auto export directory was null. Fallback to default trend export path.");
                exportDirectory = trendSystemSettings.DefaultTrendExportDirectory;
            }
            if (string.IsNullOrWhiteSpace(exportDirectory))
            {
                _Logger.Error($"Auto export directory was null. Fallback to documents path.");
                // Last fallback when both settings are blank, so an export path is always
                // produced.
                exportDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Belsavia",
                    "AutoExport");
            }

            var exportSource = associatedExportInfo.ExportState.SourceInfo;
            var nameSuffix = ViewLocalizationManager.Instance.TXT_EXPORT_SUFFIX_TREND;
            // The helper suggests a path but is not said to make it unique. ExportAsync passes it
            // through NextAvailableFilename again.
            return ExportFileNamingUtil.GetSuggestedFilePath(exportSource, exportDirectory, EXPORT_FILE_EXTENSION, timestampToUse, nameSuffix);
        }

        /// <summary>
        /// Exports up to 3 times with 5 second delay. Export path must be unique or the export fails after the first attempt.
        /// </summary>
        /// <returns>True, if the export was successful.</returns>
        private async Task<bool> ExportWithRetriesAsync(AutoExportInfo exportInfo, string filePath, TimeStampRange exportRange)
        {
            // Thrown before the exporting flag is set, so nothing has to be reset.
            if (exportInfo == null)
            {
                throw new ArgumentNullException(nameof(exportInfo), "Did not provide an export info!");
            }

            // Check-and-set under the shared lock. A second export for the same source returns
            // false at once without counting as a retry. For example, a size-limit export that
            // arrives during a timer export frees no space.
            lock (_AutoExportInfosLock)
            {
                if (exportInfo.ExportState.IsCurrentlyExporting)
                {
                    _Logger.Warn($"[{nameof(ExportWithRetriesAsync)}] An auto export is already running.");
                    return false;
                }

                exportInfo.ExportState.MarkCurrentlyExporting(true);
            }

            try
            {
                _Logger.Info($"[{nameof(ExportWithRetriesAsync)}] -> {filePath}");
                // The attempts run on a separate task. The caller awaits only the final true or
                // false result.
                return await Task.Run(async () =>
                {
                    // Attempts are numbered 0, 1 and 2, so there are three tries in total. A
                    // five-second delay comes before the second and third, which adds about ten
                    // seconds in the worst case.
                    int retry = 0;
                    do
                    {
                        if (retry > 0)
                        {
                            await Task.Delay(EXPORT_RETRY_BACKOFF_MS).ConfigureAwait(false);
                            _Logger.Warn($"[{nameof(ExportWithRetriesAsync)}] Retry {retry}.");

                            // If a failed attempt left a file behind, the retry writes to the next
                            // free name instead of that file.
                            if (File.Exists(filePath))
                            {
                                filePath = FileUtils.NextAvailableFilename(filePath);
                            }
                        }

                        try
                        {
                            // Only notify the user on the last failure
                            var notifyErrors = retry == EXPORT_RETRIES - 1;
                            await ExportAsync(exportInfo, filePath, exportRange, notifyErrors).ConfigureAwait(false);
                            return true;
                        }
                        catch (Exception e)
                        {
                            _Logger.Error($"[{nameof(ExportWithRetriesAsync)}] -> {filePath}; Auto-Export failed.", e);
                            // Every exception is caught here, so a failure becomes either a retry
                            // or the false result, never a thrown exception.
                            retry++;
                        }
                    }
                    while (retry < EXPORT_RETRIES);

                    return false;
                }).ConfigureAwait(false);
            }
            finally
            {
                // The flag is cleared however the attempts end, so later exports for this source
                // are not refused.
                exportInfo.ExportState.MarkCurrentlyExporting(false);
            }
        }

        /// <summary>
        /// Runs one CSV export for a source and range. It shows started, finished or failed
        /// progress notifications, creates the target directory when needed and rethrows any
        /// failure, so the retry loop in ExportWithRetriesAsync can see it.
        /// </summary>
        private static async Task ExportAsync(AutoExportInfo exportInfo, string filePath, TimeStampRange exportRange, bool notifyErrors = true)
        {
            // Notify user
            BackgroundTaskProgressHandle backgroundTaskHandle = null;
            TrendCsvExporter csvExporter = null;

            // Progress is forwarded only while the handle exists and is not disposed. The handle
            // is disposed in the finally block, and late progress events are then dropped.
            void OnExportProgressChanged(object sender, ProgressChangedEventArgs args)
            {
                if (backgroundTaskHandle != null && !backgroundTaskHandle.IsDisposed)
                {
                    backgroundTaskHandle?.OnProgressUpdateReceived(sender, args);
                }
            }

            string sourceName = null;
            try
            {
                // Only adds a readable name to the messages. Any failure here leaves the name
                // null, and the messages go out without the suffix.
                var sourceNameResult = SimpleIoc.Default.GetInstance<IDataSourceManager>()
                    .GetSourceName(exportInfo.ExportState.SourceInfo);
                var finalName = sourceNameResult?.Name;
                if (!string.IsNullOrWhiteSpace(finalName))
                {
                    sourceName = finalName;
                }
            }
            catch
            {
               // Ignore
            }

            try
            {
                backgroundTaskHandle = new BackgroundTaskProgressHandle();
                // Registering the handle is what lets the progress and messages below reach the
                // user.
                SimpleIoc.Default.GetInstance<IBackgroundTaskProgressReporter>().ObserveHandle(backgroundTaskHandle);

                var startMessage = ViewLocalizationManager.Instance.NOTIFY_AUTO_EXPORT_STARTED;
                if (sourceName != null)
                {
                    startMessage += $" ({sourceName})";
                }

                backgroundTaskHandle.SetIsRunning(new Notification(null, startMessage, Notification.Type.Snackbar, Severity.Info));

                var path = Path.GetDirectoryName(filePath);
                // If the permission-aware creation reports failure, plain CreateDirectory is
                // tried. An exception from it lands in the catch and counts as a failed attempt.
                if (!Directory.Exists(path))
                {
                    var isCreated = false;
                    if (!Logging.DirectoryUtil.TryCreateDirectoryWithPermissions(path, out isCreated))
                    {
                        Directory.CreateDirectory(path);
                    }
                }

                csvExporter = new TrendCsvExporter();
                csvExporter.OnProgressChanged += OnExportProgressChanged;

                // One output file keyed by the constant source ID. The path is passed through
                // NextAvailableFilename again, so the file written may differ from the path that
                // was logged.
                var exportPathDictionary = new Dictionary<string, string>
                {
                    {exportInfo.DataSource.ConstantSourceId, FileUtils.NextAvailableFilename(filePath)}
                };

                // The data is limited to the requested range and written at one-second intervals,
                // formatted in the UI culture.
                var exportSettings = new ExportSettings
                {
                    FilePaths = exportPathDictionary,
                    ExportInterval = TimeSpan.FromSeconds(1),
                    Mode = ExportSettings.ExportMode.AllAvailableData,
                    Range = exportRange,
                    CultureInfo = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings.CultureSettings.UiCulture
                };

                var dao = exportInfo.DataSource.GetDataAccessObject();

                // May be null if reading the tab configuration failed. It is passed on unchanged.
                TrendTabConfiguration trendTabConfigs = GetTrendlineConfigurations(exportInfo);
                // Only recording trend lines are exported.
                var trendLines = SimpleIoc.Default.GetInstance<ITrendModel>()
                    .GetTrendLines(exportInfo.DataSource.ConstantSourceId,
                        TrendLineFilter.Recording);
                var exportDataProvider = new TrendExportDataProvider(exportInfo.DataSource.ConstantSourceId, dao, trendLines);
                await csvExporter
                    .ExportAsync(exportSettings, new List<TrendExportDataProvider> { exportDataProvider }, trendTabConfigs, true)
                    .ConfigureAwait(false);

                var finishedMessage = ViewLocalizationManager.Instance.NOTIFY_AUTO_EXPORT_FINISHED;
                if (sourceName != null)
                {
                    finishedMessage += $" ({sourceName})";
                }

                backgroundTaskHandle.SetIsFinished(new Notification(null,
                    finishedMessage,
                    Notification.Type.Snackbar, Severity.Info));
            }
            catch (Exception e)
            {
                // The dialog is built only on the final attempt. Earlier attempts mark the handle
                // failed with no notification.
                Notification notification = null;
                if (notifyErrors)
                {
                    notification = new Notification(ViewLocalizationManager.Instance.NOTIFY_AUTO_EXPORT_FAILED_TITLE,
                        ViewLocalizationManager.Instance.NOTIFY_AUTO_EXPORT_FAILED_MSG,
                        Notification.Type.Dialog, Severity.Exception, e);
                }

                backgroundTaskHandle?.SetIsFailed(notification);
                // Rethrows with the original stack, so ExportWithRetriesAsync logs it and decides
                // on a retry.
                throw;
            }
            finally
            {
                if (csvExporter != null)
                {
                    // The handler is removed before disposal so no progress reaches the handle
                    // after this point.
                    csvExporter.OnProgressChanged -= OnExportProgressChanged;
                    csvExporter.Dispose();
                }

                backgroundTaskHandle?.Dispose();
            }
        }
        
        /// <summary>
        /// Picks the first user-defined tab of the source, or else its first tab, and returns its
        /// line configurations for the primary source. Any failure, including indexing an empty tab
        /// list, is logged and returns null.
        /// </summary>
        private static TrendTabConfiguration GetTrendlineConfigurations(AutoExportInfo exportInfo)
        {
            // All lines, all timestamps (background export cannot depend on user selection!)
            try
            {
                var trendModel = SimpleIoc.Default.GetInstance<ITrendModel>();
                var trendTabsConfigurationModel =
                    trendModel.GetConfigurationModel(exportInfo.DataSource.ConstantSourceId);

                var tabInfos = trendTabsConfigurationModel.GetTabInfos().ToList();
                var tabInfo = tabInfos.FirstOrDefault(x => x.Category == TrendTabInfo.TabCategory.UserDefined) ??
                              tabInfos[0];

                var trendLineConfigurations = trendTabsConfigurationModel.GetLineConfigurations(tabInfo.TabId,
                    trendTabsConfigurationModel.PrimarySourceId.Yield(), false);

                return new TrendTabConfiguration(tabInfo)
                {
                    LineConfigurations = trendLineConfigurations.ToList()
                };
            }
            catch (Exception e)
            {
                Logging.Logger.Default()
                    .Warn("Failed to fetch trend configuration (for XML config) for auto export.", e);
                return null;
            }
        }

        /// <summary>
        /// Recomputes the interval from the settings and pushes the cache size limit to every
        /// source whose DAO is an ITrendDao. When the interval changed, user-enabled sources are
        /// rescheduled and may catch up on older data. Software-enabled sources keep their timers.
        /// </summary>
        private void OnTrendSystemSettingsChanged()
        {
            var trendSystemSettings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings.TrendSystemSettings;

            var previousExportAfter = _AutoExportAfter;

            // Double safety net: In case someone messes with the settings file manually
            _AutoExportAfter = trendSystemSettings.TrendCacheMaxAge.TotalSeconds >= MIN_EXPORT_AFTER_SECONDS_VALUE
                ? trendSystemSettings.TrendCacheMaxAge
                : TimeSpan.FromSeconds(MIN_EXPORT_AFTER_SECONDS_VALUE);

            // A difference of up to one second does not count as a change. Example: 2 h to 3 h
            // reschedules; two clamped values of 3600 s do not.
            var hasSettingsChanged = Math.Abs(_AutoExportAfter.TotalSeconds - previousExportAfter.TotalSeconds) > 1;

            List<AutoExportInfo> infos;

            lock (_AutoExportInfosLock)
            {
                // Create a copy so we the lock isn't hold for an extended amount of time.
                infos = _AutoExportInfos.Values.ToList();
            }

            var sizeLimitMb = trendSystemSettings.TrendCacheMaxSizeMb;
            foreach (var exportInfo in infos)
            {
                // The size limit is applied on every settings change, whether or not the interval
                // changed.
                if (exportInfo.DataSource.GetDataAccessObject() is ITrendDao trendDao)
                {
                    trendDao.UpdateSizeLimit(sizeLimitMb);
                }

                // Needs to be scheduled again
                if (hasSettingsChanged && exportInfo.ExportState.IsEnabledByUser)
                {
                    // Rescheduling first keeps a timer armed even if the catch-up export below
                    // fails.
                    var rescheduleTimeStamp = GetDefaultDataAgeScheduleTime(exportInfo);
                    if (!exportInfo.ScheduleDataAgeTimer(rescheduleTimeStamp, true))
                    {
                        _Logger.Fatal($"Failed to reschedule data age timer!");
                    }

                    if (IsInitialExportRequired(exportInfo))
                    {
                        _ = Task.Run(async () =>
                        {
                            // After the catch-up, the schedule is recomputed because
                            // LastAutoExportTimeStamp has moved.
                            await RunInitialExportsAsync(exportInfo).ConfigureAwait(false);

                            if (!exportInfo.ScheduleDataAgeTimer(GetDefaultDataAgeScheduleTime(exportInfo), true))
                            {
                                _Logger.Fatal($"Failed to reschedule data age timer after initial export!");
                            }
                        }).FireAndForgetSafeAsync(ErrorHandler);
                    }
                }
            }
        }

        /// <summary>
        /// Computes when the next data-age export is due. With stored data it uses the last export
        /// plus the interval, else the stored start plus the interval, else the available start
        /// plus the interval. Without data it uses the stored start or the current time plus the
        /// interval. The result is never earlier than one minute from now.
        /// </summary>
        private DateTime GetDefaultDataAgeScheduleTime(AutoExportInfo infos)
        {
            var availableRange = infos.DataSource.AvailableDataRange;

            var hasAvailableRange = availableRange.StartMs > 0;
            var exportStart = infos.ExportStartTimestamp;
            var refExportStart = infos.LastAutoExportTimeStamp;

            DateTime refTimeStamp;
            if (hasAvailableRange)
            {
                // Example: last export 10:00 with a two-hour interval gives 12:00. At 13:00 the
                // floor below turns that into 13:01.
                if (refExportStart is { } refExport)
                {
                    // Latest export reference stamp
                    refTimeStamp = refExport.Add(_AutoExportAfter);
                }
                else if (exportStart is { } export)
                {
                    // Otherwise take time-stamp where recording was started (if possible, latest data or start of export is reference)
                    refTimeStamp = export.Add(_AutoExportAfter);
                }
                else
                {
                    // Fallback: Most available data
                    refTimeStamp = availableRange.Start.Add(_AutoExportAfter);
                }
            }
            else
            {
                // No stored data, use an estimated time-stamp when data should exist from recording (if capturing has just started)
                // Alternatively, default to start of export sequence
                refTimeStamp = exportStart?.Add(_AutoExportAfter) ?? DateTime.Now.Add(_AutoExportAfter);
            }

            // Don't schedule in the past, or right now
            if (refTimeStamp <= DateTime.Now.AddMinutes(1))
            {
                refTimeStamp = DateTime.Now.AddMinutes(1);
            }

            return refTimeStamp;
        }

        /// <summary>
        /// Determines whether or not an export is required according to the configured export age.
        /// </summary>
        private bool IsInitialExportRequired(AutoExportInfo infos)
        {
            if (!infos.ExportState.IsEnabledByUser)
            {
                _Logger.Warn($"[{nameof(IsInitialExportRequired)}] This method should only be used for user enabled auto-exports.");
            }
            
            if (infos.DataSource.AvailableDataRange.StartMs <= 0)
            {
                return false; // Nothing to export
            }

            // No export was done previously after we reached the desired export age after, but there is some data
            // Most common after a restart since we don't track the stamp across sessions
            if (infos.ExportStartTimestamp != null && infos.ExportStartTimestamp.Value.Add(_AutoExportAfter) > DateTime.Now)
            {
                return false;
            }

            var exportReference = infos.DataSource.AvailableDataRange.Start;
            if (infos.LastAutoExportTimeStamp != null)
            {
                if (infos.LastAutoExportTimeStamp.Value > exportReference)
                {
                    exportReference = infos.LastAutoExportTimeStamp.Value;
                }
            }

            // Example: the data starts at 08:00, nothing was exported yet, it is now 11:30 and the
            // interval is one hour. 3.5 h exceeds 1 h, so a catch-up is required.
            var differenceStamp = DateTime.Now.Subtract(exportReference);
            return differenceStamp > _AutoExportAfter;
        }

        /// <summary>
        /// Exports existing data in pieces.
        /// </summary>
        private async Task<bool> RunInitialExportsAsync(AutoExportInfo infos)
        {
            _Logger.Info($"[{nameof(RunInitialExportsAsync)}]");
            
            var interval = _AutoExportAfter;
            var nextExportStart = infos.LastAutoExportTimeStamp;
            var availableRange = infos.DataSource.AvailableDataRange;

            if (nextExportStart == null)
            {
                // A zero-length or empty range counts as no data and gives false without
                // exporting.
                if (availableRange.TotalTimeSpan == TimeSpan.Zero || availableRange.StartMs <= 0)
                {
                    _Logger.Info($"[{nameof(RunInitialExportsAsync)}] No data available.");
                    return false;
                }

                nextExportStart = infos.DataSource.AvailableDataRange.Start;
            }

            var doContinue = true;
            var success = true;

            do
            {
                var nextExportRange = new TimeStampRange(nextExportStart.Value, nextExportStart.Value.Add(interval));

                // Example: data from 08:00 to 11:30 with a one-hour interval exports 08-09, 09-10
                // and 10-11. The 11-12 piece passes 11:30 and ends the loop, leaving the rest for
                // the timer.
                if (nextExportRange.End > availableRange.End)
                {
                    if (nextExportRange.End >= availableRange.End)
                    {
                        doContinue = false; // We reached the export-able end of the data
                    }
                    else
                    {
                        nextExportRange.End = availableRange.End;
                    }
                }

                if (doContinue)
                {
                    var filePath = GetFilePathForExport(infos, nextExportRange.Start);

                    if (await ExportWithRetriesAsync(infos, filePath, nextExportRange).ConfigureAwait(false))
                    {
                        // Only successful pieces move the last-export stamp. The start still
                        // advances on failure, so a failed piece is not tried again here.
                        infos.LastAutoExportTimeStamp = nextExportRange.End;
                    }
                    else
                    {
                        success = false;
                    }

                    nextExportStart = nextExportRange.End;
                }


            } while (doContinue);

            return success;
        }

        /// <summary>
        /// Detaches the settings handler added in the constructor.
        /// </summary>
        public void Dispose()
        {
            var settingsModel = SimpleIoc.Default.GetInstance<ISettingsModel>();
            settingsModel.AppSettings.OnTrendSystemsSettingsChanged -= OnTrendSystemSettingsChanged;
        }
        
        /// <summary>
        /// The trend DAO of a source ran into its clean-up threshold. To create more space, it spins off a separate thread to reduce the stored data accordingly.
        /// </summary>
        public void OnTrendDaoSizeLimitReached(string sourceId, TimeStampRange availableRange, IReadOnlyTrendDao instance, Action<DateTime> freeSpaceAction)
        {
            _Logger.Debug($"[{nameof(OnTrendDaoSizeLimitReached)}]");

            AutoExportInfo autoExportInfo;
            lock (_AutoExportInfosLock)
            {
                // A missing record is only logged and the method continues with null.
                // CheckCanSafelyDelete treats null as no export, so deletion then goes ahead on
                // the default rule.
                if (!_AutoExportInfos.TryGetValue(sourceId, out autoExportInfo))
                {
                    _Logger.Fatal($"[{nameof(OnTrendDaoSizeLimitReached)}] Export info not found.");
                }
            }

            // Always try to delete exported trend data first
            if (CheckCanSafelyDelete(autoExportInfo, availableRange, out var deleteMaxTimestamp))
            {
                freeSpaceAction(deleteMaxTimestamp);
                return;
            }

            // If there is no data to be deleted safely (i.e. data may have been lost without us noticing), we will attempt to export it now (clean-up), and thereafter delete old data.
            var exportRange = GetExportRangeOnSizeLimitReached(availableRange, autoExportInfo);
            var filePath = GetFilePathForExport(autoExportInfo, exportRange.Start);

            // Block if we are cleaning up due to disk-size-limit on trend db
            var success = ExportWithRetriesAsync(autoExportInfo, filePath, exportRange).GetAwaiter().GetResult();

            // On a failed export nothing is deleted, so unexported data is kept.
            if (success)
            {
                if (autoExportInfo != null)
                {
                    autoExportInfo.LastAutoExportTimeStamp = exportRange.End;
                }

                // See notes on 'MAX_DELETE_AVAILABLE_RANGE_PERCENTAGE'
                deleteMaxTimestamp = availableRange.Start.AddMinutes(MAX_DELETE_MINUTES_ON_MAX_SIZE_REACHED);

                // Example: a 20-hour range starting at 00:00 caps deletion at 05:00, which is
                // below 24:00.
                var maxPercentage = availableRange.Start.AddMilliseconds(
                    availableRange.TotalTimeSpan.TotalMilliseconds * MAX_DELETE_AVAILABLE_RANGE_PERCENTAGE);
                if (maxPercentage < deleteMaxTimestamp)
                {
                    deleteMaxTimestamp = maxPercentage;
                }

                if (exportRange.End < deleteMaxTimestamp)
                {
                    deleteMaxTimestamp = exportRange.End;
                }

                freeSpaceAction(deleteMaxTimestamp); // Delete everything in our internal trend database with a time-stamp before
            }
        }

        /// <summary>
        /// Decides whether old data can be deleted without exporting first, and how far. With
        /// export off or no record, and also when the last export or the stored start lies over
        /// four hours after the available start, the cutoff is start plus four hours, clipped to
        /// the oldest 25%. Otherwise the later of those stamps is used if it is at least an hour
        /// after the start.
        /// </summary>
        private static bool CheckCanSafelyDelete(AutoExportInfo autoExportInfo, TimeStampRange availableRange, out DateTime deleteMaxTimestamp)
        {
            // With no range, false sends the caller down the export path with no cutoff set.
            if (availableRange == TimeStampRange.NULL_RANGE)
            {
                // A sanity check that should never happen in practice, since the size limit is at least 32MB.
                deleteMaxTimestamp = default;
                return false;
            }

            // Returned only with false, where the caller does not use it.
            deleteMaxTimestamp = DateTime.UnixEpoch;

            // See notes on 'MAX_DELETE_AVAILABLE_RANGE_PERCENTAGE'
            var maxAllowedDeleteTimestamp = availableRange.Start.AddMilliseconds(
                availableRange.TotalTimeSpan.TotalMilliseconds * MAX_DELETE_AVAILABLE_RANGE_PERCENTAGE);

            DateTime ClipTimestampToMax(DateTime timestamp)
            {
                return maxAllowedDeleteTimestamp < timestamp ? maxAllowedDeleteTimestamp : timestamp;
            }

            // No export exists, safe to delete everything readily available (paranoia)
            if (autoExportInfo == null || !autoExportInfo.ExportState.IsEnabled)
            {
                deleteMaxTimestamp = availableRange.Start.AddMinutes(DEFAULT_DELETE_MINUTES_ON_MAX_SIZE_REACHED);
                deleteMaxTimestamp = ClipTimestampToMax(deleteMaxTimestamp);
                return true;
            }

            // Is safely deletable if the last export was at least X before now
            if (autoExportInfo.LastAutoExportTimeStamp is { } lastAutoExportTimeStamp 
                && lastAutoExportTimeStamp > availableRange.Start.AddMinutes(DEFAULT_DELETE_MINUTES_ON_MAX_SIZE_REACHED))
            {
                deleteMaxTimestamp = availableRange.Start.AddMinutes(DEFAULT_DELETE_MINUTES_ON_MAX_SIZE_REACHED);
                deleteMaxTimestamp = ClipTimestampToMax(deleteMaxTimestamp);
                return true;
            }

            // Can safely delete everything in our stored time-stamps that precedes a known lower limit (ok, not 100% safe,
            // if the last stamp export did not include an occasional new source exported onto the high-speed card).
            if (autoExportInfo.ExportStartTimestamp is { } exportStartTimestamp
                && exportStartTimestamp > availableRange.Start.AddMinutes(DEFAULT_DELETE_MINUTES_ON_MAX_SIZE_REACHED))
            {
                deleteMaxTimestamp = availableRange.Start.AddMinutes(DEFAULT_DELETE_MINUTES_ON_MAX_SIZE_REACHED);
                deleteMaxTimestamp = ClipTimestampToMax(deleteMaxTimestamp);
                return true;
            }

            // In this scenario we try to use the known lower limit, if it is not too close-by.
            DateTime? safeTimestamp = null;
            // Unlike the branches above, this path is not clipped to the 25% cap.
            if (autoExportInfo.LastAutoExportTimeStamp is { } lastExportStamp)
            {
                safeTimestamp = lastExportStamp;
            }

            if (safeTimestamp != null)
            {
                if (autoExportInfo.ExportStartTimestamp != null && autoExportInfo.ExportStartTimestamp.Value > safeTimestamp.Value)
                {
                    safeTimestamp = autoExportInfo.ExportStartTimestamp;
                }
            }
            else
            {
                safeTimestamp = autoExportInfo.ExportStartTimestamp;
            }

            if (safeTimestamp is { } safeTimestampValue)
            {
                // If expected safety zone (1 hour) is too close, we can only export the data.
                var timeTillDelete = safeTimestampValue.Subtract(availableRange.Start);
                // Example: available start 00:00 and last export 02:30 give 150 minutes, so data
                // before 02:30 is deleted. A last export at 00:40 gives 40 minutes, so the method
                // returns false and an export runs first.
                if (timeTillDelete.TotalMinutes >= MIN_DELETE_MINUTES_ON_MAX_SIZE_REACHED)
                {
                    deleteMaxTimestamp = safeTimestampValue;
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Picks up to one day of data to export before deleting. It starts at the last export,
        /// else at the stored start, else at the available start. Example: last export 10:00 with
        /// data ending 20:00 gives 10:00 to 20:00, because the one-day end lies past 19:59.
        /// </summary>
        private static TimeStampRange GetExportRangeOnSizeLimitReached(TimeStampRange availableRange, AutoExportInfo exportInfo)
        {
            if (exportInfo.LastAutoExportTimeStamp is { } lastExport)
            {
                var range = new TimeStampRange(lastExport, lastExport.AddMinutes(MAX_DELETE_MINUTES_ON_MAX_SIZE_REACHED));

                // When the end would pass one minute before the data end, it is set to the full
                // data end, so that last minute is included here.
                if (range.End > availableRange.End.Subtract(TimeSpan.FromMilliseconds(EXPORT_RANGE_OFFSET_MS)))
                {
                    range.End = availableRange.End;
                }

                return range;
            }

            if (exportInfo.ExportStartTimestamp is { } startExportTimeStamp)
            {
                // This means it is probably a manual export when capturing is disabled, or an export has to run for the very first time
                var range = new TimeStampRange(startExportTimeStamp, startExportTimeStamp.AddMinutes(MAX_DELETE_MINUTES_ON_MAX_SIZE_REACHED));

                if (range.End > availableRange.End.Subtract(TimeSpan.FromMilliseconds(EXPORT_RANGE_OFFSET_MS)))
                {
                    range.End = availableRange.End;
                }

                return range;
            }

            // Should never happen
            var fallback = new TimeStampRange(availableRange.Start, availableRange.Start.AddMinutes(MAX_DELETE_MINUTES_ON_MAX_SIZE_REACHED));

            // Make sure we only export what is stored readily
            if (fallback.End > availableRange.End.Subtract(TimeSpan.FromMilliseconds(EXPORT_RANGE_OFFSET_MS)))
            {
                // This fallback instead stops one minute before the data end, leaving out data
                // that may still be arriving.
                fallback.End = availableRange.End.Subtract(TimeSpan.FromMilliseconds(EXPORT_RANGE_OFFSET_MS));
            }

            return fallback;
        }
    }
}
