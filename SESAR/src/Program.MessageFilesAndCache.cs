/*
 * Downloads the files attached to a received message and then does one of two things: in database
 * mode it stores each file through a file manager keyed by its SHA-512, and otherwise it moves the
 * file into a store folder and encrypts it there. It also restores encrypted message files into a
 * fresh temporary folder and checks them against expected hashes, and it builds file location
 * lists from a folder tree. It loads and saves an encrypted message cache in the database, in a
 * disk file, or both. The download method attaches its event handlers before starting the
 * download. Those handlers update the caller's shared `locations` list and `storeManifest`,
 * marking entries downloaded and recording final paths.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceProcess;
using SESAR.Helpers;
using SESARCore.Manager;
using SecureExchangesSDK.Models.Messenging;
using SecureExchangesSDK.Models.Transport;
using SecureExchangesSDK.Helpers;
using PermissionSet = System.Security.PermissionSet;
using SESAR.Config;
using SESAR.Models;
using Newtonsoft.Json;
using SESARCore.Models.Data;

namespace SESAR
{
    public partial class Program
    {

        /// <summary>
        /// Returns true when no file is left both unsuccessful and not decrypted. A file found
        /// already stored in the database is flagged Success and Uncrypted up front, so it counts
        /// as complete without being stored again. In disk mode, `locations` and `storeManifest`
        /// entries are marked downloaded by the per-file finish handler.
        /// </summary>
        private static bool DownloadMessageFile(SESARConfig instance, GetMessageResponse response, string downloadPath, string storePath, List<FileLocation> locations, StoreManifest storeManifest, bool uploadToHardDrive)
        {

            //Download files
            FileHelper downloadHelper = new FileHelper();
            Stopwatch downloadTimer = new Stopwatch();
            instance.WriteVerbose(string.Format("Start download files for {0} - {1}", response.Subject, response.MessageId));
            downloadTimer.Start();
            ConcurrentBag<string> filesToUpload = new ConcurrentBag<string>();
            SESARFileManager fileManager = null;
            // Database mode applies only when the database is enabled and the caller did not ask
            // for the hard drive. Otherwise `fileManager` stays null and every handler takes the
            // disk branch.
            if (!instance.IgnoreDatabase && !uploadToHardDrive)
            {
                fileManager = new SESARFileManager(instance);

            }
            // Names are cleaned before PrepareFileToDownload, so the prepared download paths use
            // the cleaned names.
            foreach (FileMetaData file in response.FilesMetaData.Files)
            {
                file.RealFileName = ReplaceRepeatOccurrence(file.RealFileName, "signed_", true);
                file.RealFileName = RemoveInvalidChars(file.RealFileName);
                // Long names are cut to 57 characters and the extension is appended again. For
                // example, an 80-character name ending in ".pdf" becomes its first 57 characters
                // plus ".pdf", which is 61 characters.
                if (file.RealFileName.Length > 60)
                {
                    file.RealFileName = file.RealFileName.Substring(0, 57) + Path.GetExtension(file.RealFileName);
                }
            }
            List<DownloadedFileWithMetaData> downloadedFiles = downloadHelper.PrepareFileToDownload(response.FilesMetaData, downloadPath);

            if (!instance.IgnoreDatabase && !uploadToHardDrive)
            {
                foreach (DownloadedFileWithMetaData file in downloadedFiles)
                {
                    Exception ex = null;


                    // This lookup is not inside the try below, so a database error raised here
                    // propagates to the caller instead of going through ManageDBException.
                    fs_files storedFile = fileManager.GetFs_Files(file.SHA512, out ex);
                    if (ex != null)
                    {
                        throw ex;
                    }

                    // A hash unknown to the database is queued, and the finish handler uploads
                    // only queued hashes once that file has downloaded.
                    if (storedFile == null)
                    {
                        filesToUpload.Add(file.SHA512);
                    }
                    else
                    {
                        // Only the first location with this hash that is not yet downloaded is
                        // marked. When the same content appears at several locations, each stored
                        // or finished copy claims one entry.
                        FileLocation location = locations.Find(item => item.FileHash == file.SHA512 && !item.IsDownloaded);
                        if (location != null)
                        {
                            location.IsDownloaded = true;
                        }
                        file.FileState = State.Success;
                        file.Uncrypted = true;
                    }

                }
                try
                {
                    if (fileManager == null)
                    {
                        fileManager = new SESARFileManager(instance);
                    }

                }
                catch (Exception ex)
                {
                    ManageDBException(instance, ex, "Error with DB during message file download. ");
                    return false;
                }
            }

            // The next two handlers only log failures; the completeness check after the download
            // decides whether the message is retried.
            downloadHelper.DownloadFileError_event += (file, ex) =>
            {
                instance.WriteVerbose("Error in download for file " + file.FileName + ", " + ex.ToString(), true, true,
                    SecureExchangesSDK.SecureExchanges.MessengingLogRequestType.Error, (int)EventIDSESAR.FileDownload, true, EventLogEntryType.Error);
            };
            downloadHelper.DownloadChunkErorr_Event += (chunk, url, filename) =>
            {
                instance.WriteVerbose(string.Format("Unable to download chunk {0} of file {1} at url {2}", chunk, filename, url), true, true,
                    SecureExchangesSDK.SecureExchanges.MessengingLogRequestType.Error, (int)EventIDSESAR.FileDownload);
            };
            // Runs once per downloaded file. Any exception is logged and passed to
            // ManageDBException rather than rethrown, so one failing file does not stop the
            // handler for the others.
            downloadHelper.DownloadFinish_event += (file) =>
            {
                try
                {

                    if (!instance.IgnoreDatabase && !uploadToHardDrive)
                    {
                        if (filesToUpload.Contains(file.SHA512))
                        {
                            FileLocation found = locations.Find(item => (item.FileHash == file.SHA512) && !item.IsDownloaded);
                            // Blocks on the store task, and a failure comes back as a returned
                            // exception that is then thrown into the catch below. The location is
                            // marked downloaded only after a successful store.
                            Exception ex = fileManager.StoreFile(file.FilePath, instance.DBKey, file.SHA512).Result;
                            if (ex != null)
                            {
                                throw ex;
                            }
                            if (found != null)
                            {
                                found.IsDownloaded = true;
                            }
                        }
                    }
                    else
                    {
                        // The disk branch does not use the queued hashes, so it hashes the file on
                        // disk to match it to a location.
                        string fileHash = CryptoHelper.GetSHA512OfFile(file.FilePath);
                        FileLocation found = locations.Find(item => (item.FileHash == fileHash) && !item.IsDownloaded);

                        if (found != null)
                        {
                            // The location's relative directory is appended to the store path by
                            // plain concatenation. For example, "C:\store" plus "\sub" gives
                            // "C:\store\sub". A relative part such as "\..\x" resolves outside the
                            // store, so the file is left in the temp folder and its location stays
                            // not downloaded.
                            string fullPath = storePath + found.AbsolutePath;
                            if (!IsPathInsideFolder(storePath, fullPath))
                            {
                                instance.WriteVerbose("File location " + found.AbsolutePath + " for file " + file.FileName + " is outside the store folder " + storePath + ", file was not moved", true, true,
                                    SecureExchangesSDK.SecureExchanges.MessengingLogRequestType.Error, (int)EventIDSESAR.DownloadMessageFile, true, EventLogEntryType.Error);
                                return;
                            }
                            // An existing directory is reused, so several files of one message can
                            // land in the same folder.
                            if (!Directory.Exists(fullPath))
                            {
                                Directory.CreateDirectory(fullPath);
                            }
                            else
                            {
                                instance.WriteVerbose("Directory " + fullPath + " already exist use the directory");
                            }
                            string fileName = Path.GetFileName(file.FilePath);
                            // A file named as one of the service's own files takes the "<guid>_" name
                            // that its manifest entry was given when the messenging was read.
                            if (IsServiceFileName(fileName))
                            {
                                fileName = Path.GetFileName(found.FileName);
                            }
                            string filePathDest = Path.Combine(fullPath, fileName);

                            // When a file of the same name is already there, identical content is
                            // not copied again. Different content is written under a new name
                            // built from a GUID, an underscore and the extension, for example "<32
                            // hex chars>_.pdf".
                            bool copyFile = true;
                            string hashFile2KeepCopy = string.Empty;
                            string hashFile2Copy = string.Empty;
                            //If file allready exist and ar the same no need to replace it
                            if (File.Exists(filePathDest))
                            {
                                hashFile2KeepCopy = CryptoHelper.GetSHA512OfFile(filePathDest);
                                hashFile2Copy = CryptoHelper.GetSHA512OfFile(file.FilePath);
                                if (string.Compare(hashFile2KeepCopy, hashFile2Copy, true) != 0)
                                {
                                    string rename = Path.Combine(fullPath, Guid.NewGuid().ToString("N") + "_" + Path.GetExtension(Path.GetFileName(file.FilePath)));
                                    instance.WriteVerbose("File already exist with same name, we rename that file " + filePathDest + " to " + rename);
                                    filePathDest = rename;

                                }
                                else
                                {
                                    copyFile = false;
                                }

                            }
                            if (copyFile)
                            {
                                instance.WriteVerbose("Move file from temp " + file.FilePath + " to " + filePathDest);
                                MoveFileAndInheritPermissions(instance, file.FilePath, filePathDest);
                            }
                            else
                            {
                                instance.WriteVerbose("File " + filePathDest + " and " + file.FilePath + " are identical " + hashFile2KeepCopy + " && " + hashFile2Copy + " file is not move");
                            }
                            // The manifest entry with this hash receives the final path, including
                            // any renamed path, so later readers of the manifest find the file
                            // where it actually landed.
                            FileLocation fileLocFound = storeManifest.FilesLocation.Find(x => x.FileHash == fileHash);
                            if (fileLocFound != null)
                            {
                                fileLocFound.FullPath = filePathDest;
                                fileLocFound.IsDownloaded = true;
                                instance.WriteVerbose("Flags " + filePathDest + " has sucess");
                            }
                            found.IsDownloaded = true;
                        }
                        else
                        {
                            instance.WriteVerbose("No file location found for file " + file.FileName + ", file was not downloaded. SESAR client do not provide valid file location " + file.FilePath + " - " + fileHash + " - " + JsonConvert.SerializeObject(locations));
                        }


                    }
                }
                catch (Exception ex)
                {
                    instance.WriteVerbose(ex.ToString(), true, true, SecureExchangesSDK.SecureExchanges.MessengingLogRequestType.Error, (int)EventIDSESAR.DownloadMessageFile, true, EventLogEntryType.Error);
                    ManageDBException(instance, ex, "Error during msg synchronisation ");
                }
            };
            // Runs after the downloads. The temp download folder is removed, and a failed delete
            // is only logged. In disk mode the store folder is then encrypted. The finally block
            // always logs the elapsed time.
            downloadHelper.DownloadsFinish_event += (files) =>
            {

                try
                {
                    downloadTimer.Stop();
                    if (Directory.Exists(downloadPath))
                    {
                        try
                        {
                            Directory.Delete(downloadPath, true);
                        }
                        catch (Exception ex)
                        {
                            instance.WriteVerbose("Unable to delete the temp directory " + downloadPath + ", it will be cleaned later");
                        }
                    }
                    if (instance.IgnoreDatabase || uploadToHardDrive)
                    {
                        EncryptFileLocally(instance, storePath);


                    }
                }
                finally
                {
                    instance.WriteVerbose(string.Format("Download files for {0} - {1} took {2} milliseconds", response.Subject, response.MessageId, downloadTimer.Elapsed.TotalMilliseconds));
                    instance.WriteVerbose(string.Format("Message remaining in progress {0}", instance.MessageReadInProgress));

                }

            };



            // The handlers must already be attached at this point, because they do the storing,
            // moving and marking for each file.
            downloadHelper.DownloadSecureFiles(response.FilesMetaData, downloadedFiles);
            //check if all file are downloaded.
            bool messageCompleteProcess = !downloadedFiles.Any(file => !file.Success && !file.Uncrypted);
            if (!messageCompleteProcess)
            {
                // The listing uses a wider filter than the completeness check: it names every file
                // that is not both successful and decrypted.
                List<DownloadedFileWithMetaData> problemDownloadedFiles = downloadedFiles.FindAll(file => !file.Success || !file.Uncrypted);
                if (problemDownloadedFiles != null && problemDownloadedFiles.Any())
                {
                    string fileListInError = string.Join(",", problemDownloadedFiles.ConvertAll(x => x.FileName).ToList());

                    instance.WriteVerbose("Some files did not download correctly. A new attempt will be made during the next pass. The relevant message is: subject : " + response.Subject + ". The files are " + fileListInError,
                        true, true, SecureExchangesSDK.SecureExchanges.MessengingLogRequestType.Error, (int)EventIDSESAR.FileDownload, true, EventLogEntryType.Error);
                }
            }
            // False is returned so the message is attempted again on a later pass, as the log
            // message above states.
            return messageCompleteProcess;
        }

        /// <summary>True for the names of the service's own files of a message folder (case ignored).</summary>
        private static bool IsServiceFileName(string fileName)
        {
            return string.Compare(fileName, _manifestFileName, true) == 0 || string.Compare(fileName, _emailSentFileName, true) == 0;
        }

        /// <summary>
        /// Both paths are made absolute, stripped of trailing separators and given exactly one, so
        /// the check compares whole folder names. For example, "C:\store2\" does not start with
        /// "C:\store\" and is rejected, while the store folder itself counts as inside. An empty
        /// path stands for the current directory, and case is ignored.
        /// </summary>
        private static bool IsPathInsideFolder(string basePath, string candidatePath)
        {
            char[] separators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath).TrimEnd(separators) + Path.DirectorySeparatorChar;
            string candidateFull = Path.GetFullPath(string.IsNullOrEmpty(candidatePath) ? "." : candidatePath).TrimEnd(separators) + Path.DirectorySeparatorChar;
            return candidateFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Encrypts every plain file under the store path and deletes each original whose
        /// encryption reported success. With neither key configured it returns at once.
        /// </summary>
        private static void EncryptFileLocally(SESARConfig instance, string storePath)
        {

            if (string.IsNullOrEmpty(instance.PrivateAESKey) && string.IsNullOrEmpty(instance.XmlPublicMessengingFileKey)) { return; }

            // Already encrypted outputs and the manifest are skipped, so running this again does
            // not encrypt them twice. The extension test is case-sensitive.
            string[] filesToProcess = Directory.GetFiles(storePath, "*.*", SearchOption.AllDirectories)
                .Where(f => !f.EndsWith(".sek") && !f.EndsWith(".see") && !f.EndsWith(".secf") && (string.Compare(Path.GetFileName(f), _manifestFileName, true) != 0)).ToArray();
            SEEHelper seeHelper = new SEEHelper();
            foreach (string file in filesToProcess)
            {
                try
                {
                    bool result = false;
                    // The AES key takes precedence, producing ".secf" files, and the public key is
                    // used only when no AES key is set. A failure on one file is logged and the
                    // loop moves on to the next.
                    if (!string.IsNullOrEmpty(instance.PrivateAESKey))
                    {
                        result = CryptoHelper.EncryptSecfFile(file, instance.AESKEY, instance.AESIV);
                    }
                    else
                    {
                        result = seeHelper.CreateSeeFile(file, instance.XmlPublicMessengingFileKey, true).Result;
                    }
                    if (result)
                    {
                        File.Delete(file);
                    }


                }
                catch (Exception ex)
                {
                    instance.WriteVerbose(ex.ToString(), true, true, SecureExchangesSDK.SecureExchanges.MessengingLogRequestType.Error, (int)EventIDSESAR.EncryptFileLocally, notify: false);
                }
            }

        }
        /// <summary>
        /// Restores the top-level files of `path` into a new GUID-named folder under the received
        /// folder, which is returned through `rootTempDir` even on failure. It returns false with
        /// `ex` set on the first file that cannot be decrypted. It also returns false if any
        /// expected hash is missing from the restored files.
        /// </summary>
        private static bool UnencryptFilesAndMoveToTemporaryDirectory(SESARConfig instance, string path, List<FileLocation> filesLocation, out string rootTempDir, out Exception ex)
        {
            ex = null;
            rootTempDir = Path.Combine(instance.PathReceivedFolder, Guid.NewGuid().ToString());
            CreateTempDirWithPermission(rootTempDir);
            foreach (var file in Directory.GetFiles(path))
            {
                if (MimeHelper.IsSecfFile(file))
                {
                    try
                    {
                        string fileName = Path.GetFileName(file);

                        //On tente avec l'ecryption par AES que l'on connait
                        if (!string.IsNullOrEmpty(instance.PrivateAESKey))
                        {
                            try
                            {
                                bool res = CryptoHelper.DecryptSecfFile(file, rootTempDir, instance.AESKEY, instance.AESIV);
                                if (File.Exists(Path.Combine(rootTempDir, fileName.Replace(".secf", string.Empty))) & res) { continue; }
                            }
                            catch (Exception) { }
                        }

                        // The key file sits beside the encrypted file. It holds Base64 RSA
                        // ciphertext of a JSON object carrying the Base64 key and IV, decrypted
                        // with the private files key.
                        var sekFilePath = Path.Combine(Path.GetDirectoryName(file), _keySekFileName);
                        if (File.Exists(sekFilePath))
                        {
                            Keys sekKeys = JsonConvert.DeserializeObject<Keys>(CryptoHelper.DecryptRSAContentToString(instance.XmlPrivateFilesKey, System.Convert.FromBase64String(File.ReadAllText(sekFilePath)), true));
                            byte[] IV = System.Convert.FromBase64String(sekKeys.Base64IV);
                            byte[] key = System.Convert.FromBase64String(sekKeys.Base64Key);

                            CryptoHelper.DecryptSecfFile(file, rootTempDir, key, IV);

                        }
                        else
                        {
                            throw new Exception("Missing key file");
                        }
                    }
                    catch (Exception exception)
                    {
                        ex = exception;
                        instance.WriteVerbose("Unable to unencrypt the file " + file);
                        return false;
                    }
                }
                else if (MimeHelper.IsSeeFile(file) && !string.IsNullOrEmpty(instance.XmlPrivateFilesKey))
                {
                    try
                    {
                        SecureExchangesSDK.Helpers.SEEHelper seeHelper = new SecureExchangesSDK.Helpers.SEEHelper();
                        bool success = seeHelper.UnEncryptSeeFile(file, rootTempDir, instance.XmlPrivateFilesKey, true).Result;
                        if (!success)
                        {
                            instance.WriteVerbose("Wrong key or unable to unencrypt the file " + file);
                            throw new Exception("Invalid key");
                        }
                    }
                    catch (Exception exception)
                    {
                        ex = exception;
                        instance.WriteVerbose("Unable to restore the file " + file);
                        return false;
                    }
                }
                else
                {
                    // Unencrypted files, including the key file and the manifest, are copied
                    // unchanged. File.Copy throws if the name already exists in the temp folder.
                    File.Copy(file, Path.Combine(rootTempDir, Path.GetFileName(file)));
                }
            }
            var filesDest = Directory.GetFiles(rootTempDir);
            var fileHashes = new List<string>();
            // The check is one-directional and ignores case: every expected hash must appear among
            // the restored files, while extra files in the temp folder are allowed.
            filesDest.ToList().ForEach(item => fileHashes.Add(CryptoHelper.GetSHA512OfFile(item)));
            foreach (var fileLocation in filesLocation)
            {
                if (fileHashes.Count(x => string.Compare(x, fileLocation.FileHash, true) == 0) == 0)
                {
                    instance.WriteVerbose("The file '" + fileLocation.FileName + "' is not found in tempPath");
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Walks every file under `path` recursively and adds a location for each one to
        /// `filesLocation`. When both Base64 key strings are set, each file is first encrypted to a
        /// ".secf" copy beside it and the plain file is deleted. Directory.GetFiles returns its
        /// list before the loop starts, so the new ".secf" files are not visited again.
        /// </summary>
        public static void FillFilesStructure(SESARConfig instance, string root, string path, List<FileLocation> filesLocation)
        {
            foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
            {
                var encryptedFile = file;


                instance.WriteVerbose("Process file " + file);
                if (instance.FileCryptedBase64Key != null && instance.FileCryptedBase64Iv != null)
                {
                    instance.WriteVerbose("Start encrypting file: " + file);
                    var fileName = Path.GetFileName(file);
                    // The encrypted copy is written beside the file, under its name plus ".secf".
                    encryptedFile = Path.Combine(Path.GetDirectoryName(file), fileName + ".secf");
                    CryptoHelper.EncryptFile(file, encryptedFile, instance.FileCryptedKey, instance.FileCryptedIv);
                    File.Delete(file);
                }
                instance.WriteVerbose("Looking for the hash");
                // The hash and recorded name are those of the file that remains, which is the
                // encrypted copy when encryption ran.
                string hash = CryptoHelper.GetSHA512OfFile(encryptedFile);
                // Every occurrence of the root text is removed from the directory. For example,
                // root "C:\out" and file "C:\out\a\b.txt" give AbsolutePath "\a" and FileName
                // "b.txt.secf" when encrypting.
                string relativeDirectory = Path.GetDirectoryName(file).Replace(root, "");
                instance.WriteVerbose("Path : " + relativeDirectory);
                filesLocation.Add(new FileLocation { AbsolutePath = relativeDirectory, FileHash = hash, FullPath = encryptedFile, FileName = Path.GetFileName(encryptedFile) });
            }
        }



        private static string GetCacheFileLocation(SESARConfig instance)
        {
            // One cache file per configuration. For example, config name "My Config" gives
            // "cache_My_Config" in the received folder.
            return Path.Combine(instance.PathReceivedFolder, "cache_" + GetLegalFileName(instance.ConfigName));
        }

        /// <summary>
        /// Loads the database cache first when the database is enabled, then merges the disk cache
        /// file if one exists. Any failure is logged and whatever was gathered so far is returned,
        /// which can be null when the database read failed.
        /// </summary>
        private static List<SEMessenging> LoadCache(SESARConfig instance, out bool diskCacheWasUsed)
        {
            diskCacheWasUsed = false;
            List<SEMessenging> globalCache = null;
            try
            {
                //Cache from database
                if (!instance.IgnoreDatabase)
                {
                    Exception ex = null;
                    globalCache = new CacheManager(instance).GetCache(instance.PKCSComKey, out ex);
                    if (ex != null)
                    {
                        throw ex;
                    }

                }
                //Cache from disk

                string cachePath = GetCacheFileLocation(instance);
                if (File.Exists(cachePath))
                {
                    byte[] key = null;
                    byte[] IV = null;

                    string content = File.ReadAllText(cachePath);
                    if (!string.IsNullOrEmpty(content))
                    {
                        MessengingListStore cache = JsonConvert.DeserializeObject<MessengingListStore>(content);
                        // The file stores the AES key and IV wrapped with RSA, so both are
                        // unwrapped with the same key that StoreCache used to wrap them.
                        key = CryptoHelper.DecryptRSAContent(instance.PKCSComKey, Convert.FromBase64String(cache.Key));
                        IV = CryptoHelper.DecryptRSAContent(instance.PKCSComKey, Convert.FromBase64String(cache.IV));
                        if (globalCache == null)
                        {
                            globalCache = new List<SEMessenging>();
                        }
                        var cacheFromFile = JsonConvert.DeserializeObject<List<SEMessenging>>(CryptoHelper.DecryptStringFromBytes(Convert.FromBase64String(cache.Messages), key, IV));
                        globalCache.AddRange(cacheFromFile);
                        // Duplicates are grouped on these five values and the first of each group
                        // is kept. Database entries are added first, so they win over disk
                        // entries.
                        globalCache = globalCache.GroupBy((m) => new { m.Message, m.CryptedFromEmailAddress, m.CryptedToEmailAddress, m.CreateDate, m.SecureTransportTrackingRecipientList }).Select((g) => g.First()).ToList();
                        // Set only after a non-empty file was fully decrypted and merged, so an
                        // empty or unreadable file leaves it false.
                        diskCacheWasUsed = true;
                    }
                }
                return globalCache;


            }
            catch (Exception ex)
            {
                instance.WriteVerbose("Unable to load cach file. Error message : " + ex.ToString());
                return globalCache;
            }

        }

        private static string GetLegalFileName(string fileName)
        {
            // Every invalid file name or path character and the space are replaced with "_". The
            // string " " is enumerated as its single character in the union.
            var invalidChars = Path.GetInvalidFileNameChars().Union(Path.GetInvalidPathChars()).Union(" ");
            foreach (var item in invalidChars)
            {
                fileName = fileName.Replace(item.ToString(), "_");
            }
            return fileName;
        }

        /// <summary>
        /// Each call encrypts the serialized messages with a fresh 32-byte key and 16-byte IV. The
        /// key and IV are stored wrapped with RSA using the communication key. The result goes to
        /// the database when it is enabled, otherwise to the disk cache file. Any failure returns
        /// false and is logged without the exception details.
        /// </summary>
        private static bool  StoreCache(SESARConfig instance, List<SEMessenging> messages)
        {
            try
            {


                byte[] randomKey = CryptoHelper.GenerateSecureRandomByteArray(32);
                byte[] randomIV = CryptoHelper.GenerateSecureRandomByteArray(16);

                MessengingListStore cache = new MessengingListStore
                {
                    Key = System.Convert.ToBase64String(CryptoHelper.EncryptRSAContent(instance.PKCSComKey, randomKey)),
                    IV = Convert.ToBase64String(CryptoHelper.EncryptRSAContent(instance.PKCSComKey, randomIV)),
                    Messages = CryptoHelper.EncryptStringToB64(JsonConvert.SerializeObject(messages), randomKey, randomIV)
                };
                if (!instance.IgnoreDatabase)
                {

                    Exception ex = new CacheManager(instance).StoreCacheInDB(cache);

                    if (ex != null)
                    {
                        throw ex;
                    }
                    instance.WriteVerbose("Cache successfully uploaded to the database.");
                }
                else
                {
                    string cachePath = GetCacheFileLocation(instance);

                    // The whole file is overwritten, so it always holds only the latest set of
                    // messages.
                    File.WriteAllText(cachePath, JsonConvert.SerializeObject(cache));

                    instance.WriteVerbose("Cache file " + Path.GetFullPath(cachePath) + " created successfull");
                }
                return true;

            }
            catch (Exception ex)
            {
                instance.WriteVerbose("Unable to create store cach file");
                return false;
            }
        }
       

    }

}
