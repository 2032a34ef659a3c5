/*
 * Forwards subscriptions to the static CHReceiver.OnCallEnded event, so every instance shares one
 * handler list.
 */
using System;
using Autofac;

namespace CallHistoryReceiver {
    internal class CallEndedEventSource: ICallEndedEventSource
    {
        public event EventHandler<CallEndedArgs> OnCallEnded
        {
            add
            {
                CHReceiver.OnCallEnded += value;
            }

            remove
            {
                CHReceiver.OnCallEnded -= value;
            }
        }
    }
}
