namespace Communication.Common.Api.Requests.System
{
    /// <summary>
    /// Represents a response to a ping request <see cref="PingRequest"/>
    /// </summary>
    public sealed class PongResponse : AbstractResponse
    {
        /// <summary>
        /// Creates a new instance of <see cref="PongResponse"/>. With this response, it is assumed that the ping is successful
        /// </summary>
        public PongResponse()
        {
        }

        /// <summary>
        /// Creates a new instance of <see cref="PongResponse"/> with the given response code. 
        /// </summary>
        /// <param name="responseCode">The response code indicating the success, i.e. <code>ResponseCode.Success</code>.</param>
        public PongResponse(ResponseState.StatusCode responseCode) : base(responseCode)
        {
        }
    }
}
