// Stand-in for the game's content database: DatabaseID, DatabaseEntity, ContentDatabase with its
// LandfallContentDatabase tables and the asset loader's non-streamable table, unit blueprints,
// factions, maps, voices and the save's faction bar. The tables hold the game's vanilla content
// (Vanilla.cs); the mod writes its own entries straight into them.
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.AI.Components.Modifiers;
using UnityEngine;

namespace Landfall.TABS
{
    [Serializable]
    public struct DatabaseID : IEquatable<DatabaseID>
    {
        public int modID;
        public int m_ID;
        public DatabaseID(int modID, int id) { this.modID = modID; m_ID = id; }
        public bool Equals(DatabaseID o) => modID == o.modID && m_ID == o.m_ID;
        public override bool Equals(object o) => o is DatabaseID d && Equals(d);
        public override int GetHashCode() => HashCode.Combine(modID, m_ID);
        public override string ToString() => modID + ":" + m_ID;
    }

    [Serializable]
    public class DatabaseEntity
    {
        [SerializeField] DatabaseID m_guid;
        [SerializeField] string m_name = "";
        [SerializeField] string m_spriteIconPath = "";
        [SerializeField] string m_unlockKey = "";
        [SerializeField] Sprite m_spriteIcon;
        public DatabaseEntity() { }
        public DatabaseEntity(DatabaseID id, string name) { m_guid = id; m_name = name; }
        public DatabaseID GUID { get => m_guid; set => m_guid = value; }
        public string Name { get => m_name; set => m_name = value; }
        public Sprite SpriteIcon { get => m_spriteIcon; set => m_spriteIcon = value; }
        public string UnlockKey => m_unlockKey;
        public DatabaseEntity ShallowCopy() => (DatabaseEntity)MemberwiseClone();
    }

    [Serializable]
    public class PropItemData
    {
    }

    public class UnitBlueprint : ScriptableObject
    {
        [SerializeField] DatabaseEntity m_entity = new DatabaseEntity();
        [SerializeField] bool m_isSecret;
        [SerializeField] string unitDescription = "";
        [SerializeField] DatabaseID m_unitBaseDatabaseId, m_rightWeaponDatabaseId, m_leftWeaponDatabaseId;
        [SerializeField] DatabaseID[] m_propDatabaseIds = new DatabaseID[0];
        [SerializeField] UnitBlueprint[] Riders = new UnitBlueprint[0];
        [SerializeField] bool calculatedCost;
        [SerializeField] Mesh m_placementMesh;
        [SerializeField] GameObject vocalRef, deathRef, footRef;

        public DatabaseEntity Entity => m_entity;
        public string Name => m_entity?.Name;
        public bool IsSecret => m_isSecret;
        public UnitBlueprint[] UnitRiders => Riders;

        public GameObject UnitBase, RightWeapon, LeftWeapon, fistRef;
        public PropItemData RightWeaponData = new PropItemData(), LeftWeaponData = new PropItemData();
        public bool holdinigWithTwoHands, removeCloseRangeMiss, excludeFromWinCondition, scaleWeapons = true;
        public GameObject[] m_props = new GameObject[0];
        public PropItemData[] m_propData = new PropItemData[0];
        public GameObject[] objectsToSpawnAsChildren = new GameObject[0];
        public float health = 100f, massMultiplier = 1f, sizeMultiplier = 1f, minSizeRandom = 1f, maxSizeRandom = 1f;
        public float movementSpeedMuiltiplier = 1f, animationMultiplier = 1f, stepMultiplier = 1f, balanceMultiplier = 1f, balanceForceMultiplier = 1f;
        public float dragMultiplier = 1f, damageMultiplier = 1f, attackSpeedMultiplier = 1f, rangeMultiplier = 1f, healthMultiplier = 1f;
        public float VoicePitch = 1f, turnSpeed = 5f, targetingPriorityMultiplier = 1f, weaponSeparation = 1f, ArmLimitMultiplier = 1f, neckLimitMultiplier = 1f;
        public uint forceCost;
        public UnitBlueprint Mount;
        public VoiceBundle voiceBundle;
        public NavmeshAgentType NavmeshType;
        public AnimationCurve attackDistanceCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        [SerializeReference] public List<IMovementComponent> MovementComponents = new List<IMovementComponent>();
        [SerializeReference] public object TargetingComponent;

        // the stated cost, or the sum the game works out from health and weapons
        public int GetUnitCost(bool includeRiders = true)
        {
            int cost = forceCost > 0 ? (int)Math.Min(forceCost, int.MaxValue) : Mathf.RoundToInt(health * 0.5f);
            if (includeRiders) foreach (UnitBlueprint r in Riders ?? new UnitBlueprint[0]) if (r != null) cost += r.GetUnitCost(false);
            return cost;
        }

        public GameObject[] Spawn(Vector3 position, Quaternion rotation, Team team, float sizeMultiplier = 1f, TFBGames.UnitPoolInfo? poolInfo = null)
            => Spawner.Spawn(this, position, rotation, team, sizeMultiplier);
    }

    public enum NavmeshAgentType { Humanoid }

    public class Faction : ScriptableObject
    {
        public enum FactionCatagory { Default }
        [SerializeField] DatabaseEntity m_entity;
        [SerializeField] bool m_isSecret, m_sortByCost;
        public UnitBlueprint[] Units = new UnitBlueprint[0];
        public int index, modID;
        public bool m_displayFaction = true;
        public Color m_FactionColor = Color.white;
        public FactionCatagory m_FactionCatagory;
        public DatabaseEntity Entity => m_entity;
        public bool IsSecret => m_isSecret;
        public void Init(DatabaseID id) { m_entity = new DatabaseEntity(id, name); }
    }

    public class MapAsset : ScriptableObject
    {
        public enum MapType { Simulation }
        [SerializeField] DatabaseEntity m_entity = new DatabaseEntity();
        public DatabaseEntity Entity => m_entity;
        public string MapName;
        public MapType m_MapType;
        public int m_mapIndex;
        public bool m_isSecret;
        public SceneReference SceneReference;
        public string SongCategoryName;
        internal void Set(DatabaseID id, string entityName, string mapName, string scene)
        {
            m_entity = new DatabaseEntity(id, entityName);
            MapName = mapName;
            SceneReference = new SceneReference { SceneName = scene };
        }
    }

    [Serializable]
    public class SceneReference
    {
        public string SceneName;
    }

    public class VoiceBundle : ScriptableObject
    {
        public string[] voiceLines = new string[0];
        public float pitch = 1f;
    }

    public class LandfallContentDatabase
    {
        Dictionary<DatabaseID, GameObject> m_unitBases = new Dictionary<DatabaseID, GameObject>();
        Dictionary<DatabaseID, GameObject> m_weapons = new Dictionary<DatabaseID, GameObject>();
        Dictionary<DatabaseID, GameObject> m_combatMoves = new Dictionary<DatabaseID, GameObject>();
        Dictionary<DatabaseID, GameObject> m_characterProps = new Dictionary<DatabaseID, GameObject>();
        Dictionary<DatabaseID, GameObject> m_projectiles = new Dictionary<DatabaseID, GameObject>();
        Dictionary<DatabaseID, UnitBlueprint> m_unitBlueprints = new Dictionary<DatabaseID, UnitBlueprint>();
        Dictionary<DatabaseID, Faction> m_factions = new Dictionary<DatabaseID, Faction>();
        Dictionary<DatabaseID, MapAsset> m_maps = new Dictionary<DatabaseID, MapAsset>();
        Dictionary<DatabaseID, VoiceBundle> m_voiceBundles = new Dictionary<DatabaseID, VoiceBundle>();
        List<DatabaseID> m_defaultHotbarFactionIds = new List<DatabaseID>();

        public IEnumerable<UnitBlueprint> GetUnitBlueprints() => m_unitBlueprints.Values;
        public UnitBlueprint GetUnitBlueprint(DatabaseID id) => m_unitBlueprints.TryGetValue(id, out UnitBlueprint b) ? b : null;
        public Faction GetFaction(DatabaseID id) => m_factions.TryGetValue(id, out Faction f) ? f : null;
        public IEnumerable<Faction> GetFactions() => m_factions.Values;
        public IEnumerable<Faction> GetDefaultHotbarFactions() => m_defaultHotbarFactionIds.Select(GetFaction);
        internal IEnumerable<MapAsset> Maps => m_maps.Values;
        internal IEnumerable<VoiceBundle> Voices => m_voiceBundles.Values;

        // ---- the game's own content, put in at boot ----
        internal void AddUnitBase(DatabaseID id, GameObject g) { m_unitBases[id] = g; DM.ContentDatabase.Instance().AssetLoader.Add(id, g); }
        internal void AddWeapon(DatabaseID id, GameObject g) { m_weapons[id] = g; DM.ContentDatabase.Instance().AssetLoader.Add(id, g); }
        internal void AddProp(DatabaseID id, GameObject g) { m_characterProps[id] = g; DM.ContentDatabase.Instance().AssetLoader.Add(id, g); }
        internal void AddProjectile(DatabaseID id, GameObject g) { m_projectiles[id] = g; DM.ContentDatabase.Instance().AssetLoader.Add(id, g); }
        internal void AddBlueprint(UnitBlueprint b) { m_unitBlueprints[b.Entity.GUID] = b; DM.ContentDatabase.Instance().AssetLoader.Add(b.Entity.GUID, b); }
        internal void AddFaction(Faction f, bool hotbar) { m_factions[f.Entity.GUID] = f; if (hotbar) m_defaultHotbarFactionIds.Add(f.Entity.GUID); DM.ContentDatabase.Instance().AssetLoader.Add(f.Entity.GUID, f); }
        internal void AddMap(MapAsset m) { m_maps[m.Entity.GUID] = m; }
        internal void AddVoice(DatabaseID id, VoiceBundle v) { m_voiceBundles[id] = v; }
    }

    public class AssetLoader
    {
        Dictionary<DatabaseID, UnityEngine.Object> m_nonStreamableAssets = new Dictionary<DatabaseID, UnityEngine.Object>();
        internal void Add(DatabaseID id, UnityEngine.Object o) { m_nonStreamableAssets[id] = o; }
    }

    // The localised text of a phrase: the game's table answers its own ids; an unknown id comes back as itself.
    public static class Localizer
    {
        internal static readonly Dictionary<string, string> s_Table = new Dictionary<string, string>();
        public enum Locale { en }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string GetSinglePhrase(string phraseID, Locale locale, bool fallbackToEnglish, string category)
        {
            if (phraseID == null) return "";
            return s_Table.TryGetValue(phraseID, out string s) ? s : phraseID;
        }
    }
}

namespace Landfall.TABS.Save
{
    // The player's save: the faction bar is the default hotbar's factions, in order.
    public class TABSSave
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Faction[] GetFactionBar() => DM.ContentDatabase.Instance().GetDefaultHotbarFactions().Where(f => f != null).ToArray();
    }
}

namespace DM
{
    public class ContentDatabase
    {
        static ContentDatabase s_Instance;
        public static ContentDatabase Instance() => s_Instance ??= new ContentDatabase();
        public LandfallContentDatabase LandfallContentDatabase { get; } = new LandfallContentDatabase();
        public AssetLoader AssetLoader { get; } = new AssetLoader();

        public IEnumerable<Faction> GetFactionsOrderedByIndex() => LandfallContentDatabase.GetFactions().OrderBy(f => f.index);
        public IEnumerable<Faction> GetDefaultHotbarFactions() => LandfallContentDatabase.GetDefaultHotbarFactions();
        public IEnumerable<MapAsset> GetAllMapAssetsOrdered() => LandfallContentDatabase.Maps.OrderBy(m => m.m_mapIndex);
        public IEnumerable<VoiceBundle> GetAllVoiceBundles() => LandfallContentDatabase.Voices;
    }
}
