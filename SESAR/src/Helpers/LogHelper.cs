/*
 * Logs messages for a SESAR instance through the extension method WriteVerbose. Every message goes
 * to Log, which writes it to MongoDB through LogManager or falls back to a monthly Trace file. In
 * verbose mode the message is also printed to the console, flagged messages are sent online
 * through the instance's NotificationBags, and error or notify messages can also reach the Windows
 * event log. The static month and verbose flag are shared by all instances, and every failure is
 * swallowed, so logging never throws to its caller.
 */
using System;
using System.Linq;

using System.Diagnostics;

using SESAR.Config;
using SESARCore.Manager;
using SESARCore.Helpers;
using SecureExchangesSDK.Helpers;
using SecureExchangesSDK.SecureExchanges;

namespace SESAR.Helpers
{
    public static class LogHelper
    {
        /// <summary>
        /// Holds only the month number, taken when the type is initialized; Log compares it with
        /// the current month to know when to open a new trace file.
        /// </summary>
        static int currentMonth = DateTime.Now.Month;
        /// <summary>
        /// Static, so one SetVerbose call turns console output on or off for every instance.
        /// </summary>
        static bool _verbose = false;

        public static void SetVerbose(bool verbose)
        {
            _verbose = verbose;
        }

        /// <summary>
        /// Method to write a message in log file, also allow to send a message online
        /// and write it to the console in verbose mode
        /// </summary>
        /// <param name="msg">message to write</param>
        /// <param name="verboseDebug">flag to activate or not messager online</param>
        /// <param name="messengingLogrequestType">Type of message send online</param>
        /// <param name="eventID">Id of the event</param>
        /// <param name="notify">Flag to active writing to the event viewer</param>
        /// <param name="eventViewerEvent">Type of event (Information, Error..) </param>
        public static void WriteVerbose(this SESARConfig instance,
            string msg, 
            bool verboseDebug = false, 
            bool isErrorLog = false,
            MessengingLogRequestType messengingLogrequestType = MessengingLogRequestType.Information,
            int eventID = 0,
            bool notify = false,
            EventLogEntryType eventViewerEvent = EventLogEntryType.Information)
        {
            try
            {
                // get the useful info
                Log(instance, instance.ConfigName + " : " + msg);

                // writing in verbose mode
                if (_verbose)
                {
                    Console.WriteLine(msg);
                }

                // addiing to log online
                if ((verboseDebug || isErrorLog) && instance.NotificationBags != null)
                {
                    try
                    {
                        // msg is reassigned here, so the event log entries written below also
                        // carry the ConfigName prefix, and the error entry names the instance
                        // twice.
                        msg = instance.ConfigName + " : " + msg;

                        // The call's result is discarded, and any exception from it is swallowed
                        // by the empty catch.
                        _ = MessengingHelper.LogMessengingRequests(msg, messengingLogrequestType, instance.NotificationBags, new SecureExchangesSDK.Models.Args.BaseAPIArgs()
                        {
                            EndPointUri = Program.EndPointURI,
                            Serial = instance.Serial, 
                            ApiUser = instance.APIUser, 
                            ApiPassword = instance.APIKey
                        }, isErrorLog);
                    }
                    catch
                    {

                    }

                    // An Error-type message reaches the event log here only inside the online
                    // branch; otherwise it gets there only when notify is set.
                    if (messengingLogrequestType == MessengingLogRequestType.Error)
                    {
                        try
                        {
                            ExceptionHelper.WriteToEventViewer("SESAR", "An error has occured with the Sesar (Secure Exchanges Send And Received) with the instance " + instance.ConfigName + ". " + msg, EventLogEntryType.Error, eventID);
                        }
                        catch
                        {

                        }
                    }
                }

                // adding to event viewer
                if (notify)
                {
                    try
                    {
                        ExceptionHelper.WriteToEventViewer("SESAR", " " + msg, eventViewerEvent, eventID);
                    }
                    catch (Exception)
                    {
                        // The recursive call leaves notify at false, so it cannot loop back into
                        // the event log.
                        WriteVerbose(instance, "Unable to write to event viewer");
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Writes the log in mongodb, or in file when the database is not available
        /// </summary>
        /// <param name="msg">messag to add in log</param>
        static void Log(SESARConfig instance, String msg)
        {
            // AddLogToDB returns an exception rather than throwing, so this variable gathers
            // either that result or a caught exception, and finally uses it to decide whether to
            // fall back to the file.
            Exception exception = null;

            try
            {
                // write in mongodb
                if (instance != null && !string.IsNullOrEmpty(instance.MongoDBConnectionString) && instance.IgnoreDatabase == false)
                {
                    exception = new LogManager(instance).AddLogToDB(msg);
                }
                else if (instance == null)
                {
                    // A null instance sets an exception, so finally takes the trace path, and the
                    // || there stops IgnoreDatabase from being read on null.
                    exception = new Exception("instance is null");
                }
            }
            catch (Exception e)
            {
                exception = e;

                // handling communication error with the database
                if (ErrorHelper.IsDBCommunicationException(e))
                    // ignoring database
                    ErrorHelper.SetIgnoreDatabase(instance, true, true);
            }
            finally
            {
                if (exception != null || instance.IgnoreDatabase)
                {
                    // writing in file
                    string error = "";
                    // The first write in a new month switches the trace to a new monthly file
                    // before writing.
                    if (currentMonth != DateTime.Now.Month)
                        InitializeTrace();

                    if (exception != null)
                        error = "exception : " + exception.Message;

                    // With ConfigName "Main", a line reads "<now>: Main : text exception :
                    // reason", and the exception part is empty when none was set.
                    Trace.WriteLine(string.Format("{0}: {1} {2}", DateTime.Now, msg, error));
                }
            }
        }

        private static void InitializeTrace()
        {
            // if switching from one month to another, positionning a new trace
            currentMonth = DateTime.Now.Month;
            // This needs at least one listener in Trace.Listeners. The first one is disposed and
            // replaced by a file in the application base directory, named Trace_<year>-3.log for
            // March, with the month not zero-padded.
            Trace.Listeners[0].Dispose();
            Trace.Listeners[0] = new TextWriterTraceListener(string.Format("{0}\\Trace_{1}-{2}.log", AppDomain.CurrentDomain.BaseDirectory, DateTime.Now.Year, currentMonth));
        }
    }
}
