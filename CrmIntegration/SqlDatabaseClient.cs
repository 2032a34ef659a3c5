/*
 * Base for the SQL clients: Execute validates the statement, opens a fresh connection from the
 * subclass's CreateConnection, runs the text, and returns the rows as a JSON array of
 * column-name-to-value objects. Connection, command and reader are disposed when it returns.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace CrmIntegration
{
    internal abstract class SqlDatabaseClient : ISqlDatabaseClient
    {
        protected SqlDatabaseClient(string connectionString)
        {
            this.ConnectionString = connectionString;
        }

        protected string ConnectionString { get; set; }

        /// <summary>
        /// Accepts every statement unless overridden; an override throws to reject one before any
        /// connection is opened.
        /// </summary>
        protected virtual void ValidateStatement(string statement)
        {
        }

        public async Task<string> Execute(string statement, CancellationToken token)
        {
            this.ValidateStatement(statement);

            using (DbConnection conn = CreateConnection())
            {
                await conn.OpenAsync(token);

                using DbCommand command = conn.CreateCommand();
                command.CommandText = statement;
                command.CommandType = CommandType.Text;

                using (var reader = await command.ExecuteReaderAsync(token))
                {
                    if (reader != null)
                    {
                        List<Dictionary<string, object>> records = new List<Dictionary<string, object>>();

                        while (await reader.ReadAsync(token))
                        {
                            var record = new Dictionary<string, object>();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                string columnName = reader.GetName(i);
                                object columnValue = reader.GetValue(i);

                                // Duplicate column names, e.g. two columns both named id from a
                                // join, make Add throw.
                                record.Add(columnName, columnValue);
                            }

                            records.Add(record);
                        }

                        // Only the first result set is read; a statement returning no rows gives
                        // "[]".
                        return JsonConvert.SerializeObject(records);
                    }
                }
            }

            // Reached only when the provider returns a null reader.
            return string.Empty;
        }

        protected abstract DbConnection CreateConnection();
    }
}
