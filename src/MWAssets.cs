/*
 * Locates a folder of imported assets and loads custom binary meshes, PNG textures, materials and
 * icon sprites from it. Each result is cached in a static dictionary by key, so repeated requests
 * return the same object. AssetLib.Init picks the folder into Dir and must run before the loaders,
 * which all combine paths with it. Build turns a loaded mesh into a Unity Mesh with one submesh
 * and material per non-glass group. It gets those materials through Material, which needs
 * Mats.Init to have set the Standard shader. Mats collects shared materials from vanilla game
 * prefabs, with Standard-shader fallbacks built by Std.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Landfall.TABS;
using UnityEngine;

namespace ModernWarfare
{
    /// <summary>Loader for the pipeline's imported meshes (.mwm), texture maps and icons.</summary>
    public static class AssetLib
    {
        /// <summary>
        /// The mesh, texture and icon caches also store null for a failed load, so the disk is not
        /// probed again for that key.
        /// </summary>
        static readonly Dictionary<string, Mwm> meshes = new Dictionary<string, Mwm>();
        static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
        static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();
        public static string Dir;
        /// <summary>
        /// Loaded counts meshes read from disk and Missing counts keys whose file was absent; since
        /// both outcomes are cached, each key adds to them at most once.
        /// </summary>
        public static int Loaded, Missing;

        public static void Init()
        {
            // Candidate folders in priority order; add normalises each to a full path, drops
            // duplicates and silently ignores paths that fail to resolve.
            var cands = new System.Collections.Generic.List<string>();
            Action<string> add = (p) => { try { if (!string.IsNullOrEmpty(p)) { p = System.IO.Path.GetFullPath(p); if (!cands.Contains(p)) cands.Add(p); } } catch {} };
            string folder = Plugin.Folder;
            add(Path.Combine(folder, "arma"));
            add(Path.Combine(Path.Combine(folder, "ModernWarfare"), "arma"));
            try { add(Path.Combine(Path.GetDirectoryName(folder), "arma")); add(Path.Combine(Path.Combine(Path.GetDirectoryName(folder), "ModernWarfare"), "arma")); } catch {}
            // Also accepts any folder named arma found under the BepInEx plugin path, searched a
            // few levels deep.
            try { foreach (string found in SafeFind(BepInEx.Paths.PluginPath, "arma", 4)) add(found); } catch {}
            try { add(Path.Combine(Path.Combine(Path.Combine(BepInEx.Paths.GameRootPath, "BepInEx"), "plugins"), Path.Combine("ModernWarfare", "arma"))); } catch {}
            Dir = null;
            int best = 0;
            // Keeps the candidate with the most .mwm files, and ties go to the earlier one because
            // the comparison is strict. The loop stops at the first usable folder under the plugin
            // folder, so later candidates are not scanned even if they hold more meshes.
            foreach (string c in cands)
            {
                int n = Valid(c);
                Plugin.Log.LogInfo($"  asset folder {c}: {(n > 0 ? n + " meshes" : "not usable")}");
                if (n > best) { best = n; Dir = c; }
                if (n > 0 && c.StartsWith(folder, System.StringComparison.OrdinalIgnoreCase)) break;
            }
            // With nothing usable, Dir still points at the default location, so later lookups
            // simply find no files rather than combining with a null path.
            if (Dir == null) Dir = Path.Combine(folder, "arma");
            Plugin.Log.LogInfo("Imported assets: " + (best > 0 ? best + " meshes in " + Dir : "NONE FOUND - procedural fallbacks (put the 'arma' folder next to ModernWarfare.dll)"));
        }

        /// <summary>
        /// Returns the number of .mwm files in d. It returns 0 unless d also has manifest.json and
        /// a tex subfolder, and any IO error also counts as 0.
        /// </summary>
        static int Valid(string d)
        {
            try
            {
                if (!Directory.Exists(d) || !File.Exists(Path.Combine(d, "manifest.json")) || !Directory.Exists(Path.Combine(d, "tex"))) return 0;
                return Directory.GetFiles(d, "*.mwm").Length;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Depth-limited search using an explicit stack of (directory, level) pairs. A matching
        /// directory is collected and not descended into. A directory at level depth still has its
        /// children compared but not pushed, so with depth 4 matches up to five levels below root
        /// are found. Unreadable directories are skipped.
        /// </summary>
        static List<string> SafeFind(string root, string name, int depth)
        {
            var found = new List<string>();
            var st = new Stack<KeyValuePair<string, int>>();
            st.Push(new KeyValuePair<string, int>(root, 0));
            while (st.Count > 0)
            {
                var cur = st.Pop();
                string[] subs;
                try { subs = Directory.GetDirectories(cur.Key); } catch { continue; }
                foreach (string s in subs)
                {
                    if (string.Equals(Path.GetFileName(s), name, System.StringComparison.OrdinalIgnoreCase)) found.Add(s);
                    else if (cur.Value < depth) st.Push(new KeyValuePair<string, int>(s, cur.Value + 1));
                }
            }
            return found;
        }

        public static bool Has(string key) { return Dir != null && File.Exists(Path.Combine(Dir, key + ".mwm")); }

        /// <summary>
        /// Reads a little-endian binary mesh: four magic bytes, a vertex count n, then n positions,
        /// n normals and n UVs as floats. Next comes a group count with each group's texture name,
        /// mode and triangle index list, then named points as a string plus three floats. A wrong
        /// magic throws and leaves nothing cached for the key.
        /// </summary>
        public static Mwm Load(string key)
        {
            Mwm cached;
            if (meshes.TryGetValue(key, out cached)) return cached;
            string file = Path.Combine(Dir, key + ".mwm");
            if (!File.Exists(file)) { Missing++; meshes[key] = null; return null; }
            Mwm m;
            using (BinaryReader br = new BinaryReader(File.OpenRead(file)))
            {
                string magic = Encoding.ASCII.GetString(br.ReadBytes(4));
                if (magic != "MWM1") throw new Exception("bad mesh " + file);
                m = new Mwm();
                m.Key = key;
                int n = br.ReadInt32();
                m.P = new Vector3[n]; m.N = new Vector3[n]; m.UV = new Vector2[n];
                int i;
                for (i = 0; i < n; i++) m.P[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                for (i = 0; i < n; i++) m.N[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                // V is stored flipped: a value of 0.25 in the file becomes 0.75.
                for (i = 0; i < n; i++) m.UV[i] = new Vector2(br.ReadSingle(), 1f - br.ReadSingle());
                int gn = br.ReadInt32();
                for (int g = 0; g < gn; g++)
                {
                    MwmGroup gr = new MwmGroup();
                    gr.Tex = Str(br); gr.Mode = Str(br);
                    int it = br.ReadInt32(); gr.Idx = new int[it];
                    for (int t = 0; t < it; t++) gr.Idx[t] = br.ReadInt32();
                    m.G.Add(gr);
                }
                int pn = br.ReadInt32();
                for (int p = 0; p < pn; p++) m.Pts[Str(br)] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
            }
            meshes[key] = m;
            Loaded++;
            return m;
        }

        /// <summary>
        /// Length-prefixed UTF-8 string: an Int32 byte count followed by that many bytes; a count
        /// of zero or less yields an empty string and reads nothing more.
        /// </summary>
        static string Str(BinaryReader br)
        {
            int n = br.ReadInt32();
            return n > 0 ? Encoding.UTF8.GetString(br.ReadBytes(n)) : "";
        }

        /// <summary>
        /// Looks the file up in the tex subfolder of Dir by its full file name, extension included;
        /// a missing or undecodable file caches null.
        /// </summary>
        public static Texture2D Texture(string name)
        {
            Texture2D cached;
            if (textures.TryGetValue(name, out cached)) return cached;
            Texture2D t = LoadFile(Path.Combine(Path.Combine(Dir, "tex"), name), name);
            textures[name] = t;
            return t;
        }

        /// <summary>
        /// The 2x2 size is a placeholder, because LoadImage resizes the texture to the decoded
        /// image. The first Apply builds the mip chain from the full-resolution pixels.
        /// </summary>
        public static Texture2D LoadFile(string file, string name)
        {
            if (file == null || !File.Exists(file)) return null;
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = name };
            if (!ImageConversion.LoadImage(t, File.ReadAllBytes(file))) return null;
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            t.Apply(true, false);
            // x & (x - 1) is zero only for powers of two: 256 & 255 = 0, while 300 & 299 = 296.
            // Only such textures of at least 4x4 are compressed, and a failed compression is
            // ignored, leaving the texture uncompressed.
            bool powerOfTwo = (t.width & (t.width - 1)) == 0 && (t.height & (t.height - 1)) == 0 && t.width >= 4 && t.height >= 4;
            if (powerOfTwo) { try { t.Compress(true); } catch { } }
            // The texture stays readable, so AvgColor and the icon colours can read its pixels.
            t.Apply(false, false);
            return t;
        }

        /// <summary>
        /// Builds one Standard material per texture and mode pair, cached under a key such as
        /// "hull.png|cutout". A missing texture leaves the material plain white. Only the mode
        /// "cutout" changes the render setup; every other mode, including an empty one, stays
        /// opaque.
        /// </summary>
        public static Material Material(string tex, string mode)
        {
            string key = tex + "|" + mode;
            Material cached;
            if (materials.TryGetValue(key, out cached)) return cached;
            Material m = new Material(Mats.Standard);
            m.name = "mw_" + tex;
            m.color = Color.white;
            Texture2D t = Texture(tex);
            if (t != null) m.mainTexture = t;
            m.SetFloat("_Glossiness", 0.22f);
            m.SetFloat("_Metallic", 0f);
            if (mode == "cutout")
            {
                m.SetFloat("_Mode", 1f);
                m.SetOverrideTag("RenderType", "TransparentCutout");
                m.SetInt("_SrcBlend", 1);
                m.SetInt("_DstBlend", 0);
                m.SetInt("_ZWrite", 1);
                m.SetFloat("_Cutoff", 0.5f);
                m.EnableKeyword("_ALPHATEST_ON");
                m.renderQueue = 2450;
            }
            materials[key] = m;
            return m;
        }

        /// <summary>
        /// Reads icon_&lt;key&gt;.png straight from Dir, not from tex, into a texture without
        /// mipmaps. It wraps it in a sprite covering the whole image, with a centred pivot and 100
        /// pixels per unit. A missing or undecodable file caches null.
        /// </summary>
        public static Sprite Icon(string key)
        {
            Sprite cached;
            if (icons.TryGetValue(key, out cached)) return cached;
            Sprite s = null;
            string file = Path.Combine(Dir, "icon_" + key + ".png");
            if (File.Exists(file))
            {
                Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (ImageConversion.LoadImage(t, File.ReadAllBytes(file)))
                {
                    t.wrapMode = TextureWrapMode.Clamp;
                    s = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
                }
            }
            icons[key] = s;
            return s;
        }

        /// <summary>trs combined mesh for one model: materials per group</summary>
        public static Mesh Build(Mwm m, Matrix4x4 xf, out Material[] mats)
        {
            // The inverse-transpose keeps normals perpendicular to surfaces under non-uniform
            // scale, and they are renormalised afterwards. Positions and normals are baked through
            // xf, while UVs are shared unchanged.
            Matrix4x4 nm = xf.inverse.transpose;
            Vector3[] pv = new Vector3[m.P.Length], nv = new Vector3[m.N.Length];
            for (int i = 0; i < pv.Length; i++)
            {
                pv[i] = xf.MultiplyPoint3x4(m.P[i]);
                nv[i] = nm.MultiplyVector(m.N[i]).normalized;
            }
            Mesh me = new Mesh();
            me.name = "mw_" + m.Key;
            // 16-bit indices cannot address more than 65535 vertices, so larger meshes switch to
            // 32-bit indices.
            if (pv.Length > 65000) me.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            me.vertices = pv;
            me.normals = nv;
            me.uv = m.UV;
            // Glass groups are left out entirely, so submesh g and mats[g] both refer to the g-th
            // non-glass group: with groups A, glass, B, A becomes submesh 0 and B submesh 1.
            List<MwmGroup> visible = new List<MwmGroup>();
            for (int g = 0; g < m.G.Count; g++)
                if (m.G[g].Mode != "glass") visible.Add(m.G[g]);
            me.subMeshCount = Mathf.Max(1, visible.Count);
            mats = new Material[me.subMeshCount];
            for (int g = 0; g < visible.Count; g++)
            {
                me.SetTriangles(visible[g].Idx, g);
                mats[g] = Material(visible[g].Tex, visible[g].Mode);
            }
            // A mesh with no visible group still has one empty submesh, which gets the shared
            // vertex-colour material so the array has no null entry.
            if (visible.Count == 0) mats[0] = Mats.VC;
            me.RecalculateBounds();
            return me;
        }

        /// <summary>average colour of a named texture</summary>
        public static Color AvgColor(string tex)
        {
            // Averages a small mip level rather than the full image: a 1024x1024 texture has 11
            // levels, so level 4 (64x64, 4096 pixels) is read. A texture with a single level reads
            // level 0. Errors and missing textures give gray, and alpha is forced to 1.
            Texture2D t = Texture(tex);
            if (t == null) return Color.gray;
            try
            {
                Color[] px = t.GetPixels(Mathf.Min(4, t.mipmapCount - 1));
                Color avg = new Color(0, 0, 0, 0);
                foreach (Color c in px) avg += c;
                avg /= Mathf.Max(1, px.Length);
                avg.a = 1f;
                return avg;
            }
            catch { return Color.gray; }
        }
    }

    /// <summary>Shader and shared materials.</summary>
    public static class Mats
    {
        public static Material VC, TeamRed, TeamBlue, Glass, Glow;
        public static Shader Standard;
        static readonly Dictionary<string, Material> cache = new Dictionary<string, Material>();

        /// <summary>
        /// Must run before any AssetLib material or Std call, since those create materials from
        /// Standard. Picks the vertex-colour material from the first renderer material on a vanilla
        /// unit prefab that uses the named shader, falling back to a Standard material.
        /// </summary>
        public static void Init()
        {
            Standard = Shader.Find("Standard");
            GameObject vehicle = Registry.VanillaBase("Leg_Tank_1");
            if (vehicle != null)
                foreach (Renderer r in vehicle.GetComponentsInChildren<Renderer>(true))
                    foreach (Material m in r.sharedMaterials)
                        if (VC == null && m != null && m.shader != null && m.shader.name == "TFBG/SimpleVertexColorUnit") VC = m;
            if (VC == null)
            {
                Plugin.Log.LogWarning("vertex colour material not found; using Standard");
                VC = new Material(Standard);
            }
            GameObject weapon = Registry.VanillaWeapon("Leg_TankShoot_1");
            if (weapon != null)
            {
                // Team materials come from the first TeamColor on the vanilla weapon that has both
                // colours set; otherwise Standard red and blue materials are made.
                foreach (TeamColor tc in weapon.GetComponentsInChildren<TeamColor>(true))
                {
                    if (tc.redMaterial != null && tc.blueMaterial != null)
                    {
                        TeamRed = tc.redMaterial; TeamBlue = tc.blueMaterial; break;
                    }
                }
            }
            if (TeamRed == null)
            {
                TeamRed = Std("mw_team_red", new Color(0.8f, 0.15f, 0.12f, 1f), null, 0.2f, 0f);
                TeamBlue = Std("mw_team_blue", new Color(0.15f, 0.3f, 0.85f, 1f), null, 0.2f, 0f);
            }
            Glass = Std("mw_glass", new Color(0.16f, 0.22f, 0.26f, 1f), null, 0.95f, 0.3f);
            // Glow is taken from the muzzle-flash particle renderer of a vanilla rifle and stays
            // null if that chain is not found, while Glass is always a Standard material.
            GameObject rifle = Registry.VanillaWeapon("Winchester_1");
            if (rifle != null)
            {
                Transform flash = Ext.FindDeep(rifle.transform, "Muzzle_flash");
                if (flash != null)
                {
                    ParticleSystemRenderer pr = flash.GetComponent<ParticleSystemRenderer>();
                    if (pr != null) Glow = pr.sharedMaterial;
                }
            }
            Plugin.Log.LogInfo("Materials: VC=" + (VC ? VC.name : "null") + " team=" + (TeamRed ? TeamRed.name : "null") + " glow=" + (Glow ? Glow.name : "null"));
        }
        /// <summary>One Standard material per name (cached).</summary>
        public static Material Std(string name, Color c, Texture2D tex, float smooth, float metal)
        {
            // The cache is keyed by name alone, so a later call with the same name but another
            // colour, texture or values returns the first material unchanged.
            Material cached;
            if (cache.TryGetValue(name, out cached)) return cached;
            Material m = new Material(Standard);
            m.name = name;
            m.color = c;
            if (tex != null) m.mainTexture = tex;
            m.SetFloat("_Glossiness", smooth);
            m.SetFloat("_Metallic", metal);
            cache[name] = m;
            return m;
        }
        /// <summary>
        /// A white tint leaves the texture's own colours unaltered, since the Standard colour
        /// multiplies the texture.
        /// </summary>
        public static Material Camo(string name, Texture2D tex, float smooth) { return Std(name, Color.white, tex, smooth, 0f); }
    }
}
