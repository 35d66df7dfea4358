using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.System;
using Communication.REST.RestApi;
using Communication.REST.RestApi.Shared;
using Communication.REST.RestApi.Shared.Requests;
using Communication.REST.State;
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

                var path = context.Request.Url.AbsolutePath;
                _Requests[path] = context.Request;
                _Bodies[path] = new StreamReader(context.Request.InputStream).ReadToEnd();
                var (status, body) = path switch
                {
                    "/api/v1/versions" => (200, "{ 'softwareVersion': '1.2.3', 'restApiVersion': '0.0.9', 'modelApiProtocolVersion': '0.0.1', 'modelApiDataVersion': '0.2.5' }"),
                    "/api/v1/dateTime" => (200, "{ 'success': true }"),
                    "/api/v1/deviceId" => (401, "{ 'error': 'AuthenticationRequired' }"),
                    _ => (404, "")
                };
                var bytes = Encoding.UTF8.GetBytes(body.Replace('\'', '"'));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        private IRestApi GetApi(int port)
        {
            var configuration = new ApiConfiguration($"http://127.0.0.1:{port}/api/v1", "paired-key") { Timeout = TimeSpan.FromSeconds(5) };
            return RestApiFactory.GetApi(RestApiFactory.LatestApiVersion, configuration, new Context());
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

        public void Dispose()
        {
            _Listener.Close();
        }
    }
}
