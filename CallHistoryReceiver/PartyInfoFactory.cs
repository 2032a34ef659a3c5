/*
 * Delegates build parties, routing points and targets from an event and string prefix, and PBX
 * calls from an id and joined call.
 */
namespace CallHistoryReceiver
{
    delegate PartyInfo PartyFactory(CHEvent evt, string prefix);
    delegate PbxCall PbxFactory(string pbx_chid, JoinedCall jc);
    delegate RoutingPoint RoutingFactory(CHEvent evt, string prefix);
    delegate Target TargetFactory(CHEvent evt, string prefix);
}

namespace CallHistoryReceiver.Autofac.Factory
{
    interface IPartyInfoFactory
    {
        PartyInfo GetParty();
        PartyInfo GetParty(CHEvent evt, string prefix);
    }
}
