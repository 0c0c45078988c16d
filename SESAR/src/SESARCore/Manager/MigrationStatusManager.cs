/*
 * Keeps one migration status document per ConfigName in the MigrationStatus collection. The first
 * read creates that document as incomplete, and it is later marked complete or incomplete by its
 * MigrationID. Both methods return database errors instead of throwing them.
 */
using MongoDB.Driver;
using SESARCore.Config;
using SESARCore.Models.Data;
using System;

namespace SESARCore.Manager
{
    /// <summary>The state of the migration of the store folder into the database (collection MigrationStatus).</summary>
    public class MigrationStatusManager : BaseManager
    {
        private const string CollectionName = "MigrationStatus";

        public MigrationStatusManager(BaseSESARConfig instance) : base(instance)
        {
        }

        /// <summary>The instance's status; a new, incomplete one is recorded when there is none.</summary>
        public MigrationStatus GetMigrationStatus(out Exception error)
        {
            error = null;
            try
            {
                IMongoCollection<MigrationStatus> collection = Collection<MigrationStatus>(CollectionName);
                // The first document matching the ConfigName is used; when there is none, a new
                // one gets a fresh MigrationID and is inserted before being returned.
                MigrationStatus status = collection.Find(s => s.ConfigName == ConfigName).FirstOrDefault();
                if (status == null)
                {
                    status = new MigrationStatus { MigrationID = Guid.NewGuid(), ConfigName = ConfigName, MigrationComplete = false, CreateDate = DateTime.UtcNow };
                    collection.InsertOne(status);
                }
                return status;
            }
            catch (Exception ex)
            {
                error = ex;
                return null;
            }
        }

        public Exception SetMigrationCompleteInStatus(bool complete, Guid migrationID)
        {
            try
            {
                UpdateDefinition<MigrationStatus> update = Builders<MigrationStatus>.Update
                    .Set(s => s.MigrationComplete, complete)
                    .Set(s => s.UpdateDate, DateTime.UtcNow);
                // The match is on MigrationID only, not on ConfigName. An ID that matches no
                // document changes nothing and still returns null.
                Collection<MigrationStatus>(CollectionName).UpdateOne(s => s.MigrationID == migrationID, update);
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }
    }
}
