using System.Collections.Generic;

namespace CallHistory
{
    /// <summary>
    /// Endpoint reported types
    /// </summary>
    public enum EndpointType
    {
        NotSet = -1
            // No endpoint type reported
        ,
        /// <summary>
        /// Every member has an explicit number, so reordering members keeps their values, but
        /// changing a number changes what a reported value means.
        /// </summary>
        Extension = 0,
        Line = 1,
        GroupRA = 2
            // A "Ring-all" method: all phones in the group ring at same time
        ,
        GroupH = 3
            // A "Hunting" method: the PBX tries one phone at a time in sequence
        ,
        Queue = 4
            // A Call center queue
        ,
        VMail = 5
            // A voicemail location
        ,
        Ivr = 6
            // An IVR menu
        ,
        Fax = 7
            // Received by virtual fax extension
        ,
        ParkOrb = 8
            // A parking slot
        ,
        ConfPlace = 9
            // Call was for conference meeting room
        ,
        PagingGroup = 10
            // A paging group
        ,
        DirSip = 11
            // SIP device number endpoint
        ,
        /// <summary>
        /// EndCall has no category in the converter and comes out as None.
        /// </summary>
        EndCall = 12
        ,
        LineSet = 13
            // Set of Lines endpoint
        ,
        ServiceCall = 14
            // Call was to a built-in service function.
        ,
        Invalid = 15
            // Signal an invalid endpoint reference
        ,
        /// <summary>
        /// LastValid has the same value as DirSip, so both names refer to the number 11.
        /// </summary>
        LastValid = 11,
    };
}
