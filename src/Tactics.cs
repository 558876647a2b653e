using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Landfall.TABS;
using HarmonyLib;
namespace ModernWarfare;

// Cover seeking, squad behaviour and hasty prone
//
// Cover is a friendly fort: the closest one within reach wins.
public class Tactics : MonoBehaviour
{
    public static readonly List<Tactics> All = new();
    private Unit unit;
    private DataHandler data;
    private int state;
    /// <summary>
    /// hurtT starts far in the past so nobody counts as recently hurt at the start.
    /// </summary>
    private float think, moveT, lostT, hurtT = -100, lastHp = -1, nextShot;

    private const float GunCheck = 1.5f;
    /// <summary>
    /// The first gun check comes 1s after start, then every 1.5s.
    /// </summary>
    private float gunCheck = 1f;
    // Hasty Prone
    private float proneYaw;
    private Vector3 coverPt;
    private FortStatic cover;
    private Unit target;
    private Transform frame;          
    private Transform gripL, gripR, shoot;
    private Transform rh, lh;         // the gun's hand points
    private SeatPose sp;
    private Rigidbody heldGun;
    private bool heldKinematic;
    private float idleT, upT, proneCool;
    private Vector3 upFrom;
    private Quaternion upRot;
    public static int Covers, Prones, ProneShots, Huddles, RearGuards, FallBacks, Regroups;
    private Unit flankTarget;
    private float squadT;
    // Per-target roll for going prone
    private Unit rollFor;             
    private float proneRoll;
    public static int GunsUnbugged, Sits;
    public bool BipodRest => state == SitIn || state == ProneState;
    public bool InCover => state == SitIn;
    public bool Prone => state == ProneState;
    private void Awake() => CloneFix.Fix(this);
    private void OnEnable() => All.Add(this);
    private void OnDisable() => All.Remove(this);

    // Squad behavior
    // Friendly units within 15m act as a squad: they regroup when strayed, fall
    // back when hurt, huddle when surrounded, and one of them guards the rear.
    private bool Squad(Vector3 me, float range)
    {
        // Units heading to or sitting cover are never pulled into squad moves.
        if (state != Idle && state != Group) return false;   // never the hurt run
        if (Time.time < squadT) return false;
        Vector3 cen = me; int n = 1; var mates = new List<Tactics>();
        foreach (var t in All)
        {
            if (t == null || t == this || t.unit == null || t.data == null || t.data.Dead) continue;
            if (t.unit.Team != unit.Team) continue;
            Vector3 dd = t.data.hip.position - me;
            // 225 is 15 squared.
            if (dd.sqrMagnitude > 225f) continue;   // within 15m: same squad
            mates.Add(t);
            cen += t.data.hip.position; n++;
        }
        // The centroid includes this unit, which is why n starts at 1.
        cen /= n;
        var targets = new List<Vector3>();
        Vector3 axis = Vector3.zero;
        int quads = 0;                              // which compass sides the enemy holds
        foreach (var eu in Targets.Units())
        {
            if (!Targets.Alive(eu) || eu.Team == unit.Team || FortStatic.IsFort(eu) || Targets.IsAir(eu)) continue;
            Vector3 ep = Targets.Pos(eu);
            Vector3 toE = ep - cen; toE.y = 0;
            if (toE.sqrMagnitude > range * range) continue;
            targets.Add(ep);
            // Each enemy pulls with weight 1 up to 10m, then 10/distance beyond that. For example,
            // one at 30m counts a third.
            axis += toE.normalized / Mathf.Max(1f, toE.magnitude * 0.1f);   // far enemies weigh less
            // The quadrant index is (x ≥ 0 ? 1 : 0) + (z ≥ 0 ? 2 : 0). For example, an enemy at
            // +x, -z sets bit 1. The count at the loop below gives how many of the four sides hold
            // an enemy.
            quads |= 1 << (((toE.x >= 0 ? 1 : 0) + (toE.z >= 0 ? 2 : 0)));
        }
        if (targets.Count == 0)
        {   // nothing seen but the others have gotten far: draw back in
            Vector3 stray = cen - me; stray.y = 0;
            // This needs at least two mates and a stray of over 9m. The target is 2.5m short of
            // the centre, on our side.
            if (n >= 3 && stray.magnitude > 9f)
            {
                GoTo(cen - stray.normalized * 2.5f, Group);
                Regroups++;
                return true;
            }
            return false;
        }
        // If the pulls cancel out, the axis falls back to world forward.
        axis.y = 0; axis = axis.sqrMagnitude > 1e-4f ? axis.normalized : Vector3.forward;
        int sides = 0;
        for (int bit = 0; bit < 4; bit++) if ((quads & (1 << bit)) != 0) sides++;
        float hp01 = data.health / Mathf.Max(1f, data.maxHealth);
        Vector3 cl = targets[0];
        {
            float best = float.MaxValue;
            foreach (var op in targets) { float dd = (op - me).sqrMagnitude; if (dd < best) { best = dd; cl = op; } }
            best = Mathf.Sqrt(best);
            // Falling back needs health below 35% with the closest enemy inside 22m.
            if (hp01 < 0.35f && best < 22f)
            {
                var fc = FindCover(me, cl, out Vector3 cp);
                if (fc != null) { cover = fc; coverPt = cp; state = Cover; moveT = 0; FallBacks++; return true; }
                Vector3 away = me - cl; away.y = 0;
                // With mates, fall back 3.5m behind the centroid opposite the enemy. Alone, back
                // off 7m straight away from the closest enemy.
                GoTo(n >= 2 ? cen - axis * 3.5f : me + away.normalized * 7f, Group);
                FallBacks++;
                return true;
            }
            if (sides >= 3 && n >= 3)
            {
                Vector3 toc = cl - cen; toc.y = 0;
                if (toc.sqrMagnitude < 0.01f) toc = Vector3.forward;
                // The huddle point is 1.6m from the centroid toward the closest enemy.
                GoTo(cen + toc.normalized * 1.6f, Group);
                Huddles++;
                return true;
            }
            flankTarget = null;
            foreach (var eu in Targets.Units())
            {
                if (!Targets.Alive(eu) || eu.Team == unit.Team || FortStatic.IsFort(eu) || Targets.IsAir(eu)) continue;
                Vector3 ep = Targets.Pos(eu) - cen; ep.y = 0;
                // Only enemies within 30m and at least 100° off the main enemy direction count as
                // behind us.
                if (ep.magnitude > 30f || Vector3.Angle(ep, axis) < 100f) continue;
                // This is my projection toward the rear enemy. Only a unit that no mate
                // out-projects by more than 0.2m takes the rear guard, so it goes to the rearmost
                // one. Units within 0.2m of each other can both qualify.
                float myD = Vector3.Dot(me - cen, ep.normalized);
                bool ahead = true;
                foreach (var mt in mates)
                    if (Vector3.Dot(mt.data.hip.position - cen, ep.normalized) > myD + 0.2f) { ahead = false; break; }
                if (ahead) { flankTarget = eu; RearGuards++; break; }
            }
            // A rear guard still returns false, so Think carries on with cover or prone.
            // CoverFlank fires at flankTarget independently.
            return false;
        }
    }
    private void GoTo(Vector3 p, int st)
    {
        coverPt = p;
        coverPt.y = Battle.GroundY(p, data.hip.position.y);
        // Each squad move locks out further squad decisions for 1.2s.
        state = st; moveT = 0; cover = null; squadT = Time.time + 1.2f;
    }

    // Rear guard: fire at the flanking enemy
    private void CoverFlank()
    {
        if (flankTarget == null || !Targets.Alive(flankTarget) || state == ProneState) return;
        var gun = Gun();
        if (gun == null || Time.time < nextShot) return;
        Vector3 fe = Targets.Pos(flankTarget) + Vector3.up * 0.25f;
        Vector3 fto = fe - data.hip.position;
        if (fto.magnitude > gun.maxRange) return;
        bool coverReloading = false;
        // If the reloading flag cannot be read it counts as not reloading.
        try { coverReloading = R.Get<bool>(gun, "reloading"); } catch { }
        if (coverReloading) { nextShot = Time.time + 0.3f; return; }
        if (shoot == null || !shoot.IsChildOf(gun.transform))
        {
            var sp = gun.GetComponentInChildren<ShootPosition>(true);
            shoot = sp != null ? sp.transform : gun.transform;
        }
        var ftor = data.torso != null ? data.torso.GetComponent<Rigidbody>() : null;
        var fmg = fe - data.hip.position; fmg.y = 0;
        if (ftor != null && !ftor.isKinematic)
            ftor.AddTorque(Vector3.up * Vector3.SignedAngle(data.torso.forward, fmg, Vector3.up) * 0.04f, ForceMode.VelocityChange);
        try { gun.Attack(fe, flankTarget.data.mainRig, (fe - shoot.position).normalized); }
        catch (Exception e) { Plugin.Log.LogWarning("flank fire: " + e.Message); }
        // Shots come no faster than every 0.3s, stretched by up to 30% at random.
        nextShot = Time.time + Mathf.Max(0.3f, gun.internalCooldown) * UnityEngine.Random.Range(1f, 1.3f);
    }

    private RangeWeapon Gun()
    {
        var wh = data != null ? data.weaponHandler : null;
        if (wh == null) return null;
        return (wh.rightWeapon ?? wh.leftWeapon) as RangeWeapon;
    }

    // Any other role or mount action, it wins.
    private bool Busy()
    {
        if (unit.GetComponent<Rappel>() != null || unit.GetComponent<Dismount>() != null)
            return true;
        if (unit.GetComponent<GunnerCall>() != null) return true;   // heading for a gun
        var sp = unit.GetComponent<SeatPose>();
        if (sp != null && sp != this.sp) return true;               // seated by someone else
        var mt = unit.GetComponent<Mount>();
        return mt != null && mt.OtherData != null;                   // mounted
    }

    private void FixedUpdate()
    {
        if (!Battle.Active) return;
        if (unit == null)
        {
            unit = GetComponentInParent<Unit>();
            data = unit != null ? unit.data : null;
        }
        if (data == null || data.hip == null) return;
        if (data.Dead) { EndProne(); return; }

        // Only Idle, Cover and SitIn yield to another role here. Prone, rising, group and seated
        // states carry on. Busy ignores our own SeatPose.
        if (state < ProneState && Busy()) { state = Idle; return; }
        float dt = Time.fixedDeltaTime;
        gunCheck -= dt;
        // The gun is snapped only in Idle, Cover, SitIn and Group. Prone holds the gun
        // kinematically itself, and rising and seated are owned by the pose.
        if (gunCheck <= 0f) { gunCheck = GunCheck; if (state < ProneState || state == Group) UnbugGun(); }
        // While rising, no thinking or moving is done until GetUpTick ends the pose.
        if (state == 4) { GetUpTick(dt); return; }       // standing up
        // Rethink about twice a second.
        think -= dt;
        // Thinks come every 0.45 to 0.65s at random, so units don't all think on the same step.
        if (think <= 0f) { think = 0.45f + UnityEngine.Random.value * 0.2f; Think(); }
        if (state == Cover) MoveTo(dt, 3.4f, true);
        else if (state == SitIn) MoveTo(dt, 2.2f, false);
        else if (state == ProneState) ProneTick(dt);
        else if (state == Group)
        {
            // Small group: hold in the good spot until within a step or so.
            Vector3 off = coverPt - data.hip.position;
            off.y = 0; moveT += dt;
            // Group ends at 0.8m from the point or after 6 seconds.
            if (off.magnitude < 0.8f || moveT > 6f) state = Idle;
            else MoveTo(dt, 3.2f, false);
        }
        if (state == Idle || state == Group) CoverFlank();
    }

    private void Think()
    {
        // A drop of more than half a point since the last think counts as being hit. lastHp starts
        // at -1 so the first think only records.
        if (lastHp >= 0 && data.health < lastHp - 0.5f) hurtT = Time.time;   // just been shot at
        lastHp = data.health;
        var gun = Gun();
        if (gun == null) { if (state == ProneState) GetUp(); return; }
        float range = gun.maxRange;
        Vector3 me = data.hip.position;
        // Nearest enemy a bit beyond gun range, forts excluded.
        var tgt = Targets.Nearest(unit, me, range * 1.35f, u => !FortStatic.IsFort(u));
        target = tgt;
        if (tgt == null)
        {
            // Each think adds a fixed half second, and thinks come every 0.45 to 0.65s. So "3" is
            // about six or seven thinks without a target.
            lostT += 0.5f;
            // Seated units stay down until an enemy appears. The branch below then stands them up
            // through the rising state.
            if (state == Seated) return;   // seated: stay down while nothing is in sight
            if (lostT > 3f) { if (state == ProneState) GetUp(); else if (state != Idle && state != Group) state = Idle; }
            if (state == Idle) Squad(me, range * 1.1f);
            // Nothing to shoot at for a while: sit down.
            if (state == Idle && lostT > 4f && Time.time >= proneCool) SitInCover(me);
            return;
        }
        lostT = 0;
        if (state == Seated) { GetUp(); return; }   // an enemy in sight: stand up
        Vector3 ep = Targets.Pos(tgt);
        Vector3 toE = ep - me; toE.y = 0;
        float d = toE.magnitude;
        // Regard squadmates' sightings: carry on as one instead of alone.
        if (Squad(me, range * 1.1f)) return;
        if (state == ProneState)
        {
            // Too close to stay prone, or gone out of reach: get up and fight standing.
            if (d < 6f || d > range * 1.1f) GetUp();
            return;
        }
        // While sitting cover, the point is recomputed as the target moves, keeping the fort
        // between us.
        if (state == SitIn && cover != null) { if (CoverPoint(cover, ep, out var cp2)) coverPt = cp2; return; }  // keep the cover between us and the target
        if (state != Idle) return;
        var f = FindCover(me, ep, out var p);
        if (f != null)
        {
            cover = f; coverPt = p; state = Cover; moveT = 0; Covers++;
            return;
        }
        // No cover around: a gun with a bipod may go prone, when recently hurt
        // or on a per-target roll.
        bool hasBipod = gun.GetComponent<Bipod>() != null;
        // The roll is drawn once per target, so one target gives a single 30% chance instead of a
        // fresh roll every think.
        if (target != rollFor) { rollFor = target; proneRoll = UnityEngine.Random.value; }
        bool crouchFight = Time.time - hurtT < 8f || proneRoll < 0.3f;
        if (!hasBipod) return;
        // Prone is allowed only between 8m and 1.05 times gun range, and only after the cooldown
        // from the last rise.
        if (!crouchFight || Time.time < proneCool || d <= 8f || d >= range * 1.05f || data.mainRig == null) return;
        if (data.mainRig.velocity.magnitude >= 2.5f) return;   // still on the move
        StartProne(ep);
    }

    // The nearest friendly cover within reach, kneeling on its side away from the enemy
    private FortStatic FindCover(Vector3 me, Vector3 ep, out Vector3 best)
    {
        best = Vector3.zero;
        FortStatic pick = null;
        // Only cover points within 16m horizontally can win. The 30m test on the fort's centre is
        // a cheaper prefilter.
        float bd = 16f;                             // 16m: within walking distance
        const float MaxR = 30f;                     // only covers you'd actually walk toward
        foreach (var f in FortStatic.All)
        {
            if (f == null || f.unit == null || f.unit.Team != unit.Team || !f.ready) continue;
            if ((f.bounds.center - me).sqrMagnitude > MaxR * MaxR) continue;
            if (!CoverPoint(f, ep, out var p)) continue;
            float dd = Vector3.Distance(new Vector3(p.x, me.y, p.z), me);
            if (dd < bd) { bd = dd; pick = f; best = p; }
        }
        return pick;
    }
    // Kneel on the cover's far face from the enemy, offset along it.
    private bool CoverPoint(FortStatic f, Vector3 ep, out Vector3 p)
    {
        Bounds b = f.bounds;
        Vector3 cen = b.center;
        Vector3 d = ep - cen; d.y = 0;
        // With the enemy within 1m of the fort's centre horizontally there is no far side, so the
        // fort is rejected.
        if (d.sqrMagnitude < 1f) { p = cen; return false; }
        d.Normalize();
        Vector3 perp = new Vector3(-d.z, 0, d.x);
        // This is the box's half-depth seen along d, and half is its half-width across d. For
        // example, with extents x=2, z=1 and d along +x, along is 2 and half is 1, so maxOff is
        // 0.65. An off of 3 (2.4m) is then clamped to 0.65.
        float along = Mathf.Abs(d.x) * b.extents.x + Mathf.Abs(d.z) * b.extents.z;
        float half = Mathf.Abs(perp.x) * b.extents.x + Mathf.Abs(perp.z) * b.extents.z;
        // The instance ID spreads units over seven slots 0.8m apart along the face, so units
        // sharing a fort don't stack on one spot.
        int off = Mathf.Abs(unit.GetInstanceID()) % 7 - 3;   // -3..3, stable per rig
        float maxOff = Mathf.Max(0, half - 0.35f);           // stay within the face's width
        float along2 = along + 0.7f;
        float side2 = Mathf.Clamp(off * 0.8f, -maxOff, maxOff);
        // The point lies 0.7m beyond the face on the side away from the enemy.
        p = cen - d * along2 + perp * side2;
        p.y = Battle.GroundY(p, cen.y);
        return true;
    }
    // A step toward the cover point each frame
    // The game's own locomotion carries; we only set horizontal velocity.
    private void MoveTo(float dt, float speed, bool travelling)
    {
        Vector3 to = coverPt - data.hip.position;
        to.y = 0;
        float dist = to.magnitude;
        if (travelling)
        {
            moveT += dt;
            // Arrival at 0.6m hands over to SitIn. SitIn then holds with a 0.7m dead zone, so it
            // does not jitter around the point.
            if (dist < 0.6f) { state = SitIn; return; }   // arrived: now sit the cover
            if (moveT > 8f) { state = Idle; return; }  // gave up, try again later
        }
        else if (dist < 0.7f) return;
        // Speed tapers within the last metre: at 0.5m the target is 1.5 m/s whatever the cap.
        Vector3 v = to / Mathf.Max(dist, 0.01f) * Mathf.Min(speed, dist * 3f);
        if (data.allRigs == null) return;
        foreach (var r in data.allRigs.AllRigs)
            if (r != null && !r.isKinematic)
                r.velocity = new Vector3(Mathf.Lerp(r.velocity.x, v.x, 0.35f), r.velocity.y, Mathf.Lerp(r.velocity.z, v.z, 0.35f));
    }

    // Lie down, but only with ground under us at standing hip height.
    private void StartProne(Vector3 ep)
    {
        Vector3 hip = data.hip.position;
        float gy = Floor(hip);
        // The floor must be between half a metre and 1.35m below the hip.
        if (float.IsNaN(gy) || hip.y - gy > 1.35f || hip.y - gy < 0.50f) return;
        // Going prone is refused while the unit is moving fast vertically.
        if (data.mainRig != null && Mathf.Abs(data.mainRig.velocity.y) > 1.2f) return;   // mid launch/knockback
        frame = new GameObject("MW_ProneFrame").transform;
        frame.position = new Vector3(hip.x, gy + 0.18f, hip.z);
        Vector3 to = ep - hip; to.y = 0;
        proneYaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
        // The frame's forward points straight down and its up points along the facing yaw, so the
        // grips' local y runs toward the enemy and local -z is upward.
        frame.rotation = Quaternion.LookRotation(Vector3.down, Quaternion.Euler(0, proneYaw, 0) * Vector3.forward);
        gripR = new GameObject("GripR").transform;
        // Gun forward of the heart, the hands gripping mid-chest either side.
        gripR.SetParent(frame, false); gripR.localPosition = new Vector3(0.09f, 0.86f, -0.13f);
        gripL = new GameObject("GripL").transform;
        gripL.SetParent(frame, false); gripL.localPosition = new Vector3(-0.07f, 1.08f, -0.15f);
        sp = unit.gameObject.AddComponent<SeatPose>();
        sp.seat = frame;
        sp.pose = "prone";
        sp.noFire = true;            // we hold the gun and fire; SeatPose only owns the body
        sp.gripL = gripL; sp.gripR = gripR;
        state = ProneState; Prones++; idleT = 0;
        nextShot = Time.time + 0.8f;
        shoot = null;                // re-resolve: the muzzle points differently per gun
    }

    // The floor under the spot from hip height, skipping units other than forts.
    private float Floor(Vector3 hip)
    {
        float best = float.NaN;
        // The ray starts 0.3m above the hip and reaches 1.9m below it. The highest solid hit wins,
        // and fort units count as floor.
        foreach (var h in Physics.RaycastAll(hip + Vector3.up * 0.3f, Vector3.down, 2.2f, ~0, QueryTriggerInteraction.Ignore))
        {
            if (h.collider == null || h.collider.isTrigger) continue;
            var hu = h.collider.GetComponentInParent<Unit>();
            if (hu != null && !FortStatic.IsFort(hu)) continue;
            if (float.IsNaN(best) || h.point.y > best) best = h.point.y;
        }
        return best;
    }

    // Carry the weapon at chest level aimed at the enemy, gripped the same way
    // every time: rear hand on the trigger grip, forend hand beneath. Kinematic,
    // so the spring doesn't have to win against both hands.
    private void HoldGun(RangeWeapon rw, Vector3 ep)
    {
        var rb = rw.GetComponent<Rigidbody>();
        if (rb == null) return;
        if (heldGun != rb)
        {
            ReleaseGun();
            heldGun = rb; heldKinematic = rb.isKinematic;
            rh = Ext.FindDeep(rw.transform, "RightHand");
            lh = Ext.FindDeep(rw.transform, "LeftHand");
        }
        rb.isKinematic = true;
        Vector3 aim = ep - gripR.position;
        // Positive pitch raises the barrel. It is clamped to 12° down and 18° up.
        float dn = Mathf.Clamp(Mathf.Atan2(aim.y, new Vector2(aim.x, aim.z).magnitude) * Mathf.Rad2Deg, -12f, 18f);
        Vector3 aimF = new Vector3(aim.x, 0, aim.z).normalized;
        Quaternion r = Quaternion.LookRotation(Quaternion.AngleAxis(-dn, Vector3.Cross(Vector3.up, aimF)) * aimF, Vector3.up);
        Vector3 trig = rh != null ? rw.transform.InverseTransformPoint(rh.position) : Vector3.zero;
        // This places the gun so that its RightHand point lands exactly on gripR.
        Vector3 pos = gripR.position - r * trig;
        rb.MovePosition(pos); rb.MoveRotation(r);
        // The left grip follows the gun's LeftHand point, so the pose puts the left hand where the
        // gun actually is.
        if (lh != null) gripL.position = pos + r * rw.transform.InverseTransformPoint(lh.position);
    }
    private void ReleaseGun()
    {
        if (heldGun != null) heldGun.isKinematic = heldKinematic;
        heldGun = null;
    }

    // Stay flat until something is shootable at us, then face it and take the
    // shot. After six seconds without a shot: get up.
    private void ProneTick(float dt)
    {
        if (frame == null || sp == null) { EndProne(); return; }
        var gun = Gun();
        if (gun == null) { GetUp(); return; }
        idleT += dt;
        if (idleT > 6f) { GetUp(); return; }
        if (target == null || !Targets.Alive(target))
        {
            // With no live target, the gun aims 20m ahead along the current facing, slightly
            // raised.
            HoldGun(gun, frame.position + Quaternion.Euler(0, proneYaw, 0) * Vector3.forward * 20f + Vector3.up * 0.3f);
            return;
        }
        Vector3 pto = Targets.Pos(target) + Vector3.up * 0.25f;
        Vector3 off = pto - frame.position; off.y = 0;
        float want = Mathf.Atan2(off.x, off.z) * Mathf.Rad2Deg;
        // Traverse is 45°/s. The shot further down waits until the facing is within 6° of the
        // target.
        proneYaw = Mathf.MoveTowardsAngle(proneYaw, want, 45f * dt);   // slow traverse, gives the shooter a read window
        frame.rotation = Quaternion.LookRotation(Vector3.down, Quaternion.Euler(0, proneYaw, 0) * Vector3.forward);
        HoldGun(gun, frame.position + Quaternion.Euler(0, proneYaw, 0) * Vector3.forward * off.magnitude
                     + Vector3.up * (pto.y - frame.position.y));
        // Shoot only on target and loaded
        if (Mathf.Abs(Mathf.DeltaAngle(proneYaw, want)) > 6f || Time.time < nextShot) return;
        if (off.magnitude > gun.maxRange * 1.05f) return;
        bool reloading = false;
        try { reloading = R.Get<bool>(gun, "reloading"); } catch { }
        if (reloading) { nextShot = Time.time + 0.3f; return; }
        if (shoot == null)
        {
            // The gun's own barrel point (a ShootPosition child), else the gun itself
            var sp = gun.GetComponentInChildren<ShootPosition>(true);
            shoot = sp != null ? sp.transform : gun.transform;
        }
        try
        {
            gun.Attack(pto, target.data.mainRig, (pto - shoot.position).normalized);
            ProneShots++;
            // Only a fired shot resets the six-second idle timer that makes the unit get up.
            idleT = 0;
        }
        catch (Exception e) { Plugin.Log.LogWarning("prone fire: " + e.Message); }
        // Shots come no faster than every 0.25s, with jitter between 0.95 and 1.25 times.
        nextShot = Time.time + Mathf.Max(0.25f, gun.internalCooldown) * UnityEngine.Random.Range(0.95f, 1.25f);
    }

    // Stand up: rise over half a second, then release the body.
    private void GetUp()
    {
        ReleaseGun();
        if (frame == null || sp == null) { EndProne(); return; }
        state = 4; upT = 0;
        upFrom = frame.position; upRot = frame.rotation;
        sp.pose = "idle"; sp.gripL = null; sp.gripR = null;
        sp.aim = true;               // rise already aimed: no flick turn before fighting
    }

    private void GetUpTick(float dt)
    {
        if (frame == null || sp == null) { EndProne(); return; }
        upT += dt;
        // The rise eases in over 0.5s by 0.84m. EndProne waits until 0.55s so the last frame is
        // reached.
        float k = Mathf.SmoothStep(0, 1, Mathf.Clamp01(upT / 0.5f));
        Vector3 fwd = Quaternion.Euler(0, proneYaw, 0) * Vector3.forward;   // stay standing on the spot
        frame.rotation = Quaternion.Slerp(upRot, Quaternion.LookRotation(fwd, Vector3.up), k);
        frame.position = upFrom + Vector3.up * (0.66f + 0.18f) * k;
        // The cooldown blocks going prone or sitting again for 4 seconds.
        if (upT >= 0.55f) { EndProne(); proneCool = Time.time + 4f; }
    }

    /// <summary>
    /// State 4 is the rising state used by GetUp and GetUpTick.
    /// </summary>
    const int Idle = 0, Cover = 1, SitIn = 2, ProneState = 3, Seated = 6;
    const int Group = 5;

    // A held gun can end up behind the body, pointing backwards or off the
    // hand. Snap it back to its hold point facing forward and stop it moving.
    private void UnbugGun()
    {
        if (HandAction.Busy(unit) || data.weaponHandler == null || data.torso == null) return;
        Weapon w = data.weaponHandler.rightWeapon;    // the fighting side
        if (w == null) return;
        var rb = w.GetComponent<Rigidbody>();
        var hold = w.GetComponent<Holdable>();
        if (rb == null || rb.isKinematic || hold == null || hold.holdableData == null) return;

        Vector3 fwd = data.characterForwardObject != null ? data.characterForwardObject.forward : unit.transform.forward;
        fwd.y = 0; if (fwd.sqrMagnitude < 1e-4f) return; fwd.Normalize();

        Vector3 gl = rb.worldCenterOfMass - data.torso.position;   // torso to gun
        Vector3 along = new Vector3(gl.x, 0, gl.z);
        Vector3 gf = w.transform.forward; gf.y = 0;

        // Any of three checks triggers a snap: the gun's centre more than 0.12m behind the torso
        // along facing, the barrel pointing more than about 110° from facing, or the gun more than
        // 1.35m from the torso.
        bool fold    = Vector3.Dot(along, fwd) < -0.12f;                    // dragging behind our body
        bool barrel  = gf.sqrMagnitude > 0.2f && Vector3.Dot(gf.normalized, fwd) < -0.35f;  // barrel at our back
        bool stretch = gl.magnitude > 1.35f;                                // grip wandered off the hand
        if (!fold && !barrel && !stretch) return;

        Vector3 p = data.torso.TransformPoint(hold.holdableData.relativePosition);
        Quaternion r = Quaternion.LookRotation(fwd, Vector3.up);
        // Both the body and its transform are set so the snap holds within this physics step.
        rb.position = p; rb.rotation = r;
        w.transform.SetPositionAndRotation(p, r);
        rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero;
        GunsUnbugged++;
    }

    // Sit down while idle: against the nearest cover if it is close, else
    // sometimes on the open ground facing the enemy.
    private void SitInCover(Vector3 me)
    {
        if (data.mainRig == null || data.mainRig.velocity.magnitude > 1.2f) return;
        float gy = Floor(me);
        if (float.IsNaN(gy) || me.y - gy > 1.35f || me.y - gy < 0.5f) return;
        FortStatic nearF = null;
        Vector3 nearC = Vector3.zero;
        float nearD = 2.4f;
        foreach (var f in FortStatic.All)
        {
            if (f == null || f.unit == null || f.unit.Team != unit.Team || !f.ready) continue;
            if (f.bounds.size.y < 0.7f) continue;     // too low to sit against
            // The unit's point is moved to the fort's centre height, so only horizontal distance
            // counts. The limit is 2.4m.
            Vector3 c = f.bounds.ClosestPoint(new Vector3(me.x, f.bounds.center.y, me.z));
            float d = new Vector2(c.x - me.x, c.z - me.z).magnitude;
            if (d < nearD) { nearD = d; nearF = f; nearC = c; }
        }
        // Dividing the ID by 8 before taking mod 3 makes the choice differ between rigs. Only the
        // slot 0 group takes the bare floor.
        int slot = Mathf.Abs(unit.GetInstanceID() / 8) % 3;    // stable per rig, varies with squad
        // Cover within reach: sit with our back to it.
        if (nearF != null)
        {
            Vector3 faceOut = me - nearC; faceOut.y = 0;
            if (faceOut.sqrMagnitude < 0.01f) return;
            faceOut.Normalize();
            string[] poses = { "sitwall", "sitknee", "sitout" };
            // The seat sits 0.42m out from the wall, on our side of it.
            SitDown(new Vector3(nearC.x, gy, nearC.z) + faceOut * 0.42f, faceOut, poses[slot]);
            return;
        }
        // The bare floor only with nothing within reach, and only one of them in
        // three may take it so a stalled squad never sits to a man.
        if (slot != 0) return;
        Vector3 enemy = EnemySide(me);
        // The lowest ID bit chooses between the two open-ground poses.
        SitDown(new Vector3(me.x, gy, me.z), enemy, ((unit.GetInstanceID() & 1) == 0) ? "squat" : "sitknee");
    }

    private void SitDown(Vector3 ground, Vector3 facing, string pose)
    {
        facing.y = 0;
        if (facing.sqrMagnitude < 1e-4f) facing = unit.transform.forward;
        facing.Normalize();
        frame = new GameObject("MW_SitFrame").transform;
        frame.position = ground + Vector3.up * 0.14f;
        frame.rotation = Quaternion.LookRotation(facing, Vector3.up);
        proneYaw = Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg;
        sp = unit.gameObject.AddComponent<SeatPose>();
        sp.seat = frame;
        sp.pose = pose;
        sp.noFire = true;     // SeatPose only owns the body
        state = Seated; Sits++;
    }

    // Which way the known enemies are from us: toward their centroid.
    private Vector3 EnemySide(Vector3 me)
    {
        Vector3 sum = Vector3.zero; int n = 0;
        foreach (var u in Targets.Units())
            if (Targets.Alive(u) && u.Team != unit.Team && !FortStatic.IsFort(u)) { sum += Targets.Pos(u); n++; }
        // With no enemies alive, the unit faces its own forward.
        Vector3 to = n > 0 ? sum / n - me : unit.transform.forward;
        to.y = 0;
        return to;
    }

    // Release the body and gun and drop the pose frame.
    private void EndProne()
    {
        ReleaseGun();
        if (sp != null) sp.Release();
        sp = null;
        if (frame != null) UnityEngine.Object.Destroy(frame.gameObject);
        frame = null;
        // Only the body-owning states fall back to Idle. Cover and Group keep their state.
        if (state == ProneState || state == 4 || state == Seated) state = Idle;
    }
    /// <summary>
    /// The pose frame is a separate root object, so it would outlive the unit unless destroyed
    /// here.
    /// </summary>
    private void OnDestroy() { if (frame != null) UnityEngine.Object.Destroy(frame.gameObject); }
}
