using System.Data.Common;
using System.Text.RegularExpressions;
using Npgsql;
using System;

namespace CrmIntegration
{
    /// <summary>
    /// PostgreSQL client that rejects COPY TO/FROM statements before any connection is opened.
    /// </summary>
    internal class PostgresqlDatabaseClient : SqlDatabaseClient
    {
        /// <summary>
        /// Case-insensitive and unanchored, so a COPY followed anywhere later by TO or FROM
        /// matches, even across statements in one string.
        /// </summary>
        private static readonly Regex CopyRegex = new Regex("COPY.+(TO|FROM)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public PostgresqlDatabaseClient(string connectionString) : base(connectionString)
        {
        }

        protected override void ValidateStatement(string statement)
        {
            if (CopyRegex.IsMatch(statement))
            {
                throw new Exception("COPY TO/FROM statement is prohibited.");
            }
        }

        protected override DbConnection CreateConnection()
        {
            return new NpgsqlConnection(this.ConnectionString);
        }
    }
}
