/*
 * Exposes one shared event-loop scheduler, created once, which runs all work scheduled on it on a
 * single dedicated thread.
 */
using System.Reactive.Concurrency;

namespace Common.Rx {
    public static class Schedulers {
        public static IScheduler DefaultEventLoopScheduler { get; } = new EventLoopScheduler();
    }
}
