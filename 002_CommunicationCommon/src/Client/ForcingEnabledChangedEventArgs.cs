using System;

namespace Communication.Common.Client
{
    /// <summary>
    /// Event-arguments holding whether the forcing-mode is now enabled or disabled.
    /// </summary>
    public class ForcingEnabledChangedEventArgs : EventArgs
    {

        /// <summary>
        /// Gets a value indicating whether the forcing-mode is now enabled or disabled.
        /// </summary>
        public bool IsEnabled { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ForcingEnabledChangedEventArgs"/> class.
        /// </summary>
        /// <param name="isEnabled">if set to <c>true</c> [is enabled].</param>
        public ForcingEnabledChangedEventArgs(bool isEnabled)
        {
            IsEnabled = isEnabled;
        }

    }
}
