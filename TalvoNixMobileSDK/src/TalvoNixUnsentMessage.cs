/*
 * Mirrors the parameters of TalvoNixRestService.PostConvoMessageAsync, fixed at construction, plus
 * a writable MarkedSent flag the caller sets.
 */
namespace TalvoNix.Mobile.SDK
{
    public class TalvoNixUnsentMessage
    {
        public string Utterance { get; private set; }
        public bool IsAnonymous { get; private set; }
        public bool IsFirstMessage { get; private set; }
        public bool MarkedSent { get; set; }

        public TalvoNixUnsentMessage(string utterance, bool isAnonymous, bool isFirstMessage)
        {
            Utterance = utterance;
            IsAnonymous = isAnonymous;
            IsFirstMessage = isFirstMessage;
        }
    }
}
