/*
 * Internal request for the system's version set; CreateResponse returns a
 * GetSystemVersionsResponse holding only the status code, which GetErrorResponse relies on for
 * error results.
 */
using System.Threading;
using static Communication.Common.Api.Requests.ResponseState;
using Communicator.Response;

namespace Communication.REST.RestApi.Shared.Requests
{
    internal sealed class GetSystemVersionsRequest : AbstractInternalRequest
    {
        public GetSystemVersionsRequest(CancellationToken cancellationToken = default) : base(cancellationToken) { }

        internal override IResponse CreateResponse(StatusCode statusCode)
        {
            return new GetSystemVersionsResponse(statusCode);
        }
    }
}
