/*
 * A successful login carries a WebSocket URL and a JWT token, both stored as given with status Ok,
 * while the status-code constructor leaves both null.
 */
using Communication.Common.Api.Requests;
using static Communication.Common.Api.Requests.ResponseState;

namespace Communication.REST.RestApi.Shared.Requests
{
    internal sealed class RestClientLoginResponse : AbstractResponse
    {
        public string WebSocketUrl { get; }
        public string JwtToken { get; }

        public RestClientLoginResponse(string webSocketUrl, string jwtToken) : base(StatusCode.Success)
        {
            WebSocketUrl = webSocketUrl;
            JwtToken = jwtToken;
        }

        public RestClientLoginResponse(StatusCode code) : base(code) { }
    }
}
