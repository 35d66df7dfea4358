/*
 * Request that triggers one Function on the boiler. The constructor only stores it, Process hands
 * the request to ApiClient, and CreateResponse builds a TriggerFunctionResponse holding just a
 * status code.
 */
using System.Threading;

using Communicator;
using Communicator.Response;

namespace Communication.Common.Api.Requests.System
{
    /// <summary>
    /// A request to trigger a <see cref="Function"/> on the boiler
    /// </summary>
    public sealed class TriggerFunctionRequest : AbstractRequest
    {
        /// <summary>
        /// Gets the function which shall be triggered
        /// </summary>
        public Function Function { get; }

        /// <summary>
        /// Creates a new instance of <see cref="TriggerFunctionRequest"/>
        /// </summary>
        /// <param name="function">the <see cref="Function"/> to be triggered</param>
        /// <param name="cancellationToken">A cancellation token for the request</param>
        public TriggerFunctionRequest(Function function, CancellationToken cancellationToken = default)
            : base(cancellationToken)
        {
            // No validation; the Function value is stored unchanged.
            Function = function;
        }

        /// <inheritdoc />
        protected override IResponse Process() => ApiClient.ProcessRequest(this);

        /// <inheritdoc />
        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
            => new TriggerFunctionResponse(statusCode);
    }
}
