/*
 * Synchronous form of the shared timer. The base class runs the timing loop on its own thread and
 * calls OnElapsed each tick, which here raises Elapsed for every subscriber on that timer thread.
 * The loop moves on only once all handlers have returned, so a slow handler delays the next tick
 * instead of overlapping it.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Threading.Tasks;
// ReSharper disable MemberCanBePrivate.Global

namespace Common.Timer
{
    /// <summary>
    /// We used https://codereview.stackexchange.com/questions/150802/highresolutiontimer-based-on-cocos2ds-authors-improved-implementation/151143#151143 as the base
    /// of our timer implementation but made some extra improvements:
    ///
    /// 1. Added throw if the value is not valid (see setter)
    /// 2. Replaced the Stopwatch in the original implementation with a "stop/start-able" stopwatch
    /// 3. A flag to create the timer thread with a higher Priority
    /// 4. A way to skip a timer interval and immediately trigger an event by calling
    ///    RequestRaiseTimerElapsedEarly. Don't call this too frequently because it will have a
    ///    negative impact on the interval accuracy. Only use when really needed.
    /// </summary>
    public class HighResolutionTimer : HighResolutionTimerBase
    {
        /// <summary>
        /// Create a new Sync high resolution timer
        /// </summary>
        /// <param name="interval">Time interval in ms for the timer</param>
        /// <exception cref="ArgumentOutOfRangeException">If the interval is a negative number or NaN</exception>
        public HighResolutionTimer(float interval, Mode mode = Mode.Balanced, string? threadName = null)
            : base(interval, mode, threadName)
        {
        }

        /// <summary>
        /// Notifies that the specified time interval has elapsed.
        /// Register to this event to perform some actions after every time interval
        /// </summary>
        public event EventHandler<HighResolutionTimerElapsedEventArgs>? Elapsed;

        /// <summary>
        /// Event trigger
        /// </summary>
        protected override IAsyncResult OnElapsed(object? sender, HighResolutionTimerElapsedEventArgs eventArgs)
        {
            // Handlers run one after another on the timer thread; with no subscribers nothing is
            // called.
            Elapsed?.Invoke(sender, eventArgs);
            // A task that has already finished lets the base loop's WaitOne return at once.
            return Task.CompletedTask;
        }
    }
}
