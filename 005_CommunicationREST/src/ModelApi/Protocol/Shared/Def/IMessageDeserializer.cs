using Communication.REST.ModelApi.Data.Shared;

namespace Communication.REST.ModelApi.Protocol.Shared.Def
{
    /// <summary>
    /// Interface for message deserializers being able to transform messages in a string representation back
    /// into model api messages.
    /// See <see cref="Communication"/> for more information.
    /// </summary>
    interface IMessageDeserializer
    {
        /// <summary>
        /// Must be set before DeserializeMessage, which depends on the converter's version.
        /// </summary>
        void SetDtoConverter(IModelApiDtoConverter dtoConverter);

        /// <summary>
        /// Turns a received string back into a model api message.
        /// </summary>
        IModelApiMessage DeserializeMessage(string message);
    }
}
