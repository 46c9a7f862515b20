// Stand-in for Android.OS: one main looper thread, Bundle, Process, ThreadPriority and Environment.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Android.OS
{
    /// <summary>
    /// The main thread's queue. Loop runs posted work on the calling thread, which becomes the main
    /// thread, until the back stack empties after an activity has started, or the timeout ends.
    /// </summary>
    public sealed class Looper : Java.Lang.Object
    {
        static readonly BlockingCollection<Action> myQueue = new BlockingCollection<Action>();
        static Thread myThread;
        static volatile bool myLooping;

        Looper() { }

        public static void Loop(TimeSpan timeout)
        {
            var clock = Stopwatch.StartNew();
            myThread = Thread.CurrentThread;
            myLooping = true;
            try
            {
                while (true)
                {
                    if (App.ActivityThread.Done && myQueue.Count == 0)
                        return;
                    var left = timeout - clock.Elapsed;
                    if (left <= TimeSpan.Zero)
                        return;
                    if (left > TimeSpan.FromSeconds(1))
                        left = TimeSpan.FromSeconds(1);
                    if (myQueue.TryTake(out var work, left))
                        work();
                }
            }
            finally
            {
                myLooping = false;
            }
        }

        internal static bool OnMainThread => Thread.CurrentThread == myThread;

        internal static void Post(Action work) { myQueue.Add(work); }

        /// <summary>Runs work on the main thread and waits for it; runs it here when on the main thread or when no loop runs.</summary>
        internal static void Send(Action work)
        {
            if (!myLooping || OnMainThread)
            {
                work();
                return;
            }
            int claimed = 0;
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    if (Interlocked.Exchange(ref claimed, 1) != 0) return;
                    try { work(); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                });
                while (!done.Wait(50))
                {
                    if (!myLooping && Interlocked.Exchange(ref claimed, 1) == 0)
                    {
                        work();
                        return;
                    }
                }
            }
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }
    }

    public sealed class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, string> myValues;

        public Bundle() { myValues = new Dictionary<string, string>(); }
        public Bundle(Bundle b) { myValues = new Dictionary<string, string>(b.myValues); }

        public void PutString(string key, string value) { myValues[key] = value; }
        public string GetString(string key) { return myValues.TryGetValue(key, out var v) ? v : null; }
        public ICollection<string> KeySet() { return new List<string>(myValues.Keys); }
    }

    public enum ThreadPriority
    {
        UrgentAudio = -19,
        Foreground = -2,
        Default = 0,
        Background = 10,
        Lowest = 19,
    }

    public static class Process
    {
        /// <summary>Changes nothing here; the app only asks for it.</summary>
        public static void SetThreadPriority(ThreadPriority priority) { }
    }

    public static class Environment
    {
        /// <summary>The folder named by ANDROID_STORAGE, else /tmp/android-storage; made if missing.</summary>
        public static Java.IO.File ExternalStorageDirectory
        {
            get
            {
                string dir = System.Environment.GetEnvironmentVariable("ANDROID_STORAGE");
                if (string.IsNullOrEmpty(dir))
                    dir = "/tmp/android-storage";
                System.IO.Directory.CreateDirectory(dir);
                return new Java.IO.File(dir);
            }
        }
    }
}
