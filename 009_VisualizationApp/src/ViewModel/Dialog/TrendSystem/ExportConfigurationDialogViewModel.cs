/*
 * Edits the given ExportSettings in place. The constructor makes sure a file path map exists and,
 * if missing, a map from each source's constant id to its display name, both resolved through
 * SimpleIoc. The select command stores one chosen CSV path per source under that id, and the
 * dialog is valid only when every listed source has a non-blank path.
 */
using System.Collections.Generic;
using System.Linq;
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using GalaSoft.MvvmLight.Ioc;
using Microsoft.Win32;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.TrendSystem;
using Visualization.App.Model.TrendSystem.IO.Export;

namespace Visualization.App.ViewModel.Dialog.TrendSystem
{
    /// <summary>
    /// Edits the trend export settings and asks for one target file per exported source.
    /// </summary>
    internal class ExportConfigurationDialogViewModel : AbstractConfirmDialogViewModel
    {
        private IAsyncCommand<AbstractDataSourceInfo> _SelectFilePathCommand;

        public ExportConfigurationDialogViewModel(ExportSettings exportSettings, IReadOnlyList<AbstractDataSourceInfo> sources)
        {
            ExportSettings = exportSettings;
            // ??= keeps paths already in the settings. The name map on the next line is built only
            // when none exists; ToDictionary throws there if two sources give the same constant
            // id.
            ExportSettings.FilePaths ??= new Dictionary<string, string>();
            // The export finds and names each source's trend under its constant id.
            ExportSettings.ResolvedSourceNames ??= sources.ToDictionary(x => GetConstantSourceId(x), x => SimpleIoc.Default.GetInstance<IDataSourceManager>().GetSourceName(x)?.Name);
            Sources = sources;
        }

        private static string GetConstantSourceId(AbstractDataSourceInfo source) => SimpleIoc.Default.GetInstance<ITrendModel>().GetConstantSourceId(source.SourceId);

        public override string WindowTitle => ViewLocalizationManager.Instance.TXT_EXPORT_CONFIG;

        public ExportSettings ExportSettings { get; }

        public IReadOnlyList<AbstractDataSourceInfo> Sources { get; }

        /// <summary>
        /// Asks for the file that the given source is exported to.
        /// </summary>
        public IAsyncCommand<AbstractDataSourceInfo> SelectFilePathCommand => _SelectFilePathCommand ??= new AsyncCommand<AbstractDataSourceInfo>(source =>
        {
            // Two filter entries, CSV first, so CSV is the preselected type.
            var dialog = new SaveFileDialog
            {
                Filter = ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_CSV_FILES + " (.csv)|*.csv|" + ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_ALL_FILES + " (*.*)|*.*"
            };

            // Cancelling leaves the path map and validity unchanged.
            if (dialog.ShowDialogCentered() != DialogResult.OK)
            {
                return;
            }

            // The indexer overwrites an earlier choice for the same source.
            ExportSettings.FilePaths[GetConstantSourceId(source)] = dialog.FileName;
            // The map is a plain dictionary that raises no events of its own, so the view and the
            // validity are told here.
            RaisePropertyChanged(nameof(ExportSettings));
            RaiseValidityChanged();
        }, this);

        /// <summary>
        /// Example: two sources with a path chosen for only one gives false. An empty Sources list
        /// gives true, because All holds on no elements.
        /// </summary>
        public override bool AreAllFieldsValid => Sources.All(x => ExportSettings.FilePaths.TryGetValue(GetConstantSourceId(x), out string path) && !string.IsNullOrWhiteSpace(path));
    }
}
