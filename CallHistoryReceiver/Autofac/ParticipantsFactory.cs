namespace CallHistoryReceiver.Autofac
{
    // This factory can create 3 different Participants by one delegate:
    // by CHEvent, by PartyInfo factory, or by Route
    delegate Participant CreateParticipantByEvent(CHEvent evt);
    delegate Participant CreateParticipantByPartyInfo(Factory.IPartyInfoFactory partyFactory);
    delegate Participant CreateParticipantByRoute(Route rt);
}

namespace CallHistoryReceiver.Autofac.Factory
{
    interface IParticipantFactory
    {
        Participant GetParticipant();
        /// <summary>
        /// Overloads mirror the event and route delegates; the parameterless form takes no event
        /// data.
        /// </summary>
        Participant GetParticipant(CHEvent e);
        Participant GetParticipant(Route route);
    }
}
