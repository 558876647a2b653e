/*
 * Builds the Marine infantry and crew blueprints with their uniforms, imported gear, weapons and
 * armour. It also shows each unit's gas mask when that unit comes near a gas cloud. Build has to
 * run first: it fills All through Add, records in maskable which blueprint names fall back to the
 * M50, and turns off the M50 prop's renderers so the mask starts out hidden. TryMask picks the
 * mask prop for a unit (a Maskable override or m50), checks the distance to the cloud and records
 * the unit's instance ID in masked. It then gives MaskDon.Don a callback that runs ShowMask, which
 * turns on the renderers whose transform name matches the mask and hides the unit's eyes through
 * MaskEyes.Hide.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace ModernWarfare
{
    // US Marines: rifleman, grenadier, automatic rifleman, fire team leader,
    // designated marksman (M39 EMR), scout sniper (M40A5), machine gunner (M240B)
    // and assaultman (Mk 153 SMAW), plus aviator, crew chief and boat crewman.
    // MARPAT woodland uniform, LWH helmet, Scalable Plate Carrier and an M50 gas
    // mask that stays hidden until a gas cloud drifts near.
    public static class Marines
    {
        /// <summary>
        /// Registered infantry blueprints, appended by Add; the crew blueprints are never put in
        /// this list.
        /// </summary>
        public static readonly List<UnitBlueprint> All = new List<UnitBlueprint>();
        public static readonly List<UnitBlueprint> Support = new List<UnitBlueprint>();

        /// <summary>
        /// Goes up by one each time TryMask newly records a unit as masked; nothing here resets it.
        /// </summary>
        public static int MasksOn;
        /// <summary>
        /// Handles set by Build; MG and SMAWGunner are assigned only when the M240 and SMAW assets
        /// exist.
        /// </summary>
        public static UnitBlueprint Rifleman, IAR, Marksman, SMAWGunner, MG, Pilot, DoorGunner, BoatCrew;

        /// <summary>
        /// Blueprint names that TryMask masks with the default m50 when maskOf has no entry for
        /// them; filled by Add and by the crew loop at the end of Build.
        /// </summary>
        private static readonly HashSet<string> maskable = new HashSet<string>();
        /// <summary>
        /// Instance IDs of units already masked, so TryMask runs the don-and-show step once per
        /// unit.
        /// </summary>
        private static readonly HashSet<int> masked = new HashSet<int>();
        /// <summary>
        /// Filled by Maskable; an entry here takes priority over maskable in TryMask.
        /// </summary>
        private static readonly Dictionary<string, string> maskOf = new Dictionary<string, string>(); // bp -> mask prop

        /// <summary>
        /// Keeps only keys present in Gear.Props with a non-null prefab, so null keys and props
        /// that failed to import drop out without error; for example, kit("spcmk", null) yields a
        /// list with no belt.
        /// </summary>
        private static List<GameObject> P(params string[] keys)
        {
            List<GameObject> l = new List<GameObject>();
            foreach (string k in keys)
            {
                GameObject g;
                if (k != null && Gear.Props.TryGetValue(k, out g) && g != null) l.Add(g);
            }
            return l;
        }
        /// <summary>
        /// Returns want only if Gear.Props has it, else fallback, which is not checked here; P
        /// drops it later if it is also absent, so Pick("lwhmarpat", "ach") gives "ach" when the
        /// LWH import failed.
        /// </summary>
        private static string Pick(string want, string fallback)
        {
            return !Gear.Props.ContainsKey(want) ? fallback : want;
        }

        public static void Build()
        {
            // Both core rifle assets are required; without them nothing is built and All, the
            // handles and maskable stay unchanged.
            if (!AssetLib.Has("M27") || !AssetLib.Has("M16A4")) { Plugin.Log.LogWarning("marines: assets missing, skipped"); return; }
            var bullets = Content.Bullets;

            Landfall.TABS.UnitRig.GearType gearHead = Landfall.TABS.UnitRig.GearType.Head, gearTorso = Landfall.TABS.UnitRig.GearType.Torso;
            var mcA = new Uniforms.Region(1.22f, 1.712f, 0.86f, 0.016f, 0.36f);
            var mcB = new Uniforms.Region(0.10f, 1.31f, 0.50f, 0.011f, 0.36f);
            // If Uniforms.Make returns null, Gear.Uniform registers the same key instead, so
            // "marpat_shirt" still exists for kit and P.
            if (Uniforms.Make("marpat_shirt", "MCCUU Blouse (MARPAT Woodland)", "CP_Western_torso011", Gear.MatMARPAT, mcA) == null)
                Gear.Uniform("marpat_shirt", "MCCUU Blouse (MARPAT Woodland)", "CP_Western_torso011", Gear.MatMARPAT, new int[1], true);
            if (Uniforms.Make("marpat_pants", "MCCUU Trousers (MARPAT Woodland)", "CP_Western_pants002", Gear.MatMARPAT, mcB) == null)
                Gear.Uniform("marpat_pants", "MCCUU Trousers (MARPAT Woodland)", "CP_Western_pants002", Gear.MatMARPAT, new int[1], true);
            Gear.Boots("boots_usmc", "USMC Combat Boots (Coyote)", Pal.C(0x7e6a4c));

            Gear.ImportedProp("lwhmarpat", "Lightweight Helmet (MARPAT, ESS)", gearHead, "head", "h_lwhmarpat", Gear.HeadFit(1.04f));
            Gear.ImportedProp("spc", "Scalable Plate Carrier (Rifleman)", gearTorso, "torso", "v_spc", Gear.ChestFit(1.0f));
            Gear.ImportedProp("spc_belt", "SPC Belt Kit", Landfall.TABS.UnitRig.GearType.Belt, "hip", "v_spc_hip", Gear.ChestFit(1.0f));
            Gear.ImportedProp("spcmg", "Scalable Plate Carrier (Machine Gunner)", gearTorso, "torso", "v_spcmg", Gear.ChestFit(1.0f));
            Gear.ImportedProp("spcmg_belt", "SPC Belt Kit (MG)", Landfall.TABS.UnitRig.GearType.Belt, "hip", "v_spcmg_hip", Gear.ChestFit(1.0f));
            Gear.ImportedProp("spcmk", "Scalable Plate Carrier (Marksman)", gearTorso, "torso", "v_spcmk", Gear.ChestFit(1.0f));
            var mask = Gear.ImportedProp("m50", "M50 Gas Mask (Olive)", gearHead, "head", "f_m50", Gear.HeadFit(1.0f));
            // Turns the mask off on the returned prop, including inactive children, so it starts
            // hidden; ShowMask turns the same renderers back on for a single unit.
            if (mask != null) foreach (var r in mask.GetComponentsInChildren<Renderer>(true)) r.enabled = false;

            var Rifle = Weapons.Gun(new GunSpec { Key = "M16A4", Display = "M16A4 (ACOG)", Sound = "M4A1", Projectile = bullets["556"], Burst = 3, BurstDelay = 0.075f, Cooldown = 0.55f, Mag = 10, Reload = 2.3f, Spread = 0.85f, Range = 54f, ShootRecoil = 2.2f, TorsoRecoil = 1.3f, LeftHandZ = 0.26f, Cost = 300 });
            var Grenadier = Weapons.Gun(new GunSpec { Key = "M16A4GL", Asset = "M16A4", Display = "M16A4 + M203", Sound = "M4A1", Projectile = bullets["556"], Burst = 3, BurstDelay = 0.075f, Cooldown = 0.60f, Mag = 10, Reload = 2.4f, Spread = 0.95f, Range = 50f, ShootRecoil = 2.2f, TorsoRecoil = 1.3f, Mass = 7.5f, LeftHandZ = 0.26f, Cost = 450 });
            GameObject nade;
            // The M203 is added only when "40mm" ordnance is registered; otherwise the grenadier
            // keeps just the rifle spec.
            if (Content.Ord.TryGetValue("40mm", out nade)) { var ub = Grenadier.AddComponent<Underbarrel>(); ub.grenade = nade; ub.cooldown = 5.5f; }
            var M27 = Weapons.Gun(new GunSpec { Key = "M27", Display = "M27 IAR (ACOG)", Sound = "HK416", Projectile = bullets["556"], Burst = 3, BurstDelay = 0.070f, Cooldown = 0.45f, Mag = 10, Reload = 2.2f, Spread = 0.80f, Range = 56f, ShootRecoil = 2.0f, TorsoRecoil = 1.2f, LeftHandZ = 0.25f, Cost = 380 });
            // M27 IAR in the automatic-rifleman role: longer bursts, bigger magazine, bipod.
            var AutoRifle = Weapons.Gun(new GunSpec { Key = "M27AR", Asset = "M27", Display = "M27 IAR (Automatic Rifleman)", Sound = "HK416", Projectile = bullets["556"], Burst = 7, BurstDelay = 0.070f, Cooldown = 0.70f, Mag = 22, Reload = 3.2f, Spread = 1.5f, Range = 56f, ShootRecoil = 1.9f, TorsoRecoil = 1.8f, Mass = 7.0f, LeftHandZ = 0.25f, Cost = 520 });
            var bi = AutoRifle.AddComponent<Bipod>(); bi.legZ = 0.38f; bi.legLen = 0.25f;
            // Designated marksman: M39 EMR.
            var Mark = Weapons.Gun(new GunSpec { Key = "M39", Display = "M39 EMR (Leupold)", Sound = "M110", Projectile = bullets["762N"], Burst = 2, BurstDelay = 0.32f, Cooldown = 1.05f, Mag = 20, Reload = 3.0f, Spread = 0.20f, Range = 88f, ShootRecoil = 5.5f, TorsoRecoil = 2.8f, Mass = 7.0f, LeftHandZ = 0.30f, Cost = 520 });
            // Scout sniper: M40A5 bolt-action with its own 7.62 round.
            var Snip = Weapons.Gun(new GunSpec { Key = "M40A5", Display = "M40A5 Sniper Rifle", Sound = "M110", Projectile = Weapons.Bullet("762M118", 210f, 270f, 4f, 5200f, 3.6f, 14f, 6f, new Color(1f, 0.55f, 0.3f), 0.065f, 2), Burst = 1, Cooldown = 2.2f, Mag = 5, Reload = 3.6f, Spread = 0.09f, Range = 120f, ShootRecoil = 8.0f, TorsoRecoil = 3.5f, Mass = 8.0f, Hold = 0.85f, LeftHandZ = 0.36f, Cost = 1000 });
            var MBi = Snip.AddComponent<Bipod>(); MBi.legZ = 0.50f; MBi.legLen = 0.30f; MBi.spreadMul = 0.5f; MBi.recoilMul = 0.4f;
            GameObject M240B = null;
            // The M240B is optional: without its asset M240B stays null and no machine gunner is
            // added.
            if (AssetLib.Has("M240"))
            {
                M240B = Weapons.Gun(new GunSpec { Key = "M240B", Asset = "M240", Display = "M240B", Sound = "M240", Projectile = bullets["762N"], Burst = 7, BurstDelay = 0.080f, Cooldown = 0.80f, Mag = 15, Reload = 6.5f, Spread = 1.9f, Range = 62f, ShootRecoil = 2.6f, TorsoRecoil = 3.0f, Mass = 11.0f, Hold = 0.72f, Heavy = true, Kick = 0.02f, LeftHandZ = 0.32f, Cost = 650 });
                var MGi = M240B.AddComponent<Bipod>(); MGi.legZ = 0.55f; MGi.legLen = 0.30f;
            }
            // Registered before the launcher because LauncherCfg reads Content.Ord["SMAW"]; the
            // rocket prefab is made even when the SMAW asset is missing.
            Content.OrdPrefab("SMAW", Content.RocketModel(0.85f, 0.042f, Pal.C(0x4e5536), Pal.C(0x2e2e28), true), (o) =>
            {
                o.directDamage = 520f; o.penMM = 600f; o.heat = true; o.vehicleDamage = 1150f;
                o.blastRadius = 3.4f; o.blastDamage = 150f; o.blastForce = 10f; o.fxSize = 1.3f; o.boomSound = "ExplM";
            });
            GameObject launcher = null;
            if (AssetLib.Has("SMAW"))
            {
                var smawSpec = new GunSpec { Key = "SMAW", Display = "Mk 153 SMAW (HEAA)", Sound = "RPGLaunch", Projectile = bullets["9mm"], Burst = 1, Cooldown = 6.5f, Mag = 1, Reload = 0f, Spread = 1.0f, Range = 60f, ShootRecoil = 7.0f, TorsoRecoil = 4.0f, Mass = 9.0f, LeftHandZ = 0.2f, RightHandZ = -0.04f, Cost = 700 };
                launcher = Weapons.LauncherWeapon(smawSpec, new LauncherCfg { Visual = Content.Ord["SMAW"], Speed = 75f, Gravity = 3.0f, PreferVehicles = true, Sound = "RPGLaunch", Backblast = 1.2f });
            }

            // armR is the standard rifleman set; armH raises plate cover and soft values, adds
            // limbs and plateHP, and goes to the IAR, team leader and machine gunner.
            var armR = new ArmorSpec { helmet = 1.7f, helmetCover = 0.75f, plates = 3.6f, plateCover = 0.62f, soft = 1.55f, blast = 0.80f };
            var armH = new ArmorSpec { helmet = 1.7f, helmetCover = 0.75f, plates = 3.6f, plateCover = 0.70f, soft = 1.65f, limbs = 1.15f, blast = 0.74f, plateHP = 120f };
            string helm = Pick("lwhmarpat", "ach");
            // When the M50 import failed, face is null and P leaves it out of every kit.
            string face = Gear.Props.ContainsKey("m50") ? "m50" : null; // every Marine carries the gas mask

            // Shared infantry loadout: the vest falls back to "pc_coyote", and a null belt means
            // no belt kit.
            System.Func<string, string, List<GameObject>> kit = (vest, belt) => P("marpat_shirt", "marpat_pants", "boots_usmc", helm, face,
                Pick(vest, "pc_coyote"), belt, "gloves");

            // Add returns its argument, so each handle gets null if Content.Make produced none,
            // and nothing null is added to All or maskable.
            Rifleman = Add(Content.Make("MarineRifleman", "Marine Rifleman", "US Marine: M16A4 with ACOG, three-round bursts. MARPAT woodland, LWH helmet, Scalable Plate Carrier - and an M50 gas mask he pulls on when chemicals or tear gas drift near.", Rifle, kit("spc", "spc_belt"), armR, 110f, 440));
            Add(Content.Make("MarineGrenadier", "Marine Grenadier", "Marine with the M203 40 mm grenade launcher under his M16A4. Carries the M50 mask.", Grenadier, kit("spc", "spc_belt"), armR, 110f, 620));
            IAR = Add(Content.Make("MarineIAR", "Marine Automatic Rifleman", "M27 Infantry Automatic Rifle: long, accurate bursts; settles onto its bipod when he has a target. Carries the M50 mask.", AutoRifle, kit("spcmg", "spcmg_belt"), armH, 120f, 760, 0.95f, 0.95f, 1f, 1.2f, 1.2f));
            Add(Content.Make("MarineTeamLeader", "Marine Fire Team Leader", "Corporal with an M27 IAR on semi-auto bursts: tough, quick, leads the team in. Carries the M50 mask.", M27, kit("spc", "spc_belt"), armH, 130f, 600, 1.05f, 1.05f, 1f, 1.2f, 1f));
            Marksman = Add(Content.Make("MarineMarksman", "Marine Designated Marksman", "M39 Enhanced Marksman Rifle (7.62 NATO) with a Leupold scope - fast, accurate pairs at long range. Carries the M50 mask.", Mark, kit("spcmk", null), armR, 105f, 780));
            Add(Content.Make("MarineSniper", "Marine Scout Sniper", "M40A5 bolt-action sniper rifle: one aimed 7.62 round at a time from far out, steadied on its bipod. Carries the M50 mask.", Snip, kit("spcmk", null), armR, 100f, 1250, 0.95f, 0.95f, 1f, 1.2f, 1.3f));
            // Runs only if the M240 asset produced a weapon; otherwise MG stays null.
            if (M240B != null) MG = Add(Content.Make("MarineMG", "Marine Machine Gunner", "M240B (7.62 NATO): the platoon's base of fire, prone on the bipod. Heavier armour. Carries the M50 mask.", M240B, kit("spcmg", "spcmg_belt"), armH, 125f, 900, 0.85f, 0.9f, 0.95f, 1.3f, 1.4f));
            // launcher is null without the SMAW asset, so no assaultman is registered and
            // SMAWGunner stays null.
            if (launcher != null) SMAWGunner = Add(Content.Make("MarineSMAW", "Marine Assaultman (SMAW)", "Mk 153 SMAW shoulder-launched assault weapon: 83 mm HEAA rockets for armour and bunkers. Carries the M50 mask.", launcher, kit("spc", "spc_belt"), armR, 110f, 950, 0.95f, 0.95f, 1f, 1.2f, 1.2f));

            // Crew are built with Units.Make rather than Add, so they stay out of All; the flight
            // helmet falls back to the infantry helmet key.
            Pilot = Units.Make(new UnitSpec { Key = "MarinePilot", Display = "Marine Aviator", Desc = "USMC helicopter pilot (HGU-56/P).", Right = null,
                Props = P("marpat_shirt", "marpat_pants", "boots_usmc", Pick("hgu56", helm), "gloves"), Health = 100f, Cost = 0, Icon = AssetLib.Icon("h_hgu56") });
            // Crew units do not count toward the battle's win condition.
            Pilot.excludeFromWinCondition = true;
            DoorGunner = Units.Make(new UnitSpec { Key = "MarineDoorGunner", Display = "Marine Crew Chief", Desc = "Venom crew chief on a GAU-17 door gun.", Right = null,
                Props = P("marpat_shirt", "marpat_pants", "boots_usmc", Pick("hgu56g", helm), Pick("spc", "pc_coyote"), "gloves"),
                Health = 120f, Cost = 0, Armor = armR, Icon = AssetLib.Icon("h_hgu56g") });
            DoorGunner.excludeFromWinCondition = true;
            BoatCrew = Units.Make(new UnitSpec { Key = "MarineBoatCrew", Display = "Marine Boat Crewman", Desc = "Small-craft crewman: drives the speedboat or works its guns.", Right = null,
                Props = P("marpat_shirt", "marpat_pants", "boots_usmc", helm, Pick("spc", "pc_coyote"), "gloves"), Health = 115f, Cost = 0, Armor = armR, Icon = AssetLib.Icon("h_lwhmarpat") });
            BoatCrew.excludeFromWinCondition = true;

            // Crew names join maskable so they still get the m50 fallback, skipping any slot that
            // is null.
            foreach (var bp in new[] { Pilot, DoorGunner, BoatCrew }) if (bp != null) maskable.Add(bp.name);
            All.RemoveAll(delegate(UnitBlueprint x) { return x == null; });
            Plugin.Log.LogInfo("marines: " + All.Count + " infantry (mask " + (mask != null ? "M50" : "none") + ")");
        }

        // Registered units fall back to the shared M50; Maskable assigns a
        // specific mask prop to a blueprint.
        private static UnitBlueprint Add(UnitBlueprint b)
        {
            if (b == null) { return null; }
            All.Add(b);
            // Every registered infantry name uses the default m50 unless Maskable maps it to
            // another prop.
            maskable.Add(b.name);
            return b;
        }
        public static void Maskable(UnitBlueprint b, string maskProp)
        {
            // A later call for the same blueprint name replaces the earlier mask prop.
            if (b != null) { maskOf[b.name] = maskProp; }
        }

        // ---- gas mask: shown over the face when a chemical/gas cloud drifts in ----
        public static bool TryMask(Unit u, Vector3 cloud, float radius)
        {
            // Returns true when the unit already is, or now becomes, masked, and false otherwise.
            if (u == null || u.unitBlueprint == null) { return false; }
            string mask;
            // An explicit mask from maskOf wins; only without one does maskable decide whether m50
            // applies.
            if (!maskOf.TryGetValue(u.unitBlueprint.name, out mask))
            {
                if (!maskable.Contains(u.unitBlueprint.name)) { return false; }
                mask = "m50";
            }
            var id = u.GetInstanceID();
            // A unit that is already masked returns true at once, without showing the mask again
            // or counting again.
            if (masked.Contains(id)) { return true; }
            // The reach is the cloud radius plus 14; with radius 6, a unit 19 away is masked and
            // one 21 away is not. A rejected unit is not recorded, so a later call can try it
            // again.
            if ((Targets.Pos(u) - cloud).magnitude > radius + 14f) { return false; }
            masked.Add(id);
            // Past 5000 IDs the whole set is dropped but for this unit, so earlier units can be
            // masked again (and counted again in MasksOn), and Masked(u) reads false for them
            // until then.
            if (masked.Count > 5000) { masked.Clear(); masked.Add(id); }
            // The mask becomes visible only when MaskDon runs this callback; the unit is already
            // recorded as masked before that happens.
            MaskDon.Don(u, () => ShowMask(u, mask));
            MasksOn++;
            return true;
        }
        private static void ShowMask(Unit u, string mask)
        {
            if (u == null) { return; }
            // Matches any transform whose name contains the mask key in any casing, then turns on
            // every renderer under it, inactive ones included.
            foreach (var t in u.GetComponentsInChildren<Transform>(true))
                if (t.name.IndexOf(mask, StringComparison.OrdinalIgnoreCase) >= 0)
                    foreach (var r in t.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
            // Removes the eyes that already exist so the face reads as a sealed mask.
            MaskEyes.Hide(u);
        }
        /// <summary>
        /// Reads the same ID set as TryMask, so it turns false for units dropped when that set is
        /// cleared.
        /// </summary>
        public static bool Masked(Unit u) { return u != null && masked.Contains(u.GetInstanceID()); }
    }
}
