/*
 * Converts one call-history record and its ordered call-detail rows into a list of call segments
 * and a set of participants, then stores them as one joined call. Fill runs first and loads the
 * record fields, from either a string dictionary or a data reader. Proceed then reads those
 * fields. It validates the record and builds the caller and callee participants. Each detail row
 * is turned into segments kept in a map keyed by detail order, with parent links. It settles any
 * pending actions, totals ring, talk and wait time, and writes everything in one database
 * transaction. FillPartyFromCD and FindDNType classify each endpoint by looking its number up in
 * the configuration object model, and every validation failure is logged through the converter and
 * ends Proceed without writing.
 */
using Newtonsoft.Json;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using TCX.Configuration;
using CallHistoryReceiver.Autofac.Factory;

namespace CallHistoryReceiver
{
    /// <summary>
    /// Fill stores the fields of one record in this instance, and Proceed reads them later. Proceed
    /// never resets them, so its result depends on which Fill overload ran last on this instance.
    /// </summary>
    class CallHistory : ICallHistory
    {
        /// <summary>
        /// Shared converter, used for error and warning logs, for the calldetails command, for the
        /// transaction on DB and for number lookups through OM.
        /// </summary>
        CallHistoryConverter _conv;
        /// <summary>
        /// Each GetParticipant call gives a participant that Proceed then sets up as a caller, a
        /// callee, an action party or a detail-row endpoint.
        /// </summary>
        readonly IParticipantFactory _participantFactory;
        /// <summary>
        /// Invoked once per successful Proceed with "tmp" to create the call entity that
        /// participants and segments are saved against.
        /// </summary>
        readonly Func<string, JoinedCall> _joinedCallFactory;

        /// <summary>
        /// Text form of the record id. It appears in every error message and is parsed back to a
        /// long for the calldetails query.
        /// </summary>
        string _idch;
        DateTime _starttime;
        DateTime _endtime;
        /// <summary>
        /// Null means the call was never answered. With fewer than two detail rows, this chooses
        /// between Ringing followed by Talking, and a single NotAvailable segment.
        /// </summary>
        DateTime? _answertime;
        /// <summary>
        /// Used only when there are fewer than two detail rows, where it is added to the answer
        /// time or to the start time to get the end time.
        /// </summary>
        TimeSpan _duration;
        string _from_no;
        string _callerid;
        string _caller_display_name;
        string _to_no;
        string _dialednumber;
        string _group_no;
        string _line_no;
        /// <summary>
        /// When a line number is present, this decides whether it replaces the caller's DN (true)
        /// or the callee's DN (false).
        /// </summary>
        bool _is_fromoutside;
        string _recfile;
        string _billratename;
        string _billprefix;
        /// <summary>
        /// Rate and cost are attached to the callee's billing only when the cost is non-zero and
        /// the callee ends up typed as Line.
        /// </summary>
        decimal _billrate;
        decimal _billcost;

        public CallHistory (CallHistoryConverter conv, IParticipantFactory participantFactory, Func<string, JoinedCall> joinedCallFactory)
        {
            _conv = conv;
            _participantFactory = participantFactory;
            _joinedCallFactory = joinedCallFactory;
        }

        /// <summary>
        /// Set to true only after the joined call, its participants and its segments have all been
        /// written without an exception. Every early return leaves it unchanged.
        /// </summary>
        public bool Succeeded { get; set; }
        public string Id { get { return _idch; } }
        /// <summary>
        /// Numeric record id. Both Fill overloads set it, and _idch is derived from it.
        /// </summary>
        public long _idcallhistory3 { get; set; }

        #region Reading from RecDictionary

        /// <summary>
        /// Extracts field data from db-record dictionary
        /// </summary>
        /// <param name="rec"></param>
        /// <returns>true if succeeded</returns>
        public bool Fill(Dictionary<string, string> rec)
        {
            // Required keys are read with the indexer, so a missing idcallhistory3, starttime,
            // endtime or is_fromoutside throws KeyNotFoundException, which the catch turns into
            // false. Optional keys use TryGetValue.
            try
            {
                // For example, "42" gives _idcallhistory3 = 42 and _idch = "42". Text that is not
                // a number throws FormatException, which is caught below.
                _idcallhistory3 = long.Parse(rec ["idcallhistory3"]);
                _idch = _idcallhistory3.ToString ();
                _starttime = DateTime.Parse(rec["starttime"]);
                _endtime = DateTime.Parse(rec["endtime"]);

                string str;
                // A missing or empty answertime leaves _answertime unchanged, which is null on a
                // fresh instance and means not answered.
                rec.TryGetValue("answertime", out str);
                if (!string.IsNullOrEmpty(str))
                    _answertime = DateTime.Parse(str);
                // TimeSpan.Parse takes the "hh:mm:ss" form, so "00:01:30" gives 90 seconds. A
                // missing key leaves the previous value.
                if (rec.TryGetValue("duration", out str))
                    _duration = TimeSpan.Parse(str);

                // When a key is absent, TryGetValue writes null to the out field. Proceed treats
                // null and empty the same for from_no and to_no.
                rec.TryGetValue("from_no", out _from_no);
                rec.TryGetValue("callerid", out _callerid);
                rec.TryGetValue("caller_display_name", out _caller_display_name);
                rec.TryGetValue("to_no", out _to_no);
                rec.TryGetValue("dialednumber", out _dialednumber);
                rec.TryGetValue("group_no", out _group_no);
                rec.TryGetValue("line_no", out _line_no);
                // Only the exact text "t", the PostgreSQL boolean text form, counts as true.
                // Anything else, including "true", gives false.
                _is_fromoutside = (rec["is_fromoutside"] == "t");

                rec.TryGetValue("recfile", out _recfile);

                rec.TryGetValue("billratename", out _billratename);
                rec.TryGetValue("billprefix", out _billprefix);
                // decimal.Parse uses the current culture, so the decimal separator in the stored
                // text must match that culture.
                if (rec.TryGetValue("rate", out str))
                    _billrate = decimal.Parse(str);
                if (rec.TryGetValue("totalcost", out str))
                    _billcost = decimal.Parse(str);
            }
            catch (Exception x)
            {
                // Prefers the inner exception's text when there is one, so a wrapped parse error
                // is logged at its cause.
                if (x.InnerException != null)
                    _conv.Error (x.InnerException.ToString());
                else
                    _conv.Error (x.ToString());
                // Fields assigned before the failing key keep their new values. Fields after it
                // keep their old ones.
                return false;
            }
            return true;
        }
        #endregion

        #region Reading from DataReader

        /// <summary>
        /// Extracts field data from DataReader
        /// </summary>
        /// <param name="rdr"></param>
        /// <returns>true if succeeded</returns>
        public bool Fill (MyDataReader rdr)
        {
            // Only ReaderException is handled here. It carries the column name and the value that
            // was actually read.
            try
            {
                // The id is read as int and widened to long for _idcallhistory3.
                var x = rdr.GetValue<int>("idcallhistory3");
                _idcallhistory3 = x;
                _idch = x.ToString();
                _starttime = rdr.GetDateTime("starttime");
                _endtime = rdr.GetDateTime("endtime");
                // The out overload is used here, so a database NULL can leave _answertime as null
                // instead of throwing.
                rdr.GetValue("answertime", out _answertime);
                _duration = rdr.GetValue<TimeSpan>("duration");

                rdr.GetValue<string>("from_no", out _from_no);
                rdr.GetValue<string>("callerid", out _callerid);
                rdr.GetValue<string>("caller_display_name", out _caller_display_name);
                rdr.GetValue<string>("to_no", out _to_no);
                rdr.GetValue<string>("dialednumber", out _dialednumber);
                rdr.GetValue<string>("group_no", out _group_no);
                rdr.GetValue<string>("line_no", out _line_no);
                _is_fromoutside = rdr.GetValue<bool>("is_fromoutside");

                rdr.GetValue<string>("recfile", out _recfile);

                rdr.GetValue<string>("billratename", out _billratename);
                rdr.GetValue<string>("billprefix", out _billprefix);
                _billrate = rdr.GetValue<decimal> ("rate");
                _billcost = rdr.GetValue<decimal>("totalcost");
            }
            catch (MyDataReader.ReaderException e)
            {
                // Logs the column name and the CLR type name of the value received, or <N/A> when
                // no value was obtained.
                _conv.Error ("Error reading callhistory3 record({0}) field {1}, type {2}\n{3}", _idch, e._field_name,
                             e._got_value == null ? "<N/A>" : e._got_value.GetType().Name, e.InnerException.ToString());
                return false;
            }
            return true;
        }
        #endregion

        /// <summary>
        /// Processes callhistory3 record filled with Fill()
        /// </summary>
        /// <returns>TaskList</returns>
        public async Task Proceed (List<CallDetails> cds = null)
        {
            // An answer time equal to the start time is accepted. Only an answer strictly before
            // the start rejects the record.
            if (_answertime.HasValue && _starttime > _answertime.Value)
            {
                _conv.Error ("Invalid callhistory3 record({2}): start time = {0}, answer time = {1}", _starttime, _answertime.Value, _idch);
                return;
            }
            // The caller number and the destination number are both required. Either one being
            // null or empty aborts the conversion.
            if (string.IsNullOrEmpty(_from_no))
            {
                _conv.Error("Invalid callhistory3 record({0}): caller is not specified", _idch);
                return;
            }
            if (string.IsNullOrEmpty(_to_no))
            {
                _conv.Error("Invalid callhistory3 record({0}): destination is not specified", _idch);
                return;
            }

            #region Inbound leg
            // The caller leg, which becomes the source of the fallback segment.
            var psrc = _participantFactory.GetParticipant();

            psrc._info.DN = _from_no;
            // Type starts as Invalid so that FindDNType classifies the number from configuration.
            // Most of its branches only replace an Invalid type.
            psrc._info.DNType = global::CallHistory.EndpointType.Invalid;
            psrc._info.CallerNumber = _callerid;
            // Falls back to the caller id when no display name is stored.
            if (!string.IsNullOrEmpty(_caller_display_name))
                psrc._info.DisplayName = _caller_display_name;
            else
                psrc._info.DisplayName = _callerid;
            psrc._is_inbound = true;
            // Runs after the display name is set, so a configured extension replaces it with
            // "FirstName LastName", and an IVR or queue replaces it with its name.
            FindDNType(psrc);
            psrc._start_at = _starttime;
            psrc._end_at = _endtime;
            psrc._answered_at = _answertime;
            if (!string.IsNullOrEmpty(_recfile))
                psrc._recording = _recfile;
            #endregion

            #region Outbound leg
            // The callee leg. It is the destination of the fallback segment unless the first
            // detail row replaces it below.
            var pdst = _participantFactory.GetParticipant();

            pdst._info.DN = _to_no;
            pdst._info.DNType = global::CallHistory.EndpointType.Invalid;
            FindDNType(pdst);
            // Assigned after FindDNType, so the dialed number overwrites any CallerNumber that
            // FindDNType set, such as a ring group name.
            pdst._info.CallerNumber = _dialednumber;
            pdst._is_inbound = false;
            pdst._start_at = _starttime;
            pdst._end_at = _endtime;
            pdst._answered_at = _answertime;

            // A line number forces that side to type Line whatever FindDNType decided. For
            // example, an outbound call with line_no "10000" makes the callee DN "10000" and type
            // Line.
            if (!string.IsNullOrEmpty(_line_no))
            {
                if (_is_fromoutside)
                {
                    psrc._info.DN = _line_no;
                    psrc._info.DNType = global::CallHistory.EndpointType.Line;
                }
                else
                {
                    pdst._info.DN = _line_no;
                    pdst._info.DNType = global::CallHistory.EndpointType.Line;
                }
            }

            // For example, a cost of 1.20 with a callee typed Line attaches a BillingInfo with the
            // prefix, rate name and rate. A cost of 0 or an extension callee attaches none.
            if (_billcost != 0 && pdst._info.DNType == global::CallHistory.EndpointType.Line)  // don't convert CallTariff if not ExtLine
                pdst._billing = new BillingInfo(_billprefix, _billratename, decimal.ToDouble(_billrate));
            #endregion

            #region Composing segments
            // building segments map
            var segments = new Dictionary<int, List<CallSegment>>();

            // fallback if no details are present
            var cs = new CallSegment("tmp");
            // Keys in the segment map are detail orders. The fallback segment sits under key 1, so
            // a first detail row with order 1 finds it as its own segment.
            AddSegment(segments, 1, cs);
            // Ringing from the record start between caller and callee. Its action and end are
            // settled later, either by detail rows or by the single-detail branch.
            cs._type = CallSegment.Type.Ringing;
            cs._started_at = _starttime;
            cs._part_src = psrc;
            cs._part_dst = pdst;
            #endregion

            #region Reading calldetails rows
            // readind calldetails records if not specified
            // separate case is for HotDesk because its mechanics are different than others
            if (cds == null)
            {
                // The caller can supply detail rows. Otherwise they are loaded for this record
                // ordered by detailnum, and the order loop below depends on that ordering.
                cds = new List<CallDetails>();
                // reading calldetails
                var rd = await _conv.CreateCommand("SELECT * FROM calldetails WHERE idcallhistory2 = @id ORDER BY detailnum");
                // Binds the id as a long, parsed back from its text form.
                rd.Parameters.AddWithValue("id", long.Parse(_idch));
                using (var details = await rd.ExecuteReaderAsync())
                {
                    // Wraps the open reader so that CallDetails.Read can use the typed getters
                    // that throw ReaderException.
                    var k = new MyDataReader(details);
                    while (await details.ReadAsync())
                    {
                        var cd = new CallDetails();
                        try
                        {
                            // A ReaderException skips just that row after logging. Any other
                            // exception closes the reader and leaves Proceed, so nothing is
                            // written.
                            cd.Read(k);
                            cds.Add(cd);
                        }
                        catch (MyDataReader.ReaderException x)
                        {
                            _conv.Error("Exception reading calldetails: idcallhistory3 = {0}, field {1}, type {2}\n{3}", _idch, x._field_name,
                                        x._got_value == null ? "<N/A>" : x._got_value.GetType().Name, x.ToString());
                        }
                        catch (Exception x)
                        {
                            details.Close();
                            throw x;
                        }
                    }
                }
            }
            // When detail rows exist and the callee is not an external line, the fallback
            // segment's destination is rebuilt from the first detail row. A Line callee keeps its
            // billing.
            if (cds.Count > 0 && pdst._info.DNType != global::CallHistory.EndpointType.Line)
            {
                // we need Group in calldetails to define if we work with HotDesking
                var pdst1 = _participantFactory.GetParticipant();
                pdst1._info.DNType = global::CallHistory.EndpointType.Invalid;
                FillPartyFromCD(pdst1, cds[0]);
                cs._part_dst = pdst1;
            }
            #endregion

            #region Composing segments
            // composing segments
            for (int n = 0; n < cds.Count; ++n)
            {
                var cd = cds[n];
                // For example, detailnum 3 with parentdetailnum 3 or 4 is rejected, and the whole
                // call is dropped.
                if (cd._parent >= cd._order)
                {
                    _conv.Error ("Invalid calldetails record: idcallhistory3={0}: detailnum={1}, parentdetailnum={2}", _idch, cd._order, cd._parent);
                    return;
                }
                if (string.IsNullOrEmpty(cd._dn))
                {
                    _conv.Error ("Invalid calldetails record ({0}/{1}): destination is not specified", _idch, cd._id);
                    return;
                }
                // if number is empty, but dn is as same as previous record, we have 
                // self transfer, so we can take the number from previous record
                if (string.IsNullOrEmpty (cd._number) && n > 0 && !string.IsNullOrEmpty (cds [n - 1]._number) && cd._dn == cds [n - 1]._dn)
                    cd._number = cds [n - 1]._number;

                List<CallSegment> segmlist = null;
                segments.TryGetValue(cd._parent, out segmlist);
                // Last() is safe here because AddSegment never stores an empty list.
                var scs = segmlist == null ? null : segmlist.Last();
                segments.TryGetValue(cd._order, out segmlist);
                var dcs = segmlist == null ? null : segmlist.Last();

                // check sequence validity
                if (scs != null && scs._started_at > cd._start_time)
                {
                    _conv.Error ("Invalid calldetails record ({0}/{3}): wrong start times order: {1} -> {2}", _idch, scs._started_at, cd._start_time, cd._id);
                    return;
                }
                // Several branches below treat the final row differently, for example by marking
                // its Talking segment TerminatedBySrc.
                bool isLast = n + 1 == cds.Count;

                // assuming that call has been ended by dst, and last transfer 
                // has been in progress (no new callhistory record was created)
                if (cd._spec_type == 1 && dcs == null) // refering another record? RMS record!
                {
                    // in the case of remote message waiting call dest will be at previous order
                    if (segments.TryGetValue (cd._order - 1, out segmlist))
                    {
                        dcs = segmlist.Last ();
                        if (dcs != null)
                        {
                            dcs._type = CallSegment.Type.Ringing;
                            // Maps the pending failure to a forward reason: no-answer timeout,
                            // busy and not-registered each get their own, and any other action
                            // becomes unconditional.
                            switch (dcs._act)
                            {
                            case CallSegment.Action.NoAnswerTimeout:
                                dcs._act = CallSegment.Action.Fwd_NoAnswer;
                                break;
                            case CallSegment.Action.RouteBusy:
                                dcs._act = CallSegment.Action.Fwd_OnBusy;
                                break;
                            case CallSegment.Action.NotRegistered:
                            case CallSegment.Action.NoRouteExists:
                                dcs._act = CallSegment.Action.Fwd_OnNotRegistered;
                                break;
                            default:
                                dcs._act = CallSegment.Action.Fwd_Unconditional;
                                break;
                            }
                            // Convert to RMG typical presentation
                            dcs._part_act = _participantFactory.GetParticipant();
                            dcs._part_act._info.DN = dcs._part_dst._info.DN;
                            dcs._part_act._info.DNType = global::CallHistory.EndpointType.VMail;
                            dcs._part_act._start_at = dcs._ended_at;
                            // An unanswered voicemail row is treated as answered at its start, so
                            // the forward ends at the row's start time.
                            if (!cd._answer_time.HasValue)
                                cd._answer_time = cd._start_time;
                            dcs.SetFinished(cd._answer_time.Value);

                            // Talking segment from the caller to voicemail, starting where the
                            // forward ended.
                            var cs1 = new CallSegment(dcs);
                            AddSegment(segments, cd._order, cs1);
                            cs1._type = CallSegment.Type.Talking;
                            cs1._act = CallSegment.Action.TerminatedBySrc;
                            cs1._part_src = dcs._part_src;
                            cs1._part_dst = dcs._part_act;
                            cs1._started_at = dcs._ended_at;
                            // When a further row exists, its end time ends the voicemail talk.
                            if (n + 1 < cds.Count)
                                cd = cds [n + 1];
                            cs1.SetFinished (cd._end_time);
                            cs1._part_dst._end_at = cs1._ended_at;
                            // This break leaves the for loop, not a switch, so any detail rows
                            // after this one are not processed.
                            break;
                        }
                        // if Ringing segment was not found, sequence is invalid
                        _conv.Error ("Invalid calldetails record ({0}/{1}): unknown RMS sequence", _idch, cd._id);
                        return;
                    }
                }

                // Answered rows are handled only under status 6 with an answer time. Status 5,
                // status 6 without an answer, and any other status fall through to the
                // failed-branch handling below.
                switch (cd._status)
                {
                case 5: // routing loop
                    break;
                case 6: // no answer
                    if (!cd._answer_time.HasValue)
                        break; // will be done in fallthrough
                    // No parent segment exists, so the row extends its own order's Ringing
                    // segment. For the first row this is the fallback segment.
                    if (scs == null)
                    {
                        // strange way, but we intentionally convert CancelTransfer to Invite + 0sec Answer + Talking if possible
                        if (dcs == null && segments.TryGetValue (cd._order - 1, out segmlist))
                        {
                            var lastsegment = segmlist.Last ();
                            if (lastsegment.IsFinished)
                            {
                                dcs = new CallSegment (lastsegment);
                                AddSegment (segments, cd._order, dcs);
                                dcs._type = CallSegment.Type.Ringing;
                                dcs._part_src = lastsegment._part_src;
                                dcs._started_at = lastsegment._ended_at;
                            }
                        }
                        // The row can only be completed when there is a Ringing segment. Otherwise
                        // the call is dropped.
                        if (dcs == null || dcs._type != CallSegment.Type.Ringing)
                        {
                            _conv.Error ("Invalid calldetails records order: idcallhistory3={0}: detailnum={1}, parentdetailnum={2}", _idch, cd._order, cd._parent);
                            return;
                        }
                        if (dcs._type == CallSegment.Type.Ringing)
                        {
                            // The no-answer timeout placeholder becomes Connected and ends at this
                            // row's answer time.
                            if (dcs._act == CallSegment.Action.NoAnswerTimeout)
                            {
                                dcs._act = CallSegment.Action.Connected;
                                dcs.SetFinished(cd._answer_time.Value);
                                // the Connected dst will be set (or overwritten if already set) from last CDS (see below)
                                if (dcs._part_dst == null)
                                {
                                    dcs._part_dst = _participantFactory.GetParticipant();
                                    dcs._part_dst._info.DNType = global::CallHistory.EndpointType.Invalid;
                                    dcs._part_dst._is_inbound = false;
                                    dcs._part_dst._info.DN = cd._dn;
                                }
                                // The existing destination is refreshed from the row only when the
                                // DNs match. A different DN gets its own participant in the
                                // Talking segment below.
                                if (dcs._part_dst._info.DN == cd._dn)
                                    FillPartyFromCD(dcs._part_dst as Participant, cd);
                            }

                            // creating Talking segment - it lasts while Repeating
                            // and adding dest participant
                            var cs1 = new CallSegment (dcs);
                            AddSegment (segments, cd._order, cs1);
                            cs1._type = CallSegment.Type.Talking;
                            cs1._act = isLast ? CallSegment.Action.TerminatedBySrc : CallSegment.Action.NoAnswerTimeout;
                            cs1._started_at = cd._answer_time.Value;
                            cs1._ended_at = cd._end_time;
                            cs1._part_src = dcs._part_src;
                            if (dcs._part_dst._info.DN == cd._dn)
                                cs1._part_dst = dcs._part_dst;
                            else
                            {
                                cs1._part_dst = _participantFactory.GetParticipant();
                                cs1._part_dst._info.DNType = global::CallHistory.EndpointType.Invalid;
                                FillPartyFromCD(cs1._part_dst as Participant, cd);
                            }
                        }
                        continue;
                    }
                    // A parent segment exists, so this row is a transfer or a queue pickup whose
                    // destination is built from the row.
                    var pto = _participantFactory.GetParticipant();
                    pto._info.DNType = global::CallHistory.EndpointType.Invalid;
                    FillPartyFromCD(pto, cd);
                    var pfrom = scs._part_src as Participant;
                    // When the parent is Talking, the transfer decides which side stays in the
                    // call. It ends the parent at this row's start, with pto as the action party.
                    if (scs._type == CallSegment.Type.Talking)
                    {
                        var isXferDst = false;
                        // With cd._other set, the parent's destination is the transferring party
                        // when its DN equals cd._other. Without it, an extension calling a
                        // non-extension counts as a destination transfer. Queue destinations never
                        // do.
                        if (scs._part_dst._info.DNType != global::CallHistory.EndpointType.Queue)
                            isXferDst = !string.IsNullOrEmpty(cd._other) ? scs._part_dst._info.DN == cd._other :
                                            scs._part_src._info.DNType == global::CallHistory.EndpointType.Extension && scs._part_dst._info.DNType != global::CallHistory.EndpointType.Extension;
                        if (isXferDst)
                        {
                            pfrom = scs._part_dst as Participant;
                            // a < b --> a > b
                            scs._act = CallSegment.Action.ReplacedSrc;
                            scs._part_act = pto;
                        }
                        else
                        {
                            scs._act = CallSegment.Action.ReplacedDst;
                            scs._part_act = pto;
                        }
                        scs.SetFinished(cd._start_time);
                    }
                    // Queue pickup: a Ringing segment runs from row start to answer, or start plus
                    // 1 s without an answer. It is followed by a 1 s TransferDst Talking segment,
                    // both sourced from the queue. A Group one above the parent's marks them as a
                    // sub-call.
                    if (scs._part_dst._info.DNType == global::CallHistory.EndpointType.Queue)
                    {
                        // Repeat
                        var csx = new CallSegment(scs);
                        csx.SegmOrder = 1;              // Root sub-call
                        csx.Group++;
                        AddSegment(segments, cd._order, csx);
                        csx._part_src = scs._part_dst;
                        csx._part_dst = pto;
                        csx._type = CallSegment.Type.Ringing;
                        csx._act = CallSegment.Action.Connected;
                        csx._started_at = cd._start_time;
                        var t0 = cd._answer_time.HasValue ? cd._answer_time.Value : cd._start_time.AddSeconds(1);
                        csx.SetFinished(t0);

                        csx = new CallSegment(csx);
                        AddSegment(segments, cd._order, csx);
                        csx._part_src = scs._part_dst;
                        csx._part_dst = pto;
                        csx._type = CallSegment.Type.Talking;
                        csx._act = CallSegment.Action.TransferDst;
                        csx._started_at = t0;
                        csx.SetFinished(t0.AddSeconds (1));

                        // Makes the queue's parent segment the template, so the agent's Talking
                        // segment below copies its settings.
                        dcs = scs;
                    }
                    else
                    {
                        // A Ringing segment is stored only when answer time differs from start
                        // time. Otherwise this copy is never stored and only serves as the
                        // template for Talking.
                        dcs = new CallSegment(scs);
                        if (cd._start_time != cd._answer_time.Value)
                        {
                            AddSegment(segments, cd._order, dcs);
                            dcs._part_src = pfrom;
                            dcs._part_dst = pto;
                            dcs._type = CallSegment.Type.Ringing;
                            dcs._act = CallSegment.Action.Connected;
                            dcs._started_at = cd._start_time;
                            dcs.SetFinished(cd._answer_time.Value);
                        }
                    }
                    // The answered leg lasts from answer to end. Only the final row forces
                    // TerminatedBySrc. Other rows keep the action copied from the template.
                    dcs = new CallSegment(dcs);
                    AddSegment(segments, cd._order, dcs);
                    dcs._part_src = pfrom;
                    dcs._part_dst = pto;
                    dcs._type = CallSegment.Type.Talking;
                    dcs._started_at = cd._answer_time.Value;
                    dcs.SetFinished(cd._end_time);
                    if (isLast)
                        dcs._act = CallSegment.Action.TerminatedBySrc;

                    continue;
                }

                // failed branch calls
                // do not create other branches for ringgrp other than last
                if (scs != null && !isLast && scs._part_dst._info.DNType == global::CallHistory.EndpointType.GroupRA)
                    continue;
                // For example, status 2 gives RouteBusy and status 7 gives NoRouteExists. Statuses
                // 3, 5 and 6 give NoAnswerTimeout. An unlisted status keeps NotAvailable.
                var act = CallSegment.Action.NotAvailable;
                switch (cd._status)
                {
                case 1: // cancelled
                    act = CallSegment.Action.Failed_Cancelled;
                    break;
                case 2: // busy
                    act = CallSegment.Action.RouteBusy;
                    break;
                case 3: // timeout
                case 5: // rtloop
                case 6: // noanswr
                    act = CallSegment.Action.NoAnswerTimeout;
                    break;
                case 4: // notreg
                    act = CallSegment.Action.NotRegistered;
                    break;
                case 7: // noroute
                    act = CallSegment.Action.NoRouteExists;
                    break;
                }
                var pd = _participantFactory.GetParticipant();
                pd._info.DNType = global::CallHistory.EndpointType.Invalid;
                FillPartyFromCD(pd, cd);
                // failed calls to unknown destinations should not appear in routing, so we just skip it
                if (string.IsNullOrEmpty(pd._info.CallerNumber) && string.IsNullOrEmpty(pd._info.DisplayName))
                {
                    _conv.Warn("Skipped failed attempt to call unknown destination: {0}/{1}", _idch, cd._id);
                    // changing switched to grp action state
                    if (dcs != null && dcs._type == CallSegment.Type.Ringing && dcs._act == CallSegment.Action.NoAnswerTimeout)
                        dcs._act = CallSegment.Action.NotAvailable;
                    continue;
                }
                // On the final row, a Ringing parent just takes this destination as NotAvailable.
                // A Talking parent ends as a failed blind transfer at this row's start and then
                // gains the failed Ringing segment below.
                if (scs != null)
                {
                    // if xfer has been made, last destination is the final destination
                    if (isLast)
                    {
                        if (scs._type == CallSegment.Type.Ringing)
                        {
                            scs._act = CallSegment.Action.NotAvailable;
                            scs._part_dst = pd; // anyway there were no telephony connections between part_src and part_dst
                            continue;
                        }
                        scs._act = CallSegment.Action.FailedBXferOfDst;
                        scs._part_act = pd;
                        scs.SetFinished(cd._start_time);
                    }
                    // Adds a Ringing attempt from the parent's source to this row's destination,
                    // lasting from row start to row end with the mapped failure action.
                    dcs = new CallSegment(scs);
                    AddSegment(segments, cd._order, dcs);
                    dcs._type = CallSegment.Type.Ringing;
                    dcs._act = act;
                    dcs._part_src = scs._part_src;
                    dcs._part_dst = pd;
                    dcs._started_at = cd._start_time;
                    dcs.SetFinished(cd._end_time);
                    continue;
                }
                // No parent: the newest segment under this order takes the failure, its
                // destination and its end time. For the first row that segment is the fallback
                // segment.
                if (dcs != null)
                {
                    dcs._act = act;
                    dcs._part_dst = pd;
                    dcs.SetFinished(cd._end_time);
                }
            }

            // Creating call entity
            var prm = new JoinedCall.FillDataParams();
            var slist = new List<CallSegment>(); // ordered segments
            var parts = new List<RoutingPoint>(); // list of unique participants in dialog
            // Only keys 1 to cds.Count are read. This assumes detailnum values run 1..n, so with
            // rows numbered 1, 2 and 5, segments under key 5 are not collected.
            if (cds.Count > 1) // complex call
            {
                for (int x = 0; x < cds.Count; ++x)
                {
                    List<CallSegment> segmlist;
                    if (segments.TryGetValue(x + 1, out segmlist))
                    {
                        foreach (var s in segmlist)
                        {
                            // Leftover NoAnswerTimeout placeholders are resolved: ring-all targets
                            // become NotAvailable, Talking becomes TerminatedBySrc, and anything
                            // else becomes Failed_Undefined.
                            if (s._act == CallSegment.Action.NoAnswerTimeout) // action has not been specified yet
                            {
                                if (s._part_dst._info.DNType == global::CallHistory.EndpointType.GroupRA) // notavail
                                    s._act = CallSegment.Action.NotAvailable;
                                else
                                {
                                    if (s._type == CallSegment.Type.Talking)
                                        s._act = CallSegment.Action.TerminatedBySrc;
                                    else
                                        s._act = CallSegment.Action.Failed_Undefined;
                                }
                            }
                            slist.Add(s);
                        }
                    }
                }
            }
            else
            {
                // With zero or one detail row, only the fallback segment is used, and any other
                // segments created in the loop are ignored.
                slist.Add(cs);
                if (_answertime.HasValue)
                {
                    // For example, start 10:00:00, answer 10:00:05 and duration 00:02:00 give
                    // Ringing 10:00:00–10:00:05 and Talking 10:00:05–10:02:05.
                    cs._act = CallSegment.Action.Connected;
                    cs.SetFinished(_answertime.Value);
                    var cs2 = new CallSegment(cs);
                    slist.Add(cs2);
                    cs2._type = CallSegment.Type.Talking;
                    cs2._act = CallSegment.Action.TerminatedBySrc;
                    cs2._part_src = cs._part_src;
                    cs2._part_dst = cs._part_dst;
                    cs2._started_at = cs._ended_at;
                    cs2.SetFinished(cs._ended_at + _duration);
                    cs2._part_src._answered_at = cs2._part_dst._answered_at = cs2._started_at;
                    cs2._part_src._end_at = cs2._part_dst._end_at = cs2._ended_at;
                }
                else
                {
                    // Unanswered: one NotAvailable segment ending at start plus duration.
                    cs._act = CallSegment.Action.NotAvailable;
                    cs.SetFinished(_starttime + _duration);
                }
            }
            #endregion

            // Last sanity check
            if (slist.Count < 1)
            {
                _conv.Error ("Empty segments list: idcallhistory3={0}", _idch);
                return;
            }
            prm._start_time = slist[0]._started_at;
            prm._end_time = slist[0]._ended_at;
            prm._is_answered = false;
            // Renumbers SegmOrder 1..n in list order and raises every Group by one. The queue
            // sub-call segments therefore stay one Group above their parent.
            var maxsegmord = 0;
            foreach (var s in slist)
            {
                s.Group++;
                s.SegmOrder = ++maxsegmord;
                // Each segment needs both parties, a non-Zero type, and set start and end times.
                // One bad segment drops the whole call.
                if (s._part_src == null || s._part_dst == null || s._type == CallSegment.Type.Zero || s._started_at.Ticks == 0 || s._ended_at.Ticks == 0)
                {
                    _conv.Error ("Invalid segment produced: idcallhistory3={0}: ord={1} src={2} dst={3} [{4}..{5}] type={6} act={7}",
                        _idch, s.SegmOrder, s._part_src == null ? "<null>" : s._part_src.ToString(), s._part_dst == null ? "<null>" : s._part_dst.ToString(),
                                 s._started_at, s._ended_at, s._type.ToString(), s._act.ToString());
                    return;
                }
                // Participants are de-duplicated with List.Contains, so a participant shared
                // across segments is saved once.
                if (!parts.Contains(s._part_src))
                    parts.Add(s._part_src);
                if (!parts.Contains(s._part_dst))
                    parts.Add(s._part_dst);
                if (s._part_act != null && !parts.Contains(s._part_act))
                    parts.Add(s._part_act);

                if (s._started_at < prm._start_time)
                    prm._start_time = s._started_at;
                if (s._ended_at > prm._end_time)
                    prm._end_time = s._ended_at;

                // ringing and talking operations
                if (!prm._talk_dur.HasValue)
                {
                    if (s._type == CallSegment.Type.Ringing)
                    {
                        var _ring_dur = s._ended_at - s._started_at;
                        // Negative spans are clipped to zero for ringing and for the first Talking
                        // segment.
                        if (_ring_dur.Ticks < 0) _ring_dur = new TimeSpan(0);
                        if (prm._ring_dur.HasValue)
                            prm._ring_dur += _ring_dur;
                        else
                            prm._ring_dur = _ring_dur;
                    }
                    else if (s._type == CallSegment.Type.Talking)
                    {
                        var _t_dur = s._ended_at - s._started_at;
                        prm._talk_dur = _t_dur.Ticks > 0 ? _t_dur : new TimeSpan(0);
                        if (s._part_dst._info.DNType == global::CallHistory.EndpointType.Queue)
                            prm._wait_dur = prm._talk_dur;
                        // A call counts as answered once total talk time is positive and a Talking
                        // segment reaches an extension, line, fax, paging group or direct SIP
                        // endpoint.
                        if (!prm._is_answered && prm._talk_dur.Value.Ticks > 0 && (
                                s._part_dst._info.DNType == global::CallHistory.EndpointType.Extension ||
                                s._part_dst._info.DNType == global::CallHistory.EndpointType.Line ||
                                s._part_dst._info.DNType == global::CallHistory.EndpointType.Fax ||
                                s._part_dst._info.DNType == global::CallHistory.EndpointType.PagingGroup ||
                                s._part_dst._info.DNType == global::CallHistory.EndpointType.DirSip)
                           )
                            prm._is_answered = true;
                    }
                }
                else if (s._type == CallSegment.Type.Talking)
                {
                    var dt = s._ended_at - s._started_at;
                    if (dt.Ticks > 0)
                        prm._talk_dur += dt;
                    // When the first Talking segment did not go to a queue, _wait_dur is still
                    // null, and lifted nullable addition keeps it null.
                    if (dt.Ticks > 0 && s._part_dst._info.DNType == global::CallHistory.EndpointType.Queue)
                        prm._wait_dur += dt;
                    if (!prm._is_answered && prm._talk_dur.Value.Ticks > 0 && (
                            s._part_dst._info.DNType == global::CallHistory.EndpointType.Extension ||
                            s._part_dst._info.DNType == global::CallHistory.EndpointType.Line ||
                            s._part_dst._info.DNType == global::CallHistory.EndpointType.Fax ||
                            s._part_dst._info.DNType == global::CallHistory.EndpointType.PagingGroup ||
                            s._part_dst._info.DNType == global::CallHistory.EndpointType.DirSip)
                       )
                        prm._is_answered = true;
                }
            }
            // Writes the joined call first, then each participant, then each segment with its
            // SegmOrder. All of them are passed the same jc.
            var jc = _joinedCallFactory.Invoke("tmp");
            await _conv.DB.BeginTransaction();
            try
            {
                await jc.ExecuteAsync(_conv.DB, prm);
				
                foreach (var rp in parts)
                    await rp.SaveToDB(_conv.DB, jc);
				
                foreach (var cs1 in slist)
                    await cs1.SaveToDB(_conv.DB, jc, cs1.SegmOrder);
				
                Succeeded = true;
            }
            catch (Exception x)
            {
                // Any write failure cancels the transaction and is logged, and Succeeded stays
                // false. EndTransaction is still called in both paths.
                await _conv.DB.CancelTransaction();
				
                _conv.Error ("Failed to write converted records for idcallhistory3={0}", _idch);
                _conv.Error ("Exception:\n{0}", x.ToString());
            }
            await _conv.DB.EndTransaction();
        }

        /// <summary>
        /// Creates the list for a key on first use, so stored lists always have at least one
        /// segment, which the Last() calls in Proceed rely on.
        /// </summary>
        void AddSegment (Dictionary<int, List<CallSegment>> segments, int key, CallSegment cs)
        {
            List<CallSegment> list;
            if (!segments.TryGetValue (key, out list))
            {
                list = new List<CallSegment> ();
                segments.Add (key, list);
            }
            list.Add (cs);
        }

        /// <summary>
        /// Ensures the segment has a destination participant, then fills it from the detail row.
        /// </summary>
        void SetDest (CallSegment cs, CallDetails cd)
        {
            if (cs._part_dst == null)
                cs._part_dst = _participantFactory.GetParticipant ();
            FillPartyFromCD (cs._part_dst as Participant, cd);
        }

        /// <summary>
        /// Spec types 1, 2 and 5 preset VMail, Queue and GroupRA. A non-zero bill rate then forces
        /// Line, so spec type 2 with rate 0.05 becomes Line. FindDNType only fills defaults around
        /// a preset type.
        /// </summary>
        void FillPartyFromCD (Participant p, CallDetails cd)
        {
            p._info.DN = cd._dn;
            switch (cd._spec_type)
            {
            case 1: // Voicemail
                p._info.DNType = global::CallHistory.EndpointType.VMail;
                break;
            case 2:
                p._info.DNType = global::CallHistory.EndpointType.Queue;
                break;
            case 5:
                p._info.DNType = global::CallHistory.EndpointType.GroupRA;
                break;
            }
            if (cd._bill_rate != 0)
                p._info.DNType = global::CallHistory.EndpointType.Line;
            FindDNType (p);
            // Row values fill only what FindDNType left empty. For example, a ring group name set
            // as CallerNumber is kept and copied to DisplayName.
            if (string.IsNullOrEmpty (p._info.CallerNumber))
                p._info.CallerNumber = cd._number;
            if (string.IsNullOrEmpty (p._info.DisplayName))
                p._info.DisplayName = p._info.CallerNumber;
            p._start_at = cd._start_time;
            p._answered_at = cd._answer_time;
            p._end_at = cd._end_time;
            // Uses the row's own prefix, rate name and rate, separate from the record-level
            // billing on the callee.
            if (cd._bill_rate != 0)
                p._billing = new BillingInfo (cd._bill_prefix, cd._bill_ratename, decimal.ToDouble (cd._bill_rate));
        }

        /// <summary>
        /// Looks the DN up in configuration and disposes the result. Most branches set a type only
        /// while it is Invalid and set a display name only when the type matches that kind, so a
        /// preset type from a detail row survives.
        /// </summary>
        void FindDNType (Participant p)
        {
            using (var dn = _conv.OM.GetDNByNumber (p._info.DN))
            {
                if (dn == null)
                {
                    // Unknown numbers are guessed by length: "101" becomes Extension and
                    // "0123456789" becomes Line. A preset type is left alone.
                    if (p._info.DNType == global::CallHistory.EndpointType.Invalid)
                        if (p._info.DN.Length < 6)
                            p._info.DNType = global::CallHistory.EndpointType.Extension;
                        else
                            p._info.DNType = global::CallHistory.EndpointType.Line;
                    return;
                }
                var e = dn as Extension;
                if (e != null)
                {
                    if (p._info.DNType == global::CallHistory.EndpointType.Invalid)
                        p._info.DNType = global::CallHistory.EndpointType.Extension;
                    if (p._info.DNType == global::CallHistory.EndpointType.Extension)
                        p._info.DisplayName = e.FirstName + " " + e.LastName;
                    return;
                }
                // ExternalLine
                if (dn is ExternalLine)
                {
                    if (p._info.DNType == global::CallHistory.EndpointType.Invalid)
                        p._info.DNType = global::CallHistory.EndpointType.Line;
                    return;
                }
                // IVR
                var l = dn as IVR;
                if (l != null)
                {
                    if (p._info.DNType == global::CallHistory.EndpointType.Invalid)
                        p._info.DNType = global::CallHistory.EndpointType.Ivr;
                    if (p._info.DNType == global::CallHistory.EndpointType.Ivr)
                        p._info.DisplayName = l.Name;
                    return;
                }
                // Queue
                var q = dn as Queue;
                if (q != null)
                {
                    if (p._info.DNType == global::CallHistory.EndpointType.Invalid)
                        p._info.DNType = global::CallHistory.EndpointType.Queue;
                    if (p._info.DNType == global::CallHistory.EndpointType.Queue)
                        p._info.DisplayName = q.Name;
                    return;
                }
                // Ring Group
                var r = dn as RingGroup;
                if (r != null)
                {
                    // Both Invalid and GroupRA are reclassified from the group's actual strategy,
                    // so spec type 5 on a hunt group becomes GroupH. The group name becomes
                    // CallerNumber.
                    if (p._info.DNType == global::CallHistory.EndpointType.Invalid || p._info.DNType == global::CallHistory.EndpointType.GroupRA)
                    {
                        p._info.CallerNumber = r.Name;
                        switch (r.RingStrategy)
                        {
                        case StrategyType.Hunt:
                            p._info.DNType = global::CallHistory.EndpointType.GroupH;
                            break;
                        case StrategyType.RingAll:
                            p._info.DNType = global::CallHistory.EndpointType.GroupRA;
                            break;
                        case StrategyType.Paging:
                            p._info.DNType = global::CallHistory.EndpointType.PagingGroup;
                            break;
                        }
                    }
                    return;
                }
                // Fax
                var f = dn as FaxExtension;
                if (f != null)
                {
                    if (p._info.DNType == global::CallHistory.EndpointType.Invalid)
                        p._info.DNType = global::CallHistory.EndpointType.Fax;
                    if (p._info.DNType == global::CallHistory.EndpointType.Fax)
                        p._info.DisplayName = "Fax(" + p._info.DN + ")";
                    return;
                }
                // Conference
                var c = dn as ConferencePlaceExtension;
                if (c != null)
                {
                    if (p._info.DNType == global::CallHistory.EndpointType.Invalid)
                        p._info.DNType = global::CallHistory.EndpointType.ConfPlace;
                    if (p._info.DNType == global::CallHistory.EndpointType.ConfPlace)
                        p._info.DisplayName = "Conference(" + p._info.DN + ")";
                    return;
                }
                // specialmenu
                var mm = dn as SpecialMenu;
                if (mm != null)
                {
                    // Special menus and park extensions set their type unconditionally, overriding
                    // any preset type.
                    p._info.DNType = global::CallHistory.EndpointType.VMail;
                    return;
                }
                // parkextension
                var px = dn as ParkExtension;
                if (px != null)
                {
                    p._info.DNType = global::CallHistory.EndpointType.ParkOrb;
                    p._info.DisplayName = "ParkExt." + p._info.DN;
                    return;
                }

                // A configured DN of any other kind resets the type to Invalid, even when a type
                // was preset.
                p._info.DNType = global::CallHistory.EndpointType.Invalid;
            }
        }
    }
}
