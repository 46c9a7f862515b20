// Stand-in for Mono.Android's Android.Resource ids and the app's packaged drawables.
using System;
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

        /// <summary>The app's Resource.designer.cs class of that kind (Id, Drawable, ...) and the name of one of its ids.</summary>
        internal static Tuple<Assembly, string> FindName(string kind, int id)
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type t in types.Where(t => t.Name == kind && t.DeclaringType != null && t.DeclaringType.Name == "Resource" && t.DeclaringType != typeof(Resource)))
                {
                    FieldInfo f = t.GetFields(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(x => x.IsLiteral && (x.GetRawConstantValue() as int?) == id);
                    if (f != null)
                        return Tuple.Create(asm, f.Name);
                }
            }
            return null;
        }
    }
}
