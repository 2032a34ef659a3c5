/*
 * Produces PartyInfo objects in two ways. One builds from a call event and a prefix through the
 * injected PartyFactory delegate. The other returns an empty one from a Func that resolves a new
 * PartyInfo on every call.
 */
using System;

namespace CallHistoryReceiver.Autofac.Factory
{
    internal class PartyInfoFactory : IPartyInfoFactory
    {
        private readonly PartyFactory _PartyInfoFactory;
        private readonly Func<PartyInfo> _emptyParty;

        public PartyInfoFactory(PartyFactory paramParty, Func<PartyInfo> emptyParty)
        {
            this._PartyInfoFactory = paramParty;
            this._emptyParty = emptyParty;
        }


        public PartyInfo GetParty(CHEvent evt, string prefix)
        {
            return this._PartyInfoFactory.Invoke(evt, prefix);
        }

        public PartyInfo GetParty()
        {
            return this._emptyParty.Invoke();
        }
    }
}
