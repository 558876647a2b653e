/*
 * Runs after the game's placement check and can overturn a refusal. When CanPlace returned false,
 * it repeats the overlap test with the unit's placement box. It allows placement if every blocking
 * collider belongs to a fort or to a unit carrying a boardable IFV, and there is at least one such
 * hit. Patch must run first so the private brush fields are cached, and without the brush field
 * the postfix does nothing.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.UnitPlacement;

namespace ModernWarfare
{
    public static class PlacementFix
    {
        static FieldInfo fBrush, fCheckGo;
        public static int Allowed;

        public static void Patch(Harmony h)
        {
            Type b = typeof(BrushBehaviourBase);
            MethodInfo m = AccessTools.Method(b, "CanPlace");
            if (m == null) { Plugin.Log.LogWarning("BrushBehaviourBase.CanPlace not found"); return; }
            fBrush = AccessTools.Field(b, "m_unitPlacementBrush");
            fCheckGo = AccessTools.Field(b, "m_collisionCheckGameObject");
            h.Patch(m, postfix: new HarmonyMethod(typeof(PlacementFix), nameof(CanPlace_Postfix)));
        }

        /// <summary>
        /// Shared buffer for OverlapBoxNonAlloc, so only the first 64 overlaps are examined.
        /// </summary>
        static readonly Collider[] hits = new Collider[64];

        static void CanPlace_Postfix(BrushBehaviourBase __instance, Landfall.TABS.UnitBlueprint unitToSpawn,
                                     ref Vector3 position, Quaternion rotation, ref bool __result)
        {
            if (__result || unitToSpawn == null || unitToSpawn.UnitBase == null || fBrush == null) return;
            try
            {
                Unit u = unitToSpawn.UnitBase.GetComponent<Unit>();
                UnitPlacementBrush brush = fBrush.GetValue(__instance) as UnitPlacementBrush;
                if (u == null || brush == null || brush.Cursor == null) return;
                Vector3 size = u.PlacementSquare.Size;
                GameObject ignore = fCheckGo != null ? fCheckGo.GetValue(__instance) as GameObject : null;
                // The box rests on the ground at position: for a size of (2, 4, 2) it is centred 2
                // units up with half extents (1, 2, 1), rotated like the unit.
                int n = Physics.OverlapBoxNonAlloc(position + Vector3.up * size.y * 0.5f, size * 0.5f, hits,
                                                   rotation, brush.Cursor.UnitMask);
                bool sawFort = false;
                for (int i = 0; i < n; i++)
                {
                    Collider c = hits[i];
                    if (c == null) continue;
                    if (ignore != null && (c.gameObject == ignore || c.transform.IsChildOf(ignore.transform))) continue;
                    Unit other = c.GetComponentInParent<Unit>();
                    if (other != null && FortStatic.IsFort(other)) { sawFort = true; continue; }
                    if (other != null)
                    {
                        IFV veh = other.GetComponentInChildren<IFV>();
                        if (veh != null && veh.boardable) { sawFort = true; continue; }
                    }
                    // Any other blocker keeps the refusal unchanged.
                    return;
                }
                if (!sawFort) return;
                __result = true;
                // Counts each refusal that was overturned.
                Allowed++;
            }
            catch (Exception e) { Plugin.Log.LogWarning("placement fix: " + e.Message); }
        }
    }
}
