/*
 * Builds an Autofac container from CallHistoryReceiverModule once, then creates ICallHistory
 * instances through a resolved factory delegate taking a CallHistoryConverter.
 */
using Autofac;
using CallHistoryReceiver.Autofac;

namespace CallHistoryReceiver
{
    public class HistoryResolver
    {
        private readonly IContainer _container;
        public ContainerBuilder Builder { get; }
        public HistoryResolver()
        {
            Builder = new ContainerBuilder();
            Builder.RegisterModule<CallHistoryReceiverModule>();
            _container = Builder.Build();
        }

        public ICallHistory ResolveCallHistory(CallHistoryConverter conv)
        {
            // Resolves the factory delegate and calls it at once with conv.
            return _container.Resolve<System.Func<CallHistoryConverter, ICallHistory>>()(conv);
        }
    }
}
