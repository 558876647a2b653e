/*
 * Pins fort pieces in place and fits bipods to ranged weapons. On Start, FortStatic makes its unit
 * invulnerable and moves its solid colliders onto the layer of the highest static ground below it.
 * It leaves a small box on the fort's own layer, and each FixedUpdate it keeps the rigidbody
 * kinematic. Bipod builds two capsule legs under the barrel and decides each frame whether to
 * deploy. It checks the owner's tactics, motion and target range, and Resting uses
 * FortStatic.IsFort to see if a fort lies under the legs. Deployment blends spread and recoil
 * toward reduced values and swings the legs open.
 */
using Landfall.TABS;
using UnityEngine;


namespace ModernWarfare
{
    // Keeps a fort piece still and invulnerable and turns its colliders into static ground.
    public class FortStatic : MonoBehaviour
    {
        /// <summary>
        /// Holds every enabled instance; OnEnable adds and OnDisable removes.
        /// </summary>
        public static readonly System.Collections.Generic.List<FortStatic> All = new System.Collections.Generic.List<FortStatic>();

        void OnEnable() { All.Add(this); }
        void OnDisable() { All.Remove(this); }
        /// <summary>
        /// Caches the fort check per Unit instance ID; the whole cache is cleared once it exceeds
        /// 4000 entries.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, bool> isFort = new System.Collections.Generic.Dictionary<int, bool>();
        public static bool IsFort(Unit u)
        {
            if (u == null) return false;
            int id = u.GetInstanceID();
            // Only the first lookup for a unit searches its children; later calls return the
            // stored answer until the cache is cleared.
            if (!isFort.TryGetValue(id, out var r)) { r = u.GetComponentInChildren<FortStatic>() != null; if (isFort.Count > 4000) isFort.Clear(); isFort[id] = r; }
            return r;
        }

        public Unit unit;
        public Bounds bounds;
        public bool ready;
        private Rigidbody rb;
        private bool set;

        void Start()
        {
            rb = GetComponent<Rigidbody>();
            unit = GetComponentInParent<Unit>();
            if (unit != null && unit.data != null && unit.data.healthHandler != null)
                unit.data.healthHandler.SetInvulnerable(true);
            MakeGround();
        }

        void MakeGround()
        {
            var cols = new System.Collections.Generic.List<Collider>();
            foreach (var c in GetComponentsInChildren<Collider>(true))
                if (c != null && !c.isTrigger) cols.Add(c);
            if (cols.Count == 0) return;

            // Starts from the first collider's bounds and grows them to enclose all solid
            // colliders.
            bounds = cols[0].bounds;
            foreach (var c in cols) bounds.Encapsulate(c.bounds);

            // find the layer of the highest static ground under the fort
            int groundLayer = -1; float best = float.MinValue;
            var top = bounds.center;
            // The ray starts 60 units above the centre and runs 200 down, so it reaches 140 units
            // below the centre and ignores triggers.
            foreach (var h in Physics.RaycastAll(new Vector3(top.x, top.y + 60f, top.z),
                         Vector3.down, 200f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (h.collider == null) continue;
                // Skips colliders with a rigidbody or under a Unit, so only static non-unit
                // surfaces count, and the highest hit wins.
                if (h.collider.attachedRigidbody != null) continue;
                if (h.collider.GetComponentInParent<Unit>() != null) continue;
                if (h.point.y > best) { best = h.point.y; groundLayer = h.collider.gameObject.layer; }
            }
            // Set even when no ground is found; in that case the colliders keep their layers and
            // no box is added.
            ready = true;
            if (groundLayer < 0) return;

            int fortLayer = gameObject.layer;
            foreach (var c in cols) c.gameObject.layer = groundLayer;

            // small collider kept on the fort's own layer,
            // placed just above the fort's base
            var pick = new GameObject("Pick");
            pick.layer = fortLayer;
            pick.transform.SetParent(transform, false);
            // The 0.45-unit cube is centred 0.25 above the lowest point of the merged bounds.
            pick.transform.position = new Vector3(bounds.center.x, bounds.min.y + 0.25f, bounds.center.z);
            pick.AddComponent<BoxCollider>().size = Vector3.one * 0.45f;
        }

        void FixedUpdate()
        {
            if (rb == null) return;
            if (!rb.isKinematic) rb.isKinematic = true;
            // Velocity is zeroed only on the first physics step; afterwards kinematic mode holds
            // the body still.
            if (!set) { set = true; rb.velocity = Vector3.zero; }
        }
    }

    // After 0.4s lying prone, or resting on a fort while in cover, still and
    // within range, two legs unfold under the barrel and spread and recoil drop.
    public class Bipod : MonoBehaviour
    {
        /// <summary>
        /// legZ is the legs' forward offset, legLen their length, and crouch the stance drop, of
        /// which half is applied.
        /// </summary>
        public float legZ = 0.45f, legLen = 0.30f, crouch = 0.40f;
        /// <summary>
        /// At full deployment spread is scaled by 0.45 and both recoils by 0.30.
        /// </summary>
        public float spreadMul = 0.45f, recoilMul = 0.30f;

        private RangeWeapon rw;
        private float baseSpread, baseShoot, baseTorso;
        private float deployT, w;
        private StandingHandler stand;
        private float baseOffset;
        private Transform legL, legR;
        private Tactics tactics;
        private bool init, deployed;

        /// <summary>
        /// Shared across all bipods; it counts each change from stowed to deployed.
        /// </summary>
        public static int Deploys;

        void Awake() { CloneFix.Fix(this); }

        void Start()
        {
            rw = GetComponent<RangeWeapon>();
            // The base values are read once, and Update lerps from them every frame.
            if (rw != null) { baseSpread = rw.spread; baseShoot = rw.shootRecoil; baseTorso = rw.torsoRecoil; }

            Transform parent = transform.FindDeep("MW_Model") ?? transform;
            Material m = Mats.Std("mw_bipod", new Color(0.13f, 0.13f, 0.12f), null, 0.30f, 0.40f);
            legL = Leg(parent, -0.035f, m);
            legR = Leg(parent, 0.035f, m);
        }

        // true when a fort lies right under the legs
        bool Resting()
        {
            if (legL == null) return false;
            // Starting 0.10 above the leg pivot, the ray reaches legLen + 0.35, which is 0.65 with
            // the defaults.
            Vector3 top = legL.position + Vector3.up * 0.10f;
            foreach (var h in Physics.RaycastAll(top, Vector3.down, legLen + 0.35f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (h.collider == null) continue;
                var u = h.collider.GetComponentInParent<Landfall.TABS.Unit>();
                if (u != null && FortStatic.IsFort(u)) return true;
            }
            return false;
        }

        Transform Leg(Transform parent, float x, Material m)
        {
            var leg = new GameObject("BipodLeg").transform;
            leg.SetParent(parent, false);
            // The legs sit 0.035 either side of the bore, just below it, and legZ forward.
            leg.localPosition = new Vector3(Guns.Bore.x + x, Guns.Bore.y - 0.035f, legZ);
            // The collider is removed so the legs neither collide nor get hit by the Resting
            // raycast.
            var capsule = GameObject.CreatePrimitive(PrimitiveType.Capsule); Destroy(capsule.GetComponent<Collider>());
            capsule.transform.SetParent(leg, false);
            // A capsule primitive is 2 units tall, so a y scale of legLen*0.5 gives length legLen,
            // and the offset puts its top at the pivot.
            capsule.transform.localScale = new Vector3(0.016f, legLen * 0.5f, 0.016f);
            capsule.transform.localPosition = new Vector3(0, -legLen * 0.5f, 0);
            capsule.GetComponent<MeshRenderer>().sharedMaterial = m;
            leg.localRotation = Quaternion.Euler(-90f, 0, 0);
            return leg;
        }

        void Update()
        {
            if (rw == null) return;
            Unit u = Launcher.Owner(rw);
            if (u == null || u.data == null || u.data.Dead) return;
            // The standing handler and its offset are captured on the first frame that has a
            // living owner.
            if (!init) { init = true; stand = u.GetComponentInChildren<StandingHandler>(); if (stand != null) baseOffset = stand.selfOffset; }
            if (tactics == null) tactics = u.GetComponentInChildren<Tactics>();

            bool rest = tactics != null && tactics.BipodRest;
            bool moving = u.data.mainRig != null && u.data.mainRig.velocity.magnitude > 1.4f;
            bool inRange = u.data.targetMainRig != null && u.data.distanceToTarget <= rw.maxRange * 1.05f;
            bool cover = rest && tactics.InCover && !moving && inRange && Resting();
            bool lean = (rest && tactics.Prone) || cover;
            // Time builds up only while leaning during an active battle and resets otherwise, so
            // deployment needs more than 0.4s of uninterrupted leaning.
            deployT = (lean && Battle.Active) ? deployT + Time.deltaTime : 0f;
            bool want = deployT > 0.4f;
            if (want && !deployed) Deploys++;
            deployed = want;
            // w moves 3 per second, so a full fold or unfold takes about 0.33s; at w = 1 a base
            // spread of 2 becomes 0.9.
            w = Mathf.MoveTowards(w, deployed ? 1f : 0f, Time.deltaTime * 3f);

            rw.spread = Mathf.Lerp(baseSpread, baseSpread * spreadMul, w);
            rw.shootRecoil = Mathf.Lerp(baseShoot, baseShoot * recoilMul, w);
            rw.torsoRecoil = Mathf.Lerp(baseTorso, baseTorso * recoilMul, w);
            if (stand != null)
                stand.selfOffset = baseOffset - ((tactics != null && tactics.InCover && !moving && inRange) ? crouch * 0.5f : 0f);

            var shut = Quaternion.Euler(-90f, 0, 0);
            // At w = 1 the legs reach -12° pitch and roll outward 14° each side.
            if (legL != null) legL.localRotation = Quaternion.Slerp(shut, Quaternion.Euler(-12f, 0, -14f), w);
            if (legR != null) legR.localRotation = Quaternion.Slerp(shut, Quaternion.Euler(-12f, 0, 14f), w);
        }
    }
}
