/*
 * Sends customer details and boiler identity to be stored, and returns the pair in the response.
 * The request holds both objects unchanged and routes itself through ApiClient. CreateResponse
 * supplies a status-only response for outcomes with no data.
 */
using System.Threading;
using Communicator.Response;
using static Communication.Common.Api.Requests.ResponseState;

namespace Communication.Common.Api.Requests.Info
{
    public sealed class SetCustomerInfoRequest : AbstractRequest
    {
        public CustomerInformation CustomerInformation { get; }
        public BoilerInformation BoilerInformation { get; }

        public SetCustomerInfoRequest(CustomerInformation customerInfo, BoilerInformation boilerInfo, CancellationToken cancellationToken = default) : base(cancellationToken)
        {
            CustomerInformation = customerInfo;
            BoilerInformation = boilerInfo;
        }

        protected override IResponse Process()
        {
            return ApiClient.ProcessRequest(this);
        }

        internal override IResponse CreateResponse(StatusCode statusCode)
        {
            return new SetCustomerInfoResponse(statusCode);
        }
    }

    public sealed class SetCustomerInfoResponse : AbstractResponse
    {
        public CustomerInformation? CustomerInformation { get; }
        public BoilerInformation? BoilerInformation { get; }

        /// <summary>
        /// The objects returned here are the ones the processing side passes in. They are not
        /// necessarily the same instances as the ones in the request.
        /// </summary>
        public SetCustomerInfoResponse(CustomerInformation customerInfo, BoilerInformation boilerInfo)
        {
            CustomerInformation = customerInfo;
            BoilerInformation = boilerInfo;
        }

        /// <summary>
        /// Both parts are null on a status-only response, so callers must check the status before
        /// using them.
        /// </summary>
        public SetCustomerInfoResponse(StatusCode responseCode) : base(responseCode)
        {
            CustomerInformation = null;
            BoilerInformation = null;
        }
    }
}
