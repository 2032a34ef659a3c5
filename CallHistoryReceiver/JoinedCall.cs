/*
 * Groups the PBX calls that belong together, keyed by call-history id, with the routing points
 * seen across them, and stores the group as one cl_calls row. Events reach a call through
 * AddEvent, which creates the call with the factory the first time an id is seen. Process runs
 * each unfinished call through the parser; when one reports completion, the group leaves
 * parser._joined and CleanUp empties it. JoinInto moves calls and routing points into another
 * group. SaveToDB gathers the segments of all calls, totals durations and writes everything in one
 * transaction, then starts background transcription of the saved recordings.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using CallHistory;
using GenericUtilsNet;
using System.Threading.Tasks;
using Npgsql;
using TCX.Configuration;
using System.IO;
using System.Threading;

using TCXSpeech;

namespace CallHistoryReceiver
{
  #region class JoinedCall
  internal class JoinedCall : DBRecord
  {
    /// <summary>
    /// Failed and Any both equal Ringing | Talking (3), so they are the same value when passed on
    /// to PbxCall.FindMyLastSegment.
    /// </summary>
    internal enum FindSegmentMask
    {
      /// <summary>
      /// search ringing segments
      /// </summary>
      Ringing = 1,
      /// <summary>
      /// search talking segments
      /// </summary>
      Talking = 2,
      /// <summary>
      /// search failed segments
      /// </summary>
      Failed = Ringing | Talking,
      /// <summary>
      /// search any segment
      /// </summary>
      Any = Failed,
    }

    /// <summary>
    /// Keyed by call-history id; IsCompleted treats a null entry as an unfinished call.
    /// </summary>
    internal Dictionary<string, PbxCall> _joined_calls = new Dictionary<string, PbxCall>();
    /// <summary>
    /// Keyed by RoutingPoint.Uid, so adding a routing point with an existing Uid replaces the
    /// earlier one.
    /// </summary>
    private Dictionary<string, RoutingPoint> _parts = new Dictionary<string, RoutingPoint>();

    /// <summary>
    /// Filled by SaveToDB from every call's segments, then handed to the CDR writer.
    /// </summary>
    internal List<CallSegment> _segm_list = new List<CallSegment>();

    private readonly PbxFactory _pbxCallFactory = null;
    /// <summary>
    /// A segment id's position in this list plus one is its group number (see GetSegmentsGroup).
    /// </summary>
    private List<string> _segm_grp_list = new List<string>();  //*** segment groups

    /// <summary>
    /// The first call is registered at once, so a new group is never empty; SaveToDB depends on
    /// this because it reads First().
    /// </summary>
    public JoinedCall(string pci, PbxFactory pbxCallFactory) : base("cl_calls")
    {
      _pbxCallFactory = pbxCallFactory;
      _joined_calls.Add(pci, _pbxCallFactory(pci, this));
    }

    internal List<CallSegment> GetCallSegments()
    {
      return _segm_list;
    }

    /// <summary>
    /// adds call to myself
    /// </summary>
    /// <param name="pc"></param>
    internal void AddPbxCall(string pci, PbxCall pc)
    {
      // An id that is already present keeps its existing call, and the given pc is dropped; a null
      // pc is replaced by a factory-made call.
      if (!_joined_calls.ContainsKey(pci))
        _joined_calls.Add(pci, pc ?? _pbxCallFactory(pci, this));
    }

    /// <summary>
    /// Is this joined call member of me?
    /// </summary>
    /// <param name="pci"></param>
    /// <returns></returns>
    public bool IsJoinedToMe(string pci)
    {
      return _joined_calls.ContainsKey(pci);
    }

    /// <summary>
    /// All joined calls are present and finished
    /// </summary>
    /// <returns></returns>
    public bool IsCompleted()
    {
      // Also returns true for an empty dictionary, because Any over no items is false.
      return !_joined_calls.Values.Any(x => x == null || !x.IsFinished);
    }

    /// <summary>
    /// merge me into someone else
    /// </summary>
    /// <param name="jc_recipient"></param>
    internal void JoinInto(JoinedCall jc_recipient)
    {
      // Merging into itself would let the following Clear calls wipe the recipient's own data.
      if (ReferenceEquals(this, jc_recipient))
        return;
      // join calls
      foreach (var i in _joined_calls.Values)
      {
        i._joined_call = jc_recipient;
        // Re-keyed by the call's Index; an entry with the same index in the recipient is
        // overwritten.
        jc_recipient._joined_calls[i.Index] = i;
      }
      _joined_calls.Clear();

      //*** join participiants
      foreach (var i in _parts.Values)
      {
        jc_recipient._parts[i.Uid] = i;
      }
      _parts.Clear();
    }

    /// <summary>
    /// Returns null when pci is not one of this group's calls.
    /// </summary>
    internal CallSegment FindLastSegment(string pci, RoutingPoint party, FindSegmentMask mask)
    {
      return _joined_calls.TryGetValue(pci, out var call) ? call.FindMyLastSegment(party, mask) : null;
    }

    internal void RemoveSegment(string pci, CallSegment cs)
    {
      if (_joined_calls.TryGetValue(pci, out var call))
        call.RemoveSegment(cs);
    }

    /// <summary>
    /// parses one pending item
    /// </summary>
    internal void Process(CallFlowParser parser)
    {
      // clone calls into array (to avoid changes of _joined_calls whilst looping
      var arr_calls = _joined_calls.Values.ToArray();

      // A call whose Process returns false ends the whole group; the remaining calls in the
      // snapshot are not processed.
      foreach (var pc in arr_calls)
      {
        // this call might be completed by previous one
        if ((pc != null) && !pc.IsFinished
            && !pc.Process(parser))
        {
          // completed
          parser._joined.Remove(this);
          // CleanUp empties every collection, so the instance holds nothing once it has left
          // parser._joined.
          CleanUp();
          return;
        }
      }
    }

    /// <summary>
    /// Routing points are cleaned first, then calls, then the segment and group lists; none of
    /// these are usable afterwards.
    /// </summary>
    internal void CleanUp()
    {
      //*** clear all participants
      foreach (var rp in _parts.Values)
        rp.CleanUp();
      _parts.Clear();

      //*** finalize calls
      foreach (var pc in _joined_calls.Values)
        pc.CleanUp();
      _joined_calls.Clear();

      _segm_grp_list.Clear();
      _segm_list.Clear();
    }

    #region struct FillDataParams
    /// <summary>
    /// Passed boxed through ExecuteAsync and unboxed in OnFillData; a null duration leaves its
    /// column out.
    /// </summary>
    internal struct FillDataParams
    {
      internal DateTime _start_time; // call start time
      internal DateTime _end_time; // last event time

      internal bool _is_answered;   // is answered

      internal TimeSpan? _ring_dur; // ringing duration
      internal TimeSpan? _talk_dur; // talking duration
      internal TimeSpan? _wait_dur; // waiting in queue duration (only outgoing segment)
    }
    #endregion

    #region Serializing
    /// <summary>
    /// Needs at least one call, since the first call's times seed the start and end range before
    /// the loop widens it.
    /// </summary>
    internal async Task SaveToDB(CallFlowParser parser)
    {
      Log<CHReceiver>.Trace("Saving joined call:");
      var prm = new FillDataParams
      {
        _start_time = _joined_calls.First().Value._start_time,
        _end_time = _joined_calls.First().Value._end_time
      };

      var parts = new HashSet<RoutingPoint>();

      // search start/end time
      foreach (var pbx_call in _joined_calls.Values)
      {
        // Each call adds its segments to the shared _segm_list used below and by the CDR writer.
        pbx_call.CollectSegments(_segm_list);

        if (pbx_call._start_time < prm._start_time)
          prm._start_time = pbx_call._start_time;
        if (pbx_call._end_time > prm._end_time)
          prm._end_time = pbx_call._end_time;
        // The joined call counts as answered if any one of its calls is.
        prm._is_answered |= pbx_call.IsAnswered;
      }

      //*** each segment need to know its control group
      foreach (var cs in _segm_list)
      {
        // Groups are numbered by first appearance of SegmId, so ids "a", "b", "a" get groups 1, 2,
        // 1.
        cs.Group = (int)GetSegmentsGroup(cs.SegmId);
        //*** participants
        if (cs._part_src != null) parts.Add(cs._part_src);
        if (cs._part_dst != null) parts.Add(cs._part_dst);
        if (cs._part_act != null) parts.Add(cs._part_act);

        // count total ringing / talking duration
        if (prm._talk_dur == null)
        {
          // Ringing is summed only until the first talking segment. Example: ring 5s, ring 3s,
          // queue talk 20s, ring 4s, extension talk 60s gives ring 8s, talk 80s, wait 20s, and
          // after the subtraction below talk 60s.
          if (cs._type == CallSegment.Type.Ringing)
          {
            var cs_duration = (cs._ended_at - cs._started_at);
            if (prm._ring_dur != null)
              prm._ring_dur += cs_duration;
            else
              prm._ring_dur = cs_duration;
          }
          else if (cs._type == CallSegment.Type.Talking)
          {
            prm._talk_dur = cs._ended_at - cs._started_at;
            // _part_dst is dereferenced here, so talking segments must have a destination. If the
            // first talk is not to a queue, _wait_dur stays null, and the lifted += below keeps it
            // null.
            if (cs._part_dst._info.DNType == EndpointType.Queue)
              prm._wait_dur = prm._talk_dur;
          }
        }
        else if (cs._type == CallSegment.Type.Talking)
        {
          // Every later talking segment adds to the talk total, whatever ringing came between.
          prm._talk_dur += cs._ended_at - cs._started_at;
          // A queue talk adds its own duration to the wait time.
          if (cs._part_dst._info.DNType == EndpointType.Queue)
            prm._wait_dur += cs._ended_at - cs._started_at;
        }
      }
      //*** add participants from _parts which doesn't participate in any of the segments 
      parts.UnionWith(_parts.Values.Where(x => x._info.PartyType == ePartyType.BargeIn));
      // wait duration is subset of talking, so: talk -= wait
      if (prm._wait_dur != null)
        prm._talk_dur -= prm._wait_dur;

      // create history data from every call
      var mph_list = MyPhoneHistory.AnalyzeCall(this);

      // Stays null if an exception occurs before the recordings step; the ?. check after commit
      // covers that case.
      Dictionary<string, int> toTranscribe = null;

      // begin transaction
      bool failed = false;
      await parser.DB.BeginTransaction();
      // Any exception in this block cancels the transaction, so the cl_calls row, routing points,
      // calls, history and recordings are stored together or not at all.
      try
      {
        // save parameters
        if (!(await ExecuteAsync(parser.DB, prm)))
          throw new InvalidOperationException("Cannot store data in cl_calls");

        // Routing points are saved before the calls, which are saved after the cl_calls row.
        foreach (var i in parts)
          await i.SaveToDB(parser.DB, this);

        // save calls
        foreach (var pbx_call in _joined_calls.Values)
          await pbx_call.SaveToDB(parser);

        // save MyPhone history
        foreach (var mph in mph_list)
          await mph.SaveToDB(parser.DB, this);

        //*** save recordings
        toTranscribe = new Dictionary<string, int>();
        // A recording without a segment is given the first segment, in call order, whose source or
        // destination owns it; the source is checked before the destination.
        foreach (var pbx_call in _joined_calls.Values)
        {
          foreach (var cs in pbx_call.Segments)
          {
            foreach (var rec in cs._part_src.RecordingList)
              if (rec.Segment == null)
                rec.Segment = cs;
            foreach (var rec in cs._part_dst.RecordingList)
              if (rec.Segment == null)
                rec.Segment = cs;
          }
          foreach (var it in pbx_call._recordings)
          {
            // Only recordings that return an id are queued; the key is later combined with
            // CALLRECORDSROOT to form the file path.
            var record_id = await it.Value.Save(parser.DB);
            if (record_id != null)
              toTranscribe.Add(it.Key, record_id.Value);
          }
        }
      }
      catch (Exception x)
      {
        failed = true;
        Log<CHReceiver>.Error("Saving to DB caught exception: " + x.ToString());
        await parser.DB.CancelTransaction();
      }

      // Transcription starts only after the commit, so the recording rows exist for its update.
      if (!failed)
      {
        try
        {
          await parser.DB.EndTransaction();

          //... track recodings
          if (toTranscribe?.Count > 0)
            TranscribeRecordings(toTranscribe);
        }
        catch (Exception x)
        {
          Log<CHReceiver>.Exception(x);
        }
      }

      // Notify about call end
      try
      {
        // Call-ended events are sent even when saving failed, one event per history entry;
        // IsPartOfMultipleCalls is set when analysis produced more than one.
        var is_grouped = mph_list.Count > 1;
        foreach (var mph in mph_list)
        {
          var grouped = mph.IsQueueCall || mph.IsRingGroupCall;
          CHReceiver.FireCallEndedEvent(new CallEndedArgs
          {
            CallType = mph.callType,
            DnOwner = mph.DNOwner,
            StartTime = mph.StartTime,
            EndTime = mph.EndTime,
            EstablishedTime = mph.EstablishedTime,
            PartyCallerId = mph.PartyCallerId,
            PartyName = mph.PartyName,
            PartyDNType = mph.PartyDNType,
            IsQueueOrRingGroupCall = grouped,
            IsPartOfMultipleCalls = is_grouped,
            Recording = mph.Recording
          });
        }
      }
      catch (Exception x)
      {
        Log<CHReceiver>.Exception(x);
      }

      // Runs whatever the database outcome; errors are logged and go no further.
      try
      {
        // we need the Phone System object to reload ASAP to update statistics page
        PhoneSystem.Root.SetParameter("ERPSTATS_CALLS_PER_DAY", "1");

        // write CDR record
        if (parser._cdr_rec.Enabled)
          parser._cdr_rec.WriteCDR(this, _segm_list);
      }
      catch (Exception x)
      {
        Log<CHReceiver>.Exception(x);
      }
    }
    #endregion

    //*** transcriptions
    private static readonly Lazy<DBAccess> _dbForTranscriptions = new Lazy<DBAccess>(() => new DBAccess(ApplicationConfiguration.Instance.DBConnectionString));

    /// <summary>
    /// Lets one update at a time use the single shared, lazily created DBAccess.
    /// </summary>
    private static readonly SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Background transcription tasks; finished ones are pruned each time a task is added.
    /// </summary>
    private static readonly HashSet<Task> _runnedTasks = new HashSet<Task>();

    /// <summary>
    /// Blocks until every pending transcription task finishes, then disposes the service.
    /// </summary>
    public static void DisposeTranscription()
    {
      _runnedTasks.RemoveWhere(x => x.IsCompleted);

      Task.WaitAll(_runnedTasks.ToArray());
      _runnedTasks.Clear();

      TranscriptionService.Dispose();
    }

    /// <summary>
    /// Nothing happens unless the Fast level is required. Recordings are transcribed one after
    /// another inside a single task; an error on one is logged and the loop moves on.
    /// </summary>
    private void TranscribeRecordings(IDictionary<string, int> recs)
    {
      if (TranscriptionService.TranscribeRequired(TranscriptionService.Level.Fast))
      {
        // Read once on the caller's thread before the task starts.
        var recordsRoot = PhoneSystem.Root.GetParameterValue("CALLRECORDSROOT");
        var task = Task.Run(async () =>
        {
          foreach (var it in recs)
          {
            string pathToFile = Path.Combine(recordsRoot, it.Key);

            try
            {
              Log<CHReceiver>.Info("Starting transcription of {0}", pathToFile);
              var transcription = await TranscriptionService.Transcribe(pathToFile);
              if (!string.IsNullOrEmpty(transcription))
              {
                await _semaphoreSlim.WaitAsync();
                var db = _dbForTranscriptions.Value;
                try
                {
                  // A null command skips the update without an error.
                  using var upd = await db.CreateNonTransactionalCommand("update recordings set transcription=:txt where id_recording=:id");
                  if (upd != null)
                  {
                    upd.Parameters.AddWithValue("id", it.Value);
                    upd.Parameters.AddWithValue("txt", transcription);
                    await upd.ExecuteNonQueryAsync();
                  }
                }
                finally
                {
                  _semaphoreSlim.Release();
                }
              }
            }
            catch (Exception x)
            {
              Log<CHReceiver>.Exception(x);
            }
          }
        });

        _runnedTasks.RemoveWhere(x => x.IsCompleted);
        _runnedTasks.Add(task);
      }
    }

    /// <summary>
    /// Stores data into *Params*
    /// </summary>
    internal override Task OnFillData(IDBAccess db, object o)
    {
      // The cast unboxes and throws unless o is a FillDataParams.
      var fillParams = (FillDataParams)o;
      Params["start_time"] = DBValue.From(fillParams._start_time);
      Params["end_time"] = DBValue.From(fillParams._end_time);

      Params["is_answered"] = DBValue.From(fillParams._is_answered);

      if (fillParams._ring_dur.HasValue)
        Params["ringing_dur"] = DBValue.From(fillParams._ring_dur.Value);
      if (fillParams._talk_dur.HasValue)
        Params["talking_dur"] = DBValue.From(fillParams._talk_dur.Value);
      if (fillParams._wait_dur.HasValue)
        Params["q_wait_dur"] = DBValue.From(fillParams._wait_dur.Value);

      return Task.CompletedTask;
    }

    /// <summary>
    /// Returns null when no call has this index.
    /// </summary>
    internal PbxCall GetCall(string idx)
    {
      PbxCall pbx_call = null;
      _joined_calls.TryGetValue(idx, out pbx_call);
      return pbx_call;
    }

    internal void AddEvent(ICHEvent evt)
    {
      var pbx_call = GetCall(evt.CallHistId);
      if (pbx_call == null)
      {
        // An event for an unknown id creates its call here, stored under the call's Index.
        pbx_call = _pbxCallFactory(evt.CallHistId, this);
        _joined_calls[pbx_call.Index] = pbx_call;
      }
      pbx_call.AddEvent(evt);
    }

    internal void AddInitiator(Participant party)
    {
      // The initiator is always typed as Participant and marked inbound, while targets and
      // answered parties are marked outbound.
      party._info.PartyType = ePartyType.Participant;
      party._is_inbound = true;
      _parts[party.Uid] = party;
    }

    internal void AddTarget(Target target)
    {
      target._is_inbound = false;
      _parts[target.Uid] = target;
    }

    internal void AddAnsweredParty(Participant participant)
    {
      participant._is_inbound = false;
      _parts[participant.Uid] = participant;
    }

    internal void AddRoute(Route rt)
    {
      _parts[rt.Uid] = rt;
    }

    internal List<RoutingPoint> GetAllParticipants()
    {
      return _parts.Values.ToList();
    }

    internal RoutingPoint GetRoutingPoint(string pi)
    {
      // A null or empty id returns null without looking it up.
      if (string.IsNullOrEmpty(pi))
        return null;
      RoutingPoint rp = null;
      _parts.TryGetValue(pi, out rp);
      return rp;
    } // func:GetRoutingPoint

    // find (create if necessary) group id for talk pbx_call
    internal long GetSegmentsGroup(string pbx_callid)
    {
      // A linear search; the first unseen id gets 1, the next new one 2, and so on.
      var idx = _segm_grp_list.IndexOf(pbx_callid);
      if (idx < 0)
      {
        _segm_grp_list.Add(pbx_callid);
        idx = _segm_grp_list.IndexOf(pbx_callid);
      }
      return idx + 1;
    } // func:GetSegmentsGroup

  }
  #endregion
}
