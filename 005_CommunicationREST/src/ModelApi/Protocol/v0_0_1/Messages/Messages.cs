using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Common;
using Common.Data.StateDb;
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
    /// Common base for protocol messages; every header field is set once in a constructor and never
    /// changes afterwards.
    /// </summary>
    internal abstract class AbstractMessage : IModelApiMessage, IMessageInfo
    {
        public MessageType MessageType { get; }
        public MessageCode MessageCode { get; }
        public string MessageId { get; }
        public string ParticipantId { get; }
        public string CorrelationId { get; }
        public long Timestamp { get; }

        /// <summary>
        /// Use for messages created locally: the correlation ID is left null and the timestamp is
        /// taken from the current UTC clock.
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
        /// Use when rebuilding a message whose header is already known, such as a received one, so
        /// the given correlation ID and timestamp are kept as they are.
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
        /// Copies every header field from an existing message info, including its type; derived
        /// classes are responsible for checking that the type fits them.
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

        /// <summary>
        /// Milliseconds since the Unix epoch in UTC, which is the unit that
        /// MessageInterpreter.ConvertTimestamp reads back.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static long GetNewMessageTimestamp()
        {
            return DateTimeUtilities.DateTimeToUnixMs(DateTime.UtcNow);
        }
    }

    /// <summary>
    /// Response that pairs each accessor with its own result; the set-values check looks up
    /// requested accessors in this list.
    /// </summary>
    internal class AccessorsWithResultsMessage : AbstractMessage
    {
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

        /// <summary>
        /// Throws when the copied header claims another message type, so that this class only ever
        /// carries AccessorsWithResults data.
        /// </summary>
        public AccessorsWithResultsMessage(
            IMessageInfo messageInfo,
            IReadOnlyList<ValueTuple<Accessor, Result>> accessorsWithResults
        ) : base(messageInfo)
        {
            if (messageInfo.MessageType != MessageType.AccessorsWithResults)
                throw new System.ArgumentException("Message type value does not match the actual used implementation.");
            AccessorsWithResults = accessorsWithResults ?? throw new ArgumentNullException(nameof(accessorsWithResults));
        }
    }
}
