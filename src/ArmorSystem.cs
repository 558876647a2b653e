/*
 * Adds armour, explosion, spent-casing and fire-discipline behaviour by patching the game with
 * Harmony and calling into shared effects helpers. Projectile hits first pass through
 * ArmorSystem's DoGameplayEffects prefix, which scales the damage multiplier by hull or body
 * armour; a TakeDamage prefix covers every other damage source. The InProjectile and
 * InCustomDamage flags keep that second hook from applying armour again to damage the first hook
 * or Boom.InflictDirect has already handled. Boom applies area damage and pushes, then may add
 * shrapnel raycasts. Casings lazily builds one world-space particle system per calibre key.
 * FireDiscipline can cancel a ranged attack when a friendly or a vehicle is in the line of fire.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace ModernWarfare
{
    public static class ArmorSystem
    {
        /// <summary>
        /// Raised while an armour-aware path is dealing damage, so TD_Prefix skips the armour it
        /// would otherwise apply.
        /// </summary>
        public static bool InProjectile, InCustomDamage;
        public static int Stopped, Penetrated, PlatesCracked, BulletsSeen, VehicleRicochets, VehiclePens, FortHits;

        /// <summary>
        /// Each target is patched independently, so a missing method disables only its own hook and
        /// logs a warning.
        /// </summary>
        public static void Patch(Harmony h)
        {
            var dge = AccessTools.Method(typeof(ProjectileHit), "DoGameplayEffects");
            if (dge != null)
                h.Patch(dge,
                    prefix: new HarmonyMethod(typeof(ArmorSystem), nameof(DGE_Prefix)),
                    postfix: new HarmonyMethod(typeof(ArmorSystem), nameof(DGE_Postfix)));
            else Plugin.Log.LogWarning("ProjectileHit.DoGameplayEffects not found - armour disabled");

            var td = AccessTools.Method(typeof(HealthHandler), "TakeDamage");
            if (td != null)
                h.Patch(td, prefix: new HarmonyMethod(typeof(ArmorSystem), nameof(TD_Prefix)));
            else Plugin.Log.LogWarning("HealthHandler.TakeDamage not found");
        }

        /// <summary>
        /// Fallback penetration for projectiles without a Ballistic component, from the square root
        /// of damage divided by 8 and clamped to 0.6–6. Damage 100 gives 10/8 = 1.25; damage 16
        /// gives 0.5, raised to 0.6; damage 4000 gives about 7.9, capped at 6.
        /// </summary>
        public static float DefaultPen(ProjectileHit p)
        {
            return Mathf.Clamp(Mathf.Sqrt(Mathf.Max(1f, p.damage)) / 8f, 0.6f, 6f);
        }

        static void DGE_Prefix(ProjectileHit __instance, HitData hit, ref float m, Unit unit)
        {
            // Set before the try, so early returns still leave it raised until DGE_Postfix clears
            // it after the original method.
            InProjectile = true;
            try
            {
                if (hit == null || hit.rigidbody == null) return;
                var fs = hit.rigidbody.GetComponent<FortStatic>();
                if (fs != null)
                {
                    // A FortStatic hit deals no damage and uses up the projectile's remaining
                    // hits, so it cannot pass through.
                    m = 0f;
                    __instance.allowedHits = 0;
                    FortHits++;
                    FX.Impact(hit.point, hit.normal, false);
                    return;
                }
                var d = hit.rigidbody.GetComponentInParent<Damagable>();
                if (d == null) return;
                BulletsSeen++;
                var bal = __instance.GetComponent<Ballistic>();
                float pen = bal != null ? bal.pen : DefaultPen(__instance);
                var hull = d.GetComponent<ArmoredHull>();
                // An ArmoredHull takes priority over BodyArmor, and its result fully determines
                // the multiplier.
                if (hull != null) { m *= hull.OnBullet(__instance, bal, hit, pen); return; }
                var body = d.GetComponent<BodyArmor>();
                if (body != null)
                {
                    float dm = body.OnHit(hit.rigidbody, hit, pen);
                    // Multipliers under 0.5 count as stopped and anything else as penetrated; this
                    // only affects the counters.
                    if (dm < 0.5f) Stopped++; else Penetrated++;
                    m *= dm;
                }
            }
            catch (Exception e)
            {
                // warned is shared with TD_Prefix, so only the first exception from either hook is
                // logged.
                if (!warned) { warned = true; Plugin.Log.LogError("armour hook: " + e); }
            }
        }

        static void DGE_Postfix() { InProjectile = false; }

        /// <summary>
        /// Timestamps of the last ping and thunk sounds, used to throttle them across all hits
        /// together.
        /// </summary>
        static float lastPing, lastThunk;

        public static void FeedbackHelmet(HitData hit)
        {
            FX.Sparks(hit.point, hit.normal, 9, 5f);
            // Sparks appear on every hit, but the ping plays at most once per 0.06 s for all
            // helmet hits combined.
            if (Time.time - lastPing > 0.06f)
            {
                lastPing = Time.time;
                Sounds.Play("Ping", hit.point, 0.8f, UnityEngine.Random.Range(0.9f, 1.15f));
            }
        }

        public static void FeedbackPlate(HitData hit)
        {
            FX.Puff(hit.point, hit.normal, 0.15f, new Color(0.75f, 0.72f, 0.66f, 0.6f), 2);
            FX.Sparks(hit.point, hit.normal, 3, 3f);
            // The thunk is limited to one per 0.05 s, independently of the helmet ping.
            if (Time.time - lastThunk > 0.05f)
            {
                lastThunk = Time.time;
                Sounds.Play("Thunk", hit.point, 0.8f, UnityEngine.Random.Range(0.9f, 1.1f));
            }
        }

        public static void FeedbackSoft(HitData hit)
        {
            FX.Puff(hit.point, hit.normal, 0.1f, new Color(0.5f, 0.48f, 0.4f, 0.5f), 1);
        }

        static bool warned;

        static void TD_Prefix(HealthHandler __instance, ref float damage, Vector3 direction, Unit damager, DamageType damageType)
        {
            // Projectile and custom damage already went through armour, so returning here keeps it
            // from applying twice.
            if (InProjectile || InCustomDamage) return;
            try
            {
                var hull = __instance.GetComponent<ArmoredHull>();
                if (hull != null)
                {
                    // A hull replaces the damage value outright instead of scaling it.
                    damage = hull.OnGenericDamage(damage, direction, damager);
                    return;
                }
                var body = __instance.GetComponent<BodyArmor>();
                if (body != null)
                {
                    // Every other damage reaching here is scaled by both the melee block factor
                    // and the blast factor.
                    damage *= body.MeleeBlock(damager);
                    damage *= body.blast;
                }
            }
            catch (Exception e)
            {
                if (!warned) { warned = true; Plugin.Log.LogError("damage hook: " + e); }
            }
        }
    }

    public static class Boom
    {
        public static int Fragments, FragmentHits;
        /// <summary>
        /// Shared buffer for Shrapnel raycasts; each ray records at most 8 hits, and results are
        /// overwritten by the next ray.
        /// </summary>
        static readonly RaycastHit[] fragHits = new RaycastHit[8];
        /// <summary>
        /// Scales damage and push linearly by each collider's closest-point distance from the
        /// centre. With radius 4 and a collider 1 m away, f = 0.75, so damage 200 becomes 150.
        /// </summary>
        public static void Explode(Vector3 pos, float radius, float damage, float force, Team team, Unit owner, float penMM, string sound, float fx)
        {
            if (fx > 0f) FX.Explosion(pos, fx);
            if (!string.IsNullOrEmpty(sound)) Sounds.Play(sound, pos, 1f, UnityEngine.Random.Range(0.94f, 1.06f));
            var cols = Physics.OverlapSphere(pos, radius, ~0, QueryTriggerInteraction.Ignore);
            var hit = new HashSet<Damagable>();
            var pushed = new HashSet<Rigidbody>();
            foreach (var c in cols)
            {
                var rb = c.attachedRigidbody;
                if (rb == null) continue;
                float dist = Vector3.Distance(pos, c.ClosestPoint(pos));
                // Measuring to the closest point rather than the centre means large bodies
                // overlapping the centre get the full factor of 1.
                float f = Mathf.Clamp01(1f - dist / radius);
                if (f <= 0f) continue;
                var dd = rb.GetComponentInParent<Damagable>();
                var hull = dd != null ? dd.GetComponent<ArmoredHull>() : null;
                // Each rigidbody is pushed once, before the team and death checks, so allies and
                // corpses are also pushed; hulled bodies and kinematic ones are not moved.
                if (!pushed.Contains(rb) && hull == null && !rb.isKinematic)
                {
                    pushed.Add(rb);
                    // Adds an upward bias of 0.6 to the outward direction and normalises again, so
                    // objects are thrown up and away.
                    Vector3 dir = (rb.position - pos).normalized + Vector3.up * 0.6f;
                    rb.AddForce(dir.normalized * force * f, ForceMode.VelocityChange);
                }
                // Damage is dealt once per Damagable even when several of its colliders overlap
                // the sphere.
                if (dd == null || hit.Contains(dd)) continue;
                hit.Add(dd);
                var du = dd.transform.root.GetComponent<Unit>();
                if (du != null && du.Team == team) continue;
                if (du != null && du.data != null && du.data.Dead) continue;
                float dmg = damage * f;
                // Hulls use their own blast model with the penetration value; everything else
                // takes direct damage scaled by the body armour's blast factor.
                if (hull != null) hull.OnBlast(pos, dmg, radius, penMM, owner);
                else InflictDirect(dd, dmg, (rb.position - pos).normalized, owner, true);
            }
            // Only explosions with radius of at least 1.5 and damage of at least 30 scatter
            // fragments.
            if (radius >= 1.5f && damage >= 30f) Shrapnel(pos, radius, damage, team, owner);
        }

        /// <summary>
        /// Casts clamp(round(radius × 5), 8, 48) random rays up to 2.6 × radius long. For radius 4
        /// that gives 20 rays reaching 10.4 m.
        /// </summary>
        public static void Shrapnel(Vector3 pos, float radius, float damage, Team team, Unit owner)
        {
            int count = Mathf.Clamp(Mathf.RoundToInt(radius * 5f), 8, 48);
            float maxDist = radius * 2.6f;
            var per = new Dictionary<Damagable, int>();
            Vector3 org = pos + Vector3.up * 0.25f;
            for (int i = 0; i < count; i++)
            {
                Vector3 d = UnityEngine.Random.onUnitSphere;
                // Rays pointing steeply downward are flipped to shallow upward angles: d.y of −0.5
                // becomes 0.15, so fragments aren't wasted into the ground.
                if (d.y < -0.15f) d.y = -d.y * 0.3f;
                d.Normalize();
                Fragments++;
                if (i % 2 == 0) FX.Sparks(org, d, 1, UnityEngine.Random.Range(45f, 80f));
                int n = Physics.RaycastNonAlloc(org, d, fragHits, maxDist, ~0, QueryTriggerInteraction.Ignore);
                float near = float.MaxValue;
                int ni = -1;
                // RaycastNonAlloc returns hits in no guaranteed order, so the nearest one is
                // picked by hand as the fragment's first impact.
                for (int j = 0; j < n; j++)
                    if (fragHits[j].distance < near && fragHits[j].collider != null)
                    { near = fragHits[j].distance; ni = j; }
                if (ni < 0) continue;
                var h = fragHits[ni];
                var rb = h.collider.attachedRigidbody;
                var dd = rb != null ? rb.GetComponentInParent<Damagable>() : h.collider.GetComponentInParent<Damagable>();
                if (dd == null)
                {
                    if (UnityEngine.Random.value < 0.35f) FX.Impact(h.point, h.normal, false);
                    continue;
                }
                // Hulled targets ignore fragments entirely, unlike in Explode, which routes them
                // to OnBlast.
                if (dd.GetComponent<ArmoredHull>() != null) continue;
                var du = dd.transform.root.GetComponent<Unit>();
                // Unlike Explode, a fragment needs an enemy Unit at the hit object's root to do
                // damage.
                if (du == null || du.Team == team) continue;
                if (du.data != null && du.data.Dead) continue;
                if (FortStatic.IsFort(du)) continue;
                per.TryGetValue(dd, out int done);
                // Each Damagable can take at most 3 fragments per call, which caps shrapnel damage
                // on a single target.
                if (done >= 3) continue;
                per[dd] = done + 1;
                float fall = Mathf.Clamp01(1f - h.distance / maxDist);
                // Each fragment does 13% of the blast damage, scaled between 35% and 100% by
                // distance. With damage 200 hitting at half the max distance, fall is 0.5, giving
                // 200 × 0.13 × 0.675 = 17.55.
                float fd = damage * 0.13f * (0.35f + 0.65f * fall);
                InflictDirect(dd, fd, d, owner, true);
                if (rb != null && !rb.isKinematic) rb.AddForce(d * 1.5f, ForceMode.VelocityChange);
                FragmentHits++;
            }
        }

        /// <summary>
        /// Raises InCustomDamage around the call so TD_Prefix leaves this damage alone; the blast
        /// factor is applied here instead. The finally block always clears the flag, even when
        /// TakeDamage throws.
        /// </summary>
        public static void InflictDirect(Damagable d, float amount, Vector3 dir, Unit owner, bool blast)
        {
            ArmorSystem.InCustomDamage = true;
            try
            {
                if (blast)
                {
                    var b = d.GetComponent<BodyArmor>();
                    if (b != null) amount *= b.blast;
                }
                d.TakeDamage(amount, dir, owner, default(DamageType));
            }
            catch (Exception e) { Plugin.Log.LogWarning("damage: " + e.Message); }
            finally { ArmorSystem.InCustomDamage = false; }
        }
    }

    public static class Casings
    {
        public static int Ejected;
        class Kind { public float len, rad; public Color col; public ParticleSystem ps; }
        static readonly Dictionary<string, Kind> Kinds = new Dictionary<string, Kind>();
        static GameObject root;
        static readonly Color Brass = Pal.C(0xC59A3E);
        static readonly Color Steel = Pal.C(0x5C5638);
        static readonly Color Hull = Pal.C(0xA8261E);

        /// <summary>
        /// Maps a projectile's name to a calibre key by substring; earlier checks win. That is why
        /// "30x165" must come before "30x" and "54R"/"coaxR" before "762". Null or unmatched names
        /// fall back to "556". Neither "25" nor "stub" is ever returned here; callers must pass
        /// those keys directly.
        /// </summary>
        public static string FromProjectile(GameObject proj)
        {
            if (proj == null) return "556";
            string n = proj.name;
            if (n.Contains("12ga")) return "12ga";
            if (n.Contains("9mm")) return "9mm";
            if (n.Contains("9x39")) return "9x39";
            if (n.Contains("545")) return "545";
            if (n.Contains("556")) return "556";
            if (n.Contains("54R") || n.Contains("coaxR")) return "762R";
            if (n.Contains("338")) return "338";
            if (n.Contains("762")) return "762N";
            if (n.Contains("127")) return "127";
            if (n.Contains("50")) return "50";
            if (n.Contains("30x165")) return "30R";
            if (n.Contains("30x")) return "30";
            if (n.Contains("20x")) return "20";
            return "556";
        }

        /// <summary>
        /// Builds and caches a calibre's dimensions, colour and particle system on first use.
        /// Unknown keys get default dimensions and are cached under their own name.
        /// </summary>
        static Kind Get(string type)
        {
            if (Kinds.TryGetValue(type, out var k)) return k;
            k = new Kind();
            switch (type)
            {
                case "9mm": k.len = 0.019f; k.rad = 0.005f; k.col = Brass; break;
                case "12ga": k.len = 0.065f; k.rad = 0.0105f; k.col = Hull; break;
                case "9x39": k.len = 0.039f; k.rad = 0.0058f; k.col = Steel; break;
                case "545": k.len = 0.039f; k.rad = 0.005f; k.col = Steel; break;
                case "556": k.len = 0.045f; k.rad = 0.0048f; k.col = Brass; break;
                case "762R": k.len = 0.054f; k.rad = 0.0065f; k.col = Steel; break;
                case "762N": k.len = 0.051f; k.rad = 0.006f; k.col = Brass; break;
                case "338": k.len = 0.070f; k.rad = 0.0075f; k.col = Brass; break;
                case "50": k.len = 0.099f; k.rad = 0.0101f; k.col = Brass; break;
                case "127": k.len = 0.107f; k.rad = 0.0108f; k.col = Steel; break;
                case "20": k.len = 0.102f; k.rad = 0.0125f; k.col = Brass; break;
                case "25": k.len = 0.137f; k.rad = 0.0155f; k.col = Brass; break;
                case "30": k.len = 0.113f; k.rad = 0.016f; k.col = Brass; break;
                case "30R": k.len = 0.165f; k.rad = 0.017f; k.col = Steel; break;
                case "stub": k.len = 0.075f; k.rad = 0.068f; k.col = Brass; break;
                default: k.len = 0.045f; k.rad = 0.005f; k.col = Brass; break;
            }
            k.ps = Make(type, k);
            Kinds[type] = k;
            return k;
        }

        static ParticleSystem Make(string type, Kind k)
        {
            // All casing systems share one root kept across scene loads, so casings already on the
            // ground stay until they expire.
            if (root == null) { root = new GameObject("MW_Casings"); UnityEngine.Object.DontDestroyOnLoad(root); }
            var go = new GameObject("Casings_" + type);
            go.transform.SetParent(root.transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Emission is disabled and the system stopped; particles only appear through Emit
            // calls in Eject.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            // Large cartridge cases are capped at 120 live particles, and others at 400.
            main.maxParticles = (type == "stub" || type == "30" || type == "30R" || type == "25") ? 120 : 400;
            // World simulation space keeps spent cases where they fell instead of following the
            // shooter.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = 1f;
            main.startLifetime = 9f;
            main.startSize3D = false;
            main.startRotation3D = true;
            var em = ps.emission;
            em.enabled = false;
            var sh = ps.shape;
            sh.enabled = false;
            var col = ps.collision;
            col.enabled = true;
            col.type = ParticleSystemCollisionType.World;
            col.mode = ParticleSystemCollisionMode.Collision3D;
            col.quality = ParticleSystemCollisionQuality.Medium;
            col.bounce = new ParticleSystem.MinMaxCurve(0.25f);
            col.dampen = new ParticleSystem.MinMaxCurve(0.45f);
            col.lifetimeLoss = 0f;
            col.radiusScale = 0.6f;
            var slt = ps.sizeOverLifetime;
            slt.enabled = true;
            slt.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.9f, 1f), new Keyframe(1f, 0f)));
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Mesh;
            renderer.mesh = CaseMesh(type, k);
            renderer.sharedMaterial = Mats.Std("mw_case_" + type, k.col, null, 0.75f, type == "12ga" ? 0f : 0.85f);
            renderer.alignment = ParticleSystemRenderSpace.World;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return ps;
        }

        static Mesh CaseMesh(string type, Kind k)
        {
            var m = new MB();
            // Cartridge dimensions are enlarged by 1.35; for "556" that gives L = 0.06075 and R =
            // 0.00648.
            float L = k.len * 1.35f;
            float R = k.rad * 1.35f;
            // Bottlenecked cases are built from three segments: a slightly tapering body to 0.22L,
            // a shoulder narrowing to 0.62R at 0.3L, and a neck to the mouth. Straight-walled
            // types use a single cylinder.
            bool bottleneck = type != "9mm" && type != "12ga" && type != "stub" && type != "9x39";
            m.Paint(Color.white);
            if (bottleneck)
            {
                m.Cyl(new Vector3(0, 0, -L * 0.5f), new Vector3(0, 0, L * 0.22f), R, R * 0.92f, 8, true, false);
                m.Cyl(new Vector3(0, 0, L * 0.22f), new Vector3(0, 0, L * 0.3f), R * 0.92f, R * 0.62f, 8, false, false);
                m.Cyl(new Vector3(0, 0, L * 0.3f), new Vector3(0, 0, L * 0.5f), R * 0.62f, R * 0.6f, 8, false, true);
            }
            else
            {
                m.Cyl(new Vector3(0, 0, -L * 0.5f), new Vector3(0, 0, L * 0.5f), R, R, 8, true, true);
            }
            // A slightly wider ring over the last 6% of the base forms the rim on every type.
            m.Cyl(new Vector3(0, 0, -L * 0.5f), new Vector3(0, 0, -L * 0.44f), R * 1.06f, R * 1.06f, 8, true, true);
            return m.ToMesh("mw_case_" + type);
        }

        public static void Eject(string type, Vector3 p, Vector3 v)
        {
            // Null, empty and "none" types emit nothing, so weapons without casings can pass
            // "none".
            if (string.IsNullOrEmpty(type) || type == "none") return;
            var k = Get(type);
            if (k.ps == null) return;
            var ep = new ParticleSystem.EmitParams();
            ep.position = p;
            ep.velocity = v;
            ep.startSize = 1f;
            // A random lifetime of 7–10 s overrides the system's default of 9 s, so cases don't
            // all vanish at once.
            ep.startLifetime = UnityEngine.Random.Range(7f, 10f);
            ep.rotation3D = new Vector3(UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(0f, 360f));
            ep.angularVelocity3D = UnityEngine.Random.insideUnitSphere * 900f;
            ep.startColor = Color.white;
            k.ps.Emit(ep, 1);
            Ejected++;
        }

        public static void EjectFrom(string type, Transform t, Vector3 at, Vector3 inherit)
        {
            // Throws the case to the right, upward and slightly backward relative to the weapon,
            // then adds the inherited velocity so cases keep up with a moving shooter.
            Vector3 v = t.right * UnityEngine.Random.Range(1.6f, 2.8f) + t.up * UnityEngine.Random.Range(1.0f, 2.0f) - t.forward * UnityEngine.Random.Range(0.1f, 0.6f) + inherit;
            Eject(type, at, v);
        }
    }

    public static class FireDiscipline
    {
        /// <summary>
        /// Cached verdict for one weapon: whether its line of fire was clear, and until when that
        /// answer holds.
        /// </summary>
        class Lane { public float until; public bool clear; }
        static readonly Dictionary<int, Lane> lanes = new Dictionary<int, Lane>();
        static readonly Dictionary<int, float> nextStep = new Dictionary<int, float>();
        public static int HeldFriendly, HeldVehicle, Steps;

        public static void Patch(Harmony h)
        {
            var m = AccessTools.Method(typeof(RangeWeapon), "Attack", new[] { typeof(Vector3), typeof(Rigidbody), typeof(Vector3), typeof(bool) });
            if (m == null) { Plugin.Log.LogWarning("RangeWeapon.Attack not found"); return; }
            h.Patch(m, prefix: new HarmonyMethod(typeof(FireDiscipline), nameof(Attack_Prefix)));
        }

        /// <summary>
        /// Returning false cancels the attack; an exception allows the shot, so a failure here
        /// never stops a weapon firing.
        /// </summary>
        static bool Attack_Prefix(RangeWeapon __instance, Vector3 position, Rigidbody targetRig)
        {
            try { return Clear(__instance, position, targetRig); }
            catch (Exception e) { Plugin.Log.LogWarning("fire discipline: " + e.Message); return true; }
        }

        static bool Clear(RangeWeapon rw, Vector3 aim, Rigidbody targetRig)
        {
            if (rw == null || !Battle.Active) return true;
            int key = rw.GetInstanceID();
            // Within 0.2 s of the last check the cached verdict is returned without another sphere
            // cast.
            if (lanes.TryGetValue(key, out var ln) && Time.time < ln.until) return ln.clear;
            // The cache is emptied wholesale once it exceeds 3000 weapons, bounding memory at the
            // cost of recomputing.
            if (ln == null) { ln = new Lane(); if (lanes.Count > 3000) lanes.Clear(); lanes[key] = ln; }
            ln.until = Time.time + 0.2f;
            ln.clear = true;
            var me = Launcher.Owner(rw);
            // Weapons with no owner, weapons on vehicles and seated units are never held back.
            if (me == null || me.data == null || Targets.IsVehicle(me) || me.GetComponent<SeatPose>() != null) return true;
            var tgtUnit = targetRig != null ? targetRig.GetComponentInParent<Unit>() : null;

            var sp = rw.GetComponentInChildren<ShootPosition>(true);
            Vector3 origin = sp != null ? sp.transform.position : rw.transform.position;
            Vector3 to = aim - origin;
            float dist = to.magnitude;
            float stop = dist - 0.9f;
            // The check stops 0.9 m short of the aim point; targets closer than 2.4 m are always
            // fired at.
            if (stop < 1.5f) return true;
            Vector3 fwd = to / dist;
            var myRoot = me.transform.root;
            // The cast starts 0.4 m ahead of the muzzle with radius 0.16, skipping the shooter's
            // own body and the target itself.
            var hits = Physics.SphereCastAll(origin + fwd * 0.4f, 0.16f, fwd, stop - 0.4f, ~0, QueryTriggerInteraction.Ignore);
            foreach (var h in hits)
            {
                if (h.collider == null || h.collider.transform.root == myRoot) continue;
                var u = h.collider.GetComponentInParent<Unit>();
                if (u == null || u == me || u == tgtUnit || !Targets.Alive(u) || FortStatic.IsFort(u)) continue;
                if (tgtUnit != null && h.collider.transform.root == tgtUnit.transform.root) continue;
                // A vehicle of any team in the path blocks the shot, while units block only when
                // they are on the shooter's team and not zombies.
                if (Targets.IsVehicle(u)) { ln.clear = false; HeldVehicle++; break; }
                if (u.Team == me.Team && !Zombie.Is(u)) { ln.clear = false; HeldFriendly++; break; }
            }
            if (!ln.clear) SideStep(me, fwd);
            return ln.clear;
        }

        /// <summary>
        /// Nudges a blocked shooter's hip sideways at most once per second to try to clear the
        /// lane.
        /// </summary>
        static void SideStep(Unit me, Vector3 dir)
        {
            int k = me.GetInstanceID();
            if (nextStep.TryGetValue(k, out float t) && Time.time < t) return;
            if (nextStep.Count > 3000) nextStep.Clear();
            nextStep[k] = Time.time + 1f;
            var h = me.data.hip;
            if (h == null || h.isKinematic) return;
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            // The parity of the instance ID picks the side, so a given unit always steps in the
            // same direction.
            if ((me.GetInstanceID() & 1) == 0) side = -side;
            h.AddForce(side * 2.2f, ForceMode.VelocityChange);
            Steps++;
        }
    }
}
