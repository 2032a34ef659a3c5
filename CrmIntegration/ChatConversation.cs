/*
 * Holds the data of a chat conversation: its participants, its messages and when it closed. All
 * three classes only carry data, and nothing in them validates it.
 */
using System;
using System.Collections.Generic;

namespace CrmIntegration
{
    internal class ChatConversation
    {
        internal ChatConversation()
        {
            // The lists are created here and their setters are private, so callers add to them but
            // can never replace them or leave them null.
            ChatParticipants = new List<ChatParticipant>();
            ChatMessages = new List<ChatMessage>();
        }

        public int ID { get; set; }
        public string QueueExtension { get; set; }

        public List<ChatParticipant> ChatParticipants { get; private set; }

        public List<ChatMessage> ChatMessages { get; private set; }

        /// <summary>
        /// Stays at DateTimeOffset.MinValue until a caller assigns it.
        /// </summary>
        public DateTimeOffset ClosedAt { get; set; }
    }

    internal class ChatParticipant
    {
        /// <summary>
        /// All values are stored as given; null strings are kept.
        /// </summary>
        internal ChatParticipant(string number, string pbx, string name, string email, string phone, ChatParticipantTypes type)
        {
            Number = number;
            Pbx = pbx;
            Name = name;
            Email = email;
            Phone = phone;
            Type = type;
        }

        public string Number { get; private set; }
        public string Pbx { get; private set; }
        public string Name { get; private set; }
        public string Email { get; private set; }
        public string Phone { get; private set; }
        public ChatParticipantTypes Type { get; private set; }
    }

    internal class ChatMessage
    {
        internal ChatMessage(DateTime messageDt, string message, string senderName, string senderNumber, int messageType)
        {
            MessageDt = messageDt;
            Message = message;
            // Both null and "" become "No Name", so SenderName is never empty, while SenderNumber
            // may still be null.
            SenderName = string.IsNullOrEmpty(senderName) ? "No Name" : senderName;
            SenderNumber = senderNumber;
            MessageType = messageType;
        }

        public DateTime MessageDt { get; private set; }
        public string Message { get; private set; }
        public string SenderName { get; private set; }
        public string SenderNumber { get; private set; }
        /// <summary>
        /// A raw integer; its meaning is not checked here.
        /// </summary>
        public int MessageType { get; private set; }
    }
}
