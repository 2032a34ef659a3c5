/*
 * Holds a call's details in settable properties, with no checks on their values, and turns all
 * eleven of them into one line of text through ToString.
 */
using System;

namespace CrmIntegration
{
    public class CallEndedEvent
    {
        public CallType CallType { get; set; }

        public string PhoneNumber { get; set; }

        public string ContactName { get; set; }

        public string AgentExtension { get; set; }

        public string AgentFirstName { get; set; }

        public string AgentLastName { get; set; }

        public string AgentEmail { get; set; }

        public string ContactRawData { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        /// <summary>
        /// Nullable, so a call can lack this time; a null value prints as empty text in ToString.
        /// </summary>
        public DateTime? EstablishedTime { get; set; }

        public override string ToString()
        {
            // Dates are formatted with the current culture's default pattern, and null strings
            // print as empty text.
            return string.Format("CallEndedEvent: CallType={0}, PhoneNumber={1}, ContactName={2}, AgentExtension={3}, AgentFirstName={4}, AgentLastName={5}, AgentEmail={6}, ContactRawData={7}, StartTime={8}, EndTime={9}, EstablishedTime={10}",
                CallType, PhoneNumber, ContactName, AgentExtension, AgentFirstName, AgentLastName, AgentEmail, ContactRawData, StartTime, EndTime, EstablishedTime);
        }
    }
}
