/*
 * Tests the sync job's send and receive paths end to end against the test exchange server's store
 * (messages, messengings, accounts). Each test fills the send folder, runs one cycle, and checks
 * what reached the server, the store folder, the index or the database. The checks cover
 * encryption of sent and stored files, reserved file names, HTML sanitizing, retry through the
 * cache, and the switch to files when the database stops mid-receive. Key and Iv are random per
 * run and shared by the class; KillOnLine stops a MongoServer when a chosen console line appears.
 */
using Newtonsoft.Json;
using SecureExchangesSDK.Helpers;
using SecureExchangesSDK.Models.Enum;
using SecureExchangesSDK.Models.Messenging;
using SecureExchangesSDK.Models.Transport;
using SESAR.Config;
using SESAR.Models;
using SESAR.Helpers;
using SESARCore.Manager;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SESAR.Tests
{
    public class SendReceiveTests : SesarTest
    {
        /// <summary>
        /// 32 random bytes (the AES-256 key size) and 16 for the IV, in base64. They serve as the
        /// file-encryption key and, joined by _, as the AES private key.
        /// </summary>
        private static readonly string Key = Convert.ToBase64String(CryptoHelper.GenerateSecureRandomByteArray(32));
        private static readonly string Iv = Convert.ToBase64String(CryptoHelper.GenerateSecureRandomByteArray(16));

        /// <summary>Writes a.txt and sub/b.txt in the send folder.</summary>
        internal static void WriteSendFiles(SESARConfig instance)
        {
            // One top-level file and one in sub, so tests can see whether relative paths are kept
            // or flattened.
            File.WriteAllText(Path.Combine(instance.PathSendFolder, "a.txt"), "content of a");
            Directory.CreateDirectory(Path.Combine(instance.PathSendFolder, "sub"));
            File.WriteAllText(Path.Combine(instance.PathSendFolder, "sub", "b.txt"), "content of b");
        }

        // Send job: the files (encrypted to .secf with FileCryptedBase64Key/Iv) go out as one message,
        // a messenging for the same serial carries its URL, password and layout; the send folder is emptied.
        [Fact]
        public void SendEncryptsTheFilesIntoOneMessageWithAMessenging()
        {
            SESARConfig instance = NewInstance("send", SEMessengingMode.Send);
            instance.FileCryptedBase64Key = Key;
            instance.FileCryptedBase64Iv = Iv;
            WriteSendFiles(instance);

            RunOnce(instance, SESARProcessExecution.SYNC);

            // Single: the send must produce exactly one message on the server.
            string message = Directory.GetDirectories(Path.Combine(StorePath, "messages")).Single();
            // Sorted so the check does not depend on upload order.
            string[] sent = Directory.GetFiles(Path.Combine(message, "files"))
                .Select(f => CryptoHelper.DecryptStringFromBytes(File.ReadAllBytes(f), instance.FileCryptedKey, instance.FileCryptedIv)).OrderBy(s => s).ToArray();
            Assert.Equal(new[] { "content of a", "content of b" }, sent);
            // GetFileSystemEntries also lists folders, so sub must be gone too.
            Assert.Empty(Directory.GetFileSystemEntries(instance.PathSendFolder));

            SEMessenging messenging = JsonConvert.DeserializeObject<SEMessenging>(File.ReadAllText(Directory.GetFiles(Path.Combine(StorePath, "messengings", instance.Serial.ToString())).Single()));
            Assert.Equal(instance.Serial, messenging.From);
            CallBackCryptedObject crypted = JsonConvert.DeserializeObject<CallBackCryptedObject>(messenging.Message);
            // The callback is encrypted with the instance's Key and Iv; decrypting it gives the
            // URL, the password and the message's manifest.
            CallBackObject callback = JsonConvert.DeserializeObject<CallBackObject>(crypted.CallBackObject.DecryptStringFromBase64(instance.Key, instance.Iv));
            Assert.Contains(Path.GetFileName(message), callback.SecureExchangesURL);
            Assert.Equal(instance.MessagePassword, callback.Password);
            SesarManifest manifest = JsonConvert.DeserializeObject<SesarManifest>(callback.CallBackParameters);
            // Names carry .secf and no sub path: b.txt is listed by its name only.
            Assert.Equal(new[] { "a.txt.secf", "b.txt.secf" }, manifest.FilesLocation.Select(f => f.FileName).OrderBy(n => n));
        }

        // When the server cannot keep the messenging of a sent message (here its messengings folder is a
        // file), the files stay in the send folder.
        [Fact]
        public void FilesStayWhenTheMessengingCannotBeCreated()
        {
            SESARConfig instance = NewInstance("nomessenging", SEMessengingMode.Send);
            WriteSendFiles(instance);
            // A file stands where the messengings folder should be, so the server cannot store the
            // messenging.
            File.WriteAllText(Path.Combine(StorePath, "messengings"), "");

            RunOnce(instance, SESARProcessExecution.SYNC);

            // The nested file is checked with its content, so the subfolder must be kept too.
            Assert.Equal("content of b", File.ReadAllText(Path.Combine(instance.PathSendFolder, "sub", "b.txt")));
        }

        // Receive job, files mode: one SendAndReceived instance gets its own message back, the files at the
        // sender's relative paths with manifest.json and EmailSent.html, its tracking ID indexed.
        [Fact]
        public void SentFilesComeBackInTheStoreFolder()
        {
            SESARConfig instance = NewInstance("files");
            WriteSendFiles(instance);

            RunOnce(instance, SESARProcessExecution.SYNC);

            // Single: exactly one received message folder.
            string folder = Directory.GetDirectories(instance.PathStoreFolder).Single();
            Assert.Equal("content of a", File.ReadAllText(Path.Combine(folder, "a.txt")));
            Assert.Equal("content of b", File.ReadAllText(Path.Combine(folder, "sub", "b.txt")));
            Assert.True(File.Exists(Path.Combine(folder, "EmailSent.html")));
            StoreManifest manifest = JsonConvert.DeserializeObject<StoreManifest>(File.ReadAllText(Path.Combine(folder, "manifest.json")));
            Guid trackingID = manifest.TrackingRecipientList.Single().TrackingID;
            // The index maps the recipient's tracking ID to the message folder.
            Assert.Equal(folder, instance.IndexEntries.Entries[trackingID]);
            // No cache file remains for the instance once the receive has stored the message.
            Assert.False(File.Exists(Path.Combine(instance.PathReceivedFolder, "cache_" + instance.ConfigName)));
        }

        // The decoded body of a received message (an outside sender's) is written into EmailSent.html
        // without event handlers or active tags.
        [Fact]
        public void ReceivedMessageBodyIsWrittenWithoutActiveContent()
        {
            // The body is HTML-encoded, as a received message's is, and CreateHTMLFileContent
            // decodes it.
            string body = System.Net.WebUtility.HtmlEncode("<p onclick=\"steal()\">Hello</p><img src=\"a.png\" onerror=\"steal()\"><object data=\"a.swf\"></object>");
            string html = EmailHelper.CreateHTMLFileContent(new GetMessageResponse { Message = body }, new SesarManifest(), NewInstance("html"), Program.EndPointURI);
            // Only the part before the marker is checked, because the encoded original after it
            // may still hold the text steal. Without the marker IndexOf gives -1 and Substring
            // throws, so the marker must be present too.
            string shown = html.Substring(0, html.IndexOf("<hr/>ORIGINAL HTML ENCODED MESSAGE BELOW"));
            Assert.Contains("<p>Hello</p>", shown);
            Assert.DoesNotContain("steal", shown);
            Assert.DoesNotContain("<object", shown);
        }

        // Sent files named as SESAR's own manifest.json and EmailSent.html are stored, with their content,
        // under the "<guid>_" names of their manifest entries.
        [Fact]
        public void SentFilesWithTheServiceFileNamesAreKept()
        {
            SESARConfig instance = NewInstance("reserved");
            File.WriteAllText(Path.Combine(instance.PathSendFolder, "manifest.json"), "sent manifest");
            File.WriteAllText(Path.Combine(instance.PathSendFolder, "EmailSent.html"), "sent page");

            RunOnce(instance, SESARProcessExecution.SYNC);

            string folder = Directory.GetDirectories(instance.PathStoreFolder).Single();
            StoreManifest manifest = JsonConvert.DeserializeObject<StoreManifest>(File.ReadAllText(Path.Combine(folder, "manifest.json")));
            // Single with EndsWith: each stored name is prefixed, and exactly one entry must match
            // each.
            FileLocation sentManifest = manifest.FilesLocation.Single(f => f.FileName.EndsWith("_manifest.json"));
            FileLocation sentPage = manifest.FilesLocation.Single(f => f.FileName.EndsWith("_EmailSent.html"));
            Assert.Equal("sent manifest", File.ReadAllText(Path.Combine(folder, sentManifest.FileName)));
            Assert.Equal("sent page", File.ReadAllText(Path.Combine(folder, sentPage.FileName)));
            // FullPath points at the renamed file.
            Assert.Equal(Path.Combine(folder, sentPage.FileName), sentPage.FullPath);
        }

        // Receive job, DB mode: the message lands in the database (manifest and files), not in the store folder.
        [Fact]
        public void SentFilesComeBackInTheDatabase()
        {
            using (MongoServer mongo = new MongoServer())
            {
                SESARConfig instance = NewInstance("db");
                UseDatabase(instance, mongo);
                WriteSendFiles(instance);

                RunOnce(instance, SESARProcessExecution.SYNC);

                // DB mode leaves no message folder on disk.
                Assert.Empty(Directory.GetDirectories(instance.PathStoreFolder));
                Exception error;
                StoreManifest manifest = new StoreManifestManager(instance).GetStoreManifestByTrackingID(SentTrackingID(), out error).StoreManifest;
                FileLocation b = manifest.FilesLocation.Single(f => f.FileName == "b.txt");
                // Trimmed of both slash kinds, so either separator form passes.
                Assert.Equal("sub", b.AbsolutePath.Trim('\\', '/'));
                string copy = Path.Combine(WorkPath, "b.txt");
                // A null result means the download reported no error.
                Assert.Null(new SESARFileManager(instance).DownloadFile(b.FileHash, copy, instance.DBKey).Result);
                Assert.Equal("content of b", File.ReadAllText(copy));
            }
        }

        // The received files (and EmailSent.html) are encrypted in the store folder with the instance's AES key,
        // or else with the business public key that the exchange server holds for the serial.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ReceivedFilesAreEncryptedLocally(bool withAESKey)
        {
            SESARConfig instance = NewInstance("local");
            string privateKey = CryptoHelper.CreateNewPrivateKey(1024);
            // With an AES key, stored files become .secf under AESKEY/AESIV. Without one, the
            // account file gives the server a public key for the serial, and files become .see,
            // readable with privateKey.
            if (withAESKey)
            {
                instance.SetAESPrivateKey(Key + "_" + Iv);
            }
            else
            {
                Directory.CreateDirectory(Path.Combine(StorePath, "accounts"));
                File.WriteAllText(Path.Combine(StorePath, "accounts", instance.Serial + ".json"), JsonConvert.SerializeObject(new { XmlPublicMessengingFileKey = CryptoHelper.GetPublicKeyFromPrivateKey(privateKey) }));
            }
            WriteSendFiles(instance);

            RunOnce(instance, SESARProcessExecution.SYNC);

            string folder = Directory.GetDirectories(instance.PathStoreFolder).Single();
            string plain = Path.Combine(WorkPath, "plain");
            Directory.CreateDirectory(plain);
            foreach (string name in new[] { "EmailSent.html", Path.Combine("sub", "b.txt") })
            {
                // The plain file is gone and its encrypted copy decrypts into plain; b.txt lands
                // there without its sub folder.
                Assert.False(File.Exists(Path.Combine(folder, name)));
                Assert.True(withAESKey
                    ? CryptoHelper.DecryptSecfFile(Path.Combine(folder, name + ".secf"), plain, instance.AESKEY, instance.AESIV)
                    : new SEEHelper().UnEncryptSeeFile(Path.Combine(folder, name + ".see"), plain, privateKey).Result);
            }
            Assert.Equal("content of b", File.ReadAllText(Path.Combine(plain, "b.txt")));
            // manifest.json stays unencrypted.
            Assert.True(File.Exists(Path.Combine(folder, "manifest.json")));
        }

        // A message that cannot be stored is cached again (an encrypted cache file, or the database) and is
        // stored at a later cycle, though the exchange server hands its messenging out only once.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FailedMessageIsCachedAndRetried(bool database)
        {
            using (MongoServer mongo = database ? new MongoServer() : null)
            {
                SESARConfig instance = NewInstance("retry", SEMessengingMode.Send);
                UseDatabase(instance, mongo);
                WriteSendFiles(instance);
                // The first cycle in Send mode only sends. The server's files folder is then moved
                // away, so receiving that message fails.
                RunOnce(instance, SESARProcessExecution.SYNC);
                string files = Path.Combine(Directory.GetDirectories(Path.Combine(StorePath, "messages")).Single(), "files");
                Directory.Move(files, files + ".away");

                // Receive mode now fetches the messenging, which the server hands out only once,
                // so the message has to be cached.
                instance.Mode = SEMessengingMode.Receive;
                RunOnce(instance, SESARProcessExecution.SYNC);
                string cacheFile = Path.Combine(instance.PathReceivedFolder, "cache_" + instance.ConfigName);
                Exception error;
                if (database)
                {
                    // One cache entry in the database; in files mode the cache file exists and
                    // does not hold the HashKey in clear.
                    Assert.Single(new CacheManager(instance).GetCache(instance.PKCSComKey, out error));
                }
                else
                {
                    Assert.DoesNotContain(instance.HashKey, File.ReadAllText(cacheFile));
                }

                // With the files back, the next cycle must store the message from the cache,
                // leaving the cache empty or its file deleted.
                Directory.Move(files + ".away", files);
                RunOnce(instance, SESARProcessExecution.SYNC);
                if (database)
                {
                    Assert.Empty(new CacheManager(instance).GetCache(instance.PKCSComKey, out error));
                    Assert.NotNull(new StoreManifestManager(instance).GetStoreManifestByTrackingID(SentTrackingID(), out error));
                }
                else
                {
                    Assert.False(File.Exists(cacheFile));
                    Assert.True(File.Exists(Path.Combine(Directory.GetDirectories(instance.PathStoreFolder).Single(), "sub", "b.txt")));
                }
            }
        }

        // DB mode: when the database fails during a receive, the message is kept in the store folder and a
        // marker in FallbackDirectory names that folder, for the migration job.
        [Fact]
        public void MessageIsKeptInFilesWhenTheDatabaseFailsDuringTheReceive()
        {
            // Not in a using block, because KillOnLine disposes the server, either during the run
            // or in finally.
            MongoServer mongo = new MongoServer();
            SESARConfig instance = NewInstance("fallback");
            UseDatabase(instance, mongo);
            WriteSendFiles(instance);
            TextWriter console = Console.Out;
            // The database stops when the download of the message begins (a verbose log line).
            KillOnLine killer = new KillOnLine("Start download files", mongo);
            Console.SetOut(killer);
            // Verbose sends log lines to the console writer, where KillOnLine looks for the
            // download line.
            LogHelper.SetVerbose(true);
            try
            {
                RunOnce(instance, SESARProcessExecution.SYNC);
            }
            finally
            {
                LogHelper.SetVerbose(false);
                Console.SetOut(console);
                // Kill runs again in case the line never came; the exchange inside it makes a
                // second call do nothing.
                killer.Kill();
            }

            string folder = Directory.GetDirectories(instance.PathStoreFolder).Single();
            Assert.Equal("content of b", File.ReadAllText(Path.Combine(folder, "sub", "b.txt")));
            // Single marker whose content is the folder path; it is deleted so it does not stay in
            // FallbackDirectory.
            string marker = Directory.GetFiles(instance.FallbackDirectory).Single(f => File.ReadAllText(f) == folder);
            File.Delete(marker);
        }

        /// <summary>
        /// Requires exactly one message on the server. The first recipient's RecipientID is the
        /// tracking ID the store manifest is looked up by.
        /// </summary>
        private static Guid SentTrackingID()
        {
            string message = File.ReadAllText(Path.Combine(Directory.GetDirectories(Path.Combine(StorePath, "messages")).Single(), "message.json"));
            return (Guid)Newtonsoft.Json.Linq.JObject.Parse(message)["Recipients"][0]["RecipientID"];
        }

        private sealed class KillOnLine : StringWriter
        {
            private readonly string _line;
            private MongoServer _mongo;

            internal KillOnLine(string line, MongoServer mongo)
            {
                _line = line;
                _mongo = mongo;
            }

            /// <summary>
            /// Lines are not kept; the first one starting with _line stops the server.
            /// </summary>
            public override void WriteLine(string value)
            {
                if (value != null && value.StartsWith(_line))
                {
                    Kill();
                }
            }

            /// <summary>
            /// Interlocked.Exchange takes the server out only once, so Dispose runs at most once
            /// even when the service thread and the test call Kill together.
            /// </summary>
            internal void Kill()
            {
                System.Threading.Interlocked.Exchange(ref _mongo, null)?.Dispose();
            }
        }
    }
}
