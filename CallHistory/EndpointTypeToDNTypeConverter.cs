/*
 * Maps each reported endpoint type to a directory number category in a single switch, folding
 * several endpoint kinds into one shared category.
 */
using System;
using System.Collections.Generic;

namespace CallHistory
{
    public static class EndpointTypeToDNTypeConverter
    {
        public static DNType Convert(EndpointType ept)
        {
            switch (ept)
            {
                case EndpointType.Extension:
                // LastValid has the same value, 11, as DirSip, so it also maps to Extension.
                case EndpointType.DirSip:
                    return DNType.Extension;
                case EndpointType.Line:
                case EndpointType.LineSet:
                    return DNType.ExternalLine;
                case EndpointType.GroupRA:
                case EndpointType.GroupH:
                case EndpointType.PagingGroup:
                    return DNType.RingGroup;
                case EndpointType.Queue:
                    return DNType.Queue;
                case EndpointType.VMail:
                    // Voicemail maps to SpecialMenu rather than IVR, which keeps it apart from the
                    // Ivr case below.
                    return DNType.SpecialMenu;
                case EndpointType.Ivr:
                    return DNType.IVR;
                case EndpointType.Fax:
                    return DNType.Fax;
                case EndpointType.ParkOrb:
                    return DNType.Parking;
                case EndpointType.ConfPlace:
                    return DNType.Conference;
                case EndpointType.ServiceCall:
                    return DNType.Service;
                // NotSet, EndCall, Invalid and any unnamed integer cast to EndpointType all fall
                // through to None (0).
                default:
                    return DNType.None;
            }
        }
    }
}
