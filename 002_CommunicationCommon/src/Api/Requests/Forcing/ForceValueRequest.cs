/*
 * Forces a single value by reusing SetValueRequest's value and cancellation token. Process is
 * overridden so that `this` has the static type ForceValueRequest. Overload resolution then picks
 * the ForceValueRequest overload rather than the SetValueRequest one.
 */
using System.Threading;
using Communication.Common.Api.Requests.Values;
using Communication.Common.Values;
using Communicator.Response;
using static Communication.Common.Api.Requests.ResponseState;

namespace Communication.Common.Api.Requests.Forcing
{
    public sealed class ForceValueRequest : SetValueRequest
    {
        public ForceValueRequest(IValue value, CancellationToken cancellationToken = default) : base(value, cancellationToken)
        {
        }
        
        protected override IResponse Process()
        {
            return ApiClient.ProcessRequest(this);
        }

        /// <summary>
        /// This override makes failures produce a ForceValueResponse, which is the type the force
        /// overload returns, instead of the base SetValueResponse.
        /// </summary>
        internal override IResponse CreateResponse(StatusCode statusCode)
        {
            return new ForceValueResponse(statusCode);
        }
    }
    
    public class ForceValueResponse : SetValueResponse
    {
        public ForceValueResponse(IValue value, bool changed) : base(value, changed)
        {
        }

        public ForceValueResponse(StatusCode responseCode) : base(responseCode)
        {
        }
    }
}
