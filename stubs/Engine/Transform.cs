// Stand-in for the engine's (Unity's) transform tree: parent/children, local and world pose,
// Find by name or "a/b" path, the point/direction/vector conversions and their inverses.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_LocalPosition = Vector3.zero;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        // world pose, worked out on demand and kept until this transform or an ancestor moves;
        // a dirty transform's descendants are all dirty too
        bool m_Dirty = true, m_InverseDirty = true;
        Matrix4x4 m_World, m_WorldInverse;
        Quaternion m_WorldRotation;
        static int s_Stamps;
        // changes each time the world pose is worked out anew
        internal int m_PoseStamp;

        internal Transform() { }

        internal void MarkDirty()
        {
            if (m_Dirty) return;
            m_Dirty = true;
            m_InverseDirty = true;
            foreach (Transform c in m_Children) c.MarkDirty();
        }

        void Clean()
        {
            if (!m_Dirty) return;
            Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
            if (m_Parent == null) { m_World = local; m_WorldRotation = m_LocalRotation; }
            else { m_World = m_Parent.localToWorldMatrix * local; m_WorldRotation = m_Parent.rotation * m_LocalRotation; }
            m_Dirty = false;
            m_PoseStamp = ++s_Stamps;
        }

        public Vector3 localPosition { get => m_LocalPosition; set { m_LocalPosition = value; MarkDirty(); } }
        public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = Quaternion.Normalize(value); MarkDirty(); } }
        public Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; MarkDirty(); } }
        /// <summary>
        /// read-only here; Unity's Transform also lets localEulerAngles be set.
        /// </summary>
        public Vector3 localEulerAngles => m_LocalRotation.eulerAngles;

        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition);
            set => localPosition = m_Parent == null ? value : m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get { Clean(); return m_WorldRotation; }
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        /// <summary>
        /// each axis of the parent's scale is multiplied in with no regard to rotation; Unity
        /// derives lossyScale from the world matrix, so the two differ under a rotated parent whose
        /// scale is not uniform.
        /// </summary>
        public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

        public Matrix4x4 localToWorldMatrix { get { Clean(); return m_World; } }
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Clean();
                if (m_InverseDirty) { m_WorldInverse = m_World.inverse; m_InverseDirty = false; }
                return m_WorldInverse;
            }
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);

        public void SetPositionAndRotation(Vector3 p, Quaternion q) { position = p; rotation = q; }
        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }

        // ---- hierarchy ----
        public Transform parent => m_Parent;
        public Transform root { get { Transform t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
        public int childCount => m_Children.Count;
        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds");
            return m_Children[index];
        }
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.m_Parent) if (t == p) return true; return false; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_Parent) return;
            if (p != null && p.IsChildOf(this)) { Debug.LogError("Cannot parent a transform to its own child"); return; }
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            bool before = m_GameObject.activeInHierarchy;
            SceneManagement.SceneData scene = root.m_GameObject.m_Scene;
            if (m_Parent != null) m_Parent.m_Children.Remove(this);
            m_Parent = p;
            m_Dirty = false;
            MarkDirty();
            GameObject.s_HierarchyVersion++;
            if (p != null) p.m_Children.Add(this);
            else m_GameObject.m_Scene = scene;
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                if (p != null)
                {
                    Vector3 ps = p.lossyScale;
                    m_LocalScale = new Vector3(ps.x != 0 ? ws.x / ps.x : 0, ps.y != 0 ? ws.y / ps.y : 0, ps.z != 0 ? ws.z / ps.z : 0);
                }
                else m_LocalScale = ws;
            }
            bool after = m_GameObject.activeInHierarchy;
            if (before != after) Lifecycle.HierarchyChanged(m_GameObject, after);
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in t.m_Children) if (c.m_GameObject.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
    }

    public class UnityException : Exception { public UnityException(string m) : base(m) { } }
}
