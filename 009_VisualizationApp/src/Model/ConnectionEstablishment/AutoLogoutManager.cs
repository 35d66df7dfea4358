/*
 * Logs a connection out automatically once it has held Service permission or higher for a fixed
 * time, then shows the user a warning dialog. Each connection ID gets one single-shot timer in a
 * lock-guarded dictionary. A timer is started when the connection appears as a data source or when
 * its user changes to a high enough permission, and it is torn down when the permission drops, the
 * source is removed or the manager is disabled. Enable must run first: it subscribes to data
 * source and user-change events and arms timers for connections that are already live. When a
 * timer fires, the logout runs on a background task, and a failed logout is retried after a short
 * delay while the manager is still enabled and not disposed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Common.Timer;
using Common.Util;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Login;
using Communication.Connection;
using Communication.Manager;
using Visualization.App.Model.Common.DataSources.Events;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Licensing;
using Visualization.App.Model.Common.Localization;
using Visualization.App.ViewModel.Dialog.Generic;
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using GalaSoft.MvvmLight.Ioc;

namespace Visualization.App.Model.ConnectionEstablishment
{
    internal class AutoLogoutManager : IDataSourceAsyncEventListener, IDisposable
    {
        /// <summary>
        /// Three hours, counted from when the timer was last started; nothing in this class
        /// restarts it on ordinary user activity.
        /// </summary>
        private const int AUTO_LOGOUT_MINUTES = 180;
        /// <summary>
        /// After a failed logout, the attempt repeats every 2 minutes until it succeeds or the
        /// manager is disabled or disposed.
        /// </summary>
        private const int RESCHEDULE_ON_ERROR_MINUTES = 2;
        /// <summary>
        /// Permissions at or above this level count as logged in and keep a timer; lower ones count
        /// as logged out.
        /// </summary>
        private const Permission LOGOUT_PERMISSION_MIN = Permission.Service;

        /// <summary>
        /// One timer per connection ID, touched from timer callbacks and background tasks, so every
        /// access goes through _LogoutTimersLock.
        /// </summary>
        private readonly Dictionary<string, TimerWithArgument> _LogoutTimers = new();
        private readonly object _LogoutTimersLock = new();
        private readonly log4net.ILog _Logger = Logging.Logger.Default();

        private bool _IsDisposed;

        public bool IsEnabled { get; private set; }

        /// <summary>
        /// Data source events are subscribed first so that connections added later are armed by
        /// OnDataSourceAddedAsync; connections already live are armed here.
        /// </summary>
        public void Enable()
        {
            _Logger.Info("Enabling auto logout timers.");

            IsEnabled = true;

            var dataSourceManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();
            dataSourceManager.SubscribeToEvents(this);
            foreach (var liveDataSourceInfo in dataSourceManager.GetLiveDataSourceInfos())
            {
                SetupAutoLogoutTimer(liveDataSourceInfo.SourceId);
            }

            var boilerConnectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            foreach (var conn in boilerConnectionsManager.AvailableConnections.Values)
            {
                // Removing before adding keeps one subscription per connection even if Enable runs
                // twice.
                conn.OnUserChanged -= ConnectionOnUserChanged;
                conn.OnUserChanged += ConnectionOnUserChanged;
            }
        }

        /// <summary>
        /// Tears down timers and user-change handlers but keeps the data source subscription;
        /// OnDataSourceAddedAsync then skips its work while IsEnabled is false, and only Dispose
        /// unsubscribes.
        /// </summary>
        public void Disable()
        {
            _Logger.Info("Disabling auto logout timers.");

            IsEnabled = false;

            lock (_LogoutTimersLock)
            {
                foreach (var (_, timer) in _LogoutTimers)
                {
                    timer.Stop();
                    timer.Elapsed -= OnAutoLogoutTimerElapsed;
                    timer.SafeDispose();
                }

                _LogoutTimers.Clear();
            }

            var boilerConnectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            foreach (var conn in boilerConnectionsManager.AvailableConnections.Values)
            {
                conn.OnUserChanged -= ConnectionOnUserChanged;
            }
        }

        /// <summary>
        /// Restarts the full countdown for connId and disposes any timer it replaces; for example,
        /// a user change 170 minutes in moves the logout to 180 minutes after that change.
        /// </summary>
        private void SetupAutoLogoutTimer(string connId, int minutes = AUTO_LOGOUT_MINUTES)
        {
            // A null key would throw in the dictionary indexer below.
            if (string.IsNullOrWhiteSpace(connId))
            {
                _Logger.Fatal("Tried to schedule auto-logout without an valid connection ID.");
                return;
            }

            _Logger.Debug("Adding auto-logout timer for " + connId);

            // The ID is the timer's argument; OnAutoLogoutTimerElapsed expects it back as e.
            var timer = new TimerWithArgument(connId);
            // An infinite period is the System.Threading value for no repetition, so the timer
            // should fire once after the delay.
            timer.StartOrUpdate(TimeSpan.FromMinutes(minutes), System.Threading.Timeout.InfiniteTimeSpan);
            timer.Elapsed += OnAutoLogoutTimerElapsed;

            lock (_LogoutTimersLock)
            {
                if (_LogoutTimers.TryGetValue(connId, out var existingTimer))
                {
                    existingTimer.Stop();
                    existingTimer.Elapsed -= OnAutoLogoutTimerElapsed;
                    existingTimer.SafeDispose();
                }

                _LogoutTimers[connId] = timer;
            }
        }

        /// <summary>
        /// At or above the minimum permission the countdown restarts from the full three hours;
        /// below it the timer is removed.
        /// </summary>
        private void ConnectionOnUserChanged(string connectionId)
        {
            if (string.IsNullOrWhiteSpace(connectionId))
            {
                _Logger.Error("[ConnectionOnUserChanged] Connection ID was null or empty.");
                return;
            }

            var boilerConnectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            var connection = boilerConnectionsManager.GetConnection(connectionId);
            if (connection == null)
            {
                _Logger.Warn("[ConnectionOnUserChanged] Connection was not available anymore.");
                return;
            }
            if (connection.StatusInfo.CurrentPermission >= LOGOUT_PERMISSION_MIN)
            {
                SetupAutoLogoutTimer(connectionId);
                return;
            }

            // Logout was successful, so teardown the timer
            lock (_LogoutTimersLock)
            {
                if (_LogoutTimers.TryGetValue(connectionId, out var logoutTimer))
                {
                    logoutTimer.Stop();
                    logoutTimer.Elapsed -= OnAutoLogoutTimerElapsed;
                    logoutTimer.SafeDispose();

                    _ = _LogoutTimers.Remove(connectionId, out _);
                }
            }
        }

        private void OnAutoLogoutTimerElapsed(object sender, object e)
        {
            _Logger.Info("[OnAutoLogoutTimerElapsed] " + e);

            if (e is not string connectionId)
            {
                _Logger.Fatal("Auto logout timer elapsed with an invalid argument.");
                return;
            }

            // A callback can still arrive after Disable or Dispose has begun; these flags make it
            // do nothing.
            if (!IsEnabled || _IsDisposed)
            {
                return;
            }

            var boilerConnectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            var connection = boilerConnectionsManager.GetConnection(connectionId);
            if (connection == null)
            {
                _Logger.Warn("Auto logout timer elapsed, but the connection was not available anymore.");
                return;
            }

            // The fired timer is disposed before logging out; a retry gets a new timer from
            // SetupAutoLogoutTimer.
            lock (_LogoutTimersLock)
            {
                if (_LogoutTimers.TryGetValue(connectionId, out var logoutTimer))
                {
                    logoutTimer.Stop();
                    logoutTimer.Elapsed -= OnAutoLogoutTimerElapsed;
                    logoutTimer.SafeDispose();
                }
            }

            if (connection.StatusInfo.CurrentPermission < LOGOUT_PERMISSION_MIN)
            {
                return;
            }

            // The logout runs as an unawaited background task so the timer callback returns at
            // once.
            _ = Task.Run(async () =>
            {
                var res = await connection.LogoutAsync(new LogoutRequest()).ConfigureAwait(false);
                if (res.WasSuccessful)
                {
                    // On success the connection's unlocked features are dropped and a warning
                    // dialog informs the user.
                    var unlockedFeaturesHandler = SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>();
                    unlockedFeaturesHandler.RemoveUnlockedFeatures(connectionId);

                    var title = ViewLocalizationManager.Instance.DIAG_AUTO_LOGOUT_TITLE;
                    var msg = ViewLocalizationManager.Instance.DIAG_AUTO_LOGOUT_MSG;
                    var infoMessage = GenericDialogViewModel.FromWarning(title, msg).Build();

                    var dialogController = SimpleIoc.Default.GetInstance<IDialogController>();
                    _ = await dialogController.ShowDialogAsync(infoMessage).ConfigureAwait(false);
                }
                else
                {
                    _Logger.Warn("Auto logout failed. Rescheduling timer.");
                    lock (_LogoutTimersLock)
                    {
                        // Re-checked because Disable or Dispose may have run during the logout;
                        // SetupAutoLogoutTimer takes this lock again, which a C# lock allows on
                        // the same thread.
                        if (IsEnabled && !_IsDisposed)
                        {
                            SetupAutoLogoutTimer(connectionId, RESCHEDULE_ON_ERROR_MINUTES);
                        }
                    }
                }
            }).FireAndForgetSafeAsync();
        }

        #region IDataSourceAsyncEventListener

        /// <summary>
        /// Every path returns true. The timer is armed before the connection is looked up, so if
        /// the connection is missing the timer still fires later, and its callback logs a warning
        /// and stops.
        /// </summary>
        public Task<bool> OnDataSourceAddedAsync(DataSourceAddedEventArgs eventArgs)
        {
            if (!eventArgs.IsConnection)
            {
                return Task.FromResult(true);
            }

            if (IsEnabled)
            {
                var connId = eventArgs.SourceInfo.SourceId;

                SetupAutoLogoutTimer(connId);

                var boilerConnectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
                var connection = boilerConnectionsManager.GetConnection(connId);
                if (connection == null)
                {
                    _Logger.Error("Tried to subscribe for user changes in auto-logout setup, but connection was not available.");
                    return Task.FromResult(true);
                }

                connection.OnUserChanged -= ConnectionOnUserChanged;
                connection.OnUserChanged += ConnectionOnUserChanged;
            }

            return Task.FromResult(true);
        }

        public Task OnDataSourceRemoveRequestAsync(DataSourceRemoveRequestedEventArgs eventArgs)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// An ID with no timer returns before the handler step; otherwise the timer is stopped
        /// outside the lock and the user-change handler is detached.
        /// </summary>
        public Task OnDataSourceRemoveAsync(DataSourceRemoveEventArgs eventArgs)
        {
            if (!eventArgs.IsConnection)
            {
                return Task.FromResult(true);
            }

            var connId = eventArgs.SourceInfo.SourceId;
            if (string.IsNullOrWhiteSpace(connId))
            {
                _Logger.Fatal("Tried to remove auto-logout timer without an valid connection ID.");
                return Task.FromResult(true);
            }

            TimerWithArgument timer;
            lock (_LogoutTimersLock)
            {
                if (!_LogoutTimers.TryGetValue(connId, out timer))
                {
                    return Task.FromResult(true);
                }
            }

            if (timer != null)
            {
                timer.Stop();
                timer.Elapsed -= OnAutoLogoutTimerElapsed;
                timer.SafeDispose();
            }

            var boilerConnectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            var connection = boilerConnectionsManager.GetConnection(connId);
            if (connection == null)
            {
                _Logger.Error("Tried to unsubscribe for user changes in auto-logout teardown, but connection was not available.");
                return Task.FromResult(true);
            }

            connection.OnUserChanged -= ConnectionOnUserChanged;

            return Task.FromResult(true);
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// A second call returns at once. The flags are set before teardown so that a firing timer
        /// or a pending retry bails out, then Disable releases the timers and handlers.
        /// </summary>
        public void Dispose()
        {
            if (_IsDisposed)
            {
                return;
            }
            _IsDisposed = true;

            IsEnabled = false;

            SimpleIoc.Default.GetInstance<IDataSourceManager>().UnsubscribeFromEvents(this);

            Disable();
        }

        #endregion
    }
}
