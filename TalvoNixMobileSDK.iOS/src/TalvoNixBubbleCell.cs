/*
 * A table cell that draws one chat message as a rounded, shadowed bubble whose links are
 * underlined and open on tap. Setting Message rebuilds the cell each time. It clears the earlier
 * constraints and agent views, then adds the bubble and label. A message that is not outgoing also
 * gets an agent name and logo and sits on the left, while an outgoing bubble is pinned to the
 * right edge. Initialize creates the views but does not add them; the Message setter adds them and
 * lays them out. Subclasses only supply constructors and registration names.
 */
using System;
using System.Text.RegularExpressions;
using Foundation;
using UIKit;

namespace TalvoNix.Mobile.SDK
{
    public abstract class TalvoNixBubbleCell : UITableViewCell
    {
        /// <summary>
        /// Shared sizes in points. With these values BubblePadding is 10*2+25 = 45 and
        /// MessagePadding is 45+10 = 55. The derived fields are computed once when the type
        /// initializes, so assigning Padding later leaves them unchanged.
        /// </summary>
        public static float Padding = 10;
        public static float CircleDiameter = 25;
        public static float BubblePadding = Padding * 2 + CircleDiameter;
        public static float MessagePadding = BubblePadding + Padding;

        /// <summary>
        /// Initialize does not create this view. AddAgentOnlyItems makes a new one for each
        /// non-outgoing message, so it can be null when the setter runs, hence the null-conditional
        /// removal there.
        /// </summary>
        public UIImageView AgentLogoCircle;

        #region Properties

        public UIImageView BubbleImageView { get; private set; }

        public UILabel MessageLabel { get; private set; }

        public UILabel AgentLabel { get; private set; }

        TalvoNixMessage msg;
        public TalvoNixMessage Message
        {
            get { return msg; }
            set
            {
                msg = value;
                // A reused cell first drops the previous message's constraints, agent items and
                // tap handler.
                ContentView.RemoveConstraints(ContentView.Constraints);
                AgentLabel.RemoveFromSuperview();
                AgentLogoCircle?.RemoveFromSuperview();
                MessageLabel.GestureRecognizers = new UIGestureRecognizer[0];

                // A message flagged IsFirstMessage gets 22 points above its bubble and any other
                // message gets 2. The value is spliced into the vertical format strings of both
                // layouts.
                topPadding = msg.IsFirstMessage ? 22 : 2;
                // Views are added before any constraint names them, because UIKit rejects a
                // constraint between views that are not in one hierarchy.
                AddCommonItems();

                // Every type other than Outgoing is treated as coming from the agent: it gets the
                // name label and logo and is aligned left.
                if (msg.Type != TalvoNixMessageType.Outgoing)
                {
                    AddAgentOnlyItems();
                    AddAgentConstraints();
                }
                else
                {
                    AddUserConstraints();
                }

                AddCommonConstraints();
                // Applies the new constraints now instead of waiting for the next layout pass.
                LayoutIfNeeded();
            }
        }
        #endregion

        /// <summary>
        /// Builds the label's attributed text with each linkParser match underlined, styles the
        /// label and bubble from the message's colors, and adds both views to the content view.
        /// </summary>
        private void AddCommonItems()
        {
            //handle links
            attributedString = new NSMutableAttributedString(msg.Text);

            foreach (Match match in linkParser.Matches(msg.Text))
            {
                // Looks up the matched text in the mutable string to get the NSRange that the
                // attribute calls need.
                var range = attributedString.MutableString.LocalizedStandardRangeOfString(new NSString(match.Value));
                attributedString.AddAttribute(UIStringAttributeKey.UnderlineStyle, new NSNumber(true), range);
                attributedString.AddAttribute(UIStringAttributeKey.UnderlineStyle, new NSNumber(true), range);
            }

            MessageLabel.AttributedText = attributedString;
            // A tap anywhere on the label, not only on a link, calls TappedLabel.
            MessageLabel.AddGestureRecognizer(new UITapGestureRecognizer(() =>  TappedLabel()));
            // UILabel ignores touches by default, so the tap recognizer would never fire without
            // this.
            MessageLabel.UserInteractionEnabled = true;
            MessageLabel.TextColor = msg.MessageFontColor.ToUIColor();
            MessageLabel.BackgroundColor = msg.MessageBackgroundColor.ToUIColor();
            // A hugging priority above the default low value of 250 keeps the label, and so the
            // bubble around it, as narrow as its text.
            MessageLabel.SetContentHuggingPriority(252f, UILayoutConstraintAxis.Horizontal);
            BubbleImageView.Layer.CornerRadius = 10;
            BubbleImageView.BackgroundColor = msg.MessageBackgroundColor.ToUIColor();
            // The bubble handles no touches; only the label carries a tap recognizer.
            BubbleImageView.UserInteractionEnabled = false;

            // The shadow uses the bubble color at 25% alpha with full layer opacity, so that alpha
            // alone sets its strength. ClipsToBounds must stay false, or the shadow drawn outside
            // the bounds is cut off.
            BubbleImageView.Layer.ShadowColor = msg.MessageBackgroundColor.ToUIColor().ColorWithAlpha(0.25f).CGColor;
            BubbleImageView.Layer.ShadowOffset = new CoreGraphics.CGSize(0.0f, 2.0f);
            BubbleImageView.ClipsToBounds = false;
            BubbleImageView.Layer.ShadowOpacity = 1.0f;
            BubbleImageView.Layer.ShadowRadius = 6.0f;

            // The label is added after the bubble so that it draws on top of it.
            ContentView.AddSubviews(this.BubbleImageView, this.MessageLabel);
        }

        /// <summary>
        /// Opens every link found in the message, in order; a "www." link opens over http. A
        /// message with no links does nothing on tap.
        /// </summary>
        void TappedLabel()
        {
            foreach (Match match in linkParser.Matches(msg.Text))
            {
                UIApplication.SharedApplication.OpenUrl(new NSUrl(match.Value.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "http://" + match.Value : match.Value));
            }
        }

        /// <summary>
        /// Fills the agent name label and builds a fresh logo view with a light shadow in the
        /// header color, then adds both views. The Message setter removes them again before the
        /// next message is applied.
        /// </summary>
        private void AddAgentOnlyItems()
        {
            AgentLabel.Text = msg.AgentName;
            AgentLabel.TextColor = TalvoNixConfigManagerUI.AssistantNameBelowMessageFontColor.ToUIColor();
            AgentLabel.Font = UIFont.BoldSystemFontOfSize(UIFontDescriptor.PreferredSubheadline.PointSize);

            AgentLogoCircle = new UIImageView(UIImage.FromBundle("logo-for-talvonix")) { TranslatesAutoresizingMaskIntoConstraints = false };
            this.AgentLogoCircle.Layer.ShadowColor = TalvoNixConfigManagerUI.HeaderBackgroundColor.ToUIColor().ColorWithAlpha(0.15f).CGColor;
            this.AgentLogoCircle.Layer.ShadowOffset = new CoreGraphics.CGSize(0.0f, 2.0f);
            this.AgentLogoCircle.ClipsToBounds = false;
            this.AgentLogoCircle.Layer.ShadowOpacity = 1.0f;
            this.AgentLogoCircle.Layer.ShadowRadius = 2.0f;

            ContentView.AddSubviews(this.AgentLabel, this.AgentLogoCircle);
        }

        int topPadding;
        NSMutableAttributedString attributedString;

        readonly Regex linkParser = new Regex(@"\b(?:https?://|www\.)\S+\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Outgoing layout: the bubble starts topPadding below the top, ends 20 above the bottom
        /// and sits 10 from the right edge. It has no leading constraint, so its width follows the
        /// label.
        /// </summary>
        private void AddUserConstraints()
        {
            ContentView.AddConstraints(
                NSLayoutConstraint.FromVisualFormat("V:|-" + topPadding + "-[BubbleImageView]-20-|", (NSLayoutFormatOptions)0, "BubbleImageView", BubbleImageView));
            ContentView.AddConstraints(
                NSLayoutConstraint.FromVisualFormat("H:[BubbleImageView]-10-|", (NSLayoutFormatOptions)0, "BubbleImageView", BubbleImageView));
        }

        /// <summary>
        /// Agent layout: the 38×38 logo sits 10 from the left and directly below the bubble, and
        /// the bubble starts 2 to the right of the logo's column. The name label starts 10 right of
        /// the logo and 10 below the bubble.
        /// </summary>
        private void AddAgentConstraints()
        {
            ContentView.AddConstraints(
                NSLayoutConstraint.FromVisualFormat("V:|-" + topPadding + "-[BubbleImageView]-0-[CircleView]-|", (NSLayoutFormatOptions)0, "BubbleImageView", BubbleImageView, "CircleView", AgentLogoCircle));
            ContentView.AddConstraints(
                NSLayoutConstraint.FromVisualFormat("H:|-10-[CircleView]-2-[BubbleImageView]", (NSLayoutFormatOptions)0, "BubbleImageView", BubbleImageView, "CircleView", AgentLogoCircle));

            NSLayoutConstraint cHoriz = NSLayoutConstraint.Create(AgentLabel, NSLayoutAttribute.Left,
                NSLayoutRelation.Equal, AgentLogoCircle, NSLayoutAttribute.Right, 1, 10);

            NSLayoutConstraint cVert = NSLayoutConstraint.Create(AgentLabel, NSLayoutAttribute.Top,
                NSLayoutRelation.Equal, BubbleImageView, NSLayoutAttribute.Bottom, 1, 10);

            NSLayoutConstraint ccWidth = NSLayoutConstraint.Create(AgentLogoCircle, NSLayoutAttribute.Width,
                NSLayoutRelation.Equal, null, NSLayoutAttribute.NoAttribute, 1.0f, 38);
            NSLayoutConstraint ccHeight = NSLayoutConstraint.Create(AgentLogoCircle, NSLayoutAttribute.Height,
                NSLayoutRelation.Equal, null, NSLayoutAttribute.NoAttribute, 1.0f, 38);

            ContentView.AddConstraints(ccWidth, ccHeight, cHoriz, cVert);
        }

        /// <summary>
        /// Exported so that native creation through initWithStyle:reuseIdentifier: reaches this
        /// constructor.
        /// </summary>
        [Export("initWithStyle:reuseIdentifier:")]
        public TalvoNixBubbleCell(UITableViewCellStyle style, string reuseIdentifier) : base(style, reuseIdentifier)
        {
            Initialize();
        }

        // Parameterless constructors are required so instances can be
        // created by Xamarin.iOS. The Initialize method has the code
        // that you would typically place in an overridden constructor.
        public TalvoNixBubbleCell()
        {
            Initialize();
        }

        /// <summary>
        /// Used when the runtime wraps an existing native cell.
        /// </summary>
        public TalvoNixBubbleCell(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        /// <summary>
        /// Creates the bubble, message and agent views with autoresizing masks turned off, so only
        /// constraints position them. None of them is added to the content view here.
        /// </summary>
        public void Initialize()
        {
            BubbleImageView = new UIImageView { TranslatesAutoresizingMaskIntoConstraints = false };


            // Zero lines means unlimited lines, and text wraps at 250 points, so a long message
            // makes the bubble taller rather than wider.
            MessageLabel = new UILabel
            {
                TranslatesAutoresizingMaskIntoConstraints = false,
                Lines = 0,

                PreferredMaxLayoutWidth = 250

            };

            AgentLabel = new UILabel
            {
                TranslatesAutoresizingMaskIntoConstraints = false,
                Lines = 0,
                TextAlignment = UITextAlignment.Center
            };

            BackgroundColor = TalvoNixConfigManagerUI.BackgroundColor.ToUIColor();
            this.LayoutIfNeeded();
        }

        /// <summary>
        /// Mirrors the cell's selection state onto the bubble's Highlighted flag.
        /// </summary>
        public override void SetSelected(bool selected, bool animated)
        {
            base.SetSelected(selected, animated);

            BubbleImageView.Highlighted = selected;
        }

        /// <summary>
        /// Insets the label inside the bubble by 10 on the leading and trailing sides, 5 at the
        /// bottom and Padding/3 ≈ 3.3 at the top (float division). The bubble therefore takes its
        /// size from the label.
        /// </summary>
        private void AddCommonConstraints()
        {
            NSLayoutConstraint bubbleB = NSLayoutConstraint.Create(MessageLabel, NSLayoutAttribute.Bottom, NSLayoutRelation.Equal, BubbleImageView, NSLayoutAttribute.Bottom, 1, -Padding / 2);
            NSLayoutConstraint bubbleT = NSLayoutConstraint.Create(MessageLabel, NSLayoutAttribute.Top, NSLayoutRelation.Equal, BubbleImageView, NSLayoutAttribute.Top, 1, Padding / 3);

            NSLayoutConstraint bubbleL = NSLayoutConstraint.Create(MessageLabel, NSLayoutAttribute.Leading, NSLayoutRelation.Equal, BubbleImageView, NSLayoutAttribute.Leading, 1, Padding);
            NSLayoutConstraint bubbleR = NSLayoutConstraint.Create(MessageLabel, NSLayoutAttribute.Trailing, NSLayoutRelation.Equal, BubbleImageView, NSLayoutAttribute.Trailing, 1, -Padding);

            ContentView.AddConstraints(bubbleB, bubbleT, bubbleL, bubbleR);
        }
    }
}
