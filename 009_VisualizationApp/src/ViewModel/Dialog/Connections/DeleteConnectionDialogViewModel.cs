using Visualization.App.Model.Common.Localization;

namespace Visualization.App.ViewModel.Dialog.Connections
{
    /// <summary>
    /// Asks which data of a connection entry to delete: the entry itself and the cached boiler data, schema and trend configuration.
    /// </summary>
    internal class DeleteConnectionDialogViewModel : AbstractConfirmDialogViewModel
    {
        public override string WindowTitle => ViewLocalizationManager.Instance.TXT_DIAG_DELETE_CONNECTION_TITLE;

        /// <summary>
        /// Whether the entry starts automatically, which the dialog warns about.
        /// </summary>
        public bool ShowIsAutostartWarning { get; set; }

        public bool DeleteEntry { get; set; } = true;

        public bool DeleteBoilerData { get; set; }

        public bool DeleteSchema { get; set; }

        public bool DeleteTrendConfiguration { get; set; }
    }
}
