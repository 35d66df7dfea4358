/*
 * Request that sets the boiler's release code. It stores the code, Process passes the request to
 * ApiClient, and CreateResponse builds a SetBoilerReleaseCodeResponse that holds only a status
 * code.
 */
using System.Threading;

using Communicator;
using Communicator.Response;

namespace Communication.Common.Api.Requests.System
{
    /// <summary>
    /// A request to set the release code of the boiler. You need to be logged in as installer before executing this request, otherwise the request will fail.
    /// </summary>
    public sealed class SetBoilerReleaseCodeRequest : AbstractRequest
    {
        /// <summary>
        /// Gets the boiler release code the boiler should be set to
        /// </summary>
        public BoilerReleaseCode ReleaseCode { get; }

        /// <summary>
        /// Creates a new instance of <see cref="SetBoilerReleaseCodeRequest"/>
        /// </summary>
        /// <param name="releaseCode">The release code the boiler should be set to</param>
        /// <param name="cancellationToken">A cancellation token for the request</param>
        public SetBoilerReleaseCodeRequest(BoilerReleaseCode releaseCode, CancellationToken cancellationToken = default)
            : base(cancellationToken)
        {
            // Stored without checks; the installer login the class requires is not verified here.
            ReleaseCode = releaseCode;
        }

        /// <inheritdoc />
        protected override IResponse Process() => ApiClient.ProcessRequest(this);

        /// <inheritdoc />
        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
            => new SetBoilerReleaseCodeResponse(statusCode);
    }
}
