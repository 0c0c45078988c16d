/*
 * Tests the service's housekeeping jobs: removal of stale temporary folders, turning a confirmed
 * new-instance request into a running instance, and the auto update. TraceCapture hooks into the
 * global Trace listeners so a test can read what the service traced while the capture was open.
 * The tests call service routines by name and touch shared state: instance.json, the installer
 * folders, the update check list and version.json in the store. Each test puts that state back in
 * a finally block.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SecureExchangesSDK.Helpers;
using SecureExchangesSDK.Models.Enum;
using SecureExchangesSDK.Models.Transport;
using SESAR.Config;
using SESAR.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

namespace SESAR.Tests
{
    /// <summary>Collects what SESAR writes to its trace (Program.Log) while it is open.</summary>
    internal sealed class TraceCapture : TraceListener
    {
        /// <summary>
        /// Guarded by a lock because the service's threads may trace while the test reads the text.
        /// </summary>
        private readonly StringBuilder _text = new StringBuilder();

        /// <summary>
        /// Adds itself to the global Trace.Listeners on construction, so it captures from here
        /// until Dispose; create it in a using block so it is always removed.
        /// </summary>
        internal TraceCapture()
        {
            Trace.Listeners.Add(this);
        }

        public override void Write(string message)
        {
            lock (_text)
            {
                _text.Append(message);
            }
        }

        /// <summary>
        /// Goes through Write so each line and its newline are appended under the same lock.
        /// </summary>
        public override void WriteLine(string message)
        {
            Write(message + Environment.NewLine);
        }

        public override string ToString()
        {
            lock (_text)
            {
                return _text.ToString();
            }
        }

        /// <summary>
        /// Trace.Listeners is process-wide, and a listener left in it would keep collecting text
        /// from later tests.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            Trace.Listeners.Remove(this);
            base.Dispose(disposing);
        }
    }

    public class MaintenanceTests : SesarTest
    {
        private static readonly string Version = typeof(Program).Assembly.GetName().Version.ToString();

        // The cleanup job removes the GUID-named temporary folders of PathReceivedFolder left
        // untouched for an hour, and keeps recent ones and other folders.
        [Fact]
        public void OldTemporaryFoldersAreRemoved()
        {
            SESARConfig instance = NewInstance("cleanup", SEMessengingMode.Send);
            string old = Directory.CreateDirectory(Path.Combine(instance.PathReceivedFolder, Guid.NewGuid().ToString())).FullName;
            // A file inside shows that a non-empty folder is removed too.
            File.WriteAllText(Path.Combine(old, "left.txt"), "left");
            string recent = Directory.CreateDirectory(Path.Combine(instance.PathReceivedFolder, Guid.NewGuid().ToString())).FullName;
            string other = Directory.CreateDirectory(Path.Combine(instance.PathReceivedFolder, "mine")).FullName;
            // Backdating comes after writing left.txt, because adding the file resets the folder's
            // last write time. The other folder is backdated too, so only its non-GUID name can
            // keep it.
            Directory.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddHours(-2));
            Directory.SetLastWriteTimeUtc(other, DateTime.UtcNow.AddHours(-2));

            RunOnce(instance, SESARProcessExecution.CLEANUP);

            Assert.False(Directory.Exists(old));
            Assert.True(Directory.Exists(recent));
            Assert.True(Directory.Exists(other));
        }

        /// <summary>Drops a new-instance request (.scfg and .key) in installer/NewInstance; returns its RequestId.</summary>
        private static string DropNewInstance(SESARConfig config)
        {
            // CreateDirectory returns the folder if it already exists, so repeated drops share it.
            string folder = Directory.CreateDirectory(Path.Combine(AppPath, "installer", "NewInstance")).FullName;
            string requestId = Guid.NewGuid().ToString();
            // Each request gets fresh AES keys. The .key file next to the .scfg carries them, and
            // both are named by the request id, which also names the confirmation file in the
            // store's new-instances folder.
            Keys keys = CryptoHelper.GenerateAESKeys();
            string json = JsonConvert.SerializeObject(new Instance { Name = config.ConfigName, Config = config });
            File.WriteAllText(Path.Combine(folder, requestId + ".scfg"), CryptoHelper.EncryptStringToB64(json, keys.Key, keys.IV));
            File.WriteAllText(Path.Combine(folder, requestId + ".key"), JsonConvert.SerializeObject(keys));
            return requestId;
        }

        // The new-instance job: a confirmed request becomes an instance (backup sent, saved protected
        // in instance.json, started); a request not confirmed yet is logged and its files kept until it is.
        [Fact]
        public void ConfirmedRequestBecomesARunningInstance()
        {
            string instancesPath = Path.Combine(AppPath, "instance.json");
            string newInstanceFolder = Path.Combine(AppPath, "installer", "NewInstance");
            try
            {
                SESARConfig config = NewInstance("added");
                File.WriteAllText(Path.Combine(config.PathSendFolder, "a.txt"), "sent by the new instance");
                string requestId = DropNewInstance(config);
                Directory.CreateDirectory(Path.Combine(StorePath, "new-instances"));
                // The confirmation for the request id: Confirmed true, with a fresh serial and API
                // credentials, lets the request through.
                File.WriteAllText(Path.Combine(StorePath, "new-instances", requestId + ".json"), JsonConvert.SerializeObject(new
                {
                    Confirmed = true,
                    IsAESEncryptionEnable = true,
                    Serial = Guid.NewGuid(),
                    APIUser = Guid.NewGuid(),
                    APIPswd = Guid.NewGuid(),
                    SESAREmail = "sesar@example.com"
                }));

                // Runs with no existing instances, the running version and no arguments.
                Call("NewInstanceLoop", new List<SESARConfig>(), Version, new string[0]);

                // Both request files are consumed.
                Assert.Empty(Directory.GetFiles(newInstanceFolder));
                Instance saved = JsonConvert.DeserializeObject<Instance[]>(File.ReadAllText(instancesPath)).Single(i => i.Name == config.ConfigName);
                // The saved entry keeps only the protected form: Config is null and CryptedConfig
                // carries the DPAPI: prefix.
                Assert.Null(saved.Config);
                Assert.StartsWith("DPAPI:", saved.CryptedConfig);
                // Its first cycle sends the file of its send folder, after the backup message.
                WaitUntil(() => !File.Exists(Path.Combine(config.PathSendFolder, "a.txt")), 120);
                string[] messages = Directory.GetFiles(Path.Combine(StorePath, "messages"), "message.json", SearchOption.AllDirectories);
                Assert.Contains(messages, m => File.ReadAllText(m).Contains("New SESAR Instance Backup"));

                // The capture opens before the unconfirmed request, so the 404 traced by
                // ValidateNewInstanceAdd is caught.
                using (TraceCapture trace = new TraceCapture())
                {
                    SESARConfig later = NewInstance("unconfirmed");
                    string laterId = DropNewInstance(later);
                    Assert.Null(Call("ValidateNewInstanceAdd", new List<SESARConfig>()));
                    // Two files: the .scfg and .key of the unconfirmed request stay for a later
                    // try.
                    Assert.Equal(2, Directory.GetFiles(newInstanceFolder).Length);
                    Assert.Contains("The status of the confirmation is 404", trace.ToString());
                    // Copying the confirmed file under the later id confirms that request, so the
                    // next call returns its config.
                    File.Copy(Path.Combine(StorePath, "new-instances", requestId + ".json"), Path.Combine(StorePath, "new-instances", laterId + ".json"));
                    Assert.Equal(later.ConfigName, ((SESARConfig)Call("ValidateNewInstanceAdd", new List<SESARConfig>())).ConfigName);
                }
            }
            finally
            {
                File.Delete(instancesPath);
                // CreateDirectory yields the folder even if the test failed before creating it, so
                // GetFiles cannot throw here.
                Array.ForEach(Directory.CreateDirectory(newInstanceFolder).GetFiles(), f => f.Delete());
            }
        }

        /// <summary>
        /// Each line of InstallSesar.log is one JSON object with args and line fields. A missing
        /// log gives an empty array, so a check made before the launch sees no entries instead of
        /// an exception.
        /// </summary>
        private static JObject[] ReadInstallerLog(string folder)
        {
            string path = Path.Combine(folder, "InstallSesar.log");
            return File.Exists(path) ? File.ReadAllLines(path).Select(JObject.Parse).ToArray() : new JObject[0];
        }

        // The update job: a newer version with auto update stops new work, waits for the running
        // work, then launches the installer (which reads the update request from the pipe) and, about
        // 50 s later, the restart.
        [Fact]
        public void NewerVersionLaunchesTheInstallerOnceWorkIsDone()
        {
            string installerFolder = Path.Combine(AppPath, "installer");
            // Logs from earlier runs are removed so only this run's launches are read: the
            // installer folder's log records the installer launch, the app folder's log records
            // the restart.
            File.Delete(Path.Combine(installerFolder, "InstallSesar.log"));
            File.Delete(Path.Combine(AppPath, "InstallSesar.log"));
            SESARConfig instance = NewInstance("update");
            RunOnce(instance, SESARProcessExecution.SYNC | SESARProcessExecution.RESTORE | SESARProcessExecution.RESENDSIGNATURE | SESARProcessExecution.CLEANUP | SESARProcessExecution.MIGRATE);
            // The update waits for every instance of the service: the other tests' instances (one may
            // hold a job for hours, as a migration that failed does) are left out of the list meanwhile.
            var updateList = (ConcurrentBag<SESARConfig>)typeof(Program).GetField("_updateCheckList", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var others = new List<SESARConfig>();
            // The list is drained with TryTake and only this instance is added back, so the update
            // waits for it alone.
            while (updateList.TryTake(out SESARConfig taken))
            {
                others.Add(taken);
            }
            updateList.Add(instance);
            Guid versionId = Guid.NewGuid();
            // version.json in the store announces a newer version, with auto update on and the id
            // the installer must receive.
            File.WriteAllText(Path.Combine(StorePath, "version.json"), JsonConvert.SerializeObject(new { NewVersion = "99.0.0.0", NewVersionID = versionId, IsAutoUpdate = true }));
            try
            {
                // Work still running: the update waits for it.
                instance.ThreadInExecution = SESARProcessExecution.SYNC;
                // The call returns while the work is still running. ThreadToProcess becomes
                // exactly UpdateSESAR and the installer log stays empty, so the waiting goes on
                // after the call.
                Call("KeepServiceUpToDate", Version);
                Assert.Equal(SESARProcessExecution.UpdateSESAR, instance.ThreadToProcess);
                Assert.Empty(ReadInstallerLog(installerFolder));

                instance.ThreadInExecution = SESARProcessExecution.NotSet;
                // The app folder's log comes from the restart, the last launch, so once it exists
                // the installer log is there too. The 120 covers the gap of about 50 s.
                WaitUntil(() => ReadInstallerLog(AppPath).Any(), 120);

                JObject update = ReadInstallerLog(installerFolder).First();
                Assert.Equal("upd", (string)update["args"][0]);
                // The line field is what the installer read from the pipe: a JSON request holding
                // the version id and the service name.
                JObject request = JObject.Parse((string)update["line"]);
                Assert.Equal(versionId, (Guid)request["version"]);
                Assert.Equal(Program.ServiceName, (string)request["serviceName"]);
                Assert.Equal(new[] { "r", Program.ServiceName }, ReadInstallerLog(AppPath).First()["args"].Select(a => (string)a));
            }
            finally
            {
                File.Delete(Path.Combine(StorePath, "version.json"));
                // The instance is dropped in case it was among the drained entries, so only the
                // other tests' instances are restored.
                others.Remove(instance);
                others.ForEach(updateList.Add);
            }
        }
    }
}
