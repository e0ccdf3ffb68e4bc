// The host app's part of an Android chat: it reads the config named on the command line, sends
// the first message, then posts each line of stdin as the user's message and polls for replies
// once a second, printing every new row as the SDK's adapter draws it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Android.Content;
using Android.Database;
using Android.Widget;
using Newtonsoft.Json;
using TalvoNix.Mobile.SDK;

namespace DroidChat
{
    /// <summary>
    /// The host app's own resources: its logo.
    /// </summary>
    public static class HostResource
    {
        public static class Drawable
        {
            /// <summary>
            /// Main hands this id to TalvoNixConfigManagerUI.AndroidLogoResource. Because
            /// HostResource is one of the Context's resource tables, the id can be matched back to
            /// the field name logo and so to its file.
            /// </summary>
            public const int logo = 0x7f020100;
        }
    }

    public class RowPrinter : DataSetObserver
    {
        private readonly TalvoNixDroidMessageAdapter adapter;
        /// <summary>
        /// How many rows have been printed so far. Main only appends rows, so starting from this
        /// count on each change prints each new row exactly once.
        /// </summary>
        private int printed;

        public RowPrinter(TalvoNixDroidMessageAdapter adapter)
        {
            this.adapter = adapter;
        }

        public override void OnChanged()
        {
            // Prints the rows from printed up to Count: with 2 printed and 5 rows, rows 2, 3 and 4
            // go out and printed ends at 5.
            for (; printed < adapter.Count; printed++)
            {
                var row = adapter.GetView(printed, null, null);
                var description = row.FindViewById<TextView>(Resource.Id.agent_description);
                var body = row.FindViewById<TextView>(Resource.Id.message_body);
                // A row with no agent_description view is labelled my_message and shows an empty
                // name. A null Tint prints as nothing after the #.
                Console.WriteLine($"[{(description == null ? "my_message" : "their_message")}] {description?.Text}: {body.Text}" +
                    $"  (text #{body.CurrentTextColor:X8}, bubble #{body.Background.Tint:X8})");
            }
        }
    }

    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var config = JsonConvert.DeserializeObject<TalvoNixConfigManagerService>(File.ReadAllText(args[0]), TalvoNixJsonHelper.JsonSettings);
            var rest = new TalvoNixRestService(config, "droidchat-device");
            bool isAnonymous = config.User == null;
            TalvoNixConfigManagerUI.AndroidLogoResource = HostResource.Drawable.logo;
            var adapter = new TalvoNixDroidMessageAdapter(new Context(typeof(Resource), typeof(HostResource)), new List<TalvoNixMessage>());
            // Registered before any Add, so the first rows reach the printer.
            adapter.RegisterDataSetObserver(new RowPrinter(adapter));

            // Only this first post has an empty text and true as its last argument; the posts for
            // typed lines pass false.
            await rest.PostConvoMessageAsync("", isAnonymous, true);
            var lines = new BlockingCollection<string>();
            // Console.ReadLine blocks, so stdin is read on a pool thread and the poll loop below
            // never waits on input. CompleteAdding at end of input lets IsCompleted turn true once
            // the queue is drained.
            _ = Task.Run(() =>
            {
                for (string line; (line = Console.ReadLine()) != null;) lines.Add(line);
                lines.CompleteAdding();
            });
            for (DateTime? end = null; end == null || DateTime.Now < end; await Task.Delay(1000))
            {
                while (lines.TryTake(out string line))
                {
                    adapter.Add(new TalvoNixMessage(TalvoNixMessageType.Outgoing, line, "", Guid.NewGuid().ToString(), false));
                    await rest.PostConvoMessageAsync(line, isAnonymous, false);
                }
                foreach (var message in await rest.GetConvoAsync() ?? new List<TalvoNixIncomingMessage>())
                {
                    adapter.Add(new TalvoNixMessage(message.Type, message.Message, message.AgentName, message.Id, message.IsIntroMessageFromAgent));
                }
                // end stays null while input may still come. The first pass that finds stdin
                // closed and the queue empty sets it 3 seconds ahead, so replies to the last lines
                // are still polled for.
                end = end ?? (lines.IsCompleted ? DateTime.Now.AddSeconds(3) : (DateTime?)null);
            }
        }
    }
}
