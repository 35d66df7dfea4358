namespace Communication.Common.Api.Requests.Login
{
    /// <summary>
    /// A response for <see cref="LogoutRequest"/>
    /// </summary>
    public sealed class LogoutResponse : AbstractResponse
    {
        /// <summary>
        /// Creates a new instance of <see cref="LogoutResponse"/>. This is used when the logout was successful
        /// </summary>
        public LogoutResponse() : base(ResponseState.StatusCode.Success)
        {
        }

        /// <summary>
        /// Creates a new instance of <see cref="LogoutResponse"/> with the given response code
        /// </summary>
        /// <param name="responseCode">the response code</param>
        public LogoutResponse(ResponseState.StatusCode responseCode) : base(responseCode)
        {
        }
    }
}
