using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SecureExchangesSDK.Helpers;
using SecureExchangesSDK.Models.Enum;
using SESAR.Config;
using SESARCore.Manager;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace SESAR.Tests
{
    public class AzureAdSyncTests : SesarTest
    {
        private static readonly string DirectoryFile = Path.Combine(AppPath, "graph-directory.json");
        private readonly List<string> _planUsersFiles = new List<string>();

        public override void Dispose()
        {
            File.Delete(DirectoryFile);
            _planUsersFiles.ForEach(File.Delete);
            base.Dispose();
        }

        /// <summary>The Graph stand-in's directory: main group "SESAR users" with the plan groups pro and eco; ana is in eco, pro or neither.</summary>
        private static void WriteDirectory(string anaGroup)
        {
            var groups = new[]
            {
                new { id = "main", displayName = "SESAR users", members = new[] { "pro", "eco", "staff", "bob" } },
                new { id = "pro", displayName = "Pro", members = anaGroup == "pro" ? new[] { "jane", "team", "ana" } : new[] { "jane", "team" } },
                new { id = "team", displayName = "Team", members = new[] { "john" } },
                new { id = "eco", displayName = "eco", members = anaGroup == "eco" ? new[] { "ana", "jane" } : new[] { "jane" } },
                new { id = "staff", displayName = "Staff", members = new[] { "bob" } }
            };
            var users = new[] { "jane", "john", "ana", "bob" }.Select(u => new { id = u, displayName = u + " Doe", mail = u + "@example.com", country = "Canada" });
            File.WriteAllText(DirectoryFile, JsonConvert.SerializeObject(new { pageSize = 2, groups, users }));
        }

        private SESARConfig NewAdInstance()
        {
            SESARConfig instance = NewInstance("adsync");
            instance.AzureAD_Tenant = Guid.NewGuid().ToString();
            instance.AzureAD_Client = Guid.NewGuid().ToString();
            instance.AzureAD_Secret = "secret";
            instance.AzureAD_GroupName = "SESAR users";
            _planUsersFiles.Add(Path.Combine(AppPath, instance.ConfigName + "_PlanUsers.txt"));
            return instance;
        }

        /// <summary>The contacts the exchange server was given for the instance, e-mail to plan; null when none.</summary>
        private static Dictionary<string, string> TakeContacts(SESARConfig instance)
        {
            string path = Path.Combine(StorePath, "contacts", instance.Serial.ToString() + ".json");
            if (!File.Exists(path))
            {
                return null;
            }
            Dictionary<string, string> contacts = JArray.Parse(File.ReadAllText(path)).ToDictionary(c => (string)c["Email"], c => (string)c["PlanID"]);
            File.Delete(path);
            return contacts;
        }

        /// <summary>The first sync imports the users of the plan groups (nested ones too) with their plan; a second one with no change imports nothing.</summary>
        private static void SyncTwice(SESARConfig instance)
        {
            WriteDirectory("eco");
            RunOnce(instance, SESARProcessExecution.ADSYNC);
            var expected = new Dictionary<string, string> { { "jane@example.com", "COMPLET2100" }, { "john@example.com", "COMPLET2100" }, { "ana@example.com", "DEBASE" } };
            Assert.Equal(expected, TakeContacts(instance));

            Call("SyncActiveDirectory", instance);
            Assert.Null(TakeContacts(instance));
        }

        // The Azure AD sync job in files mode: the plan users are kept in <ConfigName>_PlanUsers.txt;
        // a user whose plan changed makes the next sync import again.
        [Fact]
        public void DirectoryIsImportedAsContactsWithTheirPlan()
        {
            SESARConfig instance = NewAdInstance();
            SyncTwice(instance);
            Assert.Equal(3, JArray.Parse(File.ReadAllText(_planUsersFiles[0])).Count);

            WriteDirectory("pro");
            Call("SyncActiveDirectory", instance);
            Assert.Equal("COMPLET2100", TakeContacts(instance)["ana@example.com"]);
        }

        // In DB mode the plan users are kept in the database; a user who left the plan groups is removed
        // from it, so the sync after next imports nothing again.
        [Fact]
        public void PlanUsersAreKeptInTheDatabase()
        {
            using (MongoServer mongo = new MongoServer())
            {
                SESARConfig instance = NewAdInstance();
                UseDatabase(instance, mongo);
                SyncTwice(instance);

                Assert.Equal("DEBASE", new PlanUserManager(instance).GetAllPlanUsers(out _).Single(u => u.User.Mail == "ana@example.com").PlanId);
                Assert.False(File.Exists(_planUsersFiles[0]));

                WriteDirectory(null);
                Call("SyncActiveDirectory", instance);
                Assert.Equal(2, TakeContacts(instance).Count);
                Call("SyncActiveDirectory", instance);
                Assert.Null(TakeContacts(instance));
            }
        }

        // Nested groups are capped by depth, not by number: all 17 subgroups of pro are read. A page of
        // members that cannot be fetched ends that group's paging (u17 on eco's second page is left out).
        [Fact]
        public void EverySubgroupIsReadAndAFailedPageEndsTheGroup()
        {
            var subgroups = Enumerable.Range(0, 17).Select(i => new { id = "g" + i, displayName = "G", members = new[] { "u" + i } });
            var groups = new object[]
            {
                new { id = "main", displayName = "SESAR users", members = new[] { "pro", "eco" } },
                new { id = "pro", displayName = "Pro", members = subgroups.Select(g => g.id) },
                new { id = "eco", displayName = "eco", members = new[] { "u0", "u1", "u17" }, nextPagesFail = true }
            }.Concat(subgroups);
            var users = Enumerable.Range(0, 18).Select(i => new { id = "u" + i, mail = "u" + i + "@example.com" });
            File.WriteAllText(DirectoryFile, JsonConvert.SerializeObject(new { pageSize = 2, groups, users }));
            SESARConfig instance = NewAdInstance();

            Assert.True(Task.Run(() => Call("SyncActiveDirectory", instance)).Wait(60000), "the sync did not end");
            Dictionary<string, string> contacts = TakeContacts(instance);
            Assert.Equal(17, contacts.Count);
            Assert.False(contacts.ContainsKey("u17@example.com"));
        }
    }
}
