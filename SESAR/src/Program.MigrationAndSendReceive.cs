/*
 * Moves locally stored messages into the database during migration, and runs the send and receive
 * cycle that carries files as Secure Exchanges messages announced through messenging records.
 * Migration decrypts legacy .see and .secf files with the configured RSA private key or AES keys,
 * hashes and measures the plain files, and re-encrypts message files in memory with the database
 * key and a fresh IV. Sending packs every file found under the send folder into one message, puts
 * its URL, a JSON manifest and the password into an encrypted callback posted as messenging from
 * the serial to itself, and only then deletes the local files. Receiving decrypts that callback
 * and hands the message to ReadMessage. A shared counter of reads in progress on the config lets
 * the wait helpers throttle and drain reads.
 */
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.ServiceProcess;
using System;
using System.Collections.Generic;
using System.Linq;
using SecureExchangesSDK.Helpers;
using SecureExchangesSDK.SecureExchanges;
using SESAR.Config;
using SESAR.Helpers;
using SecureExchangesSDK.Models.Answer;
using SecureExchangesSDK.Models.Args;
using Newtonsoft.Json;
using SecureExchangesSDK.Models.Enum;
using SecureExchangesSDK.Models.Transport;
using SESAR.Models;
using System.Collections.Concurrent;
using System.Configuration.Install;
using SecureExchangesSDK.Models.Messenging;

namespace SESAR
{
    public partial class Program
    {
        #region Migration

        #region Migration V3.1

        /// <summary>
        /// Migrates files from hard drive to the database.
        /// </summary>
        /// <returns>Returns if the migration was a success or not.</returns>
        private static bool MigrateMessagesInHardDriveToDB(SESARConfig instance, string directoryPath)
        {
            // The start and end banners go to the local log only, so each migration run can be
            // found as one block.
            SESAR.Helpers.LogHelper.WriteVerbose(instance, "|||||||||||| START MIGRATION TO DB PROCESS |||||||||||||||", verboseDebug: false, isErrorLog: false, messengingLogrequestType: MessengingLogRequestType.SaveToLocal);

            // A missing directory counts as success: with nothing to migrate, the method returns
            // true and the end banner is not written.
            bool migrationTasksResult = true;
            if (!Directory.Exists(directoryPath))
            {
                SESAR.Helpers.LogHelper.WriteVerbose(instance, $"No migration occured for this directory since it does not exist. Path : {directoryPath}", verboseDebug: false, isErrorLog: false, messengingLogrequestType: MessengingLogRequestType.SaveToLocal);
                return migrationTasksResult;
            }
            else
            {
                // The whole outcome comes from ExecuteMigrationOfDirectory; this method only adds
                // logging around it and passes its boolean through.
                migrationTasksResult = ExecuteMigrationOfDirectory(instance, directoryPath);
            }

            try
            {
                // On failure only log lines are written here; the local message repository is left
                // in place.
                if (!migrationTasksResult)
                {
                    SESAR.Helpers.LogHelper.WriteVerbose(instance, "An error occured during migration.", verboseDebug: false, isErrorLog: false, messengingLogrequestType: MessengingLogRequestType.SaveToLocal);
                    SESAR.Helpers.LogHelper.WriteVerbose(instance, "Local message repository was not deleted due to an error during migration.", verboseDebug: false, isErrorLog: false, messengingLogrequestType: MessengingLogRequestType.SaveToLocal);
                }
            }
            catch (Exception ex)
            {
                ManageDBException(instance, ex, $"Error while finalizing migration to DB. ");
            }

            SESAR.Helpers.LogHelper.WriteVerbose(instance, "|||||||||||| MIGRATION TO DB ENDED |||||||||||||||", verboseDebug: false, isErrorLog: false, messengingLogrequestType: MessengingLogRequestType.SaveToLocal);

            // Callers get true both when the directory was absent and when every migration task
            // succeeded.
            return migrationTasksResult;
        }

        /// <summary>
        /// Decrypts the old format file that was store on the hard drive of the client's computer.
        /// </summary>
        /// <param name="filePath">File path to decrypt</param>
        /// <param name="unencryptedFilePathDirectory">Directory where the file will be decrypted.</param>
        /// <param name="occurredEx">Exception</param>
        /// <param name="keyFile">Path to the key file</param>
        /// <returns></returns>
        public static string DecryptFileForMigration(SESARConfig instance, string filePath, string unencryptedFilePathDirectory, out string fileHash, out long fileSize, out Exception occurredEx, string keyFile = "")
        {
            // The out values are reset first, so every early return leaves an empty hash, zero
            // size and no exception unless a branch sets them.
            fileHash = string.Empty;
            fileSize = 0;
            occurredEx = null;
            try
            {
                // The extension test is case-insensitive, so "MSG.SEE" takes the same path as
                // "msg.see".
                if (string.Compare(Path.GetExtension(filePath), ".see", true) == 0)
                {
                    // Without the private key no .see file can be opened; this is the only branch
                    // that returns null, and occurredEx stays null.
                    if (string.IsNullOrEmpty(instance.XmlPrivateFilesKey))
                    {
                        SESAR.Helpers.LogHelper.WriteVerbose(instance, "XML private key for decryption cannot be null. File: " + filePath, verboseDebug: false, isErrorLog: false, messengingLogrequestType: MessengingLogRequestType.SaveToLocal);
                        return null;
                    }

                    // Replace removes every ".see" in the name, so "report.txt.see" gives
                    // "report.txt", the name the decrypted copy is expected to have in the target
                    // directory.
                    var fileName = Path.GetFileName(filePath).Replace(".see", "");
                    var unencryptedFile = Path.Combine(unencryptedFilePathDirectory, fileName);

                    var seeHelper = new SEEHelper();
                    // The asynchronous decryption is blocked on with Result, so this method stays
                    // synchronous.
                    var result = seeHelper.UnEncryptSeeFile(filePath, unencryptedFilePathDirectory, instance.XmlPrivateFilesKey).Result;

                    if (result == true)
                    {
                        FileInfo file = new FileInfo(unencryptedFile);
                        // Hash and size describe the decrypted file, not the encrypted one.
                        fileHash = CryptoHelper.GetSHA512OfFile(unencryptedFile);
                        fileSize = file.Length;

                        return unencryptedFile;
                    }
                    else
                    {
                        // A failed .see decryption records an exception and falls through to the
                        // final return of an empty string.
                        occurredEx = new Exception($"Unable to unencrypt the file {filePath}");
                    }
                }
                else if (string.Compare(Path.GetExtension(filePath), ".secf", true) == 0)
                {
                    var keys = new Keys();
                    // An absent key file, including the default empty path, means the AES key and
                    // IV from the configuration are used; otherwise the key file holds Base64 text
                    // of an RSA-encrypted JSON Keys object.
                    if (!File.Exists(keyFile))
                    {
                        keys.Base64IV = Convert.ToBase64String(instance.AESIV);
                        keys.Base64Key = Convert.ToBase64String(instance.AESKEY);
                    }
                    else
                    {
                        // Unlike ReencryptSecfFile, this branch does not check for an empty
                        // private key first; a failure to decrypt the key file is caught below and
                        // reported through occurredEx.
                        keys = JsonConvert.DeserializeObject<Keys>(CryptoHelper.DecryptRSAContentToString(instance.XmlPrivateFilesKey, Convert.FromBase64String(File.ReadAllText(keyFile))));
                    }

                    var fileName = Path.GetFileName(filePath).Replace(".secf", "");
                    var unencryptedFile = Path.Combine(unencryptedFilePathDirectory, fileName);

                    // DecryptSecfFile writes the plain file straight to the target path and
                    // reports success as a boolean.
                    var result = DecryptSecfFile(instance, filePath, unencryptedFile, keys);

                    if (result == true)
                    {
                        FileInfo file = new FileInfo(unencryptedFile);
                        fileHash = CryptoHelper.GetSHA512OfFile(unencryptedFile);
                        fileSize = file.Length;

                        return unencryptedFile;
                    }

                    // A failed .secf decryption returns an empty string with occurredEx still null.
                    // The failure is only logged inside DecryptSecfFile.
                    return string.Empty;
                }
                else
                {
                    // A file with any other extension is taken as already plain: no copy is made
                    // and the input path itself is returned with its hash and size.
                    FileInfo file = new FileInfo(filePath);
                    fileHash = CryptoHelper.GetSHA512OfFile(filePath);
                    fileSize = file.Length;

                    return filePath;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from hashing or reading the key file, is logged
                // locally and handed back through occurredEx with an empty-string result.
                SESAR.Helpers.LogHelper.WriteVerbose(instance, "Error while analyzing file for migration. Error Message: " + ex.ToString(), verboseDebug: false, isErrorLog: false, messengingLogrequestType: MessengingLogRequestType.SaveToLocal);
                occurredEx = ex;
            }

            return string.Empty;
        }


        /// <summary>
        /// Gets the message file re-encrypted with the database key.
        /// </summary>
        /// <returns>Encrypted message file as bytes.</returns>
        private static byte[] GetMessageFileForMigration(SESARConfig instance, string emailSentFile, out byte[] bodyIV, string keyFile = null)
        {
            // A new 16-byte IV is made for every call and returned even when encryption fails, so
            // a caller must store it with the returned bytes to decrypt them later with the
            // database key.
            bodyIV = CryptoHelper.GenerateSecureRandomByteArray(16);
            try
            {
                var fileName = Path.GetFileName(emailSentFile);

                // The name must equal the email-sent file name, case-insensitively, optionally
                // followed by ".see" or ".secf"; any other name is logged and yields null.
                if (string.Compare(fileName, _emailSentFileName, true) == 0)
                {
                    using (FileStream fsTemp = new FileStream(emailSentFile, FileMode.Open))
                    using (MemoryStream encryptedMemoryStream = new MemoryStream())
                    {
                        // A plain message file is read as it is and encrypted into memory with the
                        // database key.
                        CryptoHelper.EncryptStream(fsTemp, encryptedMemoryStream, instance.DBKey, bodyIV);
                        encryptedMemoryStream.Position = 0;
                        return encryptedMemoryStream.ToArray();
                    }
                }
                else if (string.Compare(fileName, _emailSentFileName + ".see", true) == 0)
                {
                    // Legacy formats are first decrypted to a temporary plain file and then
                    // re-encrypted with the same fresh IV.
                    return ReencryptSEEFile(instance, emailSentFile, bodyIV);
                }
                else if (string.Compare(fileName, _emailSentFileName + ".secf", true) == 0)
                {
                    return ReencryptSecfFile(instance, emailSentFile, keyFile, bodyIV);
                }
                else
                {
                    SESAR.Helpers.LogHelper.WriteVerbose(instance, "Could not read the message file. File extension unrecognizable. Path : " + emailSentFile, verboseDebug: false, isErrorLog: false, messengingLogrequestType: MessengingLogRequestType.SaveToLocal);
                }
            }
            catch (Exception ex)
            {
                SESAR.Helpers.LogHelper.WriteVerbose(instance, "Unable to decrypt the message file located at " + emailSentFile + " ex: " + ex.ToString(), verboseDebug: false, isErrorLog: false, messengingLogrequestType: MessengingLogRequestType.SaveToLocal);
            }
            // Null covers both an unrecognised file name and any exception; no partial bytes are
            // returned.
            return null;
        }

        private static byte[] ReencryptSEEFile(SESARConfig instance, string seeFilePath, byte[] fileIV)
        {
            // An empty or missing IV stops the work before any file is decrypted.
            if (fileIV == null || !fileIV.Any())
            {
                SESAR.Helpers.LogHelper.WriteVerbose(instance, "Unable to decrypt the message file. No IV was provided. Path : " + seeFilePath, verboseDebug: false, isErrorLog: false, messengingLogrequestType: MessengingLogRequestType.SaveToLocal);
                return null;
            }

            var seeHelper = new SEEHelper();

            if (string.IsNullOrEmpty(instance.XmlPrivateFilesKey))
            {
                SESAR.Helpers.LogHelper.WriteVerbose(instance, "XML private key for decryption cannot be null. File: " + seeFilePath, verboseDebug: false, isErrorLog: false, messengingLogrequestType: MessengingLogRequestType.SaveToLocal);
                return null;
            }

            // The public key derived from the configured private key must match the key hash
            // recorded in the .see file, so a file encrypted for another key is rejected without
            // trying to decrypt it.
            var publicKey = CryptoHelper.GetPublicKeyFromPrivateKey(instance.XmlPrivateFilesKey);
            if (!seeHelper.IsEncryptionKeyHashMatch(seeFilePath, publicKey).Result)
            {
                SESAR.Helpers.LogHelper.WriteVerbose(instance, "Something went wrong while getting the message: " + seeFilePath + ". The see file was not encrypted with the same key", verboseDebug: false, isErrorLog: false, messengingLogrequestType: MessengingLogRequestType.SaveToLocal);
                return null;
            }

            string directoryPath = Path.GetDirectoryName(seeFilePath);
            // The plain copy is expected next to the .see file under the same name without ".see".
            string emailSentFile = Path.Combine(directoryPath, Path.GetFileName(seeFilePath).Replace(".see", ""));

            try
            {
                // Wait discards the boolean result of decryption; if no plain file was produced,
                // opening it below throws and the catch returns null.
                seeHelper.UnEncryptSeeFile(seeFilePath, directoryPath, instance.XmlPrivateFilesKey).Wait();
                using (FileStream fsTemp = new FileStream(emailSentFile, FileMode.Open))
                using (MemoryStream encryptedMemoryStream = new MemoryStream())
                {
                    // The plain content is re-encrypted into memory with the database key, and the
                    // temporary file closed, before it is deleted.
                    CryptoHelper.EncryptStream(fsTemp, encryptedMemoryStream, instance.DBKey, fileIV);
                    fsTemp.Close();

                    //Delete temporary file
                    if (File.Exists(emailSentFile))
                    {
                        File.Delete(emailSentFile);
                    }

                    encryptedMemoryStream.Position = 0;

                    return encryptedMemoryStream.ToArray();
                }
            }
            catch (Exception ex)
            {
                //Delete temporary file if exists.
                if (File.Exists(emailSentFile))
                {
                    // The plain copy is removed on failure as well, so an error does not leave
                    // decrypted content in the store folder.
                    File.Delete(emailSentFile);
                }

                SESAR.Helpers.LogHelper.WriteVerbose(instance, "Something went wrong while decrypting file at path: " + seeFilePath + "  Error message : " + ex.ToString(), verboseDebug: false, isErrorLog: false, messengingLogrequestType: MessengingLogRequestType.SaveToLocal);
                return null;
            }
        }

        private static byte[] ReencryptSecfFile(SESARConfig instance, string secfFilePath, string keyFile, byte[] fileIV)
        {
            // Same IV guard as for .see files.
            if (fileIV == null || !fileIV.Any())
            {
                SESAR.Helpers.LogHelper.WriteVerbose(instance, "Unable to decrypt the message file. No IV was provided. Path : " + secfFilePath, verboseDebug: false, isErrorLog: false, messengingLogrequestType: MessengingLogRequestType.SaveToLocal);
                return null;
            }

            var keys = new Keys();
            // As in DecryptFileForMigration, a missing key file selects the configured AES key and
            // IV; an existing one requires the RSA private key to unwrap it.
            if (!File.Exists(keyFile))
            {
                keys.Base64IV = Convert.ToBase64String(instance.AESIV);
                keys.Base64Key = Convert.ToBase64String(instance.AESKEY);
            }
            else
            {
                if (string.IsNullOrEmpty(instance.XmlPrivateFilesKey))
                {
                    SESAR.Helpers.LogHelper.WriteVerbose(instance, "Something went wrong while decrypting file. There is no XML private key file. Path: " + secfFilePath, verboseDebug: false, isErrorLog: false, messengingLogrequestType: MessengingLogRequestType.SaveToLocal);
                    return null;
                }
                keys = JsonConvert.DeserializeObject<Keys>(CryptoHelper.DecryptRSAContentToString(instance.XmlPrivateFilesKey, Convert.FromBase64String(File.ReadAllText(keyFile))));
            }

            var fileName = Path.GetFileName(secfFilePath).Replace(".secf", "");
            // Each call decrypts into its own directory named by a new GUID under the received
            // folder, so two files with the same name cannot overwrite each other's plain copy.
            var decryptedDirPath = Path.Combine(instance.PathReceivedFolder, Guid.NewGuid().ToString());

            if (!Directory.Exists(decryptedDirPath))
            {
                Directory.CreateDirectory(decryptedDirPath);
            }

            var rawFilePath = Path.Combine(decryptedDirPath, fileName);
            // On failure the method falls through to the final log line and returns null.
            var result = DecryptSecfFile(instance, secfFilePath, rawFilePath, keys);
            if (result == true)
            {
                using (FileStream fsTemp = new FileStream(rawFilePath, FileMode.Open))
                using (MemoryStream encryptedMemoryStream = new MemoryStream())
                {
                    CryptoHelper.EncryptStream(fsTemp, encryptedMemoryStream, instance.DBKey, fileIV);
                    fsTemp.Close();

                    try
                    {
                        // The whole temporary directory is removed recursively; if that fails, the
                        // error is logged but the re-encrypted bytes are still returned.
                        Directory.Delete(decryptedDirPath, true);
                    }
                    catch (Exception ex)
                    {
                        SESAR.Helpers.LogHelper.WriteVerbose(instance, $"Unable to delete the directory {decryptedDirPath} with secf file {ex.ToString()}", verboseDebug: false, isErrorLog: false, messengingLogrequestType: MessengingLogRequestType.SaveToLocal);
                    }


                    encryptedMemoryStream.Position = 0;

                    return encryptedMemoryStream.ToArray();
                }
            }

            SESAR.Helpers.LogHelper.WriteVerbose(instance, "Unable to decrypt the message file located at " + secfFilePath, verboseDebug: false, isErrorLog: false, messengingLogrequestType: MessengingLogRequestType.SaveToLocal);

            return null;
        }

        public static bool DecryptSecfFile(SESARConfig instance, string encryptedFilePath, string unencryptedFilePath, Keys keys)
        {
            try
            {
                // Both the key and the IV must be present and non-empty; otherwise nothing is
                // decrypted and false is returned.
                if (keys != null && keys.Key != null && keys.IV != null && keys.Key.Any() && keys.IV.Any())
                {
                    CryptoHelper.DecryptFile(encryptedFilePath, unencryptedFilePath, keys.Key, keys.IV);
                    return true;
                }
                else
                {
                    SESAR.Helpers.LogHelper.WriteVerbose(instance, "Key file was not found during migration to DB. Directory: " + Path.GetDirectoryName(encryptedFilePath), verboseDebug: false, isErrorLog: false, messengingLogrequestType: MessengingLogRequestType.SaveToLocal);
                }
            }
            catch (Exception ex)
            {
                SESAR.Helpers.LogHelper.WriteVerbose(instance, "Error While decrypting file with legacy encryption. File path: " + encryptedFilePath + ". Error: " + ex.ToString(), verboseDebug: false, isErrorLog: false, messengingLogrequestType: MessengingLogRequestType.SaveToLocal);
            }

            // False covers both missing keys and any exception thrown by decryption; both are
            // logged locally.
            return false;
        }

        private static ConcurrentBag<string> GetMessageDirectories(SESARConfig instance)
        {
            // An empty store path returns null rather than an empty bag, so callers must tell
            // these cases apart.
            ConcurrentBag<string> directories = null;
            string directory = instance.PathStoreFolder;
            if (string.IsNullOrEmpty(directory))
            {
                return directories;
            }
            directories = new ConcurrentBag<string>();
            try
            {
                // Only direct subdirectories of the store folder are scanned; nested directories
                // are not searched.
                Directory.GetDirectories(directory, "*").ToList().ForEach(d =>
                {
                    var files = Directory.GetFiles(d).ToList();
                    // A directory is kept only if it holds a file named exactly like the manifest
                    // file; the test compares full path strings, so letter case counts.
                    if (files.Contains(Path.Combine(d, _manifestFileName)))
                    {
                        directories.Add(d);
                        SESAR.Helpers.LogHelper.WriteVerbose(instance, string.Format("Directory {0} added to migrated list with {1} files",d, files.Count()), verboseDebug: false, isErrorLog: false, messengingLogrequestType: MessengingLogRequestType.SaveToLocal);
                    }
                });
            }
            catch (Exception ex)
            {
                SESAR.Helpers.LogHelper.WriteVerbose(instance, "Error while fetching message directories for migration. Error message: " + ex.ToString(), verboseDebug: false, isErrorLog: false, messengingLogrequestType: MessengingLogRequestType.SaveToLocal);
                // After logging, the exception is rethrown, so a failure while scanning reaches
                // the caller instead of giving a partial list.
                throw ex;
            }

            return directories;
        }

        #endregion

        #endregion

        #region Private Method

        /// <summary>
        /// Wait if maximum concurent download message is reach
        /// </summary>
        /// <param name="instance"></param>
        /// <returns></returns>
        private static async Task<bool> WaitIfMaximumConcurrentDownloadMessageIsReached(SESARConfig instance)
        {
            // The loop waits while reads in progress reach the configured maximum; for example,
            // with a maximum of 5 it waits at 5 and returns once the count drops to 4. A count of
            // zero never waits, even when the maximum is zero.
            while (instance.MessageReadInProgress > 0 && instance.MessageReadInProgress >= instance.MaximumConcurentMessageDownload)
            {
                // Polls every 500 ms until a running read decrements the counter.
                await Task.Delay(500);
            }
            return true;
        }

        /// <summary>
        /// Validate if read is finish
        /// </summary>
        /// <param name="instance"></param>
        /// <returns></returns>
        private static async Task<bool> ValidateIfIsFinish(SESARConfig instance)
        {
            // Polls every two seconds until no message read remains in progress, which drains work
            // started by PerformReceived.
            while (instance.MessageReadInProgress > 0)
            {
                await Task.Delay(2000);
            }
            return true;
        }

        /// <summary>
        /// Validate if any execution is not in progress
        /// </summary>
        /// <param name="instance"></param>
        /// <returns></returns>
        private static async Task<bool> ExecutionNotInProgress(SESARConfig instance)
        {
            // Polls every five seconds until the config reports no process execution running.
            while (instance.ThreadToProcess != SESARProcessExecution.NONE)
            {
                await Task.Delay(5000);
            }
            return true;
        }

        #region Send Receive Method

        /// <summary>
        /// Perform send process
        /// </summary>
        private static void PerformSend(SESARConfig instance)
        {
            // Sending runs only in send or send-and-receive mode; in receive-only mode the method
            // does nothing.
            if (instance.Mode == SEMessengingMode.Send || instance.Mode == SEMessengingMode.SendAndReceived)
            {
                //Generating manifest
                var manifestList = new List<FileLocation>();
                // The manifest list is filled from the send folder, and its full paths become the
                // list of files to send.
                FillFilesStructure(instance, instance.PathSendFolder, instance.PathSendFolder, manifestList);

                // The manifest is serialized before sending, so it describes exactly the files
                // passed to PerformSESend.
                string manifestContent = JsonConvert.SerializeObject(new SesarManifest { FilesLocation = manifestList });
                var files = manifestList.ConvertAll(item => item.FullPath);
                // With no files nothing is sent and no messenging is created.
                if (files.Count() > 0)
                {
                    SecureExchangesSDK.Models.Answer.SendMessageAnswer response = PerformSESend(instance, files);
                    // A failed send is logged by PerformSESend; the files stay for the next cycle.
                    if (response == null)
                    {
                        return;
                    }

                    // The callback carries what a receiver needs to fetch the message: its URL,
                    // the manifest and the message password.
                    var callBackObject = new CallBackObject
                    {
                        SecureExchangesURL = response.URL,
                        CallBackParameters = manifestContent,
                        Password = instance.MessagePassword
                    };

                    // The callback is encrypted with the instance key and IV; PerformReceived
                    // decrypts it with the same pair unless the key exchange mode is WD.
                    CallBackCryptedObject crypted = new CallBackCryptedObject
                    {
                        CallBackObject = CryptoHelper.EncryptStringToB64(JsonConvert.SerializeObject(callBackObject), instance.Key, instance.Iv),
                        HashKey = instance.HashKey
                    };

                    string message = JsonConvert.SerializeObject(crypted);

                    // The messenging is addressed from this serial to itself, so the receiving
                    // side that shares the serial picks it up.
                    var args = new CreateMessengingArgs()
                    {
                        EndPointUri = EndPointURI,
                        Serial = instance.Serial,
                        ApiUser = instance.APIUser,
                        ApiPassword = instance.APIKey,
                        Messenging = new SEMessenging()
                        {
                            From = instance.Serial,
                            To = instance.Serial,
                            HashKey = instance.HashKey,
                            Message = message
                        }
                    };

                    // The local files are deleted only once the messenging that refers to the sent
                    // message exists; else they stay in the send folder for the next cycle.
                    var created = MessengingHelper.CreateMessenging(args);
                    if (created.Status != (int)HttpStatusCode.OK)
                    {
                        SESAR.Helpers.LogHelper.WriteVerbose(instance, $"Unable to create the messenging serial is : {instance.Serial} {created.Status} and {created.Data}", verboseDebug: true, isErrorLog: true, messengingLogrequestType: MessengingLogRequestType.SendEmail);
                        return;
                    }

                    //Deleting file in send directory
                    foreach (var file in files)
                    {
                        // Delete errors are swallowed so that one locked file does not stop the
                        // rest.
                        try
                        {
                            // After a file is deleted, its parent directory is removed if it
                            // became empty, unless it is the send folder itself; for example,
                            // deleting send\a\x.txt removes send\a when nothing else is left in
                            // it.
                            File.Delete(file);
                            string directory = Path.GetDirectoryName(file);

                            if (string.Compare(directory, instance.PathSendFolder, true) != 0)
                            {
                                // Only the immediate parent is checked, so an empty grandparent
                                // directory is left in place.
                                if (Directory.GetFiles(directory).Length == 0 && Directory.GetDirectories(directory).Length == 0)
                                {
                                    Directory.Delete(directory);
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Loop to send each individual message. Each message is send individually.
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="files"></param>
        private static SendMessageAnswer PerformSESend(SESARConfig instance, List<string> files)
        {
            // No file arguments are built; the files are passed by path through FilesPath instead.
            List<FileArgs> filesOfExchange = null;
            var body = "Automated system";
            var subject = instance.Subject ?? "";
            var recipients = new List<RecipientInfo>();
            // A single fixed recipient is used because the message is found through the messenging
            // callback, not through a recipient mailbox.
            recipients.Add(new RecipientInfo { Email = "no-reply@sender.example" });

            SESAR.Helpers.LogHelper.WriteVerbose(instance, "Perform send", verboseDebug: false, isErrorLog: false, messengingLogrequestType: MessengingLogRequestType.SaveToLocal);

            // The subject falls back to an empty string and the body is a fixed text; the message
            // password protects the message.
            var multiRecipientAnswer = MessageHelper.MultiRecipientMessage(new MutliRecipientArgs(EndPointURI, instance.Serial, instance.APIUser, instance.APIKey, recipients, body, subject, instance.MessagePassword, filesOfExchange) { FilesPath = files });

            if (multiRecipientAnswer.Status == (int)HttpStatusCode.OK)
            {
                // Only the first recipient's answer is returned, and its URL is what PerformSend
                // stores in the callback.
                return multiRecipientAnswer.RecipientsAnswer.FirstOrDefault().Answer;
            }
            else
            {
                // A non-OK status is logged as an error and returned as null, which makes
                // PerformSend stop before any deletion.
                SESAR.Helpers.LogHelper.WriteVerbose(instance, $"Unable to perform send serial is : {instance.Serial} {multiRecipientAnswer.Status} and {multiRecipientAnswer.Data}", verboseDebug: true, isErrorLog: true, messengingLogrequestType: MessengingLogRequestType.SendEmail);
                return null;
            }            
        }

        /// <summary>
        /// Perform receive process
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="messenging"></param>
        private static bool PerformReceived(SESARConfig instance, SEMessenging messenging)
        {
            bool success = false;
            try
            {
                // The outer JSON is parsed before the mode check, so a malformed message throws
                // and is logged even in send-only mode.
                CallBackCryptedObject crypted = JsonConvert.DeserializeObject<CallBackCryptedObject>(messenging.Message);
                // Outside receive modes the method returns false without reading and without
                // touching the counter.
                if (instance.Mode == SEMessengingMode.Receive || instance.Mode == SEMessengingMode.SendAndReceived)
                {
                    // The flag is set together with the increment, so the finally block decrements
                    // only a count this call actually raised, whether ReadMessage returns or
                    // throws.
                    success = true;
                    instance.IncrementMessageRead();
                    SESAR.Helpers.LogHelper.WriteVerbose(instance, string.Format("Current message reading {0}", instance.MessageReadInProgress), verboseDebug: false, isErrorLog: false, messengingLogrequestType: MessengingLogRequestType.SaveToLocal);

                    //Writing in a special directory if Secure exchanges keys provided by the host does not match this current message Hash Key.

                    if (crypted.HashKey != instance.HashKey)
                    {
                        // A message whose hash key differs from the instance's is also saved as
                        // JSON under a random file name in a separate folder, then processing goes
                        // on with it.
                        var noMatchAllKeyDir = Path.Combine(instance.PathReceivedFolder, KeyNotMatchDir);
                        if (!Directory.Exists(noMatchAllKeyDir))
                        {
                            CreateTempDirWithPermission(noMatchAllKeyDir);
                        }
                        File.WriteAllText(Path.Combine(noMatchAllKeyDir, Guid.NewGuid().ToString("N")), JsonConvert.SerializeObject(crypted));

                    }
                    
                    byte[] key;
                    byte[] iv;
                    // In WD mode the AES key and IV come with the messenging, RSA-encrypted for
                    // the PKCS communication key; otherwise the instance key and IV used by
                    // PerformSend are applied.
                    if (instance.KeyExchangesMode == MessengingMode.WD)
                    {
                        Keys keys = JsonConvert.DeserializeObject<Keys>(CryptoHelper.DecryptRSAContentToString(instance.PKCSComKey, Convert.FromBase64String(messenging.CryptedAESKeyWithPublicKeyComMessenging)));
                        key = Convert.FromBase64String(keys.Base64Key);
                        iv = Convert.FromBase64String(keys.Base64IV);
                    }
                    else
                    {
                        key = instance.Key;
                        iv = instance.Iv;
                    }

                    // The decrypted callback gives the message URL, the password and the manifest
                    // JSON written by the sender.
                    var callback = JsonConvert.DeserializeObject<CallBackObject>(CryptoHelper.DecryptStringFromBase64(crypted.CallBackObject, key, iv));

                    //Renaming manifest & emailSent
                    var manifest = JsonConvert.DeserializeObject<SesarManifest>(callback.CallBackParameters);              
                    // A null manifest or one without file locations is passed on as it is.
                    if (manifest?.FilesLocation != null && manifest.FilesLocation.Any())
                    {                 
                        foreach (var manifestFile in manifest.FilesLocation)
                        {
                            if (IsServiceFileName(manifestFile.FileName))
                            {
                                // A manifest entry whose name is a service file name gets a new
                                // GUID prefix, so "manifest.json" becomes "<guid>_manifest.json"
                                // and cannot take the place of this service's own files.
                                manifestFile.FileName = Guid.NewGuid().ToString() + "_" + manifestFile.FileName;
                            }
                        }
                    }
                    string printableManifest = null;
                    // The encrypted root directory from the messenging is passed on unchanged;
                    // without one, null is passed.
                    if (!string.IsNullOrEmpty(messenging.CryptedRootDirectory))
                    {
                        printableManifest = messenging.CryptedRootDirectory;
                    }

                    string sentDateText = "";
                    // Only the first recipient's send date is used, and only to enrich the log
                    // line.
                    if (manifest != null) 
                    {
                        var secureExchangeRecipient = manifest.Recipients?.FirstOrDefault();
                        if (secureExchangeRecipient != null) 
                        {
                            sentDateText = $"Message sent on :{secureExchangeRecipient.DateSent}";
                        }
                    }

                    SESAR.Helpers.LogHelper.WriteVerbose(instance, "All parameters set correctly. Lauch the read message. " + sentDateText + " ", verboseDebug: false, isErrorLog: false, messengingLogrequestType: MessengingLogRequestType.SaveToLocal);

                    // The result of ReadMessage becomes the result of this method; the empty
                    // string fills the parameter between the URL and the password.
                    return ReadMessage(instance, callback.SecureExchangesURL, string.Empty, callback.Password, printableManifest, messenging.CryptedAESKeyWithPublicKeyFileMessenging, manifest, messenging.IsReply, messenging);                  
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged with verbose debug and error flags set, using the
                // PerformReceived event ID, and the method then returns false.
                SESAR.Helpers.LogHelper.WriteVerbose(instance, ex.ToString(), true, true, MessengingLogRequestType.SendEmail, (int)EventIDSESAR.PerformReceived);
            }
            finally
            {
                if (success)
                {
                    instance.DecrementMessageRead();
                }
            }
            // Reached only in non-receive modes or after an exception.
            return false;
        }


        /// <summary>
        /// Replace all repeat occurences of a sentence in a string.
        /// </summary>
        /// <param name="sentence">Sentence to analyze</param>
        /// <param name="findSentence">Sentence that we will determine how many times it repeats itself in the sentence </param>
        /// <param name="ignoreCase">Makes the string non case sensitive.</param>
        /// <returns>Returned sentence with the replaced count</returns>
        private static string ReplaceRepeatOccurrence(string sentence, string findSentence, bool ignoreCase = false)
        {
            // A null or empty sentence is returned unchanged.
            var str = sentence;
            if (!string.IsNullOrEmpty(str))
            {
                // Counts how many times the find text repeats at the start of the sentence,
                // removing each copy as it goes.
                int sCount = 0;
                // With ignoreCase true both strings are lowered before the prefix test. With
                // false the test uses plain StartsWith.
                while ((ignoreCase == true && str.ToLower().StartsWith(findSentence.ToLower())) || (ignoreCase == false && str.StartsWith(findSentence)))
                {
                    // For example, "Re: Re: Hello" with "Re: " counts 2 and leaves "Hello".
                    sCount++;
                    str = str.Substring(findSentence.Length);
                }
                if (sCount > 0)
                {
                    // The repeats collapse to one copy followed by the count, so the example
                    // becomes "Re: (2)Hello"; with no leading match the sentence is returned
                    // unchanged.
                    str = $"{findSentence}({sCount}){str}";
                }
            }
            return str;
        }

        #endregion

        #endregion
    }
}
