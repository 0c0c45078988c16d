/*
 * Writes one log line per call into the Logs collection, tagged with the ConfigName of the
 * instance and the UTC time; an insert failure is returned to the caller, not thrown.
 */
using SESARCore.Config;
using SESARCore.Models.Data;
using System;

namespace SESARCore.Manager
{
    /// <summary>The log lines of the instance in the database (collection Logs).</summary>
    public class LogManager : BaseManager
    {
        public LogManager(BaseSESARConfig instance) : base(instance)
        {
        }

        public Exception AddLogToDB(string message)
        {
            try
            {
                Collection<LogDBObj>("Logs").InsertOne(new LogDBObj { ConfigName = ConfigName, Date = DateTime.UtcNow, Message = message });
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }
    }
}
