// Stand-in for the SecureExchanges SDK's SerializationHelper: Base64 of UTF-8 text and JSON (Newtonsoft).
using Newtonsoft.Json;
using System;
using System.Text;

namespace SecureExchangesSDK.Helpers
{
    public static class SerializationHelper
    {
        public static string SerializeStringToBase64(this string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        public static string DeserializeStringFromBase64(this string base64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }

        /// <summary>
        /// Same as DeserializeStringFromBase64 (the UTF-8 text of Base64).
        /// </summary>
        public static string DeserializeTextFromBase64(string base64)
        {
            return DeserializeStringFromBase64(base64);
        }

        public static T DeserializeFromJson<T>(this string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
