/*
 * Holds the new tab name, which starts as an empty string so the dialog begins invalid. Each edit
 * notifies the view and validity; AllFieldsValid returns the same blank-name check under a second
 * name.
 */
using Visualization.App.Model.Common.Localization;

namespace Visualization.App.ViewModel.Dialog.TrendSystem
{
    /// <summary>
    /// Asks for the name of a new statistic tab.
    /// </summary>
    internal class AddStatisticTabDialogViewModel : AbstractConfirmDialogViewModel
    {
        private string _BackingFieldName = string.Empty;

        public override string WindowTitle => ViewLocalizationManager.Instance.TXT_STATISTICTAB_ADD;

        public string Name
        {
            get => _BackingFieldName;
            set
            {
                _BackingFieldName = value;
                RaisePropertyChanged();
                RaiseValidityChanged();
            }
        }

        public bool AllFieldsValid => AreAllFieldsValid;

        public override bool AreAllFieldsValid => !string.IsNullOrWhiteSpace(Name);
    }
}
