// Stand-in for Android (Mono.Android) and its support libraries, as TalvoNixDroidMessageAdapter
// uses them: views keep their state, nothing is measured or drawn. A Context is made over the
// app's resource tables (Resource classes with nested Layout, Id and Drawable); layouts and
// drawables are read from Resources/layout and Resources/drawable beside the running program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content.Res;
using Android.Database;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;

namespace Android.Content
{
    public class Context
    {
        public const string LayoutInflaterService = "layout_inflater";
        private readonly Type[] resourceTables;

        public Context(params Type[] resourceTables)
        {
            this.resourceTables = resourceTables;
        }

        public object GetSystemService(string name) => name == LayoutInflaterService ? new LayoutInflater(this) : null;

        private IEnumerable<FieldInfo> Resources(string kind) =>
            resourceTables.Select(table => table.GetNestedType(kind)).Where(type => type != null)
                .SelectMany(type => type.GetFields(BindingFlags.Public | BindingFlags.Static));

        internal int ResourceId(string kind, string name) => (int)Resources(kind).First(field => field.Name == name).GetValue(null);

        /// <summary>
        /// The file of a layout or drawable id; throws Resources.NotFoundException for an id or file
        /// that the app doesn't have.
        /// </summary>
        internal string ResourceFile(string kind, int id)
        {
            string name = Resources(kind).FirstOrDefault(field => (int)field.GetValue(null) == id)?.Name;
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", kind.ToLowerInvariant(), name + ".xml");
            if (name == null || !File.Exists(file))
            {
                throw new Resources.NotFoundException("Resource ID #0x" + id.ToString("x"));
            }
            return file;
        }
    }
}

namespace Android.Content.Res
{
    public class Resources
    {
        public class NotFoundException : Exception
        {
            public NotFoundException(string message) : base(message)
            {
            }
        }
    }
}

namespace Android.Database
{
    public abstract class DataSetObserver
    {
        public virtual void OnChanged()
        {
        }
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        private readonly int argb;

        public Color(int argb)
        {
            this.argb = argb;
        }

        public static Color Rgb(int red, int green, int blue) => new Color(unchecked((int)0xFF000000) | red << 16 | green << 8 | blue);

        public static implicit operator int(Color color) => color.argb;
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable
    {
        /// <summary>
        /// The colour that DrawableCompat.SetTint gave it, as a packed ARGB int.
        /// </summary>
        public int? Tint { get; internal set; }
    }
}

namespace Android.Support.V4.Graphics.Drawable
{
    public static class DrawableCompat
    {
        public static Android.Graphics.Drawables.Drawable Wrap(Android.Graphics.Drawables.Drawable drawable) => drawable;

        public static void SetTint(Android.Graphics.Drawables.Drawable drawable, int tint) => drawable.Tint = tint;
    }
}

namespace Android.Support.V7.Content.Res
{
    public static class AppCompatResources
    {
        public static Drawable GetDrawable(Android.Content.Context context, int resId)
        {
            // Only checks that the drawable's file exists and returns a new empty Drawable,
            // whereas Android returns the drawable the resource describes.
            context.ResourceFile("Drawable", resId);
            return new Drawable();
        }
    }
}

namespace Android.Views
{
    public class View
    {
        public View(Android.Content.Context context)
        {
            Context = context;
        }

        public Android.Content.Context Context { get; }
        public int Id { get; set; }
        public Drawable Background { get; private set; }

        public void SetBackgroundDrawable(Drawable background) => Background = background;

        public T FindViewById<T>(int id) where T : View => (T)FindView(id);

        internal virtual View FindView(int id) => Id == id ? this : null;
    }

    public class ViewGroup : View
    {
        private readonly List<View> children = new List<View>();

        public ViewGroup(Android.Content.Context context) : base(context)
        {
        }

        public void AddView(View child) => children.Add(child);

        internal override View FindView(int id) => base.FindView(id) ?? children.Select(child => child.FindView(id)).FirstOrDefault(view => view != null);
    }

    public class LayoutInflater
    {
        private static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        private readonly Android.Content.Context context;

        public LayoutInflater(Android.Content.Context context)
        {
            this.context = context;
        }

        /// <summary>
        /// Builds the layout's views by tag (Android.Widget.TAG), each with the id that the
        /// resource table gives its android:id.
        /// </summary>
        public View Inflate(int resource, ViewGroup root) => Build(XElement.Load(context.ResourceFile("Layout", resource)));

        /// <summary>
        /// Builds the tree unattached: Inflate ignores its root argument, whereas Android attaches
        /// the result to a non-null root and returns that root.
        /// </summary>
        private View Build(XElement element)
        {
            // A tag is looked up only in Android.Widget, and an unknown one throws
            // TypeLoadException, whereas Android's inflater also tries android.view and reports
            // failures as InflateException.
            var view = (View)Activator.CreateInstance(typeof(View).Assembly.GetType("Android.Widget." + element.Name.LocalName, true), context);
            string id = (string)element.Attribute(AndroidNs + "id");
            if (id != null)
            {
                view.Id = context.ResourceId("Id", id.Substring(id.IndexOf('/') + 1));
            }
            foreach (var child in element.Elements())
            {
                ((ViewGroup)view).AddView(Build(child));
            }
            return view;
        }
    }
}

namespace Android.Widget
{
    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Android.Content.Context context) : base(context)
        {
        }
    }

    public class TextView : View
    {
        public TextView(Android.Content.Context context) : base(context)
        {
        }

        public string Text { get; set; }
        public int CurrentTextColor { get; private set; }
        public int LinkTextColor { get; private set; }

        public void SetTextColor(Color color) => CurrentTextColor = color;

        public void SetLinkTextColor(Color color) => LinkTextColor = color;
    }

    public abstract class BaseAdapter
    {
        private readonly List<DataSetObserver> observers = new List<DataSetObserver>();

        public abstract int Count { get; }

        public abstract long GetItemId(int position);

        public abstract View GetView(int position, View convertView, ViewGroup parent);

        /// <summary>
        /// The same observer can be added twice and is then called twice, whereas Android throws
        /// IllegalStateException for an observer that is already registered.
        /// </summary>
        public void RegisterDataSetObserver(DataSetObserver observer) => observers.Add(observer);

        public void NotifyDataSetChanged() => observers.ForEach(observer => observer.OnChanged());
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        public abstract T this[int position] { get; }
    }
}
