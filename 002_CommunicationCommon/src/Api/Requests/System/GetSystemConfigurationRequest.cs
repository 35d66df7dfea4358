using System.Threading;

using Communication.Common.Data.Configuration;
using Communicator.Response;
using Communicator;

namespace Communication.Common.Api.Requests.System
{
    /// <summary>
    /// Represents a request that fetches the current configuration settings - such as heating mode etc. To set a changed version of it, use <see cref="SetSystemConfigurationRequest"/>
    /// </summary>
    public sealed class GetSystemConfigurationRequest : AbstractRequest
    {
        /// <summary>
        /// Creates a new <see cref="GetSystemConfigurationRequest"/> which will get the current <see cref="ISystemConfiguration"/> from the boiler
        /// </summary>
        /// <param name="cancellationToken">A cancellation token for the request</param>
        public GetSystemConfigurationRequest(CancellationToken cancellationToken = default)
            : base(cancellationToken)
        {
        }

        /// <inheritdoc />
        protected override IResponse Process() => ApiClient.ProcessRequest(this);

        /// <inheritdoc />
        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
            => new GetSystemConfigurationResponse(statusCode);
    }
}
