using System;
using System.IO;
using System.Runtime.Caching;

using Communication.Common.Caching.FileHandling;

using log4net;

using Logging;

namespace Communication.Common.Caching
{
    /// <summary>
    /// Memory-Cache class manages storing in memory and optional serializing
    /// </summary>
    /// <seealso cref="IDisposable"/>
    public class CacheManager : IDisposable
    {

        public const string CACHE_FILE_EXTENSION = ".cache";

        private MemoryCache _MemoryCache;
        private readonly CacheItemPolicy _CachingPolicy;
        private readonly ILog _Logger;
        private bool _Disposed;

        /// <summary>
        /// Initializes a file- and memory-cache.
        /// </summary>
        /// <param name="cacheName">The cache ID.</param>
        /// <param name="policy">
        ///     The memory caching policy where you can specify various determinations
        ///     to optimize cache behavior.
        /// </param>
        /// <param name="fileCacheDirectory">
        ///     Directory where cache should be located. Pass <c>null</c> if no file
        ///     cache should be used.
        /// </param>
        public CacheManager(string cacheName, CacheItemPolicy policy, string fileCacheDirectory = null)
        {
            if (string.IsNullOrWhiteSpace(cacheName)) throw new ArgumentException("You need to specify a cache name", nameof(cacheName));

            _CachingPolicy = policy ?? throw new ArgumentException("You need to specify a memory caching policy", nameof(policy));

            _MemoryCache = new MemoryCache(cacheName);
            CacheDirectory = fileCacheDirectory;
            _Logger = Logger.Default();
        }

        /// <summary>
        /// Directory where cache should be located. Can be <c>null</c> if no file cache should be used.
        /// </summary>
        public string CacheDirectory { get; }

        /// <summary>
        /// Adds cache value according to policy.
        /// </summary>
        /// <param name="key">Cache key.</param>
        /// <param name="value">Cache value.</param>
        /// <param name="serialize">
        ///     Optional override for cache manager standard serialization setting.
        ///     If <c>true</c>, the cache item will also be serialized (if file cache is used). Default is <c>true</c>.
        /// </param>
        /// <returns>True if successfully added, false it not.</returns>
        public bool Set(string key, object value, bool serialize = true)
        {
            var cacheItem = new CacheItem(key, value);
            bool memoryCacheResult;
            if (_MemoryCache.Contains(key))
            {
                try
                {
                    _MemoryCache.Set(cacheItem, _CachingPolicy);
                    memoryCacheResult = true;

                    _Logger.Debug($"Updated memory cache '{key}'");
                }
                catch (Exception e)
                {
                    _Logger.Error($"Failed to set cache item '{key}'", e);
                    memoryCacheResult = false;
                }
            }
            else
            {
                memoryCacheResult = _MemoryCache.Add(cacheItem, _CachingPolicy);

                if (memoryCacheResult)
                {
                    _Logger.Debug($"Added memory cache '{key}'");
                }
                else
                {
                    _Logger.Error($"Failed to add memory cache '{key}'");
                }
            }

            var fileCacheResult = true;
            if (serialize && memoryCacheResult && CacheDirectory != null)
            {
                fileCacheResult = TrySerializeFileCache(key, value);
                if (!fileCacheResult)
                {
                    _Logger.Error($"Failed to serialize cache item '{key}'");
                }
            }

            return memoryCacheResult && fileCacheResult;
        }

        /// <summary>
        /// Gets cache item with specified key.
        /// </summary>
        /// <typeparam name="T">Type of required cache value return parameter.</typeparam>
        /// <param name="key">The cache key.</param>
        /// <param name="value">Cache value return parameter.</param>
        /// <returns>True if value available, false it not.</returns>
        public bool Get<T>(string key, out T value)
        {
            CacheItem item;
            bool result;
            if (_MemoryCache.Contains(key))
            {
                try
                {
                    item = _MemoryCache.GetCacheItem(key);
                    value = (T) item.Value;
                    result = true;
                }
                catch (Exception e)
                {
                    _Logger.Error($"Failed to get cache item '{key}'", e);
                    value = default(T);
                    result = false;
                }
            }
            else
            {
                if (FileCacheExists(key))
                {
                    if (!TryDeserializeFileCache(key, out value))
                    {
                        _Logger.Error($"Failed to deserialize file cache '{key}'!");
                        return false;
                    }
                    return Set(key, value, false);
                }

                _Logger.Error($"Cache item '{key + " does not exist!'"}");
                value = default(T);
                return false;
            }

            return result;
        }

        /// <summary>
        /// Removes cache item with specified key.
        /// </summary>
        /// <param name="key">The cache key.</param>
        /// <param name="deleteFileCache">
        ///     If <c>true</c>, the cache file also will be deleted, if it was serialized before.
        ///     Default is <c>true</c>.
        /// </param>
        /// <returns>True if value successfully removed, false it not.</returns>
        public bool Remove(string key, bool deleteFileCache)
        {
            if (_MemoryCache.Contains(key))
            {
                _MemoryCache.Remove(key, CacheEntryRemovedReason.CacheSpecificEviction);
            }

            return !deleteFileCache || !FileCacheExists(key) || DeleteFileCache(key);
        }

        /// <summary>
        /// Checks if item with specified key already exists
        /// </summary>
        /// <param name="key">The cache key.</param>
        public bool Exists(string key)
        {
            if (_MemoryCache.Contains(key))
                return true;

            return FileCacheExists(key);
        }

        private bool TrySerializeFileCache(string key, object value)
        {
            var handler = new BinaryFileHandler();
            var fileName = $"{key}{CACHE_FILE_EXTENSION}";

            return handler.TrySerialize(CacheDirectory, fileName, value);
        }

        private bool TryDeserializeFileCache<T>(string key, out T item)
        {
            var handler = new BinaryFileHandler();
            var fileName = $"{key}{CACHE_FILE_EXTENSION}";

            return handler.TryDeserialize(CacheDirectory, fileName, out item);
        }

        private bool FileCacheExists(string key)
        {
            if (CacheDirectory == null)
                return false;

            var fileName = key + CACHE_FILE_EXTENSION;
            return File.Exists(Path.Combine(CacheDirectory, fileName));
        }

        private bool DeleteFileCache(string key)
        {
            var fileName = key + CACHE_FILE_EXTENSION;
            var filePath = Path.Combine(CacheDirectory, fileName);

            if (File.Exists(filePath))
            {
                try
                {
                    File.Delete(filePath);
                }
                catch (Exception e)
                {
                    _Logger.Error($"Failed to delete cache file: {filePath}", e);
                    return false;
                }
            }

            return true;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (_Disposed)
            {
                return;
            }

            if (disposing)
                _MemoryCache?.Dispose();

            _MemoryCache = null;

            _Disposed = true;
        }

    }
}
