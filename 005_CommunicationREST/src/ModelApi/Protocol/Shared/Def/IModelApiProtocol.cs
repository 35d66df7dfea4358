using System;

namespace Communication.REST.ModelApi.Protocol.Shared.Def
{
    /// <summary>
    /// Interface of a model api protocol object being able to serialize and deserialize messages and being able
    /// to create version-dependent dtos from responses of different languagecomponents operations.
    /// See <see cref="Communication.REST.ModelApi.Protocol"/> for more information.
    /// </summary>
    interface IModelApiProtocol
    {
        /// <summary>
        /// Version of the protocol, which picks the matching converter.
        /// </summary>
        Version Version { get; }

        /// <summary>
        /// Sender id written into built messages.
        /// </summary>
        string ParticipantId { get; set; }

        /// <summary>
        /// Holds the dtoconverter to be used for serialization of the dtos.
        /// </summary>
        Data.Shared.IModelApiDtoConverter DtoConverter { get; set; }

        /// <summary>
        /// Builder and interpreter should use the same DtoConverter as this protocol.
        /// </summary>
        IMessageBuilder MessageBuilder { get; }

        IMessageInterpreter MessageInterpreter { get; }

        /// <summary>
        /// Serialize and deserialize are the inverse of each other.
        /// </summary>
        IModelApiMessage DeserializeMessage(string message);

        string SerializeMessage(IModelApiMessage message);
    }
}
