// Stand-in for the SecureExchanges SDK's Keys (an AES key and IV carried as JSON, e.g. in key.sek).
using Newtonsoft.Json;
using System;

namespace SecureExchangesSDK.Models.Transport
{
    /// <summary>
    /// An AES key and IV. Only the Base64 strings are serialized; Key and IV are their bytes
    /// (null while the string is null).
    /// </summary>
    public class Keys
    {
        public string Base64Key { get; set; }
        public string Base64IV { get; set; }

        [JsonIgnore]
        public byte[] Key
        {
            get { return Base64Key == null ? null : Convert.FromBase64String(Base64Key); }
        }

        [JsonIgnore]
        public byte[] IV
        {
            get { return Base64IV == null ? null : Convert.FromBase64String(Base64IV); }
        }
    }
}
