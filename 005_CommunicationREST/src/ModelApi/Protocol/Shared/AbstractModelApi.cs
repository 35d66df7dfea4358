/*
 * Holds the parts of one protocol version (message builder, interpreter, serializer and
 * deserializer) behind IModelApiProtocol and routes string conversion through them. Serialize and
 * deserialize calls reject null input with a warning and a null result before they delegate. A DTO
 * converter assigned later is pushed into the builder, interpreter and deserializer so that they
 * share one instance.
 */
using System;
using Communication.REST.ModelApi.Data.Shared;
using Communication.REST.ModelApi.Protocol.Shared.Def;
using JetBrains.Annotations;
using Logging;

namespace Communication.REST.ModelApi.Protocol.Shared
{
    internal abstract class AbstractModelApi : IModelApiProtocol
    {
        public Version                 Version          { get; }
        public IMessageBuilder         MessageBuilder   { get; }
        public IMessageInterpreter     MessageInterpreter { get; }

        private readonly IMessageSerializer                    _Serializer;
        private readonly IMessageDeserializer                  _Deserializer;
        /// <summary>
        /// Starts null, because the constructor never sets it, so the property setter is the only
        /// way a converter reaches the collaborators.
        /// </summary>
        private          IModelApiDtoConverter                _DtoConverter;
        public IModelApiDtoConverter DtoConverter
        {
            get => _DtoConverter;
            set
            {
                // Assigning the same instance again does nothing, so the collaborators are not set
                // twice; any different value, null included, is forwarded to all three.
                if (ReferenceEquals(_DtoConverter, value)) return;
                _DtoConverter = value;

                MessageBuilder.SetDtoConverter(value);
                MessageInterpreter.SetDtoConverter(value);
                _Deserializer.SetDtoConverter(value);
            }
        }
        
        /// <summary>
        /// There is no backing field here; the value lives in MessageBuilder, so reads and writes
        /// go straight to it.
        /// </summary>
        public string ParticipantId
        {
            get => MessageBuilder.ParticipantId;
            set => MessageBuilder.ParticipantId = value;
        }

        protected AbstractModelApi(Version version, IMessageBuilder messageBuilder,
            IMessageInterpreter messageInterpreter, IMessageSerializer serializer, IMessageDeserializer deserializer)
        {
            // Every collaborator is required, and a null argument throws before the object exists.
            Version              = version           ?? throw new ArgumentNullException(nameof(version));
            _Serializer          = serializer        ?? throw new ArgumentNullException(nameof(serializer));
            _Deserializer        = deserializer      ?? throw new ArgumentNullException(nameof(deserializer));
            MessageBuilder       = messageBuilder    ?? throw new ArgumentNullException(nameof(messageBuilder));
            MessageInterpreter   = messageInterpreter?? throw new ArgumentNullException(nameof(messageInterpreter));
        }

        [CanBeNull]
        public IModelApiMessage DeserializeMessage(string message)
        {
            // Whitespace-only text is rejected along with null and empty text, and none of it
            // reaches the deserializer.
            if (string.IsNullOrWhiteSpace(message))
            {
                Logger.Default().Warn("[AbstractModelApi.DeserializeMessage] Argument was null or empty.");
                return null;
            }

            return _Deserializer.DeserializeMessage(message);
        }

        [CanBeNull]
        public string SerializeMessage(IModelApiMessage message)
        {
            if (message == null)
            {
                Logger.Default().Warn("[AbstractModelApi.SerializeMessage] Argument was null.");
                return null;
            }

            return _Serializer.SerializeMessage(message);
        }
    }
}
