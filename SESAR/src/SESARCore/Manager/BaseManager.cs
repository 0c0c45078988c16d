using MongoDB.Driver;
using SESARCore.Config;

namespace SESARCore.Manager
{
    /// <summary>
    /// Base of the managers: the database of the instance (MongoDBConnectionString). Each document
    /// carries the instance's ConfigName, so instances can share a database.
    /// </summary>
    public abstract class BaseManager
    {
        protected BaseManager(BaseSESARConfig instance)
        {
            Instance = instance;
        }

        protected BaseSESARConfig Instance { get; }

        protected string ConfigName => Instance.ConfigName;

        protected IMongoDatabase Database => MongoContext.GetDatabase(Instance.MongoDBConnectionString);

        protected IMongoCollection<T> Collection<T>(string name)
        {
            return Database.GetCollection<T>(name);
        }
    }
}
