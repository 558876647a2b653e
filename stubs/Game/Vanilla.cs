// Stand-in for the game's vanilla content: the prefabs, blueprints, factions, map, voices, sound
// bank and phrases that the mod looks up by name, each in its plainest form (box-shaped parts,
// plain materials, short noise bursts for recordings). All of it lives under an inactive holder.
using System;
using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Modifiers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Landfall.TABS
{
    internal static class Vanilla
    {
        static Transform s_Holder;
        static int s_NextId = 100;
        static LandfallContentDatabase Db => DM.ContentDatabase.Instance().LandfallContentDatabase;
        static DatabaseID NewId() => new DatabaseID(0, s_NextId++);

        internal static void Build()
        {
            var holder = new GameObject("VanillaContent");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            s_Holder = holder.transform;

            Material vc = new Material(Shader.Find("TFBG/SimpleVertexColorUnit")) { name = "SimpleVertexColor" };
            Material red = new Material(Shader.Find("Standard")) { name = "TeamRed", color = new Color(0.8f, 0.1f, 0.1f) };
            Material blue = new Material(Shader.Find("Standard")) { name = "TeamBlue", color = new Color(0.1f, 0.2f, 0.8f) };
            Material additive = new Material(Shader.Find("Legacy Shaders/Particles/Additive")) { name = "Additive" };
            Material smoke = new Material(Shader.Find("Legacy Shaders/Particles/Alpha Blended")) { name = "Smoke" };
            Material glow = new Material(Shader.Find("Legacy Shaders/Particles/Additive")) { name = "Glow" };
            Material trail = new Material(Shader.Find("Legacy Shaders/Particles/Additive")) { name = "Trail" };

            // ---- projectiles ----
            GameObject bullet = Projectile("P_GatlingGun", 40f, 120f, trail);
            GameObject rifleBullet = Projectile("P_Winchester", 70f, 150f, trail);
            GameObject arrow = Projectile("P_Arrow", 40f, 50f, trail);

            // ---- weapons ----
            GameObject winchester = Rifle("Winchester_1", rifleBullet, 2f, 40f, vc, smoke, additive, glow);
            GameObject gatling = Rifle("gatlingGunBarrels_1", bullet, 0.1f, 35f, vc, smoke, additive, glow);
            GameObject pistol = Rifle("Flintlock_Pistol_1", rifleBullet, 3f, 20f, vc, smoke, additive, glow);
            GameObject bow = Rifle("Bow_1", arrow, 2.5f, 45f, vc, smoke, additive, glow);
            GameObject tankGun = Rifle("Leg_TankShoot_1", bullet, 0.3f, 30f, vc, smoke, additive, glow);
            TeamColor tc = tankGun.GetComponentInChildren<MeshRenderer>(true).gameObject.AddComponent<TeamColor>();
            tc.redMaterial = red; tc.blueMaterial = blue;
            GameObject mace = Melee("Mace_1", vc);
            GameObject shield = Melee("KnightShield_1", vc);
            foreach (GameObject w in new[] { winchester, gatling, pistol, bow, tankGun, mace, shield }) Db.AddWeapon(NewId(), w);

            // ---- props ----
            GameObject helmet = Prop("CP_Ancient_Helmet001", UnitRig.GearType.Head, vc, false);
            GameObject shoes = Prop("CP_Western_shoes001", UnitRig.GearType.Legs, vc, false);
            GameObject shirt = Prop("CP_Western_torso011", UnitRig.GearType.Torso, vc, true);
            GameObject pants = Prop("CP_Western_pants002", UnitRig.GearType.Legs, vc, true);
            foreach (GameObject p in new[] { helmet, shoes, shirt, pants }) Db.AddProp(NewId(), p);

            // ---- unit bases ----
            GameObject humanoid = Humanoid("Humanoid_1", vc);
            GameObject broom = Broom("Broom_1", vc);
            GameObject tank = Humanoid("Leg_Tank_1", vc);
            foreach (GameObject b in new[] { humanoid, broom, tank }) Db.AddUnitBase(NewId(), b);

            // ---- blueprints and factions ----
            UnitBlueprint deadeye = Blueprint("UNIT_WESTERN_DEADEYE", "Deadeye", humanoid, winchester, null, 100f, new[] { shirt, pants, shoes });
            UnitBlueprint legTank = Blueprint("UNIT_LEGACY_LEG_TANK", "Tank", tank, tankGun, null, 1200f, new GameObject[0]);
            legTank.MovementComponents = new List<IMovementComponent> { new NeverStopRunning() };
            UnitBlueprint priest = Blueprint("UNIT_MEDIEVAL_PRIEST", "Priest", humanoid, null, null, 100f, new GameObject[0]);
            priest.TargetingComponent = new TargetClosestFriendly();
            UnitBlueprint knight = Blueprint("UNIT_MEDIEVAL_KNIGHT", "Knight", humanoid, mace, shield, 300f, new[] { helmet });
            UnitBlueprint archer = Blueprint("UNIT_MEDIEVAL_ARCHER", "Archer", humanoid, bow, null, 80f, new GameObject[0]);
            UnitBlueprint witch = Blueprint("UNIT_SECRET_WITCH", "Witch", humanoid, pistol, null, 100f, new GameObject[0]);
            UnitBlueprint witchBroom = Blueprint("UNIT_SECRET_WITCH_BROOM", "Witch on a Broom", broom, null, null, 100f, new GameObject[0]);
            Set(witchBroom, "Riders", new[] { witch });
            Faction("FACTION_WESTERN", "Wild West", 8, deadeye);
            Faction("FACTION_LEGACY", "Legacy", 9, legTank);
            Faction("FACTION_MEDIEVAL", "Medieval", 2, priest, knight, archer);
            Faction("FACTION_SECRET", "Secret", 12, witch, witchBroom);

            // ---- map, voices, phrases ----
            var map = ScriptableObject.CreateInstance<MapAsset>();
            map.name = "Simulation_Day";
            map.Set(NewId(), "MAP_SIMULATION_DAY", "Simulation", "Simulation");
            map.SongCategoryName = "Simulation";
            Db.AddMap(map);
            var voice = ScriptableObject.CreateInstance<VoiceBundle>();
            voice.name = "Voice_Human";
            Db.AddVoice(NewId(), voice);
            Localizer.s_Table["MAP_SIMULATION_DAY"] = "Simulation";
        }

        internal static SoundBank SoundBank()
        {
            // each recording is a short decaying noise burst
            var rng = new System.Random(1);
            Func<string, SoundEffectInstance> fx = name =>
            {
                var data = new float[4410];
                for (int i = 0; i < data.Length; i++) data[i] = (float)(rng.NextDouble() * 2 - 1) * Mathf.Exp(-i / 600f);
                AudioClip clip = AudioClip.Create(name, data.Length, 1, 44100, false);
                clip.SetData(data, 0);
                return new SoundEffectInstance { soundRef = name, clipTypes = new[] { new SoundEffectVariations { clips = new[] { clip } } } };
            };
            var attacks = new List<SoundEffectInstance>();
            foreach (string n in new[] { "M16", "Scar", "M14", "Barrett", "M1911", "Mossberg", "AKS-74U", "AK-47", "Mg-42", "Vss", "Glock18", "M2 Browning", "Minigun", "Rocket Launcher" }) attacks.Add(fx(n));
            var mixer = new UnityEngine.Audio.AudioMixerGroup { name = "Attacks" };
            var fxMixer = new UnityEngine.Audio.AudioMixerGroup { name = "Effects" };
            return new SoundBank
            {
                Categories = new[]
                {
                    new SoundBankCategory { categoryName = "TABG Attacks", soundEffects = attacks.ToArray(), categoryMixerGroup = mixer },
                    new SoundBankCategory { categoryName = "Effects", soundEffects = new[] { fx("Explosion") }, categoryMixerGroup = fxMixer },
                    new SoundBankCategory { categoryName = "Projectiles", soundEffects = new[] { fx("RevolverBullet") }, categoryMixerGroup = fxMixer },
                }
            };
        }

        // ---- building blocks ----
        static GameObject Node(string name, Transform parent, Vector3 localPos)
        {
            var g = new GameObject(name);
            g.transform.SetParent(parent ?? s_Holder, false);
            g.transform.localPosition = localPos;
            return g;
        }

        static GameObject Cube(string name, Transform parent, Vector3 localPos, Vector3 size, Material mat)
        {
            GameObject g = Node(name, parent, localPos);
            g.AddComponent<MeshFilter>().sharedMesh = Box(name, Vector3.zero, size);
            g.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return g;
        }

        static Mesh Box(string name, Vector3 c, Vector3 s)
        {
            var m = new Mesh { name = name };
            var v = new List<Vector3>(); var t = new List<int>();
            AddBox(v, t, c, s);
            m.vertices = v.ToArray(); m.triangles = t.ToArray(); m.RecalculateNormals();
            return m;
        }

        static void AddBox(List<Vector3> v, List<int> t, Vector3 c, Vector3 s)
        {
            int b = v.Count;
            for (int i = 0; i < 8; i++) v.Add(c + Vector3.Scale(s * 0.5f, new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1)));
            int[] q = { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 };
            foreach (int i in q) t.Add(b + i);
        }

        static GameObject Projectile(string name, float damage, float speed, Material trail)
        {
            GameObject g = Node(name, null, Vector3.zero);
            g.AddComponent<ProjectileEntity>();
            ProjectileHit hit = g.AddComponent<ProjectileHit>();
            hit.damage = damage;
            hit.force = 10f;
            g.AddComponent<MoveTransform>().selfImpulse = new Vector3(0f, 0f, speed);
            g.AddComponent<RemoveAfterSeconds>().seconds = 5f;
            TrailRenderer tr = g.AddComponent<TrailRenderer>();
            tr.sharedMaterial = trail;
            Cube("rock", g.transform, Vector3.zero, Vector3.one * 0.05f, trail);
            Db.AddProjectile(NewId(), g);
            return g;
        }

        static GameObject Rifle(string name, GameObject projectile, float cooldown, float range, Material mat, Material smoke, Material additive, Material glow)
        {
            GameObject g = Node(name, null, Vector3.zero);
            g.AddComponent<Rigidbody>().mass = 2f;
            g.AddComponent<WeaponItem>();
            g.AddComponent<Holdable>();
            g.AddComponent<Cost>().m_cost = 100;
            g.AddComponent<AddScreensShake>();
            RangeWeapon rw = g.AddComponent<RangeWeapon>();
            rw.ObjectToSpawn = projectile;
            rw.internalCooldown = cooldown;
            rw.maxRange = range;
            rw.magSize = 6;
            Cube("W_" + name, g.transform, new Vector3(0f, 0f, 0.3f), new Vector3(0.05f, 0.08f, 0.9f), mat);
            for (int i = 0; i < 3; i++) { GameObject c = Cube("Collider" + i, g.transform, new Vector3(0f, 0f, i * 0.3f), new Vector3(0.06f, 0.1f, 0.3f), mat); c.AddComponent<BoxCollider>(); c.layer = Layers.Unit; }
            Node("RightHand", g.transform, Vector3.zero).AddComponent<HandRight>();
            Node("LeftHand", g.transform, new Vector3(0f, 0f, 0.3f)).AddComponent<HandLeft>();
            Node("ForcePoint", g.transform, new Vector3(0f, 0f, 0.15f));
            Node("Shoot", g.transform, new Vector3(0f, 0.03f, 0.75f)).AddComponent<ShootPosition>();
            Particles("FrontSmokePart (1)", g.transform, smoke);
            Particles("LinesPart", g.transform, additive);
            Particles("Muzzle_flash", g.transform, glow);
            Particles("Shells", g.transform, mat);
            return g;
        }

        static void Particles(string name, Transform parent, Material mat)
        {
            GameObject p = Node(name, parent, new Vector3(0f, 0.03f, 0.75f));
            p.AddComponent<ParticleSystem>();
            p.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
        }

        static GameObject Melee(string name, Material mat)
        {
            GameObject g = Node(name, null, Vector3.zero);
            g.AddComponent<Rigidbody>().mass = 3f;
            g.AddComponent<WeaponItem>();
            g.AddComponent<Holdable>();
            g.AddComponent<MeleeWeapon>();
            GameObject c = Cube("W_" + name, g.transform, new Vector3(0f, 0f, 0.4f), new Vector3(0.1f, 0.1f, 0.8f), mat);
            c.AddComponent<BoxCollider>();
            c.layer = Layers.Unit;
            Node("RightHand", g.transform, Vector3.zero).AddComponent<HandRight>();
            return g;
        }

        static GameObject Prop(string name, UnitRig.GearType gear, Material mat, bool skinned)
        {
            GameObject g = Node(name, null, Vector3.zero);
            PropItem item = g.AddComponent<PropItem>();
            Set(item, "m_gearType", gear);
            Set(item, "m_entity", new DatabaseEntity(NewId(), name));
            if (skinned)
            {
                GameObject lod = Node("LOD0", g.transform, Vector3.zero);
                SkinnedMeshRenderer smr = lod.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = Box(name, Vector3.zero, new Vector3(0.5f, 0.5f, 0.35f));
                smr.sharedMaterial = mat;
                lod.AddComponent<TeamColor>();
                Node("Armature", g.transform, Vector3.zero);
                g.AddComponent<TFBGames.LodGroupMaterialIndexer>();
            }
            else Cube("Mesh", g.transform, Vector3.zero, new Vector3(0.4f, 0.25f, 0.4f), mat);
            return g;
        }

        // the body parts: name, centre and size; arms spread, as the body rests in its bind pose
        static readonly (string name, Vector3 c, Vector3 s)[] Parts =
        {
            ("Hip", new Vector3(0f, 1.10f, -0.03f), new Vector3(0.46f, 0.26f, 0.32f)),
            ("Torso", new Vector3(0f, 1.47f, 0f), new Vector3(0.50f, 0.50f, 0.34f)),
            ("Head", new Vector3(0f, 1.93f, 0.03f), new Vector3(0.42f, 0.44f, 0.42f)),
            ("Arm_Left", new Vector3(-0.42f, 1.61f, -0.02f), new Vector3(0.52f, 0.16f, 0.16f)),
            ("Arm_Right", new Vector3(0.42f, 1.61f, -0.02f), new Vector3(0.52f, 0.16f, 0.16f)),
            ("Elbow_Left", new Vector3(-0.98f, 1.60f, -0.02f), new Vector3(0.50f, 0.16f, 0.16f)),
            ("Elbow_Right", new Vector3(0.98f, 1.60f, -0.02f), new Vector3(0.50f, 0.16f, 0.16f)),
            ("Leg_Left", new Vector3(-0.10f, 0.78f, -0.02f), new Vector3(0.20f, 0.50f, 0.20f)),
            ("Leg_Right", new Vector3(0.10f, 0.78f, -0.02f), new Vector3(0.20f, 0.50f, 0.20f)),
            ("Knee_Left", new Vector3(-0.16f, 0.30f, 0f), new Vector3(0.18f, 0.60f, 0.26f)),
            ("Knee_Right", new Vector3(0.16f, 0.30f, 0f), new Vector3(0.18f, 0.60f, 0.26f)),
        };

        static GameObject Humanoid(string name, Material mat)
        {
            GameObject root = Node(name, null, Vector3.zero);
            var bones = new Dictionary<string, Transform>();
            var rigs = new List<Rigidbody>();
            foreach (var p in Parts)
            {
                GameObject part = Node(p.name, root.transform, p.c);
                part.layer = Layers.Unit;
                Rigidbody rb = part.AddComponent<Rigidbody>();
                rb.mass = p.name == "Torso" || p.name == "Hip" ? 20f : 5f;
                rb.drag = 1f;
                part.AddComponent<BoxCollider>().size = p.s;
                bones[p.name] = part.transform;
                rigs.Add(rb);
            }
            bones["Hip"].gameObject.AddComponent<Hip>();
            bones["Torso"].gameObject.AddComponent<Torso>();
            bones["Head"].gameObject.AddComponent<Head>();
            bones["Arm_Left"].gameObject.AddComponent<ArmLeft>();
            bones["Arm_Right"].gameObject.AddComponent<ArmRight>();
            bones["Elbow_Left"].gameObject.AddComponent<HandLeft>();
            bones["Elbow_Right"].gameObject.AddComponent<HandRight>();
            Transform neck = Node("Neck", bones["Torso"], new Vector3(0f, 0.25f, 0f)).transform;
            for (int i = 0; i < 2; i++)
            {
                GameObject eye = Node("GooglyEye" + i, bones["Head"], new Vector3(i == 0 ? -0.09f : 0.09f, 0.05f, 0.21f));
                eye.AddComponent<GooglyEye>();
                Cube("Pupil", eye.transform, Vector3.zero, Vector3.one * 0.05f, mat);
            }

            UnitRig rig = root.AddComponent<UnitRig>();
            rig.m_head = bones["Head"]; rig.m_neck = neck; rig.m_torso = bones["Torso"]; rig.m_waist = bones["Hip"];
            rig.m_armLeft = bones["Arm_Left"]; rig.m_armRight = bones["Arm_Right"]; rig.m_wristLeft = bones["Elbow_Left"]; rig.m_wristRight = bones["Elbow_Right"];
            rig.m_legLeft = bones["Leg_Left"]; rig.m_legRight = bones["Leg_Right"]; rig.m_footLeft = bones["Knee_Left"]; rig.m_footRight = bones["Knee_Right"];

            Unit unit = root.AddComponent<Unit>();
            Set(unit, "m_entity", new DatabaseEntity(NewId(), "UNITBASE_" + name.ToUpperInvariant()));
            DataHandler data = root.AddComponent<DataHandler>();
            data.unit = unit;
            unit.data = data;
            data.mainRig = bones["Torso"].GetComponent<Rigidbody>();
            data.hip = bones["Hip"].GetComponent<Rigidbody>();
            data.torso = bones["Torso"]; data.head = bones["Head"];
            data.leftArm = bones["Arm_Left"]; data.rightArm = bones["Arm_Right"];
            data.leftHand = bones["Elbow_Left"]; data.rightHand = bones["Elbow_Right"];
            data.legLeft = bones["Leg_Left"]; data.legRight = bones["Leg_Right"];
            data.footLeft = bones["Knee_Left"]; data.footRight = bones["Knee_Right"];
            data.characterForwardObject = root.transform;
            data.allRigs.AllRigs = rigs.ToArray();
            data.healthHandler = root.AddComponent<HealthHandler>();
            data.weaponHandler = root.AddComponent<WeaponHandler>();
            root.AddComponent<StandingHandler>();
            HoldingHandler hh = root.AddComponent<HoldingHandler>();
            hh.leftHand = bones["Elbow_Left"].GetComponent<Rigidbody>();
            hh.rightHand = bones["Elbow_Right"].GetComponent<Rigidbody>();
            hh.leftHandJoint = bones["Elbow_Left"].gameObject.AddComponent<ConfigurableJoint>();

            // the body mesh and its lower-detail copies, skinned to the parts, one box a part
            var lods = new List<LOD>();
            for (int l = 0; l < 4; l++)
            {
                var v = new List<Vector3>(); var t = new List<int>(); var w = new List<BoneWeight>();
                var boneList = new List<Transform>(); var binds = new List<Matrix4x4>();
                foreach (var p in Parts)
                {
                    int before = v.Count;
                    AddBox(v, t, p.c, p.s);
                    for (int i = before; i < v.Count; i++) w.Add(new BoneWeight { boneIndex0 = boneList.Count, weight0 = 1f });
                    boneList.Add(bones[p.name]);
                    binds.Add(bones[p.name].worldToLocalMatrix * root.transform.localToWorldMatrix);
                }
                var mesh = new Mesh { name = l == 0 ? "TabsUnit" : "TabsUnit_LOD" + l };
                mesh.vertices = v.ToArray(); mesh.triangles = t.ToArray(); mesh.boneWeights = w.ToArray(); mesh.bindposes = binds.ToArray();
                mesh.RecalculateNormals();
                GameObject body = Node(mesh.name, root.transform, Vector3.zero);
                SkinnedMeshRenderer smr = body.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = mesh; smr.bones = boneList.ToArray(); smr.rootBone = bones["Hip"]; smr.sharedMaterial = mat;
                smr.localBounds = mesh.bounds;
                lods.Add(new LOD(0.5f / (l + 1), new Renderer[] { smr }));
            }
            root.AddComponent<LODGroup>().SetLODs(lods.ToArray());
            return root;
        }

        static GameObject Broom(string name, Material mat)
        {
            GameObject root = Node(name, null, Vector3.zero);
            Unit unit = root.AddComponent<Unit>();
            Set(unit, "m_entity", new DatabaseEntity(NewId(), "UNITBASE_" + name.ToUpperInvariant()));
            GameObject scale = Node("Scale", root.transform, Vector3.zero);
            scale.transform.localScale = Vector3.one * 1.2f;
            GameObject b = Node("Base", scale.transform, new Vector3(0f, 1f, 0f));
            b.layer = Layers.Unit;
            Rigidbody rb = b.AddComponent<Rigidbody>();
            rb.mass = 10f;
            b.AddComponent<DeathEvent>();
            GameObject stick = Cube("Stick", b.transform, Vector3.zero, new Vector3(0.08f, 0.08f, 2f), mat);
            stick.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 2f);
            stick.layer = Layers.Unit;
            Node("MountPos", b.transform, new Vector3(0f, 0.2f, 0f)).AddComponent<MountPos>();
            DataHandler data = b.AddComponent<DataHandler>();
            data.unit = unit;
            unit.data = data;
            data.mainRig = rb; data.hip = rb; data.torso = b.transform; data.head = b.transform;
            data.allRigs.AllRigs = new[] { rb };
            data.healthHandler = b.AddComponent<HealthHandler>();
            data.weaponHandler = b.AddComponent<WeaponHandler>();
            root.AddComponent<LODGroup>();
            return root;
        }

        static UnitBlueprint Blueprint(string entity, string display, GameObject unitBase, GameObject right, GameObject left, float health, GameObject[] props)
        {
            var bp = ScriptableObject.CreateInstance<UnitBlueprint>();
            bp.name = entity;
            Set(bp, "m_entity", new DatabaseEntity(NewId(), entity));
            bp.UnitBase = unitBase; bp.RightWeapon = right; bp.LeftWeapon = left;
            bp.health = health;
            bp.m_props = props;
            bp.m_propData = Array.ConvertAll(props, p => new PropItemData());
            bp.TargetingComponent = new TargetClosestEnemy();
            Localizer.s_Table[entity] = display;
            Db.AddBlueprint(bp);
            return bp;
        }

        static void Faction(string entity, string display, int index, params UnitBlueprint[] units)
        {
            var f = ScriptableObject.CreateInstance<Faction>();
            f.name = entity;
            f.Init(NewId());
            f.Entity.Name = entity;
            f.Units = units;
            f.index = index;
            Localizer.s_Table[entity] = display;
            Db.AddFaction(f, true);
        }

        static void Set(object o, string field, object value)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
                if (f != null) { f.SetValue(o, value); return; }
            }
            throw new MissingFieldException(o.GetType().Name, field);
        }
    }
}
