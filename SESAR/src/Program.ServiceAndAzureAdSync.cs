/*
 * Runs SESAR as a Windows service, rebuilds the tracking-ID index by walking store folders for
 * manifest files, posts file notifications to a configured web hook, and syncs Azure AD plan
 * groups with Secure Exchanges. Each instance's SESARConfig carries the shared state: ScanFolder
 * writes tracking IDs into its IndexStore and stops when its ForceStop flag is set. Stop sets that
 * flag before flushing, so a scan that is still running gives up at its next folder.
 * SyncActiveDirectory reads the plan groups through Microsoft Graph and compares them with a
 * baseline stored in the database or a JSON file. It calls the import API only when that baseline
 * differs, and it refreshes the baseline only after the import succeeds.
 */
using Azure.Core;
using Azure.Identity;
using Microsoft.Graph;
using Newtonsoft.Json;
using SecureExchangesSDK.Helpers;
using SecureExchangesSDK.Models.Args;
using SecureExchangesSDK.Models.Transport;
using SecureExchangesSDK.SecureExchanges;
using SESAR.Config;
using SESAR.Helpers;
using SESAR.Models;
using SESARCore.Helpers;
using SESARCore.Manager;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Threading;
using System.Net;
using System.Web;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.IO.Compression;
using System.ServiceProcess;

namespace SESAR
{
    public partial class Program
    {
        /// <summary>
        /// Counters shared by one recursive index scan, passed by reference through every
        /// ScanFolder call so that all levels add to the same totals.
        /// </summary>
        private class IndexScanState
        {
            /// <summary>
            /// Number of manifest files parsed without error, in either the current or the old
            /// format.
            /// </summary>
            public int Manifests;
            /// <summary>
            /// Counts failures on single manifests and on whole folders; a failing folder is
            /// counted once and its remaining contents are skipped.
            /// </summary>
            public int Errors;
            /// <summary>
            /// Set when ScanFolder finds ForceStop raised, so the caller can tell a stopped scan
            /// from a complete one.
            /// </summary>
            public bool Aborted;
            public bool WriteErrorLogged;
            /// <summary>
            /// Starts timing when the state object is created, so its elapsed time runs from the
            /// start of the scan.
            /// </summary>
            public Stopwatch LastProgressLog = Stopwatch.StartNew();
        }

        /// <summary>
        /// Service host that hands the configured instances to Program.Start on service start and
        /// stops each of them on service stop.
        /// </summary>
        public class Service : ServiceBase
        {
            private IEnumerable<SESARConfig> _configs { get; set; }

            public Service(IEnumerable<SESARConfig> configs)
            {
                ServiceName = Program.ServiceName;
                _configs = configs;
            }

            protected override void OnStart(string[] args)
            {
                Program.Start(_configs, args);
            }

            /// <summary>
            /// Instances are stopped one after another in configuration order; each Stop raises
            /// ForceStop and then flushes that instance's index.
            /// </summary>
            protected override void OnStop()
            {
                Program.Log("stop");
                foreach (var config in _configs)
                {
                    LogHelper.WriteVerbose(config, "Stoping", false);
                    Program.Stop(config);
                    LogHelper.WriteVerbose(config, "stop", false);
                }
            }
        }

        private sealed partial class VersionInfo
        {
            public string version;
        }

        /// <summary>
        /// Captured once, when the type is first initialized, so it holds the month the process
        /// started in rather than the current month.
        /// </summary>
        static int currentMonth = DateTime.Now.Month;
        static ConcurrentBag<SESARConfig> _updateCheckList = new ConcurrentBag<SESARConfig>();

        static bool verbose = false;
        static SESARCore.Config.InstanceConfigFile _instancesFile = null;
        static readonly object _lock = new object();

        /// <summary>
        /// Maps every recipient's tracking ID to the folder that holds the manifest. It is used for
        /// the old manifest format, whose recipient list may be null; in that case nothing is
        /// added.
        /// </summary>
        private static void AddRecipientTrackingEntries(
    SESARConfig instance,
    List<SecureExchangesSDK.Models.Messenging.RecipientManifest> recipients,
    string storePath)
        {
            if (recipients == null)
                return;

            // new Guid throws on a missing or malformed TrackingID, which aborts the remaining
            // recipients; ScanFolder's per-manifest catch then counts the file as an error.
            recipients.ForEach(
                r => instance.IndexStore.TryAdd(new Guid(r.TrackingID), storePath));
        }

        /// <summary>
        /// Depth-first walk. Each folder's manifests are read and the index is flushed before its
        /// subfolders are visited, so entries reach storage folder by folder instead of only at the
        /// end.
        /// </summary>
        private static void ScanFolder(string path, SESARConfig instance, IndexScanState state)
        {
            // Checked on entry to every folder, so a stop request ends the walk at the next folder
            // visited, not in the middle of one folder's files.
            if (instance.ForceStop)
            {
                state.Aborted = true;
                return;
            }

            // A folder removed between listing and visiting is skipped silently and is not counted
            // as an error.
            if (!Directory.Exists(path))
                return;

            try
            {
                // Get all subdirectories    
                var directories = Directory.GetDirectories(path);

                // Get all manifest files in the current directory    
                var manifestFiles = Directory.GetFiles(path, _manifestFileName);

                // Check each manifest file for a match    
                foreach (var manifestFile in manifestFiles)
                {
                    // Check if the file name starts with the specific string    
                    if (Path.GetFileName(manifestFile) == _manifestFileName)
                    {
                        // Any failure on this one file, including an unreadable file or a bad
                        // tracking ID, is counted and logged, and the loop moves on to the next
                        // manifest.
                        try
                        {
                            SecureExchangesSDK.Models.Messenging.StoreManifest manifest = null;
                            try
                            {
                                // The file is read again for the fallback below, so the two parse
                                // attempts can see different contents if the file changes in
                                // between.
                                manifest = JsonConvert.DeserializeObject<SecureExchangesSDK.Models.Messenging.StoreManifest>(File.ReadAllText(manifestFile));
                                // An old-format manifest also reads as a StoreManifest, one with no recipients.
                                if (manifest?.Recipients == null && manifest?.TrackingRecipientList == null)
                                {
                                    manifest = null;
                                }
                                if (manifest != null)
                                {
                                    AddStoreManifestEntries(instance, manifest, Path.GetDirectoryName(manifestFile));
                                }
                            }
                            catch (JsonException) { }

                            // Covers both a JSON error in the current format and a current-format
                            // read that has no recipient list; the old-format parse is not
                            // guarded, so its failure lands in the per-file catch.
                            if (manifest == null)
                            {
                                LogHelper.WriteVerbose(instance, "Unable to read manifest of the file " + manifestFile + ". Try old Manifest", false);
                                OldManifest oldmanifest = JsonConvert.DeserializeObject<OldManifest>(File.ReadAllText(manifestFile));
                                LogHelper.WriteVerbose(instance, "Successfully read the old manifest " + manifestFile, false);
                                AddRecipientTrackingEntries(instance, oldmanifest.RecipientsManifest, Path.GetDirectoryName(manifestFile));
                            }
                            // Incremented only after one of the two formats was processed without
                            // throwing.
                            state.Manifests++;
                        }
                        catch (Exception ex)
                        {
                            state.Errors++;
                            LogHelper.WriteVerbose(instance, "Unable to read manifest of the file " + manifestFile + ". " + ex.ToString(), false);
                        }
                    }
                }

                // Runs after this folder's own files and before recursing, so a stop during the
                // subfolder walk still finds this level already flushed.
                FlushIndexDuringScan(instance, state);

                foreach (var dir in directories)
                {
                    try
                    {
                        // Each subfolder has its own try, so a failure deep in one branch is
                        // counted while its sibling folders are still scanned.
                        ScanFolder(dir, instance, state);
                    }
                    catch (Exception ex)
                    {
                        state.Errors++;
                        LogHelper.WriteVerbose(instance, "An error has occur in scanning sub folder " + dir, false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when listing this folder's subfolders or files fails, for example on
                // access denied; the whole folder, subfolders included, is then skipped.
                state.Errors++;
                LogHelper.WriteVerbose(instance, "An error has occur in scanning folder " + path, false);
            }
        }

        /// <summary>
        /// Posts one file notification to the instance's web hook URL and returns true only on HTTP
        /// 200. Missing input, a non-200 answer and any exception all end in false; the exception
        /// is logged first.
        /// </summary>
        private static bool WebHookCall(SESARConfig instance, SecureExchangesSDK.Models.Transport.SesarWebHook webHook, string fileIdentifier)
        {
            try
            {
                // Returns before any logging or network work, so a null hook or an empty
                // identifier leaves no trace in the log.
                if (webHook == null || string.IsNullOrEmpty(fileIdentifier))
                {
                    return false;
                }
                LogHelper.WriteVerbose(instance, "Send file " + fileIdentifier + " to web hook " + instance.WebHook, false);
                // The target URL comes from the instance configuration; the webHook argument only
                // supplies the HashKey header and the request body.
                HttpWebRequest request = WebRequest.Create(instance.WebHook) as HttpWebRequest;
                request.Timeout = 60000;
                request.Method = "POST";
                request.Accept = "application/json";
                request.ContentType = "application/json";
                request.UserAgent = "SESAR";
                request.Headers.Add("HashKey", webHook.HashKey);
                // Extra configured headers are added after HashKey, and a pair whose key or value
                // is null or empty is skipped instead of sent blank.
                if (instance.WebHook_Headers != null && instance.WebHook_Headers.Any())
                {
                    foreach (var item in instance.WebHook_Headers)
                    {
                        if (!string.IsNullOrEmpty(item.Key) && !string.IsNullOrEmpty(item.Value))
                        {
                            request.Headers.Add(item.Key, item.Value);
                        }
                    }
                }
                using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
                {
                    // The body wraps the serialized hook in an args property, for example { "args"
                    // : {"HashKey":"..."}}; disposing the writer closes the request stream before
                    // the response is read.
                    writer.Write("{ \"args\" : " + JsonConvert.SerializeObject(webHook) + "}");
                }
                // GetResponse throws a WebException for error statuses such as 404 or 500, so
                // those reach the catch below; only non-error statuses other than 200 reach the
                // fail log.
                using (WebResponse wResponse = request.GetResponse())
                {
                    var res = (HttpWebResponse)wResponse;
                    if (res.StatusCode == HttpStatusCode.OK)
                    {
                        LogHelper.WriteVerbose(instance, "Send file " + fileIdentifier + " to web hook " + instance.WebHook + " is success", false);
                        return true;
                    }
                    else
                    {
                        LogHelper.WriteVerbose(instance, "Send file " + fileIdentifier + " to web hook " + instance.WebHook + " is fail", false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so callers see only the false result.
                LogHelper.WriteVerbose(instance, ex.ToString(), false);
            }
            return false;
        }

        /// <summary>
        /// Flattens a group into its users, descending into nested groups. A user reachable through
        /// several nested groups appears once per path, and SyncActiveDirectory removes the
        /// duplicates. navGroups is shared across the whole descent and holds the ids of nested
        /// groups already expanded.
        /// </summary>
        private async static Task<List<User>> GetUsersOfAzureGroup(SESARConfig instance, GraphServiceClient graphClient, Group group, HashSet<string> navGroups, int depth = 0)
        {
            List<User> users = new List<User>();

            LogHelper.WriteVerbose(instance, $"Sync group {group.DisplayName} ==> counter {depth}", false);
            // Depths 0 to 15 are expanded, which is 16 levels; a deeper group yields an empty
            // list. A group id is added to navGroups only after its own call returns, so this
            // limit is what stops a loop through a group that is still being expanded.
            if (depth <= 15)
            {
                List<DirectoryObject> directoryObjects = new List<DirectoryObject>();
                try
                {
                    // A failure on the first page is logged and leaves the list empty, so the
                    // group contributes no users instead of failing the sync.
                    var groupMembers = (await graphClient.Groups[group.Id].Members.Request().GetAsync());
                    if (groupMembers != null)
                    {
                        directoryObjects.AddRange(groupMembers.CurrentPage);
                        // Members arrive in pages; each NextPageRequest is followed until none is
                        // left. A failed page is logged and ends the paging, and the pages already
                        // gathered are kept.
                        while (groupMembers != null && groupMembers.NextPageRequest != null)
                        {
                            try
                            {
                                groupMembers = groupMembers.NextPageRequest.GetAsync().Result;
                                if (groupMembers != null)
                                {
                                    directoryObjects.AddRange(groupMembers.CurrentPage);
                                }
                            }
                            catch (Exception ex)
                            {
                                LogHelper.WriteVerbose(instance, "Unable to retreive some page " + ex.ToString(), false);
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.WriteVerbose(instance, "Error when getting the users " + ex.ToString(), false);
                }

                // Only users and groups are handled; other member types, such as devices or
                // service principals, are logged by type and then skipped.
                foreach (var directory in directoryObjects)
                {

                    // The type is read from the OData annotation and not from the CLR type, since
                    // Graph returns members as DirectoryObject.
                    var oDataType = GetODataType(directory);
                    LogHelper.WriteVerbose(instance, $"Odatauser {oDataType} ==> counter {depth}", false);
                    if (oDataType == "microsoft.graph.user")
                    {
                        User user = (User)directory;
                        if (user != null)
                        {
                            users.Add(user);
                        }
                    }
                    else if (oDataType == "microsoft.graph.group")
                    {
                        LogHelper.WriteVerbose(instance, $"Start recursive {oDataType} ==> counter {depth}", false);
                        Group currentGroup = (Group)directory;
                        // A nested group already expanded through another path is skipped, so
                        // shared subgroups are fetched only once per top-level plan group.
                        if (!navGroups.Contains(currentGroup.Id))
                        {
                            var groupUsers = await GetUsersOfAzureGroup(instance, graphClient, currentGroup, navGroups, depth + 1);
                            if (groupUsers != null && groupUsers.Count > 0)
                            {
                                users.AddRange(groupUsers);
                            }
                            navGroups.Add(currentGroup.Id);
                        }
                    }
                }
            }

            return users;
        }

        /// <summary>
        /// Imports the users of the recognized plan groups into Secure Exchanges when they differ
        /// from the stored baseline, then refreshes that baseline. The method is async void and
        /// catches everything itself, so callers never observe its failures. exceptionStep records
        /// the last stage reached, for the final log.
        /// </summary>
        private async static void SyncActiveDirectory(SESARConfig instance)
        {
            var exceptionStep = "begining";
            try
            {
                // All four settings must be non-empty; otherwise the method only logs that Azure
                // AD is not configured.
                if (!string.IsNullOrEmpty(instance.AzureAD_GroupName) &&
                    !string.IsNullOrEmpty(instance.AzureAD_Client) && !string.IsNullOrEmpty(instance.AzureAD_Secret) && !string.IsNullOrEmpty(instance.AzureAD_Tenant))
                {
                    LogHelper.WriteVerbose(instance, "Azure-AD: Start synchronization with azure active directory", false);
                    // Baseline file used when the database is ignored, for example
                    // ApplicationPath\Main_PlanUsers.txt for a config named Main.
                    string planUsersPath = ApplicationPath + @"\" + instance.ConfigName + @"_PlanUsers.txt";
                    var scopes = new[] { "https://graph.microsoft.com/.default" };
                    exceptionStep = "Create token credential options";
                    var options = new TokenCredentialOptions
                    {
                        AuthorityHost = AzureAuthorityHosts.AzurePublicCloud
                    };
                    var SeGroupName = instance.AzureAD_GroupName;
                    LogHelper.WriteVerbose(instance, "Azure-AD: Start synchronization with azure active directory main group is : " + SeGroupName, false);
                    // https://learn.microsoft.com/dotnet/api/azure.identity.clientsecretcredential

                    exceptionStep = "Create client secret credential";

                    var clientSecretCredential = new ClientSecretCredential(instance.AzureAD_Tenant, instance.AzureAD_Client, instance.AzureAD_Secret, options);
                    exceptionStep = "Create graph service client";

                    var graphClient = new GraphServiceClient(clientSecretCredential, scopes);
                    exceptionStep = $"start filtering graph client and is not null {graphClient != null}";
                    // Doubling single quotes escapes them for the OData filter, so a configured
                    // name O'Brien is sent as 'O''Brien'.
                    var getGroupRequest = await graphClient.Groups.Request()
                        .Filter($"startswith(displayName, '{SeGroupName.Replace("'", "''")}')")
                        .GetAsync();

                    // Several groups can start with the configured name; the first one Graph
                    // returns is used and the others are ignored.
                    var seGroup = getGroupRequest?.FirstOrDefault();
                    if (seGroup == null)
                    {
                        LogHelper.WriteVerbose(instance, "Azure-AD: Failed to fetch any group that starts with " + SeGroupName, false);
                        return;
                    }

                    exceptionStep = $"Main SEGroup is Find";
                    // The direct members of the main group are iterated as this request returns
                    // them; only members that are groups are considered plan groups.
                    var groupMembers = await graphClient.Groups[seGroup.Id].Members.Request().GetAsync();
                    exceptionStep = $"groupMembers has been retreived {groupMembers?.Count}";
                    HashSet<string> planUsersId = new HashSet<string>();
                    List<PlanUser> planUsers = new List<PlanUser>();

                    foreach (DirectoryObject directoryObject in groupMembers)
                    {
                        if (GetODataType(directoryObject) == "microsoft.graph.group")
                        {
                            Group group = (Group)directoryObject;

                            LogHelper.WriteVerbose(instance, "VALIDATE seGroup => " + group.DisplayName + " => " + group.Id, false);
                            // Group names are checked case-insensitively against the fixed list in
                            // ValidateAzureGroup; any other subgroup is ignored together with its
                            // users.
                            if (ValidateAzureGroup(group.DisplayName))
                            {
                                LogHelper.WriteVerbose(instance, "seGroup => ISVALID " + group.DisplayName + " => " + group.Id, false);
                                string plandId = string.Empty;
                                // Maps the group name to a plan ID. For example, "Pro" gives
                                // COMPLET2100 and "No_Licence" gives an empty plan ID. Other
                                // accepted names are upper-cased and kept only if LicenceHelper's
                                // public field values contain them; otherwise the plan ID is
                                // NotSet.
                                switch (group.DisplayName.ToLower())
                                {
                                    case "advanced":
                                        plandId = "COMPLET";
                                        break;
                                    case "pro":
                                        plandId = "COMPLET2100";
                                        break;
                                    case "eco":
                                        plandId = "DEBASE";
                                        break;
                                    case "no_licence":
                                        plandId = string.Empty;
                                        break;
                                    default:
                                        var groupName = group.DisplayName.ToUpper();
                                        var plans = typeof(LicenceHelper).GetFields().Select(field => field.GetValue(groupName)).ToList();
                                        if (plans != null && plans.Contains(groupName))
                                        {
                                            plandId = groupName;
                                        }
                                        else
                                        {
                                            plandId = "NotSet";
                                        }
                                        break;
                                }
                                // A new navGroups set for each plan group, so nested groups are
                                // expanded again under each plan group that reaches them.
                                HashSet<string> navGroups = new HashSet<string>();
                                var users = await GetUsersOfAzureGroup(instance, graphClient, group, navGroups);

                                LogHelper.WriteVerbose(instance, $"seGroup => {users?.Count} users", false);

                                foreach (var user in users)
                                {
                                    // Deduplicates by Graph user id across all plan groups, so a
                                    // user in both Eco and Pro keeps the plan of whichever group
                                    // came first in the member list.
                                    if (user != null && !planUsersId.Contains(user.Id))
                                    {
                                        planUsersId.Add(user.Id);
                                        planUsers.Add(new PlanUser(user, plandId));
                                    }
                                }
                            }
                        }
                    }
                    LogHelper.WriteVerbose(instance, "Azure-AD: Fetched successfuly all users from sub-directory of " + SeGroupName, false);
                    // The baseline comes from the database unless IgnoreDatabase is set, and from
                    // the JSON file otherwise; a database read error is rethrown into the outer
                    // catch.
                    bool mustUpdate = false;
                    List<PlanUser> planUserInDB = null;
                    PlanUserManager planUserManager = null;
                    if (!instance.IgnoreDatabase)
                    {
                        planUserManager = new PlanUserManager(instance);
                        Exception ex = null;
                        planUserInDB = planUserManager.GetAllPlanUsers(out ex);
                        if (ex != null)
                        {
                            throw ex;
                        }
                    }
                    else if (File.Exists(planUsersPath))
                    {
                        planUserInDB = JsonConvert.DeserializeObject<List<PlanUser>>(File.ReadAllText(planUsersPath));
                    }
                    // With no baseline at all, such as a first run in file mode with no file yet,
                    // every user is imported.
                    if (planUserInDB == null)
                    {
                        mustUpdate = true;
                    }
                    else
                    {
                        mustUpdate = HasPlanUserListChanged(planUsers, planUserInDB);
                    }

                    if (mustUpdate)
                    {
                        exceptionStep = "Updating Azure-AD";
                        LogHelper.WriteVerbose(instance, "Azure-AD: Directory has been modified. Begin api call to Secure Exchanges for modifications.", false);
                        // Builds one ImportContact per plan user. A user whose fields cannot be
                        // built is logged and left out, and the others are still sent.
                        List<ImportContact> importUsers = new List<ImportContact>();
                        foreach (PlanUser planUser in planUsers)
                        {
                            try
                            {
                                User user = planUser.User;
                                string firstName = null;
                                string lastName = null;
                                // With no display name, the single part N/A becomes the first name
                                // when GivenName is missing, and the last name stays null unless
                                // Surname is set.
                                string[] displayNameParts = new string[] { "N/A" };
                                if (user.DisplayName != null)
                                {
                                    displayNameParts = user.DisplayName.Split(new char[] { ' ' });
                                }
                                if (user.GivenName != null)
                                {
                                    firstName = user.GivenName;
                                }
                                else
                                {
                                    // Fallback split on spaces: a display name "Ana Lima Costa"
                                    // with no GivenName or Surname gives first name Ana and last
                                    // name Lima; any further words are dropped.
                                    firstName = displayNameParts[0];
                                }
                                if (user.Surname != null)
                                {
                                    lastName = user.Surname;
                                }
                                else if (displayNameParts.Length > 1)
                                {
                                    lastName = displayNameParts[1];
                                }
                                // A missing country defaults to Canada, which is then looked up
                                // for the SMS country below.
                                string country = user.Country;
                                if (country == null)
                                {
                                    country = "Canada";
                                }
                                string userTimeZone = null;
                                try
                                {
                                    // One extra Graph call per user, made synchronously. A null
                                    // time zone or any failure, such as a user without a mailbox,
                                    // falls back to the server's standard time zone name.
                                    var mailboxUser = graphClient.Users[user.Id].Request().Select("MailboxSettings").GetAsync().Result;
                                    if (mailboxUser != null)
                                    {
                                        if (mailboxUser.MailboxSettings.TimeZone != null)
                                        {
                                            userTimeZone = mailboxUser.MailboxSettings.TimeZone;
                                        }
                                        else
                                        {
                                            userTimeZone = TimeZoneInfo.Local.StandardName;
                                        }
                                    }
                                }
                                catch (Exception _)
                                {
                                    userTimeZone = TimeZoneInfo.Local.StandardName;
                                }

                                // CA survives only if the lookup throws. GetSmsCountry returns
                                // null for a name it does not know, so an unknown country leaves
                                // DefaultSMSCountry null.
                                string smsCountry = "CA";
                                try
                                {
                                    smsCountry = GetSmsCountry(country);
                                }
                                catch (Exception _)
                                {
                                    LogHelper.WriteVerbose(instance, "A user get an error with country " + smsCountry, false);
                                }

                                // Email prefers Mail and falls back to UserPrincipalName; the
                                // Graph user id is sent as CustomerID.
                                var importContact = new ImportContact
                                {
                                    FirstName = firstName,
                                    LastName = lastName,
                                    Email = user.Mail ?? user.UserPrincipalName,
                                    PhoneNumber = user.MobilePhone,
                                    PostalCode = user.PostalCode,
                                    CustomerID = user.Id,
                                    PlanID = planUser.PlanId,
                                    UserTimeZone = userTimeZone,
                                    DefaultSMSCountry = smsCountry
                                };
                                importUsers.Add(importContact);
                            }
                            catch (Exception ex)
                            {
                                LogHelper.WriteVerbose(instance, "An error occur with a user " + planUser.User.DisplayName + " " + ex.ToString(), false);
                            }
                        }
                        // All contacts go in a single API call, authenticated with the instance's
                        // serial, API user and API key.
                        SyncUsersAnswer answer = ContactHelper.ImportUsers(new ImportUsersArgs(EndPointURI, instance.Serial, instance.APIUser, instance.APIKey)
                        {
                            UserList = importUsers
                        });
                        // The baseline is updated only after a 200 answer, so after a failed
                        // import the next run still sees the change and tries again.
                        if (answer.Status == 200)
                        {
                            if (!instance.IgnoreDatabase)
                            {
                                if (planUserManager == null)
                                {
                                    planUserManager = new PlanUserManager(instance);
                                }
                                foreach (var user in planUsers)
                                {
                                    try
                                    {
                                        // Stored and current users are matched by Mail, ignoring
                                        // case. Users not stored yet are added; stored users whose
                                        // plan ID differs, ignoring case, get the new plan.
                                        var oldUser = planUserInDB.Find(item => string.Compare(item.User?.Mail, user.User?.Mail, true) == 0);
                                        Exception ex = null;
                                        if (oldUser == null)
                                        {
                                            ex = planUserManager.AddPlanUser(user);
                                        }
                                        else if (string.Compare(oldUser.PlanId, user.PlanId, true) != 0)
                                        {
                                            ex = planUserManager.UpdatePlanUserPlanId(user.PlanId, user.User.Mail);
                                        }
                                        if (ex != null)
                                        {
                                            throw ex;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        LogHelper.WriteVerbose(instance, "User " + user.User.DisplayName + " was not inserted or updated in the local DB successfully. " + ex.Message, true, true, MessengingLogRequestType.internalError, (int)InternalErrorDetail.exception, true, EventLogEntryType.Error);
                                        ManageDBException(instance, ex, "User " + user.User.DisplayName + " was not inserted in the local DB successfully. ");
                                        // A database communication error stops the loop, because
                                        // the remaining writes would fail the same way; other
                                        // per-user errors only skip that user.
                                        if (ErrorHelper.IsDBCommunicationException(ex))
                                            break;
                                    }
                                }
                                // Stored users no longer in any plan group are removed, so the
                                // next run compares against the directory as it is now.
                                Exception removeEx = planUserManager.RemoveOtherPlanUsers(planUsers);
                                if (removeEx != null)
                                {
                                    ManageDBException(instance, removeEx, "Users no longer in the plan groups were not removed from the local DB. ");
                                }
                            }
                            else
                            {
                                // In file mode the whole current list replaces the file, and
                                // becomes the baseline for the next HasPlanUserListChanged.
                                string serialisedUsers = JsonConvert.SerializeObject(planUsers);
                                File.WriteAllText(planUsersPath, serialisedUsers);
                            }
                            LogHelper.WriteVerbose(instance, "Azure-AD: All users have been imported/modified successfuly.", false);
                        }
                        else
                        {
                            // The stored baseline is left untouched here, so the same differences
                            // are detected again on the next run.
                            LogHelper.WriteVerbose(instance, $"Azure-AD: Failed to modify users, exited with code {answer.Status}. Error: {answer.Data}", false);
                        }
                    }
                    else
                    {
                        LogHelper.WriteVerbose(instance, "Azure-AD: Import cancelled. No Modification to users", false);
                    }
                }
                else
                {
                    LogHelper.WriteVerbose(instance, "No azure AD configured", false);
                }
            }
            catch (Exception ex)
            {
                // The step text shows how far the sync got before failing, for example whether the
                // credential, the group lookup or the update stage was reached.
                Log("SyncActiveDirectory : " + exceptionStep + " " + ex.ToString());
                ManageDBException(instance, ex, "Azure-AD: Error while synchronizing users with Azure Active Directory. Exception step : " + exceptionStep);
            }
        }

        /// <summary>
        /// Returns true when the counts differ, or when any stored entry has no current entry with
        /// the same Mail or has a different PlanId. Mail is compared case-sensitively here, and two
        /// null Mails count as equal. For example, stored a@x:COMPLET against current a@x:DEBASE
        /// has equal counts, finds the entry and returns true because the plans differ.
        /// </summary>
        private static bool HasPlanUserListChanged(List<PlanUser> planUsers, List<PlanUser> listInFile)
        {
            bool mustUpdate = false;
            if (planUsers.Count == listInFile.Count)
            {
                foreach (var planUser in listInFile)
                {
                    // Find takes the first entry with that Mail, so among duplicate Mails only the
                    // first current entry is compared.
                    var entry = planUsers.Find(item => string.Compare(item.User?.Mail, planUser.User?.Mail) == 0);
                    if (entry == null || entry.PlanId != planUser.PlanId)
                    {
                        mustUpdate = true;
                        break;
                    }
                }
            }
            else
            {
                mustUpdate = true;
            }
            return mustUpdate;
        }

        /// <summary>
        /// Accepts the ten plan group names, in any letter case. Besides the four aliases mapped in
        /// SyncActiveDirectory, the names are the plan IDs themselves, such as complet2100-p, which
        /// are then checked against LicenceHelper.
        /// </summary>
        private static bool ValidateAzureGroup(String displayName)
        {
            bool valid = false;
            switch (displayName.ToLower())
            {
                case "advanced":
                case "debase-p":
                case "eco":
                case "pro":
                case "no_licence":
                case "debase":
                case "complet":
                case "complet2100":
                case "complet-p":
                case "complet2100-p":
                    valid = true;
                    break;
                default:
                    valid = false;
                    break;
            }
            return valid;
        }

        /// <summary>
        /// Normalizes the annotation, for example "#microsoft.graph.user" to
        /// "microsoft.graph.user", so it can be compared with plain type names.
        /// </summary>
        static string GetODataType(DirectoryObject directoryObject)
        {
            string type = directoryObject.ODataType;
            if (type.StartsWith("#"))
            {
                type = type.Substring(1);
            }
            return type;
        }

        /// <summary>
        /// Returns the phone code of the country whose name matches exactly, case included, or null
        /// when no country matches.
        /// </summary>
        private static string GetSmsCountry(string countryName)
        {
            var country = CountriesHelper.Countries.Find(c => string.Compare(c.name, countryName) == 0);
            string smsCountryCode = null;
            if (country != null) { smsCountryCode = country.phone_code; }
            return smsCountryCode;
        }

        /// <summary>
        /// Raising ForceStop first makes any running ScanFolder abort at its next folder, and only
        /// then is the index flushed for this instance.
        /// </summary>
        private static void Stop(SESARConfig instance)
        {
            instance.ForceStop = true;
            FlushIndexOnStop(instance);
        }
    }
}
