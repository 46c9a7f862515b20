// Stand-in for Mono.Android's Android.Resource ids, and the lookup of the app's own Resource.designer.cs names.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Android
{
    public sealed partial class Resource
    {
        public sealed partial class Layout
        {
            public const int SimpleListItem1 = 17367043;
        }

        static readonly Dictionary<(string, int), Tuple<Assembly, string>> myFound = new Dictionary<(string, int), Tuple<Assembly, string>>();

        /// <summary>The assembly whose Resource class (Xamarin's Resource.designer.cs) has this id in its nested class kind (Id, Drawable, ...), and the id's name; null when none has.</summary>
        internal static Tuple<Assembly, string> FindName(string kind, int id)
        {
            lock (myFound)
            {
                if (myFound.TryGetValue((kind, id), out var found))
                    return found;
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types;
                    try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                    foreach (Type t in types.Where(t => t.Name == kind && t.DeclaringType != null && t.DeclaringType.Name == "Resource" && t.DeclaringType != typeof(Resource)))
                    {
                        FieldInfo f = t.GetFields(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(x => x.IsLiteral && (x.GetRawConstantValue() as int?) == id);
                        if (f != null)
                            return myFound[(kind, id)] = Tuple.Create(asm, f.Name);
                    }
                }
                return null;
            }
        }
    }
}
