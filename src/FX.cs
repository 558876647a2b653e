/*
 * Spawns short-lived particle effects by emitting single particles into a few persistent particle
 * systems. All of them sit under one root object that survives scene loads. Init takes materials
 * from a vanilla rifle and the gatling projectile, then Ensure builds the pools on demand, and
 * every public effect calls Ensure before it emits. When the asset folder is available, ArmaSheets
 * adds sprite-sheet pools and points smoke, darkSmoke, dirt and fire at them, and ArmaFx switches
 * explosions and puffs to the sprite path. Each effect sets position, velocity, size, lifetime and
 * colour per particle, since the systems' own emission is off.
 */
using HarmonyLib;
using UnityEngine;

namespace ModernWarfare
{
    // In-game particle effects: a few shared materials lifted from vanilla prefabs plus optional sprite-sheet
    // materials, rendered through one pooled particle system per effect type.
    public static class FX
    {
        /// <summary>
        /// A non-null root marks the base pools as built; every pool is a child of it.
        /// </summary>
        static GameObject root;
        static ParticleSystem sparks, smoke, fire, dirt, flash, darkSmoke;
        /// <summary>
        /// Any of these can stay null when a prefab or child is missing, so the pools fall back
        /// through ?? to another material.
        /// </summary>
        public static Material SmokeMat, AddMat, GlowMat, TrailMat;

        public static void Init()
        {
            // Either lookup may return null; FindMat and the TrailRenderer check below both
            // tolerate that.
            GameObject rifle = Registry.VanillaWeapon("Winchester_1"), gat = Registry.VanillaProjectile("P_GatlingGun");
            SmokeMat = FindMat(rifle, "FrontSmokePart (1)");
            AddMat = FindMat(rifle, "LinesPart");
            GlowMat = FindMat(rifle, "Muzzle_flash");
            // TrailMat stays null unless the gatling projectile has a TrailRenderer.
            if (gat != null) { var tr = gat.GetComponent<TrailRenderer>(); if (tr != null) TrailMat = tr.sharedMaterial; }
            Plugin.Log.LogInfo("FX mats smoke=" + Dumper.Nm(SmokeMat) + " add=" + Dumper.Nm(AddMat) + " glow=" + Dumper.Nm(GlowMat) + " trail=" + Dumper.Nm(TrailMat));
            // Init may run before the asset folder is known; Ensure retries the sprite sheets
            // later in that case.
            Ensure();
        }

        static Material FindMat(GameObject g, string child)
        {
            // A missing prefab, child or renderer yields null rather than an exception, so pools
            // are built even with gaps.
            if (g == null) return null;
            var t = g.transform.FindDeep(child);
            if (t == null) return null;
            var r = t.GetComponent<ParticleSystemRenderer>();
            return r != null ? r.sharedMaterial : null;
        }

        static void Ensure()
        {
            // After the first build, a call only retries the sprite sheets, once, as soon as
            // AssetLib.Dir becomes available; sheetsTried blocks further attempts even if that one
            // failed.
            if (root != null) { if (!sheetsTried && AssetLib.Dir != null) ArmaSheets(); return; }
            root = new GameObject("MW_FX");
            // Without this the pools and their in-flight particles would be destroyed on the next
            // scene change.
            Object.DontDestroyOnLoad(root);
            // Sparks fall under gravity 0.6, have no drag and render stretched along their
            // velocity; smoke, dark smoke and fire get slight upward gravity plus drag, and dirt
            // falls at 1.1.
            sparks = Make("Sparks", AddMat ?? GlowMat, 3000, 0.6f, 0f, true);
            smoke = Make("Smoke", SmokeMat, 3000, 0f, -0.05f, false);
            darkSmoke = Make("DarkSmoke", SmokeMat, 4000, 0f, -0.08f, false);
            fire = Make("Fire", GlowMat ?? AddMat, 3000, 0f, -0.4f, false);
            dirt = Make("Dirt", SmokeMat, 3000, 1.1f, 0f, false);
            flash = Make("Flash", GlowMat ?? AddMat, 1000, 0f, 0f, false);
            if (AssetLib.Dir != null) ArmaSheets();
        }

        // sprite-sheet material from a .png in the asset folder
        static Material SheetMat(string file, bool additive)
        {
            if (AssetLib.Dir == null) return null;
            // A missing or unreadable file returns null, which makes MakeSheet return null and
            // leaves that sheet pool unset.
            var tex = AssetLib.LoadFile(System.IO.Path.Combine(AssetLib.Dir, file + ".png"), "mw_" + file);
            if (tex == null) return null;
            tex.wrapMode = TextureWrapMode.Clamp;   // Repeat makes the frame sequencer sample neighbouring frames at edges
            Material m = null;
            // The first shader that Shader.Find resolves is used, since the available particle
            // shader names differ between render setups.
            string[] names = additive ? new[] { "Legacy Shaders/Particles/Additive", "Particles/Additive", "Mobile/Particles/Additive" }
                                      : new[] { "Legacy Shaders/Particles/Alpha Blended", "Particles/Alpha Blended", "Mobile/Particles/Alpha Blended" };
            foreach (var n in names) { var sh = Shader.Find(n); if (sh != null) { m = new Material(sh); break; } }
            // Copying a vanilla particle material is the second fallback; it needs _MainTex so the
            // sheet texture can be assigned below.
            if (m == null) { var g = additive ? (GlowMat ?? AddMat) : SmokeMat; if (g != null && g.HasProperty("_MainTex")) m = new Material(g); }
            if (m == null) { var sh = Shader.Find("Particles/Standard Unlit"); if (sh != null) m = new Material(sh); }
            if (m == null) return null;
            m.name = "mw_" + file; m.mainTexture = tex;
            // The legacy particle shaders double _TintColor, so mid-grey 0.5 leaves the texture
            // and vertex colour unscaled.
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            Plugin.Log.LogInfo("FX sheet " + file + ": shader " + m.shader.name);
            return m;
        }

        /// <summary>
        /// Builds a billboard pool like Make, then adds frame animation, random rotation and a
        /// caller-supplied growth curve.
        /// </summary>
        static ParticleSystem MakeSheet(string name, Material mat, int tilesX, int tilesY, float cycles, int max, float gravity, AnimationCurve size)
        {
            if (mat == null) return null;
            // Drag is fixed at -0.06, which Make turns into a dampen of 0.06 * 0.5 + 0.05 = 0.08.
            var ps = Make(name, mat, max, gravity, -0.06f, false);
            // The start rotation is given in radians, so each sprite starts at a random angle
            // within a full turn.
            var main = ps.main; main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2);
            var tsa = ps.textureSheetAnimation;
            tsa.enabled = true; tsa.numTilesX = tilesX; tsa.numTilesY = tilesY; tsa.animation = ParticleSystemAnimationType.WholeSheet;
            // Frames advance linearly over the lifetime across the whole sheet; for the 4x4
            // fireball that is 16 frames per life. cycles is rounded and kept at least 1.
            tsa.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 0, 1, 1)); tsa.cycleCount = Mathf.Max(1, Mathf.RoundToInt(cycles));
            // Replaces Make's size curve; the result multiplies each particle's startSize.
            var sz = ps.sizeOverLifetime; sz.enabled = true; sz.size = new ParticleSystem.MinMaxCurve(1f, size);
            // Slow random spin of up to 0.4 radians per second either way.
            var rot = ps.rotationOverLifetime; rot.enabled = true; rot.z = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);
            return ps;
        }

        /// <summary>
        /// True only when both the fireball and smoke sheets loaded. It routes Explosion to
        /// ArmaExplosion and enlarges puffs and impact dirt.
        /// </summary>
        public static bool ArmaFx;
        static bool sheetsTried;

        static ParticleSystem aFire, aSmoke, aFlame;

        static void ArmaSheets()
        {
            // Set before the try block so a thrown exception still counts as the one attempt.
            sheetsTried = true;
            try
            {
                // fireball and flame additive; smoke and dust alpha blended
                aFire = MakeSheet("ArmaFireball", SheetMat("fx_fireball", true), 4, 4, 1f, 400, 0f, new AnimationCurve(new Keyframe(0, .55f), new Keyframe(.3f, 1f), new Keyframe(1, 1.25f)));
                aSmoke = MakeSheet("ArmaSmoke", SheetMat("fx_smoke", false), 16, 3, 1f, 3000, -0.02f, new AnimationCurve(new Keyframe(0, .45f), new Keyframe(.35f, 1f), new Keyframe(1, 1.7f)));
                aFlame = MakeSheet("ArmaFlame", SheetMat("fx_flame", true), 16, 2, 1f, 1500, -0.15f, new AnimationCurve(new Keyframe(0, .7f), new Keyframe(.5f, 1f), new Keyframe(1, .6f)));
                var aDust = MakeSheet("ArmaDust", SheetMat("fx_dust", false), 8, 1, 1f, 3000, 1f, new AnimationCurve(new Keyframe(0, .6f), new Keyframe(.4f, 1f), new Keyframe(1, 1.4f)));
                // Flame and dust are optional here; FireTick and the dirt pool check for them
                // separately.
                ArmaFx = aFire != null && aSmoke != null;
                if (aSmoke != null)
                {
                    // A second pool shares the 48-frame smoke material but grows less (to 1.5
                    // rather than 1.7). It replaces the plain smoke pool, which stays under root
                    // but gets no further particles.
                    smoke = MakeSheet("ArmaSmokeLight", aSmoke.GetComponent<ParticleSystemRenderer>().sharedMaterial, 16, 3, 1f, 3000, -0.02f, new AnimationCurve(new Keyframe(0, .5f), new Keyframe(.35f, 1f), new Keyframe(1, 1.5f)));
                    darkSmoke = aSmoke;  // 48-frame smoke for the explosion column
                }
                // A sheet that failed to load leaves the base pool in that role.
                if (aDust != null) dirt = aDust;
                if (aFlame != null) fire = aFlame;
                Plugin.Log.LogInfo("FX: Arma sprites " + (ArmaFx ? "on" : "off") + " (fireball " + (aFire != null) + ", smoke " + (aSmoke != null) + ", flame " + (aFlame != null) + ")");
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("FX sheets: " + e.Message); }
        }

        /// <summary>
        /// Pools are emit-only: no looping, no automatic emission and no shape. Particles live in
        /// world space, so they stay where emitted and ignore the root's transform.
        /// </summary>
        static ParticleSystem Make(string name, Material mat, int max, float gravity, float drag, bool stretch)
        {
            var go = new GameObject("MW_FX_" + name);
            go.transform.SetParent(root.transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Clears the new system, then configures it; the Play at the end leaves it running
            // with emission off, so particles come only from Emit.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.maxParticles = max;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = gravity;
            // Lifetime, speed and size here are placeholders that every EmitParams call overrides.
            main.startLifetime = 1f;
            main.startSpeed = 0f;
            main.startSize = 1f;
            var emission = ps.emission; emission.enabled = false;
            var shape = ps.shape; shape.enabled = false;
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Stretched particles shrink from 1 to 0.2. Billboards start at 0.35, reach full size
            // at a quarter of their life and end at 1.35.
            size.size = new ParticleSystem.MinMaxCurve(1f, stretch ? AnimationCurve.Linear(0, 1, 1, 0.2f) : new AnimationCurve(new Keyframe(0, 0.35f), new Keyframe(0.25f, 1f), new Keyframe(1f, 1.35f)));
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            // The white gradient leaves each particle's own colour unchanged while alpha fades
            // from 1 to 0.8 at 40% of life, then to 0.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                      new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.4f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);
            // Drag maps to velocity dampening with a 0.5 speed cap. Example: smoke's -0.05 gives
            // 0.05 * 0.5 + 0.05 = 0.075, and fire's -0.4 gives 0.25.
            if (drag != 0f)
            {
                var ld = ps.limitVelocityOverLifetime;
                ld.enabled = true;
                ld.dampen = Mathf.Abs(drag) * 0.5f + 0.05f;
                ld.limit = 0.5f;
            }
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.renderMode = stretch ? ParticleSystemRenderMode.Stretch : ParticleSystemRenderMode.Billboard;
            // Streak length follows speed, at 0.04 units per unit of velocity.
            if (stretch) { r.velocityScale = 0.04f; r.lengthScale = 1f; }
            ps.Play();
            return ps;
        }

        static void Emit(ParticleSystem ps, Vector3 p, Vector3 v, float size, float life, Color c)
        {
            // A null pool is skipped, which lets callers pass sprite pools that may not have
            // loaded.
            if (ps == null) return;
            var ep = new ParticleSystem.EmitParams();
            ep.position = p; ep.velocity = v; ep.startSize = size; ep.startLifetime = life; ep.startColor = c;
            // Keeps the particle exactly at p, ignoring the disabled shape module.
            ep.applyShapeToPosition = false;
            ps.Emit(ep, 1);
        }

        public static void Sparks(Vector3 p, Vector3 normal, int n, float speed)
        {
            Ensure();
            for (int i = 0; i < n; i++)
            {
                // Adds a random offset of up to 0.9 to the normal, then normalises. For a unit
                // normal this mostly sprays into the hemisphere around it.
                Vector3 dir = (normal + Random.insideUnitSphere * 0.9f).normalized;
                Emit(sparks, p, dir * speed * Random.Range(0.4f, 1.2f), Random.Range(0.03f, 0.07f), Random.Range(0.15f, 0.45f),
                     new Color(1f, Random.Range(0.6f, 0.85f), 0.3f, 1f));
            }
        }

        /// <summary>
        /// Reuses the spark pool, so blood droplets streak and fall under the same gravity, tinted
        /// dark red with a slight upward bias.
        /// </summary>
        public static void Blood(Vector3 p, Vector3 dir, int n)
        {
            Ensure();
            for (int i = 0; i < n; i++)
            {
                Vector3 d = (dir.normalized + Random.insideUnitSphere * 0.8f + Vector3.up * 0.3f).normalized;
                Emit(sparks, p, d * Random.Range(1.2f, 4.5f), Random.Range(0.025f, 0.06f), Random.Range(0.4f, 0.9f),
                     new Color(Random.Range(0.42f, 0.62f), 0.02f, 0.02f, 1f));
            }
            Emit(smoke, p, dir.normalized * 0.4f + Vector3.up * 0.2f, Random.Range(0.12f, 0.2f), Random.Range(0.5f, 0.9f), new Color(0.5f, 0.03f, 0.03f, 0.55f));
        }

        public static void Puff(Vector3 p, Vector3 dir, float size, Color c, int n)
        {
            Ensure();
            // Sprite smoke is used for puffs of size 0.45 and up when the smoke sheet exists.
            // Example: size 0.5 and n 3 become size 0.75, n 2 and doubled lifetimes of 1.2 to 2.8
            // s; n 1 stays 1 because of the Max.
            var pool = size >= 0.45f && aSmoke != null ? aSmoke : smoke;        // sprite smoke for big puffs
            if (pool == aSmoke) { size *= 1.5f; n = Mathf.Max(1, n * 2 / 3); }  // fewer, larger, longer-lived sheet particles
            else if (ArmaFx) size *= 1.4f;
            // Each particle is jittered in position by 20% of size and in velocity by 60% of size
            // around the given direction.
            for (int i = 0; i < n; i++)
                Emit(pool, p + Random.insideUnitSphere * size * 0.2f, dir * Random.Range(0.3f, 1.2f) + Random.insideUnitSphere * size * 0.6f,
                     size * Random.Range(0.7f, 1.3f), Random.Range(0.6f, 1.4f) * (pool == aSmoke ? 2f : 1f), c);
        }

        public static void Muzzle(Vector3 p, Vector3 dir, float scale)
        {
            Ensure();
            // Two very brief flash particles (0.05 s and 0.04 s), the second smaller and further
            // along the barrel.
            Emit(flash, p + dir * 0.05f * scale, dir * 1.5f, 0.35f * scale, 0.05f, new Color(1f, 0.85f, 0.45f, 1f));
            Emit(flash, p + dir * 0.15f * scale, dir * 3f, 0.25f * scale, 0.04f, new Color(1f, 0.7f, 0.3f, 1f));
            // The puff size is 0.18 * scale, so it uses sprite smoke only once scale reaches 2.5
            // (0.45).
            Puff(p, dir * 0.6f, 0.18f * scale, new Color(0.8f, 0.8f, 0.78f, 0.35f), 2);
        }

        public static void Explosion(Vector3 p, float size)
        {
            Ensure();
            if (ArmaFx) { ArmaExplosion(p, size); return; }
            // The fallback particle count scales with size. Example: size 0.6 gives 6 (the floor),
            // size 3 gives 30, and size 10 is capped at 60.
            int n = Mathf.Clamp((int)(10 * size), 6, 60);
            for (int i = 0; i < n; i++)  // fireball
                Emit(fire, p + Random.insideUnitSphere * size * 0.3f, Random.insideUnitSphere * size * 4f + Vector3.up * size * 2f,
                     size * Random.Range(0.9f, 1.8f), Random.Range(0.25f, 0.6f), new Color(1f, Random.Range(0.45f, 0.75f), 0.2f, 1f));
            Emit(flash, p, Vector3.zero, size * 5f, 0.08f, new Color(1f, 0.9f, 0.6f, 1f));
            for (int i = 0; i < n; i++)  // smoke column
                Emit(darkSmoke, p + Random.insideUnitSphere * size * 0.5f, Random.insideUnitSphere * size * 2.2f + Vector3.up * size * 1.8f,
                     size * Random.Range(1.4f, 2.6f), Random.Range(1.6f, 3.2f), new Color(0.22f, 0.21f, 0.2f, 0.85f));
            // Dirt gets twice the fireball count, thrown upward-biased at 4 to 9 times size.
            for (int i = 0; i < n * 2; i++)  // dirt
                Emit(dirt, p, (Random.onUnitSphere + Vector3.up * 1.3f).normalized * size * Random.Range(4f, 9f),
                     size * Random.Range(0.12f, 0.3f), Random.Range(0.8f, 1.6f), new Color(0.36f, 0.3f, 0.22f, 1f));
            // The spark count matches the fireball count, at a speed of 10 * size.
            Sparks(p, Vector3.up, n, size * 10f);
        }

        static void ArmaExplosion(Vector3 p, float size)
        {
            // fireball sprites and a flash, then a rising smoke column, dirt and sparks
            int nFire = Mathf.Clamp(Mathf.RoundToInt(2f + size * 2f), 2, 8);
            // Counts grow with size. Example: size 1 gives 4 fireballs, 9 smoke and 10 dirt; size
            // 0.6 gives 3, 7 and 6.
            for (int i = 0; i < nFire; i++)
                Emit(aFire, p + Random.insideUnitSphere * size * 0.45f + Vector3.up * size * 0.25f,
                     Random.insideUnitSphere * size * 1.2f + Vector3.up * size * 1.1f,
                     size * Random.Range(2.4f, 3.4f), Random.Range(0.7f, 1.05f), new Color(1f, Random.Range(0.85f, 1f), Random.Range(0.75f, 0.95f), 1f));
            Emit(flash, p, Vector3.zero, size * 5f, 0.07f, new Color(1f, 0.92f, 0.7f, 1f));
            int nSmoke = Mathf.Clamp(Mathf.RoundToInt(4f + size * 5f), 4, 26);
            for (int i = 0; i < nSmoke; i++)
            {
                // h places each smoke particle higher in the column and makes higher ones rise
                // faster, from 1.2 to 3.0 times size.
                float h = Random.value;
                Emit(aSmoke, p + Random.insideUnitSphere * size * 0.6f + Vector3.up * size * h,
                     Random.insideUnitSphere * size * 1.4f + Vector3.up * size * (1.2f + 1.8f * h),
                     size * Random.Range(2.2f, 3.6f), Random.Range(3.5f, 6.5f),
                     new Color(Random.Range(0.26f, 0.34f), Random.Range(0.24f, 0.3f), Random.Range(0.21f, 0.26f), 0.92f));
            }
            // The same count formula as the fallback path, but dirt is not doubled here.
            int nDirt = Mathf.Clamp((int)(10 * size), 6, 60);
            for (int i = 0; i < nDirt; i++)
                Emit(dirt, p, (Random.onUnitSphere + Vector3.up * 1.4f).normalized * size * Random.Range(3f, 7f),
                     size * Random.Range(0.6f, 1.3f), Random.Range(1.2f, 2.2f), new Color(0.42f, 0.36f, 0.27f, 0.85f));
            Sparks(p, Vector3.up, nDirt, size * 10f);
        }

        public static void Impact(Vector3 p, Vector3 normal, bool metal)
        {
            Ensure();
            // Metal hits give 6 sparks at speed 6; anything else kicks up 4 dirt particles.
            if (metal) Sparks(p, normal, 6, 6f);
            else
            {
                for (int i = 0; i < 4; i++)
                    Emit(dirt, p, (normal + Random.insideUnitSphere * 0.6f).normalized * Random.Range(1.5f, 4f),
                         ArmaFx ? Random.Range(0.25f, 0.45f) : Random.Range(0.04f, 0.09f), Random.Range(0.4f, 0.8f), new Color(0.45f, 0.39f, 0.3f, 0.8f));
            }
            // Size 0.12 is below Puff's 0.45 threshold, so this never uses sprite smoke; with
            // ArmaFx it becomes 0.168.
            Puff(p, normal, 0.12f, new Color(0.55f, 0.5f, 0.42f, 0.5f), 1);
        }

        // burning actor: flame column + dark smoke boiling up, scaled to body size
        public static void FireTick(Vector3 p, float size)
        {
            Ensure();
            // The flame sheet alone selects this path; if the smoke sheet failed, the smoke Emit
            // below just does nothing.
            if (aFlame != null)
            {
                Emit(aFlame, p + Random.insideUnitSphere * size * 0.35f, Vector3.up * size * Random.Range(0.6f, 1.2f),
                     size * Random.Range(1.3f, 1.9f), Random.Range(0.45f, 0.8f), Color.white);
                // Smoke is emitted on roughly 60% of ticks to thin the column.
                if (Random.value < 0.6f) Emit(aSmoke, p + Vector3.up * size * 0.8f, Vector3.up * size * Random.Range(1.6f, 2.8f) + Random.insideUnitSphere * 0.4f,
                     size * Random.Range(1.6f, 2.6f), Random.Range(3f, 5.5f), new Color(0.1f, 0.1f, 0.1f, 0.85f));
                return;
            }
            // Fallback pools: fire uses the vanilla glow material here, but darkSmoke may still be
            // the sprite smoke.
            Emit(fire, p + Random.insideUnitSphere * size * 0.4f, Vector3.up * size * Random.Range(1.5f, 3f),
                 size * Random.Range(0.5f, 1f), Random.Range(0.3f, 0.6f), new Color(1f, Random.Range(0.4f, 0.7f), 0.15f, 1f));
            Emit(darkSmoke, p + Vector3.up * size * 0.5f, Vector3.up * size * Random.Range(1.5f, 3f) + Random.insideUnitSphere * 0.4f,
                 size * Random.Range(1.2f, 2.2f), Random.Range(2f, 4f), new Color(0.12f, 0.12f, 0.12f, 0.7f));
        }

        public static void SmokeTrail(Vector3 p, Vector3 v, float size)
        {
            Ensure();
            // Sprite trail particles get slightly less inherited velocity and live longer than the
            // fallback ones.
            if (aSmoke != null) { Emit(aSmoke, p, v * 0.04f + Random.insideUnitSphere * 0.2f, size * Random.Range(0.9f, 1.4f), Random.Range(1.4f, 2.6f), new Color(0.82f, 0.81f, 0.78f, 0.6f)); return; }
            Emit(smoke, p, v * 0.05f + Random.insideUnitSphere * 0.15f, size * Random.Range(0.8f, 1.2f), Random.Range(0.9f, 1.8f), new Color(0.85f, 0.85f, 0.83f, 0.55f));
        }

        public static void Flare(Vector3 p, Vector3 v)
        {
            Ensure();
            // One bright flash for 0.12 s plus one whitish smoke particle moving at 30% of its
            // speed.
            Emit(flash, p, v, Random.Range(0.6f, 0.9f), 0.12f, new Color(1f, 0.95f, 0.8f, 1f));
            Emit(smoke, p, v * 0.3f, 0.5f, 1.5f, new Color(0.95f, 0.95f, 0.95f, 0.5f));
        }

        public static void Engine(Vector3 p, Vector3 v, float size, Color c)
        {
            Ensure();
            // The caller's velocity and colour pass straight through to the dark smoke pool.
            Emit(darkSmoke, p, v, size, Random.Range(0.6f, 1.2f), c);
        }
    }
}
