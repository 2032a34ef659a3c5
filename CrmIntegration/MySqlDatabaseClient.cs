/*
 * MySQL client: the base class runs statements, and this only supplies a MySqlConnector connection
 * for the stored connection string.
 */
using System.Data.Common;
using MySqlConnector;

namespace CrmIntegration
{
    internal class MySqlDatabaseClient : SqlDatabaseClient
    {
        public MySqlDatabaseClient(string connectionString) : base(connectionString)
        {
        }

        protected override DbConnection CreateConnection()
        {
            return new MySqlConnection(this.ConnectionString);
        }
    }
}
