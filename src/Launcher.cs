/*
 * Fires rounds for a ranged weapon using its own targeting. Attack resolves a config by base
 * object name once, finds the owning unit, picks a target, works out a launch velocity for the
 * configured pattern, and spawns the round with sound and effects. A salvo config hands the
 * remaining rounds to the SalvoRest coroutine, aimed at the same target. Reasons for not firing go
 * to Diag, and any exception thrown inside Attack is caught and logged as a warning.
 */
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace ModernWarfare
{
    // Scans the live unit list for its own target instead of relying on the
    // game's target wiring. Config picks an attack pattern.
    public class Launcher : RangeWeapon
    {
        /// <summary>
        /// Keyed by object name with any "(Clone)" suffixes removed; Attack reads it only while cfg
        /// is still null.
        /// </summary>
        public static readonly Dictionary<string, LauncherCfg> Cfgs = new Dictionary<string, LauncherCfg>();

        public LauncherCfg cfg;
        public int launched;

        private bool restored;
        /// <summary>
        /// Set for the life of SalvoRest so that a new salvo is not started while one runs; the
        /// first round of each Attack still fires.
        /// </summary>
        private bool inSalvo;
        public static int TotalLaunched;
        private static int diags;
        private Transform muzzleCache;

        public override void Attack(Vector3 position, Rigidbody targetRig, Vector3 forcedDirection, bool recursive)
        {
            try
            {
                if (!restored) { CloneFix.Fix(this); restored = true; }   // one-time: non-clone config back

                if (cfg == null)
                {
                    // Strips each trailing "(Clone)" marker, seven characters long, along with the
                    // spaces before it, so "Mortar (Clone)(Clone)" becomes "Mortar".
                    string n = name;
                    while (n.EndsWith("(Clone)")) n = n.Substring(0, n.Length - 7).TrimEnd();
                    Cfgs.TryGetValue(n, out cfg);
                }
                if (cfg == null) { Diag("no config"); return; }
                Unit self = Owner(this);
                if (self == null) { Diag("no owner unit"); return; }
                if (self.data != null && self.data.Dead) return;

                Transform muzzle = MuzzleT();
                Vector3 origin = muzzle != null ? muzzle.position : transform.position + transform.forward;

                Transform target = null;
                // The search radius is 1.1 times maxRange. AirOnly asks PickVehicle for aircraft
                // only, while PreferVehicles on its own asks for ground vehicles only, because
                // PickVehicle matches the air flag exactly.
                if (cfg.PreferVehicles || cfg.AirOnly) target = Targets.PickVehicle(self, origin, maxRange * 1.1f, cfg.AirOnly);
                if (target == null && targetRig != null) target = targetRig.transform;   // the game's suggested target next
                if (target == null) target = Targets.Pick(self, origin, maxRange * 1.1f, false, cfg.PreferVehicles, null);
                if (target == null) { Diag("no target"); return; }

                Vector3 tPos = target.position;
                if ((tPos - origin).magnitude < cfg.MinRange) { Diag("target inside minimum range"); return; }

                Vector3 vel;
                if (cfg.TopAttack || cfg.Guided)
                {
                    vel = HomingLaunch(origin, tPos);
                }
                else if (cfg.Lob)
                {
                    vel = Ordnance.Lob(origin, tPos, cfg.Speed, cfg.Gravity, false);
                }
                else
                {
                    Rigidbody trig = target.GetComponent<Rigidbody>();
                    // Leads a moving target by its velocity times the straight-line flight time.
                    // At 60 m and speed 30 the flight takes 2 s, so a target moving 5 m/s is aimed
                    // 10 m ahead. Kinematic targets and targets without a rigidbody get no lead.
                    Vector3 lead = trig != null && !trig.isKinematic ? trig.velocity * ((tPos - origin).magnitude / cfg.Speed) : Vector3.zero;
                    vel = Ordnance.Lob(origin, tPos + lead, cfg.Speed, cfg.Gravity, false);
                }
                vel = Quaternion.Euler(Random.Range(-spread, spread), Random.Range(-spread, spread), 0) * vel;

                Ordnance o = Ordnance.Spawn(cfg.Visual, origin + vel.normalized * 0.3f, vel, self.Team, self);
                o.gravity = cfg.Gravity;
                // Only guided rounds are given a target; top-attack rounds keep just their
                // 20-degree climb.
                if (cfg.Guided) o.target = target;

                launched++; TotalLaunched++;
                if (TotalLaunched <= 6) Plugin.Log.LogInfo($"launcher {name} fired at {target.root.name} ({(tPos - origin).magnitude:0}m)");
                Sounds.Play(cfg.Sound, origin, 1f, Random.Range(0.96f, 1.04f));
                FX.Muzzle(origin, vel.normalized, 1.6f);
                if (cfg.Backblast > 0) FX.Puff(origin - vel.normalized * 1.4f, -vel.normalized * 4f, 0.5f * cfg.Backblast, new Color(0.8f, 0.78f, 0.74f, 0.6f), 6);
                if (shootEvent != null) shootEvent.Invoke();

                if (cfg.Salvo > 1 && !inSalvo) StartCoroutine(SalvoRest(self, target));
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("launcher: " + e.Message); }
        }

        /// <summary>
        /// Fires rounds 2 to Salvo, each after SalvoDelay, and re-reads the target's position every
        /// time. It stops early once the owner is missing or dead, or once the target transform is
        /// destroyed. Non-homing rounds here are lobbed without lead.
        /// </summary>
        private IEnumerator SalvoRest(Unit self, Transform tgt)
        {
            inSalvo = true;
            for (int i = 1; i < cfg.Salvo; i++)
            {
                yield return new WaitForSeconds(cfg.SalvoDelay);
                if (self == null || self.data == null || self.data.Dead || tgt == null) break;
                Transform muzzle = MuzzleT();
                // TubeOffsets[i] is in the launcher's local space. Index 0 is never read, because
                // the first round leaves from the muzzle in Attack.
                Vector3 off = cfg.TubeOffsets != null && i < cfg.TubeOffsets.Length ? cfg.TubeOffsets[i] : Vector3.zero;
                Vector3 from = (muzzle != null ? muzzle.position : transform.position + transform.forward) + transform.TransformVector(off);
                // Top-attack and guided rounds launch and home as the first round does.
                Vector3 vel = cfg.TopAttack || cfg.Guided ? HomingLaunch(from, tgt.position)
                    : Ordnance.Lob(from, tgt.position, cfg.Speed, cfg.Gravity, false);
                vel = Quaternion.Euler(Random.Range(-spread, spread), Random.Range(-spread, spread), 0) * vel;
                Ordnance o = Ordnance.Spawn(cfg.Visual, from + vel.normalized * 0.3f, vel, self.Team, self);
                o.gravity = cfg.Gravity;
                if (cfg.Guided) o.target = tgt;
                launched++; TotalLaunched++;
                Sounds.Play(cfg.Sound, from, 0.9f, Random.Range(0.95f, 1.05f));
                FX.Muzzle(from, vel.normalized, 1.2f);
                if (cfg.Backblast > 0) FX.Puff(from - vel.normalized * 1.2f, -vel.normalized * 3f, 0.4f * cfg.Backblast, new Color(0.8f, 0.78f, 0.74f, 0.6f), 4);
            }
            inSalvo = false;
        }

        /// <summary>
        /// Launch velocity of a top-attack or guided round. Top-attack climbs at a fixed 20 degrees
        /// along the flat bearing to the target, whatever the height difference; guided flies
        /// straight at a point 1 m above it.
        /// </summary>
        private Vector3 HomingLaunch(Vector3 from, Vector3 tPos)
        {
            if (!cfg.TopAttack) return (tPos + Vector3.up * 1.0f - from).normalized * cfg.Speed;
            Vector3 flat = tPos - from; flat.y = 0;
            // At speed 50 this gives 47.0 m/s along the flat bearing and 17.1 m/s upward. A target
            // straight overhead gives a zero flat vector, which leaves only the 17.1 m/s upward
            // part.
            return (flat.normalized * Mathf.Cos(20f * Mathf.Deg2Rad) + Vector3.up * Mathf.Sin(20f * Mathf.Deg2Rad)) * cfg.Speed;
        }

        private void Diag(string why) { if (diags++ < 8) Plugin.Log.LogWarning("launcher " + name + " did not fire: " + why); }

        /// <summary>
        /// Finds the owner unit by three lookups in turn. It tries the weapon's connected data
        /// first, ignoring any exception from that getter. It then looks for a Unit among the
        /// weapon's parents, and finally for any Unit under its root.
        /// </summary>
        public static Unit Owner(Weapon w)
        {
            if (w == null) return null;
            DataHandler dh = null; try { dh = w.connectedData; } catch { }
            if (dh != null && dh.unit != null) return dh.unit;
            Unit u = w.GetComponentInParent<Unit>();
            if (u == null) u = w.transform.root.GetComponentInChildren<Unit>();
            return u;
        }

        /// <summary>
        /// Caches the first ShootPosition found among the children, inactive ones included. While
        /// none exists, the search repeats on every call.
        /// </summary>
        private Transform MuzzleT()
        {
            if (muzzleCache == null)
            {
                ShootPosition sp = GetComponentInChildren<ShootPosition>(true);
                if (sp != null) muzzleCache = sp.transform;
            }
            return muzzleCache;
        }
    }
}
