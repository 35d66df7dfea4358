/*
 * Event data holding one import progress value, stored as given and not checked against its stated
 * range.
 */
using System;

namespace Visualization.App.Model.Common.ImportExport
{
    class ProgressChangedEventArgs : EventArgs
    {
        public ProgressChangedEventArgs(double progress)
        {
            Progress = progress;
        }

        /// <summary>
        /// Ranging from 0% to 100%.
        /// </summary>
        public double Progress { get; }
    }
}
