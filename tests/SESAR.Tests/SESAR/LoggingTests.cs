/*
 * Checks where SESAR's log lines end up. The theory runs one sync cycle of an instance that is
 * handed a messenging it cannot read. It then looks for the loop-reset line in the month's trace
 * file or, with a MongoServer, in its Logs collection, and for the error line in the exchange
 * server's online log. The verbose fact swaps the process-wide console writer for a buffer while
 * the service starts with -v true, and puts both the console and the verbose flag back before
 * asserting.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using SecureExchangesSDK.Helpers;
using SecureExchangesSDK.Models.Args;
using SecureExchangesSDK.Models.Enum;
using SecureExchangesSDK.Models.Transport;
using SESAR.Config;
using SESAR.Helpers;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SESAR.Tests
{
    public class LoggingTests : SesarTest
    {
        /// <summary>
        /// Opens with FileShare.ReadWrite so the trace file can be read while the service still
        /// holds it open for writing. File.ReadAllText asks for FileShare.Read and would fail
        /// against that open writer.
        /// </summary>
        private static string ReadShared(string path)
        {
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        // Logging job: the log lines go to the month's trace file (files mode) or to the database; an error
        // (here a messenging that cannot be read) is also sent online, to the server's logs/<serial>.log.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LogLinesGoToTheTraceFileOrTheDatabaseAndErrorsOnline(bool database)
        {
            using (MongoServer mongo = database ? new MongoServer() : null)
            {
                Call("InitializeTrace");
                SESARConfig instance = NewInstance("log");
                // A null connection string keeps the instance in files mode for the false case.
                instance.MongoDBConnectionString = mongo?.ConnectionString;
                // The messenging goes from and to the instance's own serial, so the sync cycle
                // fetches it and fails on its payload, producing the error that is sent online.
                MessengingHelper.CreateMessenging(new CreateMessengingArgs
                {
                    EndPointUri = Program.EndPointURI,
                    Messenging = new SEMessenging
                    {
                        From = instance.Serial,
                        To = instance.Serial,
                        HashKey = instance.HashKey,
                        Message = JsonConvert.SerializeObject(new CallBackCryptedObject { CallBackObject = "bm90IGNyeXB0ZWQ=", HashKey = instance.HashKey })
                    }
                });

                RunOnce(instance, SESARProcessExecution.SYNC);

                // The month has no leading zero, so March gives a name ending in -3.log.
                string trace = ReadShared(Path.Combine(AppPath, "Trace_" + DateTime.Now.Year + "-" + DateTime.Now.Month + ".log"));
                // Files mode must write the line to the trace; database mode must not, because the
                // line goes to Logs instead.
                Assert.Equal(!database, trace.Contains(instance.ConfigName + " : Main loop reset"));
                if (database)
                {
                    var logs = mongo.Collection<BsonDocument>("Logs")
                        .Find(new BsonDocument("ConfigName", instance.ConfigName)).ToList();
                    Assert.Contains(logs, l => l["Message"].AsString == instance.ConfigName + " : Main loop reset");
                }
                string online = File.ReadAllText(Path.Combine(StorePath, "logs", instance.Serial + ".log"));
                // Only the start of the error text after the config name is checked, so any
                // message beginning with System. matches.
                Assert.Contains("\tSendEmail\tnotify=True\t" + instance.ConfigName + " : System.", online);
            }
        }

        // Argument -v true (given to the service) also writes the log lines to the console.
        [Fact]
        public void VerboseArgumentWritesTheLogLinesToTheConsole()
        {
            SESARConfig instance = NewInstance("verbose");
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // Synchronized because the service's threads may write to the console at the same
            // time.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                Program.Start(new[] { instance }, new[] { "-v", "true" });
                // Waits until the SYNC bit is cleared from ThreadToProcess.
                WaitUntil(() => (instance.ThreadToProcess & SESARProcessExecution.SYNC) == SESARProcessExecution.NONE, 60);
            }
            finally
            {
                // The console and the verbose flag are process-wide, so they are restored even
                // when the start or the wait throws.
                Console.SetOut(console);
                LogHelper.SetVerbose(false);
            }
            Assert.Contains("Loop check", output.ToString());
        }
    }
}
