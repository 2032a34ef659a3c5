/*
 * MongoDB client: each call creates a new MongoClient from the stored connection string and picks
 * the database and collection by name; both operations return Strict-mode JSON.
 */
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Driver;
using System.Threading;
using System.Threading.Tasks;

namespace CrmIntegration
{
    internal class MongoDatabaseClient : NoSqlDatabaseClient
    {
        public MongoDatabaseClient(string connectionString)
        {
            this.ConnectionString = connectionString;
        }

        protected override async Task<string> FilterToJson(string command, string database, string collection, CancellationToken token)
        {
            IMongoCollection<BsonDocument> mongoCollection = new MongoClient(this.ConnectionString).GetDatabase(database).GetCollection<BsonDocument>(collection);
            // The command text is the filter document; every matching document is loaded into
            // memory and serialized as one JSON array, an empty array when none match.
            IAsyncCursor<BsonDocument> cursor = await mongoCollection.FindAsync(command, null, token);
            using (cursor)
                return (await cursor.ToListAsync(token)).ToJson(new JsonWriterSettings
                {
                    OutputMode = JsonOutputMode.Strict
                });
        }

        protected override async Task<string> InsertJsonObject(string insertData, string database, string collection, CancellationToken token)
        {
            IMongoCollection<BsonDocument> mongoCollection = new MongoClient(this.ConnectionString).GetDatabase(database).GetCollection<BsonDocument>(collection);
            // Invalid JSON makes BsonDocument.Parse throw before anything is sent; the returned
            // JSON is the document after the insert, including the _id the driver adds when none
            // was given.
            BsonDocument jsonObject = BsonDocument.Parse(insertData);

            await mongoCollection.InsertOneAsync(jsonObject, null, token);

            return jsonObject.ToJson(new JsonWriterSettings
            {
                OutputMode = JsonOutputMode.Strict
            });
        }
    }
}
