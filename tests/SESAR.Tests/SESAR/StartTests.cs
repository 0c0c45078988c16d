using Newtonsoft.Json;
using SecureExchangesSDK.Models.Enum;
using SESAR.Config;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace SESAR.Tests
{
    public class StartTests : SesarTest
    {
        // The start job: a plain (V1) instance of instance.json is loaded, saved protected, and its
        // loops run; its first cycle sends the files of its send folder to the exchange server.
        [Fact]
        public void PlainInstanceIsProtectedAndItsLoopsRun()
        {
            SESARConfig sample = NewInstance("start");
            File.WriteAllText(Path.Combine(sample.PathSendFolder, "a.txt"), "start");
            string instancesPath = Path.Combine(AppPath, "instance.json");
            File.WriteAllText(instancesPath, JsonConvert.SerializeObject(new[] { new Instance { Name = sample.ConfigName, Config = sample } }));
            try
            {
                var instances = new List<SESARConfig>();
                Assert.True((bool)Call("LoadInstances", instances));

                Instance saved = JsonConvert.DeserializeObject<Instance[]>(File.ReadAllText(instancesPath)).Single();
                Assert.Null(saved.Config);
                Assert.StartsWith("DPAPI:", saved.CryptedConfig);
                Assert.Equal(sample.Serial, instances.Single().Serial);

                RunOnce(instances.Single(), SESARProcessExecution.SYNC);
                Assert.Single(Directory.GetDirectories(Path.Combine(StorePath, "messages")));
                Assert.Empty(Directory.GetFiles(sample.PathSendFolder));
            }
            finally
            {
                File.Delete(instancesPath);
            }
        }

        // Started as a service (mono-service) with a single-run instance beside a scheduled one, SESAR
        // hands the scheduled instance to the service host at once: its first cycle sends its file.
        [Fact]
        public void ScheduledInstanceStartsBesideASingleRunInstance()
        {
            SESARConfig once = NewInstance("once");
            SESARConfig scheduled = NewInstance("scheduled");
            scheduled.RefreshInterval = 300000;
            File.WriteAllText(Path.Combine(scheduled.PathSendFolder, "a.txt"), "scheduled");
            File.WriteAllText(Path.Combine(WorkPath, "instance.json"), JsonConvert.SerializeObject(new[] { once, scheduled }.Select(i => new Instance { Name = i.ConfigName, Config = i })));
            // SESAR.exe runs from WorkPath with the tests' exchange server; its assemblies stay in AppPath.
            File.Copy(Path.Combine(AppPath, "SESAR.exe"), Path.Combine(WorkPath, "SESAR.exe"));
            Configuration config = ConfigurationManager.OpenExeConfiguration(Path.Combine(AppPath, "SESAR.exe"));
            config.AppSettings.Settings["EndpointURI"].Value = ConfigurationManager.AppSettings["EndpointURI"];
            config.SaveAs(Path.Combine(WorkPath, "SESAR.exe.config"));
            var start = new ProcessStartInfo("mono-service", $"--no-daemon -l:{WorkPath}/sesar.lock -d:{WorkPath} SESAR.exe") { UseShellExecute = false };
            start.EnvironmentVariables["MONO_PATH"] = AppPath;
            using (Process service = Process.Start(start))
            {
                try
                {
                    WaitUntil(() => !File.Exists(Path.Combine(scheduled.PathSendFolder, "a.txt")), 60);
                }
                finally
                {
                    service.Kill();
                    service.WaitForExit();
                }
            }
        }
    }
}
