using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.System;
using Communication.Common.Client;
using Communication.REST.Client;
using Communication.REST.Exceptions;
using Communication.REST.ModelApi.Data;
using Communication.REST.ModelApi.Data.Shared;
using Communication.REST.ModelApi.Protocol;
using Communication.REST.ModelApi.Protocol.Shared;
using Communication.REST.RestApi;
using Communication.REST.RestApi.Shared;
using Communication.REST.RestApi.Shared.Requests;
using Communication.REST.State;
using Communication.REST.State.States;
using Communication.REST.WebSocket;
using Common;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Visualization.Tests.Rest
{
    /// <summary>
    /// The generated client of the REST API against a loopback HTTP listener playing the device.
    /// </summary>
    public sealed class RestClientTests : IDisposable
    {
        private readonly HttpListener _Listener = new HttpListener();
        private readonly ConcurrentDictionary<string, HttpListenerRequest> _Requests = new ConcurrentDictionary<string, HttpListenerRequest>();
        private readonly ConcurrentDictionary<string, string> _Bodies = new ConcurrentDictionary<string, string>();
        private readonly int _Port = FreePort();
        private readonly TaskCompletionSource _FirstMessageHandled = new TaskCompletionSource();
        private int _ErrorHistorySize = 1;

        public RestClientTests()
        {
            _Listener.Prefixes.Add($"http://127.0.0.1:{_Port}/");
            _Listener.Start();
            Task.Run(ServeAsync);
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private async Task ServeAsync()
        {
            while (_Listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _Listener.GetContextAsync(); }
                catch (Exception) { return; }

                if (context.Request.IsWebSocketRequest)
                {
                    _ = ServeWebSocketAsync(context);
                    continue;
                }
                var path = context.Request.Url.AbsolutePath;
                _Requests[path] = context.Request;
                _Bodies[path] = new StreamReader(context.Request.InputStream).ReadToEnd();
                var (status, body) = path switch
                {
                    "/api/v1/versions" => (200, "{ 'softwareVersion': '1.2.3', 'restApiVersion': '0.0.9', 'modelApiProtocolVersion': '0.0.1', 'modelApiDataVersion': '0.2.5' }"),
                    "/api/v1/dateTime" => (200, "{ 'success': true }"),
                    "/api/v1/deviceId" => (401, "{ 'error': 'AuthenticationRequired' }"),
                    "/api/v1/modelApi" => (200, new JObject { { "message", ErrorHistoryReply(JObject.Parse((string)JObject.Parse(_Bodies[path])["message"])) } }.ToString()),
                    _ => (404, "")
                };
                var bytes = Encoding.UTF8.GetBytes(body.Replace('\'', '"'));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        /// <summary>
        /// The device's websocket: pushes "first", and "second" once the first has been handled.
        /// </summary>
        private async Task ServeWebSocketAsync(HttpListenerContext context)
        {
            var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            await socket.SendAsync(Encoding.UTF8.GetBytes("first"), System.Net.WebSockets.WebSocketMessageType.Text, true, default);
            await _FirstMessageHandled.Task;
            await socket.SendAsync(Encoding.UTF8.GetBytes("second"), System.Net.WebSockets.WebSocketMessageType.Text, true, default);
            try { await socket.ReceiveAsync(new byte[16], default); }
            catch (Exception) { }
        }

        /// <summary>
        /// Fails on every delivery of the first message, as a message the protocol cannot read does.
        /// </summary>
        private sealed class FailingOnFirstReceiver : IWebSocketReceiveCallback, IWebSocketStatusListener
        {
            public readonly ConcurrentQueue<string> Messages = new ConcurrentQueue<string>();
            public readonly ManualResetEventSlim SecondReceived = new ManualResetEventSlim();
            public TaskCompletionSource FirstHandled;

            public void OnMessageReceived(in WebSocketMessage message)
            {
                Messages.Enqueue(message.JsonString);
                if (message.JsonString == "second") SecondReceived.Set();
                if (message.JsonString != "first") return;
                FirstHandled.TrySetResult();
                throw new InvalidOperationException("unreadable message");
            }

            public void OnWebSocketStateChanged(WebSocketState state) { }
        }

        /// <summary>
        /// The device's answer to an error history request: one occurred error of a history of
        /// <see cref="_ErrorHistorySize"/> entries.
        /// </summary>
        private string ErrorHistoryReply(JObject request)
        {
            var custom = (JObject)request["_Payload"]["_Custom"];
            var error = JObject.Parse(@"{ '_Id': 'e', '_Type': 'Error', 'ErrorSeverity': 1, 'TimeStamp': 1700000000, 'ErrorDescription': 'txt_err',
                'ErrorKey': { '_Id': 'k', '_Type': 'ErrorKey', 'ErrorOrigin': 'boiler/0', 'ErrorGroup': 1, 'ErrorId': 42 } }");
            var history = new JObject { { "_Id", "h" }, { "_Type", "ErrorHistory" }, { "ErrorHistorySize", _ErrorHistorySize }, { "ErrorHistoryEntries", new JArray(
                new JObject { { "_Id", "he" }, { "_Type", "ErrorHistoryEntry" }, { "TimeStamp", 1700000000 }, { "ErrorEvent", 1 }, { "Error", error } }) } };
            return MessageProtocolTests.Reply(request, 7, new JObject { { "_Custom", new JObject {
                { "_CustomCode", custom["_CustomCode"] }, { "_CustomPayload", new JArray(history) }, { "_Result", new JObject { { "_ResultCode", 0 } } } } } });
        }

        private IRestApi GetApi(int port, Context context = null)
        {
            var configuration = new ApiConfiguration($"http://127.0.0.1:{port}/api/v1", "paired-key") { Timeout = TimeSpan.FromSeconds(5) };
            return RestApiFactory.GetApi(RestApiFactory.LatestApiVersion, configuration, context ?? new Context());
        }

        [Fact]
        public void VersionsAreRequestedAndParsed()
        {
            var response = GetApi(_Port).ProcessRequest(new GetSystemVersionsRequest());

            Assert.Equal(ResponseState.StatusCode.Success, response.StatusCode);
            Assert.Equal(new Version(1, 2, 3), response.SoftwareVersion);
            Assert.Equal(new Version(0, 2, 5), response.ModelApiDataVersion);
            var request = _Requests["/api/v1/versions"];
            Assert.Equal("GET", request.HttpMethod);
            Assert.Equal("application/json", request.Headers["Accept"]);
            Assert.True(Guid.TryParse(request.Headers["X-Request-ID"], out _));
            // /versions is the one call sent without authentication.
            Assert.Null(request.Headers["x-api-key"]);
        }

        [Fact]
        public void DateTimeIsPutAsJsonWithTheApiKey()
        {
            var time = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);

            var response = GetApi(_Port).ProcessRequest(new SetSystemDateTimeRequest(time));

            Assert.Equal(ResponseState.StatusCode.Success, response.StatusCode);
            var request = _Requests["/api/v1/dateTime"];
            Assert.Equal("PUT", request.HttpMethod);
            Assert.Equal("paired-key", request.Headers["x-api-key"]);
            Assert.StartsWith("application/json", request.ContentType);
            Assert.Equal(time, JObject.Parse(_Bodies["/api/v1/dateTime"])["dateTime"].Value<DateTime>().ToUniversalTime());
        }

        [Fact]
        public void HttpErrorsAndMissingAnswersBecomeStatusCodes()
        {
            Assert.Equal(ResponseState.StatusCode.Unauthorized, GetApi(_Port).ProcessRequest(new GetDeviceIdRequest()).StatusCode);
            Assert.Equal(ResponseState.StatusCode.Timeout, GetApi(FreePort()).ProcessRequest(new GetDeviceIdRequest()).StatusCode);
        }

        [Theory]
        [InlineData(1, 1)]
        [InlineData(101, 2)]
        public async Task ErrorLogIsReadThroughTheModelApiPageByPage(int historySize, int pages)
        {
            _ErrorHistorySize = historySize;
            var context = new Context { ModelApiImpl = await MessageProtocolTests.GetProtocolAsync() };

            var response = GetApi(_Port, context).ProcessRequest(new GetErrorLogsRequest());

            Assert.Equal(ResponseState.StatusCode.Success, response.StatusCode);
            // The device answers each page of up to 100 entries with one entry.
            Assert.Equal(pages, response.ErrorLogs.Count);
            var entry = response.ErrorLogs.First();
            Assert.Equal(new ErrorEntryKey { Id = 42, Path = "boiler/0", Group = ErrorGroup.Boiler }, entry.Error.Key);
            Assert.Equal(ErrorLogEventFlags.Created, entry.EventFlags);
            Assert.Equal("POST", _Requests["/api/v1/modelApi"].HttpMethod);
        }

        [Fact]
        public async Task AVersionOfTwoPartsIsNotSupported()
        {
            var configuration = new ApiConfiguration($"http://127.0.0.1:{_Port}/api/v1", "paired-key");
            var converter = (IModelApiDtoConverter)await TemplateConverterTests.GetParserAsync();

            Assert.Throws<VersionNotSupportedException>(() => RestApiFactory.GetApi(new Version(0, 1), configuration, new Context()));
            Assert.Throws<VersionNotSupportedException>(() => ModelApiProtocolFactory.GetApi(new Version(0, 1), converter));
            await Assert.ThrowsAsync<VersionNotSupportedException>(() => ModelApiDtoConverterFactory.GetConverterAsync(new Version(0, 1)));
        }

        [Fact]
        public void AWebSocketMessageWhoseHandlingFailsIsNotDeliveredAgain()
        {
            var receiver = new FailingOnFirstReceiver { FirstHandled = _FirstMessageHandled };
            var socket = new WebSocketWrapper(receiver, receiver, null);

            Assert.True(socket.Connect(new Uri($"ws://127.0.0.1:{_Port}/ws")));
            var didReceiveSecond = receiver.SecondReceived.Wait(TimeSpan.FromSeconds(5));
            socket.Disconnect("done");

            Assert.True(didReceiveSecond);
            Assert.Equal(new[] { "first", "second" }, receiver.Messages);
        }

        [Fact]
        public async Task ShutdownEndsAfterAConnectCancelledAtItsStart()
        {
            using var manager = new SessionManager();
            var arguments = new IpEndPointConnectArgumentsBuilder(BoilerControllerType.Nxg, Communication.Common.Data.Language.English, new IPEndPoint(IPAddress.Loopback, FreePort())).Build();

            Assert.Equal(ConnectResultCode.Cancelled, await manager.InitAsync(arguments, null, new CancellationToken(true)));
            await manager.ShutdownAsync().WaitAsync(TimeSpan.FromSeconds(5));
        }

        [Fact]
        public async Task AnErrorLogMessageOfTheDeviceRaisesTheNewErrorLogEvent()
        {
            using var client = new RestApiClient();
            var context = (Context)typeof(RestApiClient).GetField("_Context", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client);
            context.ModelApiImpl = await MessageProtocolTests.GetProtocolAsync();
            ErrorLogEntry received = null;
            client.OnNewErrorLog += (_, e) => received = e.Entry;
            var push = Encoding.UTF8.GetBytes(ErrorHistoryReply(new JObject { { "_MessageCode", 9 }, { "_MessageId", null },
                { "_Payload", new JObject { { "_Custom", new JObject { { "_CustomCode", (int)ModelApiEventCode.ErrorsChanged } } } } } }));

            ((IWebSocketReceiveCallback)client).OnMessageReceived(new WebSocketMessage(push, push.Length));

            Assert.Equal(42, received?.Error.Key.Id);
        }

        /// <summary>
        /// A connect state that runs the time step of a connect on its own.
        /// </summary>
        private sealed class TimeSyncState : AbstractConnectState
        {
            public TimeSyncState(Context context) : base(context) { }
            public override State State => State.Connected;
            public ConnectResultCode Synchronize(ConnectArguments arguments) => ConnectSynchronizeTime(arguments, null, default);
        }

        [Fact]
        public void AFailedTimeSyncKeepsTheTimeDifference()
        {
            var context = new Context();
            context.RestApiImpl = GetApi(FreePort(), context);
            var arguments = new IpEndPointConnectArgumentsBuilder(BoilerControllerType.Nxg, Communication.Common.Data.Language.English, new IPEndPoint(IPAddress.Loopback, _Port))
                .SetSynchronizeTime(ConnectArguments.TimeSyncOption.SyncTimeOfController).Build();
            Context.TimeDifference = TimeSpan.Zero;

            new TimeSyncState(context).Synchronize(arguments);

            Assert.Equal(TimeSpan.Zero, Context.TimeDifference);
        }

        public void Dispose()
        {
            _Listener.Close();
        }
    }
}
