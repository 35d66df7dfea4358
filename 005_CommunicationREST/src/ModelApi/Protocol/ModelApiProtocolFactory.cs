/*
 * Picks the model API protocol implementation for a requested version, attaches the caller's DTO
 * converter to it and returns it. An unsupported version is logged and rejected with a
 * VersionNotSupportedException that carries the supported range.
 */
using System;
using Communication.REST.Exceptions;
using Communication.REST.ModelApi.Data.Shared;
using Communication.REST.ModelApi.Protocol.Shared.Def;
using Communication.REST.ModelApi.Protocol.v0_0_1;
using Logging;

namespace Communication.REST.ModelApi.Protocol
{
    internal static class ModelApiProtocolFactory
    {
        /// <summary>
        /// Both arguments are required: a null version or converter throws ArgumentNullException
        /// before anything is logged.
        /// </summary>
        public static IModelApiProtocol GetApi(Version version, IModelApiDtoConverter modelApiDtoConverter)
        {
            if (version == null)
            {
                throw new ArgumentNullException(nameof(version));
            }

            if (modelApiDtoConverter == null)
            {
                throw new ArgumentNullException(nameof(modelApiDtoConverter));
            }

            // ToString(3) throws if the version has fewer than three components, for example new
            // Version(1, 0), so such a version is formatted with the components it has.
            string versionString = version.Build >= 0 ? version.ToString(3) : version.ToString();
            Logger.Default().Debug($"[{nameof(ModelApiProtocolFactory)}.{nameof(GetApi)}] Requesting model API version " + versionString);

            IModelApiProtocol api = null;

            // System.Version equality compares all four components, so only exactly 0.0.1 matches;
            // new Version(0, 0, 1, 0) has Revision 0 instead of -1 and is rejected.
            if (version == new Version(0, 0, 1))
            {
                api = new ModelApiImpl();
            }

            if (api == null)
            {
                Logger.Default().Fatal($"[{nameof(ModelApiProtocolFactory)}.{nameof(GetApi)}] Model API version {versionString} not supported. Min={MinSupportedVersion}, Current={LatestApiVersion}");
                throw new VersionNotSupportedException("Model API version " + versionString + " not supported.", MinSupportedVersion, LatestApiVersion, version);
            }

            // A new ModelApiImpl is created on every call, so each caller gets its own protocol
            // object with its own converter.
            api.DtoConverter = modelApiDtoConverter;
            Logger.Default().Info($"[{nameof(ModelApiProtocolFactory)}.{nameof(GetApi)}] Using model API version " + api.Version.ToString(3));
            return api;
        }

        /// <summary>
        /// This bound and MinSupportedVersion are reported in the unsupported-version log line and
        /// exception.
        /// </summary>
        public static Version LatestApiVersion { get; } = new Version(0, 0, 1);

        public static Version MinSupportedVersion { get; } = new Version(0, 0, 1);
    }
}
