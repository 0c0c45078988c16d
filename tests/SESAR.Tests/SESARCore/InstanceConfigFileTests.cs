/*
 * Tests the instance configuration file: a JSON array of named entries, each holding a plain
 * Config, an earlier CryptedConfig or a protected CryptedConfig starting with ProtectedPrefix.
 * Load reads every form, reports each entry's source format, and rewrites the file so that
 * readable entries end up protected. Entries that cannot be opened or fail validation are kept
 * exactly as found. Further tests cover AddOrUpdate, recovery from an interrupted write that left
 * .writing or .replaced files beside the file, and a missing file versus an unreadable one.
 */
using Newtonsoft.Json.Linq;
using SESARCore.Config;
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace SESAR.Tests
{
    /// <summary>
    /// Each test gets its own temporary directory, which is deleted recursively on dispose.
    /// </summary>
    public class InstanceConfigFileTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "sesar-instances-" + Guid.NewGuid().ToString("N"));
        private readonly string _path;
        private readonly Assembly _assembly = typeof(InstanceConfigFileTests).Assembly;

        public InstanceConfigFileTests()
        {
            Directory.CreateDirectory(_dir);
            _path = Path.Combine(_dir, "instance.json");
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// The validator returns null for valid JSON and otherwise returns an exception, never
        /// throws one; JSON without RefreshInterval is rejected. Log messages are discarded.
        /// </summary>
        private InstanceConfigFile NewFile()
        {
            return new LegacyInstanceConfigFile(_path, json =>
            {
                try
                {
                    return JObject.Parse(json)["RefreshInterval"] == null ? new InvalidDataException("not a configuration") : null;
                }
                catch (Exception ex)
                {
                    return ex;
                }
            }, _assembly, msg => { });
        }

        // The earlier form: Base64(IV + AES-256-CBC(json)), key = SHA-256 of the assembly's name.
        private string EarlierForm(string json)
        {
            using (Aes aes = Aes.Create())
            using (SHA256 sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(_assembly.GetName().Name));
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(json);
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                // The IV takes the first 16 bytes and the ciphertext follows. For example, the
                // 21-byte JSON {"RefreshInterval":2} pads to 32 cipher bytes, giving 48 bytes and
                // 64 Base64 characters.
                byte[] all = new byte[16 + cipher.Length];
                aes.IV.CopyTo(all, 0);
                cipher.CopyTo(all, 16);
                return Convert.ToBase64String(all);
            }
        }

        private JArray ReadFile()
        {
            return JArray.Parse(File.ReadAllText(_path));
        }

        [Fact]
        public void EachFormIsLoadedAndConvertedToTheProtectedForm()
        {
            JArray file = new JArray(
                new JObject { ["Name"] = "plain", ["Config"] = new JObject { ["RefreshInterval"] = 1 } },
                new JObject { ["Name"] = "earlier", ["CryptedConfig"] = EarlierForm("{\"RefreshInterval\":2}") });
            File.WriteAllText(_path, file.ToString());

            InstanceConfigLoadResult result = NewFile().Load();

            Assert.True(result.FileExists);
            Assert.Null(result.FileError);
            // The plain entry reports Version1 and the earlier encrypted entry reports Version2;
            // both are rewritten, so the file then holds no Config and only protected
            // CryptedConfig values.
            Assert.True(result.FileRewritten);
            Assert.Equal(InstanceConfigFormat.Version1, result.Entries[0].SourceFormat);
            Assert.Equal(InstanceConfigFormat.Version2, result.Entries[1].SourceFormat);
            Assert.Equal(2, (int)JObject.Parse(result.Entries[1].ConfigJson)["RefreshInterval"]);
            foreach (JObject entry in ReadFile())
            {
                Assert.Null(entry["Config"]);
                Assert.StartsWith(InstanceConfigFile.ProtectedPrefix, (string)entry["CryptedConfig"]);
            }

            // A second load finds only Version3 entries, so it has nothing to rewrite.
            InstanceConfigLoadResult again = NewFile().Load();
            Assert.False(again.FileRewritten);
            Assert.All(again.Entries, e => Assert.Equal(InstanceConfigFormat.Version3, e.SourceFormat));
            Assert.Equal(1, (int)JObject.Parse(again.Entries[0].ConfigJson)["RefreshInterval"]);
        }

        [Fact]
        public void AnEntryThatCannotBeOpenedIsLeftUntouched()
        {
            // The protected prefix followed by a payload that does not open: the entry is treated
            // as Version3 but gets an OpenError and no ConfigJson.
            JObject broken = new JObject { ["Name"] = "broken", ["CryptedConfig"] = InstanceConfigFile.ProtectedPrefix + "AAAA" };
            // Readable JSON that the validator rejects because it has no RefreshInterval.
            JObject invalid = new JObject { ["Name"] = "invalid", ["Config"] = new JObject { ["Other"] = 1 } };
            JArray file = new JArray(broken, invalid, new JObject { ["Name"] = "good", ["Config"] = new JObject { ["RefreshInterval"] = 1 } });
            File.WriteAllText(_path, file.ToString());

            InstanceConfigLoadResult result = NewFile().Load();

            Assert.NotNull(result.Entries[0].OpenError);
            Assert.Null(result.Entries[0].ConfigJson);
            Assert.Equal(InstanceConfigFormat.Version3, result.Entries[0].SourceFormat);
            Assert.NotNull(result.Entries[1].OpenError);
            Assert.NotNull(result.Entries[2].ConfigJson);
            // The file is still rewritten for the good entry, but the two failing entries are
            // saved unchanged (DeepEquals) in their original positions.
            Assert.True(result.FileRewritten);
            JArray saved = ReadFile();
            Assert.True(JToken.DeepEquals(broken, saved[0]));
            Assert.True(JToken.DeepEquals(invalid, saved[1]));
            Assert.NotNull(saved[2]["CryptedConfig"]);
        }

        [Fact]
        public void AddOrUpdateAddsThenReplacesTheEntry()
        {
            InstanceConfigFile instances = NewFile();
            // AddOrUpdate returns null on success; the third call replaces "a" in place, so "a"
            // stays first and the count stays 2.
            Assert.Null(instances.AddOrUpdate("a", "{\"RefreshInterval\":1}"));
            Assert.Null(instances.AddOrUpdate("b", "{\"RefreshInterval\":2}"));
            Assert.Null(instances.AddOrUpdate("a", "{\"RefreshInterval\":3}"));

            InstanceConfigLoadResult result = NewFile().Load();

            Assert.Equal(2, result.Entries.Count);
            Assert.Equal("a", result.Entries[0].Name);
            Assert.Equal(3, (int)JObject.Parse(result.Entries[0].ConfigJson)["RefreshInterval"]);
            // A completed write leaves neither working file behind.
            Assert.False(File.Exists(_path + ".writing"));
            Assert.False(File.Exists(_path + ".replaced"));
        }

        [Theory]
        [InlineData(false, true, true, 2)]   // stopped between the renames: the working copy was complete
        [InlineData(true, true, false, 1)]   // stopped while writing the working copy: the file is kept
        [InlineData(false, false, true, 1)]  // stopped with the old copy aside only: it is put back
        [InlineData(true, false, true, 1)]   // stopped before deleting the old copy
        public void AnInterruptedWriteIsRecovered(bool file, bool writing, bool replaced, int expected)
        {
            // The entry reads 1 in the old content and 2 in the updated content, so the expected
            // value shows which copy survived recovery.
            string old = "[{\"Name\":\"a\",\"Config\":{\"RefreshInterval\":1}}]";
            string updated = "[{\"Name\":\"a\",\"Config\":{\"RefreshInterval\":2}}]";
            if (file)
            {
                File.WriteAllText(_path, old);
            }
            if (writing)
            {
                // When the main file exists, the working copy is cut to its first 20 characters,
                // which is incomplete JSON. When there is no main file, the working copy is
                // complete.
                File.WriteAllText(_path + ".writing", file ? updated.Substring(0, 20) : updated);
            }
            if (replaced)
            {
                File.WriteAllText(_path + ".replaced", old);
            }

            InstanceConfigLoadResult result = NewFile().Load();

            Assert.Null(result.RecoveryError);
            Assert.Equal(expected, (int)JObject.Parse(result.Entries[0].ConfigJson)["RefreshInterval"]);
            // In every case recovery removes both side files.
            Assert.False(File.Exists(_path + ".writing"));
            Assert.False(File.Exists(_path + ".replaced"));
        }

        [Fact]
        public void AMissingFileIsAnEmptyStartAndABrokenOneIsAnError()
        {
            InstanceConfigLoadResult missing = NewFile().Load();
            // No file means FileExists is false rather than an error.
            Assert.False(missing.FileExists);

            File.WriteAllText(_path, "[{\"Name\":");
            InstanceConfigLoadResult broken = NewFile().Load();
            // Truncated JSON gives a FileError, and the file is left byte for byte as written.
            Assert.NotNull(broken.FileError);
            Assert.Equal("[{\"Name\":", File.ReadAllText(_path));
        }
    }
}
