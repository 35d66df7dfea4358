using System;
using System.IO;

using Communication.Common.Data;

using Logging;

namespace Communication.Common.Caching
{
    /// <summary>
    /// Utility class which gets/creates the cache directories needed to cache language and connection specific data tables like description, zaehleradresse, etc.
    /// </summary>
    public static class CacheDirectoryUtil
    {

        private const string PROGRAM_DATA_APP_FOLDER_NAME = @"Belsavia\Visualization";
        private const string LOCAL_APPLICATION_DATA_FOLDER_NAME = "Alribex";

        private const string LANGUAGE_SPECIFIC_CACHE_DIR = "Localized";
        private const string CONNECTION_CACHE_DIR = "Conn";

        /// <summary>
        /// Gets the cache root directory.
        /// </summary>
        public static string CacheRootDir
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), PROGRAM_DATA_APP_FOLDER_NAME);
            }
        }

        public static string AppDataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LOCAL_APPLICATION_DATA_FOLDER_NAME);

        /// <summary>
        /// Evaluates the path of the cache directory for the given connection.
        /// </summary>
        /// <param name="connectionCacheKey">The boiler and software version key.</param>
        public static string GetCacheDirectory(ConnectionCacheKey connectionCacheKey)
        {
            var v = connectionCacheKey.BoilerSoftwareVersion;
            var versionFolder = $"{v.Major}-{v.Minor}-{v.Build}-{v.Revision}";
            var boilerNumber = $"{connectionCacheKey.BoilerNumber:D5}";
            return Path.Combine(CacheRootDir, CONNECTION_CACHE_DIR, versionFolder, boilerNumber);
        }

        /// <summary>
        /// Evaluates the path of the language and connection specific cache directory.
        /// </summary>
        /// <param name="connectionCacheKey">The boiler-version key.</param>
        /// <param name="language">The language for which to cache the table data.</param>
        public static string GetCacheDirectory(ConnectionCacheKey connectionCacheKey, Language language)
        {
            var root = GetCacheDirectory(connectionCacheKey);
            var languageCode = language.ToLanguageCode();

            return Path.Combine(root, LANGUAGE_SPECIFIC_CACHE_DIR, languageCode);
        }

        /// <summary>
        /// Tries to create all directories needed to caching connection specific data tables.
        /// </summary>
        /// <param name="connectionCacheKey">The boiler serial number and software version key to evaluate the directory path.</param>
        public static bool EnsureCacheDirectory(ConnectionCacheKey connectionCacheKey)
        {
            var logger = Logger.Default();

            try
            {
                var cacheDirectoryPath = GetCacheDirectory(connectionCacheKey);
                if (Directory.Exists(cacheDirectoryPath))
                {
                    return true;
                }

                logger.Debug($"[{nameof(CacheDirectoryUtil)}.{nameof(EnsureCacheDirectory)}] Trying to create directory: {cacheDirectoryPath}");

                if (DirectoryUtil.TryCreateDirectoryWithPermissions(cacheDirectoryPath, out _))
                {
                    return true;
                }

                Directory.CreateDirectory(cacheDirectoryPath);
                return Directory.Exists(cacheDirectoryPath);
            }
            catch (Exception e)
            {
                logger.Error($"[{nameof(CacheDirectoryUtil)}.{nameof(EnsureCacheDirectory)}] Failed to create directory.", e);
            }

            return false;
        }

    }
}
