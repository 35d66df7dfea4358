/*
 * Persists saved controller connection entries in a password-protected LiteDB file and upgrades
 * older files to the current schema. The static constructor registers process-wide BSON mappings
 * for endpoint, IP address and hardware address types before any instance opens a database. The
 * public constructor opens the file in shared mode and binds the typed collection that the query,
 * upsert and delete methods use. MigratePendingChanges instead opens a private writable instance
 * with no typed collection. It runs the version steps on raw documents, which lets it read and
 * rewrite fields the entry type no longer declares.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Common;
using log4net;
using LiteDB;

namespace Visualization.App.Model.History.Dao
{
    internal class ConnectionEntryDao : IDisposable
    {
        #region Private Fields

        /// <summary>
        /// Single collection name; the typed collection and both migration steps reach the same
        /// documents through it.
        /// </summary>
        private const string COLLECTION_NAME_CONNECTIONS = "Connections";
        /// <summary>
        /// Schema version kept in the database header; SetVersionAndMigrateIfNecessary compares the
        /// stored user version with it, and each migration step raises the stored value to its own
        /// target.
        /// </summary>
        private const int USER_VERSION = 3;

        private readonly ILog _Logger = Logging.Logger.Default();

        private LiteDatabase _Database;
        /// <summary>
        /// Set only by the public constructor, so the migration instance leaves it null; Dispose
        /// also nulls it, after which the query methods fail on a null reference.
        /// </summary>
        private ILiteCollection<ConnectionEntry> _ConnectionCollection;
        private bool _Disposed;

        #endregion

        #region CTor

        /// <summary>
        /// Registrations go to BsonMapper.Global, so they apply to every LiteDB mapping in the
        /// process and run once before the first instance exists.
        /// </summary>
        static ConnectionEntryDao()
        {
            BsonMapper.Global.RegisterType(obj =>
            {
                var document = new BsonDocument();
                document.Add(nameof(obj.AddressFamily), obj.AddressFamily.ToString());
                document.Add(nameof(obj.Address), obj.Address.ToString());
                document.Add(nameof(obj.Port), obj.Port);
                return document;
            }, bson => new IPEndPoint(IPAddress.Parse(bson["Address"].AsString), bson["Port"].AsInt32));

            BsonMapper.Global.RegisterType(obj =>
            {
                var document = new BsonDocument();
                // nameof(obj.Address) evaluates to the literal "Address" at compile time, so the
                // key matches the one the reader looks up.
                document.Add(nameof(obj.Address), obj.ToString());
                return document;
            }, bson => IPAddress.Parse(bson["Address"].AsString));

            BsonMapper.Global.RegisterType(obj =>
            {
                var document = new BsonDocument();
                document.Add("Address", obj.ToString());
                return document;
            }, bson =>
            {
                string addressString = bson["Address"];
                // A missing, empty or whitespace address reads back as null instead of reaching
                // PhysicalAddress.Parse.
                return string.IsNullOrWhiteSpace(addressString)
                    ? null
                    : PhysicalAddress.Parse(addressString);
            });

            // Enums such as BoilerControllerType are stored as numbers, so renumbering or
            // reordering members changes the meaning of existing documents, while renaming them
            // does not.
            BsonMapper.Global.EnumAsInteger = true;
        }

        /// <summary>
        /// Shared connection mode lets several instances open the same file; the ReadOnly option
        /// receives the bool's text, True or False.
        /// </summary>
        public ConnectionEntryDao(string filePath, bool isReadOnly)
        {
            DatabaseFile = filePath;

            _Database = new LiteDatabase(
                $"Filename={DatabaseFile}; " +
                $"Connection=shared; " +
                $"Collation=en-US/None; " +
                $"ReadOnly={isReadOnly}; " +
                $"Password=DATABASE_PASSWORD_PLACEHOLDER");

            // Gets or creates the collection; entries inserted without an id receive an ObjectId.
            _ConnectionCollection = _Database.GetCollection<ConnectionEntry>(COLLECTION_NAME_CONNECTIONS, BsonAutoId.ObjectId);
        }

        /// <summary>
        /// Writable instance used only by MigratePendingChanges; it binds no typed collection
        /// because the migrations work on untyped BsonDocuments.
        /// </summary>
        private ConnectionEntryDao(string filePath)
        {
            DatabaseFile = filePath;

            _Database = new LiteDatabase(
                $"Filename={DatabaseFile}; " +
                $"Connection=shared; " +
                $"Collation=en-US/None; " +
                $"ReadOnly={false}; " +
                $"Password=DATABASE_PASSWORD_PLACEHOLDER");
        }

        /// <summary>
        /// Calls Dispose(false), which only marks the instance disposed; the database is released
        /// only through Dispose().
        /// </summary>
        ~ConnectionEntryDao()
        {
            Dispose(false);
        }

        #endregion

        #region Properties

        public string DatabaseFile { get; }

        #endregion

        #region Methods

        /// <summary>
        /// Existence is checked before the constructor runs, because opening a writable database
        /// creates a missing file; a new file is stamped with the current version instead of being
        /// migrated.
        /// </summary>
        public static void MigratePendingChanges(string filePath)
        {
            bool fileDoesNotExit = !File.Exists(filePath);
            using (var dao = new ConnectionEntryDao(filePath))
            {
                dao.SetVersionAndMigrateIfNecessary(fileDoesNotExit);
            }
        }

        public ConnectionEntry GetEntry(long entryId)
        {
            // Returns null when no document has this id.
            return _ConnectionCollection.FindById(entryId);
        }

        public bool UpdateOrInsertConnectionEntry(ConnectionEntry entry)
        {
            // Upsert returns true when the entry was inserted and false when an existing document
            // with the same id was replaced.
            return _ConnectionCollection.Upsert(entry);
        }

        /// <summary>
        /// Newest LastUsed first, excluding ConnectionAssistant entries; e.g. limit 5 with 8
        /// matching entries returns the five most recent, and the default limit returns all of
        /// them.
        /// </summary>
        public IReadOnlyList<ConnectionEntry> GetHistoryEntries(int limit = int.MaxValue)
        {
            try
            {
                return _ConnectionCollection
                    .Query()
                    .Where(entry => entry.BoilerControllerType != BoilerControllerType.ConnectionAssistant)
                    .OrderByDescending(entry => entry.LastUsed)
                    .Limit(limit).ToList().AsReadOnly();
            }
            catch (Exception e)
            {
                // Logs and rethrows the original exception with its stack, so callers still see
                // the failure.
                Logging.Logger.Default().Error(e);
                throw;
            }
        }

        /// <summary>
        /// Unlike the history and favourite lists, these are ordered oldest LastUsed first.
        /// </summary>
        public IReadOnlyList<ConnectionEntry> GetAllAutostartEntries()
        {
            try
            {
                return _ConnectionCollection
                    .Query()
                    .Where(entry => entry.IsAutostart)
                    .Where(entry => entry.BoilerControllerType != BoilerControllerType.ConnectionAssistant)
                    .OrderBy(entry => entry.LastUsed, Query.Ascending)
                    .ToList()
                    .AsReadOnly();
            }
            catch (Exception e)
            {
                Logging.Logger.Default().Error(e);
                throw;
            }
        }

        /// <summary>
        /// Without a try/catch, query failures reach the caller unlogged.
        /// </summary>
        public IReadOnlyList<ConnectionEntry> GetAllFavoriteEntries()
        {
            return _ConnectionCollection
                .Query()
                .Where(entry => entry.IsFavorite)
                .Where(entry => entry.BoilerControllerType != BoilerControllerType.ConnectionAssistant)
                .OrderByDescending(entry => entry.LastUsed)
                .ToList()
                .AsReadOnly();
        }

        /// <summary>
        /// A null entry yields false; otherwise the result says whether a document with the entry's
        /// id existed and was removed.
        /// </summary>
        public bool DeleteEntry(ConnectionEntry connectionEntry)
        {
            if (connectionEntry == null)
            {
                return false;
            }

            return _ConnectionCollection.Delete(connectionEntry.Id);
        }

        /// <summary>
        /// Any exception from the steps is logged and swallowed, so startup continues with whatever
        /// version the file reached.
        /// </summary>
        private void SetVersionAndMigrateIfNecessary(bool isNewFile)
        {
            try
            {
                if (isNewFile)
                {
                    // The version is committed and then checkpointed, so the header value is
                    // written from the log into the data file.
                    _Database.Commit();
                    _Database.UserVersion = USER_VERSION;
                    _Database.Commit();
                    _Database.Checkpoint();
                    return;
                }

                int databaseVersion = _Database.UserVersion;
                if (databaseVersion == USER_VERSION)
                {
                    return;
                }

                _Logger.Info($"Connection entry DAO version (v{databaseVersion}) not matching with the implementation (v{USER_VERSION}). Starting migration process.");
                // A newer file is left unchanged and is still opened afterwards by the typed
                // collection.
                if (databaseVersion > USER_VERSION)
                {
                    _Logger.Warn("Reading connection entry DAO with a higher version than supported. This might lead to unwanted side effects! Aborting migration.");
                    return;
                }

                // The steps chain: a version 1 file runs both, a version 2 file runs only the
                // third.
                if (databaseVersion < 2)
                {
                    MigrateToVersionTwo();
                }

                if (databaseVersion < 3)
                {
                    MigrateToVersionThree();
                }
            }
            catch (Exception e)
            {
                _Logger.Error($"[{nameof(ConnectionEntryDao)}.{nameof(SetVersionAndMigrateIfNecessary)}] Failed", e);
            }
        }

        private void MigrateToVersionTwo()
        {
            int fromVersion = _Database.UserVersion;
            bool didCreateCheckpoint = false;

            try
            {
                _Logger.Info($"Connection entry DAO migration from v{fromVersion} to v2");

                // BeginTrans returns false when the thread already has an open transaction; the
                // step then continues inside that one.
                var wasAlreadyInTransaction = !_Database.BeginTrans();
                if (wasAlreadyInTransaction)
                {
                    _Logger.Warn($"Connection entry DAO migration from v{fromVersion} to v2. The thread was already in a transaction.");
                }

                _Logger.Info($"Connection entry DAO migration from v{fromVersion} to v2 -> Dropping obsolete data.");
                int processedEntries = 0;
                int droppedEndpoints = 0;
                int droppedDatabase = 0;
                int droppedBaudrate = 0;
                int serializeErrors = 0;
                // Documents without a CacheKey get this placeholder, with every field set to -1.
                var emptyCacheKey = new CacheKey { BoilerNumber=-1, VersionMajor=-1, VersionMinor=-1, VersionBuild=-1, VersionRevision=-1 };

                var migrationCollection = _Database.GetCollection(COLLECTION_NAME_CONNECTIONS, BsonAutoId.ObjectId);
                // ToList reads every document before any update, so the loop never enumerates a
                // collection it is changing.
                var documents = migrationCollection.FindAll().ToList();
                foreach (var document in documents)
                {
                    processedEntries++;
                    bool updateNeeded = false;
                    // Remove reports whether the key existed; updateNeeded limits writes to
                    // documents that actually changed.
                    if (document.Remove("EndPoint"))
                    {
                        droppedEndpoints++;
                        updateNeeded = true;
                    }

                    if (document.Remove("FromDatabase"))
                    {
                        droppedDatabase++;
                        updateNeeded = true;
                    }

                    if (document.Remove("Baudrate"))
                    {
                        droppedBaudrate++;
                        updateNeeded = true;
                    }

                    if (!document.ContainsKey("CacheKey"))
                    {
                        document.Add("CacheKey", BsonMapper.Global.ToDocument(emptyCacheKey));
                        updateNeeded = true;
                    }

                    if (updateNeeded)
                    {
                        // Update returns false when no stored document matches the id; such cases
                        // are counted as serialize errors.
                        if (!migrationCollection.Update(document))
                        {
                            serializeErrors++;
                        }
                    }
                }

                var comitted = _Database.Commit();
                if (!comitted)
                {
                    _Logger.Warn($"Connection entry DAO migration from v{fromVersion} to v2. The transaction was not committed.");
                }
                _Database.UserVersion = 2;

                _Logger.Info(
                    $"Migration finished: " +
                    $"Processed={processedEntries}; " +
                    $"DroppedFields=({droppedEndpoints}/{droppedDatabase}/{droppedBaudrate}) (EP/DB/BD); " +
                    $"SerializeErrors={serializeErrors}");

                // Set just before Checkpoint, so an exception from here on is logged as a
                // checkpoint failure, and the already committed changes are not rolled back.
                didCreateCheckpoint = true;
                _Database.Checkpoint();
            }
            catch (Exception e)
            {
                if (didCreateCheckpoint)
                {
                    _Logger.Error($"Connection entry DAO migration from v{fromVersion} to v2 failed to create checkpoint.", e);
                    return;
                }

                _Logger.Error($"Connection entry DAO migration from v{fromVersion} to v2 failed.", e);
                try
                {
                    // Rollback discards this step's uncommitted updates; when the failure came
                    // before the version was written, the step runs again on the next start.
                    if (!_Database.Rollback())
                    {
                        _Logger.Error($"Connection entry DAO migration from v{fromVersion} to v2. Failed to rollback.");
                    }
                }
                catch (Exception rollbackEx)
                {
                    _Logger.Error($"Connection entry DAO migration from v{fromVersion} to v2. Failed to rollback.", rollbackEx);
                }
            }
        }

        private void MigrateToVersionThree()
        {
            int fromVersion = _Database.UserVersion;
            bool didCreateCheckpoint = false;

            try
            {
                _Logger.Info($"Connection entry DAO migration from v{fromVersion} to v3");

                var wasAlreadyInTransaction = !_Database.BeginTrans();
                if (wasAlreadyInTransaction)
                {
                    _Logger.Warn($"Connection entry DAO migration from v{fromVersion} to v3. The thread was already in a transaction.");
                }

                _Logger.Info($"Connection entry DAO migration from v{fromVersion} to v3 -> Dropping obsolete data and migrating saved credentials.");

                int processedEntries = 0;
                int droppedHistoryFlag = 0;
                int droppedCredentials = 0;
                int migratedCredentialsCount = 0;
                int serializeErrors = 0;

                var migrationCollection = _Database.GetCollection(COLLECTION_NAME_CONNECTIONS, BsonAutoId.ObjectId);
                var documents = migrationCollection.FindAll().ToList();
                foreach (var document in documents)
                {
                    processedEntries++;
                    bool updateNeeded = false;

                    // Remove IsHistory flag
                    if (document.Remove("IsHistory"))
                    {
                        updateNeeded = true;
                        droppedHistoryFlag++;
                    }

                    // Migrate credentials
                    if (document.ContainsKey("LoginCredentials"))
                    {
                        // AsDocument yields null when the value is not a document, which the
                        // following null check covers.
                        BsonDocument loginCredentialsDocument = document["LoginCredentials"].AsDocument;
                        if (loginCredentialsDocument != null && loginCredentialsDocument.ContainsKey("UserCode"))
                        {
                            // An existing Credentials field wins: for a document holding both
                            // LoginCredentials{UserCode:1234} and Credentials, only
                            // LoginCredentials is removed and only droppedCredentials grows.
                            if (!document.ContainsKey("Credentials"))
                            {
                                var credentials = new Credentials(loginCredentialsDocument["UserCode"].AsInt32);
                                document.Add("Credentials", BsonMapper.Global.ToDocument(credentials));
                                migratedCredentialsCount++;
                                updateNeeded = true;
                            }
                        }

                        // LoginCredentials is removed even when it held no UserCode.
                        if (document.Remove("LoginCredentials"))
                        {
                            droppedCredentials++;
                            updateNeeded = true;
                        }
                    }

                    if (updateNeeded)
                    {
                        if (!migrationCollection.Update(document))
                        {
                            serializeErrors++;
                        }
                    }
                }

                var comitted = _Database.Commit();
                if (!comitted)
                {
                    _Logger.Warn($"Connection entry DAO migration from v{fromVersion} to v3. The transaction was not committed.");
                }
                _Database.UserVersion = 3;

                _Logger.Info(
                    $"Migration finished: " +
                    $"Processed={processedEntries}; " +
                    $"DroppedFields={droppedHistoryFlag}/{droppedCredentials} (HF/CP); " +
                    $"Migrated={migratedCredentialsCount}; " +
                    $"SerializeErrors={serializeErrors}");

                didCreateCheckpoint = true;
                _Database.Checkpoint();
            }
            catch (Exception e)
            {
                if (didCreateCheckpoint)
                {
                    _Logger.Error($"Connection entry DAO migration from v{fromVersion} to v3 failed to create checkpoint.", e);
                    return;
                }

                _Logger.Error($"Connection entry DAO migration from v{fromVersion} to v3 failed.", e);
                try
                {
                    if (!_Database.Rollback())
                    {
                        _Logger.Error($"Connection entry DAO migration from v{fromVersion} to v3. Failed to rollback.");
                    }
                }
                catch (Exception rollbackEx)
                {
                    _Logger.Error($"Connection entry DAO migration from v{fromVersion} to v3. Failed to rollback.", rollbackEx);
                }
            }
        }

        /// <summary>
        /// Only the disposing path releases the database, and the flag makes repeated calls no-ops.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_Disposed)
            {
                return;
            }

            if (disposing)
            {
                _Database?.Dispose();
                _Database = null;
                _ConnectionCollection = null;
            }

            _Disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            // The database is already released, so the finalizer no longer needs to run.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
