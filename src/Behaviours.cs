/*
 * Extension helpers find or add components and walk transform hierarchies recursively, while
 * Prefabs keeps templates under one hidden parent. Clone and New put objects beneath that inactive
 * holder, so they stay dormant until moved out, and Kill and KillAll remove objects at once with
 * DestroyImmediate.
 */
using System;
using UnityEngine;

namespace ModernWarfare
{
    public static class Ext
    {
        public static T GetOrAdd<T>(this GameObject g) where T : Component
        {
            T c = g.GetComponent<T>();
            return c != null ? c : g.AddComponent<T>();
        }
        public static Transform FindDeep(this Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                // Depth-first and pre-order: the first match in child order wins, so of two nodes
                // with the same name, the one under the earlier child is returned.
                Transform r = FindDeep(t.GetChild(i), name);
                if (r != null) return r;
            }
            return null;
        }
        public static void SetLayerDeep(this GameObject g, int layer)
        {
            g.layer = layer;
            // Recurses into every descendant, inactive ones included, because enumerating a
            // Transform lists all of its direct children.
            foreach (Transform child in g.transform) SetLayerDeep(child.gameObject, layer);
        }
    }

    public static class Prefabs
    {
        static Transform holder;

        // inactive, scene-surviving parent so cloned templates never wake up on their own
        public static Transform Holder
        {
            get
            {
                if (holder == null)
                {
                    GameObject g = new GameObject("MW_Prefabs");
                    g.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(g);
                    holder = g.transform;
                }
                return holder;
            }
        }

        public static GameObject Clone(GameObject src, string name)
        {
            // Parenting under the inactive holder leaves the copy inactive in the hierarchy, even
            // when src itself is active.
            GameObject g = UnityEngine.Object.Instantiate<GameObject>(src, Holder);
            g.name = name;
            g.transform.localPosition = Vector3.zero;
            return g;
        }

        public static GameObject New(string name)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(Holder, false);
            return g;
        }

        public static void Kill(UnityEngine.Object o)
        {
            if (o != null) UnityEngine.Object.DestroyImmediate(o);
        }

        public static void KillAll<T>(GameObject root) where T : Component
        {
            foreach (T c in root.GetComponentsInChildren<T>(true)) Kill(c);
        }
    }
}
