/*
 * Maps a NoSQL database type to a client; MongoDB is the only supported type, and any other value
 * throws an Exception naming it.
 */
using System;

namespace CrmIntegration
{
    internal class NoSqlClientFactory : INoSQLClientFactory
    {
        public INoSqlDatabaseClient CreateNoSQLDatabaseClient(NoSQLDatabaseType databaseType, string connectionString)
        {
            switch (databaseType)
            {
                case NoSQLDatabaseType.MongoDB:
                    return new MongoDatabaseClient(connectionString);
                default:
                    throw new Exception($"Invalid database type: {databaseType}");
            }
        }
    }
}
