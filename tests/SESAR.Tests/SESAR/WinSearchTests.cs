/*
 * Checks that a sync run writes an encrypted copy of an instance that has WinSearch key material
 * to ws_instances under the application path, and that the copy decrypts to the same serial and
 * store folder.
 */
using Newtonsoft.Json;
using SecureExchangesSDK.Helpers;
using SecureExchangesSDK.Models.Enum;
using SESAR.Config;
using System;
using System.IO;
using Xunit;

namespace SESAR.Tests
{
    public class WinSearchTests : SesarTest
    {
        // WinSearch job: an instance with WinSearchKeyBase64 and WinSearchIVBase64 gets its copy, encrypted with
        // them, in ws_instances beside the program.
        [Fact]
        public void InstanceWithAWinSearchKeyGetsItsEncryptedCopy()
        {
            SESARConfig instance = NewInstance("ws");
            instance.WinSearchKeyBase64 = Convert.ToBase64String(CryptoHelper.GenerateSecureRandomByteArray(32));
            instance.WinSearchIVBase64 = Convert.ToBase64String(CryptoHelper.GenerateSecureRandomByteArray(16));

            RunOnce(instance, SESARProcessExecution.SYNC);

            // The copy's name is "ws_" + ConfigName + "_instance.json", so it depends on the
            // instance's config name.
            string copyPath = Path.Combine(AppPath, "ws_instances", "ws_" + instance.ConfigName + "_instance.json");
            try
            {
                // The copy is decrypted with the instance's WinSearchKey and WinSearchIV, which
                // proves which key pair was used.
                SESARConfig copy = JsonConvert.DeserializeObject<SESARConfig>(File.ReadAllText(copyPath).DecryptStringFromBase64(instance.WinSearchKey, instance.WinSearchIV));
                Assert.Equal(instance.Serial, copy.Serial);
                Assert.Equal(instance.PathStoreFolder, copy.PathStoreFolder);
            }
            finally
            {
                // The copy is removed even when an assertion fails, so no file is left beside the
                // program.
                File.Delete(copyPath);
            }
        }
    }
}
