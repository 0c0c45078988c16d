/*
 * Tests the tracking index: a journal file with one JSON IndexEntry line per tracking ID, whose
 * path is the earlier-format path with "2" appended. Load fills the dictionary it is given,
 * converts and deletes an earlier-format file, cuts a torn last line, and truncates a corrupted
 * journal to its readable lines. It reports through ScanRequired whether the store folder must be
 * indexed again. TryAdd queues entries until Flush appends them, and a scan gate (TryBeginScan,
 * AbortScan, CompleteScan) lets one scan run at a time. Completion survives a restart only if the
 * scan finished and all pending entries were flushed.
 */
using Newtonsoft.Json;
using SESAR.Models;
using SESARCore.Helper;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Xunit;

namespace SESAR.Tests
{
    public class TrackingIndexFileTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "sesar-index-" + Guid.NewGuid().ToString("N"));
        private readonly string _legacy;
        private readonly string _journal;

        public TrackingIndexFileTests()
        {
            Directory.CreateDirectory(_dir);
            _legacy = Path.Combine(_dir, "inst.sidx");
            // For example, inst.sidx gives a journal named inst.sidx2.
            _journal = _legacy + "2";
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// The dictionary passed in is the one Load fills, so tests read loaded entries from it.
        /// </summary>
        private TrackingIndexFile NewIndex(ConcurrentDictionary<Guid, string> entries = null)
        {
            return new TrackingIndexFile(_journal, _legacy, entries ?? new ConcurrentDictionary<Guid, string>());
        }

        private static string Line(Guid id, string path)
        {
            // Mirrors one journal record: a serialized IndexEntry ending in "\n".
            return JsonConvert.SerializeObject(new IndexEntry { TrackingID = id, Path = path }) + "\n";
        }

        [Fact]
        public void AMissingFileIsCreatedAndTheEntriesAreWrittenAndLoaded()
        {
            TrackingIndexFile index = NewIndex();
            IndexLoadResult load = index.Load();
            // A missing journal is created empty, and a scan is required because no entries are
            // known yet.
            Assert.Equal(IndexLoadStatus.Created, load.Status);
            Assert.True(load.ScanRequired);
            Assert.Null(load.Error);
            Assert.True(File.Exists(_journal));

            Guid first = Guid.NewGuid();
            // A duplicate ID is refused and the first path "a" is kept; the two accepted entries
            // stay pending until Flush, which returns null on success.
            Assert.True(index.TryAdd(first, "a"));
            Assert.False(index.TryAdd(first, "b"));
            Assert.True(index.TryAdd(Guid.NewGuid(), "c"));
            Assert.Equal(2, index.PendingCount);
            Assert.Null(index.Flush());
            Assert.Equal(0, index.PendingCount);

            ConcurrentDictionary<Guid, string> entries = new ConcurrentDictionary<Guid, string>();
            IndexLoadResult reload = NewIndex(entries).Load();
            Assert.Equal(IndexLoadStatus.OK, reload.Status);
            Assert.Equal(2, reload.EntriesCount);
            Assert.Equal("a", entries[first]);
        }

        [Fact]
        public void TheEarlierFormIsConverted()
        {
            IndexEntries legacy = new IndexEntries();
            Guid id = Guid.NewGuid();
            legacy.Entries[id] = "folder";
            File.WriteAllText(_legacy, JsonConvert.SerializeObject(legacy));

            ConcurrentDictionary<Guid, string> entries = new ConcurrentDictionary<Guid, string>();
            IndexLoadResult load = NewIndex(entries).Load();

            Assert.Equal(IndexLoadStatus.OK, load.Status);
            Assert.True(load.MigratedFromLegacy);
            Assert.False(load.ScanRequired);
            Assert.Equal("folder", entries[id]);
            // After conversion the earlier file is gone and the journal holds exactly one line per
            // entry. No scan is needed, since the converted entries are taken as the full index.
            Assert.False(File.Exists(_legacy));
            Assert.Equal(Line(id, "folder"), File.ReadAllText(_journal));
        }

        [Fact]
        public void ATornLastLineIsRepaired()
        {
            Guid kept = Guid.NewGuid();
            // The first 30 characters of a line with no newline, as a write cut short would leave.
            string torn = Line(Guid.NewGuid(), "lost").Substring(0, 30);
            File.WriteAllText(_journal, Line(kept, "kept") + torn);

            TrackingIndexFile index = NewIndex();
            IndexLoadResult load = index.Load();
            Assert.Equal(IndexLoadStatus.OK, load.Status);
            Assert.True(load.TailRepaired);
            Assert.Equal(1, load.EntriesCount);

            Guid added = Guid.NewGuid();
            index.TryAdd(added, "new");
            Assert.Null(index.Flush());
            // The next flush follows the kept line directly, showing the torn bytes were removed
            // from the file and not only skipped.
            Assert.Equal(Line(kept, "kept") + Line(added, "new"), File.ReadAllText(_journal));
        }

        [Fact]
        public void ACorruptedFileIsReplacedAndTheFolderIndexedAgain()
        {
            Guid kept = Guid.NewGuid();
            // The line after the garbage is dropped as well: the journal is truncated to the
            // readable lines before the first bad one.
            File.WriteAllText(_journal, Line(kept, "kept") + "\0\0garbage\n" + Line(Guid.NewGuid(), "after"));

            TrackingIndexFile index = NewIndex();
            IndexLoadResult load = index.Load();

            Assert.Equal(IndexLoadStatus.Recovered, load.Status);
            Assert.True(load.ScanRequired);
            Assert.Null(load.Error);
            Assert.Equal(Line(kept, "kept"), File.ReadAllText(_journal));
            // A recovered index still lets a scan start.
            Assert.True(index.TryBeginScan());
        }

        [Fact]
        public void TheScanGateRunsOneScanAndAnUnfinishedScanStartsAgainAfterARestart()
        {
            TrackingIndexFile index = NewIndex();
            index.Load();
            Assert.False(index.IsComplete);
            Assert.True(index.TryBeginScan());
            // Only one scan may run at a time; AbortScan opens the gate again.
            Assert.False(index.TryBeginScan());
            index.AbortScan();
            Assert.True(index.TryBeginScan());
            index.TryAdd(Guid.NewGuid(), "x");
            Assert.Null(index.Flush());

            // Restart while the scan runs: it starts again.
            TrackingIndexFile restarted = NewIndex();
            // The entry was flushed but the scan never completed, so a new instance still requires
            // one.
            Assert.True(restarted.Load().ScanRequired);
            Assert.True(restarted.TryBeginScan());
            // CompleteScan returns null on success and closes the gate for good, so IsComplete is
            // true and no new scan starts.
            Assert.Null(restarted.CompleteScan());
            Assert.True(restarted.IsComplete);
            Assert.False(restarted.TryBeginScan());

            TrackingIndexFile again = NewIndex();
            IndexLoadResult load = again.Load();
            // A completed scan with everything flushed needs no scan after a restart.
            Assert.False(load.ScanRequired);
            Assert.Equal(1, load.EntriesCount);
            Assert.True(again.IsComplete);
        }

        // Entries not yet written when the process ends: the next start indexes the store folder again.
        [Fact]
        public void UnwrittenEntriesMakeTheNextStartIndexAgain()
        {
            TrackingIndexFile index = NewIndex();
            index.Load();
            Assert.True(index.TryBeginScan());
            Assert.Null(index.CompleteScan());
            index.TryAdd(Guid.NewGuid(), "a");
            // The entry added after completion was never flushed, so the next load requires a
            // scan.
            Assert.True(NewIndex().Load().ScanRequired);
        }

        [Fact]
        public void ARemovedFileIsWrittenAgainInFull()
        {
            TrackingIndexFile index = NewIndex();
            index.Load();
            index.TryAdd(Guid.NewGuid(), "a");
            index.Flush();
            // After the journal is deleted, IsFileMissing reports it, and the next flush rewrites
            // every entry ("a" and "b"), not only the pending one.
            File.Delete(_journal);
            Assert.True(index.IsFileMissing());
            index.TryAdd(Guid.NewGuid(), "b");
            Assert.Null(index.Flush());
            Assert.Equal(2, File.ReadAllLines(_journal).Length);
        }
    }
}
