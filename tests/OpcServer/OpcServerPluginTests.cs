using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Communication.Common.Caching;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Legacy.ProtocolImpl;
using Communication.Legacy.Util;
using Communication.Manager;
using Communication.Plugin;
using LegacyController;
using Opc.UaFx;
using Opc.UaFx.Server;
using Plugin.OPC.Server;
using Plugin.OPC.Server.Configuration;
using Plugin.OPC.Server.Manager;
using Plugin.OPC.Server.Nodes;
using Visualization.Tests.CommunicationManager;
using Xunit;
using ConfigStatus = Plugin.OPC.Server.Configuration.StaticNodeConfigurationResult.ConfigStatus;

namespace Visualization.Tests.OpcServer
{
    /// <summary>
    /// The OPC server plug-in, started behind the SDK licence check, with a connection to the
    /// legacy controller stand-in.
    /// </summary>
    public sealed class OpcServerPluginTests : IAsyncLifetime
    {
        private sealed class NoTexts : ILanguageFileResolver
        {
            public string GetString(ITextId resourceKey, ConnectionCacheKey connectionKey) => null;
        }

        private sealed class Conversion : IValueConversionUtil
        {
            public string ToString(in ValueAndDescriptor valueAndDescriptor) => valueAndDescriptor.Value?.ToString();
            public string ToString(in DayOfWeek dayOfWeek) => dayOfWeek.ToString();
            public string ToStringWithUnit(in ValueAndDescriptor valueAndDescriptor) => ToString(valueAndDescriptor);
            public string ToUnitString(in ValueAndDescriptor valueAndDescriptor) => string.Empty;

            public bool TryConvertToBooleanValue(in IValue value, out bool boolValue)
            {
                boolValue = value is BooleanValue b && b.Value;
                return value is BooleanValue;
            }

            public bool TryConvertToNumericValue(in IValue value, out double numericValue)
            {
                numericValue = value is FloatValue f ? f.Value : value is IntValue i ? i.Value : double.NaN;
                return !double.IsNaN(numericValue);
            }
        }

        private static readonly FieldInfo IS_LICENSED = typeof(OpcServerPlugin).GetField("_IsLicensed", BindingFlags.NonPublic | BindingFlags.Static);

        private readonly ControllerServer _Controller = new ControllerServer(true);
        private readonly BoilerConnectionsManager _Manager = new BoilerConnectionsManager();
        private OpcServerPlugin _Plugin;
        private ConnectionCacheKey? _CacheKey;

        public Task InitializeAsync() => Task.CompletedTask;

        public async Task DisposeAsync()
        {
            if (_Plugin != null)
            {
                await _Plugin.StopAsync();
            }

            await _Manager.DisposeAsync();
            _Controller.Dispose();
            if (_CacheKey != null)
            {
                BoilerConnectionsManagerTests.DeleteCache(_CacheKey.Value);
            }
        }

        /// <summary>
        /// The SDK licence is refused by the stand-in, so the plug-in is started as if the check had
        /// passed once in this process.
        /// </summary>
        private async Task StartBehindLicenceCheckAsync(NetworkCredential credentials)
        {
            IS_LICENSED.SetValue(null, true);
            var settings = new OpcServerSettings { AddressSettings = new OpcServerAddressSettings { ServerPort = 4840, UrlSuffix = "visu" }, Credentials = credentials };
            _Plugin = new OpcServerPlugin(null, settings);
            await _Plugin.StartAsync(new NoTexts(), new Conversion());
        }

        private T Field<T>(string name) => (T)typeof(OpcServerPlugin).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_Plugin);

        private static IEnumerable<IOpcNode> Descendants(IOpcNode node) => node.Children().SelectMany(x => Descendants(x).Prepend(x));

        private static void WaitUntil(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(15))
            {
                Thread.Sleep(100);
            }

            Assert.True(condition());
        }

        [Fact]
        public void TheSdkLicenceCheckRefusesThePlugin()
        {
            IS_LICENSED.SetValue(null, false);
            var settings = new OpcServerSettings { AddressSettings = new OpcServerAddressSettings() };

            Assert.Throws<InvalidOperationException>(() => new OpcServerPlugin(new SecureString(), settings));
        }

        [Fact]
        public async Task AConnectionIsServedMappedReportedAndRemoved()
        {
            await StartBehindLicenceCheckAsync(null);
            var (_, connection) = await BoilerConnectionsManagerTests.OpenAsync(_Manager, _Controller, new TestLanguageFileHandler());
            _CacheKey = connection.ConnectionInfo.CacheKey;
            string connectionId = connection.ConnectionInfo.ConnectionId;
            bool? hasMappingErrors = null;
            _Plugin.OnHasStaticConfigurationErrorsChanged += x => hasMappingErrors = x;

            await _Plugin.AddConnectionAsync(connection);

            var server = Field<Opc.UaFx.Server.OpcServer>("_OpcServer");
            var nodeManager = Field<NodeManager>("_NodeManager");
            OpcConnectionNode node = nodeManager.GetConnectionNodes().Single();
            Assert.Equal("000005567", node.Name.Value);
            Assert.True(_Plugin.TryGetConnectionNodePath(connection, true, out string path));
            Assert.Equal("opc.tcp://localhost:4840/visu/000005567/staticValues/", path);

            string temperatureId = UniqueIdUtil.ToUniqueId(1, MenuEntryDisplayType.IntegerReadonly);
            var temperature = Descendants(node.ComponentRootNode).OfType<OpcVariableNode>().First(x => ((OpcNodeMetaInfo)x.Tag).ValueDescriptor.Id == temperatureId);
            WaitUntil(() => temperature.Status.Code == OpcStatusCode.Good);
            Assert.InRange((float)temperature.Value, 60.9f, 69.1f);
            Assert.Contains(server.ReportedEvents, x => x.Name.Value == "ErrorLogReceived" && x.Message == "Water pressure low" && x.Severity == (OpcEventSeverity)500);
            Assert.Contains(server.ReportedEvents, x => x.Message == "Machine event for '000005567': The machine was added.");

            var configuration = new StaticNodesConfiguration();
            configuration.AddNodeConfiguration(new StaticNodeConfigurationEntry(1, temperatureId, 0, 100));
            configuration.AddNodeConfiguration(new StaticNodeConfigurationEntry(1, temperatureId, 0, 100));
            configuration.AddNodeConfiguration(new StaticNodeConfigurationEntry(2, "unknown", 0, 100));
            configuration.AddNodeConfiguration(new StaticNodeConfigurationEntry(3, " ", 0, 100));
            Assert.True(await _Plugin.ApplyMappingConfigurationAsync(connectionId, configuration));

            var result = node.LastStaticNodeConfigurationResult;
            Assert.Equal(new[] { 1, 1, 1, 1 }, new[] { ConfigStatus.Applied, ConfigStatus.DuplicatePosition, ConfigStatus.NotFound, ConfigStatus.Invalid }.Select(x => result.GetStaticConfigEntries(x).Count));
            var slots = node.Children().Single(x => x.Name.Value == "staticValues").Children().Cast<OpcStaticMappedValueNode>().ToList();
            Assert.Equal(30, slots.Count);
            Assert.Equal((OpcStatusCode.Good, temperature.DisplayName, OpcDataType.Float), (slots[0].Status.Code, slots[0].DisplayName, slots[0].DataType));
            Assert.InRange((float)slots[0].Value, 60.9f, 69.1f);
            Assert.Equal((100d, 0d), (slots[0].InstrumentRange.High, slots[0].InstrumentRange.Low));
            Assert.Equal(OpcStatusCode.BadOutOfService, slots[1].Status.Code);
            Assert.True(hasMappingErrors);
            Assert.Equal(new[] { connectionId }, _Plugin.GetStaticConfigurationErrorConnectionIds());

            // Adding the connection again replaces its node on the server.
            await _Plugin.AddConnectionAsync(connection);
            Assert.NotSame(node, Assert.Single(nodeManager.GetConnectionNodes()));

            await _Plugin.RemoveConnectionAsync(connectionId);

            Assert.Empty(nodeManager.GetConnectionNodes());
            Assert.DoesNotContain(node, nodeManager.GetRootNode().Children());
            Assert.Equal(OpcStatusCode.BadOutOfService, temperature.Status.Code);
            Assert.False(hasMappingErrors);
            Assert.Contains(server.ReportedEvents, x => x.Message == "Machine event for '000005567': The machine was removed.");
        }

        [Fact]
        public async Task OnlySessionsOfTheConfiguredUserAreCounted()
        {
            await StartBehindLicenceCheckAsync(new NetworkCredential("opc", "secret"));
            var server = Field<Opc.UaFx.Server.OpcServer>("_OpcServer");
            var changes = new List<(long, ConnectedClientsChangedEventArgs.Trigger)>();
            _Plugin.OnConnectedClientsChanged += (_, e) => changes.Add((e.ConnectedClients, e.EventTrigger));

            server.OpenSession(new OpcIdentity(new NetworkCredential("opc", "wrong")));
            server.OpenSession(new OpcIdentity(null));
            OpcSession session = server.OpenSession(new OpcIdentity(new NetworkCredential("opc", "secret")));
            Assert.Equal(1, _Plugin.ConnectedClients);
            server.CloseSession(session);
            await _Plugin.StopAsync();
            _Plugin = null;

            Assert.Equal(new[] { (1L, ConnectedClientsChangedEventArgs.Trigger.Connect), (0L, ConnectedClientsChangedEventArgs.Trigger.Disconnect) }, changes);
        }
    }
}
