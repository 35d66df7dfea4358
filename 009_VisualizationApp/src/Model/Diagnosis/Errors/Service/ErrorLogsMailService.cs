/*
 * Collects error log entries from boiler connections and mails them either at once or in hourly
 * batches, as the mailer settings decide. Start attaches a handler to each connection's
 * OnErrorLogReceived, creates a fresh queue and cancellation source, and launches a background
 * report loop. Each received entry is handled on its own task, which either sends it or queues it.
 * The loop wakes about once an hour; when the current time lies inside the configured notification
 * window, it drains the queue and sends everything it took in one mail. Stop detaches the
 * handlers, cancels the loop and discards queued entries, while data source events attach or
 * detach the handler for connections added or removed later.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common.Settings;
using Common.Util;
using Communication.Common.Client;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using MailKit.Security;
using CDE.MVVM.Navigation;
using Visualization.App.Model.Common.DataSources.Events;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Resources.Localization;
using Visualization.App.ViewModel.Dialog.Generic;

namespace Visualization.App.Model.Diagnosis.Errors.Service
{
    internal class ErrorLogsMailService : IErrorLogsMailService, IDataSourceAsyncEventListener, IDisposable
    {
        #region Constants

        /// <summary>
        /// -1 is the infinite timeout for TryAdd. The queue is created without a capacity limit, so
        /// adds never wait for space.
        /// </summary>
        private const int BLOCKING_COLLECTION_TIMEOUT_MS = -1;

        #endregion

        #region Private Members

        private readonly ILog _Logger = Logging.Logger.Default();
        /// <summary>
        /// Read for every entry and on every hourly tick, so settings applied by UpdateSettings
        /// take effect at the next check without a restart.
        /// </summary>
        private IMailerSettings _MailerSettings;
        private ErrorLogsMailer _Mailer;
        /// <summary>
        /// Replaced on each Start and completed and disposed on Stop. Entries still waiting here
        /// are dropped by Stop.
        /// </summary>
        private BlockingCollection<ErrorEntry> _Messages;
        /// <summary>
        /// Shared by the report loop, the queue adds and mail sending. Stop cancels it and sets it
        /// to null.
        /// </summary>
        private CancellationTokenSource _NotificationCancellationTokenSource;
        /// <summary>
        /// Set by Start and cleared by Stop before their early returns. The loop reads it to decide
        /// whether a crash should restart it.
        /// </summary>
        private bool _ShouldBeRunning;

        #endregion

        #region Constructor

        /// <summary>
        /// Missing settings make UpdateSettings throw ArgumentNullException. Subscribing to data
        /// source events here lets connections added later receive the handler, even before Start
        /// runs.
        /// </summary>
        public ErrorLogsMailService(IMailerSettings mailSettings, ICultureSettings cultureSettings)
        {
            UpdateSettings(mailSettings, cultureSettings);

            SimpleIoc.Default.GetInstance<IDataSourceManager>().SubscribeToEvents(this);
        }

        #endregion

        #region Public Properties

        public bool IsRunning { get; private set; }

        #endregion

        #region Public Methods

        public void UpdateSettings(IMailerSettings settings, ICultureSettings cultureSettings)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings), "You have to provide valid mailer settings to apply to the notification service.");

            if (cultureSettings == null)
                throw new ArgumentNullException(nameof(cultureSettings), "You have to provide valid culture settings to apply to the notification service.");

            _Logger.Debug($"[{nameof(ErrorLogsMailService)}] Updating settings for notification service.");
            _MailerSettings = settings;
            // A new mailer is built on every call, so culture changes reach the mail text.
            _Mailer = new ErrorLogsMailer(settings, cultureSettings, Visualization.App.Resources.Localization.Resources.ResourceManager);
        }
        
        /// <summary>
        /// Returns true when the service is already running or the launch succeeds, and false when
        /// setup throws. The loop is only launched, not awaited, so true does not mean a mail can
        /// be sent yet.
        /// </summary>
        public bool Start()
        {
            _ShouldBeRunning = true;
            if (IsRunning)
            {
                Logging.Logger
                       .Default()
                       .Debug($"[{nameof(ErrorLogsMailService)}] Notification service is already running.");
                return true;
            }

            _Logger.Debug($"[{nameof(ErrorLogsMailService)}] Starting notification service.");
            var boilerConnectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            try
            {
                foreach (var connection in boilerConnectionsManager.AvailableConnections.Values)
                {
                    // Detaching first leaves exactly one subscription of this handler, even when
                    // Start runs again.
                    connection.OnErrorLogReceived -= Connection_OnErrorLogReceived;
                    connection.OnErrorLogReceived += Connection_OnErrorLogReceived;
                }

                _Messages = new BlockingCollection<ErrorEntry>();

                // Any previous source is disposed here without being cancelled.
                _NotificationCancellationTokenSource?.SafeDispose();
                _NotificationCancellationTokenSource = new CancellationTokenSource();

                // Captured once. The loop checks only this token, so a source created by a later
                // Start cannot revive a loop that Stop has cancelled.
                var cancellationToken = _NotificationCancellationTokenSource.Token;
                Task.Run(async () =>
                {
                    bool doRestartLoop = false;
                    // Runs the report loop again after a crash, until the service is stopped or
                    // this token is cancelled.
                    do
                    {
                        try
                        {
                            await MessageReportLoopAsync(cancellationToken);
                        }
                        catch(Exception ex)
                        {
                            // A crash restarts the loop only while the service should still run. A
                            // cancellation caused by Stop ends the loop and is not logged, also when
                            // Start has already begun the next loop with its own token.
                            doRestartLoop = _ShouldBeRunning && cancellationToken.IsCancellationRequested == false;
                            if (doRestartLoop || ex is OperationCanceledException == false)
                            {
                                _Logger.Error($"[{nameof(ErrorLogsMailService)}] Message report loop crashed. Restart loop: {doRestartLoop}", ex);
                            }
                        }
                    } while (doRestartLoop && cancellationToken.IsCancellationRequested == false);
                }, cancellationToken).ConfigureAwait(false);
                // Set only after the loop has been queued. Entries that arrive before this point
                // are rejected by Connection_OnErrorLogReceived.
                IsRunning = true;
            }
            catch (OperationCanceledException)
            {
                // Thought canceled.
            }
            catch (Exception exc)
            {
                _Logger.Error($"[{nameof(ErrorLogsMailService)}] Error occurred on consuming error entries", exc);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true when the service is already stopped or the stop succeeds. On false,
        /// IsRunning stays true so the manager can retry.
        /// </summary>
        public bool Stop()
        {
            _ShouldBeRunning = false;
            if (IsRunning == false)
            {
                _Logger.Debug($"[{nameof(ErrorLogsMailService)}] Notification service is already stopped.");
                return true;
            }

            _Logger.Debug($"[{nameof(ErrorLogsMailService)}] Stopping notification service.");
            var boilerConnectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            try
            {
                foreach (var connection in boilerConnectionsManager.AvailableConnections.Values)
                {
                    // Handlers are detached before the teardown so that no new entries are added
                    // while the queue is completed and disposed.
                    connection.OnErrorLogReceived -= Connection_OnErrorLogReceived;
                }

                if (_NotificationCancellationTokenSource != null)
                {
                    if (_NotificationCancellationTokenSource.IsCancellationRequested == false)
                    {
                        _NotificationCancellationTokenSource.Cancel();
                    }

                    _NotificationCancellationTokenSource.SafeDispose();
                    _NotificationCancellationTokenSource = null;
                }

                if (_Messages != null)
                {
                    // By setting 'CompleteAdding' the Take() member of the blocking collection _Messages will throw an Exception.
                    _Messages.CompleteAdding();
                    // Drains the remaining entries so they are discarded, not sent.
                    while (_Messages.TryTake(out _)) { }
                    _Messages.Dispose();
                }

                IsRunning = false;
            }
            catch (Exception exc)
            {
                _Logger.Error($"[{nameof(ErrorLogsMailService)}] Error occurred on stopping notification service", exc);
                return false;
            }
            return true;
        }

        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Detaches from data source events first, then stops the service only if it is still
        /// running.
        /// </summary>
        public void Dispose()
        {
            SimpleIoc.Default.GetInstance<IDataSourceManager>().UnsubscribeFromEvents(this);
            if (IsRunning) Stop();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Each pass waits, checks the window, drains the queue and sends. A cancellation during
        /// the delay throws OperationCanceledException, which ends the restart loop in Start
        /// without logging.
        /// </summary>
        private async Task MessageReportLoopAsync(CancellationToken cancellationToken)
        {
            while (cancellationToken.IsCancellationRequested == false)
            {
                // Recomputed on every pass, so the wake-up time follows the clock rather than
                // drifting by the time spent sending.
                var delayToNextFullHour = GetIntervalToNextFullHour();
                await Task.Delay(delayToNextFullHour, cancellationToken).ConfigureAwait(false);

                // Outside the window, queued entries stay in the queue until a later tick falls
                // inside it.
                if (cancellationToken.IsCancellationRequested == false && InNotificationTimespan())
                {
                    var entriesList = new List<ErrorEntry>();
                    
                    // TryTake below uses a zero timeout and never waits. The first empty poll
                    // breaks out, so each tick sends only entries that were already queued when
                    // the drain began.
                    while (_Messages.IsCompleted == false || cancellationToken.IsCancellationRequested == false)
                    {
                        try
                        {
                            // Given the token, TryTake throws OperationCanceledException once Stop
                            // cancels; that exception leaves this method. A disposed queue throws
                            // ObjectDisposedException, which the InvalidOperationException handler
                            // catches.
                            var canTakeMessage = _Messages.TryTake(out var polled, 0, cancellationToken);
                            if (canTakeMessage)
                            {
                                if (polled != null)
                                {
                                    _Logger.Debug($"[{nameof(ErrorLogsMailService)}] Add message to content list to be sent: {polled?.ToString()}");
                                    entriesList.Add(polled);
                                }
                                else
                                {
                                    _Logger.Error($"[{nameof(ErrorLogsMailService)}] Got invalid entry from queue!");
                                }
                            }
                            else
                            {
                                _Logger.Debug($"[{nameof(ErrorLogsMailService)}] No messages available in queue.");
                                // No more new messages; exit loop and send already fetched errors from queue.
                                break;
                            }
                        }
                        catch(InvalidOperationException)
                        {
                            // The blocking collection was completed or disposed in the meantime;
                            // the loop condition is evaluated again.
                            continue;
                        }
                    }

                    // Sends the whole batch in one mail, and sends nothing when the batch is
                    // empty.
                    if (entriesList.Count > 0)
                    {
                        await SendNotificationsAsync(entriesList).ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>
        /// Subtracts the current minute and second from 60 each. At 10:15:30 it returns 45 minutes
        /// and 30 seconds.
        /// </summary>
        private static TimeSpan GetIntervalToNextFullHour()
        {
            var currentTime = DateTime.Now;
            return new TimeSpan(0, 60 - currentTime.Minute, 60 - currentTime.Second);
        }

        /// <summary>
        /// Returns true when the current local time lies between SmtpNotificationTimeframeBegin and
        /// SmtpNotificationTimeframeEnd. A begin under one minute, combined with an end under one
        /// minute or at least 1439 minutes (23:59), means the whole day.
        /// </summary>
        private bool InNotificationTimespan()
        {
            _Logger.Debug($"[{nameof(ErrorLogsMailService)}] Check notification timespan: {_MailerSettings.SmtpNotificationTimeframeBegin} and {_MailerSettings.SmtpNotificationTimeframeEnd}");
            var beginTime = _MailerSettings.SmtpNotificationTimeframeBegin;
            var endTime = _MailerSettings.SmtpNotificationTimeframeEnd;
            if (beginTime.TotalMinutes < 1)
            {
                if (endTime.TotalMinutes < 1 ||
                    endTime.TotalMinutes >= 1439)
                {
                    // Begin and end used without time parameters is used.
                    // End is default or is latest given time.
                    // Latest given time is 23:59 which the timespan class converts to 23:59:xy.
                    return true;
                }
            }

            // To simplify the following comparisons the current time of day is converted
            // into a time span therefore comparisons could be done between timespan
            // values.
            var currentTime = DateTime.Now;
            // The date is left out, so only the time of day is compared. For an overnight window
            // from 22:00 to 06:00, the times 23:00 and 05:00 count as inside and 12:00 as outside.
            var currentTimeOfDay = new TimeSpan(0,
                                                currentTime.Hour,
                                                currentTime.Minute,
                                                currentTime.Second,
                                                currentTime.Millisecond);
            // A window within one day includes both bounds. With 08:00 to 17:00, the times
            // 08:00:00 and 17:00:00 are both inside.
            if (beginTime <= endTime)
            {
                // The time span is not overlapping the date boundaries.
                return beginTime <= currentTimeOfDay && endTime >= currentTimeOfDay;
            }
            else
            {
                // The time span is overlapping the date boundaries (e.g.: 22:00 PM to 6 AM)

                // If we are on the right side of the limit, then we're not in timeframe
                // If we are not on the right side of the limit, then we are in timeframe
                return ((beginTime >= currentTimeOfDay) && (endTime <= currentTimeOfDay)) == false;
            }
        }

        /// <summary>
        /// Outside the window every entry is queued, whatever the mode. Inside it, Immediately
        /// mails each entry alone, HourlyImmediateAlarms mails only Alert entries at once and
        /// queues the rest, and Hourly or any other mode queues the entry. Queued entries go out at
        /// the next hourly tick that falls inside the window.
        /// </summary>
        private async Task HandleErrorEntryAsync(ErrorEntry entry)
        {
            _Logger.Debug($"[{nameof(ErrorLogsMailService)}] Handle incoming message: {entry?.ToString()}");
            if (InNotificationTimespan() == false)
            {
                _Logger.Debug($"[{nameof(ErrorLogsMailService)}] Currently out of notification timespan. Adding message to queue: {entry?.ToString()}");
                _Messages.TryAdd(entry, BLOCKING_COLLECTION_TIMEOUT_MS, _NotificationCancellationTokenSource.Token);
                return;
            }

            switch (_MailerSettings.SmtpNotificationMode)
            {
                case IMailerSettings.NotificationMode.Immediately:
                    // Do not use buffer. Send mail directly.
                    _Logger.Debug($"[{nameof(ErrorLogsMailService)}] Sending message immediately: {entry?.ToString()}");
                    await SendNotificationAsync(entry).ConfigureAwait(false);
                    break;

                case IMailerSettings.NotificationMode.HourlyImmediateAlarms:
                    if (entry.Type == ErrorEntryType.Alert)
                    {
                        // Only Alert messages are immediatly sent. Others are cached.
                        _Logger.Debug($"[{nameof(ErrorLogsMailService)}] Sending message immediately because of an error: {entry?.ToString()}");
                        await SendNotificationAsync(entry).ConfigureAwait(false);
                    }
                    else
                    {
                        _Logger.Debug($"[{nameof(ErrorLogsMailService)}] Adding message to queue: {entry?.ToString()}");
                        _Messages.TryAdd(entry,
                                         BLOCKING_COLLECTION_TIMEOUT_MS,
                                         _NotificationCancellationTokenSource.Token);
                    }
                    break;

                case IMailerSettings.NotificationMode.Hourly:
                default:
                    // Use priority buffer.

                    _Logger.Debug($"[{nameof(ErrorLogsMailService)}] Adding message to queue: {entry?.ToString()}");
                    _Messages.TryAdd(entry,
                                     BLOCKING_COLLECTION_TIMEOUT_MS,
                                     _NotificationCancellationTokenSource.Token);
                    break;
            }
        }

        /// <summary>
        /// A null entry is logged and skipped. Any other entry is wrapped in a one-item list, so
        /// single and batched sends share SendNotificationsAsync.
        /// </summary>
        private Task SendNotificationAsync(ErrorEntry entry)
        {
            if (entry == null)
            {
                _Logger.Warn($"[{nameof(ErrorLogsMailService)}] Sending message: Parameter was null");
                return Task.CompletedTask;
            }
            _Logger.Debug($"[{nameof(ErrorLogsMailService)}] Sending message: {entry?.ToString()}");
            var entriesList = new List<ErrorEntry> { entry };
            return SendNotificationsAsync(entriesList);
        }

        /// <summary>
        /// Failures, including a cancellation by Stop during sending, are logged and shown in a
        /// dialog instead of being thrown. The report loop therefore keeps running after a failed
        /// mail.
        /// </summary>
        private async Task SendNotificationsAsync(IList<ErrorEntry> entries)
        {
            if (entries.Count == 0) return;

            _Logger.Debug($"[{nameof(ErrorLogsMailService)}] Sending messages:\n\t{string.Join("\n\t", entries)}");
            try
            {
                await _Mailer.SendErrorDetectionMailAsync(entries, _NotificationCancellationTokenSource.Token).ConfigureAwait(false);
            }
            catch(Exception e)
            {
                _Logger.Error("[ErrorLogsMailService] Error while sending notification.", e);
                await ShowErrorDialogAsync(e).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// An authentication failure from MailKit gets its own message and any other error gets the
        /// default message. The exception text goes into the dialog details. Without a dialog
        /// controller the error is only logged.
        /// </summary>
        private static async Task ShowErrorDialogAsync(Exception e)
        {
            IDialogController dialogController = SimpleIoc.Default.GetInstance<IDialogController>();
            if(dialogController == null)
            {
                Logging.Logger.Default().Error("[ErrorLogsMailService] Dialog controller was null.");
                return;
            }

            string title = ViewLocalizationManager.Instance.DIAG_ERROR_MAIL_TITLE;
            string message = e is AuthenticationException ?
                    ViewLocalizationManager.Instance.DIAG_ERROR_MAIL_MESSAGE_AUTH
                    : ViewLocalizationManager.Instance.DIAG_ERROR_MAIL_MESSAGE_DEFAULT;

            GenericDialogViewModel dialogViewModel = GenericDialogViewModelBuilder.FromError(title, message)
                                                                                  .SetException(e)
                                                                                  .SetAllowMinimize(true)
                                                                                  .SetDoDarkenBackground(false)
                                                                                  .SetDetails(e.Message)
                                                                                  .Build();

            await dialogController.ShowDialogAsync(dialogViewModel).ConfigureAwait(false);
        }

        #region Connection Events

        /// <summary>
        /// Only filters the entry and hands it to a separate task, so the event raiser does not
        /// wait for mail sending. Entries are dropped when the mailer is deactivated in settings or
        /// when the service is not running.
        /// </summary>
        private void Connection_OnErrorLogReceived(object sender, NewErrorLogEventArgs e)
        {
            _Logger.Debug($"[{nameof(ErrorLogsMailService)}] Error log received.");

            if (false == _MailerSettings.IsActivated)
            {
                _Logger.Debug($"[{nameof(ErrorLogsMailService)}] Service is currently deactivated. The error log is ignored.");
                return;
            }
            if (false == IsRunning)
            {
                _Logger.Fatal($"[{nameof(ErrorLogsMailService)}] Service is currently activated, but not running. The error log could not be handled.");
                return;
            }

            Task.Run(async () =>
            {
                try
                {
                    // Builds the entry from the event's log entry and cache key. Exceptions are
                    // logged here because nothing awaits this task.
                    await HandleErrorEntryAsync(new ErrorEntry(e.Entry, e.CacheKey)).ConfigureAwait(false);
                }
                catch(Exception exc)
                {
                    _Logger.Error($"[{nameof(ErrorLogsMailService)}.{nameof(Connection_OnErrorLogReceived)}] An exception occurred.", exc);
                }
            });
        }

        #endregion

        #region IDataSourceAsyncEventListener Implementation

        /// <summary>
        /// Only connection sources matter; other sources report success at once. Returns false when
        /// the connection manager has no connection for the id. The handler is attached even while
        /// the service is stopped, and it then rejects entries because IsRunning is false.
        /// </summary>
        public Task<bool> OnDataSourceAddedAsync(DataSourceAddedEventArgs eventArgs)
        {
            if (false == eventArgs.IsConnection) return Task.FromResult(true);

            _Logger.Debug($"[{nameof(ErrorLogsMailService)}] New connection detected. Attach to new error log entry event.");
            var connManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            var dsId        = eventArgs.SourceInfo.SourceId;
            var connection  = connManager.GetConnection(dsId);
            if (connection == null)
            {
                _Logger.Error($"[{nameof(ErrorLogsMailService)}] No connection found for given connection Id: {dsId}");
                return Task.FromResult(false);
            }
            connection.OnErrorLogReceived -= Connection_OnErrorLogReceived;
            connection.OnErrorLogReceived += Connection_OnErrorLogReceived;
            return Task.FromResult(true);
        }

        /// <summary>
        /// Nothing needs to happen before removal, so the method always reports true.
        /// </summary>
        public Task OnDataSourceRemoveRequestAsync(DataSourceRemoveRequestedEventArgs eventArgs)
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Detaches the handler from the connection being removed. Returns false when the
        /// connection manager does not know the id.
        /// </summary>
        public Task OnDataSourceRemoveAsync(DataSourceRemoveEventArgs eventArgs)
        {
            if (false == eventArgs.IsConnection) return Task.FromResult(true);

            _Logger.Debug($"[{nameof(ErrorLogsMailService)}] Connection will be removed. Detach from new error log entry event.");
            var connManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            var dsId        = eventArgs.SourceInfo.SourceId;
            var connection  = connManager.GetConnection(dsId);
            if (connection == null)
            {
                _Logger.Error($"[{nameof(ErrorLogsMailService)}] No connection found for given connection Id: {dsId}");
                return Task.FromResult(false);
            }
            connection.OnErrorLogReceived -= Connection_OnErrorLogReceived;
            return Task.FromResult(true);
        }

        #endregion

        #endregion
    }
}
