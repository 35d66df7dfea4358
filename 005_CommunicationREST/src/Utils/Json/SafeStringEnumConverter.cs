/*
 * Reads enums from JSON strings as StringEnumConverter does, but logs a parse failure and returns
 * a fallback set at construction instead of throwing.
 */
namespace Communication.REST.Utils.Json
{
    using System;

    using Logging;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;

    internal sealed class SafeStringEnumConverter : StringEnumConverter
    {
        public object DefaultValue { get; }

        public SafeStringEnumConverter(object defaultValue)
        {
            DefaultValue = defaultValue;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            try
            {
                return base.ReadJson(reader, objectType, existingValue, serializer);
            }
            catch (Exception e)
            {
                // Every exception from the base read lands here, and DefaultValue is returned as
                // given, whatever objectType is.
                Logger.Default().Fatal($"[{nameof(SafeStringEnumConverter)}.{nameof(ReadJson)}] Failed to parse enum of type '{objectType}'.", e);

                return DefaultValue;
            }
        }
    }
}
