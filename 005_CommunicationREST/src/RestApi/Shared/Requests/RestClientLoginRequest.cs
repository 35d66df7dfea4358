/*
 * Internal login request; CreateResponse produces a RestClientLoginResponse with just the status
 * code, used when the login call fails or is unsupported.
 */
using System.Threading;
using static Communication.Common.Api.Requests.ResponseState;
using Communicator.Response;

namespace Communication.REST.RestApi.Shared.Requests
{
    internal sealed class RestClientLoginRequest : AbstractInternalRequest
    {
        public RestClientLoginRequest(CancellationToken cancellationToken = default) : base(cancellationToken) { }

        internal override IResponse CreateResponse(StatusCode statusCode)
        {
            return new RestClientLoginResponse(statusCode);
        }
    }
}
