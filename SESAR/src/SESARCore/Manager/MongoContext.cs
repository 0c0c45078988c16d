using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Driver;
using System;
using System.Collections.Concurrent;

namespace SESARCore.Manager
{
    /// <summary>
    /// The MongoDB clients, one per connection string, kept for the life of the process. The
    /// database is the one the connection string names (default "sesar"). A server that does not
    /// answer is noticed within 5 seconds.
    /// </summary>
    internal static class MongoContext
    {
        public const string DefaultDatabaseName = "sesar";

        private static readonly ConcurrentDictionary<string, MongoClient> Clients = new ConcurrentDictionary<string, MongoClient>();

        static MongoContext()
        {
            // Guids are stored as BSON binary subtype 4 (standard).
            try
            {
                BsonSerializer.TryRegisterSerializer(typeof(Guid), new GuidSerializer(GuidRepresentation.Standard));
            }
            catch (Exception)
            {
            }
        }

        public static IMongoDatabase GetDatabase(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new InvalidOperationException("The instance has no MongoDB connection string.");
            }
            MongoUrl url = new MongoUrl(connectionString);
            MongoClient client = Clients.GetOrAdd(connectionString, key =>
            {
                MongoClientSettings settings = MongoClientSettings.FromUrl(url);
                settings.ServerSelectionTimeout = TimeSpan.FromSeconds(5);
                settings.ConnectTimeout = TimeSpan.FromSeconds(5);
                return new MongoClient(settings);
            });
            return client.GetDatabase(string.IsNullOrEmpty(url.DatabaseName) ? DefaultDatabaseName : url.DatabaseName);
        }

        /// <summary>Pings the database. Returns the error, null when it answers.</summary>
        public static Exception Ping(string connectionString)
        {
            try
            {
                GetDatabase(connectionString).RunCommand<BsonDocument>(new BsonDocument("ping", 1));
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }
    }
}
