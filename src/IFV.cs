/*
 * Drives an armored vehicle as a kinematic rigidbody whose position and yaw are integrated by hand
 * each physics step. FixedUpdate picks an enemy and runs an advance, dismount and fight state
 * machine that sets a wanted heading and speed. It then eases yaw and speed toward those values,
 * pushes away from other registered vehicles, follows sampled ground height and tilt, and moves
 * the body. The turret then slews and fires shell bursts, coaxial guns or a guided missile.
 * Outside battle the body stays frozen and, if boardable, nearby friendly infantry are seated as
 * cargo or ring gunner. On death the vehicle explodes, kills riders still aboard and burns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using BepInEx;
using Landfall.TABS;

namespace ModernWarfare {

public class IFV : MonoBehaviour {
    /// <summary>
    /// Registry of enabled instances, kept by OnEnable and OnDisable; Avoid walks it to keep hulls
    /// apart.
    /// </summary>
    public static readonly List<IFV> All = new List<IFV>();

    /// <summary>
    /// Speeds are in units per second of forward travel, accel in units per second squared and
    /// turnRate in degrees per second, as FixedUpdate integrates them.
    /// </summary>
    public float speed = 7f, reverseSpeed = 2.5f, accel = 2.5f, turnRate = 36f;
    public bool wheeled;
    /// <summary>
    /// Seconds the target has stayed more than 115 degrees off the hull heading during the fight
    /// phase; past 3 s the hull turns toward it.
    /// </summary>
    float behindT;
    public float halfLen = 3.2f, halfWid = 1.6f;
    /// <summary>
    /// Advance stops within dismountRange while riders are aboard, fight keeps the target between
    /// engageMin and engageMax, and maxRange bounds both picking and firing.
    /// </summary>
    public float dismountRange = 50f, engageMin = 22f, engageMax = 75f, maxRange = 140f;
    public float turretRate = 80f, elevRate = 55f, minElev = -8f, maxElev = 55f;
    public string cannonSound = "Cannon25", engineLoop = "EngineTracked";
    /// <summary>
    /// Within a burst shots are shotEvery apart; after burstShots shots the gun waits burstPause.
    /// </summary>
    public float shellSpeed = 190f, shotEvery = 0.3f, burstPause = 1.1f;
    public int burstShots = 3;
    /// <summary>
    /// Empty means no casing is ejected; "stub" selects a different eject point and direction.
    /// </summary>
    public string casing = "";
    public Transform turret, gun, muzzle, tow, towMuzzle;
    public Transform ramp, doorLT, doorLB, doorRT, doorRB;
    /// <summary>
    /// Angles reached when fully open, scaled by the smoothed door value; towStow is the launcher
    /// angle when fully stowed.
    /// </summary>
    public float towStow = 90f, rampOpen = -97f, doorLTAng = 90f, doorLBAng = 70f, doorRTAng = -90f, doorRBAng = -70f;
    public GameObject heShell, apShell, atgm;
    public MountedGun coax, coax2;
    public float wheelRadius = 0.5f;
    /// <summary>
    /// Local-space points: exit spots for dismounts and the exhaust, whose x sign also picks the
    /// side the smoke drifts to.
    /// </summary>
    public Vector3 exitA, exitB, exhaust;
    public bool sideExits;

    Rigidbody rb;
    Unit unit, target;
    Vector3 pos;
    /// <summary>
    /// pos is the authoritative position, copied to the body by MovePosition each step; vel is
    /// signed forward speed, negative when reversing.
    /// </summary>
    float yaw, pitch, roll, vel, phaseT = 0f;
    /// <summary>
    /// tYaw is turret yaw relative to the hull and tElev gun elevation; doorT and towT are 0..1
    /// progress values eased toward doorWant and toward raised or stowed.
    /// </summary>
    float tYaw, tElev, doorT, doorWant, towT, stillT;
    float retarget, nextShot, burstLeft, towReady, nextOut, smokeT, burnT;
    /// <summary>
    /// groundT starts at -10 so the first unforced sample is not throttled; gF, gB, gL and gR hold
    /// ground heights under front, back, left and right.
    /// </summary>
    float recoil, groundT = -10f, gF, gB, gL, gR;
    /// <summary>
    /// seatCount is the number of MountPos children and sets how many rider slots are read;
    /// outCount numbers released units to spread their exit spots.
    /// </summary>
    int seatCount, outCount;
    bool started, dead, unloaded;
    string phase = "advance";
    List<Transform> wheels = new List<Transform>();
    Vector3 gunRest;
    AudioSource engine;
    /// <summary>
    /// Reflection handle to Mount's non-public Fall method, resolved once and shared by all
    /// instances.
    /// </summary>
    static MethodInfo fall;
    public static int Shells, Missiles, Dismounted, Destroyed;
    /// <summary>
    /// Rider slots below this index are crew: Aboard ignores them and ReleaseNext never lets them
    /// out.
    /// </summary>
    public int crewSeats;
    /// <summary>
    /// gunLaunched fires the missile from the main gun under nextShot and a 16 s lockout; heavy
    /// enables blast effects, smoke and the angled stance against vehicles.
    /// </summary>
    public bool gunLaunched, heavy, boardable;
    public int cargoCount;
    List<Unit> placed = new List<Unit>();
    Unit ringGunner;
    /// <summary>
    /// Returns null when no child of that name exists, which ends the seat search in BoardScan.
    /// </summary>
    Transform CargoSeat(int i) {
        return Ext.FindDeep(transform.root, "Cargo" + i);
    }
    float boardT;
    public static int Boarded;
    void OnEnable() { if (!All.Contains(this)) All.Add(this); }
    void OnDisable() { All.Remove(this); }
    /// <summary>
    /// Blends 55% of the way from half width to half length and adds 5%; with 1.6 and 3.2 that is
    /// 2.48 * 1.05 = 2.604.
    /// </summary>
    float HullRadius() { return Mathf.Lerp(halfWid, halfLen, 0.55f) * 1.05f; }
    /// <summary>
    /// Returns a position correction that separates overlapping hulls; if another vehicle lies in
    /// the path it also caps vel and steers by changing yaw, so the caller must rebuild its
    /// rotation afterwards.
    /// </summary>
    Vector3 Avoid(Quaternion yq, float dt) {
        Vector3 push = Vector3.zero;
        Vector3 f = yq * Vector3.forward, rt = yq * Vector3.right;
        float myR = HullRadius();
        bool blockedAhead = false;
        foreach (IFV o in All) {
            // Vehicles that have not started this battle still hold a stale pos, so they are
            // skipped.
            if (o == null || o == this || !o.started) continue;
            Vector3 d = o.pos - pos; d.y = 0f;
            float dist = d.magnitude, minD = myR + o.HullRadius();
            // Far vehicles are ignored; two default hulls give minD 5.208, so at vel 4 anything
            // beyond 5.208 + 4 + 6 = 15.208 is skipped.
            if (dist > minD + 4f + Mathf.Abs(vel) * 1.5f) continue;
            if (dist < minD && dist > 0.01f)
                push -= (d / dist) * (minD - dist) * Mathf.Min(1f, dt * 4f);
            // Measured along the direction of travel, so when reversing, vehicles behind count as
            // ahead; zero speed counts as forward.
            float ahead = Vector3.Dot(d, f) * Mathf.Sign(vel == 0f ? 1f : vel);
            float lat = Vector3.Dot(d, rt);
            // Blocked when moving, the other hull is in the travel direction, within 90% of the
            // combined radius sideways, and closer than minD + 2.5 + |vel|.
            if (Mathf.Abs(vel) > 0.2f && ahead > 0f && Mathf.Abs(lat) < minD * 0.9f && dist < minD + 2.5f + Mathf.Abs(vel)) {
                blockedAhead = true;
                // The steering side is chosen once, away from the obstacle, and kept until nothing
                // blocks, so the hull does not swing back and forth.
                if (avoidSide == 0f) avoidSide = lat > 0f ? -1f : 1f;
            }
        }
        if (blockedAhead) {
            // Caps speed at 30% of top speed while keeping the sign of travel.
            vel = Mathf.Sign(vel) * Mathf.Min(Mathf.Abs(vel), speed * 0.3f);
            yaw += avoidSide * turnRate * 0.7f * dt;
            Avoids++;
        } else avoidSide = 0f;
        return push;
    }
    /// <summary>
    /// Every 0.3 s, seats friendly infantry standing on the hull, first in the ring gunner seat and
    /// then in numbered cargo seats.
    /// </summary>
    void BoardScan() {
        boardT -= Time.fixedDeltaTime;
        if (boardT > 0f) return;
        boardT = 0.3f;
        // Dead passengers are dropped so their seats count as free again.
        placed.RemoveAll(u => u == null || u.data == null || u.data.Dead);
        if (ringGunner != null && (ringGunner.data == null || ringGunner.data.Dead)) ringGunner = null;
        Transform gf = Ext.FindDeep(transform.root, "GunnerFrame");
        foreach (Unit u in Targets.Units()) {
            if (u == null || u == unit || u.Team != unit.Team) continue;
            if (u.data == null || u.data.Dead || u.data.hip == null || u.GetComponentInChildren<Tactics>() == null) continue;
            // Units already posed in a seat, here or elsewhere, are not taken twice.
            if (u.GetComponent<SeatPose>() != null || placed.Contains(u) || u == ringGunner) continue;
            Vector3 lp = transform.InverseTransformPoint(u.data.hip.position);
            // Hull box test in local space at 1.25 times the half extents plus 0.4; with defaults
            // a unit must be within 2.4 sideways and 4.4 lengthwise, and between 3 below and 6
            // above the origin.
            if (Mathf.Abs(lp.x) > halfWid * 1.25f + 0.4f || Mathf.Abs(lp.z) > halfLen * 1.25f + 0.4f) continue;
            if (lp.y > 6f || lp.y < -3f) continue;
            // The ring seat is used only if a GunnerFrame exists and is free, and the unit either
            // stands within 2 m of it horizontally or cargo is already full.
            bool ring = gf != null && ringGunner == null &&
                        (new Vector2(u.data.hip.position.x - gf.position.x, u.data.hip.position.z - gf.position.z).magnitude < 2f ||
                         placed.Count >= cargoCount);
            if (ring) {
                SeatPose.Snap(u, gf);
                SeatPose sp = u.gameObject.AddComponent<SeatPose>();
                sp.seat = gf; sp.pose = "stand"; sp.noFire = true;
                sp.gripL = Ext.FindDeep(transform.root, "GunGripL");
                sp.gripR = Ext.FindDeep(transform.root, "GunGripR");
                ringGunner = u;
                DoorGun dg = GetComponent<DoorGun>();
                if (dg != null) dg.placedGunner = u;
                Boarded++;
            } else if (placed.Count < cargoCount) {
                // Seats are found by name, Cargo0, Cargo1 and so on; the lowest one that no placed
                // unit sits in is taken. A unit is skipped if that seat does not exist.
                int si = 0;
                Transform cs = CargoSeat(0);
                while (cs != null && placed.Exists(p => p.GetComponent<SeatPose>() != null && p.GetComponent<SeatPose>().seat == cs)) cs = CargoSeat(++si);
                if (cs == null) continue;
                SeatPose.Snap(u, cs);
                SeatPose sp = u.gameObject.AddComponent<SeatPose>();
                sp.seat = cs; sp.pose = "seat"; sp.noFire = true;
                placed.Add(u);
                Boarded++;
            }
        }
    }
    public static int Avoids;
    public bool antiAir;
    float avoidSide;
    /// <summary>
    /// Caches per instance ID whether a unit carries a Launcher; it is cleared outright once it
    /// holds more than 4000 entries.
    /// </summary>
    static readonly Dictionary<int, bool> atCache = new Dictionary<int, bool>();
    /// <summary>
    /// Firing jolt set to 1 by TankBlast and decayed to 0 at 2.2 per second; FixedUpdate turns it
    /// into a hull tilt.
    /// </summary>
    float rock;
    float hpCheckT;
    /// <summary>
    /// -1 marks that no health sample has been taken yet.
    /// </summary>
    float lastHp = -1f;
    Unit airTarget;
    Vector3 airLast, airVel;
    /// <summary>
    /// Only one smoke screen is popped per vehicle.
    /// </summary>
    bool smoked;
    public static int Smokes;
    /// <summary>
    /// Heavy-gun blast: main and side muzzle flashes, forward smoke, and a ring of 14 dust puffs
    /// around the hull, larger on the firing side; also starts the hull jolt.
    /// </summary>
    void TankBlast(Vector3 from, Vector3 dir) {
        Vector3 a = Vector3.Cross(Vector3.up, dir).normalized;
        FX.Muzzle(from, dir, 4.5f);
        FX.Muzzle(from - dir * 0.25f + a * 0.3f, a, 1.6f);
        FX.Muzzle(from - dir * 0.25f - a * 0.3f, -a, 1.6f);
        FX.Puff(from + dir * 1.5f, dir * 3f, 1.4f, new Color(0.62f, 0.6f, 0.57f, 0.55f), 5);
        FX.Puff(from + dir * 4f, dir * 1.5f + Vector3.up * 0.5f, 1.8f, new Color(0.7f, 0.68f, 0.64f, 0.4f), 3);
        Vector3 c = transform.position;
        for (int i = 0; i < 14; i++) {
            float ang = i / 14f * Mathf.PI * 2f;
            Vector3 o = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
            float dist = UnityEngine.Random.Range(2.2f, 4.5f);
            Vector3 g = c + o * dist; g.y = Battle.GroundY(g, c.y) + 0.2f;
            // Scale runs from 0.6 facing away from the shot to 1.2 facing along it.
            float fwd = 0.6f + 0.6f * Mathf.Max(0f, Vector3.Dot(o, new Vector3(dir.x, 0f, dir.z).normalized));
            FX.Puff(g, o * 5f * fwd + Vector3.up * 0.8f, 0.9f * fwd, new Color(0.72f, 0.66f, 0.55f, 0.5f), 1);
        }
        rock = 1f;
    }
    /// <summary>
    /// Every 1.5 s compares health with the last sample; a drop above 18% of max pops smoke, so
    /// with max 1000 a loss of more than 180 in one interval triggers it.
    /// </summary>
    void CheckSmoke(float dt) {
        if (!heavy || smoked || unit.data == null) return;
        hpCheckT -= dt;
        if (hpCheckT > 0f) return;
        hpCheckT = 1.5f;
        // The Max(1, ...) keeps the threshold positive when maxHealth is zero.
        float h = unit.data.health, mx = Mathf.Max(1f, unit.data.maxHealth);
        if (lastHp >= 0f && lastHp - h > mx * 0.18f) PopSmoke();
        lastHp = h;
    }
    void PopSmoke() {
        smoked = true;
        Smokes++;
        Sounds.Play("Thunk", transform.position, 1f, 0.8f);
        Vector3 f = turret != null ? turret.forward : transform.forward; f.y = 0f; f.Normalize();
        for (int i = 0; i < 12; i++) {
            // i/11 maps 0..11 onto 0..1, so the 12 puffs fan from -70 to +70 degrees around the
            // turret facing.
            float ang = (i / 11f - 0.5f) * 140f;
            Vector3 o = Quaternion.Euler(0f, ang, 0f) * f;
            Vector3 g = transform.position + o * UnityEngine.Random.Range(8f, 13f);
            g.y = Battle.GroundY(g, transform.position.y) + 1.2f;
            FX.Puff(g, Vector3.up * 0.6f + o * 0.8f, 3.2f, new Color(0.82f, 0.82f, 0.8f, 0.75f), 4);
        }
    }
    void Awake() { CloneFix.Fix(this); }
    /// <summary>
    /// Caches the body and owning unit, counts rider slots, gathers transforms named Wheel, records
    /// the gun rest position for recoil, and starts a looped engine sound that Effects later makes
    /// audible.
    /// </summary>
    void Start() {
        rb = GetComponent<Rigidbody>();
        unit = GetComponentInParent<Unit>();
        seatCount = GetComponentsInChildren<MountPos>(true).Length;
        foreach (Transform t in GetComponentsInChildren<Transform>(true))
            if (t.name.StartsWith("Wheel")) wheels.Add(t);
        if (gun != null) gunRest = gun.localPosition;
        if (fall == null) fall = typeof(Mount).GetMethod("Fall", BindingFlags.Instance | BindingFlags.NonPublic);
        AudioClip ec = Sounds.ArmaClip(engineLoop);
        if (ec != null) {
            engine = gameObject.AddComponent<AudioSource>();
            engine.clip = ec; engine.loop = true; engine.spatialBlend = 1f;
            engine.volume = 0f;
            engine.rolloffMode = AudioRolloffMode.Linear;
            engine.minDistance = 3f; engine.maxDistance = 110f; engine.dopplerLevel = 0.3f;
            if (Sounds.EffectsMixer != null) engine.outputAudioMixerGroup = Sounds.EffectsMixer;
            // Random start offset so several vehicles do not play the loop in step.
            engine.time = UnityEngine.Random.Range(0f, ec.length * 0.9f);
            engine.Play();
        }
        // Poses doors and launcher at their starting state before the first step.
        Animate(0f);
    }
    void SampleGround(bool force) {
        // Throttled to once per 0.1 s unless forced; if Time.time ever falls below groundT the
        // throttle is bypassed.
        if (!force && Time.time - groundT < 0.1f && Time.time >= groundT) return;
        groundT = Time.time;
        Quaternion yq = Quaternion.Euler(0f, yaw, 0f);
        Vector3 f = yq * Vector3.forward * halfLen, rt = yq * Vector3.right * halfWid;
        gF = Battle.GroundY(pos + f, pos.y); gB = Battle.GroundY(pos - f, pos.y);
        gL = Battle.GroundY(pos - rt, pos.y); gR = Battle.GroundY(pos + rt, pos.y);
    }
    Unit[] Riders() { return MachineKit.Riders(unit, seatCount); }
    static bool IsAntiTank(Unit u) {
        int id = u.GetInstanceID(); bool v;
        if (atCache.TryGetValue(id, out v)) return v;
        v = u.GetComponentInChildren<Launcher>() != null;
        if (atCache.Count > 4000) atCache.Clear();
        atCache[id] = v; return v;
    }
    /// <summary>
    /// True while any non-crew rider or seated passenger is alive and not yet released.
    /// </summary>
    bool Aboard() {
        Unit[] riders = Riders();
        for (int i = crewSeats; i < riders.Length; i++)
            if (MachineKit.Alive(riders[i]) && riders[i].GetComponent<RiderReleased>() == null) return true;
        foreach (Unit u in placed)
            if (MachineKit.Alive(u) && u.GetComponent<RiderReleased>() == null) return true;
        return false;
    }
    /// <summary>
    /// Lowest score wins: distance times 0.55 for vehicles, 0.7 for anti-tank units, 0.3 for air or
    /// 3 for anything else when antiAir, and 0.85 for the current target so it is kept. A tank at
    /// 100 scores 55 and beats infantry at 60.
    /// </summary>
    Unit Pick() {
        Unit best = null;
        float bs = float.MaxValue;
        Vector3 p = transform.position;
        foreach (Unit u in Targets.Units()) {
            if (!Targets.Alive(u) || u.Team == unit.Team) continue;
            if (u.GetComponentInChildren<FortStatic>() != null) continue;
            float d = Vector3.Distance(p, Targets.Pos(u));
            if (d > maxRange) continue;
            float s = d;
            if (Targets.IsVehicle(u)) s *= 0.55f;
            else if (IsAntiTank(u)) s *= 0.7f;
            if (antiAir) { if (Targets.IsAir(u)) s *= 0.3f; else s *= 3f; }
            if (u == target) s *= 0.85f;
            if (s < bs) { bs = s; best = u; }
        }
        return best;
    }
    void FixedUpdate() {
        if (rb == null || unit == null) return;
        float dt = Time.fixedDeltaTime;
        // Out of battle the body is held still and level, and started is cleared so the next
        // battle re-reads position and yaw.
        if (!Battle.Active) {
            rb.isKinematic = true;
            rb.velocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            rb.rotation = Quaternion.Euler(0f, rb.rotation.eulerAngles.y, 0f);
            started = false;
            if (boardable) BoardScan();
            return;
        }
        // The first active step seeds pos and yaw from the body and forces a ground sample.
        if (!started) { started = true; pos = rb.position; yaw = rb.rotation.eulerAngles.y; SampleGround(true); }
        rb.isKinematic = true;
        if (unit.data == null || unit.data.Dead) {
            if (!dead) Die();
            Burn(dt);
            return;
        }
        phaseT += dt;
        retarget -= dt;
        // Retargets every 0.7 s, or at once when the current target dies.
        if (retarget <= 0f || (target != null && !Targets.Alive(target))) {
            retarget = 0.7f;
            target = Pick();
        }
        // With no target the aim point is 30 m straight ahead, so the desired heading equals the
        // current yaw.
        Vector3 aim = target != null ? Targets.Pos(target) : pos + Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * 30f;
        Vector3 to = aim - pos; to.y = 0f;
        float dTgt = target != null ? to.magnitude : 999f;
        float wantYaw = yaw, wantVel = 0f;
        // Heading in degrees measured from +z toward +x; near-zero offsets keep the current yaw.
        float desired = to.sqrMagnitude > 0.5f ? Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg : yaw;
        switch (phase) {
            case "advance":
                if (target == null) break;
                // Before unloading the hull stops at dismountRange; afterwards it closes only to
                // 85% of engageMax, 50 versus 63.75 with defaults.
                if (dTgt > (unloaded ? engageMax * 0.85f : dismountRange)) {
                    wantVel = speed;
                    wantYaw = desired;
                } else {
                    // Skips dismounting when already unloaded or nobody is aboard.
                    phase = (unloaded || !Aboard()) ? "fight" : "dismount";
                    phaseT = 0f;
                }
                break;
            case "dismount":
                wantVel = 0f;
                // Opens the doors and plays the clang once, since doorWant then stays at 1.
                if (doorWant < 1f) { doorWant = 1f; Sounds.Play("Clang", transform.position, 0.8f, 0.8f); }
                vel = 0f;
                // Releases one passenger every 0.45 s once the doors are 95% open; when none
                // remain, unloaded is set and fight follows after at least 1 s in this phase.
                if (doorT >= 0.95f && Time.time >= nextOut) {
                    nextOut = Time.time + 0.45f;
                    if (!ReleaseNext()) { unloaded = true; if (phaseT > 1.0f) { phase = "fight"; phaseT = 0f; } }
                }
                // After 20 s the vehicle goes on to fight regardless of who is left aboard.
                if (phaseT > 20f) { unloaded = true; phase = "fight"; phaseT = 0f; }
                break;
            case "fight":
                // Doors close 2.5 s into the fight.
                if (phaseT > 2.5f && doorWant > 0f) { doorWant = 0f; Sounds.Play("Clang", transform.position, 0.7f, 0.9f); }
                if (target != null) {
                    behindT = Mathf.Abs(Mathf.DeltaAngle(yaw, desired)) > 115f ? behindT + dt : 0f;
                    // Beyond engageMax it closes at 70% speed, inside engageMin it reverses, and
                    // in between it holds, turning only when the target has been behind for over 3
                    // s.
                    if (dTgt > engageMax) { wantVel = speed * 0.7f; wantYaw = desired; }
                    else if (dTgt < engageMin) { wantVel = -reverseSpeed; }
                    else if (behindT > 3f) { wantYaw = desired; }
                    // Heavy vehicles angle 12 degrees off a nearby ground vehicle, the side fixed
                    // per unit by its instance ID parity.
                    if (heavy && Targets.IsVehicle(target) && !Targets.IsAir(target) && dTgt < engageMax * 1.4f)
                        wantYaw = desired + (Mathf.Abs(unit.GetInstanceID()) % 2 == 0 ? 12f : -12f);
                }
                break;
        }
        // Anti-air vehicles stop and hold heading to shoot at aircraft.
        if (antiAir && target != null && Targets.IsAir(target)) { wantVel = 0f; wantYaw = yaw; }
        // Wheeled turn rate grows with speed and reaches full at 75% of top speed; at speed 7 and
        // vel 3.5 the factor is 0.75, or 27 degrees per second from 36.
        float turn = wheeled ? turnRate * Mathf.Clamp01(0.25f + Mathf.Abs(vel) / Mathf.Max(1f, speed)) : turnRate;
        float adiff = Mathf.DeltaAngle(yaw, wantYaw);
        // A heading error above 50 degrees cuts forward speed to 50% when wheeled or 15% when
        // tracked.
        if (wantVel > 0f && Mathf.Abs(adiff) > 50f) wantVel *= wheeled ? 0.5f : 0.15f;
        yaw = Mathf.MoveTowardsAngle(yaw, wantYaw, turn * dt);
        vel = Mathf.MoveTowards(vel, wantVel, accel * dt);
        Quaternion yq = Quaternion.Euler(0f, yaw, 0f);
        Vector3 push = Avoid(yq, dt);
        // Rebuilt because Avoid may have changed yaw.
        yq = Quaternion.Euler(0f, yaw, 0f);
        pos += yq * Vector3.forward * vel * dt + push;
        // While unloading the hull is stopped, so the old ground samples are kept.
        if (phase != "dismount") SampleGround(false);
        float avgY = (gF + gB + gL + gR) * 0.25f;
        pos.y = Mathf.Lerp(pos.y, avgY, dt * 10f);
        {
            // Pitch comes from the front-to-back height difference across the hull length; 1 m
            // over 6.4 m is about 8.9 degrees, clamped to 25.
            float tp = Mathf.Clamp(Mathf.Atan2(gB - gF, 2f * halfLen) * Mathf.Rad2Deg, -25f, 25f);
            float tr = Mathf.Clamp(Mathf.Atan2(gR - gL, 2f * halfWid) * Mathf.Rad2Deg, -25f, 25f);
            pitch = Mathf.Lerp(pitch, tp, dt * 6f);
            roll = Mathf.Lerp(roll, tr, dt * 6f);
        }
        rb.MovePosition(pos);
        rock = Mathf.MoveTowards(rock, 0f, dt * 2.2f);
        float trav = turret != null ? tYaw * Mathf.Deg2Rad : 0f;
        // sin(rock*pi) is 0 at rock 1 and 0, peaking at 2.2 degrees in between, and is split
        // between pitch and roll by turret yaw so the hull rocks away from the firing direction.
        float jolt = Mathf.Sin(rock * Mathf.PI) * 2.2f;
        rb.MoveRotation(yq * Quaternion.Euler(pitch - jolt * Mathf.Cos(trav), 0f, roll + jolt * Mathf.Sin(trav)));
        CheckSmoke(dt);
        stillT = Mathf.Abs(vel) < 0.25f ? stillT + dt : 0f;
        Turret(dt);
        Animate(dt);
        Effects(dt);
    }
    /// <summary>
    /// Slews the turret toward the target, animates recoil and the launcher, and fires once laid:
    /// missile first for vehicles, then coaxial guns and shells.
    /// </summary>
    void Turret(float dt) {
        if (turret == null) return;
        float wantYaw = 0f, wantElev = 0f;
        Vector3 aim = Vector3.zero;
        bool tgtIsMech = false;
        if (target != null) {
            tgtIsMech = Targets.IsVehicle(target);
            aim = Targets.Pos(target) + Vector3.up * (tgtIsMech ? 0.6f : 0.2f);
            if (Targets.IsAir(target)) {
                Vector3 now = Targets.Pos(target);
                // Air lead: velocity is smoothed from position change with weight 0.2 and reset
                // when the target changes; at 380 m and shell speed 190 the aim leads by 2 s.
                if (airTarget == target && dt > 0f) airVel = Vector3.Lerp(airVel, (now - airLast) / dt, 0.2f);
                else airVel = Vector3.zero;
                airTarget = target; airLast = now;
                float tof = Vector3.Distance(now, turret.position) / Mathf.Max(50f, shellSpeed);
                aim = now + airVel * tof;
                // Aircraft are then treated as non-vehicles, so they get HE shells and the first
                // coaxial gun.
                tgtIsMech = false;
            }
            // Aim is taken into hull space so wantYaw is relative to the hull, matching the
            // turret's local rotation.
            Vector3 l = transform.InverseTransformDirection(aim - turret.position);
            wantYaw = Mathf.Atan2(l.x, l.z) * Mathf.Rad2Deg;
            wantElev = Mathf.Clamp(Mathf.Atan2(l.y, new Vector2(l.x, l.z).magnitude) * Mathf.Rad2Deg, minElev, maxElev);
        }
        tYaw = Mathf.MoveTowardsAngle(tYaw, wantYaw, turretRate * dt);
        tElev = Mathf.MoveTowards(tElev, wantElev, elevRate * dt);
        turret.localRotation = Quaternion.Euler(0f, tYaw, 0f);
        recoil = Mathf.MoveTowards(recoil, 0f, dt * 1.2f);
        if (gun != null) {
            gun.localRotation = Quaternion.Euler(-tElev, 0f, 0f);
            // Recoil starts at 1 and decays at 1.2 per second, sliding the gun back by up to 0.12
            // along its barrel.
            gun.localPosition = gunRest - gun.localRotation * Vector3.forward * recoil * 0.12f;
        }
        // The launcher rises over 2.2 s after 1.2 s standing still and stows when moving; a
        // gun-launched missile is ready at once.
        if (tow != null) towT = Mathf.MoveTowards(towT, stillT > 1.2f ? 1f : 0f, dt / 2.2f);
        else if (gunLaunched) towT = 1f;
        if (target == null) return;
        float dist = Vector3.Distance(aim, muzzle != null ? muzzle.position : turret.position);
        // Fires only when within 2.5 degrees in both yaw and elevation.
        bool laid = Mathf.Abs(Mathf.DeltaAngle(tYaw, wantYaw)) < 2.5f && Mathf.Abs(tElev - wantElev) < 2.5f;
        if (!laid || dist > maxRange) return;
        Rigidbody rig = target.data != null ? target.data.mainRig : null;
        if (tgtIsMech && atgm != null && towT >= 0.99f && Time.time >= towReady && dist > (gunLaunched ? 45f : 25f) && !Targets.IsAir(target)) {
            // A gun-launched missile still waits on nextShot; until then control falls through to
            // the guns.
            if (!gunLaunched || Time.time >= nextShot) {
                FireTOW(target, aim);
                // The 16 s lockout replaces the 9 s one set by FireTOW.
                if (gunLaunched) { nextShot = Time.time + burstPause; towReady = Time.time + 16f; recoil = 0.6f; }
                return;
            }
        }
        if (coax != null && !tgtIsMech && dist < 80f) coax.Fire(aim, rig, aim - coax.Muzzle);
        if (coax2 != null && !tgtIsMech && dist < 110f && !Targets.IsAir(target)) coax2.Fire(aim, rig, aim - coax2.Muzzle);
        if (Time.time >= nextShot && muzzle != null) {
            // Prefers AP against vehicles and HE otherwise, falling back to whichever exists.
            GameObject shell = (tgtIsMech ? (apShell ?? heShell) : (heShell ?? apShell));
            if (shell != null) {
                FireShell(shell, aim);
                // burstLeft refills when empty; with 3 shots the gaps are 0.3, 0.3, then a 1.1 s
                // pause.
                if (burstLeft <= 0f) burstLeft = burstShots;
                burstLeft--;
                nextShot = Time.time + (burstLeft > 0f ? shotEvery : burstPause);
            }
        }
    }
    void FireShell(GameObject shell, Vector3 aim) {
        Vector3 p = muzzle.position;
        Vector3 v = Ordnance.Lob(p, aim, shellSpeed, 4f, false);
        // Spread in degrees grows from 0.4 when still to 1.9 at speed 6 or more.
        float disp = 0.4f + Mathf.Min(Mathf.Abs(vel), 6f) * 0.25f;
        v = Quaternion.Euler(UnityEngine.Random.Range(-disp, disp), UnityEngine.Random.Range(-disp, disp), 0f) * v;
        if (heavy) TankBlast(p, v.normalized);
        Ordnance o = Ordnance.Spawn(shell, p + v.normalized * 0.2f, v, unit.Team, unit);
        o.gravity = 4f;
        // Anti-air shells home on the aircraft's main rig and burst within 4.5.
        if (antiAir && target != null && Targets.IsAir(target) && target.data != null && target.data.mainRig != null) { o.target = target.data.mainRig.transform; o.proximity = 4.5f; }
        Shells++;
        recoil = 1f;
        Sounds.Play(cannonSound, p, 1f, UnityEngine.Random.Range(0.96f, 1.04f));
        if (!string.IsNullOrEmpty(casing) && turret != null) {
            if (casing == "stub")
                Casings.Eject(casing, turret.TransformPoint(new Vector3(0.3f, 0.9f, -1.6f)),
                              turret.up * 2.5f - turret.forward * 2.5f + turret.right * 0.6f);
            else
                Casings.Eject(casing, turret.TransformPoint(new Vector3(0.55f, 0.6f, 0.2f)),
                              turret.right * 3f + turret.up * 1.5f);
        }
        FX.Muzzle(p, v.normalized, 2.6f);
        FX.Puff(p, v.normalized * 2f, 0.35f, new Color(0.78f, 0.76f, 0.72f, 0.5f), 2);
    }
    /// <summary>
    /// Launches straight at the aim point at 35 units per second, homing on the target's main rig
    /// or else its root, and blocks further launches for 9 s.
    /// </summary>
    void FireTOW(Unit t, Vector3 aim) {
        Vector3 p = towMuzzle != null ? towMuzzle.position : muzzle.position;
        Vector3 v = (aim - p).normalized;
        Ordnance o = Ordnance.Spawn(atgm, p + v * 0.4f, v * 35f, unit.Team, unit);
        o.target = t.data != null && t.data.mainRig != null ? t.data.mainRig.transform : t.transform;
        towReady = Time.time + 9f;
        Missiles++;
        Sounds.Play("TOWLaunch", p, 1f, UnityEngine.Random.Range(0.96f, 1.04f));
        FX.Muzzle(p, v, 2f);
        FX.Puff(p - v * 1.2f, -v * 5f, 0.7f, new Color(0.85f, 0.84f, 0.8f, 0.65f), 8);
    }
    void Animate(float dt) {
        // Doors take 1.3 s for a full swing, eased by SmoothStep.
        doorT = Mathf.MoveTowards(doorT, doorWant, dt / 1.3f);
        float da = Mathf.SmoothStep(0f, 1f, doorT);
        if (ramp != null) ramp.localRotation = Quaternion.Euler(rampOpen * da, 0f, 0f);
        if (doorLT != null) doorLT.localRotation = Quaternion.Euler(0f, doorLTAng * da, 0f);
        if (doorRT != null) doorRT.localRotation = Quaternion.Euler(0f, doorRTAng * da, 0f);
        if (doorLB != null) doorLB.localRotation = Quaternion.Euler(0f, 0f, doorLBAng * da);
        if (doorRB != null) doorRB.localRotation = Quaternion.Euler(0f, 0f, doorRBAng * da);
        if (tow != null) tow.localRotation = Quaternion.Euler(0f, 0f, towStow * (1f - Mathf.SmoothStep(0f, 1f, towT)));
        // Wheel spin is arc length over radius; vel 7, dt 0.02 and radius 0.5 give 0.28 rad, about
        // 16 degrees per step.
        float spin = vel * dt / Mathf.Max(0.1f, wheelRadius) * Mathf.Rad2Deg;
        foreach (Transform w in wheels) if (w != null) w.Rotate(Vector3.right, spin, Space.Self);
    }
    void Effects(float dt) {
        float mv = Mathf.Clamp01(Mathf.Abs(vel) / Mathf.Max(1f, speed));
        // Engine volume and pitch rise linearly with the fraction of top speed.
        if (engine != null) { engine.volume = 0.1f + 0.16f * mv; engine.pitch = 0.85f + 0.3f * mv; }
        smokeT -= dt;
        if (smokeT <= 0f) {
            smokeT = 0.12f;
            Vector3 p = transform.TransformPoint(exhaust);
            // The +0.001 sends smoke to the right when the exhaust sits at x 0.
            FX.Engine(p, Vector3.up * 1.2f + transform.right * Mathf.Sign(exhaust.x + 0.001f) * 0.8f, 0.35f + 0.35f * mv,
                      new Color(0.16f, 0.16f, 0.15f, 0.25f + 0.35f * mv));
        }
    }
    /// <summary>
    /// Releases at most one passenger per call, the first alive and unreleased among non-crew
    /// riders then seated passengers; returns false when none is left.
    /// </summary>
    bool ReleaseNext() {
        List<Unit> cand = new List<Unit>();
        Unit[] riders = Riders();
        for (int i = crewSeats; i < riders.Length; i++) cand.Add(riders[i]);
        cand.AddRange(placed);
        for (int k = 0; k < cand.Count; k++) {
        Unit u = cand[k];
        if (!MachineKit.Alive(u)) continue;
        if (u.GetComponent<RiderReleased>() != null) continue;
        // Marked first so Aboard, Die and later calls skip this unit.
        u.gameObject.AddComponent<RiderReleased>();
        SeatPose pose = u.GetComponent<SeatPose>();
        Mount m = u.GetComponent<Mount>() ?? u.GetComponentInChildren<Mount>();
        // A failure in Fall is logged and the release goes on.
        try { if (m != null && fall != null) fall.Invoke(m, null); } catch (Exception e) { Plugin.Log.LogWarning("dismount: " + e.Message); }
        int idx = outCount++;
        Vector3 s;
        if (sideExits) {
            bool side = (idx % 2 == 0);
            // Side exits alternate exitA for even and exitB for odd indexes, with z offsets
            // cycling -0.7, 0, +0.7 per pair; index 2 lands at exitA with no offset.
            s = (side ? exitA : exitB) + new Vector3(0f, 0f, ((idx / 2) % 3 - 1) * 0.7f);
            u.gameObject.AddComponent<Dismount>().Begin(u, pose, transform.TransformPoint(s), transform.TransformDirection(new Vector3(Mathf.Sign(s.x), 0f, 0.3f)));
        } else {
            // Rear exits form rows of three at x -0.8, 0, +0.8, each row 0.7 further back; index 4
            // lands at x 0, z -0.7.
            s = exitA + new Vector3(((idx % 3) - 1) * 0.8f, 0f, -(idx / 3) * 0.7f);
            u.gameObject.AddComponent<Dismount>().Begin(u, pose, transform.TransformPoint(s), transform.TransformDirection(new Vector3((idx % 3 - 1) * 0.3f, 0f, -1f)));
        }
        Dismounted++;
        return true;
        }
        return false;
    }
    void Die() {
        dead = true;
        Destroyed++;
        Vector3 c = transform.TransformPoint(new Vector3(0f, 1.2f, 0f));
        Boom.Explode(c, 4.5f, 140f, 8f, unit.Team, null, 30f, "ExplL", 2.6f);
        // Riders still aboard, boarded passengers and the ring gunner included, die with the
        // hull. Those already released survive.
        foreach (Unit u in Riders().Concat(placed).Append(ringGunner)) {
            if (MachineKit.Alive(u) && u.GetComponent<RiderReleased>() == null && u.data.healthHandler != null)
                u.data.healthHandler.Die(null);
        }
        // Darkens every material with a color to 25% to show a wreck.
        foreach (Renderer r in GetComponentsInChildren<Renderer>())
            foreach (Material m in r.materials)
                if (m != null && m.HasProperty("_Color")) m.color = m.color * 0.25f;
        if (engine != null) engine.Stop();
        // Knocks the turret askew around its last traverse angle.
        if (turret != null) turret.localRotation = Quaternion.Euler(
            UnityEngine.Random.Range(-6f, 6f), tYaw + UnityEngine.Random.Range(-25f, 25f), UnityEngine.Random.Range(-4f, 4f));
    }
    /// <summary>
    /// Keeps the wreck still and spawns fire for 50 s: every 0.07 s at size 1.1 for the first 12 s,
    /// then every 0.16 s at 0.8.
    /// </summary>
    void Burn(float dt) {
        if (rb != null) { rb.isKinematic = true; rb.velocity = Vector3.zero; }
        burnT += dt;
        if (burnT > 50f) return;
        smokeT -= dt;
        if (smokeT > 0f) return;
        smokeT = burnT < 12f ? 0.07f : 0.16f;
        float big = burnT < 12f ? 1.1f : 0.8f;
        FX.FireTick(transform.TransformPoint(new Vector3(UnityEngine.Random.Range(-0.6f, 0.6f), 1.8f, UnityEngine.Random.Range(-1f, 1f))), big);
    }
}

}
