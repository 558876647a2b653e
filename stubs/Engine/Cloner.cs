// Stand-in for the engine's (Unity's) Instantiate: copies a GameObject tree with its components the
// engine's way (serialized fields only: public or [SerializeField], of serializable types; no
// dictionaries, properties, delegates or [NonSerialized] fields), remapping references to objects
// inside the tree to their copies; assets and ScriptableObjects are copied the same way.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Assembly Engine = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> s_Serializable = new Dictionary<Type, bool>();

        sealed class RefEq : IEqualityComparer<Object>
        {
            public bool Equals(Object a, Object b) => ReferenceEquals(a, b);
            public int GetHashCode(Object o) => RuntimeHelpers.GetHashCode(o);
        }

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null) return CloneAsset(original);

            var map = new Dictionary<Object, Object>(new RefEq());
            GameObject copy = CopyTree(src.transform, null, map);
            copy.name = src.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> kv in new List<KeyValuePair<Object, Object>>(map))
                if (kv.Key is Component c && !(c is Transform)) CopyComponent(c, (Component)kv.Value, map);

            Transform t = copy.transform;
            Vector3 wp = src.transform.position; Quaternion wr = src.transform.rotation;
            if (parent != null) { t.m_Parent = parent; parent.m_Children.Add(t); }
            GameObject.s_HierarchyVersion++;
            t.MarkDirty();
            if (pos.HasValue) { t.position = pos.Value; t.rotation = rot ?? Quaternion.identity; }
            else if (parent != null && worldStays) { t.position = wp; t.rotation = wr; }

            foreach (Object o in map.Values) if (o is Component cc) cc.Registered(true);
            if (copy.activeInHierarchy) Lifecycle.HierarchyChanged(copy, true);
            return original is Component oc ? map[oc] : copy;
        }

        static GameObject CopyTree(Transform s, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject sg = s.gameObject;
            var g = new GameObject(sg.name) { layer = sg.layer, tag = sg.tag, hideFlags = sg.hideFlags };
            g.m_ActiveSelf = sg.m_ActiveSelf;
            GameObject.s_HierarchyVersion++;
            Transform t = g.transform;
            t.m_LocalPosition = s.m_LocalPosition; t.m_LocalRotation = s.m_LocalRotation; t.m_LocalScale = s.m_LocalScale;
            if (parent != null) { t.m_Parent = parent; parent.m_Children.Add(t); }
            map[sg] = g; map[s] = t;
            foreach (Component c in sg.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                Component n = Lifecycle.Create(c.GetType());
                g.Attach(n);
                map[c] = n;
            }
            foreach (Transform ch in s.m_Children) CopyTree(ch, t, map);
            return g;
        }

        static void CopyComponent(Component src, Component dst, Dictionary<Object, Object> map)
        {
            if (src is Behaviour sb) ((Behaviour)dst).m_Enabled = sb.m_Enabled;
            CopyFields(src, dst, map, 0);
        }

        static bool IsBase(Type t) => t == null || t == typeof(object) || t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject);

        static FieldInfo[] FieldsOf(Type type)
        {
            if (s_Fields.TryGetValue(type, out FieldInfo[] r)) return r;
            var list = new List<FieldInfo>();
            for (Type t = type; !IsBase(t); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(Declared))
                {
                    if (f.IsInitOnly || f.IsLiteral) continue;
                    if (f.IsNotSerialized) continue;
                    if (t.Assembly == Engine) { list.Add(f); continue; }
                    // A [SerializeReference] field goes through CopyValue like any other value.
                    // Two such fields holding one object therefore get two separate copies. A null
                    // one whose declared type passes IsSerializable and has a parameterless
                    // constructor comes back as a new instance. Unity keeps both the shared
                    // reference and the null for [SerializeReference].
                    if (f.GetCustomAttribute<SerializeReference>() != null) { list.Add(f); continue; }
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (IsSerializable(f.FieldType, true)) list.Add(f);
                }
            return s_Fields[type] = list.ToArray();
        }

        internal static bool IsSerializable(Type t, bool allowCollection)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return allowCollection && t.GetArrayRank() == 1 && IsSerializable(t.GetElementType(), false);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return allowCollection && IsSerializable(t.GetGenericArguments()[0], false);
            if (s_Serializable.TryGetValue(t, out bool ok)) return ok;
            s_Serializable[t] = false;
            ok = !t.IsAbstract && !t.IsInterface && !typeof(Delegate).IsAssignableFrom(t) && !(t.Namespace ?? "").StartsWith("System")
                 && (t.Assembly == Engine && t.IsValueType || t.IsDefined(typeof(SerializableAttribute), false));
            return s_Serializable[t] = ok;
        }

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth)
        {
            foreach (FieldInfo f in FieldsOf(src.GetType()))
                f.SetValue(dst, CopyValue(f.GetValue(src), f.FieldType, map, depth, f.DeclaringType.Assembly == Engine));
        }

        static object CopyValue(object v, Type declared, Dictionary<Object, Object> map, int depth, bool engine)
        {
            if (v is Object o) return o && map.TryGetValue(o, out Object m) ? m : v;
            if (v == null)
            {
                // the engine's serializer never leaves a field of a serializable class null
                if (!engine && depth < 7 && !declared.IsArray && declared.IsClass && declared != typeof(string) && !typeof(Object).IsAssignableFrom(declared)
                    && !(declared.IsGenericType && declared.GetGenericTypeDefinition() == typeof(List<>)) && IsSerializable(declared, false)
                    && declared.GetConstructor(Type.EmptyTypes) != null)
                    return Activator.CreateInstance(declared);
                return null;
            }
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string) return v;
            if (v is Array a)
            {
                Type et = t.GetElementType();
                Array r = Array.CreateInstance(et, a.Length);
                for (int i = 0; i < a.Length; i++) r.SetValue(CopyValue(a.GetValue(i), et, map, depth + 1, engine), i);
                return r;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type et = t.GetGenericArguments()[0];
                var r = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v) r.Add(CopyValue(e, et, map, depth + 1, engine));
                return r;
            }
            if (t.Assembly == Engine)
            {
                if (t.IsValueType) return v;
                if (depth > 10 || v is Delegate) return v;
                object n = RuntimeHelpers.GetUninitializedObject(t);
                CopyFields(v, n, map, depth + 1);
                return n;
            }
            if (engine) return v;
            if (depth > 10) return null;
            object copy = t.IsValueType ? Activator.CreateInstance(t) : (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t));
            CopyFields(v, copy, map, depth + 1);
            return copy;
        }

        static Object CloneAsset(Object original)
        {
            Object copy;
            if (original is ScriptableObject)
            {
                copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<Object, Object>(new RefEq()), 0);
                copy.name = original.name + "(Clone)";
                Lifecycle.Message(copy, "Awake");
                Lifecycle.Message(copy, "OnEnable");
                return copy;
            }
            copy = original.Duplicate();
            copy.name = original.name + "(Clone)";
            return copy;
        }
    }
}
