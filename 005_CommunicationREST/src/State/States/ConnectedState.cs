/*
 * While connected, this state keeps the session alive with a system date-time request sent from a
 * one-shot timer that re-arms itself. The interval is 5 seconds at first, after a failed request
 * and while the status is not plain Connected, and 60 seconds after a success while Connected.
 * Status codes reported through OnResponseStatus feed a connection quality helper whose health
 * selects Connected, ConnectedUnstable or, below 0.1, a RestApiRepeatedTimeouts event. Entering
 * also marks the status Connected, replays cached initial values and reports a pending
 * configuration change. OnExitAsync and Dispose stop the timer under the same lock the callback
 * uses.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Common.Util;
using Communication.Common.Api.Requests;
using Communication.Common.Client;
using Communication.REST.RestApi.Shared.Requests;

namespace Communication.REST.State.States
{
    internal class ConnectedState : AbstractState, IDisposable
    {
        /// <summary>
        /// The 60 second interval is used while healthy; the 5 second interval is used after entry,
        /// after a failed ping and while unstable.
        /// </summary>
        private const int SESSION_KEEP_ALIVE_PING_DEFAULT_MS = 60 * 1000;
        private const int SESSION_KEEP_ALIVE_PING_FAST_MS = 5 * 1000;

        /// <summary>
        /// Health below 0.1 posts RestApiRepeatedTimeouts. Health from 0.1 up to but not including
        /// 0.9 only reports ConnectedUnstable.
        /// </summary>
        private const double TRIGGER_BAD_CONN_QUALITY_THRESHOLD = 0.9;
        private const double TRIGGER_REPEATED_TIMEOUT_CONN_QUALITY_THRESHOLD = 0.1;

        /// <summary>
        /// Guards _DoKeepAlive and _KeepAliveTimer so a running callback cannot re-arm a timer that
        /// OnExitAsync or Dispose is stopping.
        /// </summary>
        private readonly object _KeepAliveLock = new object();
        
        private Timer _KeepAliveTimer;
        /// <summary>
        /// Compared with each newly chosen interval only to log a change.
        /// </summary>
        private TimeSpan _KeepAliveDueTime;
        
        /// <summary>
        /// Checked by the callback before the request and again before re-arming, because a
        /// callback can still run after the state was left.
        /// </summary>
        private volatile bool _DoKeepAlive;

        private readonly ConnectionQualityHelper _ConnectionQualityHelper;
        
        public ConnectedState(Context context) : base(context)
        {
            _ConnectionQualityHelper = new ConnectionQualityHelper(3);
        }

        public override State State => State.Connected;

        public override async Task OnEnterAsync()
        {
            await base.OnEnterAsync().ConfigureAwait(false);

            try
            {
                _KeepAliveDueTime = TimeSpan.FromMilliseconds(SESSION_KEEP_ALIVE_PING_FAST_MS);

                Logger.Debug($"[{nameof(ConnectedState)}.{nameof(OnEnterAsync)}] Changing keep-alive timer -> " +
                             $"{_KeepAliveDueTime.TotalSeconds} seconds.");
                lock (_KeepAliveLock)
                {
                    _DoKeepAlive = true;
                    // Created disarmed and then started with a single due time and no period; each
                    // callback schedules the next ping only after its own request returned.
                    _KeepAliveTimer = new Timer(OnSessionKeepAlive, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                    _KeepAliveTimer.Change(_KeepAliveDueTime, Timeout.InfiniteTimeSpan);
                }
        
                // Health starts at 1, so a fresh connection is reported as fully healthy.
                _ConnectionQualityHelper.Reset(health: 1);
                Context.UpdateConnectionStatus(ConnectionStatus.Connected, 1);

                // Emulate change events for the initial values.
                var initialValues = Context.Cache.GetInitialValuesCache();
                if (initialValues != null && initialValues.Count > 0)
                {
                    var dataService = Context.DataService;
                    if (dataService != null)
                    {
                        dataService.Notify(initialValues);
                        // Cleared after notifying so the same values are not replayed on a later
                        // entry; without a data service they stay cached.
                        Context.Cache.UpdateInitialValuesCache(null);
                    }
                }
            }
            finally
            {
                // Placed in finally so a set configuration-changed flag is still reported and
                // reset even if the setup above throws.
                if (Context.Cache.GetConfigurationChangedFlag())
                {
                    Context.RaiseOnConfigurationChanged(new ConfigurationChangedEventArgs(EventReason.ComponentsChanged));
                    Context.Cache.ResetConfigurationChangedFlag();
                }
            }
        }

        public override async Task OnExitAsync()
        {
            await base.OnExitAsync().ConfigureAwait(false);

            Logger.Debug($"[ConnectedState.OnExitAsync] Changing keep-alive timer -> disabled");
            lock (_KeepAliveLock)
            {
                _DoKeepAlive = false;
                _KeepAliveTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                _KeepAliveTimer?.SafeDispose(nameof(OnExitAsync));
                _KeepAliveTimer = null;
            }
        }

        public override void OnResponseStatus(ResponseState.StatusCode responseStatusCode)
        {
            // The thresholds below are evaluated only when the helper returns true.
            if (!_ConnectionQualityHelper.OnResponse(responseStatusCode)) { return; }

            // compute trigger events / propagate to cache
            var connectionHealth = _ConnectionQualityHelper.Health;
            // Checked from the lowest threshold upward, so a health of exactly 0.1 falls into the
            // unstable branch and exactly 0.9 into Connected.
            if (connectionHealth < TRIGGER_REPEATED_TIMEOUT_CONN_QUALITY_THRESHOLD)
            {
                Context.UpdateConnectionStatus(ConnectionStatus.ConnectedUnstable, connectionHealth);
                Context.PostEvent(Event.RestApiRepeatedTimeouts);
            }
            else if (connectionHealth < TRIGGER_BAD_CONN_QUALITY_THRESHOLD)
            {
                Context.UpdateConnectionStatus(ConnectionStatus.ConnectedUnstable, connectionHealth);
            }
            else
            {
                Context.UpdateConnectionStatus(ConnectionStatus.Connected, connectionHealth);
            }
        }

        private void OnSessionKeepAlive(object state)
        {
            lock (_KeepAliveLock)
            {
                // Only the flag check holds the lock; the request below runs outside it, so
                // OnExitAsync is not blocked by a request in flight.
                if (!_DoKeepAlive)
                {
                    Logger.Warn($"[{nameof(ConnectedState)}.{nameof(OnSessionKeepAlive)}] Keep-alive flag was false.");
                    return;
                }
            }

            var restApi = Context.RestApiImpl;
            Common.Api.Requests.System.GetSystemDateTimeResponse response;
            if (restApi == null)
            {
                Logger.Fatal($"[{nameof(ConnectedState)}.{nameof(OnSessionKeepAlive)}] Current REST API implementation was null.");
                // A missing REST API becomes an UnknownError response, so the failure branch below
                // schedules a fast retry.
                response = new Common.Api.Requests.System.GetSystemDateTimeResponse(ResponseState.StatusCode.UnknownError);
            }
            else
            {
                response = restApi.ProcessRequest(new Common.Api.Requests.System.GetSystemDateTimeRequest());
            }
                
            TimeSpan dueTime;
            if (response.StatusCode == ResponseState.StatusCode.Success)
            {
                // The long interval needs both a successful request and a status of exactly
                // Connected; e.g. a success while ConnectedUnstable keeps the 5 second interval.
                dueTime = Context.GetConnectionStatus().Item1 == ConnectionStatus.Connected ?
                    TimeSpan.FromMilliseconds(SESSION_KEEP_ALIVE_PING_DEFAULT_MS) :
                    TimeSpan.FromMilliseconds(SESSION_KEEP_ALIVE_PING_FAST_MS);
                
                // Interval changed.
                if (!_KeepAliveDueTime.Equals(dueTime))
                {
                    Logger.Debug($"[{nameof(ConnectedState)}.{nameof(OnSessionKeepAlive)}] " +
                                 $"Switching to interval of {dueTime.TotalSeconds} seconds.");
                }
            }
            else
            {
                dueTime = TimeSpan.FromMilliseconds(SESSION_KEEP_ALIVE_PING_FAST_MS);
                Logger.Warn($"[{nameof(ConnectedState)}.{nameof(OnSessionKeepAlive)}] " +
                            $"Keep alive request failed: {response.StatusCode} -> Switching to fast interval of {dueTime.TotalSeconds} seconds.");
            }

            _KeepAliveDueTime = dueTime;
            lock (_KeepAliveLock)
            {
                // Re-armed only while the state is active, so a timer stopped by OnExitAsync or
                // Dispose is not restarted by a late callback.
                if (_DoKeepAlive) _KeepAliveTimer?.Change(dueTime, Timeout.InfiniteTimeSpan);
            }
        }

        public void Dispose()
        {
            lock (_KeepAliveLock)
            {
                _DoKeepAlive = false;
                _KeepAliveTimer?.SafeDispose(nameof(Dispose));
                _KeepAliveTimer = null;
            }

            _KeepAliveDueTime = Timeout.InfiniteTimeSpan;
        }
    }
}
