/*
 * Holds a chat session's details in settable properties and turns most of them into one line of
 * text through ToString.
 */
using System;

namespace CrmIntegration
{
    public class ChatEndedEvent
    {
        public string PhoneNumber { get; set; }

        public string Email { get; set; }

        public string ContactName { get; set; }

        public string ChatMessages { get; set; }

        public string QueueExtension { get; set; }

        public string AgentExtension { get; set; }

        public string AgentFirstName { get; set; }

        public string AgentLastName { get; set; }

        public string AgentEmail { get; set; }

        public string ContactRawData { get; set; }

        /// <summary>
        /// Both chat times are non-nullable, so an unset one stays DateTime.MinValue and prints as
        /// that date.
        /// </summary>
        public DateTime ChatStartDateTime { get; set; }

        public DateTime ChatEndDateTime { get; set; }

        public override string ToString()
        {
            // Output starts with the two times and ends with ChatMessages; QueueExtension is left
            // out, and null strings print as empty text.
            return string.Format("ChatEdnedEvent: ChatStartDateTime={0}, ChatEndDateTime={1}, PhoneNumber ={2}, Email={3}, ContactName={4}, AgentExtension={5}, AgentFirstName={6}, AgentLastName={7}, AgentEmail={8}, ContactRawData={9}, ChatMessages={10}",
                ChatStartDateTime, ChatEndDateTime, PhoneNumber, Email, ContactName, AgentExtension, AgentFirstName, AgentLastName, AgentEmail, ContactRawData, ChatMessages);
        }

    }
}
