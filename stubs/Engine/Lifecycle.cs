// Stand-in for the engine's (Unity's) script lifecycle: Awake/OnEnable when an object becomes
// active, Start before the first update, OnDisable/OnDestroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal sealed class Messages
    {
        public MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy, OnPreCull;
        public MethodInfo OnTriggerStay;
    }

    internal static class Lifecycle
    {
        static readonly Dictionary<Type, Messages> s_Cache = new Dictionary<Type, Messages>();
        internal static readonly List<MonoBehaviour> s_Live = new List<MonoBehaviour>();
        internal static readonly List<MonoBehaviour> s_StartQueue = new List<MonoBehaviour>();

        internal static Messages For(Type t)
        {
            if (s_Cache.TryGetValue(t, out Messages m)) return m;
            m = new Messages();
            foreach (FieldInfo f in typeof(Messages).GetFields()) f.SetValue(m, Find(t, f.Name, f.Name == "OnTriggerStay" ? new[] { typeof(Collider) } : Type.EmptyTypes));
            s_Cache[t] = m;
            return m;
        }

        static MethodInfo Find(Type t, string name) => Find(t, name, Type.EmptyTypes);
        static MethodInfo Find(Type t, string name, Type[] args)
        {
            for (Type k = t; k != null && k != typeof(MonoBehaviour) && k != typeof(ScriptableObject) && k != typeof(object); k = k.BaseType)
            {
                MethodInfo mi = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args, null);
                if (mi != null) return mi;
            }
            return null;
        }

        // calls a message; an exception is logged and swallowed, as the engine does
        internal static object Call(object target, MethodInfo m)
        {
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        internal static void Call(object target, MethodInfo m, object arg)
        {
            try { m.Invoke(target, new[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static void Message(object target, string name)
        {
            MethodInfo m = Find(target.GetType(), name);
            Call(target, m);
        }

        internal static Component Create(Type type)
        {
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type)) throw new ArgumentException("AddComponent: " + type + " is not a concrete component type");
            return (Component)Activator.CreateInstance(type, true);
        }

        // a component was attached to its object
        internal static void Added(Component c)
        {
            c.Registered(true);
            if (c is MonoBehaviour mb && c.gameObject.activeInHierarchy) Activate(mb);
        }

        static void Activate(MonoBehaviour mb)
        {
            if (mb.m_Destroyed) return;
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                mb.m_Msgs = For(mb.GetType());
                s_Live.Add(mb);
                Call(mb, mb.m_Msgs.Awake);
                if (mb.m_Destroyed || !mb.gameObject.activeInHierarchy) return;
            }
            if (mb.m_Enabled) Enable(mb);
        }

        static void Enable(MonoBehaviour mb)
        {
            Call(mb, mb.m_Msgs.OnEnable);
            if (!mb.m_Started && !s_StartQueue.Contains(mb)) s_StartQueue.Add(mb);
        }

        internal static void HierarchyChanged(GameObject g, bool active)
        {
            var list = new List<MonoBehaviour>();
            Collect(g.transform, list);
            foreach (MonoBehaviour mb in list)
            {
                if (mb.m_Destroyed) continue;
                if (active) Activate(mb);
                else
                {
                    if (mb.m_Awoken && mb.m_Enabled) Call(mb, mb.m_Msgs.OnDisable);
                    Coroutines.StopAll(mb);
                }
            }
        }

        static void Collect(Transform t, List<MonoBehaviour> list)
        {
            foreach (Component c in t.m_GameObject.m_Components) if (c is MonoBehaviour mb) list.Add(mb);
            foreach (Transform ch in t.m_Children) if (ch.m_GameObject.m_ActiveSelf) Collect(ch, list);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!(b is MonoBehaviour mb) || !mb.m_Awoken || !mb.gameObject.activeInHierarchy) return;
            if (mb.m_Enabled) Enable(mb);
            else Call(mb, mb.m_Msgs.OnDisable);
        }

        internal static void Remove(Component c, bool active)
        {
            if (c.m_Destroyed) return;
            if (c is MonoBehaviour mb && mb.m_Awoken)
            {
                if (active && mb.m_Enabled) Call(mb, mb.m_Msgs.OnDisable);
                Call(mb, mb.m_Msgs.OnDestroy);
                Coroutines.StopAll(mb);
                s_Live.Remove(mb);
            }
            c.Registered(false);
            c.m_Destroyed = true;
            c.gameObject.m_Components.Remove(c);
        }

        // ---- per-frame phases ----
        internal static void RunStarts()
        {
            if (s_StartQueue.Count == 0) return;
            foreach (MonoBehaviour mb in s_StartQueue.ToArray())
            {
                if (mb.m_Destroyed) { s_StartQueue.Remove(mb); continue; }
                if (!mb.isActiveAndEnabled) continue;
                s_StartQueue.Remove(mb);
                if (mb.m_Started) continue;
                mb.m_Started = true;
                object r = Call(mb, mb.m_Msgs.Start);
                if (r is IEnumerator e && !mb.m_Destroyed) mb.StartCoroutine(e);
            }
        }

        internal static void Run(Func<Messages, MethodInfo> pick)
        {
            foreach (MonoBehaviour mb in s_Live.ToArray())
            {
                if (!mb.m_Started || mb.m_Destroyed || !mb.m_Enabled) continue;
                MethodInfo m = pick(mb.m_Msgs);
                if (m == null || !mb.gameObject.activeInHierarchy) continue;
                Call(mb, m);
            }
        }
    }
}
