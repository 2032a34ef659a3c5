/*
 * Models the points a call passes through, saved as rows of cl_participants linked to a JoinedCall
 * and to the saved PartyInfo. The base class carries the party, its timing and its status. Target
 * and Route add the originating party id. Route also keeps the target party id and the dialed
 * string, which RPPair uses to pair endpoints. Participant adds caller details and billing.
 * SaveToDB logs through the overridable LogIt and then executes the record with the call, and
 * CleanUp drops held references.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Npgsql;
using NpgsqlTypes;
using Newtonsoft.Json;
using GenericUtilsNet;
using CallHistoryReceiver.Autofac.Factory;

namespace CallHistoryReceiver
{
    /// <summary>
    /// пары CallSegment угадываются по "соседству" RoutingPoint'ов
    /// RoutingPoint бывают трёх видов: Route, Target &amp; Participant
    /// </summary>
    class RoutingPoint : DBRecord
    {
        /// <summary>
        /// участник или адрес перенаправления
        /// </summary>
        public PartyInfo _info;

        /// <summary>
        /// участник, инициировавший этот RP
        /// </summary>
        public string _originator;

        public string _replaced_by;
        public string _routed_to;
        public DateTime _start_at;
        public DateTime? _answered_at;
        public DateTime _end_at;
        public bool _is_inbound;
        public bool _is_connected; // Данный участник находится в разговоре
        public EndStatus _end_status = EndStatus.Cancelled;
        public FwdCause _fwd_cause;
        /// <summary>
        /// The failure code lives on the party info, so points sharing one PartyInfo share it.
        /// </summary>
        internal FailCode _fail_code { get { return _info.Failure; } }

        // Global recording information
        public string _recording;
        /// <summary>
        /// The copy constructor copies neither this list nor _recording, so a copy starts without
        /// recordings.
        /// </summary>
        internal List<PbxCall.Recording> RecordingList { get; } = new List<PbxCall.Recording>();

        [JsonConstructor]
        public RoutingPoint() : base("cl_participants") { }

        /// <summary>
        /// _info is copied as a reference, so the copy and the source share one PartyInfo, and a
        /// change through either is seen by both.
        /// </summary>
        public RoutingPoint(RoutingPoint rp) : base("cl_participants")
        {
            _info = rp._info;
            _originator = rp._originator;
            _replaced_by = rp._replaced_by;
            _routed_to = rp._routed_to;
            _start_at = rp._start_at;
            _answered_at = rp._answered_at;
            _end_at = rp._end_at;
            _is_inbound = rp._is_inbound;
            _is_connected = rp._is_connected;
            _end_status = rp._end_status;
            _fwd_cause = rp._fwd_cause;
        }

        /// <summary>
        /// An empty caller number is replaced by the DN; start and end both begin at the event
        /// time.
        /// </summary>
        public RoutingPoint(CHEvent evt) : base("cl_participants")
        {
            _info = evt.Party;
            if (string.IsNullOrEmpty(_info.CallerNumber))
            {
                _info.CallerNumber = _info.DN;
            }
            _start_at = evt.Timestamp;
            _end_at = evt.Timestamp;
        }

        public RoutingPoint(CHEvent evt, string prefix, IPartyInfoFactory partyFactory) : base("cl_participants")
        {
            _info = partyFactory.GetParty(evt, prefix);
            if (string.IsNullOrEmpty(_info.CallerNumber))
            {
                _info.CallerNumber = _info.DN;
            }
            _start_at = evt.Timestamp;
            _end_at = evt.Timestamp;
        }
        
        /// <summary>
        /// Placeholder end-of-call point: its party has DN "EndCall", type EndCall and a random
        /// non-negative UID not taken from any event.
        /// </summary>
        public RoutingPoint(IPartyInfoFactory partyFactory) : base("cl_participants")
        {
            _info = partyFactory.GetParty();
            _info.DN = "EndCall";
            _info.DNType = global::CallHistory.EndpointType.EndCall;
            _info.UID = new Random().Next().ToString();
        }

        internal virtual Int64 getEndStatus()
        {
            return (Int64)_end_status;
        }

        /// <summary>
        /// The party is saved first so its row exists for the info_id link; arg is the JoinedCall
        /// given to SaveToDB, and any other object yields null. answer_time and recording_url are
        /// written only when present.
        /// </summary>
        internal override async Task OnFillData(IDBAccess db, object arg)
        {
            JoinedCall call = arg as JoinedCall;

            Params["call_id"] = new DBLink(call);
            if (_info != null)
            {
                await _info.SaveToDB(db);
                Params["info_id"] = new DBLink(_info);
            }
            Params["role"] = DBValue.From((Int64)_info.PartyType);
            Params["is_inbound"] = DBValue.From(_is_inbound);
            Params["end_status"] = DBValue.From(getEndStatus());
            Params["forward_reason"] = DBValue.From((Int64)_fwd_cause);
            // A failure code of value 0 is stored as 1.
            Params["failure_reason"] = DBValue.From((int)_fail_code + 1L); // смещаем на единицу
            Params["start_time"] = DBValue.From(_start_at);
            if (_answered_at.HasValue)
            {
                Params["answer_time"] = DBValue.From(_answered_at.Value);
            }
            Params["end_time"] = DBValue.From(_end_at);
            if (!string.IsNullOrEmpty(_recording))
            {
                Params["recording_url"] = DBValue.From(_recording, 511);
            }
        }

        internal virtual async Task<bool> SaveToDB(IDBAccess db, JoinedCall call)
        {
            LogIt();
            return await ExecuteAsync(db, call);
        }

        internal virtual void LogIt()
        {
            Log<CHReceiver>.Trace("   * Routing point {0}", _info);
        }

        internal string Uid { get { return _info.UID; } }

        public override string ToString()
        {
            return "RP " + Uid + "{" + _info.DN + "}";
        }

        /// <summary>
        /// Uid and ToString read _info, so use them before this call.
        /// </summary>
        internal virtual void CleanUp()
        {
            _info = null;
        }
    }

    class Target : RoutingPoint
    {
        /// <summary>
        /// The originator comes from the unprefixed orig.party.id parameter; the prefixed
        /// constructor leaves _originator unset.
        /// </summary>
        public Target(CHEvent evt) : base(evt)
        {
            _originator = evt.GetStringParam("orig.party.id");
        }

        public Target(CHEvent evt, string prefix, IPartyInfoFactory partyFactory) : base(evt, prefix, partyFactory)
        {
        }

        public Target(string orig, IPartyInfoFactory partyFactory) : base(partyFactory) { _originator = orig; }

        internal override async Task<bool> SaveToDB(IDBAccess db, JoinedCall call)
        {
            return await base.SaveToDB(db, call);
        }

        internal override void LogIt()
        {
            Log<CHReceiver>.Trace("   * Target {0}; originated by {1}", _info, _originator);
        }

        public override string ToString()
        {
            return "Tgt " + Uid + "{" + _info.DN + "}[" + _fail_code.ToString() + "/" + _fwd_cause.ToString() + "]";
        }
    }

    class Route : RoutingPoint
    {
        /// <summary>
        /// Party id of the target this route leads to; RPPair.is_same compares it with the UID of a
        /// LineSet point to treat both as one endpoint.
        /// </summary>
        internal string _target_puid;
        internal string _dialed;

        public RoutingPoint _target_rp;

        public Route(CHEvent evt) : base(evt)
        {
            _originator = evt.GetStringParam("orig.party.id");
            _target_puid = evt.GetStringParam("target.party.id");
            _dialed = evt.GetStringParam("ep.dialed");
        }

        internal override async Task<bool> SaveToDB(IDBAccess db, JoinedCall call)
        {
            return await base.SaveToDB(db, call);
        }

        internal override void LogIt()
        {
            Log<CHReceiver>.Trace("Route {0}; originated by {1} for Target {2}", _info, _originator, _target_puid);
        }

        public override string ToString()
        {
            return "Rt " + Uid + "{" + _info.DN + "}[" + _fail_code.ToString() + "/" + _fwd_cause.ToString() + "]";
        }

        internal override void CleanUp()
        {
            base.CleanUp();
            _target_rp = null;
        }
    }

    class Participant : RoutingPoint
    {
        internal string origin_number;
        internal string origin_dispname;
        internal string origin_dial;
        internal string target_dialed;
        internal string billing_code;
        internal BillingInfo? _billing = null;
        internal string _target_puid;

        /// <summary>
        /// Caller details come from the unprefixed number, disp_name, target and did_number
        /// parameters; the DID number is written onto the party info.
        /// </summary>
        public Participant(CHEvent evt) : base(evt)
        {
            origin_number = evt.GetStringParam("number");
            origin_dispname = evt.GetStringParam("disp_name");
            origin_dial = evt.GetStringParam("target");
            _info.DIDNumber = evt.GetStringParam("did_number");
        }

        /// <summary>
        /// The copy shares the route's PartyInfo, so setting PartyType here also changes it for the
        /// route; the target party id is kept for RPPair matching.
        /// </summary>
        public Participant(Route rt) : base(rt)
        {
            _info.PartyType = ePartyType.Participant;
            _target_puid = rt._target_puid;
        }

        /// <summary>
        /// Copies a fresh EndCall placeholder, so the participant gets its own EndCall party with a
        /// random UID.
        /// </summary>
        public Participant(IPartyInfoFactory partyFactory) : base(new RoutingPoint(partyFactory))
        {
            _info.PartyType = ePartyType.Participant;
        }

        /// <summary>
        /// Billing columns are written only when answered, billed and with positive talk time from
        /// answer to end; cost is the absolute value of minutes times rate, e.g. 90 s at rate 0.2
        /// gives 1.5 × 0.2 = 0.3. billing_group is written in every case.
        /// </summary>
        internal override async Task OnFillData(IDBAccess db, object arg)
        {
            await base.OnFillData(db, arg);

            if (_answered_at.HasValue)
            {
                TimeSpan ts = _end_at - _answered_at.Value;
                if (_billing.HasValue && ts.TotalSeconds > 0)
                {
                    Params["billing_code"] = DBValue.From(_billing.Value.Prefix, 20);
                    Params["billing_ratename"] = DBValue.From(_billing.Value.Name, 255);
                    Params["billing_rate"] = DBValue.From(Math.Abs(_billing.Value.Rate));
                    double cost = Math.Abs(ts.TotalSeconds / 60 * _billing.Value.Rate);
                    Params["billing_cost"] = DBValue.From(cost, 0.01);
                    Params["billing_duration"] = DBValue.From(ts);
                }
            }
            Params["billing_group"] = DBValue.From(billing_code, 255);
        }

        internal override async Task<bool> SaveToDB(IDBAccess db, JoinedCall call)
        {
            return await base.SaveToDB(db, call);
        }

        internal override void LogIt()
        {
            Log<CHReceiver>.Trace(
                "   * Participant {0}{1}",
                _info,
                (_answered_at.HasValue) ?
                "; answered at " + _answered_at.Value.ToLocalTime().ToString() :
                "; not answered");
        }

        public override string ToString()
        {
            return "Party " + Uid + "{" + _info.DN + "}";
        }

        /// <summary>
        /// A null billing result leaves the billing columns unwritten.
        /// </summary>
        internal void SetBilling(CallFlowParser parser, string dial)
        {
            target_dialed = dial;
            _billing = parser.FindBilling(dial);
        }

        internal override void CleanUp()
        {
            base.CleanUp();
            _billing = null;
        }
    }
}
