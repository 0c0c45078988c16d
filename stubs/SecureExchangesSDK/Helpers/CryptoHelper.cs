// Stand-in for the SecureExchanges SDK's CryptoHelper: hashes, AES and RSA, written from the callers.
//
// Formats:
// - Hashes are lower-case hex (SHA-512 of UTF-8 text or of a file's bytes, MD5 of bytes).
// - AES is AES-CBC with PKCS7 padding; the key (16/24/32 bytes) and the 16-byte IV come from the caller.
//   A .secf file is the AES ciphertext of the plain file and nothing else: "a.txt" becomes "a.txt.secf".
// - RSA uses XML keys (<RSAKeyValue>, as RSACryptoServiceProvider.ToXmlString writes them) and OAEP
//   (SHA-1) padding. Content longer than one block is cut into pieces of (modulus bytes - 42), each
//   encrypted on its own; the ciphertext is the blocks end to end, each as long as the modulus.
// - key.sek is the Base64 text of that RSA ciphertext of the UTF-8 JSON of Keys
//   ({"Base64Key":"...","Base64IV":"..."}).
// - PEM: a private key is "RSA PRIVATE KEY" (PKCS#1), a public key is "PUBLIC KEY" (SubjectPublicKeyInfo).
using SecureExchangesSDK.Models.Transport;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SecureExchangesSDK.Helpers
{
    public static class CryptoHelper
    {
        private static readonly byte[] RsaAlgorithmId = { 0x30, 0x0D, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01, 0x05, 0x00 };

        public static string GetSHA512HashOfString(string value)
        {
            using (SHA512 sha = SHA512.Create())
            {
                return ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(value)));
            }
        }

        /// <summary>
        /// SHA-512 of the file's bytes. largeBuffer only picks how the file is read (1 MB reads when
        /// true, 4 KB when false): both forms give the same hash.
        /// </summary>
        public static string GetSHA512OfFile(string filePath, bool largeBuffer = true)
        {
            using (SHA512 sha = SHA512.Create())
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, largeBuffer ? 1048576 : 4096))
            {
                return ToHex(sha.ComputeHash(fs));
            }
        }

        public static string GetMD5HashOfBytes(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                return ToHex(md5.ComputeHash(data));
            }
        }

        public static byte[] ConcatByteArray(params byte[][] arrays)
        {
            return arrays.SelectMany(a => a).ToArray();
        }

        public static byte[] GenerateSecureRandomByteArray(int size)
        {
            byte[] bytes = new byte[size];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }
            return bytes;
        }

        /// <summary>
        /// A new AES-256 key and a 128-bit IV.
        /// </summary>
        public static Keys GenerateAESKeys()
        {
            return new Keys
            {
                Base64Key = Convert.ToBase64String(GenerateSecureRandomByteArray(32)),
                Base64IV = Convert.ToBase64String(GenerateSecureRandomByteArray(16))
            };
        }

        #region RSA

        /// <summary>
        /// The XML (with private parts) of a new RSA key of the given size in bits.
        /// </summary>
        public static string CreateNewPrivateKey(int size)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(size))
            {
                rsa.PersistKeyInCsp = false;
                return rsa.ToXmlString(true);
            }
        }

        public static string GetPublicKeyFromPrivateKey(string privateKey)
        {
            using (RSACryptoServiceProvider rsa = LoadRsa(privateKey))
            {
                return rsa.ToXmlString(false);
            }
        }

        /// <summary>
        /// The public key of a private key given as XML or as PEM ("RSA PRIVATE KEY", PKCS#1).
        /// </summary>
        public static RSAKeys GetPublicKeyFromPrivateXmlOrPEM(string privateKey)
        {
            string publicKey;
            if (privateKey.TrimStart().StartsWith("-----"))
            {
                byte[] der = Convert.FromBase64String(string.Concat(privateKey.Split('\n').Select(l => l.Trim()).Where(l => !l.StartsWith("-----"))));
                int pos = 0;
                ReadDerHeader(der, ref pos, 0x30);
                ReadDerInteger(der, ref pos);
                RSAParameters p = new RSAParameters { Modulus = ReadDerInteger(der, ref pos), Exponent = ReadDerInteger(der, ref pos) };
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.ImportParameters(p);
                    publicKey = rsa.ToXmlString(false);
                }
            }
            else
            {
                publicKey = GetPublicKeyFromPrivateKey(privateKey);
            }
            return new RSAKeys { XmlPublicKey = publicKey, PEMPublicKey = TransformXmlKeyToPEM(publicKey) };
        }

        /// <summary>
        /// PEM text of an XML key: "RSA PRIVATE KEY" when the XML holds the private parts, else "PUBLIC KEY".
        /// </summary>
        public static string TransformXmlKeyToPEM(string xmlKey)
        {
            bool isPrivate = xmlKey.Contains("<D>");
            RSAParameters p;
            using (RSACryptoServiceProvider rsa = LoadRsa(xmlKey))
            {
                p = rsa.ExportParameters(isPrivate);
            }
            byte[] der;
            string label;
            if (isPrivate)
            {
                der = Der(0x30, DerInteger(new byte[] { 0 }), DerInteger(p.Modulus), DerInteger(p.Exponent), DerInteger(p.D),
                    DerInteger(p.P), DerInteger(p.Q), DerInteger(p.DP), DerInteger(p.DQ), DerInteger(p.InverseQ));
                label = "RSA PRIVATE KEY";
            }
            else
            {
                der = Der(0x30, RsaAlgorithmId, Der(0x03, new byte[] { 0 }, Der(0x30, DerInteger(p.Modulus), DerInteger(p.Exponent))));
                label = "PUBLIC KEY";
            }
            string base64 = Convert.ToBase64String(der);
            StringBuilder sb = new StringBuilder();
            sb.Append("-----BEGIN " + label + "-----\n");
            for (int i = 0; i < base64.Length; i += 64)
            {
                sb.Append(base64.Substring(i, Math.Min(64, base64.Length - i)) + "\n");
            }
            sb.Append("-----END " + label + "-----");
            return sb.ToString();
        }

        /// <summary>
        /// RSA-OAEP encryption with an XML key (public or private). multiBlock: when true, content longer
        /// than one block is encrypted block after block (see the top of the file); when false it must fit
        /// in one block.
        /// </summary>
        public static byte[] EncryptRSAContent(string key, byte[] content, bool multiBlock = false)
        {
            using (RSACryptoServiceProvider rsa = LoadRsa(key))
            {
                if (!multiBlock)
                {
                    return rsa.Encrypt(content, true);
                }
                int max = rsa.KeySize / 8 - 42;
                using (MemoryStream ms = new MemoryStream())
                {
                    for (int i = 0; i == 0 || i < content.Length; i += max)
                    {
                        byte[] block = rsa.Encrypt(content.Skip(i).Take(max).ToArray(), true);
                        ms.Write(block, 0, block.Length);
                    }
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Decrypts RSA-OAEP content made by EncryptRSAContent, one modulus-long block after another (a
        /// single block is the common case).
        /// </summary>
        public static byte[] DecryptRSAContent(string privateKey, byte[] content)
        {
            using (RSACryptoServiceProvider rsa = LoadRsa(privateKey))
            using (MemoryStream ms = new MemoryStream())
            {
                int size = rsa.KeySize / 8;
                for (int i = 0; i < content.Length; i += size)
                {
                    byte[] block = rsa.Decrypt(content.Skip(i).Take(size).ToArray(), true);
                    ms.Write(block, 0, block.Length);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The UTF-8 text of DecryptRSAContent. multiBlock mirrors EncryptRSAContent's flag; decryption
        /// always reads block by block, so content of one block (key.sek, wrapped keys) reads the same
        /// with or without it.
        /// </summary>
        public static string DecryptRSAContentToString(string privateKey, byte[] content, bool multiBlock = false)
        {
            return Encoding.UTF8.GetString(DecryptRSAContent(privateKey, content));
        }

        private static RSACryptoServiceProvider LoadRsa(string xmlKey)
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(xmlKey);
            return rsa;
        }

        #endregion

        #region AES

        public static string EncryptStringToB64(string text, byte[] key, byte[] iv)
        {
            return Convert.ToBase64String(AesBytes(Encoding.UTF8.GetBytes(text), key, iv, true, PaddingMode.PKCS7));
        }

        public static string DecryptStringFromBase64(this string base64, byte[] key, byte[] iv)
        {
            return Encoding.UTF8.GetString(AesBytes(Convert.FromBase64String(base64), key, iv, false, PaddingMode.PKCS7));
        }

        public static string DecryptStringFromBytes(this byte[] data, byte[] key, byte[] iv)
        {
            return Encoding.UTF8.GetString(AesBytes(data, key, iv, false, PaddingMode.PKCS7));
        }

        public static byte[] DecryptBinaryFromBytes(byte[] data, byte[] key, byte[] iv, PaddingMode padding = PaddingMode.PKCS7)
        {
            return AesBytes(data, key, iv, false, padding);
        }

        /// <summary>
        /// Encrypts input from its current position into output; output is left open.
        /// </summary>
        public static void EncryptStream(Stream input, Stream output, byte[] key, byte[] iv)
        {
            using (Aes aes = CreateAes(key, iv, PaddingMode.PKCS7))
            using (ICryptoTransform transform = aes.CreateEncryptor())
            {
                Transform(input, output, transform, 81920);
            }
        }

        public static void EncryptFile(string inputFile, string outputFile, byte[] key, byte[] iv)
        {
            TransformFile(inputFile, outputFile, key, iv, true);
        }

        public static void DecryptFile(string inputFile, string outputFile, byte[] key, byte[] iv)
        {
            TransformFile(inputFile, outputFile, key, iv, false);
        }

        /// <summary>
        /// Writes filePath + ".secf". The plain file is left in place: the callers delete it on true.
        /// False when encryption failed.
        /// </summary>
        public static bool EncryptSecfFile(string filePath, byte[] key, byte[] iv)
        {
            try
            {
                EncryptFile(filePath, filePath + ".secf", key, iv);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the plain file into outputDirectory under the .secf file's name without ".secf".
        /// False when decryption failed (wrong key, damaged file); no output is left then.
        /// </summary>
        public static bool DecryptSecfFile(string filePath, string outputDirectory, byte[] key, byte[] iv)
        {
            try
            {
                DecryptFile(filePath, Path.Combine(outputDirectory, Path.GetFileName(filePath).Replace(".secf", string.Empty)), key, iv);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static Aes CreateAes(byte[] key, byte[] iv, PaddingMode padding)
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = padding;
            aes.Key = key;
            aes.IV = iv;
            return aes;
        }

        /// <summary>
        /// Copies input through the transform into output. The CryptoStream is not disposed so that
        /// output stays open.
        /// </summary>
        internal static void Transform(Stream input, Stream output, ICryptoTransform transform, int bufferSize)
        {
            CryptoStream cs = new CryptoStream(output, transform, CryptoStreamMode.Write);
            input.CopyTo(cs, bufferSize);
            cs.FlushFinalBlock();
        }

        private static byte[] AesBytes(byte[] data, byte[] key, byte[] iv, bool encrypt, PaddingMode padding)
        {
            using (Aes aes = CreateAes(key, iv, padding))
            using (ICryptoTransform transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
            {
                return transform.TransformFinalBlock(data, 0, data.Length);
            }
        }

        /// <summary>
        /// A half-written output file is removed when the transform fails.
        /// </summary>
        private static void TransformFile(string inputFile, string outputFile, byte[] key, byte[] iv, bool encrypt)
        {
            FileStream output = null;
            try
            {
                using (Aes aes = CreateAes(key, iv, PaddingMode.PKCS7))
                using (ICryptoTransform transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                using (FileStream input = File.OpenRead(inputFile))
                using (output = new FileStream(outputFile, FileMode.Create))
                {
                    Transform(input, output, transform, 81920);
                }
            }
            catch (Exception)
            {
                if (output != null)
                {
                    File.Delete(outputFile);
                }
                throw;
            }
        }

        #endregion

        #region helpers

        internal static string ToHex(byte[] bytes)
        {
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }

        private static byte[] Der(byte tag, params byte[][] parts)
        {
            byte[] content = ConcatByteArray(parts);
            byte[] length;
            if (content.Length < 0x80)
            {
                length = new[] { (byte)content.Length };
            }
            else
            {
                byte[] bytes = BitConverter.GetBytes(content.Length).Reverse().SkipWhile(b => b == 0).ToArray();
                length = ConcatByteArray(new[] { (byte)(0x80 | bytes.Length) }, bytes);
            }
            return ConcatByteArray(new[] { tag }, length, content);
        }

        /// <summary>
        /// DER INTEGER of an unsigned big-endian number.
        /// </summary>
        private static byte[] DerInteger(byte[] value)
        {
            byte[] trimmed = value.SkipWhile(b => b == 0).ToArray();
            if (trimmed.Length == 0 || trimmed[0] >= 0x80)
            {
                trimmed = ConcatByteArray(new byte[] { 0 }, trimmed);
            }
            return Der(0x02, trimmed);
        }

        private static int ReadDerHeader(byte[] der, ref int pos, byte tag)
        {
            if (der[pos++] != tag)
            {
                throw new CryptographicException("Unexpected PEM content");
            }
            int length = der[pos++];
            if (length >= 0x80)
            {
                int count = length & 0x7F;
                length = 0;
                for (int i = 0; i < count; i++)
                {
                    length = (length << 8) | der[pos++];
                }
            }
            return length;
        }

        private static byte[] ReadDerInteger(byte[] der, ref int pos)
        {
            int length = ReadDerHeader(der, ref pos, 0x02);
            byte[] value = der.Skip(pos).Take(length).SkipWhile(b => b == 0).ToArray();
            pos += length;
            return value;
        }

        #endregion
    }
}
