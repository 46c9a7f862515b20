// Stand-in for Android.Views: View, named for printing after the app's Resource.Id constants.
using System;
using Android.Content;
using Android.OS;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8,
    }

    public class View : Java.Lang.Object
    {
        public const int NoId = -1;

        readonly Context myContext;

        public View(Context context) { myContext = context; }

        public Context Context => myContext;
        public virtual int Id { get; set; } = NoId;
        public virtual ViewStates Visibility { get; set; } = ViewStates.Visible;
        public virtual bool Enabled { get; set; } = true;

        public event EventHandler Click;

        /// <summary>A tap: on the main thread it raises Click, unless the view is disabled. True when a handler ran.</summary>
        public virtual bool PerformClick()
        {
            bool handled = false;
            Looper.Send(() =>
            {
                var click = Click;
                if (!Enabled || click == null) return;
                click(this, EventArgs.Empty);
                handled = true;
            });
            return handled;
        }

        /// <summary>The name of Id in the app's Resource.Id, else the number; the type name when there is no id.</summary>
        internal string Name => Id == NoId ? GetType().Name : Android.Resource.FindName("Id", Id)?.Item2 ?? Id.ToString();
    }
}
