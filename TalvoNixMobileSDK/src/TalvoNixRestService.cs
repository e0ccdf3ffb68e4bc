/*
 * Talks to the conversation API over HTTP: PostConvoStartAsync creates a conversation and stores
 * its id, PostConvoMessageAsync posts a signed user utterance into it, starting one first if
 * needed, and GetConvoAsync pages through its events with the stored cursor and converts them to
 * TalvoNixIncomingMessage lists. Each request builds a fresh HttpClient carrying the configured
 * headers plus a snapshot of the public attempt counters, pending flags, cursor, device id and
 * conversation id, so those fields are updated before the client is created. POST bodies are
 * signed with HMAC-SHA1 over the exact string that is sent. Every request is raced against a
 * timeout after a connectivity check, and the public request methods catch and log exceptions
 * instead of throwing them.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Net;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TalvoNix.Mobile.SDK
{
    public class TalvoNixRestService
    {
        /// <summary>
        /// Its value is "sha1=" followed by 40 hex digits, the 20-byte HMAC of the body string.
        /// </summary>
        private static readonly string _signatureHeader = "x-hub-signature";
        private static readonly string _applicationJson = "application/json";
        private static readonly string headerPrefix = "TALVONIX-";
        private static readonly string headerPrefixMobile = headerPrefix + "EM-";
        /// <summary>
        /// Counter headers use the "TALVONIX-EM-" prefix, so this one is sent as
        /// "TALVONIX-EM-CONVO-START-ATTEMPTS".
        /// </summary>
        private static readonly string abeHeaderConversationStartAttemptCountHeader = headerPrefixMobile + "CONVO-START-ATTEMPTS";
        private static readonly string abeHeaderPostMessageAttemptCountHeader = headerPrefixMobile + "POST-MESSAGE-ATTEMPTS";
        private static readonly string abeHeaderPostMessagePendingHeader = headerPrefixMobile + "POST-MESSAGE-PENDING";
        private static readonly string abeHeaderPostMessagePreviousAttemptSuccessCountHeader = headerPrefixMobile + "POST-MESSAGE-PREV-ATTEMPTS-SUCCESS";
        private static readonly string abeHeaderGetConvAttemptCountHeader = headerPrefixMobile + "GET-CONVO-ATTEMPTS";
        private static readonly string abeHeaderGetConvPendingHeader = headerPrefixMobile + "GET-CONVO-PENDING";
        private static readonly string abeHeaderGetConvPreviousAttemptSuccessCountHeader = headerPrefixMobile + "GET-CONVO-PREV-ATTEMPTS-SUCCESS";
        private static readonly string abeHeaderNextCursorHeader = headerPrefixMobile + "GET-CONVO-NEXT-CURSOR";
        private static readonly string abeDeviceIdHeader = headerPrefixMobile + "APP-ID";
        /// <summary>
        /// The conversation id header takes only the shorter "TALVONIX-" prefix.
        /// </summary>
        private static readonly string abeHeaderConversationIdHeader = headerPrefix + "CONVERSATION-ID";
        public static readonly string SampleAuthenticatedBody = "{\"user\":{\"id\":\"mobile-test\",\"firstName\":\"J\",\"lastName\":\"Z\",\"sourceType\":\"JALVITOR\",\"authenticated\":true,\"sourceData\":{\"brandId\":\"\"}},\"message\":{\"type\":\"TEXT\",\"payload\":{\"utterance\":\"Sanity Check\"}}}";
        public static readonly string SampleUnauthenticatedBody = "{\"user\":{\"id\":\"mobile-test\",\"firstName\":\"J\",\"lastName\":\"Z\",\"sourceType\":\"JALVITOR\",\"authenticated\":false,\"sourceData\":{\"brandId\":\"\"}},\"message\":{\"type\":\"TEXT\",\"payload\":{\"utterance\":\"Sanity Check\"}}}";
        /// <summary>
        /// Posts get 7 s and GETs 1.8 s; each value serves both as HttpClient.Timeout and as the
        /// delay raced in MakeRequestWithTimeoutAsync.
        /// </summary>
        private readonly TimeSpan postTimeout = TimeSpan.FromMilliseconds(7000);
        private readonly TimeSpan getTimeout = TimeSpan.FromMilliseconds(1800);
        private readonly TalvoNixLogger _logger = new TalvoNixLogger();
        private readonly bool mockResponseOn = false;
        private int mockResponseCount = 5;
        /// <summary>
        /// Read on every request, so later changes to Headers, EnableDebugLogging or the user's
        /// token apply from the next call.
        /// </summary>
        public  TalvoNixConfigManagerService _abeConfigManagerService;

        public string abeDeviceId = "";
        private readonly TalvoNixRestServicePayloadGenerator talvoNixPayloadGenerator = new TalvoNixRestServicePayloadGenerator();
        /// <summary>
        /// Number of failed probes CheckInternetConnectionOldSchoolAndroid still reports as
        /// connected; any response resets it to 3.
        /// </summary>
        private int badNetworkAllowance = 3;
        /// <summary>
        /// These counters and flags are sent as request headers by AddAnalytics; the attempt counts
        /// only grow over the life of this instance.
        /// </summary>
        public int abeHeaderConversationStartAttemptCount = 0;
        public int abeHeaderPostMessageAttemptCount = 0;
        public int abeHeaderPostPreviousAttemptSuccessCount = 0;
        public int abeHeaderGetConvAttemptCount = 0;
        public int abeHeaderGetConvPreviousAttemptSuccessCount = 0;
        public bool abeHeaderGetConvPending = false;
        public bool abeHeaderPostMessagePending = false;
        /// <summary>
        /// Paging cursor from the last successful events response; while null, no cursor query
        /// string is sent.
        /// </summary>
        public string nextCursor;
        /// <summary>
        /// Set by PostConvoStartAsync; while null, PostConvoMessageAsync starts a conversation
        /// first and GetConvoAsync returns null without a request.
        /// </summary>
        public string conversationId;

        public TalvoNixRestService(TalvoNixConfigManagerService abeConfigManagerService, string deviceId)
        {
            _abeConfigManagerService = abeConfigManagerService;
            abeDeviceId = deviceId;
        }

        /// <summary>
        /// Builds a new client per request with JSON Accept, base address, timeout, configured
        /// headers and analytics headers; callers dispose it with using. Header values are
        /// snapshots, so counters must change before this is called.
        /// </summary>
        private HttpClient CreateHttpClient(TimeSpan timeout) {
            HttpClient client = new HttpClient ();
            client.DefaultRequestHeaders.Accept.Clear ();
            client.DefaultRequestHeaders.Accept.Add (new MediaTypeWithQualityHeaderValue (_applicationJson));
            client.BaseAddress = new Uri (_abeConfigManagerService.BaseUrl);
            client.Timeout = timeout;

            foreach (KeyValuePair<string, string> item in _abeConfigManagerService.Headers)
            {
                client.DefaultRequestHeaders.Add(item.Key, item.Value);
            }

            AddAnalytics(client);
            return client;
        }

        /// <summary>
        /// Existing signature headers are removed first so a configured x-hub-signature entry
        /// cannot sit next to the computed one.
        /// </summary>
        private HttpClient CreateHttpClientWithHmac(string outgoingMessage) {
            HttpClient client = CreateHttpClient (postTimeout);
            client.DefaultRequestHeaders.Remove(_signatureHeader);

            client.DefaultRequestHeaders.Add (_signatureHeader, "sha1=" + GenerateHmac (outgoingMessage, _abeConfigManagerService.HmacKey));
            return client;
        }

        /// <summary>
        /// Throws for null or whitespace inputs and for a body of exactly "{}"; callers pass the
        /// HMAC key as verifyToken.
        /// </summary>
        private void VerifyContent(string baseUrl, string endpoint, string verifyToken, string body) {
            if (string.IsNullOrWhiteSpace(baseUrl)) {
                throw new Exception("[ABE-LOG] Invalid TalvoNixRestService.PostBodyAsync(...). Your 'baseUrl' is null or EMPTY");
            }

            if (string.IsNullOrWhiteSpace(endpoint)) {
                throw new Exception("[ABE-LOG] Invalid TalvoNixRestService.PostBodyAsync(...). Your 'endpoint' is Null or Empty");
            }

            if (string.IsNullOrWhiteSpace(body) || body == "{}") {
                throw new Exception("[ABE-LOG] Invalid TalvoNixRestService.PostBodyAsync(...). Your 'body' is Null or Empty");
            }

            if (string.IsNullOrWhiteSpace(verifyToken)) {
                throw new Exception("[ABE-LOG] Invalid TalvoNixRestService.PostBodyAsync(...). Your 'verifyToken' is Null or Empty");
            }
        }

        /// <summary>
        /// A 200 response is parsed by HandleSuccessfulResponseAsync, anything else becomes one
        /// error message, and each result goes to the debug log with the server reference id.
        /// </summary>
        private async Task<List<TalvoNixIncomingMessage>> GetMessagesFromResponse(HttpResponseMessage response, string type)
        {
            var messages = new List<TalvoNixIncomingMessage>();
            if (mockResponseOn && mockResponseCount > 0)
            {
                messages.Add(new TalvoNixIncomingMessage("This is going to be a really long message: " +
                    "\n1\n2\n3\n4\n5\n6\n7\n8\n9\n10\n11\n12\n13\n14\n15\n16\n17", TalvoNixMessageType.Incoming_AI, "Bob", Guid.NewGuid().ToString(), false));
                mockResponseCount--;
            }
            else
            {
                messages = response != null && IsSuccessful(response)
                   ? await HandleSuccessfulResponseAsync(response, type)
                   : HandleFailedResponse(response);
                
                messages.ForEach(message => _logResponseForUser(message.Message, GetAbeId(response)));
            }
            return messages;
        }

        /// <summary>
        /// Treats any HTTP response, whatever its status, as connected. With the allowance at 3,
        /// three consecutive failed probes still return true (allowance 2, 1, 0) and the fourth
        /// returns false; one later response restores it to 3.
        /// </summary>
        public async Task<bool> CheckInternetConnectionOldSchoolAndroid()
        {
            try
            {
                using HttpClient client = CreateHttpClient(getTimeout);
                HttpResponseMessage response = await MakeRequestWithTimeoutAsync(client.GetAsync(GetConvoEndpoint() + "/" + conversationId + "/" + "events"), getTimeout);

                if (response != null)
                {
                    badNetworkAllowance = 3;
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage("HTTP Request - Exception (Supressed): ", ex.ToString());
            }
            if (badNetworkAllowance > 0)
            {
                badNetworkAllowance--;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Only full Internet access returns true; constrained, local-only, unknown and no access
        /// all count as offline, as does any exception.
        /// </summary>
        public bool CheckInternetConnection()
        {
            try
            {
                var current = Xamarin.Essentials.Connectivity.NetworkAccess;

                switch (current)
                {
                    case Xamarin.Essentials.NetworkAccess.Unknown:
                    case Xamarin.Essentials.NetworkAccess.None:
                    case Xamarin.Essentials.NetworkAccess.Local:
                    case Xamarin.Essentials.NetworkAccess.ConstrainedInternet:
                        return false;
                    case Xamarin.Essentials.NetworkAccess.Internet:
                        return true;
                    default:
                        return false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage("CheckInternetConnection - Exception (Supressed): ", ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Returns the next page of events as messages, or null when there is no conversation id,
        /// the status is not 200, or anything throws.
        /// </summary>
        public async Task<List<TalvoNixIncomingMessage>> GetConvoAsync()
        {
            if (!string.IsNullOrEmpty(conversationId))
            {
                // With nextCursor "abc" the URL ends in "/events?cursor=abc"; with no cursor the
                // null string adds nothing.
                string cursor = nextCursor != null ? "?cursor=" + nextCursor : null;

                try
                {
                    // Updated before the client is built so this request's own headers already
                    // carry the new count and pending=True.
                    abeHeaderGetConvAttemptCount++;
                    abeHeaderGetConvPending = true;

                    using HttpClient client = CreateHttpClient(getTimeout);
                    HttpResponseMessage response = await MakeRequestWithTimeoutAsync(client.GetAsync(GetConvoEndpoint() + "/" + conversationId + "/" + "events" + cursor), getTimeout);

                    // Only a 200 response counts a success and clears the pending flag; any other
                    // status leaves the flag true and falls through to return null.
                    if (response != null && IsSuccessful(response))
                    {
                        abeHeaderGetConvPreviousAttemptSuccessCount++;
                        abeHeaderGetConvPending = false;

                        await LogRequestAndResponse(response);
                        var body = await response.Content.ReadAsStringAsync();
                        var obj = JObject.Parse(body);
                        // A reply without nextCursor resets it to null, so the next call sends no
                        // cursor; the body is read again by HandleSuccessfulResponseAsync.
                        nextCursor = (string)obj["nextCursor"];

                        return await GetMessagesFromResponse(response, "events");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogMessage("HTTP Request - Exception (Supressed): ", ex.ToString());
                    abeHeaderGetConvPending = false;
                }
            }

            return null;
        }
        /// <summary>
        /// Signs and posts "{}". Returns true only for a 200 response whose body parses as a JSON
        /// object. conversationId is null if that field is absent.
        /// </summary>
        public async Task<bool> PostConvoStartAsync() {
            // Counted before the client is built so this request's headers include the attempt.
            abeHeaderConversationStartAttemptCount++;

            try
            {
                // Signature and posted body come from the same "{}" literal, so they match.
                using var client = CreateHttpClientWithHmac("{}");

                var response = await MakeRequestWithTimeoutAsync(client.PostAsync(GetConvoEndpoint(), ConvertToHttpContent("{}")), postTimeout);

                await LogRequestAndResponse(response);
                var body = await response.Content.ReadAsStringAsync();
                var obj = JObject.Parse(body);
                // Parsed before the status check, so an error reply holding a JSON object still
                // sets conversationId (null if absent), and a non-JSON body throws and returns
                // false.
                conversationId = (string)obj["conversationId"];
                return IsSuccessful(response);
            }
            catch (Exception ex)
            {
                _logger.LogMessage("HTTP Request - Exception (Supressed): ", ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// Returns true only for a 200 reply; any exception, including a failed VerifyContent
        /// check, is logged and yields false.
        /// </summary>
        public async Task<bool> PostConvoMessageAsync(string utterance, bool isAnonymous, bool isFirstMessage)
        {
            try
            {
                // This typographic apostrophe is dropped before the body is signed and sent.
                utterance = System.Text.RegularExpressions.Regex.Replace(utterance, "[’]", "");
                // Line breaks are removed, not replaced by spaces, e.g. "a\nb" is sent as "ab".
                utterance = utterance.Replace("\n", "").Replace("\r", "");

                if (conversationId == null)
                {
                    var success = await PostConvoStartAsync();
                    if (!success)
                    {
                        var retry = await PostConvoStartAsync();
                        if (!retry) return false;
                    }
                }

                // The anonymous body is always built, then replaced by the authenticated one when
                // isAnonymous is false; that path needs a non-null User in the configuration.
                string body = talvoNixPayloadGenerator.CreatePayloadAnonymous(utterance, isFirstMessage);

                if (!isAnonymous)
                {
                    body = talvoNixPayloadGenerator.CreatePayloadAuthenticated(_abeConfigManagerService.User.Id, _abeConfigManagerService.User.UserAuthToken, utterance, isFirstMessage);
                }

                string endpoint = GetConvoEndpoint() + "/" + conversationId + "/messages";
                // A missing base URL, endpoint or key, or a body of "{}", throws here and is
                // caught below.
                VerifyContent(_abeConfigManagerService.BaseUrl, endpoint, _abeConfigManagerService.HmacKey, body);

                // Updated before the client is created so the outgoing headers report this attempt
                // and pending=True.
                abeHeaderPostMessageAttemptCount++;
                abeHeaderPostMessagePending = true;

                using HttpClient client = CreateHttpClientWithHmac(body);
                HttpResponseMessage response = await MakeRequestWithTimeoutAsync(client.PostAsync(endpoint, ConvertToHttpContent(body)), postTimeout);

                // Runs for any completed request, whatever its status; a timeout or failed
                // connectivity check throws earlier and goes to the catch.
                abeHeaderPostPreviousAttemptSuccessCount++;
                abeHeaderPostMessagePending = false;
                await LogRequestAndResponse(response);
                return IsSuccessful(response);
            }
            catch (Exception ex)
            {
                _logger.LogMessage("HTTP Request - Exception (Supressed): ", ex.ToString());
                abeHeaderPostMessagePending = false;
            }

            return false;
        }

        /// <summary>
        /// Drops the last 8 characters of the channel endpoint and appends "/conversations"; e.g. a
        /// 20-character endpoint keeps its first 12. An endpoint shorter than 8 characters makes
        /// Substring throw ArgumentOutOfRangeException.
        /// </summary>
        private string GetConvoEndpoint() {
            return _abeConfigManagerService.ChannelEndpoint.Substring(0, (_abeConfigManagerService.ChannelEndpoint.Length - 8)) + "/conversations";
        }

        /// <summary>
        /// The caller has already started the request. When offline, or when the delay wins the
        /// race, OperationCanceledException is thrown and the request runs until the caller
        /// disposes its client.
        /// </summary>
        private async Task<HttpResponseMessage> MakeRequestWithTimeoutAsync(Task<HttpResponseMessage> requestTask, TimeSpan timeout) {
            if (CheckInternetConnection()) {
                var timeoutTask = Task.Delay(timeout);
                var firstTaskToComplete = await Task.WhenAny(requestTask, timeoutTask);

                if (firstTaskToComplete == timeoutTask) {
                    throw new OperationCanceledException ();
                }

                // The request task has finished here, so Result does not block; a faulted request
                // rethrows as AggregateException, which the callers' catch blocks log.
                return requestTask.Result;
            }
            throw new OperationCanceledException ();
        }

        /// <summary>
        /// Only 200 OK counts; 201, 204, redirects and error statuses are failures, which also
        /// switches on request logging.
        /// </summary>
        private bool IsSuccessful(HttpResponseMessage response) {
            return response.StatusCode == HttpStatusCode.OK;
        }

        /// <summary>
        /// Copies the current field values as strings, booleans as "True" or "False".
        /// </summary>
        private void AddAnalytics(HttpClient client) {
            client.DefaultRequestHeaders.Add(abeHeaderConversationStartAttemptCountHeader, abeHeaderConversationStartAttemptCount.ToString());
            client.DefaultRequestHeaders.Add(abeHeaderPostMessageAttemptCountHeader, abeHeaderPostMessageAttemptCount.ToString());
            client.DefaultRequestHeaders.Add(abeHeaderPostMessagePendingHeader, abeHeaderPostMessagePending.ToString());
            client.DefaultRequestHeaders.Add(abeHeaderPostMessagePreviousAttemptSuccessCountHeader, abeHeaderPostPreviousAttemptSuccessCount.ToString());
            client.DefaultRequestHeaders.Add(abeHeaderGetConvAttemptCountHeader, abeHeaderGetConvAttemptCount.ToString());
            client.DefaultRequestHeaders.Add(abeHeaderGetConvPendingHeader, abeHeaderGetConvPending.ToString());
            client.DefaultRequestHeaders.Add(abeHeaderGetConvPreviousAttemptSuccessCountHeader, abeHeaderGetConvPreviousAttemptSuccessCount.ToString());
            client.DefaultRequestHeaders.Add(abeHeaderNextCursorHeader, nextCursor);
            client.DefaultRequestHeaders.Add(abeDeviceIdHeader, abeDeviceId);
            client.DefaultRequestHeaders.Add(abeHeaderConversationIdHeader, conversationId);
        }

        /// <summary>
        /// Sends as UTF-8 bytes the same string the HMAC was computed over, with a plain
        /// application/json content type.
        /// </summary>
        private HttpContent ConvertToHttpContent(string body) {
            var content = new ByteArrayContent (Encoding.UTF8.GetBytes (body));
            content.Headers.ContentType = new MediaTypeHeaderValue (_applicationJson);
            return content;
        }

        /// <summary>
        /// Logs request and response with their bodies only when debug logging is on or the status
        /// is not 200; the request body passes through RedactUserToken first.
        /// </summary>
        private async Task LogRequestAndResponse(HttpResponseMessage response) {
            if (_abeConfigManagerService.EnableDebugLogging || !IsSuccessful(response))
            {
                _logger.LogMessage("HTTP Request", response.RequestMessage.ToString());
                if (response.RequestMessage.Content != null)
                {
                    _logger.LogAdditionalMessage(RedactUserToken(await response.RequestMessage.Content.ReadAsStringAsync()));
                }


                _logger.LogMessage("HTTP Response", response.ToString());
                if (response.Content != null)
                {
                    _logger.LogAdditionalMessage(await response.Content.ReadAsStringAsync());
                }
            }
        }

        /// <summary>
        /// Replaces every occurrence of the user's token with "***"; without a user or token, or
        /// for null text, the text comes back unchanged.
        /// </summary>
        private string RedactUserToken(string text) {
            string token = _abeConfigManagerService.User?.UserAuthToken;
            return string.IsNullOrEmpty(token) || text == null ? text : text.Replace(token, "***");
        }

        /// <summary>
        /// Uses only the first TalvoNix-Reference-ID value, e.g. "TalvoNix-ID: abc". If the header
        /// is absent, a network hint is returned instead.
        /// </summary>
        private string GetAbeId(HttpResponseMessage response) {
            if (response == null || response.Headers == null)
            {
                return "TalvoNix-ID: null";
            }

            IEnumerable<string> abeHeaderRefId;
            if (response.Headers.TryGetValues("TalvoNix-Reference-ID", out abeHeaderRefId))
            {
                return abeHeaderRefId.Select(x => "TalvoNix-ID: " + x).First();
            }
            return "TalvoNix-ID: " + "\nPlease check your network connection.";
        }

        /// <summary>
        /// Wraps the configured error text into one AI-typed message with an empty agent name and a
        /// new GUID id, e.g. text "Sorry", status 503 and reference abc give "Sorry\n\nStatus Code:
        /// 503\nTalvoNix-ID: abc".
        /// </summary>
        private List<TalvoNixIncomingMessage> HandleFailedResponse(HttpResponseMessage response) {

            string defaultMessage = _abeConfigManagerService.UserFacingErrorMessage;
            string statusMessage = "\n\nStatus Code: " + ((int)response.StatusCode).ToString();
            string badResponseMessage = defaultMessage + statusMessage + "\n" + GetAbeId(response);
            var messages = new List<TalvoNixIncomingMessage>();
            messages.Add(new TalvoNixIncomingMessage(badResponseMessage, TalvoNixMessageType.Incoming_AI, "",Guid.NewGuid().ToString(),false));
            return messages;
        }

        /// <summary>
        /// For type "messages" only the first entry's payload.text is kept; otherwise the named
        /// array is read as events and each text of every MESSAGE_RECEIVED event becomes one
        /// message. Other event types are skipped, and an empty array yields an empty list.
        /// </summary>
        private async Task<List<TalvoNixIncomingMessage>> HandleSuccessfulResponseAsync(HttpResponseMessage response, string type) {
            List<TalvoNixIncomingMessage> messages = new List<TalvoNixIncomingMessage> ();
            var body = await response.Content.ReadAsStringAsync();
            // Parsed outside the try, so invalid JSON surfaces as Json.NET's own exception rather
            // than the generic one below.
            var obj = JObject.Parse(body);
            try
            {
                JToken jToken = obj[type];

                if (type == "messages")
                {
                    string firstMessageTextNode = (string) jToken[0]["payload"]["text"];
                    if (string.IsNullOrWhiteSpace(firstMessageTextNode))
                    {
                        throw new Exception("[ABE-LOG] The parsed first message from channel connector was empty or null.");
                    }
                    messages.Add(new TalvoNixIncomingMessage(GEmojiSharp.Emoji.Emojify(firstMessageTextNode), TalvoNixMessageType.Incoming_AI, "", Guid.NewGuid().ToString(), false));
                }
                else
                {
                    if (jToken.HasValues)
                    {
                        foreach (var eventObj in jToken)
                        {
                            if ((string)eventObj["type"] == "MESSAGE_RECEIVED")
                            {
                                JToken payloadObj = eventObj["payload"];
                                // Any source type other than AI_AGENT, including a missing type,
                                // is treated as a human agent.
                                TalvoNixMessageType messageType = (string)payloadObj["source"]["type"] == "AI_AGENT" ? TalvoNixMessageType.Incoming_AI : TalvoNixMessageType.Incoming_Human;
                                string intent = (string)payloadObj["intent"];
                                // Read from the static UI config at parse time, so later config
                                // changes do not alter messages already built.
                                string agentName = messageType != TalvoNixMessageType.Incoming_AI ? TalvoNixConfigManagerUI.TeamMemberPrefix + (string)payloadObj["source"]["displayName"] + TalvoNixConfigManagerUI.TeamMemberSuffix : TalvoNixConfigManagerUI.AssistantNameBelowMessage;

                                int messageIndex = 0;
                                foreach (var message in payloadObj["payload"]["TEXT"]["messages"])
                                {
                                    messageIndex++;
                                    // The event id gets a 1-based position appended, e.g. event
                                    // "e7" with two texts gives "e71" and "e72".
                                    string messageId = (string)eventObj["id"] + messageIndex;
                                    // Emojify replaces shortcodes such as :smile: with the emoji
                                    // character; the intro flag is set when the event's intent is
                                    // CONVERSATION_INITIALIZE_EMBEDDED_MOBILE.
                                    messages.Add(new TalvoNixIncomingMessage(GEmojiSharp.Emoji.Emojify((string)message["payload"]["text"]), messageType, agentName, messageId, intent == "CONVERSATION_INITIALIZE_EMBEDDED_MOBILE"));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any failure inside, such as a missing node causing NullReferenceException, is
                // replaced by this single exception.
                throw new Exception("[ABE-LOG] The parsed first message from channel connector was empty or null.");
            }

            return messages;
        }

        /// <summary>
        /// Key and input are encoded as UTF-8, the encoding the body is sent in. Each
        /// of the 20 hash bytes becomes two lowercase hex digits, e.g. 10 becomes "0a".
        /// </summary>
        private string GenerateHmac(string input, string key) {
            using HMACSHA1 hash = new HMACSHA1(Encoding.UTF8.GetBytes(key));

            byte[] bodyBytes = Encoding.UTF8.GetBytes(input);

            return hash.ComputeHash(bodyBytes).Aggregate("", (s, e) => s + String.Format("{0:x2}", e), s => s);
        }

        /// <summary>
        /// Writes through a new logger when there is no config or debug logging is on.
        /// </summary>
        private void _logResponseForUser(string userMessage, string abeReferenceId) {
            if (_abeConfigManagerService == null || _abeConfigManagerService.EnableDebugLogging) {
                new TalvoNixLogger ().LogMessage ("Response For User :: " + abeReferenceId, userMessage);
            }
        }
    }
}
