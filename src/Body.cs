/*
 * Measures the stock Humanoid_1 unit's body once and keeps the result in static state for other
 * code. Calibrate fills Bone from the unit rig and gathers the body LOD renderers. It then moves
 * each base-mesh vertex into world space through its first bone weight, building per-part bounds
 * and a skull box. If fewer than six parts come out, fixed proportions fill Bnd. B and T read the
 * maps with fallbacks, and HeadC and HeadR come from the head bounds. DumpDev writes the mesh and
 * bounds to disk, so it only has content after Calibrate has run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Landfall.TABS;
using UnityEngine;

namespace ModernWarfare
{
    /// <summary>
    /// TABS player-body geometry model: a calibrated hit mask measured once from the game's own
    /// Humanoid_1 mesh. Bone-weighted world vertices are bucketed into per-bone bounding boxes,
    /// and the skull volume above the neck joint gives the head centre and radius. When too few
    /// parts are found, hand-measured Humanoid_1 proportions are used instead.
    /// </summary>
    public static class Body
    {
        public static GameObject Humanoid;
        /// <summary>
        /// HeadC is the centre of the head bounds; HeadR is the larger of its x and z half-extents,
        /// so height does not widen the radius.
        /// </summary>
        public static Vector3 HeadC; public static float HeadR;
        /// <summary>
        /// True only when the mesh pass produced at least six part boxes; it stays false if that
        /// pass threw.
        /// </summary>
        public static bool FromMesh;
        public static Vector3[] BodyWorld;   // deformed world vertices of the idle-pose body mesh
        /// <summary>
        /// Index triples from the base mesh that point into BodyWorld, which keeps one entry per
        /// mesh vertex.
        /// </summary>
        public static int[] BodyTris;
        public static LODGroup MasterLod;

        /// <summary>Body mesh and part bounds: world-space OBJ and geometry JSON.</summary>
        public static void DumpDev(string dir)
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                if (BodyWorld != null)
                {
                    foreach (var v in BodyWorld) sb.AppendFormat(CultureInfo.InvariantCulture, "v {0} {1} {2}\n", v.x, v.y, v.z);
                    // OBJ face indices are 1-based, hence the +1; the loop stops at the last
                    // complete triple.
                    if (BodyTris != null) for (int t = 0; t + 2 < BodyTris.Length; t += 3) sb.AppendFormat("f {0} {1} {2}\n", BodyTris[t] + 1, BodyTris[t + 1] + 1, BodyTris[t + 2] + 1);
                    File.WriteAllText(Path.Combine(dir, "tabs_body.obj"), sb.ToString());
                }
                var j = new System.Text.StringBuilder("{\n");
                // Each part is written as centre xyz followed by size xyz; the closing "end" key
                // lets every entry keep its trailing comma.
                foreach (var kv in Bnd) j.AppendFormat(CultureInfo.InvariantCulture, " \"{0}\": [{1},{2},{3},{4},{5},{6}],\n", kv.Key, kv.Value.center.x, kv.Value.center.y, kv.Value.center.z, kv.Value.size.x, kv.Value.size.y, kv.Value.size.z);
                foreach (var kv in Bone) if (kv.Value != null) j.AppendFormat(CultureInfo.InvariantCulture, " \"bone_{0}\": [{1},{2},{3}],\n", kv.Key, kv.Value.position.x, kv.Value.position.y, kv.Value.position.z);
                j.Append(" \"end\": 0\n}\n");
                File.WriteAllText(Path.Combine(dir, "tabs_body.json"), j.ToString());
            }
            catch (Exception e) { Plugin.Log.LogWarning("body dump: " + e.Message); }
        }

        public static readonly Dictionary<string, Transform> Bone = new Dictionary<string, Transform>();
        public static readonly Dictionary<string, Bounds> Bnd = new Dictionary<string, Bounds>();
        /// <summary>SkinnedMeshRenderer 'TabsUnit' plus TabsUnit_LOD1..3.</summary>
        public static SkinnedMeshRenderer[] BodyLods = new SkinnedMeshRenderer[0];

        /// <summary>
        /// A missing part yields a 0.2-unit cube at the origin rather than failing, so callers
        /// always get usable bounds.
        /// </summary>
        public static Bounds B(string bone)
        { Bounds b; return Bnd.TryGetValue(bone, out b) ? b : new Bounds(Vector3.zero, Vector3.one * .2f); }
        /// <summary>
        /// Returns null for an unknown key, and can also return null when the rig field behind a
        /// known key was unassigned.
        /// </summary>
        public static Transform T(string bone) { Transform t; return Bone.TryGetValue(bone, out t) ? t : null; }

        public static void Calibrate()
        {
            // Humanoid_1 and its UnitRig must resolve; the code up to the try block has no guard,
            // so a missing unit throws here.
            Humanoid = Registry.VanillaBase("Humanoid_1");
            var rig = Humanoid.GetComponent<UnitRig>();
            Bone["head"] = rig.m_head; Bone["neck"] = rig.m_neck; Bone["torso"] = rig.m_torso; Bone["hip"] = rig.m_waist;
            Bone["armL"] = rig.m_armLeft; Bone["armR"] = rig.m_armRight; Bone["foreL"] = rig.m_wristLeft; Bone["foreR"] = rig.m_wristRight;
            Bone["thighL"] = rig.m_legLeft; Bone["thighR"] = rig.m_legRight; Bone["shinL"] = rig.m_footLeft; Bone["shinR"] = rig.m_footRight;

            // Humanoid_1 body meshes: TabsUnit (base) + TabsUnit_LOD1..3, collected in order
            // up to the first missing level.
            SkinnedMeshRenderer baseLod = null;
            // The slot index is the LOD level, parsed from the name after the 12-character
            // "TabsUnit_LOD" prefix; only levels 1 to 3 are accepted.
            var lods = new SkinnedMeshRenderer[4];
            foreach (var smr in Humanoid.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr.sharedMesh == null) continue;
                string n = smr.sharedMesh.name;
                if (n == "TabsUnit") { baseLod = smr; lods[0] = smr; }
                else if (n.StartsWith("TabsUnit_LOD") && int.TryParse(n.Substring(12), out int idx)
                         && idx > 0 && idx < 4) lods[idx] = smr;
            }
            var list = new List<SkinnedMeshRenderer>();
            // Collection stops at the first empty slot, e.g. base, LOD1 and LOD3 yields two
            // renderers and drops LOD3.
            foreach (var smr in lods) { if (smr == null) break; list.Add(smr); }
            BodyLods = list.ToArray();
            MasterLod = Humanoid.GetComponentInChildren<LODGroup>(true);

            // --- Geometry from the game's own mesh ---
            try
            {
                if (baseLod != null)
                {
                    var mesh = baseLod.sharedMesh; var vs = mesh.vertices; var bw = mesh.boneWeights;
                    var binds = mesh.bindposes; var bones = baseLod.bones;
                    // Skinning needs one bone weight per vertex; otherwise the mesh pass is
                    // skipped and the fallback proportions apply.
                    if (vs.Length > 0 && bw.Length == vs.Length)
                    {
                        // bone -> part name; the first part key seen for a bone wins
                        var byBone = new Dictionary<Transform, string>();
                        // When two keys share one transform, only the key enumerated first claims
                        // that bone's vertices.
                        foreach (var kv in Bone) if (kv.Value != null && !byBone.ContainsKey(kv.Value)) byBone[kv.Value] = kv.Key;
                        var acc = new Dictionary<string, Bounds>();
                        // The 1.70 fallback applies only when the rig left the neck unassigned;
                        // the key itself always exists after the assignments above.
                        float neckY = Bone["neck"] != null ? Bone["neck"].position.y : 1.70f;
                        bool headSeen = false; Bounds headB = default;
                        var world = new List<Vector3>();
                        for (int i = 0; i < vs.Length; i++)
                        {
                            // Only the first influence is used, so each vertex is placed rigidly:
                            // the bindpose takes it to bone space and the bone's world matrix
                            // places it in the current pose.
                            int bi = bw[i].boneIndex0;
                            bool weighted = bi >= 0 && bi < bones.Length && bones[bi] != null;
                            // Vertices without a valid bone stay in mesh space so world indices
                            // still line up with BodyTris.
                            var pw = weighted ? bones[bi].localToWorldMatrix.MultiplyPoint3x4(binds[bi].MultiplyPoint3x4(vs[i]))
                                              : vs[i];
                            world.Add(pw);
                            if (weighted)
                            {
                                // skull volume: central, above the neck joint
                                if (pw.y > neckY + 0.04f && Mathf.Abs(pw.x) < 0.35f)
                                {
                                    if (!headSeen) { headB = new Bounds(pw, Vector3.zero); headSeen = true; }
                                    else headB.Encapsulate(pw);
                                }
                                // Part boxes use only vertices whose first weight is at least 0.5,
                                // which keeps blended joint vertices out of neighbouring parts.
                                if (bw[i].weight0 >= 0.5f && byBone.TryGetValue(bones[bi], out string part))
                                {
                                    // Bounds is a struct, so the grown copy has to be stored back
                                    // into the dictionary.
                                    if (acc.TryGetValue(part, out Bounds b)) { b.Encapsulate(pw); acc[part] = b; }
                                    else acc[part] = new Bounds(pw, Vector3.zero);
                                }
                            }
                        }
                        foreach (var kv in acc) Bnd[kv.Key] = kv.Value;
                        // The skull box replaces any box gathered from the head bone's own
                        // vertices.
                        if (headSeen) Bnd["head"] = headB;
                        FromMesh = acc.Count >= 6;
                        BodyWorld = world.ToArray(); BodyTris = mesh.triangles;
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("body mesh calibration failed: " + e.Message); }

            // The fallback covers only the left limbs plus head, torso and hip; right-side parts
            // keep mesh values if any, else B's default cube.
            if (!FromMesh)   // hand-measured Humanoid_1 proportions
            {
                Bnd["head"] = new Bounds(new Vector3(0f, 1.93f, .03f), new Vector3(.42f, .44f, .42f));
                Bnd["torso"] = new Bounds(new Vector3(0f, 1.47f, 0f), new Vector3(.50f, .50f, .34f));
                Bnd["hip"] = new Bounds(new Vector3(0f, 1.10f, -.03f), new Vector3(.46f, .26f, .32f));
                Bnd["armL"] = new Bounds(new Vector3(-.42f, 1.61f, -.02f), new Vector3(.52f, .16f, .16f));
                Bnd["foreL"] = new Bounds(new Vector3(-.98f, 1.60f, -.02f), new Vector3(.50f, .16f, .16f));
                Bnd["thighL"] = new Bounds(new Vector3(-.10f, .78f, -.02f), new Vector3(.20f, .50f, .20f));
                Bnd["shinL"] = new Bounds(new Vector3(-.16f, .30f, .00f), new Vector3(.18f, .60f, .26f));
            }

            var hb = B("head");
            // With the fallback head, size (.42, .44, .42) gives HeadC (0, 1.93, .03) and HeadR
            // .21.
            HeadC = hb.center; HeadR = Mathf.Max(hb.extents.x, hb.extents.z);
            Plugin.Log.LogInfo(string.Format("Body calibrated (mesh={0}) head c={1} r={2:0.000} torso={3} hip={4} shin={5} fore={6}",
                FromMesh, HeadC.ToString("F3"), HeadR, B("torso").ToString("F3"), B("hip").ToString("F3"), B("shinL").ToString("F3"), B("foreL").ToString("F3")));
            // Logs each assigned bone's world position, rotation and scale for comparison against
            // the measured bounds.
            foreach (var kv in Bone) if (kv.Value != null) Plugin.Log.LogInfo("  bone " + kv.Key + " " + kv.Value.name
                + " pos=" + kv.Value.position.ToString("F3")
                + " rot=" + kv.Value.rotation.eulerAngles.ToString("F1")
                + " scale=" + kv.Value.lossyScale.ToString("F3"));
        }
    }
}
