using System.Linq;
using Communication.REST.ModelApi.Protocol.v0_0_1.Messages;
using Communication.REST.ModelApi.Protocol.v0_0_1.Messages.Def;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Communication.REST.ModelApi.Protocol.v0_0_1.Json.Model
{
    /// <summary>
    /// A received message as read from JSON: the header fields, and the payload left as JSON for the
    /// deserializer to read by message type.
    /// </summary>
    internal sealed class JsonMessageDto : IMessageInfo
    {
        [JsonProperty("_MessageType")]
        public MessageType MessageType { get; set; } = MessageType.Unknown;

        [JsonProperty("_MessageCode")]
        public MessageCode MessageCode { get; set; } = MessageCode.Unknown;

        [JsonProperty("_MessageId")]
        public string MessageId { get; set; }

        [JsonProperty("_ParticipantId")]
        public string ParticipantId { get; set; }

        [JsonProperty("_CorrelationId")]
        public string CorrelationId { get; set; }

        [JsonProperty("_TimeStamp")]
        public long Timestamp { get; set; }

        [JsonProperty("_Payload")]
        public JObject Payload { get; set; }

        /// <summary>
        /// The header and the names of the payload properties, without any payload values.
        /// </summary>
        public string ToStringAnonymous()
        {
            var payloadKeys = Payload == null ? "null" : string.Join(", ", Payload.Properties().Select(x => x.Name));
            return $"Type={MessageType}, Code={MessageCode}, Id={MessageId}, Participant={ParticipantId}, " +
                   $"Correlation={CorrelationId}, Timestamp={Timestamp}, Payload keys=[{payloadKeys}]";
        }
    }
}
