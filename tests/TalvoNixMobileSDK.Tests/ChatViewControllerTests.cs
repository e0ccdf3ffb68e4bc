/*
 * Drives the embedded chat controller end to end through ChatScreen and the loopback server. The
 * tests present it, type and speak messages, go offline, close and reopen it, and change the
 * token. They then check table rows, control visibility and what the server recorded. Several
 * tests change process-wide state, such as Connectivity.NetworkAccess, the reported iOS version or
 * the static header colour, and put it back in finally blocks. They depend on the assembly-wide
 * setting that turns off parallel test runs.
 */
using System.Linq;
using System.Threading.Tasks;
using AVFoundation;
using UIKit;
using Xamarin.Essentials;
using Xunit;

namespace TalvoNix.Mobile.SDK.Tests
{
    public class ChatViewControllerTests
    {
        [Fact]
        public async Task PresentingPostsTheFirstMessageOnceAndShowsTheGreetingOnce()
        {
            using var screen = new ChatScreen();
            Assert.True(screen.RunUntil(() => screen.Rows == 1));
            Assert.StartsWith("Hi there \U0001F44B", screen.Cell(0).MessageLabel.Text);
            screen.Run(1.5);
            // After 1.5 more seconds of running, exactly one CONVERSATION_INITIALIZE post exists,
            // so presenting the screen does not repeat the initialization.
            Assert.Single(screen.Posted(), message => message.Intent == "CONVERSATION_INITIALIZE");

            var rest = screen.Test.Rest();
            // A second client joins the same conversation and posts another authenticated first
            // message; four seconds later the table still has one row, so the greeting is not
            // shown twice.
            rest.conversationId = screen.Posted()[0].ConversationId;
            Assert.True(await rest.PostConvoMessageAsync("", false, true));
            screen.Run(4);
            Assert.Equal(1, screen.Rows);
        }

        [Fact]
        public void TypedMessageShowsItsRowThenTypingThenTheReplies()
        {
            using var screen = new ChatScreen();
            Assert.True(screen.RunUntil(() => screen.Rows == 1));
            screen.Send("hello");
            // Row 1 is checked right after Send without running the loop further, so the outgoing
            // row is added before any network reply.
            Assert.Equal((TalvoNixMessageType.Outgoing, "hello"), (screen.Cell(1).Message.Type, screen.Cell(1).MessageLabel.Text));
            Assert.True(screen.RunUntil(() => !screen.TypingLabel.Hidden));
            Assert.Equal("hello", screen.Posted().Last().Utterance);
            // Four rows means the greeting, the user's message and two replies; the typing label
            // shown while waiting must be hidden again once they arrive.
            Assert.True(screen.RunUntil(() => screen.Rows == 4));
            Assert.True(screen.TypingLabel.Hidden);
            Assert.Equal(new[] { "You said: hello", "I looked into \"hello\" for user-7." }, new[] { screen.Cell(2).MessageLabel.Text, screen.Cell(3).MessageLabel.Text });
            // Only the second reply, which directly follows another incoming row, is not marked as
            // a first message.
            Assert.Equal(new[] { true, true, true, false }, screen.Messages.Select(message => message.IsFirstMessage));
        }

        [Fact]
        public void BlankTextLeavesSendDisabledAndPostsNothing()
        {
            using var screen = new ChatScreen();
            // Whitespace-only text leaves the send button disabled, so the tap inside Send does
            // nothing; after 1.5 s there is no user row and no posted utterance.
            screen.Send("   ");
            Assert.False(screen.Input.SendButton.Enabled);
            screen.Run(1.5);
            Assert.DoesNotContain(screen.Messages, message => message.IsCurrentUser);
            Assert.DoesNotContain(screen.Posted(), message => message.Utterance != null);
        }

        [Fact]
        public void OfflineShowsTheNetworkLabelAndStopsPolling()
        {
            using var screen = new ChatScreen();
            // Reads the view's single height constraint, which the test treats as the network
            // label's: 40 while offline, 0 once back online.
            var networkLabelHeight = new System.Func<double>(() => screen.Chat.View.Constraints.Single(c => c.FirstAttribute == NSLayoutAttribute.Height).Constant);
            Connectivity.NetworkAccess = NetworkAccess.None;
            try
            {
                screen.Run(1.5);
                // The poll count taken after 1.5 s offline must not grow over the next 2.1 s,
                // while the label stays 40 tall and the typing label stays hidden.
                int polls = screen.Polls();
                screen.Run(2.1);
                Assert.Equal((polls, 40.0, true), (screen.Polls(), networkLabelHeight(), screen.TypingLabel.Hidden));
            }
            finally
            {
                Connectivity.NetworkAccess = NetworkAccess.Internet;
            }
            // Once access returns, the label must collapse to zero height within three seconds.
            Assert.True(screen.RunUntil(() => networkLabelHeight() == 0, 3));
        }

        [Fact]
        public void KeyboardRaisesTheToolbarBeforeIOS11()
        {
            // Version 10.3 takes the pre-iOS 11 keyboard path; the finally block sets it to 17.0
            // afterwards so the setting does not leak into other tests.
            UIDevice.CurrentDevice.SystemVersion = "10.3";
            try
            {
                using var screen = new ChatScreen();
                var toolbar = screen.Chat.View.Subviews.OfType<UIToolbar>().Single();
                // The toolbar's bottom constraint may name the toolbar as either item, so the sign
                // of its constant is flipped when the toolbar is second.
                var bottom = screen.Chat.View.Constraints.Single(c => c.FirstAttribute == NSLayoutAttribute.Bottom && (c.FirstItem == toolbar || c.SecondItem == toolbar));
                screen.User(() => screen.Input.InputTextView.BecomeFirstResponder());
                // How far the toolbar's bottom lies below the view's.
                Assert.Equal(-336, bottom.FirstItem == toolbar ? bottom.Constant : -bottom.Constant);
            }
            finally
            {
                UIDevice.CurrentDevice.SystemVersion = "17.0";
            }
        }

        [Fact]
        public void StatusBarStyleFollowsTheHeaderColour()
        {
            // Built from an empty config and never presented, so only the status-bar choice is
            // exercised.
            var chat = new TalvoNixEmbeddedChatViewController("{}");
            var header = TalvoNixConfigManagerUI.HeaderBackgroundColor;
            // The default header colour gives light content, light grey (240) gives dark content,
            // and dark grey (60) gives light again; the static colour is restored in finally.
            Assert.Equal(UIStatusBarStyle.LightContent, chat.PreferredStatusBarStyle());
            TalvoNixConfigManagerUI.HeaderBackgroundColor = (240, 240, 240);
            try
            {
                Assert.Equal(UIStatusBarStyle.DarkContent, chat.PreferredStatusBarStyle());
                TalvoNixConfigManagerUI.HeaderBackgroundColor = (60, 60, 60);
                Assert.Equal(UIStatusBarStyle.LightContent, chat.PreferredStatusBarStyle());
            }
            finally
            {
                TalvoNixConfigManagerUI.HeaderBackgroundColor = header;
            }
        }

        [Fact]
        public async Task CellsShowTheAgentOnIncomingRowsAndUnderlineAndOpenLinks()
        {
            var outgoing = new TalvoNixOutgoingCell(UITableViewCellStyle.Default, "Outgoing") { Message = new TalvoNixMessage(TalvoNixMessageType.Outgoing, "no links", "", "1", false) };
            const string text = "See https://a.example/x and www.b.example now";
            var incoming = new TalvoNixIncomingCell(UITableViewCellStyle.Default, "Incoming") { Message = new TalvoNixMessage(TalvoNixMessageType.Incoming_Human, text, "Sam", "2", false) };

            // An outgoing cell has no agent label and no logo circle, while an incoming one shows
            // the agent name and a logo.
            Assert.DoesNotContain(outgoing.AgentLabel, outgoing.ContentView.Subviews);
            Assert.Null(outgoing.AgentLogoCircle);
            Assert.Contains(incoming.AgentLabel, incoming.ContentView.Subviews);
            Assert.Equal("Sam", incoming.AgentLabel.Text);
            Assert.NotNull(incoming.AgentLogoCircle);

            var attributed = incoming.MessageLabel.AttributedText;
            Assert.NotNull(attributed.GetAttribute(UIStringAttributeKey.UnderlineStyle, text.IndexOf("www"), out var range));
            Assert.Equal((text.IndexOf("www"), "www.b.example".Length), ((int)range.Location, (int)range.Length));
            Assert.Null(attributed.GetAttribute(UIStringAttributeKey.UnderlineStyle, 0, out _));

            Assert.Equal("open https://a.example/x\nopen http://www.b.example\n", await TestServer.Printed(() => { incoming.MessageLabel.Tap(); return Task.CompletedTask; }));
            Assert.Equal("", await TestServer.Printed(() => { outgoing.MessageLabel.Tap(); return Task.CompletedTask; }));

            // A reused cell shows the new message as a fresh cell would, and opens its link once.
            var again = new TalvoNixMessage(TalvoNixMessageType.Incoming_AI, "Also at www.c.example", "Evo", "3", false);
            incoming.Message = again;
            var fresh = new TalvoNixIncomingCell(UITableViewCellStyle.Default, "Incoming") { Message = again };
            // Setting Message again on a used cell must leave the same subview and constraint
            // counts as a fresh cell, so views and constraints do not pile up.
            Assert.Equal((fresh.ContentView.Subviews.Length, fresh.ContentView.Constraints.Length), (incoming.ContentView.Subviews.Length, incoming.ContentView.Constraints.Length));
            Assert.Equal("open http://www.c.example\n", await TestServer.Printed(() => { incoming.MessageLabel.Tap(); return Task.CompletedTask; }));
        }

        [Fact]
        public void SpokenTextIsSentOnceTwoSecondsAfterTheLastResult()
        {
            using var screen = new ChatScreen();
            // The keyboard button switches to mic mode, and words said before the mic tap are
            // picked up once recognition starts.
            screen.User(screen.KeyboardButton.Tap);
            AVAudioInputNode.Say("what is");
            screen.User(screen.Input.MicroPhoneButton.Tap);
            screen.Run(1);
            AVAudioInputNode.Say("my balance");
            screen.Run(1.5);
            // The last words came 1.5 s earlier, under the two-second wait, so nothing has been
            // sent yet.
            Assert.DoesNotContain(screen.Messages, message => message.IsCurrentUser);

            // The mic button reappearing marks the end of the session, by which point the joined
            // utterance is shown as one user row.
            Assert.True(screen.RunUntil(() => !screen.Input.MicroPhoneButton.Hidden, 3));
            Assert.Equal("what is my balance", screen.Messages.Single(message => message.IsCurrentUser).Text);
            screen.Run(2.5);
            // After 2.5 s more, Single checks that the utterance was posted exactly once.
            Assert.Single(screen.Posted(), message => message.Utterance == "what is my balance");
        }

        [Fact]
        public void SilenceForFiveSecondsSendsNothingAndShowsTheMicAgain()
        {
            using var screen = new ChatScreen();
            screen.User(screen.KeyboardButton.Tap);
            screen.User(screen.Input.MicroPhoneButton.Tap);
            Assert.True(screen.Input.MicroPhoneButton.Hidden);
            // At 4.5 s the mic is still hidden; it must reappear within the next two seconds, with
            // the speech wave hidden and no message added.
            screen.Run(4.5);
            Assert.True(screen.Input.MicroPhoneButton.Hidden);
            Assert.True(screen.RunUntil(() => !screen.Input.MicroPhoneButton.Hidden, 2));
            Assert.True(screen.Input.SpeechWave.Hidden);
            Assert.DoesNotContain(screen.Messages, message => message.IsCurrentUser);
        }

        [Fact]
        public void LeavingMicModeStopsRecognition()
        {
            using var screen = new ChatScreen();
            screen.User(screen.KeyboardButton.Tap);
            screen.User(screen.Input.MicroPhoneButton.Tap);
            screen.User(screen.KeyboardButton.Tap);
            AVAudioInputNode.Say("hello");
            // Words said after leaving mic mode add no row within four seconds.
            screen.Run(4);
            Assert.DoesNotContain(screen.Messages, message => message.IsCurrentUser);

            // What was said is heard once recognition runs again, and the first session's
            // five-second timer does not end this one before it is sent.
            screen.User(screen.KeyboardButton.Tap);
            screen.User(screen.Input.MicroPhoneButton.Tap);
            Assert.True(screen.RunUntil(() => screen.Messages.Any(message => message.IsCurrentUser), 4));
        }

        [Fact]
        public void RepliesWhileClosedCountUntilReopened()
        {
            using var screen = new ChatScreen();
            Assert.True(screen.RunUntil(() => screen.Rows == 1));
            screen.Send("hello");
            screen.User(screen.CloseButton.Tap);
            Assert.Null(screen.Chat.PresentingViewController);
            // Both replies to "hello" arrive after closing and are counted; presenting again
            // resets the count to zero.
            Assert.True(screen.RunUntil(() => screen.Chat.countSinceMinimized == 2));
            screen.User(() => screen.Root.PresentViewController(screen.Chat, true, null));
            Assert.Equal(0, screen.Chat.countSinceMinimized);
        }

        [Fact]
        public void UpdatedTokenReachesTheServer()
        {
            using var screen = new ChatScreen();
            // The token is changed after construction, and the post for "hello" must carry it
            // instead of the config's token.
            screen.Chat.UpdateUserAuthToken("fresh-token");
            screen.Send("hello");
            Assert.True(screen.RunUntil(() => screen.Posted().Any(message => message.Utterance == "hello")));
            Assert.Equal("fresh-token", screen.Posted().Single(message => message.Utterance == "hello").Token);
        }
    }
}
