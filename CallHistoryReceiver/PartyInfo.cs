/*
 * Holds one party of a call as read from a call-history event and writes it to the cl_party_info
 * table. The constructor fills the fields from event parameters whose names start with a
 * caller-given prefix. On save, the caller number of a Line or LineSet party is classified through
 * the shared CallClassesInfo and stored as dn_class.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using GenericUtilsNet;
using CallHistoryReceiver.Autofac.Factory;

namespace CallHistoryReceiver
{
    class PartyInfo : DBRecord
    {
        /// <summary>
        /// Static, so every constructor taking a CallClassesInfo replaces the instance used by all
        /// parties, including ones made by the JSON constructor, which never sets it.
        /// </summary>
        private static CallClassesInfo _callTypes;
        public ePartyType PartyType;
        public string UID = "";
        public global::CallHistory.EndpointType DNType = global::CallHistory.EndpointType.NotSet;
        public string DN;
        public string DisplayName;
        private string _privateDisplayName = "";
        public string CallerNumber;
        public string FirstLastName;
        public string DIDNumber;

        /// <summary>
        /// Falls back to DisplayName when no separate display name was set or the event carried an
        /// empty one.
        /// </summary>
        public string PrivateDisplayName
        {
            get
            {
                if (!string.IsNullOrEmpty(_privateDisplayName))
                {
                    return _privateDisplayName;
                }
                return DisplayName;
            }
            internal set { _privateDisplayName = value; }
        }

        public FailCode Failure;

        [JsonConstructor]
        internal PartyInfo() : base("cl_party_info") { }

        public PartyInfo(CallClassesInfo callClassInfo) : base("cl_party_info") { _callTypes = callClassInfo; }

        /// <summary>
        /// Parameter names are the prefix plus a fixed suffix, e.g. prefix "orig." reads
        /// "orig.party.id" and "orig.ep.dn". Missing type parameters give None and NotSet; a
        /// missing failure parameter leaves Failure at its default.
        /// </summary>
        public PartyInfo(CHEvent evt, string prefix, CallClassesInfo callClassInfo) : base("cl_party_info")
        {
            _callTypes = callClassInfo;
            UID = evt.GetStringParam(prefix + "party.id");
            ulong iv = 0;
            if (evt.GetIntParam(prefix + "party.type", out iv))
            {
                PartyType = (ePartyType)iv;
            }
            else
            {
                PartyType = ePartyType.None;
            }
            DN = evt.GetStringParam(prefix + "ep.dn");
            if (evt.GetIntParam(prefix + "ep.dn.type", out iv))
            {
                DNType = (global::CallHistory.EndpointType)iv;
            }
            else
            {
                DNType = global::CallHistory.EndpointType.NotSet;
            }
            DisplayName = evt.GetStringParam(prefix + "ep.dn.name");
            _privateDisplayName = evt.GetStringParam(prefix + "ep.disp_name");
            CallerNumber = evt.GetStringParam(prefix + "ep.name");
            if (evt.GetIntParam(prefix + "ep.failed", out iv))
            {
                Failure = (FailCode)iv;
            }
        }

        /// <summary>
        /// UID "7", type Participant, DN "100" of type Line and display name "Desk" give
        /// "7/Participant DN.100/Line dn-name='Desk'"; the bracketed failure appears only when
        /// Failure is not Ok.
        /// </summary>
        public override string ToString()
        {
            if (String.IsNullOrEmpty(UID))
            {
                return "Party.???";
            }
            string result = String.Format("{0}/{1}", UID, PartyType);
            if (!String.IsNullOrEmpty(DN))
            {
                result += String.Format(" DN.{0}/{1}", DN, DNType);
            }
            if (DisplayName != null)
            {
                result += " dn-name='" + DisplayName + "'";
            }
            if (CallerNumber != null)
            {
                result += " epname='" + CallerNumber + "'";
            }
            if (Failure != FailCode.Ok)
            {
                result += String.Format(" [{0}]", Failure);
            }
            return result;
        }

        internal override async Task OnFillData(IDBAccess db, object arg)
        {
            Params["dn_type"] = DBValue.From((long)DNType);
            Params["dn"] = DBValue.From(DN, 255);
            Params["caller_number"] = DBValue.From(CallerNumber, 255);
            Params["display_name"] = DBValue.From(DisplayName, 255);
            Params["dn_class"] = DBValue.From(CallClassForDb);
            Params["firstlastname"] = DBValue.From(FirstLastName, 255);
            Params["did_number"] = DBValue.From(DIDNumber, 255);
        }

        /// <summary>
        /// The class is shifted by one, so Unknown (-1) and parties that are not classified both
        /// store 0, Local stores 1 and International 4. GetCallClass may reload the rules first.
        /// </summary>
        private long CallClassForDb
        {
            get
            {
                if (!string.IsNullOrEmpty(CallerNumber) && (DNType == global::CallHistory.EndpointType.Line || DNType == global::CallHistory.EndpointType.LineSet))
                {
                    return (long)_callTypes.GetCallClass(CallerNumber) + 1;
                }
                return 0;
            }
        }

        /// <summary>
        /// Passes no argument, so OnFillData receives null as arg.
        /// </summary>
        internal async Task<bool> SaveToDB(IDBAccess db)
        {
            return await ExecuteAsync(db, null);
        }
    }
}
