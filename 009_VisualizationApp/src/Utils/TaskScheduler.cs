using System;
using System.Collections.Generic;
using System.Threading;

namespace Visualization.App.Utils
{
    /// <summary>
    /// Runs named actions at a first time and then again after each interval. A first time that has
    /// passed already moves on by whole intervals to the next one to come.
    /// </summary>
    internal sealed class TaskScheduler
    {
        private readonly Dictionary<string, Timer> _Timers = new Dictionary<string, Timer>();

        public static TaskScheduler Instance { get; } = new TaskScheduler();

        private TaskScheduler()
        {
        }

        /// <summary>
        /// Schedules <paramref name="action"/>; a task scheduled again under the same name replaces the
        /// earlier one.
        /// </summary>
        public void ScheduleTask(string name, DateTime firstRun, TimeSpan interval, Action action)
        {
            var now = DateTime.Now;
            while (firstRun < now)
            {
                firstRun += interval;
            }

            lock (_Timers)
            {
                if (_Timers.TryGetValue(name, out var timer))
                {
                    timer.Dispose();
                }

                _Timers[name] = new Timer(_ => action(), null, firstRun - now, interval);
            }
        }
    }
}
