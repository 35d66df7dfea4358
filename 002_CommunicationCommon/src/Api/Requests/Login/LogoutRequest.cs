using System.Threading;

using Communicator;
using Communicator.Response;

namespace Communication.Common.Api.Requests.Login
{
    /// <summary>
    /// A request to logout
    /// </summary>
    public sealed class LogoutRequest : AbstractRequest
    {
        /// <summary>
        /// Creates a new instance of <see cref="LogoutRequest"/>
        /// </summary>
        /// <param name="cancellationToken">A cancellation token for the request</param>
        public LogoutRequest(CancellationToken cancellationToken = default)
            : base(cancellationToken)
        {
        }

        /// <inheritdoc />
        protected override IResponse Process() => ApiClient.ProcessRequest(this);

        /// <inheritdoc />
        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
            => new LogoutResponse(statusCode);
    }
}
