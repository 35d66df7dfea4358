/*
 * Response to a release-code change. Success stores the code the boiler was set to, while the
 * error constructor leaves ReleaseCode at its type's default.
 */
namespace Communication.Common.Api.Requests.System
{
    /// <summary>
    /// A response for <see cref="SetBoilerReleaseCodeRequest"/>
    /// </summary>
    public sealed class SetBoilerReleaseCodeResponse : AbstractResponse
    {
        /// <summary>
        /// Gets the release code code of the boiler. This might be <see langword="null"/> if the request was not successful
        /// </summary>
        public BoilerReleaseCode ReleaseCode { get; }

        /// <summary>
        /// Creates a new <see cref="SetBoilerReleaseCodeResponse"/> which is successful
        /// </summary>
        /// <param name="code">the release code the boiler was set to</param>
        public SetBoilerReleaseCodeResponse(BoilerReleaseCode code) : base(ResponseState.StatusCode.Success)
        {
            // Success is passed explicitly to the base, which writes no log line for it.
            ReleaseCode = code;
        }

        /// <summary>
        /// Creates a new <see cref="SetBoilerReleaseCodeResponse"/> which represents an error
        /// </summary>
        /// <param name="responseCode">The response code</param>
        public SetBoilerReleaseCodeResponse(ResponseState.StatusCode responseCode) : base(responseCode)
        {
        }
    }
}
