using Newtonsoft.Json;
using SecureExchangesSDK.Helpers;
using SecureExchangesSDK.Models.Args;
using SecureExchangesSDK.Models.Enum;
using SecureExchangesSDK.Models.Messenging;
using SecureExchangesSDK.Models.Transport;
using SecureExchangesSDK.SecureExchanges;
using SESAR.Config;
using SESAR.Helpers;
using SESARCore.Helper;
using SESARCore.Manager;
using SESARCore.Models.Data;
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace SESAR
{
    public partial class Program
    {
        private static void ManageRequestRestore(SESARConfig instance)
        {
            //make sure to temp persist pending index adding
            WriteIndexFile(instance);

            // While the default index file is built in background (IgnoreDatabase), the
            // searches would miss the items not seeded yet: the restore requests wait
            // for the end of the indexing, they will be managed at the next loop.
            if (IsIndexIncomplete(instance))
            {
                return;
            }

            // Only reached when the index is complete or the database is used; with IgnoreDatabase
            // and an index still being built, the method returned above and the requests stay
            // pending on the server.
            GetRestoreRequestArgs args = new GetRestoreRequestArgs();
            args.EndPointUri = EndPointURI;
            args.Serial = instance.Serial;
            args.ApiUser = instance.APIUser;
            args.ApiPassword = instance.APIKey;
            args.XmlPrivateCOMKey = instance.PKCSComKey;

            var getRestoreRequestAnswer = MessengingHelper.GetRestoreRequest(args);

            if (getRestoreRequestAnswer.Status == 200 && getRestoreRequestAnswer.MessengingRequests != null && getRestoreRequestAnswer.MessengingRequests.Any())
            {
                LogHelper.WriteVerbose(instance, string.Format("Found {0} requests", getRestoreRequestAnswer.MessengingRequests.Count), false);
                // group emails
                var requestsByEmail = getRestoreRequestAnswer.MessengingRequests.GroupBy(item => item.Recipient.Email);
                // Requests are grouped by recipient email so one recipient gets one batch of zips
                // and one set of status updates, even when the requests come from several restore
                // requests.
                foreach (var item in requestsByEmail)
                {
                    // create a directory
                    string temp_dir = Path.Combine(instance.PathReceivedFolder, Guid.NewGuid().ToString());

                    // Filled from the first request of the group: the email is the group key and
                    // the phone comes from that first element only.
                    RecipientInfo recipient = null;
                    CreateTempDirWithPermission(temp_dir);
                    List<string> files_zip_list = new List<string>();
                    // Statuses are kept per RestoreRequestID because each restore request is
                    // updated separately at the end, while the flat list is passed along with the
                    // sent mails.
                    Dictionary<Guid, List<RestoreRequestTrackingIDStatus>> restoreRequestTrackingIDStatus = new Dictionary<Guid, List<RestoreRequestTrackingIDStatus>>();
                    List<RestoreRequestTrackingIDStatus> flat_list_of_tracking_id = new List<RestoreRequestTrackingIDStatus>();
                    //create email body to send
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("Here is your restore request message.");
                    // first lets find the number of RestoreRequestID
                    var numberOfRestoreRequestID = item.Select(elem => elem.RestoreRequestID).Distinct().Count();
                    if (numberOfRestoreRequestID > 1)
                        sb.AppendLine(String.Format("We grouped {0} of your restore requests together.", numberOfRestoreRequestID));

                    // Counter used only to give each message its own numbered subfolder, so zips
                    // with the same subject never land in the same folder.
                    int req = 0;

                    // Running total of the zip sizes not yet sent; ZipFilesForRestore restarts it
                    // from the new zip's size each time it sends a batch.
                    long sizeOfRestoreRequest = 0;
                    foreach (var element in item)
                    {
                        req++;
                        // Stays Pending on the index path when the files are found and decrypt
                        // without error, so that the send turns it into Success or Error; the catch blocks below turn it into
                        // FailedMessageRetrieved.
                        var requestStatus = RestoreRequestStatus.Pending;
                        if (recipient == null)
                            recipient = new RecipientInfo { Email = item.Key, Phone = element.Recipient.Phone };

                        string destination = null;
                        // The default status is FailedMessageNotFound, so a tracking ID missing
                        // from the index is reported as not found without any further assignment.
                        var trackingIDStatus = new RestoreRequestTrackingIDStatus() { TrackingID = element.TrackingID, Status = RestoreRequestStatus.FailedMessageNotFound };
                        if (!restoreRequestTrackingIDStatus.ContainsKey(element.RestoreRequestID))
                            restoreRequestTrackingIDStatus.Add(element.RestoreRequestID, new List<RestoreRequestTrackingIDStatus>());

                        // create a directory for each email
                        var subdir = Path.Combine(temp_dir, req.ToString());
                        Directory.CreateDirectory(subdir);

                        //create a directory for each email found
                        var dest_dir_email = Path.Combine(subdir, Guid.NewGuid().ToString());

                        Directory.CreateDirectory(dest_dir_email);

                        // We don't look in the default index file if the database is used for this instance of the software
                        if (!instance.IgnoreDatabase)
                        {
                            try
                            {
                                StoreManifestManager mngr = new StoreManifestManager(instance);
                                SESARFileManager manager = new SESARFileManager(instance);

                                StoreManifestDBObj storeManifestObj = null;

                                if (!Directory.Exists(dest_dir_email))
                                {
                                    Directory.CreateDirectory(dest_dir_email);
                                }

                                Exception getStoreManifestEx;
                                // The lookup tries the tracking ID and then the DelRef, and
                                // reports failure through the out parameter; it is rethrown so the
                                // catch below marks the message as FailedMessageRetrieved.
                                storeManifestObj = mngr.GetStoreManifestByTrackingIdOrDelRef(element.TrackingID, element.DelRefID, out getStoreManifestEx);

                                if (getStoreManifestEx != null)
                                {
                                    throw getStoreManifestEx;
                                }

                                if (storeManifestObj != null)
                                {
                                    if (storeManifestObj.StoreManifest.FilesLocation != null && storeManifestObj.StoreManifest.FilesLocation.Any())
                                    {
                                        foreach (var fileLocation in storeManifestObj.StoreManifest.FilesLocation)
                                        {
                                            // Each file is downloaded and decrypted with the DB
                                            // key; .Result blocks the loop, so files are fetched
                                            // one at a time, and the first failure stops the whole
                                            // message.
                                            getStoreManifestEx = manager.DownloadFile(fileLocation.FileHash, Path.Combine(dest_dir_email, fileLocation.FileName), instance.DBKey).Result;
                                            if (getStoreManifestEx != null)
                                            {
                                                LogHelper.WriteVerbose(instance, "File " + fileLocation.FileName + " failed to download for restore. Restore identifier: " + item.Key, false);
                                                throw getStoreManifestEx;
                                            }
                                        }
                                    }

                                    // Adding the manifest file
                                    File.WriteAllText(Path.Combine(dest_dir_email, _manifestFileName), JsonConvert.SerializeObject(storeManifestObj.StoreManifest));

                                    // Both the encrypted body and its IV must be present; without
                                    // either, the message counts as failed even though its
                                    // attachments and manifest were already written to the folder.
                                    if (storeManifestObj.Body != null && storeManifestObj.Body.Any() && storeManifestObj.BodyIV != null && storeManifestObj.BodyIV.Any())
                                    {
                                        // PKCS7 padding must match the padding used when the body
                                        // was stored, or decryption fails.
                                        byte[] emailbody = CryptoHelper.DecryptBinaryFromBytes(storeManifestObj.Body, instance.DBKey, storeManifestObj.BodyIV, PaddingMode.PKCS7);
                                        if (emailbody != null && emailbody.Any())
                                        {
                                            File.WriteAllText(Path.Combine(dest_dir_email, _emailSentFileName), Encoding.UTF8.GetString(emailbody));
                                            requestStatus = RestoreRequestStatus.CompletedMessageRetrieved;
                                        }
                                        else
                                        {
                                            LogHelper.WriteVerbose(instance, "Unable to unencrypt the body of the message for restore. Restore ID: " + item.Key, false);
                                            requestStatus = RestoreRequestStatus.FailedMessageRetrieved;
                                        }
                                    }
                                    else
                                    {
                                        LogHelper.WriteVerbose(instance, "Unable to read the encrypted body of the message for restore. Restore ID: " + item.Key, false);
                                        requestStatus = RestoreRequestStatus.FailedMessageRetrieved;
                                    }
                                }
                                else
                                {
                                    LogHelper.WriteVerbose(instance, string.Format("Message to restore (Tracking ID: {0}) not found. Restore identifier: {1}", element.TrackingID, item.Key), false);
                                    requestStatus = RestoreRequestStatus.FailedMessageNotFound;
                                }
                            }
                            catch (Exception ex)
                            {
                                ManageDBException(instance, ex, "Error while interacting with DB during message restore. Restore ID: " + item.Key);
                                requestStatus = RestoreRequestStatus.FailedMessageRetrieved;
                            }

                            // The status is recorded only after the try/catch, so every message on
                            // the database path gets exactly one entry whatever the outcome.
                            trackingIDStatus.Status = requestStatus;
                            restoreRequestTrackingIDStatus[element.RestoreRequestID].Add(trackingIDStatus);
                            flat_list_of_tracking_id.Add(trackingIDStatus);
                        }
                        else
                        {
                            // The tracking ID is tried first, then the DelRefID; if both lookups
                            // miss, destination stays null.
                            if (!instance.IndexEntries.Entries.TryGetValue(element.TrackingID, out destination))
                            {
                                // On essaie dabord via le tracking id que ACOS nous a envoyer, sinon on le fait sur le delref
                                instance.IndexEntries.Entries.TryGetValue(element.DelRefID, out destination);
                            }

                            if (!restoreRequestTrackingIDStatus.ContainsKey(element.RestoreRequestID))
                                restoreRequestTrackingIDStatus.Add(element.RestoreRequestID, new List<RestoreRequestTrackingIDStatus>());
                            //if the dir is found
                            if (destination != null)
                            {
                                var foundFiles = Directory.GetFiles(destination);
                                //proceed only if files are encrypted
                                var isfileEncrypted = foundFiles.Where(f => f.EndsWith(".see") || f.EndsWith(".secf")).Any();
                                if (!isfileEncrypted)
                                {
                                    isfileEncrypted = Directory.GetFiles(destination, _keySekFileName).Length != 0;
                                }
                                // recipient cannot be null here because it is assigned earlier on
                                // the first pass through the loop.
                                LogHelper.WriteVerbose(instance, "Request made by : " + recipient.Email + " SMS number is : " + recipient.Phone + ", directory request is : " + destination, false, false, MessengingLogRequestType.Information, (int)EventIDSESAR.PrepareRestoreRequest, true);

                                if (isfileEncrypted)
                                {
                                    //let verify if directory contains secf, need to decrypt with AES and extract them to be zip

                                    if (!Directory.Exists(dest_dir_email))
                                    {
                                        Directory.CreateDirectory(dest_dir_email);
                                    }

                                    foreach (var single_file in foundFiles)
                                    {
                                        if (MimeHelper.IsSecfFile(single_file))
                                        {
                                            try
                                            {
                                                var filenameresult = Path.GetFileName(single_file);
                                                var keyFilename = String.Empty;
                                                // same thing for key.sek
                                                //determine if it's an ACOS file or a SESAR generated file
                                                if (!String.IsNullOrEmpty(instance.PrivateAESKey))
                                                {
                                                    // Files written by SESAR itself are tried first with
                                                    // the instance AES key; a failure is only logged, so
                                                    // the key.sek attempt below still runs.
                                                    try
                                                    {
                                                        //case SESAR file
                                                        var destFilename = Path.Combine(dest_dir_email, filenameresult.Replace(".secf", string.Empty));
                                                        //first attempt proceed with SESAR file
                                                        if (CryptoHelper.DecryptSecfFile(single_file, dest_dir_email, instance.AESKEY, instance.AESIV))
                                                        {
                                                            // Attachments whose hash is not in the request's
                                                            // hash list are deleted and skipped; the sent email
                                                            // body is always kept.
                                                            if (Path.GetFileName(destFilename) != _emailSentFileName &&
                                                                (!EnsureHashIsInTheHashList(element.FilesHash, destFilename)))
                                                            {
                                                                // avoid adding the dest file to zip file List
                                                                File.Delete(destFilename);
                                                                continue;
                                                            }
                                                            // A successful SESAR decryption skips the key.sek
                                                            // attempt; when the output file is missing, the
                                                            // key.sek attempt is tried anyway.
                                                            if (File.Exists(destFilename))
                                                            {
                                                                continue;
                                                            }
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        //restoration may assume that file is encrypted with ECOS
                                                        LogHelper.WriteVerbose(instance, "Unable to restore " + single_file + " " + ex.ToString(), true, false, MessengingLogRequestType.Error);
                                                    }
                                                }
                                                //second attempt proceed with ACOS file using default settings
                                                keyFilename = Path.Combine(Path.GetDirectoryName(single_file), _keySekFileName);
                                                if (File.Exists(keyFilename))
                                                {

                                                    //file is encrypted with ACOS, need to decrypt key.sek with private key then it to decrypt secf file
                                                    var content = CryptoHelper.DecryptRSAContentToString(instance.XmlPrivateFilesKey, Convert.FromBase64String(File.ReadAllText(keyFilename)), true);
                                                    var KeyObj = JsonConvert.DeserializeObject<Keys>(content);

                                                    byte[] IV = Convert.FromBase64String(KeyObj.Base64IV);
                                                    byte[] ByteKey = Convert.FromBase64String(KeyObj.Base64Key);

                                                    var destFilename = Path.Combine(dest_dir_email, filenameresult.Replace(".secf", string.Empty));
                                                    // A decrypt failure is thrown so the outer catch
                                                    // marks the message as FailedMessageRetrieved; the
                                                    // remaining files in the folder are still processed.
                                                    if (!CryptoHelper.DecryptSecfFile(single_file, dest_dir_email, ByteKey, IV))
                                                    {
                                                        throw new Exception("Unable to decrypt secf file: " + single_file);
                                                    }
                                                    if (Path.GetFileName(destFilename) != _emailSentFileName &&
                                                        (!EnsureHashIsInTheHashList(element.FilesHash, destFilename)))
                                                    {
                                                        // avoid adding the dest file to zip file List
                                                        File.Delete(destFilename);
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                requestStatus = RestoreRequestStatus.FailedMessageRetrieved;
                                                LogHelper.WriteVerbose(instance, "Generic restore error for " + single_file + " " + ex.ToString(), true, false, MessengingLogRequestType.Error);
                                            }
                                        }
                                        else if (MimeHelper.IsSeeFile(single_file) && !String.IsNullOrEmpty(instance.XmlPrivateFilesKey)) //check if the msg is see
                                                                                                                                        //let verify if directory contains SEE, need to decrypt with AES and extract them to be zip
                                        {
                                            try
                                            {
                                                // .see files are only tried when a files private key
                                                // is configured; otherwise they match none of these
                                                // branches and are dropped.
                                                SEEHelper seeHelper = new SEEHelper();
                                                //file is encrypted with SEE
                                                var destFilename = Path.Combine(dest_dir_email, Path.GetFileName(single_file).Replace(".see", ""));
                                                if (!seeHelper.UnEncryptSeeFile(single_file, dest_dir_email, instance.XmlPrivateFilesKey, true).Result)
                                                {
                                                    throw new Exception("Unable to decrypt see file: " + single_file);
                                                }
                                                if (Path.GetFileName(destFilename) != _emailSentFileName &&
                                                    (!EnsureHashIsInTheHashList(element.FilesHash, destFilename)))
                                                {
                                                    // avoid adding the dest file to zip file List
                                                    File.Delete(destFilename);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                requestStatus = RestoreRequestStatus.FailedMessageRetrieved;
                                                LogHelper.WriteVerbose(instance, "Unable to restore see file file " + single_file + " " + ex.ToString(), true, false, MessengingLogRequestType.Error);
                                            }
                                        }
                                        else if (Path.GetFileName(single_file) == _emailSentFileName ||
                                           Path.GetFileName(single_file) == _manifestFileName || EnsureHashIsInTheHashList(element.FilesHash, single_file))
                                        {
                                            // Unencrypted files are copied only when they are the
                                            // email body, the manifest, or carry a hash the
                                            // request lists.
                                            File.Copy(single_file, Path.Combine(dest_dir_email, Path.GetFileName(single_file)));
                                        }
                                    }
                                }

                                trackingIDStatus.Status = requestStatus;
                                restoreRequestTrackingIDStatus[element.RestoreRequestID].Add(trackingIDStatus);
                                flat_list_of_tracking_id.Add(trackingIDStatus);
                                // For an unencrypted folder the original index folder is zipped
                                // directly, which bypasses the hash filtering applied to decrypted
                                // files.
                                if (!isfileEncrypted)
                                    dest_dir_email = destination;
                            }
                            else //destination null
                            {
                                LogHelper.WriteVerbose(instance, string.Format("Tracking id not found {0}", element.TrackingID), false, false, MessengingLogRequestType.Information, (int)EventIDSESAR.PrepareRestoreRequest, true, EventLogEntryType.Warning);
                                restoreRequestTrackingIDStatus[element.RestoreRequestID].Add(trackingIDStatus);
                                flat_list_of_tracking_id.Add(trackingIDStatus);
                            }
                        } //else of instance.IgnoreDatabase

                        // A message is zipped only when its folder has files; an empty or failed
                        // message adds nothing to the list to send.
                        if (Directory.Exists(dest_dir_email) && Directory.GetFiles(dest_dir_email).Any())
                        {
                            ZipFilesForRestore(instance, subdir, dest_dir_email, element.MessageSubject, recipient, flat_list_of_tracking_id, ref sizeOfRestoreRequest, ref files_zip_list);
                        }
                    }
                    sb.AppendLine("Thank you!");
                    // Nothing is sent when every message failed, but the statuses below are still
                    // reported.
                    if (files_zip_list.Any())
                    {
                        SendRestoreRequest(instance, files_zip_list, recipient, "Restore request", sb.ToString(), flat_list_of_tracking_id);
                    }


                    // One status update per RestoreRequestID, sent after the mail so the statuses
                    // already reflect the messages that were sent.
                    foreach (var restoreRequestTrackingID in restoreRequestTrackingIDStatus)
                    {
                        UpdateRestoreRequestStatusArgs updateRestoreStatusArgs = new UpdateRestoreRequestStatusArgs();
                        updateRestoreStatusArgs.EndPointUri = EndPointURI;
                        updateRestoreStatusArgs.Serial = instance.Serial;
                        updateRestoreStatusArgs.ApiUser = instance.APIUser;
                        updateRestoreStatusArgs.ApiPassword = instance.APIKey;
                        updateRestoreStatusArgs.RestoreRequestTrackingIDStatusList = restoreRequestTrackingID.Value;
                        updateRestoreStatusArgs.XmlPrivateCOMKey = instance.PKCSComKey;
                        updateRestoreStatusArgs.RestoreRequestID = restoreRequestTrackingID.Key;
                        MessengingHelper.UpdateRestoreRequestStatus(updateRestoreStatusArgs);
                    }

                    try
                    {
                        // The temp folder holds the decrypted content; if deleting it fails, that
                        // is only logged, and the folder stays under PathReceivedFolder.
                        Directory.Delete(temp_dir, true);
                    }
                    catch (Exception)
                    {
                        LogHelper.WriteVerbose(instance, "Unable to delete the temp dir " + temp_dir + " for " + item.Key + " ", false);
                    }
                }

                LogHelper.WriteVerbose(instance, string.Format("Finish process the {0} requests", getRestoreRequestAnswer.MessengingRequests.Count), false);
            }
            else
            {
                LogHelper.WriteVerbose(instance, string.Format("Status for restore is {0}", getRestoreRequestAnswer.Status), false);
            }
        }

        private static void ZipFilesForRestore(SESARConfig instance, string tempDir, string pathToZip, string msgSubject, RecipientInfo recipient, List<RestoreRequestTrackingIDStatus> trackingIDList, ref long size, ref List<string> files)
        {
            // Characters that are invalid in file names are removed from the subject, so "Re: a/b"
            // becomes "Re ab.zip"; an empty subject gives ".zip".
            string zipPath = Path.Combine(tempDir, String.Join("", msgSubject.Split(Path.GetInvalidFileNameChars())) + ".zip");
            ZipFile.CreateFromDirectory(pathToZip, zipPath);
            FileInfo info = new FileInfo(zipPath);
            // size is cumulative across calls and holds the total of the zips not yet sent,
            // including the new one.
            size += info.Length;
            // Si la taille du restore request dépasse maximum du serveur SMTP, on envoi les fichiers en pièces jointes
            // la taille maximum pour l'instant a été fixé à 2.5GB bien que le serveur SMTP permette 3GB
            if (size > _maxRestoreSize && files.Any())
            {
                // Once the total exceeds the limit, the zips gathered so far are sent without the
                // new one, which then starts the next batch and its total; a single zip larger than
                // the limit is still added and sent later. The new zip's message, the last of the
                // list, keeps its status until its own batch is sent.
                SendRestoreRequest(instance, files, recipient, "Restore request", "Thank you!", trackingIDList.GetRange(0, trackingIDList.Count - 1));
                files = new List<string>();
                size = info.Length;
            }
            files.Add(zipPath);
        }

        private static void WriteIndexFile(SESARConfig instance)
        {
            // When the database is used with a connection string, there is no file index to write.
            if (!instance.IgnoreDatabase && !String.IsNullOrEmpty(instance.MongoDBConnectionString))
            {
                return;
            }
            try
            {
                var index = instance.IndexStore;
                if (!index.IsLoaded)
                {
                    // Initial load: a missing / corrupted file is created, a legacy JSON
                    // index is converted, a JSONL tail written partially is repaired.
                    LogIndexLoad(instance, index, index.Load());
                }
                else if (index.IsFileMissing())
                {
                    // The index file has been deleted while the service was running: the
                    // flush would re-create it silently with only the pending entries,
                    // the rest of the storage being missing until the next start. The
                    // search is rebuilt immediately.
                    LogHelper.WriteVerbose(instance, "The index file " + index.IndexPath + " was removed: it is created again and the store folder will be indexed again.", false);
                }
                // Incremental write of the pending entries in the index file.
                var flushError = index.Flush();
                // Flush returns its error instead of throwing; the first failure is logged, then
                // only once more when the count reaches the notice threshold, so a long outage
                // does not flood the log.
                if (flushError != null)
                {
                    // The in-memory index is never lost: the pending entries will be
                    // written at the next flush attempt.
                    instance.NbIndexFileWritingError++;
                    if (instance.NbIndexFileWritingError == 1)
                    {
                        LogHelper.WriteVerbose(instance, "Unable to write index file, the new entries are kept in memory and the write will be tried again. If the service stops before, the index is built again from the store folder at the next start. " + flushError.ToString(), false);
                    }
                    else if (instance.NbIndexFileWritingError == _indexWriteErrorsBeforeNotice)
                    {
                        LogHelper.WriteVerbose(instance, string.Format("Unable to write index file after {0} attempts, the entries are still kept in memory. {1}", instance.NbIndexFileWritingError, flushError.ToString()), true, false, MessengingLogRequestType.Error, 0, true, EventLogEntryType.Warning);
                    }
                }
                else if (instance.NbIndexFileWritingError > 0)
                {
                    LogHelper.WriteVerbose(instance, string.Format("The index file is written again after {0} failed attempts.", instance.NbIndexFileWritingError), false);
                    // Reset only after a success, so the threshold notice can come again after a
                    // later run of failures.
                    instance.NbIndexFileWritingError = 0;
                }
                // TryBeginScan gates the scan so only one background scan thread is started while
                // a scan is pending.
                if (index.TryBeginScan())
                {
                    StartIndexScanThread(instance);
                }
            }
            catch (Exception e)
            {
                LogHelper.WriteVerbose(instance, "Unable to write index file " + e.ToString(), false);
            }
        }

        private static void StartIndexThread(SESARConfig instance)
        {
            // Runs the same load/flush/scan as the restore loop, but without blocking the caller.
            Task.Run(() =>
            {
                WriteIndexFile(instance);
            });
        }

        // Log of the result of the load of the default index file (nominal behaviors
        // and the cases requiring an action of the user).
        private static void LogIndexLoad(SESARConfig instance, TrackingIndexFile index, IndexLoadResult load)
        {
            string detail = String.IsNullOrEmpty(load.Detail) ? String.Empty : " " + load.Detail;
            switch (load.Status)
            {
                case IndexLoadStatus.OK:
                    LogHelper.WriteVerbose(instance, string.Format("Index file {0} loaded, {1} entries.{2}", index.IndexPath, load.EntriesCount, detail), false);
                    if (load.TailRepaired)
                    {
                        LogHelper.WriteVerbose(instance, "An incomplete write was removed from the end of the index file, the service was stopped while it was writing.", false);
                    }
                    if (load.MigratedFromLegacy)
                    {
                        LogHelper.WriteVerbose(instance, "The index file of the previous format was converted.", false);
                    }
                    break;
                case IndexLoadStatus.Created:
                    // An empty default index file is created while the storage folder is
                    // indexed in background, the restore requests wait until the indexing
                    // is complete.
                    LogHelper.WriteVerbose(instance, "No index file found, a new one is created: " + index.IndexPath + "." + detail, false);
                    break;
                case IndexLoadStatus.Recovered:
                    LogHelper.WriteVerbose(instance, "The index file was corrupted, it has been deleted and a new one is created: " + index.IndexPath + "." + detail, true, false, MessengingLogRequestType.Error, 0, true, EventLogEntryType.Warning);
                    break;
                default:
                    // Any other status is not logged, and the error and scan messages below are
                    // skipped as well.
                    return;
            }
            if (load.Error != null)
            {
                // The in-memory index (possibly empty) is kept, the creation / conversion
                // of the file will be tried again.
                LogHelper.WriteVerbose(instance, "Unable to create the index file, the index is kept in memory and the write will be tried again. " + load.Error.ToString(), false);
            }
            if (load.ScanRequired)
            {
                // The searches would miss all the stored messages until the folder is
                // indexed in background.
                LogHelper.WriteVerbose(instance, "The store folder is going to be indexed in background. The synchronization continues and the restore requests wait until the index is complete.", false);
            }
        }

        private static void StartIndexScanThread(SESARConfig instance)
        {
            Task.Factory.StartNew(() =>
            {
                var index = instance.IndexStore;
                var state = new IndexScanState();
                try
                {
                    LogHelper.WriteVerbose(instance, "Start indexing the files for restoration.", false);
                    ScanFolder(instance.PathStoreFolder, instance, state);
                    // Set when the service stops during the scan; the partial scan is not marked
                    // complete, so restores keep waiting.
                    if (state.Aborted)
                    {
                        // The service stop has interrupted the indexing: abort cleanly,
                        // the next Flush restarts a full scan.
                        index.AbortScan();
                        LogHelper.WriteVerbose(instance, string.Format("Indexing the files for restoration interrupted by the stop of the service, it will start again at the next start. {0} entries so far.", index.Count), false);
                    }
                    else
                    {
                        // Marks the index complete, which lets the restore requests be processed,
                        // and writes what remains pending.
                        var e = index.CompleteScan();
                        LogHelper.WriteVerbose(instance, string.Format("Finish indexing the files for restoration. {0} entries, {1} manifests read, {2} errors.", index.Count, state.Manifests, state.Errors), false);
                        if (e != null)
                        {
                            LogHelper.WriteVerbose(instance, "Unable to write index file at the end of the indexing, the write will be tried again. " + e.ToString(), false);
                        }
                    }
                }
                catch (Exception e)
                {
                    // The indexing is aborted and will be tried again at the next
                    // synchronization.
                    index.AbortScan();
                    LogHelper.WriteVerbose(instance, "Unable to index the files for restoration, it will be tried again. " + e.ToString(), true, false, MessengingLogRequestType.Error);
                }
            }, TaskCreationOptions.LongRunning);
        }

        // During the indexing in background of the default index file (IgnoreDatabase):
        // recording by batch and progress in the log.
        private static void FlushIndexDuringScan(SESARConfig instance, IndexScanState state)
        {
            var index = instance.IndexStore;
            // Writing in batches keeps the pending entries in memory bounded during a long scan;
            // only the first write error of the scan is logged.
            if (index.PendingCount >= _indexScanFlushThreshold)
            {
                var e = index.Flush();
                if (e != null && !state.WriteErrorLogged)
                {
                    state.WriteErrorLogged = true;
                    LogHelper.WriteVerbose(instance, "Unable to write index file during the indexing, the entries are kept in memory and the write will be tried again. " + e.ToString(), false);
                }
            }
            // Progress is logged at most once a minute, timed from the last progress log.
            if (state.LastProgressLog.Elapsed.TotalSeconds >= 60)
            {
                state.LastProgressLog.Restart();
                LogHelper.WriteVerbose(instance, string.Format("Indexing the files for restoration in progress, {0} entries, {1} manifests read.", index.Count, state.Manifests), false);
            }
        }

        // Only relevant for the default index file (IgnoreDatabase): while the file seed
        // is built in background, the searches would miss the items not seeded yet, the
        // restore requests wait for the end of the indexing.
        private static bool IsIndexIncomplete(SESARConfig instance)
        {
            // With the database in use this is always false, so restores are never held back for
            // the file index.
            return instance.IgnoreDatabase && !instance.IndexStore.IsComplete;
        }

        // Writes the pending entries of the default index file when the Service stops.
        private static void FlushIndexOnStop(SESARConfig instance)
        {
            try
            {
                if (!instance.IgnoreDatabase && !String.IsNullOrEmpty(instance.MongoDBConnectionString))
                {
                    return;
                }
                var index = instance.IndexStore;
                if (index.IsLoaded)
                {
                    // The flush at stop is bounded by a 2000 argument so the service stop is not
                    // held up by the index write.
                    index.Flush(2000);
                }
            }
            catch (Exception e)
            {
                LogHelper.WriteVerbose(instance, "Unable to write index file at stop " + e.Message, false);
            }
        }

        // Shared by the FileSystemWatcher and by the indexing inline of the scan.
        private static void AddStoreManifestEntries(SESARConfig instance, StoreManifest storeManifest, string storePath)
        {
            // The manifest may have no tracking list; the recipient entries are indexed in either
            // case.
            if (storeManifest.TrackingRecipientList != null)
            {
                // An already referenced TrackingID is not reassigned.
                storeManifest.TrackingRecipientList.ForEach(r => instance.IndexStore.TryAdd(r.TrackingID, storePath));
            }
            AddRecipientTrackingEntries(instance, storeManifest.Recipients, storePath);
        }
    }
}
