/*
 * Wraps a System.Threading.Timer that raises Elapsed with the object given at construction. It is
 * created without a schedule and fires only once StartOrUpdate sets one. Stop and Dispose both
 * halt and release the timer, and a flag keeps a callback already queued from raising the event
 * afterwards.
 */
using System;
using System.Threading;
namespace Common.Timer
{
    /// <summary>
    /// Wraps the base C# timer with the ability to pass in an object that will be returned in the callback
    /// </summary>
    public sealed class TimerWithArgument : IDisposable
    {
        public TimerWithArgument(object? param)
        {
            _Argument = param;
            _Timer = new System.Threading.Timer(ElapsedWrapperWithParam);
        }

        private volatile System.Threading.Timer? _Timer;
        private volatile bool _RequestStop;
        private readonly object? _Argument;

        public event EventHandler<object?>? Elapsed;

        public void Stop()
        {
            _RequestStop = true;
            if (_Timer == null) return;
            try
            {
                // Halting the timer before Dispose stops further callbacks from being queued. An
                // ObjectDisposedException from a Stop running at the same moment is ignored.
                _Timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                _Timer.Dispose();
                _Timer = null;
            }
            catch (ObjectDisposedException) { }
        }

        public bool StartOrUpdate(TimeSpan dueTime, TimeSpan interval)
        {
            // Clearing the flag turns the event back on. Change reports whether the timer accepted
            // the new due time and period.
            _RequestStop = false;
            // dueTime = Delay before invoking the callback
            // interval = The time interval between invocations of the callback. Specify System.Threading.Timeout.InfiniteTimeSpan to disable periodic signaling.
            _Timer ??= new System.Threading.Timer(ElapsedWrapperWithParam);
            return _Timer!.Change(dueTime, interval);
        }

        private void ElapsedWrapperWithParam(object? state)
        {
            if (!_RequestStop) Elapsed?.Invoke(this, _Argument);
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
