using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.Initializing;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.ConnectionEstablishment;
using Visualization.App.Model.History;
using Visualization.App.Model.History.Dao;
using Visualization.App.View.Dialog;
using Visualization.App.ViewModel.Split;

namespace Visualization.App.ViewModel.Dialog.Connections
{
    /// <summary>
    /// Picks a connection, from the history or entered anew, and hands it to the authentication dialog, which
    /// connects. The connected source gets a tab in the given split panel. Arguments from the command line
    /// connect at once: the given address and login, the autostart entries and an entry of the history.
    /// </summary>
    internal class ConnectionWizardDialogViewModel : AbstractDialogViewModel
    {
        private readonly SplitPanelItemViewModel _SplitPanel;
        private CommandLineArguments _Arguments;
        private ConnectionSettings _BackingFieldNewConnectionSettings;
        private IAsyncCommand<ConnectionEntryViewModel> _QuickConnectCommand;
        private IAsyncCommand<ConnectionType> _NewConnectionCommand;
        private IAsyncCommand _ConnectCommand;
        private IAsyncCommand _CancelCommand;

        public ConnectionWizardDialogViewModel(SplitPanelItemViewModel splitPanel, CommandLineArguments arguments = null)
        {
            _SplitPanel = splitPanel;
            _Arguments = arguments;
        }

        public override string WindowTitle => ViewLocalizationManager.Instance.TXT_ESTABLISH_CONNECTION;

        public ObservableCollection<ConnectionEntryViewModel> Connections { get; } = new ObservableCollection<ConnectionEntryViewModel>();

        public IReadOnlyList<string> SerialPorts => SerialPort.GetPortNames();

        /// <summary>
        /// The connection being entered anew, or null while the history is shown.
        /// </summary>
        public ConnectionSettings NewConnectionSettings
        {
            get => _BackingFieldNewConnectionSettings;
            private set
            {
                _BackingFieldNewConnectionSettings = value;
                RaisePropertyChanged();
            }
        }

        public IAsyncCommand<ConnectionEntryViewModel> QuickConnectCommand => _QuickConnectCommand ??= new AsyncCommand<ConnectionEntryViewModel>(
            entry => ConnectAsync(SimpleIoc.Default.GetInstance<IConnectionEstablishmentModel>().GetConnectionSettingsFromEntry(entry.ConnectionEntry), false), this);

        /// <summary>
        /// Starts entering a new connection of the given kind.
        /// </summary>
        public IAsyncCommand<ConnectionType> NewConnectionCommand => _NewConnectionCommand ??= new AsyncCommand<ConnectionType>(
            type => NewConnectionSettings = new ConnectionSettings { ConnectMode = type }, this);

        public IAsyncCommand ConnectCommand => _ConnectCommand ??= new AsyncCommand(() =>
            NewConnectionSettings == null ? Task.CompletedTask : ConnectAsync(NewConnectionSettings, false), this);

        /// <summary>
        /// Goes back from a new connection to the history, or closes the dialog without a connection.
        /// </summary>
        public IAsyncCommand CancelCommand => _CancelCommand ??= new AsyncCommand(() =>
        {
            if (NewConnectionSettings != null)
            {
                NewConnectionSettings = null;
                return;
            }

            Completion?.TrySetResult(DialogResult.Cancel);
        }, this);

        public override async Task OnResumeAsync()
        {
            LogOnResume();
            ReloadConnections();

            var arguments = _Arguments;
            _Arguments = null;
            if (arguments == null)
            {
                return;
            }

            // The given address and login, the autostart entries and the entry of the history, the entries with their
            // saved credentials; the dialog stays open until the last of them.
            var settingsList = SimpleIoc.Default.GetInstance<IConnectionEstablishmentModel>().CreateConnectSettingsFromCommandLineArguments(arguments);
            foreach (var settings in settingsList)
            {
                settings.DoAddFurtherConnection = settings != settingsList[^1];
                await ConnectAsync(settings, true).ConfigureAwait(true);
            }
        }

        public override Task OnSuspendAsync()
        {
            LogOnSuspend();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Favourites first, then the other entries of the history; an entry marked or deleted rebuilds the list.
        /// </summary>
        private void ReloadConnections()
        {
            var entriesModel = SimpleIoc.Default.GetInstance<IConnectionEntriesModel>();
            var entries = entriesModel.GetFavoriteEntries().Concat(entriesModel.GetHistoryEntries(IConnectionEntriesModel.MAX_HISTORY_ENTRIES).Where(x => !x.IsFavorite));
            Connections.Clear();
            foreach (var entry in entries)
            {
                var entryViewModel = new ConnectionEntryViewModel(entry);
                entryViewModel.ListUpdateNeeded += (_, _) => ReloadConnections();
                Connections.Add(entryViewModel);
            }
        }

        /// <summary>
        /// Shows the authentication dialog for <paramref name="settings"/>; a connection ends this dialog unless
        /// a further connection was asked for.
        /// </summary>
        private async Task ConnectAsync(ConnectionSettings settings, bool doPerformAutoConnect)
        {
            var authenticationDialog = new AuthenticationDialogViewModel(settings, doPerformAutoConnect);
            if (await DialogController.ShowDialogAsync(authenticationDialog).ConfigureAwait(true) != DialogResult.Submit)
            {
                return;
            }

            var sourceInfo = authenticationDialog.ConnectResult?.DataSourceInfo;
            if (sourceInfo != null)
            {
                await _SplitPanel.EnsureTabAsync(sourceInfo).ConfigureAwait(true);
            }

            if (settings.DoAddFurtherConnection)
            {
                NewConnectionSettings = null;
                ReloadConnections();
                return;
            }

            Completion?.TrySetResult(DialogResult.OK);
        }
    }
}
