/*
 * Read-only result of parsing a server reply: text, sender type, agent name, id and an intro flag,
 * all set once by the constructor.
 */
using System;

namespace TalvoNix.Mobile.SDK
{
    public class TalvoNixIncomingMessage {
        public string Message { get; private set; }
        public TalvoNixMessageType Type { get; private set; }
        public string AgentName { get; private set; }
        public string Id { get; private set; }
        /// <summary>
        /// True when the event's intent marked it as the mobile conversation-initialize message.
        /// </summary>
        public bool IsIntroMessageFromAgent { get; private set; }

        public TalvoNixIncomingMessage(string message, TalvoNixMessageType type, string agentName, string id, bool isIntroMessageFromAgent) {
            Message = message;
            Type = type;
            AgentName = agentName;
            Id = id;
            IsIntroMessageFromAgent = isIntroMessageFromAgent;
        }
    }
}
