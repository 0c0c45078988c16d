using Newtonsoft.Json;
using SecureExchangesSDK.Helpers;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace SESAR.Tests
{
    // Console.Out is captured: SECT's tests run alone.
    [CollectionDefinition("SECT", DisableParallelization = true)]
    public class SectCollection
    {
    }

    // SECT's console jobs, run through SECT.Program.Main.
    [Collection("SECT")]
    public class SectTests : IDisposable
    {
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "sect-tests-" + Guid.NewGuid());
        internal static readonly Type ProgramType = typeof(SECT.SECTUI).Assembly.GetType("SECT.Program");
        internal static readonly Lazy<string> PrivateKey = new Lazy<string>(() => CryptoHelper.CreateNewPrivateKey(2048));
        internal static string PublicKey => CryptoHelper.GetPublicKeyFromPrivateKey(PrivateKey.Value);

        // Runs SECT and returns what it printed. Program keeps the parsed options in static
        // properties: they are cleared first, as in a new process.
        internal static string RunSect(params string[] args)
        {
            ProgramType.GetProperties(BindingFlags.NonPublic | BindingFlags.Static).ToList().ForEach(p => p.SetValue(null, null));
            TextWriter original = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                ProgramType.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(original);
            }
            return output.ToString();
        }

        internal static string NewFolder()
        {
            string dir = Path.Combine(Root, Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "a.txt"), "hello SECT");
            File.WriteAllBytes(Path.Combine(dir, "empty.bin"), new byte[0]);
            File.WriteAllBytes(Path.Combine(dir, "sub", "big.bin"), CryptoHelper.GenerateSecureRandomByteArray(300000));
            return dir;
        }

        internal static string[] Snapshot(string dir)
        {
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f)
                .Select(f => f.Substring(dir.Length) + ":" + CryptoHelper.GetSHA512OfFile(f)).ToArray();
        }

        internal static int Count(string dir, string pattern)
        {
            return Directory.GetFiles(dir, pattern, SearchOption.AllDirectories).Length;
        }

        internal static string B64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        // key.sek as a sender leaves it: Base64 of the RSA-encrypted JSON of the AES keys.
        internal static void WriteKeySek(string dir, SecureExchangesSDK.Models.Transport.Keys keys)
        {
            File.WriteAllText(Path.Combine(dir, "key.sek"), Convert.ToBase64String(CryptoHelper.EncryptRSAContent(PublicKey, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(keys)), true)));
        }

        public void Dispose()
        {
            Cleanup();
        }

        internal static void Cleanup()
        {
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }
        }

        [Fact]
        public void HelpAndOddArguments()
        {
            Assert.Contains("-gpkcs : set the size", RunSect("-h"));
            string odd = RunSect("-p", "somewhere", "-k");
            Assert.StartsWith("Missing parameters", odd);
            Assert.Contains("-m : encrypt or decrypt", odd);
        }

        [Fact]
        public void GenerateAesKey()
        {
            Assert.Equal(32, Convert.FromBase64String(RunSect("-g", "32").Trim()).Length);
        }

        [Fact]
        public void GenerateRsaKeyPairOfTheGivenSize()
        {
            string[] lines = RunSect("-gpkcs", "2048").Split('\n').Select(l => l.Trim()).ToArray();
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(Encoding.UTF8.GetString(Convert.FromBase64String(lines[Array.FindIndex(lines, l => l.StartsWith("Your xml base 64 private")) + 2])));
                Assert.Equal(2048, rsa.KeySize);
            }
            Assert.Contains("-----BEGIN RSA PRIVATE KEY-----", lines);
            Assert.Contains("-----BEGIN PUBLIC KEY-----", lines);
        }

        [Fact]
        public void FolderWithAesKeyRoundTrip()
        {
            string dir = NewFolder();
            string[] before = Snapshot(dir);
            string key = RunSect("-g", "32").Trim(), iv = RunSect("-g", "16").Trim();
            RunSect("-p", dir, "-k", key, "-i", iv, "-m", "encrypt");
            Assert.Equal(new[] { 3, 3 }, new[] { Count(dir, "*.secf"), Count(dir, "*") });
            RunSect("-p", dir, "-k", key, "-i", iv, "-m", "decrypt");
            Assert.Equal(before, Snapshot(dir));
        }

        [Fact]
        public void FolderWithRsaKeyRoundTripAndKeySek()
        {
            string dir = NewFolder();
            string plain = Path.Combine(dir, "c.txt");
            File.WriteAllText(plain, "wrapped key");
            string[] before = Snapshot(dir);
            // c.txt becomes a .secf file whose AES key is in key.sek
            var keys = CryptoHelper.GenerateAESKeys();
            CryptoHelper.EncryptFile(plain, plain + ".secf", keys.Key, keys.IV);
            File.Delete(plain);
            WriteKeySek(dir, keys);

            RunSect("-p", dir, "-pkcs", B64(PublicKey), "-m", "encrypt");
            Assert.Equal(new[] { 3, 5 }, new[] { Count(dir, "*.see"), Count(dir, "*") });
            RunSect("-p", dir, "-pkcs", B64(PrivateKey.Value), "-m", "decrypt");
            File.Delete(Path.Combine(dir, "key.sek"));
            Assert.Equal(before, Snapshot(dir));
        }

        [Fact]
        public async Task WrongKeysLeaveTheEncryptedFiles()
        {
            // .see: a file made for another key is told apart by its key hash and is kept
            string dir = NewFolder();
            RunSect("-p", dir, "-pkcs", B64(PublicKey), "-m", "encrypt");
            string[] encrypted = Snapshot(dir);
            string otherKey = CryptoHelper.CreateNewPrivateKey(1024);
            string see = Path.Combine(dir, "a.txt.see");
            Assert.False(await new SEEHelper().IsEncryptionKeyHashMatch(see, CryptoHelper.GetPublicKeyFromPrivateKey(otherKey)));
            Assert.False(await new SEEHelper().UnEncryptSeeFile(see, dir, otherKey));
            RunSect("-p", dir, "-pkcs", B64(otherKey), "-m", "decrypt");
            Assert.Equal(encrypted, Snapshot(dir));

            // .secf: a wrong AES key fails on every file and deletes nothing
            dir = NewFolder();
            var keys = CryptoHelper.GenerateAESKeys();
            RunSect("-p", dir, "-k", keys.Base64Key, "-i", keys.Base64IV, "-m", "encrypt");
            encrypted = Snapshot(dir);
            string output = RunSect("-p", dir, "-k", CryptoHelper.GenerateAESKeys().Base64Key, "-i", keys.Base64IV, "-m", "decrypt");
            Assert.Equal(3, output.Split('\n').Count(l => l.Contains("Unencrypt : false")));
            Assert.Equal(encrypted, Snapshot(dir));
        }
    }
}
