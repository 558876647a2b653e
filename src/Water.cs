/*
 * Finds the scene's water height and the ground under a point, and drives an amphibious ship.
 * Water.Level caches Scan's result per scene and rescans after 60 s of unscaled time. Bed raycasts
 * down for the highest static hit that is neither a unit nor water, and At combines the two into a
 * depth test. AmphibShip holds its unit on the surface and decides once per battle between boats
 * and helicopters. It then spawns waves on a timer.
 */
using System;
using UnityEngine;

namespace ModernWarfare
{
    /// <summary>Finds the water surface on the loaded scene.</summary>
    public static class Water
    {
        static bool has;
        static float level;
        /// <summary>
        /// Both sentinels make the first call scan.
        /// </summary>
        static int scene = int.MinValue;
        static float scannedAt = -999f;
        public static int Scans;

        public static bool Level(out float y)
        {
            int h = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
            // A clock that has gone back past the last scan also forces a rescan.
            if (h != scene || Time.unscaledTime - scannedAt > 60f || Time.unscaledTime < scannedAt)
            {
                Scan();
                scene = h;
                scannedAt = Time.unscaledTime;
            }
            y = level;
            return has;
        }

        static void Scan()
        {
            // Reset first, so a failed or empty scan reports no water.
            has = false;
            level = 0f;
            Scans++;
            float biggest = 0f;
            try
            {
                // A real water object first (TABS's own): its surface is one collider.
                foreach (var w in UnityEngine.Object.FindObjectsOfType<global::Water>())
                {
                    foreach (var col in w.GetComponentsInChildren<Collider>(true))
                    {
                        var b = col.bounds;
                        float area = b.size.x * b.size.z;
                        // Colliders under 20 m on either side are ignored; the largest footprint
                        // wins and its top is the surface.
                        if (b.size.x < 20f || b.size.z < 20f || area <= biggest) continue;
                        biggest = area;
                        level = b.max.y;
                        has = true;
                    }
                }
                if (has)
                {
                    Plugin.Log.LogInfo("water surface (TABS water) at y=" + level.ToString("F2"));
                    return;
                }
                // Otherwise the largest flat renderer that looks like water.
                foreach (var r in UnityEngine.Object.FindObjectsOfType<Renderer>())
                {
                    if (r == null || !r.enabled) continue;
                    // Objects with the MW_ prefix are skipped.
                    if (r.gameObject.name.StartsWith("MW_")) continue;
                    string n = r.gameObject.name.ToLowerInvariant();
                    string m = r.sharedMaterial != null ? r.sharedMaterial.name.ToLowerInvariant() : "";
                    bool wet = n.Contains("water") || n.Contains("ocean") || n.Contains("sea")
                            || m.Contains("water") || m.Contains("ocean");
                    if (!wet || n.Contains("fall") || n.Contains("bucket") || n.Contains("bottle")) continue;
                    var b = r.bounds;
                    // At least 40 m across both ways and at most 8 m thick, which rejects tall
                    // meshes.
                    if (b.size.x < 40f || b.size.z < 40f || b.size.y > 8f) continue;
                    float area = b.size.x * b.size.z;
                    if (area <= biggest) continue;
                    biggest = area;
                    level = b.max.y;
                    has = true;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("water scan: " + e.Message); }
            Plugin.Log.LogInfo(has ? "water surface at y=" + level.ToString("F2") : "no water on this map");
        }

        /// <summary>The highest static, non-water ground under a point.</summary>
        public static float Bed(Vector3 p, float fallback)
        {
            float best = float.MinValue;
            // Casts 400 m down from 80 m above p, so hits from p.y + 80 to p.y - 320 count.
            foreach (var h in Physics.RaycastAll(new Vector3(p.x, p.y + 80f, p.z), Vector3.down, 400f,
                                                 ~0, QueryTriggerInteraction.Ignore))
            {
                // Moving bodies and units are not ground.
                if (h.collider == null || h.collider.attachedRigidbody != null ||
                    h.collider.GetComponentInParent<Landfall.TABS.Unit>() != null) continue;
                string n = h.collider.gameObject.name.ToLowerInvariant();
                if (n.Contains("water") || n.Contains("ocean") || n.Contains("sea")) continue;
                if (h.point.y > best) best = h.point.y;
            }
            return best > float.MinValue ? best : fallback;
        }

        public static bool At(Vector3 p, float depth, out float surface)
        {
            if (!Level(out surface)) return false;
            // The fallback equals the surface, so no hit never counts as deep enough.
            return Bed(new Vector3(p.x, surface, p.z), surface) < surface - depth;
        }
    }

    /// <summary>An amphibious ship: keeps its hull on the water and sends waves of boats or
    /// helicopters at the enemy.</summary>
    public class AmphibShip : MonoBehaviour
    {
        Rigidbody rb;
        Landfall.TABS.Unit unit;
        bool started;
        /// <summary>
        /// Chosen once per battle: true sends boats, false helicopters.
        /// </summary>
        bool boats;
        float t;
        int sent;

        public static int Boats, Helis, Waves;
        public string boatKey = "MarineBoat", heliKey = "UH1Y";
        public int waves = 2, perWave = 2;
        /// <summary>
        /// Wave n launches at firstWave + n × waveGap seconds: 3 s and 73 s by default.
        /// </summary>
        public float firstWave = 3f, waveGap = 70f;

        void Awake() { CloneFix.Fix(this); }

        void Start()
        {
            rb = GetComponent<Rigidbody>();
            unit = GetComponentInParent<Landfall.TABS.Unit>();
        }

        void FixedUpdate()
        {
            if (rb == null || unit == null) return;
            rb.isKinematic = true;
            if (!Battle.Active)
            {
                started = false;
                sent = 0;
                t = 0f;
                Float();
                return;
            }
            if (!started)
            {
                started = true;
                Float();
                // Makes this ship its team's ship if it has a NavalShip, so For returns it instead
                // of building one.
                NavalShip.Register(unit.Team, GetComponent<NavalShip>());
                WaterPlacement.HideSurface();
                Vector3 launch = Launch();
                float w;
                // Boats only if the key is set and known, the launch point has over 1.2 m of
                // water, and BoatRoute finds a straight course to the enemy centre that lands and
                // stays dry.
                boats = !string.IsNullOrEmpty(boatKey) && Water.At(launch, 1.2f, out w)
                     && Units.All.ContainsKey(boatKey) && BoatRoute(launch, EnemyCenter());
                Plugin.Log.LogInfo("LHD " + unit.Team + ": Marines go in by "
                                   + (boats ? "boat" : "helicopter (no beach that reaches the enemy on foot)"));
            }
            t += Time.fixedDeltaTime;
            if (sent < waves && t >= firstWave + sent * waveGap)
            {
                SendWave();
                sent++;
                Waves++;
            }
        }

        void Float()
        {
            Vector3 p = unit.transform.position;
            float surface;
            // More than 1 m of water floats the hull at the surface; otherwise it stands on the
            // ground.
            float y = Water.Level(out surface) && Water.Bed(new Vector3(p.x, surface, p.z), surface) < surface - 1f
                    ? surface : Battle.GroundY(p, p.y);
            Vector3 want = new Vector3(p.x, y, p.z);
            // Moved only when off by more than 0.1 m.
            if ((rb.position - want).sqrMagnitude > 0.01f) rb.position = want;
            rb.rotation = Quaternion.Euler(0f, rb.rotation.eulerAngles.y, 0f);
        }

        Vector3 EnemyCenter()
        {
            Vector3 sum = Vector3.zero;
            int n = 0;
            foreach (var u in Targets.Units())
            {
                // Unlike the boat, forts count here.
                if (!Targets.Alive(u) || u.Team == unit.Team || Targets.IsAir(u)) continue;
                sum += Targets.Pos(u);
                n++;
            }
            return n > 0 ? sum / n : transform.position + transform.forward * 100f;
        }

        // Which launch point a wave sets out from: the one nearer the enemy.
        Vector3 Launch()
        {
            Transform l = Ext.FindDeep(transform, "LaunchL"), r = Ext.FindDeep(transform, "LaunchR");
            // Without both launch points the ship's own position is used.
            if (l == null || r == null) return transform.position;
            Vector3 enemy = EnemyCenter();
            return (l.position - enemy).sqrMagnitude < (r.position - enemy).sqrMagnitude ? l.position : r.position;
        }

        // A route qualifies only if it reaches dry ground and stays dry beyond that.
        static bool BoatRoute(Vector3 from, Vector3 to)
        {
            float level;
            if (!Water.Level(out level)) return false;
            Vector3 d = to - from;
            d.y = 0f;
            float len = d.magnitude;
            // Targets closer than 5 m give no route.
            if (len < 5f) return false;
            d /= len;
            bool reached = false;
            // Samples every 3 m; on a 30 m line with water at samples 0–15 m and dry ground from
            // 18 m on, it qualifies, while a 1 m dip past 18 m fails it.
            for (float x = 0f; x <= len; x += 3f)
            {
                Vector3 p = from + d * x;
                float bed = Water.Bed(new Vector3(p.x, level, p.z), level - 5f);
                if (!reached)
                {
                    if (bed >= level - 0.15f) reached = true;          // out to where it is dry
                }
                else if (bed < level - 0.6f) return false;             // ...it must stay dry beyond that
            }
            return reached;                                         // and actually get there
        }

        void SendWave()
        {
            Landfall.TABS.UnitBlueprint bp;
            Vector3 enemy = EnemyCenter();
            if (boats && Units.All.TryGetValue(boatKey, out bp) && bp != null)
            {
                Vector3 start = Launch();
                Vector3 d = enemy - start;
                d.y = 0f;
                // Enemy almost on top of the launch point: the ship's facing is used.
                if (d.sqrMagnitude < 1f) d = transform.forward;
                // Boats abreast across the course, 14 m apart.
                Vector3 beam = Vector3.Cross(Vector3.up, d.normalized);
                for (int i = 0; i < perWave; i++)
                {
                    // With perWave 2 the boats sit at -7 and +7 m across the course, 6 m ahead of
                    // the launch point.
                    Vector3 p = start + beam * ((i - (perWave - 1) * 0.5f) * 14f) + d.normalized * 6f;
                    if (Spawn(bp, p, Quaternion.LookRotation(d.normalized))) Boats++;
                }
            }
            else if (Units.All.TryGetValue(heliKey, out bp) && bp != null)
            {
                for (int i = 0; i < perWave; i++)
                {
                    // Spots cycle Spot0 to Spot3 across waves: wave 1 with perWave 2 uses Spot2
                    // and Spot3.
                    Transform spot = Ext.FindDeep(transform, "Spot" + ((sent * perWave + i) % 4));
                    Vector3 p = spot != null ? spot.position : transform.position + Vector3.up * 20f;
                    Vector3 d = enemy - p;
                    d.y = 0f;
                    if (Spawn(bp, p + Vector3.up * 0.6f, Quaternion.LookRotation(d.sqrMagnitude > 1f ? d.normalized : transform.forward))) Helis++;
                }
            }
        }

        bool Spawn(Landfall.TABS.UnitBlueprint bp, Vector3 p, Quaternion rot)
        {
            try
            {
                var made = bp.Spawn(p, rot, unit.Team, 1f, default(TFBGames.UnitPoolInfo?));
                // A spawn counts only when at least one non-null unit comes back.
                return made != null && made.Length > 0 && made[0] != null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("LHD launch " + bp.name + ": " + e.Message);
                return false;
            }
        }
    }
}
