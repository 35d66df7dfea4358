/*
 * Defines the message objects of the v0.0.1 model API: AbstractMessage holds the header every
 * message shares, and each subclass adds one body, such as accessor results, model changes, custom
 * commands, id lists or models. A message is built in one of two ways. Constructors for outgoing
 * messages stamp the current UTC time and leave the correlation id null. Constructors that take an
 * IMessageInfo copy an existing header and then check that its MessageType matches the subclass,
 * throwing ArgumentException otherwise. Body lists are required to be non-null, except
 * CustomMessage's payload and result, which may stay null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Common;
using Common.Util;
using Communication.Common.Api.Requests.Login;
using Communication.REST.ModelApi.Data.Shared;
using Communication.REST.ModelApi.Protocol.Shared;
using Communication.REST.ModelApi.Protocol.Shared.Def;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using Communication.REST.ModelApi.Protocol.v0_0_1.Messages.Def;
using Org.BouncyCastle.Utilities.Date;
using Accessor = Communication.REST.ModelApi.Protocol.v0_0_1.Messages.Def.Accessor;

namespace Communication.REST.ModelApi.Protocol.v0_0_1.Messages
{
    /// <summary>
    /// Because each message is also an IMessageInfo, its header can be passed straight to another
    /// message's IMessageInfo constructor.
    /// </summary>
    internal abstract class AbstractMessage : IModelApiMessage, IMessageInfo
    {
        public MessageType MessageType { get; }
        public MessageCode MessageCode { get; }
        public string MessageId { get; }
        public string ParticipantId { get; }
        public string CorrelationId { get; }
        /// <summary>
        /// Milliseconds since the Unix epoch in UTC. MessageInterpreter turns this into a local
        /// DateTime.
        /// </summary>
        public long Timestamp { get; }

        /// <summary>
        /// Used for new messages. The timestamp is taken at construction, not when the message is
        /// sent.
        /// </summary>
        protected AbstractMessage(MessageType messageType, MessageCode messageCode, string messageId, string participantId)
        {
            MessageType = messageType;
            MessageCode = messageCode;
            MessageId = messageId;
            ParticipantId = participantId;
            CorrelationId = null;
            Timestamp = GetNewMessageTimestamp();
        }

        /// <summary>
        /// Takes every header field as given, including a correlation id and timestamp that may
        /// come from elsewhere.
        /// </summary>
        protected AbstractMessage(MessageType messageType, MessageCode messageCode, string messageId, string participantId, string correlationId, long timestamp)
        {
            MessageType = messageType;
            MessageCode = messageCode;
            MessageId = messageId;
            ParticipantId = participantId;
            CorrelationId = correlationId;
            Timestamp = timestamp;
        }

        /// <summary>
        /// Copies all six header fields without checking any of them.
        /// </summary>
        protected AbstractMessage(IMessageInfo messageInfo)
        {
            MessageType = messageInfo.MessageType;
            MessageCode = messageInfo.MessageCode;
            MessageId = messageInfo.MessageId;
            ParticipantId = messageInfo.ParticipantId;
            CorrelationId = messageInfo.CorrelationId;
            Timestamp = messageInfo.Timestamp;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static long GetNewMessageTimestamp()
        {
            // Uses UtcNow so the stored value does not depend on the local time zone.
            return DateTimeUtilities.DateTimeToUnixMs(DateTime.UtcNow);
        }
    }

    internal class AccessorsWithResultsMessage : AbstractMessage
    {
        /// <summary>
        /// The tuple items are unnamed, so readers use Item1 and Item2 or deconstruct them.
        /// VerifySetValuesResponse matches Item1 against the accessors of the request.
        /// </summary>
        public IReadOnlyList<ValueTuple<Accessor, Result>> AccessorsWithResults { get; }

        public AccessorsWithResultsMessage(
            MessageCode messageCode,
            string messageId,
            string participantId,
            IReadOnlyList<ValueTuple<Accessor, Result>> accessorsWithResults
        ) : base(MessageType.AccessorsWithResults, messageCode, messageId, participantId)
        {
            AccessorsWithResults = accessorsWithResults ?? throw new ArgumentNullException(nameof(accessorsWithResults));
        }

        public AccessorsWithResultsMessage(
            MessageCode messageCode,
            string messageId,
            string participantId,
            string correlationId,
            long timestamp,
            IReadOnlyList<ValueTuple<Accessor, Result>> accessorsWithResults
        ) : base(MessageType.AccessorsWithResults, messageCode, messageId, participantId, correlationId, timestamp)
        {
            AccessorsWithResults = accessorsWithResults ?? throw new ArgumentNullException(nameof(accessorsWithResults));
        }

        public AccessorsWithResultsMessage(
            IMessageInfo messageInfo,
            IReadOnlyList<ValueTuple<Accessor, Result>> accessorsWithResults
        ) : base(messageInfo)
        {
            // The base constructor has already copied the header when this check runs, and a
            // mismatch throws ArgumentException.
            if (messageInfo.MessageType != MessageType.AccessorsWithResults)
                throw new System.ArgumentException("Message type value does not match the actual used implementation.");
            AccessorsWithResults = accessorsWithResults ?? throw new ArgumentNullException(nameof(accessorsWithResults));
        }
    }

    /// <summary>
    /// Changes pushed by the device, one entry per changed model.
    /// </summary>
    internal class ModelChangesMessage : AbstractMessage
    {
        /// <summary>
        /// One changed model with its change code and the time of the change.
        /// </summary>
        internal sealed class ModelChange
        {
            public ChangeCode ChangeCode { get; }
            public IBaseModel Model { get; }
            /// <summary>
            /// A local DateTime, unlike the header's long Unix-millisecond timestamp. GetValues
            /// fills it from the converted message timestamp.
            /// </summary>
            public DateTime Timestamp { get; }

            public ModelChange(ChangeCode changeCode, IBaseModel model, DateTime timestamp)
            {
                ChangeCode = changeCode;
                Model = model;
                Timestamp = timestamp;
            }
        }

        public IReadOnlyList<ModelChange> Changes { get; }

        public ModelChangesMessage(IMessageInfo messageInfo, IReadOnlyList<ModelChange> changes) : base(messageInfo)
        {
            if (messageInfo.MessageType != MessageType.ModelChanges)
                throw new System.ArgumentException("Message type value does not match the actual used implementation.");
            // A null list throws, but an empty list is accepted.
            Changes = changes ?? throw new ArgumentNullException(nameof(changes));
        }
    }

    /// <summary>
    /// Command or event with its code, an optional payload of models and, in responses, a result.
    /// </summary>
    internal class CustomMessage : AbstractMessage
    {
        /// <summary>
        /// MessageInterpreter compares this code with the code the converter maps for the expected
        /// command.
        /// </summary>
        public int CustomCode { get; }
        /// <summary>
        /// This is the only member with a setter. The short constructor leaves it null, so a
        /// payload can be attached after construction.
        /// </summary>
        public ICollection<IBaseModel> Payload { get; set; }
        /// <summary>
        /// This stays null on messages built with the short constructor. The interpreter treats a
        /// response without it as a protocol error.
        /// </summary>
        public Result Result { get; }

        /// <summary>
        /// Type and code are fixed to Custom, so only the custom code tells one command apart from
        /// another.
        /// </summary>
        public CustomMessage(string messageId, string participantId, int customCode)
            : base(MessageType.Custom, MessageCode.Custom, messageId, participantId)
        {
            CustomCode = customCode;
        }

        public CustomMessage(IMessageInfo messageInfo, int customCode, ICollection<IBaseModel> payload, Result result) : base(messageInfo)
        {
            if (messageInfo.MessageType != MessageType.Custom)
                throw new System.ArgumentException("Message type value does not match the actual used implementation.");
            CustomCode = customCode;
            // Neither the payload nor the result is checked for null, so a response may arrive
            // without them.
            Payload = payload;
            Result = result;
        }
    }

    /// <summary>
    /// Request naming models by their ids, e.g. to get their values.
    /// </summary>
    internal class ModelIdsMessage : AbstractMessage
    {
        public IReadOnlyList<string> Ids { get; }

        public ModelIdsMessage(MessageCode messageCode, string messageId, string participantId, IReadOnlyList<string> ids)
            : base(MessageType.ModelIds, messageCode, messageId, participantId)
        {
            Ids = ids ?? throw new ArgumentNullException(nameof(ids));
        }
    }

    /// <summary>
    /// Response that pairs each model id with its own result.
    /// </summary>
    internal class ModelIdsWithResultsMessage : AbstractMessage
    {
        /// <summary>
        /// Looked up by ordinal comparison of the id against the ids of a ModelsMessage request.
        /// </summary>
        public IReadOnlyList<ValueTuple<string, Result>> ModelIdsAndResults { get; }

        public ModelIdsWithResultsMessage(IMessageInfo messageInfo, IReadOnlyList<ValueTuple<string, Result>> modelIdsAndResults) : base(messageInfo)
        {
            if (messageInfo.MessageType != MessageType.ModelIdsWithResults)
                throw new System.ArgumentException("Message type value does not match the actual used implementation.");
            ModelIdsAndResults = modelIdsAndResults ?? throw new ArgumentNullException(nameof(modelIdsAndResults));
        }
    }

    /// <summary>
    /// Request carrying whole models, e.g. to set a time schedule.
    /// </summary>
    internal class ModelsMessage : AbstractMessage
    {
        /// <summary>
        /// VerifySetValuesResponse takes each model's Id from this list and expects it in the
        /// matching ModelIdsWithResultsMessage.
        /// </summary>
        public IReadOnlyList<IBaseModel> BaseModels { get; }

        public ModelsMessage(MessageCode messageCode, string messageId, string participantId, IReadOnlyList<IBaseModel> baseModels)
            : base(MessageType.Models, messageCode, messageId, participantId)
        {
            BaseModels = baseModels ?? throw new ArgumentNullException(nameof(baseModels));
        }
    }

    /// <summary>
    /// Response that pairs each model with its own result.
    /// </summary>
    internal class ModelsWithResultsMessage : AbstractMessage
    {
        /// <summary>
        /// GetValues reads these pairs, parsing only the models whose result is Success.
        /// </summary>
        public IReadOnlyList<ValueTuple<IBaseModel, Result>> ModelsAndResults { get; }

        public ModelsWithResultsMessage(IMessageInfo messageInfo, IReadOnlyList<ValueTuple<IBaseModel, Result>> modelsAndResults) : base(messageInfo)
        {
            if (messageInfo.MessageType != MessageType.ModelsWithResults)
                throw new System.ArgumentException("Message type value does not match the actual used implementation.");
            ModelsAndResults = modelsAndResults ?? throw new ArgumentNullException(nameof(modelsAndResults));
        }
    }

    /// <summary>
    /// Request setting single properties of models.
    /// </summary>
    internal class PropertiesMessage : AbstractMessage
    {
        /// <summary>
        /// Each property's Accessor must show up in the matching AccessorsWithResultsMessage for
        /// the set to count as successful.
        /// </summary>
        public IReadOnlyList<Property> Properties { get; }

        public PropertiesMessage(MessageCode messageCode, string messageId, string participantId, IReadOnlyList<Property> properties)
            : base(MessageType.Properties, messageCode, messageId, participantId)
        {
            Properties = properties ?? throw new ArgumentNullException(nameof(properties));
        }
    }
}
