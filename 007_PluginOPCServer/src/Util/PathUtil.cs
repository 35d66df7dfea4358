/*
 * Builds the opc.tcp base and per-connection URLs and derives connection node names from boiler or
 * manufacturer IDs. Every URL part and node name passes through FixInvalidCharacters, which
 * replaces path-invalid characters and ':' with '_', optionally strips spaces and truncates the
 * result.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Common;
using Communication.Connection;
using Plugin.OPC.Server.Configuration;

namespace Plugin.OPC.Server.Util
{
    public static class PathUtil
    {
        /// <summary>
        /// Zero-pads to nine digits: 42 becomes "000000042"; longer numbers keep all their digits.
        /// </summary>
        private const string BOILER_ID_FORMAT = "{0:000000000}";
        public const  string SERVER_URL_PATH_STATIC_VALUES = "staticValues";


        public static string GetBaseUrl(OpcServerAddressSettings settings) {
            if (settings == null) {
                throw new ArgumentNullException(nameof(settings));
            }

            string urlSuffix = FixInvalidCharacters(settings.UrlSuffix);

            var     baseUrl = $"opc.tcp://localhost:{settings.ServerPort}/{urlSuffix}";
            if (urlSuffix.Length > 0 && !baseUrl.EndsWith("/", StringComparison.Ordinal)) {
                baseUrl += "/";
            }

            return baseUrl;
        }

        /// <summary>
        /// Uses the name without any counter suffix, so it can differ from the real node name that
        /// TryGetConnectionNodePath uses.
        /// </summary>
        public static string GetDefaultConnectionUrl(OpcServerAddressSettings settings, IBoilerConnection connection, bool doAddStaticNodesPath = false) {
            if (connection == null) {
                throw new ArgumentNullException(nameof(connection));
            }

            string connNodeName = GetConnectionNodeName(connection);

            return GetConnectionUrl(settings, connNodeName, doAddStaticNodesPath);
        }

        internal static string GetConnectionUrl(OpcServerAddressSettings settings, string connNodeName, bool doAddStaticNodesPath = false) {
            if (connNodeName == null) {
                throw new ArgumentNullException(nameof(connNodeName));
            }

            var connUrl = new StringBuilder();

            string baseUrl = GetBaseUrl(settings);
            connUrl.Append(baseUrl);

            // Spaces are removed here, so "000000042 (1)" appears in the URL as "000000042(1)".
            string fixedNodeName = FixInvalidCharacters(connNodeName);
            connUrl.Append(fixedNodeName);
            // The check is on the sanitized name, since sanitizing replaces a trailing "/".
            if (!fixedNodeName.EndsWith("/", StringComparison.Ordinal)) {
                connUrl.Append("/");
            }

            if (doAddStaticNodesPath) {
                connUrl.Append(SERVER_URL_PATH_STATIC_VALUES);
                connUrl.Append("/");
            }

            return connUrl.ToString();
        }

        /// <summary>
        /// Null gives an empty string. Spaces are removed before truncating to maxLength
        /// characters, so with the defaults "a:b c" becomes "a_bc".
        /// </summary>
        internal static string FixInvalidCharacters(string path, bool allowWhiteSpace = false, int maxLength = 50) {
            if (path == null) {
                return string.Empty;
            }

            var invalidChars = Path.GetInvalidPathChars().Union(Path.GetInvalidFileNameChars()).Union(new [] { ':' });
            foreach (char c in invalidChars) {
                path = path.Replace(c, '_');
            }

            if (!allowWhiteSpace) {
                path = path.Replace(" ", "");
            }

            return new string(path.Take(maxLength).ToArray());
        }

        internal static string GetConnectionNodeName(IBoilerConnection connection, int? counter = null) {
            var boilerId = connection.ConnectionInfo.BoilerId;
            // Modbus connections are named after the manufacturer ID instead of the boiler ID.
            if (connection.ConnectionInfo.ControllerType == BoilerControllerType.Modbus) {
                boilerId = connection.ConnectionInfo.ManufacturerId;
            }
            string connNodeName = string.Format(CultureInfo.InvariantCulture, BOILER_ID_FORMAT, boilerId);
            if (counter.HasValue) {
                connNodeName = $"{connNodeName} ({counter.Value})";
            }
            // Spaces are kept here so the counter form "ID (n)" survives as a node name.
            return FixInvalidCharacters(connNodeName, true);
        }
    }
}
