using System;
using System.Collections;
using System.Globalization;
using System.Linq;

namespace Communication.REST.RestApi.v0_0_9.Generated.Client
{
    /// <summary>
    /// Turns parameters into header and query strings and picks the content headers.
    /// </summary>
    internal static class ClientUtils
    {
        /// <summary>
        /// Date values are written in ISO 8601 unless the configuration names another format;
        /// collections are joined with commas.
        /// </summary>
        public static string ParameterToString(object obj, IReadableConfiguration configuration = null)
        {
            string dateTimeFormat = configuration?.DateTimeFormat ?? "o";
            switch (obj)
            {
                case null: return string.Empty;
                case string str: return str;
                case DateTime dateTime: return dateTime.ToString(dateTimeFormat, CultureInfo.InvariantCulture);
                case DateTimeOffset dateTimeOffset: return dateTimeOffset.ToString(dateTimeFormat, CultureInfo.InvariantCulture);
                case bool boolean: return boolean ? "true" : "false";
                case ICollection collection: return string.Join(",", collection.Cast<object>().Select(x => ParameterToString(x, configuration)));
                default: return Convert.ToString(obj, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// One query parameter under the given name; the collection format is not used, as no
        /// operation passes a collection.
        /// </summary>
        public static Multimap<string, string> ParameterToMultiMap(string collectionFormat, string name, object value)
        {
            return new Multimap<string, string> { { name, ParameterToString(value) } };
        }

        /// <summary>
        /// The JSON type if offered, else the first one; null when the operation sends no body.
        /// </summary>
        public static string SelectHeaderContentType(string[] contentTypes)
        {
            return contentTypes.FirstOrDefault(IsJsonMime) ?? contentTypes.FirstOrDefault();
        }

        /// <summary>
        /// application/json if accepted, else all types joined; null when none is declared.
        /// </summary>
        public static string SelectHeaderAccept(string[] accepts)
        {
            if (accepts.Length == 0) return null;
            return accepts.Contains("application/json", StringComparer.OrdinalIgnoreCase) ? "application/json" : string.Join(",", accepts);
        }

        private static bool IsJsonMime(string mime)
        {
            return mime != null && (mime.Equals("application/json", StringComparison.OrdinalIgnoreCase) || mime.EndsWith("+json", StringComparison.OrdinalIgnoreCase));
        }
    }
}
