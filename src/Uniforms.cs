/*
 * Builds skinned clothing and sleeve-patch props at runtime from the body mesh in Body.BodyLods.
 * Make clones a vanilla prop, asks Shell for one inflated, box-UV'd copy of the body triangles
 * inside a Region per body LOD, binds each copy to bones created under the clone's Armature by
 * catalogue name, sets LOD distances and registers the prop. Patch builds a 15x15 vertex grid
 * wrapped around the upper arm, skinned to the arm bone and cut out by texture alpha, and
 * registers it the same way. ApplyInsignia calls Patch for each unit badge and flag and adds the
 * results to listed unit blueprints. The bone catalogue is cached statically on first use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;

namespace ModernWarfare
{
    /// <summary>
    /// Runtime clothing rebuild: duplicate the body mesh's surface triangles that fall inside a region,
    /// inflate them along the averaged vertex normal, and drape the camo material over the shell with
    /// fresh cube-projection UVs. Bone weights and bind poses are copied, so the clothing follows the
    /// body rig. Arm insignia are built the same way as small skinned patches on the upper arm.
    /// </summary>
    public static class Uniforms
    {
        /// <summary>
        /// Count of uniforms Make has registered; raised only after registration succeeds.
        /// </summary>
        public static int Built;
        /// <summary>
        /// Filled on the first CatalogNames call, with either the game's list or the fallback list,
        /// and never reset.
        /// </summary>
        static List<string> catalog;
        /// <summary>
        /// Count of patches Patch has registered; ApplyInsignia logs this running total.
        /// </summary>
        public static int Patches;

        /// <summary>Bone catalogue from the game's TransformCatalog, with a built-in fallback list.</summary>
        static List<string> CatalogNames()
        {
            // The fallback is cached too, so a failed reflection lookup is never retried.
            if (catalog != null) return catalog;
            try
            {
                // The '+' is the CLR separator for a nested type name; a missing type, a missing
                // field or a value of another type all lead to the fallback list.
                Type t = typeof(Unit).Assembly.GetType("Stitcher+TransformCatalog");
                FieldInfo fi = t != null ? t.GetField("TRANSFORM_NAMES", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) : null;
                List<string> l = fi != null ? fi.GetValue(null) as List<string> : null;
                // An empty list counts as missing.
                if (l != null && l.Count > 0) { catalog = l; return catalog; }
            }
            catch { }
            // Fallback names are unprefixed, the same form Strip produces.
            catalog = new List<string>
            {
                "Armature", "Hip", "Torso", "Neck", "Head", "Leg_Left", "Leg_Right", "Knee_Left", "Knee_Right",
                "Foot_Left", "Foot_Right", "Arm_Left", "Arm_Right", "Elbow_Left", "Elbow_Right",
                "Wrist_Left", "Wrist_Right", "Hand_Left", "Hand_Right"
            };
            return catalog;
        }

        /// <summary>
        /// Removes one leading "M_", so "M_Hip" becomes "Hip" and matches the catalogue; other
        /// names pass through unchanged.
        /// </summary>
        static string Strip(string n)
        {
            return n.StartsWith("M_") ? n.Substring(2) : n;
        }

        /// <summary>Nearest catalogue ancestor. Bones that are not in the catalogue are skipped and
        /// borne by their catalogue ancestor; without one the bone maps to the hip.</summary>
        static string CatalogName(Transform b, out Transform match)
        {
            // Climbs from the bone through its parents and stops at the first name in the
            // catalogue. A bone "Finger" under "M_Hand_Left" yields "Hand_Left", with match set to
            // that parent transform.
            List<string> cat = CatalogNames();
            for (Transform c = b; c != null; c = c.parent)
            {
                string n = Strip(c.name);
                // "Armature" is skipped even though the fallback list contains it, so the rig root
                // never becomes a target bone.
                if (n != "Armature" && cat.Contains(n)) { match = c; return n; }
            }
            // A null match tells the callers to leave a newly created "Hip" bone at its default
            // local pose.
            match = null;
            return "Hip";
        }

        /// <summary>
        /// World-space box for selecting triangles by centroid: y in [YMin, YMax] and absolute x in
        /// [XMin, XMax]. The constructor does not set XMin, so it stays 0 unless assigned. Inflate
        /// is the outward offset in world units, and Tile divides world coordinates to make UVs.
        /// </summary>
        public class Region
        {
            public float YMin, YMax, XMax, Inflate;
            public float Tile;
            public float XMin;
            public Region(float yMin, float yMax, float xMax, float inflate, float tile)
            {
                YMin = yMin; YMax = yMax; XMax = xMax; Inflate = inflate; Tile = tile;
            }
        }

        /// <summary>Clothing shell: every source surface triangle whose centroid sits in the region,
        /// inflated off the surface and box-projected. Bone weights are copied so skinning matches the body.</summary>
        static Mesh Shell(SkinnedMeshRenderer body, Region r, string name)
        {
            // The source mesh is only read; the result gets new vertex, normal, UV, weight and
            // triangle arrays.
            Mesh src = body.sharedMesh;
            Vector3[] pos = src.vertices, nor = src.normals;
            BoneWeight[] bw = src.boneWeights;
            Matrix4x4[] bp = src.bindposes;
            int[] tris = src.triangles;
            Transform[] bones = body.bones;
            // One normal and one bone weight per vertex are required; otherwise null comes back,
            // and Make skips that LOD.
            if (pos == null || pos.Length == 0 || nor == null || nor.Length != pos.Length
                || bw == null || bw.Length != pos.Length) return null;

            Vector3[] world = new Vector3[pos.Length], wnor = new Vector3[pos.Length];
            Matrix4x4[] skin = new Matrix4x4[pos.Length];
            // Each vertex is posed by its first bone only, not by the weight blend. A vertex whose
            // bone index or bone is invalid falls back to the renderer's transform, so the region
            // test follows the body's pose at build time.
            for (int i = 0; i < pos.Length; i++)
            {
                int b0 = bw[i].boneIndex0;
                Matrix4x4 m = b0 >= 0 && b0 < bones.Length && b0 < bp.Length && bones[b0] != null
                    ? bones[b0].localToWorldMatrix * bp[b0] : body.transform.localToWorldMatrix;
                skin[i] = m;
                world[i] = m.MultiplyPoint3x4(pos[i]);
                wnor[i] = m.MultiplyVector(nor[i]).normalized;
            }

            // Vertices at the same position, such as copies along UV seams, share a key, so their
            // normals are summed and the inflated shell does not split open at seams.
            Dictionary<long, Vector3> acc = new Dictionary<long, Vector3>();
            long[] key = new long[pos.Length];
            for (int i = 0; i < pos.Length; i++)
            {
                Vector3 w = world[i];
                // Positions are quantised to 1/2000 unit cells: x = 0.12345 gives 246.9, which
                // rounds to 247.
                long kx = Mathf.RoundToInt(w.x * 2000), ky = Mathf.RoundToInt(w.y * 2000), kz = Mathf.RoundToInt(w.z * 2000);
                // Each axis is masked to its low 21 bits and packed into 63 bits. Negative cells
                // keep their two's-complement low bits, and cells that differ by a multiple of
                // 2^21 share a key.
                long k = (kx & 0x1FFFFFL) | ((ky & 0x1FFFFFL) << 21) | ((kz & 0x1FFFFFL) << 42);
                key[i] = k;
                Vector3 a;
                acc[k] = (acc.TryGetValue(k, out a) ? a : Vector3.zero) + wnor[i];
            }
            // Maps a source vertex index to its output index, so a vertex used by several selected
            // triangles is emitted once.
            Dictionary<int, int> remap = new Dictionary<int, int>();
            List<Vector3> vs = new List<Vector3>(), ns = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<BoneWeight> weights = new List<BoneWeight>();
            List<int> outTris = new List<int>();

            // The t + 2 bound ignores a trailing incomplete triangle.
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                // Testing the centroid keeps or drops a triangle whole, so the shell's border
                // follows the mesh's triangle edges.
                Vector3 c = (world[tris[t]] + world[tris[t + 1]] + world[tris[t + 2]]) / 3f;
                if (c.y < r.YMin || c.y > r.YMax) continue;
                if (Mathf.Abs(c.x) > r.XMax) continue;
                // With XMin at 0 this test rejects nothing.
                if (Mathf.Abs(c.x) < r.XMin) continue;
                for (int j = 0; j < 3; j++)
                {
                    int old = tris[t + j], idx;
                    if (!remap.TryGetValue(old, out idx))
                    {
                        idx = vs.Count;
                        remap[old] = idx;
                        // Unity returns a zero vector when normalising one that is near zero, so
                        // coincident vertices whose normals cancel get no offset.
                        Vector3 avg = acc[key[old]].normalized;
                        // The offset is built in world space and brought back to bind space
                        // through the inverse of the vertex's first-bone skin matrix, so after
                        // skinning it lies about Inflate units off the posed surface.
                        vs.Add(pos[old] + skin[old].inverse.MultiplyVector(avg * r.Inflate));
                        // Normals are copied from the source, not recomputed for the inflated
                        // shape.
                        ns.Add(nor[old]);
                        weights.Add(bw[old]);
                        Vector3 wp = world[old], wn = wnor[old];
                        // Cube projection: the dominant axis of the world normal picks the plane,
                        // with ties going to x and then y. Normal (0.2, 0.9, 0.3) picks y, so a
                        // point at x 0.3, z 0.1 with Tile 0.5 gets UV (0.6, 0.2).
                        float ax = Mathf.Abs(wn.x), ay = Mathf.Abs(wn.y), az = Mathf.Abs(wn.z);
                        if (ax >= ay && ax >= az) uv.Add(new Vector2(wp.z, wp.y) / r.Tile);
                        else if (ay >= az) uv.Add(new Vector2(wp.x, wp.z) / r.Tile);
                        else uv.Add(new Vector2(wp.x, wp.y) / r.Tile);
                    }
                    outTris.Add(idx);
                }
            }
            // Null when no triangle falls inside the region.
            if (outTris.Count == 0) return null;

            Mesh mesh = new Mesh();
            mesh.name = name;
            mesh.vertices = vs.ToArray();
            mesh.normals = ns.ToArray();
            mesh.uv = uv.ToArray();
            mesh.boneWeights = weights.ToArray();
            // The source bind poses are kept so the copied bone indices stay valid; the renderer's
            // bones array must be in body.bones order, which Make's remapped array keeps.
            mesh.bindposes = bp;
            mesh.triangles = outTris.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }

        // ---------- arm insignia -----------------------------------------------------------
        /// <summary>Textured sleeve patch: a 14x14 cylinder section around the upper arm, skinned
        /// entirely to the arm bone. Cells whose texture is transparent are left out; both faces are drawn.</summary>
        public static GameObject Patch(string key, string texFile, bool leftArm, float width, float height, string vanilla)
        {
            // Each missing input returns null; after the texture exists, every failure path passes
            // it to Prefabs.Kill.
            if (Body.BodyLods == null || Body.BodyLods.Length == 0 || AssetLib.Dir == null) return null;
            string file = Path.Combine(AssetLib.Dir, texFile + ".png");
            if (!File.Exists(file)) return null;
            GameObject src = Registry.VanillaProp(vanilla);
            if (src == null) return null;
            try
            {
                // LoadImage resizes the 2x2 placeholder to the PNG. Passing false for
                // markNonReadable, and Apply(true, false), keep the pixels readable for the
                // GetPixelBilinear cutout test below.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                tex.name = "mw_" + texFile;
                if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(file), false)) { Prefabs.Kill(tex); return null; }
                // Clamp keeps edge samples from wrapping to the opposite side of the image.
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Trilinear;
                tex.Apply(true, false);

                SkinnedMeshRenderer body = Body.BodyLods[0];
                Transform root = Body.Humanoid.transform;
                Transform shoulder = Ext.FindDeep(root, leftArm ? "Arm_Left" : "Arm_Right");
                Transform fore = Body.T(leftArm ? "foreL" : "foreR");
                if (shoulder == null || fore == null) { Prefabs.Kill(tex); return null; }
                // The arm axis runs from the shoulder to the forearm transform. Up is world up
                // with its component along the axis removed, side is their cross product, and side
                // is flipped to agree with the root's forward direction.
                Vector3 top = shoulder.position, bottom = fore.position;
                Vector3 axis = (bottom - top).normalized;
                Vector3 up = Vector3.up - axis * Vector3.Dot(Vector3.up, axis);
                up.Normalize();
                Vector3 side = Vector3.Cross(axis, up);
                if (Vector3.Dot(side, root.forward) < 0f) side = -side;
                float len = Vector3.Distance(top, bottom);

                Mesh mesh = body.sharedMesh;
                Vector3[] pos = mesh.vertices;
                BoneWeight[] bw = mesh.boneWeights;
                Matrix4x4[] bp = mesh.bindposes;
                Transform[] bones = body.bones;

                // Arm radius: furthest body vertex above the arm axis between 20 % and 60 % of its length.
                float radius = 0f;
                // Estimates how far the arm's top surface sits above the axis. Only vertices
                // between 20 % and 60 % along the axis and within 0.035 of the up-axis plane
                // count, and the largest offset along up wins.
                for (int i = 0; i < pos.Length; i++)
                {
                    int b0 = bw[i].boneIndex0;
                    if (b0 < 0 || b0 >= bones.Length || bones[b0] == null) continue;
                    Vector3 w = (bones[b0].localToWorldMatrix * bp[b0]).MultiplyPoint3x4(pos[i]);
                    float along = Vector3.Dot(w - top, axis) / len;
                    if (along < 0.2f || along > 0.6f) continue;
                    Vector3 off = w - (top + axis * along * len);
                    if (Mathf.Abs(Vector3.Dot(off, side)) > 0.035f) continue;
                    radius = Mathf.Max(radius, Vector3.Dot(off, up));
                }
                // A result outside 0.02 to 0.2 is replaced with 0.065; the patch floats 0.022
                // above the chosen radius.
                if (radius < 0.02f || radius > 0.2f) radius = 0.065f;
                float shellR = radius + 0.022f;

                int armBone = -1;
                string armName = leftArm ? "Arm_Left" : "Arm_Right";
                // Takes the first body bone whose catalogue name is the arm's, so every patch
                // vertex is weighted to that single bone.
                for (int i = 0; i < bones.Length && armBone < 0; i++)
                {
                    Transform match;
                    if (bones[i] != null && CatalogName(bones[i], out match) == armName) armBone = i;
                }
                if (armBone < 0) { Prefabs.Kill(tex); return null; }

                // Takes world points into the arm bone's bind space, so with full weight on that
                // bone the skinned patch sits at these world positions in the current pose.
                Matrix4x4 toBind = (bones[armBone].localToWorldMatrix * bp[armBone]).inverse;
                // Half the patch's angle in radians, from arc length over radius. Width 0.085 at
                // shellR 0.087 gives about 0.49, a total spread of about 56 degrees.
                float arc = width * 0.5f / shellR;
                // Reverses the direction u runs around the arm on the left side.
                float flip = leftArm ? -1f : 1f;
                // The patch centre sits 36 % of the way from shoulder to forearm. Row v = 1, which
                // samples the top of the image, lands nearest the shoulder.
                float centre = len * 0.36f;
                List<Vector3> vs = new List<Vector3>(), ns = new List<Vector3>();
                List<Vector2> uv = new List<Vector2>();
                List<BoneWeight> weights = new List<BoneWeight>();
                // 15 rows of 15 vertices make 225 vertices and 14x14 cells.
                for (int row = 0; row <= 14; row++)
                {
                    for (int col = 0; col <= 14; col++)
                    {
                        float u = col / 14f, v = row / 14f;
                        float along = centre + (0.5f - v) * height;
                        float ang = (u - 0.5f) * 2f * arc * flip;
                        Vector3 dir = up * Mathf.Cos(ang) + side * Mathf.Sin(ang);
                        Vector3 p = top + axis * along + dir * shellR;
                        vs.Add(toBind.MultiplyPoint3x4(p));
                        ns.Add(toBind.MultiplyVector(dir).normalized);
                        uv.Add(new Vector2(u, v));
                        BoneWeight one = new BoneWeight();
                        one.boneIndex0 = armBone;
                        one.weight0 = 1f;
                        weights.Add(one);
                    }
                }
                List<int> tris = new List<int>();
                for (int row = 0; row < 14; row++)
                {
                    for (int col = 0; col < 14; col++)
                    {
                        // Each cell is sampled at its centre, and cells with alpha below 0.5 are
                        // dropped, so the silhouette is cut at cell resolution.
                        if (tex.GetPixelBilinear((col + 0.5f) / 14f, (row + 0.5f) / 14f).a < 0.5f) continue;
                        // For row 2, col 3 the corners are a 33, b 34, c 48 and d 49. The last two
                        // triangles repeat the first two with reversed winding to draw the back
                        // face.
                        int a = row * 15 + col, b = a + 1, c = a + 15, d = c + 1;
                        tris.AddRange(new int[] { a, b, c, b, d, c, a, c, b, b, c, d });
                    }
                }
                if (tris.Count == 0) { Prefabs.Kill(tex); return null; }

                Mesh patch = new Mesh();
                patch.name = "mw_patch_" + key;
                patch.vertices = vs.ToArray();
                patch.normals = ns.ToArray();
                patch.uv = uv.ToArray();
                patch.boneWeights = weights.ToArray();
                // Shares the body's bind poses, so index armBone matches the bone placed at the
                // same slot in remapped.
                patch.bindposes = bp;
                patch.triangles = tris.ToArray();
                patch.RecalculateBounds();

                // Only the clone's first skinned renderer is reused, and the others are destroyed.
                // The clone's LodGroupMaterialIndexer is removed before this.
                GameObject go = Prefabs.Clone(src, "MW_" + key);
                Prefabs.Kill(go.GetComponent<TFBGames.LodGroupMaterialIndexer>());
                List<SkinnedMeshRenderer> spare = new List<SkinnedMeshRenderer>(go.GetComponentsInChildren<SkinnedMeshRenderer>(true));
                Transform armature = go.transform.Find("Armature");
                if (armature == null) { armature = new GameObject("Armature").transform; armature.SetParent(go.transform, false); }
                // Indexes the clone's existing bones by name; the first of any duplicate names
                // wins.
                Dictionary<string, Transform> bonesByName = new Dictionary<string, Transform>();
                foreach (Transform t in armature.GetComponentsInChildren<Transform>(true))
                    if (t != armature && !bonesByName.ContainsKey(t.name)) bonesByName[t.name] = t;
                // Resolves a body bone to a clone bone with the same catalogue name. When none
                // exists, it creates one under Armature at the matched bone's pose relative to the
                // humanoid root and caches it, so later lookups reuse it.
                System.Func<Transform, Transform> remap = delegate (Transform bone)
                {
                    Transform match = null;
                    string boneName = bone != null ? CatalogName(bone, out match) : "Hip";
                    Transform found;
                    if (bonesByName.TryGetValue(boneName, out found)) return found;
                    found = new GameObject(boneName).transform;
                    found.SetParent(armature, false);
                    if (match != null)
                    {
                        found.localPosition = root.InverseTransformPoint(match.position);
                        found.localRotation = Quaternion.Inverse(root.rotation) * match.rotation;
                    }
                    bonesByName[boneName] = found;
                    return found;
                };

                SkinnedMeshRenderer smr;
                if (spare.Count > 0) smr = spare[0];
                else
                {
                    GameObject g = new GameObject("LOD0");
                    g.transform.SetParent(go.transform, false);
                    smr = g.AddComponent<SkinnedMeshRenderer>();
                }
                // The chosen renderer is taken out of the list before the rest are destroyed.
                spare.Remove(smr);
                foreach (SkinnedMeshRenderer s in spare) if (s != null) Prefabs.Kill(s.gameObject);
                smr.gameObject.SetActive(true);
                foreach (TeamColor tc in smr.GetComponents<TeamColor>()) Prefabs.Kill(tc);
                Transform[] remapped = new Transform[bones.Length];
                for (int i = 0; i < bones.Length; i++) remapped[i] = remap(bones[i]);

                // A new material from Mats.Standard with a white tint, the patch texture, low
                // gloss and no metal.
                Material mat = new Material(Mats.Standard);
                mat.name = "mw_" + texFile;
                mat.color = Color.white;
                mat.mainTexture = tex;
                mat.SetFloat("_Glossiness", 0.08f);
                mat.SetFloat("_Metallic", 0f);
                smr.sharedMesh = patch;
                smr.bones = remapped;
                smr.rootBone = remap(Body.T("hip"));
                smr.sharedMaterials = new Material[] { mat };
                // Fixed local bounds replace the ones computed from the mesh.
                smr.localBounds = new Bounds(Vector3.zero, new Vector3(2.4f, 2.6f, 1.4f));

                LODGroup grp = go.GetComponent<LODGroup>();
                if (grp != null)
                {
                    // A single LOD that culls below 3 % of screen height.
                    grp.SetLODs(new LOD[] { new LOD(0.03f, new Renderer[] { smr }) });
                    grp.RecalculateBounds();
                }

                // The prop's entity is copied, given an id and name from key, written back, and
                // the prop is added to the registry and Gear.Props, the same sequence Make
                // follows.
                PropItem it = go.GetComponent<PropItem>();
                R.Set(it, "m_showInEditor", true);
                DatabaseID pid = Registry.Id("prop:" + key);
                DatabaseEntity e = R.Get<DatabaseEntity>(it, "m_entity").ShallowCopy();
                Registry.SetEntity(e, pid, "PROP_MW_" + key.ToUpperInvariant(), key, null);
                R.Set(it, "m_entity", e);
                Registry.AddProp(pid, go);
                Gear.Props[key] = go;
                Patches++;
                return go;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("patch " + key + " failed: " + ex.Message); return null; }
        }

        /// <summary>Builds the unit and flag sleeve patches and adds them to each soldier type's props.</summary>
        public static void ApplyInsignia()
        {
            // Unit badges keyed by unit code; a failed badge is simply absent.
            Dictionary<string, GameObject> patches = new Dictionary<string, GameObject>();
            // Badges go on the left arm (leftArm true), and both flags go on the right.
            string[] units = { "1cav", "82ab", "101ab", "10mt", "vdv", "msv", "spetsnaz", "vks" };
            foreach (string u in units)
            {
                GameObject p = Patch("patch_" + u, "patch_" + u, true, 0.085f, 0.095f, "CP_Western_torso011");
                if (p != null) patches[u] = p;
            }
            GameObject usFlag = Patch("patch_usflag_r", "patch_usflag_rev", false, 0.095f, 0.05f, "CP_Western_torso011");
            GameObject ruFlag = Patch("patch_ruflag_r", "patch_ruflag", false, 0.09f, 0.05f, "CP_Western_torso011");

            // Soldier type to unit code; null means the soldier wears the flag only.
            Dictionary<string, string> wear = new Dictionary<string, string>
            {
                { "M4Rifleman", "82ab" },
                { "M4Grenadier", "82ab" },
                { "M249Gunner", "82ab" },
                { "Marksman", "82ab" },
                { "M240Gunner", "82ab" },
                { "JavelinGunner", "10mt" },
                { "StingerGunner", "10mt" },
                { "Sniper50", "101ab" },
                { "CavRifleman", "1cav" },
                { "USHeliPilot", "1cav" },
                { "USDoorGunner", "1cav" },
                { "USApachePilot", "101ab" },
                { "TankCommander", "1cav" },
                { "TankLoader", "1cav" },
                { "SpecOps", null },
                { "AKRifleman", "msv" },
                { "AKGrenadier", "msv" },
                { "PKMGunner", "msv" },
                { "PKPGunner", "msv" },
                { "SVDMarksman", "msv" },
                { "RPGGunner", "msv" },
                { "IglaGunner", "msv" },
                { "KordGunner", "msv" },
                { "RUDoorGunner", "vks" },
                { "RUDoorGunnerPKT", "vks" },
                { "VDVTrooper", "vdv" },
                { "Spetsnaz", "spetsnaz" },
                { "RUHeliPilot", "vks" }
            };
            int applied = 0;
            foreach (KeyValuePair<string, string> kv in wear)
            {
                UnitBlueprint bp;
                // Unknown soldier types are skipped and not counted in applied.
                if (!Units.All.TryGetValue(kv.Key, out bp) || bp == null) continue;
                // Russian unit codes choose the Russian flag; all other codes, and null, choose
                // the US flag.
                bool russian = kv.Value == "msv" || kv.Value == "vdv" || kv.Value == "spetsnaz" || kv.Value == "vks";
                GameObject unitPatch = null;
                if (kv.Value != null) patches.TryGetValue(kv.Value, out unitPatch);
                // The array can hold null when a badge or flag failed or the code is null; it is
                // passed through as is.
                Units.AddProps(bp, new GameObject[] { unitPatch, russian ? ruFlag : usFlag });
                applied++;
            }
            // Patches is the static running total, so it also counts earlier Patch calls.
            Plugin.Log.LogInfo(string.Format("insignia: {0} patches built, applied to {1} soldier types", Patches, applied));
        }

        // ---------- standalone uniforms ------------------------------------------------------
        public static GameObject Make(string key, string display, string vanilla, Material camo, Region r)
        {
            // Needs body LODs and a camo material; otherwise null, which the log message in the
            // catch clause treats as a fallback case.
            if (Body.BodyLods == null || Body.BodyLods.Length == 0 || camo == null) return null;
            GameObject src = Registry.VanillaProp(vanilla);
            if (src == null) return null;
            try
            {
                GameObject go = Prefabs.Clone(src, "MW_" + key);
                Prefabs.Kill(go.GetComponent<TFBGames.LodGroupMaterialIndexer>());
                List<SkinnedMeshRenderer> spare = new List<SkinnedMeshRenderer>(go.GetComponentsInChildren<SkinnedMeshRenderer>(true));
                // The slot count is the largest material count over the clone's renderers, at
                // least 1, and every slot gets the camo.
                int slots = 1;
                foreach (SkinnedMeshRenderer s in spare) slots = Mathf.Max(slots, s.sharedMaterials.Length);

                Transform armature = go.transform.Find("Armature");
                if (armature == null) { armature = new GameObject("Armature").transform; armature.SetParent(go.transform, false); }
                Dictionary<string, Transform> bonesByName = new Dictionary<string, Transform>();
                foreach (Transform t in armature.GetComponentsInChildren<Transform>(true))
                    if (t != armature && !bonesByName.ContainsKey(t.name)) bonesByName[t.name] = t;
                Transform humanRoot = Body.Humanoid.transform;
                System.Func<Transform, Transform> remap = null;
                remap = delegate (Transform body)
                {
                    Transform match = null;
                    string boneName = body != null ? CatalogName(body, out match) : "Hip";
                    Transform found;
                    if (bonesByName.TryGetValue(boneName, out found)) return found;
                    found = new GameObject(boneName).transform;
                    found.SetParent(armature, false);
                    if (match != null)
                    {
                        // Anchored at the nearest catalogue ancestor, not inserted on the body's chain.
                        found.localPosition = humanRoot.InverseTransformPoint(match.position);
                        found.localRotation = Quaternion.Inverse(humanRoot.rotation) * match.rotation;
                    }
                    bonesByName[boneName] = found;
                    return found;
                };
                // The hip is resolved first and serves as root bone for every LOD.
                Transform rootBone = remap(Body.T("hip"));

                Material[] mats = new Material[slots];
                for (int i = 0; i < slots; i++) mats[i] = camo;
                List<Renderer> built = new List<Renderer>();
                // One shell per body LOD. An LOD whose shell is empty is skipped, so built's index
                // can differ from the body LOD number.
                for (int lod = 0; lod < Body.BodyLods.Length; lod++)
                {
                    SkinnedMeshRenderer body = Body.BodyLods[lod];
                    Mesh msh = Shell(body, r, "mw_" + key + "_LOD" + lod);
                    if (msh == null) continue;
                    // All triangles go to submesh 0 and the other submeshes stay empty, so the
                    // extra slots draw nothing.
                    if (slots > 1)
                    {
                        // One submesh per material slot of the borrowed prop; all triangles go to the first.
                        int[] all = msh.triangles;
                        msh.subMeshCount = slots;
                        msh.SetTriangles(all, 0);
                        for (int i = 1; i < slots; i++) msh.SetTriangles(new int[0], i);
                    }
                    SkinnedMeshRenderer smr = null;
                    // Reuses the clone's renderer named after this LOD; if several share that
                    // name, the last one wins.
                    foreach (SkinnedMeshRenderer s in spare) if (s != null && s.gameObject.name == "LOD" + lod) smr = s;
                    if (smr == null)
                    {
                        GameObject g = new GameObject("LOD" + lod);
                        g.transform.SetParent(go.transform, false);
                        smr = g.AddComponent<SkinnedMeshRenderer>();
                    }
                    spare.Remove(smr);
                    smr.gameObject.SetActive(true);
                    foreach (TeamColor tc in smr.GetComponents<TeamColor>()) Prefabs.Kill(tc);
                    Transform[] bs = body.bones;
                    Transform[] remapped = new Transform[bs.Length];
                    for (int i = 0; i < bs.Length; i++) remapped[i] = remap(bs[i]);
                    smr.sharedMesh = msh;
                    smr.bones = remapped;
                    smr.rootBone = rootBone;
                    smr.sharedMaterials = mats;
                    // Body-sized box.
                    smr.localBounds = new Bounds(new Vector3(0f, -0.1f, 0f), new Vector3(2.4f, 2.6f, 1.4f));
                    // The fixed box above stays in use; the renderer does not recompute bounds
                    // offscreen.
                    smr.updateWhenOffscreen = false;
                    built.Add(smr);
                }
                // No shell at any LOD destroys the clone; otherwise unused renderers are
                // destroyed.
                if (built.Count == 0) { Prefabs.Kill(go); return null; }
                foreach (SkinnedMeshRenderer s in spare) if (s != null) Prefabs.Kill(s.gameObject);

                // The game's LOD distances, copied from the body itself.
                LODGroup grp = go.GetComponent<LODGroup>();
                if (grp == null) grp = go.AddComponent<LODGroup>();
                LOD[] bodyLods = Body.MasterLod != null ? Body.MasterLod.GetLODs() : null;
                LOD[] oldLods = grp.GetLODs();
                LOD[] lodArr = new LOD[built.Count];
                for (int i = 0; i < lodArr.Length; i++)
                {
                    // Transition heights come from the body's LODGroup, then the clone's old LODs,
                    // then 0.3, 0.15, 0.075. Each is capped at 95 % of the previous one, so body
                    // heights 0.5 and 0.5 become 0.5 and 0.475.
                    float h = bodyLods != null && i < bodyLods.Length ? bodyLods[i].screenRelativeTransitionHeight
                        : oldLods != null && i < oldLods.Length ? oldLods[i].screenRelativeTransitionHeight
                        : Mathf.Pow(0.5f, i + 1) * 0.6f;
                    if (i > 0) h = Mathf.Min(h, lodArr[i - 1].screenRelativeTransitionHeight * 0.95f);
                    lodArr[i] = new LOD(h, new Renderer[] { built[i] });
                }
                grp.SetLODs(lodArr);
                grp.RecalculateBounds();

                PropItem it = go.GetComponent<PropItem>();
                R.Set(it, "m_showInEditor", true);
                DatabaseID pid = Registry.Id("prop:" + key);
                DatabaseEntity e = R.Get<DatabaseEntity>(it, "m_entity").ShallowCopy();
                Registry.SetEntity(e, pid, "PROP_MW_" + key.ToUpperInvariant(), display, null);
                R.Set(it, "m_entity", e);
                Registry.AddProp(pid, go);
                Gear.Props[key] = go;
                Built++;
                // Logs the number of built LODs and named bones under Armature.
                Plugin.Log.LogInfo("uniform " + key + ": " + built.Count + " LODs, " + bonesByName.Count + " bones, base " + vanilla);
                return go;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("uniform " + key + " failed, falling back: " + ex); return null; }
        }
    }
}
