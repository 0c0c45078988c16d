/*
 * Maps a pending webhook document to MongoDB, keyed by a Guid, with the payload kept as JSON text.
 */
using MongoDB.Bson.Serialization.Attributes;
using SecureExchangesSDK.Models.Transport;
using System;

namespace SESARCore.Models.Data
{
    /// <summary>A webhook payload waiting to be sent (collection WebHooks).</summary>
    [BsonIgnoreExtraElements]
    public class SesarWebHookDBObj
    {
        [BsonId]
        public Guid WebHookID { get; set; }

        public string ConfigName { get; set; }

        /// <summary>The SesarWebHook, as JSON.</summary>
        public string WebHookJson { get; set; }

        public bool Sent { get; set; }

        public DateTime CreateDate { get; set; }

        public DateTime? ExecutionDate { get; set; }

        /// <summary>
        /// Not saved: only WebHookJson reaches the database, so a change made to WebHook alone is
        /// lost when the document is stored.
        /// </summary>
        [BsonIgnore]
        public SesarWebHook WebHook { get; set; }
    }
}
