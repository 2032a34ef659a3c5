/*
 * Checks EndpointTypeToDNTypeConverter.Convert against a table of endpoint types and their
 * expected DNType categories, one assertion per pair.
 */
using System;
using System.Collections.Generic;
using CallHistory;
using Xunit;

namespace Backend.Tests
{
    public class CallHistoryEnumTests
    {
        [Fact]
        public void EveryEndpointTypeMapsToItsCategory()
        {
            // Several endpoint types share one category, so the mapping is many-to-one. The
            // (EndpointType)99 key checks that a value outside the named members falls back to
            // DNType.None, as EndCall and Invalid do.
            var expected = new Dictionary<EndpointType, DNType>
            {
                [EndpointType.Extension] = DNType.Extension, [EndpointType.DirSip] = DNType.Extension,
                [EndpointType.Line] = DNType.ExternalLine, [EndpointType.LineSet] = DNType.ExternalLine,
                [EndpointType.GroupRA] = DNType.RingGroup, [EndpointType.GroupH] = DNType.RingGroup,
                [EndpointType.PagingGroup] = DNType.RingGroup, [EndpointType.Queue] = DNType.Queue,
                [EndpointType.VMail] = DNType.SpecialMenu, [EndpointType.Ivr] = DNType.IVR,
                [EndpointType.Fax] = DNType.Fax, [EndpointType.ParkOrb] = DNType.Parking,
                [EndpointType.ConfPlace] = DNType.Conference, [EndpointType.ServiceCall] = DNType.Service,
                [EndpointType.EndCall] = DNType.None, [EndpointType.Invalid] = DNType.None, [(EndpointType)99] = DNType.None,
            };
            foreach (var pair in expected)
            {
                Assert.Equal(pair.Value, EndpointTypeToDNTypeConverter.Convert(pair.Key));
            }
        }
    }
}
