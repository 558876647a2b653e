using System.Collections.Generic;
using UnityEngine;

namespace ModernWarfare
{
    // Triangle-mesh builder with a transform stack. Coordinates passed to the
    // primitive emitters are in *local* space and are transformed by the current
    // matrix before being written to vertex arrays. The active submesh index
    // controls which material the geometry binds to, so a single builder can
    // produce multi-material prefabs.
    public class MB
    {
        public readonly List<Vector3> V = new List<Vector3>();
        public readonly List<Vector3> N = new List<Vector3>();
        public readonly List<Color> C = new List<Color>();
        public readonly List<Vector2> U = new List<Vector2>();
        public readonly List<List<int>> T = new List<List<int>>();

        public Matrix4x4 M = Matrix4x4.identity;
        private readonly Stack<Matrix4x4> stack = new Stack<Matrix4x4>();

        public Color Col = Color.white;
        public int Sub;
        public float UVScale = 1f;

        /// <summary>
        /// Submesh 0 always exists, so the default Sub of 0 is valid from the start.
        /// </summary>
        public MB() { T.Add(new List<int>()); }

        public MB Push() { stack.Push(M); return this; }
        /// <summary>
        /// Each Pop must pair with an earlier Push, because Stack.Pop throws on an empty stack.
        /// </summary>
        public MB Pop() { M = stack.Pop(); return this; }
        /// <summary>
        /// Transforms post-multiply, so each one acts in the frame left by the earlier calls. Move
        /// followed by Rot turns the part about the moved origin.
        /// </summary>
        public MB Move(float x, float y, float z) { M = M * Matrix4x4.Translate(new Vector3(x, y, z)); return this; }
        public MB Move(Vector3 p) { M = M * Matrix4x4.Translate(p); return this; }
        public MB Rot(float x, float y, float z) { M = M * Matrix4x4.Rotate(Quaternion.Euler(x, y, z)); return this; }
        public MB Scl(float x, float y, float z) { M = M * Matrix4x4.Scale(new Vector3(x, y, z)); return this; }
        public MB Paint(Color c) { Col = c; return this; }
        public MB Paint(float r, float g, float b) { Col = new Color(r, g, b, 1f); return this; }
        /// <summary>
        /// This grows T so index sub exists. Mat(3) on a fresh builder leaves four lists.
        /// </summary>
        public MB Mat(int sub) { Sub = sub; while (T.Count <= sub) T.Add(new List<int>()); return this; }

        /// <summary>
        /// T grows lazily here, so geometry still lands in the right list if Sub is assigned
        /// directly instead of through Mat.
        /// </summary>
        private List<int> Tris { get { while (T.Count <= Sub) T.Add(new List<int>()); return T[Sub]; } }

        // ------------------------------------------------------------------
        // Raw vertex emission. Inputs already in world space (after M).
        // ------------------------------------------------------------------
        private int AddV(Vector3 worldPos, Vector3 worldNormal, Vector2 uv)
        {
            V.Add(worldPos); N.Add(worldNormal); C.Add(Col); U.Add(uv);
            return V.Count - 1;
        }

        private Vector2 BoxUV(Vector3 p, Vector3 n)
        {
            float ax = Mathf.Abs(n.x), ay = Mathf.Abs(n.y), az = Mathf.Abs(n.z);
            // The projection plane comes from the dominant normal axis, with ties going to X and
            // then Y. UVs come from world positions, so moving a part shifts its texture. With
            // UVScale 2, a coordinate of 4 maps to 2.
            if (ax >= ay && ax >= az) return new Vector2(p.z, p.y) / UVScale;
            if (ay >= ax && ay >= az) return new Vector2(p.x, p.z) / UVScale;
            return new Vector2(p.x, p.y) / UVScale;
        }

        public int Vert(Vector3 local, Vector3 localNormal, Vector2 uv)
        {
            // Normals go through the inverse-transpose so they stay perpendicular under
            // non-uniform scale. Under Scl(2,1,1), a local normal (1,1,0)/√2 becomes (0.5,1,0)
            // normalised, not (2,1,0).
            var wn = M.inverse.transpose.MultiplyVector(localNormal).normalized;
            return AddV(M.MultiplyPoint3x4(local), wn, uv);
        }

        public void Tri(int a, int b, int c, Vector3 awayFromLocal)
        {
            // Orient the triangle so its face points away from awayFromLocal.
            // Use this for sides / top faces / disc seeds where the natural
            // vertex winding is uncertain.
            AddTriOriented(Tris, a, b, c, M.MultiplyPoint3x4(awayFromLocal));
        }

        // ------------------------------------------------------------------
        // Planar polygon: vertices in LOCAL space (M applied at emit). Flat
        // per-face normal = cross(b-a, c-a), reversed if needed so it points
        // away from insidePoint. Each polygon gets its own vertices, so
        // adjacent faces share no verts (hard edges).
        // ------------------------------------------------------------------
        public MB Poly(Vector3[] pts, Vector3 insidePoint)
        {
            var w = new Vector3[pts.Length];
            for (int i = 0; i < pts.Length; i++) w[i] = M.MultiplyPoint3x4(pts[i]);
            var inside = M.MultiplyPoint3x4(insidePoint);

            Vector3 nrm = Vector3.Cross(w[1] - w[0], w[2] - w[0]);
            // If the first three points are collinear the cross product is near zero, so points 0,
            // 2 and 3 are used instead. This fallback needs at least four points; pts needs at
            // least three in any case.
            if (nrm.sqrMagnitude < 1e-12f && pts.Length > 3)
                nrm = Vector3.Cross(w[2] - w[0], w[3] - w[0]);
            Vector3 cen = Vector3.zero;
            for (int i = 0; i < w.Length; i++) cen += w[i]; cen /= w.Length;
            // One test sets both the sign of the face normal and the fan winding below, so the
            // normal and the front face always agree.
            bool flip = Vector3.Dot(nrm, cen - inside) < 0f;
            if (flip) nrm = -nrm;
            nrm = nrm.normalized;

            int first = V.Count;
            for (int i = 0; i < w.Length; i++) AddV(w[i], nrm, BoxUV(w[i], nrm));
            var t = Tris;
            // This is a fan from vertex 0, so it is correct only for convex, planar outlines. n
            // points give n-2 triangles.
            for (int i = 1; i < w.Length - 1; i++)
            {
                if (!flip) { t.Add(first); t.Add(first + i); t.Add(first + i + 1); }
                else { t.Add(first); t.Add(first + i + 1); t.Add(first + i); }
            }
            return this;
        }

        public MB Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 inside)
        {
            return Poly(new[] { a, b, c, d }, inside);
        }

        // ------------------------------------------------------------------
        // Boxes. Sizes are separable widths in local x / y / z.
        //   8 corners, hard-edged faces (4 verts per face, unique normals).
        // ------------------------------------------------------------------
        public MB Box(Vector3 c, Vector3 s)
        {
            var h = s * 0.5f;
            var k = new Vector3[8];
            // Bit 1 selects +x, bit 2 selects +y and bit 4 selects +z. i = 5 (binary 101) gives
            // (+x, -y, +z).
            for (int i = 0; i < 8; i++)
                k[i] = c + new Vector3((i & 1) == 0 ? -h.x : h.x,
                                       (i & 2) == 0 ? -h.y : h.y,
                                       (i & 4) == 0 ? -h.z : h.z);
            Hex(k, c);
            return this;
        }

        public MB Box(float cx, float cy, float cz, float sx, float sy, float sz)
        {
            return Box(new Vector3(cx, cy, cz), new Vector3(sx, sy, sz));
        }

        // 6 separate quads, 24 verts. Corner indexing 0..7 with bit semantics
        // {x=1, y=2, z=4}. The 6 quads share zero vertices.
        public MB Hex(Vector3[] k, Vector3 inside)
        {
            // Poly re-orients each face against the inside point, so these corner orders only need
            // to go round the face, not wind a particular way.
            Quad(k[0], k[2], k[6], k[4], inside); // -X face
            Quad(k[1], k[5], k[7], k[3], inside); // +X face
            Quad(k[0], k[4], k[5], k[1], inside); // -Y face
            Quad(k[2], k[3], k[7], k[6], inside); // +Y face
            Quad(k[0], k[1], k[3], k[2], inside); // -Z face
            Quad(k[4], k[6], k[7], k[5], inside); // +Z face
            return this;
        }

        // A 6-quad hex box whose top quad can be scaled independently of the
        // bottom quad and offset by (ox, oz). `baseCenter` is the centre of
        // the bottom quad; `height` is rise along local +Y; the corresponding
        // top quad has width w1 * d1 centred at baseCenter + (ox, height, oz).
        public MB Taper(Vector3 baseCenter, float w0, float d0, float w1, float d1,
                        float height, float ox, float oz)
        {
            var k = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                // Bit 2 marks the top ring. Only top corners take the w1/d1 sizes and the (ox, oz)
                // offset.
                bool top = (i & 2) != 0;
                float w = top ? w1 : w0;
                float d = top ? d1 : d0;
                k[i] = baseCenter + new Vector3(((i & 1) == 0 ? -w : w) * 0.5f + (top ? ox : 0f),
                                                top ? height : 0f,
                                                ((i & 4) == 0 ? -d : d) * 0.5f + (top ? oz : 0f));
            }
            // The inside point is the midpoint between the bottom and top centres, which stays
            // inside even when the top is offset.
            Hex(k, baseCenter + new Vector3(ox * 0.5f, height * 0.5f, oz * 0.5f));
            return this;
        }

        // A 6-quad hex box with independent front/back cross-sections. `hb` and
        // `hf` are vertical heights at back/front; `wb` and `wf` are the X
        // widths at back/front. The back face always lives at z = z0; the
        // front face at z = z1. `yb`, `yf` set the Y centre of each face.
        public MB Wedge(float z0, float z1, float wb, float hb, float wf, float hf,
                        float yb, float yf)
        {
            var k = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                bool front = (i & 4) != 0;
                float w = front ? wf : wb;
                float h = front ? hf : hb;
                float y = front ? yf : yb;
                k[i] = new Vector3(((i & 1) == 0 ? -w : w) * 0.5f,
                                   y + ((i & 2) == 0 ? -h : h) * 0.5f,
                                   front ? z1 : z0);
            }
            // The inside point is halfway between the two face centres on x = 0.
            Hex(k, new Vector3(0f, (yb + yf) * 0.5f, (z0 + z1) * 0.5f));
            return this;
        }

        // ------------------------------------------------------------------
        // Convex polygon cross-section swept along local +Z. `poly` is a set
        // of (x, y) vertices in order around the outline. Caps are fans from
        // the first vertex, oriented away from the polygon centroid; sides
        // use per-face quads with hard edges.
        // ------------------------------------------------------------------
        public MB Prism(Vector2[] poly, float z0, float z1)
        {
            Vector2 cen = Vector2.zero;
            for (int i = 0; i < poly.Length; i++) cen += poly[i];
            // The inside point is the plain average of the outline vertices. For a convex outline
            // it is inside, and an empty outline divides by zero.
            cen /= poly.Length;
            var inside = new Vector3(cen.x, cen.y, (z0 + z1) * 0.5f);
            var lo = new Vector3[poly.Length];
            var hi = new Vector3[poly.Length];
            for (int i = 0; i < poly.Length; i++)
            {
                lo[i] = new Vector3(poly[i].x, poly[i].y, z0);
                hi[i] = new Vector3(poly[i].x, poly[i].y, z1);
            }
            Poly(lo, inside);
            Poly(hi, inside);
            for (int i = 0; i < poly.Length; i++)
            {
                // This wraps the last vertex back to the first, closing the side band.
                int j = (i + 1) % poly.Length;
                Quad(lo[i], lo[j], hi[j], hi[i], inside);
            }
            return this;
        }

        // As Prism, but X is the sweep axis (prism cross-section lies in Y-Z).
        public MB PrismX(Vector2[] zy, float x0, float x1)
        {
            Push();
            // Euler(0,90,0) sends local +Z to +X and +X to -Z, so the sweep runs along X.
            M *= Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0f, 90f, 0f), Vector3.one);
            var mapped = new Vector2[zy.Length];
            // The first component is negated so that after the rotation it lands on +Z. zy (2,1)
            // becomes (-2,1) and ends up at z = 2, y = 1.
            for (int i = 0; i < zy.Length; i++) mapped[i] = new Vector2(-zy[i].x, zy[i].y);
            Prism(mapped, x0, x1);
            Pop();
            return this;
        }

        // Orthonormal basis for a tube's cross-section,
        // perpendicular to the given (non-zero) tube axis.
        private static void Basis(Vector3 axis, out Vector3 u, out Vector3 v)
        {
            Vector3 a = axis.normalized;
            // The reference vector switches to right when the axis is within about 26° of
            // vertical, so the cross product never nears zero. A zero axis still gives zero u and
            // v.
            Vector3 r = Mathf.Abs(a.y) < 0.9f ? Vector3.up : Vector3.right;
            u = Vector3.Cross(a, r).normalized;
            v = Vector3.Cross(a, u).normalized;
        }

        // ------------------------------------------------------------------
        // Cylinder / tapered tube. Side segments share verts with adjacent
        // quads. Caps (if any) are separate topological fans.
        // ------------------------------------------------------------------
        public MB Cyl(Vector3 a, Vector3 b, float ra, float rb, int seg, bool capA, bool capB)
        {
            Vector3 axisV = (b - a);
            Vector3 u, v;
            Basis(axisV, out u, out v);

            // World->normal transform used for directional normals.
            var nm = M.inverse.transpose;

            int baseIdx = V.Count;
            // The length is clamped to avoid dividing by zero when a equals b.
            float denom = Mathf.Max(1e-5f, (b - a).magnitude);
            // Cone tilt for directional normals on the frustum wall. Zero for
            // a straight cylinder; nonzero for a taper.
            float axialTilt = (ra - rb) / denom;

            // seg+1 columns are built. The last column repeats the first position so the seam can
            // carry u = 1 instead of wrapping to 0. seg must be positive.
            for (int i = 0; i <= seg; i++)
            {
                float ang = (float)i / seg * Mathf.PI * 2f;
                // Local-radial offset on the cross-section plane.
                Vector3 o = u * Mathf.Cos(ang) + v * Mathf.Sin(ang);
                // Slant-corrected normal pointing outward from the cone wall:
                // axial component = (ra - rb) / |b-a|.
                Vector3 slantedLocal = (o + axisV.normalized * axialTilt).normalized;
                Vector3 worldNormal = nm.MultiplyVector(slantedLocal).normalized;
                Vector3 pA = M.MultiplyPoint3x4(a + o * ra);
                Vector3 pB = M.MultiplyPoint3x4(b + o * rb);
                AddV(pA, worldNormal, new Vector2((float)i / seg, 0f));
                AddV(pB, worldNormal, new Vector2((float)i / seg, (a - b).magnitude / UVScale));
            }

            var tris = Tris;
            Vector3 wA = M.MultiplyPoint3x4(a), wB = M.MultiplyPoint3x4(b);
            for (int i = 0; i < seg; i++)
            {
                // Vertices are interleaved: column i is at baseIdx+2i on the a ring and +2i+1 on
                // the b ring.
                int q = baseIdx + i * 2;
                int q0 = q, q1 = q + 1, q2 = q + 2, q3 = q + 3;
                // The axis midpoint is inside every wall quad, so it fixes the winding whatever
                // the basis handedness.
                AddTriOriented(tris, q0, q1, q3, (wA + wB) * 0.5f);
                AddTriOriented(tris, q0, q3, q2, (wA + wB) * 0.5f);
            }

            // The caps reuse u and v so their rim points sit on the wall rim. Each cap is oriented
            // away from the opposite end.
            if (capA && ra > 0f) Disc(a, -axisV, u, v, ra, seg, b);
            if (capB && rb > 0f) Disc(b, axisV, u, v, rb, seg, a);
            return this;
        }

        public MB Cyl(Vector3 a, Vector3 b, float r, int seg)
        {
            return Cyl(a, b, r, r, seg, true, true);
        }

        // Emit triangle (i0,i1,i2), re-wound if its normal points towards
        // `inside`. `inside` is in WORLD space.
        private void AddTriOriented(List<int> t, int i0, int i1, int i2, Vector3 inside)
        {
            Vector3 nrm = Vector3.Cross(V[i1] - V[i0], V[i2] - V[i0]);
            Vector3 cen = (V[i0] + V[i1] + V[i2]) / 3f;
            // A degenerate triangle (zero cross product) keeps its given winding.
            if (Vector3.Dot(nrm, cen - inside) >= 0f)
            {
                t.Add(i0); t.Add(i1); t.Add(i2);
            }
            else
            {
                t.Add(i0); t.Add(i2); t.Add(i1);
            }
        }

        private void Disc(Vector3 c, Vector3 outward, Vector3 u, Vector3 v, float r,
                          int seg, Vector3 insidePt)
        {
            // The cap goes through Poly, so it gets its own vertices and one flat normal, which
            // gives a hard rim edge.
            var pts = new Vector3[seg];
            for (int i = 0; i < seg; i++)
            {
                float ang = (float)i / seg * Mathf.PI * 2f;
                pts[i] = c + (u * Mathf.Cos(ang) + v * Mathf.Sin(ang)) * r;
            }
            Poly(pts, insidePt);
        }

        // Hollow pipe: a coloured OUTER cylinder and a darkened short
        // INNER cylinder that begins at `b` and runs back a small amount,
        // giving the recognisable dark bore visible at the barrel.
        public MB Tube(Vector3 a, Vector3 b, float rOuter, float rInner, int seg)
        {
            Cyl(a, b, rOuter, rOuter, seg, capA: false, capB: false); // outer wall

            // Bore interior: a short recessed cylinder closed at its far end.
            var saved = Col;
            // The bore colour is 70% of the way from the current colour to black.
            Col = Color.Lerp(saved, Color.black, 0.7f);
            Vector3 dirToB = (b - a).normalized;
            // The recess is 30% of the length, capped at 0.05. A 0.1 long pipe gets 0.03.
            float innerRecess = Mathf.Min(0.05f, (b - a).magnitude * 0.3f);
            Vector3 boreEnd = b - dirToB * innerRecess;
            // The bore starts 1e-3 back from b so its open end sits just behind the end ring. It
            // is closed at boreEnd. It is seen from inside, so its faces and normals are turned
            // inward: the walls face the axis and the closed end faces the opening.
            int v0 = V.Count, t0 = Tris.Count;
            Cyl(b - dirToB * 1e-3f, boreEnd, rInner, rInner, seg, false, capB: true);
            for (int i = t0; i < Tris.Count; i += 3) { int k = Tris[i + 1]; Tris[i + 1] = Tris[i + 2]; Tris[i + 2] = k; }
            for (int i = v0; i < V.Count; i++) N[i] = -N[i];
            // The colour is restored before the rings, so they and any later parts use the
            // caller's colour.
            Col = saved;

            // Annular end-rings between the inner and outer radius at both
            // ends of the pipe.
            Vector3 u, v; Basis(b - a, out u, out v);
            for (int i = 0; i < seg; i++)
            {
                float angI = (float)i / seg * Mathf.PI * 2f;
                float angJ = (float)(i + 1) / seg * Mathf.PI * 2f;
                Vector3 oi = u * Mathf.Cos(angI) + v * Mathf.Sin(angI);
                Vector3 oj = u * Mathf.Cos(angJ) + v * Mathf.Sin(angJ);
                // Each ring segment is oriented away from the opposite end of the pipe, so both
                // rings face outward along the axis.
                Quad(b + oi * rInner, b + oi * rOuter,
                     b + oj * rOuter, b + oj * rInner, a);

                // Rear ring at `a`.
                Quad(a + oi * rInner, a + oi * rOuter,
                     a + oj * rOuter, a + oj * rInner, b);
            }

            return this;
        }

        // ------------------------------------------------------------------
        // Ellipsoid (axis-aligned). Tessellated as a uv-sphere, scaled by r.
        // Vertex normals = normalised (x/r, y/r, z/r). Smooth: the quads share
        // the vertices of one latitude/longitude grid.
        // ------------------------------------------------------------------
        public MB Ellipsoid(Vector3 c, Vector3 r, int segU, int segV,
                            float latMin, float latMax,
                            float lonMin, float lonMax)
        {
            var nm = M.inverse.transpose;
            int baseIdx = V.Count;
            for (int j = 0; j <= segV; j++)
            {
                // Latitude and longitude limits are in degrees. Lat 0 and lon 0 point along local
                // +Z.
                float lat = Mathf.Lerp(latMin, latMax, (float)j / segV) * Mathf.Deg2Rad;
                for (int i = 0; i <= segU; i++)
                {
                    float lon = Mathf.Lerp(lonMin, lonMax, (float)i / segU) * Mathf.Deg2Rad;
                    // Unit-sphere direction; ellipsoid vertex = c + dir * r.
                    Vector3 dir = new Vector3(
                        Mathf.Cos(lat) * Mathf.Sin(lon),
                        Mathf.Sin(lat),
                        Mathf.Cos(lat) * Mathf.Cos(lon));
                    Vector3 vp = c + Vector3.Scale(dir, r);
                    // The surface gradient is dir / r, not dir. With r = (2,1,1) and dir =
                    // (0.707,0.707,0), the normal is (0.447,0.894,0).
                    Vector3 vn = new Vector3(
                        dir.x / Mathf.Max(r.x, 1e-5f),
                        dir.y / Mathf.Max(r.y, 1e-5f),
                        dir.z / Mathf.Max(r.z, 1e-5f)).normalized;
                    AddV(M.MultiplyPoint3x4(vp), nm.MultiplyVector(vn).normalized,
                         new Vector2((float)i / segU, (float)j / segV));
                }
            }
            var tris = Tris;
            var insidePosition = M.MultiplyPoint3x4(c);
            int stride = segU + 1;
            for (int j = 0; j < segV; j++)
                for (int i = 0; i < segU; i++)
                {
                    // The grid stride is segU+1. p and q are on row j, and s and u are directly
                    // above on row j+1.
                    int p = baseIdx + j * stride + i, q = p + 1, s = p + stride, u = s + 1;
                    // Skip quads collapsed on both sides.
                    if ((V[p] - V[s]).sqrMagnitude <= 1e-12f && (V[q] - V[u]).sqrMagnitude <= 1e-12f)
                        continue;
                    AddTriOriented(tris, p, s, u, insidePosition);
                    AddTriOriented(tris, p, u, q, insidePosition);
                }
            return this;
        }

        public MB Sphere(Vector3 c, float r, int seg)
        {
            // segV is seg halved with integer division, so seg 16 gives 8 bands of 22.5°.
            return Ellipsoid(c, new Vector3(r, r, r), seg, seg / 2, -90f, 90f, 0f, 360f);
        }

        // ------------------------------------------------------------------
        // Loft: profile of half-width-x / half-height and centre height per
        // sample along local Z. The cross-section at each z is an ellipse of
        // those radii centred on (0, yc). Side normals are the ellipse normal,
        // tilted along Z by the radial change between adjacent samples
        // (= the cone slant). `capStart` / `capEnd` may be false when the
        // loft's silhouette continues through other geometry so we don't
        // emit hidden disc faces.
        // ------------------------------------------------------------------
        public MB Loft(float[] z, float[] hw, float[] hh, float[] yc, int seg,
                       bool capStart, bool capEnd)
        {
            // z, hw, hh and yc must all hold at least n entries. The caps read z[1] and z[n-2], so
            // n must be at least 2.
            int n = z.Length;
            int baseIdx = V.Count;
            var nm = M.inverse.transpose;

            for (int i = 0; i < n; i++)
                for (int j = 0; j <= seg; j++)
                {
                    float ang = (float)j / seg * Mathf.PI * 2f;
                    float cs = Mathf.Cos(ang), sn = Mathf.Sin(ang);
                    Vector3 vp = new Vector3(cs * hw[i], yc[i] + sn * hh[i], z[i]);
                    Vector3 vn = new Vector3(cs / Mathf.Max(hw[i], 1e-4f),
                                             sn / Mathf.Max(hh[i], 1e-4f), 0f).normalized;
                    // Slant correction along local Z.
                    int prev = Mathf.Max(0, i - 1),
                        next = Mathf.Min(n - 1, i + 1);
                    // This is a central difference, with one-sided differences at the first and
                    // last samples.
                    float dz = z[next] - z[prev];
                    if (Mathf.Abs(dz) > 1e-5f)
                    {
                        // The slant uses the mean of both radii. With 1,1 at z=0 and 0.5,0.5 at
                        // z=2, it is -0.25, so the normal gains +0.25 along Z.
                        float slant = ((hw[next] + hh[next]) - (hw[prev] + hh[prev])) * 0.5f / dz;
                        vn = (vn - new Vector3(0f, 0f, slant)).normalized;
                    }
                    AddV(M.MultiplyPoint3x4(vp), nm.MultiplyVector(vn).normalized,
                         new Vector2(vp.x / UVScale + 0.5f, vp.z / UVScale));
                }

            var tris = Tris;
            int stride = seg + 1;
            for (int i = 0; i < n - 1; i++)
            {
                // Each slab gets its own inside point, so orientation holds when yc bends the
                // body.
                Vector3 slabMid = M.MultiplyPoint3x4(
                    new Vector3(0f, (yc[i] + yc[i + 1]) * 0.5f, (z[i] + z[i + 1]) * 0.5f));
                for (int j = 0; j < seg; j++)
                {
                    int p = baseIdx + i * stride + j, q = p + 1, s = p + stride, u = s + 1;
                    AddTriOriented(tris, p, s, u, slabMid);
                    AddTriOriented(tris, p, u, q, slabMid);
                }
            }

            if (capStart && (hw[0] > 0f || hh[0] > 0f)) LoftCap(z[0], hw[0], hh[0], yc[0], seg, z[1]);
            if (capEnd && (hw[n - 1] > 0f || hh[n - 1] > 0f)) LoftCap(z[n - 1], hw[n - 1], hh[n - 1], yc[n - 1], seg, z[n - 2]);
            return this;
        }

        private void LoftCap(float z, float hw, float hh, float yc, int seg, float zInside)
        {
            var pts = new Vector3[seg];
            for (int j = 0; j < seg; j++)
            {
                float ang = (float)j / seg * Mathf.PI * 2f;
                pts[j] = new Vector3(Mathf.Cos(ang) * hw, yc + Mathf.Sin(ang) * hh, z);
            }
            // The inside point is at the neighbouring sample's z, so the cap faces away from the
            // body.
            Poly(pts, new Vector3(0f, yc, zInside));
        }

        // ------------------------------------------------------------------
        // Wing panel: a hex box from the root at x0 out to x0 + span. The root
        // chord is centred on rootZ; the tip chord is shifted back by `sweep`
        // and raised by `dihedralY`. Thickness tapers from root to tip.
        // ------------------------------------------------------------------
        public MB Wing(float x0, float span, float rootZ, float rootChord, float tipChord,
                       float sweep, float thickRoot, float thickTip, float dihedralY)
        {
            float x1 = x0 + span;
            float rootFront = rootZ + rootChord * 0.5f;
            float rootBack = rootZ - rootChord * 0.5f;
            // The tip chord is centred on rootZ - sweep, so a positive sweep moves the tip toward
            // -Z.
            float tipFront = rootZ - sweep + tipChord * 0.5f;
            float tipBack = rootZ - sweep - tipChord * 0.5f;
            var k = new Vector3[8];
            k[0] = new Vector3(x0, -thickRoot * 0.5f, rootBack);
            k[1] = new Vector3(x1, dihedralY - thickTip * 0.5f, tipBack);
            k[2] = new Vector3(x0, thickRoot * 0.5f, rootBack);
            k[3] = new Vector3(x1, dihedralY + thickTip * 0.5f, tipBack);
            k[4] = new Vector3(x0, -thickRoot * 0.5f, rootFront);
            k[5] = new Vector3(x1, dihedralY - thickTip * 0.5f, tipFront);
            k[6] = new Vector3(x0, thickRoot * 0.5f, rootFront);
            k[7] = new Vector3(x1, dihedralY + thickTip * 0.5f, tipFront);
            // The inside point lies between the root and tip centres, including the sweep and
            // dihedral shift.
            Hex(k, new Vector3((x0 + x1) * 0.5f, dihedralY * 0.5f, (rootZ + rootZ - sweep) * 0.5f));
            return this;
        }

        // ------------------------------------------------------------------
        // Combine / transform / bounds / mesh-bake.
        // ------------------------------------------------------------------
        public MB Add(MB o)
        {
            // Incoming indices are shifted past the existing vertices. Submesh s of o joins
            // submesh s here. M, Col and Sub are not taken from o.
            int off = V.Count;
            V.AddRange(o.V); N.AddRange(o.N); C.AddRange(o.C); U.AddRange(o.U);
            for (int s = 0; s < o.T.Count; s++)
            {
                while (T.Count <= s) T.Add(new List<int>());
                foreach (var i in o.T[s]) T[s].Add(i + off);
            }
            return this;
        }

        // ------------------------------------------------------------------
        // MirrorX: emit a copy of every vertex with X flipped (winding
        // reversed to maintain outward faces), duplicating the existing
        // geometry across the X=0 plane.
        // ------------------------------------------------------------------
        public MB MirrorX()
        {
            // Only the vertices that existed before the call are copied. Copy i sits at index i +
            // orig.
            int orig = V.Count;
            for (int i = 0; i < orig; i++)
            {
                Vector3 p = V[i]; p.x = -p.x;
                Vector3 n = N[i]; n.x = -n.x;
                V.Add(p);
                N.Add(n);
                C.Add(C[i]);
                U.Add(U[i]);
            }
            for (int s = 0; s < T.Count; s++)
            {
                var t = T[s];
                // The count is captured first so the loop never revisits the triangles it appends.
                int triCount = t.Count;
                for (int i = 0; i < triCount; i += 3)
                {
                    // Original triangle as-is, plus mirrored copy with
                    // winding swapped to keep the outward face.
                    t.Add(t[i] + orig);
                    t.Add(t[i + 2] + orig);
                    t.Add(t[i + 1] + orig);
                }
            }
            return this;
        }

        public MB Apply(Matrix4x4 m)
        {
            // Only vertices and normals change. M and the transform stack are left as they are.
            var nm = m.inverse.transpose;
            for (int i = 0; i < V.Count; i++)
            {
                V[i] = m.MultiplyPoint3x4(V[i]);
                N[i] = nm.MultiplyVector(N[i]).normalized;
            }
            return this;
        }

        public Bounds GetBounds()
        {
            if (V.Count == 0) return new Bounds();
            // Bounds start at the first vertex so the origin is not swept in. An empty builder
            // returns a zero-size box at the origin.
            var b = new Bounds(V[0], Vector3.zero);
            for (int i = 0; i < V.Count; i++) b.Encapsulate(V[i]);
            return b;
        }

        public Mesh ToMesh(string name)
        {
            var m = new Mesh { name = name };
            // 16-bit indices address at most 65535 vertices, so larger meshes switch to 32-bit.
            if (V.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(V);
            m.SetNormals(N);
            m.SetColors(C);
            m.SetUVs(0, U);
            // Skip trailing empty submeshes; empty submeshes in between
            // are kept so material slots stay aligned with submesh indices.
            int last = 0;
            for (int s = 0; s < T.Count; s++) if (T[s].Count > 0) last = s + 1;
            // At least one submesh is kept even when no triangles exist.
            m.subMeshCount = Mathf.Max(1, last);
            for (int s = 0; s < m.subMeshCount; s++)
                m.SetTriangles(s < T.Count ? T[s] : new List<int>(), s);
            m.RecalculateBounds();
            // RecalculateNormals would drop our hard edges, so only the
            // bounds and tangents are recalculated.
            m.RecalculateTangents();
            return m;
        }

        public int SubCount
        {
            // This uses the same counting rule as ToMesh, so it matches the baked submesh count.
            get { int last = 0; for (int s = 0; s < T.Count; s++) if (T[s].Count > 0) last = s + 1; return Mathf.Max(1, last); }
        }
    }
}
