using Newtonsoft.Json;
using SecureExchangesSDK.Models.Enum;
using SESAR.Config;
using System.Collections.Generic;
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
    }
}
