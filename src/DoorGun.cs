/*
 * Turns a weapon mount toward enemy units and fires its MountedGun in timed bursts while a gunner
 * is present. FixedUpdate rechecks the gunner every 0.5 s and reselects a target every 0.6 s
 * through Pick, which scores candidates by distance and by the turn needed. Solve converts an aim
 * point into clamped yaw and pitch, and the angles are slewed at fixed rates and written to the
 * transforms by Apply. ClearShot holds fire when this mount's own body lies on the muzzle line,
 * and Update fades a looping sound with recent firing. FixedUpdate does nothing until Start has
 * set the owning unit and the started flag.
 */
using System.Collections.Generic;
using System;
using Landfall.TABS;
using UnityEngine;

namespace ModernWarfare
{
    // Swing mount: it AIMS the weapon at its target (yaw + pitch by rotating
    // the weapon parts) and FIRES the mounted gun with a fresh muzzle->target
    // direction.
    public class DoorGun : MonoBehaviour
    {
        /// <summary>
        /// A negative seat makes this a fixed emplacement operated by placedGunner; otherwise it is
        /// the rider index read from MachineKit.Riders.
        /// </summary>
        public int seat;
        public Transform yawPart, pitchPart, frame;
        // Optional second yaw/pitch pair, driven with the same angles.
        public Transform yaw2, pitch2;
        public Transform space;        // local space the angles apply in (hinge base)
        public MountedGun mg;
        public float arcMin = -10f, arcMax = 150f;
        public bool noArmour;        // never engage armoured ground vehicles
        [NonSerialized]
        public Unit placedGunner;    // fixed gun: the designated rifleman operates it
        public float orbitMin = 0f, orbitMax = 60f;    // yaw bounds for the frame orbit
        public Vector3 pivot0;
        public Vector3 framePos0;
        public Quaternion frameRot0 = Quaternion.identity;
        public float home = 65f;                     // rest yaw
        public float minPitch = -60f, maxPitch = 20f;
        public float slew = 120f;                    // deg/s
        public float pitchRate = 90f;
        public float burstOn = 1.6f, burstOff = 0.7f;
        public string loop = "";

        private Unit unit, target;
        private int seatCount;
        private float yaw, pitch = -10f;
        private float retarget, riderCheck, burstT;
        private bool gunner, started, clear = true;
        /// <summary>
        /// Shared by all mounts, this caches per unit instance whether the unit contains a
        /// FortStatic; it is wiped wholesale once it passes 4000 entries.
        /// </summary>
        private static readonly Dictionary<int, bool> forts = new Dictionary<int, bool>();

        private static bool IsFort(Unit u)
        {
            int id = u.GetInstanceID();
            bool v;
            if (!forts.TryGetValue(id, out v))
            {
                v = u.GetComponentInChildren<FortStatic>() != null;
                if (forts.Count > 4000) forts.Clear();
                forts[id] = v;
            }
            return v;
        }

        public static int Shots, Engaged;

        private AudioSource src;

        private void Awake()
        {
            CloneFix.Fix(this);
        }

        private void Start()
        {
            unit = GetComponentInParent<Unit>();
            seatCount = GetComponentsInChildren<MountPos>(true).Length;
            // Starting yaw is home forced into the arc, and the Apply call at the end of Start
            // puts the parts into that pose at once.
            yaw = Mathf.Clamp(home, arcMin, arcMax);
            // Machine-gun loop on the yaw part.
            if (!string.IsNullOrEmpty(loop) && yawPart != null)
            {
                AudioClip c = Sounds.ArmaClip(loop);
                if (c != null)
                {
                    src = yawPart.gameObject.AddComponent<AudioSource>();
                    src.clip = c; src.loop = true; src.spatialBlend = 1f;
                    // Starts silent; Update raises the volume only while the gun has fired
                    // recently.
                    src.volume = 0f; src.pitch = 1.04f;
                    src.rolloffMode = AudioRolloffMode.Linear;
                    src.minDistance = 6f; src.maxDistance = 360f;
                    src.dopplerLevel = 0f;
                    if (Sounds.EffectsMixer != null) src.outputAudioMixerGroup = Sounds.EffectsMixer;
                    src.Play();
                }
            }
            started = true;
            Apply();
        }

        // Yaw/pitch toward `aim` in the mount's local space, clamped to the
        // arcs; returns whether the aim lies within them (with some slack).
        private bool Solve(Vector3 aim, out float wy, out float wp)
        {
            Transform basis = space != null ? space : transform;
            Vector3 d = basis.InverseTransformDirection(aim - yawPart.position);
            // Example: an arc of -10..150 has mid 70, so a bearing of -170 becomes 70 + 120 = 190,
            // which clamps to 150 and fails the check, instead of being read as -170 and clamped
            // to -10.
            float mid = (arcMin + arcMax) * 0.5f;  // unwrap around the arc centre
            float rel = mid + Mathf.DeltaAngle(mid, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg);
            float p = Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
            wy = Mathf.Clamp(rel, arcMin, arcMax);
            wp = Mathf.Clamp(p, minPitch, maxPitch);
            // The slack is 2 degrees in yaw and 3 in pitch beyond the limits, so aims just outside
            // an arc still count while the returned angles stay clamped.
            return rel >= arcMin - 2f && rel <= arcMax + 2f && p >= minPitch - 3f && p <= maxPitch + 3f;
        }

        private Unit Pick()
        {
            float range = mg != null ? mg.Range : 100f;
            Unit best = null;
            float bestS = float.MaxValue;
            foreach (Unit u in Targets.Units())
            {
                if (!Targets.Alive(u) || u.Team == unit.Team) continue;
                if (IsFort(u)) continue;
                if (noArmour && Targets.IsVehicle(u) && !Targets.IsAir(u)
                    && u.GetComponentInChildren<VehicleArmor>() != null) continue;
                Vector3 p = Targets.Pos(u);
                float d = Vector3.Distance(yawPart.position, p);
                if (d > range) continue;
                float wy, wp;
                if (!Solve(p, out wy, out wp)) continue;
                // Example: a target 40 m away needing a 50 degree turn scores 46, so one 44 m away
                // needing no turn is preferred.
                float score = d + Mathf.Abs(wy - yaw) * 0.12f;  // near, and easy to turn to
                if (score < bestS) { bestS = score; best = u; }
            }
            return best;
        }

        private void FixedUpdate()
        {
            if (!started || yawPart == null || unit == null) return;
            float dt = Time.fixedDeltaTime;

            bool alive = Battle.Active && unit.data != null && !unit.data.Dead;

            riderCheck -= dt;
            if (riderCheck <= 0f)
            {
                riderCheck = 0.5f;
                if (seat < 0)
                {
                    // fixed emplacement: a gunner operates it (placed at deploy)
                    gunner = placedGunner != null && MachineKit.Alive(placedGunner);
                }
                else
                {
                Unit[] rd = MachineKit.Riders(unit, seatCount);
                // There is no gunner when the seat index is past the riders returned or the rider
                // carries RiderReleased.
                gunner = seat < rd.Length && MachineKit.Alive(rd[seat])
                    && rd[seat].GetComponent<RiderReleased>() == null;  // leave it and it stops
                }
            }

            // rest at the home yaw, pitched down, unless engaging
            float wantYaw = home, wantPitch = -12f;
            if (alive && gunner)
            {
                retarget -= dt;
                if (retarget <= 0f || !Targets.Alive(target))
                {
                    retarget = 0.6f;
                    Unit next = Pick();
                    // Engaged counts only switches to a different non-null target.
                    if (next != null && next != target) Engaged++;
                    target = next;
                }
                if (target != null)
                {
                    Vector3 aim = Targets.Pos(target) + Vector3.up * 0.15f;
                    float wy, wp;
                    if (Solve(aim, out wy, out wp))
                    {
                        wantYaw = wy; wantPitch = wp;
                        // burst: fire only while lined up
                        burstT += dt;
                        // One cycle lasts burstOn + burstOff (2.3 s by default), with fire allowed
                        // in the first 1.6 s; burstT only advances while a target lies within the
                        // arcs.
                        bool bursting = (burstT % (burstOn + burstOff)) < burstOn;
                        bool aligned = Mathf.Abs(yaw - wy) < 4f && Mathf.Abs(pitch - wp) < 4f;
                        // ClearShot runs only when bursting and aligned within 4 degrees, and
                        // Shots counts only shots that Fire reports as taken.
                        if (bursting && aligned && mg != null
                            && ClearShot(aim)
                            && mg.Fire(aim, target.data.mainRig, aim - mg.Muzzle)) Shots++;
                    }
                    else target = null;   // lost the angle: pick again
                }
            }

            // Angles approach their goals at slew and pitchRate degrees per second; with no
            // engagement the goal is the home yaw and -12 pitch.
            yaw = Mathf.MoveTowards(yaw, wantYaw, slew * dt);
            pitch = Mathf.MoveTowards(pitch, wantPitch, pitchRate * dt);
            Apply();
        }

        private float clearT;
        public static int Blocked;
        // Raycast the muzzle->target line (ignoring triggers) and hold fire if
        // this mount's own body is on it. Rechecked every 0.2 s.
        private bool ClearShot(Vector3 aim)
        {
            if (Time.time < clearT) return clear;
            // Results are cached for 0.2 s, so Blocked counts rechecks that found the line
            // blocked, not suppressed shots.
            clearT = Time.time + 0.2f;
            Vector3 m = mg.Muzzle;
            Vector3 to = aim - m;
            float len = Mathf.Min(to.magnitude, 25f);
            Vector3 fwd = to.normalized;
            clear = true;
            Transform vehicle = transform.root;
            // The ray starts 0.3 m behind the muzzle and reaches at most 25 m, hitting every layer
            // but no triggers.
            RaycastHit[] hits = Physics.RaycastAll(m - fwd * 0.3f, fwd, len, ~0,
                QueryTriggerInteraction.Ignore);
            foreach (RaycastHit h in hits)
            {
                if (h.collider == null) continue;
                // Only colliders under the same root whose nearest parent Rigidbody is this
                // object's Rigidbody block the shot.
                if (h.collider.transform.root != vehicle) continue;
                if (h.collider.GetComponentInParent<Rigidbody>() == GetComponent<Rigidbody>())
                { clear = false; break; }
            }
            if (!clear) Blocked++;
            return clear;
        }

        private void Update()
        {
            if (src == null) return;
            bool live = mg != null && Time.time - mg.lastFired < 0.45f
                && unit != null && unit.data != null && !unit.data.Dead;
            // Fades up toward 0.95 at 14 per second while the gun fired in the last 0.45 s, and
            // down at 7 per second otherwise.
            src.volume = Mathf.MoveTowards(src.volume, live ? 0.95f : 0f,
                Time.deltaTime * (live ? 14f : 7f));
        }

        private void Apply()
        {
            yawPart.localRotation = Quaternion.Euler(0f, yaw, 0f);
            // Pitch is negated because a positive Euler X rotation tips a transform's forward axis
            // downward, while positive pitch here means up.
            if (pitchPart != null) pitchPart.localRotation = Quaternion.Euler(-pitch, 0f, 0f);
            if (yaw2 != null) yaw2.localRotation = Quaternion.Euler(0f, yaw, 0f);
            if (pitch2 != null) pitch2.localRotation = Quaternion.Euler(-pitch, 0f, 0f);
            // The frame orbits its pivot with the clamped yaw.
            if (frame != null)
            {
                // The frame uses its own orbit limits: with yaw 90 and orbitMax 60 it stops at 60
                // while the yaw part keeps turning.
                Quaternion rot = Quaternion.Euler(0f, Mathf.Clamp(yaw, orbitMin, orbitMax), 0f);
                // framePos0 is rotated about pivot0, so the frame swings on an arc around that
                // point instead of spinning in place.
                frame.localPosition = pivot0 + rot * (framePos0 - pivot0);
                frame.localRotation = rot * frameRot0;
            }
        }
    }
}
