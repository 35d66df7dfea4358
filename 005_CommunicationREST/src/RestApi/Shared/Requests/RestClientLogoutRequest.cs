/*
 * Internal logout request; CreateResponse wraps the status code in a RestClientLogoutResponse so
 * GetErrorResponse returns the type ExecuteRequest expects.
 */
using System.Threading;
using static Communication.Common.Api.Requests.ResponseState;
using Communicator.Response;

namespace Communication.REST.RestApi.Shared.Requests
{
    internal sealed class RestClientLogoutRequest : AbstractInternalRequest
    {
        public RestClientLogoutRequest(CancellationToken cancellationToken = default) : base(cancellationToken) { }

        internal override IResponse CreateResponse(StatusCode statusCode)
        {
            return new RestClientLogoutResponse(statusCode);
        }
    }
}
