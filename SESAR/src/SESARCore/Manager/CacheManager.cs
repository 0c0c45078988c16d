using MongoDB.Driver;
using Newtonsoft.Json;
using SecureExchangesSDK.Helpers;
using SecureExchangesSDK.Models.Transport;
using SESAR.Models;
using SESARCore.Config;
using SESARCore.Models.Data;
using System;
using System.Collections.Generic;

namespace SESARCore.Manager
{
    /// <summary>
    /// The message cache of the instance in the database (collection Cache, one document per
    /// instance): the messages encrypted with a random AES key and IV, both RSA-encrypted with the
    /// instance's communication key (see Program.StoreCache).
    /// </summary>
    public class CacheManager : BaseManager
    {
        private const string CollectionName = "Cache";

        public CacheManager(BaseSESARConfig instance) : base(instance)
        {
        }

        /// <summary>The cached messages, decrypted with the RSA private key; an empty list when there is no cache.</summary>
        public List<SEMessenging> GetCache(string xmlPrivateKey, out Exception error)
        {
            error = null;
            try
            {
                CacheDBObj cache = Collection<CacheDBObj>(CollectionName).Find(c => c.ConfigName == ConfigName).FirstOrDefault();
                if (cache == null || string.IsNullOrEmpty(cache.Messages))
                {
                    return new List<SEMessenging>();
                }
                byte[] key = CryptoHelper.DecryptRSAContent(xmlPrivateKey, Convert.FromBase64String(cache.Key));
                byte[] iv = CryptoHelper.DecryptRSAContent(xmlPrivateKey, Convert.FromBase64String(cache.IV));
                string json = CryptoHelper.DecryptStringFromBytes(Convert.FromBase64String(cache.Messages), key, iv);
                return JsonConvert.DeserializeObject<List<SEMessenging>>(json) ?? new List<SEMessenging>();
            }
            catch (Exception ex)
            {
                error = ex;
                return null;
            }
        }

        /// <summary>Replaces the instance's cache.</summary>
        public Exception StoreCacheInDB(MessengingListStore cache)
        {
            try
            {
                CacheDBObj doc = new CacheDBObj { ConfigName = ConfigName, Key = cache.Key, IV = cache.IV, Messages = cache.Messages, UpdateDate = DateTime.UtcNow };
                Collection<CacheDBObj>(CollectionName).ReplaceOne(c => c.ConfigName == ConfigName, doc, new ReplaceOptions { IsUpsert = true });
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        /// <summary>Removes the instance's cache.</summary>
        public Exception FlushCache()
        {
            try
            {
                Collection<CacheDBObj>(CollectionName).DeleteMany(c => c.ConfigName == ConfigName);
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }
    }
}
