using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Communication.Common.Caching;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using LegacyController;
using Opc.UaFx;
using Opc.UaFx.Server;
using Plugin.OPC.Server;
using Plugin.OPC.Server.Configuration;
using Plugin.OPC.Server.Manager;
using Plugin.OPC.Server.Nodes;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Plugins;
using Visualization.App.Model.Plugins.OpcServer;
using Visualization.App.Model.Plugins.OpcServer.Config;
using Xunit;

namespace Visualization.Tests.App
{
    /// <summary>
    /// The OPC UA plug-in manager as the main view model starts it, with the plug-in begun behind the
    /// SDK licence check (its key stays a placeholder, the stand-in refuses every key).
    /// </summary>
    [Collection("App")]
    public class OpcUaTests
    {
        private const BindingFlags PRIVATE = BindingFlags.NonPublic | BindingFlags.Instance;

        public OpcUaTests(AppFixture fixture) { }

        private static async Task<IBoilerConnection> ConnectAsync(ControllerServer controller)
        {
            var result = await ConnectTests.ConnectAsync(ConnectTests.SettingsFromCommandLine("sps", controller.Port, 1234));
            Assert.True(result.WasSuccessful, result.ResultCode.ToString());
            return SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(result.DataSourceInfo.SourceId);
        }

        private static void WaitUntil(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(50);
            }

            Assert.True(condition());
        }

        [Fact]
        public async Task ConnectionsAreServedWithTheirSavedMappingAndRemoved()
        {
            var manager = SimpleIoc.Default.GetInstance<IOpcUaPluginManager>();
            var dataSources = SimpleIoc.Default.GetInstance<IDataSourceManager>();
            manager.Initialize(null);
            typeof(OpcServerPlugin).GetField("_IsLicensed", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
            // With the credentials the manager reads from the settings (no user name by default).
            var credentials = (NetworkCredential)typeof(OpcUaPluginManager).GetMethod("GetServerCredentialSettings", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            var plugin = new OpcServerPlugin(null, new OpcServerSettings { AddressSettings = new OpcServerAddressSettings { ServerPort = 4840, UrlSuffix = IOpcUaPluginManager.SERVER_URL_SUFFIX }, Credentials = credentials });
            typeof(OpcUaPluginManager).GetField("_OpcUaServerPlugin", PRIVATE).SetValue(manager, plugin);
            using var controller = new ControllerServer(false);
            string connectionId = null;
            ConnectionCacheKey? cacheKey = null;
            try
            {
                // As StartOpcServerAsync goes on once the plug-in exists (its busy-address dialog is WPF).
                await plugin.StartAsync(SimpleIoc.Default.GetInstance<ILanguageManager>(), ValueConversionUtilProxy.Instance());
                typeof(OpcUaPluginManager).GetProperty(nameof(manager.IsRunning)).SetValue(manager, true);

                var connection = await ConnectAsync(controller);
                (connectionId, cacheKey) = (connection.ConnectionInfo.ConnectionId, connection.ConnectionInfo.CacheKey);
                WaitUntil(() => plugin.TryGetConnectionNodePath(connection, false, out _));
                Assert.Equal("opc.tcp://localhost:4840/visu/000005567/staticValues/", manager.GetServerUrl(connection, true));

                // An anonymous client is let in and counted; the boiler status node shows the controller's state.
                ((Opc.UaFx.Server.OpcServer)typeof(OpcServerPlugin).GetField("_OpcServer", PRIVATE).GetValue(plugin)).OpenSession(new OpcIdentity(null));
                Assert.Equal(1, manager.ConnectedClients);
                var nodes = (NodeManager)typeof(OpcServerPlugin).GetField("_NodeManager", PRIVATE).GetValue(plugin);
                var status = nodes.GetConnectionNodes().Single().Children().OfType<OpcVariableNode>().Single(x => ((OpcNodeMetaInfo)x.Tag).ValueDescriptor.Id == "boiler_status");
                WaitUntil(() => status.Status.Code == OpcStatusCode.Good);
                Assert.False(string.IsNullOrEmpty((string)status.Value));
                Assert.Equal(SimpleIoc.Default.GetInstance<ILanguageManager>().GetString("TXT_GEN_HEADER_BOILERSTATE"), status.DisplayName);

                var node = new StaticNodeConfiguration { Position = 3, Caption = "Flow", AssignedId = "no such value", InstrumentRangeMin = -0.5, InstrumentRangeMax = 120.25, Unit = "°C" };
                var settings = new ExtendedOpcServerSettings(new[] { node });
                Assert.True((await manager.SaveServerSettingsAsync(connection, settings)).WasSuccessful);
                Assert.Equal(new[] { node }, (await manager.LoadSavedServerSettingsAsync(connection)).StaticNodeConfigurations);
                Assert.True(await manager.ApplyServerSettingsAsync(connection, settings));
                Assert.Equal(new[] { connectionId }, manager.GetStaticConfigurationErrorConnectionIds());

                await dataSources.CloseDataSourceAsync(connectionId, true, true);
                Assert.Empty(manager.GetStaticConfigurationErrorConnectionIds());

                // Added again, the connection gets its saved mapping.
                connectionId = (await ConnectAsync(controller)).ConnectionInfo.ConnectionId;
                WaitUntil(() => manager.GetStaticConfigurationErrorConnectionIds().Contains(connectionId));
                await dataSources.CloseDataSourceAsync(connectionId, true, true);
                Assert.Empty(manager.GetStaticConfigurationErrorConnectionIds());
            }
            finally
            {
                await dataSources.CloseDataSourceAsync(connectionId ?? string.Empty, true, true);
                string file = cacheKey == null ? null : Path.Combine(CacheDirectoryUtil.GetCacheDirectory(cacheKey.Value), "opc_config.xml");
                if (File.Exists(file))
                {
                    File.Delete(file);
                }

                await manager.ShutdownAsync();
            }

            Assert.False(manager.IsRunning);
        }
    }
}
