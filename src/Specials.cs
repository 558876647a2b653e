/*
 * Builds the specialist unit blueprints and the props, guns, ordnance and meshes they need, and
 * answers at runtime which units are immune. Build is the entry point: it runs BuildRussian and
 * BuildExo, each under its own try, then drops null blueprints. After that it adds the chemical
 * squads and the Infected blueprint to the immune name set, and marks the VSS squads and the
 * regular Spetsnaz as users of the PMK-4 mask. Inside each builder, props, materials and ordnance
 * are registered before the units that look them up by key, so the order of steps matters. The
 * mesh helpers place MB geometry relative to Body bone bounds, and QuadLauncherModel also hands
 * back the tube offsets that the salvo launcher uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Landfall.TABS;
using Landfall.TABS.AI;
using UnityEngine;

namespace ModernWarfare
{
    /// Specialist squads: Russian VSS and CBRN troopers, the US exosuit prototype, and the infected.
    public static class Specials
    {
        /// <summary>
        /// Russian specialist blueprints, filled by BuildRussian. Build strips null entries from it
        /// before the list is read.
        /// </summary>
        public static readonly List<UnitBlueprint> RU = new List<UnitBlueprint>();
        /// <summary>
        /// US specialist blueprints (the exosuit). Build also strips null entries from it.
        /// </summary>
        public static readonly List<UnitBlueprint> US = new List<UnitBlueprint>();
        /// <summary>
        /// Set at the end of BuildRussian. It stays null if that method throws earlier, and Build
        /// checks for that before adding its name to the immune set.
        /// </summary>
        public static UnitBlueprint Infected;
        public static float InfectChance = 0.15f;
        /// <summary>
        /// Blueprint names that Immune treats as immune, filled only by Build. A HashSet, so adding
        /// the same name again does nothing.
        /// </summary>
        private static readonly HashSet<string> immune = new HashSet<string>();

        /// <summary>
        /// Turns prop keys into prefabs in the order given, skipping null keys, keys missing from
        /// Gear.Props and null prefabs. For example, P("a", null, "b") with "b" unregistered gives
        /// a list holding only a's prefab, so callers can pass optional keys without checking them.
        /// </summary>
        private static List<GameObject> P(params string[] keys)
        {
            var l = new List<GameObject>();
            foreach (var k in keys) { GameObject g; if (k != null && Gear.Props.TryGetValue(k, out g) && g != null) l.Add(g); }
            return l;
        }

        /// <summary>
        /// A null unit or blueprint is never immune. Otherwise the unit is immune if its blueprint
        /// name is in the set, if Marines.Masked reports it masked, or if it is a Zombie.
        /// </summary>
        public static bool Immune(Unit u)
        {
            if (u == null || u.unitBlueprint == null) return false;
            return immune.Contains(u.unitBlueprint.name) || Marines.Masked(u) || Zombie.Is(u);
        }

        /// <summary>
        /// Each builder runs in its own try, so a failure in the Russian set still lets the exosuit
        /// be built, and the other way round. Must run after Gear, Content and Units are ready,
        /// since everything below looks them up.
        /// </summary>
        public static void Build()
        {
            try { BuildRussian(); } catch (Exception e) { Plugin.Log.LogError("russian specials failed: " + e); }
            try { BuildExo(); } catch (Exception e) { Plugin.Log.LogError("exosuit failed: " + e); }
            // Content.Make and Units.Make results go into these lists unchecked, so nulls are
            // removed here, before the name-based loops below read s.name.
            RU.RemoveAll(x => x == null);
            US.RemoveAll(x => x == null);
            // Every remaining Russian blueprint whose name contains "Chem" goes into both this
            // class's immune set and MaskEyes.Masked.
            foreach (var s in RU)
                if (s != null && s.name.Contains("Chem")) { immune.Add(s.name); MaskEyes.Masked.Add(s.name); }
            // VSS squads pull on the PMK-4 when gas drifts near
            GameObject pmk4; Gear.Props.TryGetValue("pmk4", out pmk4);
            // Matches by the substring "VSS", so it covers both SpetsnazVSS and
            // SpetsnazVSSAssault.
            foreach (var s in RU)
            {
                if (s == null || !s.name.Contains("VSS")) continue;
                // Registers this blueprint with Marines under the "pmk4" key.
                Marines.Maskable(s, "pmk4");
            }
            // regular Spetsnaz carry the PMK-4 too
            if (pmk4 != null) { UnitBlueprint spet; if (Units.All.TryGetValue("Spetsnaz", out spet) && spet != null) { Units.AddProps(spet, pmk4); Marines.Maskable(spet, "pmk4"); } }
            // Done last, because Infected only exists once BuildRussian has run to its end.
            if (Infected != null) immune.Add(Infected.name);
            // Counts are taken after the null removal, so they show only the blueprints that were
            // actually built.
            Plugin.Log.LogInfo("specials: " + RU.Count + " RU, " + US.Count + " US");
        }

        /// <summary>
        /// Registers the masks, suit, gloves and canister ordnance first, then the gun-and-unit
        /// pairs for the assets that exist, then the Infected unit. A throw from Weapons.Gun or
        /// AddThrower is outside Safe, so it ends this method and skips everything after it,
        /// including Infected.
        /// </summary>
        private static void BuildRussian()
        {
            var ammo = Content.Bullets;
            // Shared gear slot for every mask and hood prop below.
            var helmetSlot = Landfall.TABS.UnitRig.GearType.Helmet;
            // Gas masks
            Gear.ImportedProp("gpmask", "Full-Face Respirator (APR)", helmetSlot, "head", "f_gp", Gear.HeadFit(1.0f));
            // The PMK-4 reference is kept so its renderers can be switched off on the next line.
            var pmk4 = Gear.ImportedProp("pmk4", "PMK-4 Gas Mask", helmetSlot, "head", "f_pmk4", Gear.HeadFit(1.0f));
            // Every renderer on the PMK-4 prefab, inactive children included, is disabled, so the
            // prop is built invisible.
            if (pmk4 != null) foreach (var r in pmk4.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            Gear.ImportedProp("pmg2", "PMG-2 Gas Mask (Hood)", helmetSlot, "head", "f_pmg2", Gear.HeadFit(1.0f));
            Gear.ImportedProp("pmg", "PMG Gas Mask", helmetSlot, "head", "f_pmg", Gear.HeadFit(1.0f));
            // Falls back to "gpmask" when "pmk4" failed to import.
            string spetsMask = Gear.Props.ContainsKey("pmk4") ? "pmk4" : "gpmask";
            // Tries "pmg", then "pmg2", then "gpmask". For example, with only pmg2 imported,
            // chemMask is "pmg2".
            string chemMask = Gear.Props.ContainsKey("pmg") ? "pmg" : (Gear.Props.ContainsKey("pmg2") ? "pmg2" : "gpmask");

            // Armour for the VSS squads.
            var sof = new ArmorSpec { helmet = 2f, helmetCover = 0.7f, plates = 3.8f, plateCover = 0.7f, soft = 1.7f, blast = 0.75f, plateHP = 130f };
            // The CBRN troopers have zero helmet values but add limb protection, unlike the VSS
            // profile.
            var chem = new ArmorSpec { helmet = 0f, helmetCover = 0f, plates = 3.2f, plateCover = 0.55f, soft = 1.8f, limbs = 1.2f, blast = 0.85f };

            // The VSS pair is built only if the VSS model asset is present. Otherwise no VSS
            // blueprints exist, and Build's VSS loop finds nothing.
            if (AssetLib.Has("VSS"))
            {
                // Single-shot variant: 1-round bursts, spread 0.3, range 70.
                var vss = Weapons.Gun(new GunSpec { Key = "VSS", Display = "VSS Vintorez (PSO-1)", Sound = "VSS", Projectile = ammo["9x39"],
                    Burst = 1, Cooldown = 0.75f, Mag = 10, Reload = 2.2f, Spread = 0.3f, Range = 70f, ShootRecoil = 2f, TorsoRecoil = 1.0f, Mass = 3.5f, LeftHandZ = 0.27f, Cost = 400 });
                // Reuses the "VSS" asset under a new key. It trades spread (0.8 against 0.3) and
                // range (48 against 70) for 4-round bursts 0.075 apart.
                var vssA = Weapons.Gun(new GunSpec { Key = "VSSAuto", Asset = "VSS", Display = "VSS Vintorez (Full Auto)", Sound = "VSS", Projectile = ammo["9x39"],
                    Burst = 4, BurstDelay = 0.075f, Cooldown = 0.55f, Mag = 10, Reload = 2.2f, Spread = 0.8f, Range = 48f, ShootRecoil = 1.8f, TorsoRecoil = 1.0f, Mass = 3.5f, LeftHandZ = 0.27f, Cost = 380 });
                // Safe wraps each Make, so one failing blueprint is logged and the rest are still
                // built.
                Safe(() => RU.Add(Content.Make("SpetsnazVSS", "Spetsnaz VSS Sniper",
                    "Special purpose sniper: silent VSS Vintorez with the PSO-1, 6B47 with Comtacs, Level IV+ plates. Carries a PMK-4 gas mask and pulls it on when gas drifts near.",
                    vss, P("emr_shirt", "emr_pants", "boots_ru", "6b47hs", spetsMask, "6b45"), sof, 130, 1150, 1.05f, 1.05f, 1.0f, 1.15f, 1.0f, false)));
                Safe(() => RU.Add(Content.Make("SpetsnazVSSAssault", "Spetsnaz VSS Assaulter",
                    "Assault man with the VSS on full auto - quiet, heavy 9x39 bursts - PMK-4 in its pouch, pulled on when the gas comes.",
                    vssA, P("emr_shirt", "emr_pants", "boots_ru", "6b47hs", spetsMask, "6b45"), sof, 135, 1050, 1.1f, 1.1f, 1.05f, 1.2f, 1.0f, false)));
            }

            // L-1 protective suit: rubber texture tinted sage, or plain sage when the texture is missing
            var suitOliveTint = new Color(0.6f, 0.7f, 0.6f);
            // With no AssetLib.Dir, no file load is attempted and suitTex is null.
            Texture2D suitTex = AssetLib.Dir != null ? AssetLib.LoadFile(Path.Combine(AssetLib.Dir, "camo_l1rubber.png"), "camo_l1rubber") : null;
            // With the texture, the material uses the rubber texture multiplied by a tint above 1.
            // Without it, a flat material in suitOliveTint is used.
            var suitMat = suitTex != null ? Mats.Std("mw_l1_rubber", new Color(1.2f, 1.42f, 1.2f), suitTex, 0.5f, 0f) : Mats.Std("mw_l1_sage", suitOliveTint, null, 0.55f, 0f);
            // Region parameters passed to Uniforms.Make for the torso and trouser overlays.
            var toRe = new Uniforms.Region(1.22f, 1.712f, 0.86f, 0.03f, 0.36f);
            var pantsRe = new Uniforms.Region(0.1f, 1.31f, 0.5f, 0.024f, 0.36f);
            // If Uniforms.Make returns null, the same key and material are tried again through
            // Gear.Uniform.
            if (Uniforms.Make("cbrn_top", "L-1 Protective Suit (Top)", "CP_Western_torso011", suitMat, toRe) == null) Gear.Uniform("cbrn_top", "L-1 Protective Suit (Top)", "CP_Western_torso011", suitMat, new int[1], true);
            // Same fallback for the trousers.
            if (Uniforms.Make("cbrn_pants", "L-1 Protective Suit (Trousers)", "CP_Western_pants002", suitMat, pantsRe) == null) Gear.Uniform("cbrn_pants", "L-1 Protective Suit (Trousers)", "CP_Western_pants002", suitMat, new int[1], true);
            // black hood closed over the half-mask
            Gear.Prop("cbrn_hood", "Chem Balaclava (Black)", Landfall.TABS.UnitRig.GearType.Helmet, "head", ChemBalaclava(), new[] { Mats.VC }, -1);
            // collar over the suit top so the neck is covered
            var collarTorso = new MB();
            // A 24-segment cylinder from y 1.585 to 1.81 with radii 0.175 and 0.106, painted in
            // the suit colour so it matches when no texture loaded.
            collarTorso.Paint(suitOliveTint).Cyl(new Vector3(0f, 1.585f, -0.008f), new Vector3(0f, 1.81f, 0.004f), 0.175f, 0.106f, 24, false, false);
            // Registered on the Chest slot, attached to "torso".
            var chemCollar = Gear.Prop("chem_collar", "L-1 Hood Drape", Landfall.TABS.UnitRig.GearType.Chest, "torso", collarTorso, new[] { Mats.VC });
            // NBCD hood, tinted; its material also goes on the collar
            var hoodAccent = Gear.ImportedProp("nbcdhood", "L-1 Hood (NBCD)", helmetSlot, "head", "u_nbcdhood_h", Gear.HeadFit(1.2f));
            // Tint returns at once for a null prop, so this is harmless if the hood import failed.
            Tint(hoodAccent, new Color(1.2f, 1.42f, 1.2f));
            Material hoodMat = null;
            if (hoodAccent != null)
            {
                // Only the first renderer's first material is taken. After Tint that is the tinted
                // copy, not the imported original.
                var r = hoodAccent.GetComponentInChildren<Renderer>(true);
                if (r != null && r.sharedMaterials.Length > 0) hoodMat = r.sharedMaterials[0];
            }
            // Runs only when both the collar and a hood material exist. Otherwise the collar keeps
            // its vertex-colour material.
            if (chemCollar != null && hoodMat != null)
                foreach (var rr in chemCollar.GetComponentsInChildren<Renderer>(true))
                {
                    // Renderer.sharedMaterials returns a copy of the array, so the edited array
                    // has to be assigned back.
                    var mats = rr.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++) mats[i] = hoodMat;
                    rr.sharedMaterials = mats;
                }
            // Same model asset as the standard vest, registered under its own key with a dark
            // tint. ChemKit prefers this key.
            var blackVest = Gear.ImportedProp("6b45blk", "6B45 (Black)", Landfall.TABS.UnitRig.GearType.Chest, "torso", "v_6b45", Gear.ChestFit(1.0f));
            Tint(blackVest, new Color(0.24f, 0.24f, 0.25f));
            var curPack = Gear.ImportedProp("curpack", "Combination Unit Respirator (Navy)", Landfall.TABS.UnitRig.GearType.Chest, "torso", "b_cur", Gear.ChestFit(1.0f));
            Tint(curPack, new Color(0.42f, 0.55f, 0.95f));
            // Flat near-black material for the glove overlay.
            var glovesMat = Mats.Std("mw_rubber_black", new Color(0.07f, 0.07f, 0.075f), null, 0.6f, 0f);
            // Glove overlay limited by XMin = 0.8. If Uniforms.Make returns null, a separate glove
            // mesh is attached on the Gloves slot at "foreL" instead.
            if (Uniforms.Make("cbrn_gloves", "Rubber Gloves (Black)", "CP_Western_torso011", glovesMat, new Uniforms.Region(1.4f, 1.8f, 3.0f, 0.011f, 0.36f) { XMin = 0.8f }) == null)
                Gear.Prop("cbrn_gloves", "Rubber Gloves (Black)", Landfall.TABS.UnitRig.GearType.Gloves, "foreL", Gear.ChemGlove(Pal.C(0x151515)), new[] { Mats.VC }, -1);

            // Grenades lobbed by the CBRN squads: leaking chemical canisters (5 direct damage)
            var cg = new MB();
            // Canister body along z from -0.10 to 0.08.
            cg.Paint(Pal.C(0x4E5536)).Cyl(new Vector3(0f, 0f, -0.10f), new Vector3(0f, 0f, 0.08f), 0.035f, 10);
            // Narrow band, z from -0.02 to 0.02, slightly wider than the body.
            cg.Paint(Pal.C(0xD8C21A)).Cyl(new Vector3(0f, 0f, -0.02f), new Vector3(0f, 0f, 0.02f), 0.037f, 10);
            // Cap from z 0.08 to 0.11 with a smaller radius.
            cg.Paint(Pal.C(0x2A2A2A)).Cyl(new Vector3(0f, 0f, 0.08f), new Vector3(0f, 0f, 0.11f), 0.015f, 8);
            // Must be registered before AddThrower, which looks it up in Content.Ord by this key.
            Content.OrdPrefab("ChemCanister", cg, delegate (Ordnance o)
            {
                // Sets gas on, direct damage 5, vehicle damage 0, gravity 9.8 and a life of 6.
                o.directDamage = 5f; o.vehicleDamage = 0; o.gas = true; o.gravity = 9.8f; o.life = 6f; o.fxSize = 0.40f;
            });

            // Each chemical trooper is built only if its gun asset exists, so zero, one or both
            // may appear.
            if (AssetLib.Has("Groza"))
            {
                var groza = Weapons.Gun(new GunSpec { Key = "Groza", Display = "OTs-14 Groza (9x39)", Sound = "AK12", Projectile = ammo["9x39"],
                    Burst = 3, BurstDelay = 0.075f, Cooldown = 0.55f, Mag = 10, Reload = 2.1f, Spread = 1.1f, Range = 40f, ShootRecoil = 2.0f, TorsoRecoil = 1.2f, Mass = 3.5f, LeftHandZ = 0.12f, Cost = 350 });
                // The gun gets its ChemThrower before the unit is made, so the unit is built with
                // a gun that already carries it.
                AddThrower(groza);
                Safe(() => RU.Add(Content.Make("ChemGroza", "Chemical Trooper (Groza)",
                    "Radiological, chemical and biological defence trooper in a sage-green L-1 protective suit with the hood closed over a PMG-2 mask, a black 6B45 and a respirator pack: OTs-14 Groza, and deadly chemical grenades - anyone caught in the cloud without a mask chokes to death, and some get back up as infected.",
                    groza, ChemKit(chemMask), chem, 115, 900, 1, 1, 1, 1, 1, false)));
            }
            // Same pattern as the Groza: gun, then thrower, then unit.
            if (AssetLib.Has("Bizon"))
            {
                var bizon = Weapons.Gun(new GunSpec { Key = "Bizon", Display = "PP-19 Bizon (64-rd helical mag)", Sound = "SMG", Projectile = ammo["9mm"],
                    Burst = 6, BurstDelay = 0.07f, Cooldown = 0.5f, Mag = 21, Reload = 2.6f, Spread = 1.5f, Range = 34f, ShootRecoil = 1.1f, TorsoRecoil = 0.8f, Mass = 3.0f, LeftHandZ = 0.20f, Cost = 250 });
                AddThrower(bizon);
                Safe(() => RU.Add(Content.Make("ChemBizon", "Chemical Trooper (Bizon)",
                    "CBRN trooper with the PP-19 Bizon and its 64-round helical magazine: sage-green L-1 suit, hood over a PMG-2, black 6B45, respirator pack - lobbing deadly chemical grenades.",
                    bizon, ChemKit(chemMask), chem, 110, 820, 1.05f, 1, 1, 1, 1, false)));
            }

            // Infected: same person, different look and behaviour
            var behav = Prefabs.New("MW_InfectedLook");
            // Both behaviour components sit on one prefab, which is registered as a move and also
            // added as a child of the unit spec.
            behav.AddComponent<InfectedLook>();
            behav.AddComponent<Zombie>();
            // Registered under the id built from "cfg:infectedlook".
            Registry.AddMove(Registry.Id("cfg:infectedlook"), behav);
            // Right is null, so the unit has no weapon. Cost 0, and a speed of 1.35 against the
            // exosuit's 0.80.
            var isp = new UnitSpec { Key = "Infected", Display = "Infected", Desc = "What the chemical agent sometimes leaves behind: rotten green, hands empty, a shambling sprint at the nearest living person - either side - and then it eats them. Only other rotters are safe. Gassed soldiers get back up like this in their own kit.", Right = null, Props = P("emr_shirt", "emr_pants", "boots_ru"),
                Health = 160, Cost = 0, Speed = 1.35f, Anim = 1.4f, Step = 1.1f, Balance = 0.8f, BalanceForce = 1.0f, Icon = AssetLib.Icon("f_gp") };
            isp.Children.Add(behav);
            // Assigned last, so Infected is non-null only if every earlier step in this method
            // succeeded.
            Infected = Units.Make(isp);
        }

        /// <summary>
        /// Builds the CBRN prop list. The hood is left out when "nbcdhood" is not registered,
        /// because P skips null keys, and the vest falls back to the standard "6b45".
        /// </summary>
        private static List<GameObject> ChemKit(string mask)
        {
            string hoodAccent = Gear.Props.ContainsKey("nbcdhood") ? "nbcdhood" : null;
            string vest = Gear.Props.ContainsKey("6b45blk") ? "6b45blk" : "6b45";
            return P(hoodAccent, "cbrn_top", "cbrn_pants", "boots_ru", "cbrn_hood", "chem_collar", mask, vest, "curpack", "cbrn_gloves");
        }

        /// <summary>
        /// Black hood made as one ellipsoid around the head centre, shifted slightly down and
        /// forward, and stretched to 1.30 × HeadR vertically. The two angle ranges limit which part
        /// of the ellipsoid is built.
        /// </summary>
        static MB ChemBalaclava()
        {
            var hb = new MB();
            var hd = Body.HeadC;
            hb.Paint(new Color(0.07f, 0.07f, 0.08f)).Ellipsoid(hd + new Vector3(0, -0.010f, 0.005f), new Vector3(Body.HeadR * 1.04f, Body.HeadR * 1.30f, Body.HeadR * 1.06f), 16, 10, -75, 90, 0, 360);
            return hb;
        }

        /// <summary>
        /// Copies each material that has a "_Color" property, names the copy with a "_tint" suffix
        /// and sets its colour. The source material, which other props may share, is left as it
        /// was.
        /// </summary>
        static void Tint(GameObject prop, Color c)
        {
            if (prop == null) return;
            foreach (var r in prop.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                // Null slots and materials without "_Color" keep their original material. Each
                // renderer gets its own copies, even when the source material is shared.
                for (int i = 0; i < mats.Length; i++) if (mats[i] != null && mats[i].HasProperty("_Color")) { var m = new Material(mats[i]); m.name = mats[i].name + "_tint"; m.color = c; mats[i] = m; }
                r.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Logs and swallows any exception from the action, so the caller carries on.
        /// </summary>
        static void Safe(Action a) { try { a(); } catch (Exception e) { Plugin.Log.LogError("special unit failed: " + e); } }

        /// <summary>
        /// Takes the canister from Content.Ord by key, so it depends on the ChemCanister
        /// registration made earlier in BuildRussian.
        /// </summary>
        static void AddThrower(GameObject gun)
        {
            var c = gun.AddComponent<ChemThrower>();
            c.grenade = Content.Ord["ChemCanister"];
        }

        static readonly Color ExoGreen = Pal.C(0x58613F); // suit panels
        static readonly Color ExoDark = Pal.C(0x25272A);  // motor housings, dark frame
        static readonly Color ExoSteel = Pal.C(0x6C7074); // pistons, brackets
        static readonly Color ExoGlow = new Color(0.35f, 0.85f, 1f);

        /// <summary>
        /// Box stretched between two points: centred at their midpoint, with its local Y axis
        /// turned onto a→b and its height set to the distance. For example, a=(0,0,0) and
        /// b=(0,0.5,0) need no rotation and give a box 0.5 tall centred at y 0.25. Push and Pop
        /// bracket the transform so the calls that follow are not moved.
        /// </summary>
        static void Seg(MB m, Vector3 a, Vector3 b, float w, float d)
        {
            Vector3 axis = b - a;
            Vector3 eu = Quaternion.FromToRotation(Vector3.up, axis.normalized).eulerAngles;
            m.Push().Move((a + b) * 0.5f).Rot(eu.x, eu.y, eu.z).Box(Vector3.zero, new Vector3(w, axis.magnitude, d)).Pop();
        }

        /// <summary>
        /// Leg mesh built on the shinL bounds only.
        /// </summary>
        static MB ExoLeg()
        {
            var m = new MB();
            var b = Body.B("shinL");
            // Mathf.Sign already returns 1 for 0, so a centred shin puts the strut on the +x side.
            float side = Mathf.Sign(b.center.x == 0 ? 1f : b.center.x);
            // The strut sits half the shin width plus 0.035 outward, on the same side as the shin.
            float ox = b.center.x + side * (b.size.x * 0.5f + 0.035f); // just outside the shin/boot
            m.Paint(ExoGreen);
            // Vertical strut from just above the shin bottom to 0.06 past its top.
            Seg(m, new Vector3(ox, b.min.y + 0.02f, b.center.z), new Vector3(ox, b.max.y + 0.06f, b.center.z), 0.05f, 0.08f);
            // Thin piston placed behind the shin centre, at 0.75 of the shin depth.
            m.Paint(ExoSteel).Cyl(new Vector3(b.center.x, b.min.y + 0.15f, b.center.z - b.size.z * 0.75f), new Vector3(b.center.x, b.max.y - 0.04f, b.center.z - b.size.z * 0.75f), 0.016f, 8);
            // Knee motor cylinder across the top of the strut, reaching a little either side of
            // ox.
            m.Paint(ExoDark).Cyl(new Vector3(ox - side * 0.035f, b.max.y + 0.06f, b.center.z), new Vector3(ox + side * 0.04f, b.max.y + 0.06f, b.center.z), 0.055f, 12);
            m.Paint(ExoDark).Box(new Vector3(b.center.x, b.min.y - 0.025f, b.center.z + b.size.z * 0.25f), new Vector3(b.size.x * 1.55f, 0.05f, b.size.z * 2.3f)); // boot sole
            m.Paint(ExoGreen).Box(new Vector3(b.center.x, b.min.y + 0.03f, b.center.z - b.size.z * 0.9f), new Vector3(b.size.x * 1.1f, 0.08f, 0.06f)); // toe shell
            m.Paint(ExoGreen).Box(new Vector3(b.center.x, b.center.y + 0.05f, b.center.z + b.size.z * 0.62f), new Vector3(b.size.x * 1.05f, b.size.y * 0.55f, 0.03f)); // shin panel
            return m;
        }

        /// <summary>
        /// Back frame behind the torso bounds. The loop runs for s = -1 and s = 1, so both sides
        /// get a shoulder, elbow and wrist chain.
        /// </summary>
        static MB ExoFrame()
        {
            var m = new MB();
            var t = Body.B("torso");
            // Puts the frame 0.07 behind the back face of the torso.
            float backZ = t.center.z - t.size.z * 0.5f - 0.07f;
            float dy = t.max.y; // arm-socket height
            m.Paint(ExoDark).Box(new Vector3(0, t.center.y, backZ), new Vector3(0.09f, t.size.y * 1.15f, 0.06f)); // spine girder
            m.Paint(ExoGreen).Box(new Vector3(0, t.center.y - 0.04f, backZ - 0.09f), new Vector3(t.size.x * 0.55f, t.size.y * 0.55f, 0.13f)); // pack block
            m.Paint(ExoGlow).Box(new Vector3(0, t.center.y - 0.04f, backZ - 0.16f), new Vector3(t.size.x * 0.3f, 0.025f, 0.01f)); // indicator
            m.Paint(ExoDark).Box(new Vector3(0, dy + 0.02f, backZ + 0.02f), new Vector3(t.size.x * 1.15f, 0.05f, 0.07f)); // shoulder rail
            for (int s = -1; s <= 1; s += 2)
            {
                var so = new Vector3(s * t.size.x * 0.58f, dy + 0.04f, backZ - 0.02f);
                // The elbow sits 0.34 above the arm-socket height, so the upper segment angles up
                // and outward.
                var el = new Vector3(s * t.size.x * 0.95f, dy + 0.34f, backZ - 0.08f); // elbow floats out
                var wr = new Vector3(s * t.size.x * 1.08f, t.center.y - t.size.y * 0.45f, backZ + 0.02f);
                m.Paint(ExoDark).Sphere(so, 0.06f, 10); // shoulder motor
                m.Paint(ExoGreen); Seg(m, so, el, 0.07f, 0.08f);
                m.Paint(ExoDark).Sphere(el, 0.055f, 10); // elbow motor
                m.Paint(ExoGreen); Seg(m, el, wr, 0.065f, 0.075f);
                m.Paint(ExoSteel).Cyl(so + new Vector3(0, -0.05f, -0.06f), el + new Vector3(0, -0.06f, -0.06f), 0.013f, 6); // upper piston
                m.Paint(ExoDark).Box(wr + new Vector3(0, -0.04f, 0), new Vector3(0.08f, 0.06f, 0.08f)); // wrist
                for (int f = 0; f < 3; f++) // fingers
                {
                    // Offsets of -0.035, 0 and 0.035 for the three fingers. Each tip spreads 1.6
                    // times as far, so the fingers fan out.
                    float spread = (f - 1) * 0.035f;
                    Seg(m, wr + new Vector3(spread, -0.07f, 0.02f), wr + new Vector3(spread * 1.6f, -0.17f, 0.05f), 0.018f, 0.018f);
                }
            }
            return m;
        }

        /// <summary>
        /// Waist housing plus a motor and a side panel on each side of the hip, mirrored through s
        /// = -1 and s = 1.
        /// </summary>
        static MB ExoHip()
        {
            var m = new MB();
            var b = Body.B("hip");
            m.Paint(ExoDark).Box(new Vector3(0, b.center.y, b.center.z), new Vector3(b.size.x * 1.25f, 0.06f, b.size.z * 1.2f)); // waist ring housing
            for (int s = -1; s <= 1; s += 2)
            {
                m.Paint(ExoDark).Cyl(new Vector3(s * b.size.x * 0.55f, b.center.y - 0.05f, b.center.z), new Vector3(s * b.size.x * 0.68f, b.center.y - 0.05f, b.center.z), 0.06f, 12);
                m.Paint(ExoGreen).Box(new Vector3(s * b.size.x * 0.62f, b.center.y - 0.16f, b.center.z), new Vector3(0.05f, 0.2f, 0.09f)); // panel out past the hip
            }
            return m;
        }

        /// <summary>
        /// Sleeve box around the forearm bounds, taller and deeper than the bone, plus a dark strip
        /// 0.7 of the bone height up from the centre.
        /// </summary>
        static MB ExoBracer()
        {
            var m = new MB();
            var b = Body.B("foreL");
            m.Paint(ExoGreen).Box(b.center, new Vector3(b.size.x * 0.75f, b.size.y * 1.25f, b.size.z * 1.25f));
            m.Paint(ExoDark).Box(b.center + new Vector3(0, b.size.y * 0.7f, 0), new Vector3(b.size.x * 0.6f, 0.03f, 0.04f)); // spine strip
            return m;
        }

        static MB ExoShoulder()
        {
            var m = new MB();
            var b = Body.B("armL");
            // Anchors the bar at 0.2 of the arm width in from the upper arm's max-x edge.
            float cx = b.max.x - b.size.x * 0.2f; // top of the upper arm
            // The bar is turned 20° about z inside a Push/Pop pair, so the sleeve cap drawn next
            // is not rotated.
            m.Paint(ExoGreen).Push().Move(new Vector3(cx, b.center.y + b.size.y * 0.3f, b.center.z)).Rot(0, 0, 20f).Box(Vector3.zero, new Vector3(b.size.x * 0.4f, 0.06f, b.size.z * 1.45f)).Pop(); // bar up/outward
            m.Paint(ExoDark).Box(new Vector3(b.center.x, b.center.y, b.center.z), new Vector3(b.size.x * 0.55f, b.size.y * 1.2f, b.size.z * 1.15f)); // armour sleeve cap
            return m;
        }

        /// <summary>
        /// Four tubes in a 2×2 grid around Guns.Bore. The out array receives each tube's offset
        /// from the bore with z set to 0, in order (-,-), (-,+), (+,-), (+,+), where each ± is
        /// 0.0475 (half of pitch 0.095).
        /// </summary>
        static MB QuadLauncherModel(out Vector3[] tubes)
        {
            var m = new MB();
            tubes = new Vector3[4];
            float tubeLen = 0.78f, r = 0.042f, pitch = 0.095f;
            int i = 0;
            for (int cx = 0; cx < 2; cx++)
                for (int cy = 0; cy < 2; cy++)
                {
                    float X = Guns.Bore.x + (cx - 0.5f) * pitch, Y = Guns.Bore.y + (cy - 0.5f) * pitch;
                    // Tube runs from z -0.2 to 0.58.
                    m.Paint(ExoGreen).Cyl(new Vector3(X, Y, -0.2f), new Vector3(X, Y, -0.2f + tubeLen), r, 12);
                    // Dark ring drawn just inside and past the muzzle end of each tube.
                    m.Paint(ExoDark).Cyl(new Vector3(X, Y, -0.2f + tubeLen - 0.01f), new Vector3(X, Y, -0.2f + tubeLen + 0.005f), r * 0.75f, 12);
                    tubes[i++] = new Vector3((cx - 0.5f) * pitch, (cy - 0.5f) * pitch, 0);
                }
            // Breech and collar are each pitch + 2.4r ≈ 0.196 square, which spans the whole tube
            // grid.
            m.Paint(ExoDark).Box(new Vector3(Guns.Bore.x, Guns.Bore.y, 0f), new Vector3(pitch + r * 2.4f, pitch + r * 2.4f, 0.05f)); // rear breech block
            m.Paint(ExoDark).Box(new Vector3(Guns.Bore.x, Guns.Bore.y, 0.42f), new Vector3(pitch + r * 2.4f, pitch + r * 2.4f, 0.05f)); // front collar
            // grip + carry strap so it holds like a rifle
            m.Paint(ExoDark).Box(new Vector3(Guns.Bore.x, Guns.Bore.y - (pitch * 0.5f + r + 0.06f), 0.02f), new Vector3(0.035f, 0.11f, 0.05f));
            m.Paint(ExoSteel).Box(new Vector3(Guns.Bore.x - (pitch * 0.5f + r + 0.03f), Guns.Bore.y + 0.03f, 0.18f), new Vector3(0.03f, 0.04f, 0.12f));
            return m;
        }

        /// <summary>
        /// Registers the exosuit props, the minigun if its asset exists, the rocket ordnance and
        /// the launcher, then makes one unit. Unlike the Russian units, this one is not wrapped in
        /// Safe, so a throw is caught only by Build.
        /// </summary>
        static void BuildExo()
        {
            var ammo = Content.Bullets;
            // Each exo piece goes into its own gear slot, so all five can be worn together.
            Gear.Prop("exo_legs", "XS-1 Exosuit Legs", Landfall.TABS.UnitRig.GearType.Legs, "shinL", ExoLeg(), new[] { Mats.VC });
            Gear.Prop("exo_frame", "XS-1 Exosuit Frame (Power Arms)", Landfall.TABS.UnitRig.GearType.Chest, "torso", ExoFrame(), new[] { Mats.VC });
            Gear.Prop("exo_hip", "XS-1 Exosuit Hip Drive", Landfall.TABS.UnitRig.GearType.Belt, "hip", ExoHip(), new[] { Mats.VC });
            Gear.Prop("exo_bracer", "XS-1 Exosuit Forearm Actuator", Landfall.TABS.UnitRig.GearType.Gloves, "foreL", ExoBracer(), new[] { Mats.VC });
            Gear.Prop("exo_shoulder", "XS-1 Exosuit Shoulder Actuator", Landfall.TABS.UnitRig.GearType.Shoulders, "armL", ExoShoulder(), new[] { Mats.VC });

            // Hand-held M134: high rate, deep mag, heavy recoil, no tripod needed
            GameObject mini = null;
            // If the door-gun asset is missing, mini stays null and the exosuit's right hand is
            // empty.
            if (AssetLib.Has("w_m134door"))
            {
                // Same asset with VehicleAsset set, a spinning barrel part, 16-round bursts 0.03
                // apart and a 180-round magazine.
                mini = Weapons.Gun(new GunSpec { Key = "ExoMinigun", Display = "M134 Minigun (Exosuit, hand-held)", Asset = "w_m134door", VehicleAsset = true,
                    SpinBarrel = "w_m134door_bar", Sound = "M134", SoundOnce = true, Projectile = ammo["762N"],
                    Burst = 16, BurstDelay = 0.03f, Cooldown = 0.9f, Mag = 180, Reload = 4.5f, Spread = 2.4f, Range = 70f, ShootRecoil = 1.2f, TorsoRecoil = 0.8f,
                    Mass = 16f, Hold = 0.65f, Heavy = true, Kick = 0.008f, FixedLeftHand = true, LeftHandZ = 0.15f, Cost = 0 });
            }

            // Rockets for the four-tube launcher
            Content.OrdPrefab("QuadRocket", Content.RocketModel(0.75f, 0.034f, Pal.C(0x50553E), Pal.C(0xC8B040), true), delegate (Ordnance o)
            {
                // Heavy direct, penetration and vehicle values, with a blast radius of 3.6.
                o.directDamage = 320; o.penMM = 300; o.heat = true; o.vehicleDamage = 650;
                o.blastRadius = 3.6f; o.blastDamage = 150; o.blastForce = 10; o.fxSize = 1.15f;
                o.boomSound = "ExplM";
                // Boost for 0.9 at thrust 55, capped at 150, with gravity 1.5.
                o.gravity = 1.5f; o.thrust = 55; o.motorTime = 0.9f; o.maxSpeed = 150;
                o.smoke = .3f; o.smokeSize = .3f; o.life = 5;
            });
            Vector3[] quad;
            // The same call builds the mesh and fills quad with the tube offsets.
            var quadModel = QuadLauncherModel(out quad);
            // Projectile is set to 9mm here, while the launcher config below sets its own rocket
            // visual and speed. Mag 1 with Reload 0 and Cooldown 7.
            var quadSpec = new GunSpec { Key = "XM4Quad", Display = "XM-4 Quad Rocket Launcher", Model = quadModel, Sound = "Rocket",
                Projectile = ammo["9mm"], Burst = 1, Cooldown = 7f, Mag = 1, Reload = 0f, Spread = 1.2f, Range = 85f,
                ShootRecoil = 4f, TorsoRecoil = 2f, Mass = 12f, Heavy = true, LeftHandZ = 0.12f, RightHandZ = 0.02f, Cost = 0 };
            // four-tube rack fires a salvo of four rockets
            var quadLauncher = Weapons.LauncherWeapon(quadSpec, new LauncherCfg { Visual = Content.Ord["QuadRocket"], Speed = 75f,
                Gravity = 1.5f, Sound = "Rocket", Backblast = 0.8f, MinRange = 10,
                Salvo = 4, SalvoDelay = 0.2f, TubeOffsets = quad });

            // The heaviest armour in this class: plate cover 0.88, plate HP 220 and limb value
            // 2.6.
            var US_exo = new ArmorSpec { helmet = 2.8f, helmetCover = 0.8f, plates = 4.5f, plateCover = 0.88f, soft = 2.4f, limbs = 2.6f, blast = 0.5f, plateHP = 220f };
            // TwoHanded is false, so the minigun goes in the right hand and the launcher in the
            // left. Size 1.25 with no random size.
            var exoSpec = new UnitSpec { Key = "ExoProto", Display = "XS-1 Prototype Exosuit", Desc = "US Army prototype powered exoskeleton: carries a hand-held M134 minigun in one hand and an XM-4 four-tube rocket launcher in the other, two extra powered arms on the frame, heavy plates on every limb. Slow, enormous and very hard to stop.",
                Right = mini, Left = quadLauncher, TwoHanded = false, Props = P("ocp_shirt", "ocp_pants", "boots_us", "heavyfast", "gpnvg", "pc_ranger", "exo_legs", "exo_frame", "exo_hip", "exo_bracer", "exo_shoulder", "gloves"),
                Armor = US_exo, Health = 900, Cost = 3800, Mass = 3.0f, Size = 1.25f, SizeRandom = 0f,
                Speed = 0.80f, Anim = 0.85f, Step = 1.2f, Balance = 2.2f, BalanceForce = 1.8f, Icon = AssetLib.Icon("w_m134door") };
            // A null from Units.Make is added here and then removed by Build's RemoveAll.
            US.Add(Units.Make(exoSpec));
        }
    }
}
