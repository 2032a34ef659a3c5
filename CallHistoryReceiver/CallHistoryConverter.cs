/*
 * Converts stored call-history records from the callhistory3 table. It reads the rows in batches,
 * fills one resolved ICallHistory object per row and runs its Proceed step, and can delete each
 * converted row together with its call details. One DBAccess connection is opened when first
 * needed and shared by reading, conversion and deletion, and it is reopened when found closed. Log
 * output goes through the LogMessageNotify event at five severities and is dropped when nobody
 * subscribes. Initialize must run before any conversion, because it supplies the connection string
 * and phone system.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TCX.Configuration;

namespace CallHistoryReceiver
{
    public class CallHistoryConverter
    {
        public delegate void LogMsgDelegate(LogSeverity severity, string msg);

        /// <summary>
        /// Maximum number of rows read by each batch query.
        /// </summary>
        private const int _max_read = 1000;
        public event LogMsgDelegate LogMessageNotify;
        /// <summary>
        /// Id of the last callhistory3 row read. ConvertAll parses it with int.Parse, so it must
        /// always hold an integer string.
        /// </summary>
        private string _last_ch3_id = "0";

        public bool CopyGood = false;
        public bool CopyBad = false;
        /// <summary>
        /// When true, ConvertAll deletes each converted record and its call details after
        /// converting it.
        /// </summary>
        public bool DeleteConverted = true;

        private string _db_conn_str;
        private DBAccess _DB;
        private IPhoneSystem _PS;

        public void Initialize(string db_conn_str, IPhoneSystem root)
        {
            _db_conn_str = db_conn_str;
            _PS = root;
        }

        public void SetStartIndex(int idx)
        {
            _last_ch3_id = idx.ToString();
        }

        /// <summary>
        /// Returns false without converting when the database cannot be opened; otherwise returns
        /// the record's Succeeded flag after Proceed. ConvertAll passes null details.
        /// </summary>
        public async Task<bool> ConvertCall(ICallHistory rec, List<CallDetails> details)
        {
            if (!await OpenDB())
            {
                // can't open source database
                return false;
            }

            await rec.Proceed(details);

            return rec.Succeeded;
        }

        /// <summary>
        /// Converts every callhistory3 record after the start index, _max_read at a time, and deletes
        /// each converted record with its calldetails when DeleteConverted is set. Records that fail
        /// stay. Returns the number of records converted.
        /// </summary>
        public async Task<int> ConvertAll(HistoryResolver resolver)
        {
            // Returns 0 without reading anything when the database cannot be opened.
            if (!await OpenDB())
            {
                return 0;
            }
            int converted = 0, failed = 0;
            while (true)
            {
                var records = new List<ICallHistory>();
                int rows = 0;
                // One connection serves reading and converting, so the batch is read in full before
                // any record is converted.
                using (var cmd = await CreateCommand("SELECT * FROM callhistory3 WHERE idcallhistory3 > @last ORDER BY idcallhistory3 LIMIT @max"))
                {
                    // Example: with 2,500 rows after index 0, the batches return 1,000, 1,000 and
                    // 500 rows, and a fourth, empty batch ends the loop.
                    cmd.Parameters.AddWithValue("last", int.Parse(_last_ch3_id));
                    cmd.Parameters.AddWithValue("max", _max_read);
                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            rows++;
                            // Advanced before filling, so a bad row is never read twice.
                            _last_ch3_id = reader.GetInt32(reader.GetOrdinal("idcallhistory3")).ToString();
                            var rec = resolver.ResolveCallHistory(this);
                            // A row that fails to fill is counted as failed and is never deleted.
                            if (rec.Fill(new MyDataReader(reader)))
                                records.Add(rec);
                            else
                                failed++;
                        }
                    }
                }
                // Only an empty batch ends the loop; a short batch is followed by one more query.
                if (rows == 0)
                {
                    break;
                }
                foreach (var rec in records)
                {
                    // A record whose conversion fails is counted as failed and kept in the table.
                    if (!await ConvertCall(rec, null))
                    {
                        failed++;
                        continue;
                    }
                    converted++;
                    if (DeleteConverted)
                    {
                        // A delete failure is logged inside DeleteRecord and does not stop the
                        // loop or change the converted count.
                        await DeleteRecord(rec._idcallhistory3);
                    }
                }
            }
            Log("converted {0}, failed {1}", converted, failed);
            return converted;
        }

        /// <summary>
        /// Both deletes run in one transaction, so a record and its call details are removed
        /// together or, on any error, rolled back together.
        /// </summary>
        async Task DeleteRecord(long id)
        {
            await _DB.BeginTransaction();
            try
            {
                // Both statements use the same id: calldetails rows are matched on idcallhistory2,
                // and the callhistory3 row on idcallhistory3.
                foreach (var sql in new[] { "DELETE FROM calldetails WHERE idcallhistory2 = @id", "DELETE FROM callhistory3 WHERE idcallhistory3 = @id" })
                {
                    using (var cmd = await CreateCommand(sql))
                    {
                        cmd.Parameters.AddWithValue("id", (int)id);
                        await cmd.ExecuteNonQueryAsync();
                    }
                }
                await _DB.EndTransaction();
            }
            catch (Exception ex)
            {
                await _DB.CancelTransaction();
                Error("Failed to delete converted callhistory3 record {0}: {1}", id, ex.ToString());
            }
        }

        public void Dispose()
        {
            // close DB connections
            _DB?.CloseConnection();
        }

        internal IPhoneSystem OM { get { return _PS; } }

        /// <summary>
        /// Reuses the open connection when possible. Otherwise it closes it and builds a new
        /// DBAccess from the stored connection string.
        /// </summary>
        async Task<bool> OpenDB()
        {
            if (_DB != null)
            {
                if (await _DB.EnsureIsOpen()) return true;
                // try to reopen db
                _DB.CloseConnection();
            }
            try
            {
                _DB = new DBAccess(_db_conn_str);
                if (!await _DB.OpenConnection())
                {
                    Error("Failed to open DB connection!\n  Connection string: {0}", _db_conn_str);
                    // Clearing the field after a failure makes the next call start over with a new
                    // connection.
                    _DB = null;
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Crit("Exception @ DB open connection: {0}", ex.ToString());
                _DB = null;
                return false;
            }
        }

        internal void Crit(string format, params object[] args)
        {
            // The message is formatted only when a subscriber exists. The other severity helpers
            // below follow the same pattern.
            if (LogMessageNotify != null)
            {
                string txt = string.Format(format, args);
                LogMessageNotify(LogSeverity.Critical, txt);
            }
        }

        internal void Error(string format, params object[] args)
        {
            if (LogMessageNotify != null)
            {
                string txt = string.Format(format, args);
                LogMessageNotify(LogSeverity.Error, txt);
            }
        }

        internal void Warn(string format, params object[] args)
        {
            if (LogMessageNotify != null)
            {
                string txt = string.Format(format, args);
                LogMessageNotify(LogSeverity.Warning, txt);
            }
        }

        internal void Log(string format, params object[] args)
        {
            if (LogMessageNotify != null)
            {
                string txt = string.Format(format, args);
                LogMessageNotify(LogSeverity.Info, txt);
            }
        }

        internal void Trace(string format, params object[] args)
        {
            if (LogMessageNotify != null)
            {
                string txt = string.Format(format, args);
                LogMessageNotify(LogSeverity.Trace, txt);
            }
        }

        /// <summary>
        /// Requires an open connection from a successful OpenDB, since it uses _DB directly.
        /// </summary>
        internal async Task<NpgsqlCommand> CreateCommand(string sql)
        {
            return await _DB.CreateCommand(sql);
        }

        internal DBAccess DB { get { return _DB; } }
    }
}
