/*
 * Response naming the function that was triggered. Success stores it, while the error constructor
 * leaves Function at its type's default value.
 */
namespace Communication.Common.Api.Requests.System
{
    /// <summary>
    /// A response for <see cref="TriggerFunctionRequest"/>
    /// </summary>
    public sealed class TriggerFunctionResponse : AbstractResponse
    {
        /// <summary>
        /// Gets the triggered function
        /// </summary>
        public Function Function { get; }
        
        /// <summary>
        /// Creates a new instance of <see cref="TriggerFunctionResponse"/>
        /// </summary>
        /// <param name="function">The triggered function</param>
        public TriggerFunctionResponse(Function function) : base(ResponseState.StatusCode.Success)
        {
            // Success is set explicitly through the status-code base constructor, which logs
            // nothing for it.
            Function = function;
        }

        /// <summary>
        /// Creates a new instance of <see cref="TriggerFunctionResponse"/>
        /// </summary>
        /// <param name="responseCode">The response code</param>
        public TriggerFunctionResponse(ResponseState.StatusCode responseCode) : base(responseCode)
        {
        }
    }
}
