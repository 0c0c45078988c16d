/*
 * Stores the files of each instance in MongoDB GridFS, deduplicated by SHA-512 within each
 * instance. FindFile matches both the file name, which is the hash, and metadata.ConfigName.
 * Because of that, the same content stored by two instances becomes two separate files. Store
 * writes the IV, then the GZip output passed through an AES encryptor. Download reads the same
 * layers back in reverse order and deletes any partial output file. The public methods wrap these
 * two and return the exception instead of throwing; the Task-returning ones run on the thread pool
 * and complete with that exception as their result.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.GridFS;
using SecureExchangesSDK.Helpers;
using SESARCore.Config;
using SESARCore.Models.Data;
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace SESARCore.Manager
{
    /// <summary>
    /// The files of the instance in GridFS (bucket "fs"), named by the SHA-512 of their content,
    /// with metadata { ConfigName, FileName }. Stored content: a 16-byte IV, then the file
    /// compressed with GZip and encrypted with AES-256-CBC (PKCS7) with the given key (DBKey).
    /// </summary>
    public class SESARFileManager : BaseManager
    {
        public SESARFileManager(BaseSESARConfig instance) : base(instance)
        {
        }

        /// <summary>The stored file of this hash, null when there is none.</summary>
        public fs_files GetFs_Files(string sha512, out Exception error)
        {
            error = null;
            try
            {
                GridFSFileInfo info = FindFile(sha512);
                if (info == null)
                {
                    return null;
                }
                // Metadata values that are missing or not strings come back as null.
                BsonDocument metadata = info.Metadata ?? new BsonDocument();
                return new fs_files
                {
                    Id = info.Id,
                    Filename = info.Filename,
                    Length = info.Length,
                    UploadDate = info.UploadDateTime,
                    ConfigName = metadata.GetValue("ConfigName", BsonNull.Value).IsString ? metadata["ConfigName"].AsString : null,
                    FileName = metadata.GetValue("FileName", BsonNull.Value).IsString ? metadata["FileName"].AsString : null
                };
            }
            catch (Exception ex)
            {
                error = ex;
                return null;
            }
        }

        /// <summary>Stores the file under its hash, unless a file of that hash is already stored. Returns the error.</summary>
        public Task<Exception> StoreFile(string filePath, byte[] key, string sha512)
        {
            // The caller's hash is trusted as given, and the metadata file name is the last part
            // of the path.
            return Task.Run(() => Store(filePath, key, sha512, Path.GetFileName(filePath)));
        }

        /// <summary>Stores a file of the store folder (migration), encrypted with DBKey. Returns the error.</summary>
        public Exception UploadFileToDB(string filePath, string fileName)
        {
            try
            {
                // The hash is computed from the file itself, and the key is the instance's DBKey.
                return Store(filePath, Instance.DBKey, CryptoHelper.GetSHA512OfFile(filePath), fileName);
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        /// <summary>Writes the stored file of this hash, decrypted with the key, to destinationPath. Returns the error.</summary>
        public Task<Exception> DownloadFile(string fileHash, string destinationPath, byte[] key)
        {
            return Task.Run(() => Download(fileHash, destinationPath, key));
        }

        private Exception Store(string filePath, byte[] key, string sha512, string fileName)
        {
            try
            {
                // When a file with this hash already exists for this ConfigName, nothing is
                // written and the call counts as a success, even when the key differs from the one
                // used before.
                if (FindFile(sha512) != null)
                {
                    return null;
                }
                GridFSUploadOptions options = new GridFSUploadOptions
                {
                    Metadata = new BsonDocument { { "ConfigName", ConfigName ?? string.Empty }, { "FileName", fileName ?? string.Empty } }
                };
                using (Aes aes = Aes.Create())
                {
                    // The Key setter accepts 16, 24 or 32 bytes; any other length throws, and that
                    // exception is returned. A new random IV is generated for each file.
                    aes.Key = key;
                    aes.GenerateIV();
                    using (GridFSUploadStream upload = Bucket().OpenUploadStream(sha512, options))
                    {
                        // The IV is written in clear as the first 16 bytes, which is where
                        // Download reads it back.
                        upload.Write(aes.IV, 0, aes.IV.Length);
                        using (ICryptoTransform encryptor = aes.CreateEncryptor())
                        using (CryptoStream crypto = new CryptoStream(upload, encryptor, CryptoStreamMode.Write, true))
                        {
                            // Both streams leave their inner stream open. Disposing the GZip
                            // stream at the end of this block writes the compressed tail into the
                            // crypto stream, and FlushFinalBlock then adds the PKCS7 padding.
                            // Running them in the other order would cut off the end of the
                            // compressed data.
                            using (GZipStream gzip = new GZipStream(crypto, CompressionMode.Compress, true))
                            using (FileStream input = File.OpenRead(filePath))
                            {
                                input.CopyTo(gzip);
                            }
                            crypto.FlushFinalBlock();
                        }
                        // Closing the upload stream completes the GridFS file, which makes it
                        // findable by FindFile.
                        upload.Close();
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        private Exception Download(string fileHash, string destinationPath, byte[] key)
        {
            try
            {
                GridFSFileInfo info = FindFile(fileHash);
                if (info == null)
                {
                    // A missing file is returned as FileNotFoundException, not thrown, and nothing
                    // is written to the destination.
                    return new FileNotFoundException("No file of this hash is stored in the database.", fileHash);
                }
                try
                {
                    using (GridFSDownloadStream download = Bucket().OpenDownloadStream(info.Id))
                    {
                        byte[] iv = new byte[16];
                        int read = 0;
                        // Read can return fewer bytes than asked for, so it loops until all 16 IV
                        // bytes are read; a 0 means the stream ended first.
                        while (read < iv.Length)
                        {
                            int n = download.Read(iv, read, iv.Length - read);
                            if (n == 0)
                            {
                                throw new InvalidDataException("The stored file is too short.");
                            }
                            read += n;
                        }
                        using (Aes aes = Aes.Create())
                        using (ICryptoTransform decryptor = aes.CreateDecryptor(key, iv))
                        using (CryptoStream crypto = new CryptoStream(download, decryptor, CryptoStreamMode.Read, true))
                        using (GZipStream gzip = new GZipStream(crypto, CompressionMode.Decompress))
                        using (FileStream output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write))
                        {
                            gzip.CopyTo(output);
                        }
                    }
                }
                catch (Exception)
                {
                    // A half-written output is deleted before the exception is rethrown to the
                    // outer catch, which returns it.
                    if (File.Exists(destinationPath))
                    {
                        File.Delete(destinationPath);
                    }
                    throw;
                }
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        private GridFSBucket Bucket()
        {
            // A new bucket is built on each call with default options, which means the "fs"
            // bucket.
            return new GridFSBucket(Database);
        }

        private GridFSFileInfo FindFile(string sha512)
        {
            // A null ConfigName is matched as an empty string, the same value Store writes into
            // the metadata.
            FilterDefinition<GridFSFileInfo> filter = Builders<GridFSFileInfo>.Filter.Eq(f => f.Filename, sha512)
                & Builders<GridFSFileInfo>.Filter.Eq("metadata.ConfigName", ConfigName ?? string.Empty);
            using (IAsyncCursor<GridFSFileInfo> cursor = Bucket().Find(filter))
            {
                return cursor.FirstOrDefault();
            }
        }
    }
}
