using System.Collections.Generic;

namespace CallHistory
{
    /// <summary>
    /// Directory number categories
    /// </summary>
    public enum DNType
    {
        /// <summary>
        /// Each category is a distinct power of two, so several can be held together by OR-ing
        /// them; None is zero and sets no bit.
        /// </summary>
        None = 0x00,
        Extension = 0x01,           //     Telephones, Fax, Modem
        Queue = 0x02,           //     Call Center Queue, Hunt Group
        RingGroup = 0x04,           //     Page Group, WorkAssist Group
        IVR = 0x08,           //     IVR / PBX Menu / VoiceMail
        Fax = 0x10,           //     Inbound Fax
        Conference = 0x20,           //     Conference Meeting
        Parking = 0x40,           //     Loop, Redirect
        ExternalLine = 0x80,           //     Trunk, Public-Share Line
        SpecialMenu = 0x100,         //     VoiceMail stateless Menu
        Service = 0x200,        //     Service Function 
    }
}
