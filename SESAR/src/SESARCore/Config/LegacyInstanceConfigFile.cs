using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace SESARCore.Config
{
    /// <summary>
    /// The instances file, reading also the earlier form of "CryptedConfig" (Version2): Base64 of a
    /// 16-byte IV followed by the configuration JSON (UTF-8) encrypted with AES-256-CBC (PKCS7),
    /// whose key is the SHA-256 of the simple name of SESAR's assembly. That key is known to anyone
    /// with the program, so such entries are converted to the protected form (Version3) at load.
    /// </summary>
    public class LegacyInstanceConfigFile : InstanceConfigFile
    {
        private readonly Assembly _assembly;

        public LegacyInstanceConfigFile(string path, Func<string, Exception> validateConfigJson, Assembly assembly, Action<string> log)
            : base(path, validateConfigJson, log)
        {
            _assembly = assembly;
        }

        protected override string OpenEarlierForm(string cryptedConfig)
        {
            byte[] data = Convert.FromBase64String(cryptedConfig);
            if (data.Length <= 16)
            {
                throw new InvalidDataException("The CryptedConfig value is too short.");
            }

            byte[] key;
            using (SHA256 sha = SHA256.Create())
            {
                key = sha.ComputeHash(Encoding.UTF8.GetBytes(_assembly.GetName().Name));
            }
            byte[] iv = new byte[16];
            Buffer.BlockCopy(data, 0, iv, 0, 16);

            using (Aes aes = Aes.Create())
            using (ICryptoTransform decryptor = aes.CreateDecryptor(key, iv))
            {
                byte[] plain = decryptor.TransformFinalBlock(data, 16, data.Length - 16);
                return new UTF8Encoding(false, true).GetString(plain);
            }
        }
    }
}
