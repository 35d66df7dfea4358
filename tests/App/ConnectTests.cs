/*
 * Runs the connect path step by step. Command line options become settings, the model's private
 * static GetConnectArguments, called by reflection, turns them into ConnectArguments, and
 * OpenConnectionAsync on the data source manager opens the connection. The theory covers both
 * controller types, a wrong code and a server that no longer listens. A serial port that cannot be
 * opened is a separate fact. ConnectionHistoryTests also uses ConnectAsync from here.
 */
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Communication.Common.Api.Requests;
using Communication.Common.Client;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using LegacyController;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Initializing;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.ConnectionEstablishment;
using Xunit;

namespace Visualization.Tests.App
{
    /// <summary>
    /// Connects as the connect dialog does: the start options become connect settings, the connection model turns
    /// them into connect arguments, and the data source manager opens the connection through the connections manager.
    /// (The model's CreateConnectionAsync names WPF dialog types, so it cannot run without WPF; the steps it joins are run here.)
    /// </summary>
    [Collection("App")]
    public class ConnectTests
    {
        /// <summary>
        /// Always uses serial-network mode on 127.0.0.1. Single fails if the model returns no
        /// settings or several.
        /// </summary>
        internal static ConnectionSettings SettingsFromCommandLine(string type, int port, int code)
        {
            var arguments = CommandLine.ParseArguments(new[] { "--mode", "serial-network", "--type", type, "--host", "127.0.0.1", "--port", port.ToString(), "--code", code.ToString() });
            return SimpleIoc.Default.GetInstance<IConnectionEstablishmentModel>().CreateConnectSettingsFromCommandLineArguments(arguments).Single();
        }

        internal static Task<ConnectResult> ConnectAsync(ConnectionSettings settings)
        {
            // GetConnectArguments is non-public and static, so it is looked up by name. If it is
            // renamed, GetMethod returns null and this line throws at run time.
            var arguments = (ConnectArguments)typeof(ConnectionEstablishmentModel).GetMethod("GetConnectArguments", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { settings });
            return SimpleIoc.Default.GetInstance<IDataSourceManager>().OpenConnectionAsync(arguments, SimpleIoc.Default.GetInstance<ILanguageManager>(), null, null, CancellationToken.None);
        }

        [Theory]
        [InlineData("sps", 1234, true, ConnectResultCode.Success)]
        [InlineData("ltc", 1234, true, ConnectResultCode.Success)]
        [InlineData("ltc", 9999, true, ConnectResultCode.InvalidLoginCredentials)]
        [InlineData("sps", 1234, false, ConnectResultCode.InterfaceError)]
        public async Task ReadmeExampleConnects(string type, int code, bool isReachable, ConnectResultCode expected)
        {
            // true starts the LTC variant of the server and false the SPS one.
            using var controller = new ControllerServer(type == "ltc");
            var port = controller.Port;
            // For the unreachable case the port is read first and then the server is disposed, so
            // the connect goes to a port where nothing listens and must end in InterfaceError.
            if (!isReachable)
            {
                controller.Dispose();
            }

            var result = await ConnectAsync(SettingsFromCommandLine(type, port, code));

            Assert.Equal(expected, result.ResultCode);
            if (result.WasSuccessful)
            {
                var sourceId = result.DataSourceInfo.SourceId;
                var connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(sourceId);
                // Code 1234 logs in with Expert permission on this server.
                Assert.Equal(Permission.Expert, connection.StatusInfo.CurrentPermission);
                Assert.Contains(SimpleIoc.Default.GetInstance<IDataSourceManager>().GetLiveDataSourceInfos(), x => x.SourceId == sourceId);
                // The connection is closed again, and the close must report success.
                Assert.True((await SimpleIoc.Default.GetInstance<IDataSourceManager>().CloseDataSourceAsync(sourceId, true, true)).WasSuccessful);
            }
        }

        [Fact]
        public async Task ASerialPortThatCannotBeOpenedIsAnInterfaceError()
        {
            // COM99 is expected to be impossible to open. The connect therefore fails at the
            // interface before any login result.
            var arguments = CommandLine.ParseArguments(new[] { "--mode", "serial", "--type", "ltc", "--port", "COM99", "--code", "1234" });
            var settings = SimpleIoc.Default.GetInstance<IConnectionEstablishmentModel>().CreateConnectSettingsFromCommandLineArguments(arguments).Single();

            Assert.Equal(ConnectResultCode.InterfaceError, (await ConnectAsync(settings)).ResultCode);
        }
    }
}
