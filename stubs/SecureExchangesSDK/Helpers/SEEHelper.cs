// Stand-in for the SecureExchanges SDK's SEEHelper: .see files, i.e. files encrypted for an RSA public key.
//
// .see format (integers little-endian):
//   4 bytes   "SEE1" (ASCII)
//   64 bytes  SHA-512 of the public key: its modulus bytes then its exponent bytes (big-endian, as in the
//             XML), so that a wrong key is told apart before anything is decrypted
//   4 bytes   N, the length of the wrapped key
//   N bytes   RSA-OAEP (SHA-1) of a random AES-256 key (32 bytes) followed by a random IV (16 bytes)
//   the rest  AES-256-CBC/PKCS7 of the plain file with that key and IV
// "a.txt" becomes "a.txt.see" beside it; decryption writes "a.txt" (the .see file's name without ".see",
// as the callers expect) into the given folder. Neither method deletes its input: the callers do.
// The work is done before the Task is returned (callers read the output right after the call).
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace SecureExchangesSDK.Helpers
{
    public class SEEHelper
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("SEE1");

        /// <summary>
        /// Writes filePath + ".see". overwrite: replace an existing .see file (else false is returned and
        /// it is left alone). chunkSize: bytes read at a time (0: 1 MB).
        /// </summary>
        public Task<bool> CreateSeeFile(string filePath, string xmlPublicKey, bool overwrite = false, long chunkSize = 0)
        {
            string seeFilePath = filePath + ".see";
            if (File.Exists(seeFilePath) && !overwrite)
            {
                return Task.FromResult(false);
            }
            byte[] key = CryptoHelper.GenerateSecureRandomByteArray(32);
            byte[] iv = CryptoHelper.GenerateSecureRandomByteArray(16);
            byte[] wrapped = CryptoHelper.EncryptRSAContent(xmlPublicKey, CryptoHelper.ConcatByteArray(key, iv));
            byte[] header = CryptoHelper.ConcatByteArray(Magic, KeyHash(xmlPublicKey), BitConverter.GetBytes(wrapped.Length), wrapped);
            FileStream output = null;
            try
            {
                using (FileStream input = File.OpenRead(filePath))
                using (Aes aes = CryptoHelper.CreateAes(key, iv, PaddingMode.PKCS7))
                using (ICryptoTransform transform = aes.CreateEncryptor())
                using (output = new FileStream(seeFilePath, FileMode.Create))
                {
                    output.Write(header, 0, header.Length);
                    CryptoHelper.Transform(input, output, transform, BufferSize(chunkSize));
                }
            }
            catch (Exception)
            {
                if (output != null)
                {
                    File.Delete(seeFilePath);
                }
                throw;
            }
            return Task.FromResult(true);
        }

        /// <summary>
        /// Writes the plain file into outputDirectory. False when the key does not open the file (wrong
        /// key, damaged content); no output is left then. checkKeyHash: compare the key's hash with the
        /// file's first and give false at once on a mismatch. chunkSize: bytes read at a time (0: 1 MB).
        /// </summary>
        public Task<bool> UnEncryptSeeFile(string seeFilePath, string outputDirectory, string xmlPrivateKey, bool checkKeyHash = false, long chunkSize = 0)
        {
            string outputFile = Path.Combine(outputDirectory, Path.GetFileName(seeFilePath).Replace(".see", ""));
            FileStream output = null;
            try
            {
                using (FileStream input = File.OpenRead(seeFilePath))
                {
                    BinaryReader reader = new BinaryReader(input);
                    byte[] hash = ReadHash(reader);
                    if (hash == null)
                    {
                        throw new InvalidDataException("Not a .see file: " + seeFilePath);
                    }
                    if (checkKeyHash && !hash.SequenceEqual(KeyHash(xmlPrivateKey)))
                    {
                        return Task.FromResult(false);
                    }
                    byte[] keyAndIv = CryptoHelper.DecryptRSAContent(xmlPrivateKey, reader.ReadBytes(reader.ReadInt32()));
                    using (Aes aes = CryptoHelper.CreateAes(keyAndIv.Take(32).ToArray(), keyAndIv.Skip(32).ToArray(), PaddingMode.PKCS7))
                    using (ICryptoTransform transform = aes.CreateDecryptor())
                    using (output = new FileStream(outputFile, FileMode.Create))
                    {
                        CryptoHelper.Transform(input, output, transform, BufferSize(chunkSize));
                    }
                }
            }
            catch (Exception ex)
            {
                if (output != null)
                {
                    File.Delete(outputFile);
                }
                if (ex is CryptographicException)
                {
                    return Task.FromResult(false);
                }
                throw;
            }
            return Task.FromResult(true);
        }

        /// <summary>
        /// True when the .see file was made for this public key (the private key works as well).
        /// </summary>
        public Task<bool> IsEncryptionKeyHashMatch(string seeFilePath, string publicKey)
        {
            using (FileStream input = File.OpenRead(seeFilePath))
            {
                byte[] hash = ReadHash(new BinaryReader(input));
                return Task.FromResult(hash != null && hash.SequenceEqual(KeyHash(publicKey)));
            }
        }

        /// <summary>
        /// Reads the magic and the key hash; null when the file is not a .see file.
        /// </summary>
        private static byte[] ReadHash(BinaryReader reader)
        {
            if (!reader.ReadBytes(Magic.Length).SequenceEqual(Magic))
            {
                return null;
            }
            return reader.ReadBytes(64);
        }

        private static byte[] KeyHash(string xmlKey)
        {
            RSAParameters p;
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(xmlKey);
                p = rsa.ExportParameters(false);
            }
            using (SHA512 sha = SHA512.Create())
            {
                return sha.ComputeHash(CryptoHelper.ConcatByteArray(p.Modulus, p.Exponent));
            }
        }

        private static int BufferSize(long chunkSize)
        {
            return chunkSize > 0 ? (int)Math.Min(chunkSize, int.MaxValue) : 1048576;
        }
    }
}
