/*
 * Registers the British infantry roster and runs scripted support-hand actions on units.
 * BuildInfantry builds uniforms, props, guns, an NLAW ordnance prefab and armour kits, then
 * appends the finished units to British.All. HandAction takes over the left hand through fields of
 * HoldingHandler read by reflection. Begin saves the held gun's pose and the joint's motions and
 * drives, and End puts them back, running only once even when it is reached again through
 * OnDestroy. Each FixedUpdate advances t, zeroes the weapons' counters and calls Step. ChemThrow
 * and MaskDon are timelines of hand targets keyed on t.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Landfall.TABS;

namespace ModernWarfare
{
    public static class British
    {
        /// <summary>
        /// Each BuildInfantry call only appends; nothing in this class clears the list.
        /// </summary>
        public static readonly List<UnitBlueprint> All = new List<UnitBlueprint>();

        /// <summary>
        /// Turns prop keys into prefabs from Gear.Props and keeps their order. It skips null keys,
        /// unknown keys and null entries, so a loadout with missing props just has fewer items:
        /// P("a", null, "b") with only "b" registered gives [b].
        /// </summary>
        private static List<GameObject> P(params string[] keys)
        {
            var o = new List<GameObject>();
            foreach (var k in keys)
            {
                if (k != null && Gear.Props.TryGetValue(k, out GameObject p) && p != null) o.Add(p);
            }
            return o;
        }
        /// <summary>
        /// Only the wanted key is checked. The fallback is returned unchecked, and P drops it later
        /// if it is not registered. Nested use, as in Pick("virtusgl", Pick("virtus",
        /// "pc_coyote")), gives "virtus" when only the grenadier vest is missing, and "pc_coyote"
        /// when both are missing.
        /// </summary>
        private static string Pick(string want, string fallback)
        {
            return Gear.Props.ContainsKey(want) ? want : fallback;
        }

        public static void BuildInfantry()
        {
            // Without this asset the method returns before any registration, so All gets no units
            // from this call.
            if (!AssetLib.Has("L85A3")) { Plugin.Log.LogWarning("british: assets missing, skipped"); return; }
            var bul = Content.Bullets;
            Landfall.TABS.UnitRig.GearType headGear = Landfall.TABS.UnitRig.GearType.Helmet;
            Landfall.TABS.UnitRig.GearType looseGear = Landfall.TABS.UnitRig.GearType.Loose;
            var shirt = new Uniforms.Region(1.22f, 1.712f, 0.86f, 0.016f, 0.36f);
            var pants = new Uniforms.Region(0.1f, 1.31f, 0.5f, 0.011f, 0.36f);
            // Uniforms.Make is tried first with the region above. When it returns null,
            // Gear.Uniform registers a garment under the same key, so the loadouts below can still
            // name "mtp_shirt" and "mtp_pants".
            if (Uniforms.Make("mtp_shirt", "MTP Combat Shirt (PCS)", "CP_Western_torso011",
                Gear.MatMTP, shirt) == null)
                Gear.Uniform("mtp_shirt", "MTP Combat Shirt (PCS)", "CP_Western_torso011",
                    Gear.MatMTP, new[] { 0 }, true);
            if (Uniforms.Make("mtp_pants", "MTP Trousers (PCS)", "CP_Western_pants002",
                Gear.MatMTP, pants) == null)
                Gear.Uniform("mtp_pants", "MTP Trousers (PCS)", "CP_Western_pants002",
                    Gear.MatMTP, new[] { 0 }, true);
            Gear.Boots("boots_uk", "Combat Boots (Brown)", Pal.C(0x5E4A36));
            Gear.ImportedProp("batlskin", "Batlskin Viper Helmet (MTP)",
                headGear, "head", "h_batlskin", Gear.HeadFit(1.04f));
            Gear.ImportedProp("parabrt", "Parachute Regiment Beret",
                headGear, "head", "h_parabrt", Gear.HeadFit(1.0f));
            Gear.ImportedProp("virtus", "Virtus STV (Rifleman)",
                looseGear, "torso", "v_virtus", Gear.ChestFit(1.0f));
            Gear.ImportedProp("virtusmg", "Virtus STV (Gunner)",
                looseGear, "torso", "v_virtusmg", Gear.ChestFit(1.0f));
            Gear.ImportedProp("virtusic", "Virtus STV (Section Commander)",
                looseGear, "torso", "v_virtusic", Gear.ChestFit(1.0f));
            Gear.ImportedProp("virtusgl", "Virtus STV (Grenadier)",
                looseGear, "torso", "v_virtusgl", Gear.ChestFit(1.0f));
            // Each Weapons.Gun result is a GameObject, which is why components such as Underbarrel
            // and Bipod can be added to it afterwards.
            var l85 = Weapons.Gun(new GunSpec { Key = "L85A3", Display = "L85A3 (ELCAN Specter, LLM)",
                Sound = "HK416", Projectile = bul["556"],
                Burst = 3, BurstDelay = 0.08f, Cooldown = 0.52f, Mag = 10, Reload = 2.3f,
                Spread = 0.9f, Range = 50f, ShootRecoil = 2.1f, TorsoRecoil = 1.3f,
                LeftHandZ = 0.22f, Cost = 300 });
            var l85ugl = Weapons.Gun(new GunSpec { Key = "L85A3UGL", Display = "L85A3 + L123A2 UGL",
                Sound = "HK416", Projectile = bul["556"],
                Burst = 3, BurstDelay = 0.08f, Cooldown = 0.58f, Mag = 10, Reload = 2.4f,
                Spread = 1.0f, Range = 48f, ShootRecoil = 2.1f, TorsoRecoil = 1.3f,
                Mass = 7.5f, LeftHandZ = 0.22f, Cost = 450 });
            // Only the UGL rifle gets the under-barrel launcher, firing the "40mm" entry from
            // Content.Ord with its own 5.5 cooldown beside the rifle's burst cycle.
            var ubl = l85ugl.AddComponent<Underbarrel>();
            ubl.grenade = Content.Ord["40mm"];
            ubl.cooldown = 5.5f;
            var gpmg = Weapons.Gun(new GunSpec { Key = "L7A2", Display = "L7A2 GPMG",
                Sound = "M240", Projectile = bul["762N"],
                Burst = 7, BurstDelay = 0.08f, Cooldown = 0.80f, Mag = 15, Reload = 6.5f,
                Spread = 1.9f, Range = 62f, ShootRecoil = 2.6f, TorsoRecoil = 3.0f,
                Mass = 11f, Hold = 0.72f, Heavy = true, Kick = 0.02f,
                LeftHandZ = 0.32f, Cost = 650 });
            // The GPMG bipod sets only leg placement, leaving spreadMul and recoilMul at whatever
            // the component defaults to.
            var bipod = gpmg.AddComponent<Bipod>();
            bipod.legZ = 0.55f; bipod.legLen = 0.30f;
            var l129 = Weapons.Gun(new GunSpec { Key = "L129A1", Display = "L129A1 Sharpshooter (ACOG)",
                Sound = "M110", Projectile = bul["762N"],
                Burst = 2, BurstDelay = 0.30f, Cooldown = 1.0f, Mag = 20, Reload = 3.0f,
                Spread = 0.2f, Range = 85f, ShootRecoil = 5.5f, TorsoRecoil = 2.8f,
                Mass = 7.0f, LeftHandZ = 0.28f, Cost = 500 });
            // The .338 projectile is built inline with Weapons.Bullet instead of being taken from
            // Content.Bullets like the other guns.
            var l115 = Weapons.Gun(new GunSpec { Key = "L115A3", Display = "L115A3 Long Range Rifle (.338)",
                Sound = "LRR338",
                Projectile = Weapons.Bullet("338LM", 260f, 300f, 4f, 7000f, 4.2f, 16f, 10f, new Color(1f, 0.6f, 0.35f), 0.07f, 2),
                Burst = 1, Cooldown = 2.4f, Mag = 5, Reload = 3.8f,
                Spread = 0.08f, Range = 125f, ShootRecoil = 9f, TorsoRecoil = 4f,
                Mass = 9f, Hold = 0.85f,
                LeftHandZ = 0.33f, Cost = 1100 });
            var l115b = l115.AddComponent<Bipod>();      // settles it onto the bipod
            // Unlike the GPMG bipod, this one also sets spread and recoil multipliers of 0.5 and
            // 0.4.
            l115b.legZ = 0.5f; l115b.legLen = 0.3f; l115b.spreadMul = 0.5f; l115b.recoilMul = 0.4f;
            var glock = Weapons.Gun(new GunSpec { Key = "Glock17", Display = "Glock 17 Gen 4", Pistol = true,
                Sound = "M17", Projectile = bul["9mm"],
                Burst = 2, BurstDelay = 0.15f, Cooldown = 0.6f, Mag = 17, Reload = 1.6f,
                Spread = 1.3f, Range = 32f, ShootRecoil = 1.5f, TorsoRecoil = 0.6f,
                Mass = 2f, Cost = 100 });
            // NLAW overfly top attack
            Content.OrdPrefab("NLAW", Content.RocketModel(1f, 0.075f, Pal.C(0x6B6A50), Pal.C(0x3A3A30), true), o =>
            {
                // The callback fills the Ordnance fields of the prefab registered as "NLAW": a
                // HEAT hit with blast, TopAttack guidance at topAltitude 4, and a motor that burns
                // for 1.5 s.
                o.directDamage = 550f; o.penMM = 650f; o.heat = true; o.vehicleDamage = 1500f;
                o.blastRadius = 3.2f; o.blastDamage = 200f; o.blastForce = 10f; o.fxSize = 1.4f;
                o.boomSound = "ExplL";
                o.guide = Ordnance.Guide.TopAttack;
                o.topAltitude = 4f;
                o.turnRate = 120f;
                o.thrust = 80f; o.motorTime = 1.5f; o.maxSpeed = 120f;
                o.ignite = 0.08f; o.smoke = 0.2f; o.smokeSize = 0.3f; o.life = 6f;
            });
            // This spec is not passed to Weapons.Gun. LauncherWeapon takes it together with a
            // LauncherCfg whose Visual reads Content.Ord["NLAW"], so the OrdPrefab call above has
            // to run first.
            var nlaw = new GunSpec { Key = "NLAW", Display = "NLAW (Overfly Top Attack)",
                Sound = "RPGLaunch", Projectile = bul["9mm"],
                Burst = 1, Cooldown = 7f, Mag = 1, Reload = 0f,
                Spread = 0.6f, Range = 70f, ShootRecoil = 5f, TorsoRecoil = 3f,
                Mass = 12.5f, LeftHandZ = 0.2f, RightHandZ = -0.04f, Cost = 900 };
            var nlawWep = Weapons.LauncherWeapon(nlaw, new LauncherCfg { Visual = Content.Ord["NLAW"],
                Speed = 50f, Gravity = 0.5f, Guided = true, TopAttack = true,
                PreferVehicles = true, Sound = "RPGLaunch", Backblast = 1.0f });
            // When no "Javelin" weapon is registered, javelin stays null and the UKJavelin unit is
            // skipped further down.
            Weapons.All.TryGetValue("Javelin", out GameObject javelin);

            // armour kits
            var kitBatlskin = new ArmorSpec {
                helmet = 1.8f, helmetCover = 0.78f, plates = 3.7f, plateCover = 0.64f,
                soft = 1.6f, blast = 0.80f };
            var kitSection = new ArmorSpec {
                helmet = 1.8f, helmetCover = 0.78f, plates = 3.7f, plateCover = 0.74f,
                soft = 1.7f, limbs = 1.2f, blast = 0.72f,
                plateHP = 125f };
            // Both helmet values are zero because the para wears a beret, matching the beret-first
            // loadout given to UKPara.
            var kitPara = new ArmorSpec {
                helmet = 0f, helmetCover = 0f,      // no helmet - beret only
                plates = 3.6f, plateCover = 0.60f, soft = 1.5f, blast = 0.85f };

            // helmet, with a fallback when the imported one is missing
            string helm = Pick("batlskin", "ach");
            // Slot order is shirt, pants, boots, head, gloves. withVest copies these five by index
            // and adds the vest as a sixth entry.
            string[] baseKit = { "mtp_shirt", "mtp_pants", "boots_uk", helm, "gloves" };
            // The vest falls back first to the rifleman Virtus and then to "pc_coyote", so every
            // section loadout asks for some vest.
            Func<string, string[]> withVest = (string vest) => new[] {
                baseKit[0], baseKit[1], baseKit[2], baseKit[3], baseKit[4], Pick(vest, Pick("virtus", "pc_coyote")),
            };

            // Rifleman, Grenadier and Officer pass no trailing multipliers, so Content.Make's own
            // defaults apply to them.
            All.Add(Content.Make("UKRifleman", "L85A3 Rifleman",
                "British Army infantryman: L85A3 with ELCAN Specter and LLM, Batlskin Viper helmet, Virtus " +
                "body armour, MTP. Three-round bursts.",
                l85, P(withVest("virtus")), kitBatlskin, 110f, 430));

            All.Add(Content.Make("UKGrenadier", "L123 Grenadier",
                "Rifleman with the L123A2 40mm under-barrel grenade launcher on his L85A3.",
                l85ugl, P(withVest("virtusgl")), kitBatlskin, 110f, 620));
            // The GPMG gunner and the section commander share kitSection, which adds limbs and
            // plateHP on top of the Batlskin values.
            All.Add(Content.Make("UKGPMG", "GPMG Gunner",
                "The section's gun: L7A2 GPMG (7.62 NATO). Goes prone on the bipod when he's got a target.",
                gpmg, P(withVest("virtusmg")), kitSection, 125f, 880,
                0.85f, 0.9f, 0.95f, 1.3f, 1.4f));
            All.Add(Content.Make("UKSharpshooter", "L129A1 Sharpshooter",
                "Section sharpshooter: L129A1 (7.62 NATO) with ACOG - fast, accurate pairs.",
                l129, P(withVest("virtusic")), kitBatlskin, 105f, 760,
                1.0f, 1.0f, 1.0f, 1.0f, 1.0f));
            All.Add(Content.Make("UKSniper", "L115A3 Sniper",
                "L115A3 Long Range Rifle in .338 Lapua Magnum. Out-ranges everyone and settles on the bipod.",
                l115, P(withVest("virtus")), kitBatlskin, 100f, 1350,
                0.95f, 0.95f, 1.0f, 1.2f, 1.3f));
            All.Add(Content.Make("UKNLAW", "NLAW Gunner",
                "Next-generation Light Anti-tank Weapon: flies over the target and fires down through the roof. Hunts armour at short range.",
                nlawWep, P(withVest("virtus")), kitBatlskin, 110f, 1100,
                0.95f, 0.95f, 1.0f, 1.2f, 1.2f));
            // Only this unit depends on a weapon registered outside this method.
            if (javelin != null)
            {
                All.Add(Content.Make("UKJavelin", "Javelin Gunner (UK)",
                    "FGM-148 Javelin: fire-and-forget, top-attack tandem warhead. Hunts tanks from long range.",
                    javelin, P(withVest("virtus")), kitBatlskin, 110f, 1800, 0.92f, 0.95f, 1.0f, 1.2f, 1.3f));
            }
            All.Add(Content.Make("UKSectionCommander", "Section Commander",
                "Corporal leading the section: L85A3, Virtus with the commander's pouches and radio. " +
                "Tougher than he looks.",
                l85, P(withVest("virtusic")), kitSection, 130f, 600,
                1.05f, 1.05f, 1.0f, 1.2f, 1.0f));
            // This loadout is written out in full because the head slot prefers the beret, falling
            // back to the rifleman's helmet key.
            All.Add(Content.Make("UKPara", "Parachute Regiment",
                "3 PARA: maroon beret, L85A3, Virtus - quicker and tougher on his feet, no helmet.",
                l85, P(new[] { "mtp_shirt", "mtp_pants", "boots_uk", Pick("parabrt", helm), "gloves", Pick("virtus", "pc_coyote") }), kitPara, 120f, 520,
                1.12f, 1.10f, 1.05f, 1.1f, 1.0f));
            All.Add(Content.Make("UKOfficer", "Platoon Commander",
                "Lieutenant with a Glock 17 and the radio. Fights like an officer.",
                glock, P(new[] { "mtp_shirt", "mtp_pants", "boots_uk", Pick("parabrt", helm), "gloves", Pick("virtusic", "pc_coyote") }), kitBatlskin, 110f, 250));
            // Drops any null results from Content.Make so the logged count covers only units that
            // were built.
            All.RemoveAll(x => x == null);
            Plugin.Log.LogInfo("british: " + All.Count + " infantry");
        }
    }

    /// <summary>
    /// Base for every dedicated hand action: takes over the support hand's
    /// joint, steers the hand to actor-relative points and restores the
    /// grip and joint afterwards. Children implement Step() (hand position).
    /// </summary>
    public abstract class HandAction : MonoBehaviour
    {
        /// <summary>
        /// Called every physics step after HoldFire. Implementations choose the hand target from t
        /// and call End when the timeline is over.
        /// </summary>
        protected abstract void Step();
        /// <summary>
        /// GetComponent&lt;HandAction&gt; also finds subclasses, so any running ChemThrow or
        /// MaskDon marks the unit busy.
        /// </summary>
        public static bool Busy(Landfall.TABS.Unit u)
        { return u != null && u.GetComponent<HandAction>() != null; }

        static System.Reflection.FieldInfo fLeftJoint, fLeftAct, fLeftHand, fRightObj;
        /// <summary>
        /// Caches the four HoldingHandler fields, public or not. A field that is not found stays
        /// null and makes Begin return false. The early return checks only fLeftJoint.
        /// </summary>
        static void Reflect()
        {
            if (fLeftJoint != null) return;
            var F = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic;
            fLeftJoint = typeof(HoldingHandler).GetField("leftHandJoint", F);
            fLeftAct = typeof(HoldingHandler).GetField("leftHandActivity", F);
            fLeftHand = typeof(HoldingHandler).GetField("leftHand", F);
            fRightObj = typeof(HoldingHandler).GetField("rightObject", F);
        }

        protected Landfall.TABS.Unit unit;
        protected DataHandler data;
        protected Rigidbody hand;
        protected float t;
        HoldingHandler hh;
        Holdable held;
        Vector3 pos0, fwd0, up0;
        float look0;
        bool begun, ended;
        /// <summary>
        /// Counts successful Begin calls across all actions; it is never decremented.
        /// </summary>
        public static int Actions;

        /// <summary>
        /// Everything is checked before the joint is touched. On a false return nothing has changed
        /// and begun stays false, so the caller's Destroy runs End without restoring anything.
        /// </summary>
        protected bool Begin()
        {
            Reflect();
            unit = GetComponent<Landfall.TABS.Unit>();
            data = unit != null ? unit.data : null;
            hh = unit != null ? unit.GetComponentInChildren<HoldingHandler>() : null;
            if (data == null || hh == null || fLeftJoint == null || fLeftAct == null ||
                fLeftHand == null || fRightObj == null) return false;
            // rightObject is the held weapon whose pose is edited; leftHand is the rigidbody that
            // HandTo pushes.
            held = fRightObj.GetValue(hh) as Holdable;
            hand = fLeftHand.GetValue(hh) as Rigidbody;
            if (held == null || held.holdableData == null || hand == null || data.torso == null)
                return false;
            joint = fLeftJoint.GetValue(hh) as ConfigurableJoint;
            if (joint == null) return false;
            var hi = held.holdableData;
            pos0 = hi.relativePosition; fwd0 = hi.forwardRotation;
            up0 = hi.upRotation; look0 = hi.lookAtTargetWhenWithin;
            // Saved by index, and End restores them in the same index order. This capture must
            // come before the joint is freed below.
            m0 = new[] { joint.xMotion, joint.yMotion, joint.zMotion,
                joint.angularXMotion, joint.angularYMotion, joint.angularZMotion };
            d0 = new[] { joint.xDrive, joint.yDrive, joint.zDrive,
                joint.angularXDrive, joint.angularYZDrive, joint.slerpDrive };
            // free the joint and drop its drives: the hand is steered directly
            var slack = default(JointDrive);
            joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Free;
            joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Free;
            joint.xDrive = joint.yDrive = joint.zDrive =
                joint.angularXDrive = joint.angularYZDrive = joint.slerpDrive = slack;
            // where the support hand grips the gun
            grip = hi.leftHand;
            begun = true; Actions++;
            return true;
        }
        ConfigurableJoint joint;
        ConfigurableJointMotion[] m0; JointDrive[] d0;
        Transform grip;

        /// <summary>World point of the soldier's left-hand grip on the gun
        /// (falls back to the given body point when the gun has none).</summary>
        protected Vector3 GripPoint(Vector3 fallback)
        { return grip != null ? grip.position : fallback; }

        /// <summary>True once the hand has reached its held gun.</summary>
        protected bool HandOnGrip()
        { return hand == null || grip == null || (hand.position - grip.position).magnitude < 0.12f; }

        /// <summary>Pose the held gun: posDelta is added to the grip's
        /// relativePosition, directions are set outright.</summary>
        protected void GunPose(Vector3 posDelta, Vector3 forward, Vector3 up)
        {
            if (held == null) return;
            var h = held.holdableData;
            h.relativePosition = pos0 + posDelta;
            h.forwardRotation = forward;
            h.upRotation = up;
            h.lookAtTargetWhenWithin = 0f;
        }

        /// <summary>Actor-relative point (x right, y up, z forward, units).</summary>
        protected Vector3 Body(float x, float y, float z)
        {
            Vector3 f = data.characterForwardObject != null ? data.characterForwardObject.forward : transform.forward;
            f.y = 0f; if (f.sqrMagnitude < 1e-4f) f = Vector3.forward; f.Normalize();
            Vector3 r = Vector3.Cross(Vector3.up, f);
            return data.torso.position + r * x + Vector3.up * y + f * z;
        }

        /// <summary>Steer the empty hand toward a world point with a
        /// damped spring; the acceleration is clamped.</summary>
        protected void HandTo(Vector3 world, float stiff)
        {
            // This is a spring with damping 2·√stiff, the critically damped case. At stiff 500 the
            // damping is about 44.7. A 1 m error at stiff 1100 asks for 1100 and is clamped to
            // 900. Kinematic hands are left alone.
            if (hand == null || hand.isKinematic) return;
            var e = world - hand.position;
            Vector3 f = e * stiff - hand.velocity * (2f * Mathf.Sqrt(stiff));
            hand.AddForce(Vector3.ClampMagnitude(f, 900f), ForceMode.Acceleration);
        }

        /// <summary>Stop firing while the hand works.</summary>
        protected void HoldFire()
        {
            if (data == null) return;
            var wh = data.weaponHandler;
            if (wh == null) return;
            if (wh.rightWeapon != null) wh.rightWeapon.internalCounter = 0f;
            if (wh.leftWeapon != null) wh.leftWeapon.internalCounter = 0f;
        }

        /// <summary>
        /// The ended flag makes this run once. Destroy(this) later triggers OnDestroy, which calls
        /// End again and returns at once. Pose and joint are restored only if Begin got as far as
        /// saving them.
        /// </summary>
        protected void End()
        {
            if (ended) return; ended = true;
            if (begun && held != null && held.holdableData != null)
            {
                var hi = held.holdableData;
                hi.relativePosition = pos0; hi.forwardRotation = fwd0;
                hi.upRotation = up0; hi.lookAtTargetWhenWithin = look0;
            }
            if (begun && joint != null && m0 != null)
            {
                joint.xMotion = m0[0]; joint.yMotion = m0[1]; joint.zMotion = m0[2];
                joint.angularXMotion = m0[3]; joint.angularYMotion = m0[4]; joint.angularZMotion = m0[5];
                joint.xDrive = d0[0]; joint.yDrive = d0[1]; joint.zDrive = d0[2];
                joint.angularXDrive = d0[3]; joint.angularYZDrive = d0[4]; joint.slerpDrive = d0[5];
            }
            Destroy(this);
        }
        /// <summary>
        /// An action destroyed from outside still restores the pose and joint; End returns at once
        /// when it has already run.
        /// </summary>
        void OnDestroy() { End(); }

        /// <summary>
        /// A missing data reference means Begin never succeeded, so the action ends. t is the time
        /// in seconds since the first physics step of the action.
        /// </summary>
        void FixedUpdate()
        {
            if (data == null || data.Dead) { End(); return; }
            t += Time.fixedDeltaTime;
            HoldFire();
            Step();
        }
    }

    /// <summary>
    /// Throws a grenade with the support hand: the hand goes to the hip,
    /// behind the back, then swings forward. A copy of the grenade model
    /// rides in the hand and the grenade is lobbed at the target on the
    /// forward swing; afterwards the hand returns to the gun.
    /// </summary>
    public class ChemThrow : HandAction
    {
        public GameObject grenade;
        public float speed = 15f;
        public static int Throws;
        public Landfall.TABS.Unit target;
        GameObject vis;
        bool thrown;

        /// <summary>
        /// Refuses when any hand action is already running. If Begin fails, the component is
        /// removed and false is returned. Otherwise the gun is lowered and tipped before the first
        /// step.
        /// </summary>
        public static bool Throw(Landfall.TABS.Unit u, GameObject grenade, Landfall.TABS.Unit target,
            float speed)
        {
            if (u == null || HandAction.Busy(u)) return false;
            var act = u.gameObject.AddComponent<ChemThrow>();
            act.grenade = grenade; act.target = target; act.speed = speed;
            if (!act.Begin()) { Destroy(act); return false; }
            act.GunPose(new Vector3(0.06f, -0.38f, -0.22f), new Vector3(0f, 1f, 0.12f), new Vector3(0f, 0f, 1f));
            return true;
        }

        /// <summary>
        /// Timeline: to the hip until 0.38 s, with the model shown after 0.3; behind the back until
        /// 0.78; forward swing until 0.98, releasing once after 0.88. After that the hand returns
        /// until 1.6, and from 1.15 it stops as soon as it reaches the grip.
        /// </summary>
        protected override void Step()
        {
            // where the throw goes: the target, or straight ahead
            Vector3 tp = target != null && Targets.Alive(target) ? Targets.Pos(target)
                : Body(0f, 0f, 12f);
            Vector3 dir = tp - data.torso.position; dir.y = 0f;
            // r is the cosine between the flat direction to the target and the actor's right. A
            // target straight to the right gives r = 1 and a hand x of 0.2; a target directly
            // above the torso normalizes to zero and gives r = 0.
            float r = Vector3.Dot(dir.normalized, Vector3.Cross(Vector3.up, Body(0f, 0f, 1f) - data.torso.position));
            if (t < 0.38f) { HandTo(Body(-0.22f, -0.42f, 0.12f), 500f); if (t > 0.3f) Show(); }
            else if (t < 0.78f)
            {
                Show();
                // behind the back
                HandTo(Body(-0.18f, 0.38f, -0.32f), 450f);
            }
            else if (t < 0.98f)
            {
                Show();
                // throw arm forward, leaning toward the target's side - release at the top
                HandTo(Body(-0.10f + r * 0.3f, 0.42f, 0.75f), 1100f);
                if (!thrown && t > 0.88f) Release(tp);
            }
            else if (t < 1.6f && (t <= 1.15f || !HandOnGrip()))
            {
                // hand back to the gun
                HandTo(GripPoint(Body(-0.15f, 0.05f, 0.4f)), 420f);
            }
            else End();
        }

        /// <summary>
        /// Instantiates the grenade's "Model" child at most once, parented to the hand. Nothing is
        /// shown after release or when the prefab has no such child.
        /// </summary>
        void Show()
        {
            if (vis != null || thrown || hand == null) return;
            var src = grenade != null ? grenade.transform.Find("Model") : null;
            if (src == null) return;
            vis = Instantiate(src.gameObject, hand.transform);
            vis.name = "MW_HeldCanister";
            vis.transform.localPosition = Vector3.zero;
            vis.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        }

        /// <summary>
        /// thrown is set first, so release happens only once even when the grenade or hand is
        /// missing. The aim point is scattered within 1.5 units. Gravity is set to 9.8 to match the
        /// value Lob used to solve the velocity.
        /// </summary>
        void Release(Vector3 aim)
        {
            thrown = true;
            if (vis != null) Destroy(vis);
            if (grenade == null || hand == null) return;
            Vector3 from = hand.position + Vector3.up * 0.05f;
            Vector3 v = Ordnance.Lob(from, aim + UnityEngine.Random.insideUnitSphere * 1.5f, speed, 9.8f, true);
            var o = Ordnance.Spawn(grenade, from, v, unit.Team, unit);
            o.gravity = 9.8f;
            Sounds.Play("Thunk", from, 0.7f, 1.3f);
            Throws++;
        }
    }

    /// <summary>
    /// Putting on the protective mask: the support hand comes up to the
    /// face, the mask callback fires, then the hand returns to the gun.
    /// </summary>
    public class MaskDon : HandAction
    {
        public System.Action onMask;
        bool on;
        public static int Donned;

        /// <summary>
        /// With a null unit, the callback runs at once. When the action cannot start, it still
        /// runs, so the mask is put on whether or not the animation plays.
        /// </summary>
        public static void Don(Landfall.TABS.Unit u, System.Action onMask)
        {
            if (u == null) { if (onMask != null) onMask(); return; }
            if (HandAction.Busy(u))
            {
                var o = u.GetComponent<HandAction>();
                // DestroyImmediate lets the running action's OnDestroy restore the joint and gun
                // pose before Begin below saves them. A delayed Destroy would let Begin save the
                // already freed joint as its baseline.
                if (o != null) DestroyImmediate(o);
            }
            // the mask doesn't wait on his rifle - he throws the action
            // over whatever he was doing
            var act = u.gameObject.AddComponent<MaskDon>(); act.onMask = onMask;
            if (!act.Begin()) { Destroy(act); if (onMask != null) onMask(); return; }
            // hand up to the face - push the weapon forward and
            // up a touch so it doesn't jam into his head
            act.GunPose(new Vector3(0.02f, -0.22f, -0.05f), new Vector3(0f, -0.55f, 1f), Vector3.up);
        }

        /// <summary>
        /// Timeline: hip until 0.32 s, face until 0.72, hold at the face until 1.05, then return
        /// until 1.55, stopping from 1.20 once on the grip. Every phase from 0.72 on calls Put, so
        /// the callback fires even if the middle phase is skipped.
        /// </summary>
        protected override void Step()
        {
            if (t < 0.32f) HandTo(Body(-0.2f, -0.4f, 0.10f), 520f);
            else if (t < 0.72f)
            {
                HandTo(Body(0.0f, 0.60f, 0.20f), 520f);
            }
            else if (t < 1.05f)
            {
                Put();
                HandTo(Body(0f, 0.58f, 0.14f), 600f);
            }
            else if (t < 1.55f && (t <= 1.20f || !HandOnGrip()))
            {
                Put(); HandTo(GripPoint(Body(-0.12f, 0.10f, 0.4f)), 420f);
            }
            else { Put(); End(); }
        }

        /// <summary>
        /// The on flag makes the callback and the Donned count happen once. An exception from the
        /// callback is logged, so the step still goes on to End.
        /// </summary>
        void Put()
        {
            if (on) return;
            on = true;
            Donned++;
            if (onMask != null) try { onMask(); } catch (Exception e) { Plugin.Log.LogWarning("mask on: " + e.Message); }
        }
    }
}
