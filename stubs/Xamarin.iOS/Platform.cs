// Stand-in for Xamarin.iOS' CoreGraphics, CoreAnimation, Speech and AVFoundation, and for the
// Airbnb.Lottie binding, as the chat screen uses them. Nothing is drawn or animated. The microphone
// and the speech recognizer are a device stand-in: what the user says is handed in with
// AVAudioInputNode.Say, and reaches the running audio engine's tap on the main run loop, where the
// recognition request turns it into a recognition result.
using System;
using System.Collections.Generic;
using Foundation;
using UIKit;

namespace CoreGraphics
{
    public struct CGSize
    {
        public nfloat Width, Height;

        public CGSize(nfloat width, nfloat height)
        {
            Width = width;
            Height = height;
        }
    }

    public struct CGRect
    {
        public nfloat X, Y, Width, Height;

        public CGRect(nfloat x, nfloat y, nfloat width, nfloat height)
        {
            (X, Y, Width, Height) = (x, y, width, height);
        }

        public CGSize Size => new CGSize(Width, Height);

        public nfloat GetMinY() => Y;

        public nfloat GetMaxY() => Y + Height;
    }

    public class CGColor : NSObject
    {
    }

    public class CGContext : NSObject
    {
        public void SaveState()
        {
        }

        public void RestoreState()
        {
        }

        public void SetFillColor(CGColor color)
        {
        }

        /// <summary>
        /// Draws nothing in this stub, unlike CoreGraphics, which fills the ellipse inside the
        /// rectangle in the current context; the save, restore and fill colour calls above also do
        /// nothing here.
        /// </summary>
        public void FillEllipseInRect(CGRect rect)
        {
        }
    }
}

namespace CoreAnimation
{
    public class CALayer : NSObject
    {
        public nfloat BorderWidth { get; set; }
        public CoreGraphics.CGColor BorderColor { get; set; }
        public nfloat CornerRadius { get; set; }
        public CoreGraphics.CGColor ShadowColor { get; set; }
        public CoreGraphics.CGSize ShadowOffset { get; set; }
        public float ShadowOpacity { get; set; }
        public nfloat ShadowRadius { get; set; }
    }
}

namespace Airbnb.Lottie
{
    public class LOTAnimationView : UIView
    {
        public bool LoopAnimation { get; set; }
        public bool IsAnimationPlaying { get; private set; }

        /// <summary>
        /// The name is ignored and an empty view comes back, whereas Lottie loads the named
        /// animation from the bundle.
        /// </summary>
        public static LOTAnimationView AnimationNamed(string animationName) => new LOTAnimationView();

        public void Play() => IsAnimationPlaying = true;
    }
}

namespace AVFoundation
{
    public enum AVAudioSessionCategory { Ambient, SoloAmbient, Playback, Record, PlayAndRecord }
    public enum AVAudioSessionSetActiveOptions : ulong { NotifyOthersOnDeactivation = 1 }
    public enum AVAudioSessionPortOverride { None, Speaker }

    public delegate void AVAudioNodeTapBlock(AVAudioPcmBuffer buffer, AVAudioTime when);

    public class AVAudioFormat : NSObject
    {
    }

    public class AVAudioTime : NSObject
    {
    }

    /// <summary>
    /// A buffer of what the microphone heard.
    /// </summary>
    public class AVAudioPcmBuffer : NSObject
    {
        internal string Speech;
    }

    public class AVAudioSession : NSObject
    {
        private static readonly AVAudioSession shared = new AVAudioSession();

        public static NSString ModeDefault { get; } = new NSString("AVAudioSessionModeDefault");

        public static AVAudioSession SharedInstance() => shared;

        /// <summary>
        /// Every session call here reports success and changes nothing, whereas AVAudioSession can
        /// fail and hand back an error.
        /// </summary>
        public NSError SetCategory(AVAudioSessionCategory category) => null;

        public bool SetMode(NSString mode, out NSError error)
        {
            error = null;
            return true;
        }

        public NSError SetActive(bool active, AVAudioSessionSetActiveOptions options) => null;

        public bool OverrideOutputAudioPort(AVAudioSessionPortOverride portOverride, out NSError error)
        {
            error = null;
            return true;
        }
    }

    public class AVAudioInputNode : NSObject
    {
        private static readonly Queue<string> spoken = new Queue<string>();
        private static AVAudioInputNode listening;
        private AVAudioNodeTapBlock tap;

        /// <summary>
        /// The user says these words into the microphone. They reach the tap of the running
        /// engine's input node, or wait until an engine runs.
        /// </summary>
        public static void Say(string words)
        {
            spoken.Enqueue(words);
            listening?.Hear();
        }

        internal void Listen(bool on)
        {
            listening = on ? this : listening == this ? null : listening;
            Hear();
        }

        private void Hear() => NSTimer.CreateScheduledTimer(0.1, timer =>
        {
            while (listening == this && tap != null && spoken.Count > 0)
            {
                tap(new AVAudioPcmBuffer { Speech = spoken.Dequeue() }, new AVAudioTime());
            }
        });

        public AVAudioFormat GetBusOutputFormat(nuint bus) => new AVAudioFormat();

        public void InstallTapOnBus(nuint bus, uint bufferSize, AVAudioFormat format, AVAudioNodeTapBlock tapBlock)
        {
            if (tap != null)
            {
                throw new InvalidOperationException("required condition is false: nullptr == Tap()");
            }
            tap = tapBlock;
        }

        public void RemoveTapOnBus(nuint bus) => tap = null;
    }

    public class AVAudioEngine : NSObject
    {
        public AVAudioInputNode InputNode { get; } = new AVAudioInputNode();
        public bool Running { get; private set; }

        public void Prepare()
        {
        }

        public bool StartAndReturnError(out NSError error)
        {
            error = null;
            Running = true;
            InputNode.Listen(true);
            return true;
        }

        public void Stop()
        {
            Running = false;
            InputNode.Listen(false);
        }
    }
}

namespace Speech
{
    public enum SFSpeechRecognizerAuthorizationStatus { NotDetermined, Denied, Restricted, Authorized }

    public class SFTranscription : NSObject
    {
        public string FormattedString { get; internal set; }
    }

    public class SFSpeechRecognitionResult : NSObject
    {
        public SFTranscription BestTranscription { get; } = new SFTranscription();
    }

    public class SFSpeechRecognitionRequest : NSObject
    {
        internal SFSpeechRecognitionTask Task;
    }

    public class SFSpeechAudioBufferRecognitionRequest : SFSpeechRecognitionRequest
    {
        public void Append(AVFoundation.AVAudioPcmBuffer audioPcmBuffer) => Task?.Hear(audioPcmBuffer.Speech);

        /// <summary>
        /// Does nothing here; in Speech, ending the audio lets the task finish with a final result.
        /// </summary>
        public void EndAudio()
        {
        }
    }

    /// <summary>
    /// Each buffer heard gives a partial result holding everything heard so far.
    /// </summary>
    public class SFSpeechRecognitionTask : NSObject
    {
        private readonly Action<SFSpeechRecognitionResult, NSError> resultHandler;
        private string heard;
        private bool cancelled;

        internal SFSpeechRecognitionTask(Action<SFSpeechRecognitionResult, NSError> resultHandler)
        {
            this.resultHandler = resultHandler;
        }

        internal void Hear(string words)
        {
            if (!cancelled)
            {
                heard = heard == null ? words : heard + " " + words;
                var result = new SFSpeechRecognitionResult();
                result.BestTranscription.FormattedString = heard;
                resultHandler(result, null);
            }
        }

        public void Cancel() => cancelled = true;
    }

    public class SFSpeechRecognizer : NSObject
    {
        /// <summary>
        /// The stand-in device has granted speech recognition.
        /// </summary>
        public static void RequestAuthorization(Action<SFSpeechRecognizerAuthorizationStatus> handler) => handler(SFSpeechRecognizerAuthorizationStatus.Authorized);

        public SFSpeechRecognitionTask GetRecognitionTask(SFSpeechRecognitionRequest request, Action<SFSpeechRecognitionResult, NSError> resultHandler) =>
            request.Task = new SFSpeechRecognitionTask(resultHandler);
    }
}
