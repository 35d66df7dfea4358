/*
 * Works through the saved connection list in order. It stores an entry, marks it favourite through
 * the connect dialog's view model and sets autostart on it. A fresh ConnectionEntriesModel then
 * reads both flags back, and --autostart is turned into settings that are connected. The entry
 * points to an SPS server on loopback with code 1234. finally clears autostart and deletes the
 * entry, so the stored history is left without it.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Common;
using GalaSoft.MvvmLight.Ioc;
using LegacyController;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Initializing;
using Visualization.App.Model.ConnectionEstablishment;
using Visualization.App.Model.History;
using Visualization.App.Model.History.Dao;
using Visualization.App.ViewModel.Dialog.Connections;
using Xunit;

namespace Visualization.Tests.App
{
    /// <summary>
    /// The connection history in connections.db: an entry as the connection model stores it with its saved login,
    /// marked favourite in the connect dialog's list and autostart as the settings store it, read back by a new
    /// model, and connected again as the start with --autostart does.
    /// </summary>
    [Collection("App")]
    public class ConnectionHistoryTests
    {
        [Fact]
        public async Task MarkedEntryIsReadBackAndItsAutostartConnects()
        {
            using var controller = new ControllerServer(false);
            var entry = new ConnectionEntry(BoilerControllerType.Sps4000, ConnectionType.LegacyOverEthernet, new Credentials(1234), IPAddress.Loopback, (ushort)controller.Port) { LastUsed = DateTime.Now };
            var history = SimpleIoc.Default.GetInstance<IConnectionEntriesModel>();
            Assert.True(history.AddOrUpdateEntry(entry));
            try
            {
                var dialog = new ConnectionWizardDialogViewModel(null);
                // OnResumeAsync loads the dialog's list. The stored entry is then found in it by
                // Id.
                await dialog.OnResumeAsync();
                var listed = dialog.Connections.Single(x => x.ConnectionEntry.Id == entry.Id);
                await listed.ToggleFavoriteCommand.ExecuteAsync();
                // Toggling favourite replaces the listed item, so the old item object is no longer
                // in Connections. The updated entry is taken from the first item, which the test
                // expects to be the new favourite.
                Assert.DoesNotContain(listed, dialog.Connections);
                entry = dialog.Connections[0].ConnectionEntry;
                Assert.True(entry.IsFavorite);
                entry.IsAutostart = true;
                history.AddOrUpdateEntry(entry);

                // A new model instance reads from storage rather than from the registered model,
                // so both flags must have been saved.
                var restarted = new ConnectionEntriesModel();
                Assert.Contains(restarted.GetFavoriteEntries(), x => x.Id == entry.Id);
                Assert.Contains(restarted.GetAutostartEntries(), x => x.Id == entry.Id && x.Port == controller.Port);

                // --autostart alone gives settings for each autostart entry. This entry's settings
                // are picked by OriginalEntry.Id.
                var settings = SimpleIoc.Default.GetInstance<IConnectionEstablishmentModel>()
                    .CreateConnectSettingsFromCommandLineArguments(CommandLine.ParseArguments(new[] { "--autostart" }))
                    .Single(x => x.OriginalEntry.Id == entry.Id);
                var result = await ConnectTests.ConnectAsync(settings);
                Assert.Equal(Communication.Common.Client.ConnectResultCode.Success, result.ResultCode);
                await SimpleIoc.Default.GetInstance<IDataSourceManager>().CloseDataSourceAsync(result.DataSourceInfo.SourceId, true, true);
            }
            finally
            {
                // This runs even when an assert fails. entry may by then be the copy taken from
                // the dialog's list, which carries the same Id.
                entry.IsAutostart = false;
                history.AddOrUpdateEntry(entry);
                history.DeleteEntry(entry);
            }
        }
    }
}
