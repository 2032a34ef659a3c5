/*
 * Base for NoSQL clients: the public Filter and Insert pass their arguments unchanged to the
 * abstract FilterToJson and InsertJsonObject, which a subclass implements to return the result as
 * JSON text, using the ConnectionString it sets.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CrmIntegration
{
    internal abstract class NoSqlDatabaseClient : INoSqlDatabaseClient
    {
        protected string ConnectionString { get; set; }

        public async Task<string> Filter(string commandData, string database, string collection, CancellationToken token)
        {
            return await this.FilterToJson(commandData, database, collection, token);
        }

        public async Task<string> Insert(string commandData, string database, string collection, CancellationToken token)
        {
            return await InsertJsonObject(commandData, database, collection, token);
        }

        protected abstract Task<string> FilterToJson(string command, string database, string collection, CancellationToken token);

        protected abstract Task<string> InsertJsonObject(string insertCommandData, string database, string collection, CancellationToken token);
    }
}
