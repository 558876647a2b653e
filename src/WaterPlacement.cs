using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.UnitPlacement;

namespace ModernWarfare
{
    /// <summary>Keeps landing craft placeable on the water surface. While a naval unit is held, the
    /// brush's PlacementCursor masks are swapped so the water layers count as placeable, and a flat
    /// collider is shown at the water level; Water.OnTriggerStay is skipped for boats and for troops
    /// that are seated, dismounting or wading ashore.</summary>
    public static class WaterPlacement
    {
        static PlacementCursor cursor;
        static LayerMask origPrimary, origInvalid;
        static bool swapped;
        static int waterLayers;                      // collider layers the game's own Water components use
        /// <summary>
        /// Per root instance id, whether that hierarchy holds a boat component.
        /// </summary>
        static readonly Dictionary<int, bool> boatRoots = new Dictionary<int, bool>();
        static int scanScene = int.MinValue;         // Water components belong to scenes: rescan per scene
        public static int WaterHitsAllowed;          // diag: times the cursor masks were swapped
        public static int Spared;                    // diag: troops kept off the surface rather than parked

        // units that may be placed on the water surface
        public static readonly HashSet<UnitBlueprint> Naval = new HashSet<UnitBlueprint>();
        public static int SurfaceShown;
        private class SurfaceWatch : MonoBehaviour
        {
            // hides the surface once a battle runs or it has not been refreshed for a moment
            void Update()
            {
                // The surface stays only outside battle and within 0.4 s of its last refresh. A
                // lastShown ahead of the clock also hides it.
                if (!Battle.Active && Time.unscaledTime - lastShown <= 0.4f && Time.unscaledTime >= lastShown)
                    return;
                gameObject.SetActive(false);
            }
        }
        static GameObject surface;
        static float lastShown;

        public static void Patch(Harmony h)
        {
            MethodInfo u = AccessTools.Method(typeof(UnitPlacementBrush), "Update");
            if (u != null) h.Patch(u, prefix: new HarmonyMethod(typeof(WaterPlacement), nameof(Update_Prefix)));
            else Plugin.Log.LogWarning("UnitPlacementBrush.Update not found");
            MethodInfo s = AccessTools.Method(typeof(global::Water), "OnTriggerStay");
            if (s != null) h.Patch(s, prefix: new HarmonyMethod(typeof(WaterPlacement), nameof(Stay_Prefix)));
            else Plugin.Log.LogWarning("Water.OnTriggerStay not found");
        }

        /// <summary>
        /// Scanned once per active-scene handle. A result of 0 is cached too, so Water objects
        /// appearing later in the same scene are not seen until the scene changes.
        /// </summary>
        public static int Layers()
        {
            int sc = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
            if (sc == scanScene) return waterLayers;
            scanScene = sc;
            waterLayers = 0;
            try
            {
                foreach (global::Water w in UnityEngine.Object.FindObjectsOfType<global::Water>())
                    foreach (Collider c in w.GetComponentsInChildren<Collider>(true))
                        waterLayers |= 1 << c.gameObject.layer;
            }
            catch (Exception e) { Plugin.Log.LogWarning("water layers: " + e.Message); }
            if (waterLayers != 0) Plugin.Log.LogInfo("water layer mask " + waterLayers);
            return waterLayers;
        }

        public static void HideSurface()
        {
            if (surface != null && surface.activeSelf) surface.SetActive(false);
        }

        // derived from the cursor, never hard-coded
        static int PlaceableLayer(PlacementCursor c)
        {
            // Lowest layer the cursor accepts as a primary hit that is neither invalid nor a unit
            // layer. For example, free = 0b1010 gives layer 1, and no free bit gives 0.
            int free = c.PrimaryActionMask.value & ~c.InvalidUnitPlacementMask.value & ~c.UnitMask.value;
            for (int l = 0; l < 32; l++)
                if ((free & (1 << l)) != 0) return l;
            return 0;
        }

        static void ShowSurface(PlacementCursor c)
        {
            float level;
            if (!Water.Level(out level)) { HideSurface(); return; }
            if (surface == null)
            {
                surface = new GameObject("MW_WaterSurfacePlacement");
                BoxCollider bc = surface.AddComponent<BoxCollider>();
                // A 6000 x 6000 slab centred on the origin, so there is no surface beyond ±3000 on
                // x or z.
                bc.size = new Vector3(6000f, 0.2f, 6000f);
                UnityEngine.Object.DontDestroyOnLoad(surface);
            }
            surface.layer = PlaceableLayer(c);
            // The centre sits at level + 0.2 with a half-thickness of 0.1, so the top is 0.3 above
            // the water.
            surface.transform.position = new Vector3(0f, level + 0.2f, 0f);
            lastShown = Time.unscaledTime;
            // Added only once. It hides the surface as soon as ShowSurface stops refreshing
            // lastShown.
            if (surface.GetComponent<SurfaceWatch>() == null) surface.AddComponent<SurfaceWatch>();
            if (!surface.activeSelf) { surface.SetActive(true); SurfaceShown++; }
        }

        static void Update_Prefix(UnitPlacementBrush __instance)
        {
            try
            {
                PlacementCursor c = __instance.Cursor;
                if (c == null) return;
                // Swap state is tracked for one cursor at a time, and a new cursor starts
                // unswapped.
                if (c != cursor) { cursor = c; swapped = false; }
                UnitBlueprint held = __instance.UnitToSpawn;
                bool onWater = held != null && Naval.Contains(held) && !Battle.Active;
                if (onWater) ShowSurface(c); else HideSurface();
                int water = onWater ? Layers() : 0;
                if (onWater && water != 0 && !swapped)
                {
                    // The swapped guard ensures the saved masks are the unswapped ones, so
                    // restoring returns the exact earlier values.
                    origPrimary = c.PrimaryActionMask;
                    origInvalid = c.InvalidUnitPlacementMask;
                    // Water leaves the invalid mask and joins the primary mask, so a hit on water
                    // counts as a placeable surface.
                    c.InvalidUnitPlacementMask = new LayerMask { value = origInvalid.value & ~water };
                    c.PrimaryActionMask = new LayerMask { value = origPrimary.value | water };
                    swapped = true;
                    WaterHitsAllowed++;
                }
                else if ((!onWater || water == 0) && swapped)
                {
                    c.PrimaryActionMask = origPrimary;
                    c.InvalidUnitPlacementMask = origInvalid;
                    swapped = false;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("water placement: " + e.Message); }
        }

        static bool Stay_Prefix(Collider other)
        {
            if (other == null) return true;
            Transform root = other.transform.root;
            // The cache is dropped entirely above 4000 entries.
            int id = root.GetInstanceID();
            bool boat;
            if (!boatRoots.TryGetValue(id, out boat))
            {
                boat = root.GetComponentInChildren<BoatDrive>() != null
                    || root.GetComponentInChildren<AmphibShip>() != null;
                if (boatRoots.Count > 4000) boatRoots.Clear();   // stale transforms: drop, don't leak
                boatRoots[id] = boat;
            }
            // Returning false skips Water.OnTriggerStay for this collider.
            if (boat) return false;                        // crafts keep their own draft
            // seated or dismounting troops are not in the water
            if (root.GetComponent<SeatPose>() != null || root.GetComponent<Dismount>() != null)
            { Spared++; return false; }
            WadeAshore shore = root.GetComponent<WadeAshore>();
            // until is compared against scaled Time.time, so it is measured in game time.
            if (shore != null && Time.time < shore.until)  // still wading ashore
            { Spared++; return false; }
            return true;
        }
    }

    public class WadeAshore : MonoBehaviour { public float until; }
}
