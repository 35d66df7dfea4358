/*
 * Writes outgoing version 0.0.1 messages as JSON text. SerializeMessage picks a writer by the
 * message's runtime type for four kinds of message. Each writer starts from the same header object
 * built from the message's common fields, adds a _Payload object holding its own content and
 * returns the result of JObject.ToString, which Json.NET formats with indentation. Any other type,
 * null included, is logged and yields null.
 */
using Communication.REST.ModelApi.Data.Shared;
using Communication.REST.ModelApi.Protocol.Shared.Def;
using Communication.REST.ModelApi.Protocol.v0_0_1.Messages;
using JetBrains.Annotations;
using Logging;
using Newtonsoft.Json.Linq;
using System;

namespace Communication.REST.ModelApi.Protocol.v0_0_1.Json
{
    // V0.0.1
    // V0.0.1
    internal class MessageSerializer : IMessageSerializer
    {
        [CanBeNull]
        public string SerializeMessage(IModelApiMessage message)
        {
            switch (message)
            {
                // Pattern cases are tried from top to bottom, so the first type that matches
                // decides the writer.
                case PropertiesMessage propertiesMessage   : return SerializePropertiesMessage      (propertiesMessage);
                case ModelsMessage     modelsMessage       : return SerializeModelsMessage          (modelsMessage);
                case CustomMessage     customMessage       : return SerializeCustomMessage          (customMessage);
                case ModelIdsMessage   modelIdsMessage     : return SerializeModelIdsMessage        (modelIdsMessage);

                default:
                    // message may be null here, and the type name in the warning is then empty.
                    var type = message?.GetType().FullName;
                    Logger.Default().Warn($"[MessageSerializer.SerializeMessage] Serialization of message type '{type}' not supported.");
                    return null;
            }
        }

        /// <summary>
        /// Every writer uses these header fields, and enum values are written as their integer
        /// values. A message that is not an AbstractMessage throws NotSupportedException rather
        /// than returning null, and SerializeMessage does not catch it.
        /// </summary>
        private static JObject GetMessageHeader(IModelApiMessage message)
        {
            switch (message)
            {
                case AbstractMessage abstractMessage :
                    return new JObject { 
                { "_MessageType"  , (int)      abstractMessage.MessageType },
                { "_MessageCode"  , (int)      abstractMessage.MessageCode },
                { "_ParticipantId",            abstractMessage.ParticipantId },
                { "_MessageId"    ,            abstractMessage.MessageId },
                { "_TimeStamp"    ,            abstractMessage.Timestamp } };

                default: throw new NotSupportedException("Serialization of type '"+message?.GetType().Name+"'");
            }
        }

        private static string SerializePropertiesMessage(PropertiesMessage propertiesMessage)
        {
            JObject messageHeader = GetMessageHeader(propertiesMessage);

            var payload    = new JObject();
            var properties = new JArray();
                // Each property becomes one flat object that holds its accessor's parent id and
                // member name next to the value, rather than a nested accessor object.
                foreach (var property in propertiesMessage.Properties) 
                {
                    var jProperty = new JObject {
                    {"_ParentId"   , property.Accessor.ParentId},
                    {"_MemberName" , property.Accessor.MemberName },
                    {"_Value"      , new JValue(property.Value) } };

                    properties.Add (jProperty);
                }
            payload.Add("_Properties", properties);
            messageHeader.Add("_Payload", payload);

            return messageHeader.ToString();
        }

        private static string SerializeModelsMessage(ModelsMessage modelsMessage)
        {
            JObject messageHeader = GetMessageHeader(modelsMessage);

            var payload = new JObject();
            var models  = new JArray();
                // Each model writes itself through ToJObject, and the array keeps the order of
                // BaseModels.
                foreach (IBaseModel model in modelsMessage.BaseModels) 
                {
                    models.Add (model.ToJObject());
                }
            payload.Add("_Models", models);
            messageHeader.Add("_Payload", payload);

            return messageHeader.ToString();
        }

        private static string SerializeCustomMessage(CustomMessage customMessage)
        {
            JObject messageHeader = GetMessageHeader(customMessage);

            var payload       = new JObject();
            var custom        = new JObject { {
                            "_CustomCode",  customMessage.CustomCode } };
            var customPayload = customMessage.Payload;
            // _CustomPayload is left out entirely when the payload is null or empty, and the
            // deserializer reads that back as null models.
            if (customPayload != null && customPayload.Count != 0)
            {
                var values = new JArray();

                    foreach (var customObject in customPayload) 
                    {
                        values.Add(customObject.ToJObject());
                    }
                custom.Add("_CustomPayload", values);
            }
            payload.Add("_Custom", custom);
            messageHeader.Add("_Payload", payload);

            return messageHeader.ToString();
        }

        private static string SerializeModelIdsMessage(ModelIdsMessage modelIdsMessage)
        {
            JObject messageHeader = GetMessageHeader(modelIdsMessage);

            var payload    = new JObject();
            var ids        = new JArray();
                // Ids are copied into the array one by one in their original order.
                foreach (var id in modelIdsMessage.Ids)
                {
                    ids.Add(id);
                }
            payload.Add("_ModelIds", ids);
            messageHeader.Add("_Payload", payload);

            return messageHeader.ToString();
        }
    }
}
