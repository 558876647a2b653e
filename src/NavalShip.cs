/*
 * Keeps one ship per team in a static dictionary. For returns the registered ship or, if the
 * n_ddg1 asset exists, builds one 240 m from the friendly centre along awayDir. Register lets a
 * ship placed in the scene take that role instead. The helipad is the ship's child named Helipad,
 * and Claim and Release hand it to one HeliFlight at a time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
#pragma warning disable CS0618

namespace ModernWarfare
{
    /// <summary>One side's ship, built from five hull sections, with a helipad that one helicopter
    /// at a time may claim.</summary>
    public class NavalShip : MonoBehaviour
    {
        /// <summary>
        /// Entries outlive a battle; a destroyed ship compares equal to null, so For builds a
        /// replacement.
        /// </summary>
        static readonly Dictionary<Landfall.TABS.Team, NavalShip> ships = new Dictionary<Landfall.TABS.Team, NavalShip>();
        /// <summary>
        /// Z offsets of the five hull sections in the asset's frame, before the 180° turn.
        /// </summary>
        static readonly float[] sectionZ = { -85f, -45f, 0f, 45f, 80f };
        /// <summary>
        /// Pad position in the asset's frame, turned by the same matrix as the hull.
        /// </summary>
        static readonly Vector3 padArma = new Vector3(0f, 8.76f, 79.4f);

        HeliFlight owner;
        Transform pad;
        public bool placed;

        public static int Built;

        void Start()
        {
            // A placed ship takes its pad from its own hierarchy.
            if (placed && pad == null) pad = Ext.FindDeep(transform, "Helipad");
        }

        /// <summary>Makes an existing ship its team's ship.</summary>
        public static void Register(Landfall.TABS.Team team, NavalShip s)
        {
            if (s == null) return;
            if (s.pad == null) s.pad = Ext.FindDeep(s.transform, "Helipad");
            ships[team] = s;
        }

        public Vector3 Pad { get { return pad != null ? pad.position : transform.position; } }
        public Vector3 Center { get { return transform.position; } }
        public float Heading { get { return transform.eulerAngles.y; } }

        public static NavalShip For(Landfall.TABS.Team team, Vector3 friendlyCenter, Vector3 awayDir)
        {
            NavalShip s;
            if (ships.TryGetValue(team, out s) && s != null) return s;
            if (!AssetLib.Has("n_ddg1")) return null;
            awayDir.y = 0f;
            // A zero direction falls back to world back.
            if (awayDir.sqrMagnitude < 0.01f) awayDir = Vector3.back;
            awayDir.Normalize();
            Vector3 p = friendlyCenter + awayDir * 240f;
            p.y = Battle.GroundY(p, friendlyCenter.y) - 0.6f;
            var go = new GameObject("MW_Ship_" + team);
            go.transform.position = p;
            // The bow points across awayDir, so the ship lies side-on to the friendly army.
            go.transform.rotation = Quaternion.LookRotation(Vector3.Cross(Vector3.up, awayDir));
            s = go.AddComponent<NavalShip>();
            s.Build();
            ships[team] = s;
            Built++;
            Plugin.Log.LogInfo("naval ship for " + team + " at " + p.ToString("F0"));
            return s;
        }

        void Build()
        {
            var toWorld = Matrix4x4.Rotate(Quaternion.Euler(0, 180f, 0));
            for (int i = 0; i < 5; i++)
            {
                var m = AssetLib.Load(i == 0 ? "n_ddg1"
                    : i == 1 ? "n_ddg2" : i == 2 ? "n_ddg3" : i == 3 ? "n_ddg4" : "n_ddg5");
                // A missing section is skipped, leaving a gap rather than failing.
                if (m == null) continue;
                Material[] mats;
                var mesh = AssetLib.Build(m, toWorld * Matrix4x4.Translate(new Vector3(0, -0.65f, sectionZ[i])), out mats);
                var g = new GameObject("Hull" + (i + 1));
                g.transform.SetParent(transform, false);
                g.AddComponent<MeshFilter>().sharedMesh = mesh;
                g.AddComponent<MeshRenderer>().sharedMaterials = mats;
            }
            pad = new GameObject("Helipad").transform;
            pad.SetParent(transform, false);
            pad.localPosition = toWorld.MultiplyPoint3x4(padArma) + Vector3.up * 0.1f;
        }

        public bool Claim(HeliFlight h)
        {
            if (owner == h) return true;
            // The pad changes hands when the owner is gone, disabled, or in any phase other than
            // toship or onpad.
            if (owner == null || !owner.isActiveAndEnabled ||
                (owner.Phase != "toship" && owner.Phase != "onpad"))
            {
                owner = h;
                return true;
            }
            return false;
        }

        public void Release(HeliFlight h)
        {
            // Only the current owner can free the pad.
            if (owner == h) owner = null;
        }
    }
}
