// Stand-in for Android.Widget: the widgets print what a person would see, and images go to PNG files.
using System;
using System.Collections.Generic;
using System.IO;
using Android.Content;
using Android.OS;
using Android.Views;

namespace Android.Widget
{
    public enum ToastLength
    {
        Short = 0,
        Long = 1,
    }

    public class Toast : Java.Lang.Object
    {
        readonly string myText;

        Toast(string text) { myText = text; }

        /// <summary>
        /// The context and the duration are ignored here, while Android uses the duration to decide
        /// how long the toast stays up.
        /// </summary>
        public static Toast MakeText(Context context, string text, ToastLength duration)
        {
            return new Toast(text);
        }

        /// <summary>
        /// The text is printed at once, where Android queues the toast and shows it for a while.
        /// </summary>
        public virtual void Show() { Console.WriteLine("Toast: " + myText); }
    }

    public class TextView : View
    {
        string myText = string.Empty;

        public TextView(Context context) : base(context) { }

        public virtual string Text
        {
            get { return myText; }
            set
            {
                myText = value ?? string.Empty;
                Console.WriteLine(Name + ": " + myText);
            }
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context) { }

        int? myShown;

        /// <summary>
        /// When the picture differs from the one shown, prints its size and, when ANDROID_SCREEN_DIR is set,
        /// writes it there as &lt;viewname&gt;.png.
        /// </summary>
        public virtual void SetImageBitmap(Graphics.Bitmap bm)
        {
            var hash = new HashCode();
            if (bm != null)
            {
                hash.Add(bm.Width);
                hash.AddBytes(bm.mySK.GetPixelSpan());
            }
            int shown = hash.ToHashCode();
            if (myShown == shown)
                return;
            myShown = shown;
            string name = Name;
            string dir = System.Environment.GetEnvironmentVariable("ANDROID_SCREEN_DIR");
            if (!string.IsNullOrEmpty(dir))
            {
                string file = Path.Combine(dir, name + ".png");
                Directory.CreateDirectory(dir);
                if (bm == null)
                    File.Delete(file);
                else
                {
                    string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    using (var stream = File.Create(temp))
                        bm.Compress(Graphics.Bitmap.CompressFormat.Png, 100, stream);
                    File.Move(temp, file, true);
                }
            }
            Console.WriteLine(bm == null ? name + ": image cleared" : name + ": image " + bm.Width + "x" + bm.Height);
        }
    }

    public class AdapterView : View
    {
        public AdapterView(Context context) : base(context) { }
    }

    public interface IListAdapter
    {
        int Count { get; }
    }

    public class ListView : AdapterView
    {
        IListAdapter myAdapter;

        public ListView(Context context) : base(context) { }

        public virtual IListAdapter Adapter
        {
            get { return myAdapter; }
            set
            {
                myAdapter = value;
                if (value is IShownIn shown)
                    shown.ShownIn(this);
            }
        }
    }

    interface IShownIn
    {
        void ShownIn(ListView list);
    }

    public class ArrayAdapter<T> : Java.Lang.Object, IListAdapter, IShownIn
    {
        readonly List<T> myItems = new List<T>();
        volatile ListView myList;

        /// <summary>
        /// Both arguments are ignored: Android takes each item's layout from textViewResourceId,
        /// while this stub only keeps the items and prints them.
        /// </summary>
        public ArrayAdapter(Context context, int textViewResourceId) { }

        public virtual int Count { get { lock (myItems) return myItems.Count; } }

        public virtual T GetItem(int position) { lock (myItems) return myItems[position]; }

        /// <summary>Prints "&lt;listname&gt; + &lt;item&gt;", or "list + &lt;item&gt;" before the adapter is set on a list.</summary>
        public virtual void Add(T @object)
        {
            lock (myItems) myItems.Add(@object);
            var list = myList;
            Console.WriteLine((list == null ? "list" : list.Name) + " + " + @object);
        }

        void IShownIn.ShownIn(ListView list) { myList = list; }
    }

    public class ProgressBar : View
    {
        int myMax = 100;
        int myProgress;

        public ProgressBar(Context context) : base(context) { }

        public virtual int Max
        {
            get { return myMax; }
            set
            {
                myMax = Math.Max(0, value);
                if (myProgress > myMax) myProgress = myMax;
            }
        }

        /// <summary>Kept within 0..Max, as Android does.</summary>
        public virtual int Progress
        {
            get { return myProgress; }
            set { myProgress = Math.Clamp(value, 0, myMax); }
        }
    }

    public class SeekBar : ProgressBar
    {
        public class StopTrackingTouchEventArgs : EventArgs
        {
            public StopTrackingTouchEventArgs(SeekBar seekBar) { SeekBar = seekBar; }

            public SeekBar SeekBar { get; }
        }

        public SeekBar(Context context) : base(context) { }

        public event EventHandler<StopTrackingTouchEventArgs> StopTrackingTouch;

        /// <summary>A person dragging the thumb to progress and letting go: on the main thread, unless disabled.</summary>
        public void TrackTo(int progress)
        {
            Looper.Send(() =>
            {
                if (!Enabled) return;
                Progress = progress;
                StopTrackingTouch?.Invoke(this, new StopTrackingTouchEventArgs(this));
            });
        }
    }

    /// <summary>
    /// This stub has only a constructor, while Android's TabHost also sets up, adds and switches
    /// tabs.
    /// </summary>
    public class TabHost : View
    {
        public TabHost(Context context) : base(context) { }
    }

    public class TabWidget : View
    {
        public TabWidget(Context context) : base(context) { }
    }
}
