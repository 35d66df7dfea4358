/*
 * Internal request for the UI structure; CreateResponse wraps a status code in a
 * GetUiStructureResponse, the type GetErrorResponse is expected to return for it.
 */
using System.Threading;
using static Communication.Common.Api.Requests.ResponseState;
using Communicator.Response;

namespace Communication.REST.RestApi.Shared.Requests
{
    internal sealed class GetUiStructureRequest : AbstractInternalRequest
    {
        public GetUiStructureRequest(CancellationToken cancellationToken = default) : base(cancellationToken) { }

        internal override IResponse CreateResponse(StatusCode statusCode)
        {
            return new GetUiStructureResponse(statusCode);
        }
    }
}
