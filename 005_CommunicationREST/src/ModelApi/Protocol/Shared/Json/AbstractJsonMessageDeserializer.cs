/*
 * Base for JSON message deserializers of the Model API: derived classes implement
 * DeserializeMessage and read fields with the Grab helpers here. Every helper goes through
 * GrabJToken, which treats a missing key and an explicit JSON null alike. For a mandatory field it
 * throws MandatoryValueException; otherwise it returns null, which the enum helper turns into a
 * default. A present value of the wrong type throws TemplateParserException in most cases. The
 * caller name is passed down each helper chain so messages name the derived method. A DTO
 * converter must be supplied through SetDtoConverter before derived code calls
 * EnsureModelApiDtoConverter.
 */
using Communication.REST.Exceptions;
using Communication.REST.ModelApi.Data.Shared;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Runtime.CompilerServices;

namespace Communication.REST.ModelApi.Protocol.Shared.Json
{
    internal abstract class AbstractJsonMessageDeserializer : Def.IMessageDeserializer
    {
        /// <summary>
        /// Fresh settings with library defaults, available to derived classes.
        /// </summary>
        protected readonly JsonSerializerSettings JsonSerializerSettings;
        protected readonly ILog Logger;

        /// <summary>
        /// Null until SetDtoConverter runs; read through EnsureModelApiDtoConverter.
        /// </summary>
        private IModelApiDtoConverter _ModelDtoConverter;

        protected AbstractJsonMessageDeserializer()
        {
            this.JsonSerializerSettings = new JsonSerializerSettings();
            this.Logger = Logging.Logger.Default();
        }

        /// <summary>
        /// Can be called again to swap the converter; passing null makes later
        /// EnsureModelApiDtoConverter calls throw.
        /// </summary>
        public void SetDtoConverter(IModelApiDtoConverter dtoConverter)
        {
            this._ModelDtoConverter = dtoConverter;
        }

        /// <summary>
        /// Fails fast with InvalidOperationException instead of letting derived code dereference a
        /// missing converter.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected IModelApiDtoConverter EnsureModelApiDtoConverter()
        {
            var converter = this._ModelDtoConverter;
            if (converter == null)
            {
                throw new InvalidOperationException("Cannot proceed without a model API data parser instance!");
            }
            return converter;
        }

        public abstract Def.IModelApiMessage DeserializeMessage(string message);

        /// <summary>
        /// caller is filled by the compiler with the calling member's name and appears only in
        /// exception messages.
        /// </summary>
        protected JToken GrabJToken(JObject jObject, string key, bool isMandatory, [CallerMemberName] string caller = null)
        {
            // The non-short-circuit & makes TryGetValue run even for optional keys, so jToken is
            // always assigned; a missing optional key leaves it null.
            if (!jObject.TryGetValue(key, out var jToken) & isMandatory)
            {
                throw new MandatoryValueException($"Key '{key}' not found. Caller: {caller}");
            }
            if ((jToken == null || jToken.Type == JTokenType.Null) & isMandatory)
            {
                throw new MandatoryValueException($"Value for '{key}' was null. Caller: {caller}");
            }
            // A JSON null token becomes a C# null so optional fields read as absent; for example
            // {"a": null} read with isMandatory false returns null.
            return jToken?.Type == JTokenType.Null ? null : jToken;
        }

        protected JObject GrabJObject(JObject jObject, string key, bool isMandatory, [CallerMemberName] string caller = null)
        {
            // caller is forwarded explicitly; otherwise GrabJToken would report GrabJObject as the
            // caller.
            var jValue = GrabJToken(jObject, key, isMandatory, caller);
            if (jValue == null)
            {
                return null;
            }
            // Any present non-null token that is not an object is a type error rather than an
            // absent value.
            if (!(jValue is JObject oValue))
            {
                throw new TemplateParserException($"Value for '{key}' was of unexpected type. Expected: '{nameof(JObject)}', Actual: '{jValue.GetType().Name}'. Caller: {caller}");
            }
            return oValue;
        }

        protected JObject EnsureJObject(JToken jToken, [CallerMemberName] string caller = null)
        {  
            if (!(jToken is JObject oValue))
            {
                // A null token also lands here, with an empty actual type name in the message.
                throw new TemplateParserException($"JToken was of unexpected type. Expected: '{nameof(JObject)}', Actual: '{jToken?.GetType().Name}'. Caller: {caller}");
            }
            return oValue;
        }

        /// <summary>
        /// Same pattern as GrabJObject: an absent or null value gives null, and a non-array value
        /// throws.
        /// </summary>
        protected JArray GrabJArray(JObject jObject, string key, bool isMandatory, [CallerMemberName] string caller = null)
        {
            var jValue = GrabJToken(jObject, key, isMandatory, caller);
            if (jValue == null)
            {
                return null;
            }
            if (!(jValue is JArray aValue))
            {
                throw new TemplateParserException($"Value for '{key}' was of unexpected type. Expected: '{nameof(JArray)}', Actual: '{jValue.GetType().Name}'. Caller: {caller}");
            }
            return aValue;
        }

        protected string GrabStringValue(JObject jObject, string key, bool isMandatory, [CallerMemberName] string caller = null)
        {
            var jValue = GrabJToken(jObject, key, isMandatory, caller);
            if (jValue == null)
            {
                return null;
            }
            // Only JSON strings are accepted; a number such as 5 is rejected rather than converted
            // to "5".
            switch (jValue.Type)
            {
                case JTokenType.String:
                    return jValue.Value<string>();
                default:
                    throw new TemplateParserException($"Value for '{key}' was of unexpected type. Expected: '{JTokenType.String}', Actual: '{jValue.Type}'. Caller: {caller}");
            }
        }

        protected Common.Data.Text.ITextId GrabTextId(JObject jObject, string key, bool isMandatory, [CallerMemberName] string caller = null)
        {
            var tokenStr = GrabStringValue(jObject, key, isMandatory, caller);
            if (tokenStr == null)
            {
                return null;
            }
            // The tokenizer may return null for a present string; that is an error only when the
            // field is mandatory, otherwise null is returned.
            var textId = TextIdTokenizer.Parse(tokenStr);
            if (textId == null & isMandatory)
            {
                throw new MandatoryValueException($"Text-ID for '{key}' (value: {tokenStr}) was null. Caller: {caller}");
            }
            return textId;
        }

        protected int? GrabIntValue(JObject jObject, string key, bool isMandatory, [CallerMemberName] string caller = null)
        {
            var jValue = GrabJToken(jObject, key, isMandatory, caller);
            if (jValue == null)
            {
                return null;
            }
            // Accepts a JSON integer or a numeric string: "42" becomes 42, while "4.2" or "abc"
            // fail int.TryParse and throw; any other token type, such as the float 4.2, throws as
            // well.
            switch (jValue.Type)
            {
                case JTokenType.Integer:
                    return jValue.Value<int>();
                case JTokenType.String:
                    var strValue = jValue.Value<string>();
                    if (!int.TryParse(strValue, out var intValue))
                    {
                        throw new TemplateParserException($"Value for '{key}' could not be parsed to int32 (value: '{strValue}'). Caller: {caller}");
                    }
                    return intValue;
                default:
                    throw new TemplateParserException($"Value for '{key}' was of unexpected type. Expected: '{JTokenType.Integer}/{JTokenType.String}', " +
                                                      $"Actual: '{jValue}'. Caller: {caller}");
            }
        }

        /// <summary>
        /// Mirrors GrabIntValue with 64-bit parsing, so "3000000000" succeeds here even though it
        /// would fail the int32 parse.
        /// </summary>
        protected long? GrabLongValue(JObject jObject, string key, bool isMandatory, [CallerMemberName] string caller = null)
        {
            var jValue = GrabJToken(jObject, key, isMandatory, caller);
            if (jValue == null)
            {
                return null;
            }
            switch (jValue.Type)
            {
                case JTokenType.Integer:
                    return jValue.Value<long>();
                case JTokenType.String:
                    var strValue = jValue.Value<string>();
                    if (!long.TryParse(strValue, out var longValue))
                    {
                        throw new TemplateParserException($"Value for '{key}' could not be parsed to int64 (value: '{strValue}'). Caller: {caller}");
                    }
                    return longValue;
                default:
                    throw new TemplateParserException($"Value for '{key}' was of unexpected type. Expected: '{JTokenType.Integer}/{JTokenType.String}', " +
                                                      $"Actual: '{jValue}'. Caller: {caller}");
            }
        }

        /// <summary>
        /// Returns defaultValue for an absent or null optional field; a mandatory one never gets
        /// here because GrabJToken throws first.
        /// </summary>
        protected T GrabEnumValue<T>(JObject jObject, string key, bool isMandatory, T defaultValue, [CallerMemberName] string caller = null)
            where T : struct, IConvertible
        {
            var jValue = GrabJToken(jObject, key, isMandatory, caller);
            if (jValue == null)
            {
                return defaultValue;
            }
            switch (jValue.Type)
            {
                case JTokenType.Integer:
                    {
                        // The number is turned into an invariant-culture string so Enum.TryParse
                        // reads it as the underlying value; a number naming no member, for example
                        // 99, still parses and yields (T)99.
                        int intValue = jValue.Value<int>();
                        if (Enum.TryParse(typeof(T), intValue.ToString(System.Globalization.CultureInfo.InvariantCulture), true, out var resultValue))
                        {
                            return (T)resultValue;
                        }
                        var errMsg = $"Value for '{key}' could not be parsed to {typeof(T).Name} (value: '{intValue}'). Caller: {caller}";
                        // An unparseable value is forgiven for an optional field, where a warning
                        // is logged and defaultValue returned, whereas a mandatory field throws.
                        if (!isMandatory)
                        {
                            this.Logger.Warn($"[{nameof(AbstractJsonMessageDeserializer)}.{nameof(GrabEnumValue)}] {errMsg}");
                            return defaultValue;
                        }
                        throw new TemplateParserException(errMsg);
                    }
                case JTokenType.String:
                    {
                        var strValue = jValue.Value<string>();
                        // Matching ignores case, so "red" finds a member named Red; a
                        // comma-separated list of names parses as their combined value.
                        if (Enum.TryParse(typeof(T), strValue, true, out var resultValue))
                        {
                            return (T)resultValue;
                        }
                        var errMsg = $"Value for '{key}' could not be parsed to {typeof(T).Name} (value: '{strValue}'). Caller: {caller}";
                        if (!isMandatory)
                        {
                            this.Logger.Warn($"[{nameof(AbstractJsonMessageDeserializer)}.{nameof(GrabEnumValue)}] {errMsg}");
                            return defaultValue;
                        }
                        throw new TemplateParserException(errMsg);
                    }
                // Other token types, such as booleans or objects, throw even for optional fields;
                // the message shows the token's JSON text rather than its type.
                default:
                    throw new TemplateParserException($"Value for '{key}' was of unexpected type. Expected: '{JTokenType.Integer}/{JTokenType.String}', " +
                                                      $"Actual: '{jValue}'. Caller: {caller}");
            }
        }
    }
}
