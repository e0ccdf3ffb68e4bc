/*
 * Builds a chat view controller from the test server's config JSON and presents it over a root
 * controller. It then picks the table, input view, buttons and typing label out of the view tree.
 * Tests drive the screen only by pumping the main run loop. RunUntil checks a condition between 50
 * ms run-loop slices, and User queues an action on a zero-delay timer so it runs inside the loop.
 * Posted and Polls read the server's records under a lock on the server object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChannelConnector;
using Foundation;
using UIKit;

namespace TalvoNix.Mobile.SDK.Tests
{
    /// <summary>
    /// The chat screen presented by a host's root view controller, as iOSChat joins it, over the
    /// server stand-in. The user's actions are dispatched by the main run loop.
    /// </summary>
    public sealed class ChatScreen : IDisposable
    {
        public readonly TestServer Test = new TestServer();
        public readonly UIViewController Root = new UIViewController();
        public readonly TalvoNixEmbeddedChatViewController Chat;
        public readonly UITableView Table;
        public readonly TalvoNixChatInputView Input;
        public readonly UIButton CloseButton, KeyboardButton;
        public readonly UILabel TypingLabel;

        public ChatScreen()
        {
            Chat = new TalvoNixEmbeddedChatViewController(Test.ConfigJson());
            Root.PresentViewController(Chat, true, null);
            // Single throws unless exactly one table view is a direct subview, so a change in
            // layout fails construction here.
            Table = Chat.View.Subviews.OfType<UITableView>().Single();
            Input = Chat.View.Subviews.OfType<UIToolbar>().Single().Subviews.OfType<TalvoNixChatInputView>().Single();
            (CloseButton, KeyboardButton) = (Chat.View.Subviews.OfType<UIButton>().First(), Chat.View.Subviews.OfType<UIButton>().Last());
            TypingLabel = Chat.View.Subviews.OfType<UILabel>().Single(label => label.Text == "Agent Typing...");
        }

        public int Rows => (int)Table.NumberOfRowsInSection(0);

        public TalvoNixBubbleCell Cell(int row) => (TalvoNixBubbleCell)Table.CellAt(NSIndexPath.FromRowSection(row, 0));

        public List<TalvoNixMessage> Messages => Enumerable.Range(0, Rows).Select(row => Cell(row).Message).ToList();

        public List<PostedMessage> Posted()
        {
            // Taken under the same lock as Polls, and copied with ToList so the caller holds a
            // snapshot.
            lock (Test.Server)
            {
                return Test.Server.Messages.ToList();
            }
        }

        public int Polls()
        {
            lock (Test.Server)
            {
                return Test.Server.Requests.Count(request => request.Method == "GET");
            }
        }

        public bool RunUntil(Func<bool> done, double seconds = 8)
        {
            // The condition is checked before each slice and once more after the deadline, so a
            // success in the last slice still returns true.
            for (var end = DateTime.UtcNow.AddSeconds(seconds); !done() && DateTime.UtcNow < end;)
            {
                NSRunLoop.Main.RunUntil(NSDate.FromTimeIntervalSinceNow(0.05));
            }
            return done();
        }

        public void Run(double seconds) => RunUntil(() => false, seconds);

        public void User(Action action)
        {
            // A zero-delay timer followed by one zero-length run-loop pass makes the action run on
            // the main loop, as a touch would.
            NSTimer.CreateScheduledTimer(0, timer => action());
            NSRunLoop.Main.RunUntil(NSDate.FromTimeIntervalSinceNow(0));
        }

        public void Send(string text) => User(() =>
        {
            Input.InputTextView.BecomeFirstResponder();
            Input.InputTextView.InsertText(text);
            Input.SendButton.Tap();
        });

        public void Dispose() => Test.Dispose();
    }
}
