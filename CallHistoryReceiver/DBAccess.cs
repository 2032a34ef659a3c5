/*
 * Reads and writes PostgreSQL data through Npgsql. MyDataReader wraps a DbDataReader, turns DBNull
 * into null or a default value, and rethrows failed casts as ReaderException carrying the field
 * name and raw value. DBAccess holds one connection, which it retries on open, and at most one
 * current transaction; commands are created on that connection. DBValue carries a value as an SQL
 * literal and, for strings, as raw text passed as a parameter. DBRecord collects column values in
 * Params and inserts its row on the first ExecuteAsync. Later calls issue UPDATEs that fill in
 * references to other records that had no key at insert time.
 */
using GenericUtilsNet;
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace CallHistoryReceiver
{
    public class MyDataReader
    {
        private readonly DbDataReader rdr;

        internal MyDataReader(DbDataReader R) { rdr = R; }

        internal class ReaderException : Exception
        {
            internal string _field_name;
            internal object _got_value;
            internal ReaderException(Exception ex, string fld_name, object val) : base("Data field read failed", ex)
            {
                _field_name = fld_name;
                _got_value = val;
            }
        }

        /// <summary>
        /// GetOrdinal runs outside the try, so an unknown column name fails without being wrapped
        /// in ReaderException. A present value is unboxed with a direct cast, so T must match the
        /// provider's type exactly.
        /// </summary>
        internal void GetValue<T>(string name, out T val) where T : class
        {
            var rv = rdr.GetValue(rdr.GetOrdinal(name));
            try
            {
                if (rv == null || rv is DBNull)
                    val = null;
                else
                    val = (T)rv;
            }
            catch (Exception e)
            {
                throw new ReaderException(e, name, rv);
            }
        }
        /// <summary>
        /// A NULL column yields default(T), such as 0, so NULL and a stored zero look the same. The
        /// cast is an unboxing, so reading a bigint column as int throws InvalidCastException, and
        /// that is rethrown as ReaderException.
        /// </summary>
        internal T GetValue<T>(string name) where T : struct
        {
            var rv = rdr.GetValue(rdr.GetOrdinal(name));
            try
            {
                if (rv == null || rv is DBNull)
                    return default;
                return (T)rv;
            }
            catch (Exception e)
            {
                throw new ReaderException(e, name, rv);
            }
        }

        /// <summary>
        /// Returns DateTime.MinValue for NULL. Otherwise the stored value is cut to whole seconds,
        /// treated as local time and converted to UTC. For example, 10:15:30.750 on a UTC+2 host
        /// becomes 08:15:30 UTC.
        /// </summary>
        internal DateTime GetDateTime(string name)
        {
            var rv = rdr.GetValue(rdr.GetOrdinal(name));
            try
            {
                if (rv == null || rv is DBNull)
                    return default;
                var dt = (DateTime)rv;
                return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, DateTimeKind.Local).ToUniversalTime();
            }
            catch (Exception e)
            {
                throw new ReaderException(e, name, rv);
            }
        }

        /// <summary>
        /// Same conversion as GetDateTime, but NULL stays null so callers can tell an absent time
        /// apart.
        /// </summary>
        internal void GetValue(string name, out DateTime? val)
        { 
            var rv = rdr.GetValue(rdr.GetOrdinal(name));
            try
            {
                if (rv == null || rv is DBNull)
                    val = null;
                else
                {
                    var dt = (DateTime)rv;
                    val = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, DateTimeKind.Local).ToUniversalTime();
                }
            }
            catch (Exception e)
            {
                throw new ReaderException(e, name, rv);
            }
        }

        /// <summary>
        /// A nullable struct read: NULL gives null, and any other value must unbox exactly to T.
        /// </summary>
        internal void GetValue<T>(string name, out T? val) where T : struct
        {
            var rv = rdr.GetValue(rdr.GetOrdinal(name));
            try
            {
                if (rv == null || rv is DBNull)
                    val = null;
                else
                    val = (T)rv;
            }
            catch (Exception e)
            {
                throw new ReaderException(e, name, rv);
            }
        }
    }

    /// <summary>
    /// Owns one NpgsqlConnection and an optional current transaction, shared by every command it
    /// creates.
    /// </summary>
    public class DBAccess : IDBAccess
    {
        private readonly string _conn_str;
        private NpgsqlConnection _db_conn;
        private NpgsqlTransaction _curr_transact;
        

        /// <summary>
        /// Blocks until OpenConnection finishes and ignores its result, so the object is built even
        /// if every attempt failed.
        /// </summary>
        public DBAccess(string conn_str)
        {
            _conn_str = conn_str;
            OpenConnection().Wait();
        }

        /// <summary>
        /// Try to establish connection to DB
        /// </summary>
        /// <returns>True if DB connection is alive</returns>
        public async Task<bool> OpenConnection()
        {
            // Makes up to ten attempts, each with a fresh connection, and waits two seconds after
            // each failed one. The worst case is about 20 seconds plus connect time before false
            // is returned.
            for (int ri = 0; ri < 10; ri++)
            {
                try
                {
                    _db_conn = new NpgsqlConnection(_conn_str);
                    await _db_conn.OpenAsync();
                    // State is a flag value, so the Open bit is tested rather than compared for
                    // equality.
                    if ((_db_conn.State & ConnectionState.Open) != 0)
                        return true;
                    _db_conn.Close();
                    _db_conn = null;
                }
                catch (Exception e) {
                    Log<CHReceiver>.Exception(e);
                }
                await Task.Delay(2000);
            }
            return false;
        }

        /// <summary>
        /// Close current connection to DB, if it exists
        /// </summary>
        public void CloseConnection()
        {
            if (_db_conn != null)
            {
                _db_conn.Close();
                _db_conn = null;
            }
        }

        /// <summary>
        /// Ensure DB connection established
        /// </summary>
        /// <returns>True if DB connection is alive</returns>
        public async Task<bool> EnsureIsOpen()
        {
            // A null connection or one without the Open bit triggers a full retry cycle through
            // OpenConnection.
            if (_db_conn == null || (_db_conn.State & ConnectionState.Open) == 0)
            {
                await OpenConnection();
                return (_db_conn.State & ConnectionState.Open) != 0;
            }
            return true;
        }

        /// <summary>
        /// Async start of the transaction
        /// </summary>
        public async Task BeginTransaction()
        {
            if (!await EnsureIsOpen()) return;
            _curr_transact = await _db_conn.BeginTransactionAsync();
        }

        /// <summary>
        /// Create a command, bound to current connection and transaction
        /// </summary>
        /// <param name="sql">SQL command to create</param>
        /// <returns>Prepared command, or NULL on failure</returns>
        public async Task<NpgsqlCommand> CreateCommand(string sql)
        {
            NpgsqlCommand cmd;
            // While a transaction is active, the command is created on the transaction's
            // connection, and no open check is made.
            if (_curr_transact != null)
                cmd = _curr_transact.Connection.CreateCommand();
            else
            {
                if (!await EnsureIsOpen()) return null;
                cmd = _db_conn.CreateCommand();
            }

            cmd.CommandText = sql;
            return cmd;
        }

        /// <summary>
        /// Create a command, associated with connection, but outside the transaction
        /// </summary>
        internal async Task<NpgsqlCommand> CreateNonTransactionalCommand(string sql)
        {
            if (!await EnsureIsOpen()) return null;
            return new NpgsqlCommand(sql, _db_conn);
        }

        /// <summary>
        /// End transaction block
        /// </summary>
        public async Task EndTransaction()
        {
            if (_curr_transact != null)
            {
                await _curr_transact.CommitAsync();
                _curr_transact.Dispose();
                _curr_transact = null;
            }
        }

        /// <summary>
        /// Cancel transaction block
        /// </summary>
        public async Task CancelTransaction()
        {
            if (_curr_transact != null)
            {
                // Rollback is attempted only on an open connection; the transaction object is
                // disposed and cleared either way.
                if ((_curr_transact.Connection.State & ConnectionState.Open) == ConnectionState.Open)
                    await _curr_transact.RollbackAsync();
                _curr_transact.Dispose();
                _curr_transact = null;
            }
        }
    }

    /// <summary>
    /// Encapsulates value, which is to be plassed to final SQL query
    /// </summary>
    class DBValue
    {
        /// <summary>
        /// Text inserted into the SQL as is: a quoted literal, a number, TRUE/FALSE or DEFAULT-free
        /// value text.
        /// </summary>
        readonly string StrValue;

        /// <summary>
        /// Raw text of a string value, passed to the query as a command parameter
        /// </summary>
        internal readonly string Text;

        /// <summary>
        /// Uses the given string as the SQL text directly, with no quoting and no Text, so it is
        /// never turned into a parameter.
        /// </summary>
        public DBValue(string val)
        {
            StrValue = val;
        }

        private DBValue(string literal, string text)
        {
            StrValue = literal;
            Text = text;
        }

        public DBValue(long l)
        {
            StrValue = l.ToString();
        }

        public override string ToString()
        {
            return StrValue;
        }

        /// <summary>
        /// Makes DB value from string
        /// </summary>
        /// <param name="s">String to convert to DB query</param>
        /// <param name="maxlen">Max length of destination DB column</param>
        public static DBValue From(string s, int maxlen)
        {
            // Null becomes an empty string, so the column gets '' rather than NULL.
            if (s == null)
            {
                return new DBValue("''", string.Empty);
            }
            // Truncation runs before quoting, so the length limit counts characters of the
            // original text. Example: "O'Brien" with maxlen 4 becomes "O'Br". The literal is then
            // 'O''Br', while Text stays O'Br.
            if (s.Length > maxlen)
            {
                s = s.Remove(maxlen);
            }
            return new DBValue("'" + s.Replace("'", "''") + "'", s);
        }

        /// <summary>
        /// Makes DB value from LONG
        /// </summary>
        public static DBValue From(long l)
        {
            return new DBValue(l);
        }

        /// <summary>
        /// Makes DB value from DateTime
        /// </summary>
        public static DBValue From(DateTime dt)
        {
            // The value is rebuilt to whole seconds with no time zone, then wrapped in quotes as a
            // literal.
            return new DBValue(string.Format("'{0}'", new NpgsqlDateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, DateTimeKind.Unspecified)));
        }

        /// <summary>
        /// Makes DB value from TimeSpan
        /// </summary>
        public static DBValue From(TimeSpan ts)
        {
            return new DBValue(string.Format("'{0}'", new NpgsqlTimeSpan(ts)));
        }

        internal static DBValue From(bool bval)
        {
            return new DBValue(bval ? "TRUE" : "FALSE");
        }

        internal static DBValue From(double p)
        {
            var sv = p.ToString("G", CultureInfo.InvariantCulture);
            return new DBValue("'" + sv + "'");
        }

        /// <summary>
        /// Rounds val to the nearest multiple of p and prints it with two decimals. Example: val
        /// 2.37 and p 0.05 give (2.37 + 0.025) / 0.05 = 47.9, which truncates to 47. That times
        /// 0.05 is 2.35, emitted as '2.35'.
        /// </summary>
        internal static DBValue From(double val, double p)
        {
            var l = (long)((val + p / 2) / p);
            var l2 = p * l;
            var sv = l2.ToString("F", CultureInfo.InvariantCulture);
            return new DBValue("'" + sv + "'");
        }
    }

    /// <summary>
    /// A reference to another DBRecord whose key may not be known yet. Saved records whether the
    /// key has already been written into the referring row.
    /// </summary>
    class DBLink : DBValue
    {
        public DBRecord Ref { get; }

        public bool Saved { get; set; }
        /// <summary>
        /// The base text is fixed from the key at construction, often 0. ToString below reads the
        /// current key instead.
        /// </summary>
        internal DBLink(DBRecord rec) : base(rec.PrimaryKey)
        {
            Ref = rec;
        }
        public override string ToString()
        {
            return Ref.PrimaryKey.ToString();
        }
    }

    /// <summary>
    /// Encapsulates atomic table element for Database access
    /// </summary>
    abstract class DBRecord
    {
        /// <summary>
        /// Column name to value. A null value produces DEFAULT on insert. DBLink values are written
        /// as the target's key, or as NULL until that key exists.
        /// </summary>
        public readonly Dictionary<string, DBValue> Params = new Dictionary<string, DBValue>();
        public readonly string Table;
        public int PrimaryKey { get; private set; }
        /// <summary>
        /// True until the first ExecuteAsync, which inserts the row. After that, calls only send
        /// UPDATEs.
        /// </summary>
        private bool _first_pass = true;
        private readonly string _pk_name;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="table">Target table, to save data into</param>
        /// <param name="pk_name">Primary key's name</param>
        internal DBRecord(string table, string pk_name)
        {
            Table = table;
            _pk_name = pk_name;
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="table">Target table, to save data into</param>
        internal DBRecord(string table) : this(table, "id") { }

        /// <summary>
        /// Build SQL command to insert a row
        /// </summary>
        string BuildInsertSQL()
        {
            var sql = "INSERT into " + Table;
            var sb = new StringBuilder(" (" + _pk_name, 1024);
            var sbv = new StringBuilder("VALUES (", 1024);
            int pn = 0;
            // Parameter numbering starts with the primary key, if it has Text, and then follows
            // Params enumeration order. ExecuteAsync adds parameters in exactly this order, so @pN
            // and pN stay matched only if Params is not changed in between.
            if (Params.TryGetValue(_pk_name, out var pkv))
                sbv.Append(pkv.Text != null ? "@p" + pn++ : pkv.ToString());
            else
                sbv.Append("DEFAULT");
            foreach (var keyval in Params)
            {
                if (keyval.Key == _pk_name) continue;
                sb.Append(',');
                sbv.Append(',');
                sb.Append(keyval.Key);
                var val = keyval.Value;
                if (val == null)
                    sbv.Append("DEFAULT");
                else if (val is DBLink link)
                {
                    // A target with key 0 is not inserted yet, so NULL is written and Saved stays
                    // false. BuildUpdateSQL then sets the column on a later pass.
                    if (link.Ref.PrimaryKey != 0)
                    {
                        sbv.Append(link.Ref.PrimaryKey);
                        link.Saved = true;
                    }
                    else
                        sbv.Append("NULL");   //reference not inserted
                }
                else if (val.Text != null)
                    sbv.Append("@p" + pn++);
                else
                    sbv.Append(val.ToString());
            }
            sb.AppendLine(")");
            sbv.AppendLine(")");
            // RETURNING makes ExecuteScalarAsync yield the new key. That key is stored as
            // PrimaryKey for DBLinks pointing at this record.
            return sql + sb.ToString() + sbv.ToString() + " RETURNING " + _pk_name;
        }

        /// <summary>
        /// Build SQL command to update a row
        /// </summary>
        string BuildUpdateSQL()
        {
            // Collects only links not yet written whose targets now have a key. Ordinary columns
            // are never re-sent.
            var cmlist = new Dictionary<string, DBLink>();
            foreach (var keyval in Params)
            {
                // An unsaved link whose target still has key 0 stays unsaved for a later pass.
                if (keyval.Value is DBLink dbl && !dbl.Saved && dbl.Ref.PrimaryKey != 0)
                {
                    dbl.Saved = true;
                    cmlist[keyval.Key] = dbl;
                }
            }
            if (cmlist.Count == 0)
                return null;

            //We have some changes to commit
            var cmd = new StringBuilder();
            cmd.Append("UPDATE ").AppendLine(Table);
            // Example: if record A linked to B before B was inserted, A's second pass after B gets
            // key 42 emits UPDATE A SET col=42 WHERE id=A's key.
            cmd.Append("SET ").AppendLine(string.Join(",", cmlist.Select(x => x.Key + "=" + x.Value?.ToString())));
            cmd.Append("WHERE ").Append(_pk_name).Append("=").Append(PrimaryKey).AppendLine(";");
            return cmd.ToString();
        }

        /// <summary>
        /// Push this atomic table row to DB
        /// </summary>
        /// <param name="db">DB interface to use</param>
        /// <returns>True on success</returns>
        internal async Task<bool> ExecuteAsync(IDBAccess db, object arg)
        {
            // The first call lets the subclass fill Params through OnFillData before the INSERT
            // text is built from them.
            if (_first_pass)
            {
                await OnFillData(db, arg);
                _first_pass = false;
                var cmd = BuildInsertSQL();
                Log<CHReceiver>.Trace("Executing SQL: {0}", cmd);
                using DbCommand dbcmd = await db.CreateCommand(cmd);
                if (dbcmd == null)
                    return false;
                dbcmd.CommandTimeout = 0;
                int pn = 0;
                // Only values with Text become parameters, matching the @pN placeholders. Their
                // type is left Unknown so PostgreSQL infers it from the target column.
                if (Params.TryGetValue(_pk_name, out var pkv) && pkv?.Text != null)
                    dbcmd.Parameters.Add(new NpgsqlParameter("p" + pn++, NpgsqlDbType.Unknown) { Value = pkv.Text });
                foreach (var keyval in Params)
                {
                    if (keyval.Key == _pk_name) continue;
                    if (keyval.Value?.Text != null)
                        dbcmd.Parameters.Add(new NpgsqlParameter("p" + pn++, NpgsqlDbType.Unknown) { Value = keyval.Value.Text });
                }
                // A null result means no key came back, and false is returned with PrimaryKey left
                // at 0.
                var o = await dbcmd.ExecuteScalarAsync();
                if (o == null)
                {
                    return false;
                }
                // The cast unboxes, so the primary-key column must come back as a 32-bit integer.
                PrimaryKey = (int)o;
            }
            else
            {   //Check if something to update
                // Null means every link is already written or still waiting on its target, so no
                // SQL runs.
                var cmd = BuildUpdateSQL();
                if (cmd != null)
                {
                    Log<CHReceiver>.Trace("Executing SQL: {0}", cmd);
                    using DbCommand dbcmd = await db.CreateCommand(cmd);
                    if (dbcmd == null)
                        return false;
                    dbcmd.CommandTimeout = 0;
                    await dbcmd.ExecuteNonQueryAsync();
                }
            }
            return true;
        }

        /// <summary>
        /// Fill content of The item from object
        /// </summary>
        /// <param name="arg">Filling object, typically, inherited from this object type</param>
        internal abstract Task OnFillData(IDBAccess db, object arg);
    }
}
