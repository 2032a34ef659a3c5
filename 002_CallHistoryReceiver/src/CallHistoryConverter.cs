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

        private const int _max_read = 1000;
        public event LogMsgDelegate LogMessageNotify;
        /// <summary>
        /// Kept as text; SetStartIndex stores the decimal form of the index, e.g. 42 becomes "42".
        /// </summary>
        private string _last_ch3_id = "0";

        public bool CopyGood = false;
        public bool CopyBad = false;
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

        public async Task<bool> ConvertCall(ICallHistory rec, List<CallDetails> details)
        {
            // The database connection is opened or checked before each conversion; false means
            // nothing was attempted.
            if (!await OpenDB())
            {
                // can't open source database
                return false;
            }

            await rec.Proceed(details);

            // The result reflects the record's own Succeeded flag after Proceed, not a value
            // returned by it.
            return rec.Succeeded;
        }
        public void Dispose()
        {
            // close DB connections
            _DB?.CloseConnection();
        }

        internal IPhoneSystem OM { get { return _PS; } }

        async Task<bool> OpenDB()
        {
            // An existing connection is reused when it is still open; otherwise it is closed and
            // replaced by a fresh one.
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
                    // _DB is reset to null on every failure so the next call builds a new
                    // connection instead of reusing a broken one.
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
            // Without subscribers the message is dropped and the format string is never evaluated.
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

        internal async Task<NpgsqlCommand> CreateCommand(string sql)
        {
            // Requires a successful OpenDB first; with _DB null this throws
            // NullReferenceException.
            return await _DB.CreateCommand(sql);
        }

        internal DBAccess DB { get { return _DB; } }
    }
}
