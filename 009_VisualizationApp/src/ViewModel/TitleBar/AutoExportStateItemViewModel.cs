/*
 * Shows one connection's name and automatic trend export state in the title bar and lets the user
 * switch that export on or off through IsEnabled. On resume it reads the source name and the
 * export manager's current state object and then follows that object's property changes; on
 * suspend it detaches from the object and drops it, so both state properties fall back to false.
 * Every switch goes through a dialog and ends by raising both state properties again.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.TrendSystem.Manager;
using Visualization.App.ViewModel.Dialog.Generic;

namespace Visualization.App.ViewModel.TitleBar
{
    /// <summary>
    /// The automatic trend export state of one connection, as listed in the title bar.
    /// </summary>
    internal class AutoExportStateItemViewModel : BaseViewModel
    {
        private readonly AbstractDataSourceInfo _SourceInfo;
        /// <summary>
        /// Null before resume, after suspend, or when the manager has no state for this source;
        /// both getters then report false.
        /// </summary>
        private AutoExportState _ExportState;

        public AutoExportStateItemViewModel(AbstractDataSourceInfo sourceInfo)
        {
            _SourceInfo = sourceInfo ?? throw new ArgumentNullException(nameof(sourceInfo));
        }

        public string SourceId => _SourceInfo.SourceId;

        public DataSourceName SourceName { get; private set; }

        /// <summary>
        /// The title bar's check box: switches the connection's export by data age on or off.
        /// </summary>
        public bool IsEnabled
        {
            get => _ExportState?.IsEnabled ?? false;
            // The setter stores nothing: it starts the switch without awaiting it, and the check
            // box follows the manager's state once RaiseStateChanged fires.
            set => SwitchAutoExportAsync(value).FireAndForgetSafeAsync(this);
        }

        public bool IsCurrentlyExporting => _ExportState?.IsCurrentlyExporting ?? false;

        public override Task OnResumeAsync()
        {
            LogOnResume(SourceId);

            SourceName = SimpleIoc.Default.GetInstance<IDataSourceManager>().GetSourceName(_SourceInfo);
            // SourceName's setter raises no change of its own, so the change is raised here by
            // hand.
            RaisePropertyChanged(nameof(SourceName));

            _ExportState = SimpleIoc.Default.GetInstance<IAutoTrendExportManager>().GetCurrentAutoExportState(SourceId);
            if (_ExportState != null)
            {
                _ExportState.PropertyChanged += ExportStateOnPropertyChanged;
            }

            RaiseStateChanged();
            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            LogOnSuspend(SourceId);

            if (_ExportState != null)
            {
                _ExportState.PropertyChanged -= ExportStateOnPropertyChanged;
                _ExportState = null;
            }

            return Task.CompletedTask;
        }

        private async Task SwitchAutoExportAsync(bool enable)
        {
            var exportManager = SimpleIoc.Default.GetInstance<IAutoTrendExportManager>();
            var localization = ViewLocalizationManager.Instance;
            if (enable)
            {
                // Yes exports the data recorded so far as well, No only the data from now on.
                var dialog = GenericDialogViewModel.FromInfo(localization.TXT_AUTO_EXPORT_CONTROL_ENABLE_RANGE_DIAG_TITLE, localization.TXT_AUTO_EXPORT_CONTROL_ENABLE_RANGE_DIAG_MSG)
                    .SetDisplayButtons(MessageBoxButton.YesNoCancel)
                    .Build();
                dialog.YesButtonText = localization.TXT_AUTO_EXPORT_CONTROL_ENABLE_RANGE_DIAG_YES_BTN;
                dialog.NoButtonText = localization.TXT_AUTO_EXPORT_CONTROL_ENABLE_RANGE_DIAG_NO_BTN;
                // With ConfigureAwait(false), the code after the dialog may continue on a thread
                // pool thread rather than the UI thread.
                var result = await DialogController.ShowDialogAsync(dialog).ConfigureAwait(false);
                if (result != DialogResult.Cancel)
                {
                    // Cancel leaves the export as it is; any other result enables it, with a null
                    // start only when the result is OK.
                    exportManager.EnableAutoExport(SourceId, isTriggeredByUser: true, result == DialogResult.OK ? null : DateTime.Now);
                }
            }
            else
            {
                // The data not exported yet is exported before the switch goes off; if that fails,
                // the user decides whether it still goes off.
                if (!await exportManager.ForceExportAsync(SourceId).ConfigureAwait(false))
                {
                    var dialog = GenericDialogViewModel.FromWarning(localization.TXT_DIAG_FORCE_AUTO_EXPORT_FAILED_TITLE, localization.TXT_DIAG_FORCE_AUTO_EXPORT_FAILED_ON_DISABLE_MSG)
                        .SetDisplayButtons(MessageBoxButton.YesNo)
                        .SetSeverity(Severity.Error)
                        .Build();
                    // Only an OK result lets the switch go off; any other answer makes enable
                    // true, which keeps the export running.
                    enable = await DialogController.ShowDialogAsync(dialog).ConfigureAwait(false) != DialogResult.OK;
                }

                if (!enable)
                {
                    exportManager.DisableAutoExport(SourceId);
                }
            }

            // Raised on every path, including cancel, so the check box goes back to the manager's
            // state after the user clicked it.
            RaiseStateChanged();
        }

        private void ExportStateOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any property change of the state object raises both properties again, whichever of
            // them changed.
            RaiseStateChanged();
        }

        private void RaiseStateChanged()
        {
            RaisePropertyChanged(nameof(IsEnabled));
            RaisePropertyChanged(nameof(IsCurrentlyExporting));
        }
    }
}
