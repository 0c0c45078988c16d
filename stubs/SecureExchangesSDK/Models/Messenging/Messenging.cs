// Stand-in for the SecureExchanges SDK's message manifests (SecureExchangesSDK.Models.Messenging), written from SESAR's
// call sites.
using SecureExchangesSDK.Models.Transport;
using System;
using System.Collections.Generic;

namespace SecureExchangesSDK.Models.Messenging
{
    /// <summary>
    /// One sent file: where it was (FullPath), its path relative to the send folder's root (AbsolutePath), its hash.
    /// </summary>
    public class FileLocation
    {
        public string FullPath { get; set; }
        public string FileHash { get; set; }
        public bool IsDownloaded { get; set; }
        public string AbsolutePath { get; set; }
        public string FileName { get; set; }
    }

    public class RecipientManifest
    {
        public string TrackingID { get; set; }
        public string Email { get; set; }
        public DateTime DateSent { get; set; }
    }

    /// <summary>
    /// What the sending SESAR tells the receiving one about a message (in the callback's parameters).
    /// </summary>
    public class SesarManifest
    {
        public List<FileLocation> FilesLocation { get; set; }
        public List<RecipientManifest> Recipients { get; set; }
    }

    /// <summary>
    /// A received message as SESAR stores it (manifest.json or the database).
    /// </summary>
    public class StoreManifest
    {
        public bool IsReply { get; set; }
        public OriginalRecipientInfo OriginalRecipientInfo { get; set; }
        public List<FileLocation> FilesLocation { get; set; }
        public List<FileMetaData> FilesMetaData { get; set; }
        public string Base64Subject { get; set; }
        public string CallBackParameter { get; set; }
        public List<TrackingRecipient> TrackingRecipientList { get; set; }
        public List<RecipientManifest> Recipients { get; set; }
    }

    public class OriginalRecipientInfo
    {
        public string ContactInfo { get; set; }
        public DateTime CreateOn { get; set; }
    }

    public class TrackingRecipient
    {
        public Guid TrackingID { get; set; }
    }
}
