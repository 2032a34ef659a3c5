/*
 * Holds one call-history event: its state, timestamp, call id, party, and two parameter maps, one
 * for strings and one for integers. GetStringParam and GetIntParam read those maps, and the
 * integer lookup falls back to parsing the string map. ReadInt and ReadString decode a
 * length-prefixed byte format into numbers and UTF-8 strings, advancing a shared position.
 * ToString and GetFullString render the event for logs, and TraceEvent writes the full form at
 * debug level.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CallHistory;
using GenericUtilsNet;

namespace CallHistoryReceiver
{

    public class CHEventState
    {
        /// <summary>
        /// Values are set explicitly in blocks starting at 1, 50 and 100, with Invalid at 1000.
        /// </summary>
        public enum state
        {
            Connecting = 1,
            Established = 2,
            PartyAdded = 3,
            PartyRemoved = 4,
            PartyChanged = 5,
            Disconnected = 6,
            NoAnswer = 7,
            DestBusy = 8,
            NotAvailable = 9,
            DNInfo = 10,
            IncomingCall = 50,
            TargetAdded = 51,
            TargetForwarded = 52,
            TargetFailed = 53,
            RouteAdded = 54,
            RouteConnected = 55,
            RouteFailed = 56,
            Deflected = 57,
            AttnTransfReq = 58,
            Recording = 59,
            QM_Assoc = 100,
            QM_Polling = 101,
            Invalid = 1000
        }
    }


    class CHEvent : ICHEvent
    {
        static string[] __KnownIntParams = new string[] {"fail.reason", "fwd.reason", "role"};

        Func<ICHEvent> chEventFactory;

        public readonly Dictionary<string, string> _Params = new Dictionary<string, string>();
        public readonly Dictionary<string, ulong> _IntParams = new Dictionary<string, ulong>();
        public readonly PartyInfo Party;

        public CHEventState.state StateEvent { get; set; }
        public DateTime Timestamp { get; set; }
        public string CallHistId { get; set; }
        public Dictionary<string, string> Params { get { return _Params; } }
        public Dictionary<string, ulong> IntParams { get { return _IntParams; } }

        public CHEvent()
        {
        }

        /// <summary>
        /// The parameterless constructor leaves Party and the factory unset; this one supplies
        /// both.
        /// </summary>
        public CHEvent( PartyInfo partyInfo, 
                        Func<ICHEvent> chEventFunc)
        {
            Party = partyInfo;
            chEventFactory = chEventFunc;
        }
        
        public string GetStringParam(string name)
        {
            string val;
            if (Params.TryGetValue(name, out val))
                return val;
            return null;
        }

        /// <summary>
        /// Checks the integer map first, then parses the string map as ulong; a missing name, or a
        /// string that does not parse, returns false with val 0.
        /// </summary>
        public bool GetIntParam(string name, out ulong val)
        {
            if (IntParams.TryGetValue(name, out val))
                return true;

            string str_val;
            if (Params.TryGetValue(name, out str_val))
                return ulong.TryParse(str_val, out val);

            val = 0;
            return false;
        }

        /// <summary>
        /// Decodes a variable-length big-endian integer: the top three bits of the first byte
        /// choose the size, and pos ends after the last byte read. Below 128 the byte is the value
        /// itself; 100xxxxx adds one byte for 13 bits, so 0x81 0x02 is 258; 101xxxxx adds three
        /// bytes for 29 bits; 110xxxxx adds seven bytes for 61 bits; 111xxxxx ignores its low bits
        /// and reads eight bytes.
        /// </summary>
        static ulong ReadInt(byte[] buffer, ref int pos)
        {
            byte op = buffer[pos++];
            ulong d = 0;

            if (op < 128)
                return op;

            int op1 = op >> 5;

            switch (op1)
            {
                case 0x04: return (ulong) (((op & 0x1F) << 8) + buffer[pos++]);
                case 0x05:
                    d = (ulong) (((((op & 0x1F) << 8) + buffer[pos]) << 16) + (buffer[pos + 1] << 8) + buffer[pos + 2]);
                    pos += 3;
                    break;
                case 0x06:
                    d = (ulong) (op & 0x1F);
                    for (int i = 0; i < 7; ++i)
                    {
                        d = (d << 8) + buffer[pos++];
                    }
                    break;
                case 0x07:
                    for (int i = 0; i < 8; ++i)
                    {
                        d = (d << 8) + buffer[pos++];
                    }
                    break;
            }

            return d;
        }

        /// <summary>
        /// Reads a ReadInt length prefix, then that many bytes as UTF-8, for example 0x03 followed
        /// by three bytes; pos ends after the string.
        /// </summary>
        static string ReadString(byte[] buffer, ref int pos)
        {
            ulong len = ReadInt(buffer, ref pos);
            string str = Encoding.UTF8.GetString(buffer, pos, (int)len);
            pos += (int)len;
            return str;
        }

        public override string ToString()
        {
            var t = Timestamp.ToLocalTime();
            return t.ToString("yyyy-MM-dd HH:mm:ss.fff") + "|" + StateEvent.ToString() + "|" + CallHistId + "|" + Party.ToString();
        }

        public string GetFullString()
        {
            var result = new StringBuilder();

            result.AppendLine(ToString());

            result.Append("  >").AppendLine(Party.ToString());

            // Params are copied into a key-sorted list and the integer values added as text, so
            // the output is alphabetical; a key present in both maps makes SortedList.Add throw.
            var strPairs = new SortedList<string, string>(Params);

            foreach (var intPair in IntParams)
            {
                // Key suffixes choose the enum used to name the number; any other integer prints
                // as decimal.
                if( intPair.Key.EndsWith("dn.type") )
                    strPairs.Add (intPair.Key, ((EndpointType) intPair.Value).ToString ());
                else if( intPair.Key.EndsWith("party.type") )
                    strPairs.Add (intPair.Key, ((ePartyType) intPair.Value).ToString ());
                else if( intPair.Key.EndsWith(".failed") )
                    strPairs.Add (intPair.Key, ((FailCode) intPair.Value).ToString ());
                else
                    strPairs.Add(intPair.Key, intPair.Value.ToString ());
            }

            foreach (var pair in strPairs)
            {
                result.Append("   ").Append(pair.Key).Append("=").AppendLine(pair.Value);
            }
            return result.ToString();
        }

        /// <summary>
        /// msg is a format string whose {0} receives the full multi-line text.
        /// </summary>
        public void TraceEvent(string msg = "{0}")
        {
            Log<CHReceiver>.Debug(msg, GetFullString());
        }

    }
}
