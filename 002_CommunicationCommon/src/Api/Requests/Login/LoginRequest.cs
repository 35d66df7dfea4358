/*
 * Request that logs in with any kind of LoginCredentials. The credentials are stored as given,
 * Process hands the request to ApiClient, and CreateResponse builds a LoginResponse carrying only
 * a status code.
 */
using System.Threading;

using Communicator;
using Communicator.Response;

namespace Communication.Common.Api.Requests.Login
{
    /// <summary>
    /// A request to login
    /// </summary>
    public sealed class LoginRequest : AbstractRequest
    {
        /// <summary>
        /// Gets the <see cref="LoginCredentials"/> for this request
        /// </summary>
        public LoginCredentials Credentials { get; }
        
        /// <summary>
        /// Creates a new instance of <see cref="LoginRequest"/>
        /// </summary>
        /// <param name="credentials">the credentials</param>
        /// <param name="cancellationToken">A cancellation token for the request</param>
        public LoginRequest(LoginCredentials credentials, CancellationToken cancellationToken = default)
            : base(cancellationToken)
        {
            // No null check; the same credentials object is held, not a clone.
            Credentials = credentials;
        }
        
        /// <inheritdoc />
        protected override IResponse Process() => ApiClient.ProcessRequest(this);

        /// <inheritdoc />
        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
            => new LoginResponse(statusCode);
    }
}
