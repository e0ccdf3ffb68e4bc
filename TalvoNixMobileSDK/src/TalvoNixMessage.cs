/*
 * Chat message model for display: Outgoing messages count as the current user's, and the colour
 * properties pick user or assistant colours from that.
 */
using System;

namespace TalvoNix.Mobile.SDK
{
    public class TalvoNixMessage
    {
        public bool IsFirstMessage = false;
        /// <summary>
        /// Settable, so changing Type later also flips IsCurrentUser and both colour properties.
        /// </summary>
        public TalvoNixMessageType Type { get; set; }

        public string Text { get; set; }
        public string AgentName  { get; private set; }
        public string Id { get; private set; }
        public bool IsIntroMessageFromAgent { get; private set; }

        public TalvoNixMessage(TalvoNixMessageType type, string text, string agentName, string id, bool isIntroMessageFromAgent)
        {
            Type = type;
            Text = text;
            AgentName = agentName;
            Id = id;
            IsIntroMessageFromAgent = isIntroMessageFromAgent;
        }

        /// <summary>
        /// Every type other than Outgoing, AI or human incoming alike, gets the assistant colours.
        /// </summary>
        public bool IsCurrentUser => Type == TalvoNixMessageType.Outgoing;

        /// <summary>
        /// Both colour properties read TalvoNixConfigManagerUI on every access, so colour changes
        /// show at once.
        /// </summary>
        public (int, int, int) MessageBackgroundColor =>
            IsCurrentUser
                ? TalvoNixConfigManagerUI.UserMessageBackgroundColor
                : TalvoNixConfigManagerUI.AssistantMessageBackgroundColor;

        public (int, int, int) MessageFontColor =>
                    IsCurrentUser
                        ? TalvoNixConfigManagerUI.UserMessageFontColor
                        : TalvoNixConfigManagerUI.AssistantMessageFontColor;
    }
}
