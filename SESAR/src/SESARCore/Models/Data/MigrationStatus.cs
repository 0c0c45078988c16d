using MongoDB.Bson.Serialization.Attributes;
using System;

namespace SESARCore.Models.Data
{
    /// <summary>State of the migration of the store folder into the database (collection MigrationStatus), one per instance.</summary>
    [BsonIgnoreExtraElements]
    public class MigrationStatus
    {
        [BsonId]
        public Guid MigrationID { get; set; }

        public string ConfigName { get; set; }

        public bool MigrationComplete { get; set; }

        public DateTime CreateDate { get; set; }

        public DateTime? UpdateDate { get; set; }
    }
}
