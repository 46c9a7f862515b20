// Stand-in for Android.App: activities with their lifecycle run on the one main looper, as the app sees them.
using System;
using System.Collections.Generic;
using System.Reflection;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }

        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
        public string DataHost { get; set; }
        public string DataPathPattern { get; set; }
        public string DataMimeType { get; set; }
    }

    public class ActionBar : Java.Lang.Object
    {
    }

    public class Application : Context
    {
        /// <summary>Posts the start of the first activity with this intent; Looper.Loop then runs it.</summary>
        public static void Launch(Type activityType, Intent intent)
        {
            // An app's documents folder always exists on Android; here it is ~/Documents.
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments, System.Environment.SpecialFolderOption.Create);
            ActivityThread.Start(activityType, intent);
        }
    }

    public class Activity : Context
    {
        readonly Dictionary<int, View> myViews = new Dictionary<int, View>();
        volatile bool myFinishing;
        internal bool myStarted;
        internal bool myDestroyed;

        public virtual Intent Intent { get; set; }

        public bool IsFinishing => myFinishing;

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }

        internal void CallOnCreate() { OnCreate(null); }
        internal void CallOnStart() { OnStart(); myStarted = true; }
        internal void CallOnStop() { OnStop(); myStarted = false; }
        internal void CallOnDestroy() { OnDestroy(); myDestroyed = true; }

        /// <summary>
        /// Does nothing in this stub; Android inflates the layout resource into the activity's
        /// views here. FindViewById below works without it.
        /// </summary>
        public virtual void SetContentView(int layoutResID) { }

        /// <summary>Makes the view on the first lookup of an id and keeps it, so an id always gives the same view.</summary>
        public T FindViewById<T>(int id) where T : View
        {
            View view;
            lock (myViews)
            {
                // Android gives null for an id that is not in the inflated layout. Here a missing
                // id always yields a new view, built with the (Context) constructor when T has
                // one, else with its parameterless one.
                if (!myViews.TryGetValue(id, out view))
                {
                    var withContext = typeof(T).GetConstructor(new[] { typeof(Context) });
                    view = withContext != null
                        ? (View)withContext.Invoke(new object[] { this })
                        : (View)Activator.CreateInstance(typeof(T), true);
                    view.Id = id;
                    myViews[id] = view;
                }
            }
            if (view is T found)
                return found;
            throw new InvalidCastException("view " + view.Name + " is a " + view.GetType().Name + ", not a " + typeof(T).Name);
        }

        /// <summary>Runs the action now on the main thread, else posts it there.</summary>
        public void RunOnUiThread(Action action)
        {
            if (Looper.OnMainThread)
                action();
            else
                Looper.Post(action);
        }

        public virtual void Finish()
        {
            myFinishing = true;
            ActivityThread.Finish(this);
        }
    }

    /// <summary>The back stack. Everything here runs on the main looper.</summary>
    internal static class ActivityThread
    {
        static readonly List<Activity> myStack = new List<Activity>();
        static volatile bool myEverStarted;
        static volatile int myCount;

        internal static bool Done => myEverStarted && myCount == 0;

        internal static void Start(Type type, Intent intent)
        {
            var copy = intent == null ? new Intent() : new Intent(intent);
            Looper.Post(() =>
            {
                var activity = (Activity)Activator.CreateInstance(type, true);
                activity.Intent = copy;
                Activity left = myStack.Count > 0 ? myStack[myStack.Count - 1] : null;
                Push(activity);
                myEverStarted = true;
                Console.WriteLine("Activity started: " + type.Name);
                activity.CallOnCreate();
                if (activity.IsFinishing)
                    return;
                activity.CallOnStart();
                if (left == null || left.myDestroyed)
                    return;
                if (left.myStarted)
                    left.CallOnStop();
                var attribute = left.GetType().GetCustomAttribute<ActivityAttribute>(false);
                if (left.IsFinishing || (attribute != null && attribute.NoHistory))
                    Destroy(left);
            });
        }

        internal static void Finish(Activity activity)
        {
            Looper.Post(() =>
            {
                if (activity.myDestroyed || !myStack.Contains(activity))
                    return;
                bool wasTop = myStack[myStack.Count - 1] == activity;
                Destroy(activity);
                if (wasTop && myStack.Count > 0)
                {
                    var below = myStack[myStack.Count - 1];
                    if (!below.myStarted)
                        below.CallOnStart();
                }
            });
        }

        static void Push(Activity activity)
        {
            myStack.Add(activity);
            myCount = myStack.Count;
        }

        static void Destroy(Activity activity)
        {
            if (activity.myStarted)
                activity.CallOnStop();
            activity.CallOnDestroy();
            myStack.Remove(activity);
            myCount = myStack.Count;
            Console.WriteLine("Activity finished: " + activity.GetType().Name);
        }
    }
}
