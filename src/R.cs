/*
 * Reflection lookups keyed by the type's full name and the member name back the field getters and
 * setters. Fields are resolved once and cached, while methods are searched anew on each call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace ModernWarfare
{
    // Reflection helpers. Most game hooks are private fields with no public surface; we reach in
    // once, cache the FieldInfo, and let callers speak names.
    public static class R
    {
        const BindingFlags BF = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
        static readonly Dictionary<string, FieldInfo> cache = new Dictionary<string, FieldInfo>();

        public static FieldInfo F(Type t, string name)
        {
            string k = t.FullName + "::" + name;
            FieldInfo fi;
            if (cache.TryGetValue(k, out fi)) return fi;
            // DeclaredOnly hides inherited members, so the loop climbs BaseType itself to reach
            // private fields of base classes.
            for (Type c = t; c != null && fi == null; c = c.BaseType)
                fi = c.GetField(name, BF);
            // A miss is cached as null too, so the warning is logged once per type and name.
            cache[k] = fi;
            if (fi == null) Plugin.Log.LogWarning("[R] field not found: " + k);
            return fi;
        }

        public static T Get<T>(object o, string name)
        {
            FieldInfo fi = F(o.GetType(), name);
            if (fi == null) return default(T);
            object v = fi.GetValue(o);
            // A stored value of the wrong type throws InvalidCastException here; only a missing
            // field or a null value yields default.
            return v == null ? default(T) : (T)v;
        }
        public static void Set(object o, string name, object v)
        {
            FieldInfo fi = F(o.GetType(), name);
            if (fi != null) fi.SetValue(o, v);
        }

        public static T GetStatic<T>(Type t, string name)
        {
            FieldInfo fi = F(t, name);
            return fi == null ? default(T) : (T)fi.GetValue(null);
        }

        public static MethodInfo M(Type t, string name, int paramCount)
        {
            for (Type c = t; c != null; c = c.BaseType)
                foreach (MethodInfo mi in c.GetMethods(BF))
                    if (mi.Name == name && (paramCount < 0 || mi.GetParameters().Length == paramCount))
                        return mi;
            return null;
        }

        public static object Call(object o, string name, params object[] args)
        {
            // Overloads are told apart only by argument count.
            MethodInfo mi = M(o.GetType(), name, args.Length);
            return mi == null ? null : mi.Invoke(o, args);
        }
    }
}
