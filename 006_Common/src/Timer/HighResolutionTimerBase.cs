/*
 * Runs a repeating timer on a dedicated background thread. It approaches each target time by
 * spinning or sleeping, chosen from the remaining delay and the Mode. Targets build up as
 * multiples of the interval on one Stopwatch, so time spent in OnElapsed does not push the
 * schedule back. Start, Stop, the Interval setter and the early-raise request reach the loop only
 * through volatile fields, which it reads between waits and after each tick.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Common.Timer
{
    public abstract class HighResolutionTimerBase
    {
        public enum Mode
        {
            /// <summary>
            /// Spin-waits instead of sleeping for short delays, using more CPU for better accuracy
            /// </summary>
            MostAccurate = 0,

            /// <summary>
            /// Sleeps for medium delays to reduce CPU usage
            /// </summary>
            Balanced
        }

        /// <summary>
        /// Length of a Stopwatch tick in milliseconds
        /// </summary>
        public static readonly double TICK_LENGTH = 1000f / Stopwatch.Frequency;

        public static readonly double FREQUENCY = Stopwatch.Frequency;

        /// <summary>
        /// Is the Stopwatch class capable of using a cycle accurate timer or
        /// is it using DatetTime.Now
        /// </summary>
        public static readonly bool IS_HIGH_RESOLUTION = Stopwatch.IsHighResolution;

        private readonly string? _ThreadName;
        private volatile float _Interval;
        /// <summary>
        /// The constructor also goes through the Interval setter, so this is already true when the
        /// loop starts and the Stopwatch restarts after the very first tick.
        /// </summary>
        private volatile bool _IntervalChanged;
        private volatile bool _IsRunning;
        private volatile bool _RaiseEarlyFlag;
        private Thread? _Thread;
        private readonly Mode _Mode;

        /// <summary>
        /// This method gets executed each time the timer has elapsed
        /// </summary>
        protected abstract IAsyncResult OnElapsed(object? sender, HighResolutionTimerElapsedEventArgs eventArgs);

        /// <summary>
        /// Base constructor
        /// </summary>
        /// <param name="interval">Time interval in ms for the timer</param>
        /// <param name="threadName">The name that should be set for the hidden thread used for the timing operation</param>
        protected HighResolutionTimerBase(float interval, Mode mode = Mode.Balanced, string? threadName = null)
        {
            _Mode = mode;
            Interval = interval;
            _ThreadName = threadName;
        }

        /// <summary>
        /// Executes the timer loop
        /// </summary>
        private void ExecuteTimer()
        {
            float totalInterval = 0;
            double prevTotalDelay = 0;
            Stopwatch w = new Stopwatch();
            w.Start();
            while (_IsRunning)
            {
                // Targets are cumulative: with a 10 ms interval the loop aims for 10, 20 and 30 ms
                // on the same Stopwatch. An early raise does not move them.
                totalInterval += _Interval;
                double delay;
                while (true)
                {
                    double totalDelay = w.ElapsedTicks * TICK_LENGTH;
                    delay = totalInterval - totalDelay;

                    if (delay <= 0) // No sleep needed once the target time has been reached
                        break;
                    if (_RaiseEarlyFlag)
                    {
                        _RaiseEarlyFlag = false;
                        break;
                    }
                    // Below 5 ms the thread only spins. From 5 to 16 ms Balanced sleeps 1 ms while
                    // MostAccurate keeps spinning. At 16 ms or more both modes sleep 10 ms and
                    // then check again.
                    if (delay < 1)
                        Thread.SpinWait(10);
                    else if (delay < 5)
                        Thread.SpinWait(100);
                    else if (delay < 16)
                    {
                        if (_Mode == Mode.Balanced) Thread.Sleep(1);
                        else Thread.SpinWait(100);
                    }
                    else
                        Thread.Sleep(10);
                    // A Stop seen here returns at once, without raising the pending tick.
                    if (_IsRunning == false) return;
                }

                // A target of 10 ms reached at 10.4 ms gives a delay of -0.4, which becomes 0.4.
                // An early raise at 6 ms gives 4, which becomes -4.
                delay *= -1; // Invert the delay e.g. -3 becomes 3
                double totalDelay2 = totalInterval + delay;
                // Ticks at 10.4 and 20.1 ms with a 10 ms interval give 20.1 - 10.4 - 10 = -0.3,
                // the difference between the real spacing and the interval.
                double timeFromLastCallMs = totalDelay2 - prevTotalDelay - _Interval;
                prevTotalDelay = totalDelay2;

                // The spacing error goes in as DelayMs and the lateness as TotalDelayMs. WaitOne
                // holds the timer thread until the result from OnElapsed completes.
                IAsyncResult result = OnElapsed(this, new HighResolutionTimerElapsedEventArgs(timeFromLastCallMs, delay));
                if (result is Task task) Task.WhenAny(task).Wait();
                else result.AsyncWaitHandle.WaitOne(); // Wait for everything to finish before we continue to the next iteration
                                                       // Which might be a expensive operation

                if (!_IsRunning) return;

                // Reset the Stopwatch timer every time user changes the interval and every hour to prevent floating point errors (in case the TimerLoop runs forever)
                if (_IntervalChanged || w.Elapsed.TotalHours >= 1)
                {
                    // After the restart the schedule counts again from zero, so a new interval is
                    // measured from the end of this tick.
                    _IntervalChanged = false;
                    w.Restart();
                    totalInterval = 0;
                    prevTotalDelay = 0;
                }
            }

            w.Stop();
        }

        /// <summary>
        /// Time interval in ms for the timer.
        /// If negative exception is thrown
        /// </summary>
        public float Interval
        {
            get => _Interval;
            set
            {
                // Zero is accepted and makes every target already reached, so ticks follow one
                // another with no wait.
                if (value < 0 || float.IsNaN(value))
                    throw new ArgumentOutOfRangeException(nameof(value));
                _Interval = value;
                // The running loop uses the new value only when it adds the next interval, so the
                // wait already under way keeps its old target.
                _IntervalChanged = true;
            }
        }

        /// <summary>
        /// Used to determine if the timer has been started
        /// </summary>
        public bool IsRunning => _IsRunning;

        /// <summary>
        /// Runs the timer thread with the highest priority when set before starting
        /// </summary>
        public bool UseHighPriorityThread { get; set; }

        /// <summary>
        /// Manually starts the timer IF it's not running already
        /// </summary>
        public void Start()
        {
            if (_IsRunning) return;
            _RaiseEarlyFlag = false;
            _IsRunning = true;
            _Thread = new Thread(ExecuteTimer)
            {
                IsBackground = true,
                Name = string.IsNullOrEmpty(_ThreadName)
                    ? $"{nameof(HighResolutionTimerBase)}-ThreadLoop"
                    : _ThreadName
            };
            if (UseHighPriorityThread) _Thread.Priority = ThreadPriority.Highest;
            _Thread.Start();
        }

        /// <summary>
        /// Manually stops the timer IF it's running
        /// </summary>
        public void Stop()
        {
            //thread will then finish executing
            _IsRunning = false;
            RequestRaiseTimerElapsedEarly();
            // Join blocks until the timer thread returns, including any OnElapsed call still
            // running.
            if (_Thread != Thread.CurrentThread) _Thread?.Join();
        }

        /// <summary>
        /// Requests the current timer thread sleep to be skipped and immediately
        /// raise the elapsed event.
        /// </summary>
        /// <remarks>
        /// This request is guaranteed to succeed,
        /// but the time it takes to process this request is not exact.
        /// The more often this is requested, the more often the timer thread gets interrupted within the slow case.
        /// </remarks>
        public void RequestRaiseTimerElapsedEarly()
        {
            // The loop reads the flag on its next pass through the wait, after the current spin or
            // sleep of up to 10 ms. A request made while no wait is running fires at the start of
            // the next wait, and several requests made before the flag is read collapse into one
            // tick.
            _RaiseEarlyFlag = true;
        }
    }
}
