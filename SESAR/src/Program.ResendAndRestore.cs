/*
 * Replays signature resend requests and sends restore messages through the Secure Exchanges SDK.
 * ManageSignatureResend fetches resend requests from the service. For each eligible request it
 * rebuilds the original message from either the database store or the on-disk message index, then
 * resends it with MultiRecipientMessage. Failing requests are passed to HandleResendFailure
 * together with a shared list, and every entry in that list is reported back through
 * SetResendSignatureAsExecutedRequest after the loop. ManageResendFile is the step both rebuild
 * paths use to collect files to send and PDFs to sign. SendRestoreRequest sends one restore email
 * and updates pending tracking entries, and EnsureHashIsInTheHashList tests a file's SHA-512
 * against a list.
 */
using Azure.Core;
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
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography;
using System.Text;
using System.Timers;
using static System.Net.Mime.MediaTypeNames;

namespace SESAR
{
    public partial class Program
    {
        /// <summary>
        /// Runs one pass over the resend requests returned by the service. Each request is handled
        /// in its own try block, so a failure moves on to the next request. The outer catch logs
        /// anything that escapes, such as a failed fetch.
        /// </summary>
        private static void ManageSignatureResend(SESARConfig instance)
        {
            // Declared outside the loop so the outer catch can still delete the last temporary
            // folder recorded. Each request overwrites it with its own path.
            string tempProcessDirectory = "";
            try
            {
                // The fetch is authenticated with the instance serial, API user, API key and PKCS
                // COM key taken from the configuration.
                GetSESARResendSignatureRequestArgs args = new GetSESARResendSignatureRequestArgs();
                args.EndPointUri = SESAR.Program.EndPointURI;
                args.Serial = instance.Serial;
                args.ApiUser = instance.APIUser;
                args.ApiPassword = instance.APIKey;
                args.XmlPrivateCOMKey = instance.PKCSComKey;
                var answer = MessengingHelper.GetResendSignatureRequest(args);
                // With any status other than 200, no request is processed; the else branch below
                // only logs the answer.
                if (answer.Status == 200)
                {
                    // Collects requests to report back to the service after the loop. It is passed
                    // to HandleResendFailure, and the loop after the main loop reports each entry
                    // it holds.
                    List<ResendSignatureManifestRequest> resendSignatureManifestRequestsToMarkAsRejected = new List<ResendSignatureManifestRequest>();
                    foreach (var resendSignatureManifestRequest in answer.ResendSignatureManifestRequests)
                    {

                        // Only Pending requests with both IDs set are rebuilt. Every other
                        // request, including one with both IDs set whose status is not Pending,
                        // goes straight to the failure branch at the end of the loop.
                        if (resendSignatureManifestRequest.Status == MessengingSignResendStatus.Pending && resendSignatureManifestRequest.MessengingSignResendID != Guid.Empty && resendSignatureManifestRequest.TrackingID != Guid.Empty)
                        {
                            try
                            {
                                // Filled by the index lookup when IgnoreDatabase is set; it stays
                                // empty on the database path.
                                var sesarMessageDirectoryPath = "";
                                var restoredMessageRecipientList = new List<RecipientInfo>();
                                // The resend goes to a single recipient whose address is formatted
                                // from Guid.Empty, not to the original recipients. ManifestID and
                                // MessengingSignResendID are passed with the send below.
                                restoredMessageRecipientList.Add(new RecipientInfo() { Email = string.Format("{0}@secureexchanges.com", Guid.Empty) });
                                StoreManifest storeManifest = null;
                                string[] filesList = null;
                                // A fresh folder under the received-files path keeps each
                                // request's files apart. It is removed through
                                // DeleteResendTempDirectory on each exit path of the request.
                                tempProcessDirectory = Path.Combine(instance.PathReceivedFolder, Guid.NewGuid().ToString());
                                Directory.CreateDirectory(tempProcessDirectory);
                                // Guards against the create call not leaving a folder behind. This
                                // is thrown as a ResendRetryLaterException, the same type used
                                // below for missing data.
                                if (!Directory.Exists(tempProcessDirectory))
                                {
                                    throw new ResendRetryLaterException("Temp directory not created", $"Temp directory for signature resend not created successfully. Resend ID: {resendSignatureManifestRequest.MessengingSignResendID}.");
                                }
                                // A null password, or the literal text null in any letter case,
                                // means the resend has no password. Otherwise the Base64 value is
                                // decoded and RSA-decrypted with the PKCS COM key. Example: "NULL"
                                // yields null, while a Base64 string is decoded and then
                                // decrypted.
                                var restoredMessageDecryptedPassword = resendSignatureManifestRequest.CryptedPassword == null || string.Compare(resendSignatureManifestRequest.CryptedPassword, "null", true) == 0 ? null : CryptoHelper.DecryptRSAContentToString(instance.PKCSComKey, Convert.FromBase64String(resendSignatureManifestRequest.CryptedPassword), true);
                                var restoredMessageSubject = "";
                                // Both rebuild paths fill these two lists through
                                // ManageResendFile. signFiles becomes the FileToSign list of the
                                // resend.
                                List<string> filesPathToSend = new List<string>();
                                var restoredMessageHtmlEncoded = "";
                                List<SignFilesRequired> signFiles = new List<SignFilesRequired>();
                                // There are two sources for the original message. With the
                                // database enabled, the manifest, files and body come from
                                // StoreManifestManager and SESARFileManager. With IgnoreDatabase
                                // set, they come from the message folder found through the
                                // in-memory index.
                                if (instance.IgnoreDatabase == false)
                                {
                                    StoreManifestManager storeManifestManager = new StoreManifestManager(instance);
                                    SESARFileManager sesarFileManager = new SESARFileManager(instance);
                                    // The manager reports failures through the out parameter
                                    // instead of throwing. It is rethrown here so it lands in this
                                    // request's generic catch.
                                    var storeManifestDBObj = storeManifestManager.GetStoreManifestByTrackingID(resendSignatureManifestRequest.TrackingID, out Exception mongoManifestRetrieveException);
                                    if (mongoManifestRetrieveException != null)
                                    {
                                        throw mongoManifestRetrieveException;
                                    }
                                    else if (storeManifestDBObj != null && storeManifestDBObj.StoreManifest != null)
                                    {
                                        // A record without a StoreManifest is handled the same way
                                        // as a missing record, by the retry-later exception in the
                                        // else branch.
                                        storeManifest = storeManifestDBObj.StoreManifest;
                                    }
                                    else
                                    {
                                        throw new ResendRetryLaterException("Manifest not found", $"Manifest not found. Request ID: {resendSignatureManifestRequest.MessengingSignResendID}.");
                                    };

                                    // A manifest without file metadata is thrown as retry-later,
                                    // so the body is only read when metadata exists.
                                    if (storeManifest.FilesMetaData != null)
                                    {
                                        foreach (var fileMetadata in storeManifest.FilesMetaData)
                                        {
                                            // The decrypted file keeps its real file name inside
                                            // the temporary folder, so the path added to the send
                                            // list ends with that name.
                                            var tempFilePath = Path.Combine(tempProcessDirectory, fileMetadata.RealFileName);
                                            //Unecrypt file & Decompress
                                            var ex = sesarFileManager.DownloadFile(fileMetadata.FileHash, tempFilePath, instance.DBKey).Result;
                                            // DownloadFile returns its failure instead of
                                            // throwing, and .Result blocks until the download
                                            // finishes. A failed download of any one file aborts
                                            // the whole request.
                                            if (ex == null)
                                            {
                                                // On this path the stored FileHash is passed as the
                                                // signing hash; no hash of the downloaded file is
                                                // computed.
                                                ManageResendFile(tempFilePath, fileMetadata, fileMetadata.FileHash, ref filesPathToSend, ref signFiles);
                                            }
                                            else
                                            {
                                                // The download exception is kept as the inner
                                                // exception, and its text is added to the detail
                                                // message.
                                                throw new ResendRetryLaterException("File " + fileMetadata.RealFileName + " download failed", $"File {fileMetadata.RealFileName} download failed. Sign resend ID: {resendSignatureManifestRequest.MessengingSignResendID}. Error: {ex.ToString()}", ex);
                                            }
                                        }
                                        //Get the body
                                        if (storeManifestDBObj.Body != null && storeManifestDBObj.Body.Any() && storeManifestDBObj.BodyIV != null && storeManifestDBObj.BodyIV.Any())
                                        {
                                            // The body is decrypted with the same DBKey as the
                                            // files, using the IV stored beside it, and read as
                                            // UTF-8. If either array is null or empty, the body
                                            // stays empty and the check below throws.
                                            var restoredMessageBody = CryptoHelper.DecryptBinaryFromBytes(storeManifestDBObj.Body, instance.DBKey, storeManifestDBObj.BodyIV);
                                            restoredMessageHtmlEncoded = Encoding.UTF8.GetString(restoredMessageBody);
                                        }
                                        if (string.IsNullOrEmpty(restoredMessageHtmlEncoded))
                                        {
                                            throw new ResendRetryLaterException("Cannot read message in the email sent.", $"Cannot read message in the email sent. Request ID: {resendSignatureManifestRequest.MessengingSignResendID}.");
                                        }
                                    }
                                    else
                                    {
                                        throw new ResendRetryLaterException("No file metadata was found.", $"No file metadata was found. Request ID: {resendSignatureManifestRequest.MessengingSignResendID}.");
                                    }
                                }
                                else
                                {
                                    // The index maps a tracking ID to its message folder. A miss
                                    // is handled at the end of this branch, either by waiting on
                                    // an incomplete index or by failing.
                                    if (instance.IndexEntries.Entries.TryGetValue(resendSignatureManifestRequest.TrackingID, out sesarMessageDirectoryPath))
                                    {
                                        // The manifest is found by an exact file-name match
                                        // against _manifestFileName inside the message folder.
                                        var manifestFile = Directory.GetFiles(sesarMessageDirectoryPath).ToList().FirstOrDefault(item => { return Path.GetFileName(item) == _manifestFileName; });
                                        if (manifestFile == null)
                                        {
                                            throw new ResendRetryLaterException("Manifest not found", $"Messenging manifest file not found. Request ID: {resendSignatureManifestRequest.MessengingSignResendID}.");
                                        }
                                        try
                                        {
                                            // A manifest that exists but cannot be deserialized is
                                            // thrown as a ResendErrorException. The missing-data
                                            // cases use ResendRetryLaterException instead.
                                            storeManifest = JsonConvert.DeserializeObject<StoreManifest>(File.ReadAllText(manifestFile));
                                        }
                                        catch (Exception ex)
                                        {
                                            throw new ResendErrorException("Unable to deserialze manifest " + manifestFile, "Unable to deserialze manifest " + manifestFile + ". " + ex.ToString(), ex);
                                        }
                                        if (storeManifest.FilesLocation == null)
                                        {
                                            // FilesLocation drives the file matching below, so a
                                            // manifest without it cannot be rebuilt.
                                            throw new ResendErrorException("storeManifest.FilesLocation is null", $"storeManifest.FilesLocation is null. Request ID: {resendSignatureManifestRequest.MessengingSignResendID}.");
                                        }
                                        Exception unencryptException = null;
                                        // This call replaces tempProcessDirectory with the
                                        // directory it returns, so the one created at the start of
                                        // this request is deleted first. From here on, every
                                        // cleanup call deletes that returned directory.
                                        DeleteResendTempDirectory(instance, tempProcessDirectory);
                                        // On failure, an exception from the decrypt step makes
                                        // this an error, while a false result with no exception is
                                        // retry-later. On success, tempProcessDirectory holds the
                                        // new folder.
                                        if (!UnencryptFilesAndMoveToTemporaryDirectory(instance, Path.GetDirectoryName(manifestFile), storeManifest.FilesLocation, out tempProcessDirectory, out unencryptException))
                                        {
                                            if (unencryptException != null)
                                            {
                                                throw new ResendErrorException("Transaction was reject, unable to unencrypt files", "Transaction was reject, unable to unencrypt files. " + unencryptException.Message, unencryptException);
                                            }
                                            else
                                            {
                                                throw new ResendRetryLaterException("Unable to unencrypt files", $"Unable to unencrypt files to the temporary directory. Request ID: {resendSignatureManifestRequest.MessengingSignResendID}.");
                                            }
                                        }
                                        // Rechecks the returned path, so a true result alone is
                                        // not taken as proof that the folder exists.
                                        if (tempProcessDirectory == null || !Directory.Exists(tempProcessDirectory))
                                        {
                                            throw new ResendRetryLaterException("TempPath not found", $"TempPath not found. Request ID: {resendSignatureManifestRequest.MessengingSignResendID}.");
                                        }
                                        // filesList holds every decrypted file in the folder,
                                        // including the email-sent HTML file that is searched for
                                        // further down.
                                        filesList = Directory.GetFiles(tempProcessDirectory);
                                        // Each stored location is matched to a decrypted file by
                                        // hashing files in turn until one equals FileHash. With n
                                        // locations and m files, up to n × m hashes are computed.
                                        // Locations with no matching file are skipped here and
                                        // caught by the count check below.
                                        storeManifest.FilesLocation.ForEach(fileLocation =>
                                        {
                                            var filePath = filesList.FirstOrDefault(file =>
                                            {
                                                return CryptoHelper.GetSHA512OfFile(file, true) == fileLocation.FileHash;
                                            });
                                            if (filePath != null && !string.IsNullOrEmpty(filePath))
                                            {
                                                var sha512 = CryptoHelper.GetSHA512OfFile(filePath, true);
                                                // The metadata lookup ignores letter case. With no
                                                // match, fileMetadata is null, and ManageResendFile
                                                // then sends the file without a signing entry.
                                                var fileMetadata = storeManifest.FilesMetaData.FirstOrDefault(fmd => { return string.Compare(fmd.FileHash, sha512, true) == 0; });
                                                ManageResendFile(filePath, fileMetadata, sha512, ref filesPathToSend, ref signFiles);
                                            }
                                        }); //End Foreach

                                        // Example: with three stored locations and only two
                                        // matched files, 2 is less than 3, so the request is
                                        // thrown as retry-later.
                                        if (filesPathToSend.Count < storeManifest.FilesLocation.Count)
                                        {
                                            throw new ResendRetryLaterException("Files to send count is less than store manifest files count", $"Files to send count: {filesPathToSend.Count}, is less than store manifest files count: {storeManifest.FilesLocation.Count}.");
                                        }
                                        // The email-sent HTML file is found by its exact name
                                        // among the decrypted files. It must exist for the body to
                                        // be rebuilt.
                                        var htmlEmailSentFilePath = filesList.FirstOrDefault(file => { return Path.GetFileName(file) == _emailSentFileName; });
                                        if (htmlEmailSentFilePath == null)
                                        {
                                            throw new ResendRetryLaterException("Messenging email sent html file not found.", $"Messenging email sent html file not found. Request ID: {resendSignatureManifestRequest.MessengingSignResendID}.");
                                        }
                                        restoredMessageHtmlEncoded = "";
                                        try
                                        {
                                            restoredMessageHtmlEncoded = File.ReadAllText(htmlEmailSentFilePath);
                                            if (string.IsNullOrEmpty(restoredMessageHtmlEncoded))
                                            {
                                                throw new ResendErrorException("Can't read messenging email sent html file.", "Messenging email sent html file is empty: " + htmlEmailSentFilePath + ".");
                                            }
                                            // Keeps only the text before the marker line. If the
                                            // marker is missing, IndexOf returns -1 and Substring
                                            // throws ArgumentOutOfRangeException, which the
                                            // generic catch below wraps as a ResendErrorException.
                                            restoredMessageHtmlEncoded = restoredMessageHtmlEncoded.Substring(0, restoredMessageHtmlEncoded.IndexOf("<hr/>ORIGINAL HTML ENCODED MESSAGE BELOW"));
                                        }
                                        catch (ResendProcessingException)
                                        {
                                            // Exceptions of type ResendProcessingException pass
                                            // through unchanged, so they are not wrapped a second
                                            // time by the catch below.
                                            throw;
                                        }
                                        catch (Exception ex)
                                        {
                                            throw new ResendErrorException("Can't read messenging email sent html file.", "Can't read messenging email sent html file " + htmlEmailSentFilePath + ". " + ex.ToString(), ex);
                                        }
                                    }
                                    else
                                    {
                                        // While the index is still being built, a missing entry is
                                        // not yet treated as a failure. The folder is removed and
                                        // the request is skipped without reaching
                                        // HandleResendFailure, so this pass neither sends it nor
                                        // adds it to the rejected list.
                                        if (IsIndexIncomplete(instance))
                                        {
                                            DeleteResendTempDirectory(instance, tempProcessDirectory);
                                            LogHelper.WriteVerbose(instance, $"The index is being built, the resend request {resendSignatureManifestRequest.MessengingSignResendID} waits until it is complete.");
                                            continue;
                                        }
                                        else
                                        {
                                            // With a complete index, a tracking ID that has no
                                            // folder is thrown as retry-later.
                                            throw new ResendRetryLaterException($"Unable to find the path for the tracking request {resendSignatureManifestRequest.TrackingID}", $"Unable to find the path for the tracking request {resendSignatureManifestRequest.TrackingID}.");
                                        }
                                    }
                                }

                                // This final check is shared by both sources, so neither path can
                                // send an empty body.
                                if (string.IsNullOrEmpty(restoredMessageHtmlEncoded))
                                {
                                    throw new ResendErrorException("Can't read messenging email sent html file.", $"Message text is empty after processing. Request ID: {resendSignatureManifestRequest.MessengingSignResendID}.");
                                }
                                //Send the resend
                                restoredMessageDecryptedPassword = resendSignatureManifestRequest.CryptedPassword == null || string.Compare(resendSignatureManifestRequest.CryptedPassword, "null", true) == 0 ? null : CryptoHelper.DecryptRSAContentToString(instance.PKCSComKey, Convert.FromBase64String(resendSignatureManifestRequest.CryptedPassword), true);
                                // A null Base64Subject gives a null subject; otherwise the subject
                                // is Base64-decoded and read as UTF-8.
                                restoredMessageSubject = storeManifest.Base64Subject == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(storeManifest.Base64Subject));

                                // The resend carries the restored body, subject, password and
                                // files, the original ManifestID and callback parameters, the PDFs
                                // to sign, and this request's MessengingSignResendID.
                                var res = MessageHelper.MultiRecipientMessage(new MutliRecipientArgs(SESAR.Program.EndPointURI, instance.Serial, instance.APIUser, instance.APIKey, restoredMessageRecipientList, restoredMessageHtmlEncoded, restoredMessageSubject, restoredMessageDecryptedPassword)
                                {
                                    FilesPath = filesPathToSend,
                                    ManifestID = resendSignatureManifestRequest.ManifestID,
                                    MessengingSignResendID = resendSignatureManifestRequest.MessengingSignResendID,
                                    CallBackParameters = storeManifest.CallBackParameter,
                                    FileToSign = signFiles
                                });
                                // The folder is removed as soon as the send call returns, before
                                // the status is checked. A non-200 status then throws into the
                                // catch blocks below.
                                DeleteResendTempDirectory(instance, tempProcessDirectory);
                                if (res.Status == 200)
                                {
                                    LogHelper.WriteVerbose(instance, $"Resend with success {resendSignatureManifestRequest.MessengingSignResendID}");
                                }
                                else
                                {
                                    throw new ResendRetryLaterException($"Unable to send resend message, status : {res.Status}", $"Unable to send resend message, status : {res.Status}. Request ID: {resendSignatureManifestRequest.MessengingSignResendID}.");
                                }
                                // A successful send moves to the next request without touching the
                                // rejected list.
                                continue;
                            }
                            catch (ResendProcessingException ex)
                            {
                                // For processing exceptions, the folder is cleaned first.
                                // HandleResendFailure then receives the request, the shared
                                // rejected list and the exception.
                                DeleteResendTempDirectory(instance, tempProcessDirectory);
                                HandleResendFailure(instance, resendSignatureManifestRequest, resendSignatureManifestRequestsToMarkAsRejected, ex);
                                continue;
                                //Just continue with the next resend request;
                            }
                            catch (Exception ex)
                            {
                                // Unexpected failures also clean the folder first. They are
                                // wrapped as a ResendErrorException for HandleResendFailure and
                                // also passed to ManageDBException, unless the request status is
                                // Executing, in which case only the cleanup runs.
                                DeleteResendTempDirectory(instance, tempProcessDirectory);
                                //Just continue with the next resend request;
                                if (resendSignatureManifestRequest.Status != MessengingSignResendStatus.Executing)
                                {
                                    HandleResendFailure(instance, resendSignatureManifestRequest, resendSignatureManifestRequestsToMarkAsRejected, new ResendErrorException("ERROR while processing signature resend request.", $"ERROR while processing signature resend request. Tracking ID : {resendSignatureManifestRequest.TrackingID}.", ex));
                                    ManageDBException(instance, ex, $"ERROR while processing signature resend request. Tracking ID : {resendSignatureManifestRequest.TrackingID}");
                                }
                                continue;
                            }
                        }
                        else
                        {
                            // Requests that fail the Pending and non-empty ID test go to
                            // HandleResendFailure directly; no temporary folder is created for
                            // them.
                            HandleResendFailure(instance, resendSignatureManifestRequest, resendSignatureManifestRequestsToMarkAsRejected, new ResendErrorException("MessengingSignResendID or TrackingID empty", $"MessengingSignResendID or TrackingID empty error, MessengingSignResendID: {resendSignatureManifestRequest.MessengingSignResendID}, TrackingID: {resendSignatureManifestRequest.TrackingID}."));
                            continue;
                            //Just continue with the next resend request;
                        }
                    }

                    // Each collected request is reported with SetResendSignatureAsExecutedRequest.
                    // Every report has its own try block, so a failed report is logged and the
                    // loop continues with the next one.
                    foreach (var resendSignatureManifestRequestRejected in resendSignatureManifestRequestsToMarkAsRejected)
                    {
                        try
                        {
                            // These arguments carry the same credentials as the initial fetch,
                            // plus the rejected request itself.
                            var setResendSignatureAsExecutedRequestArgs = new SetResendSignatureAsExecutedRequestArgs();
                            setResendSignatureAsExecutedRequestArgs.EndPointUri = EndPointURI;
                            setResendSignatureAsExecutedRequestArgs.Serial = instance.Serial;
                            setResendSignatureAsExecutedRequestArgs.ApiUser = instance.APIUser;
                            setResendSignatureAsExecutedRequestArgs.ApiPassword = instance.APIKey;
                            setResendSignatureAsExecutedRequestArgs.XmlPrivateCOMKey = instance.PKCSComKey;
                            setResendSignatureAsExecutedRequestArgs.ResendSignatureManifest = resendSignatureManifestRequestRejected;
                            var setRes = MessengingHelper.SetResendSignatureAsExecutedRequest(setResendSignatureAsExecutedRequestArgs);
                            LogHelper.WriteVerbose(instance, $"SetResend status for rejected resend {resendSignatureManifestRequestRejected.MessengingSignResendID} is {setRes.Status}");
                        }
                        catch (Exception ex)
                        {
                            LogHelper.WriteVerbose(instance, $"Unable to report the rejected resend {resendSignatureManifestRequestRejected.MessengingSignResendID}. {ex.ToString()}", true, false, MessengingLogRequestType.Write, 0, false, EventLogEntryType.Information);
                        }
                    }
                }
                else
                {
                    // When the fetch returns anything other than 200, answer.Data is logged
                    // together with the status.
                    LogHelper.WriteVerbose(instance, $"Unable to synchonize the resend signature {answer.Data} status : {answer.Status}");
                }
            }
            catch (Exception ex)
            {
                // Removes the last folder recorded in tempProcessDirectory. If the fetch itself
                // failed, it still holds its initial empty value.
                DeleteResendTempDirectory(instance, tempProcessDirectory);
                LogHelper.WriteVerbose(instance, ex.ToString(), true, false, MessengingLogRequestType.Write, 0, false, EventLogEntryType.Information);
            }
        }

        /// <summary>
        /// Adds a file to the send list only if it exists on disk. A signing entry is added only
        /// for a .pdf extension, compared ignoring case, whose metadata has NeedSignature set to
        /// true. Example: report.PDF with NeedSignature true is sent and signed, notes.txt is only
        /// sent, and a missing file is ignored. Both lists are only appended to.
        /// </summary>
        private static void ManageResendFile(string tempFilePath, FileMetaData fileMetadata, string sha512, ref List<string> filesPathToSend, ref List<SignFilesRequired> signFiles)
        {
            if (File.Exists(tempFilePath))
            {
                filesPathToSend.Add(tempFilePath);
                if (fileMetadata != null && fileMetadata.NeedSignature == true && string.Compare(Path.GetExtension(tempFilePath), ".pdf", true) == 0)
                {
                    // A signing entry needs a hash. An empty hash throws a plain Exception, which
                    // the caller's generic catch handles.
                    if (string.IsNullOrEmpty(sha512))
                    {
                        throw new Exception("SHA12 for file " + tempFilePath + " and file metadata " + fileMetadata.UniqueName);
                    }
                    // PreviousFileID carries the stored metadata ID of the original file,
                    // alongside its certificate and PKI flags.
                    signFiles.Add(new SignFilesRequired() { SHA512 = sha512, DoNotAppendCertificateToFile = fileMetadata.DoNotAppendCertificateToFile, IsPKIFile = fileMetadata.IsPKIFile, PreviousFileID = fileMetadata.FileMetaDataID.ToString() });
                }
            }
        }

        /// <summary>
        /// Send the email to start the restore process.
        /// </summary>
        private static SecureExchangesSDK.Models.Answer.MultiRecipientAnswer SendRestoreRequest(SESARConfig instance, List<string> files, RecipientInfo recipient, string subject, string body, List<RestoreRequestTrackingIDStatus> trackingIDList)
        {
            // The arguments are positional: one recipient, the body and subject, no password,
            // SendMethodEnum.onlyEmail and the fr-CA culture, followed by the remaining flags and
            // numeric settings exactly as given.
            MutliRecipientArgs arg = new MutliRecipientArgs(SESAR.Program.EndPointURI, instance.Serial, instance.APIUser, instance.APIKey, new List<RecipientInfo> { recipient }, body, subject, null, null, SendMethodEnum.onlyEmail, false, true, false, "fr-CA", 2, 14400);
            arg.FilesPath = files;
            SecureExchangesSDK.Models.Answer.MultiRecipientAnswer res = null;
            // If the send throws, the error is logged and res stays null. The status update below
            // treats that the same as a failed send.
            try
            {
                res = SecureExchangesSDK.Helpers.MessageHelper.MultiRecipientMessage(arg);
                // The log level follows the status: Information on 200 and Error otherwise. The
                // file list is logged with either outcome.
                EventLogEntryType entryType = EventLogEntryType.Information;
                if (res.Status != 200)
                {
                    entryType = EventLogEntryType.Error;
                }
                LogHelper.WriteVerbose(instance, string.Format("Restore files for {0} is {1} {2}. Files list are {3}", recipient.Email, res.Status, res.Data, string.Join(",", files)), true, false, MessengingLogRequestType.Read, (int)EventIDSESAR.SendRestoreRequest, true, entryType);
            }
            catch (Exception ex)
            {
                LogHelper.WriteVerbose(instance, "Error when sending message for restore " + ex.ToString() + " Files list are " + string.Join(",", files), true, false, MessengingLogRequestType.Read, (int)EventIDSESAR.SendRestoreRequest, true, EventLogEntryType.Error);
            }
            // Only entries that are still Pending change: they become Success on a 200 answer, and
            // Error on any other answer or a thrown send. Example: two Pending entries and one
            // Error entry with status 200 end as two Success and one Error.
            if (res != null && res.Status == 200)
            {
                trackingIDList.ForEach(item =>
                {
                    if (item.Status == RestoreRequestStatus.Pending)
                    {
                        item.Status = RestoreRequestStatus.Success;
                    }
                });
            }
            else
            {
                trackingIDList.ForEach(item =>
                {
                    if (item.Status == RestoreRequestStatus.Pending)
                    {
                        item.Status = RestoreRequestStatus.Error;
                    }
                });
            }
            // Returns null when the send threw, so callers must check for null before reading
            // Status.
            return res;
        }

        /// <summary>
        /// Returns false for a missing file. Otherwise the default SHA-512 is looked up first. Only
        /// when that misses and the file exceeds 1,048,576,000 bytes (1000 × 1,048,576) is the hash
        /// computed again with the false argument and looked up too.
        /// </summary>
        private static bool EnsureHashIsInTheHashList(List<string> hashList, string filePath)
        {
            if (File.Exists(filePath))
            {
                FileInfo fileInfo = new FileInfo(filePath);
                // Example: a 1,200,000,000-byte file gets the second hash after a miss, while a
                // file of exactly 1,048,576,000 bytes does not, because the test is strictly
                // greater.
                var isSup1G = fileInfo.Length > 1048576000;
                return hashList.Contains(SecureExchangesSDK.Helpers.CryptoHelper.GetSHA512OfFile(filePath)) || (isSup1G && hashList.Contains(SecureExchangesSDK.Helpers.CryptoHelper.GetSHA512OfFile(filePath, false)));
            }
            return false;
        }
    }
}
