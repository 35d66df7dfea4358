/*
 * Base for requests that cannot process themselves: Process always throws NotSupportedException,
 * which AbstractRestApi.GetErrorResponse maps to an Unsupported response, while subclasses still
 * supply CreateResponse.
 */
using System.Threading;
using Communication.Common.Api.Requests;
using static Communication.Common.Api.Requests.ResponseState;
using Communicator.Response;

namespace Communication.REST.RestApi.Shared.Requests
{
    internal abstract class AbstractInternalRequest : AbstractRequest
    {
        protected AbstractInternalRequest(CancellationToken cancellationToken) : base(cancellationToken) { }

        protected override IResponse Process()
        {
            throw new System.NotSupportedException(
                $"Instances of {nameof(AbstractInternalRequest)} do not support the call of {nameof(Process)}()");
        }
    }
}
