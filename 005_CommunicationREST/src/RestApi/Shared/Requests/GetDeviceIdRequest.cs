/*
 * Internal request for the device id; CreateResponse builds a GetDeviceIdResponse carrying only
 * the given status code, as GetErrorResponse needs.
 */
using System.Threading;
using static Communication.Common.Api.Requests.ResponseState;
using Communicator.Response;

namespace Communication.REST.RestApi.Shared.Requests
{
    internal sealed class GetDeviceIdRequest : AbstractInternalRequest
    {
        public GetDeviceIdRequest(CancellationToken cancellationToken = default) : base(cancellationToken) { }

        internal override IResponse CreateResponse(StatusCode statusCode)
        {
            return new GetDeviceIdResponse(statusCode);
        }
    }
}
