namespace Communication.REST.Utils.Json
{
    using System;
    using System.Globalization;

    using Newtonsoft.Json;

    /// <summary>
    /// This converter will cast the implicit number type of <see cref="JsonToken.Integer"/> to <see cref="int"/>.
    /// This is needed for compiling the solution under .NET 4.6 because compiler states: Cannot convert type 'long' to 'int?'
    /// </summary>
    internal sealed class JsonInt32Converter : JsonConverter
    {
        /// <summary>
        /// Read-only converter that reads JSON integers as int when they fit.
        /// </summary>
        private static readonly Type INT32_TYPE = typeof(int);

        private static readonly Type INT64_TYPE = typeof(long);

        private static readonly Type OBJECT_TYPE = typeof(object);

        /// <summary>
        /// Gets singleton instance of <see cref="JsonInt32Converter"/>.
        /// </summary>
        /// <returns><see cref="JsonInt32Converter"/> singleton instance.</returns>
        public static JsonInt32Converter Instance()
        {
            return _Instance ?? (_Instance = new JsonInt32Converter());
        }

        private static JsonInt32Converter _Instance;

        /// <inheritdoc />
        /// <summary>
        /// This converter can't serialize because no native code will get integer values that need this so don't bother.
        /// Only need to convert from since the server sends integers as 64-bit values and C# model uses 'int' type.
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
        /// Converts <see cref="long"/> JSON to <see cref="int"/> C#.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Integer)
            {
                // read integer literal as long
                long value = Convert.ToInt64(reader.Value, CultureInfo.InvariantCulture);

                // a long field, or a value that would overflow int, keeps the long
                return objectType != INT64_TYPE && value >= Int32.MinValue && value <= Int32.MaxValue ? (object)(int)value : value;
            }

            // some other format than integer in JSON
            return serializer.Deserialize(reader);
        }

        /// <inheritdoc />
        /// <summary>
        /// This converter will be triggered for <see cref="int"/> types and the generic <see cref="object"/> type. If the <see cref="object"/> contains integer number we need to convert it.
        /// </summary>
        /// <param name="objectType">Type to check.</param>
        /// <returns>True if the type is handled by this converter.</returns>
        public override bool CanConvert(Type objectType)
        {
            // Also matches long and object, so untyped numbers are narrowed to int when they fit.
            return objectType == INT32_TYPE || objectType == INT64_TYPE || objectType == OBJECT_TYPE;
        }
    }
}
