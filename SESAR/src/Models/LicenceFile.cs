/*
 * Holds six encrypted Base64 secrets and decrypts each one on demand with a supplied Keys object:
 * a communication key, a private-files key, a licence and three Azure AD values. Every getter
 * returns null when its encrypted field is null or empty; otherwise it decrypts with the key and
 * IV carried by Keys. The licence uses the Base64Key and Base64IV forms and is then parsed from
 * JSON. The two keys also pass through DeserializeStringFromBase64 after decryption. The Azure AD
 * values are returned as soon as they are decrypted.
 */
using System;


using Newtonsoft.Json;
using SecureExchangesSDK.Helpers;
using SecureExchangesSDK.Models.Transport;

namespace SESAR.Models
{
    public class LicenceFile
    {
        public string CryptedComKey { get; set; }
        public string CryptedPrivateFilesKey { get; set; }
        public string CryptedLicence { get; set; }

        public string CryptedAzureAD_Secret { get; set; }
        public string CryptedAzureAD_Client { get; set; }
        public string CryptedAzureAD_Tenant { get; set; }

        public Licence GetLicence(Keys cryptedKeys)
        {
            if (string.IsNullOrEmpty(this.CryptedLicence))
            {
                return null;
            }

            // Both the ciphertext and the key material are decoded from Base64 first, because this
            // path uses the byte-array decrypt helper rather than the string helper used by the
            // other getters.
            var licenceJson =
                System.Convert.FromBase64String(this.CryptedLicence)
                    .DecryptStringFromBytes(
                        System.Convert.FromBase64String(cryptedKeys.Base64Key),
                        System.Convert.FromBase64String(cryptedKeys.Base64IV));

            // The decrypted text must be JSON for a Licence.
            return JsonConvert.DeserializeObject<Licence>(licenceJson);
        }

        public string GetPKCSComKey(Keys cryptedKeys)
        {
            if (string.IsNullOrEmpty(this.CryptedComKey))
            {
                return null;
            }

            // Decryption yields a further encoded string, which DeserializeStringFromBase64 turns
            // into the returned key.
            return this.CryptedComKey.DecryptStringFromBase64(cryptedKeys.Key, cryptedKeys.IV).DeserializeStringFromBase64();
        }

        public string GetPrivateFilesKey(Keys cryptedKeys)
        {
            if (string.IsNullOrEmpty(this.CryptedPrivateFilesKey))
            {
                return null;
            }

            return this.CryptedPrivateFilesKey.DecryptStringFromBase64(cryptedKeys.Key, cryptedKeys.IV).DeserializeStringFromBase64();
        }

        public string getAzureAD_Secret(Keys cryptedKeys)
        {
            if (string.IsNullOrEmpty(this.CryptedAzureAD_Secret)) return null;
            // Unlike the two key getters, the decrypted text is returned without the extra
            // DeserializeStringFromBase64 step.
            return this.CryptedAzureAD_Secret.DecryptStringFromBase64(cryptedKeys.Key, cryptedKeys.IV);
        }

        public string GetAzureAD_Client(Keys cryptedKeys)
        {
            if (string.IsNullOrEmpty(this.CryptedAzureAD_Client)) return null;
            return this.CryptedAzureAD_Client.DecryptStringFromBase64(cryptedKeys.Key, cryptedKeys.IV);
        }

        public string GetAzureAD_Tenant(Keys cryptedKeys)
        {
            if (string.IsNullOrEmpty(this.CryptedAzureAD_Tenant)) return null;
            return this.CryptedAzureAD_Tenant.DecryptStringFromBase64(cryptedKeys.Key, cryptedKeys.IV);
        }
    }
}
