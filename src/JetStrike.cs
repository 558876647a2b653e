/*
 * Flies the placed unit as a kinematic aircraft from FixedUpdate. Position, velocity and attitude
 * are simulated in its own fields and pushed to the rigidbody each tick. On the first tick of an
 * active battle it fixes the strike site and heading, then starts 750 m short of the site. Each
 * later tick checks the pilot, runs flare defence, re-picks the aim point and advances the phase
 * string through the passes and the turns between them, then flies toward the current waypoint. A
 * crash or the end of egress sets done and retires the unit and its riders.
 */
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.AI;

namespace ModernWarfare
{
    /// <summary>
    /// Strike jet: the placed unit is an attack plane making two passes. The first
    /// pass strafes with the gun; the second pass is a weapons run — rockets, then
    /// gravity bombs on a computed release point. Flares break lock when homing
    /// ordnance closes in.
    /// AI drives the order: the strike site is where the unit was placed, and the
    /// run lines up from the friendly centroid toward the enemy centroid. It flies
    /// in high, comes down low over the target, turns, makes the second pass, then
    /// leaves the map. Losing the pilot sends it into a crash.
    /// </summary>
    public class JetStrike : MonoBehaviour
    {
        public float speed = 62f;
        /// <summary>
        /// Height above the ground under the waypoint that Fly holds outside the low part of a
        /// pass; the entry point is cruiseAlt + 20 above the site's ground.
        /// </summary>
        public float cruiseAlt = 70f;
        public string gunSound = "GAU8";
        /// <summary>
        /// Played instead of gunSound when gunSound is not in Sounds.Registered.
        /// </summary>
        public string gunFallback = "BRRRT";
        public string engineSound = "JetA10";
        public int rocketLoad = 14;
        public int bombLoad = 4;
        public float gunBurst = 2.5f;
        /// <summary>
        /// Seconds between rounds, about 33 rounds per second; a 2.5 s burst therefore spawns
        /// roughly 83 shells.
        /// </summary>
        public float gunInterval = 0.03f;
        public float gunSpeed = 330f;
        public Transform gatling;
        public Transform gunMuzzle;
        public Transform rocketL, rocketR;
        public GameObject gauShell, rocket, bomb;
        // multiplier on the engine loop's pitch
        public float enginePitch = 1f;

        Rigidbody rb;
        Unit unit;
        bool started, done, crashing;
        /// <summary>
        /// Set to "run1", "out", "run2", "egress" or "crash"; phaseT counts seconds in the current
        /// phase and is zeroed on every change.
        /// </summary>
        string phase = "idle";
        float phaseT;
        /// <summary>
        /// pos and vel are the simulated state that MovePosition copies to the body; strike is the
        /// ground point of the site; dir is the run heading and is reversed at each turn; wp is the
        /// current waypoint.
        /// </summary>
        Vector3 pos, strike, dir, wp, vel;
        float yaw, pitch, roll;
        float gunT, nextRound;
        /// <summary>
        /// -1 until Start copies in the configured loads.
        /// </summary>
        int rocketsLeft = -1, bombsLeft = -1;
        float nextRocket, nextBomb;
        float gatAng, gatRate;
        /// <summary>
        /// Visible bomb meshes under the root, hidden one by one as bombs are dropped.
        /// </summary>
        readonly List<Transform> bombs = new List<Transform>();
        float nextFlare, jinkT, jinkSide;
        AudioSource engine;
        float engineVol;
        /// <summary>
        /// Completed passes, counting the gun pass; run2 repeats only while this is below four.
        /// </summary>
        int passes;
        Unit[] riders;

        /// <summary>
        /// Static tallies shared by every jet and only incremented here.
        /// </summary>
        public static int Runs, Bombs, Shot, Chaff, Rockets;

        void Awake() { CloneFix.Fix(this); }

        void Start()
        {
            rb = GetComponent<Rigidbody>();
            unit = GetComponentInParent<Unit>();
            // Only Bomb0 to Bomb7 are searched, and missing names are skipped, so a gap in the
            // numbering shifts later meshes down one slot.
            for (int i = 0; i < 8; i++)
            {
                Transform b = Ext.FindDeep(transform.root, "Bomb" + i);
                if (b != null) bombs.Add(b);
            }
            rocketsLeft = rocketLoad; bombsLeft = bombLoad;
            AudioClip engineClip = Sounds.ArmaClip(engineSound);
            // The engine source exists only when the clip is found; every later use checks for
            // null.
            if (engineClip != null)
            {
                engine = gameObject.AddComponent<AudioSource>();
                engine.clip = engineClip; engine.loop = true; engine.spatialBlend = 1f;
                // Volume starts silent and is ramped up by Fly.
                engine.volume = 0f; engine.dopplerLevel = 1.2f;
                engine.rolloffMode = AudioRolloffMode.Logarithmic;
                engine.minDistance = 45f; engine.maxDistance = 1200f;
                if (Sounds.EffectsMixer != null) engine.outputAudioMixerGroup = Sounds.EffectsMixer;
                engine.Play();
            }
        }

        /// <summary>
        /// Averages the living units of one side, leaving out this unit and units excluded from the
        /// win condition. With enemy true, same-team units are skipped; with false, other-team
        /// units are skipped. With nobody counted it returns the strike site.
        /// </summary>
        Vector3 TeamCenter(bool enemy)
        {
            Vector3 c = Vector3.zero; int n = 0;
            foreach (Unit u in Targets.Units())
            {
                if (!Targets.Alive(u) || u == unit || (u.Team != unit.Team) == !enemy) continue;
                if (u.unitBlueprint != null && u.unitBlueprint.excludeFromWinCondition) continue;
                c += Targets.Pos(u); n++;
            }
            return n > 0 ? c / n : strike;
        }

        void FixedUpdate()
        {
            if (rb == null || unit == null || done) return;
            float dt = Time.fixedDeltaTime;
            // Kept kinematic every tick so physics never moves the body; its pose comes only from
            // pos and the attitude angles.
            rb.isKinematic = true;
            // never simulate ahead of a paused world or outside a live battle: hold
            // the unspawned barracks clone's restored pose and stay silent
            if (!Battle.Active) { Vector3 u = unit.transform.position; rb.position = new Vector3(u.x, Battle.GroundY(u, u.y) + 25f, u.z); rb.rotation = Quaternion.Euler(0f, rb.rotation.eulerAngles.y, 0f); started = false; if (engine != null) engine.volume = 0f; return; }
            // One-time setup on the first active tick; it runs again after any pause, because the
            // inactive branch clears started.
            if (!started)
            {
                started = true;
                // The strike site is where the unit was placed, dropped onto the ground.
                strike = rb.position; strike.y = Battle.GroundY(strike, strike.y);
                Vector3 friends = TeamCenter(false), enemies = TeamCenter(true);
                dir = enemies - friends; dir.y = 0f;
                // Centroids closer than 2 m (squared 4) give no usable line, so the placed facing
                // is used instead.
                if (dir.sqrMagnitude < 4f) { dir = rb.rotation * Vector3.forward; dir.y = 0f; }
                dir.Normalize();
                // Example with the defaults: 750 m back along dir and 90 m above the site's
                // ground.
                pos = strike - dir * 750f + Vector3.up * (cruiseAlt + 20f);
                // Atan2(x, z) measures yaw from +z, matching Quaternion.Euler's Y rotation used in
                // Fly.
                yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
                vel = dir * speed;
                phase = "run1"; phaseT = 0f;
            }
            phaseT += dt;

            riders = MachineKit.Riders(unit, 1);
            bool piloted = riders.Length > 0 && MachineKit.Alive(riders[0]);
            // Crashes when the unit is dead or has no data, or when the first rider is missing or
            // dead once the current phase is past its first second.
            if (!crashing && (unit.data == null || unit.data.Dead || (!piloted && phaseT > 1f)))
            { crashing = true; phase = "crash"; phaseT = 0f; Shot++; Plugin.Log.LogInfo("jet shot down at " + pos.ToString("F0")); }
            if (crashing) { Crash(dt); return; }

            // Runs before steering so a jink started this tick already bends the heading in Fly.
            Defend(dt);
            float gy = Battle.GroundY(pos, pos.y - 50f);
            // Re-aimed every tick, so the pass follows the nearest ground enemy as it moves.
            Vector3 aim = Aim();
            float wantAlt = cruiseAlt;
            switch (phase)
            {
                case "run1":
                case "run2":
                {
                    Vector3 toAim = aim - pos; toAim.y = 0f;
                    float hd = toAim.magnitude;
                    wp = aim;
                    // Height eases from the pass floor (18 m on the gun run, 30 m on the weapons
                    // run) at 150 m out up to cruiseAlt at 650 m. Example: 400 m out on run1 gives
                    // InverseLerp 0.5, so (18 + 70) / 2 = 44 m.
                    wantAlt = Mathf.Lerp(phase == "run1" ? 18f : 30f, cruiseAlt, Mathf.InverseLerp(150f, 650f, hd));
                    if (phase == "run1") GunRun(aim, hd);
                    else WeaponsRun(aim, hd);
                    Vector3 fwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                    // Past the target means within 45 m, or with the target behind the nose and
                    // within 200 m.
                    bool past = hd < 45f || (Vector3.Dot(toAim, fwd) < 0f && hd < 200f);
                    // On the weapons run a last bomb is forced out over the target; the phase
                    // changes in the same tick, so at most one forced bomb falls per pass.
                    if (past && phase == "run2" && bombsLeft > 0 && hd < 120f) DropBomb(true);
                    if (past || phaseT > 40f)
                    {
                        Runs++; passes++;
                        // The gun pass is always followed by a turn; a weapons pass returns only
                        // while ammunition remains and fewer than four passes are done, otherwise
                        // the jet egresses.
                        bool again = phase == "run1" || ((rocketsLeft > 0 || bombsLeft > 0) && passes < 4);
                        phase = again ? "out" : "egress";
                        phaseT = 0f;
                    }
                    break;
                }
                case "out":
                    // For 6 s it flies on to 500 m beyond the site, then to a point 520 m beyond
                    // and 380 m to the right of the run heading.
                    wp = phaseT < 6f ? strike + dir * 500f : strike + dir * 520f + Vector3.Cross(Vector3.up, dir) * 380f;
                    wantAlt = cruiseAlt + 25f;
                    // only come back in once the turn past the site is established and tight
                    if ((phaseT > 6f && new Vector3(wp.x - pos.x, 0f, wp.z - pos.z).magnitude < 150f)
                        || phaseT > 30f)
                    { phase = "run2"; phaseT = 0f; dir = -dir; }
                    break;
                case "egress":
                {
                    // Heads 900 m behind the friendly centroid, directly away from the enemy
                    // centroid.
                    wp = TeamCenter(false) - (TeamCenter(true) - TeamCenter(false)).normalized * 900f;
                    wantAlt = cruiseAlt + 60f;
                    // Egress ends on time alone, 16 s after it starts, wherever the jet is.
                    if (phaseT > 16f) { done = true; if (engine != null) engine.Stop(); Retire(); return; }
                    break;
                }
            }
            Fly(dt, gy, wantAlt);
            SpinGun(dt);
        }

        Vector3 Aim()
        {
            // 6400 is 80 m squared; only ground enemies within 80 m of the site can become the
            // aim, otherwise the site itself is used.
            Unit best = null; float bd = 6400f;
            foreach (Unit u in Targets.Units())
            {
                if (!Targets.Alive(u) || u.Team == unit.Team || Targets.IsAir(u) || FortStatic.IsFort(u)) continue;
                float d = (Targets.Pos(u) - strike).sqrMagnitude;
                if (d < bd) { bd = d; best = u; }
            }
            return best != null ? Targets.Pos(best) : strike;
        }

        void Fly(float dt, float gy, float wantAlt)
        {
            Vector3 toWp = wp - pos; toWp.y = 0f;
            // Within 1 m of the waypoint the current heading is kept, so Atan2 is never given a
            // near-zero vector.
            float want = toWp.sqrMagnitude > 1f ? Mathf.Atan2(toWp.x, toWp.z) * Mathf.Rad2Deg : yaw;
            // flare break: a jink off the flight path while flares blossom
            if (jinkT > 0f) { jinkT -= dt; want += jinkSide * 35f; }
            float err = Mathf.DeltaAngle(yaw, want);
            // Bank doubles as the turn rate in degrees per second: a 10° heading error turns
            // 14°/s, capped at 38°/s.
            float bank = Mathf.Clamp(err * 1.4f, -38f, 38f);
            yaw += bank * dt;
            // Target height is measured from the ground under the waypoint but never less than 14
            // m above the ground under the jet.
            float wantY = Mathf.Max(gy + 14f, Battle.GroundY(wp, gy) + wantAlt);
            // Climb rate is 0.6 per metre of height error, limited to 22 m/s down and 18 m/s up.
            float vs = Mathf.Clamp((wantY - pos.y) * 0.6f, -22f, 18f);
            Vector3 drive = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // Velocity eases toward the wanted vector rather than snapping, which rounds turns and
            // altitude changes.
            vel = Vector3.Lerp(vel, drive * speed + Vector3.up * vs, dt * 2f);
            pos += vel * dt;
            // A hard floor 6 m above the ground.
            if (pos.y < gy + 6f) pos.y = gy + 6f;
            // Negated because a positive X rotation in Unity pitches the nose down.
            pitch = Mathf.Lerp(pitch, -Mathf.Atan2(vel.y, speed) * Mathf.Rad2Deg, dt * 3f);
            roll = Mathf.Lerp(roll, -bank * 1.6f, dt * 3f);
            rb.MovePosition(pos);
            rb.MoveRotation(Quaternion.Euler(pitch, yaw, roll));
            if (engine != null)
            {
                // Fades in at 0.5 per second, reaching 0.9 after 1.8 s.
                engineVol = Mathf.MoveTowards(engineVol, 0.9f, dt * 0.5f);
                engine.volume = engineVol;
                // Pitch rises from 0.95 in level flight or descent to 1.05 at the full 18 m/s
                // climb.
                engine.pitch = (0.95f + Mathf.Clamp01(vs / 18f) * 0.1f) * enginePitch;
            }
        }

        void GunRun(Vector3 aim, float hd)
        {
            if (gunMuzzle == null || gauShell == null) return;
            Vector3 want = aim - gunMuzzle.position;
            // Angle between the nose and the line from the muzzle to the aim.
            float err = Vector3.Angle(transform.forward, want);
            // A burst only opens 90–470 m out with the nose within 14°; the sound plays once per
            // burst, and its rounds are clocked from no earlier than its opening.
            if (gunT <= 0f && hd < 470f && hd > 90f && err < 14f)
            { gunT = gunBurst; nextRound = Mathf.Max(nextRound, Time.time); Sounds.Play(Sounds.Registered.Contains(gunSound) ? gunSound : gunFallback, gunMuzzle.position, 1f, 1f); }
            if (gunT <= 0f) return;
            gunT -= Time.fixedDeltaTime;
            // Full spin while firing; SpinGun winds it down after the burst ends.
            gatRate = 3200f;
            // Spawns every round that has come due since nextRound, so the rate follows
            // gunInterval and not the tick length.
            while (Time.time >= nextRound)
            {
                nextRound += gunInterval;
                Vector3 dv = Quaternion.Euler(Random.Range(-1.4f, 1.4f), Random.Range(-1.4f, 1.4f), 0f) * (aim - gunMuzzle.position).normalized;
                // Shells inherit the jet's velocity on top of their muzzle speed.
                Ordnance o = Ordnance.Spawn(gauShell, gunMuzzle.position + dv * 1.2f, dv * gunSpeed + vel, unit.Team, unit);
                o.gravity = 2f;
                if (Random.value < 0.25f) FX.Muzzle(gunMuzzle.position, dv, 1.4f);
                // Stops the catch-up when the clock is more than 1 s behind, so a stall is not
                // followed by a flood of rounds.
                if (Time.time > nextRound + 1f) break;
            }
        }

        void WeaponsRun(Vector3 aim, float hd)
        {
            Vector3 fwd = transform.forward;
            float err = Vector3.Angle(fwd, aim - transform.position);
            // Rockets leave 130 to 520 m out with the nose within 13°, at most one every 0.12 s.
            if (rocket != null && rocketsLeft > 0 && hd < 520f && hd > 130f && err < 13f && Time.time >= nextRocket)
            {
                nextRocket = Time.time + 0.12f;
                // Pods alternate by the parity of the remaining count, with whichever pod exists
                // used when one is unset.
                Transform src = (rocketsLeft % 2 == 0) ? rocketL : rocketR;
                if (src == null) src = rocketL ?? rocketR;
                if (src != null)
                {
                    Vector3 dv = Quaternion.Euler(Random.Range(-0.8f, 0.8f), Random.Range(-0.8f, 0.8f), 0f) * (aim - src.position).normalized;
                    Ordnance o = Ordnance.Spawn(rocket, src.position + dv * 1.5f, dv * 110f + vel * 0.5f, unit.Team, unit);
                    o.gravity = 1.5f;
                    Sounds.Play("Rocket", src.position, 1f, Random.Range(0.95f, 1.05f));
                    FX.Muzzle(src.position, dv, 1.2f);
                    FX.Puff(src.position - dv * 1.5f, -dv * 2f, 0.5f, new Color(0.85f, 0.85f, 0.82f, 0.5f), 3);
                    Rockets++;
                }
                // Counted down even when neither pod is set, so the load is used up without
                // firing.
                rocketsLeft--;
            }
            // out of rockets: the gun does the rest of the pass
            if (rocketsLeft <= 0 && hd > 200f) GunRun(aim, hd);
            // bomb release: ballistic range of a gravity bomb is v * sqrt(2h/g)
            if (bomb != null && bombsLeft > 0)
            {
                // Clamped to 1 m so the fall time stays positive when the jet is at or below the
                // aim height.
                float drop = Mathf.Max(1f, pos.y - aim.y);
                float g = 9.8f;
                float tFall = Mathf.Sqrt(2f * drop / g);
                float range = new Vector2(vel.x, vel.z).magnitude * tFall;
                // Example: 30 m up gives tFall = sqrt(60 / 9.8) ≈ 2.47 s; at 62 m/s the range is
                // about 153 m, so bombs go at 165 m or less, with 12 m of lead.
                if (hd <= range + 12f) DropBomb(false);
            }
        }

        void DropBomb(bool force)
        {
            // A forced drop skips the 0.15 s spacing between bombs.
            if (!force && Time.time < nextBomb) return;
            nextBomb = Time.time + 0.15f;
            // Slots count up from 0 as bombs are used: with a load of 4 the first drop uses slot
            // 0.
            int slot = bombLoad - bombsLeft;
            Transform src = (slot >= 0 && slot < bombs.Count) ? bombs[slot] : null;
            // Released from the visible mesh's centre when it has a renderer, otherwise 1.5 m
            // below the jet.
            Vector3 at = (src != null && src.GetComponent<Renderer>() != null) ? src.GetComponent<Renderer>().bounds.center : transform.position + Vector3.down * 1.5f;
            if (src != null) src.gameObject.SetActive(false);
            Ordnance o = Ordnance.Spawn(bomb, at + Vector3.down * 0.3f, vel + Vector3.down * 1.5f, unit.Team, unit);
            o.gravity = 9.8f;
            bombsLeft--; Bombs++;
        }

        void SpinGun(float dt)
        {
            if (gatling == null) return;
            // Once the burst ends the barrel slows at 1400°/s², stopping from 3200°/s in about 2.3
            // s.
            if (gunT <= 0f) gatRate = Mathf.MoveTowards(gatRate, 0f, 1400f * dt);
            if (gatRate <= 0f) return;
            gatAng = (gatAng + gatRate * dt) % 360f;
            gatling.localRotation = Quaternion.AngleAxis(gatAng, Vector3.forward);
        }

        void Defend(float dt)
        {
            // Flares can be released at most once every 3.5 s.
            if (Time.time < nextFlare) return;
            Transform root = transform.root;
            bool threat = false;
            foreach (Ordnance o in Ordnance.Live)
            {
                // A threat is live ordnance whose target is anything under this jet's root and
                // that is within 400 m.
                if (o == null || o.target == null || o.target.root != root) continue;
                if ((o.transform.position - pos).sqrMagnitude > 400f * 400f) continue;
                threat = true; break;
            }
            if (!threat) return;
            nextFlare = Time.time + 3.5f;
            // Fly adds 35° to the wanted heading toward jinkSide for 2.5 s.
            jinkT = 2.5f; jinkSide = Random.value < 0.5f ? -1f : 1f;
            Vector3 side = transform.right, back = -transform.forward;
            for (int i = 0; i < 8; i++)
            {
                GameObject f = new GameObject("MW_Flare");
                f.transform.position = pos - transform.forward * 3f;
                FlareObj fo = f.AddComponent<FlareObj>();
                // Flares alternate left and right and keep 60% of the jet's velocity.
                fo.vel = vel * 0.6f + side * ((i % 2 == 0 ? -1f : 1f) * Random.Range(6f, 14f))
                       + back * Random.Range(4f, 9f) + Vector3.down * Random.Range(2f, 6f);
            }
            for (int i = 0; i < 6; i++)
                FX.Puff(pos - transform.forward * (4f + i * 2f), Random.insideUnitSphere * 2f, 0.8f, new Color(0.85f, 0.87f, 0.9f, 0.55f), 2);
            // Each IR round locked on this jet loses its target with 60% chance; other
            // guidance keeps its target.
            foreach (Ordnance o in Ordnance.Live)
                if (o != null && o.target != null && o.target.root == root && o.guide == Ordnance.Guide.IR && Random.value < 0.6f)
                    o.target = null;
            Sounds.Play("Flare", pos, 1f, 1f);
            Chaff++;
        }

        void Crash(float dt)
        {
            float gy = Battle.GroundY(pos, pos.y - 80f);
            // Falls at 0.8 g while pitching down, rolling and yawing.
            vel += Vector3.down * 9.81f * 0.8f * dt;
            pos += vel * dt;
            pitch = Mathf.Lerp(pitch, 35f, dt * 0.8f);
            roll += 90f * dt; yaw += 12f * dt;
            if (Random.value < 0.6f) FX.SmokeTrail(pos, vel, 2.2f);
            if (Random.value < 0.3f) FX.FireTick(pos, 1.2f);
            if (engine != null) engine.volume = Mathf.MoveTowards(engine.volume, 0f, dt * 0.3f);
            // Ends on impact with the ground or after 20 s of falling, whichever comes first.
            if (pos.y <= gy + 1.5f || phaseT > 20f)
            {
                done = true;
                Boom.Explode(new Vector3(pos.x, gy + 1f, pos.z), 9f, 300f, 14f, unit.Team, null, 30f, "ExplXL", 4f);
                if (engine != null) engine.Stop();
                Retire();
                return;
            }
            rb.MovePosition(pos);
            rb.MoveRotation(Quaternion.Euler(pitch, yaw, roll));
        }

        void Retire()
        {
            // Riders are retired before the unit that carries them.
            if (riders != null) foreach (Unit r in riders) if (r != null) HeliFlight.Retire(r);
            HeliFlight.Retire(unit);
        }
    }
}
