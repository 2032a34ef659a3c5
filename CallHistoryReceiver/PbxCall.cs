/*
 * Rebuilds the history of one PBX call from its timestamped events into an ordered list of call
 * segments, each a ringing or talking leg between a source and a destination routing point, closed
 * with an action such as connected, forwarded, failed, replaced or transferred. Events are queued
 * in time order by AddEvent, and Process later replays and removes them. Each event type has a
 * handler that reads the event's prefixed parameters, resolves parties through the shared joined
 * call, and closes the latest matching segment before opening the next one. An attended transfer
 * spans two events and is held in a pending request between them. Segments can move between PBX
 * calls of the same joined call. Recordings are attached to talking segments and can save
 * themselves to the database, and SaveToDB writes the segments in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CallHistory;
using GenericUtilsNet;
using Npgsql;

namespace CallHistoryReceiver
{
    /// <summary>
    /// Holds the event queue, the segment list and the recordings of one PBX call. Parties are not
    /// stored here but looked up and registered through the joined call, which several PBX calls
    /// share.
    /// </summary>
    class PbxCall
    {
        /// <summary>
        /// Identifier of this PBX call. Index exposes it, and it is used to name this call when
        /// calls are merged or segments are created.
        /// </summary>
        private string _pbx_chid;
        /// <summary>
        /// Pending attended transfer. OnAttnTransfReq sets it, and the transfer branches of
        /// OnRouteConnected and OnPartyChanged consume it and reset it to null, also when they give
        /// up on it.
        /// </summary>
        private AttnTransfReq _att_req;
        /// <summary>
        /// Builds a target from an event and a parameter prefix, for example "fwd." for the
        /// forwarding destination.
        /// </summary>
        private readonly TargetFactory _targetFactory;
        /// <summary>
        /// Builds a target from a party UID alone. OnPartyRemoved uses it when a failed segment has
        /// no destination.
        /// </summary>
        private readonly Func<string, Target> _targetPrefixFactory;
        /// <summary>
        /// Builds a routing point from an event and a prefix. It is used for a joining party that
        /// the joined call does not know yet.
        /// </summary>
        private readonly RoutingFactory _routingPointFactory;

        internal DateTime _start_time;
        internal DateTime _end_time;
        /// <summary>
        /// Shared container of parties and PBX calls. Every party lookup and registration goes
        /// through it, so it must stay set until CleanUp.
        /// </summary>
        internal JoinedCall _joined_call;
        /// <summary>
        /// Set only when a party of type Extension, DirSip, Line or ConfPlace answers or joins the
        /// call. Other answering types, such as voicemail, leave it false.
        /// </summary>
        internal bool IsAnswered { get; private set; }

        /// <summary>
        /// Events waiting for Process, kept in ascending timestamp order by AddEvent.
        /// </summary>
        List<ICHEvent> _events = new List<ICHEvent>();
        /// <summary>
        /// Segments in the order they were opened. Many handlers treat the last entry as the leg
        /// currently in progress.
        /// </summary>
        List<CallSegment> _segments = new List<CallSegment>();
        /// <summary>
        /// Recordings of this call keyed by file name, so that a stop event can find the recording
        /// its start event created. A second start with the same name replaces the earlier entry.
        /// </summary>
        internal Dictionary<string, Recording> _recordings = new Dictionary<string, Recording>();

        public PbxCall(string pbx_chid, JoinedCall jc,
            TargetFactory targetFactory,
            Func<string, Target> targetPrefixFactory,
            RoutingFactory routingPointFactory)
        {
            _targetPrefixFactory = targetPrefixFactory;
            _routingPointFactory = routingPointFactory;

            _targetFactory = targetFactory;
            _pbx_chid = pbx_chid;
            _joined_call = jc;
        }

        /// <summary>
        /// Scans from the newest event backwards and inserts after the first one not later than the
        /// new event. Events with equal timestamps therefore keep their arrival order. For example,
        /// with queued times 1, 3 and 5, a new event at 3 passes 5, stops at the existing 3 and
        /// lands between 3 and 5.
        /// </summary>
        public void AddEvent(ICHEvent evt)
        {
            // Locate at nearest timestamp
            for (int p = _events.Count - 1; p >= 0; p--)
            {
                // Most events arrive in order, so this check usually succeeds on the first step
                // and the insert is an append.
                if (_events[p].Timestamp <= evt.Timestamp)
                {
                    _events.Insert(p + 1, evt);
                    return;
                }
            }
            // Earlier than every queued event, so it goes first.
            _events.Insert(0, evt);
        }

        // Gathering the facts from the events into generic segment streams
        // Returns false when this call is not to be reported
        internal bool Process(CallFlowParser parser)
        {
            // Iterates over a copy so that handled events can be removed from the live list inside
            // the loop. An event stays queued only when a handler asks for that, and then all
            // later events stay too, because the loop stops.
            foreach (CHEvent evt in _events.ToArray())
            {
                // Handled events are dropped by default. Only the attended-transfer and
                // party-changed handlers can ask to keep the event by returning false.
                bool removeEvent = true;
                try
                {
                    switch (evt.StateEvent)
                    {
                        case CHEventState.state.IncomingCall:
                            // True here means the incoming call is of a kind that is not reported,
                            // so the whole call is rejected and the event stays queued.
                            if (OnIncomingCall(evt, parser))
							{
                                return false;
							}
                            break;
                        case CHEventState.state.TargetAdded:
                            OnTargetAdded(evt, parser);
                            break;
                        case CHEventState.state.TargetForwarded:
                            OnTargetForwarded(evt, parser);
                            break;
                        case CHEventState.state.TargetFailed:
                            OnTargetFailed(evt, parser);
                            break;
                        case CHEventState.state.RouteAdded:
                            OnRouteAdded(evt, parser);
                            break;
                        case CHEventState.state.RouteConnected:
                            OnRouteConnected(evt, parser);
                            break;
                        case CHEventState.state.RouteFailed:
                            OnRouteFailed(evt, parser);
                            break;
                        case CHEventState.state.AttnTransfReq:
                            removeEvent = OnAttnTransfReq(evt, parser);
                            break;
                        case CHEventState.state.PartyAdded:
                            OnPartyAdded(evt, parser);
                            break;
                        case CHEventState.state.Established:
                            OnPartyAnswered(evt, parser);
                            break;
                        case CHEventState.state.PartyChanged:
                            removeEvent = OnPartyChanged(evt, parser);
                            break;
                        case CHEventState.state.PartyRemoved:
                            OnPartyRemoved(evt, parser);
                            break;
                        case CHEventState.state.Disconnected:
                            if (!OnDisconnected(evt, parser))
							{
                                return false;
							}
                            break;
                        case CHEventState.state.Recording:
                            OnRecording(evt, parser);
                            break;
                        default:
                            // Unknown event kinds are logged and still removed, so they cannot
                            // block the queue.
                            Log<CHReceiver>.Error("Unknown event: {0}", evt.GetFullString());
                            break;
                    }
                }
                catch (Exception e2)
                {
                    Log<CHReceiver>.Error("Exception catched while processing event {0}", evt);
                    Log<CHReceiver>.Exception(e2);
                    // An event whose handler throws is logged and dropped rather than retried, so
                    // one bad event does not stall the events behind it.
                    removeEvent = true;
                }
                if (!removeEvent)
				{
                    // Leaves this and every later event queued for a later call to Process.
                    break;
				}
                _events.Remove(evt);
            }
            // True means the call is still to be reported, whether or not events remain queued.
            return true;
        }

        /// <summary>
        /// Registers the caller and opens the first ringing segment. Returns true when the caller
        /// is a conference place, which Process treats as a call that is not reported.
        /// </summary>
        bool OnIncomingCall(CHEvent evt, CallFlowParser parser)
        {
            Participant cp = new Participant(evt);
            if (cp._info.DNType == EndpointType.ConfPlace)
            {
                return true; // Skip it, not supported
            }
            // The initiator is registered before the parser adjusts it, so the joined call holds
            // the same object that is then changed below.
            _joined_call.AddInitiator(cp);
            parser.AdjustParticipant(cp, evt);
            // For lines and voicemail the number and name the call came in with replace the values
            // from the event, but only when they are non-empty.
            if (cp._info.DNType == EndpointType.Line || cp._info.DNType == EndpointType.VMail)
            {
                if (!string.IsNullOrEmpty(cp.origin_dispname))
                {
                    cp._info.DisplayName = cp.origin_dispname;
                }
                if (!string.IsNullOrEmpty(cp.origin_number))
                {
                    cp._info.CallerNumber = cp.origin_number;
                }
            }

            // The call's start time is the incoming event's time. A second incoming event would
            // overwrite it and add another opening segment.
            _start_time = evt.Timestamp;

            // This first segment has a source but no destination yet. OnTargetAdded fills the
            // destination later.
            CallSegment cs = new CallSegment(_pbx_chid);
            _segments.Add(cs);
            cs._part_src = cp;
            cs._started_at = evt.Timestamp;
            cs._type = CallSegment.Type.Ringing;
            return false;
        }

        /// <summary>
        /// Records a newly rung target and either fills the open segment's missing destination or
        /// closes that segment and opens a new ringing one from the originator to the target.
        /// </summary>
        void OnTargetAdded(CHEvent evt, CallFlowParser parser)
        {
            // Target added, check how it is connected to its originator
            Target tar = new Target(evt);
            // The target is registered in the joined call even when this call has no segment yet
            // and the method returns early.
            _joined_call.AddTarget(tar);
            // The originator comes from the "orig.party.id" parameter. It is kept only when the
            // joined call already knows it as a Participant, otherwise it is null.
            Participant orig = GetRoutingPoint(evt, "orig.") as Participant;
            CallSegment lastSegment = _segments.LastOrDefault();
            if (lastSegment == null)
            {
                return;
            }
            // For a line set, the dialed string stands for both the display name and the caller
            // number of the target.
            if (tar._info.DNType == EndpointType.LineSet)
            {
                string dialing = evt.GetStringParam("ep.dialing");
                if (!String.IsNullOrEmpty(dialing))
                {                    
                    tar._info.DisplayName = dialing;
                    tar._info.CallerNumber = dialing;
                    Log<CHReceiver>.Trace("Target has changed: " + tar.ToString());
                }
            }
            // Without a known originator the source of the last segment is assumed. If that is not
            // a Participant either, the target stays registered but no segment changes.
            if (orig == null)
            {
                // Go back to last segment where participant is set
                orig = lastSegment._part_src as Participant;
                if (orig == null)
                {
                    Log<CHReceiver>.Error("Target originator is not specified, no assumption can be made, ignore");
                    return;
                }
                Log<CHReceiver>.Error("Target originator is not specified, " + orig.ToString() + " is assumed from last segment");
            }
            // A destination already set means the last segment is complete, so this target starts
            // a new leg instead of overwriting it.
            if (lastSegment._part_dst != null)
            {
                // Target is already set
                lastSegment._ended_at = evt.Timestamp;
                // A redirected segment records the new target as the party it was redirected to.
                if (lastSegment._act == CallSegment.Action.Redirected)
                {
                    lastSegment._part_act = tar;
                }

                // The new segment is copied from the last one, then its times, parties and type
                // are overwritten.
                CallSegment cs = new CallSegment(lastSegment);
                cs._started_at = evt.Timestamp;
                cs._part_src = orig;
                cs._part_dst = tar;                
                cs._type = CallSegment.Type.Ringing;
                _segments.Add(cs);
            }
            else
            {
                // The first target after the incoming call fills the destination of the opening
                // ringing segment.
                lastSegment._part_dst = tar;
            }

        }

        /// <summary>
        /// Handles a forward of the event's party to a new target. A forward without a usable
        /// destination is treated as a failure of the party, otherwise the old leg closes as
        /// forwarded and a new ringing leg starts from the same source.
        /// </summary>
        void OnTargetForwarded(CHEvent evt, CallFlowParser parser)
        {
            // Target forwarded, check how it is connected to its originating party
            RoutingPoint forwardedTarget = GetRoutingPoint(evt.Party.UID);
            // The destination of the forward is read from parameters with the "fwd." prefix.
            Target fwdTarget = _targetFactory(evt, "fwd.");
            // Looks like the target is not allowed to receive the call and drop it
            if (String.IsNullOrEmpty(fwdTarget.Uid) || fwdTarget._info.DNType == EndpointType.NotSet)
            {
                // The failed forward is only recorded when the forwarded party is known. The
                // unusable target is never registered.
                if (forwardedTarget != null)
                {
                    forwardedTarget._end_status = EndStatus.Failed;
                    forwardedTarget._info.Failure = fwdTarget._fail_code;
                    ulong cause;
                    // The forward reason is stored as the forward cause when the parameter is
                    // present, otherwise the cause is Unknown.
                    if (evt.GetIntParam("fwd.reason", out cause))
					{
                        forwardedTarget._fwd_cause = (FwdCause)cause;
					}
                    else
					{
                        forwardedTarget._fwd_cause = FwdCause.Unknown;
					}
                    CallSegment lastSegment = _segments.LastOrDefault();
                    // Only a last segment still ringing this party is marked failed. The
                    // conditional access gives null on an empty list, so no segment is touched
                    // then.
                    if (lastSegment?._part_dst == forwardedTarget)
                    {
                        // Action values are offset by the failure or cause code. For example,
                        // Failed plus code 3 gives the action three values above Failed.
                        lastSegment._act = CallSegment.Action.Failed + (int)fwdTarget._fail_code;
                        lastSegment._ended_at = evt.Timestamp;
                    }
                }
                return;
            }
            // A usable forward target is registered even when the forwarded party is unknown, in
            // which case no segment changes.
            _joined_call.AddTarget(fwdTarget);
            if (string.IsNullOrEmpty(fwdTarget._info.DisplayName))
			{
                string dialing = evt.GetStringParam("fwd.ep.dialing");
                if (!string.IsNullOrEmpty(dialing))
				{
                    fwdTarget._info.DisplayName = dialing;
				}                    
            }
            // The forwarded party is marked as forwarded and linked both ways: it is replaced by
            // the new target, and the new target names it as its originator.
            if (forwardedTarget != null)
            {
                forwardedTarget._end_status = EndStatus.Forwarded;
                forwardedTarget._end_at = evt.Timestamp;
                forwardedTarget._replaced_by = fwdTarget.Uid;
                ulong cause;
                if (evt.GetIntParam("fwd.reason", out cause))
                {
                    forwardedTarget._fwd_cause = (FwdCause)cause;
                }
                else
                {
                    forwardedTarget._fwd_cause = FwdCause.Unknown;
                }
                fwdTarget._originator = forwardedTarget.Uid;
                CallSegment lastSegment = _segments.Last();
                lastSegment._ended_at = evt.Timestamp;
                // As with failure codes, the action is offset from Forwarded by the cause value.
                // For example, a cause of 2 gives the action two values above Forwarded.
                lastSegment._act = CallSegment.Action.Forwarded + (int)forwardedTarget._fwd_cause;
                lastSegment._part_act = fwdTarget;
                // The new ringing leg keeps the source of the closed one, so the caller stays the
                // same across the forward chain.
                CallSegment cs = new CallSegment(lastSegment);
                cs._part_src = lastSegment._part_src;
                cs._part_dst = fwdTarget;
                cs._type = CallSegment.Type.Ringing;
                cs._started_at = evt.Timestamp;
                _segments.Add(cs);
            }
        }

        /// <summary>
        /// Marks a target or route as failed and closes the matching segment. If the failed party
        /// is unknown, a target is created from the event and placed as the destination of the last
        /// segment.
        /// </summary>
        void OnTargetFailed(CHEvent evt, CallFlowParser parser)
        {
            RoutingPoint failedTarget = GetRoutingPoint(evt.Party.UID);
            // When the event's party is unknown, the destination of the last segment is tried
            // instead, if there is one.
            if (failedTarget == null && _segments.Last()._part_dst != null)
			{
                failedTarget = GetRoutingPoint(_segments.Last()._part_dst.Uid);
            }            
            Target target = failedTarget as Target; // this is a permitted cast
            if (target != null)
            {
                target._end_status = EndStatus.Failed;
                target._end_at = evt.Timestamp;
                // A failure code already set and above Ok is kept. Only an unset or Ok code is
                // replaced with the event's failure.
                if (target._fail_code <= FailCode.Ok)
				{
                    target._info.Failure = evt.Party.Failure;
                }
                // A target blocked by a rule with no endpoint type is shown as "N/A" instead of an
                // empty name.
                if (evt.Party.DNType == EndpointType.NotSet && evt.Party.Failure == FailCode.TerminatedByRule)
				{
                    target._info.DisplayName = "N/A";
                }
                CallSegment segment = _segments.Last();
                segment._ended_at = evt.Timestamp;
                // An action ordered above Failed is kept. Only None or Failed itself is replaced
                // with the failure-coded action.
                if (segment._act <= CallSegment.Action.Failed)
				{
                    segment._act = CallSegment.Action.Failed + (int)target._fail_code;
                }
            }
            else if (failedTarget is Route) // this is a permitted cast
            {
                Route route = (Route)failedTarget;
                // For a failed route the segment to mark is the last ringing segment of the
                // route's target, not the last segment of the call.
                RoutingPoint routeTarget = route._target_rp;
                if (routeTarget != null)
				{
                    CallSegment segment = FindMyLastSegment(routeTarget, JoinedCall.FindSegmentMask.Ringing);
                    if (segment != null)
					{
                        segment._act = CallSegment.Action.Failed + (int)route._fail_code;
                        segment._ended_at = evt.Timestamp;
                        return;
                    }
                }
            }
            else
			{
                // OK, Party removed before we wound the target.. create a target anyway
                Target tgt = new Target(evt);
                CallSegment cs = _segments.Last();
                cs._part_dst = tgt;
                cs._ended_at = evt.Timestamp;
                cs._act = CallSegment.Action.Failed + (int)tgt._fail_code;
                // An invalid endpoint type is downgraded to NotSet and named by what the caller
                // dialed, read from the last segment's source.
                if (tgt._info.DNType == EndpointType.Invalid)
                {
                    tgt._info.DNType = EndpointType.NotSet;
                    tgt._info.DisplayName = (cs._part_src as Participant).origin_dial;
                }
                if (tgt._info.DNType == EndpointType.NotSet && evt.Party.Failure == FailCode.TerminatedByRule)
                {
                    tgt._info.DisplayName = "N/A";
                }
                // A service code that succeeded is not a failure: the target becomes a service
                // call, the parser fills its details from the caller and the segment action
                // becomes DialCodeService.
                if (evt.Party.Failure == FailCode.ServiceCallOk)
				{
                    tgt._info.DNType = EndpointType.ServiceCall;
                    parser.FillServiceEndpointInfo(tgt._info, cs._part_src as Participant);
                    cs._act = CallSegment.Action.DialCodeService;
                    tgt._info.UID += "^"; // see parser.AdjustParticipant
                }
                // The created target is registered only after all of its fields are set.
                _joined_call.AddTarget(tgt);
            }
        }

        /// <summary>
        /// Registers a route and links it to its target by the target's party UID. The route also
        /// names that UID as its originator, even when the target is not found.
        /// </summary>
        void OnRouteAdded(CHEvent evt, CallFlowParser parser)
        {
            // Route added, check how it is connected to its target
            Route route = new Route(evt);
            route._start_at = evt.Timestamp;
            route._target_rp = GetRoutingPoint(route._target_puid);
            route._originator = route._target_puid;
            _joined_call.AddRoute(route);
        }

        /// <summary>
        /// Handles the answer of a party. Without a pending attended transfer it closes the ringing
        /// leg to the answering target and opens a talking leg from the called party to the
        /// answerer. With a pending transfer it closes the transferred talk and opens a talk
        /// between the staying and the joined party.
        /// </summary>
        void OnRouteConnected(CHEvent evt, CallFlowParser parser)
        {
            // Route connected, disconnect it from its target
            RoutingPoint answered = GetRoutingPoint(evt.Party.UID);
            // A pending transfer is only completed here when the answering party is known.
            // Otherwise the event is handled as an ordinary answer and the request stays pending.
            bool isTransfer = _att_req != null && answered != null;
            bool setConnected = true;
            if (!isTransfer)
            {
                // Scan position into the segments. It is updated by the target search below and
                // reused by the final replacement search, so that search starts at the closed
                // ringing leg.
                int last = _segments.Count - 1;
                Participant answeredPart = answered as Participant;
                if (answered != null)
                {
                    // Routes and targets are turned into a new Participant that stands for the
                    // answering party. A Participant found directly is used as it is.
                    if (answered is Route)
                        answeredPart = new Participant((Route)answered);
                    else if (answered is Target)
                    {
                        answeredPart = new Participant(evt);
                        answeredPart._info.UID += "^"; // see parser.AdjustParticipant
                    }
                }
                else // Pickup Without ringing 
                {
                    Route pickup = new Route(evt);
                    _joined_call.AddRoute(pickup);
                    answeredPart = new Participant(pickup);
                }
                _joined_call.AddAnsweredParty(answeredPart);
                if (answeredPart._info.DNType == EndpointType.Extension ||
                    answeredPart._info.DNType == EndpointType.DirSip ||
                    answeredPart._info.DNType == EndpointType.Line ||
                    answeredPart._info.DNType == EndpointType.ConfPlace)
                {
                    IsAnswered = true;
                }
                answeredPart._answered_at = evt.Timestamp;
                // The parser is passed no event here, unlike for the initiator in OnIncomingCall.
                parser.AdjustParticipant(answeredPart, null); // place valid info such number, extension spec, user account, disp
                // The called party comes from "orig.party.id". When it is the answering party
                // itself, the source of the last connected segment to the answering participant is
                // used instead, if one exists.
                RoutingPoint calledParty = GetRoutingPoint(evt, "orig.");
                if (calledParty != null && calledParty == answered)
                {
                    calledParty = _segments.Where(x => x._part_dst == answeredPart && x._act == CallSegment.Action.Connected)
                        .LastOrDefault()?._part_src ?? calledParty;
                }
                // A private display name already set on the called party is not overwritten.
                if (calledParty != null && string.IsNullOrEmpty(calledParty._info.PrivateDisplayName))
                {
                    calledParty._info.PrivateDisplayName = evt.GetStringParam("ep.disp_name");
                }
                RoutingPoint target = GetRoutingPoint(evt, "target.");

                // An answering line takes the dialed digits as its name and number, and its
                // billing is set from them.
                if (answeredPart._info.DNType == EndpointType.Line)
                {
                    string dialing = evt.GetStringParam("ep.dialing");
                    if (!string.IsNullOrEmpty(dialing))
                    {
                        answeredPart._info.DisplayName = dialing;
                        answeredPart._info.CallerNumber = dialing;
                        answeredPart.SetBilling(parser, dialing);
                    }

                }
                else if (answeredPart._info.DNType == EndpointType.VMail)
                {
                    // An answering voicemail takes its DN from the "ep.to" parameter, and so does
                    // the target when it is voicemail too.
                    string to = evt.GetStringParam("ep.to");
                    if (!string.IsNullOrEmpty(to))
                    {
                        answeredPart._info.DN = to;
                        if (target != null && target._info.DNType == EndpointType.VMail)
                        {
                            target._info.DN = to;
                        }
                    }
                }
                else if (answeredPart._info.DNType == EndpointType.NotSet)
                {
                    // An answer with no endpoint type is named by what the called party dialed. If
                    // that party had failed, its last ringing segment is marked failed and is not
                    // marked connected below.
                    Participant dn = calledParty as Participant;
                    if (dn != null)
                    {
                        answeredPart._info.DisplayName = dn.origin_dial;
                        if (dn._fail_code > FailCode.Ok)
						{
                            CallSegment segment = FindMyLastSegment(dn, JoinedCall.FindSegmentMask.Ringing);
                            if (segment != null)
                            {
                                segment._act = CallSegment.Action.Failed + (int)dn._fail_code;
                                setConnected = false;
                            }
                        }
                    }
                }

                // A barge-in participant is registered and flagged, but no segment is closed or
                // opened for it.
                if (evt.GetStringParam("barge-in") == "true")
                {
                    answeredPart._info.PartyType = ePartyType.BargeIn;
                    Log<CHReceiver>.Info("Barging-in participant is added: {0}", answeredPart);
                    return;
                }

                // Mark targeting part as connected, create succeeded segment
                CallSegment csSuccess = null;
                if (target != null)
                {
                    target._end_at = evt.Timestamp;
                    target._end_status = EndStatus.Normal;
                    target._info.Failure = FailCode.Ok;                    
                    // Searches backwards for the latest segment whose destination is the answering
                    // target. If found, last points at it for the final loop.
                    for (; last >= 0; last--)
                    {
                        if (_segments[last]._part_dst == target)
                        {
                            csSuccess = _segments[last];
                            break;
                        }
                    }
                    // Without a segment to the target the last segment is used, and its
                    // destination is filled with the answering party if it has none. With no
                    // segments at all the answer creates no talk segment.
                    if (csSuccess == null)
                    {
                        Log<CHReceiver>.Error("Targeting segment is not found for target " + target.Uid);
                        if (_segments.Count == 0)
                        {
                            return;
                        }
                        last = _segments.Count - 1;
                        csSuccess = _segments[last];
                        if (csSuccess._part_dst == null)
                        {
                            csSuccess._part_dst = answeredPart;
                        }
                    }
                    csSuccess._ended_at = evt.Timestamp;
                    // Any non-empty "ep.pickup" value marks the leg as picked up, with the called
                    // party, or else the leg's source, as the party that picked up.
                    if (!string.IsNullOrEmpty(evt.GetStringParam("ep.pickup")))
					{
                        csSuccess._act = CallSegment.Action.PickedUp;
                        csSuccess._part_act = calledParty ?? csSuccess._part_src;
                    } 
                    else if (csSuccess._act != CallSegment.Action.PickedUp && setConnected)
                    {
                        csSuccess._act = CallSegment.Action.Connected;
                        csSuccess._part_act = null;
                    }
                }
                else
                {
                    Log<CHReceiver>.Error("Target is not specified, last segment is assumed");
                    csSuccess = _segments.Last();
                    csSuccess._ended_at = evt.Timestamp;
                }

                // Without a called party the source of the closed leg is assumed. That source must
                // be set, or the log call below throws.
                if (calledParty == null)
                {
                    calledParty = csSuccess._part_src;
                    Log<CHReceiver>.Error("Caller is not specified, " + calledParty.ToString() + " is assumed");
                }
                // Only the first answer time of the called party is kept.
                if (!calledParty._answered_at.HasValue)
                {
                    calledParty._answered_at = evt.Timestamp;
                }                

                // Successful Party is connected, create opening segment
                CallSegment cs = new CallSegment(csSuccess);
                cs._started_at = evt.Timestamp;
                cs._part_src = calledParty;
                cs._part_dst = answeredPart;
                cs._type = CallSegment.Type.Talking;
                _segments.Add(cs);

                // Check the segments that farther then csSuccess
                for (; last >= 0; last--)
                {
                    CallSegment seg = _segments[last];
                    if (seg._type == CallSegment.Type.Talking)
                    {
                        if (seg._part_src == calledParty || seg._part_dst == calledParty)
                        {
                            if (seg._act != CallSegment.Action.PickedUp)
                            {
                                // OK, we found a proper segment for setting ReplacedXXX
                                if (seg._part_src == calledParty)
                                {
                                    seg._act = CallSegment.Action.ReplacedDst;
                                }
                                else
                                {
                                    seg._act = CallSegment.Action.ReplacedSrc;
                                }
                                seg._part_act = cs._part_dst;
                            }
                            return;
                        }
                    }
                }
                return;
            }
            // Attn transfer presents here
            Participant joinedParty = answered as Participant; // such cast
            // A transfer that cannot be completed is dropped, so later answers are handled as
            // plain answers again.
            if (joinedParty == null)
            {
                _att_req = null;
                Log<CHReceiver>.Error("Joined participant is not found! Uid = " + evt.Party.UID);
                return;
            }
            // The joined-from segment is null when the joining party was unknown and the calls
            // were merged instead, so such a request is dropped here.
            if (_att_req._cs_to_continue == null || _att_req._cs_joined_from == null)
			{
                _att_req = null;
                Log<CHReceiver>.Error("Attended transfer: segement is not set!");
                return;
            }
            if (joinedParty._info.DNType == EndpointType.Extension ||
                joinedParty._info.DNType == EndpointType.DirSip ||
                joinedParty._info.DNType == EndpointType.Line ||
                joinedParty._info.DNType == EndpointType.ConfPlace)
            {
                IsAnswered = true;
            }
            parser.AdjustParticipant(joinedParty, null); // place valid info such number, extension spec, user account, disp
            // The new talk is copied from the segment being continued, before that segment is
            // closed.
            CallSegment cs1 = new CallSegment(_att_req._cs_to_continue);
            _att_req._cs_to_continue.SetFinished(evt.Timestamp);
            // The segment the joined party came from is marked TransferSrc when the joined party
            // was its source, otherwise TransferDst.
            _att_req._cs_joined_from._act = (_att_req._cs_joined_from._part_src == _att_req._joined) ?
                CallSegment.Action.TransferSrc :
                CallSegment.Action.TransferDst;
            cs1._started_at = evt.Timestamp;
            // When both parties have the same direction, the one that started earlier becomes the
            // source. Otherwise the inbound party is the source. For example, an inbound joined
            // party and an outbound staying party give the joined party as source.
            if (joinedParty._is_inbound == _att_req._staying._is_inbound ?
                joinedParty._start_at < _att_req._staying._start_at : joinedParty._is_inbound)
            {
                cs1._part_src = joinedParty;
                cs1._part_dst = _att_req._staying;
            }
            else
            {
                cs1._part_src = _att_req._staying;             
                cs1._part_dst = joinedParty;
            }
            cs1._type = CallSegment.Type.Talking;
            _segments.Add(cs1);
            _att_req = null;
        }

        /// <summary>
        /// Appends rp to the end of the routed-to chain that starts at tgt, unless rp is already
        /// linked somewhere in that chain. For example, with tgt to A to B and rp C, B is linked to
        /// C. With tgt to A and rp A, nothing changes.
        /// </summary>
        void AddRoutedTo(RoutingPoint tgt, RoutingPoint rp)
		{
            // Routed to must be added anyway, even if this target ist not founded in _data
            if (tgt._routed_to == rp.Uid)
			{
                return;
            }
            // When tgt already routes elsewhere, the walk follows the UIDs through the joined call
            // until a point with no further link is reached.
            if (!string.IsNullOrEmpty(tgt._routed_to))
            {
                // Set routing point to the chain to populate all the target-fwd-targets...
                RoutingPoint routedTo = GetRoutingPoint(tgt._routed_to);
                while (!string.IsNullOrEmpty(routedTo._routed_to))
				{
                    if (routedTo._routed_to == rp.Uid)
					{
                        // Chain is found, no loop is allowed
                        return;
					}
                    routedTo = GetRoutingPoint(routedTo._routed_to);
				}
                routedTo._routed_to = rp.Uid;
            }
            else
			{
                tgt._routed_to = rp.Uid;
            }
        }

        /// <summary>
        /// Marks a route as failed, links it into its target's routing chain, and closes the latest
        /// segment still ringing that target with a failed or missed-queue action.
        /// </summary>
        void OnRouteFailed(CHEvent evt, CallFlowParser parser)
        {
            // Route failed, mark how it is connected to its target and mark the target accordingly
            Route route = GetRoutingPoint(evt.Party.UID) as Route;
            // A route not seen before is created from the event. Either way the route is passed to
            // the joined call.
            if (route == null)
            {
                route = new Route(evt);
            }
            _joined_call.AddRoute(route);
            route._end_status = EndStatus.Failed;            
            Target target = null;
            // The target comes from the route's own target UID when present, otherwise from the
            // "target.party.id" parameter. Only the first way also sets the route's target link,
            // which the chain update below needs.
            if (!string.IsNullOrEmpty(route._target_puid))
            {
                route._target_rp = GetRoutingPoint(route._target_puid);
                target = route._target_rp as Target;
            }                
            else
            {
                target = GetRoutingPoint(evt, "target.") as Target;
            }
            if (route._target_rp != null)
			{
                AddRoutedTo(route._target_rp, route);
                route._originator = route._target_rp.Uid;
                route._target_rp._info.Failure = route._fail_code;
			}
            if (target != null)
            {
                target._end_at = evt.Timestamp;
                // A line set with no name is named by what the route dialed.
                if (target._info.DNType == EndpointType.LineSet &&
                    string.IsNullOrEmpty(target._info.DisplayName))
				{
                    target._info.DisplayName = route._dialed;
                }
                // Only the latest segment to the target is looked at, and the method returns after
                // it. A segment that already has an action only gets the route's private display
                // name.
                for (int last = _segments.Count - 1; last >= 0; last--)
                {
                    CallSegment cseg = _segments[last];
                    if (cseg._part_dst == target)
                    {
                        if (cseg._act == CallSegment.Action.None)
                        {
                            // A route failure without a code, from a source that has a segment
                            // into a queue, on a route that is not a line, counts as a missed
                            // queue call rather than a failure.
                            if (route._fail_code == FailCode.NotSet && 
                                FindQSegmentInParty(cseg._part_src.Uid, true) != null &&
                                route._info.DNType != EndpointType.Line)
                            {
                                // MissedQCalls will be resolved into ReplacedXXX
                                cseg._act = CallSegment.Action.MissedQCalls;
                            }
                            else
                            {
                                cseg._act = CallSegment.Action.Failed + (int)route._fail_code;
                            }
                            cseg._ended_at = evt.Timestamp;

                            // Succeeded calls are handled in PartyChanged, here we need to handle the failed ones
                            target._end_status = EndStatus.Failed;
                            target._info.Failure = route._fail_code;                            
                            // The private display name of the segment's source is overwritten with
                            // the event's value, even when that value is empty.
                            cseg._part_src._info.PrivateDisplayName = evt.GetStringParam("ep.disp_name");
                        }
                        route._info.PrivateDisplayName = evt.GetStringParam("ep.disp_name");
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Opens a pending attended transfer: finds the talk between the staying and the replaced
        /// party, closes it as replaced and notes the joining party. The event is always removed,
        /// and the completing answer or party change finishes the transfer.
        /// </summary>
        bool OnAttnTransfReq(CHEvent evt, CallFlowParser parser)
        {
            _att_req = new AttnTransfReq();
            // The staying party is the event's party and the replaced one comes from the
            // "replaced." parameters. Either is null unless it is a known Participant.
            _att_req._staying = GetRoutingPoint(evt.Party.UID) as Participant;
            _att_req._replaced = GetRoutingPoint(evt, "replaced.") as Participant;            
            // Finds the latest segment between the two parties in either direction.
            for (int last = _segments.Count - 1; last >= 0; last--)
            {
                CallSegment segm = _segments[last];
                if ((segm._part_src == _att_req._staying && segm._part_dst == _att_req._replaced) ||
                    (segm._part_src == _att_req._replaced && segm._part_dst == _att_req._staying))
                {
                    _att_req._cs_to_continue = segm;
                    break;
                }
            }
            // Without that segment the request stays pending with no segment to continue, and the
            // handler that would complete it drops it instead.
            if (_att_req._cs_to_continue == null)
            {
                Log<CHReceiver>.Error("Cannot find segment in PbxCall " + Index + " having " + evt.Party.UID + 
                    " and " + evt.GetStringParam("replaced.party.id"));
                return true;
            }
            _att_req._joined = GetRoutingPoint(evt, "joining.");
            _att_req._cs_to_continue._ended_at = evt.Timestamp;
            // ReplacedDst when the replaced party was the source of the talk, otherwise
            // ReplacedSrc.
            _att_req._cs_to_continue._act = (_att_req._cs_to_continue._part_src == _att_req._replaced) ?
                CallSegment.Action.ReplacedDst :
                CallSegment.Action.ReplacedSrc;
            // An unknown joining party is created from the event and the parser is asked to merge
            // this call with the joining PBX call. No joined-from segment is set in that case.
            if (_att_req._joined == null)
            {
                _att_req._joined = _routingPointFactory(evt, "joining.");
                parser.MergeCalls(Index, evt.GetStringParam("joining.chid"));
            }
            else
            {
                // A known joining party's PBX call gives up its segments to this call. Its last
                // talk involving the joining party is noted as the segment the party came from.
                PbxCall join_to = _joined_call.GetCall(evt.GetStringParam("joining.chid"));
                if (join_to != null)
                {
                    _att_req._cs_joined_from = join_to.FindMyLastSegment(_att_req._joined, JoinedCall.FindSegmentMask.Talking);
                    _segments.AddRange(join_to._segments);
                    join_to._segments.Clear();
                }
            }
            _att_req._cs_to_continue._part_act = _att_req._joined;
            return true;
        }

        /// <summary>
        /// Takes no action, so PartyAdded events are removed from the queue without effect.
        /// </summary>
        void OnPartyAdded(CHEvent evt, CallFlowParser parser)
        {

        }

        /// <summary>
        /// Takes no action, so Established events are removed from the queue without effect.
        /// </summary>
        void OnPartyAnswered(CHEvent evt, CallFlowParser parser)
        {

        }

        /// <summary>
        /// Handles a party being replaced by another one. Without a pending transfer this records
        /// team pickups and replacements. With a pending transfer it completes the transfer like
        /// OnRouteConnected and also moves recordings. Every path returns true, so the event is
        /// removed.
        /// </summary>
        bool OnPartyChanged(CHEvent evt, CallFlowParser parser)
        {
            if (_att_req == null)
            {
                RoutingPoint party = GetRoutingPoint(evt.Party.UID);
                if (party == null)
				{
                    return true;
                }
                Participant teamMember = null;
                RoutingPoint teamMemberRP = null;
                // The replacing party comes from "replaced_by.party.id". A Participant is handled
                // as a team member, any other known point only as a pickup party, and an unknown
                // one ends the handling.
                RoutingPoint reachedParty = GetRoutingPoint(evt.GetStringParam("replaced_by.party.id"));
                if (reachedParty is Participant)
                {
                    teamMember = reachedParty as Participant;
                }
                else if (reachedParty != null)
                {
                    teamMemberRP = reachedParty;
                }
                else if (reachedParty == null)
				{
                    // Target not found, exit
                    return true;
                }
                // When the replacing party belongs to another PBX call, the segments of that call
                // decide whether this was a pickup or a replacement of an ongoing talk.
                string pbx_call = evt.GetStringParam("replaced_by.chid");
                if (!string.IsNullOrEmpty(pbx_call))
                {
                    CallSegment lastseg_team = FindLastSegment(pbx_call, teamMember, JoinedCall.FindSegmentMask.Ringing);
                    // A pickup in the other call is moved here: its ringing segment, and its talk
                    // segment if any, are removed there, and the party that picked up is handled
                    // by the pickup code below.
                    if (lastseg_team != null && lastseg_team._act == CallSegment.Action.PickedUp)
                    {
                        // In this case remove segments of this team members, establish new talking segments
                        teamMemberRP = lastseg_team._part_act;
                        _joined_call.RemoveSegment(pbx_call, lastseg_team);
                        CallSegment lastseg_teamtalk = FindLastSegment(pbx_call, teamMember, JoinedCall.FindSegmentMask.Talking);
                        if (lastseg_teamtalk != null)
                        {
                            _joined_call.RemoveSegment(pbx_call, lastseg_teamtalk);
                        }
                    }
                    else if (lastseg_team == null)
                    {
                        // The team member passed to the ringing search may be null when the
                        // replacing party is not a Participant. The talk search below uses the
                        // replaced party instead.
                        lastseg_team = FindLastSegment(pbx_call, party, JoinedCall.FindSegmentMask.Talking);
                        // Only a talk still open (action None) and replaced by a team member is
                        // marked replaced. The side not replaced continues in a new talk with the
                        // team member, and the member's recordings move to that talk.
                        if (lastseg_team != null && lastseg_team._act == CallSegment.Action.None && teamMember != null)
                        {
                            RoutingPoint rp = lastseg_team._part_src;
                            lastseg_team._part_act = teamMember;
                            if (lastseg_team._part_dst == party)
                            {
                                lastseg_team._act = CallSegment.Action.ReplacedDst;
                            }
                            else
                            {
                                lastseg_team._act = CallSegment.Action.ReplacedSrc;
                                rp = lastseg_team._part_dst;
                            }
                            lastseg_team.SetFinished(evt.Timestamp);

                            CallSegment cs = new CallSegment(lastseg_team);
                            cs._type = CallSegment.Type.Talking;
                            cs._started_at = evt.Timestamp;
                            cs._part_src = rp;
                            cs._part_dst = teamMember;
                            _segments.Add(cs);
                            foreach (Recording item in teamMember.RecordingList)
                            {
                                item.Segment = cs;
                            }
                        }
                        // A replaced talk whose destination is a queue becomes a queue forward and
                        // is treated as a talking segment.
                        if (lastseg_team?._part_dst?._info?.DNType == EndpointType.Queue
                            && lastseg_team._act == CallSegment.Action.ReplacedDst)
                        {
                            lastseg_team._act = CallSegment.Action.QFwdToDNA;
                            lastseg_team._type = CallSegment.Type.Talking; 
                        }
                    }
                }

                // Closes the latest segment to the replaced party as picked up by the replacing
                // party, and adds a ringing segment already connected and of zero length from the
                // same source to that party. The replacing party's recordings move to the new
                // segment, replacing any segment set before.
                if (teamMemberRP != null)
                {
                    CallSegment cs = null;
                    for (int last = _segments.Count - 1; last >= 0; last--)
                    {
                        if (_segments[last]._part_dst == party)
                        {
                            cs = _segments[last];
                            break;
                        }
                    }
                    if (cs != null)
                    {
                        cs.SetFinished(evt.Timestamp);
                        cs._act = CallSegment.Action.PickedUp;
                        cs._part_act = teamMemberRP;
                        CallSegment pickedCs = new CallSegment(cs);
                        pickedCs._type = CallSegment.Type.Ringing;
                        pickedCs._act = CallSegment.Action.Connected;
                        pickedCs._started_at = pickedCs._ended_at = evt.Timestamp;
                        pickedCs._part_src = cs._part_src;
                        pickedCs._part_dst = teamMemberRP;
                        _segments.Add(pickedCs);
                        foreach (Recording item in teamMemberRP.RecordingList)
                        {
                            item.Segment = pickedCs;
                        }
                    }
                }
            }
            else
            {
                // Attn transfer presents here
                Participant joinedParty = _att_req._joined as Participant; // such cast
                if (joinedParty == null)
                {
                    _att_req = null;
                    Log<CHReceiver>.Error("Joined participant is not found! Uid = " + evt.Party.UID);
                    return true;
                }
                if (_att_req._cs_to_continue == null || _att_req._cs_joined_from == null)
                {
                    _att_req = null;
                    Log<CHReceiver>.Error("Attended transfer: segement is not set!");
                    return true;
                }
                if (joinedParty._info.DNType == EndpointType.Extension ||
                    joinedParty._info.DNType == EndpointType.DirSip ||
                    joinedParty._info.DNType == EndpointType.Line ||
                    joinedParty._info.DNType == EndpointType.ConfPlace)
                {
                    IsAnswered = true;
                }
                parser.AdjustParticipant(joinedParty, null); // place valid info such number, extension spec, user account, disp
                CallSegment cs = new CallSegment(_att_req._cs_to_continue);
                // Recordings of the joined party with no segment yet go to the new talk. Those of
                // the replaced party go to the segment being continued, and a null replaced party
                // adds none.
                foreach (Recording item in joinedParty.RecordingList.Where(x => x.Segment == null))
                {
                    item.Segment = cs;
                }
                foreach (Recording item in _att_req._replaced?.RecordingList.Where(x => x.Segment == null) ?? Enumerable.Empty<Recording>())
                {
                    item.Segment = _att_req._cs_to_continue;
                }
                _att_req._cs_to_continue.SetFinished(evt.Timestamp);
                _att_req._cs_joined_from._act = (_att_req._cs_joined_from._part_src == _att_req._joined) ?
                    CallSegment.Action.TransferSrc :
                    CallSegment.Action.TransferDst;
                cs._started_at = evt.Timestamp;
                if (joinedParty._is_inbound == _att_req._staying._is_inbound ?
                    joinedParty._start_at < _att_req._staying._start_at : joinedParty._is_inbound)
                {
                    cs._part_src = joinedParty;
                    cs._part_dst = _att_req._staying;
                }
                else
                {
                    cs._part_src = _att_req._staying;
                    cs._part_dst = joinedParty;
                }
                cs._type = CallSegment.Type.Talking;
                _segments.Add(cs);
                _att_req = null;
            }
            return true;
        }

        /// <summary>
        /// Closes what a departing party leaves behind: its queue segment, the last segment, and
        /// its recordings. When a ringing leg ends with no answer, it records why and marks open
        /// talks of the leg's source as failed blind transfers.
        /// </summary>
        void OnPartyRemoved(CHEvent evt, CallFlowParser parser)
        {
            RoutingPoint rp = GetRoutingPoint(evt.Party.UID);
            if (rp == null)
			{
                return;
            }
            // The party's end time is set before any segment check, so it is kept even when the
            // call has no segments.
            rp._end_at = evt.Timestamp;
            CallSegment cs_end = _segments.LastOrDefault();
            if (cs_end == null)
			{
                Log<CHReceiver>.Error("OnPartyRemoved(): Segment not found");
                return;
            }
            // Looks for the latest queue segment whose destination UID matches this party,
            // case-insensitively.
            CallSegment well_known_cs = FindQSegmentInParty(evt.Party.UID, false);
            if (well_known_cs != null)
			{
                // A queue forward ends when the first later segment from the queue segment's order
                // onwards has an acting party or is a ringing segment already connected. That
                // segment's start time becomes the end time.
                if (well_known_cs._act == CallSegment.Action.QFwdToDNA)
				{
                    for (int i = well_known_cs.SegmOrder; i < _segments.Count; i++) 
                    {
                        if (_segments[i]._part_act != null || 
                           (_segments[i]._act == CallSegment.Action.Connected &&
                            _segments[i]._type == CallSegment.Type.Ringing))
                        {
                            well_known_cs.SetFinished(_segments[i]._started_at);
                            break;
                        }
                    }
                }
                else if (well_known_cs._part_src == rp || well_known_cs._part_dst == rp)
				{
                    // The segment ends at the event time only when the last segment is a missed
                    // queue call. Otherwise it ends when the last segment started, which is when
                    // the call left this leg.
                    DateTime endEventTime = (cs_end._act == CallSegment.Action.MissedQCalls) ? evt.Timestamp : cs_end._started_at;
                    if (well_known_cs._act == CallSegment.Action.None && well_known_cs._type == CallSegment.Type.Talking)
                    {
                        well_known_cs.SetTerminated(endEventTime, rp);
                    }
                    else if (well_known_cs._act == CallSegment.Action.TerminatedBySrc)
                    {
                        well_known_cs._ended_at = endEventTime;

                    }
                    else
                    {
                        well_known_cs.SetFinished(evt.Timestamp);
                    }
                }
                else if (well_known_cs._act != CallSegment.Action.None)
				{
                    // We've got a disconnected segment, add it
                    well_known_cs.SetFinished(evt.Timestamp);
                }
            }
            // Recordings prefer the latest talk of this party whose destination is neither
            // voicemail nor without type, and fall back to any latest talk of the party.
            CallSegment talkSegment = _segments.
                Where(x => x._type == CallSegment.Type.Talking &&
                            (x._part_src == rp || x._part_dst == rp))
                            .LastOrDefault(x => x._part_dst._info.DNType != EndpointType.VMail && 
                            x._part_dst._info.DNType != EndpointType.NotSet);
            if (talkSegment == null)
			{
                talkSegment = _segments.
                    Where(x => x._type == CallSegment.Type.Talking &&
                                (x._part_src == rp || x._part_dst == rp))
                                .LastOrDefault();
            }
            if (talkSegment != null)
            {
                foreach(var recording in rp.RecordingList.Where(x => x.Segment == null))
                {
                    recording.Segment = talkSegment;
                    // Each recording also points to the latest segment into a queue or a hunt or
                    // ring-all group, so that saving can add the group's name to the caller's
                    // name.
                    if (_segments.LastOrDefault(x => x._part_dst._info.DNType == EndpointType.Queue || x._part_dst._info.DNType == EndpointType.GroupRA || x._part_dst._info.DNType == EndpointType.GroupH) is CallSegment serviceSegment)
                    {
                        recording.GroupSegment = serviceSegment;
                    }
                }
            }

            // From here the queue segment, if found, replaces the last segment as the segment to
            // close.
            if (well_known_cs != null)
			{
                cs_end = well_known_cs;
            }

            if (cs_end._part_src == rp || cs_end._part_dst == rp)
            {
                if (cs_end._type == CallSegment.Type.Talking)
				{
                    cs_end.SetTerminated(evt.Timestamp, rp);
                }
                else
                {
                    // Last segment is found, OK, however last segment can be unchanged...
                    well_known_cs = FindQSegmentInParty(evt.Party.UID);
                    if (well_known_cs != null)
					{
                        // Caller hangs up while ringing
                        // OK, this segment is established, break
                        well_known_cs.SetTerminated(cs_end._started_at, rp);
                    }
                    else // No Queues found
					{
                        cs_end.SetFinished(evt.Timestamp);
                        // Update last segment
                        RoutingPoint ditch = cs_end._part_src;
                        if (cs_end._act == CallSegment.Action.None)
                        {                            
                            // That was really simple...
                            if (ditch._fail_code >= FailCode.Ok)
                            {
                                // Looks like there is error
                                cs_end._act = CallSegment.Action.Failed + (int)ditch._fail_code;
                            }
                            else
                            {
                                cs_end._act = CallSegment.Action.NoRouteExists;
                            }
                            Participant orig = ditch as Participant;
                            // A failed leg with no destination gets a target built from the
                            // source's UID, named by what the source dialed, spanning from the
                            // source's start to now.
                            if (orig != null && cs_end._part_dst == null)
                            {
                                Target target = _targetPrefixFactory(ditch.Uid);
                                cs_end._part_dst = target;
                                target._info.DisplayName = target._info.CallerNumber = orig.origin_dial;
                                target._start_at = ditch._start_at;
                                target._end_at = evt.Timestamp;
                                target._end_status = EndStatus.Failed;
                                target._info.Failure = ditch._fail_code;
                            }
                        }
                        else if(cs_end._act == CallSegment.Action.PickupOfConnectedLeg && _segments.Count == 1)
						{
                            // Ignore event pickup an own call
                            _segments.Remove(cs_end);
                        }
                        // Skips the last segment and marks each earlier open talk of the leg's
                        // source as a failed blind transfer, of the source or of the destination,
                        // by its side in that talk.
                        for (int last = _segments.Count - 2; last >= 0; last--)
                        {
                            cs_end = _segments[last];
                            if (cs_end._type == CallSegment.Type.Talking && cs_end._act == CallSegment.Action.None)
							{
                                if (cs_end._part_src == ditch)
                                {
                                    cs_end._act = CallSegment.Action.FailedBXferOfSrc;
                                }
                                else if (cs_end._part_dst == ditch)
                                {
                                    cs_end._act = CallSegment.Action.FailedBXferOfDst;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ends the call. Returns false only for a call whose single segment is a pickup branch
        /// with no replacing call, which is then not reported. Otherwise it sets the end time,
        /// marks the call finished and drops segments left without an action.
        /// </summary>
        bool OnDisconnected(CHEvent evt, CallFlowParser parser)
        {
            _end_time = evt.Timestamp;
            string other_pbx_call = evt.GetStringParam("replaced_by.chid");
            if (!string.IsNullOrEmpty(other_pbx_call))
			{
                // The argument order here is the other call first and this call second, the
                // reverse of the call in OnAttnTransfReq.
                parser.MergeCalls(other_pbx_call, Index);
            }
            else if (_segments.Count == 1 && _segments[0]._act == CallSegment.Action.PickedUp)
			{
                Log<CHReceiver>.Info("Abandoned PUSH pickup branch is detected, this part is not reported");
                return false;
            }
            IsFinished = true;
            // Remove all the failed segments, part was already moved to joined call
            List<CallSegment> toRemove = new List<CallSegment>();
            // Segments are collected first and removed afterwards, because removing from a list
            // while iterating it with foreach throws.
            foreach (CallSegment segmentRm in _segments)
            {
                if (segmentRm._act == CallSegment.Action.None)
                {
                    toRemove.Add(segmentRm);
                }
            }
            if (toRemove.Count > 0)
			{
                foreach(CallSegment segmentRm in toRemove)
				{
                    _segments.Remove(segmentRm);
                }
            }
            return true;
        }

        /// <summary>
        /// Starts or stops a recording of a known party. A value of 1 in "rec.ison.int" starts one,
        /// any other value stops the recording with that file name, and a missing value is ignored.
        /// </summary>
        void OnRecording(CHEvent evt, CallFlowParser parser)
        {
            RoutingPoint rp = GetRoutingPoint(evt.Party.UID);
            if (rp != null)
            {
                string rec_name = evt.GetStringParam("rec.filename");
                ulong on_off;
                if (evt.GetIntParam("rec.ison.int", out on_off))
                {
                    if (on_off == 1)
                    {
                        // The party's current recording name is set only on start and is not
                        // cleared on stop.
                        rp._recording = rec_name;
                        Recording rec = new Recording()
                        {
                            ReferenceToRoutingPoint = rp,
                            StartedAt = evt.Timestamp,
                            FileName = rec_name
                        };
                        rp.RecordingList.Add(rec);
                        _recordings[rec_name] = rec;
                    }
                    else
                    {
                        Recording rec;
                        // A stop finds its recording by file name alone, whichever party the stop
                        // event names.
                        if (_recordings.TryGetValue(rec_name, out rec))
                        {
                            rec.Finished = true;
                            rec.EndedAt = evt.Timestamp;
                        }
                        else
						{
                            Log<CHReceiver>.Error("Stop recording received without Start for {0}", rp);
						}
                    }
                }
            }
        }

        /// <summary>
        /// Adds this call's segments to a shared list as one block: after the list when the list's
        /// first segment started earlier, otherwise before it. For example, a list starting at
        /// 10:05 and segments starting at 10:00 puts these segments first. Only first start times
        /// are compared, so blocks do not interleave.
        /// </summary>
        internal void CollectSegments(List<CallSegment> list)
        {
            if (_segments.Count == 0)
			{
                return;
            }
            if (list.Count == 0)
			{
                list.AddRange(_segments);
                return;
            }
            if (list[0]._started_at < _segments[0]._started_at)
			{
                list.AddRange(_segments);
                return;
            }
            list.InsertRange(0, _segments);
        }

        /// <summary>
        /// A recording of one party, with the talk segment it belongs to and an optional queue or
        /// group segment used to enrich the caller's name when saving.
        /// </summary>
        internal class Recording
        {
            public RoutingPoint ReferenceToRoutingPoint { get; set; }
            public CallSegment GroupSegment { get; set; }
            public CallSegment Segment { get; set; }
            public DateTimeOffset? StartedAt { get; set; }
            public DateTimeOffset? EndedAt { get; set; }
            public bool Finished { get; set; }
            public string FileName { get; set; }
            /// <summary>
            /// Inserts the recording and then one participant row each for the source and
            /// destination of its segment, and returns the new recording id. Returns null when
            /// there is no party or file name, or when the first insert throws.
            /// </summary>
            public async Task<int?> Save(IDBAccess db)
            {
                if (ReferenceToRoutingPoint == null || FileName == null)
                {
                    return null;
                }
                int? id = null;
                try
                {
                    using (var cmd = await db.CreateCommand(
                        @"insert into recordings (cl_participants_id, recording_url, start_time, end_time, call_type) values (:prtid, :recurl, :started, :ended, :call_type) returning id_recording;"))
                    {
                        cmd.Parameters.AddWithValue("prtid", ReferenceToRoutingPoint.PrimaryKey);
                        // Missing start or end times fall back to the party's answer and end
                        // times. If neither start time is set, reading Value throws and the catch
                        // below logs it.
                        cmd.Parameters.AddWithValue("started", StartedAt ?? ReferenceToRoutingPoint._answered_at.Value);
                        cmd.Parameters.AddWithValue("ended", EndedAt ?? ReferenceToRoutingPoint._end_at);
                        cmd.Parameters.AddWithValue("recurl", FileName);
                        // Call type 1 when the segment's source is a line, 2 when only its
                        // destination is, and 0 otherwise, including when there is no segment.
                        int call_type = 0;
                        PartyInfo src = Segment?._part_src?._info;
                        if (src?.DNType == EndpointType.Line)
                        {
                            call_type = 1;
                        }
                        else if (Segment?._part_dst?._info?.DNType == EndpointType.Line)
                        {
                            call_type = 2;
                        }
                        cmd.Parameters.AddWithValue("call_type", call_type);
                        // The insert returns the new id, and both participant rows refer to it.
                        id = (int)await cmd.ExecuteScalarAsync();
                        if (src != null)
                        {
                            // Only the source's display name can be extended with the group's
                            // name. This happens when a group segment exists, the source is a
                            // line, and the system parameter APPENDCIDQUEUE is "1".
                            string dispName = src.DisplayName ?? "";
                            if (GroupSegment?._part_dst?._info != null && 
                                call_type == 1 && 
                                TCX.Configuration.PhoneSystem.Root.GetParameterValue("APPENDCIDQUEUE") == "1")
                            {
                                // With PREPENDNAMETOCID set to "1" the group name comes first. For
                                // example, group "Q" and caller "C" give "Q:C", otherwise "C:Q".
                                if (TCX.Configuration.PhoneSystem.Root.GetParameterValue("PREPENDNAMETOCID") == "1")
                                {
                                    dispName = GroupSegment._part_dst._info.DisplayName + ":" + dispName;
                                }
                                else
                                {
                                    dispName += ":" + GroupSegment._part_dst._info.DisplayName;
                                }
                            }
                            using (var cmd2 = await db.CreateCommand(
                                @"insert into recording_participant (fkid_recordings, dn_type, dn, caller_number, display_name, did_number, is_from) values (:id, :dn_type, :dn, :caller_number, :display_name, :did_number, :is_from);"))
                            {
                                cmd2.Parameters.AddWithValue("id", id);
                                cmd2.Parameters.AddWithValue("dn_type", (int)src.DNType);
                                cmd2.Parameters.AddWithValue("dn", src.DN ?? (object)DBNull.Value);
                                cmd2.Parameters.AddWithValue("caller_number", src.CallerNumber ?? (object)DBNull.Value);
                                cmd2.Parameters.AddWithValue("display_name", dispName);
                                cmd2.Parameters.AddWithValue("did_number", src.DIDNumber ?? (object)DBNull.Value);
                                cmd2.Parameters.AddWithValue("is_from", true);
                                await cmd2.ExecuteNonQueryAsync();
                            }
                        }
                        PartyInfo dst = Segment?._part_dst?._info;
                        if (dst != null)
                        {
                            using (var cmd2 = await db.CreateCommand(
                                @"insert into recording_participant (fkid_recordings, dn_type, dn, caller_number, display_name, did_number, is_from) values (:id, :dn_type, :dn, :caller_number, :display_name, :did_number, :is_from);"))
                            {
                                cmd2.Parameters.AddWithValue("id", id);
                                cmd2.Parameters.AddWithValue("dn_type", (int)dst.DNType);
                                cmd2.Parameters.AddWithValue("dn", dst.DN ?? (object)DBNull.Value);
                                cmd2.Parameters.AddWithValue("caller_number", dst.CallerNumber ?? (object)DBNull.Value);
                                cmd2.Parameters.AddWithValue("display_name", dst.DisplayName ?? (object)DBNull.Value);
                                cmd2.Parameters.AddWithValue("did_number", dst.DIDNumber ?? (object)DBNull.Value);
                                cmd2.Parameters.AddWithValue("is_from", false);
                                await cmd2.ExecuteNonQueryAsync();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failure after the first insert still returns the id already read, so the
                    // recording row can exist without its participant rows.
                    Log<CHReceiver>.Exception(e);
                    // do nothing, we're in final stages and just can't go back
                }
                return id;
            }
        }

        /// <summary>
        /// Returns the latest segment in which the party is source or destination and whose type is
        /// selected in the mask. Types other than ringing and talking are selected by the Failed
        /// bit. Parties are compared by reference.
        /// </summary>
        internal CallSegment FindMyLastSegment(RoutingPoint party, JoinedCall.FindSegmentMask mask)
		{
            for (int last = _segments.Count - 1; last >= 0; last--)
            {
                CallSegment segm = _segments[last];
                // An earlier segment of the party with a type not in the mask is skipped, and the
                // search goes on backwards.
                if (segm._part_src == party || segm._part_dst == party)
                {
                    switch (segm._type)
                    {
                        case CallSegment.Type.Ringing:
                            if ((mask & JoinedCall.FindSegmentMask.Ringing) != 0)
							{
                                return segm;
                            }
                            break;
                        case CallSegment.Type.Talking:
                            if ((mask & JoinedCall.FindSegmentMask.Talking) != 0)
							{
                                return segm;
                            }
                            break;
                        default:
                            if ((mask & JoinedCall.FindSegmentMask.Failed) != 0)
							{
                                return segm;
                            }
                            break;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Delegates to the joined call so that the segments of another PBX call, named by its id,
        /// can be searched.
        /// </summary>
        CallSegment FindLastSegment(string pbxcall, RoutingPoint party, JoinedCall.FindSegmentMask mask)
		{
            return _joined_call.FindLastSegment(pbxcall, party, mask);
        }

        /// <summary>
        /// Returns the latest segment whose destination is a queue and whose source UID matches pi,
        /// ignoring case. With inSrc false, or when the source has no UID, the queue's own UID must
        /// match pi instead. Empty pi gives null.
        /// </summary>
        CallSegment FindQSegmentInParty(string pi, bool inSrc = true)
		{
            if (string.IsNullOrEmpty(pi))
			{
                return null;
            }
            return _segments.LastOrDefault(segment => segment._part_dst != null && segment._part_dst._info != null &&
                        ((!inSrc || segment._part_src == null || string.IsNullOrEmpty(segment._part_src.Uid)) ? segment._part_dst != null && !string.IsNullOrEmpty(segment._part_dst.Uid) && (segment._part_dst.Uid.Equals(pi, StringComparison.OrdinalIgnoreCase) && segment._part_dst._info.DNType == EndpointType.Queue) : segment._part_src.Uid.Equals(pi, StringComparison.OrdinalIgnoreCase) && segment._part_dst._info.DNType == EndpointType.Queue));
        }

        /// <summary>
        /// Saves the segments one after another in list order, numbering them from 1. For example,
        /// three segments are saved with orders 1, 2 and 3.
        /// </summary>
        internal async Task SaveToDB(CallFlowParser parser)
        {
            Log<CHReceiver>.Trace(" Saving Pbx call " + Index);
            int order = 0;
            foreach(CallSegment segment in _segments)
			{
                await segment.SaveToDB(parser.DB, _joined_call, ++order);
            }
        }

        public bool IsFinished { get; set; }
        public string Index => _pbx_chid;

        /// <summary>
        /// Empty or null UIDs give null without asking the joined call. Every other lookup goes to
        /// the joined call, so parties are shared between its PBX calls.
        /// </summary>
        RoutingPoint GetRoutingPoint(string pi)
        {
            if (string.IsNullOrEmpty(pi))
			{
                return null;
            }
            return _joined_call.GetRoutingPoint(pi);
        }

        /// <summary>
        /// Reads the party UID from a prefixed parameter, for example "orig." reads
        /// "orig.party.id".
        /// </summary>
        RoutingPoint GetRoutingPoint(CHEvent evt, string prefix)
        {
            return GetRoutingPoint(evt.GetStringParam(prefix + "party.id"));
        }

        /// <summary>
        /// The live list, not a copy, so callers can change this call's segments through it.
        /// </summary>
        internal List<CallSegment> Segments => _segments;

        internal void RemoveSegment(CallSegment cs)
        {
            _segments.Remove(cs);
        }

        /// <summary>
        /// Cleans each segment, empties the list and detaches the joined call. Any later lookup
        /// through the joined call would then throw, so this must be the last call on the object.
        /// </summary>
        internal void CleanUp()
		{
            foreach(CallSegment segment in _segments)
			{
                segment.CleanUp();
            }
            _segments.Clear();
            _joined_call = null;
        }
    }
}
