/*
 * Drives a kinematic landing boat each physics step. Before the battle it is pinned to the rest
 * height under its unit. Once the battle is active it steers toward the average position of living
 * enemy ground units and runs until a probe past the bow finds no water, then halts and lets
 * passengers out on a timer. Rest and Dry decide water or land by comparing the bed height from
 * Water.Bed with the surface from Water.Level, and Sink takes over once the unit is dead.
 */
using System;
using System.Reflection;
using UnityEngine;
using TFBGames;

namespace ModernWarfare
{
    /// <summary>A landing boat: a kinematic hull that floats at the waterline, steers toward the
    /// enemy, grounds on the first shore ahead and lets its passengers out one at a time.  When the
    /// boat dies it explodes, kills those still aboard and sinks.</summary>
    public class BoatDrive : MonoBehaviour
    {
        Rigidbody rb;
        Landfall.TABS.Unit unit;
        bool started;
        bool beached;
        bool onWater;
        bool sunk;
        /// <summary>
        /// yaw is the heading in degrees, cur the current speed, t the seconds since launch that
        /// drive the swell, sprayT and outT countdowns to the next spray and the next release, and
        /// sink the seconds since death.
        /// </summary>
        float yaw, cur, t, sprayT, outT, sink;
        /// <summary>
        /// Numbers the passengers let out, so each gets its own drop slot; reset between battles.
        /// </summary>
        int outCount;
        /// <summary>
        /// The boat's own tracked position; the rigidbody is moved to it each step rather than read
        /// back.
        /// </summary>
        Vector3 pos;
        /// <summary>
        /// Shared by all boats: the non-public instance method Fall on Mount, looked up once by
        /// reflection, null if no such method exists.
        /// </summary>
        static MethodInfo fall;

        /// <summary>
        /// ReleaseNext starts at rider index crewSeats, so by default the first three riders stay
        /// aboard.
        /// </summary>
        public int crewSeats = 3, seats = 11;
        public float speed = 15f, turnRate = 40f;
        /// <summary>
        /// waterline lifts the hull above the surface, keel is the least clearance above the bed,
        /// and bowZ is the centre-to-bow distance used by the shore probe, spray and drop points.
        /// </summary>
        public float waterline = 0.5f, keel = 1.4f, bowZ = 6f;
        AudioSource engine;

        public static int Beached, Landed;

        void Awake() { CloneFix.Fix(this); }

        void Start()
        {
            rb = GetComponent<Rigidbody>();
            unit = GetComponentInParent<Landfall.TABS.Unit>();
            if (fall == null) fall = typeof(Mount).GetMethod("Fall", BindingFlags.NonPublic | BindingFlags.Instance);
            var clip = Sounds.ArmaClip("EngineWheeled");
            if (clip != null)
            {
                engine = gameObject.AddComponent<AudioSource>();
                engine.clip = clip;
                engine.loop = true;
                engine.spatialBlend = 1f;
                // Starts silent; FixedUpdate ramps the volume once the battle runs.
                engine.volume = 0f;
                engine.pitch = 1.2f;
                engine.rolloffMode = AudioRolloffMode.Linear;
                engine.minDistance = 6f;
                engine.maxDistance = 260f;
                if (Sounds.EffectsMixer != null) engine.outputAudioMixerGroup = Sounds.EffectsMixer;
                engine.Play();
            }
        }

        // Where the hull stands for a given horizontal position: on the water surface if it is water,
        // otherwise on the ground under it, kept a keel's depth above the bed.
        float Rest(Vector3 p, out bool water)
        {
            float surface;
            water = Water.Level(out surface);
            Vector3 top = new Vector3(p.x, water ? surface : p.y, p.z);
            float bed = Water.Bed(top, water ? surface - 5f : p.y);
            // Water shallower than 0.15 m counts as land, so a shoal beaches the boat.
            water = water && bed < surface - 0.15f;
            // With surface 0, waterline 0.5 and keel 1.4: a bed at -4 gives max(0.5, -2.6) = 0.5,
            // while a bed at -0.5 gives max(0.5, 0.9) = 0.9, lifting the hull as the water
            // shallows.
            return water ? Mathf.Max(surface + waterline, bed + keel) : bed + keel;
        }

        /// <summary>
        /// The same 0.15 m test without the hull height; a map with no water counts as dry
        /// everywhere.
        /// </summary>
        public static bool Dry(Vector3 p)
        {
            float surface;
            if (!Water.Level(out surface)) return true;
            return Water.Bed(new Vector3(p.x, surface, p.z), surface - 5f) >= surface - 0.15f;
        }

        void FixedUpdate()
        {
            if (rb == null || unit == null) return;
            // Forced kinematic every step, so all motion comes from MovePosition and MoveRotation.
            rb.isKinematic = true;
            float dt = Time.fixedDeltaTime;
            if (!Battle.Active)
            {
                // Outside a battle all run state is reset, so the next battle starts fresh.
                started = false;
                beached = false;
                outCount = 0;
                sunk = false;
                sink = 0f;
                Vector3 p = unit.transform.position;
                rb.position = new Vector3(p.x, Rest(p, out onWater), p.z);
                rb.rotation = Quaternion.Euler(0f, rb.rotation.eulerAngles.y, 0f);
                if (engine != null) engine.volume = 0f;
                return;
            }
            if (!started)
            {
                started = true;
                pos = rb.position;
                yaw = rb.rotation.eulerAngles.y;
                cur = 0f;
                t = 0f;
                Rest(pos, out onWater);
                // A boat that starts on land beaches at once, with a longer 1.5 s wait before the
                // first passenger.
                if (!onWater)
                {
                    // launched onto land -- the crew disembark
                    beached = true;
                    outT = 1.5f;
                }
            }
            t += dt;
            // A dead unit hands every step to Sink and never drives again.
            if (unit.data != null && unit.data.Dead) { Sink(dt); return; }

            if (!beached)
            {
                Vector3 goal = EnemyCenter();
                Vector3 d = goal - pos;
                d.y = 0f;
                // Within 1 m of the goal the heading is held, so a goal almost under the boat does
                // not spin it.
                float want = d.sqrMagnitude > 1f ? Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg : yaw;
                yaw = Mathf.MoveTowardsAngle(yaw, want, turnRate * dt);
                Vector3 fwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                // Speed rises by 5 per second, reaching the default 15 after 3 s.
                cur = Mathf.MoveTowards(cur, speed, dt * 5f);
                // The probe reaches further with speed: at 15 it is 6 + 1.5 + 3.75 = 11.25 m ahead
                // of the centre.
                Vector3 bow = pos + fwd * (bowZ + 1.5f + cur * 0.25f);
                bool wet;
                Rest(bow, out wet);
                // Beaching is permanent: pos lurches forward once by at most 3 m and then holds.
                if (!wet)
                {
                    beached = true;
                    outT = 0.8f;
                    Beached++;
                    pos += fwd * Mathf.Min(3f, cur * 0.25f);   // nudges the bow onto the shore
                }
                else pos += fwd * cur * dt;
                bool afloat;
                float h = Rest(pos, out afloat);
                // Height eases toward the rest height, so steps in the bed do not jolt the hull.
                pos.y = Mathf.Lerp(pos.y, h, dt * 4f);
                float pitch = Mathf.Sin(t * 2.1f) * 1.2f;       // the swell under her
                float roll = Mathf.Sin(t * 1.7f) * 1.8f;
                rb.MovePosition(pos);
                rb.MoveRotation(Quaternion.Euler(-3.5f * (cur / speed) + pitch, yaw, roll));   // bow rises as she takes way
                Spray(fwd, dt);
                if (engine != null)
                {
                    engine.volume = Mathf.MoveTowards(engine.volume, 0.55f, dt);
                    engine.pitch = 1f + 0.4f * (cur / speed);
                }
            }
            else
            {
                // grounded: the hull stops, pitches down and the passengers pile out
                cur = Mathf.MoveTowards(cur, 0f, dt * 12f);
                rb.MovePosition(pos);
                rb.MoveRotation(Quaternion.Euler(-2f, yaw, 0f));
                if (engine != null) engine.volume = Mathf.MoveTowards(engine.volume, 0.12f, dt * 0.5f);
                // After the first release the timer fires every 0.35 s; once no one is left, each
                // call finds no rider.
                outT -= dt;
                if (outT <= 0f)
                {
                    outT = 0.35f;
                    ReleaseNext();
                }
            }
        }

        void Spray(Vector3 fwd, float dt)
        {
            sprayT -= dt;
            // At speed 3 or more, three puffs go out every 0.07 s: the wake astern and one off
            // each side of the bow.
            if (sprayT > 0f || cur < 3f) return;
            sprayT = 0.07f;
            Vector3 stern = pos - fwd * bowZ * 0.9f;          // the wake astern
            // side points to the boat's right.
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            FX.Puff(stern + Vector3.up * 0.2f, -fwd * 2f + Vector3.up * 1.2f, 0.7f,
                    new Color(0.92f, 0.95f, 0.97f, 0.55f), 2);
            FX.Puff(pos + fwd * bowZ * 0.6f + side * 1.2f, side * 2.5f + Vector3.up, 0.45f,
                    new Color(0.92f, 0.95f, 0.97f, 0.45f), 1);
            FX.Puff(pos + fwd * bowZ * 0.6f - side * 1.2f, -side * 2.5f + Vector3.up, 0.45f,
                    new Color(0.92f, 0.95f, 0.97f, 0.45f), 1);
        }

        /// <summary>
        /// Aircraft and forts are left out; with no enemy left the boat aims 50 m along its facing
        /// and keeps straight.
        /// </summary>
        Vector3 EnemyCenter()
        {
            Vector3 sum = Vector3.zero;
            int n = 0;
            foreach (var u in Targets.Units())
            {
                if (!Targets.Alive(u) || u.Team == unit.Team) continue;
                if (Targets.IsAir(u) || FortStatic.IsFort(u)) continue;
                sum += Targets.Pos(u);
                n++;
            }
            return n > 0 ? sum / n : pos + transform.forward * 50f;
        }

        void ReleaseNext()
        {
            // Lets out the next living passenger who has not been released yet.
            var riders = MachineKit.Riders(unit, seats);
            // A RiderReleased marker makes each passenger count once.
            for (int i = crewSeats; i < riders.Length; i++)
            {
                var p = riders[i];
                if (!MachineKit.Alive(p) || p.GetComponent<RiderReleased>() != null) continue;
                p.gameObject.AddComponent<RiderReleased>();
                var slot = p.GetComponent<SeatPose>();
                var mount = p.GetComponent<Mount>() ?? p.GetComponentInChildren<Mount>();
                // A failing reflected call is logged and the rider is still placed.
                try { if (mount != null && fall != null) fall.Invoke(mount, null); }
                catch (Exception e) { Plugin.Log.LogWarning("boat dismount: " + e.Message); }
                // Three abreast ahead of the bow, each row a little further out.
                int i2 = outCount++;
                // For i2 = 4 the column is 4 % 3 - 1 = 0 and the row is 4 / 3 = 1, giving x = 0
                // and z = 6 + 1.6 + 0.9 = 8.5 m with the default bowZ.
                Vector3 local = new Vector3((i2 % 3 - 1) * 1.1f, 0f, bowZ + 1.6f + (i2 / 3) * 0.9f);
                Vector3 target = transform.TransformPoint(local);
                // Move the drop point forward until it is on dry ground.
                Vector3 ahead = transform.forward;
                ahead.y = 0f;
                ahead.Normalize();
                // At most ten 1.5 m steps, 15 m in all; a point still wet after that is used
                // anyway.
                for (int k = 0; k < 10 && !Dry(target); k++) target += ahead * 1.5f;
                // Side riders turn slightly outward.
                Vector3 facing = transform.TransformDirection(new Vector3((i2 % 3 - 1) * 0.3f, 0f, 1f));
                var d = p.gameObject.AddComponent<Dismount>();
                d.Begin(p, slot, target, facing);
                var wa = p.gameObject.GetComponent<WadeAshore>() ?? p.gameObject.AddComponent<WadeAshore>();
                // An existing WadeAshore is reused and its deadline reset to 8 s from now.
                wa.until = Time.time + 8f;
                Landed++;
                // One passenger per call; the timer paces the rest.
                return;
            }
        }

        void Sink(float dt)
        {
            if (!sunk)
            {
                // On the first dead step it explodes, kills only the riders still aboard and stops
                // the engine.
                sunk = true;
                Boom.Explode(pos + Vector3.up, 3.5f, 120f, 7f, unit.Team, null, 20f, "ExplL", 2.2f);
                foreach (var p in MachineKit.Riders(unit, seats))
                {
                    if (!MachineKit.Alive(p) || p.GetComponent<RiderReleased>() != null) continue;
                    if (p.data.healthHandler != null) p.data.healthHandler.Die(null);
                }
                if (engine != null) engine.Stop();
            }
            sink += dt;
            if (sink > 12f) return;
            // A grounded hull keeps its height and only tilts.
            if (onWater) pos.y -= dt * 0.35f;       // takes water, settles, capsizes
            if (UnityEngine.Random.value < 0.4f)
                FX.SmokeTrail(pos + Vector3.up, Vector3.up * 2f, 1.2f);
            rb.MovePosition(pos);
            // Pitch and roll grow at 2 and 3 degrees per second, capped at 14 and 20, both capped
            // after about 7 s.
            rb.MoveRotation(Quaternion.Euler(Mathf.Min(sink * 2f, 14f), yaw, Mathf.Min(sink * 3f, 20f)));
        }
    }
}
