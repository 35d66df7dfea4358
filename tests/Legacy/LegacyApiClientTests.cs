/*
 * Tests the legacy ApiClient and its lower layers over an EthernetAdapter to a ControllerServer on
 * a loopback port. ConnectAsync builds a server for either an Ltc3200 or an Sps4000 controller,
 * plus a client with a two-second adapter timeout, and connects with a user code. It stores both
 * in fields, so Dispose can delete the cache directory for the connected version and boiler id
 * before disposing client and server. Other tests reach below the client: Rs232ProtocolApi for
 * paged lists, OperationHandler for echo and pushed errors, and the scaling and unique id helpers.
 * Two tests use a bare TcpListener instead, either staying silent or writing hand-built reply
 * frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Api.Requests.System;
using Communication.Common.Caching;
using Communication.Common.Api.Requests.Values;
using Communication.Common.Client;
using Communication.Common.Data;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Legacy.Client;
using Communication.Legacy.InternalApi;
using Communication.Legacy.ProtocolImpl;
using Communication.Legacy.ProtocolImpl.MessageBuilder.Common;
using Communication.Legacy.ProtocolImpl.MessageBuilder.Sps;
using Communication.Legacy.Util;
using Communication.Medium;
using LegacyController;
using Xunit;
using Permission = Communication.Common.Api.Requests.Permission;
using Version = Communication.Common.Data.Version;

namespace Visualization.Tests.Legacy
{
    /// <summary>
    /// Drives the legacy API client over a TCP adapter against the controller stand-in.
    /// </summary>
    public sealed class LegacyApiClientTests : IDisposable
    {
        /// <summary>
        /// Set only by tests that open a server or client; otherwise null, which is why Dispose
        /// checks both fields.
        /// </summary>
        private ControllerServer _Server;
        private ApiClient _Client;

        /// <summary>
        /// ltc picks both the server flavour and the controller type, so the two always match. A
        /// failed connect ends the test at the assertion.
        /// </summary>
        private async Task<ApiClient> ConnectAsync(bool ltc, int userCode = 1234)
        {
            _Server = new ControllerServer(ltc);
            var type = ltc ? BoilerControllerType.Ltc3200 : BoilerControllerType.Sps4000;
            _Client = new ApiClient(new EthernetAdapter(IPAddress.Loopback, _Server.Port, TimeSpan.FromSeconds(2)), type);
            var arguments = new IpEndPointConnectArgumentsBuilder(type, Language.German, new IPEndPoint(IPAddress.Loopback, _Server.Port))
                .SetLoginCredentials(new UserCodeCredentials(userCode)).SetDoDeleteCache(true).Build();
            Assert.Equal(ConnectResultCode.Success, await _Client.ConnectAsync(arguments, CancellationToken.None));
            return _Client;
        }

        public void Dispose()
        {
            // A version still equal to ZeroVersion means none was read, so no cache key is built
            // from it.
            if (_Client != null && _Client.BoilerSoftwareVersion != Version.ZeroVersion)
            {
                CommunicationCacheManager.DeleteDirectory(new ConnectionCacheKey(_Client.BoilerSoftwareVersion, _Client.BoilerInformation.BoilerId), true, true, true);
            }

            _Client?.Dispose();
            _Server?.Dispose();
        }

        /// <summary>
        /// Builds the unique id string that value requests take, from a raw id and a display type.
        /// </summary>
        private static string Id(short rawId, MenuEntryDisplayType type) => UniqueIdUtil.ToUniqueId(rawId, type);

        [Theory]
        [InlineData(true, ComponentType.HeatingCircuit)]
        [InlineData(false, ComponentType.MixedConfiguration)]
        public async Task ConnectReadsVersionCustomerDataRightsAndComponents(bool ltc, ComponentType expectedType)
        {
            var client = await ConnectAsync(ltc);

            Assert.Equal(ltc ? new Version(53, 4, 5, 20) : new Version(2, 10, 0, 3), client.BoilerSoftwareVersion);
            Assert.Equal(5567, client.BoilerInformation.BoilerId);
            Assert.Equal(Permission.Expert, client.CurrentPermission);
            // For the Sps4000 case the expected type is MixedConfiguration in both Contains
            // checks, while the Ltc3200 case must contain both HeatingCircuit and Boiler.
            var components = client.ProcessRequest(new GetComponentsRequest()).Components;
            Assert.Contains(components, x => x.Type == expectedType);
            Assert.Contains(components, x => x.Type == (ltc ? ComponentType.Boiler : ComponentType.MixedConfiguration));
        }

        [Fact]
        public async Task ConnectRefusesAnUnknownUserCode()
        {
            _Server = new ControllerServer(true);
            _Client = new ApiClient(new EthernetAdapter(IPAddress.Loopback, _Server.Port, TimeSpan.FromSeconds(2)), BoilerControllerType.Ltc3200);
            // No cache deletion is requested here. User code 9999 is expected to end in
            // InvalidLoginCredentials.
            var arguments = new IpEndPointConnectArgumentsBuilder(BoilerControllerType.Ltc3200, Language.German, new IPEndPoint(IPAddress.Loopback, _Server.Port))
                .SetLoginCredentials(new UserCodeCredentials(9999)).Build();

            Assert.Equal(ConnectResultCode.InvalidLoginCredentials, await _Client.ConnectAsync(arguments, CancellationToken.None));
        }

        [Fact]
        public async Task ConnectRefusesAnOutdatedOrSilentController()
        {
            // The server is built as Sps4000 while the client asks for Ltc3200, and the connect
            // reports this as an outdated device protocol.
            _Server = new ControllerServer(false);
            var arguments = new IpEndPointConnectArgumentsBuilder(BoilerControllerType.Ltc3200, Language.German, new IPEndPoint(IPAddress.Loopback, _Server.Port)).Build();
            using (var ltcClient = new ApiClient(new EthernetAdapter(IPAddress.Loopback, _Server.Port, TimeSpan.FromSeconds(2)), BoilerControllerType.Ltc3200))
            {
                Assert.Equal(ConnectResultCode.VersionIncompatibleDeviceProtocolOutdated, await ltcClient.ConnectAsync(arguments, CancellationToken.None));
            }

            // Port 0 lets the system choose a free port. The listener never accepts and never
            // writes, so the Sps4000 connect ends as NotReachable.
            var silentPeer = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            silentPeer.Start();
            using (var client = new ApiClient(new EthernetAdapter(IPAddress.Loopback, ((IPEndPoint)silentPeer.LocalEndpoint).Port, TimeSpan.FromSeconds(2)), BoilerControllerType.Sps4000))
            {
                Assert.Equal(ConnectResultCode.NotReachable, await client.ConnectAsync(arguments, CancellationToken.None));
            }

            silentPeer.Stop();
        }

        [Fact]
        public async Task GetValuesReadsScaledCurrentValuesAndParameters()
        {
            var client = await ConnectAsync(true);

            // One request mixes a current value, a parameter and the named id boiler_status. Each
            // comes back as its own value type.
            var response = client.ProcessRequest(new GetValuesRequest(new[]
            {
                Id(1, MenuEntryDisplayType.IntegerReadonly), Id(20, MenuEntryDisplayType.IntegerParameter), "boiler_status"
            }));

            Assert.True(response.WasSuccessful);
            var boilerTemperature = Assert.IsType<FloatValue>(response.Values.Single(x => x.Id == Id(1, MenuEntryDisplayType.IntegerReadonly)));
            Assert.InRange(boilerTemperature.Value, 60.9f, 69.1f);
            // The parameter comes back as a FloatValue already scaled, here to 21.5.
            Assert.Equal(21.5f, Assert.IsType<FloatValue>(response.Values.Single(x => x.Id == Id(20, MenuEntryDisplayType.IntegerParameter))).Value);
            Assert.Equal("Heating", Assert.IsType<IntStringPairValue>(response.Values.Single(x => x.Id == "boiler_status")).StringValue);
        }

        [Fact]
        public async Task SetValueWritesAParameterAndReturnsTheControllerValue()
        {
            var client = await ConnectAsync(false);
            var id = Id(10, MenuEntryDisplayType.IntegerParameter);

            // Written as Int32T. The response carries the controller's value after the write, and
            // a fresh read returns the same 80.
            var response = client.ProcessRequest(new SetValueRequest(new IntValue(id, DateTime.Now, 80, true, IntValue.IntType.Int32T)));

            Assert.True(response.WasSuccessful);
            Assert.Equal(80, ((IntValue)response.Value).Value);
            Assert.Equal(80, ((IntValue)client.ProcessRequest(new GetValuesRequest(id)).Values.Single()).Value);

            var sensorId = Id(10, MenuEntryDisplayType.SensorConfigurationMenu);
            // The current sensor configuration is read first, so the write keeps its Module and
            // sets only the second part to 10. The pair read back is (5, 10).
            var sensor = (ModuleConfigurationValue)client.ProcessRequest(new GetValuesRequest(sensorId)).Values.Single();
            var written = client.ProcessRequest(new SetValueRequest(new ModuleConfigurationValue(sensorId, DateTime.Now, sensor.Value.Module, 10, true)));
            Assert.True(written.WasSuccessful);
            Assert.Equal((5, 10), ((ModuleConfigurationValue)written.Value).Value);
        }

        [Fact]
        public async Task ErrorLogIsReadAndNewErrorsArriveWithTheRoutinePoll()
        {
            var client = await ConnectAsync(true);
            // Set from the OnNewErrorLog handler, so the test waits on it instead of checking
            // newEntry at once.
            var received = new ManualResetEventSlim();
            ErrorLogEntry newEntry = null;
            client.OnNewErrorLog += (_, e) => { newEntry = e.Entry; received.Set(); };

            var logs = client.ProcessRequest(new GetErrorLogsRequest()).ErrorLogs;
            // In the server's initial log, error 35 is a created boiler warning and error 12 is
            // solved.
            var waterPressure = logs.Single(x => x.Error.Key.Id == 35);
            Assert.Equal((ErrorGroup.Boiler, Severity.Warning, ErrorLogEventFlags.Created), (waterPressure.Error.Key.Group, waterPressure.Error.Severity, waterPressure.EventFlags));
            Assert.True(logs.Single(x => x.Error.Key.Id == 12).Error.IsSolved);

            // After AddError, the 2.1 second delay lets the routine poll come due before the ping.
            // The event is then awaited for up to 5 seconds.
            _Server.AddError(51);
            await Task.Delay(2100);
            Assert.True(client.ProcessRequest(new PingRequest()).WasSuccessful);
            Assert.True(received.Wait(TimeSpan.FromSeconds(5)));
            Assert.Equal((51, Severity.Error), (newEntry.Error.Key.Id, newEntry.Error.Severity));

            // The key of the pushed entry is enough to acknowledge it.
            Assert.True(client.ProcessRequest(new AcknowledgeErrorRequest(newEntry.Error.Key)).Acknowledged);
        }

        [Fact]
        public void ListsArePagedEntryByEntryUntilTheLastEntry()
        {
            _Server = new ControllerServer(false);
            // Uses Rs232ProtocolApi directly, below ApiClient, to check the entry-by-entry paging
            // of the menu list.
            using var api = new Rs232ProtocolApi(new EthernetAdapter(IPAddress.Loopback, _Server.Port, TimeSpan.FromSeconds(2)), BoilerControllerType.Sps4000, null);

            Assert.Equal(ErrorCode.Success, api.RequestMenuEntryList(CancellationToken.None, out var menu));

            // The menu has 17 entries with ListIndex 1 to 17. The last one reports no further
            // entries, which ends the walk.
            Assert.Equal(17, menu.Count);
            Assert.Equal(Enumerable.Range(1, 17), menu.Select(x => (int)x.ListIndex));
            Assert.Equal(("Overview", "Heating times"), (menu[0].Caption, menu[16].Caption));
            Assert.False(menu[16].HasFurtherEntries());
        }

        [Fact]
        public void ControlCharactersAreEscapedAndComeBackUnchanged()
        {
            var builder = new Sps4000MessageBuilder();
            // Frames are compared byte for byte. The echo frame is longer than its two-character
            // text because of the escaped control character.
            Assert.Equal(new byte[] { 0x02, 0xFD, 0x00, 0x01, 0x20, 0x62 }, builder.Build(MessageBuilderDefs.CommandId.Ping));
            Assert.Equal(new byte[] { 0x02, 0xFD, 0x00, 0x03, 0x22, 0xFE, 0x12, 0x2B, 0x00, 0x2C }, builder.Build(new Echo { Text = "\u0011+" }));

            _Server = new ControllerServer(false);
            using var handler = new OperationHandler(new EthernetAdapter(IPAddress.Loopback, _Server.Port, TimeSpan.FromSeconds(2)), BoilerControllerType.Sps4000);
            // The text mixes several control characters. The echo must return it unchanged, which
            // exercises escaping on send and unescaping on receive.
            var text = "a\u0002b\u00FEc\u0011d\u0013e+";
            var (echo, error) = handler.Echo(new Echo { Text = text }, CancellationToken.None);

            Assert.Equal((ErrorCode.Success, text), (error, echo.Text));
        }

        [Fact]
        public void AnErrorPushedDuringAListWalkReachesTheSubscriber()
        {
            // A bare listener takes the controller's place, so the test can write exact reply
            // bytes in a chosen order.
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using var handler = new OperationHandler(new EthernetAdapter(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port, TimeSpan.FromSeconds(2)), BoilerControllerType.Sps4000);
            var pushed = new PushedMessages();
            handler.Subscribe(pushed);
            // Blocks until the handler's adapter has connected to the listener.
            using var peer = listener.AcceptTcpClient();
            var frames = new ReplyFrames();
            // The peer reads the request, then writes an error list entry followed by a menu list
            // entry with payload 0, both in one write.
            var controller = Task.Run(() =>
            {
                peer.GetStream().Read(new byte[64], 0, 64);
                var error = new byte[] { 0, 0, 51, 0x21, 1, 30, 15, 10, 5, 3, 24 }.Concat(System.Text.Encoding.Latin1.GetBytes("Flue gas"));
                peer.GetStream().Write(frames.Reply(MessageBuilderDefs.CommandId.GetErrorsListEntry, error.ToArray())
                    .Concat(frames.Reply(MessageBuilderDefs.CommandId.GetMenuListEntry, 0)).ToArray());
            });

            // The menu reply with payload 0 yields EarlyEnd. The error entry that arrived ahead of
            // it still goes to the subscriber.
            Assert.Equal(ErrorCode.EarlyEnd, handler.GetFirstListEntry(MessageBuilderDefs.CommandId.GetMenuListEntry, CancellationToken.None, out MenuListEntryReply _, 2000));
            Assert.True(pushed.ErrorReceived.Wait(TimeSpan.FromSeconds(2)));
            Assert.Equal((51, "Flue gas"), (pushed.Error.ErrorNr, pushed.Error.ErrorText));
            controller.Wait();
            listener.Stop();
        }

        /// <summary>
        /// Exposes the protected BuildFullMessage, so hand-made replies use the same framing the
        /// handler parses.
        /// </summary>
        private sealed class ReplyFrames : Sps4000MessageBuilder
        {
            public IReadOnlyList<byte> Reply(MessageBuilderDefs.CommandId id, params byte[] payload) => BuildFullMessage(id, payload);
        }

        /// <summary>
        /// Records only error pushes; the other two callbacks do nothing.
        /// </summary>
        private sealed class PushedMessages : IBoilerTriggeredMessageCallback
        {
            public readonly ManualResetEventSlim ErrorReceived = new ManualResetEventSlim();
            public ErrorListEntryReply Error;

            public void OnErrorLogReceived(ErrorListEntryReply errorListEntry)
            {
                Error = errorListEntry;
                ErrorReceived.Set();
            }

            public void OnHeatingTimeUpdateReceived(HeatingTimeListEntryReply heatingTime) { }

            public void OnParameterUpdateReceived(ParameterChangedReply parameter) { }
        }

        [Theory]
        [InlineData(215, 10, 1, 21.5)]
        [InlineData(-42, 1, 0, -42)]
        [InlineData(7, 0, 0, 7)]
        public void RawValuesAreScaledBothWays(short raw, short scaling, short decimals, double expected)
        {
            var util = new RawValueScalingUtil();
            // Registers scaling for parameter 5, and both conversions look it up by category and
            // id. Examples: raw 215 with scaling 10 and one decimal gives 21.5, while a scaling of
            // 0 returns raw 7 as 7.
            util.AddConversionInformation(new RawValueScalingInformation(5, RawValueScalingInformation.Category.Parameter, scaling, decimals));

            Assert.Equal(expected, util.ConvertFromRawValue(RawValueScalingInformation.Category.Parameter, 5, raw));
            // Converting back must reproduce the raw number to three decimal places.
            Assert.Equal(raw, util.ConvertToRawValue(RawValueScalingInformation.Category.Parameter, 5, expected), 3);
        }

        [Theory]
        [InlineData(20, 7, ValueCategory.Parameter)]
        [InlineData(3, 3, ValueCategory.CurrentValue)]
        [InlineData(56, 223, ValueCategory.TimeSchedule)]
        [InlineData(short.MaxValue, 17, ValueCategory.DigitalOutput)]
        public void UniqueIdsKeepIdAndDisplayType(short rawId, byte displayType, ValueCategory category)
        {
            var type = (MenuEntryDisplayType)displayType;
            // Each case must round-trip id and display type, and GetCategory derives the category
            // from the id alone; for example, display type 223 gives TimeSchedule. short.MaxValue
            // checks the top of the id range.
            var id = UniqueIdUtil.ToUniqueId(rawId, type);

            Assert.Equal(rawId, UniqueIdUtil.FromUniqueId(id, out var parsedType));
            Assert.Equal((type, category), (parsedType, UniqueIdUtil.GetCategory(id)));
        }
    }
}
