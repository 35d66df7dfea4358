/*
 * Tests the trend database DAO that TrendDaoFactory creates either for live data, with a limit
 * argument and a size handler, or for import, with a file mode. Each test registers value ids with
 * EnsureIdMapping before adding data. It writes values, errors and connection events and reads
 * them back through GetTrendData and the other queries. Entry spaces timestamps one second apart
 * from T0, so entry i sits at T0 + i * 1000 ms and expected counts follow by arithmetic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Common.Data;
using Common.Util;
using Org.BouncyCastle.Utilities.Date;
using Trend.Db.Dao;
using Trend.Db.Dao.Core;
using Trend.Db.Poco;
using Xunit;

namespace Visualization.Tests.TrendDb
{
    public class TrendDaoTests
    {
        /// <summary>
        /// Unix milliseconds; every timestamp in these tests is an offset from it.
        /// </summary>
        private const long T0 = 1_700_000_000_000;

        /// <summary>
        /// Counts callbacks and frees space up to the midpoint of the available range, e.g. T0..T0
        /// + 10_000 gives T0 + 5_000.
        /// </summary>
        private sealed class SizeHandler : ISizeLimitReachedHandler
        {
            public int Calls;
            public void OnTrendDaoSizeLimitReached(TimeStampRange availableRange, IReadOnlyTrendDao instance, Action<DateTime> freeSpaceAction)
            {
                Calls++;
                freeSpaceAction(DateTimeUtilities.UnixMsToDateTime((availableRange.StartMs + availableRange.EndMs) / 2));
            }
        }

        /// <summary>
        /// Entry(3) gives timestamp T0 + 3000 with value a = 3 and string value s = "v3", unless
        /// text is given.
        /// </summary>
        private static TrendValuesEntry Entry(int i, string text = null)
        {
            long ts = T0 + i * 1000L;
            return new TrendValuesEntry(ts, new TrendValue[] { new TrendValue("a", i, ts), new TrendStringValue("s", i, ts, text ?? "v" + i) });
        }

        private static LiteDbConnectionString Temp() => new LiteDbConnectionString { IsTemporary = true, IsReadOnly = false };

        [Fact]
        public void RecordsLiveDataAndReadsItBackByRangeAndIdsAfterReopening()
        {
            // The path is kept so the same file can be reopened by the import DAO below.
            string file = LiteDbConnectionString.GetTemporaryFilePath();
            var conn = new LiteDbConnectionString(file, false);
            using (ITrendDao dao = TrendDaoFactory.CreateForLiveData(conn, 100, new SizeHandler()))
            {
                dao.EnsureIdMapping(new[] { "a", "s" });
                for (int i = 0; i < 1000; i++) dao.AddValueEntries(new[] { Entry(i) });
                dao.AddBoilerErrorEntry(new TrendErrorEntry { Timestamp = T0 + 5000, ErrorId = 7, Type = TrendErrorEntry.ErrorType.Alarm });
                dao.AddConnectionEventEntry(new TrendConnectionEvent { Timestamp = T0 + 6000, Event = TrendConnectionEvent.ConnectionEvent.ConnectionLost });

                // Start and end are the timestamps of entries 0 and 999.
                Assert.Equal((T0, T0 + 999_000), (dao.StartTimestamp, dao.EndTimestamp));
                var block = dao.GetTrendData(T0 + 100_000, T0 + 995_000, false, idList: new[] { "s" });
                // The inclusive range covers entries 100 through 995, which is 896 entries; idList
                // reduces each entry to its single s value.
                Assert.Equal(896, block.Entries.Count);
                // Each string is recovered from its timestamp: offset / 1000 gives i.
                Assert.All(block.Entries, e => Assert.Equal("v" + (e.Timestamp - T0) / 1000, ((TrendStringValue)e.Values.Single()).StringValue));
                // The only error is at T0 + 5000, before the range.
                Assert.Empty(block.Errors);

                // 500_500 falls between entries 500 and 501; with the third argument true the
                // block is expected to also hold entry 500 ahead of 501 and 502.
                var before = dao.GetTrendData(T0 + 500_500, T0 + 502_000, true, idList: new[] { "a" });
                Assert.Equal(new[] { T0 + 500_000, T0 + 501_000, T0 + 502_000 }, before.Entries.Select(e => e.Timestamp).TakeLast(3));
                // The first value after the range is on disk, before the newest ones kept in memory.
                var after = dao.GetTrendData(T0 + 202_500, T0 + 202_800, false, true, new[] { "a" });
                // No entry lies in 202_500..202_800, so the one returned is the next one, at
                // 203_000.
                Assert.Equal(T0 + 203_000, after.Entries.Single().Timestamp);
            }

            // Opening the existing file shows that the live DAO persisted everything on dispose.
            using (ITrendDao dao = TrendDaoFactory.CreateForImport(new LiteDbConnectionString(file, false), DbFileMode.Open))
            {
                Assert.Equal((T0, T0 + 999_000), (dao.StartTimestamp, dao.EndTimestamp));
                var block = dao.GetTrendData(T0, T0 + 999_000, false, idList: new[] { "a", "s" });
                Assert.Equal(1000, block.Entries.Count);
                // Entries are in time order, so index 998 is i = 998, stored as a float.
                Assert.Equal(998f, block.Entries[998].Values.Single(v => v.Id == "a").Value);
                Assert.Equal(7, block.Errors.Single().ErrorId);
                Assert.Equal(TrendConnectionEvent.ConnectionEvent.ConnectionLost, block.ConnectionEvents.Single().Event);
                // The file is expected to be gone once the using block ends, which the line after
                // the block checks.
                dao.DeleteOnDispose = true;
            }
            Assert.False(File.Exists(file));
        }

        [Theory]
        [InlineData(1)]    // already written to a page on disk
        [InlineData(995)]  // still in the memory cache
        public void MergesALateValueIntoTheEntryWithTheSameTimestamp(int index)
        {
            using ITrendDao dao = TrendDaoFactory.CreateForLiveData(Temp(), 100, new SizeHandler());
            // b is registered up front, although the initial entries never carry it.
            dao.EnsureIdMapping(new[] { "a", "s", "b" });
            for (int i = 0; i < 1000; i++) dao.AddValueEntries(new[] { Entry(i) });

            long ts = T0 + index * 1000L;
            // A late entry holding only b at a timestamp that already exists.
            dao.AddValueEntries(new[] { new TrendValuesEntry(ts, new[] { new TrendValue("b", -1, ts) }) });

            var entry = dao.GetTrendData(ts, ts, false, idList: new[] { "a", "b" }).Entries.Single();
            // One entry with both ids means the late value was merged rather than stored as a
            // second entry; the values are sorted because their order is not asserted.
            Assert.Equal(new[] { "a", "b" }, entry.Values.Select(v => v.Id).OrderBy(x => x));
        }

        [Fact]
        public void ImportsInBulkAndReadsBack()
        {
            using ITrendDao dao = TrendDaoFactory.CreateForImport(Temp(), DbFileMode.AutoFlush);
            dao.EnsureIdMapping(new[] { "a", "s" });
            var entries = Enumerable.Range(0, 1000).Select(i => Entry(i)).ToList();
            dao.BulkImportEntries(entries.Take(500));
            // The second batch is marked last, and the index and cache are settled before reading.
            dao.BulkImportEntries(entries.Skip(500), last: true);
            dao.EnsureIndex();
            dao.FlushCache();
            // Pushes the end past the last entry at T0 + 999_000, while the start stays at T0.
            dao.UpdateEndTimeStampIfNewer(DateTimeUtilities.UnixMsToDateTime(T0 + 2_000_000));

            Assert.Equal((T0, T0 + 2_000_000), (dao.StartTimestamp, dao.EndTimestamp));
            var block = dao.GetTrendData(T0 + 250_000, T0 + 749_000, false, idList: new[] { "a" });
            // 250_000..749_000 covers entries 250 through 749, compared in order.
            Assert.Equal(Enumerable.Range(250, 500).Select(i => (float)i), block.Entries.Select(e => e.Values.Single().Value));
        }

        [Fact]
        public void SizeLimitCallbackFreesOldDataAndKeepsNewerEvents()
        {
            var handler = new SizeHandler();
            using ITrendDao dao = TrendDaoFactory.CreateForLiveData(Temp(), 1, handler);
            dao.EnsureIdMapping(new[] { "a", "s" });
            // Both events bracket the data: the second lies far beyond any entry, at T0 +
            // 100_000_000.
            dao.AddConnectionEventEntry(new TrendConnectionEvent { Timestamp = T0, Event = TrendConnectionEvent.ConnectionEvent.ConnectionAlive });
            dao.AddConnectionEventEntry(new TrendConnectionEvent { Timestamp = T0 + 100_000_000, Event = TrendConnectionEvent.ConnectionEvent.ConnectionLost });
            // 3000-character strings grow the data quickly enough for a limit of 1 to trigger the
            // handler; the loop stops at the first callback or after 2000 entries.
            string text = new string('x', 3000);
            for (int i = 0; handler.Calls == 0 && i < 2000; i++) dao.AddValueEntries(new[] { Entry(i, text) });

            Assert.Equal(1, handler.Calls);
            Assert.True(dao.StartTimestamp > T0);
            // Freeing up to the midpoint removes the event at T0 but keeps the later one.
            Assert.Equal(TrendConnectionEvent.ConnectionEvent.ConnectionLost, dao.GetConnectionEvents(0, long.MaxValue).Single().Event);
            var block = dao.GetTrendData(dao.StartTimestamp, dao.EndTimestamp, false, idList: new[] { "a" });
            // The first entry left is at the new start.
            Assert.Equal(dao.StartTimestamp, block.Entries[0].Timestamp);
            // Writing more after the cut only has to succeed without throwing.
            for (int i = 0; i < 50; i++) dao.AddValueEntries(new[] { Entry(3000 + i, text) });
        }

        [Fact]
        public void DisposeWaitsForAReadStillRunningOnAnotherThread()
        {
            using ITrendDao dao = TrendDaoFactory.CreateForImport(Temp(), DbFileMode.AutoFlush);
            dao.AddBoilerErrorEntry(new TrendErrorEntry { Timestamp = T0, ErrorId = 1 });
            dao.AddBoilerErrorEntry(new TrendErrorEntry { Timestamp = T0 + 1, ErrorId = 2 });
            // The enumerator stays open between the two errors, keeping a read in progress.
            using var reader = dao.GetErrorEntries(T0, T0 + 1).GetEnumerator();
            Assert.True(reader.MoveNext());

            var dispose = Task.Run(dao.Dispose);
            // While the read is open, dispose on another thread is expected not to finish within
            // 200 ms.
            Assert.False(dispose.Wait(200));
            Assert.True(reader.MoveNext());
            Assert.False(reader.MoveNext());
            // Once the reader has finished, dispose is expected to complete.
            Assert.True(dispose.Wait(5000));
        }

        [Theory]
        [InlineData(DbFileMode.Open, false, typeof(FileNotFoundException))]
        [InlineData(DbFileMode.CreateNew, true, typeof(IOException))]
        public void RefusesAFileModeThatDoesNotFitTheFile(DbFileMode mode, bool exists, Type expected)
        {
            string file = LiteDbConnectionString.GetTemporaryFilePath();
            // An empty file is created only for the CreateNew case.
            if (exists) File.WriteAllBytes(file, Array.Empty<byte>());
            Assert.Throws(expected, () => TrendDaoFactory.CreateForImport(new LiteDbConnectionString(file, false), mode));
            // Deleting a path that does not exist does not throw, so both cases clean up the same
            // way.
            File.Delete(file);
        }
    }
}
