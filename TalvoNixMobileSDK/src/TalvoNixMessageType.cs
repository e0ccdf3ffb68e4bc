namespace TalvoNix.Mobile.SDK
{
    /// <summary>
    /// Who a message is from: the user, the AI assistant or a human agent.
    /// </summary>
    public enum TalvoNixMessageType
    {
        Outgoing,
        Incoming_AI,
        Incoming_Human
    }
}
