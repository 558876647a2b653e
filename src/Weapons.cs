/*
 * Builds the mod's weapons by cloning vanilla prefabs. Init must run first so that a rifle
 * template and a bullet template exist. Bullet then clones the bullet into projectiles, and Gun
 * clones the rifle, swaps in a model, places the hands, ports and colliders, and sets up its
 * RangeWeapon. Gun finishes through Register, which writes a copied database entity and records
 * the prefab in All. LauncherWeapon runs Gun and then moves the RangeWeapon's fields onto a
 * Launcher by reflection. Every Gun call adds GunFX, which drives the recoil kick and casing
 * ejection from the weapon's shoot event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using Landfall.TABS;
using TFBGames;

namespace ModernWarfare
{
    public static class Weapons
    {
        /// <summary>
        /// Register assigns by key, so a repeated key replaces the earlier prefab.
        /// </summary>
        public static readonly Dictionary<string, GameObject> All = new Dictionary<string, GameObject>();
        /// <summary>
        /// Gun writes the spec's Model here for every spec, even when an imported mesh is what gets
        /// drawn.
        /// </summary>
        public static readonly Dictionary<string, MB> Models = new Dictionary<string, MB>();
        /// <summary>
        /// Once a key has a sprite here, Icon returns it and does not render again, whatever model
        /// is passed.
        /// </summary>
        public static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();

        /// <summary>
        /// Both stay null until Init runs, and Bullet and Gun clone them without checking.
        /// </summary>
        private static GameObject rifleTemplate, bulletTemplate;


        /// <summary>
        /// The gatling's ObjectToSpawn is tried first. The projectile lookup by name is used only
        /// when the gatling, its RangeWeapon or its projectile is missing.
        /// </summary>
        public static void Init()
        {
            rifleTemplate = Registry.VanillaWeapon("Winchester_1");

            // Borrow the gatling's bullet; fall back to the gatling projectile by name.
            var g = Registry.VanillaWeapon("gatlingGunBarrels_1");
            if (g != null)
            {
                var rw = g.GetComponent<RangeWeapon>();
                if (rw != null) bulletTemplate = rw.ObjectToSpawn;
            }

            if (bulletTemplate == null) bulletTemplate = Registry.VanillaProjectile("P_GatlingGun");

            Plugin.Log.LogInfo("Weapon templates: rifle=" + Dumper.Nm(rifleTemplate) + " bullet=" + Dumper.Nm(bulletTemplate));
        }


        /// <summary>
        /// Clones the bullet template as MW_P_ plus the key, fills in its hit, flight, tracer and
        /// penetration data, and registers it under the id for proj:key.
        /// </summary>
        public static GameObject Bullet(string key, float damage, float speed, float gravity, float force,
                                        float pen, float penMM, float vehDmg, Color tracer, float width, int hits)
        {
            var bullet = Prefabs.Clone(bulletTemplate, "MW_P_" + key);

            var hit = bullet.GetComponent<ProjectileHit>();
            hit.damage = damage;
            // For example, force 2000 gives min(500, 900) = 500, and force 4000 gives 900.
            hit.force = Mathf.Min(force * 0.25f, 900f); // knockback, capped
            hit.allowedHits = hits;
            // The private starting count is set to the same value as the public allowedHits.
            R.Set(hit, "startAllowedHits", hits);
            hit.SoundRef = "Projectiles/RevolverBullet";
            R.Set(hit, "soundPathData", new AudioPathData("Projectiles", "RevolverBullet", 1f, 0.7f));

            var move = bullet.GetComponent<MoveTransform>();
            // Speed becomes a forward impulse in the bullet's own space, and any world impulse
            // left over from the template is cleared.
            move.selfImpulse = new Vector3(0f, 0f, speed);
            move.worldImpulse = Vector3.zero;
            move.gravity = gravity;

            var rm = bullet.GetComponent<RemoveAfterSeconds>();
            if (rm != null) rm.seconds = 2.5f; // in-flight lifetime

            var rock = bullet.transform.Find("rock");
            if (rock != null) Prefabs.Kill(rock.gameObject);

            var dot = Ext.FindDeep(bullet.transform, "CP_GunBullet");
            if (dot != null) dot.localScale *= 0.6f;

            // Width 0.1 passes 0.13 and 0.13, and width 0.05 passes 0.065 and 0.1.
            Tracers.Attach(bullet, tracer, width * 1.3f, width >= 0.09f ? 0.13f : 0.1f);

            var ball = bullet.AddComponent<Ballistic>();
            ball.pen = pen;
            ball.penMM = penMM;
            ball.vehicleDamage = vehDmg;
            ball.caliber = key;

            var entity = bullet.GetComponent<ProjectileEntity>();
            var id = Registry.Id("proj:" + key);
            if (entity != null)
            {
                // The entity is shallow-copied before it is edited, so the clone gets its own
                // record and the template's record keeps its name. A projectile with no entity
                // component is still registered under the id.
                var de = R.Get<DatabaseEntity>(entity, "m_entity").ShallowCopy();
                Registry.SetEntity(de, id, "PROJECTILE_MW_" + key.ToUpperInvariant(), key, null);
                R.Set(entity, "m_entity", de);
            }

            Registry.AddProjectile(id, bullet);
            return bullet;
        }


        /// <summary>
        /// The order matters here. The model branch sets bounds, muzzle and the eject point, and
        /// may overwrite the spec's LeftHandZ. Everything after it places hands, ports and
        /// colliders from those values. The spec object is changed during the call.
        /// </summary>
        public static GameObject Gun(GunSpec s)
        {
            var g = Prefabs.Clone(rifleTemplate, "MW_W_" + s.Key);
            Prefabs.Kill(g.GetComponent<AddUnitEffectToTarget>());
            Prefabs.Kill(g.GetComponent<DelayEvent>());
            Prefabs.Kill(g.GetComponent<WeaponForceAnimation>());
            Prefabs.Kill(g.GetComponent<LodGroupMaterialIndexer>());
            Prefabs.Kill(g.GetComponent<LODGroup>());

            var boltModel = Ext.FindDeep(g.transform, "W_Winchester 1");
            if (boltModel != null) Prefabs.Kill(boltModel.gameObject);

            // Hide the rifle's collider cubes; the new model draws the gun.
            foreach (var mr in g.GetComponentsInChildren<MeshRenderer>(true))
                if (mr.GetComponent<HandRight>() == null && mr.GetComponent<HandLeft>() == null
                    && mr.GetComponent<Collider>() != null) mr.enabled = false;

            var modelRoot = new GameObject("MW_Model");
            modelRoot.transform.SetParent(g.transform, false);

            Mwm realModel = null;
            // An imported model is used only for visible specs that have an asset under Asset, or
            // under Key when Asset is null.
            if (!s.Invisible && AssetLib.Has(s.Asset ?? s.Key)) realModel = AssetLib.Load(s.Asset ?? s.Key);
            Sprite importedIcon = null;

            Bounds bounds; Vector3 muzzle; Vector3? eject = null;

            // Exactly one branch sets bounds and muzzle: the invisible cube, the imported model,
            // or the spec's own Model.
            if (s.Invisible)
            {
                // A bare collider cube only, lying along the barrel.
                bounds = new Bounds(new Vector3(Guns.Bore.x, Guns.Bore.y, 0.1f), new Vector3(0.1f, 0.1f, 0.5f));
                // The cube's centre is at z 0.1 and its depth is 0.5, so it spans -0.15 to 0.35
                // and the muzzle sits on its front face.
                muzzle = new Vector3(Guns.Bore.x, Guns.Bore.y, 0.35f);
            }
            else if (realModel != null)
            {
                // The transform applies right to left: ModelOffset first, then a uniform scale of
                // 1.12 × ModelScale, then the move to the bore line at RightHandZ. With ModelScale
                // 1 and no offset, a point at z 0.5 lands 0.56 ahead of RightHandZ.
                var base_ = Matrix4x4.Translate(new Vector3(Guns.Bore.x, Guns.Bore.y, s.RightHandZ))
                    * Matrix4x4.Scale(Vector3.one * 1.12f * s.ModelScale) * Matrix4x4.Translate(s.ModelOffset);
                if (s.VehicleAsset)
                {
                    // Vehicle gun models face the other way: flip, recentre, and start the model 0.3 behind the grip.
                    var flip = Matrix4x4.Rotate(Quaternion.Euler(0f, 180f, 0f));
                    // The box is seeded from the first point rather than an empty Bounds, so the
                    // origin stays outside it unless a point lies there.
                    var ext = new Bounds(flip.MultiplyPoint3x4(realModel.P[0]), Vector3.zero);
                    foreach (var pp in realModel.P) ext.Encapsulate(flip.MultiplyPoint3x4(pp));
                    // This is appended on the right, so points are flipped first and then shifted.
                    // For example, flipped z values from 0.2 to 1.0 become -0.3 to 0.5 before
                    // scaling, and x and y are centred on the bore line.
                    base_ = base_ * Matrix4x4.Translate(new Vector3(-ext.center.x, -ext.center.y, -ext.min.z - 0.3f)) * flip;
                }
                Material[] mats;
                var mesh = AssetLib.Build(realModel, base_, out mats);
                modelRoot.AddComponent<MeshFilter>().sharedMesh = mesh;
                modelRoot.AddComponent<MeshRenderer>().sharedMaterials = mats;

                if (s.SpinBarrel != null && AssetLib.Has(s.SpinBarrel))
                {
                    // Recentre the barrel mesh so it spins about its own centre.
                    Material[] bm;
                    // The barrels use base_ too, so they line up with the body before being
                    // recentred.
                    var barrels = AssetLib.Build(AssetLib.Load(s.SpinBarrel), base_, out bm);
                    var barrelCentre = barrels.bounds.center;
                    var bverts = barrels.vertices;
                    for (int i = 0; i < bverts.Length; i++) bverts[i] -= barrelCentre;
                    barrels.vertices = bverts; barrels.RecalculateBounds();
                    var spin = new GameObject("MW_Barrels");
                    spin.transform.SetParent(modelRoot.transform, false);
                    // Setting the child at the removed centre puts the barrels back where base_
                    // placed them.
                    spin.transform.localPosition = barrelCentre;
                    spin.AddComponent<MeshFilter>().sharedMesh = barrels;
                    spin.AddComponent<MeshRenderer>().sharedMaterials = bm;
                    GatlingSpin.Add(g, spin.transform, Vector3.forward, null, false);
                }

                bounds = mesh.bounds;
                // Vehicle models, and models without a muzzle point, fall back to the bore line at
                // the front z of the mesh.
                muzzle = !s.VehicleAsset && realModel.HasPt("muzzle")
                    ? base_.MultiplyPoint3x4(realModel.Pts["muzzle"])
                    : new Vector3(Guns.Bore.x, Guns.Bore.y, bounds.max.z);
                if (realModel.HasPt("eject") && !s.VehicleAsset) eject = base_.MultiplyPoint3x4(realModel.Pts["eject"]);
                if (s.Pistol)
                {
                    // Two hands can't both reach a pistol grip: cross-hand it
                    s.LeftHandZ = s.RightHandZ + 0.015f;
                }
                else if (!s.FixedLeftHand)
                {
                    // The fore hand sits on the model's fore-grip point when that lies a sensible reach ahead
                    // of the grip, else at a fixed forend reach, and never past the muzzle.
                    float reach = s.Heavy ? 0.21f : 0.19f;
                    if (realModel.HasPt("grip"))
                    {
                        float gz = base_.MultiplyPoint3x4(realModel.Pts["grip"]).z;
                        // With RightHandZ 0.1, a grip point counts only strictly between 0.22 and
                        // 0.34. A grip at 0.3 gives a reach of 0.2, while a grip at 0.4 keeps the
                        // default of 0.19 or 0.21.
                        if (gz > s.RightHandZ + 0.12f && gz < s.RightHandZ + 0.24f) reach = gz - s.RightHandZ;
                    }
                    // Example: RightHandZ 0.1, muzzle 0.3 and reach 0.19 give 0.29 > 0.26, so the
                    // reach becomes 0.3 - 0.04 - 0.1 = 0.16. The reach never drops below 0.06.
                    if (s.RightHandZ + reach > muzzle.z - 0.04f) reach = Mathf.Max(0.06f, muzzle.z - 0.04f - s.RightHandZ);
                    s.LeftHandZ = s.RightHandZ + reach;
                }
                importedIcon = AssetLib.Icon(s.Asset ?? s.Key);
                // Counts guns built from an imported model.
                ImportedGuns++;
            }
            else
            {
                modelRoot.AddComponent<MeshFilter>().sharedMesh = s.Model.ToMesh("mw_" + s.Key);
                modelRoot.AddComponent<MeshRenderer>().sharedMaterial = Mats.VC;
                bounds = s.Model.GetBounds();
                muzzle = new Vector3(Guns.Bore.x, Guns.Bore.y, bounds.max.z);
            }

            Models[s.Key] = s.Model;

            // Hand targets take the spec's positions along the barrel.
            SetLocal(g, "RightHand", null, s.RightHandZ);
            // This reads LeftHandZ after the model branch. For invisible or built-in models, the
            // spec's own value stands.
            SetLocal(g, "LeftHand", null, s.LeftHandZ);
            // Force point between the hands
            SetLocal(g, "ForcePoint", null, (s.RightHandZ + s.LeftHandZ) * 0.5f);

            var shootPort = Ext.FindDeep(g.transform, "Shoot");
            if (shootPort != null) shootPort.localPosition = muzzle;

            // Flash and smoke ride at the muzzle.
            foreach (var name in new[] { "FrontSmokePart (1)", "Muzzle_flash" })
            {
                var t = Ext.FindDeep(g.transform, name);
                if (t == null) continue;
                t.localPosition = muzzle;
                // The smoke scales by Smoke and the flash by Flash. A child that is missing is
                // skipped.
                t.localScale = Vector3.one * (name.StartsWith("Front") ? s.Smoke : s.Flash);
            }

            var shellPort = Ext.FindDeep(g.transform, "Shells");
            if (shellPort != null)
            {
                // The ejection port from the model, so shells clear the chassis instead of sailing through it
                if (eject != null) shellPort.localPosition = eject.Value;
                else shellPort.localPosition = new Vector3(Guns.Bore.x + 0.03f, Guns.Bore.y + 0.01f, s.RightHandZ + 0.1f);
                // Invisible guns keep the port but disable it, so they eject nothing from it.
                if (s.Invisible) shellPort.gameObject.SetActive(false);
            }

            // Spread the collider boxes over the model's length in thirds.
            float zMin = bounds.min.z, zMax = bounds.max.z;
            int ci = 0;
            foreach (var c in g.GetComponentsInChildren<BoxCollider>(true))
            {
                // Hand colliders keep their own boxes.
                if (c.GetComponent<HandRight>() != null || c.GetComponent<HandLeft>() != null) continue;
                // Each box covers one third of the length. With bounds z from -0.2 to 0.7, the
                // boxes span -0.2 to 0.1, 0.1 to 0.4 and 0.4 to 0.7.
                float zA = zMin + (zMax - zMin) * ci / 3f, zB = zMin + (zMax - zMin) * (ci + 1) / 3f;
                c.transform.localPosition = new Vector3(Guns.Bore.x, Guns.Bore.y - 0.02f, (zA + zB) * 0.5f);
                c.transform.localRotation = Quaternion.identity;
                c.transform.localScale = new Vector3(0.06f, 0.1f, zB - zA);
                // The counter stops at 2, so a fourth or later box repeats the last third.
                ci = Mathf.Min(ci + 1, 2);
            }

            // Every firing stat comes from the spec. Random cooldown and random delay are off, so
            // timing is fixed, and each shot spawns Burst objects BurstDelay apart.
            var rw = g.GetComponent<RangeWeapon>();
            rw.ObjectToSpawn = s.Projectile;
            rw.internalCooldown = s.Cooldown;
            rw.randomCooldown = false;
            rw.maxRange = s.Range;
            rw.numberOfObjects = s.Burst;
            rw.delayPerSpawn = s.BurstDelay;
            rw.useRandomDelay = false;
            rw.maxProjectilesPerFrane = 1;
            rw.magSize = s.Mag;
            rw.reloadTime = s.Reload;
            rw.spread = s.Spread;
            rw.shootRecoil = s.ShootRecoil;
            rw.torsoRecoil = s.TorsoRecoil;
            rw.spawnDelay = 0f;
            // With SoundOnce the sound uses OnFire timing, and otherwise it uses OnCooldown
            // timing.
            rw.soundTiming = s.SoundOnce ? RangeWeapon.SoundTiming.OnFire : RangeWeapon.SoundTiming.OnCooldown;
            rw.SoundRef = Sounds.Ref(s.Sound);
            R.Set(rw, "soundPathData", new TFBGames.AudioPathData("Modern Warfare", s.Sound, 1f, 1f));
            rw.isRange = true;
            rw.shootHelpAngleCurve = new AnimationCurve(new Keyframe(10f, 0f), new Keyframe(30f, 1f));

            var body = g.GetComponent<Rigidbody>();
            if (body != null) body.mass = s.Mass;
            var hold = g.GetComponent<Holdable>();
            if (hold != null && hold.pidData != null)
            {
                hold.pidData.proportionalForce *= s.Hold;
                // Torque takes only 70% of the change made to force. Hold 2 gives torque ×1.7, and
                // Hold 0.5 gives ×0.65.
                hold.pidData.proportionalTorque *= Mathf.Lerp(1f, s.Hold, 0.7f);
            }

            var shake = g.GetComponent<AddScreensShake>();
            if (shake != null) shake.amount = s.Shake;

            var cost = g.GetComponent<Cost>();
            if (cost != null) cost.m_cost = (uint)s.Cost;

            var fx = g.AddComponent<GunFX>();
            fx.model = modelRoot.transform;
            fx.kick = s.Kick;
            fx.heavy = s.Heavy;
            // A spec without a Casing gets one derived from its projectile.
            fx.casing = s.Casing ?? Casings.FromProjectile(s.Projectile);
            fx.asset = s.Asset ?? s.Key;

            var reload = g.AddComponent<ReloadPose>();
            var rk = s.Key.ToUpperInvariant();
            // The key is upper-cased and the first match wins, so a heavy gun whose key starts
            // with AK gets ReloadAK. Keys that match nothing keep ReloadPose's own sound.
            if (rk.StartsWith("AK")) reload.sound = "ReloadAK";
            else if (rk == "M110" || rk == "M107" || rk == "SVD") reload.sound = "ReloadSniper";
            else if (s.Heavy || rk == "M249" || rk == "PKM" || rk == "PKP") reload.sound = "ReloadMG";
            else if (rk == "RPG7" || rk == "JAVELIN" || rk == "STINGER" || rk == "IGLA") reload.sound = "ReloadLauncher";
            if (s.Heavy) { reload.lowerAngle = 42f; reload.drop = 0.1f; }
            // This runs after the Heavy branch, so a heavy pistol ends up with the pistol values.
            if (s.Pistol)
            {
                // Sidearms lower less on reload and borrow a vanilla pistol's hold
                reload.lowerAngle = 35f; reload.drop = 0.08f;
                var pistol = PistolHold();
                var gh = g.GetComponent<Holdable>(); var ph = pistol != null ? pistol.GetComponent<Holdable>() : null;
                // Copy the vanilla hold data; without one, offset the hold instead.
                if (gh != null && ph != null && ph.holdableData != null) gh.holdableData = ph.holdableData;
                else reload.holdOffset = new Vector3(0f, 0.03f, 0.15f);

                // Cross-hand from the trigger side, covering the slide.
                var rh = Ext.FindDeep(g.transform, "RightHand"); var lh = Ext.FindDeep(g.transform, "LeftHand");
                // This overrides the LeftHand position set above from LeftHandZ, placing it 0.035
                // across, 0.03 down and 0.03 ahead of the right hand.
                if (rh != null && lh != null) lh.localPosition = rh.localPosition + new Vector3(-0.035f, -0.03f, 0.03f);
            }

            // An imported icon wins. Otherwise Icon renders one from the spec's Model.
            Register(g, s.Key, s.Display, icon: importedIcon ?? Icon(s.Key, s.Model));

            // Hide it from the editor's item browser.
            if (s.Invisible)
            {
                var wi = g.GetComponent<WeaponItem>();
                // This must come after Register, which sets the same flag to true.
                if (wi != null) R.Set(wi, "m_showInEditor", false);
            }

            return g;
        }


        /// <summary>
        /// Changes only the z of the named child. Gun always passes null for pos, which keeps the
        /// current x and y. A child that is missing is ignored.
        /// </summary>
        private static void SetLocal(GameObject g, string name, Vector3? pos, float z)
        {
            var t = Ext.FindDeep(g.transform, name);
            if (t == null) return;
            var p = pos.HasValue ? pos.Value : t.localPosition;
            p.z = z;
            t.localPosition = p;
        }


        /// <summary>
        /// Shallow-copies the WeaponItem's entity so the clone gets its own name and icon. It
        /// clears the tags and shows the item in the editor. A prefab with no WeaponItem is still
        /// registered and stored in All.
        /// </summary>
        public static void Register(GameObject g, string key, string display, Sprite icon)
        {
            var wi = g.GetComponent<WeaponItem>();
            var id = Registry.Id("weapon:" + key);
            if (wi != null)
            {
                var e = R.Get<DatabaseEntity>(wi, "m_entity").ShallowCopy();
                Registry.SetEntity(e, id, "WEAPON_MW_" + key.ToUpperInvariant(), display, icon);
                R.Set(wi, "m_entity", e);
                R.Set(wi, "m_showInEditor", true);
                wi.tags = new List<CharacterItem.Tag>();
            }
            Registry.AddWeapon(id, g);
            All[key] = g;
        }


        /// <summary>
        /// Renders the model once at 128 px and caches the sprite. In dev mode it also writes the
        /// PNG to DevDir.
        /// </summary>
        public static Sprite Icon(string key, MB model)
        {
            if (Icons.TryGetValue(key, out var s)) return s;
            if (model == null) return null;
            var tex = SoftRender.Render(new List<SoftRender.Part> { new SoftRender.Part { Mesh = model } },
                Quaternion.Euler(8f, 90f, 0f), 128, 0.06f, new Color(0.08f, 0.08f, 0.08f, 1f));
            s = TexGen.ToSprite(tex);
            Icons[key] = s;
            if (Plugin.DevOutput) SoftRender.SavePng(tex, System.IO.Path.Combine(Plugin.DevDir, "icon_w_" + key + ".png"));
            return s;
        }


        private static GameObject pistolHold;
        private static bool pistolLooked;

        /// <summary>
        /// A vanilla sidearm to borrow the hold from, preferring a single-handed one over dual weapons.
        /// </summary>
        private static GameObject PistolHold()
        {
            // The flag makes the search run once even when nothing is found, so a null result is
            // cached too.
            if (pistolLooked) return pistolHold;
            pistolLooked = true;
            var all = Registry.FindWeapons(w => w.GetComponent<RangeWeapon>() != null && w.GetComponent<Holdable>() != null
                && (w.name.IndexOf("pistol", StringComparison.OrdinalIgnoreCase) >= 0
                    || w.name.IndexOf("flintlock", StringComparison.OrdinalIgnoreCase) >= 0
                    || w.name.IndexOf("revolver", StringComparison.OrdinalIgnoreCase) >= 0));
            // A name without "dual" is preferred. Otherwise the first match is used, or null when
            // the list is empty.
            pistolHold = all.FirstOrDefault(w => w.name.IndexOf("dual", StringComparison.OrdinalIgnoreCase) < 0)
                         ?? all.FirstOrDefault();
            Plugin.Log.LogInfo("pistol hold template: " + (pistolHold != null ? pistolHold.name : "none") + " (of " + all.Count + ")");
            return pistolHold;
        }


        /// <summary>
        /// Launcher is taken as a RangeWeapon here. Its fields must be copied before the original
        /// RangeWeapon is removed. A casing of "none" makes GunFX skip both shell particles and
        /// spawned casings.
        /// </summary>
        public static GameObject LauncherWeapon(GunSpec s, LauncherCfg cfg)
        {
            var g = Gun(s);
            var rw = g.GetComponent<RangeWeapon>();
            var launcher = g.AddComponent<Launcher>();
            CopyRangeWeapon(rw, launcher);
            launcher.cfg = cfg;
            // The key is the clone's name, MW_W_ plus the spec key.
            Launcher.Cfgs[g.name] = cfg;
            var fx = g.GetComponent<GunFX>();
            if (fx != null) fx.casing = "none";
            Prefabs.Kill(rw);
            return g;
        }


        private static void CopyRangeWeapon(RangeWeapon from, RangeWeapon to)
        {
            // Walks up from RangeWeapon, stopping before MonoBehaviour, and copies the fields
            // declared at each level. NonSerialized fields are skipped, and a field that throws
            // keeps the target's value. Fields declared only on Launcher are not copied.
            for (var type = typeof(RangeWeapon); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance
                                                     | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (field.IsNotSerialized) continue;
                    try { field.SetValue(to, field.GetValue(from)); }
                    catch { }
                }
            }
        }


        public static int ImportedGuns;
    }


    /// <summary>Recoil: the whole model kicks backward along the barrel and settles.</summary>
    public class GunFX : MonoBehaviour
    {
        public Transform model;
        /// <summary>
        /// This is the distance the model moves back at full kick.
        /// </summary>
        public float kick = 0.025f;
        public bool heavy;
        public string casing;
        public string asset;

        private RangeWeapon rw;
        private ParticleSystem shells;
        private Transform port;
        private Rigidbody body;
        private Vector3 rest;
        /// <summary>
        /// Recoil strength: set to 1 on each shot and decayed to 0.
        /// </summary>
        private float k;

        void Awake() { CloneFix.Fix(this); }

        void Start()
        {
            rw = GetComponent<RangeWeapon>();
            // LauncherWeapon removes the RangeWeapon, so launchers are found through their
            // Launcher component.
            if (rw == null) rw = GetComponent<Launcher>();
            if (rw != null && rw.shootEvent != null) rw.shootEvent.AddListener(OnShot);
            port = Ext.FindDeep(transform, "Shells");
            if (port != null) shells = port.GetComponent<ParticleSystem>();
            // Any non-empty casing, "none" included, stops and clears the shell particles. OnShot
            // then spawns casings, or nothing when the casing is "none".
            if (!string.IsNullOrEmpty(casing) && shells != null) { shells.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); shells = null; }
            body = GetComponent<Rigidbody>();
            if (model != null) rest = model.localPosition;
        }

        void OnShot()
        {
            k = 1f;
            // When the particle shells remain, they are used instead of a spawned casing.
            if (shells != null) { shells.Emit(1); return; }
            if (!string.IsNullOrEmpty(casing) && casing != "none")
            {
                var p0 = port != null ? port.position : transform.position;
                // The casing inherits 60% of the gun's velocity, unless the body is kinematic.
                var inherit = body != null && !body.isKinematic ? body.velocity * 0.6f : Vector3.zero;
                Casings.EjectFrom(casing, transform, p0, inherit);
            }
        }

        void LateUpdate()
        {
            if (model == null || k <= 0f) return;
            // A light gun falls from 1 to 0 in about 1/14 s, and a heavy gun in about 1/9 s.
            k = Mathf.Max(0f, k - Time.deltaTime * (heavy ? 9f : 14f));
            // At kick 0.025 and k 1, the model sits 0.025 back and 0.0075 up. The final update
            // writes k = 0, which leaves the model exactly at rest.
            model.localPosition = rest - Vector3.forward * kick * k + Vector3.up * kick * 0.3f * k;
        }
    }
}
