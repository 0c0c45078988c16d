/*
 * Keeps a queue of outgoing webhook payloads in a MongoDB collection. Each row holds the payload
 * as JSON, the ConfigName of the instance, a Sent flag and creation and execution times.
 * AddWebHook inserts an unsent row. GetWebHooksNotSent reads this ConfigName's unsent rows oldest
 * first and rebuilds each payload. UpdateExecutionDate marks one row sent, so later reads skip it.
 * All three catch every exception and hand it back rather than throw.
 */
using MongoDB.Driver;
using Newtonsoft.Json;
using SecureExchangesSDK.Models.Transport;
using SESARCore.Config;
using SESARCore.Models.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SESARCore.Manager
{
    /// <summary>The webhook payloads of the instance waiting to be sent (collection WebHooks).</summary>
    public class WebHookManager : BaseManager
    {
        private const string CollectionName = "WebHooks";

        public WebHookManager(BaseSESARConfig instance) : base(instance)
        {
        }

        /// <summary>Queues a payload to send. Returns the error.</summary>
        public Exception AddWebHook(SesarWebHook webHook)
        {
            try
            {
                // The fresh WebHookID is the key that UpdateExecutionDate later matches on, and
                // the payload is stored only as JSON text.
                Collection<SesarWebHookDBObj>(CollectionName).InsertOne(new SesarWebHookDBObj
                {
                    WebHookID = Guid.NewGuid(),
                    ConfigName = ConfigName,
                    WebHookJson = JsonConvert.SerializeObject(webHook),
                    Sent = false,
                    CreateDate = DateTime.UtcNow
                });
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        /// <summary>The payloads not sent yet, oldest first.</summary>
        public List<SesarWebHookDBObj> GetWebHooksNotSent(out Exception error)
        {
            error = null;
            try
            {
                // Filtering runs in the database and ordering in memory. OrderBy is stable, so
                // rows with equal CreateDate keep the order the driver returned them in. No unsent
                // rows gives an empty list, while null means an error.
                List<SesarWebHookDBObj> hooks = Collection<SesarWebHookDBObj>(CollectionName)
                    .Find(h => h.ConfigName == ConfigName && h.Sent == false)
                    .ToList()
                    .OrderBy(h => h.CreateDate)
                    .ToList();
                foreach (SesarWebHookDBObj hook in hooks)
                {
                    // A single row whose JSON cannot be read fails the whole call, which then
                    // returns null along with that exception.
                    hook.WebHook = JsonConvert.DeserializeObject<SesarWebHook>(hook.WebHookJson);
                }
                return hooks;
            }
            catch (Exception ex)
            {
                error = ex;
                return null;
            }
        }

        /// <summary>Marks the payload as sent now. Returns the error.</summary>
        public Exception UpdateExecutionDate(Guid webHookID)
        {
            try
            {
                UpdateDefinition<SesarWebHookDBObj> update = Builders<SesarWebHookDBObj>.Update
                    .Set(h => h.Sent, true)
                    .Set(h => h.ExecutionDate, DateTime.UtcNow);
                // Matching on ConfigName as well keeps one instance from marking another's rows.
                // An unknown ID updates nothing and still returns null.
                Collection<SesarWebHookDBObj>(CollectionName).UpdateOne(h => h.WebHookID == webHookID && h.ConfigName == ConfigName, update);
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }
    }
}
