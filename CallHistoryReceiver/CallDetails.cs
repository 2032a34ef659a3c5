/*
 * Turns one call-detail leg into an in-memory record, either from a dictionary of text fields or
 * from a database row read through MyDataReader. Both paths work out the leg's end time the same
 * way. When a duration is given, it is added to the answer time, or to the start time if the leg
 * was never answered. A zero duration marks the leg as missed: the answer time is cleared and
 * status is set to 1. With no duration, the end time falls back to the answer time or the start
 * time. Billing prefix, rate name, rate and cost are copied through unchanged.
 */
using GenericUtilsNet;
using System;
using System.Collections.Generic;

namespace CallHistoryReceiver
{
    public class CallDetails
    {
        /// <summary>
        /// Key of the parent call-history row; only the dictionary constructor fills it.
        /// </summary>
        public long _idch;
        public long _id;
        public int _order;
        public int _parent;
        public string _dn;
        public string _number;
        public string _other;
        public int _spec_type;
        public DateTime _start_time;
        public DateTime _end_time;
        /// <summary>
        /// Null when the leg was not answered, and forced to null for a zero-duration leg.
        /// </summary>
        public DateTime? _answer_time;
        public int _status;
        public string _bill_prefix;
        public string _bill_ratename;
        public decimal _bill_rate;
        public decimal _bill_cost;

        public CallDetails() { }

        /// <summary>
        /// The keys idcalldetail, idcallhistory2, detailnum and parentdetailnum are required: the
        /// dictionary indexer throws if any is missing. All other keys are optional. Parsing uses
        /// the current culture and throws on malformed text. Times are kept exactly as parsed, so
        /// unlike Read they are not shifted to UTC.
        /// </summary>
        public CallDetails(Dictionary<string, string> record)
        {
            _id = long.Parse(record["idcalldetail"]);
            _idch = long.Parse(record["idcallhistory2"]);
            _order = int.Parse(record["detailnum"]);
            _parent = int.Parse(record["parentdetailnum"]);
            record.TryGetValue("dest_dn", out _dn);
            record.TryGetValue("dest_num", out _number);
            record.TryGetValue("otherparty", out _other);
            // Optional numeric and time fields are parsed only when their key exists; otherwise
            // they keep their default value of 0 or DateTime.MinValue.
            if (record.TryGetValue("specdsttype", out var skv)) _spec_type = int.Parse(skv);
            if (record.TryGetValue("starttime", out var stv)) _start_time = DateTime.Parse(stv);
            if (record.TryGetValue("answertime", out var atv) && !string.IsNullOrWhiteSpace(atv))
                _answer_time = DateTime.Parse(atv);
            record.TryGetValue("dur", out var dvs);
            TimeSpan? dur = null;
            if (!string.IsNullOrEmpty(dvs))
            {
                dur = TimeSpan.Parse(dvs);
            }
            // Example: start 10:00:00, answer 10:00:12 and dur 00:03:00 give an end time of
            // 10:03:12. Without the answer time, the end time would be 10:03:00.
            if (dur.HasValue)
            {
                if (dur.Value.Ticks == 0)
                {
                    _end_time = _answer_time ?? _start_time;
                    _answer_time = null;
                    _status = 1;    //Miss call
                }
                else if (_answer_time == null)
                    _end_time = _start_time + dur.Value;
                else
                    _end_time = _answer_time.Value + dur.Value;
            }
            else
                _end_time = _answer_time ?? _start_time;
            if (record.TryGetValue("status", out var stats)) _status = int.Parse(stats);
            record.TryGetValue("billprefix", out _bill_prefix);
            record.TryGetValue("billratename", out _bill_ratename);
            if (record.TryGetValue("billrate", out var brv)) _bill_rate = decimal.Parse(brv);
            if (record.TryGetValue("billcost", out var bmv)) _bill_cost = decimal.Parse(bmv);
        }

        /// <summary>
        /// Fills the fields from the current row of the reader, using the same end-time rules as
        /// the dictionary constructor. Start and answer times come back as UTC because the reader
        /// helpers treat stored times as local. A NULL dur gives a null duration, so the fallback
        /// branch is taken.
        /// </summary>
        internal void Read(MyDataReader rdr)
        {
            _id = rdr.GetValue<int>("idcalldetail");
            _order = rdr.GetValue<int>("detailnum");
            _parent = rdr.GetValue<int>("parentdetailnum");
            rdr.GetValue("dest_dn", out _dn);
            rdr.GetValue("dest_num", out _number);
            rdr.GetValue("otherparty", out _other);
            _spec_type = rdr.GetValue<int>("specdsttype");
            _start_time = rdr.GetDateTime("starttime");
            rdr.GetValue("answertime", out _answer_time);
            rdr.GetValue<TimeSpan>("dur", out var dur);
            if (dur.HasValue)
            {
                if (dur.Value.Ticks == 0)
                {
                    _end_time = _answer_time ?? _start_time;
                    _answer_time = null;
                    _status = 1;    //Miss call
                }
                else if (_answer_time == null)
                    _end_time = _start_time + dur.Value;
                else
                    _end_time = _answer_time.Value + dur.Value;
            }
            else
                _end_time = _answer_time ?? _start_time;

            _status = rdr.GetValue<int>("status");
            rdr.GetValue("billprefix", out _bill_prefix);
            rdr.GetValue("billratename", out _bill_ratename);
            _bill_rate = rdr.GetValue<decimal>("billrate");
            _bill_cost = rdr.GetValue<decimal>("billcost");

        }
    }
}
