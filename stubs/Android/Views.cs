// Stand-in for Android.Views: View, named for printing after the app's Resource.Id constants.
using System;
using System.Collections.Generic;
using System.Reflection;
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
        internal string Name => Id == NoId ? GetType().Name : IdNames.Find(Id);
    }

    static class IdNames
    {
        static readonly Dictionary<int, string> myNames = new Dictionary<int, string>();
        static int myScanned = -1;

        internal static string Find(int id)
        {
            lock (myNames)
            {
                if (myNames.TryGetValue(id, out var name))
                    return name;
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                if (assemblies.Length != myScanned)
                {
                    myScanned = assemblies.Length;
                    foreach (var a in assemblies)
                        Scan(a);
                    if (myNames.TryGetValue(id, out name))
                        return name;
                }
                return id.ToString();
            }
        }

        static void Scan(Assembly assembly)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types; }
            catch (Exception) { return; }
            foreach (var t in types)
            {
                if (t == null || t.Name != "Resource" || t.Assembly == typeof(View).Assembly) continue;
                var ids = t.GetNestedType("Id", BindingFlags.Public | BindingFlags.NonPublic);
                if (ids == null) continue;
                foreach (var f in ids.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                {
                    if (f.FieldType != typeof(int)) continue;
                    if (f.GetValue(null) is int value && !myNames.ContainsKey(value))
                        myNames[value] = f.Name;
                }
            }
        }
    }
}
