/*
 * Registers added content directly into the game's content database. Init must run first, because
 * it pulls the database's private lookup tables that every other method here uses. Id derives a
 * content id from a key, and the Vanilla and Find methods search the game's own entries by prefab
 * or entity name. The Add methods insert new entries into the matching table and the
 * non-streamable asset table. Patch hooks localization so keys in Loc resolve to their display
 * text, and appends registered factions to the saved faction bar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;
using DM;

namespace ModernWarfare
{
    public static class Registry
    {
        public static ContentDatabase DB;
        public static LandfallContentDatabase LDB;
        /// <summary>
        /// Filled by Init from private database fields; these stay null before Init or if a field
        /// is missing, and the methods below then throw.
        /// </summary>
        static Dictionary<DatabaseID, GameObject> unitBases, weapons, moves, props, projectiles;
        static Dictionary<DatabaseID, UnitBlueprint> blueprints;
        static Dictionary<DatabaseID, Faction> factions;
        static Dictionary<DatabaseID, UnityEngine.Object> nonStreamable;
        static List<DatabaseID> hotbar;
        /// <summary>
        /// Numbers handed out by Id in this session, so two calls never return the same id, even
        /// for the same key.
        /// </summary>
        static readonly HashSet<int> used = new HashSet<int>();

        public static readonly Dictionary<string, string> Loc = new Dictionary<string, string>();
        public static readonly List<Faction> OurFactions = new List<Faction>();
        public static readonly List<UnitBlueprint> OurUnits = new List<UnitBlueprint>();

        public static void Init()
        {
            DB = ContentDatabase.Instance();
            LDB = DB.LandfallContentDatabase;
            unitBases = R.Get<Dictionary<DatabaseID, GameObject>>(LDB, "m_unitBases");
            weapons = R.Get<Dictionary<DatabaseID, GameObject>>(LDB, "m_weapons");
            moves = R.Get<Dictionary<DatabaseID, GameObject>>(LDB, "m_combatMoves");
            props = R.Get<Dictionary<DatabaseID, GameObject>>(LDB, "m_characterProps");
            projectiles = R.Get<Dictionary<DatabaseID, GameObject>>(LDB, "m_projectiles");
            blueprints = R.Get<Dictionary<DatabaseID, UnitBlueprint>>(LDB, "m_unitBlueprints");
            factions = R.Get<Dictionary<DatabaseID, Faction>>(LDB, "m_factions");
            hotbar = R.Get<List<DatabaseID>>(LDB, "m_defaultHotbarFactionIds");
            nonStreamable = R.Get<Dictionary<DatabaseID, UnityEngine.Object>>(DB.AssetLoader, "m_nonStreamableAssets");
        }

        // stable id per key (FNV-1a), bumped past anything the database already holds
        public static DatabaseID Id(string key)
        {
            // FNV-1a offset basis; the loop xors in each UTF-16 char and then multiplies by the
            // FNV prime.
            uint h = 2166136261u;
            string s = "ModernWarfare:" + key;
            for (int i = 0; i < s.Length; i++)
            {
                h ^= s[i];
                h *= 16777619u;
            }
            // Keeping the low 30 bits and adding 1000000 gives a value from 1000000 to 1074741823,
            // which fits an int.
            int n = (int)(h & 0x3FFFFFFFu) + 1000000;
            while (true)
            {
                DatabaseID id = new DatabaseID(-1, n);
                if (!used.Contains(n) && !Taken(id)) { used.Add(n); return id; }
                // Linear probing: on a clash with this session's ids or with any database table,
                // the next number is tried, so the same key can yield a different id if the
                // tables' contents change.
                n++;
            }
        }

        static bool Taken(DatabaseID id)
        {
            // Checks every cached table, nonStreamable included, since an id must be unused across
            // all content kinds.
            return unitBases.ContainsKey(id) || weapons.ContainsKey(id) || moves.ContainsKey(id) || props.ContainsKey(id)
                || projectiles.ContainsKey(id) || blueprints.ContainsKey(id) || factions.ContainsKey(id) || nonStreamable.ContainsKey(id);
        }

        public static UnitBlueprint VanillaUnit(string entityName)
        {
            foreach (UnitBlueprint b in blueprints.Values)
                if (b != null && b.Entity != null && b.Entity.Name == entityName) return b;
            return null;
        }

        public static GameObject VanillaWeapon(string prefabStart)
        {
            foreach (GameObject g in weapons.Values)
                if (g != null && g.name.StartsWith(prefabStart)) return g;
            return null;
        }

        public static List<GameObject> FindWeapons(Func<GameObject, bool> pred)
        {
            List<GameObject> l = new List<GameObject>();
            foreach (GameObject g in weapons.Values)
                if (g != null && !g.name.StartsWith("MW_") && pred(g)) l.Add(g);
            return l;
        }

        public static GameObject VanillaProp(string prefabName)
        {
            // An exact name match is preferred, so a prop whose name merely starts with prefabName
            // is returned only when no exact match exists.
            foreach (GameObject g in props.Values)
                if (g != null && g.name == prefabName) return g;
            foreach (GameObject g in props.Values)
                if (g != null && g.name.StartsWith(prefabName)) return g;
            return null;
        }

        public static GameObject VanillaBase(string prefabStart)
        {
            foreach (GameObject g in unitBases.Values)
                if (g != null && g.name.StartsWith(prefabStart)) return g;
            return null;
        }

        public static GameObject VanillaProjectile(string prefabStart)
        {
            foreach (GameObject g in projectiles.Values)
                if (g != null && g.name.StartsWith(prefabStart)) return g;
            return null;
        }

        public static DatabaseID IdOf(GameObject g)
        {
            Dictionary<DatabaseID, GameObject>[] all = new Dictionary<DatabaseID, GameObject>[] { unitBases, weapons, moves, props, projectiles };
            foreach (Dictionary<DatabaseID, GameObject> d in all)
                foreach (KeyValuePair<DatabaseID, GameObject> kv in d)
                    if (kv.Value == g) return kv.Key;
            // Falls back to DatabaseID(0, 0) when the object is in none of the five tables;
            // blueprints and factions are not searched.
            return new DatabaseID(0, 0);
        }

        public static void SetEntity(DatabaseEntity e, DatabaseID id, string key, string display, Sprite icon)
        {
            e.GUID = id;
            e.Name = key;
            if (icon != null) e.SpriteIcon = icon;
            R.Set(e, "m_spriteIconPath", "");
            R.Set(e, "m_unlockKey", "");
            // A null display leaves any earlier text for this key in Loc untouched.
            if (display != null) Loc[key] = display;
        }

        /// <summary>
        /// Each Add writes the object to its own table and to nonStreamable under the same id,
        /// overwriting any entry already there.
        /// </summary>
        public static void AddWeapon(DatabaseID id, GameObject g) { weapons[id] = g; nonStreamable[id] = g; }
        public static void AddProp(DatabaseID id, GameObject g) { props[id] = g; nonStreamable[id] = g; }
        public static void AddProjectile(DatabaseID id, GameObject g) { projectiles[id] = g; nonStreamable[id] = g; }
        public static void AddMove(DatabaseID id, GameObject g) { moves[id] = g; nonStreamable[id] = g; }
        public static void AddUnitBase(DatabaseID id, GameObject g) { unitBases[id] = g; nonStreamable[id] = g; }

        public static void AddUnit(UnitBlueprint b)
        {
            blueprints[b.Entity.GUID] = b;
            nonStreamable[b.Entity.GUID] = b;
            // OurUnits records every call, so adding one blueprint twice lists it twice.
            OurUnits.Add(b);
        }

        public static void AddFaction(Faction f)
        {
            DatabaseID id = f.Entity.GUID;
            factions[id] = f;
            nonStreamable[id] = f;
            // The id is appended to the default hotbar list only once.
            if (!hotbar.Contains(id)) hotbar.Add(id);
            OurFactions.Add(f);
        }

        public static void Patch(Harmony h)
        {
            MethodInfo m = typeof(Localizer).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(x => x.Name == "GetSinglePhrase" && x.GetParameters().Length == 4);
            // Only the four-parameter overload of GetSinglePhrase is patched.
            if (m != null) h.Patch(m, prefix: new HarmonyMethod(typeof(Registry), nameof(PhrasePrefix)));
            else Plugin.Log.LogWarning("Localizer.GetSinglePhrase not found");
            Type save = AccessTools.TypeByName("Landfall.TABS.Save.TABSSave");
            MethodInfo bar = save == null ? null : AccessTools.Method(save, "GetFactionBar");
            if (bar != null) h.Patch(bar, postfix: new HarmonyMethod(typeof(Registry), nameof(FactionBarPostfix)));
            else Plugin.Log.LogWarning("TABSSave.GetFactionBar not found");
        }

        static bool PhrasePrefix(string phraseID, ref string __result)
        {
            string s;
            // Returning false skips the original lookup, so Loc entries override the game's own
            // phrases for the same id.
            if (phraseID != null && Loc.TryGetValue(phraseID, out s)) { __result = s; return false; }
            return true;
        }

        // append our factions to the bar the save hands out
        static void FactionBarPostfix(ref Faction[] __result)
        {
            if (__result == null || OurFactions.Count == 0) return;
            List<Faction> l = __result.ToList<Faction>();
            bool addedAny = false;
            foreach (Faction f in OurFactions)
                if (!l.Contains(f)) { l.Add(f); addedAny = true; }
            // The array is replaced only when something was added; registered factions are
            // appended after the save's entries, in OurFactions order.
            if (addedAny) __result = l.ToArray();
        }
    }
}
