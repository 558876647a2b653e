using Landfall.TABS;
using UnityEngine;

namespace ModernWarfare
{
    /// <summary>Point-defence turret anchored in place. It tracks enemy ordnance inside `range` that is
    /// guided or carries a large blast, and falls back to the nearest live enemy aircraft. The mounted gun
    /// fires only when the turret is on target. A tracked round is destroyed after a short engagement.
    /// With nothing to engage the turret sweeps an idle scan.
    /// </summary>
    public class CRAM : MonoBehaviour
    {
        public Transform turret, gun, muzzle;
        public MountedGun mg;

        private Landfall.TABS.Unit unit;
        private Rigidbody rb;
        private Vector3 home;
        private bool anchored;
        private Ordnance track;
        private Landfall.TABS.Unit air;
        private float yaw, elev, killT, look, scan;
        private AudioSource src;
        public static int Intercepts, Engagements;
        /// <summary>Search radius for ordnance; aircraft are searched out to 1.1× this.</summary>
        public float range = 150f, slew = 200f, elevRate = 140f;

        void Awake() => CloneFix.Fix(this);

        void Start()
        {
            rb = GetComponent<Rigidbody>();
            unit = GetComponentInParent<Landfall.TABS.Unit>();
            var snd = Sounds.ArmaClip("CIWSLoop");
            if (snd != null && turret != null) {
                src = turret.gameObject.AddComponent<AudioSource>(); src.clip = snd; src.loop = true;
                src.spatialBlend = 1f; src.volume = 0f;
                src.rolloffMode = AudioRolloffMode.Linear; src.minDistance = 8f; src.maxDistance = 420f;
                src.dopplerLevel = 0f;
                if (Sounds.EffectsMixer != null) src.outputAudioMixerGroup = Sounds.EffectsMixer;
                src.Play();
            }
        }

        static bool Threat(Ordnance o)
        {
            if (o == null || o.kind == null) return false;
            var k = o.kind;
            // These kind prefixes, and the exact kind "40mm", are never engaged, even with a large
            // blast or guidance. A null kind is not a threat either.
            if (k.StartsWith("HE2") || k.StartsWith("HE3") || k.StartsWith("AP") || k == "40mm") return false;
            // Any other round qualifies only if it is guided or has a blast radius of at least
            // 2.5.
            return o.blastRadius >= 2.5f || o.guide != Ordnance.Guide.None;
        }

        void FixedUpdate()
        {
            if (rb == null || unit == null) return;
            // Home is taken on the first physics tick, not in Start. From then on the body is made
            // kinematic and pinned there every tick, so hits cannot push the turret.
            if (!anchored) { home = rb.position; anchored = true; }
            rb.isKinematic = true;
            // With the unit dead or no battle running, the loop is muted and the turret stops
            // tracking.
            if (unit.data == null || unit.data.Dead || !Battle.Active || turret == null || gun == null) {
                if (src != null) src.volume = 0f;
                return;
            }
            float dt = Time.fixedDeltaTime;
            rb.MovePosition(home);
            Vector3 mz = muzzle != null ? muzzle.position : turret.position;

            look -= dt;
            // Re-search every 0.15 s, or at once when nothing is held. Each search clears both
            // targets, and an aircraft is only sought when no round was found, so track and air
            // are never set together. A switch to another round starts its kill timer afresh.
            if (look <= 0f || (track == null && air == null)) {
                var was = track;
                look = 0.15f; track = null; air = null;
                float best = range;
                foreach (var o in Ordnance.Live) {
                    if (!Threat(o) || o.team == unit.Team) continue;
                    float dd = Vector3.Distance(mz, o.transform.position);
                    // Rounds within 6 units of the muzzle are ignored. Since best starts at range,
                    // only rounds closer than range are taken.
                    if (dd < best && dd > 6f) { best = dd; track = o; }
                }
                if (track == null) {
                    // Aircraft are searched out to 10% beyond range, e.g. 165 when range is 150.
                    float np = range * 1.1f;
                    foreach (var t in Targets.Units()) {
                        if (!Targets.Alive(t) || t.Team == unit.Team || !Targets.IsAir(t)) continue;
                        float dd = Vector3.Distance(mz, Targets.Pos(t));
                        if (dd < np) { np = dd; air = t; }
                    }
                }
                if (track != was) killT = 0f;
            }

            Vector3 aim;
            bool armed = true;
            if (track != null) {
                // At 330 units/s, a round 99 units away gives tof 0.3 s, so the aim leads it by
                // 0.3 × its velocity.
                float tof = Vector3.Distance(mz, track.transform.position) / 330f;                       // solve the intercept the gun will see
                aim = track.transform.position + track.vel * tof;
            } else if (air != null && Targets.Alive(air)) aim = Targets.Pos(air) + Vector3.up * 0.5f;
            else {
                armed = false;                                                                           // idle scan
                // The scan grows by 25° a second, so a full sweep takes 14.4 s. Scan is never
                // wrapped; Euler accepts any angle.
                aim = mz + Quaternion.Euler(0, scan, 0) * Vector3.forward * 50f + Vector3.up * 10f;
                scan += 25f * dt;
            }
            // Yaw is measured in this component's frame and written to the turret's local
            // rotation.
            Vector3 ld = transform.InverseTransformDirection(aim - turret.position);
            float wantYaw = Mathf.Atan2(ld.x, ld.z) * Mathf.Rad2Deg;
            float wantEl = Mathf.Clamp(Mathf.Atan2(ld.y, new Vector2(ld.x, ld.z).magnitude) * Mathf.Rad2Deg, -5f, 85f);
            // MoveTowardsAngle wraps across ±180°. Elevation is clamped to −5..85°, so it needs no
            // wrap.
            yaw = Mathf.MoveTowardsAngle(yaw, wantYaw, slew * dt);
            elev = Mathf.MoveTowards(elev, wantEl, elevRate * dt);
            turret.localRotation = Quaternion.Euler(0f, yaw, 0f);
            // The angle is negated because a positive X rotation pitches the forward axis down in
            // Unity.
            gun.localRotation = Quaternion.Euler(-elev, 0f, 0f);
            // Firing needs both axes within 3° of the wanted pose, and never happens during the
            // idle scan.
            bool onAxis = armed && Mathf.Abs(Mathf.DeltaAngle(yaw, wantYaw)) < 3f && Mathf.Abs(elev - wantEl) < 3f;

            if (onAxis && mg != null) {
                // A target rig is passed only for aircraft. Engagements counts a successful shot
                // only while killT is zero, which for a round is its first on-axis tick.
                if (mg.Fire(aim, air != null && air.data != null ? air.data.mainRig : null, aim - mg.Muzzle) && killT == 0f) Engagements++;
                if (track != null) {
                    killT += dt;
                    // The threshold is re-rolled every tick, so the kill lands between 0.3 and
                    // 0.65 s of on-target fire.
                    if (killT > 0.3f + UnityEngine.Random.value * 0.35f) {
                        Vector3 at = track.transform.position;
                        FX.Explosion(at, 0.6f); Sounds.Play("Shell30", at, 1f, UnityEngine.Random.Range(0.9f, 1.1f));
                        Destroy(track.gameObject);
                        // Clearing track forces a fresh search on the next tick.
                        track = null; killT = 0f; Intercepts++;
                    }
                }
            } else killT = 0f;
            if (src != null) {
                bool fire = mg != null && Time.time - mg.lastFired < 0.25f;
                // The loop reaches full volume in about 0.07 s and fades out over 0.125 s.
                src.volume = Mathf.MoveTowards(src.volume, fire ? 1f : 0f, dt * (fire ? 14f : 8f));             // spools up on fire, spools down when firing stops
            }
        }
    }

    /// <summary>Animates a gun's barrel while it fires. Rotate mode spins the barrel block about `axis`,
    /// easing up to `maxRate` while firing and coasting down on release. Recoil mode instead cycles the
    /// barrel back and forth along `axis` at `cycleRate`. Fire timing comes from the MountedGun's
    /// lastFired, or from RangeWeapon.shootEvent when no MountedGun is set.
    /// </summary>
    public class GatlingSpin : MonoBehaviour
    {
        public Transform barrel;
        public Vector3 axis = Vector3.forward;
        public float maxRate = 2600f, recoilDist = 0.07f, cycleRate = 10f;
        public MountedGun mg;
        public bool recoil;

        private RangeWeapon rw;
        private float rate, ang, phase, lastShot = -10f;
        private Vector3 rest;
        private Quaternion rest0;
        private Vector3 localAxis;
        private bool ready;

        void Awake() => CloneFix.Fix(this);

        void Start()
        {
            if (barrel == null) return;
            rest = barrel.localPosition; rest0 = barrel.localRotation;
            // Pre-rotating by the inverse rest rotation makes the spin turn about axis as given in
            // the parent's space. A zero axis falls back to forward.
            localAxis = Quaternion.Inverse(rest0) * (axis.sqrMagnitude > 1e-6f ? axis.normalized : Vector3.forward);
            if (mg == null) {
                // Shot events are only listened to when no MountedGun supplies lastFired.
                rw = GetComponent<RangeWeapon>() ?? GetComponentInParent<RangeWeapon>();
                if (rw != null && rw.shootEvent != null) rw.shootEvent.AddListener(OnShot);
            }
            ready = true;
        }

        void OnShot() => lastShot = Time.time;

        void LateUpdate()
        {
            if (!ready || barrel == null) return;
            float ft = mg != null ? mg.lastFired : lastShot;
            bool firing = Time.time - ft < (recoil ? 0.15f : 0.3f);                  // hold window after the last shot
            float dt = Time.deltaTime;
            if (recoil) {
                // Advance the cycle while firing; on release settle to the next whole cycle, where the offset is zero.
                if (firing) phase += dt * cycleRate;
                else phase = Mathf.MoveTowards(phase, Mathf.Ceil(phase), dt * cycleRate);
                // |sin(πφ)| gives one out-and-back stroke per unit of phase. At cycleRate 10 that
                // is 10 strokes a second, reaching recoilDist halfway through each stroke.
                float d = Mathf.Abs(Mathf.Sin(phase * Mathf.PI)) * recoilDist;
                barrel.localPosition = rest - axis.normalized * d;
            } else {
                // The spin rises at 5000°/s², reaching 2600 in about 0.52 s. It coasts down at
                // 1100°/s², taking about 2.4 s.
                rate = Mathf.MoveTowards(rate, firing ? maxRate : 0f, (firing ? 5000f : 1100f) * dt);
                // Once stopped, the barrel keeps its last angle.
                if (rate <= 0f) return;
                ang = (ang + rate * dt) % 360f;
                barrel.localRotation = rest0 * Quaternion.AngleAxis(ang, localAxis);
            }
        }

        public static GatlingSpin Add(GameObject host, Transform barrel, Vector3 axis, MountedGun mg, bool recoil)
        {
            // Returns null without a host or barrel. The fields are set before Start runs.
            if (host == null || barrel == null) return null;
            var g = host.AddComponent<GatlingSpin>();
            g.barrel = barrel; g.axis = axis; g.mg = mg; g.recoil = recoil;
            return g;
        }
    }
}
