/*
 * Assembles request bodies as JSON fragments joined with commas inside braces: content (utterance
 * or initialize intent) plus metadata for anonymous calls, and a user block with id and token
 * added for authenticated ones. The REST service signs the resulting string as is, so any change
 * to spacing or key order changes the signature.
 */
using Newtonsoft.Json;

namespace TalvoNix.Mobile.SDK
{
    /// <summary>
    /// Builds the JSON body by string concatenation. The utterance, user id and token are escaped.
    /// </summary>
    public class TalvoNixRestServicePayloadGenerator
    {
        public string CreatePayloadAuthenticated(string id, string userAuthToken, string utterance, bool isFirstMessage)
        {
            return "{" + CreateMetadataPayload() + "," + CreateContentPayload(isFirstMessage, utterance) + "," + CreateUserPayload(id, userAuthToken) + "}";
        }

        public string CreatePayloadAnonymous(string utterance, bool isFirstMessage)
        {
            return "{" + CreateContentPayload(isFirstMessage, utterance) + "," + CreateMetadataPayload() + "}";
        }

        private string CreateUserPayload(string id, string userAuthToken)
        {
            // JsonConvert.ToString adds the quotes and escapes quotes, backslashes and control
            // characters.
            return "\"user\":" + "{\"id\":" + JsonConvert.ToString(id) + ",\"authenticationData\":{\"token\":" + JsonConvert.ToString(userAuthToken) +"}" +"}";
        }

        private string CreateMetadataPayload()
        {
            // Fixed metadata, identical in both payload kinds.
            return "\"metadata\":{\"humanHandoff\":{\"contextData\":{}}, \"_userSourceIdLookup\":true}";
        }


/// <summary>
/// A first message sends the fixed INTENT body and ignores the utterance entirely.
/// </summary>
private string CreateContentPayload(bool isFirstMessage, string utterance)
{
    if (!isFirstMessage)
    {
        return CreateUtterancePayload(utterance);
    }
    else
    {
        return CreateConversationInitializationPayload();
    }
}

private string CreateUtterancePayload(string utterance)
{
    // E.g. utterance Say "hi" becomes "message":{"type":"TEXT","payload":{"utterance":"Say
    // \"hi\""}}.
    return "\"message\":" + "{\"type\":\"TEXT\",\"payload\":{\"utterance\":" + JsonConvert.ToString(utterance) + "}}";
}

private string CreateConversationInitializationPayload()
{
    return @"""message"":{""type"":""INTENT"",""payload"":{""intent"":""CONVERSATION_INITIALIZE""}}";
}

    }

}
