/*
 * Keeps one call record's named text fields in a dictionary. A static template built once from the
 * fixed field list seeds every instance, so each new record starts with all known keys set to
 * empty strings. Callers read and write fields by name through the indexer.
 */
using System.Collections.Generic;
using System.Linq;

namespace CallHistoryReceiver
{
    class CDR_fields
    {
        /// <summary>
        /// Fixed set of record field names; each becomes a key with an empty value in the template,
        /// and a duplicate here would make the static constructor's Add throw.
        /// </summary>
        private static readonly string[] _all_fld_names =
        {
            #region " Call identifiers "
            "historyid",
            "callid",
            #endregion " Call identifiers "
            #region " Time info "
            "duration",
            "time-start",
            "time-answered", "time-end", "reason-terminated",
            #endregion " Time info "
            #region " source/target of the call "
            "from-no", //         calling party number
            "to-no", //         called party number
            "from-dn", //         calling party directory number
             "to-dn", //      called party directory number
            "dial-no",
            #endregion " source/target of the call "
            #region " routing related information "
            "reason-changed",
            "final-number", //      final called party number    
            "final-dn", //   final called party directory number
            #endregion " routing related information "
            #region " billing "
            "bill-rate",
            "bill-cost",
            "bill-name",
            #endregion " billing "
            "chain",
            #region " object types "
            "from-type", "to-type", "final-type",
            #endregion " object types "
            #region " display name info "
            "from-dispname", "to-dispname", "final-dispname",
            #endregion " display name info "
            "bill-code",
            "missed-queue-calls"
        };


        private static readonly Dictionary<string, string> _init_fields;

        /// <summary>
        /// Runs once per process before first use, so the template is ready before any instance
        /// copies it.
        /// </summary>
        static CDR_fields()
        {
            _init_fields = new Dictionary<string, string>();
            foreach ( var f in _all_fld_names )
                _init_fields.Add( f, "" );
        }

        private Dictionary<string, string> _fields;
        internal CDR_fields()
        {
            // Copies the template so edits to one record never reach the template or other
            // records.
            _fields = new Dictionary<string, string>( _init_fields );
        }

        /// <summary>
        /// A read of a name not in the dictionary returns the name itself rather than null or an
        /// empty string; a write adds the name if it is missing.
        /// </summary>
        internal string this[string key]
        {
            get
            {
                string s;
                if ( _fields.TryGetValue( key, out s ) == false ) return key;
                return s;
            }
            set { _fields[key] = value; }
        }
    }
}
