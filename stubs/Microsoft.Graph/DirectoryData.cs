// Stand-in for the Azure AD directory that Microsoft Graph reads: a JSON file named by the appSetting
// "GraphDirectoryFile" (a relative path is taken from the folder of the running program). Shape:
// { "pageSize": 2, "groups": [ { "id", "displayName", "members": [ ids of users and groups ], "nextPagesFail" } ],
//   "users": [ { "id", "displayName", "givenName", "surname", "mail", "userPrincipalName", "mobilePhone",
//                "postalCode", "country", "mailboxSettings": { "timeZone" } } ] }
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace Microsoft.Graph
{
    internal class DirectoryData
    {
        public const string AppSettingName = "GraphDirectoryFile";

        /// <summary>
        /// Members per page; by default the service's (100).
        /// </summary>
        public int PageSize { get; set; } = 100;
        public List<GroupEntry> Groups { get; set; } = new List<GroupEntry>();
        public List<User> Users { get; set; } = new List<User>();

        public static DirectoryData Load()
        {
            var path = ConfigurationManager.AppSettings[AppSettingName];
            if (string.IsNullOrEmpty(path))
            {
                throw new InvalidOperationException("The directory cannot be reached: no appSetting " + AppSettingName);
            }
            path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
            var data = JsonConvert.DeserializeObject<DirectoryData>(System.IO.File.ReadAllText(path));
            if (data.PageSize < 1)
            {
                throw new InvalidOperationException("pageSize must be at least 1 in " + path);
            }
            return data;
        }

        public User GetUser(string id)
        {
            var user = Users.FirstOrDefault(u => u.Id == id);
            if (user == null)
            {
                throw new InvalidOperationException("Request_ResourceNotFound: user " + id);
            }
            return user;
        }

        public List<DirectoryObject> GetMembers(string groupId)
        {
            var group = Groups.FirstOrDefault(g => g.Id == groupId);
            if (group == null)
            {
                throw new InvalidOperationException("Request_ResourceNotFound: group " + groupId);
            }
            var members = new List<DirectoryObject>();
            foreach (var id in group.Members)
            {
                DirectoryObject member = Users.FirstOrDefault(u => u.Id == id);
                if (member == null)
                {
                    member = Groups.FirstOrDefault(g => g.Id == id)?.ToGroup();
                }
                if (member == null)
                {
                    throw new InvalidOperationException("Member " + id + " of group " + groupId + " is neither a user nor a group");
                }
                members.Add(member);
            }
            return members;
        }
    }

    internal class GroupEntry
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public List<string> Members { get; set; } = new List<string>();

        /// <summary>
        /// The pages of members after the first cannot be fetched, as when the directory stops answering.
        /// </summary>
        public bool NextPagesFail { get; set; }

        public Group ToGroup()
        {
            return new Group { Id = Id, DisplayName = DisplayName };
        }
    }
}
