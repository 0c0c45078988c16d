using Newtonsoft.Json;
using SecureExchangesSDK.Models.Enum;
using SecureExchangesSDK.Models.Messenging;
using SESAR.Config;
using SESAR.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace SESAR.Tests
{
    public class IndexTests : SesarTest
    {
        /// <summary>A message folder of the store folder with a manifest of the current format.</summary>
        private static string CurrentFolder(SESARConfig instance, Guid trackingID)
        {
            string folder = Path.Combine(instance.PathStoreFolder, "current");
            Directory.CreateDirectory(folder);
            var manifest = new StoreManifest { Recipients = new List<RecipientManifest> { new RecipientManifest { TrackingID = trackingID.ToString(), Email = "to@example.com" } } };
            File.WriteAllText(Path.Combine(folder, "manifest.json"), JsonConvert.SerializeObject(manifest));
            return folder;
        }

        /// <summary>A message folder (nested) with a manifest of the old format and one plain file.</summary>
        private static string OldFolder(SESARConfig instance, Guid trackingID)
        {
            string folder = Path.Combine(instance.PathStoreFolder, "2019", "old");
            Directory.CreateDirectory(folder);
            var manifest = new OldManifest { RecipientsManifest = new List<RecipientManifest> { new RecipientManifest { TrackingID = trackingID.ToString(), Email = "to@example.com" } }, EmailFrom = "from@example.com" };
            File.WriteAllText(Path.Combine(folder, "manifest.json"), JsonConvert.SerializeObject(manifest));
            File.WriteAllText(Path.Combine(folder, "old.txt"), "old file");
            return folder;
        }

        // Job 6: the index is built in background from the store folder's manifests (current and
        // old format) and written to <ConfigName>.sidx2; an entry added later is written at stop;
        // the next start reloads the file without indexing the store folder again.
        [Fact]
        public void IndexIsBuiltWrittenFlushedAtStopAndReloaded()
        {
            SESARConfig instance = NewInstance("index");
            Guid current = Guid.NewGuid(), old = Guid.NewGuid(), later = Guid.NewGuid();
            string currentFolder = CurrentFolder(instance, current);
            string oldFolder = OldFolder(instance, old);

            RunOnce(instance, SESARProcessExecution.RESTORE);
            WaitUntil(() => instance.IndexStore.IsComplete, 30);
            string indexPath = instance.IndexStore.IndexPath;
            Assert.EndsWith(instance.ConfigName + ".sidx2", indexPath);
            Assert.Equal(2, File.ReadAllLines(indexPath).Length);

            Call("AddStoreManifestEntries", instance, new StoreManifest { TrackingRecipientList = new List<TrackingRecipient> { new TrackingRecipient { TrackingID = later } } }, "later");
            Call("Stop", instance);

            SESARConfig restarted = NewInstance("index");
            restarted.ConfigName = instance.ConfigName;
            restarted.PathStoreFolder = Path.Combine(WorkPath, "empty");
            Call("WriteIndexFile", restarted);
            Assert.True(restarted.IndexStore.IsComplete);
            Assert.Equal(currentFolder, restarted.IndexEntries.Entries[current]);
            Assert.Equal(oldFolder, restarted.IndexEntries.Entries[old]);
            Assert.Equal("later", restarted.IndexEntries.Entries[later]);
            File.Delete(indexPath);
        }

        // Restore requests wait while the index is incomplete (here: its indexing stopped by the
        // service stop), and are served once the indexing has completed.
        [Fact]
        public void RestoreWaitsUntilTheIndexIsComplete()
        {
            SESARConfig instance = NewInstance("wait");
            Guid old = Guid.NewGuid(), id = Guid.NewGuid();
            OldFolder(instance, old);
            Stored.Place("restore-requests", instance.Serial, id, new[] { new { Recipient = new { Email = "asker@example.com" }, TrackingID = old, MessageSubject = "Old", FilesHash = new string[0] } });
            string report = Path.Combine(StorePath, "restore-reports", instance.Serial.ToString(), id + ".json");

            instance.ForceStop = true;
            Call("ManageRequestRestore", instance);
            Assert.False(File.Exists(report));

            instance.ForceStop = false;
            Call("ManageRequestRestore", instance);
            WaitUntil(() => instance.IndexStore.IsComplete, 30);
            Call("ManageRequestRestore", instance);
            Assert.Equal("Success", (string)Stored.Report("restore-reports", instance.Serial, id)["RestoreRequestTrackingIDStatusList"].Single()["Status"]);
            File.Delete(instance.IndexStore.IndexPath);
        }
    }
}
