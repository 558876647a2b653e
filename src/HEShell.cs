/*
 * Attaches blast settings to a projectile and detonates them on impact. A Harmony postfix on
 * ProjectileHit.Hit(RaycastHit, float) checks each hit for this component and calls Boom.Explode
 * at the hit point with its stored radius, damage, force, penetration, sound and effect size. Make
 * adds the component to a bullet, or updates an existing one.
 */
using System;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace ModernWarfare
{
    // HE rounds: a projectile carrying its own blast parameters, detonated by a Harmony postfix on
    // ProjectileHit.Hit through the mod's explosion.
    public class HEShell : MonoBehaviour
    {
        public float radius = 2f, damage = 55f, force = 4f, penMM = 12f, fx = .6f;
        public string sound = "Shell30";
        public static int Bursts;

        void Awake()
        {
            CloneFix.Fix(this);
        }

        /// <summary>
        /// Starts far in the past so the first hit always detonates; later hits on the same
        /// component within 0.3 s are ignored.
        /// </summary>
        float lastBoom = -10f;

        public static void Patch(Harmony h)
        {
            var mi = AccessTools.Method(typeof(ProjectileHit), "Hit", new[] { typeof(RaycastHit), typeof(float) });
            if (mi == null) { Plugin.Log.LogWarning("ProjectileHit.Hit not found - no HE rounds"); return; }
            h.Patch(mi, postfix: new HarmonyMethod(typeof(HEShell), nameof(Hit_Postfix)));
        }

        static void Hit_Postfix(ProjectileHit __instance, RaycastHit sentHit)
        {
            try
            {
                if (__instance == null) return;
                var he = __instance.GetComponent<HEShell>();
                if (he == null || Time.time - he.lastBoom < 0.3f) return;
                he.lastBoom = Time.time;
                var holder = __instance.GetComponent<TeamHolder>();
                // Without a TeamHolder the blast counts as Red team with no owner.
                Team team = holder != null ? holder.team : Team.Red;
                Unit owner = holder != null && holder.spawner != null ? holder.spawner.GetComponentInParent<Unit>() : null;
                // The centre is moved 0.1 off the surface along the normal.
                Boom.Explode(sentHit.point + sentHit.normal * 0.1f, he.radius, he.damage, he.force, team, owner, he.penMM, he.sound, he.fx);
                Bursts++;
            }
            catch (Exception e) { Plugin.Log.LogWarning("HE round: " + e.Message); }
        }

        public static void Make(GameObject bullet, float radius, float damage, float fx)
        {
            if (bullet == null) return;
            // Only radius, damage and fx are set; force, penetration and sound keep their current
            // values.
            var he = bullet.GetComponent<HEShell>() ?? bullet.AddComponent<HEShell>();
            he.radius = radius; he.damage = damage; he.fx = fx;
        }
    }
}
