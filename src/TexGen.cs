/*
 * Builds camouflage, helmet and emblem textures purely from code. A hash gives pseudo-random
 * lattice values, VN interpolates them with periodic wrap, and FBM sums octaves whose integer
 * periods all divide the unit square, so results tile seamlessly. Pattern methods sample several
 * FBM fields with different periods and seeds, pick palette colours by thresholds where later
 * tests override earlier ones, add slight per-texel brightness jitter, and hand the pixel array to
 * Make. HelmetArt paints shapes directly in UV space, and Emblem tests pixels against a star
 * polygon built by StarPoly.
 */
using UnityEngine;

namespace ModernWarfare
{
    // Fully procedural camouflage / material textures — no source assets.
    // Tileable value-noise FBM drives the patterns, tinted with palette tones.
    public static class TexGen
    {
        static Color C(int hex) { return Pal.C(hex); }

        // ---- noise ----------------------------------------------------------
        static float H(int x, int y, int seed)
        {
            unchecked
            {
                // Unchecked multiply-and-xor integer hash; equal inputs always give the same
                // value, which keeps every texture reproducible from its seed.
                uint h = (uint)(x * 374761393 + y * 668265263 + seed * 1442695041);
                h = (h ^ (h >> 13)) * 1274126177u;
                h ^= h >> 16;
                // The low 24 bits divided by 2^24 give a value in [0,1).
                return (h & 0xFFFFFF) / 16777216f;
            }
        }
        /// <summary>
        /// Always-nonnegative modulo; for example Mod(-1, 4) is 3, so negative lattice coordinates
        /// wrap like positive ones. p must be nonzero.
        /// </summary>
        static int Mod(int a, int p) { int m = a % p; return m < 0 ? m + p : m; }
        static float VN(float x, float y, int px, int py, int seed)
        {
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            // Smoothstep fade (3t² - 2t³) removes visible creases at lattice lines.
            fx = fx * fx * (3 - 2 * fx);
            fy = fy * fy * (3 - 2 * fy);
            // Wrapping lattice corners by the period makes x = px sample the same values as x = 0,
            // which is what makes the noise tile.
            int x1 = Mod(x0, px), x2 = Mod(x0 + 1, px), y1 = Mod(y0, py), y2 = Mod(y0 + 1, py);
            float v00 = H(x1, y1, seed), v10 = H(x2, y1, seed), v01 = H(x1, y2, seed), v11 = H(x2, y2, seed);
            float a = Mathf.Lerp(v00, v10, fx), b = Mathf.Lerp(v01, v11, fx);
            return Mathf.Lerp(a, b, fy);
        }
        // tileable FBM over period px x py
        public static float FBM(float u, float v, int px, int py, int oct, int seed)
        {
            float sum = 0, amp = 1, norm = 0;
            for (int o = 0; o < oct; o++)
            {
                // u and v in [0,1) are scaled to the current period, so one texture spans exactly
                // one period per octave.
                sum += amp * VN(u * px, v * py, px, py, seed + o * 31);
                norm += amp;
                amp *= 0.5f;
                // Doubling the integer period each octave keeps every octave tileable over the
                // same square, and halving the amplitude makes finer detail weaker. The seed
                // offset gives each octave different values.
                px *= 2; py *= 2;
            }
            // Dividing by the summed amplitudes (1.875 for four octaves) keeps the result in
            // [0,1). With oct 0 this is 0/0 and yields NaN.
            return sum / norm;
        }

        static Texture2D Make(int w, int h, Color[] px, string name)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true);
            t.name = name;
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Bilinear;
            t.anisoLevel = 4;
            t.SetPixels(px);
            // Generates mipmaps and leaves the texture readable; with Repeat wrap the tileable
            // patterns repeat without seams.
            t.Apply(true, false);
            return t;
        }

        // colour with faint per-texel variance
        static Color Jit(Color c, float j) { return new Color(c.r * j, c.g * j, c.b * j, 1f); }

        // ---- patterns -------------------------------------------------------
        // Multicam: brushy multi-scale cloud patches
        public static Texture2D Multicam(int size, int seed)
        {
            Color sandLo = C(0xBBA67F), sandMid = C(0xD3C6A2), brush = C(0x8A6F50),
                  brushD = C(0x6C6B47), brown = C(0x46392A), olive = C(0x58653F);
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float u = (float)x / size, v = (float)y / size;
                    // Four fields with different periods and seeds; the ifs below run in order, so
                    // later matches take priority.
                    float b1 = FBM(u, v, 3, 2, 4, seed);        // broad sand/brush
                    float b2 = FBM(u, v, 4, 4, 4, seed + 7);    // cloud structure
                    float b3 = FBM(u, v, 8, 6, 3, seed + 13);   // detail
                    float b4 = FBM(u, v, 12, 3, 3, seed + 21);
                    Color c = sandLo;
                    if (b2 > 0.57f) c = brush;
                    if (b1 > 0.6f) c = brushD;
                    if (b1 < 0.37f) c = sandMid;
                    if (b3 > 0.69f) c = brown;
                    if (b3 < 0.31f && b1 > 0.48f) c = olive;
                    // A narrow band of b4 around 0.5 (±0.012) draws thin brown lines inside cloud
                    // areas.
                    if (Mathf.Abs(b4 - 0.5f) < 0.012f && b2 > 0.45f) c = brown;
                    // The jitter multiplier ranges from 0.95 to just under 1.04.
                    px[y * size + x] = Jit(c, 0.95f + 0.09f * H(x, y, seed));
                }
            return Make(size, size, px, "mw_multicam");
        }

        // digital pattern: square cells in five tones
        public static Texture2D EMR(int size, int seed)
        {
            Color g0 = C(0xA4A98A), g1 = C(0x5A6A43), g2 = C(0x4A392A), g3 = C(0x222320), bl = C(0x80886A);
            var px = new Color[size * size];
            // Cell edge in pixels, at least 2; for example size 512 gives 8-pixel cells.
            int cell = Mathf.Max(2, size / 64);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    int cx = (x / cell) * cell, cy = (y / cell) * cell;
                    // Sampling at the cell corner makes every pixel in a cell share one colour,
                    // including its jitter.
                    float u = (float)cx / size, v = (float)cy / size;
                    float c1 = FBM(u, v, 3, 6, 4, seed);
                    float c2 = FBM(u, v, 5, 9, 3, seed + 5);
                    float c3 = FBM(u, v, 9, 14, 2, seed + 9);
                    Color c = g0;
                    if (c1 > 0.52f) c = bl;
                    if (c1 > 0.58f) c = g1;
                    if (c2 > 0.63f) c = g2;
                    if (c3 > 0.7f) c = g3;
                    px[y * size + x] = Jit(c, 0.96f + 0.06f * H(cx, cy, seed));
                }
            return Make(size, size, px, "mw_emr");
        }

        // disruptive pattern: thresholded FBM bands
        public static Texture2D Disruptive(int size, int seed, Color[] cols, float[] thresholds, int basePeriod, float grime)
        {
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float u = (float)x / size, v = (float)y / size;
                    Color c = cols[0];
                    for (int i = 1; i < cols.Length; i++)
                    {
                        // Colour i uses thresholds[i-1] and period basePeriod+i, so thresholds
                        // needs at least cols.Length-1 entries. A later colour overwrites an
                        // earlier one wherever both pass.
                        float n = FBM(u, v, basePeriod + i, basePeriod + i, 4, seed + i * 17);
                        // bias each band with its own patch scale
                        if (n > thresholds[i - 1]) c = cols[i];
                    }
                    // grime modulation: low-frequency shadow
                    float g = FBM(u, v, 16, 16, 3, seed + 99);
                    // With g in [0,1), the shade spans from 1 - grime/2 up to just under 1 +
                    // grime/2; grime 0.4 gives roughly 0.8 to 1.2.
                    float shade = 1f - grime * 0.5f + grime * g;
                    px[y * size + x] = Jit(c, shade * (0.97f + 0.05f * H(x, y, seed)));
                }
            return Make(size, size, px, "mw_camo_" + seed);
        }

        // solid painted finish with grime
        public static Texture2D Solid(int size, int seed, Color c, float grime)
        {
            // With one colour and no thresholds the band loop never runs, so only grime and jitter
            // vary the finish.
            return Disruptive(size, seed, new[] { c }, new float[0], 2, grime);
        }

        // ---- artwork --------------------------------------------------------
        // Helmet cover artwork in UV space, with an optional shark jaw and eyes motif.
        public static Texture2D HelmetArt(int w, int h, Color paint, bool shark, int seed)
        {
            var px = new Color[w * h];
            // pebbling base
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float u = (float)x / w, v = (float)y / h;
                    float n = FBM(u, v, 8, 4, 3, seed);
                    Color c = Jit(paint, 0.88f + 0.2f * n);
                    // brim band: darker tint
                    if (v < 0.04f) c = Color.Lerp(c, Pal.Black, 0.5f);
                    px[y * w + x] = c;
                }
            if (shark)
            {
                Color mouth = C(0xB3241D), dotW = C(0xF2EEE4), black = C(0x141414);
                // shark jaw + eye, U centred at 0.5 (v 0 = bottom)
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        float du = (float)x / w - 0.5f, v = (float)y / h;
                        // taper: jaw half-height widest at the middle, narrowing
                        // toward both edges
                        float jawWide = 0.17f;
                        if (Mathf.Abs(du) < jawWide)
                        {
                            float q = du / jawWide;
                            // With q = 0 at the centre, half is 0.30 and gum 0.08; at q = 1 half
                            // is 0.32 and gum 0.15, and at q = -1 half is 0.28 and gum 0.15, so
                            // the mouth narrows toward both sides with a slight tilt.
                            float half = 0.30f - 0.05f * q * q + 0.02f * q;
                            float gum = 0.08f + 0.07f * q * q;
                            float mid = (half + gum) * 0.5f;
                            if (v > gum && v < half)
                            {
                                Color c = mouth;
                                // teeth: sawtooth zig-zag on upper and lower gum lines
                                float tp = Mathf.Repeat((du + 0.5f) * 38f, 1f);
                                float saw = 1f - Mathf.Abs(tp - 0.5f) * 2f;
                                // Teeth reach 42% of the opening from each side, so upper and
                                // lower tips (84% in total) never meet.
                                float amp = (half - gum) * 0.42f;
                                if (v > half - saw * amp) c = dotW;   // upper teeth
                                if (v < gum + saw * amp) c = dotW;    // lower teeth
                                // tiny dark gum line between the two jaws
                                if (Mathf.Abs(v - mid) < 0.006f) c = black;
                                px[y * w + x] = c;
                            }
                            else if (Mathf.Abs(v - half) < 0.012f || Mathf.Abs(v - gum) < 0.012f)
                            {
                                // Outside the mouth, pixels within 0.012 of either jaw curve
                                // become a dark lip line.
                                if (v > gum - 0.012f && v < half + 0.012f)
                                    px[y * w + x] = black;
                            }
                        }
                        // eyes (both sides)
                        float[] cxs = { -0.2f, 0.2f };
                        foreach (float cx in cxs)
                        {
                            // Horizontal distance is stretched by 2.6 and vertical by the root of
                            // 1.6, so the eyes are ellipses centred at du ±0.2 and v 0.43. They
                            // are drawn after the jaw and override it.
                            float dx = (du - cx) * 2.6f, dy = v - 0.43f;
                            float r = Mathf.Sqrt(dx * dx + dy * dy * 1.6f);
                            if (r < 0.065f) px[y * w + x] = black;
                            if (r < 0.05f) px[y * w + x] = dotW;
                            // pupil
                            float pr = Mathf.Sqrt((du - cx * 1.05f) * (du - cx * 1.05f) * 2.6f * 2.6f + dy * dy * 1.6f);
                            if (pr < 0.024f) px[y * w + x] = black;
                        }
                    }
            }
            var t = Make(w, h, px, shark ? "mw_helmet_shark" : "mw_helmet");
            // The artwork is not tileable, so edges are clamped instead of repeated.
            t.wrapMode = TextureWrapMode.Clamp;
            return t;
        }

        // a flat stencil emblem: ring + filled field + outlined five-point star
        public static Texture2D Emblem(int size, Color ring, Color field, Color star, Color starEdge)
        {
            var px = new Color[size * size];
            float c = (size - 1) * 0.5f;
            // The star centre sits slightly below the texture centre; its outer radius is
            // 0.36*size and its inner radius 0.145*size.
            Vector2[] starPts = StarPoly(new Vector2(c, c * 0.98f), size * 0.36f, size * 0.145f);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = x - c, dy = y - c;
                    // r is normalised so 1 reaches the texture edge; ring spans 0.86 to 0.98 and
                    // the field is inside 0.86.
                    float r = Mathf.Sqrt(dx * dx + dy * dy) / (size * 0.5f);
                    Color col = new Color(0, 0, 0, 0);
                    if (r < 0.98f) col = ring;
                    if (r < 0.86f) col = field;
                    Vector2 p = new Vector2(x, y);
                    if (Inside(starPts, p)) col = star;
                    else if (DistToPoly(starPts, p) < size * 0.025f && r < 0.86f) col = starEdge;
                    // Feathers the outer rim: alpha falls from 1 at r 0.98 to 0 at r 1; r 0.99
                    // gives 0.5. Beyond r 1 the pixel stays transparent.
                    if (r >= 0.98f && r < 1f) col = new Color(ring.r, ring.g, ring.b, (1f - r) * 50f);
                    px[y * size + x] = col;
                }
            var t = Make(size, size, px, "mw_emblem");
            t.wrapMode = TextureWrapMode.Clamp;
            return t;
        }

        static Vector2[] StarPoly(Vector2 c, float ro, float ri)
        {
            var pts = new Vector2[10];
            for (int i = 0; i < 10; i++)
            {
                // Starts at 90 degrees (pointing up) and steps 36 degrees, alternating outer and
                // inner radius to make five points.
                float ang = Mathf.PI * 0.5f + i * Mathf.PI / 5f;
                float r = (i % 2 == 0) ? ro : ri;
                pts[i] = c + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * r;
            }
            return pts;
        }
        static bool Inside(Vector2[] poly, Vector2 p)
        {
            bool inside = false;
            // Even-odd ray cast: each edge crossing a horizontal ray to the right toggles the
            // result. The y-straddle test also guarantees the division below never has a zero
            // denominator.
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                if (((poly[i].y > p.y) != (poly[j].y > p.y)) &&
                    p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                    inside = !inside;
            return inside;
        }
        static float DistToPoly(Vector2[] poly, Vector2 p)
        {
            float best = float.MaxValue;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                Vector2 a = poly[j], b = poly[i];
                Vector2 ab = b - a;
                // Projects p onto each edge and clamps to the segment; the floor guards against
                // repeated vertices.
                float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(ab.sqrMagnitude, 1e-5f));
                best = Mathf.Min(best, (a + ab * t - p).magnitude);
            }
            return best;
        }

        // sprites from textures (for item icons)
        public static Sprite ToSprite(Texture2D t)
        {
            // Uses the whole texture with a centred pivot at 100 pixels per unit.
            return Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
