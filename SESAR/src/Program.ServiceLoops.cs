/*
 * Runs the service's background loops and the helpers that clear per-instance step flags.
 * KeepServiceUpToDate asks the update service about each instance in _updateCheckList every five
 * minutes. When an instance reports a new auto-update version and the local installer exists, it
 * marks every instance for the UpdateSESAR step and waits until no instance has a step running. It
 * then copies the installer, launches it and hands it the update settings over a one-off named
 * pipe; if the process is still alive about 50 seconds later, it runs the local installer to
 * restart the service. DBHealthCheckLoop switches an instance's ignore-database mode each minute
 * from a health check. NewInstanceLoop adds newly found instances to _updateCheckList once a
 * minute. ThreadInExecution and ThreadToProcess are flag sets changed under _lock.
 */
using Newtonsoft.Json;
using SecureExchangesSDK.Helpers;
using SecureExchangesSDK.Models.Enum;
using SecureExchangesSDK.SecureExchanges;
using SESAR.Config;
using SESAR.Helpers;
using SESARCore.Manager;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace SESAR
{
    public partial class Program
    {
        /// <summary>
        /// Event IDs passed to LogHelper.WriteVerbose with error log entries; only UpdateSESAR is
        /// used in this file.
        /// </summary>
        private enum EventIDSESAR : int
        {
            PerformReceived = 1,
            ReadMessage = 2,
            FileDownload = 3,
            DownloadMessageFile = 4,
            EncryptFileLocally = 5,
            Start = 6,
            GetMessage = 7,
            DecryptTrackingRecipientList = 8,
            PrepareRestoreRequest = 9,
            SendRestoreRequest = 10,
            UpdateSESAR = 11,
        }

        #region Service entry

        /// <summary>
        /// Check periodically for a new version and launch the installer when an update is available
        /// </summary>
        /// <param name="version"></param>
        private static async Task KeepServiceUpToDate(string version)
        {
            // The installer is expected next to the running executable; it is copied from there
            // for an update and also run for the restart fallback.
            string currentExeDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string localInstallerPath = Path.Combine(currentExeDirectory, "InstallSesar.exe");
            while (true)
            {
                try
                {
                    // Reset on each pass so a version ID from an earlier check is never reused; if
                    // several instances report an update, the last one checked supplies the ID.
                    var updateGuid = Guid.Empty;
                    var needUpdate = false;
                    foreach (var instance in _updateCheckList)
                    {
                        var args = new SecureExchangesSDK.Models.Args.GetSESARLatestVersionArgs();
                        args.Serial = instance.Serial;
                        args.ApiUser = instance.APIUser;
                        args.ApiPassword = instance.APIKey;
                        args.EndPointUri = Program.EndPointURI;
                        args.HashKey = instance.HashKey;
                        args.version = version;
                        // The instance's timing measurements are sent with the request and are
                        // also logged step by step below.
                        args.Monitoring = instance.mesureToolsDictionnary;

                        var result = MessengingHelper.GetSESARLatestVersion(args);
                        LogHelper.WriteVerbose(instance, $"Check update version status {result?.Status} {result?.Data}. Current version {version} latest {result?.NewVersion} autoupdate is {result?.IsAutoUpdate}");
                        // An update counts only when auto-update is on and a non-empty new version
                        // ID differs from the current one; for example, a NewVersionID equal to
                        // CurrentVersionID leaves needUpdate false.
                        if (result != null && result.IsAutoUpdate && result.NewVersionID != Guid.Empty && result.NewVersionID != result.CurrentVersionID)
                        {
                            LogHelper.WriteVerbose(instance, "///////// NEED TO UPDATE \\\\\\\\\\\\\\\\\"");
                            needUpdate = true;
                            updateGuid = result.NewVersionID;
                        }
                        foreach (SESARProcessExecution process in Enum.GetValues(typeof(SESARProcessExecution)))
                        {
                            // Reads the measurement dictionary with every value of
                            // SESARProcessExecution as key, so an entry is expected for each
                            // value.
                            LogHelper.WriteVerbose(instance, $"{process.ToString()} {instance.mesureToolsDictionnary[process].ElapsedMilliseconds} ms");
                        }
                    }

                    // When an update is needed but the installer is missing, only the else
                    // branch's log happens, and the check repeats five minutes later.
                    if (needUpdate && File.Exists(localInstallerPath))
                    {
                        var startTime = DateTime.Now;

                        foreach (var instance in _updateCheckList)
                        {
                            lock (_lock)
                            {
                                // The flags are replaced, not combined, so any pending steps are
                                // dropped and only the update step remains for each instance.
                                instance.ThreadToProcess = SESARProcessExecution.UpdateSESAR;
                            }
                            LogHelper.WriteVerbose(instance, $"Set the thread to process at {instance.ThreadToProcess}");
                        }

                        bool processingFinished = false;
                        // Polls every 10 seconds until no instance reports a running step, NotSet
                        // meaning an empty flag set; the wait has no upper bound and ends only
                        // when every instance's flags are cleared.
                        while (true)
                        {
                            bool noMoreProcessing = true;
                            foreach (SESARConfig instance in _updateCheckList)
                            {
                                if (instance.ThreadInExecution != SecureExchangesSDK.Models.Enum.SESARProcessExecution.NotSet)
                                {
                                    LogHelper.WriteVerbose(instance, $"Still have thread in execution {instance.ThreadInExecution}");
                                    noMoreProcessing = false;
                                    // One busy instance is enough to retry, so the remaining
                                    // instances are not checked in this round.
                                    break;
                                }
                            }

                            if (noMoreProcessing)
                            {
                                processingFinished = true;
                                Log("////////////////////// START THE UPDATE \\\\\\\\\\\\\\\\\\\\\\\\");
                                break;
                            }

                            await Task.Delay(10 * 1000); // retry after 10 secondes
                        }

                        if (processingFinished)
                        {
                            // Settings sent to the installer as one JSON line over the pipe: the
                            // new version ID, resource names and the service name.
                            var updateConfig = new { version = updateGuid, resxPath = "SESAR", resxname = "sesar.exe", serviceName = Program.ServiceName };
                            // A fresh GUID names the pipe, so the installer can only find it
                            // through the name passed on its command line.
                            var pipeName = Guid.NewGuid().ToString();

                            try
                            {
                                // An installer left at the target path earlier is deleted first,
                                // because File.Copy without overwrite throws when the destination
                                // already exists.
                                var pathToInstaller = Path.Combine(GetInstallerPath(), "InstallSesar.exe");
                                if (File.Exists(pathToInstaller))
                                {
                                    File.Delete(pathToInstaller);
                                }

                                Log("Copy file from " + localInstallerPath + " to " + pathToInstaller);
                                File.Copy(localInstallerPath, pathToInstaller);

                                if (File.Exists(pathToInstaller))
                                {
                                    Log(" Launch installer " + pathToInstaller);
                                    // The installer gets "upd" and the pipe name as arguments; the
                                    // pipe server below is created only after ExecuteProcess
                                    // returns.
                                    ExecuteProcess(pathToInstaller, "upd " + pipeName);
                                    Log("Continue the process after execute");
                                    // This task is not awaited; it serves a single client,
                                    // blocking in WaitForConnection until the installer connects.
                                    _ = Task.Run(async () =>
                                    {
                                        using (NamedPipeServerStream pipeStream = new NamedPipeServerStream(pipeName, PipeDirection.InOut))
                                        {
                                            pipeStream.WaitForConnection();

                                            try
                                            {
                                                using (StreamWriter writer = new StreamWriter(pipeStream))
                                                {
                                                    // AutoFlush pushes the JSON line into the pipe at
                                                    // once instead of waiting for the writer to be
                                                    // disposed.
                                                    writer.AutoFlush = true;
                                                    writer.WriteLine(JsonConvert.SerializeObject(updateConfig));
                                                }
                                            }
                                            catch (IOException ex)
                                            {
                                                // Pipe IO failures are only logged here; they do not
                                                // reach the update loop's catch blocks.
                                                Log("Named pipe exception " + ex.Message);
                                            }
                                        }
                                    });

                                    // Waits about 50 seconds (5 × 10 s) for the installer to take
                                    // over; if this process is still running afterwards, the code
                                    // falls through to the restart below.
                                    for (int iRetry = 0; iRetry < 5; iRetry++)
                                    {
                                        Log($"Waiting the update {iRetry}");
                                        await Task.Delay(10000);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                foreach (var instance in _updateCheckList)
                                {
                                    // Copy or launch failures are logged on every instance, and
                                    // control then goes to the same restart fallback as a
                                    // timed-out update.
                                    LogHelper.WriteVerbose(instance, "Unable to update the service " + ex.ToString() + " - we restart the service", true, true, MessengingLogRequestType.Error, (int)EventIDSESAR.UpdateSESAR, true, EventLogEntryType.Error);
                                }
                            }

                            Log("Install update fail, restart the service with " + localInstallerPath);
                            // The local installer is run with "r" and the quoted service name,
                            // which the logs describe as a restart.
                            ExecuteProcess(localInstallerPath, $"r \"{ServiceName}\"");
                        }
                    }
                    else
                    {
                        if (!File.Exists(localInstallerPath))
                        {
                            Log("The installer to update is not fin " + localInstallerPath);
                        }
                    }
                }
                catch (Exception ex )
                {
                    foreach (var instance in _updateCheckList)
                    {
                        // Any failure in a pass is logged on every instance, and the loop keeps
                        // running.
                        LogHelper.WriteVerbose(instance, "Exception occurs in update loop " + ex.ToString(), true, false, MessengingLogRequestType.Error, (int)EventIDSESAR.UpdateSESAR, true, EventLogEntryType.Error);
                    }
                }

                // Checks repeat every 300,000 ms (five minutes), including after an exception.
                await Task.Delay(300 * 1000);
            }
        }

        /// <summary>
        /// Check the database every minute and switch the ignore database mode on failure or recovery
        /// </summary>
        /// <param name="instance"></param>
        private static async Task DBHealthCheckLoop(SESARConfig instance)
        {
            Exception healthException = null;
            while (true)
            {
                try
                {
                    // HealthCheck reports a failure by returning an exception object instead of
                    // throwing it; null leads to the recovery branch.
                    healthException = new StoreManifestManager(instance).HealthCheck();
                    if (healthException != null)
                    {
                        // Ignore-database mode is set again on every failing check, and an error
                        // is logged each minute while the failure lasts.
                        SESARCore.Helpers.ErrorHelper.SetIgnoreDatabase(instance, true, true);
                        LogHelper.WriteVerbose(instance, "******* DB HEALTH CHECK FAILED *******. " + healthException.ToString(), true, true, MessengingLogRequestType.Error, 0, true, EventLogEntryType.Error);
                    }
                    else if (instance.IgnoreDatabase)
                    {
                        // The mode is turned off only when it was on and the check passes, so a
                        // healthy database with the mode already off logs nothing.
                        SESARCore.Helpers.ErrorHelper.SetIgnoreDatabase(instance, false, false);
                        LogHelper.WriteVerbose(instance, "SESAR reconnected to database");
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions thrown during the check are logged but leave the ignore-database
                    // mode unchanged.
                    LogHelper.WriteVerbose(instance, "An error has occur in the StartDBHealthCheck thread " + ex.Message);
                }

                await Task.Delay(60000);
            }
        }

        /// <summary>
        /// Look every minute for a new instance to start
        /// </summary>
        /// <param name="instances"></param>
        /// <param name="version"></param>
        /// <param name="args"></param>
        private static async Task NewInstanceLoop(IEnumerable<SESARConfig> instances, string version, string[] args)
        {
            while (true)
            {
                try
                {
                    // At most one new instance is returned per pass, so several new instances
                    // start one minute apart.
                    var newInstance = ValidateNewInstanceAdd(instances);
                    if (newInstance != null)
                    {
                        InitializeThreadForInstance(newInstance, version, args);
                        // The instance's threads are started before it joins _updateCheckList, so
                        // the update loop sees it only once those threads are running.
                        _updateCheckList.Add(newInstance);
                    }
                }
                catch (Exception ex)
                {
                    Log("An error has occur in the startthreadNewInstance " + ex.ToString());
                }

                await Task.Delay(60000);
            }
        }

        #endregion

        #region Thread state

        /// <summary>
        /// Clears only the given flag from ThreadInExecution and leaves other running steps set;
        /// for example, flags A|B released with A leave B. The method is async void with no await,
        /// so it runs synchronously, and Task.Delay(...).Wait() blocks the caller for awaitDelays
        /// milliseconds.
        /// </summary>
        private static async void ReleaseThreadInExecution(SESARConfig instance, SESARProcessExecution thread, int awaitDelays, string optionalMessage)
        {
            lock (_lock)
            {
                instance.ThreadInExecution &= ~thread;
            }
            // The logged next-lookup time is now plus awaitDelays, the same delay the method then
            // blocks for.
            LogHelper.WriteVerbose(instance, thread.ToString() + " next lookup at " + DateTime.Now.AddMilliseconds(awaitDelays).ToString() + " " + optionalMessage);
            LogHelper.WriteVerbose(instance, $"In current execution {instance.ThreadInExecution}");
            Task.Delay(awaitDelays).Wait();
        }

        /// <summary>
        /// Same pattern as ReleaseThreadInExecution, applied to the pending set: the flag is
        /// removed from ThreadToProcess under _lock, then the caller is blocked for awaitDelays
        /// milliseconds.
        /// </summary>
        private static async void ReleaseThreadToProcess(SESARConfig instance, SESARProcessExecution thread, int awaitDelays, string optionalMessage)
        {
            lock (_lock)
            {
                instance.ThreadToProcess &= ~thread;
            }
            LogHelper.WriteVerbose(instance, thread.ToString() + " next lookup at " + DateTime.Now.AddMilliseconds(awaitDelays).ToString() + " " + optionalMessage);
            LogHelper.WriteVerbose(instance, $"Currently to process {instance.ThreadToProcess}");
            Task.Delay(awaitDelays).Wait();
        }

        /// <summary>
        /// Clears the flag from ThreadToProcess under _lock, with no logging and no delay.
        /// </summary>
        private static async void ReleaseThreadToProcess(SESARConfig instance, SESARProcessExecution thread)
        {
            lock (_lock)
            {
                instance.ThreadToProcess &= ~thread;
            }
        }

        #endregion
    }
}
