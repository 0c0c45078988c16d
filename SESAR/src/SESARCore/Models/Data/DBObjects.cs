using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System;

namespace SESARCore.Models.Data
{
    /// <summary>A log line (collection Logs).</summary>
    [BsonIgnoreExtraElements]
    public class LogDBObj
    {
        [BsonId]
        public ObjectId Id { get; set; }

        public string ConfigName { get; set; }

        public DateTime Date { get; set; }

        public string Message { get; set; }
    }

    /// <summary>The message cache of an instance (collection Cache), the fields of SESAR.Models.MessengingListStore.</summary>
    [BsonIgnoreExtraElements]
    public class CacheDBObj
    {
        /// <summary>The instance's ConfigName: one cache per instance.</summary>
        [BsonId]
        public string ConfigName { get; set; }

        public string Key { get; set; }

        public string IV { get; set; }

        public string Messages { get; set; }

        public DateTime UpdateDate { get; set; }
    }

    /// <summary>A directory user and its plan (collection PlanUsers).</summary>
    [BsonIgnoreExtraElements]
    public class PlanUserDBObj
    {
        [BsonId]
        public Guid Id { get; set; }

        public string ConfigName { get; set; }

        /// <summary>The user's mail in lower case, to find it again.</summary>
        public string Mail { get; set; }

        public string PlanId { get; set; }

        /// <summary>The Microsoft.Graph.User, as JSON.</summary>
        public string UserJson { get; set; }
    }
}
