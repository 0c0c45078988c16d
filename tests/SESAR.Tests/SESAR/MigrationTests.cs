/*
 * Tests the migration job, which moves messages from files into the database. Helpers build
 * message folders shaped like the store's (manifest, EmailSent.html, one file) and encrypt them as
 * .secf or .see. IsMigrated checks the result by looking up the manifest and the file by their
 * SHA-512 hashes and downloading the file back. Each test gets its own MongoServer, owned by the
 * test object and stopped in Dispose.
 */
using Newtonsoft.Json;
using SecureExchangesSDK.Helpers;
using SecureExchangesSDK.Models.Enum;
using SecureExchangesSDK.Models.Transport;
using SESAR.Config;
using SESARCore.Manager;
using System;
using System.IO;
using System.Text;
using Xunit;

namespace SESAR.Tests
{
    public class MigrationTests : SesarTest
    {
        /// <summary>
        /// xUnit builds a new test object for each test, so each test gets a fresh server.
        /// </summary>
        private readonly MongoServer _mongo = new MongoServer();

        public override void Dispose()
        {
            _mongo.Dispose();
            base.Dispose();
        }

        private SESARConfig NewDbInstance()
        {
            SESARConfig instance = NewInstance("migrate");
            UseDatabase(instance, _mongo);
            return instance;
        }

        /// <summary>A message folder of the store folder: manifest.json, EmailSent.html and one file; returns the file's content.</summary>
        private static string WriteMessage(string folder, string name)
        {
            Directory.CreateDirectory(folder);
            // The random TrackingID makes each manifest's text, and so its hash, unique.
            File.WriteAllText(Path.Combine(folder, "manifest.json"), JsonConvert.SerializeObject(new { Base64Subject = name, TrackingRecipientList = new[] { new { TrackingID = Guid.NewGuid() } } }));
            File.WriteAllText(Path.Combine(folder, "EmailSent.html"), "<p>" + name + "</p>");
            File.WriteAllText(Path.Combine(folder, name + ".txt"), "content of " + name);
            return "content of " + name;
        }

        /// <summary>
        /// Only top-level files are encrypted. manifest.json stays plain so it can still be read
        /// and hashed. The plain file is deleted only when encryption reports success, so a failure
        /// leaves it in place.
        /// </summary>
        private static void EncryptSecf(string folder, byte[] key, byte[] iv)
        {
            foreach (string file in Directory.GetFiles(folder))
            {
                if (Path.GetFileName(file) != "manifest.json" && CryptoHelper.EncryptSecfFile(file, key, iv))
                {
                    File.Delete(file);
                }
            }
        }

        /// <summary>
        /// Same rule as EncryptSecf, producing .see files for the public key; .Result blocks on the
        /// task.
        /// </summary>
        private static void EncryptSee(string folder, string publicKey)
        {
            foreach (string file in Directory.GetFiles(folder))
            {
                if (Path.GetFileName(file) != "manifest.json" && new SEEHelper().CreateSeeFile(file, publicKey, true).Result)
                {
                    File.Delete(file);
                }
            }
        }

        /// <summary>
        /// A folder counts as migrated when the database has a manifest for the SHA-512 of the
        /// folder's manifest.json text, and the file with the SHA-512 of content downloads with
        /// DBKey into a new GUID path with that exact content. A null result means no error.
        /// manifest.json must therefore still be on disk and unchanged.
        /// </summary>
        private static bool IsMigrated(SESARConfig instance, string folder, string content)
        {
            string manifestHash = CryptoHelper.GetSHA512HashOfString(File.ReadAllText(Path.Combine(folder, "manifest.json")));
            if (new StoreManifestManager(instance).GetStoreManifestByHash(manifestHash, out _) == null)
            {
                return false;
            }
            string fileHash = CryptoHelper.GetSHA512HashOfString(content);
            string downloaded = Path.Combine(instance.PathReceivedFolder, Guid.NewGuid().ToString());
            return new SESARFileManager(instance).DownloadFile(fileHash, downloaded, instance.DBKey).Result == null
                && File.ReadAllText(downloaded) == content;
        }

        // The migration job: the messages of the store folder (plain with a file in a subfolder, .secf
        // with the instance key or with the folder's key.sek, .see in a folder whose name holds ".see") and the folder named in
        // FallbackDirectory go into the database, and the migration status is complete.
        [Fact]
        public void StoreFolderAndFallbackFoldersGoIntoTheDatabase()
        {
            SESARConfig instance = NewDbInstance();
            Keys instanceKeys = CryptoHelper.GenerateAESKeys();
            // The AES key is given as Base64Key_Base64IV.
            instance.SetAESPrivateKey(instanceKeys.Base64Key + "_" + instanceKeys.Base64IV);
            string filesKey = CryptoHelper.CreateNewPrivateKey(1024);
            // The RSA private key is stored base64-serialized; its public key wraps key.sek and
            // encrypts the .see files.
            instance.PrivateFilesKey = SerializationHelper.SerializeStringToBase64(filesKey);
            string store = instance.PathStoreFolder;

            string plain = WriteMessage(Path.Combine(store, "plain"), "plain");
            // sub.txt has no manifest of its own and is checked against the parent folder's
            // manifest.
            Directory.CreateDirectory(Path.Combine(store, "plain", "sub"));
            File.WriteAllText(Path.Combine(store, "plain", "sub", "sub.txt"), "content of sub");
            string aes = WriteMessage(Path.Combine(store, "aes"), "aes");
            EncryptSecf(Path.Combine(store, "aes"), instanceKeys.Key, instanceKeys.IV);
            string sek = WriteMessage(Path.Combine(store, "sek"), "sek");
            Keys folderKeys = CryptoHelper.GenerateAESKeys();
            EncryptSecf(Path.Combine(store, "sek"), folderKeys.Key, folderKeys.IV);
            // The folder's AES keys, as JSON, are wrapped with the files public key, so only
            // PrivateFilesKey can open them.
            byte[] wrapped = CryptoHelper.EncryptRSAContent(CryptoHelper.GetPublicKeyFromPrivateKey(filesKey), Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(folderKeys)), true);
            File.WriteAllText(Path.Combine(store, "sek", "key.sek"), Convert.ToBase64String(wrapped));
            // The folder name contains .see without ending in it.
            string see = WriteMessage(Path.Combine(store, "j.seely"), "see");
            EncryptSee(Path.Combine(store, "j.seely"), CryptoHelper.GetPublicKeyFromPrivateKey(filesKey));
            // The fallback message lies outside the store. Only the marker file, whose content is
            // its path, leads the job to it.
            string fallbackFolder = Path.Combine(WorkPath, "fallback-message");
            string fallback = WriteMessage(fallbackFolder, "fallback");
            Directory.CreateDirectory(instance.FallbackDirectory);
            string marker = Path.Combine(instance.FallbackDirectory, Guid.NewGuid().ToString());
            File.WriteAllText(marker, fallbackFolder);

            RunOnce(instance, SESARProcessExecution.MIGRATE);

            Assert.True(IsMigrated(instance, Path.Combine(store, "plain"), plain));
            Assert.True(IsMigrated(instance, Path.Combine(store, "plain"), "content of sub"));
            Assert.True(IsMigrated(instance, Path.Combine(store, "aes"), aes));
            Assert.True(IsMigrated(instance, Path.Combine(store, "sek"), sek));
            Assert.True(IsMigrated(instance, Path.Combine(store, "j.seely"), see));
            Assert.True(IsMigrated(instance, fallbackFolder, fallback));
            // The marker is deleted once its folder is migrated.
            Assert.False(File.Exists(marker));
            Assert.True(new MigrationStatusManager(instance).GetMigrationStatus(out _).MigrationComplete);
        }

        // A folder that fails keeps the whole tree "not migrated" even when a later folder succeeds;
        // a folder already in the database is skipped (its files are not read again).
        [Fact]
        public void FailureIsKeptAndMigratedFolderIsSkipped()
        {
            SESARConfig instance = NewDbInstance();
            string root = Path.Combine(WorkPath, "tree");
            Directory.CreateDirectory(Path.Combine(root, "m1"));
            Directory.CreateDirectory(Path.Combine(root, "m2"));
            // The folder SESAR meets first fails (a file without manifest), the next one succeeds.
            string[] listed = Directory.GetDirectories(root);
            File.WriteAllText(Path.Combine(listed[0], "stray.txt"), "no manifest");
            string content = WriteMessage(listed[1], "good");

            // Returns false for the tree, although listed[1] is in the database, as the next check
            // shows.
            Assert.False((bool)Call("ExecuteMigrationOfDirectory", instance, root));
            Assert.True(IsMigrated(instance, listed[1], content));

            // A .secf that is not a secf file is added to the migrated folder. A true result shows
            // the folder was skipped, because reading that file would fail.
            File.WriteAllText(Path.Combine(listed[1], "good.txt.secf"), "not a secf file");
            Assert.True((bool)Call("ExecuteMigrationOfDirectory", instance, listed[1]));
        }
    }
}
