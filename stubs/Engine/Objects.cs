// Stand-in for the engine's (Unity's) object model: Object (null semantics of destroyed objects,
// Destroy at the end of the frame, DontDestroyOnLoad, Instantiate with the engine's field copy),
// GameObject, Component, Behaviour, MonoBehaviour (messages and coroutines) and ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public enum PrimitiveType { Sphere, Capsule, Plane, Quad }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeReference : Attribute { }

    public class Object
    {
        static int s_NextId;
        int m_InstanceID;
        string m_Name = "";
        internal bool m_Destroyed, m_DestroyQueued;
        public HideFlags hideFlags;

        public Object() { m_InstanceID = ++s_NextId; }

        public virtual string name { get { Check(); return m_Name; } set { Check(); m_Name = value ?? ""; } }
        public int GetInstanceID() => m_InstanceID;

        void Check()
        {
            if (m_Destroyed) throw new MissingReferenceException("The object of type '" + GetType().Name + "' has been destroyed but you are still trying to access it.");
        }

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.m_Destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = !Alive(a), bn = !Alive(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && !Alive(this);
        public override int GetHashCode() => m_InstanceID;
        public override string ToString() => Alive(this) ? m_Name + " (" + GetType().FullName + ")" : "null";

        // ---- destruction ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            if (t > 0f) { EngineLoop.Later(t, () => Destroy(obj)); return; }
            if (obj.m_DestroyQueued) return;
            obj.m_DestroyQueued = true;
            EngineLoop.QueueDestroy(obj);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// The allowDestroyingAssets flag is ignored in this stub, so any live object is destroyed
        /// at once. Unity refuses to destroy an asset unless the flag is true and reports an error
        /// instead.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!Alive(obj)) return;
            obj.DestroyNow();
        }
        internal virtual void DestroyNow() { m_Destroyed = true; }

        // an engine asset's copy: its own id, arrays and lists not shared
        internal virtual Object Duplicate()
        {
            var o = (Object)MemberwiseClone();
            o.m_InstanceID = ++s_NextId;
            for (Type t = GetType(); t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(o);
                    if (v is Array a) f.SetValue(o, a.Clone());
                    else if (v is System.Collections.IList l && v.GetType().IsGenericType) f.SetValue(o, Activator.CreateInstance(v.GetType(), l));
                    else if (v is System.Collections.IDictionary d && v.GetType().IsGenericType) f.SetValue(o, Activator.CreateInstance(v.GetType(), d));
                }
            return o;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject g = target as GameObject ?? (target as Component)?.gameObject;
            if (g == null) return;
            // When given a child object, this stub moves the child's whole root hierarchy into the
            // kept scene. Unity only accepts root objects and warns when given anything else.
            Transform root = g.transform.root;
            root.gameObject.m_Scene = SceneManagement.SceneManager.DontDestroy;
        }

        // ---- lookups ----
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static T FindObjectOfType<T>() where T : Object => (T)Find(typeof(T)).FirstOrDefault();
        public static Object[] FindObjectsOfType(Type type) => Find(type).ToArray();
        /// <summary>
        /// No object is ever skipped because of its hideFlags here. Unity's FindObjectsOfType
        /// leaves out objects that have HideFlags.DontSave set.
        /// </summary>
        static IEnumerable<Object> Find(Type type)
        {
            // scripts that have woken are the only ones that can be live and active
            if (typeof(MonoBehaviour).IsAssignableFrom(type))
            {
                foreach (MonoBehaviour mb in Lifecycle.s_Live.ToArray())
                    if (!mb.m_Destroyed && type.IsInstanceOfType(mb) && mb.gameObject.activeInHierarchy && mb.gameObject.InLoadedScene) yield return mb;
                yield break;
            }
            foreach (GameObject g in GameObject.s_All.ToArray())
            {
                if (g.m_Destroyed || !g.InLoadedScene) continue;
                if (!g.activeInHierarchy) continue;
                if (type.IsAssignableFrom(typeof(GameObject))) yield return g;
                foreach (Component c in g.m_Components.ToArray())
                    if (!c.m_Destroyed && type.IsInstanceOfType(c)) yield return c;
            }
            foreach (ScriptableObject s in ScriptableObject.s_All.ToArray())
                if (!s.m_Destroyed && type.IsInstanceOfType(s)) yield return s;
        }

        // ---- instantiation ----
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Cloner.Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Cloner.Clone(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Clone(original, null, true, position, rotation);
    }

    public class MissingReferenceException : Exception { public MissingReferenceException(string m) : base(m) { } }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_All = new List<GameObject>();
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        // the scene of a root object; children take their root's
        internal SceneManagement.SceneData m_Scene;
        Transform m_Transform;
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        internal GameObject(string name, bool withTransform)
        {
            this.name = name;
            s_All.Add(this);
            m_Scene = SceneManagement.SceneManager.Active;
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
        }

        public Transform transform => m_Transform;
        public bool activeSelf => m_ActiveSelf;
        // any SetActive or reparenting bumps the version, which drops every cached answer
        internal static int s_HierarchyVersion;
        int m_ActiveVersion = -1;
        bool m_ActiveCache;
        public bool activeInHierarchy
        {
            get
            {
                if (m_ActiveVersion == s_HierarchyVersion) return m_ActiveCache;
                bool a = m_ActiveSelf && (m_Transform.m_Parent == null || m_Transform.m_Parent.m_GameObject.activeInHierarchy);
                m_ActiveCache = a;
                m_ActiveVersion = s_HierarchyVersion;
                return a;
            }
        }
        public bool CompareTag(string t) => tag == t;
        internal bool InLoadedScene { get { var d = transform.root.gameObject.m_Scene; return d != null && d.loaded; } }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool before = activeInHierarchy;
            m_ActiveSelf = value;
            s_HierarchyVersion++;
            bool after = activeInHierarchy;
            if (before != after) Lifecycle.HierarchyChanged(this, after);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return null;
            Component c = Lifecycle.Create(type);
            Attach(c);
            if (c is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null) Attach(Lifecycle.Create(typeof(ParticleSystemRenderer)));
            Lifecycle.Added(c);
            return c;
        }
        internal void Attach(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject g = new GameObject(type.ToString());
            MeshFilter mf = g.AddComponent<MeshFilter>();
            mf.sharedMesh = Mesh.Primitive(type);
            g.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Sphere: g.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: g.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Plane:
                case PrimitiveType.Quad: g.AddComponent<MeshCollider>().sharedMesh = mf.sharedMesh; break;
                default: g.AddComponent<BoxCollider>(); break;
            }
            return g;
        }

        // ---- component queries ----
        internal IEnumerable<Component> Live() { foreach (Component c in m_Components) if (!c.m_Destroyed) yield return c; }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) { foreach (Component c in Live()) if (type.IsInstanceOfType(c)) return c; return null; }
        public T[] GetComponents<T>() => Live().OfType<T>().ToArray();
        public Component[] GetComponents(Type type) => Live().Where(type.IsInstanceOfType).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            foreach (Component c in Descend(includeInactive)) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Descend(includeInactive).OfType<T>().ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            foreach (Component c in Ascend(includeInactive)) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive) => Ascend(includeInactive).OfType<T>().ToArray();

        // depth-first, self first; inactive subtrees are skipped unless asked for
        IEnumerable<Component> Descend(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            var stack = new Stack<Transform>();
            stack.Push(m_Transform);
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                GameObject g = t.m_GameObject;
                if (g.m_Destroyed || (!includeInactive && !g.m_ActiveSelf)) continue;
                foreach (Component c in g.m_Components.ToArray()) if (!c.m_Destroyed) yield return c;
                for (int i = t.m_Children.Count - 1; i >= 0; i--) stack.Push(t.m_Children[i]);
            }
        }
        IEnumerable<Component> Ascend(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                GameObject g = t.m_GameObject;
                if (!includeInactive && !g.activeInHierarchy) continue;
                foreach (Component c in g.m_Components.ToArray()) if (!c.m_Destroyed) yield return c;
            }
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            bool active = activeInHierarchy;
            foreach (Transform child in m_Transform.m_Children.ToArray()) child.m_GameObject.DestroyNow();
            foreach (Component c in m_Components.ToArray()) if (!(c is Transform)) Lifecycle.Remove(c, active);
            if (m_Transform.m_Parent != null) m_Transform.m_Parent.m_Children.Remove(m_Transform);
            s_HierarchyVersion++;
            m_Transform.m_Destroyed = true;
            m_Destroyed = true;
            s_All.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;
        // engine components that physics or rendering look up keep themselves in a list
        internal virtual void Registered(bool on) { }

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        public bool CompareTag(string t) => m_GameObject.CompareTag(t);
        public override string name { get => m_GameObject.name; set => m_GameObject.name = value; }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public Component[] GetComponents(Type type) => m_GameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type t, bool includeInactive = false) => m_GameObject.GetComponentInChildren(t, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            // Destroying a Transform in this stub destroys its whole GameObject. Unity does not
            // allow a Transform to be destroyed and logs an error instead.
            if (this is Transform) { m_GameObject.DestroyNow(); return; }
            Lifecycle.Remove(this, m_GameObject.activeInHierarchy);
        }
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                Lifecycle.EnabledChanged(this);
            }
        }
        public bool isActiveAndEnabled => m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy && !m_Destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();
        internal bool m_Awoken, m_Started;
        internal Messages m_Msgs;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine);
        }
    }

    public class ScriptableObject : Object
    {
        internal static readonly List<ScriptableObject> s_All = new List<ScriptableObject>();
        public ScriptableObject() { s_All.Add(this); }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type t)
        {
            var s = (ScriptableObject)Activator.CreateInstance(t, true);
            Lifecycle.Message(s, "Awake");
            Lifecycle.Message(s, "OnEnable");
            return s;
        }
        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            Lifecycle.Message(this, "OnDisable");
            Lifecycle.Message(this, "OnDestroy");
            m_Destroyed = true;
            s_All.Remove(this);
        }
    }
}
