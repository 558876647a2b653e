/*
 * Builds the mod's wearable props: camo materials, helmets, vests, belts, pads, boots, gloves,
 * packs and uniforms. Each one is registered with the game as a prop entry. Init must run first,
 * because it sets the shared static template and the camo materials that later calls reuse.
 * Procedural gear is modelled as an MB around the character's body landmarks and then baked into
 * one bone's local space. Imported gear is mapped from its source frame through HeadFit or
 * ChestFit. Each builder clones a vanilla prefab, strips parts of it, gives it a fresh entity and
 * records it in Props and the lookup tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Landfall.TABS;
using TFBGames;
using UnityEngine;

namespace ModernWarfare
{
    public static class Gear
    {
        /// <summary>
        /// Vanilla helmet prefab that Prop and ImportedProp both clone; it stays null until Init
        /// runs, so those two methods depend on Init being called first.
        /// </summary>
        private static GameObject staticTemplate;
        public static Texture2D TexMulticam, TexEMR;
        public static Material MatMulticam, MatEMR, MatMTP, MatMARPAT;
        /// <summary>
        /// True only when both the OCP and EMR swatch files loaded; the MTP and MARPAT files have
        /// no effect on it.
        /// </summary>
        public static bool RealCamo;
        /// <summary>
        /// Keyed by the caller's key, such as "x", while PropMB and PropAsset below are keyed by
        /// the prefab name, such as "MW_x". Registering the same key twice overwrites the earlier
        /// entry in each table.
        /// </summary>
        public static readonly Dictionary<string, GameObject> Props = new Dictionary<string, GameObject>();
        /// <summary>
        /// Holds the body MB passed to Prop, not the copy that was baked into bone space.
        /// </summary>
        public static readonly Dictionary<string, MB> PropMB = new Dictionary<string, MB>();
        /// <summary>
        /// Holds the asset name each imported prop was built from.
        /// </summary>
        public static readonly Dictionary<string, string> PropAsset = new Dictionary<string, string>();
        // Arma-space head anchor: top of the Mich shell at rest, front of the visor at the
        // face, centred on the head.
        public static Vector3 ArmaHeadTop = new Vector3(0f, 0.815f, -0.005f);
        /// <summary>
        /// HeadFit divides the character's head width by this value to get its scale, so a smaller
        /// value makes every imported helmet larger.
        /// </summary>
        public static float ArmaHeadW = 0.155f;     // shell diameter incl. padding
        public static float HeadTopClearance = 0.015f;          // lift above the head bounds so it seats on top, not around
        /// <summary>
        /// Rotation in degrees about X, applied after the 180° turn in HeadFit; a negative value
        /// pitches the mesh about X.
        /// </summary>
        public static float HeadTilt = -7f;                     // Arma rests brims a touch forward
        // Arma-space anchor for a plated carrier: top of the plate/front bulk, centred on the
        // sternum.
        public static Vector3 ArmaChest = new Vector3(0f, 0.385f, 0f);
        /// <summary>
        /// Divisor for the torso width in ChestFit, which works the same way as ArmaHeadW does for
        /// the head.
        /// </summary>
        public static float ArmaChestW = 0.34f;
        /// <summary>
        /// Added to the anchor after scaling, so these nudges are in body units rather than in the
        /// imported mesh's units.
        /// </summary>
        public static Vector3 HeadOffset = Vector3.zero;   // per-prop nudges for helmets with odd meshes
        public static Vector3 ChestOffset = Vector3.zero;   // per-prop nudge for carriers
        // Attachment is deterministic: each prop stores its mesh in Arma's own frame and
        // the fit matrix maps it onto whatever body the equipping character has.

        public static void Init()
        {
            // The template must exist before any Prop or ImportedProp call.
            staticTemplate = Registry.VanillaProp("CP_Ancient_Helmet001");
            // Camo swatches from the asset folder if present; the code-drawn
            // patterns below are the fallback when they aren't.
            string dir = AssetLib.Dir;
            // When AssetLib.Dir is null, no file is tried at all and both textures go straight to
            // the generated patterns.
            TexMulticam = dir != null ? AssetLib.LoadFile(Path.Combine(dir, "camo_ocp.png"), "camo_ocp") : null;
            TexEMR      = dir != null ? AssetLib.LoadFile(Path.Combine(dir, "camo_emr.png"), "camo_emr") : null;
            RealCamo = TexMulticam != null && TexEMR != null;
            // The generated patterns use fixed size and seed arguments, so the same pattern is
            // produced on every run.
            if (TexMulticam == null) TexMulticam = TexGen.Multicam(256, 7);
            if (TexEMR == null)      TexEMR = TexGen.EMR(256, 11);
            MatMulticam = Mats.Camo("mw_mat_multicam", TexMulticam, 0.04f);
            MatEMR      = Mats.Camo("mw_mat_emr", TexEMR, 0.04f);
            // MTP and MARPAT fall back to the multicam texture when their files are missing.
            Texture2D mtp = dir != null ? AssetLib.LoadFile(Path.Combine(dir, "camo_mtp.png"), "camo_mtp") : null;
            // The MTP and MARPAT materials use whatever TexMulticam ended up as, which may be the
            // generated pattern.
            MatMTP    = Mats.Camo("mw_mat_mtp",    mtp    ?? TexMulticam, 0.04f);
            Texture2D marpat = dir != null ? AssetLib.LoadFile(Path.Combine(dir, "camo_marpat.png"), "camo_marpat") : null;
            MatMARPAT = Mats.Camo("mw_mat_marpat", marpat ?? TexMulticam, 0.04f);
            Plugin.Log.LogInfo("Camo textures: " + (RealCamo ? "Arma OCP/EMR swatches" : "procedural"));
        }

        static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);

        /// <summary>
        /// Boxy TABS prop entry: vanilla static prefab stripped to its transform (prop colliders,
        /// interactables and the LOD material table crash on an unknown material), mesh baked
        /// into ONE instance's bone space so it sticks in the world and equips to the right bone.
        /// </summary>
        public static GameObject Prop(string key, string display, UnitRig.GearType gear, string bone,
                                      MB body, Material[] mats, int teamSlot = -1)
        {
            // Each prop gets its own clone of the template, named "MW_" plus the key; that name is
            // the key for PropMB.
            var go = Prefabs.Clone(staticTemplate, "MW_" + key);
            // Counting down from the last child keeps the remaining indices valid even if Kill
            // removes a child at once.
            for (int i = go.transform.childCount - 1; i >= 0; i--) Prefabs.Kill(go.transform.GetChild(i).gameObject);
            Prefabs.Kill(go.GetComponent<LodGroupMaterialIndexer>());
            Prefabs.Kill(go.GetComponent<LODGroup>());

            var mesh = new GameObject("Mesh");
            mesh.transform.SetParent(go.transform, false);
            // With no bone transform found, the mesh is left in the coordinates it was authored
            // in.
            var anchor = Body.T(bone);
            var baked = new MB().Add(body);
            // Multiplying by the bone's worldToLocalMatrix turns body-space positions into that
            // bone's local space. Once the prop is attached under the bone, the mesh lands where
            // it was modelled on the body.
            if (anchor != null) baked.Apply(anchor.worldToLocalMatrix);
            var mf = mesh.AddComponent<MeshFilter>();
            mf.sharedMesh = baked.ToMesh("mw_" + key);
            var mr = mesh.AddComponent<MeshRenderer>();
            // There is one material slot per submesh or per supplied material, whichever count is
            // larger. For example, with 3 submeshes and 2 materials, slot 2 is filled with
            // Mats.VC.
            var use = new Material[Mathf.Max(baked.SubCount, mats.Length)];
            for (int i = 0; i < use.Length; i++) use[i] = i < mats.Length ? mats[i] : Mats.VC;
            mr.sharedMaterials = use;
            // TeamColor is added only when teamSlot is a valid slot index; the default of -1 skips
            // it.
            if (teamSlot >= 0 && teamSlot < use.Length) {
                var tc = mesh.AddComponent<TeamColor>();
                tc.materialID = teamSlot; tc.redMaterial = Mats.TeamRed; tc.blueMaterial = Mats.TeamBlue;
            }

            var item = go.GetComponent<PropItem>();
            R.Set(item, "m_gearType", gear);
            R.Set(item, "m_showInEditor", true);
            R.Set(item, "m_forceBoneAttach", true); // bone transform is local-space, not world-space
            // SubmeshArea is split evenly across the slots, so 3 slots get 1/3 each.
            var area = new float[use.Length];
            for (int i = 0; i < area.Length; i++) area[i] = 1f / area.Length;
            item.SubmeshArea = area;
            var id = Registry.Id("prop:" + key);
            // The template's entity is passed through ShallowCopy, and the copy is written back to
            // the clone before the entry is registered under the new id.
            var entity = R.Get<DatabaseEntity>(item, "m_entity").ShallowCopy();
            Registry.SetEntity(entity, id, "PROP_MW_" + key.ToUpperInvariant(), display, null);
            R.Set(item, "m_entity", entity);
            Registry.AddProp(id, go);
            Props[key] = go;
            PropMB[go.name] = body;
            return go;
        }

        // ---- Arma fitting --------------------------------------------------
        // Imported meshes are kept in Arma's frame and mapped onto the equipping character
        // against shared landmarks: hats on the head bounds, plates on the torso bounds.
        // One transform for all of it:
        //     scale to taste  ->  rotate into Arma orientation  ->  Y on body height  ->  XZ on body centre

        public static Matrix4x4 HeadFit(float extraScale)
        {
            var hb = Body.B("head");
            if (hb.size.x < 0.05f) hb = new Bounds(Body.HeadC, new Vector3(Body.HeadR * 2f, Body.HeadR * 2.5f, Body.HeadR * 2f));
            float s = (hb.size.x / ArmaHeadW) * extraScale;
            var anchor = new Vector3(0f, hb.max.y + HeadTopClearance, hb.center.z) + HeadOffset;
            return Matrix4x4.Translate(anchor)
                 * Matrix4x4.Scale(Vector3.one * s)
                 * Matrix4x4.Rotate(Quaternion.Euler(HeadTilt, 0f, 0f))
                 * Matrix4x4.Rotate(Quaternion.Euler(0f, 180f, 0f))
                 * Matrix4x4.Translate(-ArmaHeadTop);
        }

        public static Matrix4x4 ChestFit(float extraScale)
        {
            var tb = Body.B("torso");
            float s = (tb.size.x / ArmaChestW) * extraScale;
            var anchor = new Vector3(tb.center.x, tb.center.y, tb.center.z) + ChestOffset;
            return Matrix4x4.Translate(anchor)
                 * Matrix4x4.Scale(Vector3.one * s)
                 * Matrix4x4.Rotate(Quaternion.Euler(0f, 180f, 0f))
                 * Matrix4x4.Translate(-ArmaChest);
        }

        // One rule for every imported prop: take the mesh as Arma made it, convert its
        // units, then apply one transform chosen per item.
        public static GameObject ImportedProp(string key, string display, UnitRig.GearType gear,
                                                          string bone, string asset, Matrix4x4 fit)
        {
            var assetMesh = AssetLib.Load(asset);
            // A failed asset load returns null before anything is cloned or registered.
            if (assetMesh == null) return null;
            var go = Prefabs.Clone(staticTemplate, "MW_" + key);
            for (int i = go.transform.childCount - 1; i >= 0; i--) Prefabs.Kill(go.transform.GetChild(i).gameObject);
            Prefabs.Kill(go.GetComponent<LodGroupMaterialIndexer>());
            Prefabs.Kill(go.GetComponent<LODGroup>());
            var mesh = new GameObject("Mesh");
            mesh.transform.SetParent(go.transform, false);
            var anchor = Body.T(bone);
            // The fit is applied first, mapping the imported frame onto the body. The bone's
            // worldToLocalMatrix is applied after it, so the final mesh sits in the bone's local
            // space, just as in Prop.
            var m = (anchor != null ? anchor.worldToLocalMatrix : Matrix4x4.identity) * fit;
            mesh.AddComponent<MeshFilter>().sharedMesh = AssetLib.Build(assetMesh, m, out var mats);
            mesh.AddComponent<MeshRenderer>().sharedMaterials = mats;
            var item = go.GetComponent<PropItem>();
            R.Set(item, "m_gearType", gear);
            R.Set(item, "m_showInEditor", true);
            R.Set(item, "m_forceBoneAttach", true);
            // Here the slot count comes from the materials AssetLib.Build returns, not from the
            // mesh.
            var area = new float[mats.Length]; for (int i = 0; i < area.Length; i++) area[i] = 1f / area.Length;
            item.SubmeshArea = area;
            var id = Registry.Id("prop:" + key);
            var entity = R.Get<DatabaseEntity>(item, "m_entity").ShallowCopy();
            Registry.SetEntity(entity, id, "PROP_MW_" + key.ToUpperInvariant(), display, AssetLib.Icon(asset));
            R.Set(item, "m_entity", entity);
            // Both Props and PropAsset are overwritten when a key or prefab name repeats.
            Registry.AddProp(id, go); Props[key] = go; PropAsset[go.name] = asset;
            return go;
        }

        public static GameObject Boots(string key, string display, Color c)
        {
            // Meshes only (no colliders/collectible/indexer/LOD): a kinematic prop collider on
            // the foot diverges PhysX with the rest of the equip stack and the character gets
            // flung sideways. Same rule as Prop(), which is why headgear never has the problem.
            var template = Registry.VanillaProp("CP_Western_shoes001");
            // Returns null without logging when the vanilla shoe prefab is missing.
            if (template == null) return null;
            var go = Prefabs.Clone(template, "MW_" + key);
            Prefabs.Kill(go.GetComponent<LodGroupMaterialIndexer>());
            Prefabs.Kill(go.GetComponent<LODGroup>());
            // Colliders are removed from the whole hierarchy, not just the root.
            Prefabs.KillAll<Collider>(go);
            var mat = Mats.Std("mw_boot_" + key, c, null, 0.18f, 0f);
            // Every material slot on every renderer, inactive ones included, gets the one boot
            // material. The renderer's TeamColor components are then removed so the boot keeps its
            // colour.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) {
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) mats[i] = mat;
                r.sharedMaterials = mats;
                foreach (var tc in r.GetComponents<TeamColor>()) Prefabs.Kill(tc);
            }

            // Unlike Prop, this leaves m_gearType and m_forceBoneAttach as the shoe template has
            // them.
            var item = go.GetComponent<PropItem>();
            R.Set(item, "m_showInEditor", true);
            var id = Registry.Id("prop:" + key);
            var entity = R.Get<DatabaseEntity>(item, "m_entity").ShallowCopy();
            Registry.SetEntity(entity, id, "PROP_MW_" + key.ToUpperInvariant(), display, null);
            R.Set(item, "m_entity", entity);
            Registry.AddProp(id, go);
            Props[key] = go;
            return go;
        }
        // Box-projected UVs on a copy of a skinned mesh, so a tiling camo texture can be laid
        // over a vanilla mesh.
        public static void CamoUVs(SkinnedMeshRenderer smr, float tile)
        {
            // Any exception is logged as a warning and the renderer keeps its original mesh.
            try {
                var mesh = smr.sharedMesh;
                var v = mesh.vertices; var n = mesh.normals;
                // Requires one normal per vertex. Unreadable meshes, and meshes whose normal count
                // does not match, are left alone.
                if (v == null || v.Length == 0 || n == null || n.Length != v.Length) {
                    Plugin.Log.LogWarning("camo uv: mesh not readable " + mesh.name); return;
                }
                var uv = new Vector2[v.Length];
                for (int i = 0; i < v.Length; i++) {
                    var p = v[i]; var nm = n[i];
                    // Each vertex is projected on the plane facing its dominant normal axis. On
                    // ties x wins over y and z, and y wins over z. For example, a normal of (0.2,
                    // 0.9, 0.1) picks y, so the UV is (x, z) / tile. With tile 0.45, the texture
                    // repeats once every 0.45 units.
                    float ax = Mathf.Abs(nm.x), ay = Mathf.Abs(nm.y), az = Mathf.Abs(nm.z);
                    if (ax >= ay && ax >= az) uv[i] = new Vector2(p.z, p.y) / tile;
                    else if (ay >= az)        uv[i] = new Vector2(p.x, p.z) / tile;
                    else                      uv[i] = new Vector2(p.x, p.y) / tile;
                }
                // The UVs are written to an instantiated copy, so other renderers that share the
                // original mesh are not affected.
                var m = UnityEngine.Object.Instantiate(mesh);
                m.name = mesh.name + "_mwcamo";
                m.uv = uv;                                    // replaces UV0 on the copy only
                smr.sharedMesh = m;
            } catch (Exception e) { Plugin.Log.LogWarning("camo uv: " + e.Message); }
        }

        public static GameObject Uniform(string key, string display, string vanilla, Material camo, int[] camoSlots, bool dropTeamColorOnCamo)
        {
            var template = Registry.VanillaProp(vanilla);
            // A missing vanilla base is logged, and null is returned with nothing registered.
            if (template == null) { Plugin.Log.LogWarning("uniform base not found: " + vanilla); return null; }
            var go = Prefabs.Clone(template, "MW_" + key);
            Prefabs.Kill(go.GetComponent<LodGroupMaterialIndexer>());
            // Each skinned renderer gets camo UVs first and then the camo material in each listed
            // slot. Slot indices at or above that renderer's material count are skipped.
            foreach (var smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                CamoUVs(smr, 0.45f);
                var mats = smr.sharedMaterials;
                foreach (int i in camoSlots) if (i < mats.Length) mats[i] = camo;
                smr.sharedMaterials = mats;
                // TeamColor recolors by slot on equip - it would undo the camo back to red/blue.
                foreach (var tc in smr.GetComponents<TeamColor>())
                    if (System.Array.IndexOf(camoSlots, tc.materialID) >= 0 && dropTeamColorOnCamo)
                        Prefabs.Kill(tc);
            }
            var item = go.GetComponent<PropItem>();
            R.Set(item, "m_showInEditor", true);
            var id = Registry.Id("prop:" + key);
            var entity = R.Get<DatabaseEntity>(item, "m_entity").ShallowCopy();
            Registry.SetEntity(entity, id, "PROP_MW_" + key.ToUpperInvariant(), display, null);
            R.Set(item, "m_entity", entity);
            Registry.AddProp(id, go);
            Props[key] = go;
            return go;
        }

        // ---- Shared meshes --------------------------------------------------
        // A helmet shell: hemisphere, shaped rim, opened base.
        public static void Shell(MB m, Vector3 c, float R, float flat, float t,
                                 float a0, float a1, float a2, int segU, int segV)
        {
            // Rim latitude along the longitude u: a = a0 + a1*cos(u) + a2*cos(2u).
            int[,] outer = new int[segU + 1, segV + 1], inner = new int[segU + 1, segV + 1];
            // Vertex grids are (segU + 1) by (segV + 1) for the outer and the inner surface. The
            // first and last longitude columns sit at -180° and 180°, so they coincide; they still
            // get separate vertices because their u UV differs.
            Vector3[,] dir = new Vector3[segU + 1, segV + 1];
            for (int u = 0; u <= segU; u++) {
                float lon = Mathf.Lerp(-180f, 180f, (float)u / segU);
                float ulon = lon * Mathf.Deg2Rad;
                // Worked example, with u = 0 at the back (-z) and the middle column at the front
                // (+z). With the ACH values (-16, 10, 0), the rim is at -6° at the front and -26°
                // at the back. With the default values (1.5, 13, -16.5), it is -2° at the front,
                // 18° at the sides and -28° at the back.
                float av = a0 + a1 * Mathf.Cos(ulon) + a2 * Mathf.Cos(2 * ulon);
                for (int v = 0; v <= segV; v++) {
                    // Rows run from the rim latitude up to 89°, so the top row is a small ring
                    // instead of collapsing to a point.
                    float lat = Mathf.Lerp(av, 89f, (float)v / segV) * Mathf.Deg2Rad;
                    var d = new Vector3(Mathf.Cos(lat) * Mathf.Sin(ulon), Mathf.Sin(lat), Mathf.Cos(lat) * Mathf.Cos(ulon));
                    dir[u, v] = d;
                    // The shell is an ellipsoid: flat squashes the height and the depth is
                    // stretched by 5%. The inner surface uses the same proportions with the
                    // thickness t taken off.
                    var ro = new Vector3(R, R * flat, R * 1.05f);
                    var ri = new Vector3(R - t, (R - t) * flat, (R - t) * 1.05f);
                    // Dividing the unit direction by the radii gives the ellipsoid's surface
                    // normal at that point, and the inner vertex takes the reversed normal.
                    var nrm = new Vector3(d.x / ro.x, d.y / ro.y, d.z / ro.z).normalized;
                    var uvp = new Vector2((float)u / segU, (float)v / segV);
                    outer[u, v] = m.Vert(c + Vector3.Scale(d, ro), nrm, uvp);
                    inner[u, v] = m.Vert(c + Vector3.Scale(d, ri), -nrm, uvp);
                }
            }
            // Each grid cell becomes two triangles on each surface. Both surfaces use the same
            // vertex order, but their fourth Tri argument differs: the centre c for the outer
            // surface, and a point 4R out along the cell direction for the inner one.
            for (int u = 0; u < segU; u++)
                for (int v = 0; v < segV; v++) {
                    m.Tri(outer[u, v], outer[u + 1, v], outer[u + 1, v + 1], c);
                    m.Tri(outer[u, v], outer[u + 1, v + 1], outer[u, v + 1], c);
                    var mid = c + dir[u, v] * R * 4f;   // reversed winding faces inside
                    m.Tri(inner[u, v], inner[u + 1, v], inner[u + 1, v + 1], mid);
                    m.Tri(inner[u, v], inner[u + 1, v + 1], inner[u, v + 1], mid);
                }
            // Joins the bottom ring of the outer surface to the bottom ring of the inner one,
            // closing the thickness along the rim. The reference point lies between the two
            // surfaces and is lifted 0.02 units.
            for (int u = 0; u < segU; u++) {
                // Base opening: lower ring of outer to matching ring of inner.
                var mid = c + dir[u, 0] * (R - t * 0.5f) + Vector3.up * 0.02f;
                m.Tri(outer[u, 0], outer[u + 1, 0], inner[u + 1, 0], mid);
                m.Tri(outer[u, 0], inner[u + 1, 0], inner[u, 0], mid);
            }
        }

        /// <summary>All the hat meshes: one shell per kind + the stock gear on top of it.</summary>
        public static MB Helmet(HelmetCfg cfg)
        {
            var m = new MB();
            Vector3 hc = Body.HeadC + V(0, 0.03f, -0.012f);
            // The shell radius is 1.2 times the head radius. HEAVYFAST uses a thicker wall, and
            // its larger radius a is reused for all the accessory offsets below.
            float R = Body.HeadR * 1.2f;
            float th = cfg.Kind == "HEAVYFAST" ? 0.035f : 0.022f;
            m.Mat(0).Paint(Color.white);
            // Any Kind other than ACH or 6B47 falls to the last branch, including MICH, FAST,
            // HEAVYFAST and any unknown string.
            if (cfg.Kind == "ACH")
                Shell(m, hc, R, 0.90f, th, -16f, 10f, 0f, 28, 9);
            else if (cfg.Kind == "6B47")
                Shell(m, hc, R * 1.03f, 0.92f, th, -20.5f, 11f, 1.5f, 28, 9);
            else
                Shell(m, hc, R * (cfg.Kind == "HEAVYFAST" ? 1.06f : 1.0f), 0.88f, th, 1.5f, 13f, -16.5f, 28, 9);
            float a = cfg.Kind == "HEAVYFAST" ? R * 1.06f : R;
            // Rails + sights first, webbing on top.
            m.Mat(1);
            // Paired side pieces use s = -1 and s = 1, which mirrors the x offset and the roll
            // angle across the head.
            if (cfg.Kind == "FAST" || cfg.Kind == "HEAVYFAST") {
                for (int s = -1; s <= 1; s += 2)
                    m.Paint(Pal.Black).Push().Move(hc + V(s * a * 0.93f, a * 0.33f, 0)).Rot(0, 0, s * -28f).Box(V(0,0,0), V(0.016f, 0.034f, a * 1.25f)).Pop();
                m.Paint(Pal.Black).Push().Move(hc + V(0, a * 0.42f, a * 0.95f)).Rot(-22f, 0, 0).Box(V(0,0,0), V(0.09f, 0.06f, 0.025f)).Pop();   // visor
                m.Paint(Pal.Coyote).Push().Move(hc + V(0, a * 0.86f, -a * 0.05f)).Box(V(0,0,0), V(0.12f, 0.012f, 0.16f)).Pop();
                m.Paint(Pal.Ranger).Push().Move(hc + V(0, a * 0.2f, -a * 1.02f)).Rot(12f, 0, 0).Box(V(0,0,0), V(0.11f, 0.075f, 0.05f)).Pop();
                m.Paint(Pal.Black).Push().Move(hc + V(0.05f, a * 0.75f, -a * 0.55f)).Box(V(0,0,0), V(0.035f, 0.025f, 0.04f)).Pop();
            }
            if (cfg.Kind == "HEAVYFAST") {
                m.Paint(cfg.Paint * 0.85f);
                m.Push().Move(hc + V(0, a * 0.38f, a * 1.0f)).Rot(-28f, 0, 0).Box(V(0,0,0), V(0.2f, 0.11f, 0.035f)).Pop();   // ballistic goggle block
                for (int s = -1; s <= 1; s += 2)
                    m.Push().Move(hc + V(s * a * 1.0f, a * 0.32f, a * 0.15f)).Rot(0, s * 10f, s * -24f).Box(V(0,0,0), V(0.035f, 0.12f, 0.22f)).Pop();  // ear pads
                m.Paint(Pal.Black).Push().Move(hc + V(0, a * 0.52f, a * 1.06f)).Rot(-25f, 0, 0).Box(V(0,0,0), V(0.1f, 0.07f, 0.04f)).Pop();
            }
            if (cfg.Kind == "ACH") {
                m.Paint(Pal.Black).Push().Move(hc + V(0, a * 0.36f, a * 0.97f)).Rot(-20f, 0, 0).Box(V(0,0,0), V(0.08f, 0.055f, 0.02f)).Pop();
                m.Paint(Pal.Olive).Push().Move(hc + V(0, a * 0.15f, 0)).Box(V(0,0,0), V(a * 2.08f, 0.03f, a * 2.15f)).Pop();      // ripple band
            }
            if (cfg.Kind == "6B47") {
                m.Paint(Pal.Gun).Push().Move(hc + V(0, a * 0.38f, a * 1.0f)).Rot(-20f, 0, 0).Box(V(0,0,0), V(0.075f, 0.05f, 0.02f)).Pop();
                m.Paint(Pal.Black).Push().Move(hc + V(0, a * 0.08f, 0)).Box(V(0,0,0), V(a * 2.12f, 0.025f, a * 2.18f)).Pop();
            }
            // The headset draws an ear cup on each side and a single wire on the -x side only.
            if (cfg.Headset) {
                m.Paint(Pal.C(0x3b3f2c));
                for (int s = -1; s <= 1; s += 2) {
                    Vector3 p = hc + V(s * a * 0.98f, -a * 0.28f, -a * 0.05f);
                    m.Cyl(p - V(s * 0.03f, 0, 0), p + V(s * 0.03f, 0, 0), 0.065f, 0.06f, 12, true, true);
                }
                m.Paint(Pal.Black).Cyl(hc + V(-a * 0.98f, -a * 0.4f, a * 0.1f), hc + V(-a * 0.55f, -a * 0.7f, a * 0.85f), 0.007f, 6);
            }
            // The NVG mount stays pushed until the Pop below. Every box and tube inside this block
            // is placed relative to the mount point, pitched by -60°.
            if (cfg.NVG) {
                Vector3 mount = hc + V(0, a * 0.48f, a * 1.02f);
                m.Paint(Pal.Black).Push().Move(mount).Rot(-60f, 0, 0);
                m.Box(V(0, 0.03f, 0.02f), V(0.05f, 0.06f, 0.03f));
                m.Box(V(0, 0.08f, 0.05f), V(cfg.Quad ? 0.20f : 0.10f, 0.05f, 0.07f));
                if (cfg.Quad) {
                    // 4 tubes in a row, outer pair splayed, green objective lenses.
                    float[] xs = { -0.075f, -0.03f, 0.03f, 0.075f };
                    for (int i = 0; i < 4; i++) {
                        // Only the outer tubes (index 0 and 3) splay. Their far end moves outward
                        // by 0.025 in the direction of their x sign, so -0.075 ends at -0.1 and
                        // 0.075 ends at 0.1.
                        float ox = (i is 0 or 3) ? 0.025f : 0f;
                        m.Paint(Pal.Black).Cyl(V(xs[i], 0.09f, 0.04f), V(xs[i] + Mathf.Sign(xs[i]) * ox, 0.09f, 0.16f), 0.021f, 10);
                        m.Paint(Pal.C(0x1d4a35)).Cyl(V(xs[i] + Mathf.Sign(xs[i]) * ox, 0.09f, 0.16f), V(xs[i] + Mathf.Sign(xs[i]) * ox, 0.09f, 0.163f), 0.018f, 8);
                    }
                } else {
                    for (int s = -1; s <= 1; s += 2) {
                        m.Paint(Pal.Black).Cyl(V(s * 0.03f, 0.09f, 0.04f), V(s * 0.03f, 0.09f, 0.15f), 0.022f, 10);
                        m.Paint(Pal.C(0x1d4a35)).Cyl(V(s * 0.03f, 0.09f, 0.15f), V(s * 0.03f, 0.09f, 0.153f), 0.019f, 8);
                    }
                }
                m.Pop();
            }
            // The helmet uses three material indices, 0, 1 and 2, and HelmetMats returns exactly
            // three materials in that order.
            m.Mat(2).Paint(Color.white);
            m.Push().Move(hc + V(0, a * 0.62f, -a * 0.78f)).Rot(40f, 0, 0).Box(V(0,0,0), V(0.09f, 0.055f, 0.012f)).Pop();   // reflective tape
            return m;
        }

        public static MB Vest(VestCfg v)
        {
            var m = new MB();
            var tb = Body.B("torso");
            Vector3 c = tb.center;
            Vector3 sz = tb.size;
            // Only "HEAVY" and "RATNIK" count as plated. Plated vests are wider, taller and
            // thicker, and get larger side panels, wider straps and the collar.
            bool plated = v.Kind == "HEAVY" || v.Kind == "RATNIK";
            // Sizes scale with the torso bounds. For a torso 0.4 wide, the panel is 0.336 wide
            // when plated and 0.296 when light.
            float w = sz.x * (plated ? 0.84f : 0.74f), h = sz.y * (plated ? 0.74f : 0.64f);
            float th = plated ? 0.075f : 0.06f;
            // Front and back panels are centred half a thickness beyond the torso's front and back
            // faces, pulled 0.01 units back in toward the torso.
            float zf = c.z + sz.z * 0.5f + th * 0.5f - 0.01f, zb = c.z - sz.z * 0.5f - th * 0.5f + 0.01f;
            float yy = c.y + sz.y * 0.03f;
            // Paints white when Textured and uses the Cloth colour otherwise.
            m.Mat(0).Paint(v.Textured ? Color.white : v.Cloth);
            m.UVScale = 0.6f;
            m.Box(V(0, yy, zf), V(w, h, th));                       // front panel
            m.Box(V(0, yy + 0.02f, zb), V(w, h, th));               // back panel
            for (int s = -1; s <= 1; s += 2)                          // side panels
                m.Box(V(s * (sz.x * 0.5f + 0.012f), c.y - sz.y * 0.1f, c.z), V(0.035f, sz.y * (plated ? 0.42f : 0.3f), sz.z * 0.95f));
            for (int s = -1; s <= 1; s += 2)                          // shoulder straps
                m.Box(V(s * sz.x * 0.23f, c.y + sz.y * 0.46f, c.z), V(plated ? 0.12f : 0.08f, 0.035f, sz.z + th * 1.6f));
            if (plated) {
                // Collar guard around the neck.
                float fr = Body.HeadR * 0.78f;
                for (int i = 0; i < 10; i++) {
                    // Ten segments span angles from -0.75π to 0.75π, which is ±135° from the
                    // front. Each segment is turned by its own angle, so the collar wraps the
                    // sides and leaves a 90° gap at the back of the neck.
                    float a = (i - 4.5f) / 9f * Mathf.PI * 1.5f;
                    Vector3 p = V(Mathf.Sin(a) * fr, c.y + sz.y * 0.53f, c.z + Mathf.Cos(a) * fr * 0.9f - 0.02f);
                    m.Push().Move(p).Rot(0, a * Mathf.Rad2Deg, 0).Box(V(0,0,0), V(fr * 0.5f, 0.08f, 0.035f)).Pop();
                }
            }
            m.Mat(1);
            m.Paint(v.Strap);
            // The four stripes sit at yy - 0.35h, -0.19h, -0.03h and +0.13h, just proud of the
            // front panel.
            for (int i = 0; i < 4; i++) m.Box(V(0, yy - h * 0.35f + i * h * 0.16f, zf + th * 0.5f + 0.003f), V(w * 0.92f, 0.012f, 0.006f));
            // Mag pouches across the front panel.
            m.Paint(v.Pouch);
            // A negative Mags count is clamped to zero, which draws no pouches.
            int mags = Mathf.Max(0, v.Mags);
            float panelW = w * 0.86f;
            for (int i = 0; i < mags; i++) {
                // Pouches are centred in equal cells across 86% of the panel. For example, with
                // panelW 0.3 and 3 mags they sit at x -0.1, 0 and 0.1, each 0.09 wide. AkMags
                // makes them taller.
                float px = mags == 1 ? 0f : (-panelW * 0.5f + panelW * (i + 0.5f) / mags);
                float pw = panelW / mags * 0.9f, ph = v.AkMags ? 0.15f : 0.12f;
                m.Box(V(px, yy - h * 0.2f, zf + th * 0.5f + 0.028f), V(pw, ph, 0.055f));
                // The trailing Paint resets the colour to Pouch, so the next pouch and the boxes
                // after the loop use it.
                m.Paint(v.Strap).Box(V(px, yy - h * 0.2f + ph * 0.42f, zf + th * 0.5f + 0.057f), V(pw * 0.7f, 0.022f, 0.006f)).Paint(v.Pouch);
            }
            if (v.SawPouches)
                for (int s = -1; s <= 1; s += 2)
                    m.Box(V(s * w * 0.26f, yy - h * 0.28f, zf + th * 0.5f + 0.05f), V(w * 0.42f, 0.15f, 0.1f));
            // Admin pouch + patch.
            m.Box(V(0, yy + h * 0.22f, zf + th * 0.5f + 0.016f), V(w * 0.55f, h * 0.22f, 0.03f));
            m.Paint(Pal.Black).Box(V(0, yy + h * 0.22f, zf + th * 0.5f + 0.033f), V(w * 0.3f, h * 0.08f, 0.004f));
            // The radio pouch and antenna go on the +x side behind the back panel, with the
            // antenna rising 0.42 units.
            if (v.Radio) {                                            // back right pouch + antenna
                m.Paint(v.Pouch).Box(V(sz.x * 0.18f, yy + h * 0.15f, zb - th * 0.5f - 0.035f), V(0.09f, 0.17f, 0.065f));
                m.Paint(Pal.Black).Cyl(V(sz.x * 0.2f, yy + h * 0.25f, zb - th * 0.5f - 0.04f), V(sz.x * 0.26f, yy + h * 0.25f + 0.42f, zb - 0.12f), 0.0045f, 5);
            }
            // Red pouch on the back left.
            m.Paint(Pal.C(0x8c2b22)).Box(V(-sz.x * 0.2f, yy - h * 0.1f, zb - th * 0.5f - 0.03f), V(0.1f, 0.12f, 0.055f));
            // Submesh 2, like the helmet's, is the slot that VestMats fills with Mats.TeamRed.
            m.Mat(2).Paint(Color.white).Box(V(0, yy + h * 0.38f, zf + th * 0.5f + 0.004f), V(w * 0.36f, 0.04f, 0.006f));  // small patch, not a stripe
            return m;
        }

        public static MB Belt(Color webbing, Color pouch, bool holster, Color holsterCol)
        {
            var m = new MB();
            var hp = Body.B("hip");
            Vector3 c = hp.center;
            Vector3 sz = hp.size;
            // The belt sits 22% of the hip height above the hip centre.
            float y = c.y + sz.y * 0.22f;
            // Fourteen segments are placed on an ellipse with radii 0.52 times the hip width and
            // 0.55 times the hip depth. Each is turned by its angle about Y; the ring is centred
            // at x = 0 and at the hip's z.
            for (int i = 0, n = 14; i < n; i++) {
                float a = i / (float)n * Mathf.PI * 2f;
                var p = V(Mathf.Sin(a) * (sz.x * 0.52f), y, c.z + Mathf.Cos(a) * (sz.z * 0.55f));
                m.Paint(webbing).Push().Move(p).Rot(0, a * Mathf.Rad2Deg, 0).Box(V(0,0,0), V(sz.x * 0.26f, 0.065f, 0.03f)).Pop();
            }
            m.Paint(pouch);
            m.Box(V(-sz.x * 0.38f, y - 0.05f, c.z - sz.z * 0.42f), V(0.12f, 0.14f, 0.08f));
            m.Box(V(sz.x * 0.36f, y - 0.01f, c.z - sz.z * 0.4f), V(0.08f, 0.09f, 0.05f));
            // The holster is drawn on the +x side just outside the hip width, with a black block
            // above it.
            if (holster) {
                m.Paint(holsterCol).Box(V(sz.x * 0.55f, y - 0.1f, c.z + 0.02f), V(0.05f, 0.16f, 0.12f));
                m.Paint(Pal.Black).Box(V(sz.x * 0.55f, y + 0.0f, c.z - 0.03f), V(0.04f, 0.06f, 0.04f));
            }
            return m;
        }

        public static MB Groin(Color c)
        {
            var m = new MB();
            var hp = Body.B("hip");
            // A single panel in front of the hip, 42% of the hip width, hanging slightly below the
            // hip centre.
            m.Paint(c).Box(V(0, hp.center.y - hp.size.y * 0.1f, hp.center.z + hp.size.z * 0.55f),
                          V(hp.size.x * 0.42f, hp.size.y * 0.6f, 0.04f));
            return m;
        }

        public static MB Deltoid(Color c)   // shoulders sit on the arms, not the torso
        {
            var m = new MB();
            // Only the left arm's bounds are read, so the pad is modelled once, near the outer
            // (max.x) side of that arm, and rolled 25°.
            var a = Body.B("armL");
            float x = a.max.x - a.size.x * 0.22f;
            m.Paint(c).Push().Move(V(x, a.center.y + a.size.y * 0.25f, a.center.z)).Rot(0, 0, 25f);
            m.Box(V(0, 0, 0), V(a.size.x * 0.34f, 0.04f, a.size.z * 1.25f));
            m.Pop();
            return m;
        }

        public static MB KneePad(Color c)
        {
            var m = new MB();
            // Built from the left shin bounds: the pad sits 0.05 units below the shin top, with a
            // black strap around the leg at the same height.
            var sh = Body.B("shinL");
            m.Paint(c).Box(V(sh.center.x, sh.max.y - 0.05f, sh.center.z + sh.size.z * 0.45f),
                          V(sh.size.x * 0.95f, 0.12f, 0.05f));   // patella block on the front of the knee
            m.Paint(Pal.Black).Box(V(sh.center.x, sh.max.y - 0.05f, sh.center.z), V(sh.size.x * 1.06f, 0.03f, sh.size.z * 0.95f));
            return m;
        }

        public static MB Boot(Color c, Color sole)
        {
            var m = new MB();
            var sh = Body.B("shinL");
            // The boot is stacked up from the bottom of the left shin bounds: the sole at ground
            // level, the main block to 0.16 and the shaft around 0.19.
            float gy = sh.min.y;
            m.Paint(c).Box(V(sh.center.x, gy + 0.08f, sh.center.z + sh.size.z * 0.12f),
                          V(sh.size.x * 1.22f, 0.16f, sh.size.z * 1.35f));             // outsole/midsole
            m.Box(V(sh.center.x, gy + 0.19f, sh.center.z), V(sh.size.x * 1.12f, 0.1f, sh.size.z * 1.05f));  // shaft
            m.Paint(sole).Box(V(sh.center.x, gy + 0.012f, sh.center.z + sh.size.z * 0.12f),
                            V(sh.size.x * 1.26f, 0.025f, sh.size.z * 1.4f));            // rubber sole
            return m;
        }

        public static MB Glove(Color c)
        {
            var m = new MB();
            var fo = Body.B("foreL");
            // The glove sits 0.06 units in from the left forearm's min.x, with a black cuff
            // cylinder reaching toward +x.
            float x = fo.min.x + 0.06f;
            m.Paint(c).Ellipsoid(V(x, fo.center.y, fo.center.z), V(0.085f, fo.size.y * 0.62f, fo.size.z * 0.62f),
                                10, 6, -90f, 90f, 0f, 360f);
            m.Paint(Pal.Black).Cyl(V(x + 0.07f, fo.center.y, fo.center.z), V(x + 0.12f, fo.center.y, fo.center.z), fo.size.y * 0.55f, 10);
            return m;
        }

        public static MB ChemGlove(Color c)   // thin
        {
            var m = new MB();
            var fo = Body.B("foreL");
            // Same layout as Glove, with a smaller ellipsoid and a capped cylinder for the cuff.
            float x = fo.min.x + 0.055f;
            m.Paint(c).Ellipsoid(V(x, fo.center.y, fo.center.z), V(0.062f, fo.size.y * 0.5f, fo.size.z * 0.5f),
                                10, 6, -90f, 90f, 0f, 360f);
            m.Cyl(V(x + 0.045f, fo.center.y, fo.center.z), V(x + 0.085f, fo.center.y, fo.center.z), fo.size.y * 0.44f, fo.size.y * 0.4f, 10, true, true);
            return m;
        }

        public static MB AssaultPack(Color c, Color strap)
        {
            var m = new MB();
            var tb = Body.B("torso");
            // The pack's centre is 0.13 units behind the torso's back face, and the strap boxes
            // sit 0.07 further back on its rear.
            float zb = tb.center.z - tb.size.z * 0.5f - 0.13f;
            m.Paint(c).Box(V(0, tb.center.y + 0.02f, zb), V(tb.size.x * 0.62f, tb.size.y * 0.58f, 0.13f));   // backpack sits behind the panel
            m.Paint(strap).Box(V(0, tb.center.y - tb.size.y * 0.12f, zb - 0.07f), V(tb.size.x * 0.5f, 0.02f, 0.01f));   // straps across the back of the pack
            m.Box(V(0, tb.center.y + tb.size.y * 0.15f, zb - 0.07f), V(tb.size.x * 0.5f, 0.02f, 0.01f));
            return m;
        }

        public static MB Balaclava(Color c)
        {
            var m = new MB();
            Vector3 hc = Body.HeadC;
            // An ellipsoid around the head centre, lowered by 0.04 and slightly wider and deeper
            // than the head radius.
            m.Paint(c).Ellipsoid(hc + V(0, -0.04f, 0.01f), V(Body.HeadR * 1.02f, Body.HeadR * 0.75f, Body.HeadR * 1.04f), 16, 6, -70f, 5f, 0f, 360f);
            return m;
        }

        public static Material[] HelmetMats(string name, Color paint, bool shark, int seed)
        {
            // The generated art texture is 256 by 128.
            var art = TexGen.HelmetArt(256, 128, paint, shark, seed);
            // The painted fabric carries the helmet's own pattern; it stays in the game's colour
            // system (white vertex colour) and only yields to the red/blue team tint.
            return new[] { Mats.Std(name, Color.white, art, 0.12f, 0f), Mats.VC, Mats.TeamRed };
        }

        public static Material[] VestMats(Material cloth)
        {
            // With no cloth material, slot 0 uses Mats.VC like slot 1; slot 2 is always
            // Mats.TeamRed.
            return new[] { cloth ?? Mats.VC, Mats.VC, Mats.TeamRed };
        }

        // ---- Definitions ----------------------------------------------------

        public struct HelmetCfg
        {
            /// <summary>
            /// Helmet compares Kind as exact, case-sensitive strings.
            /// </summary>
            public string Kind;   // ACH, 6B47, MICH, FAST, HEAVYFAST
            public Color Paint;
            public bool Shark;
            public bool NVG;
            public bool Quad;
            public bool Headset;
            public bool Cover;
        }

        public struct VestCfg
        {
            public string Kind;   // HEAVY and RATNIK are plated; anything else is light
            public Color Cloth, Pouch, Strap;
            /// <summary>
            /// Vest clamps negative values to zero.
            /// </summary>
            public int Mags;
            public bool Radio, SawPouches, AkMags, Textured;
        }
    }
}
