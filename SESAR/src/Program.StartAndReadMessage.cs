/*
 * Starts the worker threads of each instance and stores each message read through
 * MessageHelper.GetMessage, either in the database or in the instance's store folder. Start sets
 * up every instance: fresh stopwatches, the set of processes it runs, then its threads. Once per
 * process it also starts the update check and the new-instance loop. ReadMessage builds a
 * StoreManifest and tries the database first; on any storage error it writes the message to the
 * store folder instead and records that folder under Fallback/. Both successful paths end in
 * QueueWebHook. ManageDBException passes database communication errors on to SetIgnoreDatabase,
 * and the other helpers clean job folders, move files into place and record signature-resend
 * failures.
 */
using Newtonsoft.Json;
using SecureExchangesSDK.Helpers;
using SecureExchangesSDK.Models.Args;
using SecureExchangesSDK.Models.Enum;
using SecureExchangesSDK.Models.Messenging;
using SecureExchangesSDK.Models.Transport;
using SecureExchangesSDK.SecureExchanges;
using SESAR.Config;
using SESAR.Helpers;
using SESARCore.Exceptions;
using SESARCore.Manager;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SESAR
{
    public partial class Program
    {
        // The temporary folders of the jobs are GUID-named folders of PathReceivedFolder; one
        // untouched for this long is no longer in use.
        private static readonly TimeSpan _tempDirectoryMaxAge = TimeSpan.FromHours(1);

        /// <summary>
        /// Set to 1 by the first Start call through Interlocked.Exchange, so the loops started in
        /// Start run once per process however many times Start is called.
        /// </summary>
        private static int _backgroundLoopsStarted = 0;

        /// <summary>
        /// Starts the loops of each instance, then, once for the process, the update check and the
        /// new instance loop.
        /// </summary>
        public static void Start(IEnumerable<SESARConfig> instances, string[] args)
        {
            // The assembly version is written to the start log of each instance and passed on to
            // the update check and the new-instance loop.
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            foreach (SESARConfig instance in instances)
            {
                InitializeThreadForInstance(instance, version, args);
                _updateCheckList.Add(instance);
            }

            // Exchange returns the previous value, so only the first caller sees 0 and starts the
            // two loops; any later or concurrent caller sees 1 and skips them. NewInstanceLoop
            // therefore only ever receives the instances of that first call.
            if (Interlocked.Exchange(ref _backgroundLoopsStarted, 1) == 0)
            {
                StartUpdateCheckupThread(version);
                Task.Run(() => NewInstanceLoop(instances, version, args));
            }
        }

        private static void InitializeThreadForInstance(SESARConfig instance, string version, string[] args)
        {
            // Each SESARProcessExecution value gets a new Stopwatch, which replaces any stopwatch
            // left from an earlier start of the same instance.
            foreach (SESARProcessExecution process in Enum.GetValues(typeof(SESARProcessExecution)))
            {
                instance.mesureToolsDictionnary[process] = new Stopwatch();
            }

            // Set under _lock because other code, such as StartWebHookThread, adds flags to this
            // same field. The flags are set here, before any thread of the instance is started.
            lock (_lock)
            {
                // StartWebHookThread adds WEBHOOK itself when a webhook is configured.
                instance.ThreadToProcess = SESARProcessExecution.SYNC | SESARProcessExecution.RESTORE | SESARProcessExecution.RESENDSIGNATURE
                    | SESARProcessExecution.ADSYNC | SESARProcessExecution.CLEANUP | SESARProcessExecution.MIGRATE;
            }
            LogHelper.WriteVerbose(instance, $"Start the instance {instance.ConfigName} version {version}");

            StartIndexThread(instance);
            SaveWinSearchInstances(instance);
            StartSyncThread(instance, args);
            StartRestoreThread(instance);
            StartResendSignatureThread(instance);
            StartAzureAdSyncThread(instance);
            StartCleanupTaskThread(instance);
            StartWebHookThread(instance);
            StartMigrationToDBThread(instance);
            StartDBHealthCheckThread(instance);
            // DBHealthCheckLoop only runs for instances that have a MongoDB connection string.
            if (!string.IsNullOrEmpty(instance.MongoDBConnectionString))
            {
                Task.Run(() => DBHealthCheckLoop(instance));
            }
        }

        private static bool ValidateProcess(SESARConfig instance, SESARProcessExecution process)
        {
            // True only when every bit of process is set. For example, with ThreadToProcess = SYNC
            // | RESTORE, SYNC gives true, but SYNC | WEBHOOK gives false.
            return (instance.ThreadToProcess & process) == process;
        }

        /// <summary>
        /// Reads the message at the URL and stores it: files and manifest in the store folder, or in
        /// the database. True only when the whole message is stored, so that a failed one is cached
        /// again.
        /// </summary>
        private static bool ReadMessage(SESARConfig instance, string secureExchangesUrl, string rootDirectory, string password, string printableManifest, string cryptedAESKeyWithPublicKeyFileMessenging, SesarManifest manifest, bool isReply, SEMessenging messenging)
        {
            GetMessageResponse response = MessageHelper.GetMessage(new GetMessageArgs
            {
                EndPointUri = EndPointURI,
                Serial = instance.Serial,
                ApiUser = instance.APIUser,
                ApiPassword = instance.APIKey,
                SecureExchangesURL = secureExchangesUrl,
                Password = password
            });
            // A missing response or any status other than 200 is logged and gives false before
            // anything is written, so nothing of the message is stored.
            if (response == null || response.Status != 200)
            {
                LogHelper.WriteVerbose(instance, $"Unable to read the message {secureExchangesUrl} : {response?.Status} {response?.Data}", true, true, MessengingLogRequestType.Error, (int)EventIDSESAR.ReadMessage);
                return false;
            }

            manifest = manifest ?? new SesarManifest();
            // Recipients come from the response only when the caller's manifest has none; a
            // manifest passed as null is replaced by an empty one first.
            manifest.Recipients = manifest.Recipients ?? response.Recipients;
            // A message sent without a SESAR manifest keeps its files at the root of its folder.
            List<FileLocation> locations = manifest.FilesLocation;
            if (locations == null || !locations.Any())
            {
                // Each file of the response becomes one location with an empty AbsolutePath, keyed
                // by its FileHash and named by its RealFileName.
                locations = response.FilesMetaData.Files.ConvertAll(f => new FileLocation { AbsolutePath = "", FileHash = f.FileHash, FileName = f.RealFileName });
            }

            // new Guid throws on a recipient TrackingID that is not a GUID string, and since this
            // is before the try, that exception leaves ReadMessage. The JSON round trip gives
            // FilesLocation its own FileLocation objects, so later IsDownloaded changes on
            // locations do not show in it. A null subject is stored as the Base64 of an empty
            // string.
            StoreManifest storeManifest = new StoreManifest
            {
                Recipients = manifest.Recipients,
                TrackingRecipientList = manifest.Recipients?.ConvertAll(r => new TrackingRecipient { TrackingID = new Guid(r.TrackingID) }),
                FilesLocation = JsonConvert.DeserializeObject<List<FileLocation>>(JsonConvert.SerializeObject(locations)),
                FilesMetaData = response.FilesMetaData.Files,
                Base64Subject = Convert.ToBase64String(Encoding.UTF8.GetBytes(response.Subject ?? "")),
                CallBackParameter = JsonConvert.SerializeObject(manifest),
                IsReply = isReply,
                OriginalRecipientInfo = response.OriginalRecipientInfo
            };
            string html = EmailHelper.CreateHTMLFileContent(response, manifest, instance, EndPointURI);

            // A message kept in the store folder while the database is switched off (files mode of an
            // instance that has one) is named in Fallback/ for the migration, as one whose write fails.
            bool fallback = instance.IgnoreDatabase && !string.IsNullOrEmpty(instance.MongoDBConnectionString);
            // On the database path, success returns true and a false from DownloadMessageFile
            // returns false, with no store-folder attempt in either case. Any exception goes to
            // the catch, which sends the message on to the store folder below.
            if (!instance.IgnoreDatabase)
            {
                try
                {
                    // The job folder is not deleted here; its GUID name makes it one that
                    // CleanupTempDirectory removes once it has been left untouched for an hour.
                    string dbDownloadPath = Path.Combine(instance.PathReceivedFolder, Guid.NewGuid().ToString());
                    CreateTempDirWithPermission(dbDownloadPath);
                    // With no store path and false as the last argument, the files go to the
                    // database; the store-folder pass below passes storePath and true.
                    if (!DownloadMessageFile(instance, response, dbDownloadPath, null, locations, storeManifest, false))
                    {
                        return false;
                    }
                    // A single location not marked IsDownloaded is turned into an IOException, so
                    // the catch treats it as a storage failure and the message falls back to the
                    // store folder.
                    if (locations.Any(l => !l.IsDownloaded))
                    {
                        throw new IOException("Some files of the message were not stored in the database.");
                    }

                    // Each message body gets its own random 16-byte IV. The IV is saved beside the
                    // encrypted HTML so the body can be decrypted with DBKey.
                    byte[] bodyIV = CryptoHelper.GenerateSecureRandomByteArray(16);
                    using (MemoryStream input = new MemoryStream(Encoding.UTF8.GetBytes(html)))
                    using (MemoryStream body = new MemoryStream())
                    {
                        CryptoHelper.EncryptStream(input, body, instance.DBKey, bodyIV);
                        // The hash is the SHA-512 of the manifest JSON. Because SaveStoreManifest
                        // replaces a manifest with the same hash, storing an identical manifest
                        // again overwrites the earlier document instead of adding a new one. A
                        // returned error is rethrown so that the catch handles it.
                        Exception error = new StoreManifestManager(instance).SaveStoreManifest(storeManifest, body.ToArray(), bodyIV, CryptoHelper.GetSHA512HashOfString(JsonConvert.SerializeObject(storeManifest)));
                        if (error != null)
                        {
                            throw error;
                        }
                    }
                    QueueWebHook(instance, storeManifest);
                    return true;
                }
                catch (Exception ex)
                {
                    ManageDBException(instance, ex, $"Unable to store the message {response.MessageId} in the database, it is kept in the store folder. ");
                    // Resetting these flags makes the store-folder pass start with every file
                    // marked as not downloaded, including files already written to the database.
                    locations.ForEach(l => l.IsDownloaded = false);
                    fallback = true;
                }
            }

            // The folder is named by MessageId. CreateDirectory does nothing when the folder
            // already exists, and WriteAllText overwrites, so reading the same message again
            // reuses its folder.
            string storePath = Path.Combine(instance.PathStoreFolder, response.MessageId.ToString());
            string downloadPath = Path.Combine(instance.PathReceivedFolder, Guid.NewGuid().ToString());
            CreateTempDirWithPermission(downloadPath);
            Directory.CreateDirectory(storePath);
            // Written before the download, so that the local encryption at its end covers it.
            File.WriteAllText(Path.Combine(storePath, _emailSentFileName), html);
            // A failure returns false but leaves the folder with its HTML file in place.
            if (!DownloadMessageFile(instance, response, downloadPath, storePath, locations, storeManifest, true))
            {
                return false;
            }
            // The manifest is written only after every file has downloaded, so a folder that holds
            // a manifest went through a successful DownloadMessageFile.
            File.WriteAllText(Path.Combine(storePath, _manifestFileName), JsonConvert.SerializeObject(storeManifest));
            AddStoreManifestEntries(instance, storeManifest, storePath);
            if (fallback)
            {
                Directory.CreateDirectory(instance.FallbackDirectory);
                // One GUID-named marker file per message; its content is the message's store path.
                File.WriteAllText(Path.Combine(instance.FallbackDirectory, Guid.NewGuid().ToString()), storePath);
            }
            QueueWebHook(instance, storeManifest);
            return true;
        }

        /// <summary>
        /// Queues the webhook payload of a stored message: in the database, or as one encrypted
        /// file of the folder StartWebHookThread reads.
        /// </summary>
        private static void QueueWebHook(SESARConfig instance, StoreManifest storeManifest)
        {
            // All three webhook settings must be set; if any one is empty, nothing is queued.
            if (string.IsNullOrEmpty(instance.WebHook) || string.IsNullOrEmpty(instance.WebHookKey) || string.IsNullOrEmpty(instance.WebHookIv))
            {
                return;
            }
            // The key and IV are decoded from Base64, and an invalid value throws FormatException
            // out of this method.
            string cryptedObject = CryptoHelper.EncryptStringToB64(JsonConvert.SerializeObject(storeManifest), Convert.FromBase64String(instance.WebHookKey), Convert.FromBase64String(instance.WebHookIv));
            if (!instance.IgnoreDatabase)
            {
                // HashKey is the SHA-512 of the Base64 key string, so the stored entry never holds
                // the key itself.
                Exception error = new WebHookManager(instance).AddWebHook(new SesarWebHook { CryptedObject = cryptedObject, HashKey = CryptoHelper.GetSHA512HashOfString(instance.WebHookKey) });
                if (error == null)
                {
                    return;
                }
                // After a database error the payload is logged and falls through to the file
                // queue, so it is not lost.
                ManageDBException(instance, error, "Unable to save the webhook in the database, it is kept in a file. ");
            }
            string directory = GetWebHookDirectory(instance);
            Directory.CreateDirectory(directory);
            // One GUID-named file per payload, holding the Base64 ciphertext.
            File.WriteAllText(Path.Combine(directory, Guid.NewGuid().ToString()), cryptedObject);
        }

        private static string GetWebHookDirectory(SESARConfig instance)
        {
            // The path is built with backslash separators, with the ConfigName of the instance as
            // the last folder.
            return ApplicationPath + "\\WebHook\\" + instance.ConfigName;
        }

        private static void ManageDBException(SESARConfig instance, Exception ex, string message)
        {
            // Only communication errors are logged as CRITICAL, with event ID 14, and passed on to
            // SetIgnoreDatabase. All other errors are logged as ERROR with both flags false.
            if (SESARCore.Helpers.ErrorHelper.IsDBCommunicationException(ex))
            {
                LogHelper.WriteVerbose(instance, message + ex, true, true, MessengingLogRequestType.CRITICAL, 14);
                SESARCore.Helpers.ErrorHelper.SetIgnoreDatabase(instance, true, true);
            }
            else
            {
                LogHelper.WriteVerbose(instance, message + ex, false, false, MessengingLogRequestType.ERROR);
            }
        }

        /// <summary>
        /// Removes the temporary folders of the jobs (GUID names under PathReceivedFolder) left
        /// untouched for an hour.
        /// </summary>
        private static void CleanupTempDirectory(SESARConfig instance)
        {
            if (!Directory.Exists(instance.PathReceivedFolder))
            {
                return;
            }
            foreach (string directory in Directory.GetDirectories(instance.PathReceivedFolder))
            {
                // Only GUID-named folders are considered. For example, a GUID folder last written
                // 90 minutes ago passes the 60-minute limit and is removed, while a folder named
                // "Archive" is never touched.
                if (Guid.TryParse(Path.GetFileName(directory), out _) && DateTime.UtcNow - Directory.GetLastWriteTimeUtc(directory) > _tempDirectoryMaxAge)
                {
                    try
                    {
                        // The delete is recursive, and a failure is only logged, so the loop goes
                        // on with the next folder.
                        Directory.Delete(directory, true);
                        LogHelper.WriteVerbose(instance, "Temporary folder removed " + directory);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.WriteVerbose(instance, "Unable to remove the temporary folder " + directory + " " + ex.Message);
                    }
                }
            }
        }

        private static void CreateTempDirWithPermission(string path)
        {
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Moves the file, then lets it take the permissions of its new folder instead of those of
        /// the temporary folder.
        /// </summary>
        private static void MoveFileAndInheritPermissions(SESARConfig instance, string sourcePath, string destinationPath)
        {
            // Errors from Move reach the caller; only the permission step below is caught and
            // logged.
            File.Move(sourcePath, destinationPath);
            try
            {
                FileSecurity security = File.GetAccessControl(destinationPath);
                // isProtected false makes the file inherit the rules of its new parent folder, and
                // the second argument is ignored when protection is removed. The file's explicit
                // rules are kept.
                security.SetAccessRuleProtection(false, false);
                File.SetAccessControl(destinationPath, security);
            }
            catch (Exception ex)
            {
                LogHelper.WriteVerbose(instance, "Unable to inherit the permissions of " + destinationPath + " " + ex.Message);
            }
        }

        private static string RemoveInvalidChars(string fileName)
        {
            // Splitting on every invalid character and joining the pieces removes those
            // characters. For example, "a:b?.txt" becomes "ab.txt".
            return string.Concat(fileName.Split(Path.GetInvalidFileNameChars()));
        }

        private static void DeleteResendTempDirectory(SESARConfig instance, string tempDirectory)
        {
            try
            {
                // A null or empty path, or a folder that no longer exists, is skipped. Delete
                // errors are only logged.
                if (!string.IsNullOrEmpty(tempDirectory) && Directory.Exists(tempDirectory))
                {
                    Directory.Delete(tempDirectory, true);
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteVerbose(instance, "Unable to delete the resend temporary folder " + tempDirectory + " " + ex.Message);
            }
        }

        /// <summary>
        /// Marks the request with its failure, to retry later or in error, and keeps it for the
        /// report sent after the batch.
        /// </summary>
        private static void HandleResendFailure(SESARConfig instance, ResendSignatureManifestRequest request, List<ResendSignatureManifestRequest> rejected, ResendProcessingException ex)
        {
            LogHelper.WriteVerbose(instance, $"Signature resend {request.MessengingSignResendID} rejected : {ex.Detail}", false, false, MessengingLogRequestType.Error);
            // The is check also matches subclasses of ResendRetryLaterException; every other
            // exception marks the request as Error.
            request.Status = ex is ResendRetryLaterException ? MessengingSignResendStatus.RetryLater : MessengingSignResendStatus.Error;
            request.Reason = ex.Reason;
            rejected.Add(request);
        }
    }
}
