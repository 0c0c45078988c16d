using Newtonsoft.Json;
using SESAR.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace SESARCore.Helper
{
    /// <summary>
    /// The tracking index of the store folder (files mode): tracking ID -> folder of the message.
    /// The index file is a journal, one JSON IndexEntry per line ({"TrackingID":"…","Path":"…"}
    /// followed by "\n"), appended as entries are added. The index file of the previous format
    /// (one JSON IndexEntries object for the whole file) is converted at load. While the store
    /// folder has to be indexed, or entries wait to be written, a marker file "&lt;index file&gt;.scan"
    /// exists beside the index: after a stop before the end of the scan or the write, the store
    /// folder is indexed again at the next start.
    /// </summary>
    public class TrackingIndexFile
    {
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        private readonly string _legacyFile;
        private readonly ConcurrentDictionary<Guid, string> _entries;
        private readonly object _writeLock = new object();
        private readonly object _pendingLock = new object();
        private readonly object _scanLock = new object();
        private readonly List<IndexEntry> _pending = new List<IndexEntry>();
        private volatile bool _loaded;
        private bool _scanPending;
        private bool _scanRunning;
        // The file must be written again in full (created, converted, recovered or deleted).
        private bool _rewriteAll;
        // Length of the file up to its last complete line.
        private long _goodLength;

        /// <param name="journalFile">The index file (journal, one entry per line).</param>
        /// <param name="indexFile">The index file of the previous format (whole-file JSON).</param>
        /// <param name="entries">The in-memory index that the searches read.</param>
        public TrackingIndexFile(string journalFile, string indexFile, ConcurrentDictionary<Guid, string> entries)
        {
            IndexPath = journalFile;
            _legacyFile = indexFile;
            _entries = entries ?? new ConcurrentDictionary<Guid, string>();
        }

        public string IndexPath { get; }

        public string ScanMarkerPath => IndexPath + ".scan";

        public bool IsLoaded => _loaded;

        /// <summary>Loaded, and no indexing of the store folder pending or running.</summary>
        public bool IsComplete
        {
            get
            {
                lock (_scanLock)
                {
                    return _loaded && !_scanPending && !_scanRunning;
                }
            }
        }

        public int Count => _entries.Count;

        public int PendingCount
        {
            get
            {
                lock (_pendingLock)
                {
                    return _pending.Count;
                }
            }
        }

        /// <summary>
        /// Adds the entry when the tracking ID is not indexed yet (the first path is kept) and
        /// queues it for the next Flush.
        /// </summary>
        public bool TryAdd(Guid trackingID, string path)
        {
            if (trackingID == Guid.Empty || path == null)
            {
                return false;
            }
            lock (_pendingLock)
            {
                if (!_entries.TryAdd(trackingID, path))
                {
                    return false;
                }
                _pending.Add(new IndexEntry { TrackingID = trackingID, Path = path });
                if (_pending.Count == 1)
                {
                    WriteScanMarker();
                }
                return true;
            }
        }

        /// <summary>
        /// Reads the index file into the in-memory index: a missing file is created (Created), a
        /// corrupted one replaced (Recovered), a partly written last line repaired, the previous
        /// format converted. Never throws.
        /// </summary>
        public IndexLoadResult Load()
        {
            IndexLoadResult result = new IndexLoadResult();
            lock (_writeLock)
            {
                try
                {
                    bool scanMarker = File.Exists(ScanMarkerPath);
                    bool fromLegacy = false;
                    if (File.Exists(IndexPath))
                    {
                        ReadJournal(result);
                    }
                    else if (_legacyFile != null && File.Exists(_legacyFile))
                    {
                        fromLegacy = true;
                        ReadLegacy(result);
                    }
                    else
                    {
                        result.Status = IndexLoadStatus.Created;
                        _rewriteAll = true;
                        RequireScan();
                    }

                    if (scanMarker && result.Status == IndexLoadStatus.OK)
                    {
                        result.Detail = "The previous indexing of the store folder, or the write of its entries, did not complete: it starts again.";
                        RequireScan();
                    }
                    _loaded = true;

                    if (_rewriteAll)
                    {
                        result.Error = FlushCore();
                        // The previous format's file, converted or unreadable, is replaced by the index file.
                        if (result.Error == null && fromLegacy)
                        {
                            TryDelete(_legacyFile);
                        }
                    }
                    if (result.Error == null && _scanPending && !File.Exists(ScanMarkerPath))
                    {
                        result.Error = new IOException("Unable to create the file " + ScanMarkerPath + ".");
                    }
                }
                catch (Exception ex)
                {
                    result.Error = ex;
                    _loaded = true;
                }
                lock (_scanLock)
                {
                    result.ScanRequired = _scanPending;
                }
                result.EntriesCount = _entries.Count;
            }
            return result;
        }

        /// <summary>True when the index file was removed since the load: the next Flush writes it again in full and the store folder is indexed again.</summary>
        public bool IsFileMissing()
        {
            if (!_loaded || File.Exists(IndexPath))
            {
                return false;
            }
            RequireScan();
            return true;
        }

        /// <summary>Writes the pending entries. Returns the error (the entries stay pending), null on success.</summary>
        /// <param name="timeoutMs">Longest wait for a write in progress (-1: no limit).</param>
        public Exception Flush(int timeoutMs = -1)
        {
            if (!Monitor.TryEnter(_writeLock, timeoutMs))
            {
                return new TimeoutException("The index file is being written.");
            }
            try
            {
                return _loaded ? FlushCore() : null;
            }
            finally
            {
                Monitor.Exit(_writeLock);
            }
        }

        /// <summary>Starts the indexing of the store folder when one is pending and none runs.</summary>
        public bool TryBeginScan()
        {
            lock (_scanLock)
            {
                if (!_loaded || !_scanPending || _scanRunning)
                {
                    return false;
                }
                _scanRunning = true;
                return true;
            }
        }

        /// <summary>The indexing stopped before the end: it stays pending and starts again.</summary>
        public void AbortScan()
        {
            lock (_scanLock)
            {
                _scanRunning = false;
            }
        }

        /// <summary>The indexing reached the end: the index is complete; writes what remains pending.</summary>
        public Exception CompleteScan()
        {
            lock (_scanLock)
            {
                _scanRunning = false;
                _scanPending = false;
            }
            return Flush();
        }

        private void RequireScan()
        {
            lock (_scanLock)
            {
                _scanPending = true;
            }
            WriteScanMarker();
        }

        private void WriteScanMarker()
        {
            try
            {
                if (!File.Exists(ScanMarkerPath))
                {
                    File.WriteAllText(ScanMarkerPath, DateTime.UtcNow.ToString("o"));
                }
            }
            catch (Exception)
            {
                // Checked by Load; during a run the scan or the entries are pending in memory anyway.
            }
        }

        private void ReadJournal(IndexLoadResult result)
        {
            byte[] content = File.ReadAllBytes(IndexPath);
            int start = 0;
            int lineNumber = 0;
            while (start < content.Length)
            {
                int end = Array.IndexOf(content, (byte)'\n', start);
                lineNumber++;
                if (end < 0)
                {
                    // A last line without its end: the service stopped while writing it.
                    IndexEntry tail = ParseLine(content, start, content.Length - start);
                    using (FileStream stream = new FileStream(IndexPath, FileMode.Open, FileAccess.Write, FileShare.Read))
                    {
                        stream.SetLength(start);
                        stream.Flush(true);
                    }
                    if (tail != null)
                    {
                        // Complete but for its end of line: written again at the next flush.
                        lock (_pendingLock)
                        {
                            if (_entries.TryAdd(tail.TrackingID, tail.Path))
                            {
                                _pending.Add(tail);
                            }
                        }
                    }
                    result.TailRepaired = true;
                    break;
                }

                if (end > start)
                {
                    IndexEntry entry = ParseLine(content, start, end - start);
                    if (entry == null)
                    {
                        result.Status = IndexLoadStatus.Recovered;
                        result.Detail = string.Format("Line {0} cannot be read.", lineNumber);
                        _rewriteAll = true;
                        RequireScan();
                        return;
                    }
                    _entries.TryAdd(entry.TrackingID, entry.Path);
                }
                start = end + 1;
            }
            _goodLength = start;
        }

        private void ReadLegacy(IndexLoadResult result)
        {
            IndexEntries legacy = null;
            try
            {
                legacy = JsonConvert.DeserializeObject<IndexEntries>(File.ReadAllText(_legacyFile));
            }
            catch (Exception ex)
            {
                result.Detail = "The index file of the previous format cannot be read: " + ex.GetType().Name + ".";
            }
            _rewriteAll = true;
            if (legacy == null || legacy.Entries == null)
            {
                result.Status = IndexLoadStatus.Recovered;
                RequireScan();
                return;
            }
            foreach (KeyValuePair<Guid, string> entry in legacy.Entries)
            {
                if (entry.Key != Guid.Empty && entry.Value != null)
                {
                    _entries.TryAdd(entry.Key, entry.Value);
                }
            }
            result.MigratedFromLegacy = true;
        }

        private static IndexEntry ParseLine(byte[] content, int start, int count)
        {
            try
            {
                string line = Utf8.GetString(content, start, count).Trim();
                if (!line.StartsWith("{") || !line.EndsWith("}"))
                {
                    return null;
                }
                IndexEntry entry = JsonConvert.DeserializeObject<IndexEntry>(line);
                return entry != null && entry.TrackingID != Guid.Empty && entry.Path != null ? entry : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string ToLine(Guid trackingID, string path)
        {
            return JsonConvert.SerializeObject(new IndexEntry { TrackingID = trackingID, Path = path }, Formatting.None) + "\n";
        }

        // Called with _writeLock held.
        private Exception FlushCore()
        {
            try
            {
                List<IndexEntry> batch;
                lock (_pendingLock)
                {
                    batch = new List<IndexEntry>(_pending);
                }

                if (!_rewriteAll && !File.Exists(IndexPath))
                {
                    // Removed while the service runs: written again in full, and indexed again.
                    RequireScan();
                    _rewriteAll = true;
                }

                if (_rewriteAll)
                {
                    string temp = IndexPath + ".tmp";
                    using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        foreach (KeyValuePair<Guid, string> entry in _entries)
                        {
                            byte[] line = Utf8.GetBytes(ToLine(entry.Key, entry.Value));
                            stream.Write(line, 0, line.Length);
                        }
                        stream.Flush(true);
                        _goodLength = stream.Length;
                    }
                    if (File.Exists(IndexPath))
                    {
                        File.Delete(IndexPath);
                    }
                    File.Move(temp, IndexPath);
                    _rewriteAll = false;
                }
                else if (batch.Count > 0)
                {
                    using (FileStream stream = new FileStream(IndexPath, FileMode.Open, FileAccess.Write, FileShare.Read))
                    {
                        // A flush that failed may have left a partial line: it is overwritten.
                        if (stream.Length > _goodLength)
                        {
                            stream.SetLength(_goodLength);
                        }
                        stream.Seek(0, SeekOrigin.End);
                        StringBuilder lines = new StringBuilder();
                        foreach (IndexEntry entry in batch)
                        {
                            lines.Append(ToLine(entry.TrackingID, entry.Path));
                        }
                        byte[] bytes = Utf8.GetBytes(lines.ToString());
                        stream.Write(bytes, 0, bytes.Length);
                        stream.Flush(true);
                        _goodLength = stream.Length;
                    }
                }

                bool complete;
                lock (_scanLock)
                {
                    complete = !_scanPending && !_scanRunning;
                }
                lock (_pendingLock)
                {
                    _pending.RemoveRange(0, batch.Count);
                    // The marker stays while entries added meanwhile wait to be written.
                    if (complete && _pending.Count == 0 && File.Exists(ScanMarkerPath))
                    {
                        File.Delete(ScanMarkerPath);
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception)
            {
            }
        }
    }
}
