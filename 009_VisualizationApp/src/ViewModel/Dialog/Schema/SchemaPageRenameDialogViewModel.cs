/*
 * Holds the page name being edited. Each edit notifies the view and re-evaluates validity, and the
 * dialog is valid only while the name has a non-blank character, so null, "" or "  " keep it
 * invalid.
 */
using Visualization.App.Model.Common.Localization;

namespace Visualization.App.ViewModel.Dialog.Schema
{
    /// <summary>
    /// Asks for a new name of a schema page.
    /// </summary>
    internal class SchemaPageRenameDialogViewModel : AbstractConfirmDialogViewModel
    {
        private string _BackingFieldPageName;

        public SchemaPageRenameDialogViewModel(string pageName)
        {
            _BackingFieldPageName = pageName;
        }

        public override string WindowTitle => ViewLocalizationManager.Instance.BTN_SCHEMA_RENAME_PAGE;

        public string PageName
        {
            get => _BackingFieldPageName;
            set
            {
                _BackingFieldPageName = value;
                RaisePropertyChanged();
                RaiseValidityChanged();
            }
        }

        public override bool AreAllFieldsValid => !string.IsNullOrWhiteSpace(PageName);
    }
}
