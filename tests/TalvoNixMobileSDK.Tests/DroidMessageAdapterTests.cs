/*
 * Checks the Android message adapter. Each Add notifies registered observers once. User rows have
 * no agent description, and assistant rows add the agent name and a name view with a background.
 * Text colours and background tints come from the static UI colour settings. The logo resource is
 * a static setting that each test assigns before building views, and an assistant row built while
 * it is 0 makes GetView throw.
 */
using System.Collections.Generic;
using Android.Content;
using Android.Content.Res;
using Android.Database;
using Android.Graphics;
using Android.Widget;
using Xunit;

namespace TalvoNix.Mobile.SDK.Tests
{
    public class DroidMessageAdapterTests
    {
        private class CountingObserver : DataSetObserver
        {
            public int Changes;

            public override void OnChanged() => Changes++;
        }

        /// <summary>
        /// Packs a configured (r, g, b) tuple with Color.Rgb so it can be compared with
        /// CurrentTextColor and the background tint.
        /// </summary>
        private static int Argb((int r, int g, int b) color) => Color.Rgb(color.r, color.g, color.b);

        /// <summary>
        /// The adapter gets its own list copied from the arguments, and a Context tied to the
        /// test's Resource type.
        /// </summary>
        private static TalvoNixDroidMessageAdapter Adapter(params TalvoNixMessage[] messages) =>
            new TalvoNixDroidMessageAdapter(new Context(typeof(Resource)), new List<TalvoNixMessage>(messages));

        [Fact]
        public void DrawsUserAndAssistantRowsFromTheirLayouts()
        {
            TalvoNixConfigManagerUI.AndroidLogoResource = Resource.Drawable.their_message;
            var adapter = Adapter();
            var observer = new CountingObserver();
            adapter.RegisterDataSetObserver(observer);
            adapter.Add(new TalvoNixMessage(TalvoNixMessageType.Outgoing, "hi", "", "1", false));
            adapter.Add(new TalvoNixMessage(TalvoNixMessageType.Incoming_Human, "hello", "Sam", "2", false));
            // Two Adds produce two OnChanged calls, one per message.
            Assert.Equal(2, observer.Changes);

            // No view is passed for reuse, so each row is built fresh.
            var user = adapter.GetView(0, null, null);
            var userBody = user.FindViewById<TextView>(Resource.Id.message_body);
            Assert.Null(user.FindViewById<TextView>(Resource.Id.agent_description));
            Assert.Equal(("hi", Argb(TalvoNixConfigManagerUI.UserMessageFontColor), Argb(TalvoNixConfigManagerUI.UserMessageBackgroundColor)),
                (userBody.Text, userBody.CurrentTextColor, userBody.Background.Tint));

            var assistant = adapter.GetView(1, null, null);
            var body = assistant.FindViewById<TextView>(Resource.Id.message_body);
            var description = assistant.FindViewById<TextView>(Resource.Id.agent_description);
            Assert.Equal(("Sam", Argb(TalvoNixConfigManagerUI.AssistantNameBelowMessageFontColor)), (description.Text, description.CurrentTextColor));
            Assert.Equal(("hello", Argb(TalvoNixConfigManagerUI.AssistantMessageFontColor), Argb(TalvoNixConfigManagerUI.AssistantMessageBackgroundColor)),
                (body.Text, body.CurrentTextColor, body.Background.Tint));
            Assert.NotNull(assistant.FindViewById<TextView>(Resource.Id.name).Background);
        }

        [Fact]
        public void AssistantRowWithoutALogoResourceThrows()
        {
            TalvoNixConfigManagerUI.AndroidLogoResource = 0;
            var adapter = Adapter(new TalvoNixMessage(TalvoNixMessageType.Incoming_AI, "hello", "Evo", "1", false));
            // The resource lookup fails only when the assistant row is drawn, not when the adapter
            // is created.
            Assert.Throws<Resources.NotFoundException>(() => adapter.GetView(0, null, null));
        }
    }
}
