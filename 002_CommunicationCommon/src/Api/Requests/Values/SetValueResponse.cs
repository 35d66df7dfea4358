/*
 * Response to a value write. Success carries the value and whether the boiler's previous value
 * changed, while failure carries only the status code. Both constructors go through
 * AbstractResponse, so State and TimeStamp are set either way.
 */
namespace Communication.Common.Api.Requests.Values
{
    /// <summary>
    /// A response for <see cref="SetValueRequest"/>
    /// </summary>
    public class SetValueResponse : AbstractResponse
    {
        /// <summary>
        /// Gets the value. If the request was unsuccesful, this might be <see langword="null"/>.
        /// </summary>
        public Common.Values.IValue Value { get; }

        /// <summary>
        /// Gets a value indicating whether the previous value was updated to be <see cref="Value"/>.
        /// </summary>
        public bool Changed { get; }

        /// <summary>
        /// Creates a new instance of <see cref="SetValueResponse"/> to represent a (possibly changed) value
        /// </summary>
        /// <param name="value">The value that was tried to set</param>
        /// <param name="changed">Indicates whether the previous value was updated to be the new one</param>
        public SetValueResponse(Common.Values.IValue value, bool changed) : base()
        {
            // Success and change are independent: a successful response can still report Changed
            // as false.
            Value = value;
            Changed = changed;
        }

        /// <summary>
        /// Creates a new instance of <see cref="SetValueResponse"/> to represent an error
        /// </summary>
        /// <param name="responseCode">the code of the error</param>
        public SetValueResponse(ResponseState.StatusCode responseCode) : base(responseCode)
        {
            // Value is never assigned on this path and so stays null.
            Changed = false;
        }
    }
}
