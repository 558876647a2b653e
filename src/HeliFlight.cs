/*
 * Flies a scripted helicopter unit through a battle. Before the fight it holds still; afterwards
 * FixedUpdate runs a phase machine named by strings (spool, attack, ingress, rope, circle, rtb,
 * away, toship/onpad, leave, crash). Each phase picks a target point, a wanted yaw and a speed
 * cap, and shared steering code turns these into a kinematic position and rotation. Engage fires
 * the guns, rockets and missiles from finite stores and hides missile barrels as they empty.
 * OutOfAmmo sends the machine home or to a ship pad, where Rearm refills it. Transport machines
 * fly to a planned drop point and rope their passengers down. Update spins the rotors and sets
 * audio from the shared spool value, and losing the crew leads through Crash to Impact.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Landfall.TABS;

namespace ModernWarfare {
    /// <summary>
    /// Needs a Rigidbody on the same object and a Unit on it or a parent. Without either one,
    /// FixedUpdate returns at once and the machine never leaves its pre-battle state.
    /// </summary>
    public class HeliFlight : MonoBehaviour {
        // "attack": gun and rocket passes at the enemy - "transport": flies in and ropes its passengers down.
        public string mode = "attack";
        /// <summary>
        /// Only the value "circle" changes behaviour: after the drop the machine orbits the drop
        /// area. Any other value sends it to the leave phase, which despawns it.
        /// </summary>
        public string exit = "leave";
        /// <summary>
        /// The first pilotSeats rider slots count as flight crew. Once any of them has been seen
        /// alive and all are later dead, the machine goes into its crash.
        /// </summary>
        public int pilotSeats = 2;
        public int seats = 2;
        /// <summary>
        /// Passengers take the slots passengerFrom to passengerFrom + passengerCount - 1. With the
        /// default of -1 and a count of zero, nobody ropes down and Despawn retires every rider.
        /// </summary>
        public int passengerFrom = -1;
        public int passengerCount;
        /// <summary>
        /// Heights in this class are measured from the ground sampled under the point concerned,
        /// not from world zero.
        /// </summary>
        public float cruiseAlt = 18f;
        public float speed = 24f;
        public float accel = 10f;
        public float turnRate = 75f;
        public float orbitRadius = 34f;
        public float dropAlt = 10f;
        /// <summary>
        /// Horizontal distance from the nearest enemy to the planned drop point, measured back
        /// along the line towards the machine.
        /// </summary>
        public float standoff = 32f;
        public float crashRadius = 7f;
        public float crashDamage = 300f;
        /// <summary>
        /// Rotor rates are in degrees per second at full spool and are scaled down by spool and by
        /// the crash factor in Update.
        /// </summary>
        public float rotorRate = 1100f;
        public float tailRate = 2400f;
        public Vector3 tailAxis = Vector3.right;
        public string loopSound = "HeliUH60";
        public string engineSound = "";
        public float soundVolume = 0.4f;
        public float soundDistance = 240f;
        /// <summary>
        /// Local anchor points for the rappel ropes, one rope per entry.
        /// </summary>
        public Vector3[] ropes = new Vector3[0];
        public float massScale = 1f;
        public string gunLoop = "";

        public Transform mainRotor, tailRotor;
        public MountedGun gunL, gunR, rockL, rockR;
        AudioSource gunSrc;
        /// <summary>
        /// Base hold-off range for Standoff; it eases to 1.5 times this while an enemy is within 45
        /// units.
        /// </summary>
        public float standoffDist = 95f;
        float standDist = 95f;     // eased standoff range
        public MountedGun atgmL, atgmR;
        public bool flares;    // AI burns flares when a heat seeker is on it
        public bool sniper;    // AI holds off at standoff range and keeps the gun tracking the target
        /// <summary>
        /// Static counters shared by every instance; they rise on each flare salvo, missile launch
        /// and rearm.
        /// </summary>
        public static int Flares;
        public static int Missiles, Rearms;
        public bool naval;     // rearms on a ship's landing pad instead of flying off
        /// <summary>
        /// Caps the phase-change log at 40 lines in total across all instances.
        /// </summary>
        static int phaseLogs;

        Rigidbody rb;
        Unit unit;
        Unit[] riders;
        bool pilotsSeen;
        Unit runTarget;
        int runState;          // 0 = run-in, 1 = break and reposition
        float breakSide;
        float nextRocket;
        Vector3 breakPoint;
        bool rocketSide;
        /// <summary>
        /// flareCheck throttles the incoming-missile scan, and nextFlare is the time before which
        /// no new salvo may fire.
        /// </summary>
        float nextAtgm, nextFlare, flareCheck;
        bool atgmSide;
        /// <summary>
        /// Time.time before which Standoff hovers with the nose on the target while its last
        /// missile is in flight.
        /// </summary>
        float guidingUntil;
        float atgmCheckT;
        /// <summary>
        /// spool runs from 0 to 1 and drives rotor speed, audio and the end of the spool phase.
        /// battleT counts seconds since takeoff.
        /// </summary>
        float spool, battleT;
        /// <summary>
        /// Cache for Ground: the time of the last sample and its height.
        /// </summary>
        float groundStamp, groundCached;
        float orbitAngle;
        float lastSmoke;
        /// <summary>
        /// pos and vel are the simulated state once flying; the rigidbody is moved to them each
        /// step and not read back.
        /// </summary>
        Vector3 pos, vel, lastVel;
        float yaw, pitch, roll;
        bool flying, crashing, done, dropped;
        /// <summary>
        /// homeDir is a horizontal unit vector set by PlanDrop and used for leaving, returning to
        /// base and as the Standoff fallback.
        /// </summary>
        Vector3 dropPoint, homeDir;
        float phaseT;
        int nextPassenger;
        /// <summary>
        /// ropeObjs holds the ropes currently shown; a rope leaves the list when it is retracted or
        /// dropped.
        /// </summary>
        readonly List<RappelRope> ropeObjs = new List<RappelRope>();
        /// <summary>
        /// racked and rackLeft are parallel lists: the same index holds a barrel's transform and
        /// the missiles it has left.
        /// </summary>
        readonly List<Transform> racked = new List<Transform>();
        readonly List<int> rackLeft = new List<int>();
        AudioSource rotorSrc, engineSrc;
        int ropeTurn;
        /// <summary>
        /// Non-public Mount.Fall found by reflection and shared by all instances; Release uses it
        /// to pull a passenger off the seat.
        /// </summary>
        static MethodInfo fall;

        void Awake() { CloneFix.Fix(this); }

        void Start() {
            rb = GetComponent<Rigidbody>();
            unit = GetComponentInParent<Unit>();
            // If the method is not found, fall stays null, the next Start looks again, and Release
            // skips the dismount call.
            if (fall == null) fall = typeof(Mount).GetMethod("Fall",
                BindingFlags.Instance | BindingFlags.NonPublic);
            // Sources start silent; Update sets their volume from spool every frame. A sound with
            // an empty name or a missing clip gives null, and every use checks for that.
            rotorSrc = MakeSource(loopSound, 0f);
            engineSrc = MakeSource(engineSound, 0f);
            gunSrc = MakeSource(gunLoop, 0f);
            // The gun loop carries farther than the rotor and has no pitch shift from motion.
            if (gunSrc != null) { gunSrc.maxDistance = 420f; gunSrc.dopplerLevel = 0f; }
            // find the missile barrels on the model - whole cage pods and single-tube pylons alike - so an empty one disappears
            var whole = transform.root.GetComponentsInChildren<Transform>(true);
            // Any transform whose name contains "AGM", in any letter case, counts as a barrel.
            foreach (var o in whole) {
                if (o.name.IndexOf("AGM", StringComparison.OrdinalIgnoreCase) < 0) continue;
                var rn = o.GetComponent<Renderer>();
                if (rn == null && o.childCount == 0) continue;     // effect sub-objects inside a barrel are not the barrel
                // A name ending in "_x2" holds two missiles and any other holds one, so a twin pod
                // hides only after its second launch. The Contains check keeps each transform from
                // being counted twice.
                if (!racked.Contains(o)) { racked.Add(o); rackLeft.Add(o.name.EndsWith("_x2") ? 2 : 1); }
            }
        }

        /// <summary>
        /// With no barrels found, missiles are not counted and this always reports stock. Otherwise
        /// it is true while any barrel has a missile left.
        /// </summary>
        bool MissilesLeft() {
            if (racked.Count == 0) return true;
            for (int i = 0; i < rackLeft.Count; i++) if (rackLeft[i] > 0) return true;
            return false;
        }
        /// <summary>
        /// Charges the launch to the stocked barrel nearest the muzzle, by squared distance, so the
        /// visible pod empties on the side that fired. A barrel that reaches zero is hidden. If
        /// none is stocked, nothing happens.
        /// </summary>
        void SpendMissile(Vector3 muzzle) {
            int best = -1; float bd = float.MaxValue;
            for (int i = 0; i < racked.Count; i++) {
                if (racked[i] == null || rackLeft[i] <= 0) continue;
                var d = (racked[i].position - muzzle).sqrMagnitude;
                if (d < bd) { bd = d; best = i; }
            }
            if (best < 0) return;
            rackLeft[best]--;
            if (rackLeft[best] <= 0) { racked[best].gameObject.SetActive(false); MissilesHidden++; }
        }
        public static int MissilesHidden;

        /// <summary>
        /// Looping, fully 3D, with linear rolloff out to soundDistance. Each source starts at a
        /// random point in the first 90% of its clip, so several machines do not play in step.
        /// </summary>
        AudioSource MakeSource(string name, float vol) {
            if (string.IsNullOrEmpty(name)) return null;
            var clip = Sounds.ArmaClip(name);
            if (clip == null) return null;
            var s = gameObject.AddComponent<AudioSource>();
            s.clip = clip;
            s.loop = true;
            s.spatialBlend = 1f;
            s.volume = vol;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = 6f;
            s.maxDistance = soundDistance;
            s.dopplerLevel = 0.4f;
            if (Sounds.EffectsMixer != null) s.outputAudioMixerGroup = Sounds.EffectsMixer;
            s.time = UnityEngine.Random.Range(0f, clip.length * 0.9f);
            s.Play();
            return s;
        }

        /// <summary>
        /// Samples the ground at most every 0.25 s and reuses that height for any point until then.
        /// The second test forces a new sample when the stamp lies ahead of the clock, as it does
        /// after takeoff sets it to -10 and whenever the clock is behind it. The previous height is
        /// passed along to Battle.GroundY.
        /// </summary>
        float Ground(Vector3 p) {
            if (Time.time - groundStamp > 0.25f || Time.time < groundStamp) {
                groundStamp = Time.time;
                groundCached = Battle.GroundY(p, groundCached);
            }
            return groundCached;
        }

        /// <summary>
        /// Runs every frame, for looks and sound only. While crashing, the rotors turn at 80%
        /// speed. Before the battle every sound is cut to 15%. At spool 0.5, for example, the rotor
        /// pitch is 0.75 + 0.125 = 0.875.
        /// </summary>
        void Update() {
            float dt = Time.deltaTime;
            float r = crashing ? 0.8f : 1f;
            if (mainRotor != null) mainRotor.Rotate(Vector3.up, rotorRate * spool * r * dt, Space.Self);
            if (tailRotor != null) tailRotor.Rotate(tailAxis, tailRate * spool * r * dt, Space.Self);
            float hearing = Battle.Active ? 1f : 0.15f;
            if (rotorSrc != null) { rotorSrc.volume = soundVolume * spool * hearing; rotorSrc.pitch = 0.75f + 0.25f * spool; }
            if (engineSrc != null) { engineSrc.volume = soundVolume * 0.55f * Mathf.Clamp01(spool * 1.5f) * hearing; engineSrc.pitch = 0.8f + 0.2f * spool; }
            if (gunSrc != null) {
                // A gun counts as firing for 0.75 s after its last shot. The loop then fades in at
                // 12 volume per second and fades out at 6 per second.
                bool firing = !crashing && ((gunL != null && Time.time - gunL.lastFired < 0.75f) || (gunR != null && Time.time - gunR.lastFired < 0.75f));
                gunSrc.volume = Mathf.MoveTowards(gunSrc.volume, firing ? 1f : 0f, dt * (firing ? 12f : 6f));
                gunSrc.pitch = 0.92f;
            }
        }

        void FixedUpdate() {
            // done is set by Despawn and Impact, after which this class stops moving the body.
            if (rb == null || unit == null || done) return;
            float dt = Time.fixedDeltaTime;

            // Before the battle the machine holds still: idle on the ground in the
            // unit creator, hovering at its start height otherwise.
            if (!Battle.Active) {
                // Before the battle the body is kinematic and still. In the unit creator it sits
                // at spool 0 with the nose level. Otherwise it hovers above its unit at full
                // spool.
                flying = false;
                rb.isKinematic = true;
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                if (Battle.InUnitCreator) { spool = 0f; rb.rotation = Quaternion.Euler(0f, rb.rotation.eulerAngles.y, 0f); }
                else {
                    spool = 1f;
                    Vector3 home = unit.transform.position;
                    float hy = Ground(home);
                    // Transport machines hover high enough to clear their drop height: with
                    // dropAlt 10 and cruiseAlt 18 this gives max(13, 14.4) = 14.4.
                    float hv = mode == "transport" ? Mathf.Max(dropAlt + 3f, cruiseAlt * 0.8f) : cruiseAlt * 0.8f;
                    rb.position = new Vector3(home.x, hy + hv, home.z);
                    rb.rotation = Quaternion.Euler(0f, rb.rotation.eulerAngles.y, 0f);
                }
                return;
            }
            // First step of the battle: the run starts from the current pose. A stamp of -10
            // forces a fresh ground sample, seeded with the current height, and a random orbit
            // angle staggers circling machines.
            if (!flying) {
                flying = true;
                pos = rb.position;
                vel = Vector3.zero;
                yaw = rb.rotation.eulerAngles.y;
                groundCached = pos.y;
                groundStamp = -10f;
                phase = "spool";
                phaseT = 0f;
                orbitAngle = UnityEngine.Random.value * 360f;
            }
            rb.isKinematic = true;
            battleT += dt;
            phaseT += dt;
            // Re-read who is aboard every half second - a passenger can die or be carried off mid-flight.
            if (riders == null || battleT < 3f || Mathf.FloorToInt(battleT * 2f) != Mathf.FloorToInt((battleT - dt) * 2f)) riders = MachineKit.Riders(unit, seats);

            // The flight crew dies and the machine goes in.
            bool pilotsAlive = false;
            // The rider list is read every step for the first 3 s, then each time battleT*2
            // crosses a whole number, that is every half second. pilotsSeen keeps a machine that
            // never had a live pilot from crashing on the spot.
            for (int i = 0; i < Mathf.Min(pilotSeats, riders.Length); i++) if (MachineKit.Alive(riders[i])) { pilotsAlive = true; pilotsSeen = true; }
            // The crash starts when the unit itself is dead, or when the crew were once alive, all
            // are now dead, and more than 2 s have passed.
            if (!crashing && ((unit.data != null && unit.data.Dead) || (pilotsSeen && !pilotsAlive && battleT > 2f))) {
                crashing = true;
                phase = "crash";
                phaseT = 0f;
                Crashes++;
                DropRopes();      // take the ropes with it - they should not hang over the wreck
            }
            // Crash takes over the whole step. Flares and steering run only while the machine is
            // not going down.
            if (crashing) { Crash(dt); return; }
            CheckFlares(dt);

            // Spool rises 0.45 per second, so from 0 it passes 0.85 after about 1.9 s and the
            // spool phase ends.
            spool = Mathf.MoveTowards(spool, 1f, dt * 0.45f);

            // Each phase starts from a default of holding the current position and heading at full
            // speed.
            float gy = Ground(pos);
            Vector3 target = pos;
            float wantYaw = yaw, maxSpeed = speed;

            switch (phase) {
                case "spool":
                    target = pos;
                    // PlanDrop runs in both modes, so an attack machine also gets the homeDir it
                    // uses when it returns to base.
                    if (spool > 0.85f) { phase = mode == "transport" ? "ingress" : "attack"; phaseT = 0f; PlanDrop(); }
                    break;

                case "attack": {
                    if (OutOfAmmo()) {                                 // magazines empty: head home to rearm
                        // rtbDir is fixed here, so the return flight keeps a single heading.
                        phase = naval ? "toship" : "rtb"; phaseT = 0f; rtbDir = homeDir.sqrMagnitude > 0.1f ? homeDir : -transform.forward;
                        break;
                    }
                    atgmCheckT -= dt;
                    // Every 2 s this checks whether a missile carrier with missiles left has an
                    // enemy vehicle within 260. If so, it fights from Standoff instead of making
                    // gun runs.
                    if (atgmCheckT <= 0f) { atgmCheckT = 2f; atgmMode = ((atgmL != null || atgmR != null) && MissilesLeft()) && Targets.PickVehicle(unit, pos, 260f, false) != null; }
                    if (sniper || atgmMode) { Standoff(dt, gy, ref target, ref wantYaw, ref maxSpeed); break; }
                    // Run-in and break.
                    Unit t = (runTarget != null && Targets.Alive(runTarget) && runState == 0) ? runTarget : NearestEnemy(pos);
                    // A run target is kept only during the run-in. After a break it is cleared,
                    // and the nearest enemy is chosen again.
                    runTarget = t;
                    // With no enemy left, the machine hovers 12 units towards -z from the friendly
                    // centre, at cruise height.
                    if (t == null) { Vector3 heart = FriendlyCenter(); target = heart + new Vector3(0f, 0f, -12f); target.y = Battle.GroundY(target, gy) + cruiseAlt; break; }
                    Vector3 tp = Targets.Pos(t);
                    Vector3 to = tp - pos;
                    to.y = 0f;
                    float dist = to.magnitude;
                    Vector3 seen = dist > 0.1f ? to / dist : transform.forward;
                    if (runState == 0) {
                        // Run in towards a point short of the target with the nose on it, firing.
                        target = tp - seen * 24f;
                        // The run-in aims 24 units short of the target at three quarters of cruise
                        // height.
                        target.y = Battle.GroundY(target, gy) + cruiseAlt * 0.75f;
                        wantYaw = Mathf.Atan2(seen.x, seen.z) * Mathf.Rad2Deg;
                        // The nose angle points at the target. For example, 20 above a target 40
                        // away gives atan(19.2 / 40), about 25.6 degrees, clamped to the range -5
                        // to 45.
                        aimPitch = Mathf.Clamp(Mathf.Atan2(pos.y - (tp.y + 0.8f), Mathf.Max(dist, 1f)) * Mathf.Rad2Deg, -5f, 45f);
                        maxSpeed = speed * 0.8f;
                        Engage(t, tp);
                        // Inside 27 units it breaks off to a random side. The break point lies 62
                        // units from the target, turned 115 degrees from the approach direction,
                        // so it is past the target and off to one side.
                        if (dist < 27f) {
                            runState = 1; phaseT = 0f;
                            breakSide = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                            breakPoint = tp + (Quaternion.Euler(0f, breakSide * 115f, 0f) * seen) * 62f;
                        }
                    } else {
                        target = breakPoint;
                        target.y = Battle.GroundY(breakPoint, gy) + cruiseAlt + 4f;
                        Vector3 tb = breakPoint - pos; tb.y = 0f;
                        if (tb.sqrMagnitude > 4f) wantYaw = Mathf.Atan2(tb.x, tb.z) * Mathf.Rad2Deg;
                        // NaN hands the nose back to Attitude's speed-based pitch during the
                        // break.
                        aimPitch = float.NaN;
                        maxSpeed = speed * 1.1f;
                        // The break ends after at least 2.5 s once within 14 units of the break
                        // point, or after 8 s in any case.
                        if ((phaseT > 2.5f && tb.magnitude < 14f) || phaseT > 8f) { runState = 0; runTarget = null; }
                    }
                    break;
                }

                case "ingress": {
                    Vector3 to = dropPoint - pos;
                    to.y = 0f;
                    target = dropPoint;
                    // The machine stays at cruise height until within 25 units of the drop point,
                    // then descends to dropAlt.
                    target.y = Battle.GroundY(dropPoint, gy) + (to.magnitude > 25f ? cruiseAlt : dropAlt);
                    if (to.sqrMagnitude > 4f) wantYaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                    // Roping starts only when the machine is nearly still over the point: within 3
                    // units across, within 2 vertically, and slower than 3.
                    if (to.magnitude < 3f && Mathf.Abs(pos.y - target.y) < 2f && vel.magnitude < 3f) {
                        phase = "rope";
                        phaseT = 0f;
                        nextPassenger = 0;
                        ShowRopes();
                    }
                    break;
                }

                case "rope": {
                    target = dropPoint;
                    target.y = Battle.GroundY(dropPoint, gy) + dropAlt;
                    maxSpeed = 2f;
                    // One rider per free rope.
                    while (phaseT > 1.0f && nextPassenger < passengerCount) {
                        int seat = passengerFrom + nextPassenger;
                        if (riders == null || seat >= riders.Length || !MachineKit.Alive(riders[seat]) ||
                            riders[seat].GetComponent<RiderReleased>() != null) { nextPassenger++; continue; }
                        var free = FreeRope();
                        if (free == null) break;
                        Release(seat, free);
                        nextPassenger++;
                        break;     // one per frame at most
                    }
                    // By operator precedence this reads as (all seats handled, no rope in use and
                    // more than 2 s passed) or more than 45 s of roping.
                    if (nextPassenger >= passengerCount && RopesIdle() && phaseT > 2f || phaseT > 45f) {
                        RetractRopes();
                        dropped = true;
                        Drops++;
                        phase = exit == "circle" ? "circle" : "leave";
                        phaseT = 0f;
                    }
                    break;
                }

                case "circle": {
                    Unit t = NearestEnemy(dropPoint);
                    // If the nearest enemy to the drop point is within 60, the orbit centre moves
                    // 60% of the way towards it.
                    Vector3 heart = (t != null && (Targets.Pos(t) - dropPoint).magnitude < 60f) ? Vector3.Lerp(dropPoint, Targets.Pos(t), 0.6f) : dropPoint;
                    // Angular rate equals half speed over the radius, with a floor of 8 on the
                    // radius. With speed 24 and radius 34 that is 12/34 rad/s, about 20 degrees
                    // per second.
                    orbitAngle += (speed * 0.5f) / Mathf.Max(8f, orbitRadius) * Mathf.Rad2Deg * dt;
                    float a = orbitAngle * Mathf.Deg2Rad;
                    Vector3 offs = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    target = heart + offs * orbitRadius;
                    target.y = Battle.GroundY(target, gy) + cruiseAlt;
                    Vector3 side = new Vector3(-offs.z, 0f, offs.x);
                    // The nose follows the circle's tangent, the direction of travel as the angle
                    // grows.
                    wantYaw = Mathf.Atan2(side.x, side.z) * Mathf.Rad2Deg;
                    break;
                }

                case "rtb": {
                    // The target keeps sliding 80 units ahead, so the machine flies straight along
                    // rtbDir for 11 s before it holds off to rearm.
                    target = pos + rtbDir * 80f;
                    target.y = gy + cruiseAlt + 18f;
                    wantYaw = Mathf.Atan2(rtbDir.x, rtbDir.z) * Mathf.Rad2Deg;
                    maxSpeed = speed * 1.3f;
                    if (phaseT > 11f) { phase = "away"; phaseT = 0f; awayPos = pos; }
                    break;
                }

                case "away": {
                    target = awayPos;
                    maxSpeed = 2f;
                    // After AwayTime seconds parked, the machine is refilled and healed, then
                    // returns to attack with a fresh target.
                    if (phaseT > HeliFlight.AwayTime) { Rearm(); phase = "attack"; phaseT = 0f; runTarget = null; runState = 0; }
                    break;
                }

                // Both deck phases share ShipRearm, which switches between them itself.
                case "toship":
                case "onpad": {
                    ShipRearm(dt, gy, ref target, ref wantYaw, ref maxSpeed);
                    break;
                }

                case "leave": {
                    target = pos + homeDir * 60f;
                    target.y = gy + cruiseAlt + 14f;
                    wantYaw = Mathf.Atan2(homeDir.x, homeDir.z) * Mathf.Rad2Deg;
                    maxSpeed = speed * 1.3f;
                    // After 16 s of flying away the machine and its crew are removed.
                    if (phaseT > 16f) Despawn();
                    break;
                }
            }

            // Debug trace of phase changes.
            if (phase != loggedPhase && phaseLogs < 40) {
                // Logs only on a change of phase, at most 40 lines over the whole run.
                phaseLogs++;
                loggedPhase = phase;
                Plugin.Log.LogInfo($"heli {unit.name}: {phase} at {pos.ToString("F0")} (t={battleT:0.0})");
            }

            // Recomputed below when the terrain checks raise the target.
            Vector3 toTarget = target - pos;

            // Keep clear of the terrain ahead - not while spooling, roping or on a deck.
            if (phase != "spool" && phase != "rope" && phase != "onpad") {
                // In the landing part of the ship approach the height floor is skipped, so the
                // machine can come down to the pad.
                if (!(phase == "toship" && landing)) {     // a touchdown wants to reach the pad, not float above it
                // Ground is probed 2.2 s ahead at the current horizontal velocity, and the higher
                // of the two samples sets a floor 8 above it in attack and 6 otherwise.
                float probeGround = Mathf.Max(gy, Ahead(pos + new Vector3(vel.x, 0f, vel.z) * 2.2f));
                float floor = probeGround + (phase == "attack" ? 8f : 6f);
                if (target.y < floor) target.y = floor;
                // Climb when there really is something ahead.
                var flatVel = new Vector3(vel.x, 0f, vel.z);
                // Sphere cast along the flight path, reaching 1.8 s of travel plus 4. Hits on
                // rigidbodies and units are ignored, so only fixed scenery makes the machine climb
                // 10 above the hit point.
                if (flatVel.sqrMagnitude > 4f && Physics.SphereCast(pos, 2.2f, flatVel.normalized, out RaycastHit wall,
                        flatVel.magnitude * 1.8f + 4f, ~0, QueryTriggerInteraction.Ignore) &&
                    wall.collider.attachedRigidbody == null && wall.collider.GetComponentInParent<Unit>() == null) {
                    target.y = Mathf.Max(target.y, wall.point.y + 10f);
                }
                toTarget = target - pos;
            }
            }
            // Horizontal speed wanted is 0.6 times the distance, capped at maxSpeed: 10 units off
            // gives 6 per second.
            Vector3 want = Vector3.ClampMagnitude(new Vector3(toTarget.x, 0f, toTarget.z) * 0.6f, maxSpeed);
            // Swing - slow down to turn on the spot instead of arcing around.
            float err = Mathf.Abs(Mathf.DeltaAngle(yaw, wantYaw));
            // Large heading errors cut speed, from a factor of 1 at 35 degrees to 0.45 at 120
            // degrees. An error of 77.5 degrees gives 0.725.
            if (want.sqrMagnitude > 1f && err > 35f) want *= Mathf.Lerp(1f, 0.45f, Mathf.InverseLerp(35f, 120f, err));
            // Keep off the other airframes.
            want += Separation() * 6f;
            // Climb and descent are capped at 7 up and 5 down per second.
            want.y = Mathf.Clamp(toTarget.y * 0.8f, -5f, 7f);  // bounded climb rate
            // Zeroed after the separation push, so a spooling machine does not drift.
            if (phase == "spool") want = Vector3.zero;

            lastVel = vel;
            // Slowing down uses 30% more acceleration than speeding up.
            float accelNow = accel * (want.sqrMagnitude < vel.sqrMagnitude ? 1.3f : 1f);
            vel = Vector3.MoveTowards(vel, want, accelNow * dt);
            pos += vel * dt;

            // Hover clearance above the ground - not during spool-up, and lower when setting down on a deck.
            float cy = gy + (phase == "spool" ? 0f : 2.5f);
            // On a deck the clearance is kept below the pad target, so the ground clamp does not
            // hold the machine above it.
            if (phase == "onpad" || (phase == "toship" && landing)) cy = Mathf.Min(cy, target.y - 0.5f);
            // Below the clearance the height eases up and any downward speed is removed.
            if (phase != "spool" && pos.y < cy) { pos.y = Mathf.Lerp(pos.y, cy, dt * 4f); vel.y = Mathf.Max(vel.y, 0f); }

            // Turn rate scales with heading error: full rate from 30 degrees up, a quarter rate
            // under 7.5 degrees, to damp overshoot.
            float requiredTurn = turnRate * Mathf.Clamp(err / 30f, 0.25f, 1f);
            yaw = Mathf.MoveTowardsAngle(yaw, wantYaw, requiredTurn * dt);
            Attitude(dt);

            rb.MovePosition(pos);
            rb.MoveRotation(Quaternion.Euler(pitch, yaw, roll));
        }

        /// <summary>
        /// Fights from range: it chooses vehicles before infantry, holds position while a missile
        /// is guided, and otherwise sits at standDist behind the target with a slow sideways weave,
        /// always engaging.
        /// </summary>
        void Standoff(float dt, float gy, ref Vector3 target, ref float wantYawRef, ref float maxSpeed) {
            standT += dt;
            // The target is chosen again when it dies or every 7 s of standoff time.
            if (runTarget == null || !Targets.Alive(runTarget) || standT - pickT > 7f) {
                pickT = standT;
                var armor = Targets.PickVehicle(unit, pos, 260f, false);     // vehicles first
                var armorUnit = armor != null ? armor.GetComponentInParent<Unit>() : null;
                runTarget = armorUnit != null && Targets.Alive(armorUnit) ? armorUnit : NearestEnemy(pos);
            }
            Unit t = runTarget;
            if (t == null) { Vector3 h = FriendlyCenter(); target = h + new Vector3(0f, 0f, -12f); target.y = Battle.GroundY(target, gy) + cruiseAlt; aimPitch = float.NaN; return; }
            Vector3 tp = Targets.Pos(t);
            // The hover height is never lowered below the current height while guiding.
            if (Time.time < guidingUntil) {         // the missile is still in flight - hold position with the nose on the target
                Vector3 g = tp - pos; g.y = 0f;
                target = pos; target.y = Mathf.Max(pos.y, Battle.GroundY(pos, gy) + cruiseAlt);
                wantYawRef = g.sqrMagnitude > 1f ? Mathf.Atan2(g.x, g.z) * Mathf.Rad2Deg : yaw;
                maxSpeed = 1.5f;
                aimPitch = Mathf.Clamp(Mathf.Atan2(pos.y - (tp.y + 0.8f), Mathf.Max(g.magnitude, 1f)) * Mathf.Rad2Deg, -5f, 30f);
                Engage(t, tp);
                return;
            }
            // The hold point lies on the far side from the target along the current bearing. When
            // directly above it, homeDir is used.
            Vector3 to = pos - tp; to.y = 0f;
            if (to.sqrMagnitude < 1f) to = homeDir;
            to.Normalize();
            Unit near = NearestEnemy(new Vector3(pos.x, gy, pos.z));
            // With no enemy found, a distance of 999 keeps the normal standoff range.
            float nearDist = near != null ? Vector3.Distance(new Vector3(pos.x, 0f, pos.z), new Vector3(Targets.Pos(near).x, 0f, Targets.Pos(near).z)) : 999f;
            // Back off further while an enemy is close underneath.
            standDist = Mathf.MoveTowards(standDist, nearDist < 45f ? standoffDist * 1.5f : standoffDist, dt * 6f);
            Vector3 side = Vector3.Cross(Vector3.up, to);
            // The weave is a sine of ±22 units with a period of about 37 s.
            target = tp + to * standDist + side * (Mathf.Sin(standT * 0.17f) * 22f);
            target.y = Battle.GroundY(target, gy) + cruiseAlt + 5f;   // deliberately high, so the gun plunges onto the target
            Vector3 want = tp - pos; want.y = 0f;
            float w = want.sqrMagnitude > 1f ? Mathf.Atan2(want.x, want.z) * Mathf.Rad2Deg : yaw;
            aimPitch = Mathf.Clamp(Mathf.Atan2(pos.y - (tp.y + 0.8f), Mathf.Max(want.magnitude, 1f)) * Mathf.Rad2Deg, -5f, 30f);
            maxSpeed = speed * 0.7f;
            wantYawRef = w;
            Engage(t, tp);
        }

        /// <summary>
        /// Each step fires whatever is in its envelope. The gun needs a tight cone and range.
        /// Rockets need an even tighter cone, a minimum range of 28 and a 0.35 s gap. Missiles need
        /// a 25 degree cone and a 4.5 s gap, and sniper mode widens every range.
        /// </summary>
        void Engage(Unit t, Vector3 tp) {
            var rig = t.data != null ? t.data.mainRig : null;
            Vector3 aim = tp + Vector3.up * 0.3f;
            Vector3 fwd = transform.forward;
            Vector3 to = aim - pos;
            float offAxis = Vector3.Angle(fwd, to), range = to.magnitude;
            float gunReach = sniper ? 175f : 100f;
            float gunAngle = sniper ? 3.5f : 7f;
            float rocketMax = sniper ? 170f : 120f;
            AmmoInit();
            // gunLeft counts steps on which at least one gun fired, not single rounds.
            if (offAxis < gunAngle && range < gunReach && gunLeft > 0) {     // only while rounds remain
                bool shot = false;
                if (gunL != null && gunL.Fire(aim, rig, aim - gunL.Muzzle)) shot = true;
                if (gunR != null && gunR.Fire(aim, rig, aim - gunR.Muzzle)) shot = true;
                if (shot) gunLeft--;
            }
            if (offAxis < 4f && range > 28f && range < rocketMax && Time.time >= nextRocket && rocketsLeft > 0) {
                // Rockets alternate sides, and the other side fires when one pod is absent.
                MountedGun rk = rocketSide ? rockL : rockR;
                if (rk == null) rk = rocketSide ? rockR : rockL;
                if (rk != null && rk.Fire(aim, rig, aim - rk.Muzzle)) { rocketSide = !rocketSide; nextRocket = Time.time + 0.35f; rocketsLeft--; }
            }
            if (atgmL != null || atgmR != null) {
                float reach = sniper ? 230f : 160f;
                if (Time.time >= nextAtgm && range > 30f && range < reach && offAxis < 25f && MissilesLeft()) {
                    // The missile flies at the nearest vehicle picked here, which need not be the
                    // unit t being engaged.
                    var tgt = Targets.PickVehicle(unit, pos, reach, false);
                    if (tgt != null) {
                        MountedGun g = atgmSide ? atgmL : atgmR;
                        if (g == null) g = atgmSide ? atgmR : atgmL;
                        Vector3 at = tgt.position + Vector3.up * 0.6f;
                        Rigidbody trig = tgt.GetComponent<Rigidbody>();
                        // Guidance time is the flight time at 55 per second plus 1.2 s: 110 units
                        // gives 3.2 s.
                        if (g != null && g.Fire(at, trig, at - g.Muzzle)) { SpendMissile(g.Muzzle); atgmSide = !atgmSide; nextAtgm = Time.time + 4.5f; Missiles++; guidingUntil = Time.time + Vector3.Distance(g.Muzzle, at) / 55f + 1.2f; }
                    }
                }
            }
        }

        /// <summary>
        /// -1 marks stores not yet filled; AmmoInit fills them on its first call.
        /// </summary>
        int rocketsLeft = -1, gunLeft = -1;
        public int rocketLoad = 38, gunLoad = 70;    // payload, set per type
        /// <summary>
        /// The first call, from OutOfAmmo in the attack phase, comes before any missile is spent,
        /// so rackFull holds the full loads that Rearm restores.
        /// </summary>
        void AmmoInit() {
            if (rocketsLeft >= 0) return;
            rocketsLeft = (rockL != null || rockR != null) ? rocketLoad : 0;
            gunLeft = (gunL != null || gunR != null) ? gunLoad : 0;
            rackFull = rackLeft.ToArray();     // remember the full racks for rearming
        }
        /// <summary>
        /// An unarmed machine never rearms. A gun-only machine rearms when its gun is empty. Any
        /// rocket or missile carrier rearms only when both those stores are empty, whatever the gun
        /// has left.
        /// </summary>
        bool OutOfAmmo() {
            AmmoInit();
            bool hasMissiles = (atgmL != null || atgmR != null) && racked.Count > 0;
            bool hasRockets  = rockL != null || rockR != null;
            bool hasGun      = gunL != null || gunR != null;
            if (!hasMissiles && !hasRockets && !hasGun) return false;        // an unarmed machine never goes to rearm
            bool outOfMissiles = !hasMissiles || !MissilesLeft();
            bool outOfRockets  = !hasRockets || rocketsLeft <= 0;
            if (hasMissiles || hasRockets) return outOfMissiles && outOfRockets;  // a missile or rocket carrier keeps working its gun until the whole load is gone
            return gunLeft <= 0;
        }
        int[] rackFull;
        /// <summary>
        /// Also restores the unit's health to full. A barrel without a saved count gets one
        /// missile.
        /// </summary>
        void Rearm() {
            AmmoInit();
            rocketsLeft = (rockL != null || rockR != null) ? rocketLoad : 0;
            gunLeft = (gunL != null || gunR != null) ? gunLoad : 0;
            for (int i = 0; i < racked.Count; i++) {
                if (racked[i] == null) continue;
                racked[i].gameObject.SetActive(true);      // empty pylons reappear when reloaded
                rackLeft[i] = rackFull != null && i < rackFull.Length ? rackFull[i] : 1;
            }
            if (unit.data != null) unit.data.health = unit.data.maxHealth;
            Rearms++;
            Plugin.Log.LogInfo($"heli {unit.name} rearmed ({(naval ? "ship" : "airbase")})");
        }

        // Recover onto a ship - guided to a pad, one airframe at a time.
        void ShipRearm(float dt, float gy, ref Vector3 target, ref float wantYaw, ref float maxSpeed) {
            // With no ship available, the machine falls back to the fly-off rearm.
            var ship = NavalShip.For(unit.Team, FriendlyCenter(), rtbDir);
            if (ship == null) { phase = "rtb"; phaseT = 0f; return; }     // no ship left - rearm by flying off instead
            Vector3 pad = ship.Pad;
            Vector3 rel = pad - pos;
            rel.y = 0f;
            if (phase == "onpad") {
                target = pad + Vector3.up * 1.2f;
                maxSpeed = 1f;
                // On the pad the machine holds 1.2 above the deck at the ship's heading. After 9 s
                // it rearms, frees the pad and returns to attack.
                wantYaw = ship.Heading;     // follow the ship's bow while it turns
                if (phaseT > 9f) { Rearm(); ship.Release(this); landing = false; phase = "attack"; phaseT = 0f; runTarget = null; runState = 0; }
                return;
            }
            // Only the machine holding the claim may approach. Others circle 55 units round the
            // ship centre, 28 above the pad, until it is free.
            if (!ship.Claim(this)) {                        // the pad is taken - hold off, out of everyone's way
                orbitAngle += (speed * 0.4f) / 55f * Mathf.Rad2Deg * dt;
                float a = orbitAngle * Mathf.Deg2Rad;
                target = ship.Center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 55f;
                target.y = pad.y + 28f;
                Vector3 tangent = new Vector3(-Mathf.Sin(a), 0f, Mathf.Cos(a));
                wantYaw = Mathf.Atan2(tangent.x, tangent.z) * Mathf.Rad2Deg;
                landing = false;
                return;
            }
            // Beyond 18 units across, the machine flies to a point 22 above the pad; inside that
            // range it descends slowly to land.
            if (rel.magnitude > 18f) { target = pad + Vector3.up * 22f; wantYaw = Mathf.Atan2(rel.x, rel.z) * Mathf.Rad2Deg; maxSpeed = speed * 1.2f; landing = false; return; }
            landing = true;
            target = pad + Vector3.up * 1.2f;     // actually come down onto the deck
            maxSpeed = 3f;
            wantYaw = ship.Heading;
            // Touchdown counts once within 1.5 across and 0.8 vertically of the landing point.
            if (rel.magnitude < 1.5f && Mathf.Abs(pos.y - target.y) < 0.8f) { phase = "onpad"; phaseT = 0f; }
        }

        // Fire a salvo of flares when a heat seeker is closing on this machine.
        void CheckFlares(float dt) {
            // Scans at most every 0.2 s for live infrared missiles that are aimed at this
            // machine's hierarchy, not yet decoyed and within 220. One salvo of 8 flares answers
            // however many are inbound, and then a 3.2 s cooldown follows.
            if (!flares) return;
            flareCheck -= dt;
            if (flareCheck > 0f) return;
            flareCheck = 0.2f;
            if (Time.time < nextFlare) return;
            Transform root = transform.root;
            foreach (Ordnance o in Ordnance.Live) {
                if (o == null || o.guide != Ordnance.Guide.IR || o.decoyed || o.target == null || o.target.root != root) continue;
                if ((o.transform.position - pos).sqrMagnitude > 220f * 220f) continue;
                nextFlare = Time.time + 3.2f;
                Vector3 back = -transform.forward;
                Vector3 right = transform.right;
                for (int i = 0; i < 8; i++) {
                    var go = new GameObject("MW_Flare");
                    // Flares alternate between left and right launchers behind the cabin and are
                    // thrown outwards, backwards and down on top of the machine's own velocity.
                    go.transform.position = transform.TransformPoint(new Vector3(i % 2 == 0 ? -0.8f : 0.8f, 0.6f, -1.5f));
                    var flare = go.AddComponent<FlareObj>();
                    flare.vel = vel + right * ((i % 2 == 0 ? -1f : 1f) * UnityEngine.Random.Range(5f, 10f)) + back * UnityEngine.Random.Range(3f, 7f) + Vector3.down * UnityEngine.Random.Range(1f, 5f);
                }
                Sounds.Play("Flare", pos, 1f, UnityEngine.Random.Range(0.95f, 1.1f));
                Flares++;
                break;
            }
        }

        // Nose and bank follow speed and acceleration; on attack runs the nose follows the aim angle.
        void Attitude(float dt) {
            // Pitch follows forward speed and acceleration: 20 per second forward gives 11 degrees
            // before the acceleration term, within -14 to 18. Roll leans against sideways motion
            // within ±28 degrees. Both ease towards their targets at 2.2 per second.
            Quaternion heading = Quaternion.Euler(0f, yaw, 0f);
            Vector3 fwd = heading * Vector3.forward;
            Vector3 right = heading * Vector3.right;
            // Acceleration comes from the change since the last step; the floor on dt avoids
            // dividing by zero.
            Vector3 acc = (vel - lastVel) / Mathf.Max(dt, 0.0001f);
            float fwdSpeed = Vector3.Dot(vel, fwd);
            float sideSpeed = Vector3.Dot(vel, right);
            float wantPitch = Mathf.Clamp(fwdSpeed * 0.55f + Vector3.Dot(acc, fwd) * 1.2f, -14f, 18f);
            if (!float.IsNaN(aimPitch) && phase == "attack") wantPitch = aimPitch;
            float wantRoll = Mathf.Clamp(-sideSpeed * 0.7f - Vector3.Dot(acc, right) * 1.4f, -28f, 28f);
            pitch = Mathf.Lerp(pitch, wantPitch, dt * 2.2f);
            roll = Mathf.Lerp(roll, wantRoll, dt * 2.2f);
        }

        // Pick the drop point short of the nearest enemy, and the way home.
        void PlanDrop() {
            // homeDir first points towards the friendly centre. With an enemy found, the drop
            // point lies standoff units back from it towards the machine, and homeDir becomes that
            // away-from-enemy direction.
            Vector3 from = pos;
            Unit enemy = NearestEnemy(from);
            Vector3 friends = FriendlyCenter();
            homeDir = friends - from;
            homeDir.y = 0f;
            if (homeDir.sqrMagnitude < 1f) homeDir = -transform.forward;
            homeDir.Normalize();
            if (enemy != null) {
                Vector3 ep = Targets.Pos(enemy);
                Vector3 back = from - ep;
                back.y = 0f;
                if (back.sqrMagnitude < 1f) back = -transform.forward;
                dropPoint = ep + back.normalized * standoff;
                homeDir = back.normalized;
                return;
            }
            // With no enemy, the drop point lies 30 units ahead of the machine's nose.
            dropPoint = from + transform.forward * 30f;
        }

        /// <summary>
        /// Nearest living enemy by squared distance, or null if there is none.
        /// </summary>
        Unit NearestEnemy(Vector3 from) {
            Unit best = null;
            float bd = float.MaxValue;
            foreach (Unit u in Targets.Units()) {
                if (!Targets.Alive(u) || u.Team == unit.Team) continue;
                // Units left out of the win condition are not targets.
                if (u.unitBlueprint != null && u.unitBlueprint.excludeFromWinCondition) continue;
                float d = (Targets.Pos(u) - from).sqrMagnitude;
                if (d < bd) { bd = d; best = u; }
            }
            return best;
        }

        /// <summary>
        /// Averages the living teammates, leaving out this unit. With none, the point 30 units
        /// behind the machine is used.
        /// </summary>
        Vector3 FriendlyCenter() {
            Vector3 sum = Vector3.zero;
            int n = 0;
            foreach (Unit u in Targets.Units()) {
                if (!Targets.Alive(u) || u.Team != unit.Team || u == unit) continue;
                sum += Targets.Pos(u);
                n++;
            }
            return n > 0 ? sum / n : pos - transform.forward * 30f;
        }

        /// <summary>
        /// Adds one rope per anchor to ropeObjs, which the rope phase draws from.
        /// </summary>
        void ShowRopes() {
            if (ropes == null) return;
            foreach (Vector3 a in ropes) {
                ropeObjs.Add(RappelRope.Make(transform, a));
            }
            Sounds.Play("Thunk", transform.position, 0.8f, 0.8f);
        }

        float aheadT = -10f, aheadY;
        /// <summary>
        /// Caches a single height for 0.3 s whatever point is asked, like Ground.
        /// </summary>
        float Ahead(Vector3 p) {
            if (Time.time - aheadT > 0.3f || Time.time < aheadT) { aheadT = Time.time; aheadY = Battle.GroundY(p, groundCached); }
            return aheadY;
        }

        // Registered while enabled so machines can steer clear of each other.
        public static readonly List<HeliFlight> Flying = new List<HeliFlight>();
        /// <summary>
        /// The list is static, so every instance sees the others while they are enabled.
        /// </summary>
        void OnEnable() { Flying.Add(this); }
        void OnDisable() { Flying.Remove(this); }
        /// <summary>
        /// Horizontal push away from each other live machine within 16 units, falling off linearly.
        /// At 8 units apart the push is 0.5, scaled to 3 per second in FixedUpdate.
        /// </summary>
        Vector3 Separation() {
            Vector3 push = Vector3.zero;
            foreach (var other in Flying) {
                if (other == null || other == this || other.done) continue;
                Vector3 d = pos - other.pos;
                d.y = 0f;
                float m = d.magnitude;
                if (m < 16f && m > 0.01f) push += (d / m) * (1f - m / 16f);
            }
            return push;
        }

        /// <summary>
        /// Retract and Drop both empty the list, so a rope is handed off only once.
        /// </summary>
        void RetractRopes() {
            foreach (RappelRope rope in ropeObjs) if (rope != null) rope.Retract();
            ropeObjs.Clear();
        }

        void DropRopes() {
            foreach (RappelRope rope in ropeObjs) if (rope != null) rope.Release();
            ropeObjs.Clear();
        }

        /// <summary>
        /// Round-robin search: the next call starts after the rope just returned, spreading riders
        /// over all ropes.
        /// </summary>
        RappelRope FreeRope() {
            for (int i = 0; i < ropeObjs.Count; i++) {
                var r = ropeObjs[(i + ropeTurn) % ropeObjs.Count];
                if (r != null && r.Free) { ropeTurn = (i + ropeTurn + 1) % ropeObjs.Count; return r; }
            }
            return null;
        }
        /// <summary>
        /// True when no rope has a user, including when no ropes are shown.
        /// </summary>
        bool RopesIdle() {
            foreach (var r in ropeObjs) if (r != null && r.user != null) return false;
            return true;
        }

        /// <summary>
        /// Tags the rider so the rope loop skips it later, calls Mount.Fall to take it off the
        /// seat, logging any exception, and then lets a Rappel component carry it down the given
        /// rope.
        /// </summary>
        void Release(int seat, RappelRope rope) {
            if (riders == null || seat < 0 || seat >= riders.Length) return;
            Unit rider = riders[seat];
            if (!MachineKit.Alive(rider)) return;
            if (rider.GetComponent<RiderReleased>() == null) rider.gameObject.AddComponent<RiderReleased>();
            SeatPose pose = rider.GetComponent<SeatPose>();
            Mount m = rider.GetComponent<Mount>() ?? rider.GetComponentInChildren<Mount>();
            try { if (m != null && fall != null) fall.Invoke(m, null); }
            catch (Exception e) { Plugin.Log.LogWarning($"rappel dismount: {e.Message}"); }
            Rappel r = rider.gameObject.AddComponent<Rappel>();
            r.Begin(rider, rope, pose);
        }

        public string Phase { get { return phase; } }
        // Kills the unit through its own health handler, then hides it.
        public static void Retire(Unit u) {
            // Exceptions from the death call are swallowed, so the unit is hidden in every case.
            try { if (u.data != null && !u.data.Dead && u.data.healthHandler != null) u.data.healthHandler.Die(null); }
            catch { }
            u.gameObject.SetActive(false);
        }
        void Despawn() {
            // Passenger seats are left alone. Only crew and the machine are retired, and sound
            // stops.
            done = true;
            if (rotorSrc != null) rotorSrc.Stop();
            if (engineSrc != null) engineSrc.Stop();
            for (int i = 0; riders != null && i < riders.Length; i++) {
                Unit r = riders[i];
                if (r == null) continue;
                bool paratrooper = i >= passengerFrom && i < passengerFrom + passengerCount;
                if (!paratrooper) Retire(r);     // the flight crew leave with their aircraft
            }
            // The machine goes with them.
            Retire(unit);
        }


        // ---- crash behaviour

        public static int Crashes, Drops;    // telemetry

        /// <summary>
        /// The fall adds 7.3575 units per second squared downwards and bleeds 40% of the horizontal
        /// speed per second. Spin grows by 220 degrees per second each second from 40 up to 420,
        /// reached after about 1.7 s. Smoke and fire are emitted at most every 0.06 s.
        /// </summary>
        void Crash(float dt) {
            float gy = Ground(pos);
            spool = Mathf.MoveTowards(spool, 0.55f, dt * 0.2f);
            vel.y -= 7.3575f * dt;
            vel.x *= 1f - 0.4f * dt;
            vel.z *= 1f - 0.4f * dt;
            pos += vel * dt;
            float spin = Mathf.Min(40f + phaseT * 220f, 420f);
            yaw += spin * dt;
            pitch = Mathf.Lerp(pitch, 12f + Mathf.Sin(phaseT * 5f) * 8f, dt * 2f);
            roll = Mathf.Lerp(roll, Mathf.Sin(phaseT * 3.3f) * 22f, dt * 2f);
            if (Time.time - lastSmoke > 0.06f) {
                lastSmoke = Time.time;
                FX.SmokeTrail(transform.TransformPoint(new Vector3(0f, 1.2f, -1f)), vel, 1.6f);
                FX.FireTick(transform.TransformPoint(new Vector3(0f, 1.3f, -0.5f)), 0.8f);
            }
            // Impact comes on reaching 0.4 above the ground or after 14 s, whichever is first.
            if (pos.y <= gy + 0.4f || phaseT > 14f) { Impact(new Vector3(pos.x, Mathf.Max(pos.y, gy), pos.z)); return; }
            rb.isKinematic = true;
            rb.MovePosition(pos);
            rb.MoveRotation(Quaternion.Euler(pitch, yaw, roll));
        }

        void Impact(Vector3 p) {
            // done stops FixedUpdate, and the ropes go with the wreck.
            done = true;
            DropRopes();
            // Both blasts are centred 0.8 above the impact point; the first is passed this unit's
            // own team.
            Boom.Explode(p + Vector3.up * 0.8f, crashRadius, crashDamage, 14f, unit.Team, null, 40f, "ExplXL", 2.4f);
            // And a smaller blast against the other team.
            Boom.Explode(p + Vector3.up * 0.8f, crashRadius * 0.7f, crashDamage * 0.8f, 6f,
                unit.Team == Team.Red ? Team.Blue : Team.Red, null, 0f, null, 0f);

            // Every rider still alive is killed, then the unit itself unless it is already dead.
            if (riders != null) {
                for (int i = 0; i < riders.Length; i++) {
                    if (!MachineKit.Alive(riders[i])) continue;
                    var h = riders[i].data.healthHandler;
                    if (h != null) h.Die(null);
                }
            }
            if (unit.data != null && !unit.data.Dead && unit.data.healthHandler != null) unit.data.healthHandler.Die(null);

            // Hand the wreck to physics - otherwise it just hangs there.
            if (unit.data != null) unit.data.setMainRigKinematic = false;
            // From here the body is left to Unity physics, with a quarter of the fall speed and a
            // random tumble.
            rb.isKinematic = false;
            rb.useGravity = true;
            rb.velocity = vel * 0.25f;
            rb.angularVelocity = new Vector3(UnityEngine.Random.Range(-1f, 1f), 2f, UnityEngine.Random.Range(-1f, 1f));

            // Scorch and blacken so a downed machine does not read as a healthy one.
            foreach (var r in GetComponentsInChildren<Renderer>()) {
                // Each material with a colour property is darkened to 28% of its colour.
                foreach (var m in r.materials) {
                    if (m == null || !m.HasProperty("_Color")) continue;
                    m.color = m.color * 0.28f;
                }
            }
            if (rotorSrc != null) rotorSrc.Stop();
            if (engineSrc != null) engineSrc.Stop();
            spool = 0f;

            // Six dark smoke puffs scattered within 2 units of the impact point.
            for (int i = 0; i < 6; i++)
                FX.Puff(p + UnityEngine.Random.insideUnitSphere * 2f + Vector3.up, Vector3.up * 3f, 2.2f, new Color(0.12f, 0.12f, 0.12f, 0.8f), 6);
        }

        /// <summary>
        /// Public and static, so one value sets the rearm time for every machine.
        /// </summary>
        public static float AwayTime = 55f;     // seconds spent away rearming

        float pickT;      // target re-pick clock
        float standT;
        string loggedPhase = "";
        float aimPitch = float.NaN;     // nose angle on attack runs; NaN when unset

        /// <summary>
        /// Stays "idle" until the first battle step sets "spool".
        /// </summary>
        string phase = "idle";
        /// <summary>
        /// Set by ShipRearm while coming down onto a claimed pad; FixedUpdate reads it to relax the
        /// height floors.
        /// </summary>
        bool landing;
        Vector3 rtbDir;
        /// <summary>
        /// The point where the machine parks during the away phase.
        /// </summary>
        Vector3 awayPos;
        bool atgmMode;      // a missile carrier with a vehicle in reach attacks from standoff range
    }
}
