/*
 * Builds towed artillery and a C-RAM mount as unit blueprints from sub-model assets, and supplies
 * the Battery component that aims and fires the artillery during battle. Build makes two crew
 * blueprints and registers the shell and missile prefabs before any gun is built, because Gun
 * looks its shell up in Content.Ord. Each GunDef then goes through Gun, which frames the meshes,
 * finds pivot points, assembles a machine base, attaches a configured Battery and optional
 * VehicleArmor, and wraps the result in a blueprint. A piece whose assets are missing, or whose
 * build throws, comes back null, and Add drops it, so All holds only pieces that were built. At
 * runtime Battery pins itself where it was placed, picks a target every two seconds, slews toward
 * the launch velocity it needs, and fires once reloaded and aimed to within 1.5 degrees.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ModernWarfare
{
    /// <summary>
    /// Fortifications & artillery: towed guns built from the Arma pieces (one US, one Russian of each kind):
    ///  - M252 81mm mortar and 2B14 Podnos 82mm: high-arc HE onto the biggest group of enemies in range (25-220 m);
    ///  - M119A3 105mm and D-30 122mm howitzers (flat-ish fire, 30-260 m, armoured);
    ///  - a tripod Kornet ATGM launcher (anti-armour, guided);
    ///  - C-RAM: 20mm gatling that shreds incoming rockets, shells and helicopters.
    /// The gun crews are normal units. The pieces need no driver: they aim and fire by themselves,
    /// and excludeFromWinCondition keeps them out of the win counts.
    /// </summary>
    public static class Fortifications
    {
        /// <summary>Mortar / howitzer / ATGM / C-RAM blueprints that were built.</summary>
        public static readonly List<UnitBlueprint> All = new List<UnitBlueprint>();

        /// <summary>
        /// Per-piece settings read by Gun and copied onto the Battery; any field a definition
        /// leaves out keeps the default shown here.
        /// </summary>
        private class GunDef
        {
            public string Key, Display, Desc;
            public string Asset, YawPt, PitchPt;
            public string Shell;               // Content.Ord prefab key
            public string Sound;               // Sounds.* clip played on each shot
            public bool Guided;
            public float Scale = 1.1f;
            public float Health = 600f;
            /// <summary>
            /// Distance band in metres, measured from the muzzle to each candidate target when
            /// Battery picks one.
            /// </summary>
            public float MinRange = 25f, MaxRange = 220f;
            public float Reload = 4f;
            public float Speed = 60f;          // shell muzzle speed (m/s, gravity is given separately)
            /// <summary>
            /// Battery adds 1.5% of the horizontal range to this radius, so an M252 shot at 200 m
            /// lands within 3.5 + 3 = 6.5 m of the target.
            /// </summary>
            public float Spread = 3f;          // scatter at 100 m (m)
            /// <summary>
            /// MinElev and MaxElev clamp the barrel angle. ArcElev is used only by indirect pieces,
            /// which derive their launch speed from it.
            /// </summary>
            public float MinElev = 45f, MaxElev = 85f, ArcElev = 65f;
            public bool Indirect = true;       // mortar/howitzer lob; ATGM fires straight at the target
            /// <summary>
            /// Gun turns this into 1.5x at the front, 1x at the sides and 0.6x at the rear and top,
            /// so 6 gives 9 / 6 / 3.6 / 3.6.
            /// </summary>
            public float Armor;                // 0 = unarmoured; > 0 = VehicleArmor thickness
            public string MuzzlePt = "mem_usti_hlavne", BreechPt = "mem_konec_hlavne";
            public Vector3[] CrewSeats;
            public string[] CrewPoses;
            public string Crew;                // Content.Unit crew key
            public string KitKey;              // ammo-kit key
            public int Cost = 900;
        }

        public static void Build()
        {
            var _ = Content.Bullets; // build the shell prefabs first
            // One armour spec is shared by both crew blueprints.
            var armor = new ArmorSpec { helmet = 1.6f, helmetCover = .75f, plates = 3.4f, plateCover = .55f, soft = 1.4f, blast = .85f };
            // Resolves prop keys through Gear.Props and skips keys that are absent or map to null,
            // so a crew is built with fewer items instead of failing.
            Func<string[], List<GameObject>> crewProps = keys =>
            {
                var list = new List<GameObject>();
                foreach (var k in keys)
                    if (Gear.Props.TryGetValue(k, out var p) && p != null) list.Add(p);
                return list;
            };

            // Crew blueprints cost nothing and carry no right-hand weapon.
            var usCrew = Units.Make(new UnitSpec
            {
                Key = "USGunCrew", Display = "US Gun Crew", Desc = "Mortar / howitzer crewman.",
                Right = null,
                Props = crewProps(new[] { "ocp_shirt", "ocp_pants", "boots_us", "ach", "pc_coyote", "gloves" }),
                Health = 110f, Cost = 0, Armor = armor, Icon = AssetLib.Icon("h_ach")
            });
            var ruCrew = Units.Make(new UnitSpec
            {
                Key = "RUGunCrew", Display = "Russian Gun Crew", Desc = "Mortar / howitzer / ATGM crewman.",
                Right = null,
                Props = crewProps(new[] { "emr_shirt", "emr_pants", "boots_ru", "6b47", "6b45" }),
                Health = 110f, Cost = 0, Armor = armor, Icon = AssetLib.Icon("h_6b47")
            });
            // The null checks let Build carry on if a crew blueprint was not made; a crew that was
            // made is kept out of the win counts like the guns.
            if (usCrew != null) usCrew.excludeFromWinCondition = true;
            if (ruCrew != null) ruCrew.excludeFromWinCondition = true;

            var mortarSeats = new[] { new Vector3(-.75f, 1.05f, .45f) };
            var howitzerSeats = new[] { new Vector3(-.9f, 1.05f, .8f), new Vector3(.9f, 1.05f, 1.1f) };

            // shell prefabs (Spawn gives rounds motion/blast/penetration/looks)
            Content.OrdPrefab("HE81", Content.RocketModel(.5f, .045f, Pal.Olive, Pal.C(0x8C8C70), true), o =>
            {
                // Both mortars use this HE81 shell, including the one described as 82mm. It lives
                // longer than the 105/122 shells, and each heavier shell raises damage,
                // penetration and blast radius.
                o.directDamage = 200; o.penMM = 20; o.vehicleDamage = 260;
                o.blastRadius = 5.5f; o.blastDamage = 170; o.blastForce = 11; o.blastPen = 15;
                o.fxSize = 1.6f; o.boomSound = "ExplArty"; o.life = 25;
                o.incomingSound = "Incoming";
            });
            Content.OrdPrefab("HE105", Content.RocketModel(.6f, .055f, Pal.Olive, Pal.C(0x9A9A7A), false), o =>
            {
                o.directDamage = 400; o.penMM = 60; o.vehicleDamage = 900;
                o.blastRadius = 7f; o.blastDamage = 240; o.blastForce = 14; o.blastPen = 25;
                o.fxSize = 2.2f; o.boomSound = "ExplArty"; o.life = 20;
                o.incomingSound = "Incoming";
            });
            Content.OrdPrefab("HE122", Content.RocketModel(.65f, .061f, Pal.RuGreen, Pal.C(0x9A9A7A), false), o =>
            {
                o.directDamage = 450; o.penMM = 60; o.vehicleDamage = 1000;
                o.blastRadius = 7.5f; o.blastDamage = 260; o.blastForce = 15; o.blastPen = 25;
                o.fxSize = 2.4f; o.boomSound = "ExplArty"; o.life = 20;
                o.incomingSound = "Incoming";
            });

            // Indirect stays at its default of true, so this mortar lobs at 68 degrees. Its Speed
            // default is not used in flight, because indirect pieces compute their launch speed
            // from the range.
            Add(Gun(new GunDef
            {
                Key = "M252Mortar", Display = "M252 81mm Mortar", Asset = "s_m252", YawPt = "mem_osaveze", PitchPt = "mem_osahlaven",
                Shell = "HE81", Sound = "Mortar", Desc = "Lobs 81mm HE high over cover onto the biggest group of enemies between 25 and 220 m. You hear them coming.",
                MinRange = 25f, MaxRange = 220f, Reload = 3.5f, Spread = 3.5f, MinElev = 45f, MaxElev = 85f, ArcElev = 68f,
                Health = 300f, Cost = 800, CrewSeats = mortarSeats, CrewPoses = new[] { "kneel" }, Crew = "USGunCrew"
            }));
            Add(Gun(new GunDef
            {
                Key = "Mortar2B14", Display = "2B14 Podnos 82mm Mortar", Asset = "s_2b14", YawPt = "mem_osaveze", PitchPt = "mem_osahlaven",
                Shell = "HE81", Sound = "Mortar", Desc = "Soviet-pattern 82mm mortar: high-angle HE onto enemy concentrations, 25-220 m.",
                MinRange = 25f, MaxRange = 220f, Reload = 3.5f, Spread = 4f, MinElev = 45f, MaxElev = 85f, ArcElev = 68f,
                Health = 300f, Cost = 750, CrewSeats = mortarSeats, CrewPoses = new[] { "kneel" }, Crew = "RUGunCrew"
            }));
            // With Indirect false the howitzer fires on a low arc at a fixed 95 m/s. MinElev of -5
            // lets it depress slightly, and Battery starts it at 0 degrees rather than at ArcElev.
            Add(Gun(new GunDef
            {
                Key = "M119Howitzer", Display = "M119A3 105mm Howitzer", Asset = "s_m119", YawPt = "mem_osaveze", PitchPt = "mem_osahlavne",
                Shell = "HE105", Sound = "Howitzer", Indirect = false,
                Desc = "Towed 105mm howitzer: flat-ish fire with heavy HE at anything from 30 to 260 m, armour included.",
                MinRange = 30f, MaxRange = 260f, Reload = 6f, Speed = 95f, Spread = 2.5f, MinElev = -5f, MaxElev = 65f,
                Health = 900f, Armor = 6f, Cost = 1600, CrewSeats = howitzerSeats, CrewPoses = new[] { "kneel", "idle" }, Crew = "USGunCrew"
            }));
            Add(Gun(new GunDef
            {
                Key = "D30Howitzer", Display = "D-30 122mm Howitzer", Asset = "s_d30", YawPt = "mem_osaveze", PitchPt = "mem_osahlavne",
                Shell = "HE122", Sound = "Howitzer", Indirect = false,
                Desc = "Towed 122mm howitzer with its three-trail carriage: heavy HE out to 260 m.",
                MinRange = 30f, MaxRange = 260f, Reload = 6.5f, Speed = 95f, Spread = 2.8f, MinElev = -5f, MaxElev = 65f,
                Health = 1000f, Armor = 6f, Cost = 1600, CrewSeats = howitzerSeats, CrewPoses = new[] { "kneel", "idle" }, Crew = "RUGunCrew"
            }));

            // the tripod ATGM launcher: guided tandem HEAT missile
            Content.OrdPrefab("Kornet", Content.RocketModel(1.2f, .07f, Pal.RuGreen, Pal.C(0x2E3326), true), o =>
            {
                // The Kornet prefab uses command guidance with a turn rate, thrust and motor time,
                // and its tandem HEAT warhead carries the highest penetration of the shells built
                // here.
                o.directDamage = 800; o.penMM = 1100; o.heat = true; o.tandem = true;
                o.vehicleDamage = 2600; o.blastRadius = 4f; o.blastDamage = 260; o.blastForce = 12;
                o.fxSize = 1.8f; o.boomSound = "ExplL"; o.guide = Ordnance.Guide.Command;
                o.turnRate = 32f; o.thrust = 30f; o.motorTime = 6f; o.maxSpeed = 75f;
                o.smoke = .25f; o.smokeSize = .4f; o.life = 14f;
            });
            // Guided makes Battery look for an armoured vehicle first and fly the missile straight
            // at 40 m/s. The shot ignores scatter, because the guided velocity is computed toward
            // the target itself rather than toward the scattered aim point.
            Add(Gun(new GunDef
            {
                Key = "KornetATGM", Display = "9M133 Kornet ATGM", Asset = "s_kornet", YawPt = "none", PitchPt = "none", Shell = "Kornet", Sound = "TOWLaunch",
                MuzzlePt = "mem_spice_rakety", BreechPt = "mem_konec_rakety", Guided = true, Indirect = false,
                Desc = "Tripod anti-tank missile: picks off armour out to 300 m with a guided tandem warhead (troops when there's no armour about).",
                MinRange = 25f, MaxRange = 300f, Reload = 9f, Speed = 40f, Spread = 0f, MinElev = -10f, MaxElev = 30f, Scale = 1.1f,
                Health = 250f, Cost = 1200, CrewSeats = new[] { new Vector3(.05f, 1.05f, .7f) }, CrewPoses = new[] { "kneel" }, Crew = "RUGunCrew",
                KitKey = "KornetKit"
            }));

            // C-RAM: radar-guided 20mm nozzle that shreds incoming rockets/shells/helicopters in flight
            Add(Cram());
            // The count covers only the blueprints that Add accepted.
            Plugin.Log.LogInfo("fortifications: " + All.Count + " artillery / C-RAM units (+ the forts)");
        }

        /// <summary>Add a buildable to the list (skips pieces whose assets are missing).</summary>
        private static void Add(UnitBlueprint b) { if (b != null) All.Add(b); }

        /// <summary>Model transform for a (possibly multi-part) Arma sub-model: frame the body and its parts in one
        /// co-ordinate set, centred horizontally and lifted so the lowest point sits at zero.</summary>
        private static Matrix4x4 Frame(string asset, float scale, params string[] parts)
        {
            // Starts from the base model transform, then measures every vertex of the body and of
            // each loadable part in that space so that all parts share one frame.
            var xf = MachineKit.ArmaXf(asset, scale, 0f);
            // Parts that fail to load are skipped. If none load, the bounds stay at the origin and
            // minY stays 0, so the plain transform is returned unshifted.
            float minY = 0f; var vals = new List<string> { asset }; vals.AddRange(parts);
            var bounds = new Bounds(); bool first = true;
            foreach (var p in vals)
            {
                var m = AssetLib.Load(p); if (m == null) continue;
                foreach (var q in m.P)
                {
                    var t = xf.MultiplyPoint3x4(q);
                    // The first point seeds both minY and the bounds, so an empty default bounds
                    // at the origin never gets stretched to include the origin.
                    minY = first ? t.y : Mathf.Min(minY, t.y);
                    if (first) { bounds = new Bounds(t, Vector3.zero); first = false; } else bounds.Encapsulate(t);
                }
            }
            // The shift is applied after the model transform. If the points span x from -1 to 3
            // and the lowest y is -0.4, the model moves by (-1, +0.4, -centreZ).
            return Matrix4x4.Translate(new Vector3(-bounds.center.x, -minY, -bounds.center.z)) * xf;
        }

        /// <summary>
        /// Union of the mesh bounds of the keys that exist under the same transform. If none exist,
        /// it is a zero-size box at the origin.
        /// </summary>
        private static Bounds AllBounds(Matrix4x4 xf, params string[] keys)
        {
            var b = new Bounds(); bool first = true;
            foreach (var k in keys)
            {
                if (!AssetLib.Has(k)) continue;
                var bb = MachineKit.MeshBounds(k, xf);
                if (first) { b = bb; first = false; } else b.Encapsulate(bb);
            }
            return b;
        }

        /// <summary>Build one towed piece from its Arma sub-models: traverse (yaw) + gun (elevate), armed with a <see cref="Battery"/>.</summary>
        private static UnitBlueprint Gun(GunDef d)
        {
            // Any exception in the build is logged and turned into a null return, so one broken
            // piece does not stop the rest of Build.
            try
            {
                // The body and its _gun part are required; the _tur traverse mesh is optional.
                if (!AssetLib.Has(d.Asset) || !AssetLib.Has(d.Asset + "_gun")) return null;
                AssetLib.Load(d.Asset);
                bool hasTur = AssetLib.Has(d.Asset + "_tur");
                var xf = Frame(d.Asset, d.Scale, d.Asset + "_gun", d.Asset + "_tur");
                var bounds = AllBounds(xf, d.Asset, d.Asset + "_gun", d.Asset + "_tur");
                // Each named point falls back relative to the one before it: yaw 0.2 m up, pitch
                // 0.5 m above yaw, muzzle 1 m forward of pitch, and breech at pitch. With no
                // points at all, the barrel reads as level.
                var yawAxis = MachineKit.Pt(d.Asset, d.YawPt, xf, new Vector3(0, 0.2f, 0));
                var pitchAxis = MachineKit.Pt(d.Asset, d.PitchPt, xf, yawAxis + Vector3.up * 0.5f);
                var muzzle = MachineKit.Pt(d.Asset, d.MuzzlePt, xf, pitchAxis + Vector3.forward);
                var breech = MachineKit.Pt(d.Asset, d.BreechPt, xf, pitchAxis);
                var dir = (muzzle - breech).normalized;
                // Barrel angle above horizontal as modelled, in degrees. A breech-to-muzzle
                // direction of (0, .5, .866) gives atan2(.5, .866) = 30 degrees. Battery subtracts
                // this, so the elevation it commands is absolute.
                float rest = Mathf.Atan2(dir.y, new Vector2(dir.x, dir.z).magnitude) * Mathf.Rad2Deg;

                var spec = new MachineSpec
                {
                    Key = d.Key, Xf = xf, Mass = 3000f
                };
                spec.Meshes.Add(new MeshPart(d.Asset, "Body", false));
                if (hasTur) spec.Meshes.Add(new MeshPart(d.Asset + "_tur", "Traverse", true) { PivotAt = yawAxis });
                spec.Meshes.Add(new MeshPart(d.Asset + "_gun", "Gun", true) { PivotAt = pitchAxis });
                // The Muzzle empty is parented to Gun so that it follows the barrel's elevation,
                // and it points along the modelled bore.
                spec.Empties.Add(new EmptySpec("Muzzle", "Gun", muzzle, dir));
                // The collider box is 70% of the overall bounds on each axis, centred at 35% of
                // the height, so it rests on y = 0. A 2 m tall piece gets a box from 0 to 1.4 m.
                spec.Boxes.Add(new Bounds(new Vector3(bounds.center.x, bounds.size.y * .35f, bounds.center.z),
                    new Vector3(bounds.size.x * .7f, bounds.size.y * .7f, bounds.size.z * .7f)));
                var baseGo = MachineKit.MakeBase(spec);
                var baseT = baseGo.transform.FindDeep("Base");
                var traverse = baseGo.transform.FindDeep("Traverse");
                var gunPart = baseGo.transform.FindDeep("Gun");
                // Without a _tur mesh, an empty Traverse is made at the yaw axis, so Battery
                // always has a yaw part to turn.
                if (traverse == null)
                {
                    traverse = new GameObject("Traverse").transform;
                    traverse.SetParent(gunPart.parent, false);
                    traverse.localPosition = yawAxis;
                }
                // Putting the gun under Traverse makes yaw swing the barrel as well, while the
                // gun's own rotation handles only elevation.
                gunPart.SetParent(traverse, true); // reparent, keeping the gun's world pose

                var bat = baseT.gameObject.AddComponent<Battery>();
                bat.yawPart = traverse;
                bat.gunPart = gunPart;
                bat.muzzle = baseGo.transform.FindDeep("Muzzle");
                // An unknown shell key leaves shell null, and Battery then aims but never fires.
                bat.shell = Content.Ord.TryGetValue(d.Shell, out var sp) ? sp : null;
                bat.sound = d.Sound; bat.indirect = d.Indirect; bat.guided = d.Guided;
                bat.minRange = d.MinRange; bat.maxRange = d.MaxRange; bat.reload = d.Reload;
                bat.speed = d.Speed; bat.spread = d.Spread;
                bat.minElev = d.MinElev; bat.maxElev = d.MaxElev; bat.arcElev = d.ArcElev; bat.restElev = rest;

                // Armour goes on the HealthHandler object found among the children, if there is
                // one, and otherwise on the base.
                if (d.Armor > 0f)
                {
                    var hh = baseGo.GetComponentInChildren<HealthHandler>(true);
                    var go = hh != null ? hh.gameObject : baseT.gameObject;
                    var va = go.AddComponent<VehicleArmor>();
                    va.front = d.Armor * 1.5f; va.side = d.Armor; va.rear = d.Armor * .6f; va.top = d.Armor * .6f;
                    va.hull = baseT;
                }

                var bp = Units.Make(new UnitSpec
                {
                    Key = d.Key, Display = d.Display, Desc = d.Desc,
                    Template = "UNIT_SECRET_WITCH_BROOM", Base = baseGo,
                    Right = null, TwoHanded = false,
                    Health = d.Health, Cost = d.Cost, SizeRandom = 0f, Icon = AssetLib.Icon(d.Asset)
                });
                // The pieces have no fist and are excluded from win conditions, like their crews.
                bp.fistRef = null;
                bp.excludeFromWinCondition = true;
                if (MachineKit.BodyMeshes.TryGetValue(d.Key, out var pieceMesh)) R.Set(bp, "m_placementMesh", pieceMesh);
                return bp;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("artillery " + d.Key + " failed: " + e);
                return null;
            }
        }

        /// <summary>
        /// C-RAM: a traversing mount with a 20mm Phalanx-style gatling. Targets incoming ordnance and aircraft.
        /// </summary>
        private static UnitBlueprint Cram()
        {
            // The same catch-and-null pattern as Gun: a failure is logged and Add skips the
            // result.
            try
            {
                // Unlike Gun, the C-RAM also loads s_cram_tur through Frame and MeshBounds below.
                if (!AssetLib.Has("s_cram") || !AssetLib.Has("s_cram_gun")) return null;
                var bolt = Weapons.Bullet("20mmCIWS", 110f, 330f, 2.0f, 3000f, 6f, 25, 60, new Color(1f, .45f, .2f), .09f, 1);
                // The C-RAM20 gun is registered before the mount below, which refers to it by that
                // key. It fires bursts of 12 rounds 0.008 s apart with a 0.1 s cooldown, and its
                // 100000-round magazine with zero reload means it never stops to reload.
                Weapons.Gun(new GunSpec
                {
                    Key = "CRAM20", Display = "M61A1 20mm (C-RAM)", Sound = "Silent", SoundOnce = true, Invisible = true,
                    Projectile = bolt, Burst = 12, BurstDelay = .008f, Cooldown = .1f,
                    Mag = 100000, Reload = 0f, Spread = .8f, Range = 170f, ShootRecoil = 0f, TorsoRecoil = 0f, Mass = 4f, Flash = 1.4f, Cost = 0
                });

                var xf = Frame("s_cram", 1f, "s_cram_gun", "s_cram_tur");
                var tur = MachineKit.MeshBounds("s_cram_tur", xf);
                var bounds = AllBounds(xf, "s_cram", "s_cram_gun", "s_cram_tur");
                // The traverse pivots at the bottom centre of the turret mesh bounds, not at a
                // named point.
                var traversePivot = new Vector3(tur.center.x, tur.min.y, tur.center.z);
                // The gun pivot falls back to half a metre above the turret centre, and the muzzle
                // falls back to 2 m forward of that pivot.
                var gunPivot = MachineKit.Pt("s_cram", "mem_axis_gun", xf, tur.center + Vector3.up * .5f);
                var muzzle = MachineKit.Pt("s_cram", "mem_gun_muzzle", xf, gunPivot + Vector3.forward * 2f);

                var spec = new MachineSpec { Key = "CRAM", Xf = xf, Mass = 8000f };
                spec.Meshes.Add(new MeshPart("s_cram", "Body", false));
                spec.Meshes.Add(new MeshPart("s_cram_tur", "Traverse", true) { PivotAt = traversePivot });
                spec.Meshes.Add(new MeshPart("s_cram_gun", "Gun", true) { PivotAt = gunPivot });
                // The muzzle empty faces plain forward, not along a breech line.
                spec.Empties.Add(new EmptySpec("Muzzle", "Gun", muzzle, Vector3.forward));
                // Same collider rule as the towed pieces, but only 60% deep along z.
                spec.Boxes.Add(new Bounds(new Vector3(bounds.center.x, bounds.size.y * .35f, bounds.center.z),
                    new Vector3(bounds.size.x * .7f, bounds.size.y * .7f, bounds.size.z * .6f)));
                var baseGo = MachineKit.MakeBase(spec);
                var baseT = baseGo.transform.FindDeep("Base");
                var traverse = baseGo.transform.FindDeep("Traverse");
                var gunPart = baseGo.transform.FindDeep("Gun");
                // Keeping the world pose lets the turret's yaw carry the gun.
                gunPart.SetParent(traverse, true);

                // The CRAM component receives the turret, the gun, the muzzle and the mounted 20mm
                // weapon attached at the muzzle.
                var cram = baseT.gameObject.AddComponent<CRAM>();
                cram.turret = traverse;
                cram.gun = gunPart;
                cram.muzzle = baseGo.transform.FindDeep("Muzzle");
                cram.mg = Aircraft.MountedPublic(baseT, "CRAM20", cram.muzzle);
                var hh = baseGo.GetComponentInChildren<HealthHandler>(true);
                // Armour is always fitted here, with fixed thicknesses rather than values taken
                // from a definition.
                var va = (hh != null ? hh.gameObject : baseT.gameObject).AddComponent<VehicleArmor>();
                va.front = 10f; va.side = 8f; va.rear = 6f; va.top = 6f; va.hull = baseT;

                var bp = Units.Make(new UnitSpec
                {
                    Key = "CRAM", Display = "C-RAM (Phalanx Land)", Template = "UNIT_SECRET_WITCH_BROOM", Base = baseGo,
                    Right = null, TwoHanded = false,
                    Desc = "Counter-rocket, artillery and mortar system: radar-guided 20mm gatling that shreds incoming rockets, missiles, mortar bombs and shells in flight, and engages helicopters. Doesn't fire at ground troops.",
                    Health = 1600f, Cost = 2500, SizeRandom = 0f, Icon = AssetLib.Icon("s_cram")
                });
                bp.fistRef = null;
                bp.excludeFromWinCondition = true;
                if (MachineKit.BodyMeshes.TryGetValue("CRAM", out var cramMesh)) R.Set(bp, "m_placementMesh", cramMesh);
                return bp;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("C-RAM failed: " + e);
                return null;
            }
        }
    }

    /// <summary>
    /// A towed gun/launcher (mortar, howitzer, tripod ATGM): the yaw part (traverse) and the gun part (elevation)
    /// turn towards a target picked between the min/max range, and fire once aimed and reloaded.
    /// No driver: this Battery points itself and stays anchored where it was placed.
    /// </summary>
    public class Battery : MonoBehaviour
    {
        /// <summary>
        /// Used both in the launch-speed maths and as the gravity given to non-guided shells;
        /// guided missiles are spawned with 0.5 instead.
        /// </summary>
        private const float G = 9.81f;              // lob gravity (Ordnance.Lob arcs it); guided missiles spawn with a touch of gravity
        public Transform yawPart, gunPart, muzzle;  // traverse part, elevation part, barrel tip
        public GameObject shell;                    // Content.Ord prefab to fire
        public string sound = "Mortar";
        public bool indirect = true;                // lob arcs (mortar) vs flatter shots (howitzer, ATGM)
        public bool guided;                         // ATGM: straight-line at a locked armoured target
        public float minRange = 25f, maxRange = 220f, reload = 4f, speed = 60f, spread = 3f;
        public float minElev = 45f, maxElev = 85f, arcElev = 65f;
        /// <summary>
        /// Subtracted from the commanded elevation, so a barrel modelled at 30 degrees rotates only
        /// 15 degrees to reach 45.
        /// </summary>
        public float restElev;                      // gun-part degrees at 0 (barrel angle along the breech->muzzle line)
        private Unit unit;
        private Unit target;
        private Rigidbody rb;
        /// <summary>
        /// Position captured on the first physics step, which the piece is pinned to from then on.
        /// </summary>
        private Vector3 home;
        /// <summary>
        /// The gun part's rest local position, which the recoil offset is measured from.
        /// </summary>
        private Vector3 gunRest;
        private bool anchored;
        /// <summary>
        /// next is the earliest time to fire, yaw and elev are the current angles in degrees, pick
        /// counts down to the next retarget, and recoil runs from 1 back to 0.
        /// </summary>
        private float next, yaw, elev, pick, recoil;
        /// <summary>
        /// Shared across every Battery and incremented once per shot fired.
        /// </summary>
        public static int Rounds;

        private void Awake() { CloneFix.Fix(this); }
        /// <summary>
        /// pick starts at 0, so a target is chosen on the first active step. The first shot cannot
        /// come earlier than 2 s after Start.
        /// </summary>
        private void Start()
        {
            rb = GetComponent<Rigidbody>();
            unit = GetComponentInParent<Unit>();
            // Mortars start raised to their arc angle; flat-firing pieces start level.
            elev = indirect ? arcElev : 0f;
            if (gunPart != null) gunRest = gunPart.localPosition;
            next = Time.time + 2f;
        }

        /// <summary>The densest cluster of non-air, non-friendly, non-fort enemies within the gun's band.</summary>
        private Unit Pick(Vector3 me)
        {
            // Candidates are alive, on another team, not airborne and not forts, with distance
            // measured from the given point, normally the muzzle.
            var list = new List<Unit>();
            foreach (var u in Targets.Units())
                if (Targets.Alive(u) && u.Team != unit.Team && !Targets.IsAir(u) && !FortStatic.IsFort(u))
                {
                    float d = Vector3.Distance(me, Targets.Pos(u));
                    if (d >= minRange && d <= maxRange) list.Add(u);
                }
            Unit best = null; float bestScore = -1f;
            // Each candidate counts every listed unit within 6 m, itself included (36 is 6
            // squared), scores 2 extra for a vehicle, and loses 0.004 per metre of distance. A
            // lone tank at 100 m scores 1 + 2 - 0.4 = 2.6, and a group of four at 200 m scores 4 -
            // 0.8 = 3.2, so the group wins. Ties keep the earlier unit, and an empty list returns
            // null.
            for (int i = 0; i < list.Count && i < 80; i++) // cluster density = how many of them sit within 6 m of that spot
            {
                var p = Targets.Pos(list[i]);
                float s = 0f;
                foreach (var o in list) if ((Targets.Pos(o) - p).sqrMagnitude < 36f) s += 1f;
                if (Targets.IsVehicle(list[i])) s += 2f; // prefer armour
                s -= Vector3.Distance(me, p) * .004f;
                if (s > bestScore) { bestScore = s; best = list[i]; }
            }
            return best;
        }

        private void FixedUpdate()
        {
            if (rb == null || unit == null) return;
            // The home position locks on the first step, even before the battle is active. The
            // piece is made kinematic on every step.
            if (!anchored) { home = rb.position; anchored = true; }
            rb.isKinematic = true;
            // A dead piece, an inactive battle or missing parts stop aiming, but the piece stays
            // kinematic.
            if (unit.data == null || unit.data.Dead || !Battle.Active || yawPart == null || gunPart == null) return;
            float dt = Time.fixedDeltaTime;
            // Moving to home every step keeps the piece from drifting.
            rb.MovePosition(home);

            pick -= dt;
            // The target is refreshed every 2 s, or at once if the current one dies.
            if (pick <= 0f || (target != null && !Targets.Alive(target)))
            {
                pick = 2f;
                var mu = muzzle != null ? muzzle.position : rb.position;
                target = null;
                if (guided) // ATGM: lock on to an armoured vehicle
                {
                    var t = Targets.PickVehicle(unit, mu, maxRange, false);
                    var u = t != null ? t.GetComponentInParent<Unit>() : null;
                    // A vehicle closer than minRange is rejected, and the general cluster pick
                    // below then takes over.
                    if (u != null && Vector3.Distance(mu, t.position) >= minRange) target = u;
                }
                if (target == null) target = Pick(mu);
            }
            // Recoil falls from 1 to 0 in about 0.67 s, and the barrel slides back at most 0.35
            // along its own bore axis. This runs even with no target, so the barrel can settle
            // after a shot.
            recoil = Mathf.MoveTowards(recoil, 0f, dt * 1.5f); // the gun kicks back, then creeps forward again
            gunPart.localPosition = gunRest - gunPart.localRotation * Vector3.forward * recoil * .35f;

            if (target == null) return;
            var from = muzzle != null ? muzzle.position : gunPart.position;
            var tp = Targets.Pos(target);
            // Range is horizontal only; height difference is left to Ordnance.Lob.
            var flat = tp - from; flat.y = 0f;
            float range = flat.magnitude;
            Vector3 want; // absolute shell velocity
            if (guided) want = (tp + Vector3.up * .6f - from).normalized * speed;         // straight-line missile (small lead)
            else if (indirect)
            {
                // speed for the arc elevation to cover the horizontal range, plus a small margin, lobbed high
                float a = arcElev * Mathf.Deg2Rad;
                // Inverts the flat-ground range formula R = v² sin 2a / g. At 68 degrees, sin 136
                // is about 0.695, so 100 m needs sqrt(9.81 * 100 / 0.695), about 37.6 m/s, and 3%
                // more gives about 38.7. The floors on range and on the sine keep the division
                // finite.
                float minV = Mathf.Sqrt(G * Mathf.Max(range, 1f) / Mathf.Max(.2f, Mathf.Sin(2f * a)));
                want = Ordnance.Lob(from, tp, minV * 1.03f, G, true);
            }
            else
            {
                want = Ordnance.Lob(from, tp, speed, G, false); // low arc
            }
            // The velocity is taken into the piece's local frame, so yaw is measured from the
            // direction it was placed facing. A local (1, 1, 1) gives yaw 45 and elevation
            // atan2(1, 1.414), about 35.3 degrees, before the clamp.
            var wl = transform.InverseTransformDirection(want);
            float wantYaw = Mathf.Atan2(wl.x, wl.z) * Mathf.Rad2Deg;
            float wantElev = Mathf.Clamp(Mathf.Atan2(wl.y, new Vector2(wl.x, wl.z).magnitude) * Mathf.Rad2Deg, minElev, maxElev);
            // Slew rates are 35 degrees per second in yaw and 25 in elevation, so a mortar moving
            // from 68 to 60 degrees settles in about 0.32 s.
            yaw = Mathf.MoveTowardsAngle(yaw, wantYaw, 35f * dt);
            elev = Mathf.MoveTowards(elev, wantElev, 25f * dt);
            yawPart.localRotation = Quaternion.Euler(0f, yaw, 0f);
            // In Unity a positive X rotation tips the barrel down, so the sign is flipped to raise
            // it.
            gunPart.localRotation = Quaternion.Euler(-(elev - restElev), 0f, 0f);

            if (Time.time < next || shell == null) return;
            // The aim check compares against the clamped elevation, so a clamped piece still
            // fires. The barrel pose is visual only: the shell flies on the velocity computed
            // below.
            if (Mathf.Abs(Mathf.DeltaAngle(yaw, wantYaw)) > 1.5f || Mathf.Abs(elev - wantElev) > 1.5f) return;

            // Scatter is uniform over a flat disc of radius spread + 1.5% of range; an M119 at 200
            // m gets 2.5 + 3 = 5.5 m.
            var offset = Random.insideUnitCircle * (spread + range * .015f);
            var aim = tp + new Vector3(offset.x, 0f, offset.y);
            // Indirect shots keep the speed solved for the true target but aim at the scattered
            // point, so the arc stays high.
            var v = guided ? want : (indirect ? Ordnance.Lob(from, aim, want.magnitude, G, true) : Ordnance.Lob(from, aim, speed, G, false));
            // The round spawns 0.3 m ahead of the muzzle along its velocity.
            var o = Ordnance.Spawn(shell, from + v.normalized * .3f, v, unit.Team, unit);
            o.gravity = guided ? .5f : G; // straight-ish missiles still drop a little over their life
            // Guided missiles get the target's main rig as their homing transform when it exists.
            if (guided && target.data != null && target.data.mainRig != null) o.target = target.data.mainRig.transform;
            Rounds++;
            // Reload is jittered to 0.9 to 1.15 times its base value, so a reload of 6 s waits
            // between 5.4 and 6.9 s.
            next = Time.time + reload * Random.Range(.9f, 1.15f);
            recoil = 1f;
            Sounds.Play(sound, from, 1f, Random.Range(.95f, 1.05f));
            // Flat-firing pieces get a larger muzzle flash and more smoke puffs than lobbing ones.
            FX.Muzzle(from, v.normalized, indirect ? 3f : 5f);
            FX.Puff(from, v.normalized * 3f, indirect ? .7f : 1.3f, new Color(.82f, .8f, .76f, .6f), indirect ? 4 : 8);
            if (!indirect) FX.Puff(rb.position + Vector3.up * .2f, Vector3.up, 1.1f, new Color(.55f, .48f, .38f, .6f), 6); // flat guns kick dust at the carriage
        }
    }
}
