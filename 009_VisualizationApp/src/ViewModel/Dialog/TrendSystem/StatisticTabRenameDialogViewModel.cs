/*
 * Holds the tab name being edited. Each edit notifies the view and re-evaluates validity, and the
 * dialog stays invalid while the name is null, empty or only white space.
 */
using Visualization.App.Model.Common.Localization;

namespace Visualization.App.ViewModel.Dialog.TrendSystem
{
    /// <summary>
    /// Asks for a new name of a statistic tab.
    /// </summary>
    internal class StatisticTabRenameDialogViewModel : AbstractConfirmDialogViewModel
    {
        private string _BackingFieldTabName;

        public StatisticTabRenameDialogViewModel(string tabName)
        {
            _BackingFieldTabName = tabName;
        }

        public override string WindowTitle => ViewLocalizationManager.Instance.TXT_STATISTICTAB_RENAME;

        public string TabName
        {
            get => _BackingFieldTabName;
            set
            {
                _BackingFieldTabName = value;
                RaisePropertyChanged();
                // Raised after the field changes, so the validity check reads the new name.
                RaiseValidityChanged();
            }
        }

        public override bool AreAllFieldsValid => !string.IsNullOrWhiteSpace(TabName);
    }
}
