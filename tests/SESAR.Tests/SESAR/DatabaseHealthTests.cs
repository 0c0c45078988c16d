using MongoDB.Driver;
using SecureExchangesSDK.Helpers;
using SecureExchangesSDK.Models.Enum;
using SESAR.Config;
using SESARCore.Models.Data;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace SESAR.Tests
{
    public class DatabaseHealthTests : SesarTest
    {
        private SESARConfig _instance;

        /// <summary>An instance in DB mode whose database (on the returned port) does not answer.</summary>
        private int NewInstanceWithStoppedDatabase()
        {
            int port;
            using (MongoServer mongo = new MongoServer())
            {
                port = mongo.Port;
                _instance = NewInstance("health");
                UseDatabase(_instance, mongo);
            }
            return port;
        }

        // The health loop: the instance switches to files mode while the database does not answer,
        // and back to the database when it answers again (each call's first check runs at once).
        [Fact]
        public void DatabaseDownSwitchesToFilesModeAndBack()
        {
            int port = NewInstanceWithStoppedDatabase();
            Assert.False(_instance.IgnoreDatabase);

            Call("DBHealthCheckLoop", _instance);
            Assert.True(_instance.IgnoreDatabase);
            Assert.True(_instance.FallbackEngaged);

            using (new MongoServer(port))
            {
                Call("DBHealthCheckLoop", _instance);
                Assert.False(_instance.IgnoreDatabase);
                Assert.False(_instance.FallbackEngaged);
            }
        }

        // A message received while the health check has switched the instance to files mode is kept in the
        // store folder, and a marker in FallbackDirectory names it for the migration.
        [Fact]
        public void MessageReceivedDuringAnOutageIsMarkedForTheMigration()
        {
            NewInstanceWithStoppedDatabase();
            Call("DBHealthCheckLoop", _instance);
            SendReceiveTests.WriteSendFiles(_instance);

            RunOnce(_instance, SESARProcessExecution.SYNC);

            string folder = Directory.GetDirectories(_instance.PathStoreFolder).Single();
            File.Delete(Directory.GetFiles(_instance.FallbackDirectory).Single(f => File.ReadAllText(f) == folder));
        }

        // The health-check thread sets the fallback flag while the database does not answer and
        // clears it when it answers again; with RefreshInterval 0 it still waits between checks.
        [Fact]
        public void HealthCheckThreadTogglesTheFallbackFlagWithoutBusyLoop()
        {
            int port = NewInstanceWithStoppedDatabase();
            Call("StartDBHealthCheckThread", _instance);
            WaitUntil(() => _instance.FallbackEngaged, 30);

            using (MongoServer mongo = new MongoServer(port))
            {
                Call("StartDBHealthCheckThread", _instance);
                WaitUntil(() => !_instance.FallbackEngaged, 30);
                Thread.Sleep(2000);

                // Each finished wait between two checks writes this line to the instance's log.
                int checks = mongo.Collection<LogDBObj>("Logs")
                    .Find(l => l.ConfigName == _instance.ConfigName).ToList()
                    .Count(l => l.Message.Contains("Thread Undo execution") && l.Message.Contains("DBHEALTHCHECK"));
                Assert.True(checks < 3, checks + " checks");
            }
        }
    }
}
