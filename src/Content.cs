/*
 * Builds every unit, weapon, piece of gear and faction of the mod in one pass. Build runs the
 * subsystem initialisers in a fixed order, then fills the static Bullets and Ord dictionaries.
 * BuildInfantry and the later builders look up ammunition in those dictionaries by key, so the
 * ammunition builders must run first. Infantry blueprints come from Make, which finds or renders
 * an icon for each one, and are appended to the shared US and RU lists. BuildFactions then adds
 * vehicles, aircraft and other units to those lists and registers each faction, and the Built flag
 * turns any later call to Build into a no-op.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using UnityEngine;

namespace ModernWarfare
{
    /// <summary>
    /// All state here is static, so whatever Build produced stays in these dictionaries and lists
    /// for the rest of the process and is read directly by other classes.
    /// </summary>
    public static class Content
    {
        /// <summary>
        /// Set to true only after every step of Build has returned. An exception escaping one of
        /// the unguarded steps leaves it false.
        /// </summary>
        public static bool Built;
        /// <summary>
        /// Set by BuildGear when the imported gear assets were registered. BuildInfantry reads it
        /// afterwards to choose between the imported and procedural gear key lists, so it must be
        /// set before those lists are built.
        /// </summary>
        public static bool UsingImportedGear;

        /// <summary>
        /// Shorthand for a fully opaque colour from 0–1 channel values, used for the tracer colours
        /// in BuildBullets.
        /// </summary>
        static Color C(float r, float g, float b) { return new Color(r, g, b, 1f); }

        /// <summary>
        /// Entry point for content creation. It must run after the game's own systems are
        /// available, because every step below creates Unity objects and registers them with the
        /// game.
        /// </summary>
        public static void Build()
        {
            // Makes repeat calls free: once a full build has finished, nothing is rebuilt or
            // registered twice.
            if (Built) return;
            // Real time since startup is unaffected by Time.timeScale, so the duration logged at
            // the end is wall-clock build time.
            float t0 = Time.realtimeSinceStartup;
            // The initialisers all run before any content is built, and Sounds.BuildAll comes
            // after Sounds.Init. Keep new content steps below this block.
            Registry.Init();
            AssetLib.Init();
            Mats.Init();
            FX.Init();
            Sounds.Init();
            Sounds.BuildAll();
            Body.Calibrate();
            // Calibration data is written only when developer output is switched on, and goes into
            // the developer directory.
            if (Plugin.DevOutput) Body.DumpDev(Plugin.DevDir);
            Gear.Init();
            Weapons.Init();

            // These three steps are not wrapped in try. BuildInfantry indexes Bullets and Ord by
            // key, so it throws KeyNotFoundException if either ammunition step is skipped or
            // reordered, and any throw here ends Build before Built is set.
            BuildBullets();
            BuildOrdnance();
            BuildInfantry();
            // Each later builder is isolated: an exception is logged with the builder's name and
            // the remaining builders still run. BuildFactions then works with whatever the failed
            // builder managed to register.
            try { British.BuildInfantry(); } catch (Exception e) { Plugin.Log.LogError("british infantry failed: " + e); }
            try { Marines.Build(); } catch (Exception e) { Plugin.Log.LogError("marines failed: " + e); }
            try { Vehicles.Build(); } catch (Exception e) { Plugin.Log.LogError("vehicles failed: " + e); }
            try { Aircraft.Build(); } catch (Exception e) { Plugin.Log.LogError("aircraft failed: " + e); }
            try { Vehicles.BuildNaval(); } catch (Exception e) { Plugin.Log.LogError("naval failed: " + e); }
            try { Fortifications.Build(); } catch (Exception e) { Plugin.Log.LogError("fortifications failed: " + e); }
            try { Specials.Build(); } catch (Exception e) { Plugin.Log.LogError("specials failed: " + e); }
            try { Police.Build(); } catch (Exception e) { Plugin.Log.LogError("police failed: " + e); }
            try { Uniforms.ApplyInsignia(); } catch (Exception e) { Plugin.Log.LogError("insignia failed: " + e); }
            // Receives the whole Ord dictionary as it stands now, after the builders above, so it
            // sees any entries they added through the public OrdPrefab.
            try { Tracers.ApplyToShells(Ord); } catch (Exception e) { Plugin.Log.LogError("shell tracers failed: " + e); }
            // Runs after every unit builder because it reads the unit lists those builders filled.
            BuildFactions();
            // Called only after all units and factions exist.
            CloneFix.RegisterAll();

            Built = true;
            // Reports elapsed seconds with two decimals and the sizes of the unit, weapon and prop
            // registries at the end of the build.
            Plugin.Log.LogInfo(string.Format("Modern Warfare content built in {0:0.00}s: {1} units, {2} weapons, {3} props",
                Time.realtimeSinceStartup - t0, Registry.OurUnits.Count, Weapons.All.Count, Gear.Props.Count));
        }

        // ---------------- ammo ----------------
        public static readonly Dictionary<string, GameObject> Bullets = new Dictionary<string, GameObject>();
        /// <summary>
        /// Maps an ordnance key to its prefab root. OrdPrefab writes with the indexer, so a
        /// repeated key replaces the earlier prefab without error.
        /// </summary>
        public static readonly Dictionary<string, GameObject> Ord = new Dictionary<string, GameObject>();

        /// <summary>
        /// Fills Bullets. Each entry is stored under a short lookup key, which is the key
        /// BuildInfantry uses and not always the name passed to Weapons.Bullet: for example "762R"
        /// is stored for the name "762x54R".
        /// </summary>
        static void BuildBullets()
        {
            // Two tracer colours shared by most rounds; the pistol and shotgun rounds use the
            // third, coaxC.
            Color tracer = C(1f, 0.42f, 0.22f);
            Color tracerG = C(0.45f, 1f, 0.4f);
            Color coaxC = C(1f, 0.85f, 0.6f);
            Bullets["556"] = Weapons.Bullet("556", 55, 230, 6, 1500f, 3f, 8f, 0f, tracer, 0.05f, 1);
            Bullets["545"] = Weapons.Bullet("545", 52, 230, 6, 1400f, 3f, 7f, 0f, tracerG, 0.05f, 1);
            Bullets["762R"] = Weapons.Bullet("762x54R", 85, 240, 6, 2600f, 3.4f, 12f, 4f, tracerG, 0.07f, 2);
            Bullets["762N"] = Weapons.Bullet("762x51", 150, 260, 5, 4000f, 3.3f, 12f, 4f, tracer, 0.06f, 2);
            Bullets["SVD"] = Weapons.Bullet("762x54R_sniper", 175, 260, 5, 4500f, 3.6f, 13f, 5f, tracerG, 0.06f, 2);
            Bullets["50"] = Weapons.Bullet("50BMG", 650, 300, 4, 12000f, 7.5f, 32f, 90f, tracer, 0.1f, 3);
            Bullets["9mm"] = Weapons.Bullet("9mm", 35, 180, 8, 900f, 1f, 2f, 0f, coaxC, 0.03f, 1);
            Bullets["12ga"] = Weapons.Bullet("12ga", 24, 170, 9, 700f, 0.8f, 1f, 0f, coaxC, 0.02f, 1);
            Bullets["9x39"] = Weapons.Bullet("9x39", 75, 200, 7, 1600f, 3.2f, 8f, 0f, C(0.8f, 0.8f, 0.8f), 0.025f, 1);
            // "127" and "50HMG" get identical numeric arguments and differ only in their name and
            // tracer colour; "coaxN" and "coaxR" below differ only in name, tracer colour and one
            // value (3.3 against 3.4).
            Bullets["127"] = Weapons.Bullet("127HMG", 320, 280, 4, 8000f, 7f, 28f, 70f, tracerG, 0.11f, 2);
            Bullets["50HMG"] = Weapons.Bullet("50HMG", 320, 280, 4, 8000f, 7f, 28f, 70f, tracer, 0.11f, 2);
            Bullets["coaxN"] = Weapons.Bullet("762coaxN", 85, 240, 6, 2400f, 3.3f, 10f, 4f, tracer, 0.07f, 2);
            Bullets["coaxR"] = Weapons.Bullet("762coaxR", 85, 240, 6, 2400f, 3.4f, 10f, 4f, tracerG, 0.07f, 2);
        }

        /// <summary>
        /// Creates a root object named "MW_O_" plus the key, adds an optional visual child,
        /// attaches an Ordnance component and registers the root in Ord. A null model gives a
        /// prefab with no visual child. A null cfg leaves every Ordnance field at its default apart
        /// from kind.
        /// </summary>
        public static GameObject OrdPrefab(string key, MB model, Action<Ordnance> cfg)
        {
            var root = Prefabs.New("MW_O_" + key);
            if (model != null)
            {
                // worldPositionStays is false, so the child keeps an identity local transform and
                // the model lines up with the root's origin.
                var m = new GameObject("Model"); m.transform.SetParent(root.transform, false);
                m.AddComponent<MeshFilter>().sharedMesh = model.ToMesh("mw_o_" + key);
                // Every ordnance visual shares the single Mats.VC material.
                m.AddComponent<MeshRenderer>().sharedMaterial = Mats.VC;
            }
            var o = root.AddComponent<Ordnance>();
            o.kind = key;
            // The callback runs after kind is set, so it can still read or overwrite kind.
            if (cfg != null) cfg(o);
            // Registering before returning lets callers that ignore the return value still find
            // the prefab in Ord.
            Ord[key] = root;
            return root;
        }

        /// <summary>
        /// Builds the shape along local Z, centred on the origin. The body cylinder runs from
        /// -len/2 to 0.3·len, and the nose runs from 0.3·len to len/2, narrowing from r to 0.15·r.
        /// With len 0.95 the body spans -0.475 to 0.285 and the nose 0.285 to 0.475.
        /// </summary>
        public static MB RocketModel(float len, float r, Color body, Color nose, bool fins)
        {
            var m = new MB();
            m.Paint(body).Cyl(new Vector3(0, 0, -len * 0.5f), new Vector3(0, 0, len * 0.3f), r, 8);
            m.Paint(nose).Cyl(new Vector3(0, 0, len * 0.3f), new Vector3(0, 0, len * 0.5f), r, r * 0.15f, 8, false, true);
            // Four fins are placed at i·90 degrees about Z (0, 90, 180 and 270), each offset 1.6·r
            // from the axis and centred at -0.42·len. Each rotation is bracketed by Push and Pop
            // so one fin's rotation is not added to the next.
            if (fins)
                for (int i = 0; i < 4; i++)
                    m.Paint(body).Push().Rot(0, 0, i * 90f).Box(new Vector3(0, r * 1.6f, -len * 0.42f), new Vector3(r * 0.25f, r * 1.4f, len * 0.14f)).Pop();
            return m;
        }

        /// <summary>
        /// Creates the five ordnance prefabs used by the infantry launchers and underbarrel
        /// grenades. Their keys ("PG7VL", "Javelin", "Stinger", "Igla", "40mm") must match the Ord
        /// lookups in BuildInfantry.
        /// </summary>
        static void BuildOrdnance()
        {
            // RPG-7 PG-7VL HEAT, unguided
            OrdPrefab("PG7VL", RocketModel(0.95f, 0.05f, Pal.RuGreen, Pal.RuGreen, true), o =>
            {
                // Unguided: no guide is set, and the motor runs for 0.6 s while gravity stays at
                // 4.
                o.directDamage = 400f; o.penMM = 500f; o.heat = true; o.vehicleDamage = 900f;
                o.blastRadius = 2.6f; o.blastDamage = 110f; o.blastForce = 9f; o.fxSize = 1.1f;
                o.boomSound = "ExplM"; o.gravity = 4f;
                o.thrust = 40f; o.motorTime = 0.6f; o.maxSpeed = 140f;
                o.smoke = 0.35f; o.smokeSize = 0.35f; o.life = 5f;
            });
            // Javelin FGM-148 tandem top attack
            OrdPrefab("Javelin", RocketModel(1.10f, 0.065f, Pal.Olive, Pal.C(0x6B6B55), true), o =>
            {
                o.directDamage = 600f; o.penMM = 760f; o.heat = true; o.tandem = true; o.vehicleDamage = 1700f;
                o.blastRadius = 3.2f; o.blastDamage = 220f; o.blastForce = 11f; o.fxSize = 1.5f;
                o.boomSound = "ExplL";
                // Top-attack guidance together with topAltitude 30; the turn rate is the lowest of
                // the three guided rounds.
                o.guide = Ordnance.Guide.TopAttack; o.turnRate = 85f;
                o.thrust = 60f; o.motorTime = 3f; o.maxSpeed = 95f; o.topAltitude = 30f;
                o.ignite = 0.35f; o.igniteSound = "ATGM";
                o.smoke = 0.3f; o.smokeSize = 0.45f; o.life = 14f;
            });
            // Stinger POST IR
            OrdPrefab("Stinger", RocketModel(1.30f, 0.040f, Pal.C(0xC8C8C0), Pal.C(0x6D7060), true), o =>
            {
                o.directDamage = 700f; o.penMM = 40f; o.vehicleDamage = 900f;
                o.blastRadius = 3f; o.blastDamage = 260f; o.fxSize = 0.9f; o.boomSound = "ExplM";
                // IR guidance with a proximity distance and a flare chance, set only on the two IR
                // rounds.
                o.guide = Ordnance.Guide.IR; o.turnRate = 160f;
                o.thrust = 120f; o.motorTime = 3f; o.maxSpeed = 230f;
                o.proximity = 3.5f; o.flareChance = 0.5f;
                o.smoke = 0.3f; o.smokeSize = 0.4f; o.life = 9f;
            });
            // Same as the Stinger apart from colours and four values: turnRate 150 against 160,
            // thrust 115 against 120, maxSpeed 220 against 230 and flareChance 0.45 against 0.5.
            OrdPrefab("Igla", RocketModel(1.30f, 0.040f, Pal.RuGreen, Pal.C(0x2A2E22), true), o =>
            {
                o.directDamage = 700f; o.penMM = 40f; o.vehicleDamage = 900f;
                o.blastRadius = 3f; o.blastDamage = 260f; o.fxSize = 0.9f; o.boomSound = "ExplM";
                o.guide = Ordnance.Guide.IR; o.turnRate = 150f;
                o.thrust = 115f; o.motorTime = 3f; o.maxSpeed = 220f;
                o.proximity = 3.5f; o.flareChance = 0.45f;
                o.smoke = 0.3f; o.smokeSize = 0.4f; o.life = 9f;
            });
            // GP-25 / M320 40mm HE grenade
            OrdPrefab("40mm", RocketModel(0.12f, 0.025f, Pal.Olive, Pal.Brass, false), o =>
            {
                // Built without fins. No thrust, motor time or guidance is set, so those fields
                // keep the Ordnance defaults.
                o.directDamage = 90f; o.penMM = 40f; o.heat = true; o.vehicleDamage = 60f;
                o.blastRadius = 3.4f; o.blastDamage = 95f; o.blastForce = 8f; o.fxSize = 0.7f; o.boomSound = "ExplS";
                o.gravity = 9.8f; o.life = 6f;
            });
        }

        // ---------------- infantry family ----------------
        static GameObject G(string k)
        {
            // Looks a registered prop up by key. A missing key yields null, which P below drops
            // from the kit.
            GameObject g;
            return Gear.Props.TryGetValue(k, out g) ? g : null;
        }

        /// <summary>
        /// Registers the imported gear set, but only if the "h_ach" asset exists. That single check
        /// gates the whole set, and the other asset names are not checked here. Most keys match the
        /// procedural keys in BuildGear, so unit kits can name the same key on either path.
        /// "chops", "gpnvg", "pvs15", "1pn138" and the two belt kits exist only here. On true,
        /// BuildGear skips all procedural props.
        /// </summary>
        static bool ImportedGear()
        {
            // Nothing is registered on this path, so BuildGear falls through to the procedural
            // props.
            if (!AssetLib.Has("h_ach")) return false;
            var head = Landfall.TABS.UnitRig.GearType.HeadHat;
            Gear.ImportedProp("ach", "ACH Helmet (OCP, Comtac)", head, "head", "h_ach", Gear.HeadFit(1.0f));
            Gear.ImportedProp("fast", "FAST Ballistic (Foliage Green, NSW)", head, "head", "h_fast", Gear.HeadFit(1.0f));
            Gear.ImportedProp("heavyfast", "Heavy FAST (Shark Nose Art)", head, "head", "h_heavyfast", Gear.HeadFit(1.08f));
            Gear.ImportedProp("chops", "FAST Mandible Chops (Shark Mouth)", head, "head", "h_chops", Gear.HeadFit(1.08f));
            Gear.ImportedProp("6b47", "6B47 Ratnik Helmet (ESS)", head, "head", "h_6b47", Gear.HeadFit(1.0f));
            Gear.ImportedProp("6b47hs", "6B47 Ratnik Helmet", head, "head", "h_6b47hs", Gear.HeadFit(1.0f));
            Gear.ImportedProp("gpnvg", "GPNVG-18 Quad NVG", head, "head", "n_gpnvg", Gear.HeadFit(1.0f));
            Gear.ImportedProp("pvs15", "AN/PVS-15 NVG", head, "head", "n_pvs15", Gear.HeadFit(1.08f));
            Gear.ImportedProp("1pn138", "1PN138 NVG", head, "head", "n_1pn138", Gear.HeadFit(1.0f));
            var hat = Landfall.TABS.UnitRig.GearType.Hat;
            var belt = Landfall.TABS.UnitRig.GearType.Belt;
            // Vests are registered as Hat gear on the torso and belt kits as Belt gear on the hip,
            // the same slots the procedural path uses.
            Gear.ImportedProp("pc_coyote", "Plate Frame (Rifleman, Coyote)", hat, "torso", "v_plateframe", Gear.ChestFit(1f));
            Gear.ImportedProp("pc_coyote_belt", "Plate Frame Belt Kit", belt, "hip", "v_plateframe_hip", Gear.ChestFit(1f));
            Gear.ImportedProp("pc_ranger", "Plate Frame (Team Leader)", hat, "torso", "v_sof", Gear.ChestFit(1f));
            Gear.ImportedProp("pc_ranger_belt", "Team Leader Belt Kit", belt, "hip", "v_sof_hip", Gear.ChestFit(1f));
            Gear.ImportedProp("iotv", "IOTV (SAW Gunner, OCP)", hat, "torso", "v_iotv_saw", Gear.ChestFit(1.04f));
            Gear.ImportedProp("6b45", "6B45 Ratnik Vest (Rifleman)", hat, "torso", "v_6b45", Gear.ChestFit(1f));
            Gear.ImportedProp("6b45mg", "6B45 Ratnik Vest (Machine Gunner)", hat, "torso", "v_6b45mg", Gear.ChestFit(1f));
            Gear.Boots("boots_us", "Combat Boots (Coyote)", Pal.C(0x8C7458));
            Gear.Boots("boots_ru", "Combat Boots (Black)", Pal.C(0x2A2A2A));
            return true;
        }

        /// <summary>
        /// Uniforms are made on both paths, before the imported-gear check. For each uniform,
        /// Uniforms.Make is tried first; a null result falls back to Gear.Uniform under the same
        /// key and name, so each uniform key is always registered.
        /// </summary>
        static void BuildGear()
        {
            // One material array shared by every accessory below; each of those props passes -1 as
            // its last argument, while helmets and vests pass 2.
            var vc = new Material[] { Mats.VC };
            // The OCP and EMR regions share their first four values and differ only in the last
            // one (0.360 against 0.300); tops and bottoms use different values.
            var ocpTop = new Uniforms.Region(1.22f, 1.712f, 0.86f, 0.016f, 0.360f);
            var ocpBot = new Uniforms.Region(0.10f, 1.310f, 0.50f, 0.011f, 0.360f);
            var emrTop = new Uniforms.Region(1.22f, 1.712f, 0.86f, 0.016f, 0.300f);
            var emrBot = new Uniforms.Region(0.10f, 1.310f, 0.50f, 0.011f, 0.300f);
            if (Uniforms.Make("ocp_shirt", "OCP Combat Shirt", "CP_Western_torso011", Gear.MatMulticam, ocpTop) == null)
                Gear.Uniform("ocp_shirt", "OCP Combat Shirt", "CP_Western_torso011", Gear.MatMulticam, new int[1], true);
            if (Uniforms.Make("ocp_pants", "OCP Trousers", "CP_Western_pants002", Gear.MatMulticam, ocpBot) == null)
                Gear.Uniform("ocp_pants", "OCP Trousers", "CP_Western_pants002", Gear.MatMulticam, new int[1], true);
            if (Uniforms.Make("emr_shirt", "EMR Ratnik Shirt", "CP_Western_torso011", Gear.MatEMR, emrTop) == null)
                Gear.Uniform("emr_shirt", "EMR Ratnik Shirt", "CP_Western_torso011", Gear.MatEMR, new int[1], true);
            if (Uniforms.Make("emr_pants", "EMR Ratnik Trousers", "CP_Western_pants002", Gear.MatEMR, emrBot) == null)
                Gear.Uniform("emr_pants", "EMR Ratnik Trousers", "CP_Western_pants002", Gear.MatEMR, new int[1], true);

            // On the imported path the method returns here. The procedural helmets, vests, belts,
            // knee pads, gloves, packs, deltoid, groin pieces, balaclava and the olive variants
            // are then never registered, and kits naming them lose those entries in P.
            if (ImportedGear())
            {
                UsingImportedGear = true;
                return;
            }

            // Plain helmets get a fixed three-material array; the helmets that go through
            // Gear.HelmetMats pass a name, a colour, a flag and an integer instead.
            Gear.Prop("ach", "ACH Helmet (OCP)", Landfall.TABS.UnitRig.GearType.HeadHat,
                "head", Gear.Helmet(new Gear.HelmetCfg { Kind = "ACH", Headset = false }),
                new Material[] { Gear.MatMulticam, Mats.VC, Mats.TeamRed }, 2);
            Gear.Prop("fast", "FAST SF Helmet + GPNVG-18", Landfall.TABS.UnitRig.GearType.HeadHat,
                "head", Gear.Helmet(new Gear.HelmetCfg { Kind = "FAST", NVG = true, Quad = true, Headset = true }),
                Gear.HelmetMats("mw_fast_rg", Pal.Ranger, false, 3), 2);
            Gear.Prop("heavyfast", "Heavy FAST Helmet (Shark Nose Art)", Landfall.TABS.UnitRig.GearType.HeadHat,
                "head", Gear.Helmet(new Gear.HelmetCfg { Kind = "HEAVYFAST", NVG = true, Quad = false, Headset = true, Shark = true }),
                Gear.HelmetMats("mw_fast_shark", Pal.Coyote, true, 5), 2);
            Gear.Prop("6b47", "6B47 Ratnik Helmet (EMR)", Landfall.TABS.UnitRig.GearType.HeadHat,
                "head", Gear.Helmet(new Gear.HelmetCfg { Kind = "6B47" }),
                new Material[] { Gear.MatEMR, Mats.VC, Mats.TeamRed }, 2);
            Gear.Prop("6b47hs", "6B47 Helmet + Headset", Landfall.TABS.UnitRig.GearType.HeadHat,
                "head", Gear.Helmet(new Gear.HelmetCfg { Kind = "6B47", Headset = true }),
                new Material[] { Gear.MatEMR, Mats.VC, Mats.TeamRed }, 2);
            Gear.Prop("6b47olive", "6B47 Helmet (Olive) + NVG", Landfall.TABS.UnitRig.GearType.HeadHat,
                "head", Gear.Helmet(new Gear.HelmetCfg { Kind = "6B47", Headset = true, NVG = true }),
                Gear.HelmetMats("mw_6b47_olive", Pal.RuGreen, false, 9), 2);

            // Each vest is configured through a VestCfg; only the textured vests pass a camouflage
            // material to Gear.VestMats, the rest pass null.
            Gear.Prop("pc_coyote", "Plate Carrier (Coyote)", Landfall.TABS.UnitRig.GearType.Hat,
                "torso", Gear.Vest(new Gear.VestCfg { Kind = "PC", Cloth = Pal.Coyote, Pouch = Pal.Coyote, Strap = Pal.C(0x5E4F3A), Mags = 3 }),
                Gear.VestMats(null), 2);
            Gear.Prop("pc_ranger", "SF Plate Carrier (Ranger Green)", Landfall.TABS.UnitRig.GearType.Hat,
                "torso", Gear.Vest(new Gear.VestCfg { Kind = "PC", Cloth = Pal.Ranger, Pouch = Pal.Ranger, Strap = Pal.C(0x33372B), Mags = 3, Radio = true }),
                Gear.VestMats(null), 2);
            Gear.Prop("iotv", "Heavy Armour Vest (IOTV)", Landfall.TABS.UnitRig.GearType.Hat,
                "torso", Gear.Vest(new Gear.VestCfg { Kind = "HEAVY", Cloth = Pal.Coyote, Pouch = Pal.Coyote, Strap = Pal.C(0x5E4F3A), Mags = 0, SawPouches = true, Radio = true, Textured = true }),
                Gear.VestMats(Gear.MatMulticam), 2);
            Gear.Prop("6b45", "6B45 Ratnik Vest (EMR)", Landfall.TABS.UnitRig.GearType.Hat,
                "torso", Gear.Vest(new Gear.VestCfg { Kind = "RATNIK", Cloth = Pal.RuGreen, Pouch = Pal.RuGreen, Strap = Pal.C(0x3C4029), Mags = 4, AkMags = true, Textured = true }),
                Gear.VestMats(Gear.MatEMR), 2);
            Gear.Prop("6b45mg", "6B45 Vest (MG pouches)", Landfall.TABS.UnitRig.GearType.Hat,
                "torso", Gear.Vest(new Gear.VestCfg { Kind = "RATNIK", Cloth = Pal.RuGreen, Pouch = Pal.RuGreen, Strap = Pal.C(0x3C4029), Mags = 0, SawPouches = true, Radio = true, Textured = true }),
                Gear.VestMats(Gear.MatEMR), 2);
            Gear.Prop("6b45olive", "6B45 Vest (Olive, Spetsnaz)", Landfall.TABS.UnitRig.GearType.Hat,
                "torso", Gear.Vest(new Gear.VestCfg { Kind = "PC", Cloth = Pal.RuGreen, Pouch = Pal.RuGreen, Strap = Pal.C(0x2C3020), Mags = 4, AkMags = true, Radio = true }),
                Gear.VestMats(null), 2);

            // From here on each accessory is a single-material prop using the shared vc array.
            Gear.Prop("belt_us", "Battle Belt (M17 holster)", Landfall.TABS.UnitRig.GearType.Belt,
                "hip", Gear.Belt(Pal.Coyote, Pal.Coyote, true, Pal.Black), vc, -1);
            Gear.Prop("belt_ru", "Ratnik Belt (PL-15 holster)", Landfall.TABS.UnitRig.GearType.Belt,
                "hip", Gear.Belt(Pal.RuGreen, Pal.RuGreen, true, Pal.Black), vc, -1);
            Gear.Prop("groin_us", "Groin Protector", Landfall.TABS.UnitRig.GearType.Belt,
                "hip", Gear.Groin(Pal.Coyote), vc, -1);
            Gear.Prop("groin_ru", "Groin Protector (Ratnik)", Landfall.TABS.UnitRig.GearType.Belt,
                "hip", Gear.Groin(Pal.RuGreen), vc, -1);
            Gear.Prop("deltoid", "Deltoid Armour", Landfall.TABS.UnitRig.GearType.Shoulder,
                "armL", Gear.Deltoid(Pal.Coyote), vc, -1);
            // Knee pads, boots and gloves are attached to one side ("shinL", "foreL"), and all
            // three knee-pad and boot props use the Shirt gear type.
            Gear.Prop("knee_us", "Knee Pads (Coyote)", Landfall.TABS.UnitRig.GearType.Shirt,
                "shinL", Gear.KneePad(Pal.Coyote), vc, -1);
            Gear.Prop("knee_ru", "Knee Pads (Black)", Landfall.TABS.UnitRig.GearType.Shirt,
                "shinL", Gear.KneePad(Pal.Black), vc, -1);
            Gear.Prop("boots_us", "Combat Boots (Coyote)", Landfall.TABS.UnitRig.GearType.Shirt,
                "shinL", Gear.Boot(Pal.C(0x8C7458), Pal.C(0x2E2A24)), vc, -1);
            Gear.Prop("boots_ru", "Combat Boots (Black)", Landfall.TABS.UnitRig.GearType.Shirt,
                "shinL", Gear.Boot(Pal.C(0x262626), Pal.C(0x111111)), vc, -1);
            Gear.Prop("gloves", "Tactical Gloves", Landfall.TABS.UnitRig.GearType.Hand,
                "foreL", Gear.Glove(Pal.C(0x3A3A33)), vc, -1);
            Gear.Prop("pack_us", "Assault Pack", Landfall.TABS.UnitRig.GearType.Hat,
                "torso", Gear.AssaultPack(Pal.Coyote, Pal.C(0x5E4F3A)), vc, -1);
            Gear.Prop("pack_ru", "Ratnik Pack", Landfall.TABS.UnitRig.GearType.Hat,
                "torso", Gear.AssaultPack(Pal.RuGreen, Pal.C(0x3C4029)), vc, -1);
            Gear.Prop("balaclava", "Balaclava", Landfall.TABS.UnitRig.GearType.HeadHat,
                "head", Gear.Balaclava(Pal.C(0x2B2D26)), vc, -1);
        }

        /// <summary>
        /// Thin pass-through kept so the infantry code reads uniformly.
        /// </summary>
        static GameObject Gun(GunSpec s)
        {
            return Weapons.Gun(s);
        }

        /// <summary>
        /// Creates the infantry weapons, armour profiles and blueprints, and appends the blueprints
        /// to US and RU in the order written, which is also their order in those lists. BuildGear
        /// must run first so the prop lookups inside P succeed.
        /// </summary>
        static void BuildInfantry()
        {
            BuildGear();
            // Every lookup in bul throws if BuildBullets did not create that key.
            var bul = Bullets;

            // US ---------------------------------------------------------
            var m4 = Gun(new GunSpec { Key = "M4A1", Display = "M4A1 Carbine (ACOG)", Sound = "M4A1", Model = Guns.M4A1(),
                Projectile = bul["556"], Burst = 3, BurstDelay = 0.075f, Cooldown = 0.55f, Mag = 10, Reload = 2.4f,
                Spread = 1.1f, Range = 48f, ShootRecoil = 2.5f, TorsoRecoil = 1.5f, Cost = 300 });
            // Differs from the M4A1 configuration in burst 4, shorter cooldown, smaller magazine
            // and tighter spread.
            var hk = Gun(new GunSpec { Key = "HK416", Display = "HK416 (SOF modified)", Sound = "HK416", Model = Guns.HK416(),
                Projectile = bul["556"], Burst = 4, BurstDelay = 0.070f, Cooldown = 0.42f, Mag = 8, Reload = 1.9f,
                Spread = 0.65f, Range = 52f, ShootRecoil = 2.0f, TorsoRecoil = 1.2f, Cost = 500 });
            // Heavy guns set Mass, Hold, Heavy and Kick; the light rifles leave them at the
            // GunSpec defaults.
            var m249 = Gun(new GunSpec { Key = "M249", Display = "M249 SAW", Sound = "M249", Model = Guns.M249(),
                Projectile = bul["556"], Burst = 8, BurstDelay = 0.075f, Cooldown = 0.75f, Mag = 25, Reload = 6.5f,
                Spread = 2.2f, Range = 50f, ShootRecoil = 2.0f, TorsoRecoil = 2.5f, Mass = 11f, Hold = 0.7f, Heavy = true, Kick = 0.02f, LeftHandZ = 0.27f, Cost = 600 });
            // Single-shot weapons set Burst to 1 and omit BurstDelay.
            var m110 = Gun(new GunSpec { Key = "M110", Display = "M110A1 CSASS", Sound = "M110", Model = Guns.M110(),
                Projectile = bul["762N"], Burst = 1, Cooldown = 1.10f, Mag = 20, Reload = 3.2f, Spread = 0.18f,
                Range = 85f, ShootRecoil = 6f, TorsoRecoil = 3f, Mass = 7f, Cost = 500 });
            var m107 = Gun(new GunSpec { Key = "M107", Display = "Barrett M107 (.50 BMG)", Sound = "M107", Model = Guns.M107(),
                Projectile = bul["50"], Burst = 1, Cooldown = 2.30f, Mag = 10, Reload = 4.5f, Spread = 0.15f,
                Range = 110f, ShootRecoil = 16f, TorsoRecoil = 9f, Mass = 14f, Hold = 0.8f, Heavy = true, Kick = 0.05f, LeftHandZ = 0.33f, Cost = 900 });
            // RU ---------------------------------------------------------
            var akm = Gun(new GunSpec { Key = "AK74M", Display = "AK-74M", Sound = "AK74M", Model = Guns.AK74M(),
                Projectile = bul["545"], Burst = 4, BurstDelay = 0.100f, Cooldown = 0.62f, Mag = 8, Reload = 2.6f,
                Spread = 1.40f, Range = 46f, ShootRecoil = 2.5f, TorsoRecoil = 1.6f, LeftHandZ = 0.27f, Cost = 280 });
            var ak12 = Gun(new GunSpec { Key = "AK12", Display = "AK-12 (Spetsnaz)", Sound = "AK12", Model = Guns.AK12(),
                Projectile = bul["545"], Burst = 3, BurstDelay = 0.088f, Cooldown = 0.50f, Mag = 10, Reload = 2.1f,
                Spread = 0.85f, Range = 50f, ShootRecoil = 2.2f, TorsoRecoil = 1.3f, LeftHandZ = 0.29f, Cost = 450 });
            // The belt-fed machine guns also set ModelOffset, shifting the model forward along Z
            // by 0.24 here and 0.17 for the PKP.
            var pkm = Gun(new GunSpec { Key = "PKM", Display = "PKM", Sound = "PKM", Model = Guns.PKM(),
                ModelOffset = new Vector3(0, 0, 0.24f),
                Projectile = bul["762R"], Burst = 7, BurstDelay = 0.092f, Cooldown = 0.85f, Mag = 14, Reload = 7f,
                Spread = 2.40f, Range = 55f, ShootRecoil = 2.5f, TorsoRecoil = 3f, Mass = 10f, Hold = 0.75f, Heavy = true, LeftHandZ = 0.30f, Cost = 550 });
            var pkp = Gun(new GunSpec { Key = "PKP", Display = "PKP Pecheneg", Sound = "PKP", Model = Guns.PKP(),
                ModelOffset = new Vector3(0, 0, 0.17f),
                Projectile = bul["762R"], Burst = 9, BurstDelay = 0.088f, Cooldown = 0.85f, Mag = 11, Reload = 6.5f,
                Spread = 1.70f, Range = 60f, ShootRecoil = 2.5f, TorsoRecoil = 3f, Mass = 12f, Hold = 0.7f, Heavy = true, LeftHandZ = 0.34f, Cost = 650 });
            var svd = Gun(new GunSpec { Key = "SVD", Display = "SVD Dragunov", Sound = "SVD", Model = Guns.SVD(),
                Projectile = bul["SVD"], Burst = 1, Cooldown = 1.50f, Mag = 10, Reload = 3.0f, Spread = 0.25f,
                Range = 80f, ShootRecoil = 6f, TorsoRecoil = 3f, Mass = 7f, LeftHandZ = 0.30f, Cost = 450 });
            // bipods
            { var b = m249.AddComponent<Bipod>(); b.legZ = 0.42f; b.legLen = 0.28f; }
            { var b = m107.AddComponent<Bipod>(); b.legZ = 0.62f; b.legLen = 0.34f; b.spreadMul = 0.5f; b.recoilMul = 0.35f; }
            { var b = pkm.AddComponent<Bipod>(); b.legZ = 0.50f; b.legLen = 0.30f; }
            { var b = pkp.AddComponent<Bipod>(); b.legZ = 0.52f; b.legLen = 0.30f; }

            // underbarrel grenade launchers (40mm HE)
            var gren = Ord["40mm"];
            // Underbarrel variants are separate guns with their own model and key. The grenade
            // itself is attached afterwards by AddUnderbarrel, using the shared "40mm" prefab.
            var m4m320 = Gun(new GunSpec { Key = "M4M320", Display = "M4A1 + M320 Grenade Launcher", Sound = "M4A1", Model = Guns.M4M320(),
                Projectile = bul["556"], Burst = 3, BurstDelay = 0.075f, Cooldown = 0.6f, Mag = 10, Reload = 2.5f,
                Spread = 1.2f, Range = 48f, ShootRecoil = 2.5f, TorsoRecoil = 1.5f, Mass = 7.5f, LeftHandZ = 0.27f, Cost = 450 });
            // 5.5 is the grenade cooldown for the M320 variant; the GP-25 variant below uses 6.
            AddUnderbarrel(m4m320, gren, 5.5f);
            var akGP = Gun(new GunSpec { Key = "AK74GP25", Display = "AK-74M + GP-25", Sound = "AK74M", Model = Guns.AK74GP25(),
                Projectile = bul["545"], Burst = 4, BurstDelay = 0.1f, Cooldown = 0.65f, Mag = 8, Reload = 2.6f,
                Spread = 1.5f, Range = 46f, ShootRecoil = 2.5f, TorsoRecoil = 1.6f, Mass = 7.5f, LeftHandZ = 0.25f, Cost = 420 });
            AddUnderbarrel(akGP, gren, 6f);

            // launchers
            var rpgSpec = new GunSpec { Key = "RPG7", Display = "RPG-7 (PG-7VL)", Sound = "RPGLaunch", Model = Guns.RPG7(),
                Projectile = bul["9mm"], Burst = 1, Cooldown = 6f, Mag = 1, Reload = 0f, Spread = 1.2f, Range = 55f,
                ShootRecoil = 8f, TorsoRecoil = 4f, Mass = 8f, LeftHandZ = 0.18f, RightHandZ = -0.02f, Cost = 600 };
            // Launchers go through Weapons.LauncherWeapon, which takes the GunSpec together with a
            // LauncherCfg. The visual comes from Ord, so BuildOrdnance must have created "PG7VL".
            // Every launcher spec uses Mag 1 and Reload 0.
            var rpg = Weapons.LauncherWeapon(rpgSpec, new LauncherCfg {
                Visual = Ord["PG7VL"], Speed = 70f, Gravity = 4f, PreferVehicles = true, Sound = "RPGLaunch", Backblast = 1.2f });
            // Also sets FixedLeftHand and Heavy, which no other launcher here sets.
            var javSpec = new GunSpec { Key = "Javelin", Display = "FGM-148 Javelin", Sound = "SoftLaunch", Model = Guns.Javelin(),
                Projectile = bul["9mm"], Burst = 1, Cooldown = 9f, Mag = 1, Reload = 0f, Spread = 0.5f, Range = 120f,
                ShootRecoil = 3f, TorsoRecoil = 2f, Mass = 13f, Hold = 0.8f, Heavy = true, LeftHandZ = 0.22f, RightHandZ = -0.03f,
                FixedLeftHand = true, Cost = 1000 };
            // Guided with TopAttack and PreferVehicles; its launch Speed of 14 is the lowest of
            // the launchers.
            var jav = Weapons.LauncherWeapon(javSpec, new LauncherCfg {
                Visual = Ord["Javelin"], Speed = 14f, Gravity = 0.5f, Guided = true, TopAttack = true, PreferVehicles = true,
                Sound = "SoftLaunch", Backblast = 0.35f });
            var stingSpec = new GunSpec { Key = "Stinger", Display = "FIM-92 Stinger", Sound = "ATGM", Model = Guns.Stinger(),
                Projectile = bul["9mm"], Burst = 1, Cooldown = 8f, Mag = 1, Reload = 0f, Spread = 0.3f, Range = 150f,
                ShootRecoil = 3f, TorsoRecoil = 2f, Mass = 9f, LeftHandZ = 0.20f, RightHandZ = -0.05f, Cost = 900 };
            // AirOnly with guidance; PreferVehicles is not set for either IR launcher.
            var stinger = Weapons.LauncherWeapon(stingSpec, new LauncherCfg {
                Visual = Ord["Stinger"], Speed = 45f, Gravity = 0.5f, Guided = true, AirOnly = true, Sound = "ATGM", Backblast = 0.8f });
            var iglSpec = new GunSpec { Key = "Igla", Display = "9K38 Igla", Sound = "ATGM", Model = Guns.Igla(),
                Projectile = bul["9mm"], Burst = 1, Cooldown = 8f, Mag = 1, Reload = 0f, Spread = 0.3f, Range = 145f,
                ShootRecoil = 3f, TorsoRecoil = 2f, Mass = 9f, LeftHandZ = 0.20f, RightHandZ = -0.05f, Cost = 850 };
            var igla = Weapons.LauncherWeapon(iglSpec, new LauncherCfg {
                Visual = Ord["Igla"], Speed = 45f, Gravity = 0.5f, Guided = true, AirOnly = true, Sound = "ATGM", Backblast = 0.8f });

            // armor profiles
            var armor = new ArmorSpec { helmet = 1.7f, helmetCover = 0.75f, plates = 3.6f, plateCover = 0.62f, soft = 1.5f, blast = 0.8f };
            // Five armour profiles. The base and RU profiles differ only in helmetCover (0.75
            // against 0.80). plateHP is set only on the three plate profiles, and limbs only on
            // the heavy and RU plate ones.
            var armorPlate = new ArmorSpec { helmet = 2.0f, helmetCover = 0.70f, plates = 3.8f, plateCover = 0.70f, soft = 1.7f, blast = 0.75f, plateHP = 130 };
            var armorHeavy = new ArmorSpec { helmet = 2.8f, helmetCover = 0.82f, plates = 3.7f, plateCover = 0.82f, soft = 1.8f, limbs = 1.6f, blast = 0.62f, plateHP = 150 };
            var armorRU = new ArmorSpec { helmet = 1.7f, helmetCover = 0.80f, plates = 3.6f, plateCover = 0.62f, soft = 1.5f, blast = 0.8f };
            var armorRUplate = new ArmorSpec { helmet = 1.8f, helmetCover = 0.82f, plates = 3.7f, plateCover = 0.78f, soft = 1.7f, limbs = 1.4f, blast = 0.7f, plateHP = 130 };

            // Turns a key list into prop objects in the same order, silently dropping keys with no
            // registered prop. The same key list can therefore be used on both gear paths even
            // when a key exists on only one of them.
            Func<string[], List<GameObject>> P = keys =>
            {
                var l = new List<GameObject>();
                foreach (var k in keys) { var g = G(k); if (g != null) l.Add(g); }
                return l;
            };

            // Read once here; BuildGear has already run, so the flag is final.
            bool real = UsingImportedGear;
            // The imported common kit omits the belt and knee pads, which are registered only on
            // the procedural path.
            string[] US_Common = real ? new string[] { "ocp_shirt", "ocp_pants", "boots_us" } : new string[] { "ocp_shirt", "ocp_pants", "belt_us", "knee_us", "boots_us" };
            string[] RU_Common = real ? new string[] { "emr_shirt", "emr_pants", "boots_ru" } : new string[] { "emr_shirt", "emr_pants", "belt_ru", "knee_ru", "boots_ru" };
            // Concatenates two arrays into a new one, leaving both inputs unchanged.
            Func<string[], string[], string[]> X = (a, b) => { var l = new List<string>(a); l.AddRange(b); return l.ToArray(); };
            // Both arrays are always built at the call site; only the one matching the current
            // gear path is returned.
            Func<string[], string[], string[]> pick = (imported, procedural) => real ? imported : procedural;

            // Alias of the static US list, which BuildFactions later extends with non-infantry
            // units.
            var us = US;
            // Traced kit: on the imported path P receives ocp_shirt, ocp_pants, boots_us, ach,
            // pc_coyote and pc_coyote_belt; on the procedural path it receives ocp_shirt,
            // ocp_pants, belt_us, knee_us, boots_us, ach and pc_coyote.
            us.Add(Make("M4Rifleman", "M4A1 Rifleman",
                "US Army rifleman. M4A1 Block II with M150 ACOG, PEQ-15 and KAC grip, ESAPI plate frame, ACH with Comtacs. 3-round bursts.",
                m4, P(X(US_Common, pick(new string[] { "ach", "pc_coyote", "pc_coyote_belt" }, new string[] { "ach", "pc_coyote" }))),
                armor, hp: 110, cost: 450, speed: 1f, anim: 1f, step: 1f, balance: 1f));
            us.Add(Make("M4Grenadier", "M320 Grenadier",
                "Rifleman with an M320 40mm grenade launcher under the M4A1.",
                m4m320, P(X(US_Common, pick(new string[] { "ach", "pc_coyote", "pc_coyote_belt" }, new string[] { "ach", "pc_coyote", "pack_us" }))),
                armor, hp: 110, cost: 650, speed: 1f, anim: 1f, step: 1f, balance: 1f));
            us.Add(Make("SpecOps", "Spec Ops Operator",
                "Tier-1 operator: heavily modified HK416 (EOTech 553, PEQ-15, tan AFG, SureFire brake), FAST helmet with GPNVG-18 quad NVG, Level IV+ plates.",
                hk, P(X(US_Common, pick(new string[] { "fast", "gpnvg", "pc_ranger", "pc_ranger_belt" }, new string[] { "fast", "pc_ranger", "gloves" }))),
                armorPlate, hp: 140, cost: 1300, speed: 1.1f, anim: 1.1f, step: 1.05f, balance: 1.2f));
            // This gun and its unit exist only when the asset is present. Its GunSpec sets no
            // Model, unlike the guns above that pass a Guns model.
            if (AssetLib.Has("MXC"))
            {
                var mxc = Gun(new GunSpec { Key = "MXC", Display = "MXC Carbine (Holo, IR laser)", Sound = "M4A1", Projectile = bul["556"],
                    Burst = 4, BurstDelay = 0.068f, Cooldown = 0.4f, Mag = 10, Reload = 1.9f,
                    Spread = 0.75f, Range = 48f, ShootRecoil = 1.9f, TorsoRecoil = 1.1f, Mass = 3.5f, Cost = 450 });
                us.Add(Make("MXCAssaulter", "MXC Assaulter",
                    "Close-quarters assaulter with the compact MXC carbine (holographic sight, IR laser): quick four-round bursts on the move. FAST helmet, plate carrier, light and fast.",
                    mxc, P(X(US_Common, pick(new string[] { "fast", "pvs15", "pc_ranger", "pc_ranger_belt", "gloves" }, new string[] { "fast", "pc_ranger", "gloves" }))),
                    armorPlate, hp: 125, cost: 900, speed: 1.12f, anim: 1.1f, step: 1.05f, balance: 1.1f));
            }
            // Same asset gate for the suppressed variant, which also sets Flash and Smoke and
            // reuses the "VSS" sound.
            if (AssetLib.Has("MXCS"))
            {
                var mxcS = Gun(new GunSpec { Key = "MXCS", Display = "MXC Carbine (Suppressed)", Sound = "VSS", Projectile = bul["556"],
                    Burst = 3, BurstDelay = 0.075f, Cooldown = 0.45f, Mag = 10, Reload = 1.9f,
                    Spread = 0.6f, Range = 50f, ShootRecoil = 1.6f, TorsoRecoil = 0.9f, Mass = 3.9f, Flash = 0.15f, Smoke = 0.08f, Cost = 520 });
                us.Add(Make("MXCRecon", "MXC Recon Operator (Suppressed)",
                    "Recon operator with a suppressed MXC: quiet, accurate three-round bursts, GPNVG-18 night vision on the FAST, Level IV+ plates.",
                    mxcS, P(X(US_Common, pick(new string[] { "fast", "gpnvg", "pc_ranger", "pc_ranger_belt", "gloves" }, new string[] { "fast", "pc_ranger", "gloves" }))),
                    armorPlate, hp: 135, cost: 1150, speed: 1.08f, anim: 1.08f, step: 1.05f, balance: 1.15f));
            }
            // Pass mass only where it differs from 1; the remaining named arguments fall back to
            // Make's defaults.
            us.Add(Make("M249Gunner", "M249 SAW Gunner",
                "Heavy-armoured automatic rifleman: M249 PIP with M145 optic, heavy FAST with shark nose art and PVS-15, IOTV (SAW). Slow and steady.",
                m249, P(X(US_Common, pick(new string[] { "heavyfast", "chops", "pvs15", "iotv", "pc_coyote_belt" }, new string[] { "heavyfast", "iotv", "deltoid", "groin_us", "gloves" }))),
                armorHeavy, hp: 130, cost: 950, speed: 0.78f, anim: 0.85f, step: 0.9f, balance: 1.4f, mass: 1.6f));
            us.Add(Make("Marksman", "M110 Marksman",
                "Designated marksman with the M110 (7.62 NATO) and Leupold Mk4.",
                m110, P(X(US_Common, pick(new string[] { "ach", "pc_coyote", "pc_coyote_belt" }, new string[] { "ach", "pc_coyote" }))),
                armor, hp: 105, cost: 800, speed: 1f, anim: 1f, step: 1f, balance: 1f));
            us.Add(Make("Sniper50", "M107 .50 Sniper",
                "Barrett M107 anti-materiel rifle. One shot, one kill - and it hurts light vehicles and helicopters.",
                m107, P(X(US_Common, pick(new string[] { "ach", "pc_coyote", "pc_coyote_belt" }, new string[] { "ach", "pc_coyote", "pack_us" }))),
                armor, hp: 100, cost: 1500, speed: 0.95f, anim: 0.95f, step: 1.0f, balance: 1.2f, mass: 1.3f));
            // friendly is passed as false explicitly here, while the two IR launcher units pass
            // true.
            us.Add(Make("JavelinGunner", "Javelin Gunner",
                "FGM-148 Javelin: fire-and-forget, top-attack tandem warhead. Hunts tanks.",
                jav, P(X(US_Common, pick(new string[] { "ach", "pc_coyote", "pc_coyote_belt" }, new string[] { "ach", "pc_coyote", "pack_us" }))),
                armor, hp: 110, cost: 1800, speed: 0.92f, anim: 0.95f, step: 1.0f, balance: 1.2f, mass: 1.3f, friendly: false));
            us.Add(Make("StingerGunner", "Stinger Gunner",
                "FIM-92 Stinger MANPADS. Only engages aircraft and follows friendly troops.",
                stinger, P(X(US_Common, pick(new string[] { "ach", "pc_coyote", "pc_coyote_belt" }, new string[] { "ach", "pc_coyote", "pack_us" }))),
                armor, hp: 105, cost: 1400, speed: 1.0f, anim: 1.0f, step: 1.0f, balance: 1.0f, friendly: true));

            // Alias of the static RU list; BuildFactions appends to it later.
            var ru = RU;
            ru.Add(Make("AKRifleman", "AK-74M Rifleman",
                "Motor rifleman in full Ratnik: 6B47 helmet with ESS goggles, 6B45 vest, EMR camo, AK-74M with Kobra sight.",
                akm, P(X(RU_Common, pick(new string[] { "6b47", "6b45" }, new string[] { "6b47", "6b45" }))),
                armorRU, hp: 110, cost: 420, speed: 1f, anim: 1f, step: 1f, balance: 1f));
            ru.Add(Make("AKGrenadier", "GP-25 Grenadier",
                "AK-74M with a GP-25 under-barrel grenade launcher.",
                akGP, P(X(RU_Common, pick(new string[] { "6b47", "6b45" }, new string[] { "6b47", "6b45", "pack_ru" }))),
                armorRU, hp: 110, cost: 600, speed: 1f, anim: 1f, step: 1f, balance: 1f));
            ru.Add(Make("PKMGunner", "PKM Gunner",
                "Squad machine gunner with the PKM (7.62x54R).",
                pkm, P(X(RU_Common, pick(new string[] { "6b47hs", "6b45mg" }, new string[] { "6b47hs", "6b45mg" }))),
                armorRU, hp: 125, cost: 850, speed: 0.85f, anim: 0.9f, step: 0.95f, balance: 1.3f, mass: 1.4f));
            ru.Add(Make("PKPGunner", "PKP Pecheneg Gunner",
                "PKP Pecheneg with forced-air cooled heavy barrel - sustained, accurate fire. Heavier Ratnik armour.",
                pkp, P(X(RU_Common, pick(new string[] { "6b47hs", "6b45mg" }, new string[] { "6b47hs", "6b45mg", "groin_ru", "gloves" }))),
                armorRUplate, hp: 130, cost: 1050, speed: 0.8f, anim: 0.88f, step: 0.92f, balance: 1.4f, mass: 1.5f));
            // The RPK gun, its bipod and its unit are all created only when this asset exists.
            if (AssetLib.Has("RPK"))
            {
                var rpk = Gun(new GunSpec { Key = "RPK", Display = "RPK-74M", Sound = "AK74M", Projectile = bul["545"],
                    Burst = 6, BurstDelay = 0.095f, Cooldown = 0.7f, Mag = 8, Reload = 3.2f,
                    Spread = 1.5f, Range = 54f, ShootRecoil = 2.2f, TorsoRecoil = 2.0f, Mass = 7f, Hold = 0.8f, LeftHandZ = 0.30f, Cost = 520 });
                // The bipod is added straight onto the new gun, the same way as the bipods added
                // earlier in this method.
                var b = rpk.AddComponent<Bipod>(); b.legZ = 0.50f; b.legLen = 0.28f;
                ru.Add(Make("RPKGunner", "RPK-74M Gunner",
                    "Squad automatic rifleman with the RPK-74M: long-barrelled 5.45, 45-round magazines, bursts from the bipod.",
                    rpk, P(X(RU_Common, pick(new string[] { "6b47", "6b45mg" }, new string[] { "6b47", "6b45mg" }))),
                    armorRU, hp: 120, cost: 640, speed: 0.92f, anim: 0.95f, step: 0.97f, balance: 1.2f, mass: 1.2f));
            }
            ru.Add(Make("SVDMarksman", "SVD Marksman",
                "Dragunov (SVDM) designated marksman with PSO-1M2 sight.",
                svd, P(X(RU_Common, pick(new string[] { "6b47", "6b45" }, new string[] { "6b47", "6b45" }))),
                armorRU, hp: 105, cost: 750, speed: 1f, anim: 1f, step: 1f, balance: 1f));
            ru.Add(Make("RPGGunner", "RPG-7 Gunner",
                "RPG-7V2 with PGO-7 sight and PG-7VL HEAT rockets. Prefers armour.",
                rpg, P(X(RU_Common, pick(new string[] { "6b47", "6b45" }, new string[] { "6b47", "6b45", "pack_ru" }))),
                armorRU, hp: 110, cost: 900, speed: 1f, anim: 1f, step: 1f, balance: 1f));
            ru.Add(Make("IglaGunner", "Igla Gunner",
                "9K38 Igla MANPADS. Only engages aircraft and follows friendly troops.",
                igla, P(X(RU_Common, pick(new string[] { "6b47", "6b45" }, new string[] { "6b47", "6b45", "pack_ru" }))),
                armorRU, hp: 105, cost: 1300, speed: 1f, anim: 1f, step: 1f, balance: 1f, friendly: true));
            // Unlike the other units, this kit does not go through X with RU_Common; the whole kit
            // is listed in each branch. On the procedural path that includes 6b47olive, 6b45olive
            // and the balaclava.
            ru.Add(Make("Spetsnaz", "Spetsnaz Operator",
                "Special purpose operator: AK-12 with 1P87 sight, 6B47 with Comtacs and 1PN138 NVG, Level IV+ plates.",
                ak12, P(pick(new string[] { "emr_shirt", "emr_pants", "boots_ru", "6b47hs", "1pn138", "6b45" }, new string[] { "emr_shirt", "emr_pants", "6b47olive", "balaclava", "6b45olive", "belt_ru", "knee_ru", "boots_ru", "gloves" })),
                armorPlate, hp: 135, cost: 1200, speed: 1.08f, anim: 1.08f, step: 1.05f, balance: 1.2f, mass: 1.0f));
        }

        /// <summary>
        /// Gives the gun an Underbarrel component holding the grenade prefab and its cooldown. Call
        /// it after the gun has been created.
        /// </summary>
        static void AddUnderbarrel(GameObject gun, GameObject grenade, float cooldown)
        {
            var ub = gun.AddComponent<Underbarrel>();
            ub.grenade = grenade;
            ub.cooldown = cooldown;
        }

        /// <summary>
        /// Resolves an icon and then builds the blueprint through Units.Make, always with
        /// BalanceForce 1. Icon sources are tried in order: the asset icon for the weapon's
        /// registry key, then the asset named on the weapon's GunFX, then a rendered icon; if all
        /// three fail the blueprint gets a null icon.
        /// </summary>
        internal static Landfall.TABS.UnitBlueprint Make(string key, string display, string desc, GameObject weapon, List<GameObject> props,
            ArmorSpec armor, float hp, int cost, float speed = 1f, float anim = 1f, float step = 1f, float balance = 1f, float mass = 1f, bool friendly = false)
        {
            // icon from the weapon's asset
            string wk = null;
            // Linear scan matching by reference. There is no break, so if several entries hold the
            // same object the last key found wins. A weapon missing from the registry leaves wk
            // null.
            foreach (var kv in Weapons.All) if (kv.Value == weapon) wk = kv.Key;
            // AssetLib.Icon is called only when a registry key was found.
            Sprite icon = wk != null ? AssetLib.Icon(wk) : null;
            // extracted kits carry the weapon key on their own GunFX
            if (icon == null && weapon != null)
            {
                // Used only when the registry route gave no icon, for example a weapon not in
                // Weapons.All or one whose key has no asset icon.
                var gfx = weapon.GetComponent<GunFX>();
                if (gfx != null && !string.IsNullOrEmpty(gfx.asset)) icon = AssetLib.Icon(gfx.asset);
            }
            if (icon == null)
            {
                // Rendering failures are logged as warnings naming the unit key and do not stop
                // the blueprint from being made.
                try { icon = UnitIcon(key, wk, props); }
                catch (Exception e) { Plugin.Log.LogWarning("icon " + key + ": " + e.Message); }
            }
            // All per-unit values are passed straight through, apart from BalanceForce, which is
            // fixed at 1.
            return Units.Make(new UnitSpec
            {
                Key = key, Display = display, Desc = desc,
                Right = weapon, Props = props,
                Armor = armor, Health = hp, Cost = cost,
                Speed = speed, Anim = anim, Step = step, Balance = balance,
                BalanceForce = 1f, Mass = mass, Icon = icon, Friendly = friendly,
            });
        }

        // soft icon: weapon model plus a head-level close-up of the helmet,
        // recoloured from its own materials
        public static Sprite UnitIcon(string key, string weaponKey, List<GameObject> props)
        {
            // Collects up to two parts, the weapon and the first helmet-type prop that can be
            // rendered, and renders them into a 128-pixel texture turned into a sprite. Returns
            // null when neither part is available.
            var parts = new List<SoftRender.Part>();
            MB wm;
            // The weapon model is turned -90 degrees about Y and lowered by 0.15. A null key or a
            // missing or null entry in Weapons.Models means no weapon part is added.
            if (weaponKey != null && Weapons.Models.TryGetValue(weaponKey, out wm) && wm != null)
                parts.Add(new SoftRender.Part { Mesh = wm, Xf = Matrix4x4.TRS(new Vector3(0f, -0.15f, 0f), Quaternion.Euler(0, -90f, 0), Vector3.one) });
            // props must not be null; Make passes the list produced by P, which never is.
            foreach (var p in props)
            {
                if (p == null) continue;
                var pi = p.GetComponent<Landfall.TABS.PropItem>();
                // Only HeadHat gear is used, and props without a PropItem are skipped.
                if (pi == null || pi.GearT != Landfall.TABS.UnitRig.GearType.HeadHat) continue;
                // Passing true includes inactive children. The MeshFilter found is only tested for
                // presence; the geometry drawn comes from Gear.PropMB.
                var mf = p.GetComponentInChildren<MeshFilter>(true);
                if (mf == null) continue;
                MB mb;
                // The lookup uses the prop object's name, so renaming a registered prop object
                // breaks this lookup.
                if (!Gear.PropMB.TryGetValue(p.name, out mb) || mb == null) continue;
                // Scale 0.55 and a Y offset of 0.2 − 0.55·HeadC.y together move any point at
                // head-centre height to y 0.2: it is scaled to 0.55·HeadC.y, and adding the offset
                // leaves exactly 0.2. The Y rotation does not change height.
                parts.Add(new SoftRender.Part
                {
                    Mesh = mb,
                    SubColors = HelmetColors(p),
                    Xf = Matrix4x4.TRS(new Vector3(-0.25f, 0.2f - Body.HeadC.y * 0.55f, 0f), Quaternion.Euler(0, -55, 0), Vector3.one * 0.55f),
                });
                // Only the first usable helmet-type prop is drawn, even when a kit holds several
                // HeadHat items such as a helmet and NVG.
                break;
            }
            // Make treats this null as "no icon".
            if (parts.Count == 0) return null;
            // Renders the parts with a 10-degree tilt about X onto a dark grey opaque background.
            var tex = SoftRender.Render(parts, Quaternion.Euler(10f, 0f, 0f), 128, 0.05f, new Color(0.07f, 0.07f, 0.07f, 1f));
            // In developer mode each icon is also saved as a PNG named after the unit key.
            if (Plugin.DevOutput) SoftRender.SavePng(tex, System.IO.Path.Combine(Plugin.DevDir, "icon_u_" + key + ".png"));
            return TexGen.ToSprite(tex);
        }

        /// <summary>
        /// Returns one colour per material slot of the first MeshRenderer found, so index i matches
        /// sharedMaterials[i]. Returns null when the prop has no renderer.
        /// </summary>
        static Color[] HelmetColors(GameObject p)
        {
            var mr = p.GetComponentInChildren<MeshRenderer>(true);
            if (mr == null) return null;
            var mats = mr.sharedMaterials;
            var cs = new Color[mats.Length];
            for (int i = 0; i < mats.Length; i++)
            {
                // Null slots and Mats.VC slots get fully transparent black.
                if (mats[i] == null || mats[i] == Mats.VC) cs[i] = new Color(0, 0, 0, 0);
                else
                {
                    var tex = mats[i].mainTexture as Texture2D;
                    // The cast yields null for non-2D textures, and those slots fall back to the
                    // material's colour.
                    cs[i] = tex != null ? Avg(tex) : mats[i].color;
                }
            }
            return cs;
        }

        /// <summary>
        /// Averages every seventh pixel of mip level 0 and forces alpha to 1. With 14 pixels,
        /// indices 0 and 7 are summed and divided by 14/7 = 2. With 4 pixels only index 0 is read,
        /// and Mathf.Max keeps the divisor at 1.
        /// </summary>
        static Color Avg(Texture2D t)
        {
            // GetPixels throws on textures that are not readable from script; the catch then
            // returns plain gray.
            try
            {
                var px = t.GetPixels(0);
                Color a = new Color(0, 0, 0, 0);
                for (int i = 0; i < px.Length; i += 7) a += px[i];
                a /= Mathf.Max(1, px.Length / 7);
                a.a = 1f;
                return a;
            }
            catch { return Color.gray; }
        }

        // ---------------- factions ----------------
        public static readonly List<Landfall.TABS.UnitBlueprint> US = new List<Landfall.TABS.UnitBlueprint>();
        /// <summary>
        /// Holds the Russian infantry added by BuildInfantry; BuildFactions appends further units
        /// before registering the faction.
        /// </summary>
        public static readonly List<Landfall.TABS.UnitBlueprint> RU = new List<Landfall.TABS.UnitBlueprint>();

        /// <summary>
        /// Extends the US and RU lists, which already hold the infantry, with vehicle, aircraft and
        /// special units, then registers the factions. The other four factions are created only
        /// when their source list is non-empty, so a failed or empty builder simply leaves its
        /// faction out. The integer passed to MakeFaction differs per faction: 13 US, 14 RU, 15
        /// FORT, 16 POLICE, 17 UK, 18 USMC.
        /// </summary>
        static void BuildFactions()
        {
            var emblemUS = TexGen.ToSprite(TexGen.Emblem(128, Pal.C(0x2F3324), Pal.C(0x4B5233), Color.white, Pal.C(0x1B1D14)));
            var emblemRU = TexGen.ToSprite(TexGen.Emblem(128, Pal.C(0x8A6A2A), Pal.C(0x3E4A2E), Pal.C(0xC42A20), Pal.C(0xE3C068)));
            US.AddRange(Vehicles.US);
            US.AddRange(Aircraft.US);
            US.AddRange(Specials.US);
            RU.AddRange(Vehicles.RU);
            RU.AddRange(Aircraft.RU);
            RU.AddRange(Specials.RU);
            // This one police unit is added to the Russian faction as well as appearing in the
            // police faction's own list.
            if (Police.Blitz != null) RU.Add(Police.Blitz);
            Units.MakeFaction("US", "Modern: US Army", emblemUS, Pal.C(0x5A6B3A), 13, US);
            Units.MakeFaction("RU", "Modern: Russian Army", emblemRU, Pal.C(0x7A3A2E), 14, RU);
            // Police.All is passed directly rather than copied.
            if (Police.All.Count > 0)
            {
                var emblemPOL = TexGen.ToSprite(TexGen.Emblem(128, Pal.C(0x1A2440), Pal.C(0x2C3A66), Pal.C(0xE8E8F0), Pal.C(0xC8A848)));
                Units.MakeFaction("POLICE", "Modern: Police", emblemPOL, Pal.C(0x2C3A66), 16, Police.All);
            }
            if (British.All.Count > 0)
            {
                // A copy is made, so appending vehicles and aircraft leaves British.All unchanged.
                var UK = new List<Landfall.TABS.UnitBlueprint>(British.All);
                UK.AddRange(Vehicles.UK);
                UK.AddRange(Aircraft.UK);
                var emblemUK = TexGen.ToSprite(TexGen.Emblem(128, Pal.C(0x1E2A4A), Pal.C(0x4A5536), Pal.C(0xC8102E), Pal.C(0xE8E8E8)));
                Units.MakeFaction("UK", "Modern: British Army", emblemUK, Pal.C(0x4A5536), 17, UK);
            }
            if (Marines.All.Count > 0)
            {
                var USMC = new List<Landfall.TABS.UnitBlueprint>(Marines.All);
                // Support units are appended only when they are non-null and not already in the
                // list, so a unit present in both Marines.All and Marines.Support appears once.
                foreach (var m in Marines.Support) if (m != null && !USMC.Contains(m)) USMC.Add(m);
                var emblemUSMC = TexGen.ToSprite(TexGen.Emblem(128, Pal.C(0x8B1A1A), Pal.C(0x3F4A2C), Pal.C(0xD4AF37), Pal.C(0x1A1A1A)));
                Units.MakeFaction("USMC", "Modern: US Marine Corps", emblemUSMC, Pal.C(0x3F4A2C), 18, USMC);
            }
            // Fortifications.All is passed directly, like Police.All.
            if (Fortifications.All.Count > 0)
            {
                var emblemFort = TexGen.ToSprite(TexGen.Emblem(128, Pal.C(0x6E6250), Pal.C(0x4A4436), Pal.C(0xD8C9A0), Pal.C(0x2A2620)));
                Units.MakeFaction("FORT", "Modern: Fortifications", emblemFort, Pal.C(0x6E6250), 15, Fortifications.All);
            }
        }
    }
}
