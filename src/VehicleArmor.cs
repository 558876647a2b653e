using Landfall.TABS;
using UnityEngine;

namespace ModernWarfare
{
    /// <summary>Directional plate armour for vehicles. Bullets and ordnance are compared against the
    /// front, side, rear or top thickness facing the hit. Rounds that fail ricochet with sparks and a ping
    /// and deal little or no damage. Penetrating rounds pass their vehicle damage on to the hull's
    /// Damagable.
    /// </summary>
    public class VehicleArmor : ArmoredHull
    {
        /// <summary>Transform whose forward the hit direction is measured against. Falls back to this
        /// component's own transform.</summary>
        public Transform hull;
        public float front = 40f, side = 30f, rear = 20f, top = 12f;

        private Damagable damagable;
        public static int Ricochets, Pens;
        private static float lastPing;

        void Awake() => CloneFix.Fix(this);

        public override bool IsAircraft => false;

        /// <summary>
        /// The hull is searched for on this object first, then on its parents. A failed lookup is
        /// retried on every call.
        /// </summary>
        private Damagable FindDamagable() => damagable != null ? damagable : (damagable = GetComponent<Damagable>() ?? GetComponentInParent<Damagable>());

        /// <summary>Plate thickness facing a round travelling along `travel`. A steep hit from above gets
        /// `top`. Otherwise hits within 40° of the nose get `front`, within 40° of the tail get `rear`,
        /// and all others get `side`.
        /// </summary>
        public float Thickness(Vector3 travel)
        {
            if (travel.sqrMagnitude < 1e-6f) return side;
            var t = hull != null ? hull : transform;
            // The reversed travel gives the direction the round came from, in hull space.
            Vector3 l = t.InverseTransformDirection(-travel.normalized);
            if (l.y > 0.72f) return top;                                             // steep ≈ >46°
            // 0° is the nose and 180° the tail, on either side.
            float ang = Mathf.Abs(Mathf.Atan2(l.x, l.z) * Mathf.Rad2Deg);
            if (ang < 40f) return front;
            if (ang > 140f) return rear;
            return side;
        }

        private static void Ping(Vector3 p)
        {
            // The timer is static, so all vehicles together ping at most once per 0.07 s.
            if (Time.time - lastPing < 0.07f) return;
            lastPing = Time.time;
            Sounds.Play("Ping", p, 0.55f, UnityEngine.Random.Range(0.75f, 1.1f));
        }

        public override float OnBullet(ProjectileHit p, Ballistic b, HitData hit, float pen)
        {
            // For example, a raw pen of 10 becomes 30.
            float shell = b != null ? b.penMM : pen * 3f;                            // without ballistics, scale the raw pen value
            float thick = Thickness(p.transform.forward) * UnityEngine.Random.Range(0.8f, 1.2f);   // ±20% roll
            // Strictly less, so a shell equal to the plate penetrates.
            if (shell < thick) {
                Ricochets++; ArmorSystem.VehicleRicochets++;
                FX.Sparks(hit.point, hit.normal, 5, 6f);
                Ping(hit.point);
                return 0f;
            }
            Pens++; ArmorSystem.VehiclePens++;
            FX.Sparks(hit.point, hit.normal, 9, 8f);
            float dmg = b != null && b.vehicleDamage > 0 ? b.vehicleDamage : 2f;
            // The result is relative to the bullet's own damage. A vehicle damage of 20 with a
            // damage of 5 gives 4. Bullet damage below 1 divides by 1.
            return dmg / Mathf.Max(1f, p.damage);
        }

        /// <summary>Any other damage reaches the vehicle at 5%.</summary>
        public override float OnGenericDamage(float damage, Vector3 dir, Landfall.TABS.Unit damager) => damage * 0.05f;

        public override void OnOrdnance(Ordnance o, Vector3 point, Vector3 normal, Vector3 dir, Collider col)
        {
            var d = FindDamagable();
            // Without a Damagable, ordnance hits are ignored.
            if (d == null) return;
            // HEAT rounds face the exact thickness; other rounds roll ±15%.
            float plate = Thickness(dir) * (o.heat ? 1f : UnityEngine.Random.Range(0.85f, 1.15f));
            if (o.penMM >= plate) {
                Pens++; ArmorSystem.VehiclePens++;
                Boom.InflictDirect(d, o.vehicleDamage, dir, o.owner, false);
                FX.Sparks(point, normal, 16, 11f);
                if (o.heat) FX.FireTick(point, 0.7f);
            } else {
                Ricochets++; ArmorSystem.VehicleRicochets++;
                // A ricochet still deals 6% of the vehicle damage.
                Boom.InflictDirect(d, o.vehicleDamage * 0.06f, dir, o.owner, false);
                FX.Sparks(point, normal, 10, 9f);
                Ping(point);
            }
        }

        /// <summary>Blast near the vehicle. A blast whose penetration reaches 80% of the top plate deals
        /// 60% of its damage. Any other blast deals 5%. The damage is applied directed away from the
        /// blast centre.
        /// </summary>
        public override void OnBlast(Vector3 pos, float damage, float radius, float penMM, Landfall.TABS.Unit owner)
        {
            var d = FindDamagable();
            if (d == null) return;
            // With top at 12, the threshold is a penetration of 9.6.
            float apFrac = penMM >= top * 0.8f ? 0.6f : 0.05f;
            Boom.InflictDirect(d, damage * apFrac, (((hull != null ? hull : transform).position - pos)).normalized, owner, true);
        }
    }
}
