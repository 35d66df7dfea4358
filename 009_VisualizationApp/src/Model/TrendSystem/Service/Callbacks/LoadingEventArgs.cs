/*
 * Event data that reports whether a load of trend data is still running or has finished, together
 * with the time range the report concerns.
 */
using System;
using Common.Data;

namespace Visualization.App.Model.TrendSystem.Service.Callbacks
{
    /// <summary>
    /// Event data class for loading state updates.
    /// </summary>
    internal class LoadingEventArgs : EventArgs
    {
        /// <summary>
        /// The loading state.
        /// </summary>
        public enum LoadingState
        {
            /// <summary>
            /// Loading - expects data.
            /// </summary>
            Loading,

            /// <summary>
            /// Done - No more data hereafter for the time being.
            /// </summary>
            Done
        }

        /// <summary>
        /// Internal constructor, so only code in this assembly creates these arguments. State and
        /// range cannot change after construction.
        /// </summary>
        internal LoadingEventArgs(LoadingState state, TimeStampRange range)
        {
            State = state;
            Range = range;
        }

        /// <summary>
        /// Get the state of the loading.
        /// </summary>
        public LoadingState State { get; }

        /// <summary>
        /// Range of the loading post processings.
        /// </summary>
        public TimeStampRange Range { get; }
    }

}
