// Stands in for a MongoDB server (mongod): the commands of the stand-in, run on in-memory databases under one lock.
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace MongoStandIn
{
    public class CommandException : Exception
    {
        public CommandException(int code, string codeName, string message)
            : base(message)
        {
            Code = code;
            CodeName = codeName;
        }

        public int Code { get; }

        public string CodeName { get; }
    }

    public class Server
    {
        private const int MaxWireVersion = 17;
        private const int DefaultBatchSize = 101;
        private const int MaxBatchBytes = 8 * 1024 * 1024;

        private class Collection
        {
            public List<BsonDocument> Docs = new List<BsonDocument>();
            public List<BsonDocument> Indexes = new List<BsonDocument> { new BsonDocument { { "v", 2 }, { "key", new BsonDocument("_id", 1) }, { "name", "_id_" } } };
        }

        private class Cursor
        {
            public string Ns;
            public Queue<BsonDocument> Docs;
        }

        private readonly object _lock = new object();
        private readonly Dictionary<string, Dictionary<string, Collection>> _databases = new Dictionary<string, Dictionary<string, Collection>>();
        /// <summary>
        /// Open cursors stay here until they are drained or killed. This stub never times them out,
        /// whereas mongod closes idle cursors after a timeout.
        /// </summary>
        private readonly Dictionary<long, Cursor> _cursors = new Dictionary<long, Cursor>();
        private long _lastCursorId;

        public byte[] Execute(string db, BsonDocument command, int connectionId)
        {
            // A single lock serializes every command, so no two operations ever overlap. Mongod
            // runs commands from different connections concurrently.
            lock (_lock)
            {
                BsonDocument reply;
                try
                {
                    reply = Run(db, command, connectionId);
                }
                catch (CommandException ex)
                {
                    reply = Error(ex.Code, ex.CodeName, ex.Message);
                }
                catch (Exception ex)
                {
                    reply = Error(8, "UnknownError", ex.Message);
                }
                return reply.ToBson();
            }
        }

        private BsonDocument Run(string db, BsonDocument cmd, int connectionId)
        {
            string name = cmd.GetElement(0).Name;
            switch (name)
            {
                case "hello":
                case "isMaster":
                case "ismaster":
                    return Hello(cmd, connectionId);
                case "ping":
                case "endSessions":
                    return Ok();
                case "buildInfo":
                case "buildinfo":
                    // This always reports version 6.0.0 with an empty gitVersion, whereas a real
                    // server reports its own build.
                    return new BsonDocument { { "version", "6.0.0" }, { "gitVersion", "" }, { "versionArray", new BsonArray { 6, 0, 0, 0 } }, { "bits", 64 }, { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "ok", 1.0 } };
                case "getLastError":
                    // This is a fixed reply in which n is always 0 and err is null. It does not
                    // reflect the previous write as the real command does.
                    return new BsonDocument { { "n", 0 }, { "err", BsonNull.Value }, { "ok", 1.0 } };
                case "listDatabases":
                    return ListDatabases(cmd);
                case "listCollections":
                    return ListCollections(db, cmd);
                case "create":
                    return Create(db, cmd);
                case "insert":
                    return Insert(db, cmd);
                case "find":
                    return Find(db, cmd);
                case "getMore":
                    return GetMore(cmd);
                case "killCursors":
                    return KillCursors(cmd);
                case "update":
                    return Update(db, cmd);
                case "delete":
                    return Delete(db, cmd);
                case "findAndModify":
                case "findandmodify":
                    return FindAndModify(db, cmd);
                case "count":
                    return Count(db, cmd);
                case "aggregate":
                    return Aggregate(db, cmd);
                case "createIndexes":
                    return CreateIndexes(db, cmd);
                case "listIndexes":
                    return ListIndexes(db, cmd);
                case "drop":
                    return Drop(db, cmd);
                case "dropDatabase":
                    _databases.Remove(db);
                    return new BsonDocument { { "dropped", db }, { "ok", 1.0 } };
                default:
                    throw new CommandException(59, "CommandNotFound", "no such command: '" + name + "'");
            }
        }

        private static BsonDocument Ok()
        {
            return new BsonDocument("ok", 1.0);
        }

        private static BsonDocument Error(int code, string codeName, string message)
        {
            return new BsonDocument { { "ok", 0.0 }, { "errmsg", message }, { "code", code }, { "codeName", codeName } };
        }

        private static BsonDocument Hello(BsonDocument cmd, int connectionId)
        {
            var reply = new BsonDocument();
            if (cmd.GetValue("helloOk", false).ToBoolean())
            {
                reply["helloOk"] = true;
            }
            // The server always presents itself as a writable standalone. No replica-set fields
            // such as setName or hosts are ever sent.
            reply["ismaster"] = true;
            reply["isWritablePrimary"] = true;
            reply["maxBsonObjectSize"] = 16 * 1024 * 1024;
            reply["maxMessageSizeBytes"] = 48000000;
            reply["maxWriteBatchSize"] = 100000;
            reply["localTime"] = new BsonDateTime(DateTime.UtcNow);
            reply["logicalSessionTimeoutMinutes"] = 30;
            reply["connectionId"] = connectionId;
            reply["minWireVersion"] = 0;
            reply["maxWireVersion"] = MaxWireVersion;
            reply["readOnly"] = false;
            reply["ok"] = 1.0;
            return reply;
        }

        private Collection GetCollection(string db, string name, bool create)
        {
            Dictionary<string, Collection> collections;
            if (!_databases.TryGetValue(db, out collections))
            {
                if (!create)
                {
                    return null;
                }
                collections = new Dictionary<string, Collection>();
                _databases[db] = collections;
            }
            Collection collection;
            if (!collections.TryGetValue(name, out collection) && create)
            {
                collection = new Collection();
                collections[name] = collection;
            }
            return collection;
        }

        private static BsonDocument Filter(BsonDocument cmd, string name)
        {
            BsonValue filter;
            return cmd.TryGetValue(name, out filter) && filter.IsBsonDocument ? filter.AsBsonDocument : new BsonDocument();
        }

        private static List<BsonDocument> Matching(Collection collection, BsonDocument filter)
        {
            return collection == null ? new List<BsonDocument>() : collection.Docs.Where(d => Query.Matches(d, filter)).ToList();
        }

        private BsonDocument ListDatabases(BsonDocument cmd)
        {
            var databases = new BsonArray();
            foreach (string name in _databases.Keys.OrderBy(n => n, StringComparer.Ordinal))
            {
                // Sizes are fixed at zero in sizeOnDisk and totalSize, where mongod reports real
                // storage sizes.
                var entry = new BsonDocument { { "name", name }, { "sizeOnDisk", 0.0 }, { "empty", _databases[name].Count == 0 } };
                if (Query.Matches(entry, Filter(cmd, "filter")))
                {
                    databases.Add(cmd.GetValue("nameOnly", false).ToBoolean() ? new BsonDocument("name", name) : entry);
                }
            }
            return new BsonDocument { { "databases", databases }, { "totalSize", 0.0 }, { "ok", 1.0 } };
        }

        private BsonDocument ListCollections(string db, BsonDocument cmd)
        {
            var entries = new List<BsonDocument>();
            Dictionary<string, Collection> collections;
            if (_databases.TryGetValue(db, out collections))
            {
                foreach (string name in collections.Keys.OrderBy(n => n, StringComparer.Ordinal))
                {
                    var entry = new BsonDocument { { "name", name }, { "type", "collection" }, { "options", new BsonDocument() }, { "info", new BsonDocument("readOnly", false) }, { "idIndex", collections[name].Indexes[0].DeepClone() } };
                    if (Query.Matches(entry, Filter(cmd, "filter")))
                    {
                        entries.Add(cmd.GetValue("nameOnly", false).ToBoolean() ? new BsonDocument { { "name", name }, { "type", "collection" } } : entry);
                    }
                }
            }
            return CursorReply(db + ".$cmd.listCollections", entries, BatchSize(Filter(cmd, "cursor")), false);
        }

        private BsonDocument Create(string db, BsonDocument cmd)
        {
            // Options in the command, such as capped, validator or timeseries, are ignored here,
            // and only the name is used.
            string name = cmd["create"].AsString;
            if (GetCollection(db, name, false) != null)
            {
                throw new CommandException(48, "NamespaceExists", "Collection " + db + "." + name + " already exists.");
            }
            GetCollection(db, name, true);
            return Ok();
        }

        private BsonDocument Insert(string db, BsonDocument cmd)
        {
            Collection collection = GetCollection(db, cmd["insert"].AsString, true);
            bool ordered = cmd.GetValue("ordered", true).ToBoolean();
            var writeErrors = new BsonArray();
            int n = 0;
            BsonArray documents = cmd["documents"].AsBsonArray;
            for (int i = 0; i < documents.Count; i++)
            {
                BsonDocument doc = documents[i].AsBsonDocument;
                if (!doc.Contains("_id"))
                {
                    doc.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                }
                if (IsDuplicate(collection, doc, null))
                {
                    writeErrors.Add(DuplicateKey(i, db, cmd["insert"].AsString, doc["_id"]));
                    if (ordered)
                    {
                        break;
                    }
                    continue;
                }
                collection.Docs.Add(doc);
                n++;
            }
            var reply = new BsonDocument("n", n);
            if (writeErrors.Count > 0)
            {
                reply["writeErrors"] = writeErrors;
            }
            reply["ok"] = 1.0;
            return reply;
        }

        private static bool IsDuplicate(Collection collection, BsonDocument doc, BsonDocument replaced)
        {
            BsonValue id = doc["_id"];
            // Only _id uniqueness is enforced. Unique indexes recorded by CreateIndexes are never
            // checked, unlike on mongod.
            return collection.Docs.Any(d => !ReferenceEquals(d, replaced) && Query.Compare(d["_id"], id) == 0);
        }

        private static BsonDocument DuplicateKey(int index, string db, string collection, BsonValue id)
        {
            return new BsonDocument { { "index", index }, { "code", 11000 }, { "errmsg", "E11000 duplicate key error collection: " + db + "." + collection + " index: _id_ dup key: { _id: " + id.ToJson() + " }" } };
        }

        private BsonDocument Find(string db, BsonDocument cmd)
        {
            string name = cmd["find"].AsString;
            List<BsonDocument> docs = Matching(GetCollection(db, name, false), Filter(cmd, "filter"));
            docs = Query.Sort(docs, Filter(cmd, "sort"));
            long limit = cmd.GetValue("limit", 0).ToInt64();
            bool singleBatch = cmd.GetValue("singleBatch", false).ToBoolean() || limit < 0;
            IEnumerable<BsonDocument> result = docs.Skip(cmd.GetValue("skip", 0).ToInt32());
            if (limit != 0)
            {
                result = result.Take((int)Math.Abs(limit));
            }
            BsonDocument projection = Filter(cmd, "projection");
            List<BsonDocument> list = result.Select(d => Query.Project(d, projection)).ToList();
            return CursorReply(db + "." + name, list, BatchSize(cmd), singleBatch);
        }

        private static int BatchSize(BsonDocument cmd)
        {
            BsonValue batchSize;
            return cmd.TryGetValue("batchSize", out batchSize) ? batchSize.ToInt32() : DefaultBatchSize;
        }

        private BsonDocument CursorReply(string ns, List<BsonDocument> docs, int batchSize, bool singleBatch)
        {
            var queue = new Queue<BsonDocument>(docs);
            BsonArray batch = TakeBatch(queue, batchSize);
            long id = 0;
            if (queue.Count > 0 && !singleBatch)
            {
                id = ++_lastCursorId;
                _cursors[id] = new Cursor { Ns = ns, Docs = queue };
            }
            var cursor = new BsonDocument { { "firstBatch", batch }, { "id", id }, { "ns", ns } };
            return new BsonDocument { { "cursor", cursor }, { "ok", 1.0 } };
        }

        private static BsonArray TakeBatch(Queue<BsonDocument> docs, int batchSize)
        {
            var batch = new BsonArray();
            int bytes = 0;
            while (docs.Count > 0 && batch.Count < batchSize)
            {
                int size = docs.Peek().ToBson().Length;
                if (batch.Count > 0 && bytes + size > MaxBatchBytes)
                {
                    break;
                }
                bytes += size;
                batch.Add(docs.Dequeue());
            }
            return batch;
        }

        private BsonDocument GetMore(BsonDocument cmd)
        {
            // The collection name sent with getMore is never compared with the cursor's namespace,
            // a check that mongod makes.
            long id = cmd["getMore"].ToInt64();
            Cursor cursor;
            if (!_cursors.TryGetValue(id, out cursor))
            {
                throw new CommandException(43, "CursorNotFound", "cursor id " + id + " not found");
            }
            int batchSize = cmd.GetValue("batchSize", 0).ToInt32();
            BsonArray batch = TakeBatch(cursor.Docs, batchSize > 0 ? batchSize : int.MaxValue);
            if (cursor.Docs.Count == 0)
            {
                _cursors.Remove(id);
                id = 0;
            }
            var reply = new BsonDocument { { "nextBatch", batch }, { "id", id }, { "ns", cursor.Ns } };
            return new BsonDocument { { "cursor", reply }, { "ok", 1.0 } };
        }

        private BsonDocument KillCursors(BsonDocument cmd)
        {
            var killed = new BsonArray();
            var notFound = new BsonArray();
            foreach (BsonValue id in cmd["cursors"].AsBsonArray)
            {
                if (_cursors.Remove(id.ToInt64()))
                {
                    killed.Add(id);
                }
                else
                {
                    notFound.Add(id);
                }
            }
            return new BsonDocument { { "cursorsKilled", killed }, { "cursorsNotFound", notFound }, { "cursorsAlive", new BsonArray() }, { "cursorsUnknown", new BsonArray() }, { "ok", 1.0 } };
        }

        private BsonDocument Update(string db, BsonDocument cmd)
        {
            string name = cmd["update"].AsString;
            Collection collection = GetCollection(db, name, true);
            bool ordered = cmd.GetValue("ordered", true).ToBoolean();
            var writeErrors = new BsonArray();
            var upserted = new BsonArray();
            int n = 0;
            int modified = 0;
            BsonArray updates = cmd["updates"].AsBsonArray;
            for (int i = 0; i < updates.Count; i++)
            {
                BsonDocument statement = updates[i].AsBsonDocument;
                try
                {
                    BsonValue update = statement["u"];
                    if (!update.IsBsonDocument)
                    {
                        // Pipeline-style updates, with an array in u, are rejected here even
                        // though mongod accepts them.
                        throw new CommandException(9, "FailedToParse", "update pipelines are not supported");
                    }
                    List<BsonDocument> matches = Matching(collection, Filter(statement, "q"));
                    // A replacement document with multi set to true is applied to every match
                    // here, whereas mongod rejects that combination. The arrayFilters, collation
                    // and hint options are ignored.
                    if (!statement.GetValue("multi", false).ToBoolean())
                    {
                        matches = matches.Take(1).ToList();
                    }
                    foreach (BsonDocument doc in matches)
                    {
                        if (Replace(collection, doc, Query.Apply(doc, update.AsBsonDocument, false)))
                        {
                            modified++;
                        }
                        n++;
                    }
                    if (matches.Count == 0 && statement.GetValue("upsert", false).ToBoolean())
                    {
                        BsonDocument doc = Upsert(collection, Filter(statement, "q"), update.AsBsonDocument);
                        upserted.Add(new BsonDocument { { "index", i }, { "_id", doc["_id"] } });
                        n++;
                    }
                }
                catch (CommandException ex)
                {
                    writeErrors.Add(new BsonDocument { { "index", i }, { "code", ex.Code }, { "errmsg", ex.Message } });
                    if (ordered)
                    {
                        break;
                    }
                }
            }
            var reply = new BsonDocument { { "n", n }, { "nModified", modified } };
            if (upserted.Count > 0)
            {
                reply["upserted"] = upserted;
            }
            if (writeErrors.Count > 0)
            {
                reply["writeErrors"] = writeErrors;
            }
            reply["ok"] = 1.0;
            return reply;
        }

        // Puts the updated document in the place of the old one; tells whether anything changed.
        private static bool Replace(Collection collection, BsonDocument old, BsonDocument updated)
        {
            if (Query.Compare(old["_id"], updated.GetValue("_id", BsonNull.Value)) != 0)
            {
                throw new CommandException(66, "ImmutableField", "Performing an update on the path '_id' would modify the immutable field '_id'");
            }
            if (Query.Compare(old, updated) == 0)
            {
                return false;
            }
            collection.Docs[collection.Docs.FindIndex(d => ReferenceEquals(d, old))] = updated;
            return true;
        }

        private BsonDocument Upsert(Collection collection, BsonDocument filter, BsonDocument update)
        {
            BsonDocument doc = Query.Apply(Query.UpsertSeed(filter), update, true);
            if (!doc.Contains("_id"))
            {
                doc.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
            }
            else if (doc.IndexOfName("_id") != 0)
            {
                BsonValue id = doc["_id"];
                doc.Remove("_id");
                doc.InsertAt(0, new BsonElement("_id", id));
            }
            if (IsDuplicate(collection, doc, null))
            {
                throw new CommandException(11000, "DuplicateKey", "E11000 duplicate key error index: _id_ dup key: { _id: " + doc["_id"].ToJson() + " }");
            }
            collection.Docs.Add(doc);
            return doc;
        }

        private BsonDocument Delete(string db, BsonDocument cmd)
        {
            Collection collection = GetCollection(db, cmd["delete"].AsString, false);
            int n = 0;
            foreach (BsonValue statement in cmd["deletes"].AsBsonArray)
            {
                if (collection == null)
                {
                    continue;
                }
                BsonDocument filter = Filter(statement.AsBsonDocument, "q");
                if (statement["limit"].ToInt32() == 1)
                {
                    int index = collection.Docs.FindIndex(d => Query.Matches(d, filter));
                    if (index >= 0)
                    {
                        collection.Docs.RemoveAt(index);
                        n++;
                    }
                }
                else
                {
                    n += collection.Docs.RemoveAll(d => Query.Matches(d, filter));
                }
            }
            return new BsonDocument { { "n", n }, { "ok", 1.0 } };
        }

        private BsonDocument FindAndModify(string db, BsonDocument cmd)
        {
            Collection collection = GetCollection(db, cmd.GetElement(0).Value.AsString, true);
            BsonDocument doc = Query.Sort(Matching(collection, Filter(cmd, "query")), Filter(cmd, "sort")).FirstOrDefault();
            var lastError = new BsonDocument("n", 0);
            BsonDocument value = null;
            // When remove is set, any new flag is ignored here, whereas mongod rejects remove
            // combined with new set to true.
            if (cmd.GetValue("remove", false).ToBoolean())
            {
                if (doc != null)
                {
                    collection.Docs.RemoveAt(collection.Docs.FindIndex(d => ReferenceEquals(d, doc)));
                    lastError["n"] = 1;
                    value = doc;
                }
            }
            else
            {
                BsonValue update;
                if (!cmd.TryGetValue("update", out update) || !update.IsBsonDocument)
                {
                    throw new CommandException(9, "FailedToParse", "findAndModify needs remove or an update document");
                }
                bool returnNew = cmd.GetValue("new", false).ToBoolean();
                if (doc != null)
                {
                    BsonDocument updated = Query.Apply(doc, update.AsBsonDocument, false);
                    Replace(collection, doc, updated);
                    lastError["n"] = 1;
                    lastError["updatedExisting"] = true;
                    value = returnNew ? updated : doc;
                }
                else if (cmd.GetValue("upsert", false).ToBoolean())
                {
                    BsonDocument inserted = Upsert(collection, Filter(cmd, "query"), update.AsBsonDocument);
                    lastError["n"] = 1;
                    lastError["updatedExisting"] = false;
                    lastError["upserted"] = inserted["_id"];
                    value = returnNew ? inserted : null;
                }
                else
                {
                    lastError["updatedExisting"] = false;
                }
            }
            BsonValue projected = value == null ? (BsonValue)BsonNull.Value : Query.Project(value, Filter(cmd, "fields"));
            return new BsonDocument { { "lastErrorObject", lastError }, { "value", projected }, { "ok", 1.0 } };
        }

        private BsonDocument Count(string db, BsonDocument cmd)
        {
            IEnumerable<BsonDocument> docs = Matching(GetCollection(db, cmd["count"].AsString, false), Filter(cmd, "query"));
            docs = docs.Skip(cmd.GetValue("skip", 0).ToInt32());
            long limit = Math.Abs(cmd.GetValue("limit", 0).ToInt64());
            if (limit > 0)
            {
                docs = docs.Take((int)limit);
            }
            return new BsonDocument { { "n", docs.Count() }, { "ok", 1.0 } };
        }

        private BsonDocument Aggregate(string db, BsonDocument cmd)
        {
            string name = cmd["aggregate"].AsString;
            Collection collection = GetCollection(db, name, false);
            List<BsonDocument> docs = collection == null ? new List<BsonDocument>() : collection.Docs.ToList();
            foreach (BsonValue stageValue in cmd["pipeline"].AsBsonArray)
            {
                BsonElement stage = stageValue.AsBsonDocument.GetElement(0);
                // Only $match, $sort, $skip, $limit, $project, $count and $group are run. Any
                // other stage, such as $lookup or $unwind, fails here.
                switch (stage.Name)
                {
                    case "$match":
                        docs = docs.Where(d => Query.Matches(d, stage.Value.AsBsonDocument)).ToList();
                        break;
                    case "$sort":
                        docs = Query.Sort(docs, stage.Value.AsBsonDocument);
                        break;
                    case "$skip":
                        docs = docs.Skip(stage.Value.ToInt32()).ToList();
                        break;
                    case "$limit":
                        docs = docs.Take(stage.Value.ToInt32()).ToList();
                        break;
                    case "$project":
                        docs = docs.Select(d => Query.Project(d, stage.Value.AsBsonDocument)).ToList();
                        break;
                    case "$count":
                        docs = docs.Count == 0 ? new List<BsonDocument>() : new List<BsonDocument> { new BsonDocument(stage.Value.AsString, docs.Count) };
                        break;
                    case "$group":
                        docs = Query.Group(docs, stage.Value.AsBsonDocument);
                        break;
                    default:
                        throw new CommandException(40324, "Location40324", "Unrecognized pipeline stage name: '" + stage.Name + "'");
                }
            }
            return CursorReply(db + "." + name, docs.Select(d => (BsonDocument)d.DeepClone()).ToList(), BatchSize(Filter(cmd, "cursor")), false);
        }

        private BsonDocument CreateIndexes(string db, BsonDocument cmd)
        {
            string name = cmd["createIndexes"].AsString;
            bool created = GetCollection(db, name, false) == null;
            Collection collection = GetCollection(db, name, true);
            int before = collection.Indexes.Count;
            foreach (BsonValue index in cmd["indexes"].AsBsonArray)
            {
                string indexName = index["name"].AsString;
                // An index is recorded only by name. A second spec with a known name but different
                // keys is silently dropped in favour of the first, where mongod reports a
                // conflict. No recorded index ever affects queries, uniqueness or expiry.
                if (!collection.Indexes.Any(i => i["name"].AsString == indexName))
                {
                    var spec = new BsonDocument("v", 2);
                    spec.Merge(index.AsBsonDocument);
                    collection.Indexes.Add(spec);
                }
            }
            return new BsonDocument { { "createdCollectionAutomatically", created }, { "numIndexesBefore", before }, { "numIndexesAfter", collection.Indexes.Count }, { "ok", 1.0 } };
        }

        private BsonDocument ListIndexes(string db, BsonDocument cmd)
        {
            string name = cmd["listIndexes"].AsString;
            Collection collection = GetCollection(db, name, false);
            if (collection == null)
            {
                throw new CommandException(26, "NamespaceNotFound", "ns does not exist: " + db + "." + name);
            }
            List<BsonDocument> indexes = collection.Indexes.Select(i => (BsonDocument)i.DeepClone()).ToList();
            return CursorReply(db + "." + name, indexes, BatchSize(Filter(cmd, "cursor")), false);
        }

        private BsonDocument Drop(string db, BsonDocument cmd)
        {
            string name = cmd["drop"].AsString;
            Collection collection = GetCollection(db, name, false);
            // Dropping a collection here leaves its open cursors alive with their remaining
            // documents, whereas mongod kills cursors on a dropped collection.
            if (collection != null)
            {
                _databases[db].Remove(name);
            }
            return new BsonDocument { { "nIndexesWas", collection == null ? 0 : collection.Indexes.Count }, { "ns", db + "." + name }, { "ok", 1.0 } };
        }
    }
}
