/*
 * Maps tracking GUIDs to path strings in a thread-safe dictionary stamped with a last-update time,
 * plus a single GUID-and-path pair type.
 */
using System.IO;
using System.Collections.Concurrent;
using System;
using Newtonsoft.Json;

namespace SESAR.Models
{
    public class IndexEntries
    {
        public ConcurrentDictionary<Guid, string> Entries { get; set; }
        public DateTime LastUpdate { get; set; }

        public IndexEntries()
        {
            // Created here so a new index starts empty, not null.
            Entries = new ConcurrentDictionary<Guid, string>();
        }
    }

    public class IndexEntry
    {
        public Guid TrackingID { get; set; }
        public string Path { get; set; }
    }
}
