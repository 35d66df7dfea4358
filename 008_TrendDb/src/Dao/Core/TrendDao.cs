/*
 * Stores trend values, boiler error entries and connection events in a LiteDB file. Value entries
 * are packed into pages, and their string ids are serialized as small internal codes. Initialize
 * opens the file, stamps the version, builds the collections and registers the id-mapping
 * serializer on a per-instance BSON mapper, so it has to run before the other members are used. In
 * live mode AddValueEntries buffers entries in a lock-guarded memory cache, merges late entries
 * into the cache or into stored pages, and moves the oldest batches to disk while keeping the
 * newest in memory; in import mode BulkImportEntries packs entries straight into pages. Reads
 * combine page queries with the cache and can widen the range to find the last value before it and
 * the first value after it. When an insert hits the file size limit, a handler gets FreeSpace,
 * which deletes old pages and events but re-stores the latest value of each id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using LiteDB;
using Org.BouncyCastle.Utilities.Date;
using Common.Data;
using Common.Util;
using Logging;
using log4net;
using Trend.Db.Dao;
using Trend.Db.Poco;
using Trend.Db.Util;

namespace Trend.Db.Dao.Core
{
    /// <summary>
    /// The memory cache is guarded by _MemoryCacheLock and EnsureIdMapping is synchronized on the
    /// instance. Every other collection access runs without a lock, so callers decide how calls
    /// overlap.
    /// </summary>
    internal sealed class TrendDao : ITrendDao, IReadOnlyTrendDao, ILiteDbTrendDaoImpl, IDisposable
    {
        /// <summary>
        /// Converts the Unix epoch to Unix milliseconds, which is zero. EndTimestamp holds this
        /// value before any data exists, so AddValueEntries treats it as "nothing stored yet".
        /// UpdateAvailableRangeTimestamps(min, max) ignores any bound below it.
        /// </summary>
        private static readonly long UNIX_EPOCH_MS = DateTimeUtilities.DateTimeToUnixMs(DateTime.UnixEpoch);
        /// <summary>
        /// Step width of the widened searches in the include variant of GetValueEntriesInternal.
        /// With the default extra range of 240000 ms, the search runs in up to four 60000 ms
        /// fetches and stops early once every id is found.
        /// </summary>
        private const int EXTRA_SEARCH_RANGE_MS_PER_ITERATION = 60 * 1000; // 1min

        /// <summary>
        /// Number of newest entries WriteCacheToDiskIfApplicable leaves in the cache. A batch is
        /// written only if more than this many entries would remain after it. For example, 61
        /// cached entries with a batch of 50 leave 11, so the batch is written; 60 entries would
        /// leave 10, so nothing is written.
        /// </summary>
        private const int KEEP_IN_MEMORY_CACHE_THRESHOLD = 10;

        private LiteDbConnectionString _ConnectionString;
        private LiteDatabase _Database;
        private ILiteCollection<TrendErrorEntry> _DbErrorLog;
        private ILiteCollection<TrendValuesPage> _DbValuePages;
        private ILiteCollection<TrendConnectionEvent> _DbConnectionEvents;
        private ILiteCollection<TrendIdMappingInfo> _IdMappings;
        /// <summary>
        /// Readers take index 0 as the oldest entry and use TakeWhile/SkipWhile by timestamp, so
        /// the list relies on ascending timestamp order. New entries are appended; late entries are
        /// placed by ResolveMergeConflictInMemoryCache.
        /// </summary>
        private List<TrendValuesEntry> _MemoryCache; // to avoid too many write calls. eg.: each second writing information about 100 different values one by one
        private object _MemoryCacheLock;
        /// <summary>
        /// PageStart means the next disk write inserts a new page, and PageUpdate means it appends
        /// to the page _UpdatePageId. With this, each page receives at most two write batches.
        /// </summary>
        private PageState _PageState; // -> write simulataneously to different entries and "save" sever IO calls
        /// <summary>
        /// Id returned by the page insert in the PageStart state. It is read back by the following
        /// write and reset to 0 once that write has appended to the page.
        /// </summary>
        private long _UpdatePageId;
        private readonly bool _IsImport;

        private bool _Disposed;
        private readonly ILog _Logger = Logging.Logger.Default();

        /// <summary>
        /// Replaced as a whole by EnsureIdMapping and rebuilt from the id_mappings collection on
        /// (re)open. Internal codes start at 1, and the callback returns 65535 when no code can be
        /// given.
        /// </summary>
        private BidirectionalMap<string, ushort> _IdMap; // ValueId <=> Internal ID
        /// <summary>
        /// Created with the current id map and registered with the database's BSON mapper, so every
        /// page read or written passes through it. It is recreated on each open.
        /// </summary>
        private TrendDbSerializationUtil _SerializationUtil;
        /// <summary>
        /// How far, in milliseconds, the include searches look beyond the requested range. The
        /// default is 240000 ms.
        /// </summary>
        public int SearchExtraRangeIfRequested { get; set; } = 4 * 60 * 1000; // 4mins

        // === file size limitation ===
        private bool _IsFileSizeLimitReached;
        /// <summary>
        /// While set, HandleFileSizeLimitReached returns at once. A size-limit failure raised while
        /// the handler runs therefore does not re-enter the handler.
        /// </summary>
        private bool _IsFileSizeLimitHandlingInProgress;
        /// <summary>
        /// Set only when Initialize gets a size limit. Initialize rejects a null handler in that
        /// case.
        /// </summary>
        private ISizeLimitReachedHandler _FileSizeLimitReachedHandler;

        /// <summary>
        /// Only records the mode. Collections, cache and lock exist only after Initialize, so no
        /// other member may be used before it.
        /// </summary>
        internal TrendDao(bool isImport)
        {
            _IsImport = isImport;
        }

        /// <summary>
        /// Timestamp of the oldest entry in the database
        /// </summary>
        public long StartTimestamp { get; private set; }

        /// <summary>
        /// Timestamp of the youngest entry in the database
        /// </summary>
        public long EndTimestamp { get; private set; }

        /// <summary>
        /// Only valid for temporary databases.
        /// </summary>
        public bool DeleteOnDispose { get; set; }

        /// <summary>
        /// Set from the connection string in Initialize and again on every OpenDatabaseFile.
        /// Dispose deletes this file when DeleteOnDispose is set.
        /// </summary>
        public string DatabaseFile { get; private set; }

        /// <summary>
        /// This method is intended to be called after initially appending all the old data points.
        /// Appending the same data points with this index is really slow.
        /// For live data access it is not recommended to use this method!
        /// </summary>
        public void EnsureIndex()
        {
            if (_Disposed)
                return;

            // Unique indices on both page bounds. After these exist, inserting a page whose min or
            // max equals an existing one raises INDEX_DUPLICATE_KEY, which
            // HandleLiteExceptionOnInsert answers by re-merging the cache. WriteValueEntriesToDisk
            // starts new pages one millisecond past the stored maximum.
            _DbValuePages.EnsureIndex(x => x.MinTimestamp, unique: true);
            _DbValuePages.EnsureIndex(x => x.MaxTimestamp, unique: true);

            // Error and event indices are not unique, because several entries may share a
            // timestamp. They speed up the range Finds and the trims in TrimEvents.
            _DbErrorLog.EnsureIndex(x => x.Timestamp, unique: false);
            _DbConnectionEvents.EnsureIndex(x => x.Timestamp, unique: false);
        }

        /// <summary>
        /// Only ever raises the limit. With a current limit of 100 MB, a request for 50 or 100
        /// returns false and changes nothing, while a request for 200 sets 209715200 bytes and
        /// returns true.
        /// </summary>
        public bool UpdateSizeLimit(long sizeInMb)
        {
            if (_Disposed)
                return false;

            if (_Database.LimitSize >= sizeInMb * 1024L * 1024L)
                return false;

            _Database.LimitSize = sizeInMb * 1024L * 1024L;
            return true;
        }

        /// <summary>
        /// Synchronized on the instance, so concurrent calls, including the one made from the
        /// serializer callback, build their maps one after another.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void EnsureIdMapping(IEnumerable<string> ids)
             {
                 if (_Disposed)
                     return;
 
                 // only insert unknown ids
                 var idsToInsert = ids.Distinct()
                                      .Where(x => !_IdMap.Forward.TryGet(x, out _))
                                      .Distinct()
                                            .ToList();
 
                 // Duplicates in the input are collapsed and ids that already have a code are
                 // dropped. A call with only known ids returns here without touching the map or
                 // the database.
                 if (idsToInsert.IsEmpty())
                     return;
 
                 // The new map starts as a full copy of the current one, so readers of the old
                 // _IdMap never see a half-filled map until the exchange below.
                 var newMapping = new BidirectionalMap<string, ushort>();
                 foreach ((string key, ushort value) in _IdMap.Forward.AsDictionary())
                 {
                     newMapping.Add(key, value);
                 }
 
                 // Scans upward from 1 for the lowest code not yet in newMapping. Because each
                 // found code is added before the next call, successive ids get distinct codes.
                 // For example, used codes {1, 2, 4} give 3 and then 5.
                 ushort GetUnusedIdCode() // starts at 1
                 {
                     ushort candidateCode = 1;
                     while (newMapping.Reverse.TryGet(candidateCode, out _))
                     {
                         candidateCode += 1;
                     }
 
                     return candidateCode;
                 }
                 foreach (var unknownId in idsToInsert)
                 {
                     ushort unusedCode = GetUnusedIdCode();
                     newMapping.Add(unknownId, unusedCode);
                 }
                 
                 // Holds the complete mapping, old pairs and new ones, so the upsert writes every
                 // pair. Only pairs not yet stored count as inserted.
                 var mappingInfos = newMapping.Reverse.AsDictionary().Select(x => new TrendIdMappingInfo {InternalId = x.Key, ValueId = x.Value}).ToList();
 
                 // Order matters: the map is swapped first, then the serializer is updated, then
                 // the pairs are persisted. From this point on, serialization uses the new codes
                 // even if the database write fails afterwards.
                 Interlocked.Exchange(ref _IdMap, newMapping);
                 _SerializationUtil.UpdateIdMapping(newMapping);
                 var inserted = UpsertMappingIdsToDatabase(mappingInfos);
                 if (inserted > 0)
                     _Logger.Debug($"[{nameof(TrendDao)}.{nameof(EnsureIdMapping)}] Inserted {inserted} new ID mappings.");
                 // Compares the upsert's insert count with the number of new ids. A mismatch is
                 // only logged, not thrown.
                 if (inserted != idsToInsert.Count)
                     _Logger.Error($"[{nameof(TrendDao)}.{nameof(EnsureIdMapping)}] Inserted {inserted} new ID mappings although {idsToInsert.Count} were expected. " +
                                   "This can be valid if previous IDs are reused.");
             }

        /// <summary>
        /// The insert is retried through RetryOnSizeLimitReached. When the size limit is hit, the
        /// size-limit handler runs before each retry, up to five tries.
        /// </summary>
        public void AddBoilerErrorEntry(TrendErrorEntry errorEntry)
        {
            if (_Disposed) return;

            RetryOnSizeLimitReached(() =>
            {
                _DbErrorLog.Insert(errorEntry);
            }, logTag: nameof(AddBoilerErrorEntry));
        }
        
        /// <summary>
        /// Both bounds are inclusive. Reversed bounds throw, while a disposed instance yields an
        /// empty sequence. GetTrendData turns the result into a list.
        /// </summary>
        public IEnumerable<TrendErrorEntry> GetErrorEntries(long startTimestamp, long endTimestamp)
        {
            if (_Disposed)
                return Enumerable.Empty<TrendErrorEntry>();

            if (startTimestamp > endTimestamp)
                throw new ArgumentOutOfRangeException(nameof(startTimestamp), "Start timestamp can't be bigger than the end timestamp!");

            return _DbErrorLog.Find(x => x.Timestamp >= startTimestamp && x.Timestamp <= endTimestamp);
        }

        /// <summary>
        /// Stored in the same way as error entries: a size-limit failure calls the size-limit
        /// handler and retries up to five times, and other failures are rethrown.
        /// </summary>
        public void AddConnectionEventEntry(TrendConnectionEvent eventEntry)
        {
            if (_Disposed) return;

            RetryOnSizeLimitReached(() =>
            {
                _DbConnectionEvents.Insert(eventEntry);
            }, logTag: nameof(AddConnectionEventEntry));
        }
        
        /// <summary>
        /// Inclusive range query over connection events. It applies the same disposed and argument
        /// rules as GetErrorEntries.
        /// </summary>
        public IEnumerable<TrendConnectionEvent> GetConnectionEvents(long startTimestamp, long endTimestamp)
        {
            if (_Disposed)
                return Enumerable.Empty<TrendConnectionEvent>();

            if (startTimestamp > endTimestamp)
                throw new ArgumentOutOfRangeException(nameof(startTimestamp), "Start timestamp can't be bigger than the end timestamp!");

            return _DbConnectionEvents.Find(x => x.Timestamp >= startTimestamp && x.Timestamp <= endTimestamp);
        }

        /// <summary>
        /// Adds new trend values. Merges with existing values with same timestamp.
        /// </summary>
        /// <param name="entries"></param>
        public void AddValueEntries(IEnumerable<TrendValuesEntry> entries)
        {
            // The call continues in import mode after the warning. In that mode reads skip the
            // cache, so entries added here are not returned until they reach disk.
            if (_Disposed) return;

            if (_IsImport) // inform developers
            {
                _Logger.Warn("Used method which is intended for live trend data sources in import mode.");
            }

            if (entries == null) throw new ArgumentNullException(nameof(entries));

            // minTimestamp is filled as a side effect inside the Where, so it is valid only after
            // ToList has run. It also counts the timestamps of empty entries, which are dropped.
            // For entries at 900 (empty) and 1000, minTimestamp is 900 and only 1000 is kept.
            long minTimestamp = long.MaxValue;
            var noEmptyEntries = entries
                                 .Where(x =>
                                        {
                                            if (x.Timestamp < minTimestamp) minTimestamp = x.Timestamp;
                                            return x.Values.Count > 0;
                                        })
                                 .ToList();
            // A batch made only of empty entries is logged and ignored, so it changes neither the
            // cache nor the range.
            if (noEmptyEntries.Count == 0)
            {
                _Logger.Warn("Tried to add empty value entries!");
                return;
            }
            
            try
            {
                lock (_MemoryCacheLock)
                {
                    // A conflict exists when data has been stored and the oldest incoming entry is
                    // not newer than EndTimestamp. For example, with EndTimestamp 1000 and entries
                    // 990 and 1010, entry 1010 is appended and entry 990 goes through
                    // ResolveMergeConflict. EndTimestamp can also be raised by
                    // UpdateEndTimeStampIfNewer without any data.
                    if (this.EndTimestamp != UNIX_EPOCH_MS && minTimestamp <= this.EndTimestamp)
                    {
                        // Update conflict!
                        for (int i = 0; i < noEmptyEntries.Count; i++)
                        {
                            var entry = noEmptyEntries[i];
                            if (entry.Timestamp > this.EndTimestamp)
                            {
                                _MemoryCache.Add(entry);
                                continue;
                            }

                            // An entry at or before EndTimestamp is merged into the cache or into
                            // a stored page. It is never appended unsorted.
                            ResolveMergeConflict(entry);
                        }
                    }
                    else
                    {
                        _MemoryCache.AddRange(noEmptyEntries);
                    }

                    // The range is widened over the whole batch after the merge. The cache is then
                    // written out in batches that leave the newest entries in memory.
                    UpdateAvailableRangeTimestamps(noEmptyEntries);
                    WriteCacheToDiskIfApplicable();
                }
            }
            catch (LiteException liteException)
            {
                // A LiteException from a write is handled here and not rethrown. A size-limit
                // failure starts the size-limit handling, and a duplicate key re-merges the cache.
                HandleLiteExceptionOnInsert(liteException);
            }
        }

        /// <summary>
        /// Unlike the other getters, this throws on a disposed instance. Only value entries are
        /// widened by the include flags; error and connection entries always cover exactly the
        /// given range.
        /// </summary>
        public TrendDataBlock GetTrendData(long startTimestamp, long endTimestamp, bool includeBefore, bool includeAfter, IReadOnlyList<string> valueIds)
        {
            if (_Disposed)
                throw new ObjectDisposedException("Database is already disposed.");

            if (startTimestamp > endTimestamp)
                throw new ArgumentOutOfRangeException(nameof(startTimestamp), "Start timestamp can't be bigger than the end timestamp!");

            var errorInfos = GetErrorEntries(startTimestamp, endTimestamp).ToList();
            var connectionEvents = GetConnectionEvents(startTimestamp, endTimestamp).ToList();
            
            IReadOnlyList<TrendValuesEntry> valueEntries;
            // With either flag set, the slower variant runs, which searches beyond the range and
            // returns the entries sorted by timestamp.
            if (includeBefore || includeAfter) valueEntries = GetValueEntriesInternal(startTimestamp, endTimestamp, valueIds, includeBefore, includeAfter);
            else
                valueEntries = GetValueEntriesInternal(startTimestamp, endTimestamp, valueIds);

            return new TrendDataBlock(valueEntries, errorInfos, connectionEvents);
        }

        /// <summary>
        /// Writes every cached entry, ignoring the threshold. Because it goes through
        /// WriteValueEntriesToDisk, the write also moves the page state forward.
        /// </summary>
        public void FlushCache()
        {
            if (_Disposed) return;

            try
            {
                lock (_MemoryCacheLock)
                {
                    if (_MemoryCache.Count == 0)
                        return;

                    if (_IsImport) // inform developers
                    {
                        _Logger.Warn("Data was added in bulk import after specifying that the last entry was already added.");
                    }

                    WriteValueEntriesToDisk(_MemoryCache);
                    // The cache is cleared only after the write succeeded. If the write throws,
                    // the entries stay cached and the LiteException goes to
                    // HandleLiteExceptionOnInsert.
                    _MemoryCache.Clear();

                    // Copies the LiteDB log into the data file so the flushed pages are in the
                    // main file.
                    _Database.Checkpoint();
                }
            }
            catch (LiteException liteException)
            {
                HandleLiteExceptionOnInsert(liteException);
            }
        }

        /// <summary>
        /// Only moves EndTimestamp forward and does not check for disposal. Later AddValueEntries
        /// calls then treat entries up to this time as conflicts.
        /// </summary>
        public void UpdateEndTimeStampIfNewer(DateTime timestamp)
        {
            var timestampMs = DateTimeUtilities.DateTimeToUnixMs(timestamp);
            if(timestampMs > this.EndTimestamp)
            {
                this.EndTimestamp = timestampMs;
            }
        }

        /// <summary>
        /// In live mode the entries are passed to AddValueEntries. In import mode they are cut into
        /// pages by the serialization util; a remainder too small for a page stays cached until a
        /// later call or until last is true.
        /// </summary>
        public void BulkImportEntries(IEnumerable<TrendValuesEntry> entries, bool last = false)
        {
            if (_Disposed) return;

            if (!_IsImport) // inform developers
            {
                _Logger.Error("Used method which is intended for imported trend data sources in live mode. Memory cache items will not be returned while querying the data.");
                this.AddValueEntries(entries);
                return;
            }

            var pagesToInsert = new List<TrendValuesPage>(100);
            long minTimestamp = long.MaxValue;
            long maxTimestamp = long.MinValue;

            // no memory management like we use for live databases, all the data is put into the pages
            lock (_MemoryCacheLock)
            {
                _MemoryCache.AddRange(entries);

                bool finish = false;
                while (!finish)
                {
                    // Returns how many leading cache entries fill one page. A value of zero or
                    // less means the rest is kept for the next call.
                    var numEntriesToWrite = TrendDbSerializationUtil.GetNumberOfEntriesToWrite(_MemoryCache);
                    if (numEntriesToWrite <= 0)
                    {
                        finish = true;
                        continue;
                    }

                    // Copied before RemoveRange so the page keeps its own list after the cache is
                    // shortened.
                    var pageEntriesToWriteToDisk = new List<TrendValuesEntry>(_MemoryCache.Take(numEntriesToWrite));
                    // Takes the first and last entries as the page bounds, which assumes the
                    // entries came in ascending timestamp order.
                    long minTimestampPage = pageEntriesToWriteToDisk[0].Timestamp;
                    long maxTimestampPage = pageEntriesToWriteToDisk[^1].Timestamp;
                    if (minTimestampPage < minTimestamp) minTimestamp = minTimestampPage;
                    if (maxTimestampPage > maxTimestamp) maxTimestamp = maxTimestampPage;

                    pagesToInsert.Add(new TrendValuesPage { Entries = pageEntriesToWriteToDisk, MinTimestamp = minTimestampPage, MaxTimestamp = maxTimestampPage });
                    _MemoryCache.RemoveRange(0, numEntriesToWrite);
                }

                // With last set, the remainder becomes a final, possibly small page, so no entry
                // is left in the cache after the import.
                if (last && _MemoryCache.Count != 0)
                {
                    var minTimestampPage = _MemoryCache[0].Timestamp;
                    var maxTimestampPage = _MemoryCache[^1].Timestamp;
                    if (minTimestampPage < minTimestamp) minTimestamp = minTimestampPage;
                    if (maxTimestampPage > maxTimestamp) maxTimestamp = maxTimestampPage;
                    
                    pagesToInsert.Add(new TrendValuesPage { Entries = _MemoryCache.ToList(), MinTimestamp = minTimestampPage, MaxTimestamp = maxTimestampPage });
                    _MemoryCache.Clear();
                }
            }

            // Runs outside the cache lock as a single bulk insert. An empty list inserts nothing.
            _DbValuePages.InsertBulk(pagesToInsert);
            // If no page was formed, max is still long.MinValue, which fails the epoch check, so
            // EndTimestamp stays unchanged.
            UpdateAvailableRangeTimestamps(minTimestamp, maxTimestamp);
        }

        /// <summary>
        /// The order is required: the file mode is checked before opening, the version is stamped
        /// before anything else reads the file, and collections and the id serializer exist before
        /// the index and range queries deserialize pages. A maxSizeInBytes of -1 means no limit;
        /// any other value requires a handler.
        /// </summary>
        internal void Initialize(LiteDbConnectionString connectionString, DbFileMode mode, bool createIndex, long maxSizeInBytes = -1, ISizeLimitReachedHandler sizeLimitReachedHandler = null)
        {
            if (maxSizeInBytes != -1)
            {
                _FileSizeLimitReachedHandler = sizeLimitReachedHandler ?? throw new ArgumentNullException(nameof(sizeLimitReachedHandler), "You need to specify a callback instance to handle situations where the file size limit has been reached.");
            }

            _ConnectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));

            // Temporary databases are removed on Dispose, which in that case drops the cached
            // entries without flushing them.
            DeleteOnDispose = connectionString.IsTemporary;
            DatabaseFile = connectionString.FileName;

            _MemoryCache = new List<TrendValuesEntry>();
            _MemoryCacheLock = new object();

            CheckFileExist(connectionString.FileName, mode);
            OpenDatabaseFile(connectionString, maxSizeInBytes: maxSizeInBytes);
            SetVersionAndMigrateIfNecessary();
            
            InitializeLiteDbCollections();
            SetupSerializationUtilAndIdMapping();

            // we assume that we reset the database file during import, so we must set the indices existing
            if (createIndex)
                this.EnsureIndex();

            // The first disk write after opening always inserts a new page, and does not append to
            // a page from an earlier session.
            _PageState = PageState.PageStart;
            
            // The range is taken from the page bounds, so an empty file keeps both timestamps at
            // zero until data arrives.
            if (_DbValuePages.Count() > 0)
            {
                StartTimestamp = _DbValuePages.Min(x => x.MinTimestamp);
                EndTimestamp = _DbValuePages.Max(x => x.MaxTimestamp);
            }
        }

        /// <summary>
        /// Checkpoints, disposes and reopens the file with the current limit, then rebuilds the
        /// collections and the id serializer. When the checkpoint or the disposal fails on the size
        /// limit, the loop retries with the original limit raised by 1 MB per failure: +1 MB on the
        /// first retry, +2 MB on the second, and so on.
        /// </summary>
        void ILiteDbTrendDaoImpl.ReopenDatabaseFile()
        {
            // Keeps only the file name for the log messages; with no file name known, an empty
            // string is used.
            string fileName = !String.IsNullOrWhiteSpace(_ConnectionString?.FileName) ? Path.GetFileName(_ConnectionString.FileName) : String.Empty;
            Logger.Default().Debug("[TrendDao.ReopenDatabaseFile] " + fileName);

            bool handledSizeLimitReachedException=false;
            // Each retry adds to this value, not to the previously raised limit.
            var originalLimitSize = _Database.LimitSize;
            int limitSizeIncreaseMb = 0;
            do
            {
                try
                {
                    if (handledSizeLimitReachedException)
                    {
                        handledSizeLimitReachedException = false;
                        Logger.Default().Fatal($"[{nameof(TrendDao)}.{nameof(ILiteDbTrendDaoImpl.ReopenDatabaseFile)}] File size limitation caused a problem. Increasing the original file size limit by {limitSizeIncreaseMb} MB."); 
                        _Database.LimitSize = originalLimitSize + limitSizeIncreaseMb * 1024 * 1024;
                    }
                    
                    // Must run before the disposal so logged changes reach the data file. A
                    // size-limit exception here or in the disposal leads to a retry with a larger
                    // limit.
                    _Database.Checkpoint(); // write to db in case of still having open, not released collections => this will release the collections afterwards!
                    // Read after a possible increase, so the raised limit carries over into the
                    // reopened database.
                    var currentLimitSize = _Database.LimitSize;

                    DisposeLiteDbResources();
                    OpenDatabaseFile(_ConnectionString, maxSizeInBytes: currentLimitSize);

                    InitializeLiteDbCollections();
                    // OpenDatabaseFile creates a fresh BsonMapper, so the serializer has to be
                    // registered again or stored pages could not be mapped to entries.
                    SetupSerializationUtilAndIdMapping();
                    
                    lock (_MemoryCacheLock)
                    {
                        // TrimExcess only releases the spare capacity of the cache list, so the
                        // cache keeps its entries across the reopen.
                        _MemoryCache?.TrimExcess();
                    }
                }
                catch (LiteException exception)
                {
                    if (IsSizeLimitReachedException(exception))
                    {
                        Logger.Default().Fatal("[TrendDao.ReopenDatabaseFile] Size limit was reached during commiting log file or disposal.", exception);

                        handledSizeLimitReachedException = true;
                        limitSizeIncreaseMb += 1; // 1MB - every try
                    }
                    else if (exception.Message.Contains("Pragma LIMIT_SIZE", StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Default().Error("[TrendDao.ReopenDatabaseFile] Increased size limit was not accepted.");
                        handledSizeLimitReachedException = true;
                        limitSizeIncreaseMb += 1;
                    }
                    else
                    {
                        Logger.Default().Fatal($"[{nameof(TrendDao)}.{nameof(ILiteDbTrendDaoImpl.ReopenDatabaseFile)}] Failed to re-open the database file! Code: {exception.ErrorCode}", exception);
                        throw;
                    }
                }
                catch (Exception exception)
                {
                    // most likely the file is missing
                    Logger.Default().Fatal("[TrendDao.ReopenDatabaseFile] Failed to re-open the database file!", exception);
                    // Checks whether the file is still present, only to choose which message to
                    // log before rethrowing.
                    if (!String.IsNullOrWhiteSpace(_ConnectionString?.FileName) && File.Exists(_ConnectionString.FileName))
                        Logger.Default().Debug("[TrendDao.ReopenDatabaseFile] File exists!");
                    else
                        Logger.Default().Fatal("[TrendDao.ReopenDatabaseFile] File does not exist: " + fileName);

                    throw; // continuing is impossible without database
                }
            } while (handledSizeLimitReachedException);
        }

        /// <summary>
        /// Matches either LiteDB's FILE_SIZE_EXCEEDED code or the message prefix of the same error.
        /// </summary>
        private bool IsSizeLimitReachedException(LiteException liteException)
        {
            var code = liteException.ErrorCode;
            return (LiteException.FILE_SIZE_EXCEEDED == code || liteException.Message.StartsWith("Maximum data file size has been reached:", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Each open uses its own BsonMapper, so the type registration in
        /// SetupSerializationUtilAndIdMapping does not touch the global mapper. LiteDB runs a
        /// checkpoint automatically once the log holds 128 pages.
        /// </summary>
        private void OpenDatabaseFile(LiteDbConnectionString connectionString, long maxSizeInBytes = -1)
        {
            DatabaseFile = connectionString.FileName;
            _Database = new LiteDatabase(connectionString.ToString(), new BsonMapper())
                        {
                            CheckpointSize = 128
                        };

            // -1 leaves the limit of the new LiteDatabase unchanged. Any other value, including
            // the one passed by ReopenDatabaseFile, is applied.
            if (maxSizeInBytes != -1)
                _Database.LimitSize = maxSizeInBytes;
        }

        /// <summary>
        /// Open requires an existing file, CreateNew requires a missing one, and Create deletes an
        /// existing file first. Any other mode passes without a check.
        /// </summary>
        private void CheckFileExist(string filePath, DbFileMode mode)
        {
            bool exist = File.Exists(filePath);
            if (mode == DbFileMode.Open && !exist)
                throw new FileNotFoundException("Specified database file not found! FileMode: " + DbFileMode.Open);
            if (mode == DbFileMode.CreateNew && exist)
                throw new IOException("Could not create database file. It already exists! FileMode: " + DbFileMode.CreateNew);
            if (mode == DbFileMode.Create && exist)
            {
                DeleteDatabase(filePath);
            }
        }

        private void InitializeLiteDbCollections()
        {
            // The names are part of the file format: the SQL in FetchEntryRangeForValues queries
            // "rec" directly, so renaming a collection would hide the stored data.
            _DbValuePages = _Database.GetCollection<TrendValuesPage>("rec", BsonAutoId.ObjectId);
            _DbErrorLog = _Database.GetCollection<TrendErrorEntry>("errors", BsonAutoId.ObjectId);
            _DbConnectionEvents = _Database.GetCollection<TrendConnectionEvent>("conn_events", BsonAutoId.ObjectId);
            _IdMappings = _Database.GetCollection<TrendIdMappingInfo>("id_mappings", BsonAutoId.ObjectId);
        }

        /// <summary>
        /// Drops the collection references before disposing the database so no member keeps using a
        /// collection of the closed instance.
        /// </summary>
        private void DisposeLiteDbResources()
        {
            _DbValuePages = null;
            _DbErrorLog = null;
            _DbConnectionEvents = null;
            _IdMappings = null;

            _Database.Dispose();
            _Database = null;
        }

        private void SetupSerializationUtilAndIdMapping()
        {
            // Rebuilds the map only from the stored id_mappings. A mapping that was added in
            // memory but failed to persist is gone after a reopen.
            this._IdMap = new BidirectionalMap<string, ushort>(_IdMappings.Count());
            foreach (var idMappingInfo in _IdMappings.FindAll())
            {
                this._IdMap.Add(idMappingInfo.ValueId, idMappingInfo.InternalId);
            }

            // Detaches the callback from the old serializer so it no longer adds mappings through
            // this instance.
            if (this._SerializationUtil != null)
                this._SerializationUtil.OnUnknownInternalIdCallback = null;
            _SerializationUtil = new TrendDbSerializationUtil(this._IdMap)
                                 {
                                     OnUnknownInternalIdCallback = OnUnknownIdMappingCallback
                                 };
            // Only logged: if the shared global mapper were used, the registration below would
            // apply to every database in the process.
            if (ReferenceEquals(this._Database.Mapper, BsonMapper.Global))
            {
                _Logger.Fatal("Initialized trend data base using the global BSON mapper! The internal ID mapping will fail!");
            }
            // Every TrendValuesEntry read or written through this database passes through these
            // two delegates. They read _SerializationUtil at call time, so a later replacement
            // takes effect immediately.
            this._Database.Mapper.RegisterType(
                                                entry => _SerializationUtil.SerializeAndCompressTrendValueEntry(entry),
                                                bsonEntry => _SerializationUtil.DeserializeCompressedTrendValueEntry(bsonEntry)
                                              );
        }

        /// <summary>
        /// Called by the serializer for an id without a code. It returns 65535 for an empty id or
        /// when registration fails, and the existing code when the id is already known.
        /// </summary>
        private ushort OnUnknownIdMappingCallback(string actualId)
        {
            if (String.IsNullOrEmpty(actualId))
                return 65535;
            _Logger.Warn($"[{nameof(TrendDao)}.{nameof(OnUnknownIdMappingCallback)}] Adding new ID mapping for '{actualId}'.");

            var currentIdMappings = this._IdMap.Forward.AsDictionary().Keys.ToList();
            if(currentIdMappings.Contains(actualId))
            {
                _Logger.Error($"[{nameof(TrendDao)}.{nameof(OnUnknownIdMappingCallback)}] ID already registered.");
                return _IdMap.Forward.TryGet(actualId, out ushort result) ? result : (ushort)65535;
            }

            // Passes all known ids plus the new one. EnsureIdMapping filters out the known ids, so
            // only the new id gets a code, which is the lowest unused one.
            EnsureIdMapping(currentIdMappings.Concat(actualId.Yield()));

            if (_IdMap.Forward.TryGet(actualId, out ushort internalId))
                return internalId;
            
            _Logger.Fatal($"[{nameof(TrendDao)}.{nameof(OnUnknownIdMappingCallback)}] Setting up the new ID mapping failed.");
            return 65535;
        }

        /// <summary>
        /// Upsert returns only the number of newly inserted documents, so pairs that were already
        /// stored do not count.
        /// </summary>
        private int UpsertMappingIdsToDatabase(IReadOnlyList<TrendIdMappingInfo> mappingInfos)
        {
            int inserted = 0;
            RetryOnSizeLimitReached(() =>
                                    {
                                        inserted = _IdMappings.Upsert(mappingInfos);
                                    }, logTag: nameof(UpsertMappingIdsToDatabase));
            return inserted;
        }

        /// <summary>
        /// Decides where a late entry goes. The check against stored pages applies only when the
        /// cache is empty or the entry is older than its oldest entry. For example, with the oldest
        /// cached entry at 5000 and a stored maximum of 4800, an entry at 4000 goes to a page,
        /// while 5050 goes to the cache.
        /// </summary>
        private void ResolveMergeConflict(TrendValuesEntry toMergeEntry)
        {
            long minTimestampInMemory = 0;
            if (_MemoryCache.Count != 0) minTimestampInMemory = _MemoryCache[0].Timestamp;

            bool conflictsWithDatabase = false;
            // A zero minTimestampInMemory stands for an empty cache here.
            if (minTimestampInMemory == 0 || minTimestampInMemory > toMergeEntry.Timestamp)
            {
                if (_DbValuePages.Count() > 0)
                {
                    // we have a conflict with already written data
                    var maxDbTimestamp = _DbValuePages.Max(x => x.MaxTimestamp);
                    // Only an entry at or before the newest stored timestamp is treated as a
                    // conflict with a page.
                    if (toMergeEntry.Timestamp <= maxDbTimestamp)
                        conflictsWithDatabase = true;
                }
            }

            if (conflictsWithDatabase)
            {
                ResolveMergeConflictInDatabase(toMergeEntry);
                return;
            }

            ResolveMergeConflictInMemoryCache(toMergeEntry);
        }

        /// <summary>
        /// Finds the first page whose bounds include the timestamp and rewrites that whole page. A
        /// new timestamp is appended to the end of the page's entries, and an existing one gets the
        /// values concatenated.
        /// </summary>
        private void ResolveMergeConflictInDatabase(TrendValuesEntry toMergeEntry)
        {
            var updatePageCandidate =
                _DbValuePages.FindOne(x => x.MinTimestamp <= toMergeEntry.Timestamp && x.MaxTimestamp >= toMergeEntry.Timestamp);
            // Without a page covering the timestamp, the entry is logged and dropped, and nothing
            // is written.
            if (updatePageCandidate == null)
            {
                _Logger.Error("Tried to update trend values in database and did not find any values page to update. Discarding the value...");
                return;
            }

            var affectedEntry = updatePageCandidate.Entries.FirstOrDefault(x => x.Timestamp == toMergeEntry.Timestamp);
            if (affectedEntry == null)
            {
                updatePageCandidate.Entries.Add(toMergeEntry);
            }
            else
            {
                // The stored values come first, followed by the new ones. Values with the same id
                // are not combined.
                var newValues = new List<TrendValue>(affectedEntry.Values.Count + toMergeEntry.Values.Count);
                newValues.AddRange(affectedEntry.Values);
                newValues.AddRange(toMergeEntry.Values);
                var replacementEntry = new TrendValuesEntry(affectedEntry.Timestamp, newValues);

                var insertIndex = updatePageCandidate.Entries.FindIndex(x => x.Timestamp == affectedEntry.Timestamp);
                if(insertIndex < 0)
                {
                    _Logger.Error("Did not find affected entry during trend DB update.");
                }
                else
                {
                    updatePageCandidate.Entries.RemoveAt(insertIndex);
                    updatePageCandidate.Entries.Insert(insertIndex, replacementEntry);
                }
            }
            
            var updated = _DbValuePages.Update(updatePageCandidate);
            if(!updated)
                _Logger.Error("Failed to update values page!");
        }

        /// <summary>
        /// Scans from the newest entry back. For example, with a cache of [100, 200, 300], 200 is
        /// merged at index 1, 400 is appended, and 250 is inserted after 200 at index 2.
        /// </summary>
        private void ResolveMergeConflictInMemoryCache(TrendValuesEntry toMergeEntry)
        {
            // just add it to the memory cache and position it in order
            var handled = false;
            int lastIndex = _MemoryCache.Count - 1;
            for (int i = lastIndex; !handled && i >= 0; i--)
            {
                var entry = _MemoryCache[i];
                var entryTs = entry.Timestamp;
                var mergeTs = toMergeEntry.Timestamp;
                if (entryTs == mergeTs) // same timestamp => merge in one
                {
                    var newValues = new List<TrendValue>(entry.Values.Count + toMergeEntry.Values.Count);
                    newValues.AddRange(entry.Values);
                    newValues.AddRange(toMergeEntry.Values);

                    var replacementEntry = new TrendValuesEntry(entryTs, newValues);
                    _MemoryCache[i] = replacementEntry;
                    handled = true;
                }
                else if (i == lastIndex && mergeTs > entryTs) // some wired stuff happened, append at end
                {
                    // Only the newest entry is checked for this case, so an entry newer than the
                    // whole cache is appended.
                    _MemoryCache.Add(toMergeEntry);
                    UpdateAvailableRangeTimestamps(toMergeEntry);
                    handled = true;
                }
                else if (entryTs < toMergeEntry.Timestamp) // in order, insert at i + 1
                {
                    // The new entry is placed right after the first older entry found from the
                    // back, which keeps the cache ascending.
                    if (i + 1 < _MemoryCache.Count) _MemoryCache.Insert(i + 1, toMergeEntry);
                    else _MemoryCache.Add(toMergeEntry);
                    UpdateAvailableRangeTimestamps(toMergeEntry);
                    handled = true;
                }
            }
        }

        /// <summary>
        /// Called from the catch blocks of AddValueEntries and FlushCache. The two checks are
        /// independent, so an exception matching both runs both branches.
        /// </summary>
        private void HandleLiteExceptionOnInsert(LiteException liteException)
        {
            // file size limit has been reached!
            if (IsSizeLimitReachedException(liteException))
            {
                _Logger.Warn(liteException.Message);
                HandleFileSizeLimitReached();
            }

            // duplicate key exception
            if (LiteException.INDEX_DUPLICATE_KEY == liteException.ErrorCode)
            {
                // the database has been updated in the meantime with the current timestamp! fix it!

                // try to merge it in ascending order, trim to lose written data - WARNING: This should never happen!, but if it does, it does what it can
                lock (_MemoryCacheLock)
                {
                    // Every cached entry is run through ResolveMergeConflict again, starting from
                    // an empty cache. The first entry therefore goes to a page if it is not newer
                    // than the stored maximum; otherwise it and later entries rebuild the cache in
                    // order.
                    var listCopy = _MemoryCache.ToList();
                    _MemoryCache.Clear();
                    foreach (var trendValuesEntry in listCopy)
                    {
                        ResolveMergeConflict(trendValuesEntry);
                    }
                }
            }
        }

        /// <summary>
        /// A StartTimestamp of zero counts as unset, so the first entry always sets it.
        /// </summary>
        private void UpdateAvailableRangeTimestamps(TrendValuesEntry entry)
        {
            if (entry.Timestamp < this.StartTimestamp || this.StartTimestamp == 0)
            {
                this.StartTimestamp = entry.Timestamp;
            }

            if (entry.Timestamp > this.EndTimestamp)
            {
                this.EndTimestamp = entry.Timestamp;
            }
        }

        /// <summary>
        /// Bounds below the epoch are ignored, which keeps the long.MinValue fallback from
        /// BulkImportEntries out of the range.
        /// </summary>
        private void UpdateAvailableRangeTimestamps(long min, long max)
        {
            if (min >= UNIX_EPOCH_MS)
            {
                if (min < this.StartTimestamp || this.StartTimestamp == 0)
                {
                    this.StartTimestamp = min;
                }
            }

            if (max >= UNIX_EPOCH_MS)
            {
                if (max > this.EndTimestamp || this.EndTimestamp == 0)
                {
                    this.EndTimestamp = max;
                }
            }
        }

        /// <summary>
        /// An empty collection returns at once, since Min and Max would throw on it.
        /// </summary>
        private void UpdateAvailableRangeTimestamps(IReadOnlyCollection<TrendValuesEntry> entries)
        {
            if (entries.Count == 0) return;

            // Both bounds are computed over the whole batch, so the entries need not be sorted.
            var min = entries.Min(x => x.Timestamp);
            var max = entries.Max(x => x.Timestamp);
            if (min < this.StartTimestamp || this.StartTimestamp == 0)
            {
                this.StartTimestamp = min;
            }

            if (max > this.EndTimestamp || this.EndTimestamp == 0)
            {
                this.EndTimestamp = max;
            }
        }

        /// <summary>
        /// Uses LiteDB's user version. A new file reports 0 and is stamped with the current
        /// version; any unknown version is only logged and opened as is.
        /// </summary>
        private void SetVersionAndMigrateIfNecessary()
        {
            // handle migration, this stuff must be done BEFORE EVERRYTHING else
            const int CURRENT_VERSION = 1;
            var version = _Database.UserVersion;
            switch (version)
            {
                case CURRENT_VERSION:
                    return;
                case 0: // new database file!
                    _Database.UserVersion = CURRENT_VERSION;
                    return;
            }

            _Logger.Info($"Loaded trend database with other version. Version: {version}, current: {CURRENT_VERSION}");
        }

        /// <summary>
        /// Import mode reads only pages. In live mode, if the oldest cached entry is at or before
        /// the start, the cache alone answers. For example, with the cache starting at 1000 and a
        /// query from 1200, no page is read.
        /// </summary>
        private IReadOnlyList<TrendValuesEntry> GetValueEntriesInternal(long startTimestamp, long endTimestamp, IReadOnlyList<string> valueIds)
        {
            if (startTimestamp > endTimestamp)
                throw new ArgumentOutOfRangeException(nameof(startTimestamp), "Start timestamp can't be bigger than the end timestamp!");

            List<TrendValuesEntry> valuesFromMemory;

            if (_IsImport)
                valuesFromMemory = new List<TrendValuesEntry>(0);
            else
            {
                bool forceNoDbReading = false;
                lock (_MemoryCacheLock)
                {
                    if (_MemoryCache.Count != 0)
                    {
                        // Entries older than the oldest cached one are on disk. A cache that
                        // already starts at or before the start therefore holds every entry the
                        // range can contain.
                        if (_MemoryCache.Min(x => x.Timestamp) <= startTimestamp)
                        {
                            forceNoDbReading = true;
                        }
                    }

                    // GetFilteredEntry drops values of other ids and returns null when none
                    // remain; those entries are skipped.
                    valuesFromMemory = _MemoryCache.Where(x => x.Timestamp >= startTimestamp && x.Timestamp <= endTimestamp)
                                                   .Select(x => x.GetFilteredEntry(valueIds))
                                                   .Where(x => x != null)
                                                   .ToList();
                }

                if (forceNoDbReading)
                    return valuesFromMemory;
            }

            // Page entries come first, then cached ones. No sort follows, so the order depends on
            // the disk and cache order.
            return FetchEntryRangeForValues(startTimestamp, endTimestamp, valueIds).Concat(valuesFromMemory).ToList();
        }

        /// <summary>
        /// Runs two queries. The first finds the greatest page min at or before the start, since
        /// that page can hold entries at the start. The second reads pages from that min upward.
        /// For example, with page mins 0, 1000, 2000 and 3000 and a query from 1500 to 2500, it
        /// reads pages 1000 and 2000 and stops at 3000.
        /// </summary>
        private IEnumerable<TrendValuesEntry> FetchEntryRangeForValues(long startTimestamp, long endTimestamp, IReadOnlyList<string> valueIds)
        {
            // Ids are translated once per call so each page can be filtered by internal code
            // during deserialization.
            var internalValueIdsArr = _SerializationUtil.GetInternalIds(valueIds);

            IEnumerable<TrendValuesEntry> resultEnum = null;
            // Bound to @0 in both queries. If no page starts at or before the start, the start
            // timestamp itself stays as the lower bound.
            var parametersDoc = new BsonDocument(new Dictionary<string, BsonValue> { { "0", startTimestamp } });
            using (var readerStartTimestampPage = _Database.Execute("SELECT $.min FROM rec WHERE $.min <= @0 ORDER BY $.min DESC LIMIT 1;", parametersDoc))
            {
                if (readerStartTimestampPage.Read())
                    parametersDoc["0"] = readerStartTimestampPage["min"];

                // The scan stops at the first page whose min exceeds the end timestamp. Pages come
                // back in ascending min order, also without the min index, where a last-value page
                // stored again after trimming would otherwise come after the newer pages.
                using (var reader = _Database.Execute("SELECT $.min, ARRAY($.val[*]) FROM rec WHERE $.min >= @0 ORDER BY $.min;", parametersDoc))
                {
                    while (reader.Read())
                    {
                        var document = reader.Current.AsDocument;
                        // Pages are read in ascending min order, so the first page starting after
                        // the end ends the scan.
                        if (document["min"].AsInt64 > endTimestamp) break; // end of range!
                        var compressedValueEntriesArray = document["val"].AsArray;
                        // Filters each page by internal id and by the requested range, so the
                        // pages at the edges return only entries inside it.
                        var entriesInPage = _SerializationUtil.DeserializeCompressedTrendValueEntries(compressedValueEntriesArray, internalValueIdsArr, startTimestamp, endTimestamp);
                        resultEnum = (resultEnum ?? Enumerable.Empty<TrendValuesEntry>()).Concat(entriesInPage ?? Enumerable.Empty<TrendValuesEntry>());
                    }

                    return resultEnum ?? Enumerable.Empty<TrendValuesEntry>();
                }
            }
        }

        /// <summary>
        /// Works in five steps: cache before and inside the range, disk inside the range, a
        /// backward disk search, a forward disk search, and cache after the range. The two id lists
        /// track which ids still lack a value at or before the start and at or after the end.
        /// </summary>
        private IReadOnlyList<TrendValuesEntry> GetValueEntriesInternal(long startTimestamp, long endTimestamp, IReadOnlyList<string> valueIds, bool includeBefore, bool includeAfter)
        {
            if (startTimestamp > endTimestamp)
                throw new ArgumentOutOfRangeException(nameof(startTimestamp), "Start timestamp can't be bigger than the end timestamp!");

            var extraValues = new List<TrendValuesEntry>();
            // Separate copies, because the backward and forward searches each remove ids as they
            // find values.
            var includeBeforeIds = new List<string>(valueIds);
            var includeAfterIds = new List<string>(valueIds);

            // query cache first
            List<TrendValuesEntry> resultList;
            lock (_MemoryCacheLock)
            {
                if (!_IsImport)
                {
                    // An id with a cached value exactly at the start needs no earlier value, so it
                    // is removed from the backward search.
                    var startTimestampEntry = _MemoryCache.FirstOrDefault(x => x.Timestamp == startTimestamp);
                    if (startTimestampEntry != null)
                        includeBeforeIds.RemoveAll(x => startTimestampEntry.Values.Any(v => v.Id == x));

                    if (includeBefore)
                    {
                        // Cached entries before the start, newest first, so the first value found
                        // for each id is its latest value before the start.
                        foreach (var entry in _MemoryCache.TakeWhile(x => x.Timestamp < startTimestamp).Reverse())
                        {
                            if (includeBeforeIds.Count == 0)
                                break;
                            
                            var filteredEntry = entry.GetFilteredEntry(includeBeforeIds);
                            if (filteredEntry != null)
                            {
                                includeBeforeIds.RemoveAll(x => filteredEntry.Values.Any(v => v.Id == x));
                                extraValues.Add(filteredEntry);
                            }
                        }
                    }

                    // Cached entries inside the range, filtered to the requested ids and appended
                    // after the backward values.
                    extraValues.AddRange(_MemoryCache.SkipWhile(x => x.Timestamp < startTimestamp)
                                                     .TakeWhile(x => x.Timestamp <= endTimestamp)
                                                     .Select(x => x.GetFilteredEntry(valueIds))
                                                     .Where(x => x != null));

                    if (extraValues.Count != 0)
                    {
                        var lastEntry = extraValues.Last();
                        // Ids with a value exactly at the end need no later value.
                        if (lastEntry.Timestamp == endTimestamp)
                            includeAfterIds.RemoveAll(x => lastEntry.Values.Any(v => v.Id == x));
                    }

                }

                // query disk
                resultList = FetchEntryRangeForValues(startTimestamp, endTimestamp, valueIds).Concat(extraValues).ToList();

                // Holds the lock during the disk searches, so no cache write runs while a query is
                // widened.
                if (includeBefore)
                {
                    long tmpStart = startTimestamp;
                    int searchExtraRange = this.SearchExtraRangeIfRequested;
                    long trendRangeStart = startTimestamp - searchExtraRange;
                    // The backward search never goes below the oldest stored timestamp.
                    if (trendRangeStart < StartTimestamp) trendRangeStart = StartTimestamp;
                    // The step is the smaller of one minute and the extra range. For example, with
                    // 30000 ms the search is a single fetch of 30000 ms, and with 240000 ms it
                    // makes up to four fetches of 60000 ms.
                    int innerSearchRangeLimitMs = searchExtraRange > EXTRA_SEARCH_RANGE_MS_PER_ITERATION ? EXTRA_SEARCH_RANGE_MS_PER_ITERATION : searchExtraRange ;
                    while (includeBeforeIds.Count != 0 && tmpStart > trendRangeStart)
                    {
                        // Each fetch asks only for ids still missing, from one step before
                        // tmpStart up to tmpStart.
                        var entriesEnumerable = FetchEntryRangeForValues(tmpStart - innerSearchRangeLimitMs, tmpStart, includeBeforeIds);
                        if (entriesEnumerable == null)
                            break;
                        foreach (var trendValuesEntry in entriesEnumerable)
                        {
                            includeBeforeIds.RemoveAll(x => trendValuesEntry.Values.Any(v => v.Id == x));
                            // Every entry of the window is inserted at the front, which reverses
                            // their order; the sort at the end restores it.
                            resultList.Insert(0, trendValuesEntry);
                        }

                        tmpStart -= innerSearchRangeLimitMs;
                    }
                }

                if (includeAfter)
                {
                    long tmpStart = endTimestamp;
                    int searchExtraRange = this.SearchExtraRangeIfRequested;
                    long trendRangeEnd = endTimestamp + searchExtraRange;
                    // The forward search never passes the newest known timestamp.
                    if (trendRangeEnd > EndTimestamp) trendRangeEnd = EndTimestamp;
                    int innerSearchRangeLimitMs = searchExtraRange > EXTRA_SEARCH_RANGE_MS_PER_ITERATION ? EXTRA_SEARCH_RANGE_MS_PER_ITERATION : searchExtraRange ;
                    while (includeAfterIds.Count != 0 && tmpStart < trendRangeEnd)
                    {
                        var entriesEnumerable = FetchEntryRangeForValues(tmpStart, tmpStart + innerSearchRangeLimitMs, includeAfterIds);
                        if (entriesEnumerable == null)
                            break;
                        foreach (var trendValuesEntry in entriesEnumerable)
                        {
                            // Unlike the backward search, only entries that supply a still missing
                            // id are added.
                            if (includeAfterIds.RemoveAll(x => trendValuesEntry.Values.Any(v => v.Id == x)) > 0)
                                resultList.Insert(0, trendValuesEntry);
                        }

                        tmpStart += innerSearchRangeLimitMs;
                    }
                }

                // The cache holds the newest entries, so it only supplies the ids that the disk
                // search left without a following value.
                if (includeAfter && !_IsImport)
                {
                    // Cached entries after the end. They are used only for ids that the disk
                    // search left open.
                    foreach (var entry in _MemoryCache.SkipWhile(x => x.Timestamp <= endTimestamp))
                    {
                        if (includeAfterIds.Count == 0)
                            break;
                        var filteredEntry = entry.GetFilteredEntry(includeAfterIds);
                        if (filteredEntry != null)
                        {
                            includeAfterIds.RemoveAll(x => filteredEntry.Values.Any(v => v.Id == x));
                            resultList.Add(filteredEntry);
                        }
                    }
                }
            }

            // Brings disk, cache and widened results into one ascending order. List.Sort is not
            // stable, so entries with equal timestamps can come back in any order.
            resultList.Sort((x1, x2) => x1.Timestamp.CompareTo(x2.Timestamp));
            return resultList;
        }

        /// <summary>
        /// Called from AddValueEntries while the cache lock is held. Once the size limit is reached
        /// it writes nothing, so entries keep collecting in memory until the handling finishes.
        /// </summary>
        private void WriteCacheToDiskIfApplicable()
        {
            if (_IsImport) // inform developers
            {
                _Logger.Warn("Used write trend value entries method which is intended for live data source in imported mode.");
            }

            if (_IsFileSizeLimitReached) // handle for live cache when reached
                return;

            // once more than a threshold of x entries is stored inside the cache, put all but the newest x entries onto the disk
            bool finish = false;
            while (!finish)
            {
                var numEntriesToWrite = TrendDbSerializationUtil.GetNumberOfEntriesToWrite(_MemoryCache);
                if (numEntriesToWrite <= 0)
                {
                    finish = true;
                    continue;
                }
                
                // Stops when writing the batch would leave ten or fewer entries, so the newest
                // entries stay available for merging without touching the disk.
                if (numEntriesToWrite + KEEP_IN_MEMORY_CACHE_THRESHOLD >= _MemoryCache.Count)
                {
                    finish = true;
                    continue;
                }

                this.WriteValueEntriesToDisk(_MemoryCache.Take(numEntriesToWrite));
                // Removed only after the write returned. A failing write leaves the entries cached
                // and throws to AddValueEntries.
                _MemoryCache.RemoveRange(0, numEntriesToWrite);
            }
        }

        /// <summary>
        /// Calls the handler between its Enter and Exit notifications, passing the current range,
        /// this instance and FreeSpace. The handler decides what to delete. Any exception is
        /// logged, and the finally block clears both flags on every path.
        /// </summary>
        private void HandleFileSizeLimitReached()
        {
            if (_IsFileSizeLimitHandlingInProgress)
                return; // already in process

            try
            {
                _FileSizeLimitReachedHandler.OnTrendDaoSizeLimitReachedEnter();
                // While set, cache writes are paused; the handler's own deletions still run
                // directly against the collections.
                this._IsFileSizeLimitReached = true;
                this._IsFileSizeLimitHandlingInProgress = true;

                var timestampRange = new TimeStampRange(StartTimestamp, EndTimestamp);
                this._FileSizeLimitReachedHandler.OnTrendDaoSizeLimitReached(timestampRange, this, FreeSpace);
            }
            catch (Exception exception)
            {
                _Logger.Fatal("Exception while handling file size limit reached.", exception);
            }
            finally
            {
                this._IsFileSizeLimitReached = false;
                this._IsFileSizeLimitHandlingInProgress = false;
                this._FileSizeLimitReachedHandler.OnTrendDaoSizeLimitReachedExit();
            }
        }

        /// <summary>
        /// The cut-off must lie after the oldest timestamp, otherwise nothing could be freed and
        /// the call throws. Pages are trimmed first, then a checkpoint shrinks the file contents,
        /// then the latest values are stored again and the events are trimmed.
        /// </summary>
        private void FreeSpace(DateTime untilTimestamp)
        {
            long minStartTimestamp = StartTimestamp;
            long freeUntilTimestamp = DateTimeUtilities.DateTimeToUnixMs(untilTimestamp);
            if (freeUntilTimestamp <= minStartTimestamp)
                throw new Exception("Did not pass a valid timestamp for deletion!");

            try
            {
                DateTime start = DateTime.Now;
                // Returns the latest value per id among the deleted pages. Those values keep the
                // trend continuous after the old pages are gone.
                var timestampMappingLastValidValues = TrimValueDataPages(freeUntilTimestamp);
                try
                {
                    // write to db in case of still having open, not released collections => this will release the collections afterwards!
                    _Database.Checkpoint(); // otherwise the file will stay the same
                }
                catch (Exception exception)
                {
                    _Logger.Error($"[{nameof(TrendDao)}.{nameof(FreeSpace)}] Checkpoint after value data page cleanup failed.", exception);
                }

                // For example, if id A last changed at 1900 and id B at 2400 in the deleted pages,
                // both values are stored in one entry at 2400, and 2400 becomes the new start.
                var valuesTimestamp = TrimValueDataPagesInsertLastValid(timestampMappingLastValidValues);
                StartTimestamp = valuesTimestamp;

                TrimEvents(freeUntilTimestamp);

                var dur = DateTime.Now.Subtract(start);
                _Logger.Debug($"[{nameof(TrendDao)}.{nameof(FreeSpace)}] Successful cleanup. Elapsed time: {dur.ToString("g", CultureInfo.InvariantCulture)}");

                // Clears the flag at once so cache writes can resume; HandleFileSizeLimitReached
                // also clears it when the handler returns.
                this._IsFileSizeLimitReached = false;
            }
            catch (Exception exception)
            {
                _Logger.Fatal($"Failed to free space", exception);
                throw;
            }

        }

        /// <summary>
        /// Collects from every page whose max is at or below the cut-off the value with the highest
        /// TimeStampMs per id, then deletes those pages by id in one call. For equal timestamps the
        /// value seen first is kept.
        /// </summary>
        private Dictionary<string, TrendValue> TrimValueDataPages(long maxDeleteTimestamp)
        {
            var lastValidValuesMap = new Dictionary<string, TrendValue>();

            // cleanup, save last updated value, if existing!
            var valuePages = _DbValuePages.Find(Query.LTE("max", maxDeleteTimestamp));
            var deletedIds = new HashSet<long>();
            foreach (var valuesPage in valuePages)
            {
                var allValues = valuesPage.Entries.SelectMany(x => x.Values);
                foreach (var trendValue in allValues)
                {
                    if (lastValidValuesMap.TryGetValue(trendValue.Id, out var value))
                    {
                        if (value.TimeStampMs < trendValue.TimeStampMs)
                            lastValidValuesMap[trendValue.Id] = trendValue;
                    }
                    else
                    {
                        lastValidValuesMap[trendValue.Id] = trendValue;
                    }
                }
                // Only pages read in this pass are deleted, so pages added later are not touched.
                deletedIds.Add(valuesPage.Id);
            }

            // now delete the pages
            if (deletedIds.Any())
            {
                // Deletes by primary key; the logs compare the requested count with the deleted
                // count.
                var primitiveIds = deletedIds.Select(id => new BsonValue(id)).ToArray();
                var numPrimitiveValues = primitiveIds.Length;
                var numDeleted = _DbValuePages.DeleteMany(Query.In("_id", primitiveIds));
                if (numPrimitiveValues == numDeleted)
                    _Logger.Info($"[{nameof(TrendDao)}.{nameof(TrimValueDataPages)}] Deleted {numDeleted} value data pages.");
                else if (numDeleted > 0)
                    _Logger.Error($"[{nameof(TrendDao)}.{nameof(TrimValueDataPages)}] Deleted {numDeleted}/{numPrimitiveValues} value data pages. {numPrimitiveValues - numDeleted} pages were not deleted!");
                else
                    _Logger.Fatal($"[{nameof(TrendDao)}.{nameof(TrimValueDataPages)}] Deleted 0/{numPrimitiveValues} value data pages. NO PAGES HAVE BEEN DELETED!");
            }
            else
            {
                _Logger.Warn($"[{nameof(TrendDao)}.{nameof(TrimValueDataPages)}] No value data pages to delete!");
            }

            return lastValidValuesMap;
        }

        /// <summary>
        /// Clears the caller's map after copying its values. The combined entry is stamped with the
        /// newest of the collected value timestamps.
        /// </summary>
        private long TrimValueDataPagesInsertLastValid(Dictionary<string, TrendValue> lastValidValuesMap)
        {
            var lastValidValuesList = lastValidValuesMap.Values.ToList();
            lastValidValuesMap.Clear();
            var lastValidValuesTimestamp = lastValidValuesList.Max(x => x.TimeStampMs);
            var entry = new TrendValuesEntry(lastValidValuesTimestamp, lastValidValuesList);
            // When a page matches, the entry is added and the page re-sorted, or the values are
            // merged into an entry with the same timestamp. Otherwise a new single-entry page with
            // min and max equal to that timestamp is inserted.
            var page = _DbValuePages.FindOne(x => x.MinTimestamp >= lastValidValuesTimestamp && x.MaxTimestamp <= lastValidValuesTimestamp);
            if (page == null)
            {
                _DbValuePages.Insert(new TrendValuesPage
                                     {
                                         Entries = new List<TrendValuesEntry>() { entry },
                                         MinTimestamp = lastValidValuesTimestamp,
                                         MaxTimestamp = lastValidValuesTimestamp
                                     });
            }
            else
            {
                var affectedEntry = page.Entries.FirstOrDefault(x => x.Timestamp == lastValidValuesTimestamp);
                if (affectedEntry == null)
                {
                    page.Entries.Add(entry);
                    page.Entries.Sort((x1, x2) => x1.Timestamp.CompareTo(x2.Timestamp));
                }
                else
                {
                    affectedEntry.Merge(entry.Values);
                }

                // re-write page
                _DbValuePages.Update(page);
            }

            return lastValidValuesTimestamp;
        }

        /// <summary>
        /// Deletes connection events and then error entries with a timestamp at or before the
        /// cut-off. The log messages call them stage 0 and stage 1.
        /// </summary>
        private void TrimEvents(long maxDeleteTimestamp)
        {
            // Events are matched on their timestamp.
            var eventIdsForDeletion = _DbConnectionEvents.Find(Query.LTE("timestamp", maxDeleteTimestamp))
                                                         .Select(x => new BsonValue(x.Id)).ToArray();
            if (eventIdsForDeletion.Any())
            {
                var numPrimitiveId = eventIdsForDeletion.Length;
                var numDeleted = _DbConnectionEvents.DeleteMany(Query.In("_id", eventIdsForDeletion));
                if (numPrimitiveId == numDeleted)
                    _Logger.Info($"[{nameof(TrendDao)}.{nameof(TrimEvents)}] Deleted {numDeleted} events (stage 0).");
                else if (numDeleted > 0)
                    _Logger.Error($"[{nameof(TrendDao)}.{nameof(TrimEvents)}] Deleted {numDeleted}/{numPrimitiveId} events (stage 0). {numPrimitiveId - numDeleted} events were not deleted!");
                else
                    _Logger.Fatal($"[{nameof(TrendDao)}.{nameof(TrimEvents)}] Deleted 0/{numPrimitiveId} events (stage 0). NO EVENTS HAVE BEEN DELETED!");
            }

            eventIdsForDeletion = _DbErrorLog.Find(Query.LTE("timestamp", maxDeleteTimestamp))
                                             .Select(x => new BsonValue(x.Id)).ToArray();
            if (eventIdsForDeletion.Any())
            {
                var numPrimitiveId = eventIdsForDeletion.Length;
                var numDeleted = _DbErrorLog.DeleteMany(Query.In("_id", eventIdsForDeletion));
                if (numPrimitiveId == numDeleted)
                    _Logger.Info($"[{nameof(TrendDao)}.{nameof(TrimEvents)}] Deleted {numDeleted} events (stage 1).");
                else if (numDeleted > 0)
                    _Logger.Error($"[{nameof(TrendDao)}.{nameof(TrimEvents)}] Deleted {numDeleted}/{numPrimitiveId} events (stage 1). {numPrimitiveId - numDeleted} events were not deleted!");
                else
                    _Logger.Fatal($"[{nameof(TrendDao)}.{nameof(TrimEvents)}] Deleted 0/{numPrimitiveId} events (stage 1). NO EVENTS HAVE BEEN DELETED!");
            }
        }

        /// <summary>
        /// Alternates between two states. The first batch inserts a new page and remembers its id,
        /// the second batch appends to that page and raises its max, and the third batch starts a
        /// new page. For example, with a stored max of 5000 and a batch from 5100 to 5400, the new
        /// page gets min 5001 and max 5400.
        /// </summary>
        private void WriteValueEntriesToDisk(IEnumerable<TrendValuesEntry> writeToDiskEntries)
        {
            if (_IsImport) // inform developers
            {
                _Logger.Warn("Used write trend values entry method intended for live data sources in imported mode.");
            }

            if (_PageState == PageState.PageStart)
            {
                var allEntries = writeToDiskEntries.ToList();
                long minTimestamp;
                if (_DbValuePages.Count() > 0)
                    minTimestamp = _DbValuePages.Max(page => page.MaxTimestamp) + 1;
                else
                    minTimestamp = allEntries.Min(x => x.Timestamp);
                
                _UpdatePageId = _DbValuePages.Insert(new TrendValuesPage
                                                     {
                                                         MinTimestamp = minTimestamp,
                                                         MaxTimestamp = allEntries.Max(x => x.Timestamp),
                                                         Entries = allEntries
                                                     });
                _PageState = PageState.PageUpdate;
            }
            else
            {
                var page = _DbValuePages.FindById(_UpdatePageId);
                // If the remembered page was deleted, for instance by FreeSpace, the batch becomes
                // a page of its own with its own bounds.
                if (page == null)
                {
                    page = new TrendValuesPage()
                           {
                               Entries = writeToDiskEntries.ToList()
                           };
                    page.MinTimestamp = page.Entries.Min(x => x.Timestamp);
                    page.MaxTimestamp = page.Entries.Max(x => x.Timestamp);
                    _DbValuePages.Insert(page);
                }
                else
                {
                    page.Entries.AddRange(writeToDiskEntries);
                    
                    // update max value
                    page.MaxTimestamp = page.Entries.Max(x => x.Timestamp);
                    _DbValuePages.Update(page);
                }

                // After an append the next batch starts a new page.
                _PageState = PageState.PageStart;
                _UpdatePageId = 0;
            }
        }

        /// <summary>
        /// Deletion errors are only logged, so Initialize in Create mode and Dispose carry on.
        /// </summary>
        private void DeleteDatabase(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;

            try
            {
                LiteDbUtils.DeleteDatabaseFiles(path);
            }
            catch (Exception exception)
            {
                _Logger.Error($"Failed to delete database log file '{path}'. Reason: " + exception.Message);
            }
        }

        /// <summary>
        /// A normal database flushes its cache first and logs flush errors. A temporary one drops
        /// the cache. _Disposed is set before the resources are released, so later calls return
        /// early or throw, and the file is deleted only after the database is closed.
        /// </summary>
        public void Dispose()
        {
            if (_Disposed)
                return;

            if (!DeleteOnDispose)
            {
                try
                {
                    FlushCache();
                }
                catch (Exception exception)
                {
                    _Logger.Error("[TrendDao.Dispose] An error occurred during flushing.", exception);
                }
            }
            else
            {
                lock (_MemoryCacheLock)
                {
                    _MemoryCache.Clear();
                }
            }

            _Disposed = true;

            // Detaches the callback so the serializer no longer calls back into this instance.
            if (_SerializationUtil != null)
                _SerializationUtil.OnUnknownInternalIdCallback = null;
            try
            {
                DisposeLiteDbResources();
            }
            catch (Exception exception)
            {
                _Logger.Error("[TrendDao.Dispose] An error occurred during disposal.", exception);
            }
            finally
            {
                _Database = null;
            }

            if (DeleteOnDispose)
                DeleteDatabase(DatabaseFile); // after checkpoint and database drop, delete file
        }

        /// <summary>
        /// Retries only size-limit failures, calling the size-limit handler before each retry. For
        /// example, three size-limit failures followed by a success give four calls and three
        /// handler runs. After the fifth failure the exception is rethrown, and other exceptions
        /// are logged and rethrown at once.
        /// </summary>
        private void RetryOnSizeLimitReached(System.Action action, int maxTries = 5, [CallerMemberName] string logTag = null)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            if (maxTries < 1)
                throw new ArgumentOutOfRangeException(nameof(maxTries), "Number of max tries has to be greater than 0!");

            bool continueProcessing = false;

            int currentIterations = 0;
            do
            {
                try
                {
                    ++currentIterations;
                    continueProcessing = false;
                    action.Invoke();
                }
                catch (LiteException liteException)
                {
                    if (IsSizeLimitReachedException(liteException))
                    {
                        _Logger.Warn($"[{nameof(TrendDao)}.{logTag}] Size limit reached: " + liteException.Message);
                        HandleFileSizeLimitReached();
                        // Keeps looping only while tries remain.
                        continueProcessing = currentIterations < maxTries;
                    } 
                    else
                        _Logger.Error($"[{nameof(TrendDao)}.{logTag}] A {nameof(LiteException)} occurred.", liteException);

                    if (!continueProcessing)
                        throw;
                }
                catch (Exception exception)
                {
                    _Logger.Error($"[{nameof(TrendDao)}.{logTag}] An exception occurred.", exception);
                    throw;
                }
            } while (continueProcessing);
        }
    }
}
