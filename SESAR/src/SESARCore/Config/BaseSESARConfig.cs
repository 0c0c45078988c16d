using Newtonsoft.Json;
using SESARCore.Manager;
using SESARCore.Models.Contract;
using System;

namespace SESARCore.Config
{
    /// <summary>
    /// Part of an instance's configuration shared by every SESAR instance: its name and its database.
    /// Persisted with the rest of the instance's JSON.
    /// </summary>
    public class BaseSESARConfig : ISESARMongoDB
    {
        private bool _ignoreDatabase;

        /// <summary>Name of the instance (the Name of its entry in instance.json).</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ConfigName { get; set; }

        /// <summary>MongoDB connection string, e.g. mongodb://127.0.0.1:27017/sesar. Empty: files mode.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string MongoDBConnectionString { get; set; }

        /// <summary>Base64 of the AES-256 key that encrypts what the instance stores in the database.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string DBKeyBase64 { get; set; }

        /// <summary>Base64 of the AES key of the WinSearch copy of the instance (ws_instances).</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string WinSearchKeyBase64 { get; set; }

        /// <summary>Base64 of the AES IV of the WinSearch copy of the instance.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string WinSearchIVBase64 { get; set; }

        /// <summary>
        /// True when the instance works in files mode: no connection string, or the database was
        /// switched off at run time (ErrorHelper.SetIgnoreDatabase). Not persisted.
        /// </summary>
        [JsonIgnore]
        public bool IgnoreDatabase
        {
            get { return _ignoreDatabase || string.IsNullOrEmpty(MongoDBConnectionString); }
            set { _ignoreDatabase = value; }
        }

        /// <summary>Set while the database is unavailable. Not persisted.</summary>
        [JsonIgnore]
        public bool FallbackEngaged { get; set; }

        /// <summary>True when the database answers a ping (a short wait when it does not).</summary>
        [JsonIgnore]
        public bool IsDBAvailable
        {
            get
            {
                return !string.IsNullOrEmpty(MongoDBConnectionString) && MongoContext.Ping(MongoDBConnectionString) == null;
            }
        }

        [JsonIgnore]
        public byte[] DBKey
        {
            get { return FromBase64(DBKeyBase64); }
            set { DBKeyBase64 = value == null ? null : Convert.ToBase64String(value); }
        }

        [JsonIgnore]
        public byte[] WinSearchKey
        {
            get { return FromBase64(WinSearchKeyBase64); }
        }

        [JsonIgnore]
        public byte[] WinSearchIV
        {
            get { return FromBase64(WinSearchIVBase64); }
        }

        private static byte[] FromBase64(string value)
        {
            return string.IsNullOrEmpty(value) ? null : Convert.FromBase64String(value);
        }
    }
}
