/*
 * Switches the boiler's forcing mode on or off and reports the resulting state. The request routes
 * itself through ApiClient. The response carries Enabled on success and false otherwise.
 */
using System.Threading;
using Communicator.Response;
using static Communication.Common.Api.Requests.ResponseState;

namespace Communication.Common.Api.Requests.Forcing
{
    public sealed class EnableForcingRequest : AbstractRequest
    {
        public bool ActivateForcing { get; }

        public EnableForcingRequest(bool enable, CancellationToken cancellationToken = default) : base(cancellationToken)
        {
            ActivateForcing = enable;
        }

        protected override IResponse Process()
        {
            return ApiClient.ProcessRequest(this);
        }

        internal override IResponse CreateResponse(StatusCode statusCode)
        {
            return new EnableForcingResponse(statusCode);
        }
    }

    public sealed class EnableForcingResponse : AbstractResponse
    {
        public bool Enabled { get; }

        /// <summary>
        /// This constructor uses the parameterless base constructor, so the status is
        /// AbstractResponse's default.
        /// </summary>
        public EnableForcingResponse(bool enabled)
        {
            Enabled = enabled;
        }

        public EnableForcingResponse(StatusCode responseCode) : base(responseCode)
        {
            // false here cannot be told apart from a successful disable unless the status code is
            // checked.
            Enabled = false;
        }
    }
}
