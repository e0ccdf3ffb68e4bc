// Stand-in for the channel connector, the conversation server that TalvoNixRestService talks to.
// It checks each POST's x-hub-signature on the bytes received, keeps conversations and their
// events in memory, and computes each reply from what was posted (see shared/design.md).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace ChannelConnector
{
    public class ReceivedRequest
    {
        public string Method, Path, Body;
        public NameValueCollection Headers;
    }

    /// <summary>
    /// One message as posted: user and token are null for an anonymous body, and it holds either
    /// an utterance or an intent.
    /// </summary>
    public class PostedMessage
    {
        public string ConversationId, UserId, Token, Utterance, Intent;

        public override string ToString() =>
            $"conversation {ConversationId} user {UserId ?? "-"} token {Token ?? "-"} " + (Intent != null ? "intent " + Intent : "utterance \"" + Utterance + "\"");
    }

    public class ChannelConnectorServer : IDisposable
    {
        public const string GreetingLink = "https://www.example.com/help";
        public const string HumanAgentName = "Sam";
        public readonly List<ReceivedRequest> Requests = new List<ReceivedRequest>();
        public readonly List<PostedMessage> Messages = new List<PostedMessage>();
        private readonly Dictionary<string, List<JsonObject>> conversations = new Dictionary<string, List<JsonObject>>();
        private readonly HttpListener listener = new HttpListener();
        private readonly byte[] hmacKey;
        private int counter, eventCounter;

        public ChannelConnectorServer(string url, string hmacKey)
        {
            listener.Prefixes.Add(url.TrimEnd('/') + "/");
            this.hmacKey = Encoding.UTF8.GetBytes(hmacKey);
        }

        public static void Main(string[] args)
        {
            string Arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
            var server = new ChannelConnectorServer(Arg("--urls") ?? "http://127.0.0.1:5080", Arg("--hmac-key") ?? "local-demo-key");
            server.Start();
            Console.WriteLine("Channel connector stand-in listening on " + server.listener.Prefixes.First());
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try { Handle(listener.GetContext()); }
                    catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException) { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => listener.Close();

        private void Handle(HttpListenerContext context)
        {
            var body = new MemoryStream();
            context.Request.InputStream.CopyTo(body);
            int status;
            string answer;
            lock (this)
            {
                Requests.Add(new ReceivedRequest { Method = context.Request.HttpMethod, Path = context.Request.Url.PathAndQuery, Body = Encoding.UTF8.GetString(body.ToArray()), Headers = context.Request.Headers });
                (status, answer) = Answer(context.Request, body.ToArray());
                context.Response.Headers.Add("TalvoNix-Reference-ID", "ref-" + ++counter);
            }
            var bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private (int, string) Answer(HttpListenerRequest request, byte[] body)
        {
            // Paths are {prefix}/conversations[/{id}/messages|/{id}/events].
            var parts = request.Url.AbsolutePath.Trim('/').Split('/');
            int at = Array.LastIndexOf(parts, "conversations");
            string id = at >= 0 && at + 2 < parts.Length ? parts[at + 1] : null;
            bool post = request.HttpMethod == "POST";
            if (post && request.Headers["x-hub-signature"] != "sha1=" + Convert.ToHexStringLower(HMACSHA1.HashData(hmacKey, body)))
            {
                return (401, "{\"error\":\"signature mismatch\"}");
            }
            if (post && at >= 0 && at == parts.Length - 1)
            {
                id = "conv-" + (conversations.Count + 1);
                conversations[id] = new List<JsonObject>();
                return (200, new JsonObject { ["conversationId"] = id }.ToJsonString());
            }
            if (id == null || !conversations.TryGetValue(id, out var events))
            {
                return (404, "{\"error\":\"no such conversation\"}");
            }
            if (post && parts[at + 2] == "messages")
            {
                var message = JsonNode.Parse(body);
                var posted = new PostedMessage
                {
                    ConversationId = id,
                    UserId = (string)message["user"]?["id"],
                    Token = (string)message["user"]?["authenticationData"]?["token"],
                    Utterance = (string)message["message"]["payload"]["utterance"],
                    Intent = (string)message["message"]["payload"]["intent"],
                };
                Messages.Add(posted);
                Console.WriteLine(posted);
                events.Add(Reply(posted));
                return (200, "{}");
            }
            if (!post && parts[at + 2] == "events")
            {
                int.TryParse(request.QueryString["cursor"], out int cursor);
                var after = new JsonArray(events.Skip(cursor).Select(e => e.DeepClone()).ToArray());
                return (200, new JsonObject { ["nextCursor"] = events.Count.ToString(), ["events"] = after }.ToJsonString());
            }
            return (404, "{\"error\":\"unknown path\"}");
        }

        private JsonObject Reply(PostedMessage posted)
        {
            if (posted.Intent == "CONVERSATION_INITIALIZE")
            {
                return Event("AI_AGENT", "Assistant", "CONVERSATION_INITIALIZE_EMBEDDED_MOBILE", "Hi there :wave: How can I help you today? Help is also at " + GreetingLink);
            }
            if (posted.Utterance.IndexOf("agent", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Event("HUMAN_AGENT", HumanAgentName, "HUMAN_HANDOFF", "Hi, this is " + HumanAgentName + ". You asked: \"" + posted.Utterance + "\". I'll take it from here.");
            }
            return Event("AI_AGENT", "Assistant", "ANSWER", "You said: " + posted.Utterance,
                posted.UserId != null ? "I looked into \"" + posted.Utterance + "\" for " + posted.UserId + "." : "Sign in so I can look into \"" + posted.Utterance + "\" for you.");
        }

        private JsonObject Event(string sourceType, string displayName, string intent, params string[] texts)
        {
            var messages = new JsonArray(texts.Select(t => (JsonNode)new JsonObject { ["payload"] = new JsonObject { ["text"] = t } }).ToArray());
            return new JsonObject
            {
                ["id"] = "evt-" + ++eventCounter,
                ["type"] = "MESSAGE_RECEIVED",
                ["payload"] = new JsonObject
                {
                    ["source"] = new JsonObject { ["type"] = sourceType, ["displayName"] = displayName },
                    ["intent"] = intent,
                    ["payload"] = new JsonObject { ["TEXT"] = new JsonObject { ["messages"] = messages } },
                },
            };
        }
    }
}
