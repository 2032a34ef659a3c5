/*
 * Represents one leg of a call between a source and a destination participant, with its times,
 * outcome type and action, stored as a row of the cl_segments table. A segment created from a
 * previous one keeps its group and call id and takes the next order number, so a call's segments
 * form a chain. Finishing methods record the end time only once. At save time the group is looked
 * up from the owning joined call and the order is supplied by the caller, then both are written
 * with the participant links.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using GenericUtilsNet;
using Npgsql;
using Newtonsoft.Json;
using CallHistory;
using System.Security.Cryptography.X509Certificates;
using TCX.Configuration;

namespace CallHistoryReceiver
{
    internal class CallSegment : DBRecord
    {
        /// <summary>
        /// Values from 100 upward are failure kinds; the number is stored as the segment's type
        /// column.
        /// </summary>
        public enum Type
        {
            Zero = 0,
            Ringing = 1,
            Talking = 2,
            Failed = 100,
            Failed_NoAnswer = 101,
            Failed_Busy = 102,
            Failed_NotAvailable = 103,
            Failed_Cancelled = 104,
            Failed_Prohibited = 105
        }

        /// <summary>
        /// Numbering groups actions: low values are call events, 100s are forward reasons and 400s
        /// are failures. The numeric value is what gets stored in action_id.
        /// </summary>
        public enum Action
        {
            None = 0,
            Connected = 1,
            PickedUp = 2,
            Cancelled = 3,
            FailedResrved = 4,
            TerminatedBySrc = 5,
            TerminatedByDst = 6,
            FailedBXferOfSrc = 7,
            FailedBXferOfDst = 8,
            ReplacedSrc = 9,
            ReplacedDst = 10,
            TransferSrc = 11,
            TransferDst = 12,
            QFwdToDNA = 13,
            BargedIn = 14,
            MissedQCalls = 15,

            Forwarded = 100,
            Fwd_NoAnswer = 101,
            Fwd_OnBusy = 102,
            Fwd_OnNotRegistered = 103,
            Fwd_Unconditional = 104,
            Fwd_ByCallerID = 105,
            Fwd_ByDestinationID = 106,
            Fwd_OnTransferToBusy = 107,
            Fwd_Deflected = 108,

            Failed = 400,
            DialCodeService = 401,
            CallerNotFound = 402,
            CallerDisabled = 403,
            CallerForbidden = 404,
            CallerBlacklisted = 405,
            LicenseLimit = 406,
            SrcLineBusy = 407,
            TargetNotFound = 408,
            TerminatedByRule = 409,
            FeatureDisabled = 410,
            ForwardingLoop = 411,
            TargetBusy = 412,
            NoAnswerTimeout = 413,
            UserTerminated = 414,
            NotAvailable = 415,
            NotRegistered = 416,
            NoRouteExists = 417,
            Failed_Cancelled = 418,
            Redirected = 419,
            ServerError = 420,
            RouteBusy = 421,
            RouteNotFound = 422,
            RouteDisabled = 423,
            NotSpecified = 424,
            TargetDisabled = 425,
            ExternalCallDisabled = 426,
            PINProtected = 427,
            ForwardEndsCall = 428,
            PickupOfConnectedLeg = 429,
            FwdFailedNoOutboundRule = 430,
            ExternalCallForbiddenNow = 431,
            ExternalCallDirectionForbidden = 432,
            InvalidDialCode = 433,
            Failed_Undefined = 434
        }

        /// <summary>
        /// Group and SegmOrder are overwritten by SaveToDB with the joined call's group and the
        /// caller's order.
        /// </summary>
        public int Group;
        public int SegmOrder;
        public RoutingPoint _part_src;
        public RoutingPoint _part_dst;
        public RoutingPoint _part_act;
        public DateTime _started_at;
        public DateTime _ended_at;
        public Type _type;
        public Action _act;

        // internal
        internal string SegmId => _pbx_callid;
        internal bool IsFinished => _finished;
        private bool _finished;
        private string _pbx_callid;

        /// <summary>
        /// Parameterless constructor for JSON deserialization; it leaves the call id unset.
        /// </summary>
        [JsonConstructor]
        public CallSegment() : base( "cl_segments" ) { }

        public CallSegment( string pbx_cid ) : base( "cl_segments" )
        {
            Group = 0; SegmOrder = 1;
            _pbx_callid = pbx_cid;
        }

        /// <summary>
        /// Carries over the group and call id and takes the next order number; participants, times,
        /// type and action start empty.
        /// </summary>
        public CallSegment( CallSegment prev ) : base( "cl_segments" )
        {
            Group = prev.Group;
            SegmOrder = prev.SegmOrder + 1;
            _pbx_callid = prev._pbx_callid;
        }

        /// <summary>
        /// Compares by reference and can replace the same participant in more than one role.
        /// </summary>
        public void ReplaceParticipant( Participant who, Participant replacement )
        {
            if ( _part_src == who ) _part_src = replacement;
            if ( _part_dst == who ) _part_dst = replacement;
            if ( _part_act == who ) _part_act = replacement;
        }

        /// <summary>
        /// Only the first finish counts; later calls keep the original end time.
        /// </summary>
        public void SetFinished( DateTime dt )
        {
            if ( _finished ) return;
            _finished = true;
            _ended_at = dt;
        }

        /// <summary>
        /// A terminator other than the source, including null, is recorded as TerminatedByDst.
        /// </summary>
        public void SetTerminated( DateTime when, RoutingPoint by_whom )
        {
            if ( _finished ) return;
            _finished = true;
            _ended_at = when;
            _act = ( _part_src == by_whom ) ? Action.TerminatedBySrc : Action.TerminatedByDst;
        }

        /// <summary>
        /// Drops participant references once the segment is no longer needed.
        /// </summary>
        public void CleanUp()
        {
            _part_src = _part_dst = _part_act = null;
        }

        private struct FillDataArgs { public JoinedCall joinedCall; public int order; }


        /// <summary>
        /// A missing source or destination prints as "????". Times use local time, for example
        /// "Seg[0/#1] a(100)=&gt;b(200) (10:00:01.000..10:00:05.500) Talking TerminatedBySrc".
        /// </summary>
        public override string ToString()
        {
            string res = string.Format( "Seg[{0}/#{1}] ", Group, SegmOrder );

            if ( _part_src != null ) res += _part_src.Uid + "(" + _part_src._info.CallerNumber + ")";
            else res += "????";
            res += "=>";
            if ( _part_dst != null ) res += _part_dst.Uid + "(" + _part_dst._info.CallerNumber + ")";
            else res += "????";

            res += string.Format( " ({0}..{1})", _started_at.ToLocalTime().ToString( "HH:mm:ss.fff" ), _ended_at.ToLocalTime().ToString( "HH:mm:ss.fff" ) );
            res += " " + _type.ToString();
            res += " " + _act.ToString();
            if ( _part_act != null ) res += " by " + _part_act.Uid + "(" + _part_act._info.CallerNumber + ")";
            return res;
        }

        /// <summary>
        /// arg must be a FillDataArgs, or the cast throws. Enums are stored as their numeric
        /// values. action_party_id is set only when an acting party exists.
        /// </summary>
        internal override Task OnFillData( IDBAccess db,object arg )
        {
            FillDataArgs args = (FillDataArgs)arg;
            Params["call_id"] = new DBLink( args.joinedCall );
            Params["seq_order"] = DBValue.From( (long)args.order );
            Params["seq_group"] = DBValue.From( (long)Group );
            Params["src_part_id"] = new DBLink( _part_src );
            Params["dst_part_id"] = new DBLink( _part_dst );
            Params["start_time"] = DBValue.From( _started_at );
            Params["end_time"] = DBValue.From( _ended_at );
            Params["type"] = DBValue.From( (long)_type );
            Params["action_id"] = DBValue.From( (long)_act );

            if ( _part_act != null ) Params["action_party_id"] = new DBLink( _part_act );
            return Task.CompletedTask;
        }

        /// <summary>
        /// Looks up the group from the joined call by this segment's call id and takes the given
        /// order, then passes both objects in the FillDataArgs form that OnFillData unpacks.
        /// </summary>
        internal Task<bool> SaveToDB( IDBAccess db, JoinedCall joinedCall, int order )
        {
            Group = (int)joinedCall.GetSegmentsGroup( _pbx_callid );
            SegmOrder = order;
            Log<CHReceiver>.Info( " #{0}: {1}",order, ToString() );
            return ExecuteAsync( db, new FillDataArgs { joinedCall = joinedCall, order = order } );
        }
    }
}
