using MongoDB.Bson.Serialization.Attributes;
using SecureExchangesSDK.Models.Messenging;
using System;
using System.Collections.Generic;

namespace SESARCore.Models.Data
{
    /// <summary>A stored message (collection StoreManifests): its manifest, its body encrypted with DBKey and that IV.</summary>
    [BsonIgnoreExtraElements]
    public class StoreManifestDBObj
    {
        [BsonId]
        public Guid Id { get; set; }

        public string ConfigName { get; set; }

        /// <summary>SHA-512 of the manifest's text.</summary>
        public string Hash { get; set; }

        /// <summary>The tracking IDs of the message's recipients, for the searches.</summary>
        public List<Guid> TrackingIDs { get; set; }

        /// <summary>The StoreManifest, as JSON.</summary>
        public string StoreManifestJson { get; set; }

        public byte[] Body { get; set; }

        public byte[] BodyIV { get; set; }

        public DateTime CreateDate { get; set; }

        [BsonIgnore]
        public StoreManifest StoreManifest { get; set; }
    }
}
