/*
 * Checks how start arguments become connect settings. CommandLine.ParseArguments turns the
 * option/value pairs into an arguments object, and the connection model that the shared App
 * fixture registered in SimpleIoc turns that object into settings. One test traces a full argument
 * set to a single settings entry. The other shows what the parser does with an unknown option and
 * with a last option that has no value.
 */
using System.Net;
using Common;
using Communication.Common.Api.Requests.Login;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.Initializing;
using Visualization.App.Model.ConnectionEstablishment;
using Visualization.App.Model.History.Dao;
using Xunit;

namespace Visualization.Tests.App
{
    /// <summary>
    /// The command line of the start, turned into connect settings by the connection model.
    /// </summary>
    [Collection("App")]
    public class CommandLineTests
    {

        /// <summary>
        /// The items are read as option/value pairs in order. Each value follows its option.
        /// </summary>
        private static readonly string[] README_EXAMPLE = { "--mode", "serial-network", "--type", "sps", "--host", "127.0.0.1", "--port", "4001", "--code", "1234" };

        [Fact]
        public void ReadmeExampleBecomesConnectSettings()
        {
            var arguments = CommandLine.ParseArguments(README_EXAMPLE);

            // Assert.Single fails if the model gives no settings entry or more than one for these
            // arguments.
            var settings = Assert.Single(SimpleIoc.Default.GetInstance<IConnectionEstablishmentModel>().CreateConnectSettingsFromCommandLineArguments(arguments));
            Assert.Equal(ConnectionType.LegacyOverEthernet, settings.ConnectMode);
            Assert.Equal(BoilerControllerType.Sps4000, settings.BoilerControllerType);
            Assert.Equal(IPAddress.Loopback, settings.DeviceIpAddress);
            Assert.Equal(4001, settings.NetworkPort);
            // The --code value must end up as UserCodeCredentials in the login. IsType fails for
            // any other credential type.
            Assert.Equal(1234, Assert.IsType<UserCodeCredentials>(settings.LoginCredentials).UserCode);
        }

        [Fact]
        public void UnknownOptionIsSkippedAndMissingValueLeavesItsOptionUnset()
        {
            // The parser does not know --colour, and red is skipped along with it. --code is the
            // last item, so it has no value.
            var arguments = CommandLine.ParseArguments(new[] { "--colour", "red", "--mode", "serial-network", "--type", "sps", "--host", "127.0.0.1", "--port", "4001", "--code" });

            Assert.Equal(ConnectionModeEnum.SerialOverEthernet, arguments.ConnectionMode);
            Assert.Equal(ControllerTypeEnum.Sps4000, arguments.ControllerType);
            Assert.Equal((ushort)4001, arguments.Port);
            // Mode, type, host and port are all set, but with no user code the parameters still do
            // not count as valid for a connection.
            Assert.Null(arguments.LoginUserCode);
            Assert.False(arguments.HasValidConnectionParameters());
        }
    }
}
