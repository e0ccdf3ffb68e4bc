/*
 * A full-screen chat screen that lays out a header, a network warning strip, a message table and a
 * bottom input toolbar, then keeps itself in sync with a conversation service. A repeating
 * one-second timer drives the main loop: it posts the opening message until that post succeeds,
 * checks connectivity, fetches new messages and shows them after a short "typing" pause. Outgoing
 * text comes either from the text view or from on-device speech recognition. The speech path
 * streams microphone audio into a recognition request and uses timers to decide when the user has
 * stopped talking. The setup calls in ViewDidLoad must run in their given order, because each
 * view's constraints refer to views added by earlier calls.
 */
using Speech;
using System;
using System.Collections.Generic;
using AVFoundation;
using Foundation;
using Newtonsoft.Json;
using UIKit;
using Airbnb.Lottie;
using CoreGraphics;

namespace TalvoNix.Mobile.SDK
{
    /// <summary>
    /// Members are preserved so the linker keeps them, and the class is registered under a fixed
    /// Objective-C name so it can be found by that name at runtime.
    /// </summary>
    [Preserve(AllMembers = true)]
    [Register("TalvoNixEmbeddedChatViewController")]
    public class TalvoNixEmbeddedChatViewController : UIViewController
    {
        /// <summary>
        /// Holds every message shown in the table, in display order; row N of section 0 is built
        /// from entry N, and the same list instance is handed to the table source.
        /// </summary>
        private readonly List<TalvoNixMessage> _messages = new List<TalvoNixMessage>();
        /// <summary>
        /// Icon buttons set their title to an icon name such as "mic" and draw it with this font,
        /// sized to the current Title1 text style.
        /// </summary>
        private readonly UIFont _iconFont = UIFont.FromName("Material Icons", UIFontDescriptor.PreferredTitle1.PointSize);
        /// <summary>
        /// Static so that the field initializers of the labels below can use it as their text
        /// color.
        /// </summary>
        private static readonly UIColor _themeFontColor = UIColorHelper.ToUIColor(TalvoNixConfigManagerUI.HeaderFontColor);
        private UIButton _closeButton = new UIButton { TranslatesAutoresizingMaskIntoConstraints = false };
        private UIButton _keyboardButton = new UIButton { TranslatesAutoresizingMaskIntoConstraints = false };
        private TalvoNixChatInputView _chatInputView = new TalvoNixChatInputView { TranslatesAutoresizingMaskIntoConstraints = false };
        /// <summary>
        /// Starts true, so the first failed connectivity check counts as a change and scrolls the
        /// table.
        /// </summary>
        private bool previouslyConnectedToInternet = true;
        private readonly UILabel _typingLabel = new UILabel
        {
            TranslatesAutoresizingMaskIntoConstraints = false,
            Lines = 0,
            TextAlignment = UITextAlignment.Center,
            TextColor = _themeFontColor,
            Font = UIFont.PreferredCaption1
        };
        private readonly UILabel _networkIssueLabel = new UILabel
        {
            TranslatesAutoresizingMaskIntoConstraints = false,
            Lines = 0,
            TextAlignment = UITextAlignment.Center,
            TextColor = UIColor.White,
            BackgroundColor = UIColor.LightGray,
            Font = UIFont.PreferredCaption1
        };
        private readonly UITableView _tableView = new UITableView
        {
            TranslatesAutoresizingMaskIntoConstraints = false,
            AllowsSelection = false,
            SeparatorStyle = UITableViewCellSeparatorStyle.None,
            BackgroundColor = UIColorHelper.ToUIColor(TalvoNixConfigManagerUI.BackgroundColor)
        };
        private readonly UILabel _titleLabel = new UILabel
        {
            TranslatesAutoresizingMaskIntoConstraints = false,
            Lines = 0,
            PreferredMaxLayoutWidth = 220,
            Text = TalvoNixConfigManagerUI.AssistantHeader,
            TextAlignment = UITextAlignment.Center,
            TextColor = _themeFontColor,
            Font = UIFont.PreferredTitle2
        };
        private readonly UILabel _subheaderLabel = new UILabel
        {
            TranslatesAutoresizingMaskIntoConstraints = false,
            Lines = 0,
            PreferredMaxLayoutWidth = 220,
            Text = TalvoNixConfigManagerUI.AssistantSubheader,
            TextAlignment = UITextAlignment.Center,
            TextColor = _themeFontColor,
            Font = UIFont.PreferredFootnote
        };
        /// <summary>
        /// Fires once a second for the life of the controller and drives both the opening message
        /// and message polling.
        /// </summary>
        private NSTimer _pollingTimer;
        private UIButton MicrophoneButton => _chatInputView.MicroPhoneButton;
        private LOTAnimationView SpeechWave => _chatInputView.SpeechWave;
        private UIButton SendButton => _chatInputView.SendButton;
        private UITextView TextView => _chatInputView.InputTextView;
        /// <summary>
        /// True while the input bar shows the speech controls instead of the text view; toggled
        /// only by OnKeyboardClicked.
        /// </summary>
        private bool _isMicrophoneView;
        SFSpeechRecognizer _speechRecognizer;
        AVAudioEngine _audioEngine;
        SFSpeechAudioBufferRecognitionRequest _recognitionRequest;
        SFSpeechRecognitionTask _recognitionTask;
        /// <summary>
        /// Latest transcription from the recognizer, overwritten by each partial result and sent
        /// when speech is judged finished.
        /// </summary>
        string _recognizedString;
        /// <summary>
        /// Silence timer for speech input: five seconds before any result, then two seconds after
        /// each result; whichever fires calls DidFinishTalk.
        /// </summary>
        private NSTimer _timer;
        /// <summary>
        /// Counts incoming messages added while the screen is dismissed; reset to zero each time
        /// the screen appears again.
        /// </summary>
        public int countSinceMinimized = 0;
        /// <summary>
        /// Set by the close button and cleared in ViewDidAppear; while true, CheckForMessages
        /// increments countSinceMinimized.
        /// </summary>
        private bool isMinimized = false;

        NSObject _willShowToken;
        NSObject _willHideToken;
        ChatSource _chatSource;
        TalvoNixRestService talvoNixRestService;
        private TalvoNixConfigManagerService _abeConfigManagerService;
        UIToolbar _toolbar;
        /// <summary>
        /// The toolbar's bottom constraint is kept so the keyboard handlers can change its
        /// constant; the network label's height constraint is kept so it can be swapped for a new
        /// one.
        /// </summary>
        NSLayoutConstraint _toolbarBottomConstraint, networkIssueHeight;
        /// <summary>
        /// Guards the opening message; it stays true only once a post of that message reports
        /// success.
        /// </summary>
        bool firstMessageAttempted = false;

        /// <summary>
        /// Expects a JSON document describing the service configuration; the rest service is built
        /// from it and from the device's vendor identifier.
        /// </summary>
        public TalvoNixEmbeddedChatViewController(string serviceManagerJson)
        {
            _abeConfigManagerService = JsonConvert.DeserializeObject<TalvoNixConfigManagerService>(serviceManagerJson, TalvoNixJsonHelper.JsonSettings);
            talvoNixRestService = new TalvoNixRestService(_abeConfigManagerService, UIDevice.CurrentDevice.IdentifierForVendor.AsString());
        }

        /// <summary>
        /// Writes the token into the user object held by the rest service's configuration, so later
        /// requests carry it; that user object must already exist.
        /// </summary>
        public void UpdateUserAuthToken(string newToken)
        {
            talvoNixRestService._abeConfigManagerService.User.UserAuthToken = newToken;
        }

        /// <summary>
        /// Builds the whole screen once; speech objects are created inside a try so that a failure
        /// there still leaves a working text chat.
        /// </summary>
        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            ModalPresentationStyle = UIModalPresentationStyle.FullScreen;

            try
            {
                _speechRecognizer = new SFSpeechRecognizer();
                _audioEngine = new AVAudioEngine();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

            // Order matters: the network label anchors to the subheader, the table to the network
            // label, and the typing label to both the table and the input view inside the toolbar.
            SetupCloseButton();
            SetupTitleLabel();
            SetupNetworkIssueLabel();
            SetupToolbar();
            SetupTableView();
            SetupTypingLabel();
            SetupMicrophoneKeyboardButton();

            TextView.Started += OnTextViewStarted;
            TextView.Changed += OnTextChanged;

            // A tap anywhere on the root view ends editing, so the keyboard can be closed without
            // a dedicated button.
            View.AddGestureRecognizer(new UITapGestureRecognizer(() =>
            {
                DismissKeyboard();
            }));

            // Each tick first tries the opening message and then polls; SendFirstMessage returns
            // at once after a successful first post.
            _pollingTimer = NSTimer.CreateRepeatingScheduledTimer(1, e => {
                SendFirstMessage();

                CheckForMessages();
            });
        }

        /// <summary>
        /// Places the warning strip directly under the subheader, full width, and starts it
        /// collapsed so it takes no space.
        /// </summary>
        private void SetupNetworkIssueLabel()
        {
            View.AddSubview(_networkIssueLabel);
            _networkIssueLabel.Text = "Network issues. Please check your connection and try again.";
            // The label is added to the view before any constraint refers to it, since constraints
            // need both items in one view hierarchy.
            ChangeNetworkLabelHeight(hidden: true);

            // On iOS 11 and later the strip is pinned to the safe area edges; earlier versions pin
            // it to the raw view edges.
            if (UIDevice.CurrentDevice.CheckSystemVersion(11, 0))
            {
                var guide = View.SafeAreaLayoutGuide;
                _networkIssueLabel.TopAnchor.ConstraintEqualTo(_subheaderLabel.BottomAnchor, 0).Active = true;
                _networkIssueLabel.CenterXAnchor.ConstraintEqualTo(View.CenterXAnchor).Active = true;
                _networkIssueLabel.LeadingAnchor.ConstraintEqualTo(guide.LeadingAnchor).Active = true;
                _networkIssueLabel.TrailingAnchor.ConstraintEqualTo(guide.TrailingAnchor).Active = true;
            }
            else
            {
                var subheaderTopConstraint = NSLayoutConstraint.Create(_networkIssueLabel, NSLayoutAttribute.Top, NSLayoutRelation.Equal, _subheaderLabel, NSLayoutAttribute.Bottom, 1, 0);
                var centerConstraint = NSLayoutConstraint.Create(_networkIssueLabel, NSLayoutAttribute.CenterX, NSLayoutRelation.Equal, View, NSLayoutAttribute.CenterX, 1, 0);
                var leadingConstraint = NSLayoutConstraint.Create(_networkIssueLabel, NSLayoutAttribute.Leading, NSLayoutRelation.Equal, View, NSLayoutAttribute.Leading, 1, 0);
                var trailingConstraint = NSLayoutConstraint.Create(_networkIssueLabel, NSLayoutAttribute.Trailing, NSLayoutRelation.Equal, View, NSLayoutAttribute.Trailing, 1, 0);
                View.AddConstraints(subheaderTopConstraint, centerConstraint, leadingConstraint, trailingConstraint);
            }
        }

        /// <summary>
        /// Shows or hides the warning strip by replacing its height constraint rather than editing
        /// it, then forces an immediate layout pass.
        /// </summary>
        private void ChangeNetworkLabelHeight(bool hidden)
        {
            // For example, hidden true gives a 0-point strip and hidden false gives a 40-point
            // strip.
            float height = hidden ? 0 : 40;
            if (networkIssueHeight != null)
            {
                View.RemoveConstraint(networkIssueHeight);
            }
            // A constant-height constraint relates to no second item, hence the null item and
            // NoAttribute.
            networkIssueHeight = NSLayoutConstraint.Create(_networkIssueLabel, NSLayoutAttribute.Height, NSLayoutRelation.Equal, null, NSLayoutAttribute.NoAttribute, 1, height);
            View.AddConstraint(networkIssueHeight);
            View.SetNeedsUpdateConstraints();
            View.LayoutIfNeeded();
        }

        /// <summary>
        /// The typing label sits between the table and the input bar; its top and bottom
        /// constraints fix the gap in which the table ends.
        /// </summary>
        private void SetupTypingLabel()
        {
            View.AddSubview(_typingLabel);
            _typingLabel.Text = "Agent Typing...";
            _typingLabel.TextColor = UIColorHelper.ToUIColor(TalvoNixConfigManagerUI.AgentTypingFontColor);

            if (UIDevice.CurrentDevice.CheckSystemVersion(11, 0))
            {
                // The -20 offset lets the label overlap the last 20 points of the table.
                _typingLabel.TopAnchor.ConstraintEqualTo(_tableView.BottomAnchor, -20).Active = true;
                _typingLabel.CenterXAnchor.ConstraintEqualTo(View.CenterXAnchor).Active = true;
                _typingLabel.BottomAnchor.ConstraintEqualTo(_chatInputView.TopAnchor, 0).Active = true;
            }
            else
            {
                NSLayoutConstraint typingTopConstraint = NSLayoutConstraint.Create(_typingLabel, NSLayoutAttribute.Top, NSLayoutRelation.Equal, _tableView, NSLayoutAttribute.Bottom, 1, -20);
                NSLayoutConstraint typingCenterConstraint = NSLayoutConstraint.Create(_typingLabel, NSLayoutAttribute.CenterX, NSLayoutRelation.Equal, View, NSLayoutAttribute.CenterX, 1, 0);
                NSLayoutConstraint typingBottomConstraint = NSLayoutConstraint.Create(_typingLabel, NSLayoutAttribute.Bottom, NSLayoutRelation.Equal, _chatInputView, NSLayoutAttribute.Top, 1, 0);
                View.AddConstraints(typingTopConstraint, typingCenterConstraint, typingBottomConstraint);
            }
        }

        /// <summary>
        /// A light header color gets dark status bar text and any other color gets light text, so
        /// the status bar stays readable.
        /// </summary>
        public override UIStatusBarStyle PreferredStatusBarStyle()
        {
            if (UIColorHelper.IsLight(TalvoNixConfigManagerUI.HeaderBackgroundColor))
            {
                return UIStatusBarStyle.DarkContent;
            }
            return UIStatusBarStyle.LightContent;
        }

        /// <summary>
        /// Keyboard observers are registered on every appearance and disposed in ViewWillDisappear,
        /// so they are active only while the screen is on show.
        /// </summary>
        public override void ViewWillAppear(Boolean animated)
        {
            base.ViewWillAppear(animated);

            // The returned tokens are the only handle for removing these observers later.
            _willShowToken = UIKeyboard.Notifications.ObserveWillShow(KeyboardWillShowHandler);
            _willHideToken = UIKeyboard.Notifications.ObserveWillHide(KeyboardWillHideHandler);

            UpdateTableInsets();
            ScrollToBottom(false);
            // This is here so that the keyboard does not stay visible when they have
            // come back from a dismissed state.
            DismissKeyboard();
        }

        /// <summary>
        /// Returning to the screen clears the minimized state and its unread count, and reloads the
        /// table so every stored message is drawn.
        /// </summary>
        public override void ViewDidAppear(Boolean animated)
        {
            base.ViewDidAppear(animated);
            View.BackgroundColor = UIColorHelper.ToUIColor(TalvoNixConfigManagerUI.HeaderBackgroundColor);
            isMinimized = false;
            countSinceMinimized = 0;
            _tableView.ReloadData();
        }

        /// <summary>
        /// Disposes the tokens from ViewWillAppear; this assumes ViewWillAppear has run first so
        /// both tokens are set.
        /// </summary>
        public override void ViewWillDisappear(Boolean animated)
        {
            base.ViewWillDisappear(animated);
            DismissKeyboard();
            _willShowToken.Dispose();
            _willHideToken.Dispose();
        }

        /// <summary>
        /// Places a down-arrow icon button at the top-left that dismisses the chat.
        /// </summary>
        private void SetupCloseButton()
        {
            // The title is an icon name rendered by the icon font rather than visible text.
            _closeButton.SetTitle("arrow_downward", UIControlState.Normal);
            _closeButton.TitleLabel.Font = _iconFont;
            _closeButton.SetTitleColor(_themeFontColor, UIControlState.Normal);

            View.AddSubview(_closeButton);
            // On iOS 11 and later the button hugs the safe area top with a 10-point left inset;
            // earlier versions use a 10-point offset from the view's top and leading edges.
            if (UIDevice.CurrentDevice.CheckSystemVersion(11, 0))
            {
                var guide = View.SafeAreaLayoutGuide;
                _closeButton.TopAnchor.ConstraintEqualTo(guide.TopAnchor).Active = true;
                _closeButton.LeftAnchor.ConstraintEqualTo(guide.LeftAnchor, 10).Active = true;
            }
            else
            {
                var topCloseConstraint = NSLayoutConstraint.Create(_closeButton, NSLayoutAttribute.Top, NSLayoutRelation.Equal, View, NSLayoutAttribute.Top, 1, 10);
                var leadingCloseConstraint = NSLayoutConstraint.Create(_closeButton, NSLayoutAttribute.Leading, NSLayoutRelation.Equal, View, NSLayoutAttribute.Leading, 1, 10);
                View.AddConstraints(topCloseConstraint, leadingCloseConstraint);
            }

            _closeButton.TouchUpInside += OnCloseClicked;
        }

        /// <summary>
        /// The button at the top-right toggles between the text input and the speech input; its
        /// icon shows the mode it will switch to.
        /// </summary>
        private void SetupMicrophoneKeyboardButton()
        {
            _keyboardButton.SetTitle("mic", UIControlState.Normal);
            _keyboardButton.TitleLabel.Font = _iconFont;
            _keyboardButton.SetTitleColor(_themeFontColor, UIControlState.Normal);

            View.AddSubview(_keyboardButton);
            // Top-aligned with the close button so both icons sit on one line, 10 points in from
            // the trailing edge.
            var topKeyboardConstraint = NSLayoutConstraint.Create(_keyboardButton, NSLayoutAttribute.Top, NSLayoutRelation.Equal, _closeButton, NSLayoutAttribute.Top, 1, 0);
            var trailingKeyboardConstraint = NSLayoutConstraint.Create(_keyboardButton, NSLayoutAttribute.Trailing, NSLayoutRelation.Equal, View, NSLayoutAttribute.Trailing, 1, -10);
            View.AddConstraints(topKeyboardConstraint, trailingKeyboardConstraint);

            _keyboardButton.TouchUpInside += OnKeyboardClicked;
        }

        /// <summary>
        /// Centers the title on the close button's row and stacks the subheader under it; both must
        /// be added before the network label is set up.
        /// </summary>
        private void SetupTitleLabel()
        {
            View.AddSubview(_titleLabel);
            View.AddSubview(_subheaderLabel);

            if (UIDevice.CurrentDevice.CheckSystemVersion(11, 0))
            {
                _titleLabel.CenterXAnchor.ConstraintEqualTo(View.SafeAreaLayoutGuide.CenterXAnchor).Active = true;
                _titleLabel.CenterYAnchor.ConstraintEqualTo(_closeButton.CenterYAnchor).Active = true;
                _titleLabel.TopAnchor.ConstraintEqualTo(_closeButton.TopAnchor).Active = true;
            }
            else
            {
                var closeButtonTopConstraint = NSLayoutConstraint.Create(_titleLabel, NSLayoutAttribute.Top, NSLayoutRelation.Equal, _closeButton, NSLayoutAttribute.Top, 1, 0);
                var titleCenterConstraint = NSLayoutConstraint.Create(_titleLabel, NSLayoutAttribute.CenterX, NSLayoutRelation.Equal, View, NSLayoutAttribute.CenterX, 1, 0);
                View.AddConstraints(titleCenterConstraint, closeButtonTopConstraint);
            }

            if (UIDevice.CurrentDevice.CheckSystemVersion(11, 0))
            {
                _subheaderLabel.CenterXAnchor.ConstraintEqualTo(View.SafeAreaLayoutGuide.CenterXAnchor).Active = true;
                // The -10 offset pulls the subheader 10 points up into the title's bottom edge to
                // tighten the spacing.
                _subheaderLabel.TopAnchor.ConstraintEqualTo(_titleLabel.BottomAnchor, -10).Active = true;
            }
            else
            {
                var titleBottomConstraint = NSLayoutConstraint.Create(_subheaderLabel, NSLayoutAttribute.Top, NSLayoutRelation.Equal, _titleLabel, NSLayoutAttribute.Bottom, 1, -10);
                var subTitleCenterConstraint = NSLayoutConstraint.Create(_subheaderLabel, NSLayoutAttribute.CenterX, NSLayoutRelation.Equal, View, NSLayoutAttribute.CenterX, 1, 0);
                View.AddConstraints(subTitleCenterConstraint, titleBottomConstraint);
            }
        }
        /// <summary>
        /// Registers the two cell types, styles the table and places it under the network strip;
        /// its bottom is set by the typing label's constraints.
        /// </summary>
        private void SetupTableView()
        {
            _tableView.RegisterClassForCellReuse(typeof(TalvoNixIncomingCell), TalvoNixIncomingCell.CellId);
            _tableView.RegisterClassForCellReuse(typeof(TalvoNixOutgoingCell), TalvoNixOutgoingCell.CellId);
            _tableView.BackgroundColor = UIColorHelper.ToUIColor(TalvoNixConfigManagerUI.BackgroundColor);
            // A faint border plus a solid zero-radius shadow offset 4 points down draws a hard
            // line under the table.
            _tableView.Layer.BorderWidth = 1.0f;
            _tableView.Layer.BorderColor = UIColor.Black.ColorWithAlpha(.09f).CGColor;
            _tableView.Layer.ShadowColor = UIColor.Black.ColorWithAlpha(1f).CGColor;
            _tableView.Layer.ShadowOffset = new CGSize(0, 4);
            _tableView.Layer.ShadowOpacity = 1;
            _tableView.Layer.ShadowRadius = 0;

            View.AddSubview(_tableView);

            if (UIDevice.CurrentDevice.CheckSystemVersion(11, 0))
            {
                var guide = View.SafeAreaLayoutGuide;
                _tableView.TopAnchor.ConstraintEqualTo(_networkIssueLabel.BottomAnchor, 0).Active = true;
                _tableView.LeadingAnchor.ConstraintEqualTo(guide.LeadingAnchor).Active = true;
                _tableView.TrailingAnchor.ConstraintEqualTo(guide.TrailingAnchor).Active = true;
            }
            else
            {
                var leadingViewConstraint = NSLayoutConstraint.Create(_tableView, NSLayoutAttribute.Leading, NSLayoutRelation.Equal, View, NSLayoutAttribute.Leading, 1, 0);
                var trailingViewConstraint = NSLayoutConstraint.Create(_tableView, NSLayoutAttribute.Trailing, NSLayoutRelation.Equal, View, NSLayoutAttribute.Trailing, 1, 0);
                var topViewConstraint = NSLayoutConstraint.Create(_tableView, NSLayoutAttribute.Top, NSLayoutRelation.Equal, _networkIssueLabel, NSLayoutAttribute.Bottom, 1, 0);

                View.AddConstraints(leadingViewConstraint, trailingViewConstraint, topViewConstraint);
            }

            // The table source receives the same list the controller appends to, so
            // AddMessageToView's inserts have matching entries in that list.
            _chatSource = new ChatSource(_messages);

            _tableView.Source = _chatSource;
            _tableView.KeyboardDismissMode = UIScrollViewKeyboardDismissMode.OnDrag;
        }

        /// <summary>
        /// Builds the bottom bar that hosts the input view, pinned to the view's bottom so the
        /// keyboard handlers can lift it.
        /// </summary>
        private void SetupToolbar()
        {
            _toolbar = new UIToolbar() { TranslatesAutoresizingMaskIntoConstraints = false };
            _toolbar.BackgroundColor = UIColorHelper.ToUIColor(TalvoNixConfigManagerUI.HeaderBackgroundColor);
            _toolbar.LayoutIfNeeded();
            View.AddSubview(_toolbar);
            if (UIDevice.CurrentDevice.CheckSystemVersion(11, 0))
            {
                var guide = View.SafeAreaLayoutGuide;
                _toolbar.LeadingAnchor.ConstraintEqualTo(guide.LeadingAnchor).Active = true;
                _toolbar.TrailingAnchor.ConstraintEqualTo(guide.TrailingAnchor).Active = true;
                // Kept in a field because the keyboard handlers change its constant; a constant of
                // 0 keeps the toolbar flush with the view bottom.
                _toolbarBottomConstraint = _toolbar.BottomAnchor.ConstraintEqualTo(View.BottomAnchor);
                _toolbarBottomConstraint.Active = true;
            }
            else
            {
                var leadingViewConstraint = NSLayoutConstraint.Create(_toolbar, NSLayoutAttribute.Leading, NSLayoutRelation.Equal, View, NSLayoutAttribute.Leading, 1, 0);
                View.AddConstraint(leadingViewConstraint);
                var trailingViewConstraint = NSLayoutConstraint.Create(_toolbar, NSLayoutAttribute.Trailing, NSLayoutRelation.Equal, View, NSLayoutAttribute.Trailing, 1, 0);
                View.AddConstraint(trailingViewConstraint);
                _toolbarBottomConstraint = NSLayoutConstraint.Create(_toolbar, NSLayoutAttribute.Bottom, NSLayoutRelation.Equal, View, NSLayoutAttribute.Bottom, 1, 0);
                View.AddConstraint(_toolbarBottomConstraint);
            }

            // The input view fills the toolbar on both axes, so the toolbar's size follows the
            // input view's content.
            _toolbar.AddSubview(_chatInputView);
            _toolbar.AddConstraints(NSLayoutConstraint.FromVisualFormat(
                "H:|[chat_container_view]|",
                (NSLayoutFormatOptions)0,
                "chat_container_view", _chatInputView
            ));
            _toolbar.AddConstraints(NSLayoutConstraint.FromVisualFormat(
                "V:|[chat_container_view]|",
                (NSLayoutFormatOptions)0,
                "chat_container_view", _chatInputView
            ));

            SendButton.TouchUpInside += OnSendClicked;
            MicrophoneButton.TouchUpInside += StartSpeechToText;
        }

        /// <summary>
        /// Runs the toolbar move inside the keyboard's own animation duration and curve so both
        /// move together.
        /// </summary>
        private void KeyboardWillShowHandler(object sender, UIKeyboardEventArgs e)
        {
            // Zero delay keeps the toolbar motion in step with the keyboard.
            UIView.Animate(
                e.AnimationDuration,
                0,
                ConvertToAnimationOptions(e.AnimationCurve),
                () =>
                {
                    // The keyboard height is negated. Both constraints make toolbar bottom equal
                    // view bottom plus this constant, so the toolbar rises by the keyboard height.
                    _toolbarBottomConstraint.Constant = -UIKeyboard.BoundsFromNotification(e.Notification).Height;
                    _chatInputView.ToggleBottomSafeAreaBuffer(false);
                },
                null
            );
        }

        /// <summary>
        /// Moves the toolbar back to the bottom with the keyboard's timing and restores the input
        /// view's bottom safe area padding.
        /// </summary>
        private void KeyboardWillHideHandler(object sender, UIKeyboardEventArgs e)
        {
            UIView.Animate(
                e.AnimationDuration,
                0,
                ConvertToAnimationOptions(e.AnimationCurve),
                () =>
                {
                    // The padding is turned off while the keyboard is up, since the keyboard
                    // already covers the bottom safe area.
                    _chatInputView.ToggleBottomSafeAreaBuffer(isNeeded: true);
                    _toolbarBottomConstraint.Constant = 0;
                },
                null
            );
        }

        /// <summary>
        /// Ends editing on any subview, which hides the keyboard whichever control holds focus.
        /// </summary>
        private void DismissKeyboard()
        {
            View.EndEditing(true);
            View.ResignFirstResponder();
        }

        /// <summary>
        /// Pads the table's bottom by how far the toolbar overlaps it, so the last rows can scroll
        /// into view above the toolbar.
        /// </summary>
        private void UpdateTableInsets()
        {
            // For example, a table whose bottom edge is at 700 points and a toolbar whose top edge
            // is at 640 points gives a 60-point inset.
            nfloat bottomInset = _tableView.Frame.GetMaxY() - _toolbar.Frame.GetMinY();
            UIEdgeInsets insets = new UIEdgeInsets(0, 0, bottomInset, 0);
            _tableView.ContentInset = insets;
            _tableView.ScrollIndicatorInsets = insets;
        }

        /// <summary>
        /// Turns a keyboard animation curve into the matching animation option value.
        /// </summary>
        private UIViewAnimationOptions ConvertToAnimationOptions(UIViewAnimationCurve curve)
        {
            // Animation options keep the curve in bits 16 and up, so shifting by 16 maps curve 1
            // (ease in) to 65536, the CurveEaseIn option, and curve 0 (ease in and out) to 0.
            return (UIViewAnimationOptions)((int)curve << 16);
        }

        /// <summary>
        /// Clears the text view before sending so a second tap cannot resend it; the send button is
        /// then disabled because the text is empty.
        /// </summary>
        private void OnSendClicked(object sender, EventArgs e)
        {
            var text = TextView.Text;
            TextView.Text = string.Empty;
            UpdateSendButtonState();

            SendMessage(text, true, false);
        }

        /// <summary>
        /// Flips the input mode, swaps the input view's content and updates the button icon to the
        /// mode it would switch to next.
        /// </summary>
        private void OnKeyboardClicked(object sender, EventArgs e)
        {
            _isMicrophoneView = !_isMicrophoneView;
            _chatInputView.SwapView(_isMicrophoneView);

            if (_isMicrophoneView)
            {
                DismissKeyboard();
                _keyboardButton.SetTitle("keyboard", UIControlState.Normal);
            }
            else
            {
                StopRecordingAndRecognition();
                _keyboardButton.SetTitle("mic", UIControlState.Normal);
                MicrophoneButton.Hidden = true;
            }
        }

        /// <summary>
        /// Dismisses without animation and marks the screen minimized so messages arriving in the
        /// meantime are counted.
        /// </summary>
        private void OnCloseClicked(object sender, EventArgs e)
        {
            PresentingViewController.DismissModalViewController(false);
            isMinimized = true;
        }

        /// <summary>
        /// The outgoing message is shown at once with a fresh random id, so it is never taken for a
        /// duplicate, and the post starts only after it is on screen.
        /// </summary>
        private async void SendMessage(string utterance, bool addToView, bool isFirstMessage)
        {
            if (addToView)
            {
                AddMessageToView(TalvoNixMessageType.Outgoing, utterance, "", System.Guid.NewGuid().ToString(), false);
            }
            // The second argument is true when the configuration has no user object.
            await talvoNixRestService.PostConvoMessageAsync(utterance, (_abeConfigManagerService.User == null), isFirstMessage);
        }

        /// <summary>
        /// Posts the opening message once; the flag is set before the await so ticks arriving
        /// during the request skip it, then it takes the post's result.
        /// </summary>
        private async void SendFirstMessage()
        {
            if (!firstMessageAttempted)
            {
                firstMessageAttempted = true;
                // When the post returns false the flag goes back to false and the next timer tick
                // retries.
                firstMessageAttempted = await talvoNixRestService.PostConvoMessageAsync("FIRST_PLACEHOLDER_DEPRECATED", (_abeConfigManagerService.User == null), true);
            }
        }

        /// <summary>
        /// Checks connectivity, shows or hides the warning strip to match, and scrolls to the
        /// bottom whenever the state has changed since the last check.
        /// </summary>
        private bool IsConnectedToInternet()
        {
            var internetConnected = talvoNixRestService.CheckInternetConnection();
            // The argument means hidden, so a connected result hides the strip and a disconnected
            // result shows it.
            ChangeNetworkLabelHeight(internetConnected);
            if (internetConnected != previouslyConnectedToInternet)
            {
                ScrollToBottom(true);
            }
            previouslyConnectedToInternet = internetConnected;
            return internetConnected;
        }

        /// <summary>
        /// Gets called every 1 second, checking for new messages.
        /// </summary>
        private async void CheckForMessages()
        {
            // When offline, no fetch is made and the typing label is hidden.
            if (IsConnectedToInternet())
            {

                var messages = await talvoNixRestService.GetConvoAsync();
                if (messages != null && messages.Count > 0)
                {
                    // The typing label is shown for two seconds before the fetched batch is added,
                    // so incoming replies appear to be typed.
                    UIView.Animate(1, .0, UIViewAnimationOptions.CurveEaseIn, () =>
                    {
                        _typingLabel.Hidden = false;
                    },
                    null);
                    // A one-shot two-second timer adds the whole batch at once; each message's id
                    // goes to AddMessageToView, which drops ones already shown.
                    NSTimer.CreateScheduledTimer(2, e =>
                     {
                         _typingLabel.Hidden = true;
                         foreach (TalvoNixIncomingMessage message in messages)
                         {
                             AddMessageToView(message.Type, message.Message, message.AgentName, message.Id, message.IsIntroMessageFromAgent);
                             // Each fetched message counts toward countSinceMinimized while
                             // minimized, including ones AddMessageToView then drops as
                             // duplicates.
                             if (isMinimized)
                             {
                                 countSinceMinimized++;
                             }
                         }
                     });
                }
            }
            else
            {
                _typingLabel.Hidden = true;
            }
        }

        /// <summary>
        /// Adds a message unless one with the same id is already stored, and keeps at most one
        /// agent intro message; an added message goes to the end of the table.
        /// </summary>
        private void AddMessageToView(TalvoNixMessageType type, string text, string agentName, string id, bool isIntroMessageFromAgent)
        {
            var message = new TalvoNixMessage(type, text, agentName, id, isIntroMessageFromAgent);
            // An id match is an exact string comparison; a duplicate changes nothing but still
            // triggers the layout pass below.
            var foundOldMessage = _messages.FindAll((TalvoNixMessage foundMessage) => foundMessage.Id == id);
            if (foundOldMessage.Count == 0)
            {
                // A second intro message is dropped even when its id is new.
                if (message.IsIntroMessageFromAgent)
                {
                    var foundIntro = _messages.FindAll((TalvoNixMessage foundMessage) => foundMessage.IsIntroMessageFromAgent);
                    if (foundIntro.Count > 0)
                    {
                        // we have already printed the intro message, dont print it again
                        return;
                    }
                }
                _messages.Add(message);
            
                // The new row index is the last list position; with three messages already stored,
                // the new one becomes row 3.
                var indexPath = NSIndexPath.FromRowSection(_messages.Count - 1, 0);
                _tableView.InsertRows(new[] { indexPath }, UITableViewRowAnimation.None);
                ScrollToBottom(true);
            }
            View.LayoutIfNeeded();
        }

        private void OnTextViewStarted(object sender, EventArgs e)
        {
            ScrollToBottom(true);
        }

        private void OnTextChanged(object sender, EventArgs e)
        {
            UpdateSendButtonState();
        }

        /// <summary>
        /// Enables sending only for text with at least one character that is not whitespace, so
        /// empty or blank messages cannot be sent by tap.
        /// </summary>
        private void UpdateSendButtonState()
        {
            SendButton.Enabled = !string.IsNullOrWhiteSpace(TextView.Text);
        }

        /// <summary>
        /// Scrolls so the last row rests at the bottom of the table; does nothing when the table
        /// has no section or no rows.
        /// </summary>
        private void ScrollToBottom(bool animated)
        {
            if (_tableView.NumberOfSections() == 0 || _tableView.NumberOfRowsInSection(0) == 0)
            {
                return;
            }

            // With five rows the target is row 4; the Max keeps the index at zero or above.
            var indexPath = NSIndexPath.FromRowSection(NMath.Max(0, _tableView.NumberOfRowsInSection(0) - 1), 0);
            _tableView.ScrollToRow(indexPath, UITableViewScrollPosition.Bottom, animated);
        }

        /// <summary>
        /// Swaps the microphone button for the wave animation and starts a fresh recognition
        /// session, stopping any session still running first.
        /// </summary>
        private async void StartSpeechToText(object sender, EventArgs e)
        {
            MicrophoneButton.Hidden = true;
            SpeechWave.Hidden = false;

            try
            {
                // A running engine means a session is already active, and it is stopped before a
                // new tap is installed on the same bus.
                if (_audioEngine.Running)
                {
                    this.StopRecordingAndRecognition();
                }

                StartRecordingAndRecognizing();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Ends a speech session: stops the silence timer and the engine, optionally sends the last
        /// transcription, and restores the speech controls.
        /// </summary>
        private async void DidFinishTalk(bool sendMessage)
        {
            if (_timer != null)
            {
                _timer.Invalidate();
                _timer = null;
            }

            if (_audioEngine.Running)
            {
                StopRecordingAndRecognition();
            }

            // The send path is taken only from the two-second timer set after a result, so a
            // message is sent only when some speech was recognized.
            if (sendMessage)
            {
                SendMessage(_recognizedString, true, false);
            }

            // The microphone button comes back only if the user is still in speech mode; the wave
            // is hidden either way.
            if (_isMicrophoneView)
            {
                MicrophoneButton.Hidden = false;
            }
            SpeechWave.Hidden = true;
        }

        /// <summary>
        /// Sets up the audio session, streams microphone buffers into a new recognition request and
        /// starts the recognizer task that updates the transcription.
        /// </summary>
        private void StartRecordingAndRecognizing()
        {
            try
            {
                // If no speech result arrives within five seconds, this ends the session without
                // sending. Any result replaces this timer before it fires. A timer left from an
                // earlier session is stopped so that it cannot end this one.
                _timer?.Invalidate();
                _timer = NSTimer.CreateRepeatingScheduledTimer(5, e => {
                    DidFinishTalk(false);
                });

                // A task left from an earlier session is cancelled so that only one task feeds
                // _recognizedString.
                if (_recognitionTask != null)
                {
                    _recognitionTask.Cancel();
                    _recognitionTask = null;
                }

                // Play-and-record with output forced to the speaker allows recording while keeping
                // sound on the loudspeaker rather than the earpiece.
                var audioSession = AVAudioSession.SharedInstance();
                var err = audioSession.SetCategory(AVAudioSessionCategory.PlayAndRecord);
                audioSession.SetMode(AVAudioSession.ModeDefault, out err);
                err = audioSession.SetActive(true, AVAudioSessionSetActiveOptions.NotifyOthersOnDeactivation);
                audioSession.OverrideOutputAudioPort(AVAudioSessionPortOverride.Speaker, out err);

                _recognitionRequest = new SFSpeechAudioBufferRecognitionRequest();

                var inputNode = _audioEngine.InputNode;

                if (inputNode != null)
                {
                    var recordingFormat = inputNode.GetBusOutputFormat(0);
                    // Buffers of 1024 frames from input bus 0 are appended to the current request;
                    // the null check lets buffers arriving after the request is cleared be
                    // dropped.
                    inputNode.InstallTapOnBus(0, 1024, recordingFormat, (buffer, when) => {
                        _recognitionRequest?.Append(buffer);
                    });

                    _audioEngine.Prepare();
                    _audioEngine.StartAndReturnError(out err);

                    // Every result, partial or not, replaces the transcription and restarts a
                    // two-second timer, so speech counts as finished after two seconds with no new
                    // result.
                    _recognitionTask = _speechRecognizer.GetRecognitionTask(_recognitionRequest, (result, error) => {
                        var isFinal = false;
                        if (result != null)
                        {
                            _recognizedString = result.BestTranscription.FormattedString;
                            _timer.Invalidate();
                            _timer = null;
                            // The new timer calls DidFinishTalk(true), which sends the
                            // transcription once it fires.
                            _timer = NSTimer.CreateRepeatingScheduledTimer(2, (e) => {
                                DidFinishTalk(true);
                            });
                        }

                        // A recognizer error stops the session without sending.
                        if (error != null || isFinal)
                        {
                            StopRecordingAndRecognition();
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Tears down a session only while the engine is running: stops audio, removes the tap,
        /// cancels the task and ends the request.
        /// </summary>
        private void StopRecordingAndRecognition()
        {
            try
            {
                if (_audioEngine.Running)
                {
                    _audioEngine.Stop();
                    // Removes the tap that StartRecordingAndRecognizing installed on bus 0, so a
                    // later session can install a new one.
                    _audioEngine.InputNode.RemoveTapOnBus(0);

                    if (_recognitionTask != null)
                    {
                        _recognitionTask.Cancel();
                    }
                    _recognitionRequest.EndAudio();
                    // Clearing the request makes any late tap callback skip appending through its
                    // null check.
                    _recognitionRequest = null;
                    _recognitionTask = null;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }
    }
}
