/*
 * On entry this state raises ComponentsChanging and starts a background task that polls for up to
 * 60 seconds for a UiStructureAvailable event handed over by OnModelApiEvent. Once the event
 * arrives, the task tries to load components and initial values from its payload, and falls back
 * to requesting the UI structure over REST. Success posts ConfigurationReloaded and any failure
 * posts StateTransitionError. OnExitAsync cancels the current token, waits for the task and
 * reports ComponentsChanged or ComponentsChangingAborted. The received event and its flag are
 * shared between the event-handling thread and the background task.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common.Util;
using Communication.Common.Api.Requests;
using Communication.Common.Client;
using Communication.REST.Exceptions;
using Communication.REST.ModelApi.Protocol.Shared;
using Communication.REST.RestApi.Shared.Requests;
using Newtonsoft.Json.Linq;

namespace Communication.REST.State.States
{
    /// <summary>
    /// Dispose releases the token source and the task reference but does not wait for a running
    /// reload.
    /// </summary>
    internal class ConfigurationChangingState : AbstractState, IDisposable
    {
        /// <summary>
        /// With 250 ms polling, the 60 second limit allows about 60000 / 250 = 240 checks of the
        /// flag.
        /// </summary>
        private const int WAITING_FOR_UI_STRUCTURE_READY_TIMEOUT_SEC = 60;
        private const int WAITING_FOR_UI_STRUCTURE_READY_POLLING_MS = 250;

        /// <summary>
        /// Swapped once the event arrives, so OnExitAsync cancels whichever wait is current: first
        /// the event wait, then the REST reload.
        /// </summary>
        private CancellationTokenSource _TimeoutCancellationTokenSource;
        /// <summary>
        /// Guards the swap and the cancel of the token source between the background task and
        /// OnExitAsync.
        /// </summary>
        private readonly object _TokenSourceLock = new object();
        private Task _ReloadTask;
        /// <summary>
        /// Written by OnModelApiEvent on the event thread and read by the polling loop on a pool
        /// thread, hence volatile.
        /// </summary>
        private volatile bool _DidReceiveUiStructureAvailableEvent;
        /// <summary>
        /// Assigned just before the flag is set; the background task reads it only after seeing the
        /// flag.
        /// </summary>
        private ModelApiEvent _ReceivedUiStructureEvent;
        /// <summary>
        /// Read by OnExitAsync after awaiting the reload task; stays false if the wait timed out,
        /// was cancelled or failed.
        /// </summary>
        private bool _WasSuccessful;
        
        public ConfigurationChangingState(Context context) : base(context)
        {
        }

        public override State State => State.ConfigurationChanging;

        public override async Task OnEnterAsync()
        {
            await base.OnEnterAsync().ConfigureAwait(false);
            Context.RaiseOnConfigurationChanged(new ConfigurationChangedEventArgs(EventReason.ComponentsChanging));

            // The reload runs in the background so that entering the state does not block.
            // OnExitAsync waits for it to finish.
            // The timeout covers only the wait for the event. It is replaced below before the
            // reload starts.
            _TimeoutCancellationTokenSource = new CancellationTokenSource(
                TimeSpan.FromSeconds(WAITING_FOR_UI_STRUCTURE_READY_TIMEOUT_SEC));
            // Task.Run returns as soon as the work is queued, so OnEnterAsync finishes while the
            // wait is still running.
            _ReloadTask = Task.Run(async () =>
            {
                
                // False on timeout, on cancellation by OnExitAsync, or on any error inside the
                // wait loop.
                if (!await WaitForUiStructureAvailableEventAsync(_TimeoutCancellationTokenSource.Token).ConfigureAwait(false))
                {
                    Logger.Warn($"[{nameof(ConfigurationChangingState)}.{nameof(OnEnterAsync)}] Did not receive the UI structure available event in time.");
                    Context.PostEvent(Event.StateTransitionError);
                    return;
                }
                
                // Get new tokens
                lock (_TokenSourceLock)
                {
                    // The timed source is replaced by one without a timeout, so the REST reload is
                    // limited only by OnExitAsync cancelling it.
                    _TimeoutCancellationTokenSource.SafeDispose(nameof(OnEnterAsync));
                    _TimeoutCancellationTokenSource = new CancellationTokenSource();
                }

                // Using the event payload avoids a REST round trip; any missing data or failed
                // check returns false and the REST request is tried instead.
                _WasSuccessful = ReloadComponentsFromEvent(_ReceivedUiStructureEvent);
                if (!_WasSuccessful) _WasSuccessful = ReloadUiStructure(_TimeoutCancellationTokenSource.Token);
                
                if (!_WasSuccessful)
                {
                    Logger.Error($"[{nameof(ConfigurationChangingState)}.{nameof(OnEnterAsync)}] Failed to reload the components.");
                    Context.PostEvent(Event.StateTransitionError);
                    return;
                }
                
                Context.PostEvent(Event.ConfigurationReloaded);
            });
        }

        public override async Task OnExitAsync()
        {
            await base.OnExitAsync().ConfigureAwait(false);

            lock (_TokenSourceLock)
            {
                // Cancelling ends the event wait or the REST reload early; if the task already
                // finished, the stored result is unchanged.
                _TimeoutCancellationTokenSource?.Cancel();
            }

            var task = _ReloadTask;
            // Awaiting first ensures _WasSuccessful holds the task's final result before it is
            // reported.
            if (task != null) await task.ConfigureAwait(false);
            
            // EventReason.ComponentsChangingAborted is reported whenever the reload did not succeed,
            // including a timeout or a cancel.
            Context.RaiseOnConfigurationChanged(_WasSuccessful ? 
                new ConfigurationChangedEventArgs(EventReason.ComponentsChanged) : new ConfigurationChangedEventArgs(EventReason.ComponentsChangingAborted));
        }

        /// <summary>
        /// Only UiStructureAvailable is consumed and returns true; null and every other event code
        /// return false.
        /// </summary>
        public override bool OnModelApiEvent(ModelApiEvent modelApiEvent)
        {
            if (modelApiEvent == null) { return false; }

            if (modelApiEvent.EventCode == ModelApiEventCode.UiStructureAvailable)
            {
                _ReceivedUiStructureEvent = modelApiEvent;
                _DidReceiveUiStructureAvailableEvent = true;
                Logger.Debug($"[{nameof(ConfigurationChangingState)}.{nameof(OnModelApiEvent)}] UI structure available event received.");
                return true;
            }
            
            return false;
        }

        private Task<bool> WaitForUiStructureAvailableEventAsync(CancellationToken cancellationToken)
        {
            // An already cancelled token returns false without starting the loop.
            if (cancellationToken.IsCancellationRequested) return Task.FromResult(false);
            
            return Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        // The flag is checked before each delay, so an event that arrived before
                        // the wait started returns true at once, without a 250 ms pause.
                        if (_DidReceiveUiStructureAvailableEvent) { return true; }
                        
                        // Cancelling the token makes the delay throw OperationCanceledException,
                        // which the handler below turns into false.
                        await Task.Delay(WAITING_FOR_UI_STRUCTURE_READY_POLLING_MS, cancellationToken)
                            .ConfigureAwait(false);
                        
                        if (cancellationToken.IsCancellationRequested) { break; }
                    }
                    
                    // Reached only by the break; the flag is read once more in case the event
                    // arrived during the last delay.
                    return _DidReceiveUiStructureAvailableEvent;
                }
                catch (OperationCanceledException)
                {
                    Logger.Warn($"[{nameof(ConfigurationChangingState)}.{nameof(WaitForUiStructureAvailableEventAsync)}] Cancelled.");
                    return false;
                }
                catch (Exception e)
                {
                    Logger.Warn($"[{nameof(ConfigurationChangingState)}.{nameof(WaitForUiStructureAvailableEventAsync)}] An error occurred.", e);
                    return false;
                }
            });
        }
        
        private bool ReloadComponentsFromEvent(ModelApiEvent uiStructureAvailableEvent)
        {
            // Only the first payload entry is used; a null event, a null payload or an empty
            // payload returns false.
            var eventPayload = uiStructureAvailableEvent?.Payload?.FirstOrDefault();
            Logger.Debug($"[{nameof(ConfigurationChangingState)}.{nameof(ReloadComponentsFromEvent)}] Payload available: {eventPayload != null}");
            if (eventPayload == null)
            {
                return false;
            }

            try
            {
                var dtoConverter = Context.ModelApiImpl.DtoConverter;
                if (dtoConverter == null)
                {
                    Logger.Error($"[{nameof(ConfigurationChangingState)}.{nameof(ReloadComponentsFromEvent)}] DTO converter was null.");
                    return false;
                }

                var timestamp = uiStructureAvailableEvent.MessageTimestamp;
                
                // A timestamp in or before the year 1970 counts as unset, e.g. a default DateTime
                // of year 1 is rejected and the REST reload is used.
                if (timestamp.Year <= DateTime.UnixEpoch.Year)
                {
                    Logger.Error($"[{nameof(ConfigurationChangingState)}.{nameof(ReloadComponentsFromEvent)}] Invalid message timestamp: {timestamp}. Attempt to reload UI structure manually.");
                    return false;
                }

                JObject jsonPayload = eventPayload.ToJObject();
                // A TemplateParserException from validation or parsing is logged as fatal, but
                // like any other exception it only returns false, so the REST fallback still runs.
                dtoConverter.ValidateUiTemplateJson(jsonPayload);
                var uiStructure = dtoConverter.ParseUiStructureJson(jsonPayload, timestamp);
                if (uiStructure == null)
                {
                    Logger.Error($"[{nameof(ConfigurationChangingState)}.{nameof(ReloadComponentsFromEvent)}] Parsed UI structure was null.");
                    return false;
                }

                var hasComponents = uiStructure.Components != null && uiStructure.Components.Count != 0;
                var hasHwComponents = uiStructure.HardwareComponents != null && uiStructure.HardwareComponents.Count != 0;
                // At least one component list has to be non-empty; for example zero components
                // with two hardware components passes.
                if (!(hasComponents || hasHwComponents))
                {
                    Logger.Warn($"[{nameof(ConfigurationChangingState)}.{nameof(ReloadComponentsFromEvent)}] No (hardware) components received.");
                    return false;
                }
                
                var hasInitialValues = uiStructure.InitialValues != null && uiStructure.InitialValues.Count != 0;
                // Initial values are required on this path, while ReloadUiStructure does not check
                // their count.
                if (!hasInitialValues)
                {
                    Logger.Warn($"[{nameof(ConfigurationChangingState)}.{nameof(ReloadComponentsFromEvent)}] No initial values received.");
                    return false;
                }
                
                Logger.Debug($"[{nameof(ConfigurationChangingState)}.{nameof(ReloadComponentsFromEvent)}] " +
                             $"Received {uiStructure.InitialValues.Count} initial values.");
                
                // The data service cache is cleared before both caches are refilled;
                // ConnectedState.OnEnterAsync later replays the cached initial values as change
                // notifications.
                Context.DataService.ClearCache();
                Context.Cache.UpdateInitialValuesCache(uiStructure.InitialValues);
                Context.Cache.UpdateComponentsCache(uiStructure.Components, uiStructure.HardwareComponents);

                return true;
            }
            catch (TemplateParserException e)
            {
                Logger.Fatal($"[{nameof(ConfigurationChangingState)}.{nameof(ReloadComponentsFromEvent)}] Parsing the UI templated failed!", e);
                return false;
            }
            catch (Exception e)
            {
                Logger.Warn($"[{nameof(ConfigurationChangingState)}.{nameof(ReloadComponentsFromEvent)}] An error occurred.", e);
                return false;
            }
        }
        
        private bool ReloadUiStructure(CancellationToken cancellationToken)
        {
            Logger.Debug($"[{nameof(ConfigurationChangingState)}.{nameof(ReloadUiStructure)}]");
            // Returns false without sending a request if OnExitAsync has already cancelled.
            if (cancellationToken.IsCancellationRequested) return false;
            
            try
            {
                // The token goes into the request so a cancel can abort the call; the resulting
                // OperationCanceledException is caught below.
                var response = Context.RestApiImpl.ProcessRequest(new GetUiStructureRequest(cancellationToken));
                if (!response.WasSuccessful)
                {
                    Logger.Error($"[{nameof(ConfigurationChangingState)}.{nameof(ReloadUiStructure)}] " +
                                 $"Failed to reload UI structure. Response code: {response.StatusCode}");
                    return false;
                }

                var uiStructure = response.UiStructure;
                if (uiStructure == null)
                {
                    Logger.Error($"[{nameof(ConfigurationChangingState)}.{nameof(ReloadUiStructure)}] UI structure was null.");
                    return false;
                }
                
                // Same cache update as ReloadComponentsFromEvent, but without checks on the
                // component or initial-value counts.
                Context.DataService.ClearCache();
                Context.Cache.UpdateInitialValuesCache(uiStructure.InitialValues);
                Context.Cache.UpdateComponentsCache(uiStructure.Components, uiStructure.HardwareComponents);

                return true;
            }
            catch (OperationCanceledException)
            {
                Logger.Warn($"[{nameof(ConfigurationChangingState)}.{nameof(ReloadUiStructure)}] Cancelled.");
                return false;
            }
            catch (Exception e)
            {
                Logger.Warn($"[{nameof(ConfigurationChangingState)}.{nameof(ReloadUiStructure)}] An error occurred.", e);
                return false;
            }
        }

        public void Dispose()
        {
            _TimeoutCancellationTokenSource?.SafeDispose(nameof(Dispose));
            _ReloadTask = null;
        }
    }
}
