/*
 * Maps a SQL database type to a client built with the connection string: MsSQL, MySQL and
 * PostgreSQL each get their own SqlDatabaseClient subclass, and any other value throws an
 * Exception naming the type.
 */
using System;

namespace CrmIntegration
{
    internal class SqlClientFactory : ISQLClientFactory
    {
        public ISqlDatabaseClient CreateSQLDatabaseClient(SQLDatabaseType databaseType, string connectionString)
        {
            switch (databaseType)
            {
                case SQLDatabaseType.MsSQL:
                    return new MsSqlDatabaseClient(connectionString);
                case SQLDatabaseType.MySQL:
                    return new MySqlDatabaseClient(connectionString);
                case SQLDatabaseType.PostgreSQL:
                    return new PostgresqlDatabaseClient(connectionString);
                default:
                    throw new Exception($"Invalid database type: {databaseType}");
            }
        }
    }
}
