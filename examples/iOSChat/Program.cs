// The host app's part of an iOS chat: a root view controller presents the SDK's chat screen with
// the config named on the command line, and the main run loop runs. Each line of stdin is typed
// into the chat and sent once the greeting shows, or is one of the commands below; every new table row is printed as its
// cell shows it. The user's taps and typing are dispatched by the run loop, as on the device.
//   /say TEXT   switch to the microphone, say TEXT, tap the mic, wait until it is sent, switch back
//   /close      close the chat, wait a few seconds, print countSinceMinimized, present it again
//   /token NEW  UpdateUserAuthToken(NEW)
//   /tap N      tap row N's message label
using System;
using System.IO;
using System.Linq;
using AVFoundation;
using Foundation;
using TalvoNix.Mobile.SDK;
using UIKit;

namespace iOSChat
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var root = new UIViewController();
            var chat = new TalvoNixEmbeddedChatViewController(File.ReadAllText(args[0]));
            root.PresentViewController(chat, true, null);

            var table = chat.View.Subviews.OfType<UITableView>().Single();
            var input = chat.View.Subviews.OfType<UIToolbar>().Single().Subviews.OfType<TalvoNixChatInputView>().Single();
            var buttons = chat.View.Subviews.OfType<UIButton>().ToArray();
            UIButton closeButton = buttons[0], keyboardButton = buttons[1];
            TalvoNixBubbleCell Cell(int row) => (TalvoNixBubbleCell)table.CellAt(NSIndexPath.FromRowSection(row, 0));
            int printed = 0;
            void Run(double seconds, Func<bool> done = null)
            {
                for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end && done?.Invoke() != true;)
                {
                    NSRunLoop.Main.RunUntil(NSDate.FromTimeIntervalSinceNow(0.1));
                    for (; printed < table.NumberOfRowsInSection(0); printed++)
                    {
                        var cell = Cell(printed);
                        string agent = cell.ContentView.Subviews.Contains(cell.AgentLabel) ? cell.AgentLabel.Text + ": " : "";
                        Console.WriteLine($"[{printed}] {agent}{cell.MessageLabel.Text}");
                    }
                }
            }
            void User(Action action)
            {
                NSTimer.CreateScheduledTimer(0, timer => action());
                NSRunLoop.Main.RunUntil(NSDate.FromTimeIntervalSinceNow(0));
            }

            Run(10, () => printed > 0);
            for (string line; (line = Console.ReadLine()) != null; Run(1))
            {
                string[] command = line.Split(' ', 2);
                switch (command[0])
                {
                    case "/say":
                        User(keyboardButton.Tap);
                        AVAudioInputNode.Say(command[1]);
                        User(input.MicroPhoneButton.Tap);
                        Run(10, () => !input.MicroPhoneButton.Hidden);
                        User(keyboardButton.Tap);
                        break;
                    case "/close":
                        User(closeButton.Tap);
                        Run(4);
                        Console.WriteLine("countSinceMinimized: " + chat.countSinceMinimized);
                        User(() => root.PresentViewController(chat, true, null));
                        break;
                    case "/token":
                        chat.UpdateUserAuthToken(command[1]);
                        break;
                    case "/tap":
                        User(Cell(int.Parse(command[1])).MessageLabel.Tap);
                        break;
                    default:
                        User(() =>
                        {
                            input.InputTextView.BecomeFirstResponder();
                            input.InputTextView.InsertText(line);
                            input.SendButton.Tap();
                        });
                        break;
                }
            }
            Run(5);
        }
    }
}
