using System.Threading;

using Communicator;
using Communicator.Response;

namespace Communication.Common.Api.Requests.System
{
    /// <summary>
    /// A request to get the current date and time of the boiler
    /// </summary>
    public sealed class GetSystemDateTimeRequest : AbstractRequest
    {
        /// <summary>
        /// Creates a new instance of <see cref="GetSystemDateTimeRequest"/>
        /// </summary>
        public GetSystemDateTimeRequest(CancellationToken cancellationToken = default)
            : base(cancellationToken)
        {
        }

        /// <inheritdoc />
        protected override IResponse Process() => ApiClient.ProcessRequest(this);

        /// <inheritdoc />
        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
            => new GetSystemDateTimeResponse(statusCode);
    }
}
