/*
 * Groups incoming call-history events into joined calls, processes them and saves finished ones,
 * and also supplies dial-code and billing lookups used while participants are resolved. The
 * constructor reads dial-code prefixes and billing rates from phone-system parameters and
 * subscribes to configuration updates, so billing data reloads when its notifier parameter
 * changes. Callers feed events through AddEvents, which routes each event to an existing or new
 * JoinedCall. They then call ProcessFlows, which processes the open calls and saves completed
 * ones. Joined calls call back into the parser to merge groups, adjust participants and look up
 * billing.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Globalization;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using GenericUtilsNet;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

using TCX.Configuration;
using CallHistory;

namespace CallHistoryReceiver
{
    /// <summary>
    /// Prefix stays null until the parameter named PrmName has a value; entries with a null prefix
    /// are skipped when matching dials.
    /// </summary>
    internal struct DialCodesInfo
    {
        internal string Prefix;
        internal string PrmName;
        internal string DNName;
        internal DialCodesInfo( string param_name, string dnn )
        {
            Prefix = null;
            PrmName = param_name;
            DNName = dnn;
        }
    }
    internal struct BillingInfo
    {
        internal string Prefix;
        internal string Name;
        internal double Rate;

        public BillingInfo( string prefix, string name, double rate )
        {
            Prefix = prefix; Name = name; Rate = rate;
        }
    }
    internal class CallFlowParser : ICallFlowParser, IJoinedProperty
    {
        public List<JoinedCall> _joined { get; set; } = new List<JoinedCall>();
        /// <summary>
        /// Static, so prefixes loaded by any parser instance are seen by all of them.
        /// </summary>
        internal static DialCodesInfo[] _DialCodes = new DialCodesInfo[] {
            new DialCodesInfo( "SETAVAILABLE","DND Off" ),
            new DialCodesInfo( "SETAWAY","DND On" ),
            new DialCodesInfo( "LOGGEDINQUEUE","QLogIN" ),
            new DialCodesInfo( "LOGGEDOUTQUEUE","QLogOUT" ),
            new DialCodesInfo( "DIALCODEOUTOFFICE","HoursOverride" ),
            new DialCodesInfo( "DIALCODEPROFILE","ProfileSwitch" )
        };
        public IPhoneSystem _PhSys { get; set; }
        public IDBAccess DB { get; }
        public CDR_Recorder _cdr_rec { get; set; }
        public List<BillingInfo> _Billing { get; set; } = new List<BillingInfo>();
        private readonly Func<string, JoinedCall> _joinedCallFactory;

        /// <summary>
        /// _PhSys must be assigned before InitVarsFromOM, which reads parameters from it.
        /// </summary>
        public CallFlowParser( string db_conx_str, IPhoneSystem phsys,
            Func<string, JoinedCall> joinedCallFactory,
            Func<string, IDBAccess> dbAccessFactory
         )
        {
            _joinedCallFactory = joinedCallFactory;
            _PhSys = phsys;
            DB = dbAccessFactory( db_conx_str );
            _cdr_rec = new CDR_Recorder( phsys );
            InitVarsFromOM();
        }

        public void InitVarsFromOM()
        {
            // Indexes the array instead of using foreach because DialCodesInfo is a struct, and a
            // foreach variable cannot be assigned.
            for ( int i = 0; i < _DialCodes.Length; ++i )
            {
                string val = _PhSys.GetParameterValue( _DialCodes[i].PrmName );
                if ( val != null )
                    _DialCodes[i].Prefix = val;
            }
            LoadBilling();
            var v = _PhSys.GetParameterValue( "BILLINGCODE" );
            if ( v != null )
                _BillingCode = v;

            _PhSys.Updated += _PhSys_Updated;
        }

        public BillingInfo? _Billing_default { get; set; }

        public string _BillingCode { get; set; }

        /// <summary>
        /// Clears the list and the default before reading, so a reload replaces the old rates
        /// instead of adding to them. A property is used only if its name contains "BILL_"; its
        /// value is XML with attributes n (name), p (prefix) and r (rate). A bad entry is logged
        /// and skipped, and the other entries still load.
        /// </summary>
        private void LoadBilling()
        {
            Log<CHReceiver>.Info( "Loading billing info" );
            _Billing.Clear();
            _Billing_default = null;
            using ( var tenant = _PhSys.GetTenant() )
                using ( var props = tenant.GetProperties().GetDisposer() )
                foreach ( var prop in props )
                {
                    try
                    {
                        if ( prop.Name.Contains( "BILL_" ) == false ) continue;
                        // Turns every ampersand, escaped or bare, into "&amp;" so a raw "&" in a
                        // name does not break XML parsing.
                        XDocument doc = XDocument.Parse( prop.Value.Replace( "&amp;", "&" ).Replace( "&", "&amp;" ) );
                        var name = doc.Root.Attribute( "n" ).Value;
                        var prefix = doc.Root.Attribute( "p" ).Value;
                        // Invariant culture, so "0.05" parses the same whatever the server locale.
                        var rate = Convert.ToDouble( doc.Root.Attribute( "r" ).Value, System.Globalization.CultureInfo.InvariantCulture );
                        // A prefix of "default" in any case becomes the fallback rate; if several
                        // exist, the last one read wins.
                        if ( prefix.Equals( "default", StringComparison.OrdinalIgnoreCase ) )
                            _Billing_default = new BillingInfo( prefix, name, rate );
                        else
                            _Billing.Add( new BillingInfo( prefix, name, rate ) );
                    }
                    catch ( Exception x )
                    {
                        Log<CHReceiver>.Info( "error in billing entry :", prop.Value );
                        Log<CHReceiver>.Exception( x );
                    }
                }
        }

        /// <summary>
        /// Only PARAMETER changes matter: BILLINGNOTIFIER triggers a full billing reload, and
        /// BILLINGCODE replaces the billing-code marker with the new value.
        /// </summary>
        private void _PhSys_Updated( object sender, NotificationEventArgs e )
        {
            if ( e.EntityName == "PARAMETER" )
            {
                Parameter p = e.ConfObject as TCX.Configuration.Parameter;
                if ( p != null )
                {
                    if ( p.Name == "BILLINGNOTIFIER" )
                    {
                        LoadBilling();
                        return;
                    }
                    else if ( p.Name == "BILLINGCODE" )
                    {
                        _BillingCode = p.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the length of the common leading run: "0044207" and "0044" give 4, and "0049"
        /// and "0044" give 3.
        /// </summary>
        private int MatchStrings( string s1, string s2 )
        {
            int len = s1.Length < s2.Length ? s1.Length : s2.Length;
            for ( int i = 0; i < len; ++i )
                if ( s1[i] != s2[i] ) return i;
            return len;
        }

        /// <summary>
        /// Longest full-prefix match wins, and the default is used when none matches. With prefixes
        /// "00" and "0044", dialing "0044207123" picks "0044" (4 beats 2). An empty prefix never
        /// wins because 0 is not greater than the starting max of 0. On equal lengths the earlier
        /// entry is kept.
        /// </summary>
        public BillingInfo? FindBilling( string dialed )
        {
            int max = 0;
            BillingInfo? br = _Billing_default;
            foreach ( var b in _Billing )
            {
                var matched = MatchStrings( dialed, b.Prefix );
                if ( matched >= b.Prefix.Length && max < matched )
                {
                    max = matched;
                    br = b;
                }
            }
            return br;
        }

        /// <summary>
        /// Consumes the caller's list from the front, leaving it empty. The last joined call is
        /// reused while consecutive events belong to it, which saves a lookup per event.
        /// </summary>
        public void AddEvents( IList<ICHEvent> ev_list )
        {
            JoinedCall jc = null;
            while ( ev_list.Count > 0 )
            {
                var ev = ev_list[0];
                ev_list.RemoveAt( 0 );
                if ( jc == null || jc.IsJoinedToMe( ev.CallHistId ) == false )
                    jc = GetJoinedCall( ev.CallHistId );

                jc.AddEvent( ev );
            }
        }

        public async Task ProcessFlows( bool savetoDb )
        {
            // Iterates a snapshot because entries are removed inside the loop. Processing one call
            // can also merge another away, which is why the Contains check is needed before
            // saving.
            foreach ( var jc in _joined.ToArray() )
            {
                if ( jc.IsCompleted() == false ) jc.Process( this );
                // Completed calls are saved and dropped only when savetoDb is true; otherwise they
                // stay in the list.
                if ( jc.IsCompleted() && _joined.Contains( jc ) && savetoDb )
                {
                    await jc.SaveToDB( this );
                    _joined.Remove( jc );
                }
            }
        }
        /// <summary>
        /// Returns null when no joined call claims the index.
        /// </summary>
        public PbxCall GetPbxCall( string idx )
        {
            var jc = FindJoinedFor( idx );
            return jc?.GetCall( idx );
        }

        private JoinedCall GetJoinedCall( string pi )
        {
            var jc = FindJoinedFor( pi );
            if ( jc == null )
            {
                jc = _joinedCallFactory( pi );
                _joined.Add( jc );
            }
            return jc;
        }

        /// <summary>
        /// Attaches the call to the first joined call that claims its index, or to a newly created
        /// and registered one.
        /// </summary>
        public void JoinMeIn( PbxCall pc )
        {
            foreach ( var jc in _joined )
            {
                if ( jc.IsJoinedToMe( pc.Index ) )
                {
                    pc._joined_call = jc;
                    return;
                }
            }
            var njc = _joinedCallFactory( pc.Index );
            pc._joined_call = njc;
            _joined.Add( njc );
        }

        public JoinedCall FindJoinedFor( string idx )
        {
            return _joined.FirstOrDefault( jc => jc.IsJoinedToMe( idx ) );
        }

        /// <summary>
        /// Folds the donor's joined call into the receptor's. If both are already in the same
        /// group, or neither has one, it returns at once and nothing is created. If only the donor
        /// lacks a group, its index is added to the receptor's group with a null call.
        /// </summary>
        public void MergeCalls( string receptor, string donor )
        {
            var jr = FindJoinedFor( receptor );
            var jd = FindJoinedFor( donor );

            if ( jr == jd ) return;

            if ( jr == null )
            {
                jr = _joinedCallFactory( receptor );
                _joined.Add( jr );
            }
            if ( jd != null )
            {
                jd.JoinInto( jr );
                _joined.Remove( jd );
            }
            else
            {
                jr.AddPbxCall( donor, null );
            }
        }

        /// <summary>
        /// If the caller dialed a configured dial-code prefix, the party becomes the special "SPEC"
        /// endpoint named by that code's label, for example "DND On". The first match in array
        /// order wins.
        /// </summary>
        public void FillServiceEndpointInfo( PartyInfo partyInfo, Participant caller )
        {
            if ( caller == null ) return;

            if ( !String.IsNullOrEmpty( caller.origin_dial ) )
            {
                foreach ( var di in _DialCodes )
                    if ( di.Prefix != null && caller.origin_dial.StartsWith( di.Prefix ) )
                    {
                        partyInfo.DN = "SPEC";
                        partyInfo.CallerNumber = di.DNName;
                        return;
                    }
            }
        }

        /// <summary>
        /// Fills display data from configuration: a queue gets its name, and an extension gets its
        /// first and last name joined by a space, or whichever one exists. Then the billing code is
        /// set to the text after the first occurrence of the marker in origin_dial: marker "*9"
        /// with dial "123*9456" gives "456". Any exception is logged and not rethrown.
        /// </summary>
        public void AdjustParticipant( RoutingPoint party, CHEvent evt )
        {
            try
            {
                if ( party?._info == null ) return;

                if ( party._info.DNType == EndpointType.Queue )
                {
                    // The DN returned from configuration is disposed after use.
                    using ( DN dn = _PhSys.GetDNByNumber( party._info.DN ) )
                    {
                        Queue q = dn as Queue;
                        if ( q != null )
                        {
                            party._info.DisplayName = q.Name;
                        }
                    }
                }
                else if ( party._info.DNType == EndpointType.Extension )
                {
                    using ( DN dn = _PhSys.GetDNByNumber( party._info.DN ) )
                    {
                        Extension e = dn as Extension;
                        if ( e != null )
                        {
                            if ( !String.IsNullOrEmpty( e.FirstName ) )
                            {
                                party._info.FirstLastName = e.FirstName;
                                if ( !String.IsNullOrEmpty( e.LastName ) )
                                    party._info.FirstLastName += " " + e.LastName;
                            }
                            else if ( !String.IsNullOrEmpty( e.LastName ) )
                                party._info.FirstLastName = e.LastName;
                        }
                    }
                }
                if ( !String.IsNullOrEmpty( _BillingCode ) )
                {
                    var part = party as Participant;
                    if ( !String.IsNullOrEmpty( part?.origin_dial ) )
                    {
                        int bc_pos = part.origin_dial.IndexOf( _BillingCode );
                        if ( bc_pos >= 0 )
                            part.billing_code = part.origin_dial.Substring( bc_pos + _BillingCode.Length );
                    }
                }
            }
            catch ( Exception ex )
            {
                Log<CHReceiver>.Error( "AdjustParticipant caught exception: {0}", ex.ToString() );
            }
        }
    }
}
