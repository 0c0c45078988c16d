using MongoDB.Bson;
using MongoDB.Driver;
using SESARCore.Config;
using System;
using System.Net.Sockets;

namespace SESARCore.Helpers
{
    /// <summary>
    /// Sorts the database errors and switches an instance between the database and files mode.
    /// </summary>
    public static class ErrorHelper
    {
        /// <summary>
        /// True when the exception (or one of its inner exceptions) tells that the database cannot
        /// be reached: connection, server selection or operation timeout, socket error.
        /// </summary>
        public static bool IsDBCommunicationException(Exception ex)
        {
            return Find(ex, e => e is MongoConnectionException
                || e is MongoExecutionTimeoutException
                || e is MongoWaitQueueFullException
                || e is TimeoutException
                || e is SocketException);
        }

        /// <summary>True when the exception (or one of its inner exceptions) comes from the MongoDB driver.</summary>
        public static bool IsMongoException(Exception ex)
        {
            return Find(ex, e => e is MongoException || e is BsonException);
        }

        /// <summary>
        /// Switches the instance to files mode (ignoreDatabase true) or back to the database, and
        /// sets its fallback flag.
        /// </summary>
        public static void SetIgnoreDatabase(BaseSESARConfig instance, bool ignoreDatabase, bool fallbackEngaged)
        {
            if (instance == null)
            {
                return;
            }
            instance.IgnoreDatabase = ignoreDatabase;
            instance.FallbackEngaged = fallbackEngaged;
        }

        private static bool Find(Exception ex, Func<Exception, bool> match)
        {
            for (int depth = 0; ex != null && depth < 10; depth++)
            {
                if (match(ex))
                {
                    return true;
                }
                if (ex is AggregateException aggregate)
                {
                    foreach (Exception inner in aggregate.InnerExceptions)
                    {
                        if (Find(inner, match))
                        {
                            return true;
                        }
                    }
                    return false;
                }
                ex = ex.InnerException;
            }
            return false;
        }
    }
}
