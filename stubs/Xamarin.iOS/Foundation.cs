// Stand-in for Xamarin.iOS' Foundation, as the chat screen uses it. NSRunLoop.Main is the app's
// main run loop: RunUntil runs due NSTimers and posted work on the calling thread, under a
// SynchronizationContext that posts back to it, so awaits return to the loop as on the device.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace System
{
    public static class NMath
    {
        public static nint Max(nint a, nint b) => a > b ? a : b;
    }
}

namespace Foundation
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute(string selector)
        {
        }
    }

    public class NSObject : IDisposable
    {
        public NSObject()
        {
        }

        public NSObject(IntPtr handle)
        {
        }

        public virtual void Dispose()
        {
        }
    }

    public class NSError : NSObject
    {
    }

    public class NSNotification : NSObject
    {
    }

    public class NSString : NSObject
    {
        private readonly string value;

        public NSString(string value)
        {
            this.value = value;
        }

        public override string ToString() => value;

        public static implicit operator string(NSString str) => str?.value;
    }

    public class NSMutableString : NSString
    {
        public NSMutableString(string value) : base(value)
        {
        }

        public NSRange LocalizedStandardRangeOfString(NSString str)
        {
            // Ignores case but not diacritics, whereas Foundation's localized standard search
            // ignores both and follows the current locale.
            int at = ToString().IndexOf(str, StringComparison.CurrentCultureIgnoreCase);
            return at < 0 ? new NSRange(NSRange.NotFound, 0) : new NSRange(at, str.ToString().Length);
        }
    }

    public struct NSRange
    {
        public static readonly nint NotFound = nint.MaxValue;
        public nint Location;
        public nint Length;

        public NSRange(nint location, nint length)
        {
            Location = location;
            Length = length;
        }
    }

    public class NSNumber : NSObject
    {
        public NSNumber(bool value)
        {
            BoolValue = value;
        }

        public bool BoolValue { get; }
    }

    public class NSUrl : NSObject
    {
        public NSUrl(string urlString)
        {
            AbsoluteString = urlString;
        }

        public string AbsoluteString { get; }
    }

    public class NSUuid : NSObject
    {
        private readonly Guid value = Guid.NewGuid();

        public string AsString() => value.ToString().ToUpperInvariant();
    }

    public class NSIndexPath : NSObject
    {
        public nint Row { get; private set; }
        public nint Section { get; private set; }

        public static NSIndexPath FromRowSection(nint row, nint section) => new NSIndexPath { Row = row, Section = section };
    }

    /// <summary>
    /// Attributes are kept as (key, value, range) in the order they were added.
    /// </summary>
    public class NSAttributedString : NSObject
    {
        protected readonly List<(string Key, NSObject Value, NSRange Range)> attributes = new List<(string, NSObject, NSRange)>();

        public NSAttributedString(string str)
        {
            Value = str;
        }

        public string Value { get; }

        public NSObject GetAttribute(NSString attribute, nint location, out NSRange effectiveRange)
        {
            var found = attributes.LastOrDefault(a => a.Key == attribute && a.Range.Location <= location && location < a.Range.Location + a.Range.Length);
            // With no attribute covering the location, this gives a null value and a (0, 0) range,
            // whereas Foundation gives the extent around the location where the attribute is
            // absent. Adjacent runs with equal values are not merged here either.
            effectiveRange = found.Range;
            return found.Value;
        }
    }

    public class NSMutableAttributedString : NSAttributedString
    {
        public NSMutableAttributedString(string str) : base(str)
        {
            MutableString = new NSMutableString(str);
        }

        public NSMutableString MutableString { get; }

        public void AddAttribute(NSString attributeName, NSObject value, NSRange range) => attributes.Add((attributeName, value, range));
    }

    public class NSDate : NSObject
    {
        internal DateTime Time;

        public static NSDate FromTimeIntervalSinceNow(double secs) => new NSDate { Time = DateTime.UtcNow.AddSeconds(secs) };
    }

    public class NSTimer : NSObject
    {
        internal DateTime Due;
        internal double Interval;
        internal bool Repeats;
        internal Action<NSTimer> Action;

        public static NSTimer CreateRepeatingScheduledTimer(double seconds, Action<NSTimer> action) =>
            NSRunLoop.Main.Schedule(new NSTimer { Interval = seconds, Repeats = true, Action = action });

        /// <summary>
        /// Always schedules on NSRunLoop.Main, whereas Foundation adds the timer to the calling
        /// thread's current run loop.
        /// </summary>
        public static NSTimer CreateScheduledTimer(double seconds, Action<NSTimer> action) =>
            NSRunLoop.Main.Schedule(new NSTimer { Interval = seconds, Action = action });

        public void Invalidate() => NSRunLoop.Main.Remove(this);
    }

    public class NSRunLoop : NSObject
    {
        private class LoopContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Main.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state) => d(state);
        }

        private readonly List<NSTimer> timers = new List<NSTimer>();
        private readonly Queue<Action> posted = new Queue<Action>();
        private readonly LoopContext context = new LoopContext();

        public static NSRunLoop Main { get; } = new NSRunLoop();

        internal NSTimer Schedule(NSTimer timer)
        {
            lock (this)
            {
                timer.Due = DateTime.UtcNow.AddSeconds(timer.Interval);
                timers.Add(timer);
                Monitor.PulseAll(this);
            }
            return timer;
        }

        internal void Remove(NSTimer timer)
        {
            lock (this)
            {
                timers.Remove(timer);
            }
        }

        internal void Post(Action work)
        {
            lock (this)
            {
                posted.Enqueue(work);
                Monitor.PulseAll(this);
            }
        }

        /// <summary>
        /// Runs posted work and due timers, in that order, until the date has passed.
        /// </summary>
        public void RunUntil(NSDate date)
        {
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                for (Action work; (work = Next(date.Time)) != null;)
                {
                    work();
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        private Action Next(DateTime until)
        {
            lock (this)
            {
                while (true)
                {
                    if (posted.Count > 0)
                    {
                        return posted.Dequeue();
                    }
                    var now = DateTime.UtcNow;
                    var timer = timers.Where(t => t.Due <= now).OrderBy(t => t.Due).FirstOrDefault();
                    if (timer != null)
                    {
                        if (timer.Repeats)
                        {
                            // A repeating timer is rescheduled from when it fired, whereas
                            // Foundation reschedules from its scheduled fire date, so delays
                            // accumulate here.
                            timer.Due = now.AddSeconds(timer.Interval);
                        }
                        else
                        {
                            timers.Remove(timer);
                        }
                        return () => timer.Action(timer);
                    }
                    if (now >= until)
                    {
                        return null;
                    }
                    Monitor.Wait(this, timers.Select(t => t.Due).Append(until).Min() - now);
                }
            }
        }
    }
}
