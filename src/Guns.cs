/*
 * Builds low-poly weapon, launcher and controller models from boxes, cylinders, tubes, wedges and
 * similar primitives, with one public static method per model that returns the MB it filled. Each
 * public model method starts from a new MB (M4M320 starts from the unplaced M4A1Raw build). It
 * calls the private part helpers with positions in the weapon-local frame, adds one-off parts
 * inline, and ends with Place, except Javelin, which applies its own transform. Colour is state
 * carried between calls: each Paint sets the colour for the primitives after it, so Rail, which
 * never paints, takes whatever colour the caller set last. Every Push in the class has a matching
 * Pop around the Move, Rot and Scl calls that position a sub-part.
 */
using System;
using UnityEngine;

namespace ModernWarfare
{
    // Small-arms rig builder. Coordinates are metres in the weapon-local
    // frame: +Z toward the muzzle, +Y up. Place moves each build onto the
    // bore offset and scales it by K.
    public static class Guns
    {
        // Uniform scale applied after building.
        public const float K = 1.12f;

        // Bore offset applied by Place before scaling.
        public static readonly Vector3 Bore = new Vector3(0.145f, 0.26f, 0f);

        /// <summary>
        /// Place builds a TRS matrix with no rotation, so a local point p ends up at Bore + K * p.
        /// The bore offset itself is not scaled. For example, the M4A1 flash hider tip at local z =
        /// 0.565 lands at z ≈ 0.633, x = 0.145, y = 0.26. The model methods call Place once, as
        /// their last step.
        /// </summary>
        public static MB Place(MB m)
        {
            return m.Apply(Matrix4x4.TRS(Bore, Quaternion.identity, Vector3.one * K));
        }

        /// <summary>
        /// Builds a Vector3 from three floats. Most positions and sizes in the class go through it,
        /// with the first vector usually giving a part's centre and the second its extents.
        /// </summary>
        static Vector3 V(float x, float y, float z)
        {
            return new Vector3(x, y, z);
        }

        // ---- shared parts ---------------------------------------------------

        // Picatinny rail segment: base bar plus teeth, along +Z at height y.
        static void Rail(MB m, float y, float z0, float z1, float w)
        {
            // The base bar is centred at the midpoint of z0..z1 and spans the full z1 - z0. It is
            // always drawn, even when the span is too short for any teeth.
            m.Box(V(0, y, (z0 + z1) * 0.5f), V(w, 0.008f, z1 - z0));
            // Teeth start 6 mm in from z0 and repeat every 10.5 mm while short of 4 mm before z1.
            // A span of 10 mm or less gives no teeth at all. Worked example: the M4 receiver rail
            // from -0.070 to 0.14 puts teeth at -0.064, -0.0535, … up to 0.1355, which is 20
            // teeth.
            for (float z = z0 + 0.006f; z < z1 - 0.004f; z += 0.0105f)
                m.Box(V(0, y + 0.006f, z), V(w * 1.05f, 0.005f, 0.0055f));
        }

        // STANAG magazine: segments stepped down along an arc, each tilted
        // a further curve degrees, closed by a base plate.
        static void Stanag(MB m, float z, float yTop, int segs, float curve, Color c)
        {
            // The colour is set once here, so the segments and the base plate all share c.
            m.Paint(c);
            float y = yTop;
            float zc = z;
            float a = 0f;
            // Each segment is drawn at the current angle, and then the next start point moves
            // 0.044 along the tilted direction. Worked example for the M4 call (segs 4, curve 5,
            // yTop -0.085, z 0.063): the angles are 0, 5, 10 and 15 degrees, the total drop is
            // about 0.174, and the last stop is y ≈ -0.259, z ≈ 0.086.
            for (int i = 0; i < segs; i++)
            {
                m.Push().Move(0, y, zc).Rot(a, 0, 0);
                m.Box(V(0, -0.022f, 0), V(0.024f, 0.046f, 0.062f));
                m.Pop();
                // The cosine and sine split each 0.044 step into its Y and Z parts. This keeps
                // consecutive segments joined along the arc instead of just stacking them
                // vertically.
                float rad = a * Mathf.Deg2Rad;
                y -= 0.044f * Mathf.Cos(rad);
                zc += 0.044f * Mathf.Sin(rad);
                a += curve;
            }
            // When the loop ends, a has already advanced one more curve step (20 degrees in the M4
            // example). The base plate is therefore tilted slightly past the last segment, and it
            // sits 4 mm above the final stop point.
            m.Push().Move(0, y + 0.004f, zc).Rot(a, 0, 0)
                .Box(V(0, -0.006f, 0), V(0.028f, 0.012f, 0.068f)).Pop();
        }

        // AK banana magazine: five segments stepped along an arc, starting
        // tilted 6 deg and curving 9 deg per segment, closed by a base plate.
        static void AkMag(MB m, float z, float yTop, Color c)
        {
            m.Paint(c);
            float y = yTop;
            float zc = z;
            // The starting angle of 6 degrees and the 9 degree step are fixed, so every AK
            // magazine has the same shape; only the position and colour vary.
            float a = 6f;
            // Trace for the AK calls (z 0.055, yTop -0.045): the segment angles are 6, 15, 24, 33
            // and 42 degrees. The 0.04 steps drop about 0.178 in total and move forward about
            // 0.079. The base plate ends near y ≈ -0.223, z ≈ 0.134, at 51 degrees.
            for (int i = 0; i < 5; i++)
            {
                m.Push().Move(0, y, zc).Rot(a, 0, 0)
                    .Box(V(0, -0.02f, 0), V(0.026f, 0.042f, 0.066f)).Pop();
                float rad = a * Mathf.Deg2Rad;
                y -= 0.04f * Mathf.Cos(rad);
                zc += 0.04f * Mathf.Sin(rad);
                a += 9f;
            }
            m.Push().Move(0, y, zc).Rot(a, 0, 0)
                .Box(V(0, -0.004f, 0), V(0.03f, 0.01f, 0.07f)).Pop();
        }

        // Pistol grip at (z, y) tilted ang around X.
        static void Grip(MB m, float z, float y, float ang, Color c)
        {
            // The grip is painted c, and callers that paint nothing afterwards keep drawing in
            // that colour. Stinger's receiver box, for example, relies on Grip having left Olive
            // set.
            m.Paint(c).Push().Move(0, y, z).Rot(ang, 0, 0);
            m.Box(V(0, -0.045f, 0), V(0.03f, 0.09f, 0.035f));
            // The body spans y from 0 down to -0.09 in the tilted frame. The pad, centred at
            // -0.092 with 1 cm height, overlaps its bottom edge by 3 mm and sits 2 mm forward.
            m.Box(V(0, -0.092f, 0.002f), V(0.034f, 0.01f, 0.04f));   // base pad
            m.Pop();
        }

        // Trigger + trigger guard.
        static void TriggerGuard(MB m, float z, float y)
        {
            // All pieces are placed relative to (z, y). The bottom bar runs from z - 0.005 to z +
            // 0.055, the front post closes it at z + 0.056, and the trigger blade hangs at z +
            // 0.03. Callers pass the grip's y and a z about 15 mm ahead of the grip.
            m.Paint(Pal.Gun);
            m.Box(V(0, y - 0.032f, z + 0.025f), V(0.012f, 0.005f, 0.06f));
            m.Box(V(0, y - 0.015f, z + 0.056f), V(0.012f, 0.035f, 0.005f));
            m.Box(V(0, y - 0.022f, z + 0.03f), V(0.004f, 0.02f, 0.004f));
        }

        static void Barrel(MB m, float z0, float z1, float r, Color c)
        {
            // The barrel runs along the bore axis (x = y = 0) from z0 to z1 with 10 sides. Muzzle
            // devices are then started at z1 so they butt onto it.
            m.Paint(c).Cyl(V(0, 0, z0), V(0, 0, z1), r, 10);
        }

        // Flash hider: tube plus four diagonal prongs.
        static void FlashHider(MB m, float z, float len, float r)
        {
            // The tube runs forward from z for len, with outer radius r and inner radius 0.6 r.
            m.Paint(Pal.Black).Tube(V(0, 0, z), V(0, 0, z + len), r, r * 0.6f, 10);
            for (int a = 0; a < 4; a++)
            {
                // The prong angles are 45, 135, 225 and 315 degrees. Each prong is built above the
                // axis at 0.95 r and rotated around Z into its diagonal. Each one covers 0.6 len
                // centred at 0.6 len from z, so it reaches 0.9 len forward.
                float ang = a * 90f + 45f;
                m.Push().Rot(0, 0, ang)
                    .Box(V(0, r * 0.95f, z + len * 0.6f), V(r * 0.4f, r * 0.15f, len * 0.6f)).Pop();
            }
        }

        // Suppressor can: tapered body plus a black end cap ring.
        static void Suppressor(MB m, float z, float len, float r, Color c)
        {
            // The body tapers from 0.92 r at the rear to r at the front.
            m.Paint(c).Cyl(V(0, 0, z), V(0, 0, z + len), r * 0.92f, r, 14, true, false);
            // The end ring is 8 mm long, straddling z + len, with an inner radius of 0.35 r.
            m.Paint(Pal.Black).Tube(V(0, 0, z + len - 0.004f), V(0, 0, z + len + 0.004f), r, r * 0.35f, 14);
        }

        // ---- optics ---------------------------------------------------------

        // ACOG: mount base, tapered body, objective bell, top box, lens and
        // red fibre strip.
        static void Acog(MB m, float y, float z)
        {
            m.Paint(Pal.Gun);
            m.Box(V(0, y - 0.012f, z), V(0.03f, 0.016f, 0.07f));
            // The body and the bell share the axis at y + 0.018. The body runs from 0.07 behind z
            // to 0.035 ahead of it, and the bell continues to z + 0.075.
            m.Paint(Pal.Black).Cyl(V(0, y + 0.018f, z - 0.07f), V(0, y + 0.018f, z + 0.035f), 0.017f, 0.019f, 12, true, false);
            m.Cyl(V(0, y + 0.018f, z + 0.035f), V(0, y + 0.018f, z + 0.075f), 0.021f, 0.023f, 12, false, true);
            m.Box(V(0, y + 0.04f, z), V(0.022f, 0.012f, 0.05f));
            // The lens is a 1.5 mm disc starting 0.5 mm inside the bell front at z + 0.075.
            m.Paint(Pal.Lens).Cyl(V(0, y + 0.018f, z + 0.0745f), V(0, y + 0.018f, z + 0.076f), 0.018f, 8);
            m.Paint(Pal.Red).Box(V(0, y + 0.048f, z + 0.01f), V(0.008f, 0.004f, 0.022f));
        }

        // Holosight: black housing with side arms and hood, lens window;
        // magnifier adds a magnifier tube behind it on its own base.
        static void Holo(MB m, float y, float z, bool magnifier)
        {
            m.Paint(Pal.Black);
            // The base and hood are 0.085 and 0.06 long. The side arms sit at x = ±0.016, leaving
            // the lens window 0.026 wide between them.
            m.Box(V(0, y + 0.002f, z), V(0.036f, 0.012f, 0.085f));
            m.Box(V(-0.016f, y + 0.027f, z + 0.01f), V(0.005f, 0.04f, 0.06f));
            m.Box(V(0.016f, y + 0.027f, z + 0.01f), V(0.005f, 0.04f, 0.06f));
            m.Box(V(0, y + 0.049f, z + 0.01f), V(0.037f, 0.005f, 0.06f));
            m.Paint(Pal.Lens).Box(V(0, y + 0.027f, z + 0.035f), V(0.026f, 0.036f, 0.002f));
            // The magnifier is built entirely behind z. It has its own base at z - 0.085 and a
            // tube from z - 0.12 to z - 0.05, with a 1 mm lens at its front end.
            if (magnifier)
            {
                m.Paint(Pal.Black);
                m.Box(V(0, y + 0.004f, z - 0.085f), V(0.032f, 0.012f, 0.03f));
                m.Cyl(V(0, y + 0.03f, z - 0.12f), V(0, y + 0.03f, z - 0.05f), 0.016f, 0.017f, 12, true, true);
                m.Paint(Pal.Lens).Cyl(V(0, y + 0.03f, z - 0.0505f), V(0, y + 0.03f, z - 0.0495f), 0.013f, 8);
            }
        }

        // Red dot: base plus tube with lens.
        static void RedDot(MB m, float y, float z)
        {
            m.Paint(Pal.Black);
            m.Box(V(0, y, z), V(0.03f, 0.012f, 0.05f));
            // The tube axis is 25 mm above the base, running 30 mm either side of z, and the lens
            // disc sits at its front face.
            m.Cyl(V(0, y + 0.025f, z - 0.03f), V(0, y + 0.025f, z + 0.03f), 0.016f, 12);
            m.Paint(Pal.Lens).Cyl(V(0, y + 0.025f, z + 0.0295f), V(0, y + 0.025f, z + 0.031f), 0.013f, 8);
        }

        // Long tube scope: rings, body, objective bell, eyepiece, turrets, lens.
        static void Scope(MB m, float y, float z, float len, float objR, Color c)
        {
            m.Paint(Pal.Black);
            // The two rings sit at ±15% of len around z. For the M110 (len 0.3) that is ±0.045.
            m.Box(V(0, y - 0.015f, z - len * 0.15f), V(0.024f, 0.022f, 0.02f));
            m.Box(V(0, y - 0.015f, z + len * 0.15f), V(0.024f, 0.022f, 0.02f));
            // The main tube runs from the rear end (z - 0.5 len) to 0.3 len ahead. The bell then
            // widens from 0.016 to objR over the last 0.2 len.
            m.Paint(c).Cyl(V(0, y + 0.008f, z - len * 0.5f), V(0, y + 0.008f, z + len * 0.3f), 0.016f, 0.015f, 12, true, false);
            m.Cyl(V(0, y + 0.008f, z + len * 0.3f), V(0, y + 0.008f, z + len * 0.5f), 0.016f, objR, 12, false, true);
            // The eyepiece is a wider section, 0.1 len long, centred on the rear end at z - 0.5
            // len.
            m.Cyl(V(0, y + 0.008f, z - len * 0.55f), V(0, y + 0.008f, z - len * 0.45f), 0.019f, 12);
            // These are the turret boxes: one on top, 0.022 above the tube axis, and one on the +X
            // side.
            m.Box(V(0, y + 0.03f, z), V(0.016f, 0.014f, 0.02f));
            m.Box(V(0.022f, y + 0.008f, z), V(0.014f, 0.016f, 0.02f));
            // The lens is a 2 mm disc at the front face with 0.85 of the bell radius, so a rim of
            // the bell shows around it.
            m.Paint(Pal.Lens).Cyl(V(0, y + 0.008f, z + len * 0.5f), V(0, y + 0.008f, z + len * 0.5f + 0.002f), objR * 0.85f, 10);
        }

        // PEQ laser/illuminator: body, lens and red lens.
        static void Peq(MB m, float y, float z, Color c)
        {
            // The body is centred 12 mm above y. The lens and the red window are placed at z +
            // 0.038, just past the 0.075-long body's front face at z + 0.0375.
            m.Paint(c).Box(V(0, y + 0.012f, z), V(0.04f, 0.026f, 0.075f));
            m.Paint(Pal.Lens).Box(V(-0.008f, y + 0.012f, z + 0.038f), V(0.012f, 0.01f, 0.002f));
            m.Paint(Pal.Red).Box(V(0.01f, y + 0.012f, z + 0.038f), V(0.008f, 0.008f, 0.002f));
        }

        // Flashlight on a side rail: mount, body and glass face.
        static void Light(MB m, float x, float y, float z)
        {
            // The mount is centred at 0.6 x, bridging between the rail and the light body at x.
            m.Paint(Pal.Black).Box(V(x * 0.6f, y, z), V(0.012f, 0.014f, 0.03f));
            // The body runs from 35 mm behind z to 45 mm ahead of it. The glass face starts 0.5 mm
            // beyond that end.
            m.Cyl(V(x, y, z - 0.035f), V(x, y, z + 0.045f), 0.012f, 0.0135f, 10, true, true);
            m.Paint(new Color(0.85f, 0.85f, 0.7f)).Cyl(V(x, y, z + 0.0455f), V(x, y, z + 0.047f), 0.01f, 8);
        }

        // Bipod: two legs at dx +- 0.012 under a knuckle block; folded legs
        // swing forward, unfolded legs splay sideways.
        static void Bipod(MB m, float z, float y, bool folded)
        {
            m.Paint(Pal.Gun);
            m.Box(V(0, y, z), V(0.03f, 0.018f, 0.025f));
            // s takes only the values -1 and 1, so there are exactly two legs, at x = ±0.012, each
            // hanging 10 mm under the knuckle block.
            for (int s = -1; s <= 1; s += 2)
            {
                // Both leg states draw the same 0.2 m cylinder straight down in the leg's own
                // frame. A folded leg is rotated -80 degrees about X. An open leg is rotated ±18
                // degrees about Z, matching its side s.
                if (folded)
                    m.Push().Move(s * 0.012f, y - 0.010f, z).Rot(-80f, 0f, 0f)
                        .Cyl(V(0, 0, 0), V(0, -0.2f, 0), 0.005f, 6).Pop();
                else
                    m.Push().Move(s * 0.012f, y - 0.010f, z).Rot(0f, 0f, s * 18f)
                        .Cyl(V(0, 0, 0), V(0, -0.2f, 0), 0.005f, 6).Pop();
            }
        }

        // Angled foregrip: profile (0.09 long, 0.035 deep) extruded 26 mm across X.
        static void AngledGrip(MB m, float y, float z, Color c)
        {
            m.Paint(c);
            // The profile points are listed around the outline. A flat top edge runs from -0.04 to
            // 0.05, and the lower corners reach about 0.03 to 0.035 below it.
            Vector2[] p = { new Vector2(-0.04f, 0f), new Vector2(0.05f, 0f),
                            new Vector2(0.03f, -0.035f), new Vector2(-0.01f, -0.03f) };
            m.Push().Move(0f, y, z);
            m.Push().Rot(0f, 90f, 0f);
            m.Pop();
            // The extrusion runs from -0.013 to 0.013 on X, centred on the bore plane, at the
            // offset set by the outer Push and Move.
            m.PrismX(p, -0.013f, 0.013f);
            m.Pop();
        }

        // ---- M4/HK416 family receiver -----------------------------------
        static void M4Receiver(MB m, Color lower, Color upper, float handguardEnd, Color hg)
        {
            m.Paint(lower);
            // The lower receiver box spans z from -0.07 to 0.12. The magazine well below it is
            // centred at z 0.06, the same region where the STANAG calls start their magazine at z
            // 0.063.
            m.Box(V(0, -0.036f, 0.025f), V(0.046f, 0.06f, 0.19f));
            m.Box(V(0, -0.070f, 0.060f), V(0.034f, 0.030f, 0.065f));
            m.Paint(upper);
            m.Box(V(0, 0.010f, 0.030f), V(0.045f, 0.048f, 0.22f));
            m.Box(V(0.025f, 0.002f, 0.04f), V(0.006f, 0.022f, 0.05f));
            m.Box(V(0.026f, 0.012f, -0.02f), V(0.008f, 0.012f, 0.014f));
            m.Paint(Pal.Black).Box(V(0, 0.03f, -0.09f), V(0.034f, 0.012f, 0.025f));
            // The upper rail stops at 0.14, which is exactly where the handguard and its top rail
            // begin. This gives a continuous top rail from -0.07 to handguardEnd. The rail colour
            // is the Pal.Black still set from the previous line.
            Rail(m, 0.038f, -0.070f, 0.14f, 0.022f);
            // handguard with rails at 12, 3, 9 and 6 o'clock
            m.Paint(hg);
            // The handguard runs from a = 0.14 to handguardEnd. For M4A1 (0.400) the box is 0.26
            // long, centred at z 0.27. handguardEnd must exceed 0.14, or the box and its rails get
            // a zero or negative length.
            float a = 0.14f, b = handguardEnd;
            m.Box(V(0, 0.004f, (a + b) * 0.5f), V(0.052f, 0.056f, b - a));
            m.Paint(Pal.Gun);
            // Pal.Gun, set just above, is the colour for all four handguard rails.
            Rail(m, 0.036f, a, b, 0.022f);
            // The side and bottom rails are built at height 0.030 and carried round the bore axis
            // by 90, -90 and 180 degree Z rotations. Each is trimmed 20 mm at both ends, so they
            // are 0.04 shorter than the top rail.
            m.Push().Rot(0f, 0f, 90f).Move(0f, 0f, 0f);
            Rail(m, 0.030f, a + 0.02f, b - 0.02f, 0.020f);
            m.Pop();
            m.Push().Rot(0f, 0f, -90f);
            Rail(m, 0.030f, a + 0.02f, b - 0.02f, 0.020f);
            m.Pop();
            m.Push().Rot(0f, 0f, 180f);
            Rail(m, 0.030f, a + 0.02f, b - 0.02f, 0.020f);
            m.Pop();
        }

        // Buffer tube + butt stock; crane adds the larger stock body.
        static void M4Stock(MB m, Color c, bool crane)
        {
            // The buffer tube runs back from -0.09 to -0.29 just under the bore line. The stock
            // wedge and butt pad hang around its rear end.
            m.Paint(Pal.Black).Cyl(V(0, -0.004f, -0.090f), V(0, -0.004f, -0.290f), 0.016f, 10);
            m.Paint(c);
            // The crane stock adds a wider 0.07 box over the rear of the tube, on top of a
            // slightly larger wedge than the plain stock.
            if (crane)
            {
                m.Wedge(-0.35f, -0.20f, 0.046f, 0.105f, 0.04f, 0.06f, -0.018f, -0.004f);
                m.Box(V(0, -0.003f, -0.28f), V(0.07f, 0.035f, 0.10f));
            }
            else
            {
                m.Wedge(-0.34f, -0.21f, 0.042f, 0.100f, 0.036f, 0.055f, -0.020f, -0.004f);
            }
            // The butt pad is always rubber and always at z -0.355, whichever stock body is
            // chosen.
            m.Paint(Pal.Rubber).Box(V(0, -0.022f, -0.355f), V(0.044f, 0.115f, 0.012f));
        }

        // ---- weapons --------------------------------------------------------

        // M4A1: black receiver and handguard, STANAG, ACOG and PEQ.
        public static MB M4A1()
        {
            MB m = new MB();
            // The M4A1 uses one colour for the lower, the upper and the handguard. Its handguard
            // ends at 0.40, the same z where the barrel starts.
            M4Receiver(m, Pal.Gun, Pal.Gun, 0.400f, Pal.Gun);
            M4Stock(m, Pal.Gun, false);
            Grip(m, -0.035f, -0.060f, 18f, Pal.Polymer);
            TriggerGuard(m, -0.020f, -0.060f);
            // The magazine starts at z 0.063 under the magazine well, with 4 segments curving 5
            // degrees each.
            Stanag(m, 0.063f, -0.085f, 4, 5f, Pal.Coyote);
            Barrel(m, 0.40f, 0.52f, 0.0085f, Pal.Gun);
            // gas block + front sight post
            m.Paint(Pal.Gun).Box(V(0, 0.030f, 0.43f), V(0.012f, 0.045f, 0.015f));
            FlashHider(m, 0.52f, 0.045f, 0.0115f);
            Acog(m, 0.050f, 0.030f);
            Peq(m, 0.042f, 0.33f, Pal.FDE);
            // A vertical cylinder drops from y -0.03 to -0.11 at z 0.30, under the handguard. It
            // is built inline rather than through AngledGrip.
            m.Paint(Pal.Black).Cyl(V(0, -0.030f, 0.300f), V(0, -0.110f, 0.300f), 0.013f, 10);
            return Place(m);
        }

        // HK416: FDE upper and handguard, short muzzle can, holo with
        // magnifier, PEQ, light and angled foregrip.
        public static MB HK416()
        {
            MB m = new MB();
            Color fde = Pal.FDE;
            // The upper and the handguard are FDE while the lower stays Pal.Gun. The handguard
            // ends at 0.37, where the barrel begins.
            M4Receiver(m, Pal.Gun, fde, 0.370f, fde);
            // This box is wider and taller than the M4Receiver handguard it overlaps (0.054 ×
            // 0.062 against 0.052 × 0.056). It covers z 0.13 to 0.37.
            m.Paint(fde).Box(V(0, 0.012f, 0.25f), V(0.054f, 0.062f, 0.24f));
            M4Stock(m, fde, true);
            Grip(m, -0.035f, -0.060f, 15f, Pal.Polymer);
            TriggerGuard(m, -0.020f, -0.060f);
            Stanag(m, 0.063f, -0.085f, 4, 4f, Pal.Polymer);
            Barrel(m, 0.37f, 0.42f, 0.0095f, Pal.Gun);
            // muzzle device: body + ribs
            m.Paint(Pal.Black).Cyl(V(0, 0f, 0.420f), V(0, 0.0f, 0.475f), 0.014f, 0.0145f, 10, true, true);
            for (int i = 0; i < 3; i++)
                m.Box(V(0, 0.012f, 0.432f + i * 0.014f), V(0.008f, 0.006f, 0.006f));
            Holo(m, 0.046f, 0.060f, true);
            Peq(m, 0.044f, 0.30f, Pal.Coyote);
            Light(m, 0.033f, 0.005f, 0.310f);
            // The foregrip hangs at y -0.03 under the handguard, at z 0.26.
            AngledGrip(m, -0.03f, 0.26f, Pal.Polymer);
            m.Paint(Pal.Black).Box(V(-0.028f, 0f, -0.080f), V(0.006f, 0.01f, 0.03f)); // rear attach
            return Place(m);
        }

        // M249: box receiver with top rail, folded bipod, fixed stock, ammo
        // box, ejected brass and top scope.
        public static MB M249()
        {
            MB m = new MB();
            m.Paint(Pal.Gun);
            // The box receiver spans z -0.12 to 0.20. The barrel starts at its front face, running
            // from 0.20 to 0.62.
            m.Box(V(0, -0.005f, 0.040f), V(0.072f, 0.090f, 0.32f));
            m.Paint(Pal.Black).Box(V(0, 0.052f, 0.030f), V(0.074f, 0.022f, 0.24f));   // top plate
            Rail(m, 0.066f, -0.060f, 0.14f, 0.024f);
            m.Paint(Pal.Gun).Box(V(0, -0.012f, 0.24f), V(0.05f, 0.05f, 0.12f)); // gas-tube collar
            Barrel(m, 0.20f, 0.62f, 0.0125f, Pal.Gun);
            m.Paint(Pal.Black).Box(V(0, 0.022f, 0.36f), V(0.032f, 0.01f, 0.22f));
            // A thinner cylinder 3 cm under the bore runs from 0.20 to 0.50, alongside the barrel.
            m.Paint(Pal.Gun).Cyl(V(0, -0.030f, 0.20f), V(0, -0.030f, 0.50f), 0.009f, 8);
            // A sight post at z 0.33 is topped by a flat box from 0.24 to 0.34.
            m.Box(V(0, 0.060f, 0.33f), V(0.012f, 0.050f, 0.012f));
            m.Box(V(0, 0.083f, 0.29f), V(0.014f, 0.012f, 0.100f));
            FlashHider(m, 0.62f, 0.05f, 0.014f);
            Bipod(m, 0.470f, -0.04f, true);
            Grip(m, -0.02f, -0.05f, 15, Pal.Polymer);
            TriggerGuard(m, -0.005f, -0.05f);
            m.Paint(Pal.Gun);
            m.Wedge(-0.48f, -0.12f, 0.05f, 0.12f, 0.06f, 0.075f, -0.035f, -0.010f);   // fixed stock
            m.Paint(Pal.Rubber).Box(V(0, -0.035f, -0.485f), V(0.052f, 0.125f, 0.012f));
            // The ammo box hangs off-centre to the -X side, under the receiver. The strip painted
            // after it is slightly wider and sits across the box's top face at y -0.055.
            m.Paint(Pal.Olive).Box(V(-0.030f, -0.115f, 0.060f), V(0.090f, 0.120f, 0.130f)); // ammo box
            m.Paint(Pal.C(0x3C4029)).Box(V(-0.030f, -0.055f, 0.060f), V(0.095f, 0.010f, 0.135f));
            // ejected brass
            m.Paint(Pal.Brass);
            // Each casing steps 6 mm toward +X and 19 mm up. This gives a rising line from
            // (-0.045, -0.048) to (-0.021, 0.028), all at z 0.05.
            for (int i = 0; i < 5; i++)
                m.Box(V(-0.045f + i * 0.006f, -0.048f + i * 0.019f, 0.050f), V(0.012f, 0.008f, 0.030f));
            // The scope sits on the top rail at y 0.088, with length 0.15 and a 0.021 objective.
            Scope(m, 0.088f, 0.030f, 0.150f, 0.021f, Pal.Black);
            return Place(m);
        }

        // M110: FDE receiver, suppressor, long scope and folded bipod.
        public static MB M110()
        {
            MB m = new MB();
            Color fde = Pal.FDE;
            // Both receiver halves and the handguard are FDE. The handguard runs to 0.48, where
            // the barrel starts.
            M4Receiver(m, fde, fde, 0.480f, fde);
            M4Stock(m, fde, true);
            Grip(m, -0.035f, -0.060f, 16f, Pal.Polymer);
            TriggerGuard(m, -0.020f, -0.060f);
            // This magazine is a single straight polymer box under the magazine well at z 0.065,
            // not a Stanag arc.
            m.Paint(Pal.Polymer).Box(V(0, -0.110f, 0.065f), V(0.028f, 0.090f, 0.075f));
            Barrel(m, 0.48f, 0.56f, 0.011f, Pal.Gun);
            // The barrel ends at 0.56, and the suppressor starts there and runs 0.16 to z 0.72,
            // plus its 4 mm end ring.
            Suppressor(m, 0.56f, 0.16f, 0.021f, fde);
            // The scope is 0.3 long, centred at z 0.02. That puts its rings at -0.025 and 0.065
            // and its objective at z 0.17.
            Scope(m, 0.072f, 0.020f, 0.300f, 0.028f, Pal.Black);
            Bipod(m, 0.420f, -0.030f, true);
            return Place(m);
        }

        // M107: long receiver with top rail, heavy barrel, muzzle brake,
        // fixed stock, magazine, scope and open bipod.
        public static MB M107()
        {
            MB m = new MB();
            m.Paint(Pal.Gun);
            // The receiver is 0.52 long, spanning z -0.24 to 0.28. The forend overlaps its front
            // from 0.28 to 0.48.
            m.Box(V(0, -0.020f, 0.020f), V(0.070f, 0.100f, 0.52f));   // receiver
            Rail(m, 0.035f, -0.120f, 0.260f, 0.026f);
            m.Box(V(0, -0.020f, 0.380f), V(0.060f, 0.080f, 0.20f));   // forend
            // The heavy barrel starts inside the forend at 0.38 and runs to 0.92. The brake box
            // centred at 0.95 covers 0.92 to 0.98, and the end block sits at 0.99.
            Barrel(m, 0.38f, 0.92f, 0.016f, Pal.Gun);
            m.Paint(Pal.Black);
            m.Box(V(0, 0.0f, 0.950f), V(0.075f, 0.040f, 0.060f));      // muzzle brake
            m.Box(V(0, 0.0f, 0.990f), V(0.060f, 0.035f, 0.02f));
            Grip(m, -0.100f, -0.070f, 15f, Pal.Polymer);
            TriggerGuard(m, -0.085f, -0.070f);
            m.Paint(Pal.Gun);
            m.Wedge(-0.620f, -0.220f, 0.050f, 0.130f, 0.06f, 0.09f, -0.040f, -0.020f);  // fixed stock
            m.Paint(Pal.Rubber).Box(V(0, -0.040f, -0.630f), V(0.06f, 0.14f, 0.025f));
            // A box magazine hangs under the receiver at z -0.03, painted Pal.Gun.
            m.Paint(Pal.Gun).Box(V(0, -0.12f, -0.030f), V(0.05f, 0.11f, 0.09f));
            Scope(m, 0.075f, 0.060f, 0.340f, 0.032f, Pal.Black);
            // Only this model and the PKP open the bipod; M249, M110 and PKM pass folded.
            Bipod(m, 0.520f, -0.060f, false);
            return Place(m);
        }

        // M1014: shotgun receiver with short rail, magazine tube under the
        // barrel, polymer forend and stock, red dot.
        public static MB M1014()
        {
            MB m = new MB();
            m.Paint(Pal.Gun);
            m.Box(V(0, -0.010f, 0.020f), V(0.050f, 0.070f, 0.20f));
            Rail(m, 0.030f, -0.060f, 0.110f, 0.020f);
            // The barrel starts at the receiver front (0.12). The magazine tube below it uses the
            // same Pal.Gun colour from Barrel's Paint, because no new Paint comes between them.
            Barrel(m, 0.12f, 0.55f, 0.012f, Pal.Gun);
            // magazine tube under the barrel
            m.Cyl(V(0, -0.028f, 0.12f), V(0, -0.028f, 0.50f), 0.013f, 10);
            m.Paint(Pal.Polymer).Box(V(0, -0.025f, 0.26f), V(0.050f, 0.045f, 0.18f));  // forend shell
            Grip(m, -0.035f, -0.045f, 18f, Pal.Polymer);
            TriggerGuard(m, -0.020f, -0.045f);
            m.Paint(Pal.Polymer).Wedge(-0.340f, -0.080f, 0.04f, 0.100f, 0.040f, 0.06f, -0.030f, -0.010f);  // fixed stock
            // The red dot sits on the short rail, at y 0.042 and z 0.
            RedDot(m, 0.042f, 0f);
            return Place(m);
        }

        // M17: slide over frame, angled grip.
        public static MB M17()
        {
            MB m = new MB();
            // The slide is the taller, longer box on top (0.19 long). The frame underneath is 0.16
            // long and shares its centre z of 0.06.
            m.Paint(Pal.Coyote).Box(V(0, 0.005f, 0.060f), V(0.028f, 0.030f, 0.19f));
            m.Paint(Pal.FDE).Box(V(0, -0.022f, 0.060f), V(0.026f, 0.022f, 0.16f));
            // The grip is built 3 cm down and tilted 15 degrees inline; the shared Grip helper is
            // not used here.
            m.Push().Move(0, -0.03f, 0f).Rot(15f, 0, 0).Box(V(0, -0.050f, 0), V(0.028f, 0.10f, 0.040f)).Pop();
            // The trigger guard is placed ahead of the grip at z 0.02.
            TriggerGuard(m, 0.020f, -0.035f);
            return Place(m);
        }

        // AK body: receiver, dust cover, optional top rail, gas tube,
        // furniture, barrel, sights, selector and grip.
        static void AkCore(MB m, Color furniture, bool rail, float barrelEnd)
        {
            m.Paint(Pal.Gun);
            // The receiver spans z -0.10 to 0.14, and the gas tube and furniture start at its
            // front face.
            m.Box(V(0, -0.015f, 0.020f), V(0.048f, 0.060f, 0.24f));
            // The dust cover ellipsoid is centred 17 mm above the receiver axis. Before it is
            // built, Scl squashes it to 0.55 of its height.
            m.Push().Move(0, 0.017f, 0.020f).Scl(1f, 0.55f, 1f).Ellipsoid(V(0, 0, 0), V(0.024f, 0.024f, 0.12f), 10, 5, 0f, 90f, 0f, 360f).Pop();
            // The top rail is optional. When present it is painted black and runs from -0.08 to
            // 0.12 over the dust cover.
            if (rail)
            {
                m.Paint(Pal.Black);
                Rail(m, 0.030f, -0.080f, 0.12f, 0.024f);
            }
            m.Paint(Pal.Gun).Cyl(V(0, 0.022f, 0.14f), V(0, 0.022f, 0.38f), 0.011f, 10);
            m.Paint(furniture);
            m.Box(V(0, 0.022f, 0.24f), V(0.034f, 0.026f, 0.16f));       // gas tube cover
            m.Box(V(0, -0.018f, 0.24f), V(0.050f, 0.050f, 0.18f));      // lower handguard
            // The barrel starts at 0.33 inside the lower handguard. barrelEnd decides where it
            // stops and where the front sight block goes (0.06 behind the end).
            Barrel(m, 0.33f, barrelEnd, 0.0085f, Pal.Gun);
            m.Paint(Pal.Gun);
            m.Box(V(0, 0.015f, 0.40f), V(0.020f, 0.05f, 0.03f));        // front sight base
            m.Box(V(0, 0.03f, barrelEnd - 0.06f), V(0.016f, 0.05f, 0.02f));
            m.Box(V(0, 0.030f, 0.14f), V(0.030f, 0.012f, 0.04f));       // rear sight
            m.Paint(Pal.Gun).Box(V(0.026f, 0.004f, 0.030f), V(0.006f, 0.008f, 0.12f));  // selector plate
            // The pistol grip uses the furniture colour, so the grip, gas tube cover and handguard
            // always match.
            Grip(m, -0.060f, -0.045f, 18f, furniture);
            TriggerGuard(m, -0.045f, -0.045f);
        }

        // AK-74 style muzzle brake.
        static void AkBrake74(MB m, float z)
        {
            // The brake is a 75 mm cylinder from z. Two flat black cross-pieces sit at 45 and 65
            // mm along it.
            m.Paint(Pal.Gun).Cyl(V(0, 0, z), V(0, 0, z + 0.075f), 0.0135f, 10);
            m.Paint(Pal.Black);
            m.Box(V(0, 0, z + 0.045f), V(0.030f, 0.008f, 0.012f));
            m.Box(V(0, 0, z + 0.065f), V(0.030f, 0.008f, 0.008f));
        }

        public static MB AK74M()
        {
            MB m = new MB();
            // The barrel ends at 0.49, and the brake is started at the same value so it continues
            // the barrel.
            AkCore(m, Pal.Polymer, true, 0.49f);
            AkBrake74(m, 0.49f);
            AkMag(m, 0.055f, -0.045f, Pal.Plum);
            m.Paint(Pal.Polymer);
            // After the wedge stock, a separate leg box runs under it from -0.34 to -0.16, and the
            // rubber butt pad sits at -0.425.
            m.Wedge(-0.42f, -0.10f, 0.03f, 0.100f, 0.030f, 0.05f, -0.035f, -0.008f);
            m.Box(V(0, -0.04f, -0.25f), V(0.028f, 0.020f, 0.18f));     // butt plate leg
            m.Paint(Pal.Rubber).Box(V(0, -0.035f, -0.425f), V(0.034f, 0.11f, 0.012f));
            RedDot(m, 0.042f, 0.02f);
            return Place(m);
        }

        // AK-12: extra forward rail, short round muzzle device, buffer tube
        // stock, holosight and folded bipod leg.
        public static MB AK12()
        {
            MB m = new MB();
            AkCore(m, Pal.Polymer, true, 0.50f);
            m.Paint(Pal.Black);
            // A second black rail (0.15 to 0.32) over the gas tube cover adds to the receiver rail
            // that AkCore already drew.
            Rail(m, 0.040f, 0.15f, 0.32f, 0.024f);
            // A short plain cylinder from the barrel end at 0.50 to 0.57 replaces AkBrake74.
            m.Paint(Pal.Gun).Cyl(V(0, 0, 0.50f), V(0, 0, 0.57f), 0.015f, 10);      // muzzle device (short round brake)
            AkMag(m, 0.055f, -0.045f, Pal.Polymer);
            m.Paint(Pal.Polymer);
            // The buffer-tube style stock is a polymer cylinder from -0.10 to -0.27 just under the
            // bore. Its wedge and pad sit behind and around its rear.
            m.Cyl(V(0, -0.005f, -0.10f), V(0, -0.005f, -0.27f), 0.014f, 10);
            m.Wedge(-0.40f, -0.220f, 0.040f, 0.100f, 0.035f, 0.060f, -0.025f, -0.008f);
            m.Paint(Pal.Rubber).Box(V(0, -0.025f, -0.405f), V(0.042f, 0.110f, 0.012f));
            Holo(m, 0.050f, 0.02f, false);
            // The folded bipod is a single vertical polymer cylinder under the handguard at z
            // 0.27, not the two-leg Bipod helper.
            m.Paint(Pal.Polymer).Cyl(V(0, -0.045f, 0.27f), V(0, -0.120f, 0.27f), 0.013f, 10);  // folded bipod
            return Place(m);
        }

        public static MB PKM()
        {
            MB m = new MB();
            m.Paint(Pal.Gun);
            // The receiver spans z -0.13 to 0.17. The feed cover box sits on top of its forward
            // part.
            m.Box(V(0, -0.010f, 0.020f), V(0.055f, 0.080f, 0.30f));
            m.Box(V(0, 0.040f, 0.060f), V(0.060f, 0.020f, 0.2f));      // feed cover
            Barrel(m, 0.17f, 0.67f, 0.011f, Pal.Gun);
            // There are nine 8 mm cooling rings, stepped 2 cm apart from 0.19 to 0.358. Their
            // radius is slightly larger than the barrel's, so they stand proud of it.
            for (int i = 0; i < 9; i++)   // barrel cooling ribs
                m.Paint(Pal.GunLight).Cyl(V(0, 0, 0.19f + i * 0.02f), V(0, 0, 0.198f + i * 0.02f), 0.0135f, 10);
            m.Paint(Pal.Gun).Cyl(V(0, -0.028f, 0.17f), V(0, -0.028f, 0.50f), 0.010f, 8);
            m.Box(V(0, 0.050f, 0.27f), V(0.012f, 0.045f, 0.012f));
            m.Paint(Pal.Wood).Box(V(0, 0.076f, 0.24f), V(0.016f, 0.014f, 0.09f));
            // The flash hider flares from 0.012 to 0.016 over the 6 cm after the barrel end at
            // 0.67.
            m.Paint(Pal.Gun).Cyl(V(0, 0, 0.67f), V(0, 0, 0.73f), 0.012f, 0.016f, 10, true, true);   // flash hider
            m.Box(V(0, 0.03f, 0.62f), V(0.012f, 0.040f, 0.014f));        // front sight post
            Bipod(m, 0.550f, -0.025f, true);
            Grip(m, -0.050f, -0.050f, 15f, Pal.Wood);
            TriggerGuard(m, -0.035f, -0.050f);
            m.Paint(Pal.Wood);
            // The wood stock is three boxes: an upper bar and a lower bar running back from the
            // grip area, joined at the rear by the butt plate at -0.40.
            m.Box(V(0, -0.025f, -0.26f), V(0.032f, 0.020f, 0.30f));
            m.Box(V(0, -0.085f, -0.28f), V(0.030f, 0.018f, 0.26f));
            m.Box(V(0, -0.055f, -0.40f), V(0.036f, 0.110f, 0.030f));
            // The ammo box hangs off the +X side (x 0.05), opposite the M249's -X box.
            m.Paint(Pal.RuGreen).Box(V(0.050f, -0.085f, 0.030f), V(0.070f, 0.120f, 0.130f));  // ammo box
            m.Paint(Pal.Brass);
            // The four casings step 8 mm toward -X and 15 mm up each, from (0.035, -0.030) to
            // (0.011, 0.015).
            for (int i = 0; i < 4; i++)
                m.Box(V(0.035f - i * 0.008f, -0.030f + i * 0.015f, 0.040f), V(0.010f, 0.008f, 0.030f));
            return Place(m);
        }

        // PKP: PKM body with top rail, ribbed barrel jacket, open bipod,
        // polymer stock and red dot.
        public static MB PKP()
        {
            MB m = new MB();
            m.Paint(Pal.Gun);
            m.Box(V(0, -0.010f, 0.020f), V(0.055f, 0.080f, 0.30f));
            m.Box(V(0, 0.040f, 0.060f), V(0.060f, 0.020f, 0.2f));
            m.Paint(Pal.Black);
            Rail(m, 0.052f, -0.060f, 0.120f, 0.024f);
            // The jacket covers the barrel up to 0.62, and the short bare barrel and flash hider
            // continue from there. There are twelve 12 mm top ribs on the jacket, spaced 33 mm
            // apart from 0.20 to 0.563.
            m.Paint(Pal.Gun).Cyl(V(0, 0, 0.17f), V(0, 0, 0.62f), 0.024f, 12);   // jacket
            for (int i = 0; i < 12; i++)
                m.Paint(Pal.GunLight).Box(V(0, 0.022f, 0.20f + i * 0.033f), V(0.040f, 0.010f, 0.012f));
            Barrel(m, 0.62f, 0.68f, 0.011f, Pal.Gun);
            m.Paint(Pal.Gun).Cyl(V(0, 0, 0.68f), V(0, 0, 0.74f), 0.012f, 0.016f, 10, true, true);
            m.Paint(Pal.Gun).Box(V(0, 0.060f, 0.550f), V(0.012f, 0.050f, 0.012f));
            // The carry handle sits on top of the sight post at z 0.55, at y 0.088.
            m.Paint(Pal.Polymer).Box(V(0, 0.088f, 0.500f), V(0.018f, 0.014f, 0.100f));  // carry handle
            Bipod(m, 0.60f, -0.030f, false);
            Grip(m, -0.050f, -0.050f, 15f, Pal.Polymer);
            TriggerGuard(m, -0.035f, -0.050f);
            m.Paint(Pal.Polymer);
            m.Box(V(0, -0.025f, -0.26f), V(0.034f, 0.024f, 0.30f));
            m.Box(V(0, -0.085f, -0.28f), V(0.032f, 0.020f, 0.26f));
            m.Box(V(0, -0.055f, -0.40f), V(0.040f, 0.115f, 0.030f));
            m.Paint(Pal.RuGreen).Box(V(0.050f, -0.085f, 0.030f), V(0.070f, 0.120f, 0.130f));  // ammo box
            m.Paint(Pal.Brass);
            for (int i = 0; i < 4; i++)
                m.Box(V(0.035f - i * 0.008f, -0.030f + i * 0.015f, 0.040f), V(0.010f, 0.008f, 0.030f));
            // The red dot goes on the receiver rail, whose top is at y 0.052.
            RedDot(m, 0.062f, 0f);
            return Place(m);
        }

        // SVD Dragunov: long barrel with slotted flash suppressor, skeleton
        // stock, magazine and side-offset scope.
        public static MB SVD()
        {
            MB m = new MB();
            m.Paint(Pal.Gun);
            // The receiver spans z -0.10 to 0.14. The handguard runs 0.15 to 0.35, and the barrel
            // starts at its front end.
            m.Box(V(0, -0.012f, 0.020f), V(0.046f, 0.055f, 0.24f));
            m.Paint(Pal.Polymer);
            m.Box(V(0, -0.012f, 0.25f), V(0.050f, 0.050f, 0.20f));     // handguard
            Barrel(m, 0.35f, 0.72f, 0.009f, Pal.Gun);
            // The suppressor body covers 0.72 to 0.80. The three black cross-pieces inside it sit
            // at 0.735, 0.755 and 0.775.
            m.Paint(Pal.Gun).Cyl(V(0, 0, 0.72f), V(0, 0, 0.80f), 0.012f, 10);
            m.Paint(Pal.Black);
            for (int i = 0; i < 3; i++)   // flash suppressor prongs
                m.Box(V(0, 0, 0.735f + i * 0.020f), V(0.026f, 0.006f, 0.008f));
            m.Paint(Pal.Gun).Box(V(0, 0.030f, 0.70f), V(0.012f, 0.040f, 0.015f));      // front sight
            // A straight plum magazine box hangs below the receiver at z 0.065.
            m.Paint(Pal.Plum).Box(V(0, -0.075f, 0.065f), V(0.026f, 0.080f, 0.070f));
            m.Paint(Pal.Polymer);
            // The skeleton stock is four polymer boxes: an upper bar, a lower bar, the rear butt
            // at -0.40, and a front upright at -0.09 that serves as the grip. No Grip helper is
            // called.
            m.Box(V(0, -0.005f, -0.24f), V(0.035f, 0.030f, 0.30f));
            m.Box(V(0, -0.085f, -0.30f), V(0.035f, 0.030f, 0.22f));
            m.Box(V(0, -0.045f, -0.40f), V(0.040f, 0.120f, 0.040f));
            m.Box(V(0, -0.060f, -0.09f), V(0.030f, 0.080f, 0.040f));
            TriggerGuard(m, -0.030f, -0.040f);
            // The Move shifts the whole scope 12 mm toward -X. The Pop restores the frame before
            // the mount box, which is placed by its own coordinates at x -0.028.
            m.Push().Move(-0.012f, 0f, 0f);                                  // scope sits off the bore line
            Scope(m, 0.060f, 0f, 0.240f, 0.020f, Pal.Black);
            m.Pop();
            m.Paint(Pal.Black).Box(V(-0.028f, 0.045f, -0.020f), V(0.010f, 0.030f, 0.030f));
            return Place(m);
        }

        // ---- launchers ------------------------------------------------------

        // RPG-7: tube with wood heat guard, flared rear venturi, two grips,
        // optic and loaded warhead.
        public static MB RPG7()
        {
            MB m = new MB();
            // The launch tube runs from -0.55 to 0.42. The wood guard wraps it from -0.12 to 0.16
            // at a larger radius.
            m.Paint(Pal.Gun).Cyl(V(0, 0, -0.55f), V(0, 0, 0.42f), 0.023f, 12);
            m.Paint(Pal.Wood).Cyl(V(0, 0, -0.12f), V(0, 0, 0.16f), 0.032f, 12);
            // The venturi flares from the tube radius of 0.023 to 0.050 going back to -0.70. The
            // black ring overlaps its rear lip from -0.705 to -0.69.
            m.Paint(Pal.Gun).Cyl(V(0, 0, -0.55f), V(0, 0, -0.70f), 0.023f, 0.050f, 12, false, true);
            m.Paint(Pal.Black).Tube(V(0, 0, -0.705f), V(0, 0, -0.69f), 0.050f, 0.040f, 12);
            Grip(m, -0.020f, -0.030f, 10f, Pal.Wood);
            // The second grip is the same shape at z 0.16, at the front end of the wood guard.
            Grip(m, 0.16f, -0.030f, 10f, Pal.Wood);
            TriggerGuard(m, -0.005f, -0.030f);
            m.Paint(Pal.Black).Box(V(-0.040f, 0.040f, 0.080f), V(0.025f, 0.040f, 0.120f)); // optic
            m.Paint(Pal.Lens).Cyl(V(-0.040f, 0.045f, 0.140f), V(-0.040f, 0.045f, 0.142f), 0.010f, 8);
            // The warhead is built in front of the tube in four stages. A cone widens from 0.023
            // to 0.045 (0.42 to 0.50), the body runs to 0.62, the nose narrows to 0.012 at 0.74,
            // and a thin probe reaches 0.78.
            m.Paint(Pal.RuGreen).Cyl(V(0, 0, 0.42f), V(0, 0, 0.50f), 0.023f, 0.045f, 12, false, false);
            m.Cyl(V(0, 0, 0.50f), V(0, 0, 0.62f), 0.045f, 0.047f, 12, false, false);
            m.Cyl(V(0, 0, 0.62f), V(0, 0, 0.74f), 0.047f, 0.012f, 12, false, true);
            m.Paint(Pal.Gun).Cyl(V(0, 0, 0.74f), V(0, 0, 0.78f), 0.008f, 8);
            return Place(m);
        }

        // Javelin: olive tube with end caps, command launch unit box on the
        // left with aperture and display, battery, grip body and top handle.
        public static MB Javelin()
        {
            MB m = new MB();
            // The tube axis is raised 2 cm (y 0.02), and the end caps at both ends are wider, at
            // 0.078 against 0.068.
            m.Paint(Pal.Olive).Cyl(V(0, 0.02f, -0.55f), V(0, 0.02f, 0.62f), 0.068f, 14);
            m.Paint(Pal.Black);
            m.Cyl(V(0, 0.02f, -0.60f), V(0, 0.02f, -0.55f), 0.078f, 14);
            m.Cyl(V(0, 0.02f, 0.62f), V(0, 0.02f, 0.67f), 0.078f, 14);
            m.Paint(Pal.C(0x5A5E46));
            // The launch unit box is offset to -X by 0.105. Its aperture sits at the rear face,
            // and the display at its front half.
            m.Box(V(-0.105f, 0.02f, -0.12f), V(0.11f, 0.15f, 0.26f));            // launch unit box
            m.Paint(Pal.Black).Box(V(-0.105f, 0.02f, -0.27f), V(0.09f, 0.08f, 0.05f));  // aperture
            m.Paint(Pal.Lens).Box(V(-0.105f, 0.04f, 0.012f), V(0.07f, 0.06f, 0.004f));  // display panel
            m.Paint(Pal.Black);
            m.Box(V(-0.105f, -0.085f, -0.100f), V(0.030f, 0.08f, 0.040f));        // battery
            m.Box(V(-0.040f, -0.060f, -0.100f), V(0.030f, 0.07f, 0.040f));
            m.Paint(Pal.Olive).Box(V(0.000f, 0.090f, 0.100f), V(0.040f, 0.020f, 0.300f));  // top handle
            // Javelin does not call Place. It applies the same scale K, but with the bore offset
            // raised a further 0.02, so it ends at y 0.28 instead of 0.26.
            return m.Apply(Matrix4x4.TRS(Bore + new Vector3(0f, 0.02f, 0f), Quaternion.identity, Vector3.one * K));
        }

        // FIM-92 Stinger: tube with end caps, grip, seeker plate, IFF bail
        // and gas bottle.
        public static MB Stinger()
        {
            MB m = new MB();
            // The tube runs from -0.70 to 0.72, with slightly wider black caps 4 cm long at each
            // end.
            m.Paint(Pal.Olive).Cyl(V(0, 0.01f, -0.70f), V(0, 0.01f, 0.72f), 0.036f, 12);
            m.Paint(Pal.Black).Cyl(V(0, 0.01f, 0.72f), V(0, 0.01f, 0.76f), 0.040f, 12);
            m.Cyl(V(0, 0.01f, -0.74f), V(0, 0.01f, -0.70f), 0.040f, 12);
            m.Paint(Pal.Olive);
            // Grip paints with its own colour argument, so the Olive Paint just before it only
            // repeats the colour Grip sets again.
            Grip(m, -0.05f, -0.03f, 12f, Pal.Olive);
            m.Box(V(0f, -0.04f, 0.02f), V(0.03f, 0.040f, 0.12f));
            // The seeker plate is a thin vertical panel 7 cm out on +X at z 0.30. The bail box
            // bridges from near the tube to it.
            m.Paint(Pal.Black).Box(V(0.07f, 0.06f, 0.30f), V(0.006f, 0.12f, 0.16f));
            m.Box(V(0.04f, 0.010f, 0.300f), V(0.05f, 0.012f, 0.02f));  // IFF bail
            m.Paint(Pal.C(0x7F8169)).Box(V(-0.045f, 0.03f, 0.15f), V(0.03f, 0.05f, 0.08f));  // gas bottle
            return Place(m);
        }

        // Igla: tube with end cap, nose probe, grip, battery and optic.
        public static MB Igla()
        {
            MB m = new MB();
            // The tube runs from -0.68 to 0.72. It is capped at the front only, and the thin nose
            // probe extends from 0.75 to 0.85.
            m.Paint(Pal.RuGreen).Cyl(V(0, 0.01f, -0.68f), V(0, 0.01f, 0.72f), 0.036f, 12);
            m.Paint(Pal.Black).Cyl(V(0, 0.01f, 0.72f), V(0, 0.01f, 0.75f), 0.040f, 12);
            m.Paint(Pal.Gun).Cyl(V(0, 0.01f, 0.75f), V(0, 0.01f, 0.85f), 0.004f, 6);
            Grip(m, -0.05f, -0.03f, 12f, Pal.Polymer);
            m.Paint(Pal.RuGreen);
            m.Box(V(0, -0.04f, 0.02f), V(0.03f, 0.04f, 0.12f));
            m.Paint(Pal.Gun).Cyl(V(0, -0.060f, 0.18f), V(0, -0.060f, 0.32f), 0.030f, 10);   // battery, below the launch axis
            m.Paint(Pal.Black).Box(V(-0.045f, 0.035f, 0.10f), V(0.020f, 0.040f, 0.040f));  // optic
            return Place(m);
        }

        // ---- underbarrel ------------------------------------------------

        public static MB M4M320()
        {
            // Starting from the unplaced M4A1Raw keeps the added launcher in the same local frame
            // as the rifle. Place is then applied once to the combined build.
            MB m = M4A1Raw();
            m.Paint(Pal.Gun);
            m.Box(V(0, -0.05f, 0.27f), V(0.05f, 0.045f, 0.16f));   // launcher mount
            // The launcher tube runs from 0.18 to 0.42, 75 mm under the bore. The black muzzle
            // ring overlaps its front from 0.41 to 0.425.
            m.Cyl(V(0, -0.075f, 0.180f), V(0, -0.075f, 0.420f), 0.025f, 12);  // launcher tube
            m.Paint(Pal.Black).Tube(V(0, -0.075f, 0.410f), V(0, -0.075f, 0.425f), 0.026f, 0.021f, 12);
            // The launcher grip is built inline, tilted 10 degrees, hanging from the tube's rear
            // end at z 0.20.
            m.Push().Move(0, -0.080f, 0.200f).Rot(10f, 0, 0).Box(V(0, -0.040f, 0f), V(0.026f, 0.07f, 0.03f)).Pop();  // launcher grip
            return Place(m);
        }

        // M4A1 with a red dot instead of the ACOG, unplaced (base for the M320 build).
        static MB M4A1Raw()
        {
            // The parts from M4Receiver through FlashHider use the same arguments as M4A1. It
            // leaves out M4A1's gas block, ACOG, PEQ and the vertical cylinder at z 0.30, and uses
            // a red dot at y 0.045 and z 0.02 instead.
            MB m = new MB();
            M4Receiver(m, Pal.Gun, Pal.Gun, 0.400f, Pal.Gun);
            M4Stock(m, Pal.Gun, false);
            Grip(m, -0.035f, -0.060f, 18f, Pal.Polymer);
            TriggerGuard(m, -0.020f, -0.060f);
            Stanag(m, 0.063f, -0.085f, 4, 5f, Pal.Coyote);
            Barrel(m, 0.40f, 0.52f, 0.0085f, Pal.Gun);
            FlashHider(m, 0.52f, 0.045f, 0.0115f);
            RedDot(m, 0.045f, 0.020f);
            // No Place here, so the caller must apply it exactly once after adding its own parts.
            return m;
        }

        public static MB AK74GP25()
        {
            MB m = new MB();
            // The core, brake, magazine and stock match AK74M, except that the butt plate leg box
            // is left out.
            AkCore(m, Pal.Polymer, true, 0.490f);
            AkBrake74(m, 0.490f);
            AkMag(m, 0.055f, -0.045f, Pal.Plum);
            m.Paint(Pal.Polymer);
            m.Wedge(-0.42f, -0.10f, 0.03f, 0.100f, 0.030f, 0.05f, -0.035f, -0.008f);
            m.Paint(Pal.Rubber).Box(V(0, -0.035f, -0.425f), V(0.034f, 0.11f, 0.012f));
            // The launcher tube runs from 0.20 to 0.42, 6 cm below the bore under the handguard.
            // The wood grip hangs from its rear end, tilted 12 degrees.
            m.Paint(Pal.Gun).Cyl(V(0, -0.060f, 0.20f), V(0, -0.060f, 0.42f), 0.024f, 12);     // launcher tube, belly-hung
            m.Paint(Pal.Wood).Push().Move(0, -0.080f, 0.200f).Rot(12f, 0, 0)
                .Box(V(0, -0.035f, 0f), V(0.026f, 0.065f, 0.035f)).Pop();                       // wood launcher grip
            RedDot(m, 0.042f, 0.020f);
            return Place(m);
        }

        // ---- world --------------------------------------------------------

        // Drone controller: black body 0.18 m wide, two side sticks and an
        // antenna.
        public static MB DroneController()
        {
            MB m = new MB();
            // The body is 0.18 wide on X, centred at y -0.04 and z 0.05. The two sticks sit on it
            // at x = ±0.07.
            m.Paint(Pal.Black).Box(V(0f, -0.04f, 0.05f), V(0.18f, 0.035f, 0.11f));
            // Each stick is a 5 mm cylinder rising from y -0.020 to -0.015, so it only stands just
            // above the body's top face at -0.0225.
            m.Paint(Pal.Gun).Cyl(V(-0.070f, -0.020f, 0.050f), V(-0.070f, -0.015f, 0.050f), 0.012f, 8);
            m.Cyl(V(0.070f, -0.020f, 0.050f), V(0.070f, -0.015f, 0.050f), 0.012f, 8);
            // The antenna rises from the body at x 0.06 to y 0.12, leaning 2 cm forward along the
            // way.
            m.Paint(Pal.Black).Cyl(V(0.060f, -0.020f, 0.100f), V(0.060f, 0.120f, 0.120f), 0.004f, 6);   // antenna
            return Place(m);
        }
    }
}
