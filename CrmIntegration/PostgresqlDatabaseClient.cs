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
        /// Case-insensitive and unanchored, so the word COPY followed anywhere later by the word TO or
        /// FROM matches, even across lines and statements in one string.
        /// </summary>
        private static readonly Regex CopyRegex = new Regex(@"\bCOPY\b.+\b(TO|FROM)\b", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);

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
