/*
 * Asynchronous PostgreSQL access through Npgsql: opening connections, building commands from SQL
 * text, and bracketing work in transactions.
 */
using System.Threading.Tasks;
using Npgsql;

namespace CallHistoryReceiver
{
  public interface IDBAccess
  {
    void CloseConnection();
    Task<bool> EnsureIsOpen();
    Task<bool> OpenConnection();
    Task<NpgsqlCommand> CreateCommand(string sql);
    Task BeginTransaction();
    Task EndTransaction();
    Task CancelTransaction();
  }
}
