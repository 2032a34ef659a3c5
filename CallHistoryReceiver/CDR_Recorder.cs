/*
 * Turns a finished call, given as its joined call record and its list of segments, into one text
 * record built from a caret-delimited template, and hands that record to a writer chosen by the
 * phone system's CDR parameters. The constructor subscribes to configuration updates and calls
 * ReadConfig. ReadConfig replaces the writer when the logging style changes and re-parses the
 * template through UpdateFormat, while Disable drops the writer and resets the style. WriteCDR
 * opens the writer, asks CollectData for the field values, substitutes them into the parsed
 * template, and closes the writer after every successful Open. The writer reference is swapped
 * under a lock on the instance, and the billing round-up flag is refreshed from notifications.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;       // StringDictionary
using System.Globalization;
using System.IO;                            // Path, File
using System.Text;
using GenericUtilsNet;
using System.Linq;
using TCX.Configuration;

namespace CallHistoryReceiver
{
    internal class CDR_Recorder
    {
        /// <summary>
        /// Field token parsed from the template: Name is the key of the value to print, and Length,
        /// when above zero, is the fixed width that value is padded or cut to.
        /// </summary>
        private class FixedString
        {
            public string Name { get; set; }
            public int Length { get; set; }
        }

        /// <summary>
        /// True while a writer exists; it is read under the same lock that ReadConfig and Disable
        /// use when they swap the writer.
        /// </summary>
        public bool Enabled { get { lock (this) { return _writer != null; } } }
        private IPhoneSystem _phsys;
        private ICDRWriter _writer;

        /// <summary>
        /// Logging style of the current writer, with 0 meaning none, so any nonzero style read
        /// later counts as a change and builds a new writer.
        /// </summary>
        private int _style;
        private string _format_param = ""; 
        /// <summary>
        /// Template split on '^': even indexes hold literal text, and odd indexes hold field tokens
        /// that are also keys of _fields.
        /// </summary>
        private string[] _splitted_format;
        /// <summary>
        /// Keyed by the token exactly as written, so 'from-no' and 'from-no_10' are separate
        /// entries that share the value name 'from-no'.
        /// </summary>
        private Dictionary<string, FixedString> _fields = new Dictionary<string, FixedString>();
        /// <summary>
        /// Used when CDR_STRING is null or empty; each ^name^ is replaced by that field's value,
        /// the text between stays literal, and the record ends with CRLF.
        /// </summary>
        private string _default_cdr_format =
            "Call ^historyid^,^callid^,^duration^,^time-start^,^time-answered^,^time-end^,^reason-terminated^,^from-no^,^to-no^,^from-dn^,^to-dn^,^dial-no^,^reason-changed^,^final-number^,^final-dn^,^bill-rate^,^bill-cost^,^bill-name^,^chain^,^missed-queue-calls^" + "\r\n";
        private string _ts_format = "yyyy/MM/dd HH:mm:ss";
        /// <summary>
        /// When set, each billed talk time is rounded up to whole minutes before the rate is
        /// applied; the BILLINGROUNDUP notification refreshes it.
        /// </summary>
        bool _roundToMinutes = false;

        public CDR_Recorder(IPhoneSystem phsys)
        {
            _phsys = phsys;
            _roundToMinutes = phsys.GetParameterValue("BILLINGROUNDUP") == "1";

            // Subscribing before ReadConfig runs means later parameter changes reach UpdateConfig.
            _phsys.Updated += new NotificationEventHandler(this.UpdateConfig);
            ReadConfig();
        }

        /// <summary>
        /// Maps a logging style number to a writer: 1 and 2 share the file writer, 3 and 4 give the
        /// inbound and outbound TCP writers, and any other value gives null, which ReadConfig logs
        /// as an error.
        /// </summary>
        internal static ICDRWriter Create(int style)
        {
            switch (style)
            {
            case 1:
            case 2:
                return new FileCDRWriter();
            case 3:
                return new TcpInboundCDRWriter();
            case 4:
                return new TcpOutboundCDRWriter();
            default:
                return null;
            }
        }

        private void ReadConfig()
        {
            try 
            {
            // A missing CDRENABLE counts as "0", so logging stays off until the parameter is set.
            var cdrEnable = _phsys.GetParameterValue("CDRENABLE") ?? "0";
            if (cdrEnable == "0")
            {
                Disable();
                return;
            }

            var s = _phsys.GetParameterValue("CDR_LOGGING_STYLE");
            int style_param = 0;
            // A missing style leaves the current writer as it is, and only the template is
            // re-read.
            if (s != null) 
            {
                Log<CHReceiver>.Trace("[CDR] Logging style: {0}", s);
                if( Int32.TryParse (s, out style_param) )
                {
                    // if current writer exists and style has changed or cdr was inactive
                    if (_style != style_param) 
                    {
                         // destroy old CDR writer 
                        Log<CHReceiver>.Info("[CDR] logging style has changed from {0} to {1} ", _style, style_param);
                        // The old writer is shut down and the new one created inside one lock, so
                        // Enabled and the parameter forwarding in UpdateConfig see either the old
                        // writer or the new one, not one in between.
                        lock (this)
                            {
                                _style = style_param;
                                if (_writer != null)
                                    _writer.Shutdown ();
                                _writer = null;

                                // create new writer
                                _writer = Create(style_param);
                            }

                        // On a null writer the method returns before UpdateFormat, so the template
                        // is not re-read on this pass.
                        if (_writer == null)
                        {
                            Log<CHReceiver>.Error("Failed to create CDR output for style {0}", _style);
                            return;
                        }

                        // The new writer reads its settings here, once per style change; later
                        // path, size and socket changes reach it through UpdateConfigParam.
                        _writer.ReadConfig(_phsys, _style);
                    }
                }
                else
                {
                    // After an unparsable style turns logging off, execution still falls through
                    // to UpdateFormat below.
                    Disable(); // can't parse param value
                }
            }

            // read format
            UpdateFormat(_phsys.GetParameterValue("CDR_STRING"));
            }
            catch(Exception e) {
                // Any failure, including an int.Parse error on a bad width in the template, leaves
                // logging disabled.
                Log<CHReceiver>.Error("[CDR] Failed to read CDR writer's config: {0}", e.ToString());
                Disable();
            }
        }

        private void Disable()
        {
            Log<CHReceiver>.Info("[CDR] logging is turned off");
            lock (this)
            {
                if( _writer != null )
                    _writer.Shutdown ();
                _writer = null;
            }
            // Resetting the style makes the next ReadConfig treat any nonzero style as changed and
            // create a writer again.
            _style = 0;
        }

        void UpdateConfig(object sender, NotificationEventArgs e)
        {
            // Only PARAMETER updates matter; other entity names are ignored.
            if (e.EntityName == "PARAMETER")
            {
                Parameter param = e.ConfObject as Parameter;
                switch (param.Name)
                {
                    case "CDRENABLE":
                        Log<CHReceiver>.Info(" [CDR] enabled: {0}", param.Value ?? "<null>");
                        ReadConfig();
                        break;
                    case "CDR_LOGGING_STYLE":
                        Log<CHReceiver>.Trace(" [CDR] Logging style: {0}", param.Value);
                        ReadConfig();
                        break;
                    case "CDR_LOGGING_PATH":
                    case "CDR_LOGGING_FILESIZE":
                    case "CDR_TCP_SOCKET":
                        // These settings go straight to the live writer without recreating it;
                        // with no writer they are dropped.
                        lock (this) 
                        { 
                            if( _writer != null ) 
                                _writer.UpdateConfigParam (param.Name, param.Value);
                        }
                        break;
                    // A template change goes through the full ReadConfig, which also rechecks
                    // CDRENABLE and the style before UpdateFormat runs.
                    case "CDR_STRING":
                        ReadConfig();
                        break;
                    // Only the flag changes here; the writer and the template are left alone.
                    case "BILLINGROUNDUP":
                        this._roundToMinutes = param.Value == "1";
                        break;
                }
            }
        }

        /// <summary>
        /// Re-parses only when the chosen template text differs from the last one parsed. Example:
        /// "A^from-no_5^B" splits into "A", "from-no_5" and "B", and index 1 gives Name "from-no"
        /// with Length 5.
        /// </summary>
        void UpdateFormat(string prm)
        {
            string new_format = (!string.IsNullOrEmpty(prm)) ? prm : _default_cdr_format;
            if (_format_param != new_format) // update only if paramation was changed                                
            {
                _fields.Clear();
                _splitted_format = new_format.Split('^');
                for (int i = 1; i < _splitted_format.Length; i += 2)
                {
                    string k = _splitted_format[i];
                    // A token without '_' gets width 0, meaning no padding; with '_', the second
                    // part must parse as an int or int.Parse throws, and ReadConfig catches that.
                    string[] m = k.Split('_');
                    if (m.Length == 1)
                        _fields[k] = new FixedString {Name = k, Length = 0};
                    else
                        _fields[k] = new FixedString {Name = m[0], Length = int.Parse(m[1])};
                }
                // Kept only once the whole template has parsed, so a failed one is parsed again.
                _format_param = new_format;
            }
        }

        /// <summary>
        /// Skips the call when there are no segments, no writer, or no usable template; a template
        /// with no '^' splits into one piece and fails the length check.
        /// </summary>
        internal void WriteCDR(JoinedCall call, List<CallSegment> _segm_list)
        {
            if (_segm_list == null || _segm_list.Count < 1)
            {
                Log<CHReceiver>.Warn("[CDR] no segments in call");
                return;
            }

            if (_writer == null || _splitted_format == null || _splitted_format.Length < 2)
            {
                Log<CHReceiver>.Warn("[CDR] output is disabled or not configured properly.");
                return;
            }

            // The writer is opened for each record with the first segment's start time and the
            // call's primary key; if Open fails, nothing is written and the writer is not closed
            // here.
            if (!_writer.Open(_segm_list[0]._started_at, call.PrimaryKey))
            {
                Log<CHReceiver>.Error("[CDR] failed to open CDR output {0}", _writer.Name);
                return;
            }

            try
            {
                CDR_fields fields = CollectData(call, _segm_list);
                if (fields == null)
                {
                    Log<CHReceiver>.Warn("[CDR] no data collected");
                    _writer.FlushAndClose();
                    return;
                }
                var sb = new StringBuilder();
                // The loop steps two at a time: it appends the literal at i, the inner ++i moves
                // to the token, and the for's ++i moves to the next literal; when the pieces run
                // out after a literal, the inner check stops the token lookup.
                for (int i = 0; i < _splitted_format.Length; ++i)
                {
                    sb.Append(_splitted_format[i]);
                    if (++i < _splitted_format.Length)
                    {
                        var key = _splitted_format[i];
                        // Every odd-index token was stored in _fields by UpdateFormat, so this
                        // lookup finds it.
                        var value = _fields[key];
                        if (value.Length == 0)
                        {
                            sb.Append(fields[key]);
                        }
                        else
                        {
                            var v = fields[value.Name] ?? "";
                            // Example with Length 5: "1234567" becomes "12345", "12" becomes "12
                            // ", and a null value becomes five spaces.
                            v = v.PadRight(value.Length).Substring(0, value.Length);
                            sb.Append(v);
                        }
                    }
                }

                if (sb.Length > 0)
                {
                    _writer.Write(sb.ToString());
                }
            }
            catch (Exception e)
            {
                Log<CHReceiver>.Error("[CDR] exception caught in WriteCDR: {0}", e.ToString());
            }

            // Runs after a successful write and after a caught exception alike, so each opened
            // record is closed.
            _writer.FlushAndClose();
        }

        /// <summary>
        /// Commas are stripped because the default template separates fields with commas; a null
        /// display name gives an empty field.
        /// </summary>
        private string GetAsDisplayName(string dispname)
        {
            // clean out any ',' as it delimits the fields in CDR.
            return (dispname ?? "").Replace(",", null);
        }

        /// <summary>
        /// No culture is passed, so the '/' and ':' in the pattern take the current culture's
        /// separators.
        /// </summary>
        private string GetTime(DateTime dt)
        {
            return dt.ToString(_ts_format);
        }

        /// <summary>
        /// Returns null only for an empty list. Otherwise the fields known at call start come from
        /// the first segment, and the first Talking segment after it decides between the unanswered
        /// path and the answered path.
        /// </summary>
        private CDR_fields CollectData(JoinedCall call, List<CallSegment> segms)
        {
            if (segms == null || segms.Count < 1)
                return null;

            var cdr = new CDR_fields();
            var chain = "Chain: ";
            string bill_code = null;

            // Detect CallSegments with missed queue calls and remove them from common segment list
            // these segments would be handled separately from segments with regular calls
            // common segment list coming into WriteCdr() may contain call records for regular calls and ALSO missed queue calls
            List<CallSegment> cmq_Segments = segms
                .Where(mqc => mqc != null && mqc._act == CallSegment.Action.MissedQCalls)
                .ToList();

            if (cmq_Segments != null && cmq_Segments.Count() > 0)
            {
                // RemoveAll changes the list passed in, which is the same list the caller of
                // WriteCDR holds, so those segments are gone from it afterwards.
                segms.RemoveAll(missedQCall => missedQCall != null && missedQCall._act == CallSegment.Action.MissedQCalls);
            }

            /// Collect all the fields known at the start of the call

            cdr["historyid"] = call.PrimaryKey.ToString();

            // get it from the first segment
            CallSegment segm0 = segms[0];

            cdr["callid"] = segm0.SegmId;
            cdr["time-start"] = GetTime(segm0._started_at);

            RoutingPoint part = segm0._part_src;
            cdr["from-no"] = part._info.CallerNumber;

            // Only a Participant source carries a dialed number and a billing code; any other
            // routing point leaves dial-no empty.
            if (part is Participant)
            {
                Participant participant = part as Participant;
                cdr["dial-no"] = GetAsDisplayName(participant.origin_dial);
                if (!string.IsNullOrEmpty(participant.billing_code))
                {
                    // A billing code found here stops the per-segment search below, which runs
                    // only while bill_code is null.
                    cdr["bill-code"] = bill_code = participant.billing_code;
                }
            }
            else
            {
                cdr["dial-no"] = ""; // no parameter was received
                // a DN, no action
            }
            cdr["from-dn"] = part._info.DN;
            cdr["from-type"] = part._info.DNType.ToString();
            cdr["from-dispname"] = GetAsDisplayName(part._info.DisplayName);

            /// Get an Answered segment
            CallSegment segmA = null;
            // The search starts at index 1, so the first segment never counts as the answered one,
            // even if it is Talking.
            for (int i = 1; i < segms.Count; i++)
            {
                if (segms[i]._type == CallSegment.Type.Talking)
                {
                    segmA = segms[i];
                    break;
                }
            }

            // Unanswered call: to-* come from the first segment's destination and final-* from the
            // last one's, and the record returns early without duration, billing, chain or
            // missed-queue data.
            if (segmA == null)
            {
                // no actual call happened - maybe VM
                // get it from the last segment
                CallSegment segm_last = segms[segms.Count - 1];
                cdr["reason-terminated"] = segm_last._act.ToString();
                cdr["time-end"] = GetTime(segm_last._ended_at);
                cdr["to-no"] = segm0._part_dst._info.CallerNumber;
                cdr["to-dn"] = segm0._part_dst._info.DN;
                cdr["to-type"] = segm0._part_dst._info.DNType.ToString();
                cdr["to-dispname"] = GetAsDisplayName(segm0._part_dst._info.DisplayName);

                // mind changed after ringing
                if (segm0 != segm_last)
                {
                    cdr["reason-changed"] = segm0._act.ToString();
                    cdr["final-number"] = segm_last._part_dst._info.CallerNumber;
                    cdr["final-dn"] = segm_last._part_dst._info.DN;
                    cdr["final-type"] = segm_last._part_dst._info.DNType.ToString();
                    cdr["final-dispname"] = GetAsDisplayName(segm_last._part_dst._info.DisplayName);
                }
                return cdr;
            }

            /// Most of CDR entries are about actual call happened
            /// i.e. answered call, when we've already got all three parties involved
            /// 

            // Append all the qmisses, if any to the final CDR
            if (cmq_Segments != null && cmq_Segments.Count > 0)
            {
                // Example: missed DNs 101 and 102 give "101;102;", and a segment with no DN leaves
                // an empty entry between semicolons.
                cdr["missed-queue-calls"] = string.Join(";", cmq_Segments.Select(x => x?._part_dst?._info?.DN)) + ";";
            }

            CallSegment segmE = segms[segms.Count - 1];

            //Get reason-terminated segment being preceeded by the call answering
            // or not being answered by all
            //reason-terminated is the last segment basically
            cdr["reason-terminated"] = segmE._act.ToString();
            cdr["time-answered"] = GetTime(segmA._started_at);
            cdr["time-end"] = GetTime(segmE._ended_at);
            cdr["to-no"] = segmA._part_dst._info.CallerNumber;
            cdr["to-dn"] = segmA._part_dst._info.DN;
            cdr["to-type"] = segmA._part_dst._info.DNType.ToString();
            cdr["to-dispname"] = GetAsDisplayName(segmA._part_dst._info.DisplayName);

            if (segmA != segmE)
            {
                cdr["reason-changed"] = segmA._act.ToString();
                // When the last segment leads back to the first segment's caller or callee,
                // final-* take its source; otherwise they take its destination.
                if (segm0._part_src._info.DN == segmE._part_dst._info.DN || segm0._part_dst._info.DN == segmE._part_dst._info.DN)
                {
                    cdr["final-number"] = segmE._part_src._info.CallerNumber;
                    cdr["final-dn"] = segmE._part_src._info.DN;
                    cdr["final-type"] = segmE._part_src._info.DNType.ToString();
                    cdr["final-dispname"] = GetAsDisplayName(segmE._part_src._info.DisplayName);
                }
                else
                {
                    cdr["final-number"] = segmE._part_dst._info.CallerNumber;
                    cdr["final-dn"] = segmE._part_dst._info.DN;
                    cdr["final-type"] = segmE._part_dst._info.DNType.ToString();
                    cdr["final-dispname"] = GetAsDisplayName(segmE._part_dst._info.DisplayName);
                }
            }

            double total_bill = 0;
            List<Participant> done = new List<Participant>();
            RoutingPoint newcomer = null;
            // pp holds the previous pair in the chain; only segments sharing the first segment's
            // SegmId replace it and can add a newcomer.
            RPPair pp = new RPPair(segm0);

            // Each party is written as its caller number, or as its DN when the number is null,
            // followed by ';', for example "Chain: 100;200;".
            chain += (segm0._part_src._info.CallerNumber ?? segm0._part_src._info.DN);
            chain += ";";
            chain += (segm0._part_dst._info.CallerNumber ?? segm0._part_dst._info.DN);
            chain += ";";

            foreach (CallSegment s in segms)
            {
                // chain main account
                if (s != segm0 && s.SegmId == segm0.SegmId)
                {
                    RPPair np = new RPPair(s);
                    // Whatever Newcomer returns for this pair against the previous one is
                    // appended, and the last non-null result also overrides final-* after the
                    // loop.
                    RoutingPoint added = np.Newcomer(pp);
                    if (added != null)
                    {
                        newcomer = added;
                        chain += (added._info.CallerNumber ?? added._info.DN);
                        chain += ";";
                    }
                    pp = np;
                }

                // find routingpoint in participants map and compare addrs
                if (bill_code == null)
                {
                    if (s._part_src is Participant)
                    {
                        Participant participant = s._part_src as Participant;
                        if (!string.IsNullOrEmpty(participant.billing_code))
                        {
                            cdr["bill-code"] = bill_code = participant.billing_code;
                        }
                    }
                }

                // count billing data
                if (s._type == CallSegment.Type.Talking && s._part_dst is Participant)
                {
                    Participant pp1 = s._part_dst as Participant;

                    // Each destination participant is billed once, checked with List.Contains, and
                    // only when it has both a billing entry and an answer time; bill-rate and
                    // bill-name end up from the last one billed.
                    if (!done.Contains(pp1))
                    {
                        if (pp1._billing != null && pp1._answered_at != null)
                        {
                            done.Add(pp1);
                            cdr["bill-rate"] = pp1._billing.Value.Rate.ToString(CultureInfo.InvariantCulture);
                            cdr["bill-name"] = GetAsDisplayName(pp1._billing.Value.Name);
                            // Both ends are cut to whole seconds first, so sub-second parts add no
                            // fraction.
                            TimeSpan t = RoundToSeconds(pp1._end_at) - RoundToSeconds(pp1._answered_at.Value);
                            double m = t.TotalMinutes;
                            // Example: 61 s is 1.0167 min, and adding 0.999 truncates to 2;
                            // exactly 60 s gives 1.999, which truncates to 1; 0 s stays 0.
                            if( _roundToMinutes )
                                m = (long)(m + 0.999); // round to minutes - round up to next minute
                            // Math.Abs keeps each addition non-negative, even when the end time
                            // comes before the answer time.
                            total_bill += Math.Abs(m * pp1._billing.Value.Rate);
                        }
                    }
                }
            }

            // A zero total leaves bill-cost unset; otherwise it has two decimals and a '.'
            // separator, so 2 min at 0.5 gives "1.00".
            if (total_bill != 0)
            {
                cdr["bill-cost"] = total_bill.ToString("F2", CultureInfo.InvariantCulture);
            }

            if (newcomer != null)
            {
                cdr["final-number"] = newcomer._info.CallerNumber;
                cdr["final-dn"] = newcomer._info.DN;
                cdr["final-type"] = newcomer._info.DNType.ToString();
                cdr["final-dispname"] = GetAsDisplayName(newcomer._info.DisplayName);
            }
            TimeSpan dur = segmE._ended_at - segmA._started_at;
            // The hh specifier shows only the hours part, so a 25-hour span prints as "01:00:00".
            cdr["duration"] = dur.ToString(@"hh\:mm\:ss");

            cdr["chain"] = chain;

            return cdr;
        }

        /// <summary>
        /// Drops milliseconds and ticks, so 10:00:05.900 becomes 10:00:05, and the result has
        /// DateTimeKind.Unspecified.
        /// </summary>
        static DateTime RoundToSeconds(DateTime dt)
        {
            return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
        }


    }
}
