using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace ModernWarfare
{
    // Gas-mask eyes: masked soldiers get no googly eyes, so the mask
    // reads as a sealed faceplate instead of a cartoon face.
    // A Harmony postfix on GooglyEye.Start hides eyes as they appear on masked
    // blueprints, and Hide clears the ones already present when a mask goes on.
    public static class MaskEyes
    {
        // blueprint names whose units wear an eye-concealing mask
        public static readonly System.Collections.Generic.HashSet<string> Masked = new System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// Counts HideOne calls, so an eye hidden by both the postfix and Hide counts twice.
        /// </summary>
        public static int Hidden;

        public static void Patch(Harmony h)
        {
            var start = AccessTools.Method(typeof(GooglyEye), "Start");
            // Without the patch, only eyes present when Hide runs are hidden; eyes created later
            // stay visible.
            if (start == null) { Plugin.Log.LogWarning("GooglyEye.Start not found"); return; }
            h.Patch(start, postfix: new HarmonyMethod(typeof(MaskEyes), "Start_Postfix"));
        }
        private static void Start_Postfix(GooglyEye __instance)
        {
            try
            {
                var u = __instance.GetComponentInParent<Unit>();
                // The check is by blueprint name, so any unit whose blueprint is listed loses its
                // eyes as soon as they start.
                if (u == null || u.unitBlueprint == null || !Masked.Contains(u.unitBlueprint.name)) return;
                HideOne(__instance);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("mask eyes: " + e.Message); }
        }
        public static void Hide(Unit u) // late pass for eyes that spawned before the mask went on
        {
            if (u == null) return;
            foreach (var e in u.GetComponentsInChildren<GooglyEye>(true)) HideOne(e);
        }
        private static void HideOne(GooglyEye e) // turns off renderers only
        {
            // Renderers include inactive children.
            foreach (var r in e.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            Hidden++;
        }
    }
}
