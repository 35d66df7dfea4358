/*
 * Maps a requested Model API data version to a matching DTO converter, which is also returned as
 * the template parser from GetTemplateParserAsync. GetConverterAsync rejects null, picks an
 * implementation by exact version match, and initializes it before handing it out. An unknown
 * version throws VersionNotSupportedException carrying the supported range, while a failed
 * initialization yields null.
 */
using Communication.REST.Exceptions;
using Communication.REST.ModelApi.Data.Shared;
using System;
using System.Threading.Tasks;
using Communication.REST.ModelApi.Data.v0_2_5;

namespace Communication.REST.ModelApi.Data
{
    using Logging;

    public class ModelApiDtoConverterFactory : ITemplateParserFactory
    {
        /// <summary>
        /// Together with MinimumDataVersion this forms the range reported in
        /// VersionNotSupportedException; both are 0.2.5, so only one version is accepted.
        /// </summary>
        public static Version LatestDataVersion { get; } = new Version(0, 2, 5);

        public static Version MinimumDataVersion { get; } = new Version(0, 2, 5);

        public async Task<ITemplateParser> GetTemplateParserAsync(Version version)
        {
            return await GetConverterAsync(version).ConfigureAwait(false);
        }

        internal static async Task<IModelApiDtoConverter> GetConverterAsync(Version version)
        {
            if (version == null)
            {
                throw new ArgumentNullException(nameof(version));
            }
            // ToString(3) yields "major.minor.build"; a Version built with only two parts is
            // formatted with the components it has, as ToString(3) would throw for it.
            var versionStr = version.Build >= 0 ? version.ToString(3) : version.ToString();
            Logging.Logger.Default().Debug($"[{nameof(ModelApiDtoConverterFactory)}.{nameof(GetConverterAsync)}] Requesting template parser version {versionStr}");

            IModelApiDtoConverter dtoConverterImpl = null;

            if (version == new Version(0, 2, 5))
            {
                dtoConverterImpl = new Data.v0_2_5.ModelApiDtoConverter();
            }

            if (dtoConverterImpl == null)
            {
                Logging.Logger.Default().Fatal($"[{nameof(ModelApiDtoConverterFactory)}.{nameof(GetConverterAsync)}] Template parser version {versionStr} not supported.");
                throw new VersionNotSupportedException($"Model API data version {versionStr} not supported.", MinimumDataVersion, LatestDataVersion, version);
            }

            // Callers must check for null: an initialization failure is logged and reported by
            // returning null, not by an exception.
            if (!await dtoConverterImpl.InitializeAsync().ConfigureAwait(false))
            {
                Logging.Logger.Default().Fatal($"[{nameof(ModelApiDtoConverterFactory)}.{nameof(GetConverterAsync)}] Template parser could not be initialized.");
                return null;
            }

            Logging.Logger.Default().Info($"[{nameof(ModelApiDtoConverterFactory)}.{nameof(GetConverterAsync)}] Using template parser version {versionStr}");
            return dtoConverterImpl;
        }
    }
}
