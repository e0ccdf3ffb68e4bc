// Stand-in for Xamarin.iOS' UIKit, as the chat screen uses it. Views and controls keep their state
// (text, colours, Hidden, Enabled, subviews, constraints); constraints are recorded, not solved,
// and nothing is drawn. Tap() stands in for the user's finger, BecomeFirstResponder and InsertText
// for typing, and the keyboard is shown and hidden with the text view that is being edited.
using System;
using System.Collections.Generic;
using System.Linq;
using CoreAnimation;
using CoreGraphics;
using Foundation;

namespace UIKit
{
    public enum UITextAlignment { Left, Center, Right, Justified, Natural }
    public enum UITableViewCellSeparatorStyle { None, SingleLine }
    public enum UITableViewCellStyle { Default, Value1, Value2, Subtitle }
    public enum UITableViewRowAnimation { Fade, Right, Left, Top, Bottom, None }
    public enum UITableViewScrollPosition { None, Top, Middle, Bottom }
    public enum UIScrollViewKeyboardDismissMode { None, OnDrag, Interactive }
    public enum UIModalPresentationStyle { FullScreen, PageSheet, FormSheet }
    public enum UIStatusBarStyle { Default, LightContent, BlackOpaque, DarkContent }
    public enum UIControlState { Normal = 0, Highlighted = 1, Disabled = 2, Selected = 4 }
    public enum UIViewAnimationCurve { EaseInOut, EaseIn, EaseOut, Linear }
    public enum UIViewAnimationOptions : ulong { CurveEaseInOut = 0, CurveEaseIn = 1 << 16, CurveEaseOut = 2 << 16, CurveLinear = 3 << 16 }
    public enum UIViewContentMode { ScaleToFill, ScaleAspectFit, ScaleAspectFill, Redraw }
    public enum UIReturnKeyType { Default, Go, Send, Done }
    public enum UITextAutocorrectionType { Default, No, Yes }
    public enum UILayoutConstraintAxis { Horizontal, Vertical }
    public enum NSLayoutAttribute { NoAttribute, Left, Right, Top, Bottom, Leading, Trailing, Width, Height, CenterX, CenterY }
    public enum NSLayoutRelation { LessThanOrEqual = -1, Equal, GreaterThanOrEqual }
    public enum NSLayoutFormatOptions : ulong { None = 0 }

    public struct UIEdgeInsets
    {
        public nfloat Top, Left, Bottom, Right;

        public UIEdgeInsets(nfloat top, nfloat left, nfloat bottom, nfloat right)
        {
            Top = top;
            Left = left;
            Bottom = bottom;
            Right = right;
        }
    }

    public static class UIStringAttributeKey
    {
        public static readonly NSString UnderlineStyle = new NSString("NSUnderline");
    }

    public class UIColor : NSObject
    {
        private UIColor(int red, int green, int blue, nfloat alpha)
        {
            (Red, Green, Blue, Alpha) = (red, green, blue, alpha);
        }

        public int Red { get; }
        public int Green { get; }
        public int Blue { get; }
        public nfloat Alpha { get; }
        public static UIColor White { get; } = FromRGB(255, 255, 255);
        public static UIColor Black { get; } = FromRGB(0, 0, 0);
        public static UIColor LightGray { get; } = FromRGB(170, 170, 170);
        /// <summary>
        /// A new, empty CGColor each time, carrying none of this colour's components, unlike UIKit,
        /// which returns the colour's own CGColor.
        /// </summary>
        public CGColor CGColor => new CGColor();

        public static UIColor FromRGB(int red, int green, int blue) => new UIColor(red, green, blue, 1);

        public UIColor ColorWithAlpha(nfloat alpha) => new UIColor(Red, Green, Blue, alpha);
    }

    public class UIFont : NSObject
    {
        private UIFont(string name, nfloat size)
        {
            Name = name;
            PointSize = size;
        }

        public string Name { get; }
        public nfloat PointSize { get; }
        public static nfloat LabelFontSize => 17;
        public static UIFont PreferredCaption1 => SystemFontOfSize(12);
        public static UIFont PreferredFootnote => SystemFontOfSize(13);
        public static UIFont PreferredTitle2 => SystemFontOfSize(22);

        /// <summary>
        /// Always gives a font here, whereas UIKit returns null when no installed font has that
        /// name.
        /// </summary>
        public static UIFont FromName(string name, nfloat size) => new UIFont(name, size);

        public static UIFont SystemFontOfSize(nfloat size) => new UIFont("System", size);

        public static UIFont BoldSystemFontOfSize(nfloat size) => new UIFont("System Bold", size);
    }

    public class UIFontDescriptor : NSObject
    {
        public nfloat PointSize { get; private set; }
        public static UIFontDescriptor PreferredTitle1 => new UIFontDescriptor { PointSize = 28 };
        public static UIFontDescriptor PreferredSubheadline => new UIFontDescriptor { PointSize = 15 };
    }

    public class UIImage : NSObject
    {
        /// <summary>
        /// Always an empty image, whatever the name, whereas UIKit returns null when the bundle has
        /// no image of that name.
        /// </summary>
        public static UIImage FromBundle(string name) => new UIImage();
    }

    public static class UIGraphics
    {
        public static void BeginImageContextWithOptions(CGSize size, bool opaque, nfloat scale)
        {
        }

        public static CGContext GetCurrentContext() => new CGContext();

        public static UIImage GetImageFromCurrentImageContext() => new UIImage();

        public static void EndImageContext()
        {
        }
    }

    /// <summary>
    /// The stand-in device: iOS 17, unless a test sets another SystemVersion.
    /// </summary>
    public class UIDevice : NSObject
    {
        public static UIDevice CurrentDevice { get; } = new UIDevice();
        public NSUuid IdentifierForVendor { get; } = new NSUuid();
        public string SystemVersion { get; set; } = "17.0";

        public bool CheckSystemVersion(int major, int minor) => new Version(SystemVersion) >= new Version(major, minor);
    }

    public class UIApplication : NSObject
    {
        public static UIApplication SharedApplication { get; } = new UIApplication();

        /// <summary>
        /// There is no browser here: the URL is printed.
        /// </summary>
        public bool OpenUrl(NSUrl url)
        {
            Console.WriteLine("open " + url.AbsoluteString);
            return true;
        }
    }

    public class UIKeyboardEventArgs : EventArgs
    {
        public UIKeyboardEventArgs(NSNotification notification)
        {
            Notification = notification;
        }

        public NSNotification Notification { get; }
        /// <summary>
        /// Fixed values here, whereas UIKit reads the duration and curve from the notification's
        /// user info.
        /// </summary>
        public double AnimationDuration => 0.25;
        public UIViewAnimationCurve AnimationCurve => UIViewAnimationCurve.EaseInOut;
    }

    /// <summary>
    /// The on-screen keyboard, 336pt high, shown while a text view is first responder.
    /// </summary>
    public static class UIKeyboard
    {
        private static EventHandler<UIKeyboardEventArgs> willShow, willHide;

        private class Observer : NSObject
        {
            public Action Remove;

            public override void Dispose() => Remove();
        }

        /// <summary>
        /// A fixed 390 by 336 rectangle, whatever the notification holds, whereas UIKit reads the
        /// keyboard's frame from it.
        /// </summary>
        public static CGRect BoundsFromNotification(NSNotification notification) => new CGRect(0, 0, 390, 336);

        internal static void Post(bool show) => (show ? willShow : willHide)?.Invoke(null, new UIKeyboardEventArgs(new NSNotification()));

        public static class Notifications
        {
            public static NSObject ObserveWillShow(EventHandler<UIKeyboardEventArgs> handler)
            {
                willShow += handler;
                return new Observer { Remove = () => willShow -= handler };
            }

            public static NSObject ObserveWillHide(EventHandler<UIKeyboardEventArgs> handler)
            {
                willHide += handler;
                return new Observer { Remove = () => willHide -= handler };
            }
        }
    }

    public class UIGestureRecognizer : NSObject
    {
        internal Action Action;
    }

    public class UITapGestureRecognizer : UIGestureRecognizer
    {
        public UITapGestureRecognizer(Action action)
        {
            Action = action;
        }
    }

    public class NSLayoutConstraint : NSObject
    {
        public NSObject FirstItem { get; private set; }
        public NSLayoutAttribute FirstAttribute { get; private set; }
        public NSLayoutRelation Relation { get; private set; }
        public NSObject SecondItem { get; private set; }
        public NSLayoutAttribute SecondAttribute { get; private set; }
        public nfloat Multiplier { get; private set; }
        public nfloat Constant { get; set; }
        /// <summary>
        /// Setting Active only stores the flag: nothing is installed on a view and no layout
        /// follows, unlike UIKit.
        /// </summary>
        public bool Active { get; set; }
        public string Identifier { get; set; }

        public static NSLayoutConstraint Create(NSObject view1, NSLayoutAttribute attribute1, NSLayoutRelation relation, NSObject view2, NSLayoutAttribute attribute2, nfloat multiplier, nfloat constant) =>
            new NSLayoutConstraint { FirstItem = view1, FirstAttribute = attribute1, Relation = relation, SecondItem = view2, SecondAttribute = attribute2, Multiplier = multiplier, Constant = constant };

        /// <summary>
        /// The format is not parsed: one constraint per view, identified by the format.
        /// </summary>
        public static NSLayoutConstraint[] FromVisualFormat(string format, NSLayoutFormatOptions formatOptions, params object[] viewsAndMetrics) =>
            viewsAndMetrics.OfType<UIView>().Select(view => new NSLayoutConstraint { FirstItem = view, Identifier = format }).ToArray();
    }

    public class NSLayoutAnchor : NSObject
    {
        private readonly NSObject item;
        private readonly NSLayoutAttribute attribute;

        internal NSLayoutAnchor(NSObject item, NSLayoutAttribute attribute)
        {
            this.item = item;
            this.attribute = attribute;
        }

        public NSLayoutConstraint ConstraintEqualTo(NSLayoutAnchor anchor) => ConstraintEqualTo(anchor, 0);

        public NSLayoutConstraint ConstraintEqualTo(NSLayoutAnchor anchor, nfloat constant) =>
            NSLayoutConstraint.Create(item, attribute, NSLayoutRelation.Equal, anchor.item, anchor.attribute, 1, constant);
    }

    public class UILayoutGuide : NSObject
    {
        public NSLayoutAnchor TopAnchor => new NSLayoutAnchor(this, NSLayoutAttribute.Top);
        public NSLayoutAnchor LeadingAnchor => new NSLayoutAnchor(this, NSLayoutAttribute.Leading);
        public NSLayoutAnchor TrailingAnchor => new NSLayoutAnchor(this, NSLayoutAttribute.Trailing);
        public NSLayoutAnchor LeftAnchor => new NSLayoutAnchor(this, NSLayoutAttribute.Left);
        public NSLayoutAnchor CenterXAnchor => new NSLayoutAnchor(this, NSLayoutAttribute.CenterX);
    }

    public class UIResponder : NSObject
    {
        public UIResponder()
        {
        }

        public UIResponder(IntPtr handle) : base(handle)
        {
        }

        public virtual bool ResignFirstResponder() => true;
    }

    public class UIView : UIResponder
    {
        private readonly List<UIView> subviews = new List<UIView>();
        private readonly List<NSLayoutConstraint> constraints = new List<NSLayoutConstraint>();
        private List<UIGestureRecognizer> gestureRecognizers = new List<UIGestureRecognizer>();

        public UIView()
        {
        }

        public UIView(IntPtr handle) : base(handle)
        {
        }

        public bool TranslatesAutoresizingMaskIntoConstraints { get; set; } = true;
        public bool Hidden { get; set; }
        public bool UserInteractionEnabled { get; set; } = true;
        public bool ClipsToBounds { get; set; }
        public UIColor BackgroundColor { get; set; }
        public UIViewContentMode ContentMode { get; set; }
        public CGRect Frame { get; set; }
        public CALayer Layer { get; } = new CALayer();
        public UIView Superview { get; private set; }
        public UIView[] Subviews => subviews.ToArray();
        public NSLayoutConstraint[] Constraints => constraints.ToArray();
        public UIGestureRecognizer[] GestureRecognizers { get => gestureRecognizers.ToArray(); set => gestureRecognizers = value.ToList(); }
        public UILayoutGuide SafeAreaLayoutGuide { get; } = new UILayoutGuide();
        public NSLayoutAnchor TopAnchor => new NSLayoutAnchor(this, NSLayoutAttribute.Top);
        public NSLayoutAnchor BottomAnchor => new NSLayoutAnchor(this, NSLayoutAttribute.Bottom);
        public NSLayoutAnchor LeadingAnchor => new NSLayoutAnchor(this, NSLayoutAttribute.Leading);
        public NSLayoutAnchor TrailingAnchor => new NSLayoutAnchor(this, NSLayoutAttribute.Trailing);
        public NSLayoutAnchor LeftAnchor => new NSLayoutAnchor(this, NSLayoutAttribute.Left);
        public NSLayoutAnchor CenterXAnchor => new NSLayoutAnchor(this, NSLayoutAttribute.CenterX);
        public NSLayoutAnchor CenterYAnchor => new NSLayoutAnchor(this, NSLayoutAttribute.CenterY);

        /// <summary>
        /// Animations complete at once.
        /// </summary>
        public static void Animate(double duration, double delay, UIViewAnimationOptions options, Action animation, Action completion)
        {
            animation();
            completion?.Invoke();
        }

        public void AddSubview(UIView view)
        {
            view.RemoveFromSuperview();
            subviews.Add(view);
            view.Superview = this;
        }

        public void AddSubviews(params UIView[] views)
        {
            foreach (var view in views)
            {
                AddSubview(view);
            }
        }

        public void AddConstraint(NSLayoutConstraint constraint) => constraints.Add(constraint);

        public void AddConstraints(params NSLayoutConstraint[] constraints) => this.constraints.AddRange(constraints);

        public void RemoveConstraint(NSLayoutConstraint constraint) => constraints.Remove(constraint);

        public void RemoveConstraints(NSLayoutConstraint[] constraints) => this.constraints.RemoveAll(constraints.Contains);

        public void RemoveFromSuperview()
        {
            Superview?.subviews.Remove(this);
            Superview = null;
        }

        public void SetNeedsUpdateConstraints()
        {
        }

        /// <summary>
        /// Does nothing, so Frame is never worked out from constraints, whereas UIKit lays out the
        /// subviews here.
        /// </summary>
        public void LayoutIfNeeded()
        {
        }

        public void SetContentHuggingPriority(float priority, UILayoutConstraintAxis axis)
        {
        }

        public void AddGestureRecognizer(UIGestureRecognizer gestureRecognizer) => gestureRecognizers.Add(gestureRecognizer);

        /// <summary>
        /// Ends editing in this view and every view inside it.
        /// </summary>
        public bool EndEditing(bool force)
        {
            foreach (var view in subviews)
            {
                view.ResignFirstResponder();
                view.EndEditing(force);
            }
            return true;
        }

        /// <summary>
        /// Stand-in for the user's tap: a hidden view, or one that ignores touches, gets none.
        /// </summary>
        public virtual void Tap()
        {
            if (UserInteractionEnabled && !Hidden)
            {
                gestureRecognizers.ForEach(recognizer => recognizer.Action());
            }
        }
    }

    public class UIControl : UIView
    {
        public bool Enabled { get; set; } = true;

        public event EventHandler TouchUpInside;

        public override void Tap()
        {
            if (Enabled && UserInteractionEnabled && !Hidden)
            {
                TouchUpInside?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class UIButton : UIControl
    {
        public UIFont Font { get; set; }
        public UILabel TitleLabel { get; } = new UILabel();

        /// <summary>
        /// Titles for states other than Normal are dropped, whereas UIKit keeps a title for each
        /// state.
        /// </summary>
        public void SetTitle(string title, UIControlState forState)
        {
            if (forState == UIControlState.Normal)
            {
                TitleLabel.Text = title;
            }
        }

        /// <summary>
        /// Ignored here, as is SetBackgroundImage below, whereas UIKit keeps both per state.
        /// </summary>
        public void SetTitleColor(UIColor color, UIControlState forState)
        {
        }

        public void SetBackgroundImage(UIImage image, UIControlState forState)
        {
        }
    }

    public class UILabel : UIView
    {
        private NSAttributedString attributedText;

        public UILabel()
        {
            UserInteractionEnabled = false;
        }

        public string Text { get; set; }
        public nint Lines { get; set; } = 1;
        public UITextAlignment TextAlignment { get; set; }
        public UIColor TextColor { get; set; }
        public UIFont Font { get; set; }
        public nfloat PreferredMaxLayoutWidth { get; set; }

        public NSAttributedString AttributedText
        {
            get => attributedText;
            set
            {
                attributedText = value;
                Text = value?.Value;
            }
        }
    }

    public class UIImageView : UIView
    {
        public UIImageView(UIImage image = null)
        {
            Image = image;
            UserInteractionEnabled = false;
        }

        public UIImage Image { get; set; }
        public bool Highlighted { get; set; }
    }

    public class UIToolbar : UIView
    {
    }

    public class UIScrollView : UIView
    {
        public bool ScrollEnabled { get; set; } = true;
        public UIEdgeInsets ContentInset { get; set; }
        public UIEdgeInsets ScrollIndicatorInsets { get; set; }
        public UIScrollViewKeyboardDismissMode KeyboardDismissMode { get; set; }
    }

    public class NSTextContainer : NSObject
    {
        public nuint MaximumNumberOfLines { get; set; }
    }

    public class UITextView : UIScrollView
    {
        public string Text { get; set; } = "";
        public UIColor TextColor { get; set; }
        public UIFont Font { get; set; }
        public UITextAlignment TextAlignment { get; set; }
        public UIEdgeInsets TextContainerInset { get; set; }
        public UIReturnKeyType ReturnKeyType { get; set; }
        public UITextAutocorrectionType AutocorrectionType { get; set; }
        public NSTextContainer TextContainer { get; } = new NSTextContainer();
        public bool IsFirstResponder { get; private set; }

        public event EventHandler Started;
        public event EventHandler Changed;
        public event EventHandler Ended;

        /// <summary>
        /// The user taps into the text view: editing starts and the keyboard shows.
        /// </summary>
        public bool BecomeFirstResponder()
        {
            // A text view that is already first responder is not resigned first, so two can be
            // first responder at once, unlike UIKit, where becoming first responder resigns the
            // current one.
            if (!IsFirstResponder && !Hidden)
            {
                IsFirstResponder = true;
                Started?.Invoke(this, EventArgs.Empty);
                UIKeyboard.Post(show: true);
            }
            return IsFirstResponder;
        }

        public override bool ResignFirstResponder()
        {
            if (IsFirstResponder)
            {
                IsFirstResponder = false;
                Ended?.Invoke(this, EventArgs.Empty);
                UIKeyboard.Post(show: false);
            }
            return true;
        }

        /// <summary>
        /// The user types text at the end of the view's text.
        /// </summary>
        public void InsertText(string text)
        {
            // Appends whether or not the view is first responder and ignores any selection,
            // whereas UIKit inserts at the caret, replacing selected text.
            Text += text;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public class UITableViewCell : UIView
    {
        public UITableViewCell()
        {
        }

        public UITableViewCell(IntPtr handle) : base(handle)
        {
        }

        public UITableViewCell(UITableViewCellStyle style, string reuseIdentifier)
        {
            ReuseIdentifier = reuseIdentifier;
        }

        public string ReuseIdentifier { get; }
        public UIView ContentView { get; } = new UIView();

        public virtual void SetSelected(bool selected, bool animated)
        {
        }
    }

    public abstract class UITableViewSource : NSObject
    {
        public virtual nint NumberOfSections(UITableView tableView) => 1;

        public abstract nint RowsInSection(UITableView tableview, nint section);

        public abstract UITableViewCell GetCell(UITableView tableView, NSIndexPath indexPath);
    }

    /// <summary>
    /// Keeps a cell for every row of section 0, asked of its Source when rows are inserted or
    /// reloaded; registered cell classes are created through their (style, reuseIdentifier)
    /// constructor.
    /// </summary>
    public class UITableView : UIScrollView
    {
        private readonly Dictionary<string, Type> cellClasses = new Dictionary<string, Type>();
        private readonly List<UITableViewCell> cells = new List<UITableViewCell>();

        public bool AllowsSelection { get; set; } = true;
        public UITableViewCellSeparatorStyle SeparatorStyle { get; set; }
        public UITableViewSource Source { get; set; }

        public void RegisterClassForCellReuse(Type cellType, NSString reuseIdentifier) => cellClasses[reuseIdentifier] = cellType;

        public UITableViewCell DequeueReusableCell(NSString reuseIdentifier, NSIndexPath indexPath) =>
            (UITableViewCell)Activator.CreateInstance(cellClasses[reuseIdentifier], UITableViewCellStyle.Default, (string)reuseIdentifier);

        public nint NumberOfSections() => Source?.NumberOfSections(this) ?? 0;

        public nint NumberOfRowsInSection(nint section) => Source?.RowsInSection(this, section) ?? 0;

        /// <summary>
        /// Any kept row is returned, visible or not, and the section is ignored, whereas UIKit
        /// gives null for rows that are not visible.
        /// </summary>
        public UITableViewCell CellAt(NSIndexPath indexPath) => indexPath.Row < cells.Count ? cells[(int)indexPath.Row] : null;

        public void InsertRows(NSIndexPath[] atIndexPaths, UITableViewRowAnimation withRowAnimation)
        {
            foreach (var indexPath in atIndexPaths)
            {
                // Nothing checks that the source's row count grew by as many rows, which UIKit
                // enforces with an exception; the section is ignored as well.
                cells.Insert((int)indexPath.Row, Source.GetCell(this, indexPath));
            }
        }

        public void ReloadData()
        {
            cells.Clear();
            for (nint row = 0; NumberOfSections() > 0 && row < NumberOfRowsInSection(0); row++)
            {
                cells.Add(Source.GetCell(this, NSIndexPath.FromRowSection(row, 0)));
            }
        }

        public void ScrollToRow(NSIndexPath indexPath, UITableViewScrollPosition atScrollPosition, bool animated)
        {
            // Only the row is checked against the source; nothing scrolls.
            if (indexPath.Row >= NumberOfRowsInSection(indexPath.Section))
            {
                throw new ArgumentOutOfRangeException(nameof(indexPath), "row " + indexPath.Row + " does not exist");
            }
        }
    }

    public class UIViewController : UIResponder
    {
        private UIView view;

        /// <summary>
        /// Loaded on first access, which then calls ViewDidLoad.
        /// </summary>
        public UIView View
        {
            get
            {
                if (view == null)
                {
                    view = new UIView();
                    ViewDidLoad();
                }
                return view;
            }
        }

        public UIModalPresentationStyle ModalPresentationStyle { get; set; }
        public UIViewController PresentingViewController { get; private set; }
        public UIViewController PresentedViewController { get; private set; }

        public virtual void ViewDidLoad()
        {
        }

        public virtual void ViewWillAppear(bool animated)
        {
        }

        public virtual void ViewDidAppear(bool animated)
        {
        }

        public virtual void ViewWillDisappear(bool animated)
        {
        }

        public virtual UIStatusBarStyle PreferredStatusBarStyle() => UIStatusBarStyle.Default;

        public void PresentViewController(UIViewController viewControllerToPresent, bool animated, Action completionHandler)
        {
            PresentedViewController = viewControllerToPresent;
            viewControllerToPresent.PresentingViewController = this;
            _ = viewControllerToPresent.View;
            // The appearance calls and the completion run at once and in order, before this method
            // returns, whereas UIKit runs them as the presentation happens.
            viewControllerToPresent.ViewWillAppear(animated);
            viewControllerToPresent.ViewDidAppear(animated);
            completionHandler?.Invoke();
        }

        public void DismissModalViewController(bool animated)
        {
            var presented = PresentedViewController;
            if (presented != null)
            {
                // Only ViewWillDisappear reaches the presented controller, synchronously, and
                // nothing is animated.
                presented.ViewWillDisappear(animated);
                presented.PresentingViewController = null;
                PresentedViewController = null;
            }
        }
    }
}
