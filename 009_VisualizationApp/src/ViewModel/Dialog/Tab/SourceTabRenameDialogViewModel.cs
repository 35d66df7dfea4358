/*
 * Holds the tab name being edited and chooses the window title from the source type: a connected
 * boiler gets the connection-rename text, every other type gets the file-tab text.
 * AreAllFieldsValid is not overridden here, and edits raise no validity change.
 */
using Common;
using Visualization.App.Model.Common.Localization;

namespace Visualization.App.ViewModel.Dialog.Tab
{
    /// <summary>
    /// Asks for a new name of a source tab; an empty name brings back the default name.
    /// </summary>
    internal class SourceTabRenameDialogViewModel : AbstractConfirmDialogViewModel
    {
        private readonly DataSourceType _SourceType;
        private string _BackingFieldTabName;

        public SourceTabRenameDialogViewModel(string tabName, DataSourceType sourceType)
        {
            _BackingFieldTabName = tabName;
            _SourceType = sourceType;
        }

        public override string WindowTitle => _SourceType == DataSourceType.ConnectedBoiler
            ? ViewLocalizationManager.Instance.TXT_CONNECTION_RENAME
            : ViewLocalizationManager.Instance.TXT_FILE_TAB_RENAME;

        public string TabName
        {
            get => _BackingFieldTabName;
            set
            {
                _BackingFieldTabName = value;
                RaisePropertyChanged();
            }
        }
    }
}
