/*
 * Stores received messages in the StoreManifests collection: the manifest as JSON, the encrypted
 * body with its IV, a hash and a flat list of tracking IDs. All reads are limited to the
 * ConfigName of the instance and fill in the deserialized StoreManifest. A message can be found by
 * hash or by tracking ID, with a second search by the DelRef ID when the first finds nothing.
 * Errors are returned, not thrown.
 */
using MongoDB.Driver;
using Newtonsoft.Json;
using SecureExchangesSDK.Models.Messenging;
using SESARCore.Config;
using SESARCore.Models.Data;
using System;
using System.Collections.Generic;

namespace SESARCore.Manager
{
    /// <summary>The stored messages of the instance (collection StoreManifests).</summary>
    public class StoreManifestManager : BaseManager
    {
        private const string CollectionName = "StoreManifests";

        public StoreManifestManager(BaseSESARConfig instance) : base(instance)
        {
        }

        /// <summary>Saves the manifest with the body (encrypted with DBKey) and its IV; a manifest of the same hash is replaced.</summary>
        public Exception SaveStoreManifest(StoreManifest storeManifest, byte[] body, byte[] bodyIV, string hash)
        {
            try
            {
                IMongoCollection<StoreManifestDBObj> collection = Collection<StoreManifestDBObj>(CollectionName);
                // An existing document with the same ConfigName and hash gives its Id to the new
                // one, so the upsert replaces it, including a new CreateDate. A null or empty hash
                // always creates a new document.
                StoreManifestDBObj existing = string.IsNullOrEmpty(hash) ? null : collection.Find(m => m.ConfigName == ConfigName && m.Hash == hash).FirstOrDefault();
                StoreManifestDBObj doc = new StoreManifestDBObj
                {
                    Id = existing != null ? existing.Id : Guid.NewGuid(),
                    ConfigName = ConfigName,
                    Hash = hash,
                    TrackingIDs = GetTrackingIDs(storeManifest),
                    StoreManifestJson = JsonConvert.SerializeObject(storeManifest),
                    Body = body,
                    BodyIV = bodyIV,
                    CreateDate = DateTime.UtcNow
                };
                // With IsUpsert set, ReplaceOne inserts the document when no document has that Id
                // yet.
                collection.ReplaceOne(m => m.Id == doc.Id, doc, new ReplaceOptions { IsUpsert = true });
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        public StoreManifestDBObj GetStoreManifestByHash(string hash, out Exception error)
        {
            return FindOne(Builders<StoreManifestDBObj>.Filter.Eq(m => m.Hash, hash), out error);
        }

        public StoreManifestDBObj GetStoreManifestByTrackingID(Guid trackingID, out Exception error)
        {
            // AnyEq matches documents whose TrackingIDs array contains the given GUID.
            return FindOne(Builders<StoreManifestDBObj>.Filter.AnyEq(m => m.TrackingIDs, trackingID), out error);
        }

        /// <summary>The message of the tracking ID, or else of the DelRef ID.</summary>
        public StoreManifestDBObj GetStoreManifestByTrackingIdOrDelRef(Guid trackingID, Guid delRefID, out Exception error)
        {
            StoreManifestDBObj found = GetStoreManifestByTrackingID(trackingID, out error);
            // The DelRef search only runs when the first search found nothing without an error and
            // the DelRef ID is not empty; it searches the same TrackingIDs list.
            if (found == null && error == null && delRefID != Guid.Empty)
            {
                found = GetStoreManifestByTrackingID(delRefID, out error);
            }
            return found;
        }

        /// <summary>Pings the database. Returns the error, null when it answers.</summary>
        public Exception HealthCheck()
        {
            return MongoContext.Ping(Instance.MongoDBConnectionString);
        }

        private StoreManifestDBObj FindOne(FilterDefinition<StoreManifestDBObj> filter, out Exception error)
        {
            error = null;
            try
            {
                // The ConfigName condition is added to every filter, so one instance never reads
                // another instance's messages.
                filter = Builders<StoreManifestDBObj>.Filter.Eq(m => m.ConfigName, ConfigName) & filter;
                StoreManifestDBObj found = Collection<StoreManifestDBObj>(CollectionName).Find(filter).FirstOrDefault();
                if (found != null && found.StoreManifestJson != null)
                {
                    // A document with no StoreManifestJson is returned with StoreManifest left
                    // unset.
                    found.StoreManifest = JsonConvert.DeserializeObject<StoreManifest>(found.StoreManifestJson);
                }
                return found;
            }
            catch (Exception ex)
            {
                error = ex;
                return null;
            }
        }

        /// <summary>
        /// Merges the IDs of both lists in first-seen order, skipping empty GUIDs, duplicates and
        /// recipient IDs that do not parse as GUIDs. For example, TrackingRecipientList [A] with
        /// Recipients ["A", "B", "x"] gives [A, B].
        /// </summary>
        private static List<Guid> GetTrackingIDs(StoreManifest storeManifest)
        {
            List<Guid> ids = new List<Guid>();
            if (storeManifest?.TrackingRecipientList != null)
            {
                foreach (var recipient in storeManifest.TrackingRecipientList)
                {
                    if (recipient != null && recipient.TrackingID != Guid.Empty && !ids.Contains(recipient.TrackingID))
                    {
                        ids.Add(recipient.TrackingID);
                    }
                }
            }
            if (storeManifest?.Recipients != null)
            {
                foreach (var recipient in storeManifest.Recipients)
                {
                    if (recipient != null && Guid.TryParse(recipient.TrackingID, out Guid id) && id != Guid.Empty && !ids.Contains(id))
                    {
                        ids.Add(id);
                    }
                }
            }
            return ids;
        }
    }
}
