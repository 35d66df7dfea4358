using System;
using System.Runtime;
using System.Threading;

namespace Visualization.App.Utils
{
    /// <summary>
    /// LiteDB keeps large page buffers alive; while enabled, the large object heap is compacted
    /// and the memory handed back every few minutes.
    /// </summary>
    internal static class LiteDbMemoryHelper
    {
        private static readonly TimeSpan TRIM_INTERVAL = TimeSpan.FromMinutes(5);
        private static readonly object LOCK = new object();
        private static Timer _TrimTimer;

        public static bool IsEnabled
        {
            get
            {
                lock (LOCK)
                {
                    return _TrimTimer != null;
                }
            }
        }

        public static void Enable(bool doEnable)
        {
            lock (LOCK)
            {
                _TrimTimer?.Dispose();
                _TrimTimer = doEnable ? new Timer(_ => Trim(), null, TRIM_INTERVAL, TRIM_INTERVAL) : null;
            }
        }

        private static void Trim()
        {
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect();
        }
    }
}
