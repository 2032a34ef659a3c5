/*
 * Builds Participant instances through delegates supplied by the container. The overload is chosen
 * by what the caller has: nothing, a Route or a CHEvent.
 */
using CallHistoryReceiver.Autofac.Factory;
using System;

namespace CallHistoryReceiver.Autofac.Factory
{
    internal class ParticipantFactory : IParticipantFactory
    {
        private readonly CreateParticipantByPartyInfo _partyInfoPart;
        private readonly CreateParticipantByRoute _routePart;
        private readonly CreateParticipantByEvent _eventPart;
        /// <summary>
        /// A Func lets the container resolve a new IPartyInfoFactory on each call instead of one
        /// held for the factory's lifetime.
        /// </summary>
        private readonly Func<IPartyInfoFactory> _partyInfoFactory;

        public ParticipantFactory(Func<IPartyInfoFactory> partyInfoFactory, CreateParticipantByPartyInfo partyInfoPart, CreateParticipantByEvent eventPart, CreateParticipantByRoute routePart)
        {
            this._partyInfoFactory = partyInfoFactory;
            this._partyInfoPart = partyInfoPart;
            this._routePart = routePart;
            this._eventPart = eventPart;
        }

        public Participant GetParticipant()
        {
            // Resolves a fresh party-info factory and passes that factory object itself, not a
            // PartyInfo, to the party-info delegate.
            return this._partyInfoPart.Invoke(this._partyInfoFactory.Invoke());
        }

        public Participant GetParticipant(Route route)
        {
            return this._routePart.Invoke(route);
        }

        public Participant GetParticipant(CHEvent e)
        {
            return this._eventPart.Invoke(e);
        }
    }
}
