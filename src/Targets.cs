/*
 * Static helpers for finding enemies, shared by weapons and zombies. Units returns a snapshot of
 * every Unit that is refreshed at most every 0.35 s. Hull and IsAir store their per-unit answers
 * by instance ID, so repeated scans stay cheap. Pick, PickVehicle and Nearest each loop over that
 * snapshot, skipping dead units and the caller's own team; they differ in how they score the
 * candidates.
 */
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace ModernWarfare
{
    public static class Targets
    {
        public static Unit[] Units()
        {
            // Refreshes when the snapshot is more than 0.35 s old, or when Time.time is earlier
            // than the stamp. The initial stamp of -10 forces a refresh on the first call.
            if (Time.time - stamp > 0.35f || Time.time < stamp)
            {
                cache = Object.FindObjectsOfType<Unit>();
                stamp = Time.time;
            }
            return cache;
        }

        public static ArmoredHull Hull(Unit u)
        {
            if (u == null) return null;
            ArmoredHull h;
            int id = u.GetInstanceID();
            // Null results are cached too. A cached null, or a hull that has since been destroyed,
            // is searched again only once the table holds more than 2000 entries.
            if (!hulls.TryGetValue(id, out h) || (h == null && hulls.Count > 2000))
            {
                h = u.GetComponentInChildren<ArmoredHull>();
                hulls[id] = h;
            }
            return h;
        }

        public static bool Alive(Unit u) { return u != null && u.data != null && !u.data.Dead && u.data.mainRig != null; }

        public static bool IsAir(Unit u)
        {
            if (u == null) return false;
            bool res;
            int id = u.GetInstanceID();
            if (!air.TryGetValue(id, out res))
            {
                ArmoredHull h = Hull(u);
                res = (h != null && h.IsAircraft) || u.GetComponentInChildren<HeliFlight>() != null || u.GetComponentInChildren<JetStrike>() != null;
                // The table is emptied wholesale past 4000 entries; otherwise a unit's answer is
                // fixed at its first lookup.
                if (air.Count > 4000) air.Clear();
                air[id] = res;
            }
            return res;
        }

        public static bool IsVehicle(Unit u)
        {
            return Hull(u) != null || IsAir(u);
        }

        public static Vector3 Pos(Unit u) { return u.data != null && u.data.mainRig != null ? u.data.mainRig.position : u.transform.position; }

        // Best-scored living enemy within range. airOnly restricts to aircraft.
        public static Transform Pick(Unit self, Vector3 from, float range, bool airOnly, bool preferVehicles, Rigidbody suggested)
        {
            Transform best = null; float bestScore = float.MaxValue;
            foreach (Unit u in Units())
            {
                if (!Alive(u) || u.Team == self.Team) continue;
                Vector3 p = Pos(u);
                float d = Vector3.Distance(from, p);
                if (d > range) continue;
                bool air = IsAir(u), veh = IsVehicle(u);
                if (airOnly && !air) continue;
                if (!airOnly && air && preferVehicles) continue; // ground guns leave planes for AA
                // With preferVehicles, a tank at 80 m scores 20 while a soldier at 10 m scores 35,
                // so the tank wins. Otherwise the score is the plain distance.
                float score = d;
                if (preferVehicles && veh) score *= 0.25f;
                if (preferVehicles && !veh) score += 25f;
                if (score < bestScore) { bestScore = score; best = u.data.mainRig.transform; }
            }
            // The suggested rigidbody is used only when nothing scored and airOnly is off.
            if (best == null && !airOnly && suggested != null) best = suggested.transform;
            return best;
        }

        public static Transform PickVehicle(Unit self, Vector3 from, float range, bool air)
        {
            // Starting the best score at range keeps only units strictly closer than range. The
            // result is the nearest match, not a scored one.
            Transform best = null; float bestScore = range;
            foreach (Unit u in Units())
            {
                if (!Alive(u) || u.Team == self.Team) continue;
                if (!IsVehicle(u)) continue;
                if (IsAir(u) != air) continue;
                float d = Vector3.Distance(from, Pos(u));
                if (d < bestScore) { bestScore = d; best = u.data.mainRig.transform; }
            }
            return best;
        }

        public static Unit Nearest(Unit self, Vector3 from, float range, System.Func<Unit, bool> filter = null)
        {
            Unit best = null; float bestScore = range;
            foreach (Unit u in Units())
            {
                if (!Alive(u) || u.Team == self.Team) continue;
                if (filter != null && !filter(u)) continue;
                float d = Vector3.Distance(from, Pos(u));
                if (d < bestScore) { bestScore = d; best = u; }
            }
            return best;
        }

        private static Unit[] cache = new Unit[0];
        private static float stamp = -10;
        private static readonly Dictionary<int, ArmoredHull> hulls = new Dictionary<int, ArmoredHull>();
        private static readonly Dictionary<int, bool> air = new Dictionary<int, bool>();
    }
}
