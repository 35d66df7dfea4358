using System.Threading;

using Communicator;
using Communicator.Response;

namespace Communication.Common.Api.Requests.System
{
    /// <summary>
    /// Represents a ping request that will check whether a server which responds to API calls is there of not
    /// </summary>
    public sealed class PingRequest : AbstractRequest
    {
        /// <summary>
        /// Creates a new instance of <see cref="PingRequest"/>
        /// </summary>
        public PingRequest(CancellationToken cancellationToken = default)
            : base(cancellationToken)
        {
        }

        /// <inheritdoc />
        protected override IResponse Process() => ApiClient.ProcessRequest(this);

        /// <inheritdoc />
        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode) => new PongResponse(statusCode);
    }
}
