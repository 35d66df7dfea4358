/*
 * Immutable record of one protocol event: its code, the time of the message it came from and an
 * optional list of models, which may be null.
 */
using Communication.REST.ModelApi.Data.Shared;
using System;
using System.Collections.Generic;

namespace Communication.REST.ModelApi.Protocol.Shared
{
    internal class ModelApiEvent
    {
        public ModelApiEvent(ModelApiEventCode eventCode, DateTime messageTimestamp, IReadOnlyList<IBaseModel> payload = null)
        {
            EventCode        = eventCode;
            MessageTimestamp = messageTimestamp;
            Payload          = payload;
        }

        public ModelApiEventCode EventCode { get; }
        public DateTime MessageTimestamp { get; }
        public IReadOnlyList<IBaseModel> Payload { get; }

        /// <summary>
        /// A null payload is printed as a count of 0, the same as an empty list.
        /// </summary>
        public override string ToString() { return $"{EventCode} (Payload: {(Payload?.Count ?? 0)})"; }
    }
}
