/*
 * SQL Server client: the base class runs statements, and this only supplies a SqlConnection for
 * the stored connection string.
 */
using System.Data.Common;
using System.Data.SqlClient;

namespace CrmIntegration
{
    internal class MsSqlDatabaseClient : SqlDatabaseClient
    {
        public MsSqlDatabaseClient(string connectionString) : base(connectionString)
        {
        }

        protected override DbConnection CreateConnection()
        {
            return new SqlConnection(this.ConnectionString);
        }
    }
}
