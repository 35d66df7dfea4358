using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Communication.Common.Api;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Client;
using Common;
using Communication.Common.Data;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using LegacyController;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Checksum;
using Visualization.App.Model.Common.Licensing;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Diagnosis.Errors;
using Xunit;

namespace Visualization.Tests.App
{
    /// <summary>
    /// The error log of a controller, as the error log screen runs it through the error logs model.
    /// </summary>
    [Collection("App")]
    public class ErrorLogTests
    {
        public ErrorLogTests(AppFixture fixture)
        {
        }

        /// <summary>
        /// Opens the connection as the connection establishment model does after its dialogs (its own
        /// method names a WPF type), hands it to the job and closes the source afterwards.
        /// </summary>
        internal static async Task RunConnectedAsync(ControllerServer controller, Func<IBoilerConnection, string, Task> job)
        {
            var arguments = new IpEndPointConnectArgumentsBuilder(BoilerControllerType.Ltc3200, Language.English, new IPEndPoint(IPAddress.Loopback, controller.Port))
                .SetLoginCredentials(new UserCodeCredentials(1234)).Build();
            var dataSources = SimpleIoc.Default.GetInstance<IDataSourceManager>();
            var result = await dataSources.OpenConnectionAsync(arguments, SimpleIoc.Default.GetInstance<ILanguageManager>(), null, null, CancellationToken.None);
            Assert.True(result.WasSuccessful, result.ResultCode.ToString());
            var sourceId = result.DataSourceInfo.SourceId;
            try
            {
                await job(SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(sourceId), sourceId);
            }
            finally
            {
                await dataSources.CloseDataSourceAsync(sourceId, true, true);
            }
        }

        [Fact]
        public async Task ErrorsAreFetchedReceivedAcknowledgedAndExportedWithChecksum()
        {
            using var controller = new ControllerServer(true);
            await RunConnectedAsync(controller, async (connection, sourceId) =>
            {
                var model = SimpleIoc.Default.GetInstance<IErrorLogsModel>();
                var info = model.AvailableSources.Single(x => x.SourceId == sourceId);
                var entries = await model.FetchErrorLogEntriesAsync(info, CancellationToken.None);
                Assert.Contains(entries, x => (x.Code, x.Type, x.State) == (35, ErrorEntryType.Warning, ErrorEntryState.Present));

                // Two errors that arrive together both reach the live list, one a poll.
                var received = new System.Collections.Concurrent.ConcurrentQueue<ErrorEntryEventArgs>();
                var both = new TaskCompletionSource();
                EventHandler<ErrorEntryEventArgs> onReceived = (_, e) => { received.Enqueue(e); if (received.Count == 2) both.TrySetResult(); };
                model.OnErrorLogReceived += onReceived;
                controller.AddError(51);
                controller.AddError(52, "Return temperature too low");
                await both.Task.WaitAsync(TimeSpan.FromSeconds(10));
                model.OnErrorLogReceived -= onReceived;
                var newError = received.First();
                Assert.Equal(new[] { (51, ErrorEntryState.Present, sourceId), (52, ErrorEntryState.Present, sourceId) }, received.Select(x => (x.Entry.Code, x.Entry.State, x.SourceId)));

                // The screen offers acknowledging for this controller; the licensed feature stays off, so
                // the request is sent behind that check, as the screen sends it.
                Assert.True(connection.IsFeatureSupported(IBoilerApi.ApiFeature.AcknowledgeError) && !ViewFeatureManager.Instance.IsFaultAcknowledge);
                Assert.True((await connection.AcknowledgeErrorAsync(new AcknowledgeErrorRequest(newError.Entry.Key))).Acknowledged);
                entries = await model.FetchErrorLogEntriesAsync(info, CancellationToken.None);
                Assert.Equal(ErrorEntryState.Acknowledged, entries.Single(x => x.Code == 51).State);

                // The export's save dialog takes this filter, and refuses one that is no description|pattern pair.
                Assert.EndsWith("|*.fpr", SimpleIoc.Default.GetInstance<ILanguageManager>().GetString("TXT_ERROR_LOGS_FILE_FILTER"));
                var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".fpr");
                try
                {
                    var header = FileHeader.CreateBuilder().SetBoilerId(connection.ConnectionInfo.BoilerId).Build();
                    var exported = entries.OrderBy(x => x.Timestamp).ToList();
                    var progress = new System.Collections.Generic.List<double>();
                    Assert.True((await model.ExportErrorLogsAsync(file, exported, header, ChecksummingCsvExporter.ChecksumMode.Append, (_, e) => progress.Add(e.Progress))).WasSuccessful);
                    Assert.Equal(100d, progress.Last());
                    var (imported, importedHeader) = await ImportAsync(file);
                    Assert.Equal((ChecksumState.Valid, 5567L), (importedHeader.ChecksumState, importedHeader.BoilerId));
                    Assert.Equal(exported.Select(Row), imported.Select(Row));

                    File.WriteAllText(file, File.ReadAllText(file).Replace(";051;", ";052;"));
                    Assert.Equal(ChecksumState.Invalid, (await ImportAsync(file)).Header.ChecksumState);
                }
                finally
                {
                    File.Delete(file);
                }
            });
        }

        /// <summary>
        /// A file without a checksum imports unverified, one marked invalid (a re-export of a changed
        /// file) stays invalid; a message over several lines comes back whole.
        /// </summary>
        [Theory]
        [InlineData("None", ChecksumState.Unverified)]
        [InlineData("AppendInvalid", ChecksumState.Invalid)]
        public async Task ReExportedFilesKeepTheirChecksumState(string mode, ChecksumState state)
        {
            var entries = new[] { new ErrorEntry(new DateTime(2026, 1, 2, 3, 4, 5), ErrorEntryType.Alert, ErrorEntryState.Solved, 7, ErrorEntryScope.Delivery, "Auger blocked" + Environment.NewLine + "Check the auger") };
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".fpr");
            try
            {
                var model = SimpleIoc.Default.GetInstance<IErrorLogsModel>();
                Assert.True((await model.ExportErrorLogsAsync(file, entries, FileHeader.CreateBuilder().Build(), Enum.Parse<ChecksummingCsvExporter.ChecksumMode>(mode), null)).WasSuccessful);
                var (imported, header) = await ImportAsync(file);
                Assert.Equal(state, header.ChecksumState);
                Assert.Equal(entries.Select(Row), imported.Select(Row));
            }
            finally
            {
                File.Delete(file);
            }
        }

        private static string Row(ErrorEntry x) => $"{x.Timestamp:dd.MM.yyyy HH:mm:ss};{x.Code};{x.Type};{x.State};{x.Scope};{x.Message}";

        /// <summary>
        /// Imports the file as the title bar's import does and reads it as the error log screen does.
        /// </summary>
        private static async Task<(System.Collections.Generic.IReadOnlyList<ErrorEntry> Entries, FileHeader Header)> ImportAsync(string file)
        {
            var dataSources = SimpleIoc.Default.GetInstance<IDataSourceManager>();
            var result = await dataSources.ImportFileAsync(file, null, CancellationToken.None);
            Assert.True(result.WasSuccessful, result.ResultCode.ToString());
            var entries = await SimpleIoc.Default.GetInstance<IErrorLogsModel>().FetchErrorLogEntriesAsync(result.DataSourceInfo, CancellationToken.None);
            Assert.True((await dataSources.CloseDataSourceAsync(result.DataSourceInfo.SourceId)).WasSuccessful);
            Assert.DoesNotContain(dataSources.GetImportedDataSourceInfos(), x => x.SourceId == result.DataSourceInfo.SourceId);
            return (entries, result.DataSourceInfo.FileHeader);
        }
    }
}
