/*
 * Request asking the boiler to switch to a given PowerState. The constructor only stores the
 * state, Process hands the request to ApiClient, and CreateResponse builds a RemoteControlResponse
 * carrying just a status code.
 */
using System.Threading;

using Communicator;
using Communicator.Response;

namespace Communication.Common.Api.Requests.System
{
    /// <summary>
    /// A request to set the remote control state of the boiler (i.e. to turn it off)
    /// </summary>
    public sealed class RemoteControlRequest : AbstractRequest
    {
        /// <summary>
        /// Gets the state the boiler should be set to
        /// </summary>
        public PowerState State { get; }

        /// <summary>
        /// Creates a new instance of <see cref="RemoteControlRequest"/>
        /// </summary>
        /// <param name="state">the new state of the boiler</param>
        /// <param name="cancellationToken">A cancellation token for the request</param>
        public RemoteControlRequest(PowerState state, CancellationToken cancellationToken = default)
            : base(cancellationToken)
        {
            // No validation; any PowerState value is stored unchanged.
            State = state;
        }

        /// <inheritdoc />
        protected override IResponse Process() => ApiClient.ProcessRequest(this);

        /// <inheritdoc />
        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
            => new RemoteControlResponse(statusCode);
    }
}
