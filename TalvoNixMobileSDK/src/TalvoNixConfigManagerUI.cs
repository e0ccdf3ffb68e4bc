/*
 * Process-wide look-and-text settings kept in mutable static fields, so every reader sees a change
 * at once; TalvoNixMessage picks its colours here and the REST service reads the sender-name
 * fields while parsing events.
 */
namespace TalvoNix.Mobile.SDK
{
    public class TalvoNixConfigManagerUI
    {
        public static string UserTimezone;
        public static string Version = "2.0.6";
        public static int AndroidLogoResource;

        public static (int, int, int) HeaderBackgroundColor = (34, 51, 85);
        public static (int, int, int) HeaderFontColor = (254, 254, 254);
        public static (int, int, int) BackgroundColor = (254, 254, 254);
        public static (int, int, int) SendButtonEnabledFontColor = (35, 57, 101);
        public static (int, int, int) SendButtonDisabledFontColor = (142, 142, 147);
        public static (int, int, int) NewMessageBadgeBackgroundColor = (255, 0, 0);
        public static (int, int, int) NewMessageBadgeFontColor = (255, 255, 255);

        public static string UserInitials = "ME";
        public static (int, int, int) UserMessageBackgroundColor = (251, 152, 96);
        public static (int, int, int) UserMessageFontColor = (24, 42, 66);

        public static (int, int, int) AgentTypingFontColor = (34, 51, 85);

        public static string AssistantHeader = "Evo";
        public static string AssistantSubheader = "Virtual Financial Assistant";
        /// <summary>
        /// Used as the agent name of every AI message parsed from events.
        /// </summary>
        public static string AssistantNameBelowMessage = "Evo";
        public static (int, int, int) AssistantNameBelowMessageFontColor = (34, 51, 85);

        public static (int, int, int) LargeMicrophoneButtonBackgroundColor = (34, 51, 85);
        public static (int, int, int) LargeMicrophoneButtonFontColor = (254, 254, 254);

        /// <summary>
        /// Wrapped around a human agent's display name; both are empty by default, so e.g. prefix
        /// "Agent " turns display name X into "Agent X".
        /// </summary>
        public static string TeamMemberPrefix = "";
        public static string TeamMemberSuffix = "";

        /// <summary>
        /// Used for every message that is not Outgoing, both AI and human.
        /// </summary>
        public static (int, int, int) AssistantMessageBackgroundColor = (34, 51, 85);
        public static (int, int, int) AssistantMessageFontColor = (254, 254, 254);
    }
}
