/*
 * Holds two intervals in seconds, and each edit notifies the view and re-evaluates validity. The
 * update interval must be above 0; the request interval is checked only when HasRequestInterval is
 * true. For example, update 5 with request 0 is valid when HasRequestInterval is false and invalid
 * when it is true.
 */
using Visualization.App.Model.Common.Localization;

namespace Visualization.App.ViewModel.Dialog.TrendSystem
{
    /// <summary>
    /// Asks for the trend update interval and, where the controller allows it, the request interval, both in seconds.
    /// </summary>
    internal class IntervalConfigurationDialogViewModel : AbstractConfirmDialogViewModel
    {
        private double _BackingFieldRequestInterval;
        private double _BackingFieldUpdateInterval;

        public override string WindowTitle => ViewLocalizationManager.Instance.TXT_INTERVAL_CONFIG;

        /// <summary>
        /// Plain property: changing it raises neither a change nor a validity event.
        /// </summary>
        public bool HasRequestInterval { get; set; }

        public double RequestInterval
        {
            get => _BackingFieldRequestInterval;
            set
            {
                _BackingFieldRequestInterval = value;
                RaisePropertyChanged();
                RaiseValidityChanged();
            }
        }

        public double UpdateInterval
        {
            get => _BackingFieldUpdateInterval;
            set
            {
                _BackingFieldUpdateInterval = value;
                RaisePropertyChanged();
                RaiseValidityChanged();
            }
        }

        public override bool AreAllFieldsValid => UpdateInterval > 0 && (!HasRequestInterval || RequestInterval > 0);
    }
}
