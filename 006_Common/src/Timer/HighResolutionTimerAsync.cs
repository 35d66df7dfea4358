/*
 * Asynchronous form of the shared timer. Instead of an event it keeps a list of callbacks that
 * each return a task, and every tick the base loop blocks on the IAsyncResult that OnElapsed gives
 * back. The next tick is only timed after that result completes, so callback work never overlaps
 * the following tick. One lock guards both subscription changes and the dispatch of a tick.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Common.Timer
{
    /// <summary>
    /// Async implementation of the HighResolutionTimer
    /// It is basically the same as the Sync implementation but instead gets callback subscriptions
    /// instead of events.
    ///
    /// The reason we don't support events too here is because we'd have to use the eventhandler pattern which looks like we're Fire&amp;Forgetting the calls.
    /// </summary>
    public class HighResolutionTimerAsync : HighResolutionTimerBase
    {
        public HighResolutionTimerAsync(float interval, Mode mode = Mode.Balanced, string? threadName = null)
            : base(interval, mode, threadName)
        {
            _Callbacks = new List<Func<object?, HighResolutionTimerElapsedEventArgs, Task<IAsyncResult>>>(1);
        }

        protected override IAsyncResult OnElapsed(object? sender, HighResolutionTimerElapsedEventArgs eventArgs)
        {
            // The lock covers only starting the callbacks and gathering their tasks, not waiting
            // for them. With no callbacks, WhenAll over an empty sequence returns a task that is
            // already complete.
            lock (_CallbacksLock)
                if (_Callbacks.Count == 1)
                    // fastest, non-linq path
                    return _Callbacks[0](sender, eventArgs);
                else
                    // slower linq path, allocation overhead
                    return Task.WhenAll(_Callbacks
                        .Select(x => x(sender, eventArgs)));
        }

        /// <summary>
        /// Registers a callback to call when the timer elapses
        /// </summary>
        public void SubscribeElapsed(Func<object?, HighResolutionTimerElapsedEventArgs, Task<IAsyncResult>> callback)
        {
            lock (_CallbacksLock) _Callbacks.Add(callback);
        }

        /// <summary>
        /// Unsubscribes the callback to call when the timer elapses
        /// </summary>
        public void UnsubscribeElapsed(Func<object?, HighResolutionTimerElapsedEventArgs, Task<IAsyncResult>> callback)
        {
            // Remove takes out only the first matching entry, so a callback subscribed twice has
            // to be unsubscribed twice.
            lock (_CallbacksLock) _Callbacks.Remove(callback);
        }

        private readonly List<Func<object?, HighResolutionTimerElapsedEventArgs, Task<IAsyncResult>>> _Callbacks;
        private readonly object _CallbacksLock = new object();
    }
}
