/*
 * Response reporting the power state the boiler was set to. Success goes through the status-code
 * base constructor with Success, and the error constructor leaves State at its type's default
 * value.
 */
namespace Communication.Common.Api.Requests.System
{
    /// <summary>
    /// A response for <see cref="RemoteControlRequest"/>
    /// </summary>
    public sealed class RemoteControlResponse : AbstractResponse
    {
        /// <summary>
        /// Gets the state the boiler is now set to
        /// </summary>
        public PowerState State { get; }

        /// <summary>
        /// Creates a new instance of <see cref="RemoteControlResponse"/>
        /// </summary>
        /// <param name="state">the new state of the boiler</param>
        public RemoteControlResponse(PowerState state) : base(ResponseState.StatusCode.Success)
        {
            // Passing Success explicitly behaves like the parameterless base constructor and
            // writes no log line.
            State = state;
        }

        /// <summary>
        /// Creates a new instance of <see cref="RemoteControlResponse"/>
        /// </summary>
        /// <param name="responseCode">The response code</param>
        public RemoteControlResponse(ResponseState.StatusCode responseCode) : base(responseCode)
        {
        }
    }
}
