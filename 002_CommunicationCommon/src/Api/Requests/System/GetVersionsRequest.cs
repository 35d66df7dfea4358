using System.Threading;

using Communicator;
using Communicator.Response;

namespace Communication.Common.Api.Requests.System
{
    /// <summary>
    /// A request to get the <see cref="Data.Version"/>s of the boiler (such as software version, ...)
    /// </summary>
    public sealed class GetVersionsRequest : AbstractRequest
    {
        /// <summary>
        /// Creates a new instance of <see cref="GetVersionsRequest"/>
        /// </summary>
        public GetVersionsRequest(CancellationToken cancellationToken = default)
            : base(cancellationToken)
        {
        }

        /// <inheritdoc />
        protected override IResponse Process() => ApiClient.ProcessRequest(this);

        /// <inheritdoc />
        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
            => new GetVersionsResponse(statusCode);
    }
}
