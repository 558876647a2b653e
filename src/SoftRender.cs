/*
 * Renders a list of mesh parts into a transparent square texture without the GPU. Render first
 * flattens every part's triangles into parallel position, normal and colour lists, three entries
 * per triangle, in rotated view space. It then fits their x/y bounds into a canvas twice the
 * requested size, depth-tests and flat-shades each triangle, and rings the silhouette with an
 * outline colour. Finally it averages each 2x2 block into the output. SavePng writes such a
 * texture to disk and logs rather than throws on failure.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

namespace ModernWarfare
{
    // Rasterizes mesh triangles into a pixel buffer on the CPU with a depth
    // buffer, flat shading and an outline, then downsamples the result 2x.
    public static class SoftRender
    {
        public class Part { public MB Mesh; public Matrix4x4 Xf = Matrix4x4.identity; public Color[] SubColors; }

        public static Texture2D Render(List<Part> parts, Quaternion view, int size, float padFrac, Color outline)
        {
            // Work at double resolution so the final 2x2 average smooths triangle and outline
            // edges; all pixel indices below are row-major in this os-by-os canvas.
            int os = size * 2;
            Color[] buf = new Color[os * os];
            float[] depth = new float[os * os];
            // Smaller z wins the depth test, so every cell starts farther than any real vertex.
            for (int i = 0; i < depth.Length; i++) depth[i] = float.MaxValue;

            var pos = new List<Vector3>();
            var nrm = new List<Vector3>();
            var col = new List<Color>();
            Matrix4x4 rot = Matrix4x4.Rotate(view);
            foreach (Part p in parts)
            {
                MB m = p.Mesh;
                Matrix4x4 full = rot * p.Xf;
                // normal transform = inverse-transpose of the 3x3 part
                Matrix4x4 nrmM = full.inverse.transpose;
                for (int si = 0; si < m.T.Count; si++)
                {
                    // A sub-colour overrides every vertex of that index-list only when it exists
                    // and has nonzero alpha; otherwise each vertex keeps m.C[vi].
                    Color? sc = (p.SubColors != null && si < p.SubColors.Length && p.SubColors[si].a > 0f) ? p.SubColors[si] : (Color?)null;
                    var tri = m.T[si];
                    // Steps by whole triangles, so one or two leftover indices at the end of a
                    // list are ignored.
                    for (int k = 0; k + 2 < tri.Count; k += 3)
                        for (int j = 0; j < 3; j++)
                        {
                            int vi = tri[k + j];
                            pos.Add(full.MultiplyPoint3x4(m.V[vi]));
                            nrm.Add(nrmM.MultiplyVector(m.N[vi]).normalized);
                            col.Add(sc ?? m.C[vi]);
                        }
                }
            }
            // No triangles means nothing to fit, so return a fully transparent texture of the
            // final size.
            if (pos.Count == 0)
            {
                var blank = new Texture2D(size, size, TextureFormat.RGBA32, false);
                // A new texture is not transparent, so the clear pixels are set.
                blank.SetPixels(new Color[size * size]);
                blank.Apply(false, false);
                return blank;
            }

            // fit in view space
            Vector3 mn = pos[0];
            Vector3 mx = pos[0];
            foreach (Vector3 v in pos)
            {
                mn = Vector3.Min(mn, v);
                mx = Vector3.Max(mx, v);
            }
            float w = mx.x - mn.x;
            float h = mx.y - mn.y;
            float px = os * padFrac;
            // Uniform scale from the larger of width and height keeps the aspect ratio; the floor
            // avoids dividing by zero for flat or point geometry. Example: os 128, padFrac 0.1
            // gives px 12.8 and 102.4 usable pixels; w 2, h 1 gives sc2 51.2, ox 12.8 and oy 38.4,
            // centring the shorter axis.
            float sc2 = (os - 2f * px) / Mathf.Max(w, h, 1e-4f);
            float ox = px + (os - 2f * px - w * sc2) * 0.5f;
            float oy = px + (os - 2f * px - h * sc2) * 0.5f;
            Vector3 viewLight = new Vector3(-0.45f, 0.65f, -0.6f).normalized;

            for (int t = 0; t + 2 < pos.Count; t += 3)
            {
                Vector3 q0 = Scr(pos[t], mn, sc2, ox, oy);
                Vector3 q1 = Scr(pos[t + 1], mn, sc2, ox, oy);
                Vector3 q2 = Scr(pos[t + 2], mn, sc2, ox, oy);
                int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(q0.x, Mathf.Min(q1.x, q2.x))));
                int maxX = Mathf.Min(os - 1, Mathf.CeilToInt(Mathf.Max(q0.x, Mathf.Max(q1.x, q2.x))));
                int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(q0.y, Mathf.Min(q1.y, q2.y))));
                int maxY = Mathf.Min(os - 1, Mathf.CeilToInt(Mathf.Max(q0.y, Mathf.Max(q1.y, q2.y))));
                float area = (q1.x - q0.x) * (q2.y - q0.y) - (q1.y - q0.y) * (q2.x - q0.x);
                // Skips triangles that project to a line. The sign of area is kept, so dividing
                // the weights by it lets either winding pass the inside test; no faces are culled.
                if (Mathf.Abs(area) < 1e-6f) continue;

                // flat lighting from the face normal
                Vector3 fn = (nrm[t] + nrm[t + 1] + nrm[t + 2]).normalized;
                if (fn.z > 0f) fn = -fn;  // face the camera
                // Ambient 0.38 plus diffuse, then a bonus for faces pointing at the viewer. A face
                // with normal (0,0,-1) gets 0.38 + 0.62*0.605 + 0.12 ≈ 0.875; sums can exceed 1,
                // hence the clamps below.
                float light = 0.38f + 0.62f * Mathf.Max(0f, Vector3.Dot(fn, viewLight));
                light += 0.12f * Mathf.Max(0f, -fn.z);
                Color cc = (col[t] + col[t + 1] + col[t + 2]) / 3f;
                // Alpha is forced to 1, which is what the outline pass uses to tell geometry from
                // empty pixels.
                Color shaded = new Color(Mathf.Clamp01(cc.r * light), Mathf.Clamp01(cc.g * light), Mathf.Clamp01(cc.b * light), 1f);

                for (int py = minY; py <= maxY; py++)
                    for (int pxi = minX; pxi <= maxX; pxi++)
                    {
                        // Edge functions are evaluated at pixel centres, and the three weights sum
                        // to 1 by construction.
                        float pxc = pxi + 0.5f, pyc = py + 0.5f;
                        float w0 = ((q1.x - pxc) * (q2.y - pyc) - (q1.y - pyc) * (q2.x - pxc)) / area;
                        float w1 = ((q2.x - pxc) * (q0.y - pyc) - (q2.y - pyc) * (q0.x - pxc)) / area;
                        float w2 = 1f - w0 - w1;
                        if (w0 < 0 || w1 < 0 || w2 < 0) continue;
                        float z = q0.z * w0 + q1.z * w1 + q2.z * w2;
                        int idx = py * os + pxi;
                        if (z < depth[idx])
                        {
                            depth[idx] = z;
                            buf[idx] = shaded;
                        }
                    }
            }

            // outline: empty pixels within a small radius of geometry
            Color[] src = (Color[])buf.Clone();
            // Radius scales with the canvas but is at least 2; for example size 256 gives os 512
            // and rad 8. Only neighbours inside the circle count.
            int rad = Mathf.Max(2, os / 64);
            for (int y = 0; y < os; y++)
                for (int x = 0; x < os; x++)
                {
                    if (src[y * os + x].a > 0f) continue;
                    bool edge = false;
                    for (int dy = -rad; dy <= rad && !edge; dy++)
                        for (int dx = -rad; dx <= rad && !edge; dx++)
                        {
                            int nx = x + dx, ny = y + dy;
                            if (nx < 0 || ny < 0 || nx >= os || ny >= os) continue;
                            if (dx * dx + dy * dy > rad * rad) continue;
                            if (src[ny * os + nx].a > 0f) edge = true;
                        }
                    if (edge) buf[y * os + x] = outline;
                }

            // downsample 2x2 -> 1, premultiplied coverage average
            Color[] small = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    Color acc = new Color(0f, 0f, 0f, 0f);
                    float cov = 0f;
                    for (int s = 0; s < 4; s++)
                    {
                        // s>>1 selects the row and s&1 the column of the 2x2 block.
                        Color c = buf[(y * 2 + (s >> 1)) * os + x * 2 + (s & 1)];
                        acc.r += c.r * c.a;
                        acc.g += c.g * c.a;
                        acc.b += c.b * c.a;
                        cov += c.a;
                    }
                    // Colour is weighted by alpha and divided by total coverage, so empty samples
                    // lower only alpha and do not darken edges. Two opaque red and two empty
                    // samples give pure red at alpha 0.5.
                    small[y * size + x] = cov > 0f ? new Color(acc.r / cov, acc.g / cov, acc.b / cov, cov / 4f) : new Color(0, 0, 0, 0);
                }
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.SetPixels(small);
            tex.Apply(false, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            return tex;
        }

        static Vector3 Scr(Vector3 p, Vector3 mn, float sc, float ox, float oy)
        {
            // Maps view x/y into canvas pixels and passes z through unchanged for the depth test;
            // the projection is orthographic.
            return new Vector3((p.x - mn.x) * sc + ox, (p.y - mn.y) * sc + oy, p.z);
        }

        public static void SavePng(Texture2D t, string path)
        {
            try { File.WriteAllBytes(path, t.EncodeToPNG()); }
            catch (Exception e) { Plugin.Log.LogWarning("png save failed " + path + ": " + e.Message); }
        }
    }
}
