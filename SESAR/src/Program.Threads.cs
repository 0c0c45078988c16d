/*
 * Runs the service's background workers, each on its own thread-pool task: the message sync loop,
 * restore, signature resend, Azure AD sync, temp cleanup, web hook delivery, migration to the
 * database and a database health check. Each looping worker follows one pattern. It checks
 * ValidateProcess for its flag and ForceStop, and sets its bit in ThreadInExecution under the
 * static _lock. In a finally or trailing step it either waits and clears only that bit, or clears
 * the bit from both ThreadToProcess and ThreadInExecution when RefreshInterval is zero. All
 * workers share one SESARConfig instance, so settings such as RefreshInterval and FallbackEngaged
 * changed by one worker are seen by the others.
 */
using Newtonsoft.Json;
using SESAR.Helpers;
using SESAR.Models;
using SESARCore.Manager;
using SecureExchangesSDK.Helpers;
using SecureExchangesSDK.Models.Answer;
using SecureExchangesSDK.Models.Args;
using SecureExchangesSDK.Models.Enum;
using SecureExchangesSDK.Models.Transport;
using SecureExchangesSDK.SecureExchanges;
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace SESAR
{
    public partial class Program
    {
        /// <summary>
        /// Clears the message cache after a receive pass and reports whether the last cleanup it
        /// tried succeeded. The database cache is flushed unless IgnoreDatabase is set; the cache
        /// file is deleted when the database is ignored or when this pass read its messages from
        /// disk. When both branches run, the file result overwrites the database result. For
        /// example, a failed DB flush followed by a successful file delete returns true. A DB-only
        /// pass that flushes cleanly also returns true.
        /// </summary>
        private static bool FlushCache(Config.SESARConfig instance, bool diskCacheWasUsed)
        {

            bool flushSucceeded = false;
            if (!instance.IgnoreDatabase)
            {
                try
                {
                    // CacheManager.FlushCache reports failure by returning an exception rather
                    // than throwing it; rethrowing sends it to the catch below, so every DB
                    // failure is logged the same way.
                    Exception flushException = new CacheManager(instance).FlushCache();
                    if (flushException != null)
                        throw flushException;
                    else
                    {
                        LogHelper.WriteVerbose(instance, "Cleanup cache in DB is successful", false);
                        flushSucceeded = true;
                    }
                }
                catch (Exception e)
                {

                    // ManageDBException receives the exception with a message prefix; the method
                    // then continues to the file branch instead of returning early.
                    ManageDBException(instance, e, "Cleanup cache in DB failed. Error message : ");
                    flushSucceeded = false;
                }
            }
            // This branch is independent of the DB result, so a disk cache read during a database
            // outage is still removed even if the DB flush just failed.
            if (instance.IgnoreDatabase || diskCacheWasUsed)
            {
                String cachePath = GetCacheFileLocation(instance);

                try
                {
                    // A missing cache file is not an error: the flag is still set to true, since
                    // there is nothing left to clean.
                    if (File.Exists(cachePath))
                    {
                        File.Delete(cachePath);
                        LogHelper.WriteVerbose(instance, "Cleanup file cache : " + Path.GetFullPath(cachePath) + " is success", false);
                    }
                    flushSucceeded = true;
                }
                catch (Exception ex)
                {
                    LogHelper.WriteVerbose(instance, "Cleanup file cache : " + Path.GetFullPath(cachePath) + " is fail. Error message : " + ex.ToString(), false);
                    flushSucceeded = false;
                }
            }

            return flushSucceeded;
        }

        /// <summary>
        /// Calls InitializeSesar with the endpoint and the API credentials from the config.
        /// Exceptions are caught and logged, so the caller sees null. A non-200 response is still
        /// returned, so callers must check Status themselves, as the sync loop's catch block does.
        /// </summary>
        private static InitSesarResponse InitializeLoopOnline(Config.SESARConfig instance)
        {
            LogHelper.WriteVerbose(instance, "initialize SesarOnline");
            InitSesarResponse response = null;
            try
            {
                InitSesarArgs args = new InitSesarArgs();
                args.EndPointUri = EndPointURI;
                args.Serial = instance.Serial;
                args.ApiUser = instance.APIUser;
                args.ApiPassword = instance.APIKey;

                response = MessengingHelper.InitializeSesar(args);

                // NotificationBags is only replaced on a 200 response; on failure the previous
                // value is kept. The sync loop reads a null value as meaning initialization has
                // never succeeded.
                if (response != null && response.Status == 200)
                {
                    instance.NotificationBags = response.ExceptionNotificationBags;

                }
                else
                {
                    LogHelper.WriteVerbose(instance, "Unable to initialize SesarOnline");
                }
            }
            catch (Exception e)
            {
                LogHelper.WriteVerbose(instance, "Unable to initialize SesarOnline " + e.ToString());
            }

            return response;
        }

        /// <summary>
        /// Marks a worker as running by OR-ing its flag into ThreadInExecution. OR is idempotent,
        /// so calling it again for an already set flag leaves the value unchanged.
        /// </summary>
        private static void AddThreadExecution(Config.SESARConfig instance, SESARProcessExecution thread)
        {
            LogHelper.WriteVerbose(instance, String.Format("Thread currently executing {0}", thread));
            lock (_lock)
            {
                // The OR is done under _lock because several worker tasks update the same flag set
                // at once. The removal paths subtract under the same lock.
                instance.ThreadInExecution = instance.ThreadInExecution | thread;
            }
        }

        /// <summary>
        /// The method is async but contains no await, so its whole body runs synchronously on the
        /// calling thread. The Wait on Task.Delay therefore blocks the worker for awaitDelays
        /// milliseconds, and that block is the pause between passes. A value of -1 skips the wait
        /// entirely; 0 still passes through Task.Delay but returns at once.
        /// </summary>
        private async static void RemoveThreadToProcess(Config.SESARConfig instance, SESARProcessExecution thread, int awaitDelays, string optionalMessage = "")
        {
            if (awaitDelays != -1)
            {
                Task.Delay(awaitDelays).Wait();
            }
            if (!String.IsNullOrEmpty(optionalMessage))
            {
                LogHelper.WriteVerbose(instance, optionalMessage);
            }
            RemoveThreadToProcess(instance, thread);
        }

        /// <summary>
        /// Clears the given flag from both ThreadToProcess and ThreadInExecution. Removing it from
        /// ThreadToProcess is what stops the worker from being scheduled again, unlike
        /// RemoveThreadExecution, which clears only the running bit.
        /// </summary>
        private async static void RemoveThreadToProcess(Config.SESARConfig instance, SESARProcessExecution thread)
        {
            LogHelper.WriteVerbose(instance, String.Format("Thread to process {0}", instance.ThreadToProcess));
            // The ThreadToProcess and ThreadInExecution flags are cleared, so the loop of this
            // process ends.
            lock (_lock)
            {
                // The flags are removed by subtraction, so presence is checked first. If the bit
                // were absent, subtracting it would alter other bits of the value. For example,
                // with ThreadToProcess = SYNC | WEBHOOK, removing SYNC leaves WEBHOOK; removing
                // SYNC a second time only logs.
                if ((instance.ThreadToProcess & thread) == thread)
                {
                    instance.ThreadToProcess -= thread;
                }
                else
                {
                    LogHelper.WriteVerbose(instance, String.Format("Thread {0} not found in thread to process", thread));
                }
                if ((instance.ThreadInExecution & thread) == thread)
                {
                    instance.ThreadInExecution -= thread;
                }
                else
                {
                    LogHelper.WriteVerbose(instance, String.Format("Thread {0} not found in thread executing", thread));
                }
                LogHelper.WriteVerbose(instance, String.Format("Thread done {0}", thread));
            }
        }

        /// <summary>
        /// Clears only the running bit after an optional blocking wait. ThreadToProcess keeps the
        /// flag, so the worker's loop keeps going and sets the bit again on its next pass. Like the
        /// overload above, the body runs synchronously, so the caller is held for the full delay
        /// before the bit is cleared.
        /// </summary>
        private async static void RemoveThreadExecution(Config.SESARConfig instance, SESARProcessExecution thread, int awaitDelays, string optionalMessage = "")
        {
            if (awaitDelays != -1)
            {
                Task.Delay(awaitDelays).Wait();
            }
            if (!String.IsNullOrEmpty(optionalMessage))
            {
                LogHelper.WriteVerbose(instance, optionalMessage);
            }
            lock (_lock)
            {
                if ((instance.ThreadInExecution & thread) == thread)
                {
                    instance.ThreadInExecution -= thread;
                }
                else
                {
                    LogHelper.WriteVerbose(instance, String.Format("Thread {0} not found in thread executing", thread));
                }
            }
            LogHelper.WriteVerbose(instance, String.Format("Thread Undo execution {0}", thread));

        }

        /// <summary>
        /// Starts an external program with the given arguments, without a window and without output
        /// redirection, and does not wait for it to exit. A failure to start is logged and
        /// swallowed, so the caller cannot tell whether the launch worked.
        /// </summary>
        private static void ExecuteProcess(String process, String args)
        {
            Log("Lauch " + process + " with args " + args);

            try
            {
                // Output is not redirected, so the process never waits on an unread pipe. It is
                // started and left to run; only its handle is released.
                Process.Start(new ProcessStartInfo(process, args)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = false,
                    RedirectStandardOutput = false
                })?.Dispose();
            }
            catch (Exception e)
            {
                Log("Unable to lauch the updater " + process + " " + args + " " + e.ToString() + " ");
            }
        }

        /// <summary>
        /// Starts the main send and receive loop on the thread pool. Each pass times itself with
        /// MainLoop, refreshes online settings, reparses the command line arguments and sends
        /// messages. In the receive modes it also combines cached and freshly fetched messages,
        /// processes them and re-caches the failures. A pass that completes resets the failure
        /// counter; an exception increments it.
        /// </summary>
        private static void StartSyncThread(Config.SESARConfig instance, String[] args)
        {
            Task.Run(async () =>
            {
                // The limit counts consecutive failed passes, because every successful pass sets
                // FatalException back to 0. With the enforced minimum interval of 300000 ms, 1440
                // failures take at least 1440 × 5 minutes = 7200 minutes, which is 5 days, before
                // the loop gives up.
                int MAX_EX = 1440;
                LogHelper.WriteVerbose(instance, String.Format("Maximum fatal exception before stop {0}", MAX_EX));
                while (ValidateProcess(instance, SESARProcessExecution.SYNC) && (!instance.ForceStop) && instance.FatalException < MAX_EX)
                {
                    try
                    {
                        AddThreadExecution(instance, SESARProcessExecution.SYNC);
                        LogHelper.WriteVerbose(instance, "Main loop reset");
                        // Reset then Start times only this pass; the stopwatch is stopped and its
                        // elapsed time logged after the receive step.
                        instance.MainLoop.Reset();
                        LogHelper.WriteVerbose(instance, "Main loop start");
                        instance.MainLoop.Start();
                        LogHelper.WriteVerbose(instance, "Main loop ResetMessageRead");
                        instance.ResetMessageRead();
                        InitializeLoopOnline(instance);
                        LogHelper.WriteVerbose(instance, "Start parse arguments");
                        // A failed parse leaves the loop. Because break inside try still runs the
                        // finally block, the flag cleanup and any refresh delay happen before the
                        // loop exits.
                        bool parseArgumentsDone = ParseArguments(args);
                        LogHelper.WriteVerbose(instance, string.Format("ParseArguments results {0}", parseArgumentsDone));
                        if (!parseArgumentsDone)
                            break;

                        LogHelper.WriteVerbose(instance, "Loop check");
                        // Sending runs on every pass whatever the mode; the receive step below
                        // only runs in Receive or SendAndReceived mode.
                        PerformSend(instance);

                        if (instance.Mode == SEMessengingMode.Receive || instance.Mode == SEMessengingMode.SendAndReceived)
                        {
                            bool usingCacheFile = false;
                            LogHelper.WriteVerbose(instance, "Look for messages.");
                            // LoadCache returns messages kept from an earlier pass, such as ones
                            // that failed to process. usingCacheFile reports whether they came
                            // from the disk file, which later decides whether FlushCache deletes
                            // that file.
                            List<SEMessenging> messengingObjects = LoadCache(instance, out usingCacheFile);
                            if (messengingObjects?.Any() == true)
                            {
                                LogHelper.WriteVerbose(instance, "Load message from cache");
                            }

                            LogHelper.WriteVerbose(instance, "Get fresh message");
                            SecureExchangesSDK.Models.Args.GetMessengingArgs getMessengingArgs = new SecureExchangesSDK.Models.Args.GetMessengingArgs();
                            getMessengingArgs.EndPointUri = EndPointURI;
                            getMessengingArgs.Serial = instance.Serial;
                            getMessengingArgs.ApiUser = instance.APIUser;
                            getMessengingArgs.ApiPassword = instance.APIKey;
                            getMessengingArgs.HashKey = instance.HashKey;

                            GetMessengingResponse response = SecureExchangesSDK.Helpers.MessengingHelper.GetMessenging(getMessengingArgs);
                            // On a null or non-200 answer nothing fresh is added, and only the
                            // cached messages, if any, are processed in this pass.
                            if (response != null && response.Status == 200)
                            {
                                if (messengingObjects?.Any() == true)
                                {
                                    // Fresh messages are appended after the cached ones, so older
                                    // messages are processed first.
                                    messengingObjects.AddRange(response.Messengings);
                                }
                                else
                                {
                                    messengingObjects = response.Messengings;
                                }
                            }
                            else if (response != null)
                            {
                                LogHelper.WriteVerbose(instance, string.Format("Messenging error {0} : ex : {1}", response.Status, response.Data));
                            }
                            else
                            {
                                LogHelper.WriteVerbose(instance, string.Format("Messenging error messenging response is null"));
                            }

                            List<SEMessenging> toReCache = new List<SEMessenging>();

                            if (messengingObjects?.Any() == true)
                            {
                                LogHelper.WriteVerbose(instance, "Create cache file");
                                // The combined list is saved before any processing. If the process
                                // stops in the middle of the loop below, the next pass can still
                                // find every message.
                                StoreCache(instance, messengingObjects);

                                LogHelper.WriteVerbose(instance, "Get messengings keys");

                                GetBusinessMessenginKeysArgs argsKeys = new GetBusinessMessenginKeysArgs(EndPointURI, instance.Serial, instance.APIUser, instance.APIKey);
                                // The key is fetched once per pass, before any message is
                                // received; a null answer keeps the key from an earlier pass.
                                GetBusinessMessenginKeysAnswer keysAnswer = MessengingHelper.GetBusinessMessenginKeys(argsKeys);
                                if (keysAnswer != null)
                                {
                                    instance.XmlPublicMessengingFileKey = keysAnswer.XmlPublicMessengingFileKey;
                                }
                                
                                LogHelper.WriteVerbose(instance, String.Format("{0} messages found ", messengingObjects.Count), true, false, default(MessengingLogRequestType));

                                foreach (SEMessenging mess in messengingObjects)
                                {
                                    // A message that PerformReceived reports as not handled is
                                    // kept for re-caching instead of being dropped.
                                    if (!PerformReceived(instance, mess))
                                    {
                                        toReCache.Add(mess);
                                    }

                                    // Blocks after each message until
                                    // WaitIfMaximumConcurrentDownloadMessageIsReached returns, so
                                    // this loop never runs ahead of that method.
                                    WaitIfMaximumConcurrentDownloadMessageIsReached(instance).Wait();
                                }
                            }

                            // Order matters here. The cache holding the whole list is flushed
                            // first, and only then are the failures written back. Reversing the
                            // two steps would delete the re-cached failures.
                            ValidateIfIsFinish(instance).Wait();
                            FlushCache(instance, usingCacheFile);

                            if (toReCache.Any())
                            {
                                StoreCache(instance, toReCache);
                            }
                        }

                        instance.MainLoop.Stop();
                        LogHelper.WriteVerbose(instance, String.Format("Main loop elapse {0} milliseconds", instance.MainLoop.Elapsed.TotalMilliseconds));
                        // Reached only when the whole pass ran without an exception, which makes
                        // FatalException a count of consecutive failures.
                        instance.FatalException = 0;
                    }
                    catch (Exception e)
                    {
                        // NotificationBags still null means InitializeLoopOnline never got a 200.
                        // One more attempt is made here, and isInit records whether it succeeded.
                        // isInit is passed as the first flag of each error log call that follows.
                        instance.FatalException += 1;
                        bool isInit = false;
                        if (instance.NotificationBags == null)
                        {
                            try
                            {
                                InitSesarResponse response = InitializeLoopOnline(instance);
                                if (response != null && response.Status == 200)
                                {
                                    isInit = true;
                                }
                            }
                            catch (Exception ie)
                            {
                                LogHelper.WriteVerbose(instance, "First exception : " + e.ToString() + ", secondException " + ie.ToString(), isInit, true, MessengingLogRequestType.BOTH, (int)EventIDSESAR.Start);
                            }
                        }
                        LogHelper.WriteVerbose(instance, e.ToString(), isInit, true, MessengingLogRequestType.BOTH, (int)EventIDSESAR.Start);
                        LogHelper.WriteVerbose(instance, String.Format("Fatal exception {0}", instance.FatalException), isInit, true, MessengingLogRequestType.BOTH, (int)EventIDSESAR.Start);

                    }
                    finally
                    {
                        // Positive intervals below 300000 ms are raised to 5 minutes and written
                        // back to the config, so the other workers also see the raised value. For
                        // example, 60000 becomes 300000. Zero or a negative value takes the else
                        // branch and ends the loop after this pass.
                        int delays = instance.RefreshInterval;
                        if (delays > 0)
                        {
                            if (delays < 300000)
                            {
                                delays = 300000; //5 minutes
                                instance.RefreshInterval = delays;

                            }

                            // Blocks this worker for RefreshInterval milliseconds, then clears
                            // only the running bit; SYNC stays in ThreadToProcess, so the loop
                            // runs another pass.
                            RemoveThreadExecution(instance, SESARProcessExecution.SYNC, instance.RefreshInterval, " ** You can stop the service before that time");
                        }
                        else
                        {
                            LogHelper.WriteVerbose(instance, "No delays configured, loop exit");
                            // Clears SYNC from both flag sets, so this is a single-pass run.
                            RemoveThreadToProcess(instance, SESARProcessExecution.SYNC);
                        }
                    }

                    // Reached on the pass that hits the limit; the while condition then fails and
                    // no further messages are fetched until the service restarts.
                    if (instance.FatalException >= MAX_EX)
                    {
                        LogHelper.WriteVerbose(instance, "Please validate the connection problem and restart the service. SESAR will no more validate new message. ");
                    }
                }
            });
        }

        /// <summary>
        /// Runs the restore handling in a loop with a 15000 ms pause between passes. Errors are
        /// logged and the loop continues, with no failure limit like the sync loop's.
        /// </summary>
        private static void StartRestoreThread(Config.SESARConfig instance)
        {
            Task.Run(async () =>
            {
                while (ValidateProcess(instance, SESARProcessExecution.RESTORE) && (!instance.ForceStop))
                {
                    try
                    {
                        AddThreadExecution(instance, SESARProcessExecution.RESTORE);
                        ManageRequestRestore(instance);
                    }
                    catch (Exception e)
                    {
                        LogHelper.WriteVerbose(instance, "Problem with SESAR Restore " + e.ToString(), true, true, MessengingLogRequestType.BOTH, 0);
                    }
                    finally
                    {
                        if (instance.RefreshInterval == 0)
                        {
                            RemoveThreadToProcess(instance, SESARProcessExecution.RESTORE);
                        }
                        else
                        {
                            RemoveThreadExecution(instance, SESARProcessExecution.RESTORE, 15000);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Runs the signature resend handling in a loop with a 60000 ms pause between passes;
        /// errors are logged and the loop continues.
        /// </summary>
        private static void StartResendSignatureThread(Config.SESARConfig instance)
        {
            Task.Run(async () =>
            {
                while (ValidateProcess(instance, SESARProcessExecution.RESENDSIGNATURE) && (!instance.ForceStop))
                {
                    try
                    {
                        AddThreadExecution(instance, SESARProcessExecution.RESENDSIGNATURE);
                        ManageSignatureResend(instance);
                    }
                    catch (Exception e)
                    {
                        LogHelper.WriteVerbose(instance, "Problem with SESAR resend signature " + e.ToString(), true, true, MessengingLogRequestType.BOTH, 0);
                    }
                    finally
                    {
                        if (instance.RefreshInterval == 0)
                        {
                            RemoveThreadToProcess(instance, SESARProcessExecution.RESENDSIGNATURE);
                        }
                        else
                        {
                            RemoveThreadExecution(instance, SESARProcessExecution.RESENDSIGNATURE, 60000);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Syncs Azure AD only when a tenant is configured. The pause is AzureAD_SyncInterval, or
        /// RefreshInterval when that is 0, or 3600000 ms, which is 60 minutes, when both are 0. For
        /// example, a sync interval of 0 with a refresh interval of 600000 gives 600000 ms. The
        /// value is read once before the loop, so later changes to these settings are not seen.
        /// </summary>
        private static void StartAzureAdSyncThread(Config.SESARConfig instance)
        {
            Task.Run(async () =>
            {

                if (!String.IsNullOrEmpty(instance.AzureAD_Tenant))
                {

                    int delays = instance.AzureAD_SyncInterval;
                    if (delays == 0)
                    {
                        delays = instance.RefreshInterval;
                    }

                    if (delays == 0)
                    {
                        delays = 3600000; //60 minutes
                    }
                    while (ValidateProcess(instance, SESARProcessExecution.ADSYNC) && (!instance.ForceStop))
                    {
                        try
                        {
                            AddThreadExecution(instance, SESARProcessExecution.ADSYNC);
                            SyncActiveDirectory(instance);
                        }
                        catch (Exception e)
                        {
                            LogHelper.WriteVerbose(instance, "Problem with active directory sync " + e.ToString());
                        }
                        finally
                        {
                            if (instance.RefreshInterval == 0)
                            {
                                RemoveThreadToProcess(instance, SESARProcessExecution.ADSYNC);
                            }
                            else
                            {
                                RemoveThreadExecution(instance, SESARProcessExecution.ADSYNC, delays);
                            }
                        }
                    }
                }
                else
                {
                    // Without a tenant the ADSYNC running bit is cleared at once; its
                    // ThreadToProcess bit is left as it is.
                    RemoveThreadExecution(instance, SESARProcessExecution.ADSYNC, 0);
                }

            });
        }

        /// <summary>
        /// Cleans the temporary directory in a loop with an hourly pause, 3600000 ms; errors are
        /// logged and the loop continues.
        /// </summary>
        private static void StartCleanupTaskThread(Config.SESARConfig instance)
        {
            Task.Run(async () =>
            {
                while (ValidateProcess(instance, SESARProcessExecution.CLEANUP) && (!instance.ForceStop))
                {
                    try
                    {
                        AddThreadExecution(instance, SESARProcessExecution.CLEANUP);
                        CleanupTempDirectory(instance);
                    }
                    catch (Exception e)
                    {
                        LogHelper.WriteVerbose(instance, "Problem with cleanup directory  " + e.ToString());
                    }
                    finally
                    {
                        if (instance.RefreshInterval == 0)
                        {
                            RemoveThreadToProcess(instance, SESARProcessExecution.CLEANUP);
                        }
                        else
                        {
                            RemoveThreadExecution(instance, SESARProcessExecution.CLEANUP, 3600000);
                        }
                    }

                }
            });
        }

        /// <summary>
        /// Delivers web hooks only when the URL, key and IV are all set, and in that case adds
        /// WEBHOOK to ThreadToProcess itself before starting the loop. With the database in use,
        /// unsent hooks are read from WebHookManager. Each hook is called, and its execution date
        /// is stored on success. Without the database, each file in the web hook directory holds an
        /// encrypted hook; it is sent and its file deleted on success. Passes are 30000 ms apart.
        /// </summary>
        private static void StartWebHookThread(Config.SESARConfig instance)
        {
            if (!String.IsNullOrEmpty(instance.WebHook) && !string.IsNullOrEmpty(instance.WebHookKey) && !string.IsNullOrEmpty(instance.WebHookIv))
            {
                instance.ThreadToProcess = instance.ThreadToProcess | SESARProcessExecution.WEBHOOK;

                Task.Run(async () =>
                {
                    // The directory is resolved once, before the loop, and reused on every pass.
                    String directory = GetWebHookDirectory(instance);

                    while (ValidateProcess(instance, SESARProcessExecution.WEBHOOK) && !instance.ForceStop)
                    {
                        try
                        {
                            AddThreadExecution(instance, SESARProcessExecution.WEBHOOK);
                            if (!instance.IgnoreDatabase)
                            {
                                WebHookManager manager = new WebHookManager(instance);
                                Exception exception;
                                var webHooksNotSent = manager.GetWebHooksNotSent(out exception);
                                if (exception != null)
                                    throw exception;
                                if (webHooksNotSent != null)
                                {
                                    foreach (SESARCore.Models.Data.SesarWebHookDBObj hook in webHooksNotSent)
                                    {
                                        if (WebHookCall(instance, hook.WebHook, hook.WebHookID.ToString()))
                                        {
                                            // An exception from storing the execution date is
                                            // rethrown, which ends the current pass; the remaining
                                            // hooks wait for the next pass.
                                            exception = manager.UpdateExecutionDate(hook.WebHookID);
                                            if (exception != null)
                                                throw exception;
                                        }
                                        else
                                        {
                                            LogHelper.WriteVerbose(instance, string.Format("Failed to send call to web hook. ID: {0}", hook.WebHookID));
                                        }
                                    }
                                }
                            }
                            else if (Directory.Exists(directory))
                            {
                                String[] files = Directory.GetFiles(directory);
                                foreach (String filePath in files)
                                {
                                    SesarWebHook myHook = new SesarWebHook();
                                    myHook.CryptedObject = File.ReadAllText(filePath);
                                    // The hash sent with each file-based hook is the SHA-512 of
                                    // WebHookKey, computed again for every file.
                                    myHook.HashKey = CryptoHelper.GetSHA512HashOfString(instance.WebHookKey);
                                    if (WebHookCall(instance, myHook, filePath))
                                    {
                                        //delete file

                                        try
                                        {
                                            // A file that cannot be deleted is logged and left in
                                            // the directory, so the next pass reads and sends it
                                            // again.
                                            File.Delete(filePath);
                                        }
                                        catch (Exception)
                                        {
                                            LogHelper.WriteVerbose(instance, "Unable to delete file " + filePath);
                                        }

                                    }

                                }
                            }
                        }
                        catch (Exception e)
                        {

                            // The loop continues after an error, logged with its detail.
                            LogHelper.WriteVerbose(instance, "Problem with webhook " + e.ToString(), true, true, MessengingLogRequestType.BOTH, 0);
                        }

                        // This step sits outside a finally, but the catch above takes every
                        // exception, so it still runs after each pass.
                        if (instance.RefreshInterval == 0)
                        {
                            RemoveThreadToProcess(instance, SESARProcessExecution.WEBHOOK);
                        }
                        else
                        {
                            RemoveThreadExecution(instance, SESARProcessExecution.WEBHOOK, 30000);
                        }


                    }
                });
            }
        }

        /// <summary>
        /// Runs KeepServiceUpToDate once on the thread pool with the given version; this method
        /// adds no loop or flag handling.
        /// </summary>
        private static void StartUpdateCheckupThread(String version)
        {
            Task.Run(() => KeepServiceUpToDate(version));
        }

        /// <summary>
        /// Returns the "installer" folder beside the running assembly, creating it if it is
        /// missing.
        /// </summary>
        private static String GetInstallerPath()
        {
            String installerPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "installer");

            if (!Directory.Exists(installerPath))
            {
                Directory.CreateDirectory(installerPath);
            }

            return installerPath;
        }

        /// <summary>
        /// Moves stored data into the database, at most once every 12 hours. While the migration
        /// status is missing or incomplete, messages under PathStoreFolder are migrated. Each file
        /// in FallbackDirectory names a directory written during a fallback; that directory is
        /// migrated and the file removed. The final result is then recorded in the status record.
        /// Nothing runs when the database is ignored.
        /// </summary>
        private static void StartMigrationToDBThread(Config.SESARConfig instance)
        {
            Task.Run(async () =>
            {
                // 43200000 ms = 12 × 60 × 60 × 1000, that is, 12 hours.
                int awaitDelays = 43200000;/// 12 hours;
                while (ValidateProcess(instance, SESARProcessExecution.MIGRATE) && !instance.ForceStop)
                {
                    try
                    {
                        AddThreadExecution(instance, SESARProcessExecution.MIGRATE);
                        if (!instance.IgnoreDatabase)
                        {
                            MigrationStatusManager manager = new MigrationStatusManager(instance);
                            Exception exception;
                            var migrationStatus = manager.GetMigrationStatus(out exception);
                            bool migrateMessagesInHardDriveToDBSuccess = true;
                            bool migrateFallbackDirectoriesSuccess = true;

                            if (exception != null)
                                throw exception;

                            // A missing status record is treated the same as an incomplete one, so
                            // hard drive migration runs in both cases.
                            if ((migrationStatus != null && !migrationStatus.MigrationComplete) || migrationStatus == null)
                            {
                                migrateMessagesInHardDriveToDBSuccess = MigrateMessagesInHardDriveToDB(instance, instance.PathStoreFolder);
                            }

                            if (Directory.Exists(instance.FallbackDirectory))
                            {
                                String[] files = Directory.GetFiles(instance.FallbackDirectory);
                                if (files.Any())
                                {
                                    foreach (String fallbackFile in files)
                                    {
                                        String content = File.ReadAllText(fallbackFile);
                                        // Each fallback file holds a directory path. A path that
                                        // no longer exists has nothing to migrate, so only its
                                        // marker file is deleted.
                                        if (Directory.Exists(content))
                                        {
                                            
                                            if (!ExecuteMigrationOfDirectory(instance, content))
                                            {
                                                migrateFallbackDirectoriesSuccess = false;
                                            }
                                            else
                                            {
                                                // The marker file is removed only after a successful
                                                // migration; a failed one keeps its marker, so a
                                                // later pass retries that directory.
                                                File.Delete(fallbackFile);
                                                //delete the directory
                                                try
                                                {
                                                    // The migrated directory is only removed when
                                                    // DeleteFilesAfterMigration is set; otherwise the
                                                    // data stays on disk after the marker file is gone.
                                                    if (instance.DeleteFilesAfterMigration)
                                                    {
                                                        Directory.Delete(content, true);
                                                    }
                                                }
                                                catch (Exception e)
                                                {
                                                    LogHelper.WriteVerbose(instance, "Unable to clean the fallback directory " + content + " : " + e.Message);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            File.Delete(fallbackFile);
                                        }

                                    }
                                }
                            }
                            else
                            {
                                LogHelper.WriteVerbose(instance, "ERROR : Could not find fallback directory " + instance.FallbackDirectory);
                            }

                            // The result is recorded only when a status record exists and is
                            // incomplete. It counts as a success only if both the hard drive and
                            // the fallback migrations succeeded. With no status record, nothing is
                            // written.
                            if (migrationStatus != null && !migrationStatus.MigrationComplete)
                            {
                                exception = manager.SetMigrationCompleteInStatus(migrateMessagesInHardDriveToDBSuccess && migrateFallbackDirectoriesSuccess, migrationStatus.MigrationID);
                            }

                            if (exception != null)
                                throw exception;
                        }
                    }
                    catch (Exception e)
                    {
                        LogHelper.WriteVerbose(instance, "Problem with SESAR Migration to DB " + e.ToString(), true, true, MessengingLogRequestType.BOTH, 0);
                        RemoveThreadExecution(instance, SESARProcessExecution.MIGRATE, awaitDelays);
                    }


                    if (instance.RefreshInterval == 0)
                    {
                        // With no refresh interval, the process is removed from both flag sets
                        // without waiting, so the loop ends.
                        RemoveThreadToProcess(instance, SESARProcessExecution.MIGRATE, 0);
                        RemoveThreadExecution(instance, SESARProcessExecution.MIGRATE, 0);
                    }
                    else
                    {
                        RemoveThreadExecution(instance, SESARProcessExecution.MIGRATE, awaitDelays);
                    }
                }
            });
        }

        /// <summary>
        /// Runs only when a MongoDB connection string is configured. It loops until ForceStop
        /// without checking ValidateProcess, so it is not ended by a zero RefreshInterval. Each
        /// pass compares IsDBAvailable with FallbackEngaged and flips FallbackEngaged only when
        /// they disagree. The flag is therefore set and logged only on a change, not on every
        /// check.
        /// </summary>
        private static void StartDBHealthCheckThread(Config.SESARConfig instance)
        {
            if(!string.IsNullOrEmpty(instance.MongoDBConnectionString))
            {
                Task.Run(async () =>
                {
                    while (!instance.ForceStop)
                    {
                        try
                        {
                            if (instance.IsDBAvailable)
                            {
                                if(instance.FallbackEngaged)
                                {
                                    SetFallbackEngaged(instance, false);
                                }
                            } 
                            else
                            {
                                if (!instance.FallbackEngaged)
                                {
                                    SetFallbackEngaged(instance, true);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            LogHelper.WriteVerbose(instance, "Problem with SESAR DB Health Check " + e.ToString(), true, true, MessengingLogRequestType.BOTH, 0);
                        }
                        finally
                        {
                            // The checks are 30 seconds apart, whatever the RefreshInterval.
                            RemoveThreadExecution(instance, SESARProcessExecution.DBHEALTHCHECK, 30000);
                        }
                    }

                });
            }
            
        }

        #region Static methods
        /// <summary>
        /// Sets the fallback flag under the same _lock used for the thread flags, and logs the new
        /// value.
        /// </summary>
        public static void SetFallbackEngaged(Config.SESARConfig instance, bool fallbackEngaged)
        {
            lock (_lock)
            {
                instance.FallbackEngaged = fallbackEngaged;
                LogHelper.WriteVerbose(instance, String.Format("Fallback set to {0}", fallbackEngaged));
            }
        }

        /// <summary>
        /// Returns true only when every bit of process is set in ThreadInExecution; for a combined
        /// value, all the named workers must be running.
        /// </summary>
        private static bool CheckExecutionThread(Config.SESARConfig instance, SESARProcessExecution process)
        {
            return (instance.ThreadInExecution & process) == process;
        }
        #endregion
    }
}
