/*
 * Stores an API key and a server certificate for each device ID in a LiteDB file in the cache
 * directory, opened with a password from CacheDbKeyUtil, as PairingInfoEntry records in the
 * PairingInfos collection. The constructor opens the database right away. A writable instance also
 * stamps the schema user version and indexes DeviceId on first collection access, while a
 * read-only instance skips both and rejects update and delete calls. The collection handle is
 * fetched lazily and cached until Dispose, after which every data call throws
 * ObjectDisposedException.
 */
using System;
using System.IO;
using System.Linq.Expressions;
using System.Security.Cryptography.X509Certificates;
using Communication.Common.Caching;
using Common.Util;
using LiteDB;
using Logging;

namespace Communication.REST.Pairing
{
    internal class PairingInfoDao : IPairingInfoDao, IDisposable
    {
        #region Constants

        private const string COLLECTION_NAME_ENTRIES = "PairingInfos";

        /// <summary>
        /// @BeforePromote: This version is bound to the major+minor version of the API! Increment when the DB model changes.
        /// </summary>
        private const int USER_VERSION = 1;

        #endregion Constants

        /// <summary>
        /// Fixed at construction from the caller's flag; GetDatabase may still open a missing file
        /// writable, but this field keeps the instance read-only for EnsureWriteAccess.
        /// </summary>
        private readonly bool _IsReadOnly;

        private bool _IsDisposed;
        private readonly ILiteDatabase _Database;

        private ILiteCollection<PairingInfoEntry> _PairingInfoEntries;

        public PairingInfoDao(bool isReadOnly)
        {
            _IsReadOnly = isReadOnly;
            _Database = GetDatabase(isReadOnly);
        }

        #region IPairingInfoDao implementation

        /// <summary>
        /// Returns false with both outputs null when no entry exists or its key or certificate text
        /// is blank; a stored certificate string that is not valid Base64 makes
        /// Convert.FromBase64String throw instead.
        /// </summary>
        public bool TryGetPairingInfo(string deviceId, out string apiKey, out X509Certificate2 serverCertificate)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                throw new ArgumentNullException(nameof(deviceId), "ID was null or empty.");
            }

            PairingInfoEntry entry = GetPairingEntryCollection().FindOne(x => x.DeviceId == deviceId);
            if (entry == null || string.IsNullOrWhiteSpace(entry.ApiKey) || string.IsNullOrWhiteSpace(entry.ServerCertificate))
            {
                apiKey = null;
                serverCertificate = null;
                return false;
            }

            apiKey = entry.ApiKey;
            var base64 = entry.ServerCertificate;
            serverCertificate = Base64StringToCert(base64);
            return serverCertificate != null && !string.IsNullOrEmpty(apiKey);
        }

        /// <summary>
        /// Acts as an upsert: an existing entry for the device has its key and certificate
        /// overwritten in place, otherwise a new entry is inserted.
        /// </summary>
        public void UpdatePairingInfo(string deviceId, string apiKey, X509Certificate2 serverCertificate)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                throw new ArgumentNullException(nameof(deviceId), "ID was null or empty.");
            }

            if (string.IsNullOrWhiteSpace(apiKey))
            {
                throw new ArgumentNullException(nameof(apiKey), "API key was null or empty.");
            }

            if (serverCertificate == null)
            {
                throw new ArgumentNullException(nameof(serverCertificate));
            }

            // Checked only after argument validation, so a read-only instance still reports bad
            // arguments first.
            EnsureWriteAccess();
            ILiteCollection<PairingInfoEntry> entriesCol = GetPairingEntryCollection();
            PairingInfoEntry entry = entriesCol.FindOne(x => x.DeviceId == deviceId);
            if (entry != null)
            {
                // Update existing
                entry.ApiKey = apiKey;
                entry.ServerCertificate = CertToBase64String(serverCertificate);
                entriesCol.Update(entry);
                return;
            }

            // Insert new
            entry = new PairingInfoEntry
            {
                DeviceId = deviceId,
                ApiKey = apiKey,
                ServerCertificate = CertToBase64String(serverCertificate)
            };
            entriesCol.Insert(entry);
        }

        public void DeletePairingInfo(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                throw new ArgumentNullException(nameof(deviceId), "ID was null or empty.");
            }

            EnsureWriteAccess();
            // DeleteMany removes every entry with this ID; zero matches or duplicates only log a
            // warning and do not throw.
            int deleted = GetPairingEntryCollection().DeleteMany(x => x.DeviceId == deviceId);
            if (deleted != 1)
            {
                Logger.Default().Warn($"[{nameof(PairingInfoDao)}.{nameof(DeletePairingInfo)}] Deleted an unexpected amount of entries. Expected: 1, Actual: {deleted}");
            }
        }

        #endregion IPairingInfoDao implementation

        /// <summary>
        /// Pass <c>read-only</c> for read-only access to the database. This option disables synchronization between DB instances!
        /// </summary>
        private static ILiteDatabase GetDatabase(bool isReadOnly)
        {
            string cacheDir = CacheDirectoryUtil.CacheRootDir;

            // Ensure we have a cache directory
            bool existed = false;
            DirectoryUtil.TryCreateDirectoryWithPermissions(cacheDir, out existed);

            // Ensure write access if DB doesn't exist yet
            var path = Path.Combine(CacheDirectoryUtil.CacheRootDir, "nxg.db");
            // A missing file is opened writable so it can be created and versioned, whatever the
            // caller asked for.
            if (!File.Exists(path))
            {
                isReadOnly = false;
            }

            var connectionString = new LiteDbConnectionString(path, isReadOnly, true)
            {
                Password = CacheDbKeyUtil.GetCacheKey()
            }.ToString();
            var database = new LiteDatabase(connectionString);

            // Only writable connections touch UserVersion, because setting it writes to the file.
            if (!isReadOnly)
            {
                SetVersionAndMigrateIfNecessary(database);
            }

            return database;
        }

        /// <summary>
        /// Sets the DB <see cref="ILiteDatabase.UserVersion"/> if it is not set yet and warns about other versions.
        /// </summary>
        private static void SetVersionAndMigrateIfNecessary(ILiteDatabase database)
        {
            // Version 1 returns at once and 0 is stamped to 1; any other number, such as 2, is
            // only logged and the data is used as is.
            int version = database.UserVersion;
            if (version == USER_VERSION)
            {
                return;
            }

            if (version == 0)
            {
                // DB was empty (probably), so just update the version
                database.UserVersion = USER_VERSION;
                return;
            }

            Logger.Default().Warn($"Loaded pairing database with other version. Version: {version}, current: {USER_VERSION}");
        }

        private ILiteCollection<PairingInfoEntry> GetPairingEntryCollection()
        {
            if (_IsDisposed)
            {
                throw new ObjectDisposedException(nameof(_Database));
            }

            if (_PairingInfoEntries != null)
            {
                return _PairingInfoEntries;
            }

            // The DeviceId index is created only by writable instances; read-only lookups still
            // run without it.
            _PairingInfoEntries = _Database.GetCollection<PairingInfoEntry>(COLLECTION_NAME_ENTRIES, BsonAutoId.ObjectId);
            if (!_IsReadOnly)
            {
                _PairingInfoEntries.EnsureIndex(x => x.DeviceId);
            }

            return _PairingInfoEntries;
        }

        private void EnsureWriteAccess()
        {
            if (_IsReadOnly)
            {
                throw new InvalidOperationException("This operation requires write-access! The DB was initialized with read-only access.");
            }
        }

        /// <summary>
        /// Only the raw DER bytes of the certificate are stored, so no private key is kept; reading
        /// back yields a public certificate only.
        /// </summary>
        private static string CertToBase64String(in X509Certificate2 certificate) => Convert.ToBase64String(certificate.GetRawCertData());

        private static X509Certificate2 Base64StringToCert(in string base64) => new X509Certificate2(Convert.FromBase64String(base64));

        /// <summary>
        /// A second call returns at once; clearing the cached collection makes later data calls
        /// fail in GetPairingEntryCollection.
        /// </summary>
        public void Dispose()
        {
            if (_IsDisposed)
            {
                return;
            }

            _IsDisposed = true;
            _PairingInfoEntries = null;
            _Database?.Dispose();
        }
    }

    internal class PairingInfoEntry
    {
        /// <summary>
        /// Numeric key for LiteDB; lookups in this class go by DeviceId, not by Id.
        /// </summary>
        [BsonId]
        public long Id { get; set; }

        [BsonField("DeviceId")]
        public string DeviceId { get; set; }

        [BsonField("ApiKey")]
        public string ApiKey { get; set; }

        [BsonField("ServerCertificate")]
        public string ServerCertificate { get; set; }
    }
}
