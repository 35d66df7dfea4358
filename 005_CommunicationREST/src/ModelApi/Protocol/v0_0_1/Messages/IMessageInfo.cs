using Communication.REST.ModelApi.Protocol.Shared.Def;
using Communication.REST.ModelApi.Protocol.v0_0_1.Messages.Def;

namespace Communication.REST.ModelApi.Protocol.v0_0_1.Messages
{
    /// <summary>
    /// Interface of message info objects being able to identify a message
    /// as described in the model api spec.
    /// </summary>
    internal interface IMessageInfo : IModelApiMessage
    {
        /// <summary>
        /// Holds the messagetype of the message.
        /// </summary>
        MessageType MessageType { get; }

        /// <summary>
        /// Holds the messagecode of the message.
        /// </summary>
        MessageCode MessageCode { get; }

        /// <summary>
        /// Holds the participant id of the message target.
        /// </summary>
        string ParticipantId { get; }

        /// <summary>
        /// Holds the correlation id of a response message device being correlated to its corresponding request.
        /// Messages without a correlation id won't be answered by the target.
        /// </summary>
        string CorrelationId { get; }
    }
}
