// Stand-in for the SecureExchanges SDK's ExceptionHelper: writes to the Windows event log.
using System;
using System.Diagnostics;

namespace SecureExchangesSDK.Helpers
{
    public static class ExceptionHelper
    {
        /// <summary>
        /// Writes to the Application log, creating the source when needed. When the log cannot be
        /// written (no right to create the source, no event log) the message goes to the standard error
        /// instead: logging never throws.
        /// </summary>
        public static void WriteToEventViewer(string source, string message, EventLogEntryType type, int eventID)
        {
            try
            {
                if (!EventLog.SourceExists(source))
                {
                    EventLog.CreateEventSource(source, "Application");
                }
                EventLog.WriteEntry(source, message, type, eventID);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(source + " " + type + " " + eventID + ": " + message + " (event log: " + ex.Message + ")");
            }
        }
    }
}
