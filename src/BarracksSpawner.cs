/*
 * Spawns friendly infantry at a fixed interval beside a landmark unit, on the side facing the mean
 * position of living enemies. Each timer tick prunes dead spawns, picks a role from a fixed cycle
 * and places the unit just outside the FortStatic bounds, or an 8 m box when none is ready. Output
 * pauses at maxAlive living spawns and ends at maxTotal.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using TFBGames;
using UnityEngine;

namespace ModernWarfare
{
    // Periodically produces friendly units at an existing landmark,
    // bounded so a defended base still has to be assaulted.
    public class BarracksSpawner : MonoBehaviour
    {
        public string rifleman;
        public string gunner;
        public string marksman;
        public float interval = 14f;
        public int maxAlive = 8;
        public int maxTotal = 16;

        private Unit unit;
        private readonly List<Unit> alive = new List<Unit>();
        private float t;
        private int made;
        public static int Spawned;

        private void Awake()
        {
            CloneFix.Fix(this);
        }

        private void Start()
        {
            unit = GetComponentInParent<Unit>();
            // With the default 14 s interval the first unit appears after 7 s.
            t = interval * 0.5f;
        }

        /// <summary>
        /// Indexed by made % 6, giving three riflemen, two gunners and one marksman per six spawns;
        /// a role with an empty blueprint name falls back to rifleman.
        /// </summary>
        private static readonly int[] Cycle = { 0, 1, 0, 2, 0, 1 }; // mostly riflemen

        private void Update()
        {
            if (unit == null || !Battle.Active || made >= maxTotal) return;
            t -= Time.deltaTime;
            if (t > 0) return;
            t = interval;

            alive.RemoveAll(u => !Targets.Alive(u));
            if (alive.Count >= maxAlive) return;

            int role = Cycle[made % Cycle.Length];
            string bp = (role == 1 && !string.IsNullOrEmpty(gunner)) ? gunner
                      : (role == 2 && !string.IsNullOrEmpty(marksman)) ? marksman : rifleman;
            UnitBlueprint bpu;
            if (bp == null || !Units.All.TryGetValue(bp, out bpu) || bpu == null) return;

            FortStatic f = GetComponent<FortStatic>();
            Bounds b = (f != null && f.ready) ? f.bounds
                     : new Bounds(transform.position, Vector3.one * 8f);

            Vector3 dir = EnemyDir(b.center);
            // Distance from the centre to the box edge along dir, plus 1.8 m; for example dir
            // (1,0,0) with an x extent of 4 gives 5.8.
            float half = Mathf.Abs(dir.x) * b.extents.x + Mathf.Abs(dir.z) * b.extents.z + 1.8f;
            // The sideways offset cycles through -1.2, 0 and +1.2 m, so consecutive spawns do not
            // stack on one spot.
            Vector3 pos = b.center + dir * half
                        + Vector3.Cross(Vector3.up, dir) * (made % 3 - 1) * 1.2f;
            pos.y = Battle.GroundY(pos, b.center.y) + 0.6f;

            try
            {
                GameObject[] spawned = bpu.Spawn(pos, Quaternion.LookRotation(dir),
                    unit.Team, 1f, default(UnitPoolInfo?));
                Unit u = spawned != null && spawned.Length > 0 && spawned[0] != null
                    ? spawned[0].GetComponent<Unit>() : null;
                if (u != null)
                {
                    alive.Add(u);
                    made++;
                    Spawned++;
                    FX.Puff(pos, Vector3.up, 0.5f, new Color(0.75f, 0.72f, 0.65f, 0.4f), 3);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("barracks spawn: " + e.Message); made++; }
        }

        private Vector3 EnemyDir(Vector3 from)
        {
            Vector3 avg = Vector3.zero; int n = 0;
            foreach (Unit u in Targets.Units())
                if (Targets.Alive(u) && u.Team != unit.Team) { avg += Targets.Pos(u); n++; }
            // With no living enemies the landmark's own forward is used; a near-zero horizontal
            // result falls back to world forward.
            Vector3 d = n > 0 ? avg / n - from : transform.forward;
            d.y = 0;
            return d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward;
        }
    }
}
