/*
 * Binds chat messages to an Android list view, inflating one of two row layouts depending on
 * whether the current user sent the message. Body text, link color and a tinted bubble background
 * come from each message's own RGB tuples through the shared color helper. Rows from others also
 * show the agent name and a logo taken from TalvoNixConfigManagerUI.
 */
using Android.Content;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using System.Collections.Generic;
using Android.Support.V7.Content.Res;
using Android.Support.V4.Graphics.Drawable;
using Android.Content.Res;
using Android.Graphics;

namespace TalvoNix.Mobile.SDK
{    
    public class TalvoNixDroidMessageAdapter : BaseAdapter<TalvoNixMessage>
    {
        /// <summary>
        /// The list is kept by reference, so Count and GetView see changes made through Add or by
        /// the caller; only Add notifies the view.
        /// </summary>
        public List<TalvoNixMessage> messages;
        private readonly Context context;
        private readonly TalvoNixDroidColorHelper colorHelper = new TalvoNixDroidColorHelper();

        public TalvoNixDroidMessageAdapter(Context context, List<TalvoNixMessage> messages)
        {
            this.messages = messages;
            this.context = context;
        }

        public void Add(TalvoNixMessage message)
        {
            this.messages.Add(message);
            // Without this notification the attached list view would not redraw to show the new
            // row.
            this.NotifyDataSetChanged();
        }

        public override int Count
        {
            get { return messages.Count; }
        }

        public override TalvoNixMessage this[int position]
        {
            get { return messages[position]; }
        }

        /// <summary>
        /// Ids are just positions, so an item's id shifts if earlier messages are removed.
        /// </summary>
        public override long GetItemId(int position)
        {
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            LayoutInflater inflater = (LayoutInflater) context.GetSystemService(Context.LayoutInflaterService);
            TalvoNixMessage message = messages[position];

            // The layout picked here decides which view ids exist below: my_message for the
            // current user, their_message otherwise.
            convertView = inflater.Inflate(message.IsCurrentUser ? Resource.Layout.my_message : Resource.Layout.their_message, null);
            
            // The agent description and logo lookups run only for their_message rows.
            if (!message.IsCurrentUser)
            {
                TextView agentDescriptionView = convertView.FindViewById<TextView>(Resource.Id.agent_description);
                agentDescriptionView.SetTextColor(colorHelper.ConvertColor(TalvoNixConfigManagerUI.AssistantNameBelowMessageFontColor));
                agentDescriptionView.Text = message.AgentName;

                TextView logoView = convertView.FindViewById<TextView>(Resource.Id.name);
                logoView.SetBackgroundDrawable(DrawableCompat.Wrap(AppCompatResources.GetDrawable(context, TalvoNixConfigManagerUI.AndroidLogoResource)));
            }

            TextView messageBodyView = convertView.FindViewById<TextView>(Resource.Id.message_body);

            messageBodyView.SetTextColor(colorHelper.ConvertColor(message.MessageFontColor));
            Drawable drawable = GetDrawableBackground(message.MessageBackgroundColor, message.IsCurrentUser ? Resource.Drawable.my_message : Resource.Drawable.their_message);
            
            messageBodyView.SetBackgroundDrawable(drawable);
            messageBodyView.Text = message.Text;

            // Links take the body text color instead of the theme's link color.
            messageBodyView.SetLinkTextColor(colorHelper.ConvertColor(message.MessageFontColor));
            
            
            return convertView;
        }

        /// <summary>
        /// Wraps the drawable resource with DrawableCompat so it can be tinted; for example, (255,
        /// 0, 0) gives a red bubble in the resource's shape.
        /// </summary>
        Drawable GetDrawableBackground((int r, int g, int b) color, int drawableId)
        {
            Drawable originalDrawable = AppCompatResources.GetDrawable(context, drawableId);
            Drawable wrappedDrawable = DrawableCompat.Wrap(originalDrawable);            
            DrawableCompat.SetTint(wrappedDrawable, colorHelper.ConvertColor(color));
            
            return wrappedDrawable;
                       
        }

    }
}
