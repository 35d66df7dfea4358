using System;
using System.ComponentModel;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.TrendSystem.Manager;

namespace Visualization.App.ViewModel.TitleBar
{
    /// <summary>
    /// The automatic trend export state of one connection, as listed in the title bar.
    /// </summary>
    internal class AutoExportStateItemViewModel : BaseViewModel
    {
        private readonly AbstractDataSourceInfo _SourceInfo;
        private AutoExportState _ExportState;

        public AutoExportStateItemViewModel(AbstractDataSourceInfo sourceInfo)
        {
            _SourceInfo = sourceInfo ?? throw new ArgumentNullException(nameof(sourceInfo));
        }

        public string SourceId => _SourceInfo.SourceId;

        public DataSourceName SourceName { get; private set; }

        public bool IsEnabled => _ExportState?.IsEnabled ?? false;

        public bool IsCurrentlyExporting => _ExportState?.IsCurrentlyExporting ?? false;

        public override Task OnResumeAsync()
        {
            LogOnResume(SourceId);

            SourceName = SimpleIoc.Default.GetInstance<IDataSourceManager>().GetSourceName(_SourceInfo);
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

        private void ExportStateOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RaiseStateChanged();
        }

        private void RaiseStateChanged()
        {
            RaisePropertyChanged(nameof(IsEnabled));
            RaisePropertyChanged(nameof(IsCurrentlyExporting));
        }
    }
}
