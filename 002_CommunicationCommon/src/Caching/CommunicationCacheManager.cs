/*
 * Sets up the per-connection, per-language memory and file cache for API data, and deletes cached
 * data for a connection by category. The constructor derives both the memory cache name and the
 * file directory from the connection key, so two managers for the same boiler, version and
 * language share file storage. DeleteDirectory works on the connection-level folder, above the
 * language folders, and either removes it whole or removes selected top-level subfolders by name
 * prefix.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Caching;

using Communication.Common.Data;

using Logging;

namespace Communication.Common.Caching
{
    public class CommunicationCacheManager : CacheManager
    {

        private const string COMMUNICATION_CACHE_DIR = "API";

        /// <summary>
        /// Shared by every instance: an entry not read for 45 seconds leaves memory, after which
        /// Get reloads it from its file and puts it back.
        /// </summary>
        private static readonly CacheItemPolicy CACHE_ITEM_POLICY = new CacheItemPolicy
        {
            SlidingExpiration = TimeSpan.FromSeconds(45)
        };

        /// <summary>
        /// The cache name combines the prefix, the invariant-culture version string and the boiler
        /// number padded to five digits; boiler number 42 gives "00042".
        /// </summary>
        public CommunicationCacheManager(ConnectionCacheKey key, Language language) :
            base(
                $"{COMMUNICATION_CACHE_DIR}-{key.BoilerSoftwareVersion.ToString(CultureInfo.InvariantCulture, false)}-{key.BoilerNumber:D5}",
                CACHE_ITEM_POLICY,
                GetCacheDirectory(key, language))
        {
        }

        private static string GetCacheDirectory(ConnectionCacheKey key, Language language)
        {
            var connectionCacheDir = CacheDirectoryUtil.GetCacheDirectory(key, language);
            // Files go into an API subfolder of the language-specific cache directory.
            return Path.Combine(connectionCacheDir, COMMUNICATION_CACHE_DIR);
        }

        /// <summary>
        /// All three flags true removes the whole connection folder; otherwise each true flag
        /// removes only its own subfolders, and all false deletes nothing.
        /// </summary>
        public static void DeleteDirectory(ConnectionCacheKey key, bool doDeleteBoilerData, bool doDeleteTrendConfiguration, bool doDeleteSchema)
        {
            DirectoryInfo rootDir;
            try
            {
                var rootPath = CacheDirectoryUtil.GetCacheDirectory(key);
                if (!Directory.Exists(rootPath))
                {
                    // Nothing cached for this connection yet, so there is nothing to delete.
                    return;
                }

                rootDir = new DirectoryInfo(rootPath);
            }
            catch (Exception e)
            {
                Logger.Default().Warn("Failed to get cache directory info.", e);
                return;
            }

            // Delete everything
            if (doDeleteBoilerData && doDeleteTrendConfiguration && doDeleteSchema)
            {
                try
                {
                    rootDir.Delete(true);
                    return;
                }
                catch (DirectoryNotFoundException)
                {
                    Logger.Default().Debug("Cache not found. It may was not created yet.");
                    return;
                }
                catch (Exception e)
                {
                    // If the full delete fails for another reason, the code falls through and
                    // tries the three category deletes one by one.
                    Logger.Default().Warn("Failed to the whole cache data directory.", e);
                }
            }

            // Each category helper catches its own errors, so one failed delete does not stop the
            // others.
            if (doDeleteBoilerData)
            {
                TryDeleteBoilerData(rootDir);
            }

            if (doDeleteSchema)
            {
                TryDeleteSchemaData(rootDir);
            }

            if (doDeleteTrendConfiguration)
            {
                TryDeleteTrendConfigData(rootDir);
            }
        }

        private static void TryDeleteBoilerData(DirectoryInfo rootDir)
        {
            try
            {
                // The prefix also matches the Localized folder, which holds the language-specific
                // caches including the API files of the manager above.
                var subDirs = rootDir.GetDirectories("Local*");
                foreach (var subDir in subDirs)
                {
                    if (Directory.Exists(subDir.FullName))
                    {
                        subDir.Delete(true);
                    }
                }
            }
            catch (DirectoryNotFoundException)
            {
                Logger.Default().Debug("Boiler data cache not found. It may was not created yet.");
            }
            catch (Exception e)
            {
                Logger.Default().Warn("Failed to delete boiler data caches directory.", e);
            }
        }

        private static void TryDeleteSchemaData(DirectoryInfo rootDir)
        {
            try
            {
                foreach (var subDir in rootDir.GetDirectories("Schema*"))
                {
                    if (Directory.Exists(subDir.FullName))
                    {
                        subDir.Delete(true);
                    }
                }
            }
            catch (DirectoryNotFoundException)
            {
                Logger.Default().Debug("Schema cache not found. It may was not created yet.");
            }
            catch (Exception e)
            {
                Logger.Default().Warn("Failed to delete schema data caches directory.", e);
            }
        }

        private static void TryDeleteTrendConfigData(DirectoryInfo rootDir)
        {
            try
            {
                foreach (var subDir in rootDir.GetDirectories("Trend*"))
                {
                    if (Directory.Exists(subDir.FullName))
                    {
                        subDir.Delete(true);
                    }
                }
            }
            catch (DirectoryNotFoundException)
            {
                Logger.Default().Debug("Trend-config cache not found. It may was not created yet.");
            }
            catch (Exception e)
            {
                Logger.Default().Warn("Failed to delete trend config data caches directory.", e);
            }
        }

    }
}
