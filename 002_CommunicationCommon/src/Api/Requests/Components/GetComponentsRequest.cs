/*
 * Fetches every component the boiler reports, kept in two separate collections for regular and
 * hardware components. The request routes itself through ApiClient. Both collections are always
 * non-null, and they are empty arrays on a status-only response.
 */
using System.Collections.Generic;
using System.Threading;
using Communicator.Response;
using static Communication.Common.Api.Requests.ResponseState;

namespace Communication.Common.Api.Requests.Components
{
    public sealed class GetComponentsRequest : AbstractRequest
    {
        public GetComponentsRequest(CancellationToken cancellationToken = default) : base(cancellationToken)
        {
        }

        protected override IResponse Process()
        {
            return ApiClient.ProcessRequest(this);
        }

        internal override IResponse CreateResponse(StatusCode statusCode)
        {
            return new GetComponentsResponse(statusCode);
        }
    }

    public class GetComponentsResponse : AbstractResponse
    {
        public IReadOnlyCollection<Component> Components { get; }
        public IReadOnlyCollection<Component> HardwareComponents { get; }

        /// <summary>
        /// This constructor uses the parameterless base constructor, so the status is
        /// AbstractResponse's default.
        /// </summary>
        public GetComponentsResponse(IReadOnlyCollection<Component> components, IReadOnlyCollection<Component>? hardwareComponents = null)
        {
            Components = components;
            // Omitting the hardware list yields an empty array, so HardwareComponents can be
            // enumerated without a null check.
            HardwareComponents = hardwareComponents ?? global::System.Array.Empty<Component>();
        }

        public GetComponentsResponse(StatusCode responseCode) : base(responseCode)
        {
            Components = global::System.Array.Empty<Component>();
            HardwareComponents = global::System.Array.Empty<Component>();
        }
    }
}
