/*
 * Holds a projectile's penetration values and works out infantry armor for each hit. OnHit turns a
 * round's penetration into a damage multiplier chosen by the body part struck. MeleeBlock turns a
 * close frontal melee strike into a multiplier through a random shield parry. Both return 1 when
 * nothing applies and a smaller factor when armor or a shield absorbs the hit. Public counters
 * tally stops, penetrations and parries, and plate wear carries over between hits in plateHP.
 */
using System;
using Landfall.TABS;
using UnityEngine;

namespace ModernWarfare
{
    public class Ballistic : MonoBehaviour
    {
        public float pen = 2f;
        public float penMM;
        public float vehicleDamage;
        public string caliber = "";

        void Awake() { CloneFix.Fix(this); }
    }

    /// <summary>Per-body armor: helmet, plates, soft armor, limb protection and shield parries.</summary>
    public class BodyArmor : MonoBehaviour
    {
        /// <summary>
        /// Ratings compared with a round's pen in OnHit; zero means that protection is absent.
        /// shieldBlock is the chance of a melee parry, from 0 to 1.
        /// </summary>
        public float helmet, plates, soft, limbs, shieldBlock;
        public float helmetCover = 0.75f, plateCover = 0.65f; // fraction of incoming rounds actually presenting that coverage
        public float blast = 1f;
        /// <summary>
        /// stops counts stops from every armor slot, pens counts only helmet and plate
        /// penetrations, and blocks counts every successful parry.
        /// </summary>
        public int stops, pens, helmetStops, blocks;
        public float plateHP = 100f;

        /// <summary>
        /// Time of the last parry effect, which limits sound and sparks to one every 0.1 s while
        /// blocks still counts each parry.
        /// </summary>
        float lastBlock;

        /// <summary>
        /// Returns a melee damage multiplier: 1 when there is no parry, 0.08 when the shield
        /// blocks. A parry needs the damager within 4 units horizontally, within 75° of the
        /// direction toward targetMainRig (this check is skipped when that rig is missing or almost
        /// on top), and a random roll at or under shieldBlock.
        /// </summary>
        public float MeleeBlock(Unit damager)
        {
            if (shieldBlock <= 0f || damager == null || damager.data == null) return 1f;
            Unit me = GetComponentInParent<Unit>();
            if (me == null || me.data == null || me.data.mainRig == null) return 1f;

            Vector3 toDamager = Targets.Pos(damager) - me.data.mainRig.position;
            toDamager.y = 0f;
            if (toDamager.magnitude > 4f) return 1f; // only close-range melee is parriable
            Rigidbody facing = me.data.targetMainRig;
            if (facing != null)
            {
                Vector3 fwd = facing.position - me.data.mainRig.position;
                fwd.y = 0f;
                if (fwd.sqrMagnitude > 0.01f && Vector3.Angle(fwd, toDamager) > 75f) return 1f; // frontal only
            }
            if (UnityEngine.Random.value > shieldBlock) return 1f;

            blocks++;
            if (Time.time - lastBlock > 0.1f)
            {
                lastBlock = Time.time;
                Vector3 p = me.data.mainRig.position + toDamager.normalized * 0.5f + Vector3.up * 0.4f;
                Sounds.Play("Thunk", p, 0.9f, UnityEngine.Random.Range(0.85f, 1.05f));
                FX.Sparks(p, toDamager.normalized, 4, 3f);
            }
            // The block is felt mid-swing: restart the blocker's swing cooldown so the parry has weight.
            WeaponHandler wh = me.data.weaponHandler;
            if (wh != null && wh.rightWeapon != null) wh.rightWeapon.internalCounter = wh.rightWeapon.internalCooldown + 1f;
            return 0.08f; // shield (and arm) take the blade; the body barely registers it
        }

        /// <summary>
        /// Head hits check the helmet, torso hits check plates and then soft armor, arms and hip
        /// check limb armor, and every other part takes full damage. Each layer applies only on a
        /// coverage roll, and pen is shifted by a random amount up to ±0.35 before the thickness
        /// comparison.
        /// </summary>
        public float OnHit(Rigidbody rb, HitData hit, float pen)
        {
            float roll = UnityEngine.Random.Range(-0.35f, 0.35f); // bullets don't know exact thickness
            if (rb.GetComponent<Head>() != null)
            {
                if (helmet > 0f && UnityEngine.Random.value < helmetCover)
                {
                    bool ricochet = UnityEngine.Random.value < 0.22f; // steel shells skip off helmets
                    // Example: with helmet 3 and pen 4, the round beats the thickness even at a
                    // roll of -0.35, yet the ricochet still stops it on 22% of covered hits
                    // because 4 < 4.6.
                    if (pen + roll <= helmet || (ricochet && pen < helmet + 1.6f))
                    {
                        helmetStops++; stops++; ArmorSystem.FeedbackHelmet(hit); return 0.03f;
                    }
                    pens++; return 0.8f;
                }
                return 1f;
            }
            if (rb.GetComponent<Torso>() != null)
            {
                if (plates > 0f && UnityEngine.Random.value < plateCover)
                {
                    if (pen + roll <= plates)
                    {
                        // Example: pen 2 costs 18 HP per stop, so a fresh 100 HP plate breaks on
                        // its sixth stop.
                        stops++;
                        // plates degrade with repeated impacts
                        plateHP -= pen * 9f;
                        // A broken plate drops to the larger of soft and 1.4, and is counted once.
                        if (plateHP <= 0f && plates > Mathf.Max(soft, 1.4f))
                        {
                            plates = Mathf.Max(soft, 1.4f);
                            ArmorSystem.PlatesCracked++;
                        }
                        ArmorSystem.FeedbackPlate(hit);
                        return 0.07f;
                    }
                    pens++; return 0.85f;
                }
                // Reached when there are no plates or their coverage roll misses; a plate
                // penetration returns above and never checks soft armor.
                if (soft > 0f)
                {
                    if (pen + roll <= soft) { stops++; ArmorSystem.FeedbackSoft(hit); return 0.3f; }
                    return 0.9f;
                }
                return 1f;
            }
            bool limb = rb.GetComponent<ArmLeft>() != null || rb.GetComponent<ArmRight>() != null || rb.GetComponent<Hip>() != null;
            // Arms and hip are covered on a fixed 55% roll, and a penetration here does not add to
            // pens.
            if (limb && limbs > 0f && UnityEngine.Random.value < 0.55f)
            {
                if (pen + roll <= limbs) { stops++; ArmorSystem.FeedbackSoft(hit); return 0.35f; }
                return 0.9f;
            }
            return 1f;
        }
    }
}
