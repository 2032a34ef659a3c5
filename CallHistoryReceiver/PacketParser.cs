/*
 * Turns one received packet into a list of call-history events. After a four-byte header, the
 * buffer is read as name/value pairs: each name is a length-prefixed UTF-8 string, and its value
 * is either a variable-length integer or another string, chosen by the name. A "cs" pair closes
 * the current event and opens a new one, and the last open event is added when the buffer ends.
 * ReadString and ReadInt share the position cursor by ref and jump it to the end on truncated
 * data, which ends the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Timers;
using CallHistory;
using GenericUtilsNet;

namespace CallHistoryReceiver
{
    class PacketParser : IPacketParser
    {
        /// <summary>
        /// Must return CHEvent instances, because the result is cast with "as" and its members are
        /// used without a null check.
        /// </summary>
        private Func<ICHEvent> _cHEventFactory;
        /// <summary>
        /// Names whose values are read as integers even though they lack a ".type", ".failed" or
        /// ".int" suffix.
        /// </summary>
        private string[] __KnownIntParams = { "fail.reason", "fwd.reason", "role" };
        public PacketParser(Func<ICHEvent> cHEventFactory)
        {
            _cHEventFactory = cHEventFactory;
        }
        public List<ICHEvent> CreateFromPacket(byte[] buffer)
        {
            List<ICHEvent> events = new List<ICHEvent>();
            Log<CHReceiver>.Trace($"Received {buffer.Length} bytes, start parsing");

            // The first four bytes are skipped and not read by this parser.
            int pos = 4;
            // Placeholder event marked Invalid, so any fields that come before the first "cs" are
            // written into it and then discarded.
            CHEvent evt = _cHEventFactory.Invoke() as CHEvent;
            evt.StateEvent = CHEventState.state.Invalid;
            while (pos < buffer.Length)
            {
                string name = ReadString(buffer, ref pos);

                switch (name)
                {
                    case "cs":
                        // Only an event whose state is not Invalid is kept, so the placeholder and
                        // events that report the Invalid state are dropped.
                        if (evt.StateEvent != CHEventState.state.Invalid)
                        {
                            evt.TraceEvent("Adding event: {0}");
                            events.Add(evt);
                        }

                        evt = _cHEventFactory.Invoke() as CHEvent;
                        evt.StateEvent = (CHEventState.state)ReadInt(buffer, ref pos);
                        break;
                    case "ts":
                        {
                            ulong timestamp = ReadInt(buffer, ref pos);
                            // The integer is taken as a Windows file time, in 100-nanosecond ticks
                            // counted from 1601 UTC.
                            evt.Timestamp = DateTime.FromFileTimeUtc((Int64)timestamp);
                            break;
                        }
                    case "chid":
                        evt.CallHistId = ReadString(buffer, ref pos);
                        break;
                    case "ep.party.id":
                        evt.Party.UID = ReadString(buffer, ref pos);
                        break;
                    case "ep.party.type":
                        evt.Party.PartyType = (ePartyType)ReadInt(buffer, ref pos);
                        break;
                    case "ep.dn":
                        evt.Party.DN = ReadString(buffer, ref pos);
                        break;
                    case "ep.dn.type":
                        evt.Party.DNType = (global::CallHistory.EndpointType)ReadInt(buffer, ref pos);
                        break;
                    case "ep.dn.name":
                        evt.Party.DisplayName = ReadString(buffer, ref pos);
                        break;
                    case "ep.name":
                        evt.Party.CallerNumber = ReadString(buffer, ref pos);
                        break;
                    case "ep.failed":
                        evt.Party.Failure = (FailCode)ReadInt(buffer, ref pos);
                        break;
                    default:
                        // Invalid parameter name? Return with what we have
                        if (string.IsNullOrEmpty(name))
                        {
                            return events;
                        }
                        else if (name.EndsWith(".type") || name.EndsWith(".failed") || name.EndsWith(".int"))
                        {
                            evt.IntParams[name] = ReadInt(buffer, ref pos);
                        }
                        else if (__KnownIntParams.Contains(name))
                        {
                            evt.IntParams[name] = ReadInt(buffer, ref pos);
                        }
                        else
                        {
                            evt.Params[name] = ReadString(buffer, ref pos);
                        }

                        break;
                }
            }

            // Flushes the last event, because no further "cs" arrives to close it.
            if (evt.StateEvent != CHEventState.state.Invalid)
            {
                evt.TraceEvent("Adding event: {0}");
                events.Add(evt);
            }

            return events;
        }

        /// <summary>
        /// Reads a big-endian variable-length integer. A first byte below 128 is the value itself.
        /// Otherwise its top three bits pick the length: 4 adds 1 byte (13 bits), 5 adds 3 bytes
        /// (29 bits), 6 adds 7 bytes (61 bits), and 7 adds 8 full bytes, ignoring the low 5 bits.
        /// For example, 0x81 0x02 has prefix 4, giving 1*256+2 = 258.
        /// </summary>
        private ulong ReadInt(byte[] buffer, ref int pos)
        {
            if (pos < 0 || pos >= buffer.Length)
            {
                pos = buffer.Length;
                return 0;
            }

            byte firstByte = buffer[pos];
            pos += 1;

            ulong value = 0;
            if (firstByte < 128)
                return firstByte;

            int pfxValue = firstByte >> 5;
            int needed = pfxValue switch { 4 => 1, 5 => 3, 6 => 7, _ => 8 };
            // If too few bytes remain, the cursor moves to the end and 0 is returned.
            if (buffer.Length - pos < needed)
            {
                pos = buffer.Length;
                return 0;
            }
            switch (pfxValue)
            {
                case 4:
                    {
                        value = (ulong)((firstByte & 0x1f) * 256 + buffer[pos++]);
                        break;
                    }
                case 5:
                    {
                        value = (ulong)((firstByte & 0x1f) * 0x1000000 + buffer[pos] * 0x10000 + buffer[pos + 1] * 256 + buffer[pos + 2]);
                        pos += 3;
                        break;
                    }
                case 6:
                    {
                        value = (ulong)(firstByte & 0x1f);
                        for (int ii = 0; ii < 7; ii++)
                        {
                            value = value * 256 + buffer[pos++];
                        }
                        break;
                    }
                case 7:
                    {
                        for (int ii = 0; ii < 8; ii++)
                        {
                            value = value * 256 + buffer[pos++];
                        }
                        break;
                    }
            }
            return value;
        }

        private string ReadString(byte[] buffer, ref int pos)
        {
            // The length is checked against the remaining bytes before the cast to int, so a bad
            // length returns an empty string. An empty name then makes CreateFromPacket stop.
            ulong len = ReadInt(buffer, ref pos);
            if (len > (ulong)(buffer.Length - pos))
            {
                pos = buffer.Length;
                return string.Empty;
            }
            string value = System.Text.Encoding.UTF8.GetString(buffer, pos, (int)len);
            pos += (int)len;

            return value;
        }
    }
}
