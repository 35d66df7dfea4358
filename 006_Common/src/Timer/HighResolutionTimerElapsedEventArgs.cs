/*
 * Carries two per-tick figures in milliseconds: DelayMs gets the spacing error and TotalDelayMs
 * the lateness against the target.
 */
using System;

namespace Common.Timer
{
    public class HighResolutionTimerElapsedEventArgs : EventArgs
    {
        internal HighResolutionTimerElapsedEventArgs(double delay, double totalDelay)
        {
            DelayMs = delay;
            TotalDelayMs = totalDelay;
        }

        public double DelayMs { get; }

        public double TotalDelayMs { get; }
    }
}
