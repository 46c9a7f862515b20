// Stand-in for Android.Content (Context, Intent), Android.Content.PM, Android.Content.Res and Android.Manifest.
using System;
using Android.OS;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        static readonly Res.Resources myResources = new Res.Resources();

        /// <summary>The app's resources; BitmapFactory.DecodeResource finds drawables through them.</summary>
        public virtual Res.Resources Resources => myResources;

        /// <summary>Starts the intent's activity on the main looper; an intent with no activity type is only printed.</summary>
        public virtual void StartActivity(Intent intent)
        {
            // Android resolves an intent with no component against the intent filters of installed
            // apps and throws ActivityNotFoundException when none matches. This stub consults no
            // filter.
            if (intent.myComponent == null)
            {
                Console.WriteLine("Intent: " + intent.Action + " " + intent.Data);
                return;
            }
            App.ActivityThread.Start(intent.myComponent, intent);
        }

        public void StartActivity(Type type)
        {
            StartActivity(new Intent(this, type));
        }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";

        internal Type myComponent;
        string myAction;
        Net.Uri myData;
        Bundle myExtras;

        public Intent() { }
        /// <summary>
        /// The context is ignored here; Android builds the component from the context's package
        /// name and the given class.
        /// </summary>
        public Intent(Context packageContext, Type type) { myComponent = type; }
        public Intent(string action) { myAction = action; }
        public Intent(string action, Net.Uri uri) { myAction = action; myData = uri; }

        public Intent(Intent o)
        {
            myComponent = o.myComponent;
            myAction = o.myAction;
            myData = o.myData;
            if (o.myExtras != null)
                myExtras = new Bundle(o.myExtras);
        }

        public virtual string Action => myAction;
        public virtual Net.Uri Data => myData;

        public virtual Intent SetAction(string action) { myAction = action; return this; }
        public virtual Intent SetData(Net.Uri data) { myData = data; return this; }

        /// <summary>A copy of the extras, or null when there are none.</summary>
        public virtual Bundle Extras => myExtras == null ? null : new Bundle(myExtras);

        public virtual Intent PutExtra(string name, string value)
        {
            if (myExtras == null)
                myExtras = new Bundle();
            myExtras.PutString(name, value);
            return this;
        }

        public virtual string GetStringExtra(string name)
        {
            return myExtras == null ? null : myExtras.GetString(name);
        }
    }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation
    {
        Portrait = 1,
    }
}

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
    }
}

namespace Android
{
    public sealed class Manifest
    {
        public sealed class Permission
        {
            public const string Internet = "android.permission.INTERNET";
        }
    }
}
