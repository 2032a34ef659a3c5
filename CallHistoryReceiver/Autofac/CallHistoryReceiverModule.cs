/*
 * Registers the call-history receiver's services with an Autofac container. The event source,
 * receiver, call class info and phone system root are single instances shared by every resolve,
 * while the other registrations get a new instance each time they are resolved. Participants are
 * built through three delegate registrations, each making a Participant from a different input,
 * and ParticipantFactory receives those delegates through its constructor.
 */
using Autofac;
using CallHistoryReceiver.Autofac.Factory;
using TCX.Configuration;
namespace CallHistoryReceiver.Autofac
{
    public class CallHistoryReceiverModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            /*Chreceiver*/
            builder.RegisterType<CallEndedEventSource>().As<ICallEndedEventSource>().SingleInstance();
            builder.RegisterType<CHReceiver>().As<ICHReceiver>().SingleInstance();
            builder.RegisterType<CallFlowParser>().As<ICallFlowParser>();
            builder.RegisterType<DBAccess>().As<IDBAccess>();
            builder.RegisterType<CHEvent>().As<ICHEvent>();
            builder.RegisterType<PacketParser>().As<IPacketParser>();
            // The lambda reads PhoneSystem.Root the first time IPhoneSystem is resolved, and
            // SingleInstance then keeps that same object for later resolves.
            builder.Register(x => PhoneSystem.Root).As<IPhoneSystem>().SingleInstance();

            /* Calls */
            builder.RegisterType<CallClassesInfo>().SingleInstance();

            /* Party Information */
            builder.RegisterType<PartyInfo>();
            builder.RegisterType<PartyInfoFactory>().As<IPartyInfoFactory>();

            /* Routing points */
            builder.RegisterType<RoutingPoint>();

            /* Participants */
            builder.Register<CreateParticipantByEvent>((x, c) => (param => new Participant(param)));
            // Each delegate passes its argument to the matching Participant constructor, so the
            // argument type picks the constructor.
            builder.Register<CreateParticipantByRoute>((x, c) => (param => new Participant(param)));
            builder.Register<CreateParticipantByPartyInfo>((x, c) => (param => new Participant(param)));

            builder.RegisterType<Participant>();
            builder.RegisterType<Route>();
            builder.RegisterType<ParticipantFactory>().As<IParticipantFactory>();

            /* Call Histories */
            builder.RegisterType<CallHistory>().As<ICallHistory>();
            // These types are registered only as themselves, so consumers must ask for the
            // concrete class.
            builder.RegisterType<CallHistoryConverter>();
            builder.RegisterType<Target>();
            builder.RegisterType<PbxCall>();
            builder.RegisterType<JoinedCall>();
        }

    }
}
