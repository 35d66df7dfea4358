/*
 * Request that resets the room device with a chosen ResetMethod. The method is stored as given,
 * Process hands the request to ApiClient, and CreateResponse builds a ResetResponse with only a
 * status code.
 */
using System.Threading;

using Communicator;
using Communicator.Response;

namespace Communication.Common.Api.Requests.Reset
{
    /// <summary>
    /// A request to reset the room device
    /// </summary>
    public sealed class ResetRequest : AbstractRequest
    {
        /// <summary>
        /// Gets the <see cref="ResetMethod"/> for this request
        /// </summary>
        public ResetMethod Method { get; }

        /// <summary>
        /// Creates a new instance of <see cref="ResetRequest"/>
        /// </summary>
        /// <param name="method">the <see cref="ResetMethod"/> for this request</param>
        /// <param name="cancellationToken">A cancellation token for the request</param>
        public ResetRequest(ResetMethod method, CancellationToken cancellationToken = default)
            : base(cancellationToken)
        {
            // The method is not validated.
            Method = method;
        }

        /// <inheritdoc />
        protected override IResponse Process() => ApiClient.ProcessRequest(this);

        /// <inheritdoc />
        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
            => new ResetResponse(statusCode);
    }
}
