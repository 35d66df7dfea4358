namespace Communication.REST.Utils.Json
{
    using System;
    using System.Globalization;

    using Newtonsoft.Json;

    /// <summary>
    /// Read-only converter that turns JSON floating-point literals into float values.
    /// </summary>
    internal sealed class JsonFloatConverter : JsonConverter
    {
        private static readonly Type DOUBLE_TYPE = typeof(double);

        private static readonly Type FLOAT_TYPE = typeof(float);

        private static readonly Type DECIMAL_TYPE = typeof(decimal);

        private static readonly Type OBJECT_TYPE = typeof(object);

        /// <summary>
        /// Gets singleton instance of <see cref="JsonFloatConverter"/>.
        /// </summary>
        /// <returns><see cref="JsonFloatConverter"/> singleton instance.</returns>
        public static JsonFloatConverter Instance()
        {
            // Lazy singleton without locking; concurrent first calls may create separate
            // instances, which holds no state, so that is harmless.
            return _Instance ?? (_Instance = new JsonFloatConverter());
        }

        private static JsonFloatConverter _Instance;

        /// <inheritdoc />
        /// <summary>
        /// This converter can't serialize because no native code will get float values that need this so don't bother.
        /// Only need to convert from since the server sends '2.0' as a literal float and C# model uses 'float' type.
        /// </summary>
        public override bool CanWrite => false;

        /// <inheritdoc />
        /// <summary>
        /// Writing is not supported.
        /// </summary>
        /// <param name="writer">Writer.</param>
        /// <param name="value">Value.</param>
        /// <param name="serializer">Serializer.</param>
        /// <exception cref="NotSupportedException">Always.</exception>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        /// <inheritdoc />
        /// <summary>
        /// Converts <see cref="double"/> JSON to <see cref="float"/> C#.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A Float token becomes float for float and untyped targets; double and decimal
            // targets get their own type, so they keep their precision.
            if (reader.TokenType == JsonToken.Float)
            {
                if (objectType == DOUBLE_TYPE)
                {
                    return Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture);
                }

                if (objectType == DECIMAL_TYPE)
                {
                    return Convert.ToDecimal(reader.Value, CultureInfo.InvariantCulture);
                }

                // convert from double literal to float
                return Convert.ToSingle(reader.Value, CultureInfo.InvariantCulture);
            }

            // some other forma than double, float in JSON
            return serializer.Deserialize(reader);
        }

        /// <inheritdoc />
        /// <summary>
        /// This converter will be triggered for float types and the generic <see cref="object"/> type. If the <see cref="object"/> contains float we might be need to convert it.
        /// </summary>
        /// <param name="objectType">Type to check.</param>
        /// <returns>True if the type is handled by this converter.</returns>
        public override bool CanConvert(Type objectType)
        {
            // Registered for object too, so floats nested in untyped data are read as float as
            // well.
            return objectType == DOUBLE_TYPE || objectType == FLOAT_TYPE || objectType == DECIMAL_TYPE || objectType == OBJECT_TYPE;
        }
    }
}
