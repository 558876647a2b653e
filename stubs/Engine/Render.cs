// Stand-in for the engine's (Unity's) render-side data: meshes (arrays, submeshes, bounds,
// normals), materials holding their properties, shaders by name, textures with real pixels,
// sprites, renderers, LOD groups, lights and cameras. There is no renderer: nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0 { get; set; }
        public float weight0 { get; set; }
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0], m_Normals = new Vector3[0];
        Vector2[] m_UV = new Vector2[0];
        Color[] m_Colors = new Color[0];
        BoneWeight[] m_BoneWeights = new BoneWeight[0];
        Matrix4x4[] m_Bindposes = new Matrix4x4[0];
        List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        Bounds m_Bounds;
        public IndexFormat indexFormat { get; set; }

        public Mesh() { }

        internal static Mesh Primitive(PrimitiveType type)
        {
            // a unit cube stands for every primitive's shape
            var m = new Mesh { name = type.ToString() };
            var v = new List<Vector3>(); var t = new List<int>();
            Vector3[] dirs = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (Vector3 n in dirs)
            {
                Vector3 a = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up, b = Vector3.Cross(n, a);
                int s = v.Count;
                v.Add((n - a - b) * 0.5f); v.Add((n + a - b) * 0.5f); v.Add((n + a + b) * 0.5f); v.Add((n - a + b) * 0.5f);
                t.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
            }
            m.vertices = v.ToArray();
            m.triangles = t.ToArray();
            m.RecalculateNormals();
            return m;
        }

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set { m_Vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector2[] uv { get => (Vector2[])m_UV.Clone(); set => m_UV = (Vector2[])(value ?? new Vector2[0]).Clone(); }
        // nothing reads the second UV set back: there is no renderer
        public Vector2[] uv2 { set { } }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = (Color[])(value ?? new Color[0]).Clone(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])m_BoneWeights.Clone(); set => m_BoneWeights = (BoneWeight[])(value ?? new BoneWeight[0]).Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_Bindposes.Clone(); set => m_Bindposes = (Matrix4x4[])(value ?? new Matrix4x4[0]).Clone(); }
        public int vertexCount => m_Vertices.Length;
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]);
                if (m_SubMeshes.Count > value) m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value);
            }
        }
        public int[] triangles
        {
            get => m_SubMeshes.SelectMany(s => s).ToArray();
            set { m_SubMeshes = new List<int[]> { Checked(value) }; }
        }
        int[] Checked(int[] idx)
        {
            idx = (int[])(idx ?? new int[0]).Clone();
            foreach (int i in idx)
                if (i < 0 || i >= m_Vertices.Length) throw new ArgumentException("Mesh.triangles: some indices are referencing out of bounds vertices. IndexCount: " + idx.Length + ", VertexCount: " + m_Vertices.Length);
            if (idx.Length % 3 != 0) throw new ArgumentException("Mesh.triangles: the index count must be a multiple of 3");
            if (m_Vertices.Length > 65535 && indexFormat == IndexFormat.UInt16) throw new ArgumentException("Mesh.vertices is too large for 16-bit indices");
            return idx;
        }
        public void SetTriangles(int[] tris, int submesh) => SetTriangles(tris, submesh, true);
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count) throw new IndexOutOfRangeException("Failed setting triangles. Submesh index is out of bounds.");
            m_SubMeshes[submesh] = Checked(tris);
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris.ToArray(), submesh, true);
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        public void SetColors(List<Color> c) => colors = c.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); else uv2 = uvs.ToArray(); }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = default; return; }
            Bounds b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            m_Bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (int[] s in m_SubMeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(m_Vertices[s[i + 1]] - m_Vertices[s[i]], m_Vertices[s[i + 2]] - m_Vertices[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }
        // nothing reads tangents back: there is no renderer
        public void RecalculateTangents() { }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Known = new Dictionary<string, Shader>();
        Shader() { }
        // every name answers with its one shader
        public static Shader Find(string name)
        {
            if (name == null) return null;
            // unlike Unity, which returns null for a shader name it does not know, any non-null
            // name gets a shader here, made on first request and kept so that later calls with
            // that name return the same object.
            if (!s_Known.TryGetValue(name, out Shader s)) s_Known[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        Shader m_Shader;
        Dictionary<string, object> m_Props = new Dictionary<string, object>();
        HashSet<string> m_Keywords = new HashSet<string>();
        Dictionary<string, string> m_Tags = new Dictionary<string, string>();

        public Material(Shader shader) { m_Shader = shader; name = ""; }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            m_Shader = source.m_Shader; name = source.name;
            m_Props = new Dictionary<string, object>(source.m_Props);
            m_Keywords = new HashSet<string>(source.m_Keywords);
            m_Tags = new Dictionary<string, string>(source.m_Tags);
        }
        internal override Object Duplicate() => new Material(this);

        public Shader shader { get => m_Shader; set => m_Shader = value; }
        // nothing reads the render queue back: there is no renderer
        public int renderQueue { set { } }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        // a shader answers for the properties it was given, plus the common ones every shader here has
        public bool HasProperty(string n) => m_Props.ContainsKey(n) || n == "_Color" || n == "_MainTex";
        public void SetColor(string n, Color c) => m_Props[n] = c;
        public Color GetColor(string n) => m_Props.TryGetValue(n, out object v) && v is Color c ? c : Color.white;
        public void SetFloat(string n, float f) => m_Props[n] = f;
        public void SetInt(string n, int i) => m_Props[n] = (float)i;
        public void SetTexture(string n, Texture t) => m_Props[n] = t;
        public Texture GetTexture(string n) => m_Props.TryGetValue(n, out object v) ? v as Texture : null;
        public void EnableKeyword(string k) => m_Keywords.Add(k);
        public void SetOverrideTag(string tag, string val) => m_Tags[tag] = val;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public virtual int mipmapCount => 1;
    }

    public sealed class Texture2D : Texture
    {
        internal Color[] m_Pixels;
        internal int m_W, m_H;
        bool m_Mip, m_Readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_W = Math.Max(1, width); m_H = Math.Max(1, height); m_Mip = mipChain;
            m_Pixels = new Color[m_W * m_H];
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = new Color(0.804f, 0.804f, 0.804f, 1f);
        }

        public override int width { get => m_W; set { } }
        public override int height { get => m_H; set { } }
        public override int mipmapCount
        {
            get { if (!m_Mip) return 1; int n = 1, s = Math.Max(m_W, m_H); while (s > 1) { s >>= 1; n++; } return n; }
        }

        void Readable() { if (!m_Readable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts."); }

        public Color GetPixel(int x, int y) { Readable(); x = Wrap(x, m_W); y = Wrap(y, m_H); return m_Pixels[y * m_W + x]; }
        int Wrap(int i, int n) => wrapMode == TextureWrapMode.Repeat ? ((i % n) + n) % n : Mathf.Clamp(i, 0, n - 1);
        public Color GetPixelBilinear(float u, float v)
        {
            Readable();
            float x = u * m_W - 0.5f, y = v * m_H - 0.5f;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            Color a = GetPixel(x0, y0), b = GetPixel(x0 + 1, y0), c = GetPixel(x0, y0 + 1), d = GetPixel(x0 + 1, y0 + 1);
            return Color.Lerp(Color.Lerp(a, b, fx), Color.Lerp(c, d, fx), fy);
        }
        public Color[] GetPixels() { Readable(); return (Color[])m_Pixels.Clone(); }
        /// <summary>
        /// the mip level is ignored and the full base-level pixels come back for every level; Unity
        /// returns the smaller array of the level asked for.
        /// </summary>
        public Color[] GetPixels(int miplevel) => GetPixels();
        public void SetPixel(int x, int y, Color c) { Readable(); if (x >= 0 && y >= 0 && x < m_W && y < m_H) m_Pixels[y * m_W + x] = c; }
        public void SetPixels(Color[] colors) { Readable(); if (colors.Length != m_Pixels.Length) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data available"); m_Pixels = (Color[])colors.Clone(); }
        public void Apply() => Apply(true, false);
        /// <summary>
        /// the only effect here is dropping readability: no mipmaps are rebuilt and nothing is
        /// uploaded, whereas Unity's Apply sends the pixels to the GPU and, with updateMipmaps,
        /// recomputes the lower mip levels.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) m_Readable = false; }
        // the pixels stay as they are: there is no renderer for a compressed format to serve
        public void Compress(bool highQuality) { }
        internal void Load(int w, int h, Color[] px) { m_W = w; m_H = h; m_Pixels = px; }
        public byte[] EncodeToPNG() { Readable(); return Png.Encode(m_W, m_H, m_Pixels); }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (!Png.TryDecode(data, out int w, out int h, out Color[] px)) return false;
            tex.Load(w, h, px);
            if (markNonReadable) tex.Apply(false, true);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            // rect, pivot and pixelsPerUnit are ignored and the sprite holds no reference to the
            // texture, only its name; Unity's sprite keeps the texture, rect and pivot it was made
            // from.
            return new Sprite { name = texture.name };
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])(value ?? new Material[0]).Clone(); }
        public Material[] materials
        {
            get { if (!m_Instanced) { m_Materials = m_Materials.Select(m => m == null ? null : new Material(m)).ToArray(); m_Instanced = true; } return sharedMaterials; }
            set => sharedMaterials = value;
        }
        bool m_Instanced;
        public virtual Bounds bounds
        {
            get
            {
                MeshFilter mf = GetComponent<MeshFilter>();
                return WorldBounds(mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero));
            }
        }
        internal Bounds WorldBounds(Bounds lb) => Bounds.Transform(transform.localToWorldMatrix, lb);
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public Bounds localBounds;
        public bool updateWhenOffscreen;
        public override Bounds bounds => WorldBounds(localBounds);
    }

    public enum LineTextureMode { Stretch }

    public class LineRenderer : Renderer
    {
        Vector3[] m_Positions = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public int numCornerVertices { get; set; }
        public int positionCount { get => m_Positions.Length; set => Array.Resize(ref m_Positions, value); }
        public void SetPositions(Vector3[] p) { m_Positions = (Vector3[])p.Clone(); }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public Gradient colorGradient { get; set; }
        public int numCapVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public bool emitting { get; set; } = true;
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        LOD[] m_LODs = new LOD[0];
        public LOD[] GetLODs() => (LOD[])m_LODs.Clone();
        public void SetLODs(LOD[] lods) { m_LODs = (LOD[])(lods ?? new LOD[0]).Clone(); }
        // nothing reads the group's size or reference point back: there is no renderer
        public void RecalculateBounds() { }
    }

    public class Light : Behaviour { }

    public class Camera : Behaviour
    {
        internal static readonly List<Camera> s_All = new List<Camera>();
        internal override void Registered(bool on) { if (on) { if (!s_All.Contains(this)) s_All.Add(this); } else s_All.Remove(this); }

        public static Camera main => s_All.FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));

        // OnPreCull goes to the scripts on each enabled camera's object
        internal static void PreCull()
        {
            foreach (Camera c in s_All.ToArray())
            {
                if (!c.isActiveAndEnabled) continue;
                foreach (Component k in c.gameObject.m_Components.ToArray())
                    if (k is MonoBehaviour mb && mb.m_Started && mb.isActiveAndEnabled && mb.m_Msgs?.OnPreCull != null) Lifecycle.Call(mb, mb.m_Msgs.OnPreCull);
            }
        }
    }

    public static class Screen
    {
        /// <summary>
        /// the screen size is fixed at 1920 by 1080 here; Unity reports the actual resolution of
        /// the window or display.
        /// </summary>
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    public static class ScreenCapture
    {
        // there is no renderer: the capture is a blank image of the screen's size
        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);
        public static void CaptureScreenshot(string filename, int superSize)
        {
            int s = Math.Max(1, superSize);
            var px = new Color[Screen.width * s * Screen.height * s];
            for (int i = 0; i < px.Length; i++) px[i] = Color.black;
            System.IO.File.WriteAllBytes(filename, Png.Encode(Screen.width * s, Screen.height * s, px));
        }
    }
}
