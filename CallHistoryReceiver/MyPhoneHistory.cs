/*
 * Turns the segments of a joined call into per-extension call history rows and writes each row to
 * the myphone_callhistory_v14 table. AnalyzeCall walks the segments in order and keeps one MPParty
 * per extension DN in a dictionary. Each MPParty owns the MyPhoneHistory row it fills as later
 * segments arrive. Rows are added to the result list when the opponent changes or ringing ends
 * unanswered, and any party still valid after the loop is added at the end. SaveToDB passes a row
 * to ExecuteAsync, and OnFillData maps its fields into Params. AnalyzeCall_old does the same walk
 * with plain rows, an IsFinished flag and a map of via parties keyed by segment id and order.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GenericUtilsNet;
using Npgsql;
using CallHistory;

namespace CallHistoryReceiver
{
	/// <summary>
	/// One call history row for one extension (DNOwner) and one opposite party. It holds optional
	/// via and divert parties, and the start, established and end times.
	/// </summary>
	internal class MyPhoneHistory : DBRecord
	{
		/// <summary>
		/// Written to via_role as its numeric value, so reordering the members changes what is
		/// stored.
		/// </summary>
		internal enum ViaRole
		{
			None = 0,
			ForwardedBy,
			PickedUpFrom,
			TransferedBy,
			JoinedBy,
			RoutingPoint
		}
		/// <summary>
		/// Stored as a number in end_status, so the member order is part of the stored data.
		/// </summary>
		internal enum EndStatus
		{
			Answered = 0,
			AnswerTimeOut,
			Busy,
			NotRegistered,
			Rejected,
			Cancelled
		}

		/// <summary>
		/// Stored as a number in end_status_hint. Set together with EndStatus, for example
		/// Redirected for forwards and Terminated for failures.
		/// </summary>
		internal enum EndStatHint
		{
			Processed = 0,
			AnsweredElsewhere,
			Redirected,
			Terminated,
			PickedUp
		}

		internal CallType callType;
		internal string DNOwner;
		internal string DialledNumber;

		internal string PartyDN;
		internal DNType PartyDNType;
		internal string PartyName;
		internal string PartyCallerId;

		internal ViaRole Via_Role;
		internal string Via_DN;
		internal DNType Via_DNType;
		internal string Via_DNName;
		internal string Via_CallerId;

		internal DateTime StartTime;
		/// <summary>
		/// Null means the call never connected; OnFillData then leaves established_time out.
		/// </summary>
		internal DateTime? EstablishedTime;
		/// <summary>
		/// Ticks of 0 means no end was recorded. AnalyzeCall uses this to skip a row, and IsValid
		/// rejects it.
		/// </summary>
		internal DateTime EndTime;
		internal EndStatus End_Status;
		internal EndStatHint EndStatusHint;

		internal string Divert_DN;
		internal DNType Divert_DNType;
		internal string Divert_DNName;
		internal string Divert_CallerId;

		internal bool IsRingGroupCall;
		internal bool IsQueueCall;
		internal string Recording;

		/// <summary>
		/// Takes the owner DN and the start time from the routing point. A null incoming gives
		/// CallType.Unknown, which SaveToDB refuses to write. The DN types start at None, so via
		/// and divert stay unwritten until a setter fills them.
		/// </summary>
		internal MyPhoneHistory(RoutingPoint rp, // Incoming, Outgoing & Missed
			bool? incoming) : base("myphone_callhistory_v14", "idmpch14")
		{
			PartyDNType = Via_DNType = Divert_DNType = DNType.None;

			StartTime = rp._start_at;

			DNOwner = rp._info.DN;
			if (incoming != null)
			{
				callType = (bool)incoming ? CallType.Incoming : CallType.Outgoing;
			} else callType = CallType.Unknown;
		}

		/// <summary>
		/// Copies only callType, DNOwner and DialledNumber. Party, via and time fields keep their
		/// defaults, and ReplaceOpponentBy fills them right after calling this.
		/// </summary>
		public MyPhoneHistory(MyPhoneHistory _mph)
			: base("myphone_callhistory_v14", "idmpch14")
		{
			callType = _mph.callType;
			DNOwner = _mph.DNOwner;
			DialledNumber = _mph.DialledNumber;
		}

		/// <summary>
		/// arg is cast with 'as', so anything that is not a JoinedCall gives a null link for
		/// call_id. String columns are passed with a length of 255. Nothing is awaited, so the
		/// method finishes synchronously.
		/// </summary>
		internal override Task OnFillData(IDBAccess db, object arg)
		{
			var c = arg as JoinedCall;
			Params["call_id"] = new DBLink(c);
			Params["calltype"] = DBValue.From((long)callType);
			Params["dnowner"] = DBValue.From(DNOwner, 255);

			Params["party_dn"] = DBValue.From(PartyDN, 255);
			Params["party_dntype"] = DBValue.From((long)PartyDNType);
			Params["party_name"] = DBValue.From(PartyName, 255);
			Params["party_callerid"] = DBValue.From(PartyCallerId, 255);

			// Via and divert columns are written only when their DN type was set, since the
			// constructor starts them at None.
			if (Via_DNType != DNType.None)
			{
				Params["via_role"] = DBValue.From((long)Via_Role);
				Params["via_dn"] = DBValue.From(Via_DN, 255);
				Params["via_dntype"] = DBValue.From((long)Via_DNType);
				Params["via_dnname"] = DBValue.From(Via_DNName, 255);
				Params["via_callerid"] = DBValue.From(Via_CallerId, 255);
			}

			Params["start_time"] = DBValue.From(StartTime);
			if (EstablishedTime != null)
			{
				Params["established_time"] = DBValue.From((DateTime)EstablishedTime);
			}
			Params["end_time"] = DBValue.From(EndTime);
			Params["end_status"] = DBValue.From((long)End_Status);
			Params["end_status_hint"] = DBValue.From((long)EndStatusHint);

			if (Divert_DNType != DNType.None)
			{
				Params["divert_dn"] = DBValue.From(Divert_DN, 255);
				Params["divert_dntype"] = DBValue.From((long)Divert_DNType);
				Params["divert_dnname"] = DBValue.From(Divert_DNName, 255);
				Params["divert_callerid"] = DBValue.From(Divert_CallerId, 255);
			}
			// dialed_number is set only for a non-empty DialledNumber, so an empty string and null
			// both leave the column out.
			if (!string.IsNullOrEmpty(DialledNumber))
			{
				Params["dialed_number"] = DBValue.From(DialledNumber, 255);
			}

			return Task.CompletedTask;
		}
		/// <summary>
		/// Read and set only by AnalyzeCall_old, which moves a row to the result once the flag is
		/// true and then drops it from its dictionary.
		/// </summary>
		public bool IsFinished { get; set; }

		/// <summary>
		/// Returns an already completed task when nothing is written, so callers can await both
		/// cases the same way.
		/// </summary>
		internal Task SaveToDB(IDBAccess db, JoinedCall call)
		{
			// Save only fully interpreted segments:
			if (callType != CallType.Unknown)
				return ExecuteAsync(db, call);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Segments are walked once, in the order GetCallSegments returns them. After is_ring_grp
		/// or is_queue turns true it stays true, so every later extension row in the same call is
		/// flagged.
		/// </summary>
		internal static List<MyPhoneHistory> AnalyzeCall(JoinedCall jc)
		{
			List<CallSegment> call_segments = jc.GetCallSegments();
			List<MyPhoneHistory> mphc = new List<MyPhoneHistory>();
			var my_parties = new Dictionary<string, MPParty>();
			// Analyzes a journey through the chain of call segments
			// => Result will be the Callhistory-Data of the myPhone Client
			// Creates entries only for DNs being of type "EndpointType.Extension"
			bool is_ring_grp = false;
			bool is_queue = false;
			foreach (var segm in call_segments)
			{
				// An extension seen first as a source gets an MPParty built with incoming false,
				// so its row is Outgoing. Each later segment from that DN overwrites Recording
				// with the first file name of its list.
				if (segm._part_src != null && segm._part_src._info.DNType == EndpointType.Extension)
				{
					if (!my_parties.TryGetValue(segm._part_src._info.DN, out var mpp))
					{
						mpp = my_parties[segm._part_src._info.DN] = new MPParty(segm._part_src, false);
						mpp._segm_group = segm.Group;
					}
					if (segm._part_src.RecordingList.Count > 0)
						mpp._mph.Recording = segm._part_src.RecordingList[0].FileName;
					if (mpp._opponent == null)
						mpp.SetOpponent(segm, segm._part_dst);
					else
					{
						// A LineSet opponent is replaced by the concrete Line once a Talking
						// segment to that line appears. The opponent changes, but no new row is
						// started.
						if (mpp._opponent._info.DNType == EndpointType.LineSet && segm._part_dst._info.DNType == EndpointType.Line && segm._type == CallSegment.Type.Talking)
							mpp.SetOpponent(segm, segm._part_dst);
						// A different opponent in a non-ringing segment closes the current row,
						// which is added only if an end time was recorded, and starts a new one.
						// Ringing to another party is ignored.
						if (segm._part_dst != null && !mpp.IsSameOpponent(segm._part_dst))
						{
							if (segm._type != CallSegment.Type.Ringing)
							{
								if (mpp._mph.EndTime.Ticks != 0)
									mphc.Add(mpp._mph);
								mpp.ReplaceOpponentBy(segm, segm._part_dst); // may lead to a Transfered/Forwarded CallType
							}
						}
						else if (segm._part_dst != null && segm._type == CallSegment.Type.Talking)
						{
							// Across several Talking segments with the same opponent, the first
							// start is kept and the end moves to the latest segment's end.
							if (mpp._mph.EstablishedTime == null)
								mpp._mph.EstablishedTime = segm._started_at;
							mpp._mph.EndTime = segm._ended_at;
						}
					}
				}
				// Ring group destination. Unless the segment was Connected or PickedUp, the
				// _routed_to chain is followed until GetRoutingPoint returns null. Each extension
				// on the chain gets a Missed row that replaces any party already stored for that
				// DN.
				if (segm._part_dst._info.DNType == EndpointType.GroupRA)
				{
					is_ring_grp = true;
					if (segm._act != CallSegment.Action.Connected && segm._act != CallSegment.Action.PickedUp)
					{
						RoutingPoint rp_last = segm._part_dst, rp_next = segm._part_dst;
						while ((rp_next = jc.GetRoutingPoint(rp_last._routed_to)) != null)
						{
							rp_last = rp_next;
							if (rp_next._info.DNType == EndpointType.Extension)
							{
								var mpp = new MPParty(rp_next, true);
								mpp.SetOpponent(segm, segm._part_src);

								mpp._mph.callType = CallType.Missed;
								mpp._mph.IsRingGroupCall = is_ring_grp;

								if (segm._part_dst.RecordingList.Count > 0)
									mpp._mph.Recording = segm._part_dst.RecordingList[0].FileName;

								my_parties[mpp._mph.DNOwner] = mpp;
							}
						}
					}
				}
				else if (segm._part_dst != null && segm._part_dst._info.DNType == EndpointType.Queue)
				{
					is_queue = true;
				}
				else if (segm._part_dst != null && segm._part_dst._info.DNType == EndpointType.Extension)
				{
					// Queue-to-extension segments add nothing here. is_queue only changes the call
					// type that later extension rows get.
					if (segm._part_src == null || segm._part_src._info.DNType != EndpointType.Queue)
					{
						if (!my_parties.TryGetValue(segm._part_dst._info.DN, out var mpp))
						{
							mpp = new MPParty(segm._part_dst, true);
							my_parties.Add(segm._part_dst._info.DN, mpp);
							mpp._segm_group = segm.Group;
						}
						mpp._mph.IsRingGroupCall = is_ring_grp;
						mpp._mph.IsQueueCall = is_queue;

						if (segm._part_dst.RecordingList.Count > 0)
							mpp._mph.Recording = segm._part_dst.RecordingList[0].FileName;

						// The first segment for this extension sets the opponent and the times. A
						// pick-up removes the party, so no row is produced for it.
						if (mpp._opponent == null)
						{
							mpp.SetOpponent(segm, segm._part_src);
							if (segm._type == CallSegment.Type.Ringing)
							{
								if (segm._act == CallSegment.Action.PickedUp)
								{
									my_parties.Remove(mpp._mph.DNOwner);
								}
								else if (segm._act != CallSegment.Action.Connected)
								{
									// Set EndStatus and via party for the last segment of a forwarded call
									if (my_parties.TryGetValue(mpp._opponent._info.DN, out var opp) &&
										opp._opponent._info.DN != mpp._mph.DNOwner)
									{
										// Example: A talks to B, then B rings C, and the ringing
										// ends. C's opponent B has opponent A, and A is not C, so
										// C's row shows A as the party it was transferred by.
										mpp._mph.Via_DN = opp._opponent._info.DN;
										mpp._mph.Via_DNType = EndpointTypeToDNTypeConverter.Convert(opp._opponent._info.DNType);
										mpp._mph.Via_DNName = opp._opponent._info.DisplayName;
										mpp._mph.Via_CallerId = opp._opponent._info.CallerNumber;
										mpp._mph.Via_Role = MyPhoneHistory.ViaRole.TransferedBy;
									}
									// With is_queue set, the row is neither added here nor at the
									// end, because the next step removes it from the dictionary.
									mpp._mph.callType = is_queue ? CallType.Incoming : CallType.Missed;
									mpp._mph.End_Status = EndStatus.Cancelled;
									if (!is_queue)
										mphc.Add(mpp._mph);
									my_parties.Remove(mpp._mph.DNOwner);
								}
							}
						}
						else if (segm._part_src == null || mpp.IsSameOpponent(segm._part_src)) // may lead to a Transfered/Forwarded CallType
						{
							if (segm._part_src != null && segm._type == CallSegment.Type.Talking)
							{
								if (mpp._mph.EstablishedTime == null)
									mpp._mph.EstablishedTime = segm._started_at;
								mpp._mph.EndTime = segm._ended_at;
							}
						}
					}
				}
			}

			// Finally save those entries still remaining in parties dictionary:
			foreach (var mpp in my_parties.Values)
			{
				if (mpp.IsValid())
					mphc.Add(mpp._mph);
			}

			return mphc;
		}

		/// <summary>
		/// Each segment is checked first as source and then as destination. After each check a
		/// finished row is moved to the result. A segment with an action party stores a ViaParty
		/// under the id of the following segment order, and that segment picks it up when its row
		/// is checked.
		/// </summary>
		internal static List<MyPhoneHistory> AnalyzeCall_old(JoinedCall jc)
		{
			List<CallSegment> call_segments = jc.GetCallSegments();
			List<MyPhoneHistory> mphc = new List<MyPhoneHistory>();
			var my_parties = new Dictionary<string, MyPhoneHistory>();
			// Analyzes a journey through the chain of call segments
			// => Result will be the Callhistory-Data of the myPhone Client
			// Creates entries only for DNs being of type "EndpointType.Extension"
			var via_map = new Dictionary<string, ViaParty>();
			foreach (CallSegment segm in call_segments)
			{
				MyPhoneHistory mph = null;
				if (segm._part_src != null && segm._part_src._info.DNType == EndpointType.Extension)
				{
					if (!my_parties.TryGetValue(segm._part_src._info.DN, out mph))
					{
						mph = new MyPhoneHistory(segm._part_src, false);
						my_parties.Add(segm._part_src._info.DN, mph);
					}
					if (segm._type == CallSegment.Type.Ringing)
					{
						mph.callType = CallType.Outgoing;
						mph.StartTime = segm._started_at;
						mph.SetParty(segm._part_dst);
						if (segm._part_src is Participant src_participant)
							mph.DialledNumber = src_participant.origin_dial;
						// Relies on the Action enum order: values at or after Failed are failures,
						// and values from Forwarded up to Failed are forwards.
						if (segm._act >= CallSegment.Action.Failed)
						{
							mph.EndTime = segm._ended_at;
							mph.End_Status = EndStatus.Rejected;
							mph.EndStatusHint = EndStatHint.Terminated;
							mph.IsFinished = true;
						}
					}
					else if (segm._type == CallSegment.Type.Talking)
					{
						if (mph.PartyDNType == DNType.None)
							mph.SetParty(segm._part_dst);
						mph.EstablishedTime = segm._started_at;
						mph.EndTime = segm._ended_at;
						mph.IsFinished = true;
					}
				}

				// Fetch Action-Extension beforehand, may be required for Finishing the call history!
				if (mph != null)
				{
					// Example: SegmId 7 with SegmOrder 2 gives "7#2", which is the key stored by
					// the order-1 segment of the same id.
					var segm_id = $@"{segm.SegmId}#{segm.SegmOrder}";
					if (via_map.TryGetValue(segm_id, out var via_rp))
					{
						mph.SetVia(via_rp);
					}
					if (mph.IsFinished)
					{
						mphc.Add(mph);
						my_parties.Remove(mph.DNOwner);
						mph = null;
					}
				}

				if (segm._part_dst != null && segm._part_dst._info.DNType == EndpointType.Extension)
				{
					// The continue also skips the via-map step below, so a queue-to-extension
					// segment never stores a via for the next segment.
					if (segm._part_src != null && segm._part_src._info.DNType == EndpointType.Queue)
						continue;

					if (!my_parties.TryGetValue(segm._part_dst._info.DN, out mph))
					{
						mph = new MyPhoneHistory(segm._part_dst, true);
						my_parties.Add(segm._part_dst._info.DN, mph);
					}
					if (segm._type == CallSegment.Type.Ringing)
					{
						mph.StartTime = segm._started_at;
						if (segm._act == CallSegment.Action.Connected) // may lead to a Transfered/Forwarded CallType
						{
							mph.callType = CallType.Incoming;
							mph.SetParty(segm._part_src);
							if (segm._part_src is Participant src_participant)
								mph.DialledNumber = src_participant.origin_dial;
						}
						else if (segm._act == CallSegment.Action.DialCodeService) // Is not saved in history
						{
							my_parties.Remove(segm._part_dst._info.DN);
							mph = null;
						}
						else if (segm._act == CallSegment.Action.PickedUp || segm._act == CallSegment.Action.Cancelled) // Picked Up by other party (call is actually answered)
																														// NOTE: Call is cancelled when calling to self!
						{
							mph.callType = CallType.Missed;
							mph.SetParty(segm._part_src);
							mph.EndTime = segm._ended_at;
							mph.End_Status = (segm._act == CallSegment.Action.Cancelled) ? EndStatus.Cancelled : EndStatus.Answered;
							mph.EndStatusHint = (segm._act == CallSegment.Action.Cancelled) ? EndStatHint.Terminated : EndStatHint.AnsweredElsewhere;
							mph.IsFinished = true;
						}
						else if (segm._act >= CallSegment.Action.Forwarded && segm._act < CallSegment.Action.Failed)
						{
							mph.callType = CallType.Missed;
							mph.SetParty(segm._part_src);
							mph.EndTime = segm._ended_at;
							if (segm._part_act != null)
								mph.SetDiverted(segm._part_act);
							mph.EndStatusHint = EndStatHint.Redirected;
							mph.IsFinished = true;
							switch (segm._act)
							{
								case CallSegment.Action.Fwd_OnBusy:
									mph.End_Status = EndStatus.Busy;
									break;
								case CallSegment.Action.Fwd_OnNotRegistered:
									mph.End_Status = EndStatus.NotRegistered;
									break;
								case CallSegment.Action.Fwd_NoAnswer:
									mph.End_Status = EndStatus.AnswerTimeOut;
									break;
								case CallSegment.Action.Fwd_Deflected:
									mph.End_Status = EndStatus.Rejected;
									break;
								default:
									my_parties.Remove(segm._part_dst._info.DN);
									mph = null;
									break;
							}
						}
						else if (segm._act >= CallSegment.Action.Failed)
						{
							mph.callType = CallType.Missed;
							mph.SetParty(segm._part_src);
							mph.EndTime = segm._ended_at;
							mph.EndStatusHint = EndStatHint.Terminated;
							mph.IsFinished = true;
							switch (segm._act)
							{
								case CallSegment.Action.TargetBusy:
								case CallSegment.Action.RouteBusy:
									mph.End_Status = EndStatus.Busy;
									break;
								case CallSegment.Action.TargetNotFound:
								case CallSegment.Action.NotAvailable:
								case CallSegment.Action.NotRegistered:
								case CallSegment.Action.NoRouteExists:
								case CallSegment.Action.RouteNotFound:
									mph.End_Status = EndStatus.NotRegistered;
									break;
								case CallSegment.Action.NoAnswerTimeout:
									mph.End_Status = EndStatus.AnswerTimeOut;
									break;
								case CallSegment.Action.TerminatedByRule:
								case CallSegment.Action.ForwardingLoop:
								case CallSegment.Action.UserTerminated:
								case CallSegment.Action.Redirected:
								case CallSegment.Action.RouteDisabled:
								case CallSegment.Action.TargetDisabled:
								case CallSegment.Action.ForwardEndsCall:
								case CallSegment.Action.PickupOfConnectedLeg:
								case CallSegment.Action.FwdFailedNoOutboundRule:
								case CallSegment.Action.ExternalCallForbiddenNow:
									mph.End_Status = EndStatus.Rejected;
									break;
								case CallSegment.Action.CallerNotFound:
								case CallSegment.Action.CallerDisabled:
								case CallSegment.Action.CallerForbidden:
								case CallSegment.Action.CallerBlacklisted:
								case CallSegment.Action.LicenseLimit:
								case CallSegment.Action.SrcLineBusy:
								case CallSegment.Action.Failed_Cancelled:
								case CallSegment.Action.PINProtected:
									mph.End_Status = EndStatus.Cancelled;
									break;
								default:
									my_parties.Remove(segm._part_dst._info.DN);
									mph = null;
									break;
							}
						}
					}
					else if (segm._type == CallSegment.Type.Talking)
					{
						mph.callType = CallType.Incoming;
						mph.SetParty(segm._part_src);
						if (segm._part_src is Participant src_participant)
							mph.DialledNumber = src_participant.origin_dial;
						mph.EstablishedTime = segm._started_at;
						mph.EndTime = segm._ended_at;
						mph.IsFinished = true;
					}
				}

				// Fetch Action-Extension again, may be required for Finishing the call history!
				if (mph != null)
				{
					var segm_id = $@"{segm.SegmId}#{segm.SegmOrder}";
					if (via_map.TryGetValue(segm_id, out var via_rp))
					{
						mph.SetVia(via_rp);
					}
					if (mph.IsFinished)
					{
						mphc.Add(mph);
						my_parties.Remove(mph.DNOwner);
						mph = null;
					}
				}

				if (segm._part_act != null)
				{
					// Keyed for the next segment (SegmOrder + 1). Dictionary.Add throws if the
					// same key was stored before.
					var segm_id = $@"{segm.SegmId}#{(segm.SegmOrder + 1)}";
					if (segm._type == CallSegment.Type.Ringing)
					{
						// The ringing destination that forwarded the call becomes the next
						// segment's via party, with the ForwardedBy role.
						if (segm._act >= CallSegment.Action.Forwarded && segm._act < CallSegment.Action.Failed)
						{
							// Save the Via_Party so mph entry will be finished ones the next segment deals its opponent
							var via_rp = new ViaParty(segm._part_dst);
							via_rp.Role = ViaRole.ForwardedBy;
							via_map.Add(segm_id, via_rp);
						}
						else GenericUtilsNet.Log<CHReceiver>.Info("Action Extension in Ringing segment with unhandled action: " + segm._act.ToString());

					}
					else if (segm._type == CallSegment.Type.Talking)
					{
						bool handled = true;
						switch (segm._act)
						{
							// When one leg is replaced, the party on that side becomes the next
							// segment's via party, with the JoinedBy role.
							case CallSegment.Action.ReplacedSrc:
								var via_rp_src = new ViaParty(segm._part_src);
								via_rp_src.Role = ViaRole.JoinedBy;
								via_map.Add(segm_id, via_rp_src);
								break;
							case CallSegment.Action.ReplacedDst:
								var via_rp_dst = new ViaParty(segm._part_dst);
								via_rp_dst.Role = ViaRole.JoinedBy;
								via_map.Add(segm_id, via_rp_dst);
								break;
							default:
								handled = false;
								GenericUtilsNet.Log<CHReceiver>.Warn("Action Extension in Talking segment with unhandled action: " + segm._act.ToString());
								break;
						}
					}
				}
			}

			// Log the resulting entries
			foreach (MyPhoneHistory m in mphc)
			{
				// Example line: "[MPCH]: 101 Outgoing => 202 10:00:00..10:00:05..10:02:00". The
				// established time is shown only when it is set.
				string s = String.Format("[MPCH]: {0} {1} {2} {3:HH:mm:ss}..", m.DNOwner, m.callType.ToString() + (m.callType == CallType.Outgoing ? " =>" : " <="), m.PartyDN, m.StartTime);
				if (m.EstablishedTime != null)
				{
					DateTime dt = (DateTime)m.EstablishedTime;
					s += (dt.ToString("HH:mm:ss") + "..");
				}
				s += m.EndTime.ToString("HH:mm:ss");
				if (m.Via_DNType != DNType.None)
				{
					s += String.Format(" Via {0}.{1} ({2}/{3}) {4}", m.Via_DNType.ToString(), m.Via_DN, m.Via_DNName, m.Via_CallerId, m.Via_Role.ToString());
				}
				GenericUtilsNet.Log<CHReceiver>.Info(s);
			}

			return mphc;
		}

		/// <summary>
		/// A snapshot of a routing point's DN, converted DN type, display name and caller number,
		/// plus the role given when it is stored.
		/// </summary>
		private class ViaParty
		{
			internal string DN;
			internal string DNName;
			internal string CallerID;
			internal DNType DNType;
			internal ViaRole Role;
			public ViaParty(RoutingPoint rp)
			{
				DN = rp._info.DN;
				DNType = EndpointTypeToDNTypeConverter.Convert(rp._info.DNType);
				DNName = rp._info.DisplayName;
				CallerID = rp._info.CallerNumber;
			}
		}

		/// <summary>
		/// Per-extension state for AnalyzeCall. _mph is the row being built and is swapped out by
		/// ReplaceOpponentBy. _via holds the opponent it replaced.
		/// </summary>
		private class MPParty
		{
			internal MyPhoneHistory _mph;
			internal RoutingPoint _rp;
			internal RoutingPoint _opponent;
			internal RoutingPoint _via;
			internal int _segm_group;

			public MPParty(RoutingPoint this_rp, bool incoming)
			{
				_mph = new MyPhoneHistory(this_rp, incoming);
				_rp = this_rp;
			}

			/// <summary>
			/// For a ringing segment, the start is the ringing start. A Connected ringing sets the
			/// established time to the ringing end; any other outcome marks the row Cancelled and
			/// Terminated. For other segments, the first start becomes the established time and the
			/// end tracks each call.
			/// </summary>
			internal void SetOpponent(CallSegment cs, RoutingPoint rp)
			{
				_opponent = rp;
				bool bRingStart = false;
				if (cs._type == CallSegment.Type.Ringing)
				{
					_mph.StartTime = cs._started_at;
					if (cs._act == CallSegment.Action.Connected)
						_mph.EstablishedTime = cs._ended_at;
					else
					{
						_mph.EndTime = cs._ended_at;
						_mph.End_Status = EndStatus.Cancelled;
						_mph.EndStatusHint = EndStatHint.Terminated;
						bRingStart = true;
					}
				}
				else
				{
					if (_mph.EstablishedTime == null)
						_mph.EstablishedTime = cs._started_at;
					_mph.EndTime = cs._ended_at;
				}

				_mph.PartyDNType = EndpointTypeToDNTypeConverter.Convert(_opponent._info.DNType);
				var bExternal = false;
				// Überprüft, ob der PartyDN eine PhoneSystem.ExternalLine mit GatewayType.PSTN oder GatewayType.BRI ist.
				if (_mph.PartyDNType == DNType.ExternalLine)
				{
					// The DN is looked up in the phone system configuration. A DN that is not an
					// ExternalLine gives a null gateway type, so bExternal stays false.
					var gw_type = (TCX.Configuration.PhoneSystem.Root.GetDNByNumber(_opponent._info.DN) as TCX.Configuration.ExternalLine)?.Gateway.Type;
					bExternal = gw_type == TCX.Configuration.GatewayType.PSTN || gw_type == TCX.Configuration.GatewayType.PSTN_Fax || gw_type == TCX.Configuration.GatewayType.BRI;
				}
				// Set PartyDN with OtherDN
				if (string.IsNullOrEmpty(_mph.PartyDN) || !bExternal) // Keep an already set PartyDN of an external line
					_mph.PartyDN = _opponent._info.DN;

				// Set DisplayName
				if (string.IsNullOrEmpty(_mph.PartyName) || !bExternal)
					_mph.PartyName = _opponent._info?.DisplayName;

				// Set DisplayName
				if (_rp._info?.DisplayName == _rp._info?.PrivateDisplayName || string.IsNullOrEmpty(_mph.PartyName))
					_mph.PartyName = _opponent._info.PrivateDisplayName;

				// Set Callernumber
				if (string.IsNullOrEmpty(_mph.PartyCallerId) || !bExternal)
					_mph.PartyCallerId = _opponent._info.CallerNumber;

				// Show the number instead of the trunk name
				if (bExternal && _mph.callType == CallType.Outgoing && _mph.End_Status == EndStatus.Answered)
					_mph.PartyName = _mph.PartyCallerId;

				// Avoid an empty call log destination
				if (bRingStart && string.IsNullOrEmpty(_mph.PartyDN))
				{
					// The fallback order is name, then caller ID, then the literal "Unknown".
					if (!string.IsNullOrEmpty(_mph.PartyName))
						_mph.PartyDN = _mph.PartyName;
					else if (!string.IsNullOrEmpty(_mph.PartyCallerId))
						_mph.PartyDN = _mph.PartyCallerId;
					else
						_mph.PartyDN = "Unknown";
				}
			}

			/// <summary>
			/// Two routing points count as the same opponent when both DN and endpoint type match.
			/// Display names are not compared.
			/// </summary>
			internal bool IsSameOpponent(RoutingPoint rp)
			{
				if (_opponent._info.DN == rp._info.DN &&
					_opponent._info.DNType == rp._info.DNType)
					return true;
				else
					return false;
			}

			/// <summary>
			/// Starts a fresh row for the same owner and call type. The old opponent becomes the
			/// via party with the TransferedBy role. Start and established time are both set to the
			/// segment start, so the new row counts as connected.
			/// </summary>
			internal void ReplaceOpponentBy(CallSegment cs, RoutingPoint rp)
			{
				_mph = new MyPhoneHistory(_mph);
				_via = _opponent;
				_opponent = rp;
				_mph.StartTime = cs._started_at;
				_mph.EstablishedTime = cs._started_at;
				_mph.EndTime = cs._ended_at;

				_mph.PartyDN = _opponent._info.DN;
				_mph.PartyDNType = EndpointTypeToDNTypeConverter.Convert(_opponent._info.DNType);
				_mph.PartyName = _opponent._info.PrivateDisplayName;
				_mph.PartyCallerId = _opponent._info.CallerNumber;

				_mph.Via_DN = _via._info.DN;
				_mph.Via_DNType = EndpointTypeToDNTypeConverter.Convert(_via._info.DNType);
				_mph.Via_CallerId = _via._info.CallerNumber;
				_mph.Via_DNName = _via._info.DisplayName;
				_mph.Via_Role = MyPhoneHistory.ViaRole.TransferedBy;
			}

			/// <summary>
			/// The same checks decide in AnalyzeCall whether a party left open after the loop
			/// becomes a row.
			/// </summary>
			internal bool IsValid()
			{
				if (_mph.StartTime.Ticks == 0 || _mph.EndTime.Ticks == 0 || string.IsNullOrEmpty(_mph.PartyDN) || _mph.callType == CallType.Unknown)
					return false;

				return true;
			}
		}

		/// <summary>
		/// A null caller leaves the party fields unchanged. The name comes from PrivateDisplayName,
		/// not DisplayName.
		/// </summary>
		internal void SetParty(RoutingPoint caller)
		{
			if (caller == null) return;

			this.PartyDN = caller._info.DN;
			this.PartyDNType = EndpointTypeToDNTypeConverter.Convert(caller._info.DNType);
			this.PartyName = caller._info.PrivateDisplayName;
			this.PartyCallerId = caller._info.CallerNumber;
		}

		/// <summary>
		/// Copies every field of the via party, including its role. A null argument leaves the row
		/// unchanged.
		/// </summary>
		private void SetVia(ViaParty viaParty)
		{
			if (viaParty == null) return;
			this.Via_DN = viaParty.DN;
			this.Via_DNType = viaParty.DNType;
			this.Via_DNName = viaParty.DNName;
			this.Via_CallerId = viaParty.CallerID;
			this.Via_Role = viaParty.Role;
		}

		/// <summary>
		/// Takes DisplayName, not the private name. A non-None divert type makes OnFillData write
		/// the divert columns.
		/// </summary>
		private void SetDiverted(RoutingPoint rp)
		{
			if (rp == null) return;

			this.Divert_DN = rp._info.DN;
			this.Divert_DNType = EndpointTypeToDNTypeConverter.Convert(rp._info.DNType);
			this.Divert_DNName = rp._info.DisplayName;
			this.Divert_CallerId = rp._info.CallerNumber;
		}
		/// <summary>
		/// Only the three forward-on conditions get their own status; every other action, including
		/// Fwd_Deflected, becomes Rejected.
		/// </summary>
		private void SetEndStatus(CallSegment.Action act)
		{
			switch (act)
			{
				case CallSegment.Action.Fwd_NoAnswer:
					this.End_Status = EndStatus.AnswerTimeOut;
					break;
				case CallSegment.Action.Fwd_OnBusy:
					this.End_Status = EndStatus.Busy;
					break;
				case CallSegment.Action.Fwd_OnNotRegistered:
					this.End_Status = EndStatus.NotRegistered;
					break;
				default:
					this.End_Status = EndStatus.Rejected;
					break;
			}
		}
	}
}
