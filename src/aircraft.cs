/*
 * Registers helicopters, strike jets, crew-served machine-gun emplacements, fortifications and
 * barracks as unit blueprints. Build is the entry point and stops unless v_uh60 is loaded. It
 * registers props, weapons, shells and ordnance before the crews and units that name them by key,
 * then builds each aircraft, and finally runs the British, jet and Marine builders, each in its
 * own try. Heli wraps HeliImpl, which fills a MachineSpec from a HeliDef, calls PrepDoorGun before
 * MakeBase and SetupDoorGun after it, then adds the flight component and runs the definition's
 * Post to mount weapons. Failed builds come back null and are filtered out before the lists are
 * logged.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Landfall.TABS;
using UnityEngine;

namespace ModernWarfare
{
    /// <summary>Helicopters, strike jets, machine-gun emplacements with their gunners, fortifications and barracks.
    /// Transports fly to the battlefield, drop their passengers and then circle or leave; gunships and jets attack from the air.</summary>
    public static class Aircraft
    {
        /// <summary>
        /// Set by BuildMarines to the UH1Y blueprint. It stays null when the v_uh1y mesh, the
        /// Marine pilot or the Marine rifleman is missing, or when Heli fails and returns null.
        /// </summary>
        public static UnitBlueprint Venom;
        /// <summary>A placeable piece of terrain. Blocks bullets, never dies and never counts toward a win.</summary>
        static UnitBlueprint Fort(string key, string asset, string display, float scale, int cost)
        {
            // Any exception thrown while building is logged with the key and turns into null, so
            // one broken piece does not stop the rest of Build's fortification list; callers skip
            // the nulls.
            try { return FortImpl(key, asset, display, scale, cost); }
            catch (Exception e) { Plugin.Log.LogError("fort " + key + " failed: " + e); return null; }
        }
        /// <summary>
        /// Builds the fortification without catching errors. Barracks calls this directly inside
        /// its own try block, so a failure there is reported under the barracks key.
        /// </summary>
        static UnitBlueprint FortImpl(string key, string asset, string display, float scale, int cost)
        {
            // Returning null for a missing mesh lets Fort and Barracks treat it exactly like a
            // failed build.
            if (!AssetLib.Has(asset)) return null;
            // The transform from ArmaXf at the requested scale is measured by MeshBounds on the
            // next line, so the bounds are in scaled, transformed space.
            var xf = MachineKit.ArmaXf(asset, scale, 0f);
            var raw = MachineKit.MeshBounds(asset, xf);
            // Centre it horizontally on its origin.
            xf = Matrix4x4.Translate(new Vector3(-raw.center.x, 0f, -raw.center.z)) * xf;
            // Worked example of the recentring above: bounds centred at (0.8, 1.1, -2.0) prepend a
            // move of (-0.8, 0, 2.0), so the footprint centres on the origin while the height set
            // by ArmaXf is kept.
            var spec = new MachineSpec { Key = key, Xf = xf, Mass = 5000f, MeshCollider = true };
            spec.Meshes.Add(new MeshPart(asset, "Body", false));
            // MakeBase turns the spec, with its single non-animated Body mesh, into the object
            // that the unit below uses as its Base.
            var b = MachineKit.MakeBase(spec);
            // Every machine in this class looks up a node named "Base" inside MakeBase's output;
            // FortStatic is attached there, next to whatever components the unit template adds.
            var baseNode = b.transform.FindDeep("Base"); baseNode.gameObject.AddComponent<FortStatic>();
            // Health 99999 and TargetPriority 0.0001 are the extreme values behind the description
            // text; the template and SizeRandom 0 are the same as for the aircraft and
            // emplacements. Cost comes from the caller, from 20 for the helipad to 250 for the
            // watchtower.
            var u = Units.Make(new UnitSpec { Key = key, Display = display, Desc = display + " - placeable cover. Stops bullets, never dies, never counts as a target.",
                Template = "UNIT_SECRET_WITCH_BROOM", Base = b, Health = 99999f, Cost = cost, SizeRandom = 0f, TargetPriority = 0.0001f, Icon = Icon(asset) });
            // With excludeFromWinCondition set, the battle outcome does not wait on fortifications
            // that are still standing.
            u.fistRef = null; u.excludeFromWinCondition = true;
            // Its placement footprint is its own body mesh.
            if (MachineKit.BodyMeshes.TryGetValue(key, out var bm)) R.Set(u, "m_placementMesh", bm);
            return u;
        }

        /// <summary>
        /// Adds British crews, weapons and helicopters to UK. Build calls this only after it has
        /// registered M230 and HellfireLB, which the gunships here mount by key. It returns at once
        /// when British.All is empty, so nothing is built without British infantry.
        /// </summary>
        static void BuildBritish()
        {
            if (British.All.Count == 0) return;
            // B is the shared bullet table; the keys 50HMG and 762N read below must already be in
            // it.
            var B = Content.Bullets;
            // Same values as usArmor in Build; only the door gunner wears it.
            var ukArmor = new ArmorSpec { helmet = 1.7f, helmetCover = 0.75f, plates = 3.6f, plateCover = 0.62f, soft = 1.5f, blast = 0.8f };
            // Crew units cost 0 and are excluded from the win condition through the true argument.
            // The pilot has no weapon and no armour, and both gunship seats take this same pilot.
            var pilot = Crew("UKPilot", "Army Air Corps Pilot", "AAC aviator (HGU-56/P).", null, P("mtp_shirt", "mtp_pants", "boots_uk", "hgu56", "gloves"), 100f, true, null, Icon("h_hgu56"));
            var doorGunner = Crew("UKDoorGunner", "RAF Door Gunner", "Merlin crewman on a pintle L7A2 GPMG.", null, P("mtp_shirt", "mtp_pants", "boots_uk", "hgu56g", "virtus", "gloves"), 120f, true, ukArmor, Icon("h_hgu56g"));
            // These four infantry blueprints fill the transport's cargo seats. A missing key
            // leaves its variable null, and the v_merlin block below is then skipped entirely.
            Units.All.TryGetValue("UKRifleman", out var rifleman);
            Units.All.TryGetValue("UKGPMG", out var gpmg);
            Units.All.TryGetValue("UKNLAW", out var nlaw);
            Units.All.TryGetValue("UKSectionCommander", out var commander);

            // Invisible gun with a 100000-round magazine and zero reload time, like every aircraft
            // gun in this file; the v_wildcat Post mounts it once, on the left muzzle.
            Weapons.Gun(new GunSpec { Key = "M3MHeli", Display = "M3M .50 (Wildcat)", Sound = "M2HB", Invisible = true, Projectile = B["50HMG"], Burst = 6, BurstDelay = 0.06f, Cooldown = 0.5f, Mag = 100000, Reload = 0f, Spread = 1.2f, Range = 140f, ShootRecoil = 0f, TorsoRecoil = 0f, Mass = 4f, Cost = 0 });
            // Mounted only through the v_merlin transport's two DoorGunDef entries, which name it
            // in their Weapon field.
            Weapons.Gun(new GunSpec { Key = "L7Pintle", Display = "L7A2 GPMG (Pintle)", Sound = "M240", Invisible = true, Projectile = B["762N"], Burst = 7, BurstDelay = 0.08f, Cooldown = 0.6f, Mag = 100000, Reload = 0f, Spread = 1.8f, Range = 100f, ShootRecoil = 0f, TorsoRecoil = 0f, Mass = 4f, Cost = 0 });
            // The ordnance prefab is registered under "CRV7" first, because the launcher on the
            // next line reads Content.Ord["CRV7"] for its visual.
            Content.OrdPrefab("CRV7", Content.RocketModel(1.1f, 0.035f, Pal.C(0x50553E), Pal.C(0x8C8C80), true), o => { o.directDamage = 280f; o.penMM = 150f; o.heat = true; o.vehicleDamage = 520f; o.blastRadius = 3.6f; o.blastDamage = 155f; o.blastForce = 10f; o.fxSize = 1.15f; o.boomSound = "ExplM"; o.gravity = 1.2f; o.thrust = 75f; o.motorTime = 1.1f; o.maxSpeed = 200f; o.smoke = 0.3f; o.smokeSize = 0.3f; o.life = 5f; });
            // Launcher with speed 110, gravity 1.2 and MinRange 15; the ApacheAH1 definition
            // mounts it on both rocket muzzles by the key "CRV7LB".
            Weapons.LauncherWeapon(new GunSpec { Key = "CRV7LB", Display = "CRV7 Rocket Pod", Sound = "Rocket", Invisible = true, Projectile = B["9mm"], Burst = 1, Cooldown = 0.55f, Mag = 100000, Reload = 0f, Spread = 0.5f, Range = 130f, ShootRecoil = 0f, TorsoRecoil = 0f, Mass = 4f, Cost = 0 },
                new LauncherCfg { Visual = Content.Ord["CRV7"], Speed = 110f, Gravity = 1.2f, Sound = "Rocket", Backblast = 0f, MinRange = 15f });

            // Built only when the v_ah1baf mesh is loaded; otherwise no entry is added to UK for
            // it.
            if (AssetLib.Has("v_ah1baf"))
            {
                // The same scale feeds ArmaXf here and HeliDef.Scale below, so every point
                // measured with this xf lines up with the mesh that HeliImpl builds with the same
                // transform.
                var scale = 1.2f;
                var xf = MachineKit.ArmaXf("v_ah1baf", scale, 0f);
                // Chin gun point chain: traverse axis, elevation axis, muzzle and breech, each
                // read from a named model point through xf. Each later call passes the point
                // before it, or one unit ahead of it for the muzzle, as its last argument.
                var trav = MachineKit.Pt("v_ah1baf", "mem_main_trav_axis", xf, Vector3.zero);
                var elev = MachineKit.Pt("v_ah1baf", "mem_main_elev_axis", xf, trav);
                var muzzle = MachineKit.Pt("v_ah1baf", "mem_usti_hlavne", xf, elev + Vector3.forward);
                var breech = MachineKit.Pt("v_ah1baf", "mem_konec_hlavne", xf, elev);
                // The sight parts have no named pivots, so the centres of their transformed mesh
                // bounds serve as pivots.
                var tadsYaw = MachineKit.MeshBounds("v_ah1baf_ty", xf);
                var tadsBall = MachineKit.MeshBounds("v_ah1baf_tp", xf);
                // Reads a named point plus an offset given in model space, so the offset is scaled
                // along with the model. It returns Vector3.zero when the model or the point is
                // missing, which puts that muzzle empty at the base origin.
                Func<string, Vector3, Vector3> pt = (n, off) =>
                {
                    var mm = AssetLib.Load("v_ah1baf");
                    if (mm == null || !mm.HasPt(n)) return Vector3.zero;
                    return xf.MultiplyPoint3x4(mm.Pts[n] + off);
                };
                // Sixteen of the model's own missile meshes, slid along z so their average sits on
                // mem_missile_1; the stores and turret parts are appended after them.
                var extra = new List<MeshPart>(Hellfires("v_ah1baf", 16, xf, "mem_missile_1"));
                extra.Add(new MeshPart("v_ah1baf_stores", "Stores", false));
                // ChinYaw pivots at the traverse point and ChinGun at the elevation point.
                // ChinGunshipImpl later parents ChinGun under ChinYaw, so the gun elevates inside
                // the turning carrier.
                extra.Add(new MeshPart("v_ah1baf_gy", "ChinYaw", true) { PivotAt = trav });
                extra.Add(new MeshPart("v_ah1baf_gp", "ChinGun", true) { PivotAt = elev });
                extra.Add(new MeshPart("v_ah1baf_ty", "TadsYaw", true) { PivotAt = tadsYaw.center });
                extra.Add(new MeshPart("v_ah1baf_tp", "TadsBall", true) { PivotAt = tadsBall.center });
                // Heli returns null on failure; the null is added here and removed by the
                // RemoveAll at the end of this method.
                UK.Add(Heli(new HeliDef
                {
                    Key = "ApacheAH1", Display = "Apache AH1 (AAC)", Asset = "v_ah1baf", Scale = scale, Mode = "attack",
                    Desc = "Army Air Corps Apache: the gunner works the 30mm M230 chin gun, CRV7 rockets go in on gun runs and Hellfires reach out for armour. Hangs back and snipes; pops flares against heat-seekers.",
                    Seats = new[] { S("seat_pilot_0", null, false), S("seat_gunner_0", null, false) },
                    Riders = new[] { pilot, pilot },
                    Health = 3200f, Cost = 9000, Flares = true, Sniper = true, Loop = "HeliAH64", Engine = "HeliAH64Engine",
                    MainPivot = "mem_velka_osa", TailPivot = "mem_mala_osa", CruiseAlt = 18f, Speed = 28f, Orbit = 34f, PilotSeats = 2,
                    ExtraMeshes = extra,
                    Empties = new List<EmptySpec>
                    {
                        new EmptySpec("ChinMuzzle", "ChinGun", muzzle, (muzzle - breech).sqrMagnitude > 0.0001f ? (muzzle - breech).normalized : Vector3.forward),
                        new EmptySpec("MuzzleRocketL", null, pt("mem_rocket_1", new Vector3(0f, -0.15f, -1f)), Vector3.forward),
                        new EmptySpec("MuzzleRocketR", null, pt("mem_rocket_2", new Vector3(0f, -0.15f, -1f)), Vector3.forward),
                        new EmptySpec("MuzzleATGML", null, pt("mem_missile_1", new Vector3(0f, -0.25f, -1f)), Vector3.forward),
                        new EmptySpec("MuzzleATGMR", null, pt("mem_missile_2", new Vector3(0f, -0.25f, -1f)), Vector3.forward),
                    },
                    Post = (g, hf) => ChinGunship(g, hf, "M230", "", "CRV7LB", "HellfireLB"),
                }));
            }
            // Same pattern for v_wildcat, but without chin turret parts, so a custom Post mounts
            // the weapons instead of ChinGunship.
            if (AssetLib.Has("v_wildcat"))
            {
                // As above, one scale drives both xf and HeliDef.Scale so the muzzle points match
                // the built mesh.
                var scale = 1.2f;
                var xf = MachineKit.ArmaXf("v_wildcat", scale, 0f);
                // Same point reader as in the block above, bound to this asset and transform, with
                // the same Vector3.zero result for a missing point.
                Func<string, Vector3, Vector3> pt = (n, off) =>
                {
                    var mm = AssetLib.Load("v_wildcat");
                    if (mm == null || !mm.HasPt(n)) return Vector3.zero;
                    return xf.MultiplyPoint3x4(mm.Pts[n] + off);
                };
                UK.Add(Heli(new HeliDef
                {
                    Key = "WildcatAH1", Display = "Wildcat AH1", Asset = "v_wildcat", Scale = scale, Mode = "attack",
                    Desc = "Battlefield reconnaissance helicopter armed for the job: eight Hellfires for armour and a pintle M3M .50 that rakes infantry on its runs. Lighter and faster than the Apache.",
                    Seats = new[] { S("seat_pilot_0", null, false), S("seat_gunner_0", null, false) },
                    Riders = new[] { pilot, pilot },
                    Health = 2200f, Cost = 6500, Flares = true, Sniper = true, Loop = "HeliUH60", Engine = "HeliUH60Engine",
                    MainPivot = "mem_velka_osa", TailPivot = "mem_mala_osa", CruiseAlt = 18f, Speed = 32f, Orbit = 32f, PilotSeats = 2,
                    ExtraMeshes = Hellfires("v_wildcat", 8, xf, "mem_missile_1"),
                    Empties = new List<EmptySpec>
                    {
                        new EmptySpec("MuzzleGunL", null, pt("mem_muzzle_1", Vector3.zero), Vector3.forward),
                        new EmptySpec("MuzzleATGML", null, pt("mem_missile_1", new Vector3(0f, -0.2f, -1f)), Vector3.forward),
                        new EmptySpec("MuzzleATGMR", null, pt("mem_missile_2", new Vector3(0f, -0.2f, -1f)), Vector3.forward),
                    },
                    Post = (g, hf) =>
                    {
                        // Post runs inside HeliImpl after MakeBase and after the HeliFlight
                        // component is added, so FindDeep finds the muzzle empties listed in
                        // Empties and hf is ready to receive the guns.
                        var bas = g.transform.FindDeep("Base");
                        // Only the left gun and both missile slots are filled; gunR, rockL and
                        // rockR stay unset for this aircraft.
                        hf.gunL = Mounted(bas, "M3MHeli", g.transform.FindDeep("MuzzleGunL"));
                        hf.atgmL = Mounted(bas, "HellfireLB", g.transform.FindDeep("MuzzleATGML"));
                        hf.atgmR = Mounted(bas, "HellfireLB", g.transform.FindDeep("MuzzleATGMR"));
                    },
                }));
            }
            // The transport needs its mesh and all four infantry blueprints, because its Riders
            // array names them by seat position.
            if (AssetLib.Has("v_merlin") && rifleman != null && gpmg != null && nlaw != null && commander != null)
            {
                // Twelve seats and twelve riders line up by index: 0-1 pilots, 2-3 the door
                // gunners serving g2 and g3 through their Seat numbers, 4-11 the eight passengers
                // from PassengerFrom 4. The ramp gun meshes are static parts rather than a
                // DoorGunDef.
                UK.Add(Heli(new HeliDef
                {
                    Key = "MerlinHC3", Display = "Merlin HC3 (Air Assault)", Asset = "v_merlin", Scale = 1.15f, Mode = "transport", Exit = "circle", Exclude = true,
                    Desc = "RAF support helicopter: eight soldiers of 16 Air Assault fast-rope from the side door and the ramp, then the Merlin circles while its three crewmen work their GPMGs from the doors and the ramp.",
                    DoorGuns = new[]
                    {
                        new DoorGunDef { Part = "g2", Seat = 2, Weapon = "L7Pintle", YawPt = "mem_l7a2_2_osaveze", PitchPt = "mem_l7a2_2_osahlavne", MuzzlePt = "mem_l7a2_2_usti_hlavne" },
                        new DoorGunDef { Part = "g3", Seat = 3, Weapon = "L7Pintle", YawPt = "mem_l7a2_3_osaveze", PitchPt = "mem_l7a2_3_osahlavne", MuzzlePt = "mem_l7a2_3_usti_hlavne" },
                    },
                    Seats = new[]
                    {
                        S("seat_pilot_0", null, false), S("seat_gunner_0", null, false), S("seat_gunner_2", null, true), S("seat_gunner_3", null, true),
                        S("seat_cargo_1", null, true), S("seat_cargo_4", null, true), S("seat_cargo_9", null, true), S("seat_cargo_14", null, true),
                        S("seat_cargo_16", null, true), S("seat_cargo_18", null, true), S("seat_cargo_10", null, true), S("seat_cargo_12", null, true),
                    },
                    Riders = new[] { pilot, pilot, doorGunner, doorGunner, commander, rifleman, gpmg, rifleman, nlaw, rifleman, rifleman, gpmg },
                    PilotSeats = 2, PassengerFrom = 4, PassengerCount = 8,
                    ExtraMeshes = new List<MeshPart> { new MeshPart("v_merlin_g1y", "RampGunMount", false), new MeshPart("v_merlin_g1p", "RampGun", false) },
                    Ropes = new[] { new Vector3(-1.66f, 2.5f, 0.9f), new Vector3(-1.66f, 2.5f, 0.25f), new Vector3(0.55f, 1.6f, 6.7f), new Vector3(-0.55f, 1.6f, 6.7f) },
                    Health = 3400f, Cost = 8800, Loop = "HeliUH60", Engine = "HeliUH60Engine", MainPivot = "mem_velka_osa", TailPivot = "mem_mala_osa",
                    CruiseAlt = 19f, Speed = 26f, DropAlt = 11f, Orbit = 38f, Standoff = 34f,
                }));
            }
            // Dropping the nulls from failed Heli calls keeps UK free of them and makes the logged
            // count match what was built.
            UK.RemoveAll(x => x == null);
            Plugin.Log.LogInfo("british aircraft: " + UK.Count);
        }

        /// <summary>The asset's own Hellfire meshes, moved along so their average sits on the rail point.</summary>
        static List<MeshPart> Hellfires(string asset, int count, Matrix4x4 xf, string railPt)
        {
            var list = new List<MeshPart>();
            // m may be null; it is only read for the rail point below.
            var m = AssetLib.Load(asset);
            // First pass: average the z of the bounds centres of every mesh named asset_hf0 up to
            // asset_hf(count-1) that exists. They are measured with the identity matrix, so the
            // average is in model space like the rail point.
            float sumZ = 0f; int found = 0;
            for (int i = 0; i < count; i++)
            {
                var name = asset + "_hf" + i;
                if (AssetLib.Has(name)) { sumZ += MachineKit.MeshBounds(name, Matrix4x4.identity).center.z; found++; }
            }
            // With no missile meshes at all the result is an empty list, which callers append to
            // or use as it is.
            if (found == 0) return list;
            sumZ /= found;
            // The shift is the rail z minus the average z, or zero when the model or rail point is
            // missing. Example: centres at -1.0 and -1.4 average -1.2, so a rail point at z -0.9
            // gives a shift of 0.3.
            float shift = m != null && m.HasPt(railPt) ? m.Pts[railPt].z - sumZ : 0f;
            for (int i = 0; i < count; i++)
            {
                var name = asset + "_hf" + i;
                // Second pass: each mesh found becomes a static part AGMi. Its transform moves it
                // by the shift in model space before xf applies, so the missiles keep their
                // spacing and move as one group.
                if (AssetLib.Has(name))
                    list.Add(new MeshPart(name, "AGM" + i, false) { Xf = xf * Matrix4x4.Translate(new Vector3(0f, 0f, shift)) });
            }
            return list;
        }
        /// <summary>
        /// Collects the named gear props from Gear.Props in order, skipping keys that are
        /// unregistered or null; the result may be empty. The props must be registered before the
        /// call, which is why Build registers the helmets and gun bags first.
        /// </summary>
        static List<GameObject> P(params string[] keys)
        {
            var list = new List<GameObject>();
            foreach (var k in keys)
                if (Gear.Props.TryGetValue(k, out var prop) && prop != null) list.Add(prop);
            return list;
        }
        /// <summary>
        /// Returns the icon for the first key that AssetLib.Icon finds, so later keys act as
        /// fallbacks, as in Icon("h_hgu56m", "h_hgu56"). Gives null when no key matches or none is
        /// given.
        /// </summary>
        static Sprite Icon(params string[] keys)
        {
            foreach (var k in keys)
            {
                var icon = AssetLib.Icon(k);
                if (icon != null) return icon;
            }
            return null;
        }

        /// <summary>
        /// Everything below depends on the imported meshes, so the v_uh60 check gates the whole
        /// method, including the British, jet and Marine builders it calls near the end.
        /// </summary>
        public static void Build()
        {
            if (!AssetLib.Has("v_uh60")) { Plugin.Log.LogWarning("aircraft: imported meshes missing, skipped"); return; }
            var B = Content.Bullets;
            // default(GearType) is the enum's zero value and serves as the helmets' slot; the gun
            // bags use Torso.
            var headSlot = default(Landfall.TABS.UnitRig.GearType);
            var torsoSlot = Landfall.TABS.UnitRig.GearType.Torso;
            // Registers the helmet and gun-bag props under short keys. The P calls for crews and
            // the gunner units below look them up by these keys, so this must run first.
            Gear.ImportedProp("hgu56", "HGU-56/P Flight Helmet (Visor)", headSlot, "head", "h_hgu56", Gear.HeadFit(1.04f));
            Gear.ImportedProp("hgu56g", "HGU-56/P Flight Helmet", headSlot, "head", "h_hgu56g", Gear.HeadFit(1.04f));
            Gear.ImportedProp("hgu56m", "HGU-56/P (Shark Mask)", headSlot, "head", "h_hgu56m", Gear.HeadFit(1.04f));
            Gear.ImportedProp("zsh7", "ZSh-7 Flight Helmet", headSlot, "head", "h_zsh7", Gear.HeadFit(1.04f));
            Gear.ImportedProp("m240bag", "M240 Gun Bag", torsoSlot, "torso", "b_m240bag", Gear.ChestFit(1f));
            Gear.ImportedProp("kordbag", "Kord Gun Bag", torsoSlot, "torso", "b_kordbag", Gear.ChestFit(1f));

            // The "Hydra" ordnance prefab comes before the HydraLB launcher that reads
            // Content.Ord["Hydra"]; BuildA10 later checks for the same key.
            Content.OrdPrefab("Hydra", Content.RocketModel(1.05f, 0.035f, Pal.C(0x4B4F3A), Pal.C(0x8C8C80), true), o => { o.directDamage = 260f; o.penMM = 120f; o.heat = true; o.vehicleDamage = 500f; o.blastRadius = 3.6f; o.blastDamage = 150f; o.blastForce = 10f; o.fxSize = 1.15f; o.boomSound = "ExplM"; o.gravity = 1.5f; o.thrust = 60f; o.motorTime = 1.1f; o.maxSpeed = 170f; o.smoke = 0.3f; o.smokeSize = 0.3f; o.life = 5f; });
            // Registers the "Silent" sound before the three guns below that name it (M134LB,
            // M134Pintle and M197).
            Sounds.Synthetic("Silent", new[] { new float[256] }, 0f, 5f, 2);
            // Mounted twice by the AH6 Post. That helicopter's definition also sets GunLoop
            // "M134Loop" on its flight component.
            Weapons.Gun(new GunSpec { Key = "M134LB", Display = "M134 Minigun (AH-6)", Sound = "Silent", SoundOnce = true, Invisible = true, Projectile = B["coaxN"], Burst = 12, BurstDelay = 0.025f, Cooldown = 0.3f, Mag = 100000, Reload = 0f, Spread = 1.6f, Range = 100f, ShootRecoil = 0f, TorsoRecoil = 0f, Mass = 4f, Smoke = 0.35f, Flash = 1.5f, Cost = 0 });
            Weapons.LauncherWeapon(new GunSpec { Key = "HydraLB", Display = "Hydra 70 Rocket Pod", Sound = "Rocket", Invisible = true, Projectile = B["9mm"], Burst = 1, Cooldown = 0.6f, Mag = 100000, Reload = 0f, Spread = 0.6f, Range = 120f, ShootRecoil = 0f, TorsoRecoil = 0f, Mass = 4f, Cost = 0 },
                new LauncherCfg { Visual = Content.Ord["Hydra"], Speed = 95f, Gravity = 1.5f, Sound = "Rocket", Backblast = 0f, MinRange = 15f });
            // Unlike the invisible pintle guns, this one has an asset (w_m134door), a 1000-round
            // magazine, recoil and Heavy set.
            Weapons.Gun(new GunSpec { Key = "M134Door", Display = "M134D Door Gun", Asset = "w_m134door", VehicleAsset = true, Sound = "M134", SoundOnce = true, Projectile = B["coaxN"], Burst = 14, BurstDelay = 0.03f, Cooldown = 0.85f, Mag = 1000, Reload = 0f, Spread = 2.8f, Range = 85f, ShootRecoil = 1f, TorsoRecoil = 0.5f, Mass = 12f, Hold = 0.6f, Heavy = true, Kick = 0.01f, Cost = 0 });
            Weapons.Gun(new GunSpec { Key = "M134Pintle", Display = "M134 Door Gun (Pintle)", Sound = "Silent", SoundOnce = true, Invisible = true, Projectile = B["coaxN"], Burst = 8, BurstDelay = 0.035f, Cooldown = 0.3f, Mag = 100000, Reload = 0f, Spread = 2f, Range = 110f, ShootRecoil = 0f, TorsoRecoil = 0f, Mass = 4f, Smoke = 0.3f, Flash = 1.3f, Cost = 0 });
            Weapons.Gun(new GunSpec { Key = "PKTPintle", Display = "PKT Door Gun (Pintle)", Sound = "PKM", Invisible = true, Projectile = B["762R"], Burst = 6, BurstDelay = 0.09f, Cooldown = 0.62f, Mag = 100000, Reload = 0f, Spread = 1.8f, Range = 100f, ShootRecoil = 0f, TorsoRecoil = 0f, Mass = 4f, Cost = 0 });
            // The tripod guns have real magazines and reloads (100 rounds with reload 5 here, 50
            // with 5.5 for the Kord), unlike the aircraft guns with 100000 rounds and no reload.
            Weapons.Gun(new GunSpec { Key = "M240Static", Display = "M240B (Tripod)", Sound = "M240", Invisible = true, Projectile = B["762N"], Burst = 7, BurstDelay = 0.08f, Cooldown = 0.7f, Mag = 100, Reload = 5f, Spread = 1.1f, Range = 78f, ShootRecoil = 0f, TorsoRecoil = 0f, Mass = 10f, Cost = 0 });
            Weapons.Gun(new GunSpec { Key = "KordStatic", Display = "Kord 12.7mm (6U16)", Sound = "Kord", Invisible = true, Projectile = B["127"], Burst = 5, BurstDelay = 0.11f, Cooldown = 0.85f, Mag = 50, Reload = 5.5f, Spread = 0.9f, Range = 92f, ShootRecoil = 0f, TorsoRecoil = 0f, Mass = 20f, Cost = 0 });
            // The only weapon kept in a variable in this group: the M240Gunner unit below carries
            // it as his own rifle.
            var m4eo = Weapons.Gun(new GunSpec { Key = "M4EO", Display = "M4A1 Carbine (EOTech)", Sound = "M4A1", Model = Guns.M4A1(), Projectile = B["556"], Burst = 3, BurstDelay = 0.075f, Cooldown = 0.55f, Mag = 10, Reload = 2.4f, Spread = 1.2f, Range = 46f, ShootRecoil = 2.5f, TorsoRecoil = 1.5f, Cost = 300 });
            // Custom shell projectiles; the chin guns and the MI24's fixed guns take these instead
            // of entries from Content.Bullets.
            var shell30x113 = Weapons.Bullet("30x113", 140f, 260f, 3f, 5000f, 6.5f, 40f, 110f, new Color(1f, 0.55f, 0.25f), 0.1f, 1);
            var shell30x165 = Weapons.Bullet("30x165", 150f, 280f, 3f, 5500f, 6.8f, 45f, 120f, new Color(0.45f, 1f, 0.35f), 0.1f, 1);
            // Chin gun for both the AH64 and the British ApacheAH1; ChinGunship looks it up by
            // this key.
            Weapons.Gun(new GunSpec { Key = "M230", Display = "M230 30mm Chain Gun", Sound = "M230", SoundOnce = true, Invisible = true, Projectile = shell30x113, Burst = 5, BurstDelay = 0.1f, Cooldown = 0.75f, Mag = 100000, Reload = 0f, Spread = 1.2f, Range = 200f, ShootRecoil = 0f, TorsoRecoil = 0f, Mass = 4f, Flash = 1.6f, Cost = 0 });
            var shell20x102 = Weapons.Bullet("20x102", 110f, 270f, 3f, 4000f, 6f, 30f, 80f, new Color(1f, 0.55f, 0.25f), 0.09f, 1);
            // HEShell.Make is applied to each shell once it exists. The 20x102 shell is created
            // after the M230 but before the M197 that fires it.
            HEShell.Make(shell30x113, 2f, 55f, 0.6f);
            HEShell.Make(shell30x165, 2.1f, 60f, 0.65f);
            HEShell.Make(shell20x102, 1.4f, 38f, 0.45f);
            // Fires the 20x102 shell; only the AH1Z's ChinGunship names this key.
            Weapons.Gun(new GunSpec { Key = "M197", Display = "M197 20mm Gatling", Sound = "Silent", SoundOnce = true, Invisible = true, Projectile = shell20x102, Burst = 12, BurstDelay = 0.03f, Cooldown = 0.45f, Mag = 100000, Reload = 0f, Spread = 1.4f, Range = 200f, ShootRecoil = 0f, TorsoRecoil = 0f, Mass = 4f, Flash = 1.4f, Cost = 0 });
            // The MI24's Post mounts this twice, once per side muzzle.
            Weapons.Gun(new GunSpec { Key = "GSh30", Display = "GSh-30K Twin 30mm", Sound = "Cannon30", Invisible = true, Projectile = shell30x165, Burst = 4, BurstDelay = 0.035f, Cooldown = 0.55f, Mag = 100000, Reload = 0f, Spread = 1f, Range = 110f, ShootRecoil = 0f, TorsoRecoil = 0f, Mass = 4f, Flash = 1.8f, Cost = 0 });
            // The S8, Hellfire and Ataka ordnance prefabs come before their launchers, which read
            // them from Content.Ord. The two missiles use Command guidance and turn rate 32.
            Content.OrdPrefab("S8", Content.RocketModel(1.5f, 0.04f, Pal.C(0x6B6B60), Pal.C(0x3A3A34), true), o => { o.directDamage = 300f; o.penMM = 400f; o.heat = true; o.vehicleDamage = 600f; o.blastRadius = 3.8f; o.blastDamage = 170f; o.blastForce = 10f; o.fxSize = 1.2f; o.boomSound = "ExplM"; o.gravity = 1.5f; o.thrust = 60f; o.motorTime = 1.1f; o.maxSpeed = 170f; o.smoke = 0.3f; o.smokeSize = 0.35f; o.life = 5f; });
            Content.OrdPrefab("Hellfire", Content.RocketModel(1.6f, 0.09f, Pal.Olive, Pal.C(0x50503E), true), o => { o.directDamage = 800f; o.penMM = 900f; o.heat = true; o.tandem = true; o.vehicleDamage = 2300f; o.blastRadius = 3.6f; o.blastDamage = 260f; o.blastForce = 12f; o.fxSize = 1.8f; o.boomSound = "ExplL"; o.guide = Ordnance.Guide.Command; o.turnRate = 32f; o.thrust = 45f; o.motorTime = 4f; o.maxSpeed = 90f; o.smoke = 0.25f; o.smokeSize = 0.45f; o.life = 12f; });
            Content.OrdPrefab("Ataka", Content.RocketModel(1.8f, 0.065f, Pal.RuGreen, Pal.C(0x3E4436), true), o => { o.directDamage = 800f; o.penMM = 800f; o.heat = true; o.tandem = true; o.vehicleDamage = 2100f; o.blastRadius = 3.4f; o.blastDamage = 240f; o.blastForce = 12f; o.fxSize = 1.7f; o.boomSound = "ExplL"; o.guide = Ordnance.Guide.Command; o.turnRate = 32f; o.thrust = 45f; o.motorTime = 4f; o.maxSpeed = 85f; o.smoke = 0.25f; o.smokeSize = 0.45f; o.life = 12f; });
            Weapons.LauncherWeapon(new GunSpec { Key = "S8LB", Display = "B-8V20 S-8 Rocket Pod", Sound = "Rocket", Invisible = true, Projectile = B["9mm"], Burst = 1, Cooldown = 0.6f, Mag = 100000, Reload = 0f, Spread = 0.7f, Range = 120f, ShootRecoil = 0f, TorsoRecoil = 0f, Mass = 4f, Cost = 0 },
                new LauncherCfg { Visual = Content.Ord["S8"], Speed = 95f, Gravity = 1.5f, Sound = "Rocket", Backblast = 0f, MinRange = 15f });
            // A guided launcher with PreferVehicles, cooldown 1 and MinRange 25. HellfireLB is
            // mounted by the US gunships, by the British ones built later in BuildBritish, and by
            // the v_wildcat; AtakaLB only by the MI24.
            Weapons.LauncherWeapon(new GunSpec { Key = "HellfireLB", Display = "AGM-114 Hellfire", Sound = "TOWLaunch", Invisible = true, Projectile = B["9mm"], Burst = 1, Cooldown = 1f, Mag = 100000, Reload = 0f, Spread = 0.2f, Range = 170f, ShootRecoil = 0f, TorsoRecoil = 0f, Mass = 4f, Cost = 0 },
                new LauncherCfg { Visual = Content.Ord["Hellfire"], Speed = 40f, Gravity = 0.5f, Guided = true, PreferVehicles = true, Sound = "TOWLaunch", Backblast = 0f, MinRange = 25f });
            Weapons.LauncherWeapon(new GunSpec { Key = "AtakaLB", Display = "9M120 Ataka", Sound = "TOWLaunch", Invisible = true, Projectile = B["9mm"], Burst = 1, Cooldown = 1f, Mag = 100000, Reload = 0f, Spread = 0.2f, Range = 170f, ShootRecoil = 0f, TorsoRecoil = 0f, Mass = 4f, Cost = 0 },
                new LauncherCfg { Visual = Content.Ord["Ataka"], Speed = 40f, Gravity = 0.5f, Guided = true, PreferVehicles = true, Sound = "TOWLaunch", Backblast = 0f, MinRange = 25f });

            // These lookups can fail and leave null: pkm arms the PKM door gunner, ak74 the
            // paratrooper and the Kord gunner, and m4 the cavalry rifleman.
            Weapons.All.TryGetValue("PKM", out var pkm);
            Weapons.All.TryGetValue("AK74M", out var ak74);
            Weapons.All.TryGetValue("M4A1", out var m4);
            // ruArmor differs from usArmor only in helmetCover (0.8 against 0.75).
            var usArmor = new ArmorSpec { helmet = 1.7f, helmetCover = 0.75f, plates = 3.6f, plateCover = 0.62f, soft = 1.5f, blast = 0.8f };
            var ruArmor = new ArmorSpec { helmet = 1.7f, helmetCover = 0.8f, plates = 3.6f, plateCover = 0.62f, soft = 1.5f, blast = 0.8f };

            // Crews and passengers.
            var usPilot = Crew("USHeliPilot", "Army Aviator", "UH-60 / Little Bird pilot (HGU-56/P).", null, P("ocp_shirt", "ocp_pants", "boots_us", "hgu56", "gloves"), 100f, true, null, Icon("h_hgu56"));
            // Only door gunners and passengers get armour; pilots have none. The US pilot fills
            // both front seats of the AH6, MH6 and UH60.
            var usGunner = Crew("USDoorGunner", "Door Gunner", "Crew chief on the Black Hawk's pintle M134 (HGU-56/P).", null, P("ocp_shirt", "ocp_pants", "boots_us", "hgu56g", "pc_coyote", "gloves"), 120f, true, usArmor, Icon("h_hgu56g"));
            var ruPilot = Crew("RUHeliPilot", "Russian Helicopter Pilot", "Mi-8 pilot (ZSh-7).", null, P("emr_shirt", "emr_pants", "boots_ru", "zsh7"), 100f, true, null, Icon("h_zsh7"));
            // Registered for its key but not kept in a variable; the MI8 definition seats the PKT
            // gunner instead.
            Crew("RUDoorGunner", "Mi-8 Door Gunner", "PKM door gunner.", pkm, P("emr_shirt", "emr_pants", "boots_ru", "6b47hs", "6b45mg"), 120f, true, ruArmor, Icon("PKM"));
            var apachePilot = Crew("USApachePilot", "AH-64 Pilot", "Apache aviator: HGU-56/P, visor down, black face mask with a shark mouth.", null, P("ocp_shirt", "ocp_pants", "boots_us", "hgu56m", "gloves"), 100f, true, null, Icon("h_hgu56m", "h_hgu56"));
            var pktGunner = Crew("RUDoorGunnerPKT", "Mi-8 PKT Gunner", "Mans one of the Hip's pintle-mounted PKTs.", null, P("emr_shirt", "emr_pants", "boots_ru", "6b47hs", "6b45mg"), 120f, true, ruArmor, Icon("PKM"));
            // specOps may be null; it fills the four cargo seats of the MH6.
            Units.All.TryGetValue("SpecOps", out var specOps);
            // The air-assault passengers are built here so the transport definitions can place
            // them in cargo seats.
            var cav = Content.Make("CavRifleman", "1st Cavalry Rifleman", "1st Cavalry Division air-assault rifleman: M4A1 (ACOG), ACH, plate frame. Rides in on the UH-60.", m4,
                P("ocp_shirt", "ocp_pants", "boots_us", "ach", "pc_coyote", "pc_coyote_belt"), usArmor, 110f, 450, 1f, 1f, 1f, 1f, 1f, false);
            var vdv = Content.Make("VDVTrooper", "VDV Paratrooper", "Airborne Forces trooper: AK-74M (Kobra), 6B47 with Comtacs, 6B45, EMR. Rappels in from the Mi-8.", ak74,
                P("emr_shirt", "emr_pants", "boots_ru", "6b47hs", "6b45"), ruArmor, 115f, 480, 1.05f, 1f, 1f, 1f, 1f, false);
            // Besides riding in the transports, both passenger types are listed in Vehicles.US and
            // Vehicles.RU.
            Vehicles.US.Add(cav);
            Vehicles.RU.Add(vdv);

            // AH-6M Little Bird: two miniguns and two rocket pods on the outboard rails.
            var lbScale = 1.35f;
            var lbXf = MachineKit.ArmaXf("v_ah6", lbScale, 0f);
            // Gun and rocket muzzle points are given in model space and transformed here; the pod
            // positions stay in model space because they feed the pod transforms below.
            var lbGunL = lbXf.MultiplyPoint3x4(new Vector3(1.02f, -0.485f, -0.98f));
            var lbGunR = lbXf.MultiplyPoint3x4(new Vector3(-1.02f, -0.485f, -0.98f));
            var lbPodL = new Vector3(1.42f, -0.56f, -0.47f);
            var lbPodR = new Vector3(-1.42f, -0.56f, -0.47f);
            var lbRocketL = lbXf.MultiplyPoint3x4(new Vector3(1.42f, -0.56f, -1.25f));
            var lbRocketR = lbXf.MultiplyPoint3x4(new Vector3(-1.42f, -0.56f, -1.25f));
            // A hand-written box for the pod mesh. Only its centre is used, so the pod's centre,
            // not its origin, is placed at the mount point.
            var podBounds = new Bounds(new Vector3(0f, -0.125f, 0.1f), new Vector3(0.26f, 0.25f, 1.68f));
            // Read right to left on a vertex: move by -podBounds.center, scale by 0.88, move to
            // the pod point, then apply the helicopter transform. The box centre (0, -0.125, 0.1)
            // thus lands exactly at lbXf applied to (1.42, -0.56, -0.47).
            var podXfL = lbXf * Matrix4x4.Translate(lbPodL) * Matrix4x4.Scale(Vector3.one * 0.88f) * Matrix4x4.Translate(-podBounds.center);
            var podXfR = lbXf * Matrix4x4.Translate(lbPodR) * Matrix4x4.Scale(Vector3.one * 0.88f) * Matrix4x4.Translate(-podBounds.center);
            // No chin turret, so guns and rockets are mounted by the AH6's own Post. The barrel
            // meshes are animated parts pivoting at their bounds centres so they can spin.
            US.Add(Heli(new HeliDef
            {
                Key = "AH6", Display = "AH-6M Little Bird", Asset = "v_ah6", Scale = lbScale, Mode = "attack",
                Desc = "160th SOAR gunship: twin M134 miniguns and two M260 Hydra pods. Dives in with its nose on the target - both miniguns going, rockets in pairs - then breaks off and comes round again. If both pilots die, or the airframe is shot up, it goes down.",
                Seats = new[] { S("seat_pilot_0", null, false), S("seat_gunner_0", null, false) },
                Riders = new[] { usPilot, usPilot },
                Health = 1100f, Cost = 3500, GunLoop = "M134Loop", Loop = "HeliLB", Engine = "HeliLBEngine",
                MainPivot = "mem_main_rotor_center", TailPivot = "mem_tail_rotor_center", CruiseAlt = 16f, Speed = 26f, Orbit = 30f, PilotSeats = 2,
                ExtraMeshes = new List<MeshPart>
                {
                    new MeshPart("w_m260", "PodL", false) { Xf = podXfL },
                    new MeshPart("w_m260", "PodR", false) { Xf = podXfR },
                    new MeshPart("v_ah6_bl", "BarrelL", true) { PivotAt = MachineKit.MeshBounds("v_ah6_bl", lbXf).center },
                    new MeshPart("v_ah6_br", "BarrelR", true) { PivotAt = MachineKit.MeshBounds("v_ah6_br", lbXf).center },
                },
                Empties = new List<EmptySpec>
                {
                    new EmptySpec("MuzzleGunL", null, lbGunL, Vector3.forward),
                    new EmptySpec("MuzzleGunR", null, lbGunR, Vector3.forward),
                    new EmptySpec("MuzzleRocketL", null, lbRocketL, Vector3.forward),
                    new EmptySpec("MuzzleRocketR", null, lbRocketR, Vector3.forward),
                },
                Post = (g, hf) =>
                {
                    // Each Mounted call adds a MountedGun on Base aimed through the named muzzle
                    // empty and stores it in the matching hf slot.
                    var bas = g.transform.FindDeep("Base");
                    hf.gunL = Mounted(bas, "M134LB", g.transform.FindDeep("MuzzleGunL"));
                    hf.gunR = Mounted(bas, "M134LB", g.transform.FindDeep("MuzzleGunR"));
                    hf.rockL = Mounted(bas, "HydraLB", g.transform.FindDeep("MuzzleRocketL"));
                    hf.rockR = Mounted(bas, "HydraLB", g.transform.FindDeep("MuzzleRocketR"));
                    // Each barrel mesh spins about its forward axis and is linked to the
                    // MountedGun on the same side; the false flag is the one ChinGunship also
                    // passes for a separate barrel mesh.
                    GatlingSpin.Add(bas.gameObject, g.transform.FindDeep("BarrelL"), Vector3.forward, hf.gunL, false);
                    GatlingSpin.Add(bas.gameObject, g.transform.FindDeep("BarrelR"), Vector3.forward, hf.gunR, false);
                },
            }));
            // Six seats: two pilots, then four passengers from index 2 with fixed left and right
            // facings, so HeliImpl never reads seatf points for them. Rope origins come from named
            // model points rather than fixed vectors, and Exit is "leave" instead of the
            // transports' "circle".
            US.Add(Heli(new HeliDef
            {
                Key = "MH6", Display = "MH-6M Little Bird (Assault)", Asset = "v_mh6", Scale = lbScale, Mode = "transport", Exit = "leave", Exclude = true,
                Desc = "Four Spec Ops operators ride the outboard benches, fast-rope onto the objective, then the bird peels off.",
                Seats = new[]
                {
                    S("seat_pilot_0", null, false), S("seat_gunner_0", null, false),
                    S("seat_cargo_0", Vector3.left, true), S("seat_cargo_1", Vector3.right, true),
                    S("seat_cargo_4", Vector3.left, true), S("seat_cargo_5", Vector3.right, true),
                },
                Riders = new[] { usPilot, usPilot, specOps, specOps, specOps, specOps },
                PilotSeats = 2, PassengerFrom = 2, PassengerCount = 4,
                RopePts = new[] { "mem_ropeoriginleft", "mem_ropeoriginright" },
                Health = 900f, Cost = 6800, Loop = "HeliLB", Engine = "HeliLBEngine",
                MainPivot = "mem_main_rotor_center", TailPivot = "mem_tail_rotor_center", CruiseAlt = 15f, Speed = 28f, DropAlt = 8f, Standoff = 30f,
            }));
            // Door gun g1 serves seat 3 and g2 seat 2, the two seat_gunner entries; SetupDoorGun
            // rewrites the poses of those indices. Seats 4-11 hold the eight passengers, matching
            // PassengerFrom 4 and PassengerCount 8.
            US.Add(Heli(new HeliDef
            {
                Key = "UH60", Display = "UH-60M Black Hawk", Asset = "v_uh60", Scale = 1.25f, Mode = "transport", Exit = "circle", Exclude = true,
                Desc = "Air assault: eight 1st Cavalry riflemen rappel in on four ropes, then the Black Hawk orbits the LZ while both door gunners swing their pintle M134s onto targets.",
                DoorGuns = new[]
                {
                    new DoorGunDef { Part = "g1", Seat = 3, Weapon = "M134Pintle", Loop = "M134Loop", YawPt = "mem_osaveze", PitchPt = "mem_osahlavne", MuzzlePt = "mem_muzzle_1", HandL = "mem_gunner_1_hand_l_axis", HandR = "mem_gunner_1_hand_r_axis" },
                    new DoorGunDef { Part = "g2", Seat = 2, Weapon = "M134Pintle", Loop = "M134Loop", YawPt = "mem_osaveze_1", PitchPt = "mem_osahlavne_1", MuzzlePt = "mem_muzzle_2", HandL = "mem_gunner_2_hand_l_axis", HandR = "mem_gunner_2_hand_r_axis" },
                },
                Seats = new[]
                {
                    S("seat_pilot_0", null, false), S("seat_gunner_0", null, false), S("seat_gunner_1", null, true), S("seat_gunner_2", null, true),
                    S("seat_cargo_4", null, true), S("seat_cargo_5", null, true), S("seat_cargo_6", null, true), S("seat_cargo_7", null, true),
                    S("seat_cargo_8", null, true), S("seat_cargo_9", null, true), S("seat_cargo_10", null, true), S("seat_cargo_11", null, true),
                },
                Riders = new[] { usPilot, usPilot, usGunner, usGunner, cav, cav, cav, cav, cav, cav, cav, cav },
                PilotSeats = 2, PassengerFrom = 4, PassengerCount = 8,
                Ropes = new[] { new Vector3(1.55f, 0.2f, -2f), new Vector3(-1.55f, 0.2f, -2f), new Vector3(1.55f, 0.2f, -1.15f), new Vector3(-1.55f, 0.2f, -1.15f) },
                Health = 2600f, Cost = 8000, Loop = "HeliUH60", Engine = "HeliUH60Engine", MainPivot = "mem_velka_osa", TailPivot = "mem_mala_osa",
                CruiseAlt = 18f, Speed = 26f, DropAlt = 11f, Orbit = 36f, Standoff = 34f,
            }));
            // The second gun is marked Rear, so SetupDoorGun gives it an aft arc. Only two rope
            // points are given, both on the +x side at x 1.35.
            RU.Add(Heli(new HeliDef
            {
                Key = "MI8", Display = "Mi-8MT Hip (VDV)", Asset = "v_mi8", Scale = 1.2f, Mode = "transport", Exit = "circle", Exclude = true,
                Desc = "Eight VDV paratroopers rappel from the side door, then the Hip circles while its door gunner and tail gunner work their PKTs.",
                DoorGuns = new[]
                {
                    new DoorGunDef { Part = "g1", Seat = 2, Weapon = "PKTPintle", YawPt = "mem_osaveze", PitchPt = "mem_osahlavne", MuzzlePt = "mem_muzzle_1" },
                    new DoorGunDef { Part = "g2", Seat = 3, Weapon = "PKTPintle", YawPt = "mem_osaveze2", PitchPt = "mem_osahlavne2", MuzzlePt = "mem_muzzle_2", Rear = true },
                },
                Seats = new[]
                {
                    S("seat_pilot_0", null, false), S("seat_gunner_0", null, false), S("seat_gunner_1", null, true), S("seat_gunner_2", null, true),
                    S("seat_cargo_1", null, true), S("seat_cargo_2", null, true), S("seat_cargo_3", null, true), S("seat_cargo_4", null, true),
                    S("seat_cargo_5", null, true), S("seat_cargo_6", null, true), S("seat_cargo_7", null, true), S("seat_cargo_8", null, true),
                },
                Riders = new[] { ruPilot, ruPilot, pktGunner, pktGunner, vdv, vdv, vdv, vdv, vdv, vdv, vdv, vdv },
                PilotSeats = 2, PassengerFrom = 4, PassengerCount = 8,
                Ropes = new[] { new Vector3(1.35f, 0.3f, -3.35f), new Vector3(1.35f, 0.3f, -2.9f) },
                Health = 3000f, Cost = 8000, Loop = "HeliMi8", Engine = "HeliMi8Engine", MainPivot = "mem_velka_osa", TailPivot = "mem_mala_osa",
                CruiseAlt = 18f, Speed = 24f, DropAlt = 11f, Orbit = 38f, Standoff = 34f,
            }));

            // The chin gun's traverse and elevation share one pivot, the centre of the yaw mesh's
            // bounds; muzzle and breech fall back to points one unit ahead of that pivot and at
            // the pivot itself.
            if (AssetLib.Has("v_ah64"))
            {
                var scale = 1.2f;
                var xf = MachineKit.ArmaXf("v_ah64", scale, 0f);
                // Rail and pod positions in model space. They place the pod and rail meshes and,
                // offset down and back, the rocket and missile muzzles.
                var railL = new Vector3(1.67f, 1.19f, -1.81f);
                var railR = new Vector3(-1.7f, 1.19f, -1.81f);
                var podL = new Vector3(2.63f, 1.19f, -1.81f);
                var podR = new Vector3(-2.66f, 1.19f, -1.81f);
                var chinYaw = MachineKit.MeshBounds("v_ah64_gy", xf);
                var tadsYaw = MachineKit.MeshBounds("v_ah64_ty", xf);
                var tadsBall = MachineKit.MeshBounds("v_ah64_tp", xf);
                var pivot = chinYaw.center;
                var muzzle = MachineKit.Pt("v_ah64", "mem_machinegun", xf, pivot + Vector3.forward);
                var breech = MachineKit.Pt("v_ah64", "mem_machinegun_end", xf, pivot);
                // The two w_m299 rails make HeliImpl add four w_hellfire meshes to each, if that
                // mesh is loaded. ChinGunship mounts M230, HydraLB and HellfireLB with an empty
                // loop sound.
                US.Add(Heli(new HeliDef
                {
                    Key = "AH64", Display = "AH-64D Apache", Asset = "v_ah64", Scale = scale, Mode = "attack",
                    Desc = "Attack helicopter: the gunner works the 30mm M230 chin gun on anything in front, Hydra rockets go in on gun runs and Hellfires reach out for armour. Pops flares when a heat-seeker comes for it.",
                    Seats = new[] { S("seat_pilot_0", null, false), S("seat_gunner_0", null, false) },
                    Riders = new[] { apachePilot, apachePilot },
                    Health = 3200f, Cost = 9000, Flares = true, Sniper = true, Loop = "HeliAH64", Engine = "HeliAH64Engine",
                    MainPivot = "mem_velka_osa", TailPivot = "mem_mala_osa", CruiseAlt = 18f, Speed = 28f, Orbit = 34f, PilotSeats = 2,
                    ExtraMeshes = new List<MeshPart>
                    {
                        new MeshPart("w_m261", "PodL", false) { Xf = xf * Matrix4x4.Translate(podL) },
                        new MeshPart("w_m261", "PodR", false) { Xf = xf * Matrix4x4.Translate(podR) },
                        new MeshPart("w_m299", "RailL", false) { Xf = xf * Matrix4x4.Translate(railL) },
                        new MeshPart("w_m299", "RailR", false) { Xf = xf * Matrix4x4.Translate(railR) },
                        new MeshPart("v_ah64_gy", "ChinYaw", true) { PivotAt = pivot },
                        new MeshPart("v_ah64_gp", "ChinGun", true) { PivotAt = pivot },
                        new MeshPart("v_ah64_ty", "TadsYaw", true) { PivotAt = tadsYaw.center },
                        new MeshPart("v_ah64_tp", "TadsBall", true) { PivotAt = tadsBall.center },
                    },
                    Empties = new List<EmptySpec>
                    {
                        new EmptySpec("ChinMuzzle", "ChinGun", muzzle, (muzzle - breech).sqrMagnitude > 0.0001f ? (muzzle - breech).normalized : Vector3.forward),
                        new EmptySpec("MuzzleRocketL", null, xf.MultiplyPoint3x4(podL + new Vector3(0f, -0.2f, -1.2f)), Vector3.forward),
                        new EmptySpec("MuzzleRocketR", null, xf.MultiplyPoint3x4(podR + new Vector3(0f, -0.2f, -1.2f)), Vector3.forward),
                        new EmptySpec("MuzzleATGML", null, xf.MultiplyPoint3x4(railL + new Vector3(0f, -0.3f, -1.1f)), Vector3.forward),
                        new EmptySpec("MuzzleATGMR", null, xf.MultiplyPoint3x4(railR + new Vector3(0f, -0.3f, -1.1f)), Vector3.forward),
                    },
                    Post = (g, hf) => ChinGunship(g, hf, "M230", "", "HydraLB", "HellfireLB"),
                }));
            }
            // Unlike the AH64, the gun pivot comes from a named axis point, with the yaw bounds
            // centre as fallback, and a separate ChinBarrels mesh lets ChinGunship spin just the
            // barrels.
            if (AssetLib.Has("v_ah1z"))
            {
                var scale = 1.2f;
                var xf = MachineKit.ArmaXf("v_ah1z", scale, 0f);
                var podL = new Vector3(1.32f, 1.1f, 0.56f);
                var podR = new Vector3(-1.32f, 1.1f, 0.56f);
                var railL = new Vector3(1.95f, 1.18f, 0.56f);
                var railR = new Vector3(-1.95f, 1.18f, 0.56f);
                var chinYaw = MachineKit.MeshBounds("v_ah1z_gy", xf);
                var tadsYaw = MachineKit.MeshBounds("v_ah1z_ty", xf);
                var tadsBall = MachineKit.MeshBounds("v_ah1z_tp", xf);
                var pivot = MachineKit.Pt("v_ah1z", "mem_gun_axis", xf, chinYaw.center);
                // The muzzle fallback is 1.5 units ahead of the pivot and the breech fallback is
                // the pivot, so the bore still points forward when both gun points are missing.
                var muzzle = MachineKit.Pt("v_ah1z", "mem_machinegun", xf, pivot + Vector3.forward * 1.5f);
                var breech = MachineKit.Pt("v_ah1z", "mem_machinegun_end", xf, pivot);
                // Naval is passed on to HeliFlight; "CIWSLoop" becomes the loop sound of the M197
                // chin gun through ChinGunship.
                US.Add(Heli(new HeliDef
                {
                    Key = "AH1Z", Display = "AH-1Z Viper", Asset = "v_ah1z", Scale = scale, Mode = "attack",
                    Desc = "Marine attack helicopter: hangs back and snipes - Hellfires at armour, the 20mm M197 chin gatling and Hydra rockets at everything else. Pops flares against heat-seekers. Flies from a ship: when it's out of missiles and rockets it heads out to the destroyer offshore, lands on the stern pad to rearm, and comes back.",
                    Seats = new[] { S("seat_pilot_0", null, false), S("seat_gunner_0", null, false) },
                    Riders = new[] { apachePilot, apachePilot },
                    Health = 2800f, Cost = 8000, Flares = true, Sniper = true, Naval = true, Loop = "HeliAH64", Engine = "HeliAH64Engine",
                    MainPivot = "mem_rotor_center", TailPivot = "mem_rotor_02_center", CruiseAlt = 18f, Speed = 30f, Orbit = 34f, PilotSeats = 2,
                    ExtraMeshes = new List<MeshPart>
                    {
                        new MeshPart("w_m261", "PodL", false) { Xf = xf * Matrix4x4.Translate(podL) },
                        new MeshPart("w_m261", "PodR", false) { Xf = xf * Matrix4x4.Translate(podR) },
                        new MeshPart("w_m299", "RailL", false) { Xf = xf * Matrix4x4.Translate(railL) },
                        new MeshPart("w_m299", "RailR", false) { Xf = xf * Matrix4x4.Translate(railR) },
                        new MeshPart("v_ah1z_gy", "ChinYaw", true) { PivotAt = pivot },
                        new MeshPart("v_ah1z_gp", "ChinGun", true) { PivotAt = pivot },
                        new MeshPart("v_ah1z_gb", "ChinBarrels", true) { PivotAt = MachineKit.MeshBounds("v_ah1z_gb", xf).center },
                        new MeshPart("v_ah1z_ty", "TadsYaw", true) { PivotAt = tadsYaw.center },
                        new MeshPart("v_ah1z_tp", "TadsBall", true) { PivotAt = tadsBall.center },
                    },
                    Empties = new List<EmptySpec>
                    {
                        new EmptySpec("ChinMuzzle", "ChinGun", muzzle, (muzzle - breech).sqrMagnitude > 0.0001f ? (muzzle - breech).normalized : Vector3.forward),
                        new EmptySpec("MuzzleRocketL", null, xf.MultiplyPoint3x4(podL + new Vector3(0f, -0.2f, -1.2f)), Vector3.forward),
                        new EmptySpec("MuzzleRocketR", null, xf.MultiplyPoint3x4(podR + new Vector3(0f, -0.2f, -1.2f)), Vector3.forward),
                        new EmptySpec("MuzzleATGML", null, xf.MultiplyPoint3x4(railL + new Vector3(0f, -0.3f, -1.1f)), Vector3.forward),
                        new EmptySpec("MuzzleATGMR", null, xf.MultiplyPoint3x4(railR + new Vector3(0f, -0.3f, -1.1f)), Vector3.forward),
                    },
                    Post = (g, hf) => ChinGunship(g, hf, "M197", "CIWSLoop", "HydraLB", "HellfireLB"),
                }));
            }
            // Four static w_b8v20 pods and two wingtip missile meshes. Only the middle pods get
            // rocket muzzles; the inner pods have none.
            if (AssetLib.Has("v_mi24"))
            {
                var scale = 1.15f;
                var xf = MachineKit.ArmaXf("v_mi24", scale, 0f);
                // Left and right positions are not mirror images (x 1.55 against -1.76, y 1.43
                // against 1.35), so each side is listed separately.
                var podInL = new Vector3(1.55f, 1.43f, 0.91f);
                var podInR = new Vector3(-1.76f, 1.35f, 0.91f);
                var podMidL = new Vector3(2.13f, 1.28f, 0.91f);
                var podMidR = new Vector3(-2.34f, 1.2f, 0.91f);
                var atakaL = new Vector3(3.02f, 0.73f, 0.91f);
                var atakaR = new Vector3(-3.23f, 0.65f, 0.91f);
                // Its Post fills all six weapon slots: twin fixed GSh30 guns, S8LB on the middle
                // pods and AtakaLB at the wingtips. There is no ChinGunship call, so no slewing
                // turret is created.
                RU.Add(Heli(new HeliDef
                {
                    Key = "MI24", Display = "Mi-24P Hind", Asset = "v_mi24", Scale = scale, Mode = "attack",
                    Desc = "The flying tank: dives in with the twin 30mm GSh-30K and salvoes of S-8 rockets, and fires Ataka missiles at armour from the wingtips. Pops flares against heat-seekers.",
                    Seats = new[] { S("seat_pilot_0", null, false), S("seat_gunner_0", null, false) },
                    Riders = new[] { ruPilot, ruPilot },
                    Health = 3600f, Cost = 8500, Flares = true, Sniper = true, Loop = "HeliMi8", Engine = "HeliMi8Engine",
                    MainPivot = "mem_velka_osa", TailPivot = "mem_mala_osa", CruiseAlt = 19f, Speed = 30f, Orbit = 38f, PilotSeats = 2,
                    ExtraMeshes = new List<MeshPart>
                    {
                        new MeshPart("w_b8v20", "PodInL", false) { Xf = xf * Matrix4x4.Translate(podInL) },
                        new MeshPart("w_b8v20", "PodInR", false) { Xf = xf * Matrix4x4.Translate(podInR) },
                        new MeshPart("w_b8v20", "PodMidL", false) { Xf = xf * Matrix4x4.Translate(podMidL) },
                        new MeshPart("w_b8v20", "PodMidR", false) { Xf = xf * Matrix4x4.Translate(podMidR) },
                        new MeshPart("w_ataka", "AtakaL_AGM_x2", false) { Xf = xf * Matrix4x4.Translate(atakaL) },
                        new MeshPart("w_ataka", "AtakaR_AGM_x2", false) { Xf = xf * Matrix4x4.Translate(atakaR) },
                    },
                    Empties = new List<EmptySpec>
                    {
                        new EmptySpec("MuzzleGunL", null, MachineKit.Pt("v_mi24", "mem_muzzle_1", xf, xf.MultiplyPoint3x4(new Vector3(-0.656f, 0.813f, -5.874f))), Vector3.forward),
                        new EmptySpec("MuzzleGunR", null, MachineKit.Pt("v_mi24", "mem_muzzle_2", xf, xf.MultiplyPoint3x4(new Vector3(-0.656f, 0.752f, -5.874f))), Vector3.forward),
                        new EmptySpec("MuzzleRocketL", null, xf.MultiplyPoint3x4(podMidL + new Vector3(0f, -0.3f, -1.15f)), Vector3.forward),
                        new EmptySpec("MuzzleRocketR", null, xf.MultiplyPoint3x4(podMidR + new Vector3(0f, -0.3f, -1.15f)), Vector3.forward),
                        new EmptySpec("MuzzleATGML", null, xf.MultiplyPoint3x4(atakaL + new Vector3(0f, 0.04f, -1.1f)), Vector3.forward),
                        new EmptySpec("MuzzleATGMR", null, xf.MultiplyPoint3x4(atakaR + new Vector3(0f, 0.04f, -1.1f)), Vector3.forward),
                    },
                    Post = (g, hf) =>
                    {
                        var bas = g.transform.FindDeep("Base");
                        // Both guns use the weapon key GSh30 registered in Build, which is
                        // separate from the "GSh30" ordnance prefab that BuildSu25 creates for its
                        // cannon.
                        hf.gunL = Mounted(bas, "GSh30", g.transform.FindDeep("MuzzleGunL"));
                        hf.gunR = Mounted(bas, "GSh30", g.transform.FindDeep("MuzzleGunR"));
                        hf.rockL = Mounted(bas, "S8LB", g.transform.FindDeep("MuzzleRocketL"));
                        hf.rockR = Mounted(bas, "S8LB", g.transform.FindDeep("MuzzleRocketR"));
                        hf.atgmL = Mounted(bas, "AtakaLB", g.transform.FindDeep("MuzzleATGML"));
                        hf.atgmR = Mounted(bas, "AtakaLB", g.transform.FindDeep("MuzzleATGMR"));
                    },
                }));
            }

            // Each sub-builder runs in its own try, so an exception in one is logged and the
            // others still run. BuildMarines comes last because it looks up the AH1Z built above.
            try { BuildBritish(); } catch (Exception e) { Plugin.Log.LogError("british aircraft failed: " + e); }
            try { BuildA10(usArmor); } catch (Exception e) { Plugin.Log.LogError("A-10 failed: " + e); }
            try { BuildSu25(); } catch (Exception e) { Plugin.Log.LogError("Su-25 failed: " + e); }
            try { BuildMarines(); } catch (Exception e) { Plugin.Log.LogError("marine aviation failed: " + e); }

            // M240B on the M122 tripod: the gun sits on the tripod's top, scaled up a little.
            var tripodXf = MachineKit.ArmaXf("s_m122", 1.15f, 0f);
            // The top of the tripod mesh in transformed space; the gun sits 0.07 above it and 0.12
            // forward.
            var tripodTop = MachineKit.MeshBounds("s_m122", tripodXf).max.y;
            var gunAt = new Vector3(0f, tripodTop + 0.07f, 0.12f);
            var m240 = AssetLib.Load("M240");
            // Muzzle and rear points of the M240 model, with hard-coded fallbacks when the model
            // or a point is missing; m240Back keeps only z.
            var m240Muzzle = m240 != null ? m240.Pt("muzzle", new Vector3(0f, 0f, 0.81f)) : new Vector3(0f, 0f, 0.81f);
            var m240Back = m240 != null ? m240.Pt("bmin", new Vector3(0f, 0f, -0.43f)).z : -0.43f;
            // The seats and grips scale m240Back by 1.12, the gun mesh's own factor. With the
            // fallback -0.43 and gunAt.z 0.12, the gunner's seat lies at z -0.43*1.12 + 0.12 - 0.3
            // = -0.6616, behind the gun.
            var tripod = new MachineSpec
            {
                Key = "M240Tripod", Xf = tripodXf, Mass = 400f,
                Seats = new List<SeatSpec>
                {
                    new SeatSpec(new Vector3(0f, 0.3f, m240Back * 1.12f + gunAt.z - 0.3f), Vector3.forward) { KeepAI = false },
                    new SeatSpec(new Vector3(-0.8f, 1f, m240Back * 1.12f + gunAt.z - 0.15f), Vector3.forward) { KeepAI = true },
                },
                Boxes = new List<Bounds> { new Bounds(new Vector3(0f, tripodTop * 0.5f, 0.1f), new Vector3(0.7f, tripodTop + 0.25f, 1f)) },
                Empties = new List<EmptySpec>
                {
                    new EmptySpec("Muzzle", "Gun", gunAt + m240Muzzle * 1.12f, Vector3.forward),
                    new EmptySpec("GripR", "Gun", gunAt + new Vector3(0f, -0.1f, -0.06f) * 1.12f, Vector3.forward),
                    new EmptySpec("GripL", "Gun", gunAt + new Vector3(0f, -0.01f, m240Back + 0.14f) * 1.12f, Vector3.forward),
                },
            };
            // The gun mesh is static here, scaled by 1.12 and placed at gunAt; EmplacementImpl
            // later wraps the node named Gun in a Traverse node to turn it.
            tripod.Meshes.Add(new MeshPart("s_m122", "Tripod", false));
            tripod.Meshes.Add(new MeshPart("M240", "Gun", false) { Xf = Matrix4x4.Scale(Vector3.one * 1.12f), LocalPos = gunAt });
            // Seat 0 gets the "tripod" pose. The blueprint is made under the spec key M240Tripod,
            // which the M240Gunner unit below names as its emplacement.
            Emplacement(tripod, "M240B on M122 Tripod", "M240Static", 420f, Icon("M240"), "tripod");

            // Kord on the 6U16: the gun elevates about its trunnions.
            var kordXf = MachineKit.ArmaXf("s_kord", 1.1f, 0f);
            // The Kord gun's bounds drive every fallback: pivot at its centre, muzzle at its front
            // z, breech at its back z, and trigger just below the centre and 0.1 ahead of the
            // back.
            var kordGun = MachineKit.MeshBounds("s_kord_gun", kordXf);
            var kordPivot = MachineKit.Pt("s_kord", "mem_osahlavne", kordXf, new Vector3(0f, kordGun.center.y, kordGun.center.z));
            var kordMuzzle = MachineKit.Pt("s_kord", "mem_usti_hlavne", kordXf, new Vector3(0f, kordGun.center.y, kordGun.max.z));
            var kordBreech = MachineKit.Pt("s_kord", "mem_konec_hlavne", kordXf, new Vector3(0f, kordGun.center.y, kordGun.min.z));
            var kordTrigger = MachineKit.Pt("s_kord", "mem_trigger_axis", kordXf, new Vector3(0f, kordGun.center.y - 0.05f, kordGun.min.z + 0.1f));
            MachineKit.Pt("s_kord", "seat_gunner_0", kordXf, new Vector3(0f, 0.62f, kordGun.min.z - 0.15f));
            // Unlike the M240, the gun mesh is animated about the pivot point. The muzzle empty
            // aims along breech-to-muzzle and falls back to forward when the two are within 0.1 of
            // each other (squared length 0.01).
            var kord = new MachineSpec
            {
                Key = "KordTripod", Xf = kordXf, Mass = 500f,
                Seats = new List<SeatSpec>
                {
                    new SeatSpec(new Vector3(0f, 1.04f, kordTrigger.z - 0.42f), Vector3.forward) { KeepAI = false },
                    new SeatSpec(new Vector3(-0.9f, 1f, kordTrigger.z - 0.2f), Vector3.forward) { KeepAI = true },
                },
                Boxes = new List<Bounds> { new Bounds(new Vector3(0f, kordGun.center.y * 0.6f, 0f), new Vector3(0.8f, kordGun.center.y * 1.2f, 1.2f)) },
                Empties = new List<EmptySpec>
                {
                    new EmptySpec("Muzzle", "Gun", kordMuzzle, (kordMuzzle - kordBreech).sqrMagnitude > 0.01f ? (kordMuzzle - kordBreech).normalized : Vector3.forward),
                    new EmptySpec("GripR", "Gun", kordTrigger + new Vector3(0.13f, 0f, -0.02f), Vector3.forward),
                    new EmptySpec("GripL", "Gun", kordTrigger + new Vector3(-0.13f, 0f, -0.02f), Vector3.forward),
                },
            };
            kord.Meshes.Add(new MeshPart("s_kord", "Tripod", false));
            kord.Meshes.Add(new MeshPart("s_kord_gun", "Gun", true) { PivotAt = kordPivot });
            // The "stand" pose goes to seat 0; the blueprint is made under KordTripod for the
            // KordGunner below.
            Emplacement(kord, "Kord on 6U16 Tripod", "KordStatic", 520f, Icon("s_kord"), "stand");

            // The emplacement argument must equal the emplacement's spec key ("M240Tripod" or
            // "KordTripod"). The props include the gun bag registered at the top of Build.
            Vehicles.US.Add(Gunner("M240Gunner", "M240 Machine Gunner",
                "Carries an M240B in a gun bag and an M4 with EOTech. Once the enemy is close he puts the M122 tripod down and assembles the gun (takes a few seconds); the nearest rifleman mans it while he feeds the belt and covers with his M4.",
                m4eo, P("ocp_shirt", "ocp_pants", "boots_us", "ach", "pc_coyote", "pc_coyote_belt", "m240bag"), usArmor, "M240Tripod", "MW_m240bag", 950, Icon("M240", "M4EO")));
            Vehicles.RU.Add(Gunner("KordGunner", "Kord HMG Gunner",
                "Lugs a 12.7mm Kord in a gun bag. Sets the 6U16 tripod down and assembles the gun when the enemy is in range; a nearby rifleman mans it while he feeds ammunition and covers with his AK.",
                ak74, P("emr_shirt", "emr_pants", "boots_ru", "6b47", "6b45mg", "kordbag"), ruArmor, "KordTripod", "MW_kordbag", 1100, Icon("s_kord")));

            // Fort returns null for a missing mesh or a failed build; the nulls are skipped when
            // adding to Fortifications.All and removed before counting.
            var forts = new List<UnitBlueprint>
            {
                Fort("SandbagWall", "f_bagfence", "Sandbag Wall", 1.15f, 30),
                Fort("SandbagRound", "f_baground", "Sandbag Wall (Curved)", 1.15f, 30),
                Fort("SandbagBunker", "f_bunker", "Sandbag Bunker", 1.15f, 120),
                Fort("Hesco", "f_hesco", "HESCO Barrier", 1.1f, 60),
                Fort("JerseyBarrier", "f_jersey", "Concrete Jersey Barrier", 1.15f, 40),
                Fort("TWall", "f_twall", "Concrete T-Wall", 1.1f, 80),
                Fort("ConcreteWall", "f_wall", "Concrete Wall", 1.1f, 80),
                Fort("SandbagTower", "f_bagtower", "Sandbag Guard Tower", 1.1f, 200),
                Fort("Watchtower", "f_tower", "Watchtower", 1.1f, 250),
                Fort("GuardTower", "f_guardtower", "Guard Tower", 1.1f, 220),
                Fort("Helipad", "f_helipad", "Helipad", 1f, 20),
            };
            // Barracks share the f_barracks mesh, each with three unit keys for its army. A null
            // result, from a missing mesh or a failed build, is simply not added.
            var barracksUS = Barracks("BarracksUS", "Barracks (US Army)", "f_barracks", 1f, "M4Rifleman", "M249Gunner", "Marksman", 1500);
            var barracksRU = Barracks("BarracksRU", "Barracks (Russian Army)", "f_barracks", 1f, "AKRifleman", "PKMGunner", "SVDMarksman", 1400);
            var barracksUK = Barracks("BarracksUK", "Barracks (British Army)", "f_barracks", 1f, "UKRifleman", "UKGPMG", "UKSharpshooter", 1450);
            if (barracksUS != null) Vehicles.US.Add(barracksUS);
            if (barracksRU != null) Vehicles.RU.Add(barracksRU);
            if (barracksUK != null) Vehicles.UK.Add(barracksUK);
            // Field tents use f_tent at scale 1.15; the Marine tent goes to Marines.Support rather
            // than to a Vehicles list.
            var tentUS = Barracks("TentUS", "Field Tent (US Army)", "f_tent", 1.15f, "M4Rifleman", "M249Gunner", "Marksman", 1100);
            var tentRU = Barracks("TentRU", "Field Tent (Russian Army)", "f_tent", 1.15f, "AKRifleman", "PKMGunner", "SVDMarksman", 1000);
            var tentUK = Barracks("TentUK", "Field Tent (British Army)", "f_tent", 1.15f, "UKRifleman", "UKGPMG", "UKSharpshooter", 1050);
            var tentUSMC = Barracks("TentUSMC", "Field Tent (US Marines)", "f_tent", 1.15f, "MarineRifleman", "MarineMG", "MarineMarksman", 1150);
            if (tentUS != null) Vehicles.US.Add(tentUS);
            if (tentRU != null) Vehicles.RU.Add(tentRU);
            if (tentUK != null) Vehicles.UK.Add(tentUK);
            if (tentUSMC != null) Marines.Support.Add(tentUSMC);
            foreach (var f in forts) if (f != null) Fortifications.All.Add(f);

            // Final removal of nulls from Heli failures. This method adds to Vehicles.UK and
            // Marines.Support only after a null check, so those lists need no pass here.
            US.RemoveAll(x => x == null);
            RU.RemoveAll(x => x == null);
            Vehicles.US.RemoveAll(x => x == null);
            Vehicles.RU.RemoveAll(x => x == null);
            forts.RemoveAll(x => x == null);
            Plugin.Log.LogInfo(string.Format("aircraft: {0} US + {1} RU helicopters, emplacements M240/Kord, {2} fortifications", US.Count, RU.Count, forts.Count));
        }

        /// <summary>
        /// A null Fwd lets HeliImpl take the facing from the model's matching seatf point, or
        /// forward when there is none.
        /// </summary>
        static SeatRef S(string pt, Vector3? fwd, bool keepAI) { return new SeatRef { Pt = pt, Fwd = fwd, KeepAI = keepAI }; }

        /// <summary>
        /// Runs before MakeBase. It adds the door gun's meshes and empties to the spec and records
        /// its pivots on the DoorGunDef for SetupDoorGun. Mesh names join the asset, the part and a
        /// suffix, so the UH60's g1 uses v_uh60_g1y for the yoke and v_uh60_g1p for the gun.
        /// </summary>
        static void PrepDoorGun(HeliDef d, DoorGunDef dg, Mwm m, Matrix4x4 xf, MachineSpec spec)
        {
            var yoke = d.Asset + "_" + dg.Part + "y"; var mg = d.Asset + "_" + dg.Part + "p";
            // Without the gun mesh or the pitch point the gun is skipped: Ok stays false, nothing
            // is added, and SetupDoorGun later returns at once.
            if (!AssetLib.Has(mg) || !m.HasPt(dg.PitchPt)) { Plugin.Log.LogWarning("door gun " + d.Key + "/" + dg.Part + ": parts missing"); return; }
            dg.Ok = true;
            dg.Pitch = xf.MultiplyPoint3x4(m.Pts[dg.PitchPt]);
            // Without a yaw point the gun swings about its pitch point.
            dg.Yaw = m.HasPt(dg.YawPt) ? xf.MultiplyPoint3x4(m.Pts[dg.YawPt]) : dg.Pitch;
            var yawName = "DoorGun" + dg.Part + "Yaw"; var pitchName = "DoorGun" + dg.Part;
            // Without a yoke mesh, the gun mesh itself becomes the yaw part and no separate pitch
            // part is added.
            spec.Meshes.Add(new MeshPart(AssetLib.Has(yoke) ? yoke : mg, yawName, true) { PivotAt = dg.Yaw });
            if (!AssetLib.Has(yoke)) Plugin.Log.LogWarning("door gun " + d.Key + "/" + dg.Part + ": no yoke mesh");
            else spec.Meshes.Add(new MeshPart(mg, pitchName, true) { PivotAt = dg.Pitch });
            // Muzzle and grips attach to whichever part elevates: the pitch part if it exists,
            // otherwise the yaw part.
            var elevPart = AssetLib.Has(yoke) ? pitchName : yawName;
            // Barrel rotator: a separate mesh (id+"b") carries the barrels.
            var brl = d.Asset + "_" + dg.Part + "b";
            if (AssetLib.Has(brl))
                spec.Meshes.Add(new MeshPart(brl, "DoorGun" + dg.Part + "Barrel", true) { PivotAt = MachineKit.MeshBounds(brl, xf).center });
            // Grips: the model's hand points if it has them, otherwise offsets from the pitch point.
            Vector3 gl, gr;
            // Hand points are used only when both are named on the model; a null HandL skips the
            // check.
            if (dg.HandL != null && m.HasPt(dg.HandL) && m.HasPt(dg.HandR))
            {
                gl = xf.MultiplyPoint3x4(m.Pts[dg.HandL]); gr = xf.MultiplyPoint3x4(m.Pts[dg.HandR]);
            }
            else
            {
                // The right grip offset is in model space and goes through xf. The left one is
                // added to the already transformed pitch point and scaled by d.Scale instead. The
                // pitch point is known to exist from the check above.
                gr = xf.MultiplyPoint3x4(m.Pts[dg.PitchPt] + new Vector3(0f, -0.01f, 0.37f));
                gl = dg.Pitch + new Vector3(-0.08f, 0.07f, -0.14f) * d.Scale;
            }
            // Swap so gl is always the grip with the smaller x, whatever the model or the fallback
            // gave.
            if (gl.x > gr.x) { var t = gl; gl = gr; gr = t; }
            var muz = m.HasPt(dg.MuzzlePt) ? xf.MultiplyPoint3x4(m.Pts[dg.MuzzlePt]) : dg.Pitch + Vector3.forward * 0.6f;
            // The seat frame sits 0.36 below and 0.62 behind, in z, the midpoint between the
            // grips; SetupDoorGun stores it as the frame's starting position.
            dg.Frame = ((gl + gr) * 0.5f) + new Vector3(0f, -0.36f, -0.62f);
            // Muzzle empties are named by part, grips and frame by seat index, so two guns on one
            // aircraft need different Part and Seat values.
            spec.Empties.Add(new EmptySpec("DoorMuzzle" + dg.Part, elevPart, muz, Vector3.forward));
            spec.Empties.Add(new EmptySpec("GripL" + dg.Seat, elevPart, gl, Vector3.forward));
            spec.Empties.Add(new EmptySpec("GripR" + dg.Seat, elevPart, gr, Vector3.forward));
            spec.Empties.Add(new EmptySpec("SeatFrame" + dg.Seat, null, dg.Frame, Vector3.forward));
        }
        /// <summary>
        /// Runs after MakeBase, finding parts and empties by the names PrepDoorGun gave them. It
        /// returns early for a gun PrepDoorGun skipped or when the yaw part is not found.
        /// </summary>
        static void SetupDoorGun(GameObject g, Transform bas, DoorGunDef dg, SeatPoser poser)
        {
            if (!dg.Ok) return;
            var yaw = g.transform.FindDeep("DoorGun" + dg.Part + "Yaw"); var pitch = g.transform.FindDeep("DoorGun" + dg.Part);
            if (yaw == null) return;
            // Parenting with worldPositionStays true keeps the pitch part where it is while making
            // it turn with the yaw part.
            if (pitch != null) pitch.SetParent(yaw, true);
            var gun = bas.gameObject.AddComponent<DoorGun>();
            gun.seat = dg.Seat; gun.yawPart = yaw; gun.pitchPart = pitch;
            gun.frame = g.transform.FindDeep("SeatFrame" + dg.Seat);
            // pivot0 and framePos0 are the positions PrepDoorGun computed from the model's points
            // at build time.
            gun.pivot0 = dg.Yaw; gun.framePos0 = dg.Frame;
            gun.mg = Mounted(bas, dg.Weapon, g.transform.FindDeep("DoorMuzzle" + dg.Part));
            gun.loop = dg.Loop ?? "";
            // Parented under the pitch yoke so the barrel bundle rides with the gun.
            var brl = g.transform.FindDeep("DoorGun" + dg.Part + "Barrel");
            if (brl != null)
            {
                var par = pitch ?? yaw;
                var mz = g.transform.FindDeep("DoorMuzzle" + dg.Part);
                // The spin axis is the barrel-to-muzzle direction in world space, converted into
                // the parent's local space after reparenting; without a muzzle empty, world
                // forward is used.
                var bore = mz != null ? (mz.position - brl.position) : Vector3.forward;
                brl.SetParent(par, true);
                GatlingSpin.Add(bas.gameObject, brl, par.InverseTransformDirection(bore), gun.mg, false);
            }
            // Arcs: a side gun covers from ahead round to abeam, a rear gun covers aft.
            var side = dg.Yaw.x >= 0f ? 1f : -1f;
            // Worked values: a side gun on +x gets arc 12 to 160, orbit 0 to 60 and home 75, and
            // on -x arc -160 to -12, orbit -60 to 0, home -75. A rear gun on +x gets arc 110 to
            // 225, orbit 140 to 200, home 175, and on -x arc -225 to -110, orbit -200 to -140,
            // home -175.
            gun.arcMin = (dg.Rear ? (side > 0f ? 110f : -225f) : (side > 0f ? 12f : -160f));
            gun.arcMax = (dg.Rear ? (side > 0f ? 225f : -110f) : (side > 0f ? 160f : -12f));
            // Side comes from the sign of the yaw pivot's x; a pivot exactly at x = 0 counts as
            // the +x side.
            gun.orbitMin = side > 0f ? (dg.Rear ? 140f : 0f) : (dg.Rear ? -200f : -60f);
            gun.orbitMax = side > 0f ? (dg.Rear ? 200f : 60f) : (dg.Rear ? -140f : 0f);
            gun.home = (dg.Rear ? 175f : 75f) * side;
            // The poser sits him here, both hands on the grips.
            if (dg.Seat < poser.poses.Length)
            {
                // This overrides the pilot or passenger pose HeliImpl set for the seat, which is
                // why HeliImpl calls SetupDoorGun after filling the poser. A Seat index past the
                // seat count leaves the poses untouched.
                poser.poses[dg.Seat] = "doorgun"; poser.armsFree[dg.Seat] = false;
                poser.noFire[dg.Seat] = true; // he works the door gun, not his own weapon
            }
        }

        /// <summary>
        /// Public wrapper so code outside this class can attach a MountedGun the same way the
        /// helicopters do.
        /// </summary>
        public static MountedGun MountedPublic(Transform bas, string weapon, Transform mount) { return Mounted(bas, weapon, mount); }

        /// <summary>Mans a chin gun (traverse + elevation, wide slew) plus the wing rockets and missiles.</summary>
        static void ChinGunship(GameObject g, HeliFlight hf, string gun, string loop, string rockets, string atgm)
        {
            // Impl returns null when ChinYaw or ChinGun is missing. The rockets and missiles are
            // mounted before that check, so only the chin gun and its spin are skipped.
            var dg = ChinGunshipImpl(g, hf, gun, loop, rockets, atgm);
            if (dg == null) return;
            // Spin a separate barrel mesh if there is one, otherwise the whole gun about its bore.
            var chinGun = g.transform.FindDeep("ChinGun");
            var mz = g.transform.FindDeep("ChinMuzzle");
            // Spin axis in ChinGun's local space, taken from the muzzle's forward; plain forward
            // when either transform is missing.
            var axis = (mz != null && chinGun != null) ? chinGun.InverseTransformDirection(mz.forward) : Vector3.forward;
            var brl = g.transform.FindDeep("ChinBarrels");
            // A separate barrel mesh (only the AH1Z defines ChinBarrels here) spins about the
            // barrel-to-muzzle direction with the flag false. Otherwise the whole ChinGun spins
            // about its axis, expressed in its parent's space, with the flag true.
            if (brl != null && chinGun != null)
            {
                brl.SetParent(chinGun, true);
                GatlingSpin.Add(g.transform.FindDeep("Base").gameObject, brl, chinGun.InverseTransformDirection(mz != null ? (mz.position - brl.position) : chinGun.forward), dg.mg, false);
            }
            else if (chinGun != null && chinGun.parent != null)
                GatlingSpin.Add(g.transform.FindDeep("Base").gameObject, chinGun, chinGun.parent.InverseTransformDirection(chinGun.TransformDirection(axis)), dg.mg, true);
        }

        /// <summary>
        /// Mounts rockets and missiles on both sides, then builds the chin turret as a DoorGun on
        /// seat 1, the second seat, which every gunship here gives to the gunner point.
        /// </summary>
        static DoorGun ChinGunshipImpl(GameObject g, HeliFlight hf, string gun, string loop, string rockets, string atgm)
        {
            var bas = g.transform.FindDeep("Base");
            hf.rockL = Mounted(bas, rockets, g.transform.FindDeep("MuzzleRocketL"));
            hf.rockR = Mounted(bas, rockets, g.transform.FindDeep("MuzzleRocketR"));
            hf.atgmL = Mounted(bas, atgm, g.transform.FindDeep("MuzzleATGML"));
            hf.atgmR = Mounted(bas, atgm, g.transform.FindDeep("MuzzleATGMR"));
            var yaw = g.transform.FindDeep("ChinYaw");
            var chinGun = g.transform.FindDeep("ChinGun");
            var tadsYaw = g.transform.FindDeep("TadsYaw");
            var tadsGun = g.transform.FindDeep("TadsBall");
            if (yaw == null || chinGun == null) return null;
            // The gun elevates inside its yaw carrier; the sight ball likewise.
            chinGun.SetParent(yaw, true);
            if (tadsYaw != null && tadsGun != null) tadsGun.SetParent(tadsYaw, true);
            var dg = bas.gameObject.AddComponent<DoorGun>();
            // yaw2 and pitch2 carry the sight parts; they stay null when either part is missing,
            // and the sight ball is then not reparented.
            dg.seat = 1; dg.yawPart = yaw; dg.pitchPart = chinGun;
            dg.yaw2 = tadsYaw; dg.pitch2 = tadsGun;
            dg.mg = Mounted(bas, gun, g.transform.FindDeep("ChinMuzzle"));
            // The gun traverses 110 either side of home 0 and pitches from -60 up to 10, much
            // wider than the door guns' side arcs.
            dg.arcMin = -110f; dg.arcMax = 110f; dg.home = 0f;
            dg.minPitch = -60f; dg.maxPitch = 10f;
            dg.slew = 100f; dg.pitchRate = 80f;
            dg.burstOn = 2.5f; dg.burstOff = 0.6f;
            // A null loop becomes an empty string; the callers here pass "" or "CIWSLoop".
            dg.loop = loop ?? "";
            return dg;
        }
        /// <summary>
        /// Each call adds a new MountedGun component to Base, so one Base carries one per mounted
        /// weapon. A missing mount is logged, but the component is still returned and assigned.
        /// </summary>
        static MountedGun Mounted(Transform bas, string weapon, Transform mount)
        {
            var mg = bas.gameObject.AddComponent<MountedGun>(); mg.weapon = weapon; mg.mount = mount;
            if (mount == null) Plugin.Log.LogWarning("mounted " + weapon + ": mount point missing");
            return mg;
        }
        /// <summary>Builds one helicopter from its definition; a failure is logged and gives null.</summary>
        static UnitBlueprint Heli(HeliDef d)
        {
            try { return HeliImpl(d); }
            catch (Exception e) { Plugin.Log.LogError("helicopter " + d.Key + " failed: " + e); return null; }
        }
        /// <summary>
        /// Works in a fixed order: meshes, door gun parts and seats go into the spec before
        /// MakeBase; the poser, door guns, HeliFlight and Post go onto the built Base afterwards.
        /// Post must follow HeliFlight because it fills that component's weapon fields.
        /// </summary>
        static UnitBlueprint HeliImpl(HeliDef d)
        {
            var xf = MachineKit.ArmaXf(d.Asset, d.Scale, 0f);
            // raw supplies the named points for rotors, seats, door guns and ropes.
            var raw = AssetLib.Load(d.Asset);
            // Every helicopter gets mass 600; hand positions come from HeliDef, whose defaults are
            // used unless a definition sets them.
            var spec = new MachineSpec { Key = d.Key, Xf = xf, Mass = 600f, HandRight = d.HandRight, HandLeft = d.HandLeft };
            spec.Meshes.Add(new MeshPart(d.Asset, "Body", false));
            // Rotors are optional meshes named asset_mrotor and asset_trotor. The main rotor's
            // pivot argument falls back to 3 units up; the tail rotor's is left null when the
            // model lacks the point.
            if (AssetLib.Has(d.Asset + "_mrotor"))
                spec.Meshes.Add(new MeshPart(d.Asset + "_mrotor", "MainRotor", true) { PivotAt = MachineKit.Pt(d.Asset, d.MainPivot, xf, Vector3.up * 3f) });
            if (AssetLib.Has(d.Asset + "_trotor"))
                spec.Meshes.Add(new MeshPart(d.Asset + "_trotor", "TailRotor", true) { PivotAt = d.TailPivot != null && raw.HasPt(d.TailPivot) ? MachineKit.Pt(d.Asset, d.TailPivot, xf, Vector3.zero) : (Vector3?)null });
            // Extra parts: pods, rails, chin guns and sights.
            if (d.ExtraMeshes != null)
            {
                // Definition parts are added as given; their Xf values were already built with the
                // helicopter's transform.
                spec.Meshes.AddRange(d.ExtraMeshes);
                // Four offsets per rail, two columns 0.3 apart and two rows 0.3 apart, applied in
                // the rail's space after its own transform. A helicopter with two rails gains
                // eight meshes named RailL_AGM0..3 and RailR_AGM0..3.
                var rails = new[] { new Vector3(0.15f, -0.1f, -0.35f), new Vector3(-0.15f, -0.1f, -0.35f), new Vector3(0.15f, -0.4f, -0.35f), new Vector3(-0.15f, -0.4f, -0.35f) };
                // Missile meshes go on the rails only when w_hellfire is loaded; the rails
                // themselves are added either way.
                if (AssetLib.Has("w_hellfire"))
                    foreach (var p in d.ExtraMeshes)
                        // Four Hellfires on each M299 rail.
                        if (p.Asset == "w_m299" && p.Xf.HasValue)
                            for (int i = 0; i < rails.Length; i++)
                                spec.Meshes.Add(new MeshPart("w_hellfire", p.Name + "_AGM" + i, false) { Xf = p.Xf.Value * Matrix4x4.Translate(rails[i]) });
            }
            // Muzzle empties for the mounted weapons.
            if (d.Empties != null) spec.Empties.AddRange(d.Empties);
            // Door gun parts, muzzle and grips.
            if (d.DoorGuns != null) foreach (var dg in d.DoorGuns) PrepDoorGun(d, dg, raw, xf, spec);
            // Seats at the model's seat points, facing the model's seat direction point if there is one.
            foreach (var s in d.Seats)
            {
                // A missing seat point places the seat at Vector3.up rather than failing.
                var local = raw.HasPt(s.Pt) ? xf.MultiplyPoint3x4(raw.Pts[s.Pt]) : Vector3.up;
                Vector3 fwd = Vector3.forward;
                // Drops the first four characters and prefixes seatf: seat_pilot_0 becomes
                // seatf_pilot_0, the facing point looked up below.
                string frame = "seatf" + s.Pt.Substring(4);
                // An explicit Fwd wins. Otherwise the negated facing point, passed through xf as a
                // direction and flattened to the horizontal, becomes the facing, or forward when
                // it is nearly zero.
                if (s.Fwd != null) fwd = s.Fwd.Value;
                else if (raw.HasPt(frame)) { fwd = xf.MultiplyVector(-raw.Pts[frame]); fwd.y = 0f; if (fwd.sqrMagnitude < 1e-4f) fwd = Vector3.forward; fwd.Normalize(); }
                // Seats are raised by 0.12 times the scale, so by 0.15 at scale 1.25.
                spec.Seats.Add(new SeatSpec(local + Vector3.up * 0.12f * d.Scale, fwd) { KeepAI = s.KeepAI });
            }
            // Two hit boxes: the cabin and the tail boom.
            var bb = MachineKit.MeshBounds(d.Asset, xf);
            // nose lies 60% of the length back from max.z. Example: z from -5 to 5 gives nose -1.
            // The first box spans -1 to 5 at 85% width and 80% height; the second spans -5 to -1
            // at 30% width and 32% height, centred 62% of the way up.
            float len = bb.size.z, nose = bb.max.z - len * 0.6f;
            spec.Boxes.Add(new Bounds(new Vector3(bb.center.x, bb.center.y, (bb.max.z + nose) * .5f), new Vector3(bb.size.x * 0.85f, bb.size.y * 0.8f, bb.max.z - nose)));
            spec.Boxes.Add(new Bounds(new Vector3(bb.center.x, bb.min.y + bb.size.y * 0.62f, (nose + bb.min.z) * .5f), new Vector3(bb.size.x * 0.3f, bb.size.y * 0.32f, nose - bb.min.z)));
            var b = MachineKit.MakeBase(spec); var bas = b.transform.FindDeep("Base");
            // Seat poses: pilots fly, passengers sit still, anyone else may use his weapon.
            var poser = bas.gameObject.AddComponent<SeatPoser>();
            // One entry per seat in each of the three arrays, indexed like d.Seats and d.Riders.
            poser.poses = new string[d.Seats.Length]; poser.armsFree = new bool[d.Seats.Length]; poser.noFire = new bool[d.Seats.Length];
            for (int i = 0; i < d.Seats.Length; i++)
            {
                var pilot = i < d.PilotSeats;
                // Every seat from PassengerFrom onward counts as a passenger, whatever
                // PassengerCount says; -1 means none. For the UH60: 0-1 pilots, 2-3 free-armed
                // until SetupDoorGun claims them, 4-11 passengers.
                var passenger = d.PassengerFrom >= 0 && i >= d.PassengerFrom;
                poser.poses[i] = pilot ? "pilot" : "seat"; poser.armsFree[i] = !pilot && !passenger; poser.noFire[i] = pilot || passenger;
            }
            // Runs after the default poses, so door gun seats end up posed for the gun.
            if (d.DoorGuns != null) foreach (var dg in d.DoorGuns) SetupDoorGun(b, bas, dg, poser);
            var fl = bas.gameObject.AddComponent<HeliFlight>();
            fl.mode = d.Mode; fl.exit = d.Exit; fl.seats = d.Seats.Length; fl.pilotSeats = d.PilotSeats; fl.passengerFrom = d.PassengerFrom; fl.passengerCount = d.PassengerCount;
            fl.cruiseAlt = d.CruiseAlt; fl.speed = d.Speed; fl.orbitRadius = d.Orbit; fl.dropAlt = d.DropAlt; fl.standoff = d.Standoff; fl.sniper = d.Sniper;
            // Rotors are found by the part names given above; each is null when its mesh was not
            // loaded.
            fl.mainRotor = b.transform.FindDeep("MainRotor"); fl.tailRotor = b.transform.FindDeep("TailRotor");
            fl.loopSound = d.Loop; fl.engineSound = d.Engine; fl.gunLoop = d.GunLoop; fl.flares = d.Flares; fl.sniper = d.Sniper; fl.naval = d.Naval;
            // Post gets the built object and the flight component so it can mount weapons and
            // store them in hf.
            if (d.Post != null) d.Post(b, fl);
            // Rope points: named model points first, then fixed ones.
            var ropes = new System.Collections.Generic.List<Vector3>();
            // Named rope points the model lacks are skipped. Fixed Ropes are in model space and go
            // through xf, and they come after the named ones.
            if (d.RopePts != null) foreach (var r in d.RopePts) if (raw.HasPt(r)) ropes.Add(xf.MultiplyPoint3x4(raw.Pts[r]));
            if (d.Ropes != null) foreach (var r in d.Ropes) ropes.Add(xf.MultiplyPoint3x4(r));
            fl.ropes = ropes.ToArray();
            // The crash radius is 40% of the length, clamped to 5..10: a length of 16 gives 6.4,
            // 30 gives 10 and 10 gives 5.
            fl.crashRadius = Mathf.Clamp(bb.size.z * 0.4f, 5f, 10f);
            // Right and Left come from HeliDef; no definition in this file sets them.
            var u = Units.Make(new UnitSpec { Key = d.Key, Display = d.Display, Desc = d.Desc, Template = "UNIT_SECRET_WITCH_BROOM", Base = b, Right = d.Right, Left = d.Left, TwoHanded = false, Health = d.Health, Cost = d.Cost, SizeRandom = 0f, Icon = Icon(d.Asset) });
            u.fistRef = null; u.excludeFromWinCondition = d.Exclude;
            R.Set(u, "Riders", d.Riders);
            // The placement preview uses the body mesh.
            if (MachineKit.BodyMeshes.TryGetValue(d.Key, out var heliBody)) R.Set(u, "m_placementMesh", heliBody);
            return u;
        }
        /// <summary>
        /// Pt is the model's seat point name, Fwd an optional fixed facing, and KeepAI is copied to
        /// the SeatSpec.
        /// </summary>
        class SeatRef { public string Pt; public Vector3? Fwd; public bool KeepAI; }
        /// <summary>
        /// These field defaults fill anything a definition leaves out, such as Exit "leave" and
        /// PassengerFrom -1 for the gunships.
        /// </summary>
        class HeliDef
        {
            public string Key, Display, Desc, Asset, Mode = "attack", Exit = "leave", Loop, Engine, MainPivot, TailPivot;
            public float Scale = 1.25f, Health = 1000f, CruiseAlt = 18f, Speed = 24f, Orbit = 34f, DropAlt = 10f, Standoff = 32f;
            public int Cost = 3000;
            public int PilotSeats = 2;          // the first seats are the pilots
            public int PassengerFrom = -1;      // first passenger seat, -1 for none
            public int PassengerCount;
            public SeatRef[] Seats;
            public Vector3 HandRight = new Vector3(0.6f, 0.6f, 1.5f), HandLeft = new Vector3(-0.6f, 0.6f, 1.5f);
            public Vector3[] Ropes;   // rope points in the model's space
            public string[] RopePts;  // rope points as named on the model
            public bool Exclude;
            public Landfall.TABS.UnitBlueprint[] Riders;
            public GameObject Right, Left;
            public List<MeshPart> ExtraMeshes;
            public List<EmptySpec> Empties;
            public Action<GameObject, HeliFlight> Post;   // weapon setup, run after the base is built
            public DoorGunDef[] DoorGuns;
            /// <summary>
            /// Flares is set on the gunships and the UH1Y, Sniper on the gunships, and Naval only
            /// on the AH1Z.
            /// </summary>
            public bool Flares, Sniper, Naval;
            public string GunLoop = "";
        }
        /// <summary>One door gun: Part names the mesh parts; the rest are the model's point names.</summary>
        class DoorGunDef
        {
            /// <summary>
            /// Loop defaults to an empty string, so door guns without a loop pass "" on to DoorGun.
            /// </summary>
            public string Part, Weapon, YawPt, PitchPt, MuzzlePt, Loop = "", HandL, HandR;
            public int Seat;
            /// <summary>
            /// Ok, Yaw, Pitch and Frame are outputs: PrepDoorGun writes them before MakeBase and
            /// SetupDoorGun reads them afterwards.
            /// </summary>
            public bool Rear, Ok;
            public Vector3 Yaw, Pitch, Frame;
        }
        /// <summary>
        /// Builds a crew member with cost 0 and no template. Every call in this file passes exclude
        /// as true, so no crew counts toward the win condition.
        /// </summary>
        static UnitBlueprint Crew(string key, string display, string desc, GameObject weapon, List<GameObject> props, float hp, bool exclude, ArmorSpec armor = null, Sprite icon = null)
        {
            var u = Units.Make(new UnitSpec { Key = key, Display = display, Desc = desc, Right = weapon, Props = props, Health = hp, Cost = 0, Armor = armor, Icon = icon });
            u.excludeFromWinCondition = exclude;
            return u;
        }

        /// <summary>
        /// Failures are logged under the spec key and give null; Build does not use the returned
        /// blueprint.
        /// </summary>
        static UnitBlueprint Emplacement(MachineSpec spec, string display, string weaponKey, float hp, Sprite icon, string pose)
        {
            try { return EmplacementImpl(spec, display, weaponKey, hp, icon, pose); }
            catch (Exception e) { Plugin.Log.LogError("emplacement " + spec.Key + " failed: " + e); return null; }
        }
        static UnitBlueprint EmplacementImpl(MachineSpec spec, string display, string weaponKey, float hp, Sprite icon, string pose)
        {
            // Mounts the weapon key at the Muzzle empty and gives EmplacementAim the Gun node to
            // turn.
            var b = MachineKit.MakeBase(spec); var bas = b.transform.FindDeep("Base");
            var mg = Mounted(bas, weaponKey, b.transform.FindDeep("Muzzle"));
            var aim = bas.gameObject.AddComponent<EmplacementAim>();
            aim.gun = b.transform.FindDeep("Gun"); aim.mg = mg;
            // Traverse: wrap the gun in a node at its own origin and have EmplacementAim turn that node.
            if (aim.gun != null)
            {
                // The new node takes the gun's parent and local position with no rotation, then
                // the gun is reparented keeping its world pose, so turning Traverse swings the gun
                // about its own origin.
                var tr = new GameObject("Traverse").transform;
                tr.SetParent(aim.gun.parent, false);
                tr.localPosition = aim.gun.localPosition;
                aim.gun.SetParent(tr, true);
                // A seat frame that follows the traversing gun, taken from the first mount point.
                var mountPoints = b.GetComponentsInChildren<MountPos>(true);
                // GetComponentsInChildren with true also finds inactive objects. Only the first
                // MountPos is used, and with none there is no SeatFrame0.
                if (mountPoints.Length > 0)
                {
                    var ef = new GameObject("SeatFrame0").transform;
                    ef.SetParent(tr, true);
                    ef.position = mountPoints[0].transform.position;
                    ef.rotation = mountPoints[0].transform.rotation;
                }
                aim.pintle = tr;
            }
            // The gunner behind the gun with his hands on the grips; the second man kneels beside it.
            var poser = bas.gameObject.AddComponent<SeatPoser>();
            // Seat 0 gets the caller's pose ("tripod" or "stand") and may fire; seat 1 kneels and
            // may not. Neither seat has free arms.
            poser.poses = new[] { pose, "kneel" }; poser.armsFree = new[] { false, false }; poser.noFire = new[] { false, true };
            poser.gripL = b.transform.FindDeep("GripL"); poser.gripR = b.transform.FindDeep("GripR");
            // The display name gains a placement hint; the emplacement itself costs 0, while its
            // price sits on the gunner unit.
            var u = Units.Make(new UnitSpec { Key = spec.Key, Display = display + " (release at a spot to set it down)", Template = "UNIT_SECRET_WITCH_BROOM", Base = b, Right = null, TwoHanded = false, Health = hp, Cost = 0, SizeRandom = 0f, Icon = icon });
            u.fistRef = null; u.excludeFromWinCondition = true;
            return u;
        }
        /// <summary>A soldier who carries a gun bag and sets up the given emplacement.</summary>
        static UnitBlueprint Gunner(string key, string display, string desc, GameObject weapon, List<GameObject> props, ArmorSpec armor, string emplacement, string bag, int cost, Sprite icon = null)
        {
            // Creates a prefab holding SetupGun with the emplacement key and bag prop name,
            // registers it as a move under the id "setup:" plus the key, and adds it as a child of
            // the soldier, whose own health is 115.
            var emp = Prefabs.New("MW_Setup_" + key);
            var b = emp.AddComponent<SetupGun>();
            b.emplacement = emplacement; b.bagProp = bag;
            Registry.AddMove(Registry.Id("setup:" + key), emp);
            var u = new UnitSpec { Key = key, Display = display, Desc = desc, Right = weapon, Props = props, Armor = armor, Health = 115f, Cost = cost, Icon = icon };
            u.Children.Add(emp);
            return Units.Make(u);
        }
        /// <summary>A barracks: a fortification that spawns riflemen, machine gunners and marksmen for the rest of the battle.</summary>
        static UnitBlueprint Barracks(string key, string display, string asset, float scale, string rifleman, string gunner, string marksman, int cost)
        {
            // Errors anywhere, including inside FortImpl, are logged under the barracks key and
            // give null.
            try
            {
                if (!AssetLib.Has(asset)) return null;
                var u = FortImpl(key, asset, display, scale, cost);
                // The spawner goes on the Base node of the unit's base, so both must exist.
                if (u == null || u.UnitBase == null) return null;
                var bas = u.UnitBase.transform.FindDeep("Base");
                var barracks = bas.gameObject.AddComponent<BarracksSpawner>();
                // The three unit keys are stored on the spawner as strings.
                barracks.rifleman = rifleman; barracks.gunner = gunner; barracks.marksman = marksman;
                R.Set(u, "unitDescription", display + " - spawns reinforcements during the battle: riflemen, machine gunners and marksmen (one every ~14 s, up to 8 alive, 16 in total). Cover that never dies and is never a target.");
                return u;
            }
            catch (Exception e) { Plugin.Log.LogError("barracks " + key + " failed: " + e); return null; }
        }

        /// <summary>
        /// A falling bomb prefab with the given blast radius and damage, gravity 9.8 and no thrust
        /// set. With the mesh loaded, a Model child is built from it turned 180 degrees about y;
        /// without it the prefab has no model.
        /// </summary>
        static GameObject BombPrefab(string key, string asset, float radius, float damage)
        {
            var p = Content.OrdPrefab(key, null, o => { o.directDamage = 600f; o.penMM = 120f; o.heat = false; o.vehicleDamage = 1800f; o.blastRadius = radius; o.blastDamage = damage; o.blastForce = 18f; o.blastPen = 45f; o.fxSize = 3.2f; o.boomSound = "ExplXL"; o.gravity = 9.8f; o.life = 20f; });
            if (AssetLib.Has(asset))
            {
                var mv = new GameObject("Model"); mv.transform.SetParent(p.transform, false);
                mv.AddComponent<MeshFilter>().sharedMesh = AssetLib.Build(AssetLib.Load(asset), Matrix4x4.Rotate(Quaternion.Euler(0f, 180f, 0f)), out var mats);
                mv.AddComponent<MeshRenderer>().sharedMaterials = mats;
            }
            return p;
        }
        /// <summary>
        /// Adds pod meshes at each pod position and bomb meshes at each bomb position, all given in
        /// model space and passed through xf. A missing mesh asset adds none of that group and logs
        /// a warning. Pods are named podName plus index; bombs are named Bomb0, Bomb1 and so on.
        /// </summary>
        static void Hang(MachineSpec spec, Matrix4x4 xf, string podAsset, string podName, Vector3[] pods, string bombAsset, Vector3[] bombs)
        {
            if (AssetLib.Has(podAsset)) for (int i = 0; i < pods.Length; i++)
                    spec.Meshes.Add(new MeshPart(podAsset, podName + i, false) { Xf = xf * Matrix4x4.Translate(pods[i]) });
            else Plugin.Log.LogWarning("jet " + spec.Key + ": pod mesh " + podAsset + " missing");
            if (AssetLib.Has(bombAsset)) for (int i = 0; i < bombs.Length; i++)
                    spec.Meshes.Add(new MeshPart(bombAsset, "Bomb" + i, false) { Xf = xf * Matrix4x4.Translate(bombs[i]) });
            else Plugin.Log.LogWarning("jet " + spec.Key + ": bomb mesh " + bombAsset + " missing");
        }
        /// <summary>
        /// Poses the single seat as a non-firing pilot and adds JetStrike, handing it the Gatling,
        /// GunMuzzle and RocketL/R transforms by name. The builders must create those names; a
        /// missing one is left null, as Gatling is for the SU25.
        /// </summary>
        static JetStrike JetBase(GameObject g, GameObject shell, GameObject rocket, GameObject bomb)
        {
            var bas = g.transform.FindDeep("Base");
            var poser = bas.gameObject.AddComponent<SeatPoser>();
            poser.poses = new[] { "pilot" }; poser.armsFree = new[] { false }; poser.noFire = new[] { true };
            var js = bas.gameObject.AddComponent<JetStrike>();
            js.gatling = g.transform.FindDeep("Gatling"); js.gunMuzzle = g.transform.FindDeep("GunMuzzle");
            js.rocketL = g.transform.FindDeep("RocketL"); js.rocketR = g.transform.FindDeep("RocketR");
            js.gauShell = shell; js.rocket = rocket; js.bomb = bomb;
            return js;
        }
        /// <summary>
        /// The common tail of both jets: no fist, exclusion from the win condition, the single
        /// pilot as rider, and the body mesh for placement when one is recorded.
        /// </summary>
        static void Finish(UnitBlueprint b, string key, UnitBlueprint pilot)
        {
            b.fistRef = null; b.excludeFromWinCondition = true;
            R.Set(b, "Riders", new[] { pilot });
            if (MachineKit.BodyMeshes.TryGetValue(key, out var bm)) R.Set(b, "m_placementMesh", bm);
        }
        /// <summary>
        /// Builds the A10 air strike and adds it to US. It relies on the "Hydra" ordnance from
        /// Build and passes null rockets when that key is absent.
        /// </summary>
        static void BuildA10(ArmorSpec pilotArmor)
        {
            if (!AssetLib.Has("v_a10")) return;
            var pilot = Crew("USJetPilot", "A-10 Pilot", "USAF pilot (HGU-56/P).", null, P("ocp_shirt", "ocp_pants", "boots_us", "hgu56", "gloves"), 100f, true, null, Icon("h_hgu56"));
            Content.OrdPrefab("GAU30", Content.RocketModel(0.2f, 0.018f, new Color(1f, 0.6f, 0.3f), new Color(1f, 0.6f, 0.3f), false), o => { o.directDamage = 130f; o.penMM = 69f; o.vehicleDamage = 280f; o.blastRadius = 1.8f; o.blastDamage = 45f; o.blastForce = 5f; o.blastPen = 0f; o.fxSize = 0.55f; o.boomSound = "Shell30"; o.gravity = 2f; o.life = 4f; });
            var bomb = BombPrefab("Mk82", "w_mk82", 10f, 420f);
            var xf = MachineKit.ArmaXf("v_a10", 1f, 0f);
            var m = AssetLib.Load("v_a10");
            // Unlike the helicopter point readers, a missing point falls back to a given
            // model-space position, transformed the same way.
            Func<string, Vector3, Vector3> pt = (n, fb) => m.HasPt(n) ? xf.MultiplyPoint3x4(m.Pts[n]) : xf.MultiplyPoint3x4(fb);
            var spec = new MachineSpec { Key = "A10", Xf = xf, Mass = 800f };
            spec.Meshes.Add(new MeshPart("v_a10", "Body", false));
            if (AssetLib.Has("v_a10_gat")) spec.Meshes.Add(new MeshPart("v_a10_gat", "Gatling", true) { PivotAt = pt("mem_gatling_axis", new Vector3(0.12f, -0.37f, -6.9f)) });
            // Rocket pods hang just below the wing's rocket points; four Mk 82s go under the wings.
            var rl = m.HasPt("mem_rocket_1") ? m.Pts["mem_rocket_1"] : new Vector3(-4.7f, -0.45f, -0.87f);
            var rr = m.HasPt("mem_rocket_2") ? m.Pts["mem_rocket_2"] : new Vector3(4.83f, -0.45f, -0.87f);
            // Rocket points stay in model space because Hang and the muzzle lines below apply xf
            // themselves. Pods sit 0.05 below and 0.1 further along z; with the fallback left
            // point (-4.7, -0.45, -0.87), the left pod lands at (-4.7, -0.5, -0.77).
            var pods = new[] { rl + new Vector3(0f, -0.05f, 0.1f), rr + new Vector3(0f, -0.05f, 0.1f) };
            var bombs = new[] { new Vector3(-2.5f, -0.5f, -0.9f), new Vector3(2.55f, -0.5f, -0.9f), new Vector3(-3.55f, -0.5f, -0.95f), new Vector3(3.6f, -0.5f, -0.95f) };
            Hang(spec, xf, "w_lau131", "Pod", pods, "w_mk82", bombs);
            // Muzzles: cannon at the nose, rockets at the pods.
            var mc = pt("mem_kulomet", new Vector3(0.12f, -0.09f, -7.67f));
            spec.Empties.Add(new EmptySpec("GunMuzzle", null, mc, Vector3.forward));
            spec.Empties.Add(new EmptySpec("RocketL", null, xf.MultiplyPoint3x4(rl + new Vector3(0f, -0.15f, -1.1f)), Vector3.forward));
            spec.Empties.Add(new EmptySpec("RocketR", null, xf.MultiplyPoint3x4(rr + new Vector3(0f, -0.15f, -1.1f)), Vector3.forward));
            // A single seat, so JetBase's one-entry pose arrays match it.
            spec.Seats.Add(new SeatSpec(pt("seat_pilot_0", new Vector3(0.07f, 1.03f, -4.5f)) + Vector3.up * 0.10f, Vector3.forward) { KeepAI = false });
            // Two hit boxes: fuselage and wings.
            var bb = MachineKit.MeshBounds("v_a10", xf);
            // Fuselage box: centred on the bounds, a fixed 1.7 by 1.9 cross-section, 95% of the
            // length. Wing box: 95% of the width, 0.45 thick and 3.2 deep, 0.2 lower and 0.3
            // further along z.
            spec.Boxes.Add(new Bounds(new Vector3(bb.center.x, bb.center.y, bb.center.z), new Vector3(1.7f, 1.9f, bb.size.z * 0.95f)));
            spec.Boxes.Add(new Bounds(new Vector3(bb.center.x, bb.center.y - 0.2f, bb.center.z + 0.3f), new Vector3(bb.size.x * 0.95f, 0.45f, 3.2f)));
            // "GAU30" is the ordnance prefab registered at the top of this method.
            var b = MachineKit.MakeBase(spec); var js = JetBase(b, Content.Ord["GAU30"], Content.Ord.ContainsKey("Hydra") ? Content.Ord["Hydra"] : null, bomb);
            // bombLoad 4 matches the four bomb positions hung above, and rocketLoad sets the
            // rocket count.
            js.gunSound = "GAU8"; js.gunFallback = "BRRRT"; js.engineSound = "JetA10"; js.rocketLoad = 14; js.bombLoad = 4; js.speed = 62f;
            js.gunBurst = 2.5f; js.gunInterval = .03f; js.gunSpeed = 330f;
            var u = Units.Make(new UnitSpec { Key = "A10", Display = "A-10C Thunderbolt II (Air Strike)", Template = "UNIT_SECRET_WITCH_BROOM", Base = b, Right = null, TwoHanded = false, Health = 2800f, Cost = 7000, SizeRandom = 0f, Icon = Icon("v_a10"),
                Desc = "Close air support. Place it over the area you want hit: it comes in from behind your lines, strafes with the GAU-8, then comes round to fire its Hydra rockets and drop four Mk 82s (and again if it has stores left) before flying back to base. It drops flares and chaff and jinks when anti-air locks on, and it can be shot down." });
            Finish(u, "A10", pilot); US.Add(u);
        }
        static void BuildSu25()
        {
            // Same construction as BuildA10, for the SU25, which is added to RU. Rockets prefer
            // the "S8" ordnance from Build and fall back to "Hydra"; rocket stays null if neither
            // exists.
            if (!AssetLib.Has("v_su25")) return;
            var pilot = Crew("RUJetPilot", "Su-25 Pilot", "Russian Air Force attack pilot (ZSh-7).", null, P("emr_shirt", "emr_pants", "boots_ru", "zsh7", "gloves"), 100f, true, null, Icon("h_zsh7"));
            Content.OrdPrefab("GSh30", Content.RocketModel(0.2f, 0.018f, new Color(1f, 0.85f, 0.4f), new Color(1f, 0.85f, 0.4f), false), o => { o.directDamage = 120f; o.penMM = 55f; o.vehicleDamage = 240f; o.blastRadius = 1.8f; o.blastDamage = 45f; o.blastForce = 5f; o.blastPen = 0f; o.fxSize = 0.55f; o.boomSound = "Shell30"; o.gravity = 2f; o.life = 4f; });
            var bomb = BombPrefab("FAB250", "w_fab250", 10.5f, 440f);
            if (!Content.Ord.TryGetValue("S8", out var rocket)) Content.Ord.TryGetValue("Hydra", out rocket);
            var xf = MachineKit.ArmaXf("v_su25", 1f, 0f);
            var m = AssetLib.Load("v_su25");
            Func<string, Vector3, Vector3> pt = (n, fb) => m.HasPt(n) ? xf.MultiplyPoint3x4(m.Pts[n]) : xf.MultiplyPoint3x4(fb);
            var spec = new MachineSpec { Key = "SU25", Xf = xf, Mass = 800f };
            spec.Meshes.Add(new MeshPart("v_su25", "Body", false));
            // No named rocket points are read: pods and bombs use fixed model-space positions, and
            // the rocket muzzles sit 0.3 below and 1.25 back along z from each pod.
            var pods = new[] { new Vector3(-3.57f, -0.32f, -0.02f), new Vector3(3.57f, -0.32f, -0.02f) };
            var bombs = new[] { new Vector3(-1.99f, -0.29f, -0.55f), new Vector3(1.99f, -0.29f, -0.55f), new Vector3(-2.79f, -0.31f, -0.31f), new Vector3(2.78f, -0.31f, -0.31f) };
            Hang(spec, xf, "w_b8v20", "Pod", pods, "w_fab250", bombs);
            spec.Empties.Add(new EmptySpec("GunMuzzle", null, pt("mem_kulomet", new Vector3(0.33f, -1.04f, -5.8f)), Vector3.forward));
            spec.Empties.Add(new EmptySpec("RocketL", null, xf.MultiplyPoint3x4(pods[0] + new Vector3(0f, -0.3f, -1.25f)), Vector3.forward));
            spec.Empties.Add(new EmptySpec("RocketR", null, xf.MultiplyPoint3x4(pods[1] + new Vector3(0f, -0.3f, -1.25f)), Vector3.forward));
            spec.Seats.Add(new SeatSpec(pt("seat_pilot_0", new Vector3(0f, -0.37f, -3.37f)) + Vector3.up * 0.1f, Vector3.forward) { KeepAI = false });
            var bb = MachineKit.MeshBounds("v_su25", xf);
            spec.Boxes.Add(new Bounds(new Vector3(bb.center.x, bb.center.y, bb.center.z), new Vector3(1.6f, 1.8f, bb.size.z * 0.95f)));
            spec.Boxes.Add(new Bounds(new Vector3(bb.center.x, bb.center.y - 0.2f, bb.center.z + 0.6f), new Vector3(bb.size.x * 0.95f, 0.4f, 3f)));
            // No Gatling part is added for this aircraft, so JetBase leaves js.gatling null.
            var b = MachineKit.MakeBase(spec); var js = JetBase(b, Content.Ord["GSh30"], rocket, bomb);
            js.gunSound = "GSh302"; js.gunFallback = "Cannon30"; js.engineSound = "JetA10"; js.rocketLoad = 20; js.bombLoad = 4; js.speed = 70f;
            js.gunBurst = 1.6f; js.gunInterval = 0.025f; js.gunSpeed = 360f; js.enginePitch = 1.12f;
            var u = Units.Make(new UnitSpec { Key = "SU25", Display = "Su-25 Frogfoot (Air Strike)", Template = "UNIT_SECRET_WITCH_BROOM", Base = b, Right = null, TwoHanded = false, Health = 2400f, Cost = 6500, SizeRandom = 0f, Icon = Icon("v_su25"),
                Desc = "Russian close air support. Place it over the area you want hit: it runs in from behind your lines with the twin 30 mm GSh-30-2, then comes round to ripple S-8 rockets from both B-8 pods and drop four FAB-250s (and again if it has stores left) before heading home. Flares, chaff and hard jinks against anti-air; it can be shot down." });
            Finish(u, "SU25", pilot); RU.Add(u);
        }

        static void BuildMarines()
        {
            // Needs the mesh plus the Marine pilot and rifleman. Every other role falls back to
            // one of those two, so no Riders entry is null because of a missing role.
            if (!AssetLib.Has("v_uh1y") || Marines.Pilot == null || Marines.Rifleman == null) return;
            var pilot = Marines.Pilot;
            var crewChief = Marines.DoorGunner ?? Marines.Pilot;
            var rifleman = Marines.Rifleman;
            var iar = Marines.IAR ?? rifleman;
            var marksman = Marines.Marksman ?? rifleman;
            var smaw = Marines.SMAWGunner ?? rifleman;
            // Ten seats: index 1 takes seat_gunner_1 and is posed as a pilot, while seat_gunner_0
            // and seat_gunner_2 at indices 2 and 3 are the door gun seats (g2 on 2, g1 on 3). The
            // six passengers fill 4-9.
            Venom = Heli(new HeliDef
            {
                Key = "UH1Y", Display = "UH-1Y Venom (Marines)", Asset = "v_uh1y", Scale = 1.25f, Mode = "transport", Exit = "circle", Exclude = true,
                Desc = "Marine utility helicopter: six Marines (riflemen, an automatic rifleman, a marksman and a SMAW gunner) fast-rope onto the objective, then the Venom orbits the LZ while both crew chiefs work their GAU-17 door guns.",
                DoorGuns = new[]
                {
                    new DoorGunDef { Part = "g1", Seat = 3, Weapon = "M134Pintle", Loop = "M134Loop", YawPt = "mem_osaveze", PitchPt = "mem_osahlavne", MuzzlePt = "mem_muzzle_1", HandL = "mem_gunner_1_hand_l_axis", HandR = "mem_gunner_1_hand_r_axis" },
                    new DoorGunDef { Part = "g2", Seat = 2, Weapon = "M134Pintle", Loop = "M134Loop", YawPt = "mem_osaveze_2", PitchPt = "mem_osahlavne_2", MuzzlePt = "mem_muzzle_2", HandL = "mem_gunner_2_hand_l_axis", HandR = "mem_gunner_2_hand_r_axis" },
                },
                Seats = new[]
                {
                    S("seat_pilot_0", null, false), S("seat_gunner_1", null, false), S("seat_gunner_0", null, true), S("seat_gunner_2", null, true),
                    S("seat_cargo_1", null, true), S("seat_cargo_4", null, true), S("seat_cargo_5", null, true), S("seat_cargo_6", null, true),
                    S("seat_cargo_7", null, true), S("seat_cargo_8", null, true),
                },
                Riders = new[] { pilot, pilot, crewChief, crewChief, rifleman, iar, rifleman, marksman, smaw, rifleman },
                PilotSeats = 2, PassengerFrom = 4, PassengerCount = 6,
                Ropes = new[] { new Vector3(1.45f, -0.25f, -2.7f), new Vector3(-1.45f, -0.25f, -2.7f), new Vector3(1.45f, -0.25f, -1.95f), new Vector3(-1.45f, -0.25f, -1.95f) },
                Health = 2400f, Cost = 7200, Flares = true, Loop = "HeliUH60", Engine = "HeliUH60Engine", MainPivot = "mem_velka_osa", TailPivot = "mem_mala_osa",
                CruiseAlt = 18f, Speed = 27f, DropAlt = 11f, Orbit = 36f, Standoff = 34f,
            });
            // Added to Marines.Support only when the build succeeded.
            if (Venom != null) Marines.Support.Add(Venom);
            // The AH1Z is added only when Units.All holds it under that key. It was built in
            // Build's block above and also stays in US.
            if (Units.All.TryGetValue("AH1Z", out var viper) && viper != null) Marines.Support.Add(viper);
            Plugin.Log.LogInfo("marine aviation: UH-1Y " + (Venom != null ? "ok" : "failed"));
        }
        /// <summary>
        /// Per-army lists filled by Build and its sub-builders. Failed Heli results are removed
        /// before logging; BuildA10 and BuildSu25 add their blueprints directly.
        /// </summary>
        public static readonly List<UnitBlueprint> US = new List<UnitBlueprint>(), RU = new List<UnitBlueprint>(), UK = new List<UnitBlueprint>();
    }
}
