/*
 * Reads the stored customer details and boiler identity in one call. Process hands the request to
 * ApiClient. The response carries both objects on success, and on a status-only outcome it carries
 * neither.
 */
using System.Threading;
using Communicator.Response;
using static Communication.Common.Api.Requests.ResponseState;

namespace Communication.Common.Api.Requests.Info
{
    public sealed class GetCustomerInfoRequest : AbstractRequest
    {
        public GetCustomerInfoRequest(CancellationToken cancellationToken = default) : base(cancellationToken)
        {
        }

        protected override IResponse Process()
        {
            return ApiClient.ProcessRequest(this);
        }

        internal override IResponse CreateResponse(StatusCode statusCode)
        {
            return new GetCustomerInfoResponse(statusCode);
        }
    }

    public sealed class GetCustomerInfoResponse : AbstractResponse
    {
        public CustomerInformation? CustomerInformation { get; }
        public BoilerInformation? BoilerInformation { get; }

        /// <summary>
        /// This constructor uses the parameterless base constructor, so the status is
        /// AbstractResponse's default.
        /// </summary>
        public GetCustomerInfoResponse(CustomerInformation customerInfo, BoilerInformation boilerInfo)
        {
            CustomerInformation = customerInfo;
            BoilerInformation = boilerInfo;
        }

        /// <summary>
        /// Both parts are null on this path, which is why the properties are declared nullable.
        /// Check the status before dereferencing them.
        /// </summary>
        public GetCustomerInfoResponse(StatusCode responseCode) : base(responseCode)
        {
            CustomerInformation = null;
            BoilerInformation = null;
        }
    }
}
