/*
 * Internal pairing request; CreateResponse yields a PairDeviceResponse carrying only the status
 * code, so error results have neither API key nor certificate.
 */
using System.Threading;
using static Communication.Common.Api.Requests.ResponseState;
using Communicator.Response;

namespace Communication.REST.RestApi.Shared.Requests
{
    internal sealed class PairDeviceRequest : AbstractInternalRequest
    {
        public PairDeviceRequest(CancellationToken cancellationToken = default) : base(cancellationToken) { }

        internal override IResponse CreateResponse(StatusCode statusCode)
        {
            return new PairDeviceResponse(statusCode);
        }
    }
}
