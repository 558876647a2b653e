using System;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;

namespace ModernWarfare
{
    /// <summary>Build a machine from a spec: a Broom_1 chassis whose body is made of mesh parts,
    /// with empties, box colliders, hands and seats where the spec says, registered as its own
    /// unit base. Riders are reported back per seat.
    /// </summary>
    public static class MachineKit
    {
        public static readonly Dictionary<string, GameObject> Bases = new Dictionary<string, GameObject>();
        public static readonly Dictionary<string, Mesh> BodyMeshes = new Dictionary<string, Mesh>();

        /// <summary>Asset space into the base's model space: scaled, turned 180° and lifted so the
        /// lowest mesh point sits on the ground. <paramref name="extraLift"/> raises the whole body
        /// afterwards.</summary>
        public static Matrix4x4 ArmaXf(string bodyAsset, float scale, float extraLift)
        {
            // Uniform scale, so the order of scale and the 180° yaw makes no difference; only the
            // translation has to come last.
            var basis = Matrix4x4.Scale(Vector3.one * scale) * Matrix4x4.Rotate(Quaternion.Euler(0f, 180f, 0f));
            var lift  = extraLift;
            var body  = AssetLib.Load(bodyAsset);
            if (body != null)
            {
                var lowest = float.MaxValue;
                foreach (var v in body.P) lowest = Mathf.Min(lowest, basis.MultiplyPoint3x4(v).y);
                // Moves the lowest transformed point to y = extraLift. With scale 2 and the lowest
                // asset vertex at y = -0.5, lowest is -1 and lift becomes extraLift + 1. A null or
                // vertex-less body gets only extraLift.
                if (lowest < float.MaxValue) lift -= lowest;     // the lowest geometry (wheels or skids) on the ground
            }
            return Matrix4x4.Translate(new Vector3(0, lift, 0)) * basis;
        }

        /// <summary>A named point in the body's data, carried into base local space. Falls back to the
        /// given spot if the asset doesn't define it.</summary>
        public static Vector3 Pt(string asset, string point, Matrix4x4 xf, Vector3 fallback)
        {
            var m = AssetLib.Load(asset);
            // The fallback is returned untransformed, so it must already be in base local space.
            return m == null || !m.HasPt(point) ? fallback : xf.MultiplyPoint3x4(m.Pts[point]);
        }

        /// <summary>A place a rider can fit: the hip spot, unless mesh sits over it with too little
        /// clearance - then the seat is lowered under the lowest mesh above it, by the headroom.
        /// This only ever lowers the seat, it never cuts the model.</summary>
        public static Vector3 UnderRoof(string asset, Matrix4x4 xf, Vector3 hip, float headroom)
        {
            var m = AssetLib.Load(asset);
            if (m == null) return hip;
            var lowest = float.MaxValue;
            foreach (var v in m.P)
            {
                var q = xf.MultiplyPoint3x4(v);
                // Only vertices inside a 0.56 × 0.56 square centred on the hip count as overhead.
                if (Mathf.Abs(q.x - hip.x) > 0.28f || Mathf.Abs(q.z - hip.z) > 0.28f) continue;
                if (q.y < hip.y + 0.30f) continue;               // not over the hips (the skid, the floor pan)
                if (q.y < lowest) lowest = q.y;
            }
            // Example: hip y 1.0, headroom 0.9, lowest overhead vertex 1.5 gives a seat at y 0.6.
            if (lowest == float.MaxValue || lowest - hip.y >= headroom) return hip;   // nothing there, or fine
            // This is reached only when the gap is under the headroom, so it matters only for
            // headrooms above 1.6.
            if (lowest - hip.y > 1.6f) return hip;                                    // not actually overhead
            // Counts every lowered seat across all calls and all machines.
            Lowered++;
            return new Vector3(hip.x, lowest - headroom, hip.z);
        }
        public static int Lowered;

        public static Bounds MeshBounds(string asset, Matrix4x4 xf)
        {
            var m = AssetLib.Load(asset);
            // A missing or empty asset gives a 1-unit box centred one unit up.
            if (m == null || m.P.Length == 0) return new Bounds(Vector3.up, Vector3.one);
            // Starts from a real point with zero size. A default Bounds would also take in the
            // origin.
            var b = new Bounds(xf.MultiplyPoint3x4(m.P[0]), Vector3.zero);
            foreach (var v in m.P) b.Encapsulate(xf.MultiplyPoint3x4(v));
            return b;
        }

        /// <summary>The chassis for a machine: prefab → database entity → UnitBase.</summary>
        public static GameObject MakeBase(MachineSpec s)
        {
            var donor = Registry.VanillaBase("Broom_1");
            if (donor == null) throw new Exception("Broom_1 base not found");
            var go = Prefabs.Clone(donor, "MW_Base_" + s.Key);

            // The donor's "Scale" wrapper goes to 1:1.
            var scl = go.transform.Find("Scale");
            if (scl != null) scl.localScale = Vector3.one;

            var bt = Ext.FindDeep(go.transform, "Base");

            // Everything on the hull but the MountPos goes.
            var mount = bt.Find("MountPos");
            // Walks from the last child down so the indices stay valid if children go away during
            // the loop. MountPos stays because the seats are cloned from it below.
            for (var i = bt.childCount - 1; i >= 0; i--) { var c = bt.GetChild(i); if (c != mount) Prefabs.Kill(c.gameObject); }
            Prefabs.Kill(bt.GetComponent<DeathEvent>());
            // With the hull at the origin, every spec position (seats, boxes, hands, empties) is
            // taken in hull space.
            bt.localPosition = Vector3.zero;
            bt.localRotation = Quaternion.identity;

            var rb = bt.GetComponent<Rigidbody>();
            rb.mass = s.Mass;
            rb.drag = 1f;
            rb.angularDrag = 4f;
            rb.interpolation = RigidbodyInterpolation.Interpolate;

            var data = go.GetComponentInChildren<DataHandler>(true);
            if (data != null) data.setMainRigKinematic = true;

            // The body: one renderer per mesh part, under a "Visual" child of the hull.
            var vis = new GameObject("Visual").transform;
            vis.SetParent(bt, false);
            var renderers = new List<Renderer>();
            foreach (var part in s.Meshes)
            {
                var src = AssetLib.Load(part.Asset);
                if (src == null)
                {
                    Plugin.Log.LogWarning("machine " + s.Key + ": missing mesh " + part.Asset);
                    continue;
                }
                Material[] mats;
                // A part's own Xf overrides the machine-wide one.
                var mesh = AssetLib.Build(src, part.Xf ?? s.Xf, out mats);
                var child = new GameObject(part.Name ?? part.Asset);
                child.transform.SetParent(vis, false);
                child.transform.localPosition = part.LocalPos;
                if (part.Pivot)
                {
                    // Recenter the mesh on its pivot point and park its transform there, so
                    // rotation about that point is just `localRotation = yaw`.
                    var pivot = part.PivotAt ?? mesh.bounds.center;
                    var verts = mesh.vertices;
                    for (var i = 0; i < verts.Length; i++) verts[i] -= pivot;
                    mesh.vertices = verts;
                    mesh.RecalculateBounds();
                    // This replaces part.LocalPos, so LocalPos has no effect on pivot parts.
                    child.transform.localPosition = pivot;
                }
                child.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = child.AddComponent<MeshRenderer>();
                mr.sharedMaterials = mats;
                renderers.Add(mr);
                // Parts that failed to load were skipped, so this is the first part that did load.
                // A key already present from an earlier build is kept.
                if (!BodyMeshes.ContainsKey(s.Key)) BodyMeshes[s.Key] = mesh;   // the first part is the body

                if (s.MeshCollider && !part.Pivot)  // a rotating part isn't collision-worthy
                {
                    // Added to the hull object so contacts act on the hull's Rigidbody. An offset
                    // part gets a copy of its mesh moved by its local position, as it is drawn.
                    var mc = bt.gameObject.AddComponent<MeshCollider>();
                    mc.sharedMesh = part.LocalPos == Vector3.zero ? mesh : AssetLib.Build(src, Matrix4x4.Translate(part.LocalPos) * (part.Xf ?? s.Xf), out _);
                }
            }

            // All body renderers in a single LOD.
            var lodGroup = go.GetComponentInChildren<LODGroup>(true);
            if (lodGroup != null)
            {
                // Renderers are culled only below 0.05% of screen height.
                lodGroup.SetLODs(new[] { new LOD(0.0005f, renderers.ToArray()) });
                lodGroup.RecalculateBounds();
            }

            // Spec empties: part children, or straight on the hull.
            foreach (var e in s.Empties)
            {
                var parent = bt;
                if (!string.IsNullOrEmpty(e.Part))
                {
                    var p = vis.Find(e.Part);
                    if (p != null) parent = p;
                }
                var t = new GameObject(e.Name).transform;
                t.SetParent(parent, false);
                // Pos is in hull space. Visual sits at the hull origin, so subtracting the part's
                // local position gives the offset inside the part, and the empty turns with it.
                t.localPosition = parent == bt ? e.Pos : (e.Pos - parent.localPosition);
                // A near-zero forward falls back to +Z rather than feeding LookRotation a zero
                // vector.
                t.localRotation = Quaternion.LookRotation(e.Fwd.sqrMagnitude > 1e-4f ? e.Fwd : Vector3.forward, Vector3.up);
            }

            // Explicit hull colliders.
            var ci = 0;
            foreach (var box in s.Boxes)
            {
                var col = new GameObject("Col" + (ci++));
                col.transform.SetParent(bt, false);
                col.transform.localPosition = box.center;
                var bc = col.AddComponent<BoxCollider>();
                bc.size = box.size;
            }

            var hr = new GameObject("Right"); hr.transform.SetParent(bt, false);
            hr.transform.localPosition = s.HandRight; hr.transform.localRotation = s.HandRot;
            hr.AddComponent<HandRight>();
            var hl = new GameObject("Left"); hl.transform.SetParent(bt, false);
            hl.transform.localPosition = s.HandLeft; hl.transform.localRotation = s.HandRot;
            hl.AddComponent<HandLeft>();

            // Seats - the donor's MountPos, cloned per seat.
            for (var i = 0; i < s.Seats.Count; i++)
            {
                var ss = s.Seats[i];
                var mp = UnityEngine.Object.Instantiate(mount.gameObject, bt);
                // Seats are named "MountPos", "MountPos (1)", "MountPos (2)" and so on, by seat
                // index.
                mp.name = "MountPos" + (i == 0 ? "" : " (" + i + ")");
                mp.transform.localPosition = ss.Pos;
                mp.transform.localRotation = Quaternion.LookRotation(ss.Fwd.sqrMagnitude > 0.01f ? ss.Fwd : Vector3.forward, Vector3.up);

                var mph = mp.GetComponent<MountPos>();
                mph.mountType = MountPos.MountType.Simple;
                mph.LockedLegs = true;
                mph.neverLetGo = true;
                mph.letGoAngle = 180f;
                mph.EnableCollision = false;
                mph.removeArmColliders = false;
                mph.giveForwardObjectToRider = false;
                mph.inheritVelocity = true;
                mph.killRiderIfVehicleDies = true;
                mph.killVehicleIfRiderDies = ss.KillVehicleIfRiderDies;

                // The rider is never dropped or thrown, and holds on four times as firmly.
                mph.dropMountWithinRange = 0f;
                mph.breakForce = float.PositiveInfinity; // no driver may be thrown for any reason
                // The floor of 1 keeps a zero strength from staying zero. 0.5 becomes 4, and 3
                // becomes 12.
                mph.jointStrength = Mathf.Max(mph.jointStrength, 1f) * 4f;
                mph.angularJointStrength = Mathf.Max(mph.angularJointStrength, 1f) * 4f;

                mph.overrideInputDirection = false;
                mph.overrideInputFull = false;
                mph.disablePossession = true;
                mph.setGrounded = false;
                mph.upwardsDropForce = 0f;
                mph.forwardDropForce = 0f;
                mph.setMassOnMountOnDrop = 0f;
                mph.upwardDismountForce = 0f;
                mph.forwardDismountForce = 0f;
                mph.sendGroundedToMount = false;
            }

            // This MountPos was only the donor for cloning: it is not part of the machine.
            Prefabs.Kill(mount.gameObject);

            // ---- register the chassis as its own unit base with a copied database entity.
            var u = go.GetComponent<Unit>();
            var id = Registry.Id("base:" + s.Key);
            // The shallow copy leaves the donor's entity untouched. Only the copy gets this base's
            // id and name.
            var entity = R.Get<DatabaseEntity>(u, "m_entity").ShallowCopy();
            Registry.SetEntity(entity, id, "UNITBASE_MW_" + s.Key.ToUpperInvariant(), null, null);
            R.Set(u, "m_entity", entity);
            Registry.AddUnitBase(id, go);

            // Building the same key again replaces the earlier entry.
            Bases[s.Key] = go;
            return go;
        }

        /// <summary>Riders seated in a machine [index = seat; null = empty or not human].</summary>
        public static Unit[] Riders(Unit mount, int seats)
        {
            var r = new Unit[seats];
            // No mount means every seat is reported empty.
            if (mount == null || mount.data == null) return r;
            foreach (var m in UnityEngine.Object.FindObjectsOfType<Mount>())
            {
                if (m == null || m.OtherData != mount.data) continue;
                var i = m.SitId;
                // Seat ids outside 0..seats-1 are dropped. If two riders report the same seat, the
                // last one found wins.
                if (i < 0 || i >= seats) continue;
                r[i] = m.GetComponent<Unit>() ?? m.GetComponentInParent<Unit>();
            }
            return r;
        }

        public static bool Alive(Unit u) { return u != null && u.data != null && !u.data.Dead; }
    }

    /// <summary>Battle-state helpers: whether a battle is running (checked at most every 0.2 s),
    /// whether the unit creator is open, and the ground height under a point.
    /// </summary>
    public static class Battle
    {
        static Landfall.TABS.GameState.GameStateManager gsm;
        static bool active;
        static float stamp = -10f;
        public static bool Active
        {
            get
            {
                // Refreshes after 0.2 s of unscaled time, or if the clock is now behind the stamp.
                // Unscaled time keeps pause and slow motion from freezing the check. The stamp of
                // -10 forces a read on first use.
                if (Time.unscaledTime - stamp > 0.2f || Time.unscaledTime < stamp)
                {
                    stamp = Time.unscaledTime;
                    // Looked up again on each refresh until the service exists, then cached.
                    if (gsm == null) gsm = ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>();
                    // Any state whose name contains "Battle" counts.
                    active = gsm != null && gsm.GameState.ToString().Contains("Battle");
                }
                return active;
            }
        }

        public static bool InUnitCreator
        {
            get
            {
                try { return UnityEngine.SceneManagement.SceneManager.GetActiveScene().name.Contains("UnitCreator"); }
                catch { return false; }
            }
        }

        /// <summary>Top of whatever static solid is under (x,z), ignoring rigidbodies and units;
        /// the fallback if nothing is hit.</summary>
        public static float GroundY(Vector3 p, float fallback)
        {
            // The ray runs from 60 above p down to 340 below it, on all layers, and triggers are
            // ignored.
            var hits = Physics.RaycastAll(new Vector3(p.x, p.y + 60f, p.z), Vector3.down, 400f, ~0, QueryTriggerInteraction.Ignore);
            var best = float.MinValue;
            foreach (var h in hits)
            {
                // Anything on a Rigidbody can move, so it is not ground.
                if (h.collider == null || h.collider.attachedRigidbody != null) continue;
                if (h.collider.GetComponentInParent<Unit>() != null) continue;
                if (h.point.y > best) best = h.point.y;
            }
            return best > float.MinValue ? best : fallback;
        }

    }

    /// <summary>A hand weapon fixed to a mount: its physics, colliders and holding are turned off,
    /// its barrel is aligned with the mount, and it fires only when told to.</summary>
    public class MountedGun : MonoBehaviour
    {
        public string weapon;                   // base-gun key
        public Transform mount;

        RangeWeapon rw;
        Transform shoot;
        float next;
        public float lastFired = -10f;

        void Awake() { CloneFix.Fix(this); }

        void Start()
        {
            // Without a mount or weapon, rw stays null, so Ready is false and Fire always returns
            // false.
            if (mount == null || weapon == null) return;
            GameObject prefab;
            if (!Weapons.All.TryGetValue(weapon, out prefab)) return;

            var go = UnityEngine.Object.Instantiate(prefab, mount.position, mount.rotation);
            // Kinematic, so it stays where the mount puts it.
            var rb = go.GetComponent<Rigidbody>();
            if (rb != null) { rb.isKinematic = true; rb.detectCollisions = false; rb.useGravity = false; }
            // Its colliders would shove the vehicle it sits on.
            foreach (var col in go.GetComponentsInChildren<Collider>(true)) col.enabled = false;

            var hold = go.GetComponent<Holdable>();
            if (hold != null) hold.enabled = false;

            var sp = go.GetComponentInChildren<ShootPosition>(true);
            shoot = sp != null ? sp.transform : go.transform;
            // Align the barrel, not the pivot.
            go.transform.rotation = mount.rotation;
            // This must follow the rotation, because the barrel's offset from the pivot depends on
            // it. It puts the shoot point exactly on the mount.
            go.transform.position += mount.position - shoot.position;
            // World position is kept, so the aligned pose survives parenting.
            go.transform.SetParent(mount, true);

            rw = go.GetComponent<RangeWeapon>();
        }

        public RangeWeapon Weapon { get { return rw; } }
        public bool Ready { get { return rw != null && Time.time >= next; } }
        public Vector3 Muzzle { get { return shoot != null ? shoot.position : (mount != null ? mount.position : transform.position); } }
        /// <summary>
        /// 60 is used until a RangeWeapon is found.
        /// </summary>
        public float Range { get { return rw != null ? rw.maxRange : 60f; } }

        /// <summary>Fire, if the cooldown allows. Call only when the targeting logic has the barrel
        /// on target.</summary>
        public bool Fire(Vector3 targetPos, Rigidbody targetRig, Vector3 dir)
        {
            if (!Ready) return false;
            // The cooldown is set before Attack, so a throwing Attack still uses up the shot and
            // Fire still returns true. The 0.05 s floor caps firing at 20 shots a second.
            next = Time.time + Mathf.Max(0.05f, rw.internalCooldown);
            lastFired = Time.time;
            try { rw.Attack(targetPos, targetRig, dir.normalized, false); }
            catch (System.Exception e) { Plugin.Log.LogWarning("mounted gun " + weapon + ": " + e.Message); }
            return true;
        }
    }
}
