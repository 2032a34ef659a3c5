/*
 * Exercises the running call-history receiver through its TCP port. Tests build event frames with
 * Wire, send them through RunningReceiver, and poll with Db.WaitUntil until rows appear. They then
 * compare the stored cl_calls, cl_party_info, cl_participants, cl_segments, history view and
 * recording rows. Storage happens in the background, so each test that sends frames waits before
 * asserting. Other tests reach services directly from the receiver's Autofac container, such as
 * the billing lookup, the call-ended event source and the packet parser, or they change parameters
 * on rx.Root at run time and check that the receiver reacts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autofac;
using CallHistory;
using CallHistoryReceiver;
using Xunit;

namespace Backend.Tests
{
    public class CallHistoryReceiverTests
    {
        /// <summary>
        /// Counts stored calls. Tests poll this until the background writer has saved the expected
        /// number.
        /// </summary>
        static int Calls() => Db.Scalar<int>("select count(*) from cl_calls");

        [Fact]
        public void FinishedInternalCallIsStored()
        {
            using var rx = new RunningReceiver();
            // The target event arrives before the incoming call that it follows.
            var events = Wire.Call("11", "100", "101");
            (events[0], events[1]) = (events[1], events[0]);
            rx.Send(Wire.Frame(events));
            Db.WaitUntil(() => Calls() == 1);

            // The expected row: start and end 65 s apart, 5 s of ringing plus 60 s of talk, and an
            // empty queue wait.
            Assert.Equal(new[] { "2024-01-01 10:00:00|2024-01-01 10:01:05|True|00:00:05|00:01:00|" },
                Db.Rows("select to_char(start_time, 'YYYY-MM-DD HH24:MI:SS'), to_char(end_time, 'YYYY-MM-DD HH24:MI:SS'), is_answered, ringing_dur, talking_dur, q_wait_dur from cl_calls"));
            // DN 101 gets two party-info rows, one with an empty name and one with a display name.
            // That is why this two-party call has three participants.
            Assert.Equal(new[] { "0|100|Alice Smith", "0|101|", "0|101|Bob Jones" },
                Db.Rows("select dn_type, dn, firstlastname from cl_party_info order by id"));
            Assert.Equal(3, Db.Scalar<int>("select count(*) from cl_participants where call_id = (select id from cl_calls)"));
            // Two segments in seq_order, both from 100 to 101, with types 1 and then 2.
            Assert.Equal(new[] { "1|1|100|101", "2|2|100|101" }, Db.Rows("""
                select s.seq_order, s.type, src.dn, dst.dn from cl_segments s
                join cl_participants ps on ps.id = s.src_part_id join cl_party_info src on src.id = ps.info_id
                join cl_participants pd on pd.id = s.dst_part_id join cl_party_info dst on dst.id = pd.info_id order by s.seq_order
                """));
        }

        [Fact]
        public void UsersGetIncomingOutgoingAndMissedHistory()
        {
            using var rx = new RunningReceiver();
            // The failed route presents the caller as "Carrie".
            var failed = Wire.Event(56, 19, "13", Wire.Party("R13", 3, "101", 0, ("orig.party.id", "A13"), ("target.party.id", "B13"), ("ep.disp_name", "Carrie")));
            // Call 12 is an answered call from 100 to 101. Call 13 from 102 stays unanswered and
            // carries the extra failed-route event.
            rx.Send(Wire.Frame(Wire.Call("12", "100", "101")), Wire.Frame(Wire.Call("13", "102", "101", answered: false, extra: failed)));
            // Both calls must be stored before the view is read. Each call yields one history row
            // per internal party, four in total, and the missed entry shows the name from the
            // failed-route event instead of the DN.
            Db.WaitUntil(() => Calls() == 2);

            // CallType: 1 Missed, 2 Incoming, 3 Outgoing.
            Assert.Equal(new[] { "100|3|101|101", "101|2|100|100", "101|1|102|Carrie", "102|3|101|101" },
                Db.Rows("select dnowner, calltype, party_dn, party_name from myphone_callhistory_v14 order by dnowner, calltype desc"));
        }

        [Fact]
        public void CallEndedEventIsRaisedForEachHistoryEntry()
        {
            using var rx = new RunningReceiver();
            // Handlers may run on a receiver thread, so the list is locked both when appending and
            // when polling its count.
            var ended = new List<CallEndedArgs>();
            EventHandler<CallEndedArgs> handler = (s, e) => { lock (ended) ended.Add(e); };
            // Resolved from the receiver's own container, so the handler attaches to the instance
            // that raises the events.
            var source = rx.Container.Resolve<ICallEndedEventSource>();
            source.OnCallEnded += handler;
            try
            {
                rx.Send(Wire.Frame(Wire.Call("14", "100", "101")));
                Db.WaitUntil(() => { lock (ended) return ended.Count == 2; });
            }
            finally
            {
                // Unsubscribing in finally detaches the handler even when the wait times out.
                source.OnCallEnded -= handler;
            }
            // One event arrives per history entry: the caller's outgoing entry and the callee's
            // incoming one. Sorting makes the assertion independent of the order in which they
            // fire.
            Assert.Equal(new[] { "100 Outgoing 101 Extension", "101 Incoming 100 Extension" },
                ended.Select(e => $"{e.DnOwner} {e.CallType} {e.PartyCallerId} {e.PartyDNType}").OrderBy(x => x));
            // Both entries carry the answer moment, 5 s after Wire.Start, as EstablishedTime.
            Assert.All(ended, e => Assert.Equal(Wire.Start.AddSeconds(5), e.EstablishedTime));
        }

        [Fact]
        public void ExternalCallIsBilledWithTheBillingCode()
        {
            using var rx = new RunningReceiver();
            // The dialed string carries a suffix after '*' that appears as the caller's
            // billing_code, while the dialing number without it drives the tariff lookup.
            rx.Send(Wire.Frame(Wire.Call("15", "100", "10000", toType: 1, dialed: "00441632960001*7PRJ", dialing: "00441632960001")));
            Db.WaitUntil(() => Calls() == 1);

            // Only answered participants and role-1 participants are read. The line's row shows
            // the matched prefix 0044, the rate name, and a cost of 0.06 for 60 s at 0.06 a
            // minute.
            Assert.Equal(new[] { "100|PRJ||||", "10000||0044|UK|0.06|0.06" }, Db.Rows("""
                select i.dn, p.billing_group, p.billing_code, p.billing_ratename, p.billing_rate, p.billing_cost
                from cl_participants p join cl_party_info i on i.id = p.info_id where p.answer_time is not null or p.role = 1 order by i.dn
                """));
        }

        [Fact]
        public void TariffsTakeTheLongestPrefixElseTheDefault()
        {
            using var rx = new RunningReceiver();
            // CFPFactory is a delegate taking a connection string. Its result is cast to
            // CallFlowParser to reach FindBilling.
            var parser = (CallFlowParser)rx.Container.Resolve<CFPFactory>()(Db.ConnectionString);
            // The full UK number matches its own entry, a 0033 number falls to the broader Abroad
            // entry, and "0" matches no prefix, so it gets the default.
            Assert.Equal("UK", parser.FindBilling("00441632960001")?.Name);
            Assert.Equal("Abroad", parser.FindBilling("0033123")?.Name);
            Assert.Equal("Standard", parser.FindBilling("0")?.Name);

            // After BILL_DEF is replaced, setting BILLINGNOTIFIER to 1 still leaves the old
            // default in use. Setting it to 2 makes FindBilling return the new default named
            // Other.
            rx.Root.DeleteParameter("BILLINGNOTIFIER");
            rx.Root.SetTenantProperty("BILL_DEF", "<x n=\"Other\" p=\"default\" r=\"0.02\"/>");
            rx.Root.SetParameter("BILLINGNOTIFIER", "1");
            Assert.Equal("Standard", parser.FindBilling("0")?.Name);
            rx.Root.SetParameter("BILLINGNOTIFIER", "2");
            Assert.Equal("Other", parser.FindBilling("0")?.Name);
        }

        [Fact]
        public void CallClassOfTheExternalNumberIsStored()
        {
            using var rx = new RunningReceiver();
            rx.Send(Wire.Frame(Wire.Call("16", "10000", "101", fromType: 1, number: "07700900123")),
                Wire.Frame(Wire.Call("17", "100", "10000", toType: 1, dialing: "0161496000")));
            Db.WaitUntil(() => Calls() == 2);

            // dn_class is the call class + 1: 2 National, 3 Mobile, 0 Unknown (the dialled line itself); internal parties get 0.
            Assert.Equal(new[] { "0161496000|2", "07700900123|3", "10000|0" },
                Db.Rows("select distinct caller_number, dn_class from cl_party_info where dn_type = 1 order by 1"));
            // Internal parties, with dn_type 0, carry only class 0.
            Assert.Equal(new[] { "0" }, Db.Rows("select distinct dn_class from cl_party_info where dn_type = 0"));
        }

        /// <summary>
        /// Builds a party leg whose orig.party.id points at the originating leg. The target
        /// defaults to an empty string, so the target.party.id key is always sent.
        /// </summary>
        static (string, object)[] Leg(string id, int type, string dn, int dnType, string orig, string target = null) =>
            Wire.Party(id, type, dn, dnType, ("orig.party.id", orig), ("target.party.id", target ?? ""));

        [Fact]
        public void QueueWaitAddsEachQueueTalk()
        {
            using var rx = new RunningReceiver();
            var c = "30";
            // All events share call id 30, and the second argument is the time in seconds. 800's
            // talk runs from 5 to 40, 801's from 45 to 70, and the agent's from 75 to 135. So the
            // queue wait is 35 + 25 = 60 s and the talk is also 60 s.
            rx.Send(Wire.Frame(
                Wire.Event(50, 0, c, Wire.Party("A", 1, "100", 0, ("target", "800"))),
                Wire.Event(51, 1, c, Leg("Q1", 2, "800", 4, "A")),
                Wire.Event(54, 2, c, Leg("RQ1", 3, "800", 4, "A", "Q1")),
                Wire.Event(55, 5, c, Leg("RQ1", 3, "800", 4, "A", "Q1")),
                Wire.Event(51, 40, c, Leg("Q2", 2, "801", 4, "A")),
                Wire.Event(54, 41, c, Leg("RQ2", 3, "801", 4, "A", "Q2")),
                Wire.Event(55, 45, c, Leg("RQ2", 3, "801", 4, "A", "Q2")),
                Wire.Event(51, 70, c, Leg("B", 2, "101", 0, "A")),
                Wire.Event(54, 71, c, Leg("RB", 3, "101", 0, "A", "B")),
                Wire.Event(55, 75, c, Leg("RB", 3, "101", 0, "A", "B")),
                Wire.Event(4, 135, c, Wire.Party("RB", 3, "101", 0)),
                Wire.Event(4, 135, c, Wire.Party("A", 1, "100", 0)),
                Wire.Event(6, 135.1, c)));
            Db.WaitUntil(() => Calls() == 1);
            // Talks: queue 800 35 s, queue 801 25 s, agent 60 s; the queue talks are the wait.
            Assert.Equal(new[] { "00:01:00|00:01:00" }, Db.Rows("select talking_dur, q_wait_dur from cl_calls"));
        }

        [Fact]
        public void TalkTakenOverByARoutingPointIsAPickup()
        {
            using var rx = new RunningReceiver();
            // The extra event at 30 s gives R33 a replaced_by.party.id of B33 on the same call id.
            rx.Send(Wire.Frame(Wire.Call("33", "100", "101", extra: new[] {
                Wire.Event(5, 30, "33", Wire.Party("R33", 3, "101", 0, ("replaced_by.party.id", "B33"), ("replaced_by.chid", "33"))) })));
            Db.WaitUntil(() => Calls() == 1);

            // Ringing, the talk up to the pickup, then the pickup's ringing to the end of the call.
            Assert.Equal(new[] { "1|1", "2|2", "3|1" }, Db.Rows("select seq_order, type from cl_segments order by seq_order"));
            // The pickup does not shorten the call: the end time stays at 10:01:05, as in a plain
            // call.
            Assert.Equal(new[] { "10:01:05" }, Db.Rows("select to_char(end_time, 'HH24:MI:SS') from cl_calls"));
        }

        [Fact]
        public void RecordingIsStoredWithItsParticipants()
        {
            using var rx = new RunningReceiver();
            // The same leg is sent twice, with rec.ison.int 1 at 10 s and 0 at 60 s, marking the
            // start and end of one recording.
            var rec = Wire.Party("R18", 3, "101", 0, ("rec.filename", "2024/rec18.wav"));
            rx.Send(Wire.Frame(Wire.Call("18", "100", "101", extra: new[] {
                Wire.Event(59, 10, "18", rec.Append(("rec.ison.int", 1)).ToArray()),
                Wire.Event(59, 60, "18", rec.Append(("rec.ison.int", 0)).ToArray()) })));
            Db.WaitUntil(() => Calls() == 1);

            // The times are formatted in UTC, so they match the wire timestamps of 10 s and 60 s
            // after the call start.
            Assert.Equal(new[] { "2024/rec18.wav|2024-01-01 10:00:10|2024-01-01 10:01:00|0|101" }, Db.Rows("""
                select r.recording_url, to_char(r.start_time at time zone 'UTC', 'YYYY-MM-DD HH24:MI:SS'),
                to_char(r.end_time at time zone 'UTC', 'YYYY-MM-DD HH24:MI:SS'), r.call_type, i.dn
                from recordings r join cl_participants p on p.id = r.cl_participants_id join cl_party_info i on i.id = p.info_id
                """));
            // recording_participant lists the caller 100 as is_from and the recorded DN 101 as the
            // other side.
            Assert.Equal(new[] { "True|100", "False|101" },
                Db.Rows("select is_from, dn from recording_participant order by id"));
        }

        [Fact]
        public void ServiceDialCodeIsRecordedAsSpecParty()
        {
            using var rx = new RunningReceiver();
            // A dial-code call: the target is a star code, and the second leg fails with an empty
            // DN and a DN type of -1.
            rx.Send(Wire.Frame(
                Wire.Event(50, 0, "19", Wire.Party("A", 1, "100", 0, ("target", "*30"))),
                Wire.Event(53, 1, "19", Wire.Party("X", 2, "", -1, ("ep.failed", 1))),
                Wire.Event(4, 2, "19", Wire.Party("A", 1, "100", 0)),
                Wire.Event(6, 2.1, "19")));
            Db.WaitUntil(() => Calls() == 1);

            // The failed target is stored as a SPEC party with dn_type 14, and the service's label
            // goes into caller_number.
            Assert.Equal(new[] { "14|SPEC|DND On" }, Db.Rows("select dn_type, dn, caller_number from cl_party_info where dn = 'SPEC'"));
            Assert.Equal(new[] { ((int)CallSegment.Action.DialCodeService).ToString() }, Db.Rows("select action_id from cl_segments"));
        }

        [Fact]
        public void ListenPortChangeRebindsTheListener()
        {
            using var rx = new RunningReceiver();
            // A free port is chosen and stored on rx before the parameter changes. WaitForListener
            // then blocks until the new port accepts connections.
            var old = rx.Port;
            rx.Port = RunningReceiver.FreePort();
            rx.Root.SetParameter("CHR_LISTEN_PORT", rx.Port.ToString());
            RunningReceiver.WaitForListener(rx.Port);
            // Once the listener has moved, a connection to the old port must be refused.
            Assert.Throws<System.Net.Sockets.SocketException>(() => new System.Net.Sockets.TcpClient("127.0.0.1", old));

            // A call sent on the new port must still be stored.
            rx.Send(Wire.Frame(Wire.Call("20", "100", "101")));
            Db.WaitUntil(() => Calls() == 1);

            // Deleting the port parameter stops listening.
            rx.Root.DeleteParameter("CHR_LISTEN_PORT");
            Assert.Throws<System.Net.Sockets.SocketException>(() => new System.Net.Sockets.TcpClient("127.0.0.1", rx.Port));
        }

        [Fact]
        public void FrameSplitAcrossReadsIsReassembled()
        {
            using var rx = new RunningReceiver();
            var frame = Wire.Frame(Wire.Call("21", "100", "101"));
            // NoDelay pushes each write out at once. The pauses between writes make the frame
            // likely to arrive as 2 bytes, then 40, then the rest, which the receiver must join
            // back into one frame.
            using var client = new System.Net.Sockets.TcpClient("127.0.0.1", rx.Port) { NoDelay = true };
            client.GetStream().Write(frame, 0, 2);
            Thread.Sleep(300);
            client.GetStream().Write(frame, 2, 40);
            Thread.Sleep(300);
            client.GetStream().Write(frame, 42, frame.Length - 42);
            Db.WaitUntil(() => Calls() == 1);
        }

        [Fact]
        public void JoinedCallIsSavedOnceAllItsCallsEnded()
        {
            using var rx = new RunningReceiver();
            // Only the first four events of call 23 are sent at first, so that call stays
            // unfinished.
            var consult = Wire.Call("23", "101", "102");
            // Call 22 ends by handing over to call 23, which is still talking.
            var first = Wire.Call("22", "100", "101");
            // The last event of call 22 gets replaced_by.chid 23, which ties the two calls
            // together.
            first[^1] = first[^1].Append(("replaced_by.chid", "23")).ToArray();
            rx.Send(Wire.Frame(consult.Take(4).ToArray()), Wire.Frame(first));
            // After 2.5 s nothing may be stored yet, because call 23 has not ended.
            Thread.Sleep(2500);
            Assert.Equal(0, Calls());

            // The remaining events finish call 23, and both calls are then stored as one cl_calls
            // row holding the segments of both.
            rx.Send(Wire.Frame(consult.Skip(4).ToArray()));
            Db.WaitUntil(() => Calls() == 1);
            Assert.Equal(new[] { "100|101", "100|101", "101|102", "101|102" }, Db.Rows("""
                select src.dn, dst.dn from cl_segments s
                join cl_participants ps on ps.id = s.src_part_id join cl_party_info src on src.id = ps.info_id
                join cl_participants pd on pd.id = s.dst_part_id join cl_party_info dst on dst.id = pd.info_id order by 1, 2
                """));
        }

        [Fact]
        public void PacketDecodingReadsEachVarintWidthAndFieldKind()
        {
            // Uses a container built only from the receiver module, without starting a receiver or
            // sending over TCP.
            using var container = Container();
            var parser = container.Resolve<IPacketParser>();
            // The first element is a frame-level header and yields no event. The party fields
            // cover values needing one, two and three varint bytes (7, 300, 70000), a negative
            // value and a string parameter.
            var frame = Wire.Frame(
                new (string, object)[] { ("chid", "ignored"), ("x.int", 5) },
                Wire.Event(50, 0, "31", Wire.Party("p1", 1, "100", 0, ("small.int", 7), ("mid.int", 300), ("big.int", 70000),
                    ("fail.reason", -1), ("role", 2), ("custom", "abc"), ("ep.failed", 8))),
                Wire.Event(6, 1, "31"));

            var events = parser.CreateFromPacket(frame);
            Assert.Equal(2, events.Count);
            var e = (CHEvent)events[0];
            Assert.Equal((CHEventState.state.IncomingCall, "31", Wire.Start), (e.StateEvent, e.CallHistId, e.Timestamp));
            Assert.Equal(("p1", ePartyType.Participant, "100", EndpointType.Extension, FailCode.TargetNotFound),
                (e.Party.UID, e.Party.PartyType, e.Party.DN, e.Party.DNType, e.Party.Failure));
            // The -1 in fail.reason comes back as ulong.MaxValue, its bit pattern read as
            // unsigned.
            Assert.Equal(new ulong[] { 7, 300, 70000, ulong.MaxValue, 2 },
                new[] { "small.int", "mid.int", "big.int", "fail.reason", "role" }.Select(n => e.IntParams[n]));
            Assert.Equal("abc", e.Params["custom"]);
            // The end event carries no party fields, so its DNType is NotSet.
            Assert.Equal(EndpointType.NotSet, ((CHEvent)events[1]).Party.DNType);
        }

        [Fact]
        public void PacketDecodingStopsAtAnEmptyName()
        {
            using var container = Container();
            var parser = container.Resolve<IPacketParser>();
            // The second event's first field has an empty name. Decoding stops there, so that
            // event and its ep.dn field are dropped and only the first event comes back.
            var frame = Wire.Frame(Wire.Event(50, 0, "32"), Wire.Event(51, 1, "32", ("", "x"), ("ep.dn", "101")));
            var events = parser.CreateFromPacket(frame);
            Assert.Equal(CHEventState.state.IncomingCall, Assert.Single(events).StateEvent);
        }

        /// <summary>
        /// Builds a new container on each call, and the callers dispose it through using.
        /// </summary>
        static IContainer Container()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule<CallHistoryReceiver.Autofac.CallHistoryReceiverModule>();
            return builder.Build();
        }
    }
}
