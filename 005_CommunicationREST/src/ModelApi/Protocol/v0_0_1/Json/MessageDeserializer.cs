/*
 * Turns JSON text of protocol version 0.0.1 into a typed message object. The text is first read
 * into a JsonMessageDto, and its message type selects one of five payload readers. Each reader
 * pulls named fields out of the payload with the base class's Grab helpers and converts embedded
 * models through the converter returned by EnsureModelApiDtoConverter. Exceptions raised while a
 * payload is read are logged with an anonymized dump of the DTO and turned into a null result, as
 * are unknown message types, so callers receive either a finished message or null.
 */
using Communication.REST.ModelApi.Data.Shared;
using Communication.REST.ModelApi.Protocol.Shared.Def;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using Communication.REST.ModelApi.Protocol.Shared.Json;
using Communication.REST.ModelApi.Protocol.v0_0_1.Json.Model;
using Communication.REST.ModelApi.Protocol.v0_0_1.Messages;
using Communication.REST.ModelApi.Protocol.v0_0_1.Messages.Def;
using Communication.REST.Utils;
using Communication.REST.Utils.Json;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Communication.REST.ModelApi.Protocol.v0_0_1.Json
{
    // V0.0.1
    // V0.0.1
    internal class MessageDeserializer : AbstractJsonMessageDeserializer
    {
        /// <summary>
        /// Registers the float and Int32 converters on this instance's serializer settings, so
        /// numbers in every message this instance reads pass through them.
        /// </summary>
        public MessageDeserializer()
        {
            JsonSerializerSettings.Converters.Add(JsonFloatConverter.Instance());
            JsonSerializerSettings.Converters.Add(JsonInt32Converter.Instance());
        }

        [CanBeNull]
        public override IModelApiMessage DeserializeMessage(string message)
        {
            var jsonMessage = JsonConvert.DeserializeObject<JsonMessageDto>(message, JsonSerializerSettings);

            // A null DTO is logged and returned as null before the try block, so the catch below,
            // which calls jsonMessage.ToStringAnonymous, never sees a null jsonMessage.
            if (jsonMessage == null)
            {
                Logger.Error($"[MessageDeserializer.DeserializeMessage] DTO was null.");
                return null;
            }

            try
            {
                switch (jsonMessage.MessageType)
                {
                    case MessageType.ModelChanges: 
                        return DeserializeModelChangesMessage(jsonMessage);

                    case MessageType.Custom: 
                        return DeserializeCustomMessage(jsonMessage);

                    case MessageType.AccessorsWithResults: 
                        return DeserializeAccessorsWithResultsMessage(jsonMessage);

                    case MessageType.ModelIdsWithResults: 
                        return DeserializeModelIdsWithResultsMessage(jsonMessage);

                    case MessageType.ModelsWithResults: 
                        return DeserializeModelsWithResultsMessage(jsonMessage);

                    // Any other message type returns null without logging.
                    default:
                        return null;
                }
            }
            catch (Exception e)
            {
                // Any exception from a payload reader, such as the JObject cast failing in the
                // custom reader, is logged with the anonymized DTO and turned into null.
                Logger.Error($"[MessageDeserializer.DeserializeMessage] Failed to parse message:\n{jsonMessage.ToStringAnonymous()}", e);
                return null;
            }
        }

        /// <summary>
        /// Reads the _ModelChanges array into ModelChange entries in array order; an entry with no
        /// change code is still kept, and its code defaults to ChangeCode.Unknown.
        /// </summary>
        private ModelChangesMessage DeserializeModelChangesMessage(JsonMessageDto messageDto)
        {
            var payload          = messageDto.Payload;
            
            var jArray           = GrabJArray(payload, "_ModelChanges", isMandatory: true);
            var modelChanges     = new List<ModelChangesMessage.ModelChange>(jArray.Count);
            var dtoConverter     = EnsureModelApiDtoConverter();
            
            for (var i = 0; i < jArray.Count; i++)
            {
                var modelChangeJObject = EnsureJObject(jArray[i]);

                    var changeCode   = GrabEnumValue(modelChangeJObject, "_ChangeCode", isMandatory: false, ChangeCode.Unknown);
                    var modelJObject = GrabJObject(modelChangeJObject, "_Model", isMandatory: false);

                    // An entry without a _Model object is logged with its indented JSON and
                    // skipped, so the result may hold fewer changes than the array, while the rest
                    // of the message is still read.
                    if (modelJObject == null)
                    {
                        var jsonString = modelChangeJObject.ToIndentedJson();
                        var errMessage = $"Expected property '_Model':\n{jsonString}";
                        Logger.Error($"[MessageDeserializer.DeserializeModelChangesMessage] {errMessage}");
                        continue;
                    }

                    var model     = dtoConverter.FromJson(modelJObject);
                    // The _TimeStamp long is handed to MessageInterpreter.ConvertTimestamp to
                    // produce the change's time stamp.
                    var unixMs    = GrabLongValue(modelChangeJObject, "_TimeStamp", isMandatory: true).Unpack();
                    var timeStamp = MessageInterpreter.ConvertTimestamp(unixMs);
                    var change    = new ModelChangesMessage.ModelChange(changeCode, model, timeStamp);
                    
                    modelChanges.Add(change);
            }

            return new ModelChangesMessage(messageDto, modelChanges);
        }

        /// <summary>
        /// Reads the _Custom wrapper, which holds a mandatory integer code, an optional list of
        /// models and an optional result.
        /// </summary>
        private CustomMessage DeserializeCustomMessage(JsonMessageDto messageDto)
        {
            var payload       = messageDto.Payload;
            var customWrapper = GrabJObject(payload, "_Custom", isMandatory: true);
                
            var code          = GrabIntValue(customWrapper, "_CustomCode", isMandatory: true).Unpack();
            var values        = GrabJArray(customWrapper, "_CustomPayload", isMandatory: false);
            var result        = GrabResult(customWrapper, "_Result", isMandatory: false);

            ICollection<IBaseModel> customModels;
            // A missing _CustomPayload and an empty one both give null models, so callers must
            // test for null rather than for an empty collection; the converter is fetched only
            // when there is something to convert.
            if (values == null || values.Count == 0)
            {
                customModels = null;
            }
            else
            {
                var dtoConverter = EnsureModelApiDtoConverter();
                customModels = new List<IBaseModel>(values.Count);
                    
                for (var i = 0; i < values.Count; i++)
                {
                    // Each element is cast directly to JObject, so an element that is not an
                    // object throws, and the catch in DeserializeMessage turns the whole message
                    // into null.
                    var dataValueWrapper = (JObject) values[i];
                    var dataValue        = dtoConverter.FromJson(dataValueWrapper);

                    customModels.Add(dataValue);
                }
            }

            return new CustomMessage(messageDto, code, customModels, result);
        }

        /// <summary>
        /// Pairs each accessor with its result in array order; both fields are mandatory in each
        /// entry, and, unlike in the model-changes reader, no entry is skipped here.
        /// </summary>
        private AccessorsWithResultsMessage DeserializeAccessorsWithResultsMessage(JsonMessageDto messageDto)
        {
            var payload      = messageDto.Payload;
            var jArray       = GrabJArray(payload, "_AccessorsWithResults", isMandatory: true);
            var accessorWRes = new List<ValueTuple<Accessor, Result>>(jArray.Count);
            
            foreach (var token in jArray)
            {
                var wrapper  = EnsureJObject(token);
                var accessor = GrabAccessor(wrapper, "_Accessor", isMandatory: true);
                var result   = GrabResult(wrapper, "_Result", isMandatory: true);

                accessorWRes.Add((accessor, result));
            }

            return new AccessorsWithResultsMessage(messageDto, accessorWRes);
        }

        /// <summary>
        /// Has the same shape as the accessor reader, with a plain string _ModelId in place of an
        /// accessor object.
        /// </summary>
        private ModelIdsWithResultsMessage DeserializeModelIdsWithResultsMessage(JsonMessageDto messageDto)
        {
            var payload    = messageDto.Payload;
            var jArray     = GrabJArray(payload, "_ModelIdsWithResults", isMandatory: true);
            var idWithRess = new List<ValueTuple<string, Result>>(jArray.Count);

            foreach (var token in jArray)
            {
                var wrapper  = EnsureJObject(token);
                
                var id       = GrabStringValue(wrapper, "_ModelId", isMandatory: true);
                var result   = GrabResult(wrapper, "_Result", isMandatory: true);

                idWithRess.Add((id, result));
            }

            return new ModelIdsWithResultsMessage(messageDto, idWithRess);
        }

        /// <summary>
        /// Each entry needs a _Model object and a _Result; the model goes through the DTO
        /// converter, which is fetched once before the loop.
        /// </summary>
        private ModelsWithResultsMessage DeserializeModelsWithResultsMessage(JsonMessageDto messageDto)
        {
            var payload  = messageDto.Payload;
            var jArray   = GrabJArray(payload, "_ModelsWithResults", isMandatory: true);

            var converter = EnsureModelApiDtoConverter();
            var modelsAndResults = new List<ValueTuple<IBaseModel, Result>>(jArray.Count);

            foreach (var token in jArray)
            {
                var wrapper     = EnsureJObject(token);
                                
                var jModel = GrabJObject(wrapper, "_Model", isMandatory: true);
                var result = GrabResult(wrapper, "_Result", isMandatory: true);

                var model = converter.FromJson(jModel);
                
                modelsAndResults.Add((model, result));
            }

            return new ModelsWithResultsMessage(messageDto, modelsAndResults);
        }

        /// <summary>
        /// Builds a Result from a nested object: _ResultCode is required, while _ResultType,
        /// _Message and _DebugMessage are optional, and the two integers are mapped through
        /// JsonDefs.ResultDefs. The caller name is forwarded to each nested read, so every read
        /// receives the same name that the outer method supplied.
        /// </summary>
        protected Result GrabResult(JObject jObject, string key, bool isMandatory, [CallerMemberName] string caller = null)
        {
            var jResult = GrabJObject(jObject, key, isMandatory, caller);
            // Returns null when the wrapper object is absent, which lets an optional _Result, as
            // in custom messages, come back empty.
            if (jResult == null) { return null; }
                
            var resCode = GrabIntValue(jResult, "_ResultCode", isMandatory: true, caller).Unpack();
            var resType = GrabIntValue(jResult, "_ResultType", isMandatory: false, caller);
            var message = GrabTextId  (jResult, "_Message", isMandatory: false, caller);
            var debugMessage = GrabStringValue(jResult, "_DebugMessage", isMandatory: false, caller);

            var resultCode = JsonDefs.ResultDefs.GetResultCodeFromInt(resCode);
            var resultType = JsonDefs.ResultDefs.GetResultTypeFromInt(resType);

            return new Result(resultCode, resultType, message, debugMessage);
        }

        protected Accessor GrabAccessor(JObject jObject, string key, bool isMandatory, [CallerMemberName] string caller = null)
        {
            var jAccessor = GrabJObject(jObject, key, isMandatory, caller);
            // An absent wrapper yields default(Accessor); once the wrapper exists, both inner
            // fields are mandatory.
            if (jAccessor == null) return default;
                
            var parentId   = GrabStringValue(jAccessor, "_ParentId",   isMandatory: true, caller);
            var memberName = GrabStringValue(jAccessor, "_MemberName", isMandatory: true, caller);

            return new Accessor(parentId, memberName);
        }
    }
}
