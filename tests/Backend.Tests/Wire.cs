/*
 * Builds test frames of call-history events. Call lays out the events of one call, Event starts
 * each with state, timestamp and chid fields, and Frame flattens every event's name/value pairs
 * into one payload behind a 4-byte length. Names and string values go out as UTF-8 with a varint
 * length; numbers go out as varints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Backend.Tests
{
    /// <summary>Encodes call-history event frames in the phone system's wire format.</summary>
    static class Wire
    {
        public static readonly DateTime Start = new DateTime(2024, 1, 1, 10, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The width follows the magnitude, and high bits of the first byte mark it: 300 is below
        /// 0x2000, so it becomes 0x81 0x2C.
        /// </summary>
        public static byte[] Varint(ulong v)
        {
            if (v < 0x80) return new[] { (byte)v };
            if (v < 0x2000) return new[] { (byte)(0x80 | (v >> 8)), (byte)v };
            if (v < 0x20000000) return new[] { (byte)(0xA0 | (v >> 24)), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
            // The bytes are reversed so that, on a little-endian host, the most significant byte
            // comes first.
            var bytes = BitConverter.GetBytes(v).Reverse();
            // Below 2^61 the value takes eight bytes with 0xC0 ORed into the first; larger values
            // get a 0xE0 marker before all eight bytes.
            return v < (1UL << 61) ? bytes.Select((b, i) => i == 0 ? (byte)(0xC0 | b) : b).ToArray() : new byte[] { 0xE0 }.Concat(bytes).ToArray();
        }

        static IEnumerable<byte> Text(string s)
        {
            var bytes = Encoding.UTF8.GetBytes(s);
            return Varint((ulong)bytes.Length).Concat(bytes);
        }

        /// <summary>A string value is sent as text, a number as a varint.</summary>
        public static byte[] Payload(IEnumerable<(string Name, object Value)> fields) =>
            fields.SelectMany(f => Text(f.Name).Concat(f.Value is string s ? Text(s) : Varint(unchecked((ulong)Convert.ToInt64(f.Value))))).ToArray();

        public static byte[] Frame(params (string, object)[][] events)
        {
            var payload = Payload(events.SelectMany(e => e));
            // The prefix counts only the payload bytes and uses the host's byte order.
            return BitConverter.GetBytes((uint)payload.Length).Concat(payload).ToArray();
        }

        /// <summary>
        /// Offsets are in seconds from Start and are returned as UTC file time.
        /// </summary>
        public static long FileTime(double seconds) => Start.AddSeconds(seconds).ToFileTimeUtc();

        public static (string, object)[] Event(int state, double at, string chid, params (string, object)[] fields) =>
            new (string, object)[] { ("cs", state), ("ts", FileTime(at)), ("chid", chid) }.Concat(fields).ToArray();

        /// <summary>A party: type 1 participant, 2 target, 3 route; dnType an EndpointType number.</summary>
        public static (string, object)[] Party(string id, int type, string dn, int dnType, params (string, object)[] more) =>
            new (string, object)[] { ("ep.party.id", id), ("ep.party.type", type), ("ep.dn", dn), ("ep.dn.type", dnType), ("ep.name", dn), ("ep.dn.name", dn) }.Concat(more).ToArray();

        static (string, object)[] With((string, object)[] a, params (string, object)[] b) => a.Concat(b).ToArray();

        /// <summary>
        /// from calls to: incoming call, target, route; answered after 5 s and ended at `end` (65 s), or given up at 20 s.
        /// The route on an external line (dnType 1) dials `dialing`.
        /// </summary>
        public static (string, object)[][] Call(string chid, string from, string to, bool answered = true, int fromType = 0, int toType = 0,
            string dialed = null, string dialing = null, string number = null, double end = 65, params (string, object)[][] extra)
        {
            // The same route party is sent with the answer and end events, so those events carry
            // identical fields.
            var route = Party("R" + chid, 3, to, toType, ("orig.party.id", "A" + chid), ("target.party.id", "B" + chid), ("ep.dialing", dialing ?? to));
            var events = new List<(string, object)[]>
            {
                Event(50, 0, chid, With(Party("A" + chid, 1, from, fromType), ("target", dialed ?? to), ("number", number ?? from))),
                Event(51, 0.1, chid, With(Party("B" + chid, 2, to, toType), ("orig.party.id", "A" + chid))),
                Event(54, 0.2, chid, route),
            };
            if (answered)
            {
                events.Add(Event(55, 5, chid, route));
            }
            // Extra events fall after the answer and before the end events.
            events.AddRange(extra);
            if (answered)
            {
                events.Add(Event(4, end, chid, route));
            }
            // An unanswered call ends its caller at 20 s.
            events.Add(Event(4, answered ? end : 20, chid, Party("A" + chid, 1, from, fromType)));
            // The last event carries only state 6, timestamp and chid, 0.1 s after the others.
            events.Add(Event(6, answered ? end + 0.1 : 20.1, chid));
            return events.ToArray();
        }
    }
}
