// Stand-in for the engine's (Unity's) physics: colliders tested by their world bounds (box,
// sphere, capsule, mesh), ray/sphere/box queries with layer masks and trigger rules, and
// rigidbodies that move their transform and, each fixed step, move by their velocity (no
// gravity, no collision response). Joints are data only.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum RigidbodyInterpolation { None, Interpolate }

    public struct LayerMask
    {
        // the engine's built-in layers, then the project's own
        static readonly string[] s_Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Ground", "Unit" };
        public int value { get; set; }
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static string LayerToName(int layer) => layer >= 0 && layer < s_Names.Length ? s_Names[layer] : "";
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> s_All = new List<Collider>();
        internal bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger;
        internal override void Registered(bool on) { if (on) { if (!s_All.Contains(this)) s_All.Add(this); } else s_All.Remove(this); }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);
        int m_Stamp = -1;
        Bounds m_Local, m_World;
        /// <summary>
        /// These world bounds are worked out even for a disabled collider or an inactive object,
        /// where Unity returns an empty box.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                Bounds lb = LocalBounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                if (m_Stamp == transform.m_PoseStamp && lb.center == m_Local.center && lb.extents == m_Local.extents) return m_World;
                m_Stamp = transform.m_PoseStamp; m_Local = lb;
                return m_World = Bounds.Transform(m, lb);
            }
        }
        /// <summary>
        /// The point lies on the bounds box, not on the shape, so for a sphere it can be a box
        /// corner, where Unity's ClosestPoint follows the real surface.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
        internal bool Usable => m_Enabled && !m_Destroyed && gameObject.activeInHierarchy;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero, size = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * radius * 2f);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        internal override Bounds LocalBounds
        {
            get
            {
                Vector3 s = Vector3.one * radius * 2f;
                s[direction] = Mathf.Max(height, radius * 2f);
                return new Bounds(center, s);
            }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> s_All = new List<Rigidbody>();
        internal override void Registered(bool on) { if (on) { if (!s_All.Contains(this)) s_All.Add(this); } else s_All.Remove(this); }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get => m_Mass; set => m_Mass = Mathf.Max(1e-7f, value); }
        float m_Mass = 1f;
        public float drag, angularDrag = 0.05f;
        public bool isKinematic, useGravity = true, detectCollisions = true;
        public RigidbodyInterpolation interpolation;
        // the engine's default cap on the spin rate
        const float MaxAngularVelocity = 7f;
        // the centre of mass is the body's origin
        public Vector3 worldCenterOfMass => transform.position;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Both moves land on the transform at once, where Unity carries out MovePosition and
        /// MoveRotation during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion q) => transform.rotation = q;

        /// <summary>
        /// Velocity changes at once here, while Unity holds an added force or impulse until the
        /// next physics step.
        /// </summary>
        public void AddForce(Vector3 f, ForceMode mode) { if (!isKinematic) velocity += Change(f, mode); }
        public void AddTorque(Vector3 t, ForceMode mode) { if (!isKinematic) angularVelocity += Change(t, mode); }
        Vector3 Change(Vector3 f, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force: return f / mass * Time.fixedDeltaTime;
                case ForceMode.Acceleration: return f * Time.fixedDeltaTime;
                case ForceMode.Impulse: return f / mass;
                default: return f;
            }
        }

        internal void Integrate(float dt)
        {
            if (isKinematic) return;
            velocity *= Mathf.Clamp01(1f - drag * dt);
            angularVelocity *= Mathf.Clamp01(1f - angularDrag * dt);
            if (angularVelocity.sqrMagnitude > MaxAngularVelocity * MaxAngularVelocity) angularVelocity = angularVelocity.normalized * MaxAngularVelocity;
            if (velocity.sqrMagnitude > 0f) transform.position += velocity * dt;
            float w = angularVelocity.magnitude;
            if (w > 1e-6f) transform.rotation = Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, angularVelocity / w) * transform.rotation;
        }
    }

    public enum ConfigurableJointMotion { Locked, Free }
    public struct JointDrive
    {
    }
    public class Joint : Component
    {
    }
    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion, yMotion, zMotion, angularXMotion, angularYMotion, angularZMotion;
        public JointDrive xDrive, yDrive, zDrive, angularXDrive, angularYZDrive, slerpDrive;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = -1;

        // transforms are always in step with the bodies, and with no collision response there is
        // nothing for a pair of colliders to ignore
        public static void SyncTransforms() { }
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { }

        internal static void Simulate(float dt)
        {
            foreach (Rigidbody r in s_RigidbodiesSnapshot())
                if (!r.isKinematic && (r.velocity != Vector3.zero || r.angularVelocity != Vector3.zero) && !r.m_Destroyed && r.gameObject.activeInHierarchy) r.Integrate(dt);
            Triggers();
        }

        // each step, the scripts on a trigger hear OnTriggerStay for every collider with a body inside it
        static void Triggers()
        {
            // one snapshot serves the step: the scripts called may add or remove colliders
            Collider[] all = Collider.s_All.ToArray();
            foreach (Collider t in all)
            {
                if (!t.isTrigger || !t.Usable) continue;
                var scripts = new List<MonoBehaviour>();
                foreach (Component c in t.gameObject.m_Components)
                    if (c is MonoBehaviour mb && mb.isActiveAndEnabled && mb.m_Msgs?.OnTriggerStay != null) scripts.Add(mb);
                if (scripts.Count == 0) continue;
                Bounds tb = t.bounds;
                foreach (Collider o in all)
                {
                    // Only a non-trigger collider with a body overlapping t is reported, and only
                    // to t's own scripts. Unity also fires when the trigger's own body touches a
                    // static collider and for pairs of triggers, sends OnTriggerEnter and
                    // OnTriggerExit, and tells the other object's scripts too. detectCollisions is
                    // never read, so such a body still fires triggers here.
                    if (o == t || o.isTrigger || !o.Usable || o.attachedRigidbody == null || !o.bounds.Intersects(tb)) continue;
                    foreach (MonoBehaviour mb in scripts) if (!mb.m_Destroyed) Lifecycle.Call(mb, mb.m_Msgs.OnTriggerStay, o);
                }
            }
        }
        static Rigidbody[] s_RigidbodiesSnapshot() => Rigidbody.s_All.ToArray();

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            // UseGlobal always lets triggers through, which Unity does only while
            // Physics.queriesHitTriggers keeps its default of true.
            bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal;
            List<Collider> all = Collider.s_All;
            for (int i = 0; i < all.Count; i++)
            {
                Collider c = all[i];
                if (!c.Usable) continue;
                if ((mask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && !triggers) continue;
                yield return c;
            }
        }

        // ray (or swept sphere, radius r) against one collider's world bounds
        internal static bool Test(Collider c, Vector3 origin, Vector3 dir, float r, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 d = dir.normalized;
            if (d.sqrMagnitude < 1e-12f) return false;
            Bounds b = c.bounds;
            Vector3 mn = b.min, mx = b.max;
            if (r > 0f) { mn.x -= r; mn.y -= r; mn.z -= r; mx.x += r; mx.y += r; mx.z += r; }
            // slab test; a ray starting inside hits at distance 0
            float t0 = 0f, t1 = maxDistance;
            if (!Slab(origin.x, d.x, mn.x, mx.x, ref t0, ref t1) || !Slab(origin.y, d.y, mn.y, mx.y, ref t0, ref t1) || !Slab(origin.z, d.z, mn.z, mx.z, ref t0, ref t1)) return false;
            float t = t0;
            Vector3 p = origin + d * t;
            Vector3 n;
            if (t <= 0f) n = -d;
            else
            {
                n = Vector3.zero; float best = float.MaxValue;
                for (int i = 0; i < 3; i++)
                {
                    float dl = Math.Abs(p[i] - mn[i]), dh = Math.Abs(p[i] - mx[i]);
                    if (dl < best) { best = dl; n = Vector3.zero; n[i] = -1f; }
                    if (dh < best) { best = dh; n = Vector3.zero; n[i] = 1f; }
                }
            }
            hit = new RaycastHit { point = r > 0f ? p - n * r : p, normal = n, distance = t, collider = c };
            return true;
        }

        static bool Slab(float o, float d, float mn, float mx, ref float t0, ref float t1)
        {
            if (Math.Abs(d) < 1e-9f) return o >= mn && o <= mx;
            float a = (mn - o) / d, b = (mx - o) / d;
            if (a > b) { float x = a; a = b; b = x; }
            if (a > t0) t0 = a;
            if (b < t1) t1 = b;
            return t0 <= t1;
        }

        static List<RaycastHit> Cast(Vector3 origin, Vector3 dir, float r, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var list = new List<RaycastHit>();
            foreach (Collider c in Candidates(mask, q))
                if (Test(c, origin, dir, r, maxDistance, out RaycastHit h)) list.Add(h);
            // Hits come out nearest first, so RaycastAll, SphereCastAll and RaycastNonAlloc keep
            // that order, while Unity leaves their order undefined.
            list.Sort((a, b) => a.distance.CompareTo(b.distance));
            return list;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var l = Cast(origin, direction, 0f, maxDistance, layerMask, q);
            hitInfo = l.Count > 0 ? l[0] : default;
            return l.Count > 0;
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, maxDistance, layerMask, q).ToArray();
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(origin, direction, 0f, maxDistance, layerMask, q), results);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var l = Cast(origin, direction, radius, maxDistance, layerMask, q);
            hitInfo = l.Count > 0 ? l[0] : default;
            return l.Count > 0;
        }
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, radius, maxDistance, layerMask, q).ToArray();

        static int Fill(List<RaycastHit> l, RaycastHit[] results)
        {
            int n = Math.Min(l.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = l[i];
            return n;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var list = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, q)) if (c.bounds.SqrDistance(position) <= radius * radius) list.Add(c);
            return list.ToArray();
        }
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            // the oriented box is tested by its world bounds, as every collider is
            Bounds box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
                box.Encapsulate(center + orientation * new Vector3((i & 1) != 0 ? halfExtents.x : -halfExtents.x, (i & 2) != 0 ? halfExtents.y : -halfExtents.y, (i & 4) != 0 ? halfExtents.z : -halfExtents.z));
            var list = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, q)) if (c.bounds.Intersects(box)) list.Add(c);
            return list.ToArray();
        }
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            Collider[] all = OverlapBox(center, halfExtents, orientation, mask, q);
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }
    }
}
