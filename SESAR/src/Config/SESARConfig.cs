/*
 * Holds the settings of one SESAR instance, with Newtonsoft.Json writing the plain properties and
 * skipping the runtime state marked JsonIgnore. Base64 properties are turned into byte arrays when
 * read: Key and Iv are decoded once and cached, the file key and IV are decoded on every read, and
 * AESKEY and AESIV are both taken from the single underscore-joined PrivateAESKey. The index paths
 * are built from the directory of the executable's configuration file and ConfigName, and
 * IndexStore uses these paths with IndexEntries to build one TrackingIndexFile on first use.
 * Worker threads share the counters, flags and stopwatches held here, and the message-read counter
 * is changed through Interlocked.
 */
using SESARCore.Config;
using SESARCore.Helper;
using SESARCore.Models.Contract;

using SESAR.Helpers;

using System;
using System.IO;
using System.Configuration;

using SecureExchangesSDK.Models.Transport;

using System.Collections.Generic;

using System.Collections.Concurrent;

using System.Threading;
using SESAR.Models;
using SecureExchangesSDK.Helpers;
using SecureExchangesSDK.Models.Enum;
using System.Diagnostics;
using Microsoft.Graph;
using Newtonsoft.Json;

namespace SESAR.Config
{
    /// <summary>
    /// Classe de configuração 
    /// </summary>
    public class SESARConfig : BaseSESARConfig, ISESARMongoDB
    {
        /// <summary>
        /// volatile, so the unlocked read in IndexStore sees a reference that another thread wrote
        /// under the lock.
        /// </summary>
        private volatile TrackingIndexFile _indexStore;
        private readonly object _indexStoreLock = new object();


        /// <summary>
        /// IndexStore reads IndexEntries.Entries only once, when it first builds the store.
        /// </summary>
        [JsonIgnore]
        public IndexEntries IndexEntries = new IndexEntries();
        [JsonIgnore]
        public TrackingIndexFile IndexStore
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the store exists, and
                // the inner test stops two threads that both passed the outer test from each
                // building a store.
                if (_indexStore == null)
                {
                    lock (_indexStoreLock)
                    {
                        if (_indexStore == null)
                        {
                            // The store is built only once, so if ConfigName is empty at that
                            // moment both paths passed here are null, and a later change of
                            // ConfigName does not rebuild it.
                            _indexStore = new TrackingIndexFile(IndexJournalFile, IndexFile, IndexEntries.Entries);
                        }
                    }
                }

                return _indexStore;
            }
        }

        // chave de encriptação
        private byte[] _key;
        private byte[] _iv;
       
        // chave de encriptação ficheiros
        private byte[] _file_key;
        private byte[] _file_iv;

        private Keys _keys { get; set; }

        [JsonIgnore]
        public string IndexFile
        {
            get
            {
                // With the exe configuration at C:\App\SESAR.exe.config and ConfigName "Main",
                // this gives C:\App\Main.sidx; the separator is a fixed backslash.
                if (!string.IsNullOrEmpty(ConfigName))
                    return Path.GetDirectoryName(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath) + "\\" + ConfigName + ".sidx";

                return null;
            }
        }

        [JsonIgnore]
        public string IndexJournalFile
        {
            get
            {
                // adding "2" to the file name
                var filePath = IndexFile;

                // For C:\App\Main.sidx the journal is C:\App\Main.sidx2, and it is null whenever
                // IndexFile is null.
                if (filePath != null)
                    return filePath + "2";
                else
                    return null;
            }
        }

        /// <summary>
        /// indicates how many time the index file has been in error of writting 
        /// This is overall for the SESAR instance
        /// </summary>
        [JsonIgnore]
        public int NbIndexFileWritingError
        {
            get;
            set;
        }

        [JsonIgnore]
        public bool ForceStop = false;

        /// <summary>
        /// Mandatory to send binary.
        /// </summary>
        [JsonIgnore]
        public byte[] Key
        {
            get
            {
                // Decoded on the first read and then cached, so a later change to Base64Key does
                // not reach Key; a null Base64Key makes Convert.FromBase64String throw
                // ArgumentNullException.
                if(_key == null)
                {
                    _key = Convert.FromBase64String(Base64Key);
                }

                return _key;
            }
        }

        /// <summary>
        /// IV used to send binary
        /// </summary>
        [JsonIgnore]
        public byte[] Iv
        {
            get
            {
                // Cached in the same way as Key, so later changes to Base64IV are not seen and a
                // null Base64IV throws on the first read.
                if (_iv == null)
                {
                    _iv = Convert.FromBase64String(Base64IV);
                }

                return _iv;
            }
        }

        /// <summary>
        /// Interval in milliseconds
        /// </summary>
        public int RefreshInterval { get; set; }

        // allow to not ignore this field when serializing/deserializing and allow it to be null

        /// <summary>
        /// Base64 of the encryption key
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Base64Key { get; set; }

        /// <summary>
        /// Base64 of the iv
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Base64IV { get; set; }

        /// <summary>
        /// Chave de encriptação de ficheiros
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string FileCryptedBase64Key { get; set; }

        /// <summary>
        /// Chave de encriptação ficheiros
        /// </summary>
        [JsonIgnore]
        public byte[] FileCryptedKey
        {
            get
            {
                // Unlike Key, this decodes again on every read, so a new FileCryptedBase64Key
                // takes effect at once; when the string is empty the last decoded value is
                // returned, or null if nothing was ever decoded.
                if(!string.IsNullOrEmpty(FileCryptedBase64Key))
                    _file_key = Convert.FromBase64String(FileCryptedBase64Key);

                return _file_key;
            }
        }

        /// <summary>
        /// IV de encriptação de ficheiros
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string FileCryptedBase64Iv { get; set; }
        /// <summary>
        ///  IV de encriptação ficheiros
        /// </summary>
        [JsonIgnore]
        public byte[] FileCryptedIv
        {
            get
            {
                // Re-decoded on every read like FileCryptedKey; an empty string returns the
                // previously decoded IV, or null.
                if (!string.IsNullOrEmpty(FileCryptedBase64Iv))
                    _file_iv = Convert.FromBase64String(FileCryptedBase64Iv);

                return _file_iv;
            }
        }

        /// <summary>
        /// Serial
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Guid Serial { get; set; }
       
        /// <summary>
        /// Api user name
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Guid APIUser { get; set; }
       
        /// <summary>
        /// Api password
        /// </summary> 
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Guid APIKey { get; set; }
       
        /// <summary>
        /// Mode de fonctionnement envoi/réception
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public SEMessengingMode Mode { get; set; }
       
        /// <summary>
        /// Chemin du dossier d'envoi
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string PathSendFolder { get; set; }
       
        /// <summary>
        /// Chemin du dossier de réception
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string PathReceivedFolder { get; set; }
       
        /// <summary>
        /// ATTENTION ZONE TAMPON
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string PathStoreFolder { get; set; }

        /// <summary>
        /// Chave para desencriptar documento de roteirização.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string MessagePassword { get; set; }

        /// <summary>
        /// Configuration of webhook, if no webhook nothing will be returned
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string WebHookConfig { get; set; }

        /// <summary>
        /// Key to ancrypt config of the webhook
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string WebHookKey { get; set; }

        /// <summary>
        /// Iv of the crypted webhook
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string WebHookIv { get; set; }

        /// <summary>
        /// webhook, if null no webhook to call
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string WebHook { get; set; }

        /// <summary>
        /// objetc to send in the webhook
        /// must be object.ToString()
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Subject { get; set; }

        /// <summary>
        /// Mode key exchange
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public MessengingMode KeyExchangesMode { get; set; }

        /// <summary>
        /// Private communication key. 
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string PrivateComKey { get; set; }

        /// <summary>
        /// Get the PKCS private communication key
        /// </summary>
        [JsonIgnore]
        public string PKCSComKey
        {
            get
            {
                // Decoded on every read, without the empty check that XmlPrivateFilesKey makes.
                return SerializationHelper.DeserializeStringFromBase64(PrivateComKey);
            }
        }

        /// <summary>
        /// Sync interval with Azure AD
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int AzureAD_SyncInterval { get; set; }

        /// <summary>
        /// Azure AD secret
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string AzureAD_Secret { get; set; }
        /// <summary>
        /// Azure AD Client ID
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string AzureAD_Client { get; set; }
        /// <summary>
        /// Tenant ID
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string AzureAD_Tenant { get; set; }


        /// <summary>
        /// Locale private & public key for Files encryption & decryption
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string PrivateFilesKey { get; set; }

        /// <summary>
        /// Get the locale's PKCS private keys in XML format
        /// </summary>
        [JsonIgnore]
        public string XmlPrivateFilesKey
        {
            get
            {
                // Returns null rather than decoding when no files key is set.
                if (!string.IsNullOrEmpty(PrivateFilesKey))
                    return SerializationHelper.DeserializeStringFromBase64(PrivateFilesKey);

                return null;
            }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string AzureAD_GroupName { get; set; }

        /// <summary>
        /// Get the contact's PKCS public key in XML format
        /// </summary>
        [JsonIgnore]
        public string XmlPublicMessengingFileKey { get; set; }

        /// <summary>
        /// JsonProperty lets Newtonsoft read and write this despite the private setter; the only
        /// other way to set it is SetAESPrivateKey, and the value is expected as the Base64 key and
        /// the Base64 IV joined by an underscore.
        /// </summary>
        [JsonProperty]
        public string PrivateAESKey { get; private set; }

        [JsonIgnore]
        public byte[] AESKEY
        {
            get
            {
                // The underscore cannot occur in standard Base64, so the split is clear: for
                // "k_v", AESKEY decodes "k" and AESIV decodes "v". An empty value yields an empty
                // array rather than null.
                if (!string.IsNullOrEmpty(PrivateAESKey))
                    return Convert.FromBase64String(PrivateAESKey.Split('_')[0]);
                
                return new byte[] { };
            }
        }

        [JsonIgnore]
        public byte[] AESIV
        {
            get
            {
                // A value with no underscore makes index 1 throw IndexOutOfRangeException here,
                // while AESKEY still decodes the whole string.
                if (!string.IsNullOrEmpty(PrivateAESKey))
                    return Convert.FromBase64String(PrivateAESKey.Split('_')[1]);
                
                return new byte[] { };
            }
        }

        /// <summary>
        /// Stores the string as given; its key_iv format is checked only when AESKEY or AESIV
        /// decodes it.
        /// </summary>
        public void SetAESPrivateKey(string aesKey)
        {
            PrivateAESKey = aesKey;
        }

        public int MaximumConcurentMessageDownload { get; set; }

        /// <summary>
        /// Notification bags used to send logs online
        /// </summary>
        [JsonIgnore]
        public SecureExchangesSDK.Models.Transport.NotificationBags NotificationBags { get; set; }

        [JsonIgnore]
        public bool Loop = true;

        [JsonIgnore]
        public int FatalException { get; set; } = 0;


        [JsonIgnore]
        public string HashKey
        {
            get
            {
                // In PKCS mode the hash is the SHA-512 of the public key derived from the decoded
                // private communication key. In every other mode it is the MD5 of Key followed by
                // Iv, so Base64Key and Base64IV must then be set.
                if (KeyExchangesMode == MessengingMode.PKCS)
                {
                    return CryptoHelper.GetSHA512HashOfString(CryptoHelper.GetPublicKeyFromPrivateKey(PKCSComKey));
                }
                else
                {
                    return CryptoHelper.GetMD5HashOfBytes(CryptoHelper.ConcatByteArray(new byte[][] { Key, Iv }));
                }
            }
        }

        /// <summary>
        /// Flag to know if the thread can process message read and write index file
        /// </summary>
        [JsonIgnore]
        public SESARProcessExecution ThreadToProcess { get; set; }

        [JsonIgnore]
        public SESARProcessExecution ThreadInExecution { get; set; }

        /// <summary>
        /// Kept as an int field so that Interlocked can change it by reference.
        /// </summary>
        private int _messageReadInProgress;
        public void ResetMessageRead()
        {
            // A plain write of zero, unlike the increment and decrement, which go through
            // Interlocked so that concurrent readers do not lose counts.
            _messageReadInProgress = 0;
        }

        public void IncrementMessageRead()
        {
            Interlocked.Increment(ref _messageReadInProgress);
        }

        public void DecrementMessageRead()
        {
            Interlocked.Decrement(ref _messageReadInProgress);
        }

        [JsonIgnore]
        public int MessageReadInProgress
        {
            get
            {
                // A plain read, so the count can change right after it is returned.
                return _messageReadInProgress;
            }
        }

        // used to measure execution time of differents part of sesar
        [JsonIgnore]
        public Stopwatch MainLoop = new Stopwatch();

        /// <summary>
        /// Created empty by the constructor and skipped by the serializer, so each loaded config
        /// starts with no timings.
        /// </summary>
        [JsonIgnore]
        public Dictionary<SESARProcessExecution, Stopwatch> mesureToolsDictionnary { get; set; }

        /// <summary>
        /// Newtonsoft calls this parameterless constructor when it deserializes, so loaded configs
        /// also get the dictionary.
        /// </summary>
        public SESARConfig()
        {
            this.mesureToolsDictionnary = new Dictionary<SESARProcessExecution, Stopwatch>();
        }

        /// <summary>
        /// A list of pairs rather than a dictionary, so the same header name can repeat and the
        /// order is kept.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<KeyValuePair<string, string>> WebHook_Headers { get; set; }

        /// <summary>
        /// A bool is never null, so NullValueHandling.Ignore never skips it and it is always
        /// written.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool DeleteFilesAfterMigration { get; set; }

        /// <summary>
        /// Does not depend on ConfigName, so every instance run by the same executable shares this
        /// folder. With no JsonIgnore, Newtonsoft writes it out, and with no setter it is not read
        /// back.
        /// </summary>
        public string FallbackDirectory
        {
            get
            {
                // With the exe configuration at C:\App\SESAR.exe.config, this gives
                // C:\App\Fallback.
                return Path.GetDirectoryName(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath) + "\\Fallback";
            }
        }
    }
}
