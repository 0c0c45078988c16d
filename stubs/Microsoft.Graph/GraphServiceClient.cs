// Stand-in for Microsoft.Graph 4.x's GraphServiceClient and its request builders. The directory is not reached:
// groups, users and memberships are read from the JSON file named by the appSetting "GraphDirectoryFile" (see
// DirectoryData.cs). Only the requests SESAR makes are served.
using Azure.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    public class GraphServiceClient
    {
        private DirectoryData _data;

        /// <summary>
        /// The credential and scopes are accepted and not used.
        /// </summary>
        public GraphServiceClient(TokenCredential tokenCredential, IEnumerable<string> scopes = null)
        {
            Groups = new GraphServiceGroupsCollectionRequestBuilder(this);
            Users = new GraphServiceUsersCollectionRequestBuilder(this);
        }

        public GraphServiceGroupsCollectionRequestBuilder Groups { get; }

        public GraphServiceUsersCollectionRequestBuilder Users { get; }

        /// <summary>
        /// The file is read at the first request, as the directory would be reached then.
        /// </summary>
        internal DirectoryData Data
        {
            get
            {
                if (_data == null)
                {
                    _data = DirectoryData.Load();
                }
                return _data;
            }
        }
    }

    public class GraphServiceGroupsCollectionRequestBuilder
    {
        private readonly GraphServiceClient _client;

        internal GraphServiceGroupsCollectionRequestBuilder(GraphServiceClient client)
        {
            _client = client;
        }

        public GroupRequestBuilder this[string id]
        {
            get { return new GroupRequestBuilder(_client, id); }
        }

        public GraphServiceGroupsCollectionRequest Request()
        {
            return new GraphServiceGroupsCollectionRequest(_client);
        }
    }

    public class GraphServiceGroupsCollectionRequest
    {
        private static readonly Regex StartsWithFilter = new Regex(@"^\s*startswith\(\s*displayName\s*,\s*'((?:[^']|'')*)'\s*\)\s*$", RegexOptions.IgnoreCase);

        private readonly GraphServiceClient _client;
        private string _prefix;

        internal GraphServiceGroupsCollectionRequest(GraphServiceClient client)
        {
            _client = client;
        }

        /// <summary>
        /// Only "startswith(displayName, '...')" is understood, with a quote in the name written twice.
        /// </summary>
        public GraphServiceGroupsCollectionRequest Filter(string value)
        {
            var match = StartsWithFilter.Match(value);
            if (!match.Success)
            {
                throw new NotSupportedException("Filter not supported by the Graph stand-in: " + value);
            }
            _prefix = match.Groups[1].Value.Replace("''", "'");
            return this;
        }

        public Task<CollectionPage<Group>> GetAsync()
        {
            var data = _client.Data;
            // Like the directory's startswith, the prefix is compared without regard to case.
            var groups = data.Groups
                .Where(g => _prefix == null || (g.DisplayName ?? string.Empty).StartsWith(_prefix, StringComparison.OrdinalIgnoreCase))
                .Select(g => g.ToGroup())
                .ToList();
            return new CollectionRequest<Group>(groups, 0, data.PageSize).GetAsync();
        }
    }

    public class GroupRequestBuilder
    {
        internal GroupRequestBuilder(GraphServiceClient client, string id)
        {
            Members = new GroupMembersCollectionRequestBuilder(client, id);
        }

        public GroupMembersCollectionRequestBuilder Members { get; }
    }

    public class GroupMembersCollectionRequestBuilder
    {
        private readonly GraphServiceClient _client;
        private readonly string _groupId;

        internal GroupMembersCollectionRequestBuilder(GraphServiceClient client, string groupId)
        {
            _client = client;
            _groupId = groupId;
        }

        public CollectionRequest<DirectoryObject> Request()
        {
            var data = _client.Data;
            return new CollectionRequest<DirectoryObject>(data.GetMembers(_groupId), 0, data.PageSize)
            {
                NextPagesFail = data.Groups.First(g => g.Id == _groupId).NextPagesFail
            };
        }
    }

    /// <summary>
    /// A request for one page of a collection: the first page, or the page that NextPageRequest points to.
    /// </summary>
    public class CollectionRequest<T>
    {
        private readonly IList<T> _items;
        private readonly int _start;
        private readonly int _pageSize;

        internal CollectionRequest(IList<T> items, int start, int pageSize)
        {
            _items = items;
            _start = start;
            _pageSize = pageSize;
        }

        internal bool NextPagesFail { get; set; }

        public Task<CollectionPage<T>> GetAsync()
        {
            if (NextPagesFail && _start > 0)
            {
                return Task.FromException<CollectionPage<T>>(new System.Net.WebException("The directory cannot be reached"));
            }
            var page = _items.Skip(_start).Take(_pageSize).ToList();
            CollectionRequest<T> next = null;
            if (_start + _pageSize < _items.Count)
            {
                next = new CollectionRequest<T>(_items, _start + _pageSize, _pageSize) { NextPagesFail = NextPagesFail };
            }
            return Task.FromResult(new CollectionPage<T>(page, next));
        }
    }

    /// <summary>
    /// One page of a collection. Enumerating it or counting it covers this page only, as with Graph.
    /// </summary>
    public class CollectionPage<T> : IEnumerable<T>
    {
        internal CollectionPage(IList<T> currentPage, CollectionRequest<T> nextPageRequest)
        {
            CurrentPage = currentPage;
            NextPageRequest = nextPageRequest;
        }

        public IList<T> CurrentPage { get; }

        /// <summary>
        /// Null on the last page.
        /// </summary>
        public CollectionRequest<T> NextPageRequest { get; }

        public int Count
        {
            get { return CurrentPage.Count; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return CurrentPage.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class GraphServiceUsersCollectionRequestBuilder
    {
        private readonly GraphServiceClient _client;

        internal GraphServiceUsersCollectionRequestBuilder(GraphServiceClient client)
        {
            _client = client;
        }

        public UserRequestBuilder this[string id]
        {
            get { return new UserRequestBuilder(_client, id); }
        }
    }

    public class UserRequestBuilder
    {
        private readonly GraphServiceClient _client;
        private readonly string _id;

        internal UserRequestBuilder(GraphServiceClient client, string id)
        {
            _client = client;
            _id = id;
        }

        public UserRequest Request()
        {
            return new UserRequest(_client, _id);
        }
    }

    public class UserRequest
    {
        private readonly GraphServiceClient _client;
        private readonly string _id;

        internal UserRequest(GraphServiceClient client, string id)
        {
            _client = client;
            _id = id;
        }

        /// <summary>
        /// The selection is accepted; the whole user is returned.
        /// </summary>
        public UserRequest Select(string value)
        {
            return this;
        }

        public Task<User> GetAsync()
        {
            return Task.FromResult(_client.Data.GetUser(_id));
        }
    }
}
