/*
 * Builds new units and factions from vanilla assets and registers each under an id derived from
 * its key. Make clones a template blueprint and gives it its own entity. It sets the body, weapons
 * and props, keeping each object array in step with its id and data arrays. It adds a config
 * prefab as the first spawned child and copies the stats from the spec. AddProps later extends an
 * existing blueprint's props under the same array rules. MakeFaction wraps finished blueprints
 * into a registered faction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Landfall.TABS;
using TABS.UI;

namespace ModernWarfare
{
    public static class Units
    {
        /// <summary>
        /// Keyed by UnitSpec.Key. A second Make with the same key replaces the earlier entry.
        /// </summary>
        public static readonly Dictionary<string, UnitBlueprint> All = new Dictionary<string, UnitBlueprint>();

        // Clone a vanilla unit template and apply stats/gear.
        public static UnitBlueprint Make(UnitSpec s)
        {
            UnitBlueprint src = Registry.VanillaUnit(s.Template) ?? Registry.VanillaUnit("UNIT_WESTERN_DEADEYE");
            UnitBlueprint u = UnityEngine.Object.Instantiate(src);
            u.name = "MW_" + s.Key;
            DatabaseID uid = Registry.Id("unit:" + s.Key);
            DatabaseEntity uEnt = u.Entity.ShallowCopy();
            // With Key "sniper", the asset is named MW_sniper, its id comes from "unit:sniper",
            // and its key is UNIT_MW_SNIPER.
            Registry.SetEntity(uEnt, uid, "UNIT_MW_" + s.Key.ToUpperInvariant(), s.Display, s.Icon);
            R.Set(u, "m_entity", uEnt);
            R.Set(u, "m_isSecret", false);
            if (s.Desc != null) R.Set(u, "unitDescription", s.Desc);

            GameObject baseGO = s.Base ?? Body.Humanoid;
            u.UnitBase = baseGO;
            R.Set(u, "m_unitBaseDatabaseId", Registry.IdOf(baseGO));
            u.RightWeapon = s.Right;
            // An empty hand gets DatabaseID(0, 0) instead of a looked-up id.
            R.Set(u, "m_rightWeaponDatabaseId", s.Right != null ? Registry.IdOf(s.Right) : new DatabaseID(0, 0));
            u.LeftWeapon = s.Left;
            R.Set(u, "m_leftWeaponDatabaseId", s.Left != null ? Registry.IdOf(s.Left) : new DatabaseID(0, 0));
            u.RightWeaponData = new PropItemData();
            u.LeftWeaponData = new PropItemData();
            u.holdinigWithTwoHands = s.TwoHanded;
            // Null props are dropped before the ids and data are built, so all three arrays share
            // the same length and order.
            var props = s.Props.Where(p => p != null).ToArray();
            u.m_props = props;
            R.Set(u, "m_propDatabaseIds", props.Select(p => Registry.IdOf(p)).ToArray());
            var data = new PropItemData[props.Length];
            for (int i = 0; i < props.Length; i++) data[i] = new PropItemData();
            u.m_propData = data;

            GameObject cfg = Prefabs.New("MW_Cfg_" + s.Key);
            UnitConfig cc = cfg.AddComponent<UnitConfig>();
            // Tactics is added only for units on the default humanoid body that carry a right-hand
            // weapon.
            if (s.Base == null && s.Right != null) cfg.AddComponent<Tactics>();
            cc.hasArmor = s.Armor != null;
            cc.armor = s.Armor;
            Registry.AddMove(Registry.Id("cfg:" + s.Key), cfg);

            // The config prefab is always the first child, followed by the spec's non-null
            // children.
            var children = new List<GameObject> { cfg };
            children.AddRange(s.Children.Where(c => c != null));
            u.objectsToSpawnAsChildren = children.ToArray();
            u.health = s.Health;
            u.massMultiplier = s.Mass;
            u.sizeMultiplier = s.Size;
            u.minSizeRandom = 1f - s.SizeRandom;
            u.maxSizeRandom = 1f + s.SizeRandom;
            u.movementSpeedMuiltiplier = s.Speed;
            u.animationMultiplier = s.Anim;
            u.stepMultiplier = s.Step;
            u.balanceMultiplier = s.Balance;
            u.balanceForceMultiplier = s.BalanceForce;
            if (s.TurnSpeed > 0) u.turnSpeed = s.TurnSpeed;
            u.forceCost = (uint)s.Cost;
            u.targetingPriorityMultiplier = s.TargetPriority;
            // Clears any mount and riders that came with the template.
            u.Mount = null;
            R.Set(u, "Riders", new UnitBlueprint[0]);
            R.Set(u, "calculatedCost", false);
            u.removeCloseRangeMiss = true;

            // Applies only when the template already has movement components. The leg tank's
            // components go into a new list, so later changes to this list leave the tank's list
            // alone.
            if (s.NeverStop && u.MovementComponents != null)
            {
                UnitBlueprint tank = Registry.VanillaUnit("UNIT_LEGACY_LEG_TANK");
                if (tank != null) u.MovementComponents = new List<Landfall.TABS.AI.Components.Modifiers.IMovementComponent>(tank.MovementComponents);
            }
            if (s.Friendly)
            {
                UnitBlueprint pri = Registry.VanillaUnit("UNIT_MEDIEVAL_PRIEST");
                // The priest's targeting component object is reused as-is, not rebuilt.
                if (pri != null) u.TargetingComponent = pri.TargetingComponent;
            }
            Registry.AddUnit(u);
            All[s.Key] = u;
            return u;
        }

        // Append props to an already-made unit.
        public static void AddProps(UnitBlueprint b, params GameObject[] add)
        {
            // A null prop array counts as empty. Nulls and props already present are skipped, so a
            // prop repeated in add is added once.
            var cur = (b.m_props ?? new GameObject[0]).ToList();
            foreach (var a in add) if (a != null && !cur.Contains(a)) cur.Add(a);
            var arr = cur.ToArray();
            b.m_props = arr;
            R.Set(b, "m_propDatabaseIds", arr.Select(p => Registry.IdOf(p)).ToArray());
            // Every prop, old and new, gets a fresh PropItemData, so earlier per-prop data is
            // replaced.
            var data = new PropItemData[arr.Length];
            for (int i = 0; i < arr.Length; i++) data[i] = new PropItemData();
            b.m_propData = data;
        }

        public static Faction MakeFaction(string key, string display, Sprite icon, Color color, int index, IEnumerable<UnitBlueprint> units)
        {
            Faction f = ScriptableObject.CreateInstance<Faction>();
            f.name = "MW_Faction_" + key;
            // The faction's id comes from "faction:" + key, and its entity is then labelled
            // FACTION_MW_<KEY> under that same GUID.
            f.Init(Registry.Id("faction:" + key));
            Registry.SetEntity(f.Entity, f.Entity.GUID, "FACTION_MW_" + key.ToUpperInvariant(), display, icon);
            // The units sequence is read once here, in the order given.
            f.Units = units.ToArray();
            f.index = index;
            f.m_displayFaction = true;
            f.m_FactionColor = color;
            f.m_FactionCatagory = default(Faction.FactionCatagory);
            f.modID = 0;
            R.Set(f, "m_isSecret", false);
            R.Set(f, "m_sortByCost", true);
            Registry.AddFaction(f);
            return f;
        }
    }
}
