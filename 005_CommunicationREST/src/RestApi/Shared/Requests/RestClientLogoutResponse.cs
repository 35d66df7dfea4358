/*
 * Logout result with no payload, where only the status code tells success from failure.
 */
using Communication.Common.Api.Requests;
using static Communication.Common.Api.Requests.ResponseState;

namespace Communication.REST.RestApi.Shared.Requests
{
    internal sealed class RestClientLogoutResponse : AbstractResponse
    {
        public RestClientLogoutResponse(StatusCode code) : base(code) { }
    }
}
