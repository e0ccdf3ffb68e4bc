/*
 * A chat input bar that switches between two modes. Text mode shows a self-sizing text view and a
 * send icon button. Microphone mode shows a large round mic button and a label for recognized
 * speech. The constructor builds every view, adds them in z-order and then constrains them. A
 * looping sound-wave animation is created hidden, and SwapView only ever hides it. The text view
 * fakes a placeholder: light-gray "Your Request" is cleared when editing starts and restored when
 * editing ends with the field empty.
 */
using System;
using Airbnb.Lottie;
using CoreGraphics;
using Foundation;
using UIKit;
using Speech;

namespace TalvoNix.Mobile.SDK
{
    public class TalvoNixChatInputView : UIView
    {

        private static readonly UIColor InputBackgroundColor = UIColor.FromRGB(241, 241, 242);
        private static readonly UIColor InputBorderColor = UIColor.FromRGB(200, 200, 205);
        public UITextView InputTextView { get; private set; }
        public LOTAnimationView SpeechWave;
        public UILabel RecognizedSpeechLabel { get; private set; }
        public UIButton SendButton { get;  private set; }
        public UIButton MicroPhoneButton { get; private set;  }

        private bool _isAuthorized = false;

        /// <summary>
        /// Titles such as "send" and "mic" are drawn by the Material Icons font as icons. The size
        /// is 1.2 times the Title1 text style, so a 28-point Title1 gives 33.6.
        /// </summary>
        private readonly UIFont _iconFont = UIFont.FromName("Material Icons", (float)(UIFontDescriptor.PreferredTitle1.PointSize * 1.2));

        public TalvoNixChatInputView()
        {

            TranslatesAutoresizingMaskIntoConstraints = false;


            InputTextView = new UITextView
            {
                TranslatesAutoresizingMaskIntoConstraints = false,
                BackgroundColor = InputBackgroundColor
            };

            InputTextView.ScrollIndicatorInsets = new UIEdgeInsets(5, 0, 5, 0);
            InputTextView.TextContainerInset = new UIEdgeInsets(10, 10, 6, 4);
            // With scrolling off, the text view sizes itself to its text, so it grows line by line
            // within the 40–300 point height limits set in SetConstraints.
            InputTextView.ScrollEnabled = false;
            InputTextView.UserInteractionEnabled = true;
            InputTextView.Font = UIFont.SystemFontOfSize(18);
            InputTextView.TextAlignment = UITextAlignment.Natural;
            InputTextView.ContentMode = UIViewContentMode.Redraw;
            InputTextView.ReturnKeyType = UIReturnKeyType.Default;
            // Light gray marks the placeholder state. The Started handler tests this color, not
            // the text, to decide whether to clear the field.
            InputTextView.TextColor = UIColor.LightGray;
            InputTextView.Text = "Your Request";
            InputTextView.AutocorrectionType = UITextAutocorrectionType.No;

            InputTextView.Started += (object e, EventArgs p) =>
            {
                if (InputTextView.TextColor == UIColor.LightGray)
                {
                    InputTextView.Text = "";
                    InputTextView.TextColor = UIColor.Black;
                }
            };

            InputTextView.Ended += (object e, EventArgs p) =>
            {
                ResetInputPlaceholder();
            };


            // Each edit reruns layout so the height follows the text. Past 150 characters,
            // scrolling turns on and the view no longer sizes itself to its content.
            InputTextView.Changed += (object e, EventArgs p) =>
            {
                    SetNeedsUpdateConstraints();
                    LayoutIfNeeded();

                    InputTextView.ScrollEnabled = InputTextView.Text.Length > 150;
                };

            this.InputTextView.Layer.BorderColor = InputBorderColor.CGColor;
            this.InputTextView.Layer.BorderWidth = 0.5f;
            this.InputTextView.Layer.CornerRadius = 5;

            InputTextView.TextContainer.MaximumNumberOfLines = 5;


            BackgroundColor = UIColor.White;

            this.SendButton = new UIButton
            {
                TranslatesAutoresizingMaskIntoConstraints = false,
                Font = _iconFont
            };

            // Starts disabled, so it shows the disabled title color from the config.
            this.SendButton.Enabled = false;
            this.SendButton.SetTitle("send", UIControlState.Normal);

            this.SendButton.SetTitleColor(TalvoNixConfigManagerUI.SendButtonEnabledFontColor.ToUIColor(), UIControlState.Normal);
            this.SendButton.SetTitleColor(TalvoNixConfigManagerUI.SendButtonDisabledFontColor.ToUIColor(), UIControlState.Disabled);


            // Hidden until SwapView switches to microphone mode. The two constraints below center
            // it in the whole input view.
            this.MicroPhoneButton = new UIButton
            {
                TranslatesAutoresizingMaskIntoConstraints = false,
                Font = _iconFont,
                Hidden = true
            };

            this.MicroPhoneButton.SetTitle("mic", UIControlState.Normal);
            this.MicroPhoneButton.SetTitleColor(TalvoNixConfigManagerUI.LargeMicrophoneButtonFontColor.ToUIColor(), UIControlState.Normal);

            // Created here but added only after AddSubviews, since a constraint can join only
            // views in one hierarchy.
            NSLayoutConstraint centerX = NSLayoutConstraint.Create(this.MicroPhoneButton, NSLayoutAttribute.CenterX,
                NSLayoutRelation.Equal, this, NSLayoutAttribute.CenterX, 1f, 0f);

            NSLayoutConstraint centerY = NSLayoutConstraint.Create(this.MicroPhoneButton, NSLayoutAttribute.CenterY,
                NSLayoutRelation.Equal, this, NSLayoutAttribute.CenterY, 1f, 0f);

            // A 60-point filled circle from CircleImage gives the mic button its round background.
            this.MicroPhoneButton.SetBackgroundImage(CircleImage(60, TalvoNixConfigManagerUI.LargeMicrophoneButtonBackgroundColor.ToUIColor(), false), UIControlState.Normal);



            // Zero lines lets recognized text wrap over any number of lines. Like the mic button,
            // it starts hidden.
            RecognizedSpeechLabel = new UILabel
            {
                TranslatesAutoresizingMaskIntoConstraints = false,
                Lines = 0,
               
                TextAlignment = UITextAlignment.Center,
                Hidden = true,
                
                
            };
         
            // Subview order sets z-order, and the mic button is on top. SetConstraints must run
            // after this line because it references these views and SpeechWave, which
            // AddSoundWaveAnimation creates.
            AddSubviews(this.InputTextView, this.SendButton, AddSoundWaveAnimation(), this.RecognizedSpeechLabel,this.MicroPhoneButton);
            AddConstraints(centerX, centerY);
            SetConstraints();
        }

        /// <summary>
        /// Renders a filled circle of the given diameter at the screen's scale (scale 0), so it
        /// stays sharp. With opaque false, the corners outside the circle stay transparent. The
        /// image is taken before EndImageContext closes the context.
        /// </summary>
        public UIImage CircleImage(nfloat diameter, UIColor color, bool opaque = false)
        {
            CGRect rect = new CGRect(0, 0, diameter, diameter);
            UIGraphics.BeginImageContextWithOptions(rect.Size, opaque, 0);
            CGContext context = UIGraphics.GetCurrentContext();
            context.SaveState();
            context.SetFillColor(color.CGColor);
            context.FillEllipseInRect(rect);
            context.RestoreState();
            UIImage image = UIGraphics.GetImageFromCurrentImageContext();
            UIGraphics.EndImageContext();
            return image;
        }

        /// <summary>
        /// Restores the placeholder only when the text is null or empty, so typed text is kept.
        /// </summary>
        public void ResetInputPlaceholder()
        {
            if ((InputTextView.Text == null) | (InputTextView.Text == ""))
            {
                InputTextView.Text = "Your Request";
                InputTextView.TextColor = UIColor.LightGray;
            }
        }

        /// <summary>
        /// Loads the Lottie animation named "wave", loops it and starts it playing. It is pinned
        /// 100 points in from both sides and 25 from the top, then hidden; SetConstraints adds its
        /// bottom. The view is returned so the constructor can place it in the subview order.
        /// </summary>
        private LOTAnimationView AddSoundWaveAnimation()
        {
            
            SpeechWave = LOTAnimationView.AnimationNamed("wave");
            SpeechWave.ContentMode = UIViewContentMode.ScaleAspectFill;
            SpeechWave.ClipsToBounds = true;

            SpeechWave.LoopAnimation = true;
            SpeechWave.Play();
            SpeechWave.TranslatesAutoresizingMaskIntoConstraints = false;
            // Added here so that its constraints relate views in one hierarchy.
            AddSubview(SpeechWave);

            NSLayoutConstraint rightConstraint = NSLayoutConstraint.Create(SpeechWave, NSLayoutAttribute.Right, NSLayoutRelation.Equal, this, NSLayoutAttribute.Right, 1f, -100);
            NSLayoutConstraint leftConstraint = NSLayoutConstraint.Create(SpeechWave, NSLayoutAttribute.Left, NSLayoutRelation.Equal, this, NSLayoutAttribute.Left, 1f, 100f);


            AddConstraints(rightConstraint, leftConstraint);
            PinToTop(SpeechWave);

            SpeechWave.Hidden = true;

            return SpeechWave;
           

        }

        /// <summary>
        /// The text view sits 25 from the left, then a 15-point gap, then the 50-wide send button,
        /// then 15 from the right. The button is centered vertically on the text view. The speech
        /// label spans the width with 10-point margins. The text view and label are pinned 25 from
        /// the top, and their bottoms come from SetBottomConstraints.
        /// </summary>
        private void SetConstraints()
        {
            AddConstraints(NSLayoutConstraint.FromVisualFormat("H:|-25-[InputTextView]-15-[SendButton]-15-|", (NSLayoutFormatOptions)0,
                                                               "InputTextView", InputTextView, "SendButton", SendButton));

            AddConstraint(
                NSLayoutConstraint.Create(this.SendButton, NSLayoutAttribute.Width, NSLayoutRelation.Equal, null, NSLayoutAttribute.NoAttribute, 1.0f, 50));


            AddConstraints(NSLayoutConstraint.FromVisualFormat("H:|-10-[RecognizedSpeechLabel]-10-|", (NSLayoutFormatOptions)0,
                                                               "RecognizedSpeechLabel", RecognizedSpeechLabel));


            AddConstraint(NSLayoutConstraint.Create(this.SendButton, NSLayoutAttribute.CenterY, NSLayoutRelation.Equal, InputTextView, NSLayoutAttribute.CenterY, 1.0f, 0f));


            // Keeps the self-sizing text view between 40 and 300 points tall.
            AddConstraint(
                NSLayoutConstraint.Create(InputTextView, NSLayoutAttribute.Height, NSLayoutRelation.GreaterThanOrEqual, null, NSLayoutAttribute.NoAttribute, 1.0f, 40));

            AddConstraint(
                NSLayoutConstraint.Create(InputTextView, NSLayoutAttribute.Height, NSLayoutRelation.LessThanOrEqual, null, NSLayoutAttribute.NoAttribute, 1.0f, 300));

            AddConstraint(NSLayoutConstraint.Create(SpeechWave, NSLayoutAttribute.Bottom, NSLayoutRelation.Equal, this, NSLayoutAttribute.Bottom, 1.0f, -25));


            SetBottomConstraints();
            PinToTop(RecognizedSpeechLabel);
            PinToTop(InputTextView);
            CenterHorizontallyInView(RecognizedSpeechLabel);

        }

        /// <summary>
        /// Kept in fields so that ToggleBottomSafeAreaBuffer can change their constants after
        /// creation.
        /// </summary>
        private NSLayoutConstraint speechBottomConstraint;
        private NSLayoutConstraint inputTextViewBottomConstraint;


        /// <summary>
        /// Must run before any call to ToggleBottomSafeAreaBuffer, which reads these fields. It
        /// turns the bottom buffer on by default.
        /// </summary>
        private void SetBottomConstraints()
        {
            speechBottomConstraint = NSLayoutConstraint.Create(RecognizedSpeechLabel, NSLayoutAttribute.Bottom, NSLayoutRelation.Equal, this, NSLayoutAttribute.Bottom, 1, 0);
            inputTextViewBottomConstraint = NSLayoutConstraint.Create(InputTextView, NSLayoutAttribute.Bottom, NSLayoutRelation.Equal, this, NSLayoutAttribute.Bottom, 1, 0);

            AddConstraints(inputTextViewBottomConstraint, speechBottomConstraint);

            ToggleBottomSafeAreaBuffer(true);

        }
        private void CenterHorizontallyInView(UIView viewToCenter)
        {
            AddConstraint(NSLayoutConstraint.Create(viewToCenter, NSLayoutAttribute.CenterX, NSLayoutRelation.Equal, this, NSLayoutAttribute.CenterX, 1, 0));
        }

        private void PinToTop(UIView viewToPin)
        {

            AddConstraint(NSLayoutConstraint.Create(viewToPin, NSLayoutAttribute.Top, NSLayoutRelation.Equal, this, NSLayoutAttribute.Top, 1, 25));
        }

        /// <summary>
        /// The constants are negative because they place a child's bottom above this view's bottom:
        /// -45 leaves a 45-point gap and -25 a 25-point gap. When isNeeded is false, or below iOS
        /// 11, both views use 25.
        /// </summary>
        public void ToggleBottomSafeAreaBuffer(bool isNeeded)
        {
            if (isNeeded && UIDevice.CurrentDevice.CheckSystemVersion(11, 0))
            { //11.0+ devices without home buttons need to have a buffer to account for big swipe at the bottom that opens the control center
                inputTextViewBottomConstraint.Constant = -45;
                speechBottomConstraint.Constant = -45;
            }
            else
            {
                inputTextViewBottomConstraint.Constant = -25;
                speechBottomConstraint.Constant = -25;
            }
        }

        /// <summary>
        /// Microphone mode hides the text view and send button and shows the mic button with an
        /// empty speech label. Text mode hides the mic button, label and wave and shows the text
        /// controls again. Permission is requested on every switch to microphone mode.
        /// </summary>
        public void SwapView(bool isMicrophoneView)
        {
            if (isMicrophoneView)
            {

                AskForSpeechPermission();
                SendButton.Hidden = true;
               
                InputTextView.Hidden = true;
                MicroPhoneButton.Hidden = false;
               
                RecognizedSpeechLabel.Hidden = false;
                RecognizedSpeechLabel.Text = "";
        
             

            }
            else
            {
                MicroPhoneButton.Hidden = true;
                SpeechWave.Hidden = true;
                RecognizedSpeechLabel.Hidden = true;
               
                SendButton.Hidden = false;
                                
                InputTextView.Hidden = false;
             

            }


        }

        private void AskForSpeechPermission()
        {
            // Only the Authorized status sets the flag. Any other status leaves it unchanged, and
            // nothing here ever sets it back to false.
            SFSpeechRecognizer.RequestAuthorization((status) =>
            {
                switch (status)
                {
                  
                    case SFSpeechRecognizerAuthorizationStatus.Authorized:
                        _isAuthorized = true;
                        break;

                }
            });
        }
    }
}
