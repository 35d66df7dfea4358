/*
 * Turns an object, or an existing JSON string, into indented JSON text using Newtonsoft.Json.
 */
namespace Communication.REST.Utils.Json
{
    using Newtonsoft.Json;

    internal static class JsonExtensionMethods
    {
        public static string ToIndentedJson(this object o)
        {
            return JsonConvert.SerializeObject(o, Formatting.Indented);
        }

        public static string BeautifyJsonString(this string json)
        {
            // Null, empty or whitespace input comes back unchanged; other text is parsed untyped,
            // then rewritten indented.
            if (string.IsNullOrWhiteSpace(json))
            {
                return json;
            }

            dynamic parsedJson = JsonConvert.DeserializeObject(json);

            return JsonConvert.SerializeObject(parsedJson, Formatting.Indented);
        }
    }
}
