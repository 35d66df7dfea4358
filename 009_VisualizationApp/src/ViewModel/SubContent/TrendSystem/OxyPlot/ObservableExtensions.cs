using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace Visualization.App.ViewModel.SubContent.TrendSystem.OxyPlot
{
    /// <summary>
    /// Rx operators for the plot's sampled pipelines.
    /// </summary>
    internal static class ObservableExtensions
    {
        /// <summary>
        /// Hands the values on from the task pool, or from <paramref name="schedulers"/> where given, one at a time;
        /// values that arrive while the observer is still busy are dropped except the latest, which follows next.
        /// </summary>
        public static IObservable<T> Latest<T>(this IObservable<T> source, IScheduler schedulers = null)
        {
            return Observable.Create<T>(observer =>
            {
                var gate = new object();
                bool isRunning = false;
                bool hasPending = false;
                T pending = default;

                void Drain()
                {
                    while (true)
                    {
                        T value;
                        lock (gate)
                        {
                            if (!hasPending)
                            {
                                isRunning = false;
                                return;
                            }

                            value = pending;
                            pending = default;
                            hasPending = false;
                        }

                        observer.OnNext(value);
                    }
                }

                return source.Subscribe(
                    value =>
                    {
                        lock (gate)
                        {
                            pending = value;
                            hasPending = true;
                            if (isRunning)
                            {
                                return;
                            }

                            isRunning = true;
                        }

                        if (schedulers == null)
                        {
                            Task.Run(Drain);
                        }
                        else
                        {
                            schedulers.Schedule(Drain);
                        }
                    },
                    observer.OnError,
                    observer.OnCompleted);
            });
        }

        /// <summary>
        /// Repeats the last value every <paramref name="interval"/> for as long as the source sends nothing new.
        /// </summary>
        public static IObservable<T> RepeatLastValueDuringSilence<T>(this IObservable<T> source, TimeSpan interval)
        {
            return source
                .Select(value => Observable.Return(value).Concat(Observable.Interval(interval).Select(_ => value)))
                .Switch();
        }
    }
}
