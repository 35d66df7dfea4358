/*
 * Event data that carries the new TrendServiceState after the trend service changes state.
 */
using System;

namespace Visualization.App.Model.TrendSystem.Service.Callbacks
{
    internal class TrendServiceStateChangedEventArgs : EventArgs
    {
        public TrendServiceState State { get; }
        internal TrendServiceStateChangedEventArgs(TrendServiceState state)
        {
            State = state;
        }
    } // End class.
} // End namespace.
