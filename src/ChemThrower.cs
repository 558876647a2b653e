/*
 * Lets a ranged unit sometimes lob a chemical grenade when it fires, and runs the gas clouds and
 * the sickness they cause. ChemThrower listens to its weapon's shoot event and throws on a
 * cooldown when the target is within range. ChemCloud.Spawn creates a cloud object that grows,
 * gives off puffs and, every half second, applies Sickness to enemy units inside it. Sickness
 * hurts and jostles its unit until it expires. If the unit dies from non-tear gas, Sickness may
 * respawn it as a zombie on the gas's team. The static counters Clouds, Sickened and Turned are
 * shared tallies across every cloud.
 */
using System;
using Landfall.TABS;
using UnityEngine;

namespace ModernWarfare
{
    public class ChemThrower : MonoBehaviour
    {
        /// <summary>
        /// cooldown is in seconds. minRange and maxRange bound the distance from a point 0.6 m
        /// above the thrower's rig to the target rig. speed is the launch speed passed to the lob.
        /// </summary>
        public float cooldown = 10f, minRange = 7f, maxRange = 28f, speed = 15f;
        public GameObject grenade;
        float next;
        RangeWeapon rw;

        void Awake()
        {
            CloneFix.Fix(this);
        }

        void Start()
        {
            rw = GetComponent<RangeWeapon>();
            if (rw != null && rw.shootEvent != null) rw.shootEvent.AddListener(OnShot);
            // Staggers the first throw: with cooldown 10 it comes between 2 and 10 seconds after
            // Start, so units spawned together do not throw in unison.
            next = Time.time + UnityEngine.Random.Range(2f, cooldown);
        }

        /// <summary>
        /// Runs only as a listener on the weapon's shot, so a throw is always tied to a fired shot.
        /// </summary>
        void OnShot()
        {
            if (Time.time < next || grenade == null) return;
            Unit u = Launcher.Owner(rw);
            if (!Targets.Alive(u) || u.data.targetMainRig == null) return;
            Vector3 from = u.data.mainRig.position + Vector3.up * 0.6f;
            Vector3 tgt = u.data.targetMainRig.position;
            float d = Vector3.Distance(from, tgt);
            if (d < minRange || d > maxRange) return;
            // The cooldown is consumed once range passes, before either throw path runs. Cooldown
            // 10 gives a gap of 8.5 to 12 seconds.
            next = Time.time + cooldown * UnityEngine.Random.Range(0.85f, 1.2f);
            Unit tu = u.data.targetMainRig.GetComponentInParent<Unit>();
            // When ChemThrow.Throw returns true it has handled the throw. Otherwise the fallback
            // below spawns the ordnance directly.
            if (ChemThrow.Throw(u, grenade, tu, speed)) return;
            // The aim point is jittered within 1.5 m, and the same 9.8 gravity is then set on the
            // ordnance so its flight matches the computed lob.
            Vector3 dir = Ordnance.Lob(from, tgt + UnityEngine.Random.insideUnitSphere * 1.5f, speed, 9.8f, true);
            Ordnance o = Ordnance.Spawn(grenade, from, dir, u.Team, u);
            o.gravity = 9.8f;
            Sounds.Play("Thunk", from, 0.7f, 1.3f);
        }
    }

    public class ChemCloud : MonoBehaviour
    {
        Team team;
        Unit owner;
        float t, puff, hit;
        public static int Clouds, Sickened, Turned;
        bool tear;

        /// <summary>
        /// Spawns an ordinary chemical cloud, not tear gas.
        /// </summary>
        public static void Spawn(Vector3 p, Team team, Unit owner)
        {
            Spawn(p, team, owner, false);
        }

        public static void Spawn(Vector3 p, Team team, Unit owner, bool tear)
        {
            GameObject go = new GameObject(tear ? "MW_TearGas" : "MW_ChemCloud");
            go.transform.position = p;
            ChemCloud c = go.AddComponent<ChemCloud>();
            c.team = team;
            c.owner = owner;
            c.tear = tear;
            Clouds++;
            Sounds.Play("Flare", p, 0.8f, 0.55f);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            t += dt;
            if (t > 14f)
            {
                Destroy(gameObject);
                return;
            }
            // The radius grows from 1.2 to 5.5 (4.5 for tear gas) over the first 3 seconds. At t =
            // 1.5 a chemical cloud is 1.2 + 0.5 × 4.3 = 3.35.
            float r = Mathf.Lerp(1.2f, tear ? 4.5f : 5.5f, Mathf.Clamp01(t / 3f));
            Vector3 c = transform.position;
            puff -= dt;
            // Puffs stop at 12 s and damage stops at 12.5 s, while the object lasts until 14 s, so
            // the visuals linger briefly after the harm ends.
            if (puff <= 0f && t < 12f)
            {
                puff = 0.1f;
                Vector2 rr = UnityEngine.Random.insideUnitCircle * r * 0.8f;
                FX.Puff(c + new Vector3(rr.x, 0.3f, rr.y), Vector3.up * 0.25f + UnityEngine.Random.insideUnitSphere * 0.3f, 0.95f, tear ? new Color(0.92f, 0.92f, 0.9f, 0.5f) : new Color(0.55f, 0.78f, 0.22f, 0.45f), 1);
            }
            hit -= dt;
            if (hit > 0f || t > 12.5f) return;
            hit = 0.5f;
            // Checked every 0.5 s. Allies, immune units and vehicles are skipped, as is any unit
            // for which Marines.TryMask returns true.
            foreach (Unit u in Targets.Units())
            {
                if (!Targets.Alive(u) || u.Team == team) continue;
                if (Specials.Immune(u) || Targets.IsVehicle(u)) continue;
                if (Marines.TryMask(u, c, r)) continue;
                Vector3 d = Targets.Pos(u) - c;
                // Halving the vertical offset flattens the cloud: a unit 4 m above the centre
                // counts as 2 m away.
                d.y *= 0.5f;
                // Applies 12 s of sickness, or 5 s for tear gas. Because checks repeat, staying in
                // the cloud keeps extending it.
                if (d.magnitude < r) Sickness.Apply(u, team, owner, tear ? 5f : 12f, tear);
            }
        }
    }

    public class Sickness : MonoBehaviour
    {
        Unit unit, owner;
        Team source;
        float until, tick, cough;
        bool turned;
        bool tear;

        public static void Apply(Unit u, Team source, Unit owner, float dur)
        {
            Apply(u, source, owner, dur, false);
        }

        public static void Apply(Unit u, Team source, Unit owner, float dur, bool tear)
        {
            // A unit carries at most one Sickness, and repeat exposures reuse it.
            Sickness s = u.GetComponent<Sickness>();
            if (s == null)
            {
                s = u.gameObject.AddComponent<Sickness>();
                ChemCloud.Sickened++;
                s.tear = tear;
            }
            else if (!tear)
            {
                // Chemical exposure turns a tear-only sickness into a full one, and tear exposure
                // never turns it back.
                s.tear = false;
            }
            s.unit = u;
            s.source = source;
            s.owner = owner;
            // Max keeps the later expiry. With 8 s left, a 5 s exposure leaves it at 8 s.
            s.until = Mathf.Max(s.until, Time.time + dur);
        }

        void Update()
        {
            if (unit == null || unit.data == null)
            {
                Destroy(this);
                return;
            }
            if (unit.data.Dead)
            {
                // Death under tear gas never turns a unit, and turned prevents a second attempt.
                if (!turned && !tear)
                {
                    turned = true;
                    TryTurn();
                }
                Destroy(this);
                return;
            }
            if (Time.time > until)
            {
                Destroy(this);
                return;
            }
            float dt = Time.deltaTime;
            tick -= dt;
            if (tick <= 0f)
            {
                // Ticks every 0.5 s, dealing 12 damage (24 per second) from chemical gas or 1 from
                // tear gas.
                tick = 0.5f;
                HealthHandler h = unit.data.healthHandler;
                if (h != null) Boom.InflictDirect(h, tear ? 1f : 12f, Vector3.up, owner, false);
                WeaponHandler wh = unit.data.weaponHandler;
                // On 45% of ticks, both weapons' internalCounter is zeroed.
                if (wh != null && UnityEngine.Random.value < 0.45f)
                {
                    if (wh.rightWeapon != null) wh.rightWeapon.internalCounter = 0f;
                    if (wh.leftWeapon != null) wh.leftWeapon.internalCounter = 0f;
                }
                Rigidbody rb = unit.data.torso != null ? unit.data.torso.GetComponent<Rigidbody>() : null;
                if (rb != null && !rb.isKinematic)
                {
                    Vector2 r = UnityEngine.Random.insideUnitCircle;
                    // A random horizontal shove with a downward part, applied as a velocity change
                    // so the torso's mass does not matter.
                    rb.AddForce(new Vector3(r.x, -0.4f, r.y) * 2.2f, ForceMode.VelocityChange);
                }
            }
            cough -= dt;
            if (cough <= 0f)
            {
                // The cough puff runs on its own 0.8 to 1.6 s timer, separate from the damage
                // tick.
                cough = UnityEngine.Random.Range(0.8f, 1.6f);
                Transform hd = unit.data.head;
                if (hd != null) FX.Puff(hd.position + hd.forward * 0.15f, hd.forward * 1.2f + Vector3.down * 0.4f, 0.22f, new Color(0.5f, 0.7f, 0.2f, 0.55f), 2);
            }
        }

        void TryTurn()
        {
            // Turns only when a random value is at most Specials.InfectChance.
            if (UnityEngine.Random.value > Specials.InfectChance) return;
            // Vehicles and units without a blueprint come back as Specials.Infected.
            UnitBlueprint bp = unit.unitBlueprint != null && !Targets.IsVehicle(unit) ? unit.unitBlueprint : Specials.Infected;
            if (bp == null) return;
            try
            {
                Vector3 p = Targets.Pos(unit);
                float gy = Battle.GroundY(p, p.y - 1f);
                // The new unit appears 0.6 m above the ground under the corpse, on the gas's team.
                GameObject[] made = bp.Spawn(new Vector3(p.x, gy + 0.6f, p.z), unit.transform.rotation, source, 1f);
                if (made == null || made.Length == 0) return;
                Unit v = made[0] != null ? made[0].GetComponent<Unit>() : null;
                if (v != null && v.GetComponent<Zombie>() == null) v.gameObject.AddComponent<Zombie>();
                ChemCloud.Turned++;
                // The dead unit is hidden and its colliders disabled rather than destroyed. Turned
                // counts only spawns that produced units.
                foreach (Renderer r in unit.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                foreach (Collider c in unit.GetComponentsInChildren<Collider>(true)) c.enabled = false;
                FX.Puff(p, Vector3.up, 0.8f, new Color(0.5f, 0.7f, 0.2f, 0.6f), 6);
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed so the sickness cleanup still runs.
                Plugin.Log.LogWarning("infect: " + e.Message);
            }
        }
    }

    public class InfectedLook : MonoBehaviour
    {
        DataHandler data;
        float t;

        void Update()
        {
            if (data == null)
            {
                // Resolved from the root Unit and retried each frame until it is found.
                Unit u = transform.root.GetComponent<Unit>();
                if (u == null) return;
                data = u.data;
                if (data == null) return;
            }
            if (data.Dead)
            {
                // Disables itself permanently once the unit is dead.
                enabled = false;
                return;
            }
            t -= Time.deltaTime;
            if (t > 0f) return;
            // A breath puff comes every 1.2 to 2.4 seconds.
            t = UnityEngine.Random.Range(1.2f, 2.4f);
            if (data.head != null) FX.Puff(data.head.position + data.head.forward * 0.12f, data.head.forward * 0.6f, 0.16f, new Color(0.45f, 0.65f, 0.2f, 0.5f), 1);
        }
    }
}
