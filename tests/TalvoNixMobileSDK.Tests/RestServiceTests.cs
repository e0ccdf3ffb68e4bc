/*
 * Runs the REST client against the loopback server. The tests start a conversation, post first,
 * anonymous and authenticated messages, and poll events with a cursor. They also cover failure on
 * a bad signature or while offline, a probe of a port where nothing listens, counter headers, and
 * masking the token in debug output. Each test owns its server, and static settings are put back
 * in finally blocks.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xunit;

namespace TalvoNix.Mobile.SDK.Tests
{
    public class RestServiceTests
    {
        [Fact]
        public async Task StartsAConversation()
        {
            using var test = new TestServer();
            var rest = test.Rest();

            // Before a conversation exists, polling returns null rather than an empty list;
            // starting one sets conversationId to conv-1.
            Assert.Null(await rest.GetConvoAsync());
            Assert.True(await rest.PostConvoStartAsync());
            Assert.Equal("conv-1", rest.conversationId);
        }

        [Fact]
        public async Task PostsSignedFirstAnonymousAndAuthenticatedMessages()
        {
            using var test = new TestServer();
            var rest = test.Rest();

            // The arguments are text, anonymous and first; a first post sends the
            // CONVERSATION_INITIALIZE intent with no user id, an anonymous one carries no token,
            // and only the third carries user-7 and the token.
            Assert.True(await rest.PostConvoMessageAsync("ignored", true, true));
            Assert.True(await rest.PostConvoMessageAsync("hello\nthere", true, false));
            Assert.True(await rest.PostConvoMessageAsync("my café balance", false, false));

            var posted = test.Server.Messages;
            Assert.Equal(("conv-1", "CONVERSATION_INITIALIZE", null), (posted[0].ConversationId, posted[0].Intent, posted[0].UserId));
            // The newline is removed, not replaced with a space, while the non-ASCII é is kept.
            Assert.Equal(("hellothere", null), (posted[1].Utterance, posted[1].Token));
            Assert.Equal(("my café balance", "user-7", "secret-token"), (posted[2].Utterance, posted[2].UserId, posted[2].Token));
        }

        [Fact]
        public async Task PollsParseEventsAndAdvanceTheCursor()
        {
            using var test = new TestServer();
            var rest = test.Rest();
            // Prefix and suffix wrap human agent names, so Sam becomes [Sam]; both are static and
            // are reset to empty afterwards.
            TalvoNixConfigManagerUI.TeamMemberPrefix = "[";
            TalvoNixConfigManagerUI.TeamMemberSuffix = "]";
            try
            {
                await rest.PostConvoMessageAsync("", true, true);
                // The greeting arrives as an AI event flagged as an intro, carrying the configured
                // assistant name.
                var greeting = Assert.Single(await rest.GetConvoAsync());
                Assert.Equal(("evt-11", TalvoNixMessageType.Incoming_AI, TalvoNixConfigManagerUI.AssistantNameBelowMessage, true),
                    (greeting.Id, greeting.Type, greeting.AgentName, greeting.IsIntroMessageFromAgent));
                Assert.StartsWith("Hi there \U0001F44B How", greeting.Message);

                await rest.PostConvoMessageAsync("hello", true, false);
                await rest.PostConvoMessageAsync("I want an agent", true, false);
                var replies = await rest.GetConvoAsync();

                // The second poll is sent with cursor=1 and returns the events for both posts in
                // order.
                Assert.EndsWith("?cursor=1", test.Server.Requests.Last().Path);
                Assert.Equal(new[] { "evt-21", "evt-22", "evt-31" }, replies.Select(m => m.Id));
                Assert.Equal("You said: hello", replies[0].Message);
                Assert.False(replies[0].IsIntroMessageFromAgent);
                // The third event comes from a human agent, so its name is wrapped by the prefix
                // and suffix.
                Assert.Equal((TalvoNixMessageType.Incoming_Human, "[Sam]"), (replies[2].Type, replies[2].AgentName));
                Assert.Empty(await rest.GetConvoAsync());
                // The third poll, sent with cursor=3, returns nothing new.
                Assert.EndsWith("?cursor=3", test.Server.Requests.Last().Path);
            }
            finally
            {
                TalvoNixConfigManagerUI.TeamMemberPrefix = TalvoNixConfigManagerUI.TeamMemberSuffix = "";
            }
        }

        [Fact]
        public async Task FailsOnARejectedSignatureAndWhenOffline()
        {
            using var test = new TestServer();
            // With a mismatched HMAC key the call returns false without any request to /messages,
            // so the server records nothing.
            Assert.False(await test.Rest(key: "wrong-key").PostConvoMessageAsync("hello", true, false));
            Assert.DoesNotContain(test.Server.Requests, r => r.Path.EndsWith("/messages"));
            Assert.Empty(test.Server.Messages);

            // Offline, posting returns false and nothing is recorded; network access is static and
            // is restored in finally.
            Connectivity.NetworkAccess = NetworkAccess.None;
            try
            {
                Assert.False(await test.Rest().PostConvoMessageAsync("hello", true, false));
                Assert.Empty(test.Server.Messages);
            }
            finally
            {
                Connectivity.NetworkAccess = NetworkAccess.Internet;
            }
        }

        [Fact]
        public async Task ProbeAllowsThreeFailuresWhenNothingListens()
        {
            using var test = new TestServer();
            // The probe targets a free port where nothing listens; the first three calls still
            // return true and only the fourth returns false.
            var rest = test.Rest(url: "http://127.0.0.1:" + TestServer.FreePort() + "/");
            Assert.Equal(new[] { true, true, true, false },
                new[] { await rest.CheckInternetConnectionOldSchoolAndroid(), await rest.CheckInternetConnectionOldSchoolAndroid(),
                        await rest.CheckInternetConnectionOldSchoolAndroid(), await rest.CheckInternetConnectionOldSchoolAndroid() });
        }

        [Fact]
        public async Task SendsAnalyticsCountersAndConfigHeaders()
        {
            using var test = new TestServer();
            var rest = test.Rest();
            await rest.PostConvoMessageAsync("", true, true);
            await rest.GetConvoAsync();

            var headers = test.Server.Requests.Last().Headers;
            Assert.Equal("GET", test.Server.Requests.Last().Method);
            // After one first-message post and one poll, the last request is a GET, and each
            // listed header is compared in order with its expected value.
            Assert.Equal(new[] { "tests", "device-1", "conv-1", "1", "1", "1", "1", "True", "0" },
                new[] { "X-Host-App", "TALVONIX-EM-APP-ID", "TALVONIX-CONVERSATION-ID", "TALVONIX-EM-CONVO-START-ATTEMPTS",
                        "TALVONIX-EM-POST-MESSAGE-ATTEMPTS", "TALVONIX-EM-POST-MESSAGE-PREV-ATTEMPTS-SUCCESS",
                        "TALVONIX-EM-GET-CONVO-ATTEMPTS", "TALVONIX-EM-GET-CONVO-PENDING", "TALVONIX-EM-GET-CONVO-PREV-ATTEMPTS-SUCCESS" }
                .Select(name => headers[name]));
        }

        [Fact]
        public async Task MasksTheTokenInTheDebugLog()
        {
            using var test = new TestServer();
            // With debug on, Printed captures the console log, which must show the token as ***
            // and never its real value.
            var rest = test.Rest(debug: true);
            string log = await TestServer.Printed(async () => Assert.True(await rest.PostConvoMessageAsync("hello", false, false)));
            Assert.Contains("\"authenticationData\":{\"token\":\"***\"}", log);
            Assert.DoesNotContain("\"token\":\"secret-token\"", log);
        }
    }
}
