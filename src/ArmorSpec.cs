/*
 * Describes a custom unit and carries its armor onto the spawned unit. UnitSpec is the input that
 * Units.Make reads to build a blueprint, and ArmorSpec holds the armor values. UnitConfig sits on
 * a config prefab that Make lists first among the unit's spawned children. Its Awake passes it to
 * CloneFix.Fix. Its Start finds the root Unit, copies the armor values onto a BodyArmor on the
 * unit's HealthHandler object, and counts the spawn.
 */
using System;
using UnityEngine;
using Landfall.TABS;
using TABS.UI;

namespace ModernWarfare
{
    public class UnitSpec
    {
        public string Key;
        public string Display;
        public string Desc;
        /// <summary>
        /// Units.Make also falls back to this same template key when the given one is not found.
        /// </summary>
        public string Template = "UNIT_WESTERN_DEADEYE";
        public GameObject Base;
        public GameObject Right;
        public bool TwoHanded = true;
        public GameObject Left;
        public System.Collections.Generic.List<GameObject> Props = new System.Collections.Generic.List<GameObject>();
        public System.Collections.Generic.List<GameObject> Children = new System.Collections.Generic.List<GameObject>();
        public ArmorSpec Armor;
        public float Health = 100f;
        /// <summary>
        /// Make turns SizeRandom into a size range of 1 ± SizeRandom, so the default 0.04 gives
        /// 0.96 to 1.04.
        /// </summary>
        public float Mass = 1f, Size = 1f, SizeRandom = 0.04f, Speed = 1f, Anim = 1f, Step = 1f, Balance = 1f, BalanceForce = 1f;
        /// <summary>
        /// Make only applies turnSpeed when this is above zero, so the default -1 keeps the
        /// template's value.
        /// </summary>
        public float TurnSpeed = -1f;
        public int Cost = 500;
        public float TargetPriority = 1f;
        public Sprite Icon;
        public bool NeverStop, Friendly;
    }

    [Serializable]
    public class ArmorSpec
    {
        public float helmet, plates, soft, limbs, shieldBlock;
        public float helmetCover = 0.75f, plateCover = 0.65f, blast = 1f, plateHP = 100f;
    }

    public class UnitConfig : MonoBehaviour
    {
        public ArmorSpec armor;
        public bool hasArmor;
        public float heavyCarry;

        void Awake() { CloneFix.Fix(this); }
        void Start()
        {
            try
            {
                Unit u = transform.root.GetComponent<Unit>();
                // Returning here skips both the armor step and the spawn count.
                if (u == null) return;
                HealthHandler hh = u.GetComponentInChildren<HealthHandler>();
                // Armor is applied only when the flag is set, values exist and a HealthHandler is
                // found. GetOrAdd reuses any BodyArmor that is already there.
                if (hasArmor && armor != null && hh != null)
                {
                    BodyArmor b = hh.gameObject.GetOrAdd<BodyArmor>();
                    b.helmet = armor.helmet; b.helmetCover = armor.helmetCover;
                    b.plates = armor.plates; b.plateCover = armor.plateCover; b.soft = armor.soft;
                    b.limbs = armor.limbs; b.blast = armor.blast; b.plateHP = armor.plateHP; b.shieldBlock = armor.shieldBlock;
                }
                Stats.Spawned++;
            }
            catch (Exception e) { Plugin.Log.LogWarning("UnitConfig: " + e.Message); }
        }
    }
}
