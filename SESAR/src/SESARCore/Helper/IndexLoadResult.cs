using System;

namespace SESARCore.Helper
{
    /// <summary>How the index file was found at load.</summary>
    public enum IndexLoadStatus
    {
        /// <summary>The index file (or the one of the previous format) was read.</summary>
        OK,
        /// <summary>There was no index file: a new one is created and the store folder is indexed.</summary>
        Created,
        /// <summary>The index file was corrupted: it is replaced and the store folder is indexed.</summary>
        Recovered
    }

    /// <summary>Result of TrackingIndexFile.Load: errors are reported here, never thrown.</summary>
    public class IndexLoadResult
    {
        public IndexLoadStatus Status { get; internal set; }

        /// <summary>What was found, for the log (may be empty).</summary>
        public string Detail { get; internal set; }

        public int EntriesCount { get; internal set; }

        /// <summary>A partly written last line was removed (or completed).</summary>
        public bool TailRepaired { get; internal set; }

        /// <summary>The index file of the previous format was converted.</summary>
        public bool MigratedFromLegacy { get; internal set; }

        /// <summary>The index file could not be written; the entries stay in memory and pending.</summary>
        public Exception Error { get; internal set; }

        /// <summary>The store folder must be indexed (TryBeginScan returns true once).</summary>
        public bool ScanRequired { get; internal set; }
    }
}
