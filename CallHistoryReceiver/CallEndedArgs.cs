/*
 * Carries the facts about a finished call to event subscribers: its type, the owning DN, the other
 * party's type, number and name, the start, answer and end times, the queue or ring-group and
 * multi-call flags, and the recording. The setters are internal, so only this assembly fills them
 * in.
 */
using System;
using CallHistory;
using GenericUtilsNet;
using TCX;
using TCX.PSCom;
using TCX.Configuration;

namespace CallHistoryReceiver
{
    public class CallEndedArgs : EventArgs
    {
        public CallType CallType { get; internal set; }
        public string DnOwner { get; internal set; }
        public global::CallHistory.DNType PartyDNType { get; internal set; }
        public string PartyCallerId { get; internal set; }
        public string PartyName { get; internal set; }
        public DateTime StartTime { get; internal set; }
        public DateTime EndTime { get; internal set; }
        public DateTime? EstablishedTime { get; internal set; }
        public bool IsQueueOrRingGroupCall { get; internal set; }
        public bool IsPartOfMultipleCalls { get; internal set; }
        public string Recording { get; internal set; }

        /// <summary>
        /// The summary leaves out the party type, the answer time and both flags.
        /// </summary>
        public override string ToString()
        {
            return string.Format("CallEndedArgs: CallType={0}, DnOwner={1}, PartyCallerId={2}, PartyName={3}, StartTime={4}, EndTime={5}, Recording='{6}'", CallType, DnOwner, PartyCallerId, PartyName, StartTime, EndTime, Recording );
        }
    }
}
