/*
 * Response to a reset, reporting the method used and whether the reset worked. Both are separate
 * from the status: the success constructor always sets Success, even when resetSuccess is false.
 */
namespace Communication.Common.Api.Requests.Reset
{
    /// <summary>
    /// A response for <see cref="ResetRequest"/>
    /// </summary>
    public sealed class ResetResponse : AbstractResponse
    {
        /// <summary>
        /// Gets the <see cref="ResetMethod"/> used for reset
        /// </summary>
        public ResetMethod Method { get; }
        
        /// <summary>
        /// Gets whether the reset was successful or not
        /// </summary>
        public bool ResetSuccessful { get; }
        
        /// <summary>
        /// Creates a new instance of <see cref="ResetResponse"/>
        /// </summary>
        /// <param name="method">The <see cref="ResetMethod"/> used for reset</param>
        /// <param name="resetSuccess">Whether the reset was successful or not</param>
        public ResetResponse(ResetMethod method, bool resetSuccess) : base(ResponseState.StatusCode.Success)
        {
            // Here Success means the exchange worked; ResetSuccessful holds the outcome of the
            // reset itself.
            Method = method;
            // On the error path both properties keep their defaults, so ResetSuccessful is false
            // there.
            ResetSuccessful = resetSuccess;
        }

        /// <summary>
        /// Creates a new instance of <see cref="ResetResponse"/>
        /// </summary>
        /// <param name="responseCode">The response code</param>
        public ResetResponse(ResponseState.StatusCode responseCode) : base(responseCode)
        {
        }
    }
}
