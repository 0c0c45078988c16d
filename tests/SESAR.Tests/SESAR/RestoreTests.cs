using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SecureExchangesSDK.Helpers;
using SecureExchangesSDK.Models.Enum;
using SecureExchangesSDK.Models.Messenging;
using SecureExchangesSDK.Models.Transport;
using SESAR.Config;
using SESARCore.Models.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace SESAR.Tests
{
    /// <summary>A message stored by one send and receive cycle, and what the exchange server holds.</summary>
    internal static class Stored
    {
        /// <summary>Sends the send folder's files and receives them (one SYNC cycle); returns the stored manifest.</summary>
        internal static StoreManifest SendAndReceive(SESARConfig instance, params string[] files)
        {
            foreach (string file in files)
            {
                File.WriteAllText(Path.Combine(instance.PathSendFolder, file), "content of " + file);
            }
            SesarTest.RunOnce(instance, SESARProcessExecution.SYNC);
            return JsonConvert.DeserializeObject<StoreManifest>(File.ReadAllText(ManifestPath(instance)));
        }

        internal static string ManifestPath(SESARConfig instance)
        {
            return Directory.GetFiles(instance.PathStoreFolder, "manifest.json", SearchOption.AllDirectories).Single();
        }

        internal static string Hash(StoreManifest manifest, string file)
        {
            return manifest.FilesLocation.Single(f => f.FileName == file).FileHash;
        }

        internal static void Place(string folder, Guid serial, Guid id, object request)
        {
            string path = Path.Combine(SesarTest.StorePath, folder, serial.ToString(), id + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(request));
        }

        internal static JObject Report(string folder, Guid serial, Guid id)
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(SesarTest.StorePath, folder, serial.ToString(), id + ".json")));
        }

        /// <summary>The messages the server holds with this subject, and their files by name.</summary>
        internal static List<JObject> Sent(string subject)
        {
            return Directory.GetFiles(Path.Combine(SesarTest.StorePath, "messages"), "message.json", SearchOption.AllDirectories)
                .Select(f => JObject.Parse(File.ReadAllText(f))).Where(m => (string)m["Subject"] == subject).ToList();
        }

        internal static string FilePath(JObject message, string name)
        {
            string unique = (string)message["Files"].Single(f => (string)f["RealFileName"] == name)["UniqueName"];
            return Path.Combine(SesarTest.StorePath, "messages", (string)message["MessageID"], "files", unique);
        }
    }

    public class RestoreTests : SesarTest
    {
        private static object Request(Guid id, Guid trackingID, params string[] hashes)
        {
            return new { Recipient = new { Email = "asker@example.com", Phone = "" }, TrackingID = trackingID, DelRefID = Guid.Empty, FilesHash = hashes, MessageSubject = "Stored", RestoreRequestID = id };
        }

        /// <summary>Places a restore request (one known message, one unknown tracking ID), runs the restore loop, returns the statuses and the zip's entries.</summary>
        private (string found, string notFound, string[] entries) Restore(SESARConfig instance, Guid trackingID, params string[] hashes)
        {
            WaitUntil(() => !(bool)Call("IsIndexIncomplete", instance), 30);
            Guid id = Guid.NewGuid();
            Guid unknown = Guid.NewGuid();
            Stored.Place("restore-requests", instance.Serial, id, new[] { Request(id, trackingID, hashes), Request(id, unknown) });
            RunOnce(instance, SESARProcessExecution.RESTORE);

            JToken statuses = Stored.Report("restore-reports", instance.Serial, id)["RestoreRequestTrackingIDStatusList"];
            string Status(Guid t) => (string)statuses.Single(s => (Guid)s["TrackingID"] == t)["Status"];
            JObject message = Stored.Sent("Restore request").SingleOrDefault();
            string[] entries = new string[0];
            if (message != null)
            {
                Assert.Equal("asker@example.com", (string)message["Recipients"].Single()["Email"]);
                string unzipped = Path.Combine(WorkPath, "unzipped");
                ZipFile.ExtractToDirectory(Stored.FilePath(message, "Stored.zip"), unzipped);
                entries = Directory.GetFiles(unzipped).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
            }
            return (Status(trackingID), Status(unknown), entries);
        }

        // Job 4, files mode: a message stored encrypted (.secf, the instance's AES key) is restored
        // with the requested file only, reported as a success; an unknown tracking ID as not found.
        [Fact]
        public void StoredMessageIsRestoredWithTheRequestedFiles()
        {
            SESARConfig instance = NewInstance("restore");
            instance.SetAESPrivateKey(instance.Base64Key + "_" + instance.Base64IV);
            StoreManifest manifest = Stored.SendAndReceive(instance, "a.txt", "b.txt");
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(Stored.ManifestPath(instance)), "a.txt.secf")));

            var result = Restore(instance, manifest.TrackingRecipientList.Single().TrackingID, Stored.Hash(manifest, "a.txt"));

            Assert.Equal("Success", result.found);
            Assert.Equal("FailedMessageNotFound", result.notFound);
            Assert.Equal(new[] { "EmailSent.html", "a.txt", "manifest.json" }, result.entries);
        }

        // A message stored as .see files (the account's business public key) is decrypted with the
        // instance's files private key.
        [Fact]
        public void SeeFilesAreDecryptedWithTheFilesKey()
        {
            SESARConfig instance = NewInstance("see");
            string filesKey = CryptoHelper.CreateNewPrivateKey(1024);
            instance.PrivateFilesKey = SerializationHelper.SerializeStringToBase64(filesKey);
            Directory.CreateDirectory(Path.Combine(StorePath, "accounts"));
            File.WriteAllText(Path.Combine(StorePath, "accounts", instance.Serial + ".json"), JsonConvert.SerializeObject(new { XmlPublicMessengingFileKey = CryptoHelper.GetPublicKeyFromPrivateKey(filesKey) }));
            StoreManifest manifest = Stored.SendAndReceive(instance, "a.txt", "b.txt");
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(Stored.ManifestPath(instance)), "b.txt.see")));

            var result = Restore(instance, manifest.TrackingRecipientList.Single().TrackingID, Stored.Hash(manifest, "b.txt"));

            Assert.Equal("Success", result.found);
            Assert.Equal(new[] { "EmailSent.html", "b.txt", "manifest.json" }, result.entries);
        }

        // Job 4, DB mode: a message stored in the database by a receive is restored from it.
        [Fact]
        public void MessageStoredInTheDatabaseIsRestored()
        {
            using (MongoServer mongo = new MongoServer())
            {
                SESARConfig instance = NewInstance("restoredb");
                StoreManifestDBObj stored = SendToDatabase(instance, mongo, "a.txt", "alpha");
                Assert.Empty(Directory.GetFiles(instance.PathStoreFolder, "*", SearchOption.AllDirectories));

                var result = Restore(instance, stored.TrackingIDs.Single());

                Assert.Equal("CompletedMessageRetrieved", result.found);
                Assert.Equal("FailedMessageNotFound", result.notFound);
                Assert.Equal(new[] { "EmailSent.html", "a.txt", "manifest.json" }, result.entries);
            }
        }

        // A restore above the size limit (2.5 GB, here the running total starts at it): a first zip
        // is not preceded by an empty send, the zip that starts the next batch counts in its total and
        // its message is not reported as sent with the batch before.
        [Fact]
        public void ZipsAboveTheSizeLimitAreSentInBatches()
        {
            SESARConfig instance = NewInstance("batches");
            File.WriteAllText(Path.Combine(instance.PathSendFolder, "a.txt"), "alpha");
            var statuses = new List<RestoreRequestTrackingIDStatus>();
            object[] args = { instance, null, instance.PathSendFolder, "Stored", new RecipientInfo { Email = "asker@example.com" }, statuses, 2684354560L, new List<string>() };
            foreach (string batch in new[] { "1", "2" })
            {
                statuses.Add(new RestoreRequestTrackingIDStatus { Status = RestoreRequestStatus.Pending });
                args[1] = Directory.CreateDirectory(Path.Combine(WorkPath, batch)).FullName;
                Call("ZipFilesForRestore", args);
            }

            string zip = ((List<string>)args[7]).Single();
            Assert.Equal(Path.Combine(WorkPath, "2", "Stored.zip"), zip);
            Assert.Equal(new FileInfo(zip).Length, (long)args[6]);
            Assert.Single(Stored.Sent("Restore request").Single()["Files"]);
            Assert.Equal(new[] { "Success", "Pending" }, statuses.Select(s => s.Status.ToString()));
        }
    }
}
