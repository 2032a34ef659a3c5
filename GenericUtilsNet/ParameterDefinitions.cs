/*
 * Defines a fixed catalogue of named configuration settings for the phone system, each built once
 * as a shared ParameterObj from a key string, a readable description, a ParameterType and a
 * default value. Only ParameterType.String and ParameterType.Integer appear, and defaults are
 * passed sometimes as string literals and sometimes as int literals. Nothing here reads, writes or
 * checks a stored setting. The class holds only the definitions, reachable anywhere through the
 * class name. The fields are grouped by feature under heading comments. Each key string appears
 * once in the class, and no field refers to another, so their order has no effect on the values
 * built.
 */
using System;
using TCX.Configuration;

namespace GenericUtilsNet
{
    /// <summary>
    /// Being static, the class cannot be instantiated or inherited and holds only static members.
    /// Its fields are set by the type initializer in textual order before first use. If any
    /// ParameterObj construction threw, the type would fail to initialise and every later access to
    /// any field would throw TypeInitializationException. readonly only stops a field from being
    /// reassigned; it does not by itself stop changes to the object it points to. To add a setting,
    /// add another field with a key string not used elsewhere in the class.
    /// </summary>
    public static class ParameterDefinitions
    {
        //
        // 3CX Practice parameters
        //

        public static readonly ParameterObj OperatorExt = new("OPERATOR", "Operator extension number", ParameterType.String, string.Empty);

        /// <summary>
        /// This is the first entry typed ParameterType.Integer, and its default is passed as the
        /// int literal 0 rather than a string. The String entries nearby use string.Empty, which is
        /// the same value as "". The constructor therefore accepts both forms of default, and each
        /// entry keeps whichever literal is written here.
        /// </summary>
        public static readonly ParameterObj EnableChatLogs = new("ENABLE_CHAT_LOGS", "Enable chat logs", ParameterType.Integer, 0);

        /// <summary>
        /// The default 5060 is the standard SIP port. The entry is typed Integer, so it is one of
        /// the few port settings here that is not declared as String.
        /// </summary>
        public static readonly ParameterObj SipPort = new("SIPPORT", "Sip Port", ParameterType.Integer, 5060);
        
        /// <summary>
        /// The description lists the kinds of mail server expected, but this entry only records a
        /// free text String with an empty default. Nothing here limits the value to the names in
        /// the description.
        /// </summary>
        public static readonly ParameterObj MailServerType = new("MAIL_SERVER_TYPE", "Mail server type (Custom, 3CX, Google, Outlook,...)", ParameterType.String, string.Empty);

        /// <summary>
        /// The five mail keys on this entry and the next four (MLSRVADDR, MLSRVPORT, MLFROMADDR,
        /// MLSRVUSER, MLSRVPASSWORD) share the ML prefix and all default to empty strings. The port
        /// is declared as String, unlike SipPort, so code that needs it as a number has to parse
        /// the text it gets back.
        /// </summary>
        public static readonly ParameterObj MailServer = new("MLSRVADDR", "SMTP server address", ParameterType.String, string.Empty);

        public static readonly ParameterObj MailPort = new("MLSRVPORT", "SMTP server port", ParameterType.String, string.Empty);

        public static readonly ParameterObj ReplyAddr = new("MLFROMADDR", "Senders e-mail address for notifications", ParameterType.String, string.Empty);

        public static readonly ParameterObj MailSvUser = new("MLSRVUSER", "Username for accessing SMTP server", ParameterType.String, string.Empty);

        /// <summary>
        /// This is one of several password entries in the class, along with Password,
        /// WEBSERVERPASS, INST_BACKUP_REPOSITORY_PASS, INST_BACKUP_NS_PASSWORD,
        /// INST_BACKUP_SFTP_PASSWORD and BACKUP_PASSWORD. Each of them has an empty default.
        /// </summary>
        public static readonly ParameterObj MailSvPass = new("MLSRVPASSWORD", "Password for accessing SMTP server", ParameterType.String, string.Empty);
        //
        // Enables SSL 
        //
        public static readonly ParameterObj MailSrvTls = new("MLSRVTLS", "Enables SSL/TLS to send email notifications. Available values are 0 OFF and 1 ON. Default value is 0. Values 0 = OFF(unchecked) 1 = ON (Checked)", ParameterType.String, "0");

        //
        // Notifies User
        //
        public static readonly ParameterObj NotiFyUserWhenExtAdd = new("EXTCRNOTIFY", "Notify the User when Extension is Added", ParameterType.String, string.Empty);

        //
        // New email risk management
        // 
        public static readonly ParameterObj NotifyServicesDown = new("NOTIFY_SERVICES_DOWN", "Send email to admin in case some services stopped", ParameterType.String, "1");
        //
        // MS Parameters 
        // 
        public static readonly ParameterObj IcsPutAttendee = new("ICS_PUT_ATTENDEE", "Put ICS Attendee", ParameterType.String, "0");

        /// <summary>
        /// The three STUN server keys are STUNSRV, STUNSRV2 and STUNSRV3. The first has no number
        /// suffix, so code that builds keys from an index must treat index one as the bare name.
        /// Each has a hostname default. The port and temporary keys below follow the same
        /// numbering.
        /// </summary>
        public static readonly ParameterObj StunServer = new("STUNSRV", "Default STUN server address/port", ParameterType.String, "stun.3cx.com");

        public static readonly ParameterObj SecondStunServer = new("STUNSRV2", "Default second STUN server address/port", ParameterType.String, "stun2.3cx.com");

        public static readonly ParameterObj ThirdStunServer = new("STUNSRV3", "Default third STUN server address/port", ParameterType.String, "stun3.3cx.com");

        /// <summary>
        /// Of the three STUN port entries, only the third has a non-empty default: "3478", the
        /// standard STUN port. All three are typed Integer but receive their defaults as strings.
        /// </summary>
        public static readonly ParameterObj StunPort = new("STUNSRVPORT", "Default STUN server port", ParameterType.Integer, string.Empty);

        public static readonly ParameterObj SecondStunPort = new("STUNSRV2PORT", "Default second STUN server port", ParameterType.Integer, string.Empty);

        public static readonly ParameterObj ThirdStunPort = new("STUNSRV3PORT", "Default third STUN server port", ParameterType.Integer, "3478");

        /// <summary>
        /// The units differ between these two neighbours, per their descriptions. STUNTOUT is in
        /// milliseconds and STUNTCHECK in seconds. Five seconds is therefore 5000 in the first and
        /// 5 in the second.
        /// </summary>
        public static readonly ParameterObj StunTimeout = new("STUNTOUT", "Timeout time for STUN response, ms", ParameterType.Integer, string.Empty);

        public static readonly ParameterObj StunCheck = new("STUNTCHECK", "Recheck external IP every, sec", ParameterType.Integer, string.Empty);

        /// <summary>
        /// These temporary keys mirror the three server keys, with TMP appended after the number:
        /// STUNSRVTMP, STUNSRV2TMP, STUNSRV3TMP. Unlike the main server entries, all three default
        /// to empty strings.
        /// </summary>
        public static readonly ParameterObj TMPStunServer = new("STUNSRVTMP", "Default Temporary STUN server address/port", ParameterType.String, string.Empty);

        public static readonly ParameterObj TMPSecondStunServer = new("STUNSRV2TMP", "Default Temporary second STUN server address/port", ParameterType.String, string.Empty);

        public static readonly ParameterObj TMPThirdStunServer = new("STUNSRV3TMP", "Default Temporary third STUN server address/port", ParameterType.String, string.Empty);

        /// <summary>
        /// This is a String entry with an empty default. The description frames it as a status flag
        /// passed to the PBX rather than a user choice.
        /// </summary>
        public static readonly ParameterObj StunDisabled = new("STUNDISABLED", "Flag used to inform PBX about the Stun disabled status", ParameterType.String, string.Empty);

        public static readonly ParameterObj WebMeetingZone = new("WEBMEETING_ZONE", "WebMeeting zone according to country", ParameterType.String, string.Empty);

        /// <summary>
        /// The description frames this as a permission for calls to external SIP URIs. The value is
        /// declared as String with an empty default, so no particular on or off literal is fixed
        /// here.
        /// </summary>
        public static readonly ParameterObj AllowExtSip = new("ALLOWOUTBOUNDSIP", "Allow calls to external SIP URIs", ParameterType.String, string.Empty);

        public static readonly ParameterObj SipDomain = new("SIPDOMAIN", "Sip Domain name", ParameterType.String, string.Empty);

        /// <summary>
        /// The international and national prefix entries form a pair used in number handling. Both
        /// are Strings with empty defaults, so any digits they hold keep leading zeros as text.
        /// </summary>
        public static readonly ParameterObj IntPrefix = new("INTERNATIONALPREFIX", "International Prefix", ParameterType.String, string.Empty);

        public static readonly ParameterObj NatPrefix = new("NATIONALPREFIX", "National prefix", ParameterType.String, string.Empty);

        /// <summary>
        /// The key "LogLevel" is mixed case, while most keys in this class are upper case. It is
        /// also separate from SYSTEMLOGGINGLEVEL further down. Code that looks either one up must
        /// use the exact string written here.
        /// </summary>
        public static readonly ParameterObj LoggingLevel = new("LogLevel", "Allows you to decide the amount of detail to report into the log files", ParameterType.String, string.Empty);

        public static readonly ParameterObj IvrPromptPath = new("IVRPROMPTPATH", "Path for the ivr prompt file", ParameterType.String, string.Empty);

        /// <summary>
        /// COUNTRYCODE and the following COUNTRYINDEXNAME are described as a country index and the
        /// name for that index. The index entry receives the int literal -1 as its default.
        /// </summary>
        public static readonly ParameterObj CountryIndex = new("COUNTRYCODE", "Country index for e164 Number processing", ParameterType.String, -1);

        public static readonly ParameterObj CountryNameIndex = new("COUNTRYINDEXNAME", "Country name for the country index",ParameterType.String, string.Empty);

        /// <summary>
        /// REMOVECOUNTRYCODE, AREACODE, REMOVEAREACODE and PREFIX complete the number processing
        /// group that begins with COUNTRYCODE. The two remove entries default to the int 0, and the
        /// area code and prefix entries default to empty strings.
        /// </summary>
        public static readonly ParameterObj RemoveCountryCode = new("REMOVECOUNTRYCODE", "Remove if same Country", ParameterType.String, 0);

        public static readonly ParameterObj AreaCode = new("AREACODE", "Area Code", ParameterType.String, string.Empty);

        public static readonly ParameterObj RemoveAreaCode = new("REMOVEAREACODE", "Remove if same Area Code", ParameterType.String, 0);

        public static readonly ParameterObj Prefix = new("PREFIX", "Add Prefix", ParameterType.String, string.Empty);

        public static readonly ParameterObj AllowNonSequentialPorts = new("MSALLOWNONSEQUENTIALPORTS", "Allow non-sequental RTP port", ParameterType.String, 0);

        /// <summary>
        /// MUSICONHOLDFILE has no number. It is followed by MUSICONHOLDFILE1 through
        /// MUSICONHOLDFILE9, which gives ten music-on-hold file entries, each formed by appending a
        /// single digit to the base key.
        /// </summary>
        public static readonly ParameterObj MusicOnHoldFile = new("MUSICONHOLDFILE", "Music file for music on hold", ParameterType.String, string.Empty);

        public static readonly ParameterObj MusicOnHoldFile1 = new("MUSICONHOLDFILE1", "Music file 1 for music on hold", ParameterType.String, string.Empty);
        public static readonly ParameterObj MusicOnHoldFile2 = new("MUSICONHOLDFILE2", "Music file 2 for music on hold", ParameterType.String, string.Empty);
        public static readonly ParameterObj MusicOnHoldFile3 = new("MUSICONHOLDFILE3", "Music file 3 for music on hold", ParameterType.String, string.Empty);
        public static readonly ParameterObj MusicOnHoldFile4 = new("MUSICONHOLDFILE4", "Music file 4 for music on hold", ParameterType.String, string.Empty);
        public static readonly ParameterObj MusicOnHoldFile5 = new("MUSICONHOLDFILE5", "Music file 5 for music on hold", ParameterType.String, string.Empty);
        public static readonly ParameterObj MusicOnHoldFile6 = new("MUSICONHOLDFILE6", "Music file 6 for music on hold", ParameterType.String, string.Empty);
        public static readonly ParameterObj MusicOnHoldFile7 = new("MUSICONHOLDFILE7", "Music file 7 for music on hold", ParameterType.String, string.Empty);
        public static readonly ParameterObj MusicOnHoldFile8 = new("MUSICONHOLDFILE8", "Music file 8 for music on hold", ParameterType.String, string.Empty);
        public static readonly ParameterObj MusicOnHoldFile9 = new("MUSICONHOLDFILE9", "Music file 9 for music on hold", ParameterType.String, string.Empty);

        /// <summary>
        /// The behaviour entry and RANDOMMUSICPERCALL on the next entry both default to the int 0.
        /// What each value selects is not defined by this class.
        /// </summary>
        public static readonly ParameterObj MusicOnHoldBehaviour = new("MUSICONHOLDBEHAVIOUR", "Control behaviour for music on hold", ParameterType.String, 0);

        public static readonly ParameterObj RandomMusicPerCall = new("RANDOMMUSICPERCALL", "Randomize music on hold per call", ParameterType.String, 0);

        public static readonly ParameterObj ShowExtWeakPass = new("SHOWEXTWEAKPASS", "Show extensions which have weak password", ParameterType.String, string.Empty);

        /// <summary>
        /// The key here is the plain word "Password" in mixed case, not a prefixed upper case name.
        /// It sits under the tunnel heading only through its field name and description.
        /// </summary>
        public static readonly ParameterObj TunnelPwd = new("Password", "Password for tunnel", ParameterType.String, string.Empty);
        //
        // Dial codes
        //
        public static readonly ParameterObj DialCodePark = new("PARK", "Park dial code", ParameterType.String, "*0");

        /// <summary>
        /// All dial code defaults in this group begin with "*" and no two are equal. They include
        /// *0, *1, *20*, *3, *4, *5, *9, the run *60 to *64, and **.
        /// </summary>
        public static readonly ParameterObj DialCodeUnpark = new("UNPARK", "Unpark dial code", ParameterType.String, "*1");

        /// <summary>
        /// The pickup default "*20*" ends with a star, unlike most single-code defaults here. It
        /// has to be kept exactly as written, with both stars.
        /// </summary>
        public static readonly ParameterObj DialCodePickup = new("PICKUP", "Pickup dial code", ParameterType.String, "*20*");

        public static readonly ParameterObj DialCodeProfileStatus = new("DIALCODEPROFILE", "Change Profile Status", ParameterType.String, "*3");

        public static readonly ParameterObj DialCodeVMail = new("VMAIL", "VMail dial code", ParameterType.String, "*4");

        /// <summary>
        /// SETAVAILABLE, SETAWAY, LOGGEDINQUEUE, LOGGEDOUTQUEUE and DIALCODEOUTOFFICE take the
        /// consecutive defaults *60, *61, *62, *63 and *64.
        /// </summary>
        public static readonly ParameterObj DialCodeSetAvailable = new("SETAVAILABLE", "SetAvailable dial code", ParameterType.String, "*60");

        public static readonly ParameterObj DialCodeSetAway = new("SETAWAY", "SetAway dial code", ParameterType.String, "*61");

        public static readonly ParameterObj DialCodeLoggedInQueue = new("LOGGEDINQUEUE", "LoggedInQueue dial code", ParameterType.String, "*62");

        public static readonly ParameterObj DialCodeLoggedOutQueue = new("LOGGEDOUTQUEUE", "LoggedOutQueue dial code", ParameterType.String, "*63");

        public static readonly ParameterObj DialCodeIntercom = new("INTERCOM", "Intercom dial code", ParameterType.String, "*9");

        /// <summary>
        /// The billing code default is two stars, "**", with no digits.
        /// </summary>
        public static readonly ParameterObj DialCodeBillingCode = new("BILLINGCODE", "BillingCode dial code", ParameterType.String, "**");

        public static readonly ParameterObj DialCodeOutOffice = new("DIALCODEOUTOFFICE", "Out of Office dial code", ParameterType.String, "*64");

        public static readonly ParameterObj DialCodeHideCallerID = new("HIDECALLERID", "Block Outbound Caller ID", ParameterType.String, "*5");

        /// <summary>
        /// This is the only entry in the dial code group whose default is empty. Its description
        /// covers more than one code, but it is still a single String entry.
        /// </summary>
        public static readonly ParameterObj DialCodeHotelAccess = new("HOTELACCESSCODE", "The dial codes used to dial the maid and minibar codes", ParameterType.String, string.Empty);
        //
        // Admin parameters
        //
        public static readonly ParameterObj AdminID = new("WEBSERVERUSER", "The admin ID", ParameterType.String, string.Empty);

        /// <summary>
        /// This entry pairs with WEBSERVERUSER just above. Both are String entries with empty
        /// defaults.
        /// </summary>
        public static readonly ParameterObj AdminPass = new("WEBSERVERPASS", "The admin pass", ParameterType.String, string.Empty);
        //
        // Prompt parameters
        //
        public static readonly ParameterObj CurrPromptName = new("ACPRMSET", "The name of currently active prompts set", ParameterType.String, string.Empty);

        /// <summary>
        /// The last prompt change time is stored as a String. This class does not fix a date or
        /// time format for it.
        /// </summary>
        public static readonly ParameterObj PromptDateTime = new("PRMUPDTM", "Time of the last changing within the prompts settings", ParameterType.String, string.Empty);
        //
        // Extension length parameters
        //
        public static readonly ParameterObj ExtNoLength = new("ENL", "Extension number length", ParameterType.String, string.Empty);
        //
        // Append CID Queue
        //
        public static readonly ParameterObj AppCIDQueue = new("APPENDCIDQUEUE", "Adds the queue name to the inbound caller ID so that users can identify on which queue a user called", ParameterType.Integer, string.Empty);
        //
        // Allow queue or ring group users to get a call even if that queue or ring group is in "forward all calls"
        //
        public static readonly ParameterObj AllFWToExtFrmGrp = new("ALLOWFWDTOEXTFROMGRP", "Allows members of ring groups and queue to forward all calls to external numbers. Requires that the gateway must be able to and configured to accept a call ONLY when the calle has answered the call", ParameterType.Integer, string.Empty);
        //
        // Keep Alive
        //
        public static readonly ParameterObj EnKeepAlive = new("KEEPALIVEENABLED", "Allow 3CX to send keep alives to a VoIP provider and is\r\n                                                                        used in situations were static port mappings are not possible.", ParameterType.Integer, 0);

        /// <summary>
        /// This interval is typed String with the int 30 as its default, while KEEPALIVEENABLED
        /// just above is typed Integer. Per its description the unit is seconds, so the default
        /// sends a keepalive every 30 seconds.
        /// </summary>
        public static readonly ParameterObj KeepAliveInterval = new("KEEPALIVE_TIME_UDP", "Controls interval in seconds that keepalives will be sent. Useful to keep firewall port mappings open. Default is 30 seconds.", ParameterType.String, 30);
        //
        // Check if transaction comes from Source IP and respond accordingly (useful for servers behind ACL/firewall)
        //
        public static readonly ParameterObj AllowSourceAsOutbound = new("ALLOWSOURCEASOUTBOUND", "Send Media to IP and port of REGISTER", ParameterType.String, "0");
        //
        // MS External IP and Interface
        //
        public static readonly ParameterObj MsExtAddress = new("MSEXTERNALADDRESS", "Public IP to specify in Contact and SDP for external entities", ParameterType.String, string.Empty);

        /// <summary>
        /// The MS and CM entries come in pairs with identical descriptions: MSEXTERNALADDRESS and
        /// CMEXTERNALADDRESS, then MSEXTERNALINTERFACE and CMEXTERNALINTERFACE. Only the key prefix
        /// tells the two members of each pair apart.
        /// </summary>
        public static readonly ParameterObj CMExtAddress = new("CMEXTERNALADDRESS", "Public IP to specify in Contact and SDP for external entities", ParameterType.String, string.Empty);

        public static readonly ParameterObj MsExtInterface = new("MSEXTERNALINTERFACE", "Network card to use to communicate with external entities.", ParameterType.String, string.Empty);

        public static readonly ParameterObj CMExtInterface = new("CMEXTERNALINTERFACE", "Network card to use to communicate with external entities.", ParameterType.String, string.Empty);

        /// <summary>
        /// The key MS_BLINDEXTPORTS carries the same description text as STUNDISABLED. The key
        /// string is the only way to tell the two apart.
        /// </summary>
        public static readonly ParameterObj BlinfExp = new("MS_BLINDEXTPORTS", "Flag used to inform PBX about the Stun disabled status", ParameterType.String, string.Empty);
        //
        // Cdrs and Recordings
        //
        public static readonly ParameterObj CDREnable = new("CDRENABLE", "Specify the type of cdr output type", ParameterType.Integer, 0);

        public static readonly ParameterObj CallHistInt = new("CALLHISTITERIVL", "Specify the call history interval", ParameterType.Integer, 0);

        public static readonly ParameterObj PrependApp = new("PREPENDNAMETOCID", "Set prepend append", ParameterType.String, 0);

        public static readonly ParameterObj RecPath = new("CALLRECORDSROOT", "Specify the path to the recordings root directory", ParameterType.String, 0);

        public static readonly ParameterObj FaxServHost = new("FAXSERVERHOST", "Specify the fax server host", ParameterType.String, 0);

        public static readonly ParameterObj ShowPassw = new("SHOWPASSW", "Specify if the extension password should be shown", ParameterType.String, 0);

        public static readonly ParameterObj SwitchSRTP = new("SWITCHSRTP", "Switch on/off SRTP stream", ParameterType.String, 0);

        public static readonly ParameterObj BusyPrompt = new("BUSYPROMPT", "Play Busy prompt when extension is busy", ParameterType.String, 0);
        //
        // Tunel parameters
        //
        public static readonly ParameterObj EnOutCallsVM = new("VMDIALOUTENABLED", "Enable Outgoing calls in Voicemail Menu", ParameterType.String, 0);

        public static readonly ParameterObj SP = new("SP_3CX", "The installed update version.", ParameterType.String, 0);

        /// <summary>
        /// The default " SP. " has a space before and after the text. Those spaces are part of the
        /// literal and are kept exactly as written.
        /// </summary>
        public static readonly ParameterObj SPVersionDescr = new("SP_VERSDESC", "The installed update version description.", ParameterType.String, " SP. ");

        public static readonly ParameterObj SPSvn = new("SPSVN_VERS", "The installed update major version", ParameterType.String, 0);

        public static readonly ParameterObj PhoneDevicesVers = new("PHONEDEVICESVERSION", "The phone devices version", ParameterType.String, 0);
        //
        // No MyPhone access for specified extension
        //
        public static readonly ParameterObj ExtTurnOffMyPhone = new("TURNOFFMYPHONE", "Specifies that the extension does not have acces to MyPhone", ParameterType.String, 0);
        //
        // Mobile Phone and Skype number
        //
        public static readonly ParameterObj MobileNumber = new("MOBILENUMBER", "The mobile number specified for extension", ParameterType.String, 0);
        //
        // For Ldap
        //
        public static readonly ParameterObj LdapID = new("LDAPGUUID", "Represents the unique identifier that identifies and ldap entry in the active directory", ParameterType.String, 0);
        //
        // Conference parameters 
        //
        public static readonly ParameterObj ConferenceExtPin = new("CONFERENCEEXTPIN", "The conference extension pin", ParameterType.String, 0);

        /// <summary>
        /// The conference pin entries are CONFERENCEEXTPIN, ENABLECONFERENCEPIN and, further down,
        /// CONFPINLENGTH. CONFPINLENGTH defaults to 6, so by default a pin is six characters long,
        /// as in "123456".
        /// </summary>
        public static readonly ParameterObj EnableConferencePin = new("ENABLECONFERENCEPIN", "Enable the Conference Extension Password Pin", ParameterType.String, 0);

        public static readonly ParameterObj MusicOnHoldConference = new("CONFPLACE_MOH_SOURCE", "Music file to be played to conference participants waiting in a conference", ParameterType.String, string.Empty);

        public static readonly ParameterObj ConfMainNumber = new("CONFERENCEMAINNUMBER", "The company's main conference telephone number. This number will be automatically populated to 3CX MyPhone Users when they will schedule a conference call.", ParameterType.String, string.Empty);
        //
        // 3CX Email fax extensions
        //
        public static readonly ParameterObj FaxOverEmailGateway = new("FAXOVEREMAILGATEWAY", "The 3cx fax extension", ParameterType.String, 0);

        /// <summary>
        /// The key this field carries is LIMIT_PICKUP_TO_GROUP, which is distinct from PICKUP_ANY
        /// on PickupAnyCall further down. Search by the key string rather than the field name.
        /// </summary>
        public static readonly ParameterObj PickupAnyExt = new("LIMIT_PICKUP_TO_GROUP", "Only extensions from group can pickup the call.", ParameterType.String, 0);
        //
        // Disable outbound calls
        //
        public static readonly ParameterObj DisableOutbInOutHours = new("DISABLE_OUTBOUND_IN_OOH", "Automatically disable Outbound calls on all Ports outside Office hours", ParameterType.String, 0);
        //
        // This parameter specify visibility of forwarding rules tab for mobile devices in 3cx My Phone
        //
        public static readonly ParameterObj HideForwardingRulesTab = new("HIDEFORWARDRULESTAB", "Hide extension forwarding rules tab in 3cx My Phone", ParameterType.String, 0);
        
        public static readonly ParameterObj ExternalAgentNumber = new("EXTERNALAGENT_NUMBER", "External Agent Number", ParameterType.String, string.Empty);

        /// <summary>
        /// This is a per-extension setting. It is a String with an empty default.
        /// </summary>
        public static readonly ParameterObj EmailOnMissedCall = new("EMAILMISSEDCALL", "Send email on missed call to this extension", ParameterType.String, string.Empty);
        //
        // Users rights
        //
        public static readonly ParameterObj AccessToReporter = new("REPORTER_ACCESS", "Specifies if the extension has access to the 3CX Web Reporter", ParameterType.String, string.Empty);

        /// <summary>
        /// The four access entries are REPORTER_ACCESS, PHONESYSUSER_ACCESS, WALLBOARD_ACCESS and
        /// HOTELMODULE_ACCESS. Only this one defaults to the int 0; the other three default to
        /// empty strings.
        /// </summary>
        public static readonly ParameterObj AccessToPhoneSystem = new("PHONESYSUSER_ACCESS", "Specifies if the extension has access to the 3CX Phone System", ParameterType.String, 0);

        public static readonly ParameterObj AccessToWallboard = new("WALLBOARD_ACCESS", "Specifies if the extension has access to the 3CX Wallboard", ParameterType.String, string.Empty);

        public static readonly ParameterObj AccessToHotel = new("HOTELMODULE_ACCESS", "Specifies if the extension has access to the 3CX Hotel Module", ParameterType.String, string.Empty);

        /// <summary>
        /// The see and delete recording rights are separate keys, SEERECORDING and DELETERECORDING.
        /// Each defaults to 0.
        /// </summary>
        public static readonly ParameterObj CanSeeRecInMyPhone = new("SEERECORDING", "The 'see' recording rights for corresponding extension", ParameterType.String, 0);

        public static readonly ParameterObj CanDeleteRecInMyPhone = new("DELETERECORDING", "The 'delete' recording rights for corresponding extension", ParameterType.String, 0);
        //
        // Provisioning Devices
        //
        public static readonly ParameterObj PbxIP = new("PBXIP", "Pbx ip for 3CX Phone provisioning", ParameterType.String, 0);
        //
        // For default ip add it as a parameter and I don't think this
        // is of so much important to be visible for all following objects
        //
        public static readonly ParameterObj DefLocalPbxIp = new("DEFAULTLOCALIP", "The default local IP of the PBX", ParameterType.String, string.Empty);

        /// <summary>
        /// This is an Integer entry whose default is the int 1, one of the few non-zero numeric
        /// defaults in the class.
        /// </summary>
        public static readonly ParameterObj IPv6BindingEnabled = new("IPV6_BINDING", "Automatically Bind to IPv6 Adapters if present", ParameterType.Integer, 1);
        //
        // Register Timestamps and status extended description
        //
        public static readonly ParameterObj RegisterSentTime = new("REGISTER_SENT_TIME", "last time the registration request has been (forcibly) sent", ParameterType.String, 0);

        /// <summary>
        /// The three register entries, REGISTER_SENT_TIME, REGISTER_OK_TIME and
        /// REGISTER_FAILED_TIME, are declared as Strings with int 0 defaults. This class fixes no
        /// timestamp format for them.
        /// </summary>
        public static readonly ParameterObj RegisterOKTime = new("REGISTER_OK_TIME", "last time the registration has been confirme", ParameterType.String, 0);

        public static readonly ParameterObj RegisterFailedTime = new("REGISTER_FAILED_TIME", "last time the registration has been failed", ParameterType.String, 0);
        //
        // Office hours settings
        //
        public static readonly ParameterObj OfficeHoursProp = new("OFFICEHOURSPROPERTIES", "Represents the options for office hours on the current extension", ParameterType.String, 0);
        //
        // Max nr of blf's // Previously it was 32 but this values has been replaced by 129 since 15.1 SP1 
        //
        public static readonly ParameterObj MaxBLFNumber = new("MAXBLFNUMBER", "Represents the maximum number of allowed blf's", ParameterType.String, 129);
        //
        // Logging Level
        //
        public static readonly ParameterObj SystemLoggingLevel = new("SYSTEMLOGGINGLEVEL", "This parameter saves the logging level", ParameterType.String, 0);
        //
        // string length for conference Pin, used in ConferenceDisplay only 
        //
        public static readonly ParameterObj ConferencePinLength = new("CONFPINLENGTH", "Specifies the length of the conference pin, by default is 6", ParameterType.String, 6);
        //
        // Voip Packets consistency
        //
        public static readonly ParameterObj AnalyseVoipPackets = new("ANALYSEVOIPPACKETS", "If set to 1, PBX will perform various consistency checks on VoIP Packets, and report results in server activity log. Useful when troubleshooting remote extensions", ParameterType.String, 0);

        /// <summary>
        /// Despite its heading, USETUNNEL is listed beside the VoIP packet entry and far from the
        /// tunnel password entry "Password". It defaults to 0.
        /// </summary>
        public static readonly ParameterObj UseTunnel = new("USETUNNEL", "Enables Tunnel Connection ", ParameterType.String, 0);
        //
        // Used for Extension Provisioning
        //
        public static readonly ParameterObj ProvTemplateFilePath = new("PHDEVFILENAME", "Extension provisioning template file path", ParameterType.String, 0);

        /// <summary>
        /// Three address entries are easy to confuse: PBXIP for provisioning, DEFAULTLOCALIP for
        /// the default local address, and PBXPUBLICIP for the external address. The last one
        /// defaults to "", the same value as string.Empty.
        /// </summary>
        public static readonly ParameterObj PbxPublicIp = new("PBXPUBLICIP", "Specifies the external public IP Address", ParameterType.String, "");
        //
        // Inbound outbound caller id format for ldaps
        //
        public static readonly ParameterObj InboundCallerId = new("INBOUNDCALLERID", "Specifies the inbound caller id formatting", ParameterType.String, 0);

        /// <summary>
        /// The outbound caller ID format is a separate key from INBOUNDCALLERID just above. Both
        /// default to 0.
        /// </summary>
        public static readonly ParameterObj OutboundCallerId = new("OUTBOUNDCALLERID", "Specifies the outbound caller id formatting", ParameterType.String, 0);
        //
        // Penetration Parameters
        //
        public static readonly ParameterObj HackFailedAuth = new("SEC_MAX_FAILED_AUTH", "Specifies the amount of failed authentications that the 3CX Phone System will accept", ParameterType.String, 50);

        /// <summary>
        /// SEC_MAX_FAILED_AUTH above defaults to 50 failed authentications. This blacklist time
        /// defaults to 1800, and its description gives no unit.
        /// </summary>
        public static readonly ParameterObj HackBlackList = new("SEC_BLACKLIST_TIME", "Specifies the time interval that an abusive IP Address remains in the blacklist", ParameterType.String, 1800);

        /// <summary>
        /// Per the description, the default of 1000 is in milliseconds, so counting runs for one
        /// second before any action is enforced.
        /// </summary>
        public static readonly ParameterObj HackSecurityTime = new("SEC_RATE_TIME_ALLOW", "Specifies the time interval in milliseconds where counting starts but no action is enforced", ParameterType.String, 1000);

        /// <summary>
        /// The two rate barriers default to 1000 and 2000 packets per second. The final barrier is
        /// therefore twice the first layer unless one of them is changed.
        /// </summary>
        public static readonly ParameterObj HackSecurityRetry = new("SEC_RATE_BARRIER_1", "Specifies the first protection layer counted in packets per second", ParameterType.String, 1000);

        public static readonly ParameterObj HackSecurityBarrier = new("SEC_RATE_BARRIER_2", "Specifies the final protection layer counted in packets per second", ParameterType.String, 2000);

        /// <summary>
        /// The limit on unanswered challenges defaults to 1000, the same number as
        /// SEC_RATE_BARRIER_1 but a different key.
        /// </summary>
        public static readonly ParameterObj HackChallengeRequest = new("SEC_MAX_CHALLENGES", "Unanswered challenge requests", ParameterType.String, 1000);
        //
        // Preconfigured Rebound Nr
        //
        public static readonly ParameterObj ReboundScreening = new("REBOUNDSCREENING", "Specifies the call screening", ParameterType.String, 0);
        //
        // Security parameter for Lan Only enabling the extension to register only from the local network
        // 
        public static readonly ParameterObj AllowLanOnly = new("ALLOW_LAN_ONLY", "Blocks an extension from being registered outside the network", ParameterType.String, 0);
        //
        // Security params to disallow an extension to register remotely from clients that use tunnel(or tor) 
        //
        public static readonly ParameterObj BlockRemoteTunnelConn = new("BLOCKREMOTETUNNEL", "Block Remote extensions registering to the 3CX Phone System using tunnel connections", ParameterType.String, 0);
        //
        // Allows the extension to pickup any call (by default is set to 0)  
        //
        public static readonly ParameterObj PickupAnyCall = new("PICKUP_ANY", "Specifies that the extension can pickup any call", ParameterType.String, 0);
        //
        // Forces the extension to enter a pin to access the voice mail inbox
        //
        public static readonly ParameterObj VoiceMailPinAuth = new("VOICEMAILPINAUTH", "Specifies that the extension can read voice mail without pin authentication.Set to 0 will access the VM menu directly", ParameterType.String, 0);
        //
        // Forces the extension to enter pin to access the VM, general 
        //
        public static readonly ParameterObj VoiceMailPinRequiredGen = new("VMPINREQUIRED", "Determines whether VM will ask for pin. By default it is 1. Set to 0 to access the VM menu directly(e.g. Hotel extensions).", ParameterType.String, 0);
        //
        // Used for extension to be hidden when displaying a users phonebook
        //
        public static readonly ParameterObj DontShowExtPhBook = new("DONT_SHOW_EXT_IN_PHBK", "Do not show extension in 3CX company phonebook", ParameterType.String, 0);

        /// <summary>
        /// FIRMWARE_LANG_STRING and FIRMWARE on the next entry are both Strings defaulting to 0.
        /// They are separate keys even though both relate to firmware.
        /// </summary>
        public static readonly ParameterObj FirmwareLangStringProp = new("FIRMWARE_LANG_STRING", "Firmware language string (cisco templates use it)", ParameterType.String, 0);

        public static readonly ParameterObj FirmwareNameProp = new("FIRMWARE", "Firmware file name", ParameterType.String, 0);
        //
        // Time and time zone settings for provisioned phones
        //
        public static readonly ParameterObj DST = new("DST", "DST option", ParameterType.String, 0);

        /// <summary>
        /// The time server entry begins the group of phone time settings, which includes eight zone
        /// entries, one for each phone family named in their descriptions.
        /// </summary>
        public static readonly ParameterObj TimeNtpServer = new("TIME_NTP_SERVER", "Specifies the time server", ParameterType.String, 0);

        public static readonly ParameterObj TimeZoneLinksys = new("TIME_TIMEZONE_LINKSYS", "Specifies the time Zone compatible for Cisco/Linksys Phones", ParameterType.String, 0);

        public static readonly ParameterObj TimeZoneGrandstream = new("TIME_TIMEZONE_GRANDSTREAM", "Specifies the time Zone compatible for Grandstream Phones", ParameterType.String, 0);

        public static readonly ParameterObj TimeZoneGrandstreamExec = new("TIME_TIMEZONE_GRANDSTREAMEXEC", "Specifies the time Zone compatible for Grandstream executive phone models", ParameterType.String, 0);

        public static readonly ParameterObj TimeZoneYealink = new("TIME_TIMEZONE_YEALINK", "Specifies the time Zone compatible for Yealink Phones", ParameterType.String, 0);

        public static readonly ParameterObj TimeZoneSnom = new("TIME_TIMEZONE_SNOM", "Specifies the time Zone compatible for Snom Phones", ParameterType.String, 0);

        public static readonly ParameterObj TimeZoneAastra = new("TIME_TIMEZONE_AASTRA", "Specifies the time Zone compatible for Aastra Phones", ParameterType.String, 0);

        /// <summary>
        /// This zone entry uses the key TIME_UTC_OFFSET_SECONDS rather than the TIME_TIMEZONE_
        /// pattern that the other zone entries follow.
        /// </summary>
        public static readonly ParameterObj TimeZonePolycom = new("TIME_UTC_OFFSET_SECONDS", "Specifies the time Zone compatible for Polycom Phones", ParameterType.String, 0);

        public static readonly ParameterObj TimeZoneFanvil = new("TIME_TIMEZONE_FANVIL", "Specifies the time Zone compatible for Fanvil Phones", ParameterType.String, 0);

        /// <summary>
        /// PHONEBOOKFORMAT sits between the time zone entries but belongs to the phone book
        /// settings. It defaults to 0.
        /// </summary>
        public static readonly ParameterObj PhoneBookGenerateFormat = new("PHONEBOOKFORMAT", "Specifies the PhoneBook format in generate file", ParameterType.String, 0);

        /// <summary>
        /// Per the description this offset is in minutes, so an offset two hours ahead of UTC would
        /// be 120.
        /// </summary>
        public static readonly ParameterObj TimeOffsetMinutes = new("TIME_UTC_OFFSET_MINUTES", "Specifies the time offset in minutes", ParameterType.String, 0);

        /// <summary>
        /// The daylight saving entries are six keys: start month, start day and start hour, then
        /// the same three for the end. Each is a String defaulting to 0.
        /// </summary>
        public static readonly ParameterObj TimeStartMonth = new("TIME_DST_START_MONTH", "Specifies the start time month update", ParameterType.String, 0);

        public static readonly ParameterObj TimeStartDay = new("TIME_DST_START_DAY", "Specifies the start time day update", ParameterType.String, 0);

        public static readonly ParameterObj TimeStartHour = new("TIME_DST_START_HOUR", "Specifies the start time hour update", ParameterType.String, 0);

        public static readonly ParameterObj TimeEndMonth = new("TIME_DST_END_MONTH", "Specifies the end time month update", ParameterType.String, 0);

        public static readonly ParameterObj TimeEndDay = new("TIME_DST_END_DAY", "Specifies the end time day update", ParameterType.String, 0);

        public static readonly ParameterObj TimeEndHour = new("TIME_DST_END_HOUR", "Specifies the end time hour update", ParameterType.String, 0);
        //
        // Phone book params
        //
        public static readonly ParameterObj PhonebookMinMatch = new("PHONEBOOK_MIN_MATCH", "Defines phone book match strategy", ParameterType.String, 0);

        public static readonly ParameterObj PhonebookLastFirst = new("PHONEBOOK_LAST_FIRST", "Defines caller’s name replacement format", ParameterType.String, 0);
        //
        // Email notifications
        //
        public static readonly ParameterObj PBXErrorCodes = new("PBXERRORCODES", "Defines the email notification error codes", ParameterType.String, string.Empty);

        /// <summary>
        /// This entry is typed Integer with the int 1 as its default. It is the one Integer entry
        /// in the email notification group.
        /// </summary>
        public static readonly ParameterObj NewUpdatesAvailableNotification = new("NOTIFY_NEW_UPDATES_AVAILABLE", "Notify when new updates are available ", ParameterType.Integer, 1);

        public static readonly ParameterObj EmailErrorCodes = new("PBXERRORMAIL", "Specifies the email to send to for notification error codes", ParameterType.String, string.Empty);

        /// <summary>
        /// EMERGENCY_NUMBERS and NOTALLOWED_COUNTRYCODES on the next entry each hold a single
        /// String. This class sets no separator for lists of numbers or codes.
        /// </summary>
        public static readonly ParameterObj EmailEmergNo = new("EMERGENCY_NUMBERS", "Defines the dialed emergency numbers for email notification", ParameterType.String, string.Empty);

        public static readonly ParameterObj NotAllowedCountryCodes = new("NOTALLOWED_COUNTRYCODES", "Specifies the country codes which are not allowed for outbound calls", ParameterType.String, string.Empty);

        public static readonly ParameterObj EnableHolidayServiceIVR = new("ENABLE_HOLIDAYSERVICEIVR", "Specifies if this Ivr has Holiday Service enabled", ParameterType.String, 0);

        public static readonly ParameterObj LogInLogOutFromManagement = new("LOGINOUTEVENT", "Sends an email notification to the administrator when a system extension has logged in to Management Console", ParameterType.String, 0);

        public static readonly ParameterObj SeparateAuthID = new("SEPARATEAUTHID", "Used for VoIP Providers that support 3 way authentication.", ParameterType.String, 0);

        /// <summary>
        /// USESEPARATEAUTHID pairs with SEPARATEAUTHID just above. One is described as the ID and
        /// the other as whether it is used.
        /// </summary>
        public static readonly ParameterObj UseSeparateAuthID = new("USESEPARATEAUTHID", "Specify if this VoIP Providers uses 3 way authentication.", ParameterType.String, 0);

        public static readonly ParameterObj DisableVideoCalls = new("DISABLE_VIDEO_CALLS", "Disable video media for calls which are bound to media server", ParameterType.String, 0);
        //
        // Call center and queue parameters
        //
        public static readonly ParameterObj WrapUpTimeCallC = new("WRAPUP_TIME", "Used for Call Center Edition to specify the wrap-up time", ParameterType.String, 0);

        /// <summary>
        /// The queue callback entries are CB_DIAL_PREFIX, CALLBACK_ENABLE_TIME, QUEUE_MANAGER_EMAIL
        /// and TOO_LONG_WAIT_NOTIFY_TIME. All are Strings defaulting to the int 0.
        /// </summary>
        public static readonly ParameterObj CallBackPrefixCallC = new("CB_DIAL_PREFIX", "Used for Call Center Edition to specify the Callback Outbound Rule ", ParameterType.String, 0);

        public static readonly ParameterObj CallBackEnableTimeCallC = new("CALLBACK_ENABLE_TIME", "Used to enable the Call Back Option for Queue", ParameterType.String, 0);

        public static readonly ParameterObj QueueManagerEmailNotif = new("QUEUE_MANAGER_EMAIL", "Specifies the Queue Manager Email Address for Callback Notification", ParameterType.String, 0);

        public static readonly ParameterObj QueueTimeoutNotif = new("TOO_LONG_WAIT_NOTIFY_TIME", "Specifies the timeout for Queue Callback Notification", ParameterType.String, 0);

        public static readonly ParameterObj QueueErrorCodes = new("QUEUE_ERRORCODES", "Defines the Queue email notification error codes", ParameterType.String, string.Empty);

        public static readonly ParameterObj MaxCallersInQueueCCE = new("MAXCALLERSINQUEUE", "Maximum callers in Queue", ParameterType.String, string.Empty);

        /// <summary>
        /// QUEUESCHEDULEDTASKS holds the schedule settings, and QUEUESCHEDULEDTASKSEN on the next
        /// entry holds the enable setting. Both default to empty strings.
        /// </summary>
        public static readonly ParameterObj TaskSchedulerCCE = new("QUEUESCHEDULEDTASKS", "Used to save the task scheduler settings to reset statistics", ParameterType.String, string.Empty);

        public static readonly ParameterObj TaskSchedulerEnabledCCE = new("QUEUESCHEDULEDTASKSEN", "Specifies if the queue has task scheduled to reset statistics", ParameterType.String, string.Empty);

        public static readonly ParameterObj PriorityQueueCCE = new("PRIORITY", "Specifies the queue priority", ParameterType.String, 0);

        /// <summary>
        /// The description ties opting out of recording to DTMF key 3.
        /// </summary>
        public static readonly ParameterObj OptOutOfRecordingsCCE = new("OPTOUTREC", "Specifies the queue ability to opt out of recording (DTMF 3)", ParameterType.String, 0);

        public static readonly ParameterObj InvalidKeyPress = new("REDIRECT_UNKNOWN_TO", "When an invalid key press is pressed in a digital Receptionist transfer to some destination", ParameterType.String, string.Empty);
        //
        // Call parking
        //
        public static readonly ParameterObj CallParkingMusicOnHold = new("PARK_MOH_SOURCE", "Specify alternative source for the audio provided for parked calls", ParameterType.String, string.Empty);

        /// <summary>
        /// Per the description the park timeout is in seconds. It is a String with an empty
        /// default.
        /// </summary>
        public static readonly ParameterObj CallParkingTimeout = new("PARK_TIMEOUT", "Specifies the amount of seconds to reach timeout for parked calls", ParameterType.String, string.Empty);

        public static readonly ParameterObj CallParkingTimeoutPickup = new("PARK_TIMEOUT_PICKUP", "Keeps the timeout value when the automatic pickup is enabled", ParameterType.String, string.Empty);

        /// <summary>
        /// PARK_TIMEOUT_DESTINATION sets the action taken at timeout. PARK_AUTOPICKUP on the next
        /// entry is a separate option, and PARK_TIMEOUT_PICKUP is the timeout kept when that option
        /// is on.
        /// </summary>
        public static readonly ParameterObj CallParkingTimeoutDest = new("PARK_TIMEOUT_DESTINATION", "Specifies the action when a call is parked and reached the timeout", ParameterType.String, string.Empty);

        public static readonly ParameterObj CallParkingAutoPickup = new("PARK_AUTOPICKUP", "Enable Automatic Pickup option to automatically un-park calls that are currently parked", ParameterType.String, string.Empty);
        //
        // Remote PBX
        //
        public static readonly ParameterObj RemotePbxPublishInfo = new("REMOTEPBX_PUBLISH", "Specify if the current PBX can send information to the remote 3CX PBX", ParameterType.String, 0);

        public static readonly ParameterObj RemotePbxReceiveInfo = new("REMOTEPBX_RECEIVE", "Specify if the current PBX can receive information from the remote 3CX PBX", ParameterType.String, 0);

        public static readonly ParameterObj RemotePbxIP = new("REMOTEPBX_IP", "Specifies the 3CX PBX remote IP Address", ParameterType.String, string.Empty);

        /// <summary>
        /// Like the mail port, the remote PBX port is declared as String, so it is text that needs
        /// parsing before numeric use.
        /// </summary>
        public static readonly ParameterObj RemotePbxPort = new("REMOTEPBX_PORT", "Specifies the 3CX PBX HTTP port", ParameterType.String, string.Empty);

        public static readonly ParameterObj RemotePbxUsers = new("REMOTEPBX_USERS", "Specifies the extensions that can view this PBX connection", ParameterType.String, string.Empty);

        public static readonly ParameterObj RemotePbxPrefix = new("REMOTEPBX_PREFIX", "Specifies the prefix needed to reach the remote PBX", ParameterType.String, string.Empty);

        public static readonly ParameterObj RemotePbxUri = new("REMOTEPBX_URI", "Specifies the 3CX PBX remote URI to MyPhone server", ParameterType.String, string.Empty);

        /// <summary>
        /// The default holiday prompt is the one described as used when a specific holiday has no
        /// prompt of its own. It sits alongside ENABLE_HOLIDAYSERVICEIVR in the email notifications
        /// group.
        /// </summary>
        public static readonly ParameterObj DefaultHolidayPrompt = new("DEFAULTHOLIDAYPROMPT", "Contains the path to the default holiday prompt used by the holiday service digital receptionist to play in case the specific holiday does not have a holiday prompt", ParameterType.String, string.Empty);

        public static readonly ParameterObj BillingNotificationPrm = new("BILLINGNOTIFIER", "Used to notify other applications when billing changes", ParameterType.String, "0");

        public static readonly ParameterObj SharedParkingCount = new("SHAREDPARKINGCOUNT", "Specifies the number of shared parking extensions", ParameterType.String, string.Empty);

        /// <summary>
        /// PINPROTECTED and PINPROTECTEDUNLOCKTIMEOUT on the next entry both default to the string
        /// "0", not the int 0.
        /// </summary>
        public static readonly ParameterObj PINProtect = new("PINPROTECTED", "Pin protect feature for extension", ParameterType.String, "0");

        public static readonly ParameterObj PINProtectTimeout = new("PINPROTECTEDUNLOCKTIMEOUT", "The timeout for PIN protect feature", ParameterType.String, "0");

        /// <summary>
        /// CUSTOM1NAME and CUSTOM2NAME on the next entry default to readable labels rather than
        /// codes, so their defaults are display text.
        /// </summary>
        public static readonly ParameterObj Custom1Name = new("CUSTOM1NAME", "The name used for custom1 profile", ParameterType.String, "Available 2");

        public static readonly ParameterObj Custom2Name = new("CUSTOM2NAME", "The name used for custom2 profile", ParameterType.String, "Out of office 2");

        /// <summary>
        /// Per the description, the value is in milliseconds and recordings at or below it are not
        /// kept. A setting of 1500 would drop a message of 1.5 seconds and keep one of 1.6 seconds,
        /// while the default "0" disables the check.
        /// </summary>
        public static readonly ParameterObj MinVMDuration = new("MINVOICEMAILDURATION", "Voice mails that are less or equal to the value specified are not saved. Default value is 0 - disabled. Value is in milliseconds 0", ParameterType.String, "0");
        //
        // Maintenance
        //
        public static readonly ParameterObj KeepBackupLogs = new("MAINTENANCE_KEEP_LOGS", "Keep backup of log files", ParameterType.String, "0");

        /// <summary>
        /// MAINTENANCE_KEEP_DAYS defaults to 3 days and MAINTENANCE_CMBINLOG_MAXFILES on the next
        /// entry to 2 files. Both are Integer typed, unlike MAINTENANCE_KEEP_LOGS, which defaults
        /// to the string "0".
        /// </summary>
        public static readonly ParameterObj KeepLogsDays = new("MAINTENANCE_KEEP_DAYS", "Number of days to keep backup logs", ParameterType.Integer, 3);

        public static readonly ParameterObj BinLogsMaxFiles = new("MAINTENANCE_CMBINLOG_MAXFILES", "Maximum number of binary log files to keep", ParameterType.Integer, 2);

        /// <summary>
        /// The busy monitor dial code defaults to "", so unlike the dial code group above, it has
        /// no preset code. BUSYMONITOR_TIMEOUT follows with "2".
        /// </summary>
        public static readonly ParameterObj DialCodeBusyMonitor = new("BUSYMONITOR", "Configure a unique DialCode (Example *3*) to enable this feature", ParameterType.String, "");

        public static readonly ParameterObj BusyMonitorTimeout = new("BUSYMONITOR_TIMEOUT", "Configure a timeout that caller will wait for destination to answer", ParameterType.String, "2");

        /// <summary>
        /// Per the description this timeout is in seconds, so the default 3600 allows one hour for
        /// an update download.
        /// </summary>
        public static readonly ParameterObj DownloadTimeout = new("MC_DOWNLOADTIMEOUT", "File download timeout for updates (seconds)", ParameterType.Integer, 3600);

        /// <summary>
        /// This is the only entry in the class whose description is an empty string.
        /// </summary>
        public static readonly ParameterObj HotelIvr = new("HOTELIVR", "", ParameterType.String, string.Empty);
        //
        // Backup repository
        //
        public static readonly ParameterObj BackupRepositoryPath = new("INST_BACKUP_REPOSITORY", "FTP backup repository for tenant in cloud", ParameterType.String, "ftp://");

        /// <summary>
        /// The backup settings cover several destinations through INST_BACKUP_ keys: the FTP
        /// repository, the network share (NS), SFTP, a bucket (GB) and a GDrive path.
        /// INST_BACKUP_REPOSITORY_FILESYSTEM, an Integer defaulting to 0, selects the type.
        /// </summary>
        public static readonly ParameterObj BackupRepositoryUser = new("INST_BACKUP_REPOSITORY_USER", "FTP backup repository for tenant in cloud", ParameterType.String, "");

        public static readonly ParameterObj BackupRepositoryPassword = new("INST_BACKUP_REPOSITORY_PASS", "FTP backup repository for tenant in cloud", ParameterType.Integer, "");

        public static readonly ParameterObj BackupRepositoryFileSystem = new("INST_BACKUP_REPOSITORY_FILESYSTEM", "Type of backup file system", ParameterType.Integer, 0);

        public static readonly ParameterObj BackupRepositoryGDrivePath = new("INST_BACKUP_REPOSITORY_GDRIVE_PATH", "Path to backup repository inside GDrive", ParameterType.String, "");

        public static readonly ParameterObj BackupLastDateTime = new("INST_BACKUP_LAST_DATETIME", "Specifies the end time hour update", ParameterType.String, "");

        public static readonly ParameterObj BackupNSPath = new("INST_BACKUP_NS_PATH", "Network Share path", ParameterType.String, "smb://");

        public static readonly ParameterObj BackupNSDomain = new("INST_BACKUP_NS_DOMAIN", "Network Share user domain", ParameterType.String, "");

        public static readonly ParameterObj BackupNSUser = new("INST_BACKUP_NS_USER", "Network Share user", ParameterType.String, "");

        public static readonly ParameterObj BackupNSPassword = new("INST_BACKUP_NS_PASSWORD", "Network Share password", ParameterType.String, "");

        public static readonly ParameterObj BackupNSOptions = new("INST_BACKUP_NS_OPTIONS", "Network Share specific options", ParameterType.String, "");

        public static readonly ParameterObj BackupSftpPath = new("INST_BACKUP_SFTP_PATH", "SFTP path", ParameterType.String, "sftp://");

        public static readonly ParameterObj BackupSftpUser = new("INST_BACKUP_SFTP_USER", "SFTP user", ParameterType.String, "");

        public static readonly ParameterObj BackupSftpPassword = new("INST_BACKUP_SFTP_PASSWORD", "SFTP Password", ParameterType.String, "");

        public static readonly ParameterObj BackupSftpPrivateKey = new("INST_BACKUP_SFTP_PRIVATEKEY", "SFTP PrivateKey", ParameterType.String, "");

        public static readonly ParameterObj BackupSftpPrivateKeyName = new("INST_BACKUP_SFTP_PRIVATEKEY_NAME", "SFTP PrivateKey file name", ParameterType.String, "");

        /// <summary>
        /// The bucket is configured by INST_BACKUP_GB_JSON and INST_BACKUP_GB_PATH on the next
        /// entry, a path inside the bucket. Both default to "".
        /// </summary>
        public static readonly ParameterObj BackupGbJson = new("INST_BACKUP_GB_JSON", "Google Bucket json", ParameterType.String, "");

        public static readonly ParameterObj BackupGbPath = new("INST_BACKUP_GB_PATH", "Path inside Bucket", ParameterType.String, "");

        /// <summary>
        /// BACKUP_PASSWORD_ENABLED is an Integer defaulting to 0. It pairs with BACKUP_PASSWORD on
        /// the next entry, which has an empty default.
        /// </summary>
        public static readonly ParameterObj PsBackupEncryptEnabled = new("BACKUP_PASSWORD_ENABLED", "Backup encryption enabled", ParameterType.Integer, 0);

        public static readonly ParameterObj PsBackupEncryptPassword = new("BACKUP_PASSWORD", "Scheduled backup password", ParameterType.String, string.Empty);

        /// <summary>
        /// This entry is typed Integer with the int 0 as its default. Its description gives no unit
        /// for the fallback timeout.
        /// </summary>
        public static readonly ParameterObj G711ToT38Failback = new("FAX_PCMU_T38_FALLBACK_TIMEOUT", "Specifies T38 failback timeout for faxes", ParameterType.Integer, 0);

        public static readonly ParameterObj DownloadsUrl = new("DOWNLOADS_URL", "URL to downloads for this version", ParameterType.String, "");

        public static readonly ParameterObj ResellerName = new("LICENSE_RESELLER_NAME", "Reseller name", ParameterType.String, "");
        //
        // Recording quota
        //
        public static readonly ParameterObj StopRecordings = new("STOP_RECORDINGS", "Is recording stopped", ParameterType.Integer, 0);

        /// <summary>
        /// STOP_RECORDINGS and STOP_VM are separate Integer entries, each defaulting to 0, under
        /// the recording quota heading.
        /// </summary>
        public static readonly ParameterObj StopVMRecordings = new("STOP_VM", "Is voicemail recording stopped", ParameterType.Integer, 0);

        /// <summary>
        /// The default 75 is a percentage of the recordings quota, per the description. With a 200
        /// GB quota, the notification threshold falls at 150 GB.
        /// </summary>
        public static readonly ParameterObj RecordingSendEmailQuota = new("SEND_EMAIL_WHEN_RECQUOTA_REACHED", "percent of used recordings quota for sending notification e-mail", ParameterType.Integer, 75);
    }
}
