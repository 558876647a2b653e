/*
 * Abstract component for armored vehicles that takes bullet, generic, ordnance and blast damage
 * through four abstract handlers; each subclass supplies the damage logic and says whether it is
 * an aircraft.
 */
using Landfall.TABS;
using UnityEngine;

namespace ModernWarfare
{
    public abstract class ArmoredHull : MonoBehaviour
    {
        public abstract float OnBullet(ProjectileHit p, Ballistic b, HitData hit, float pen);

        public abstract float OnGenericDamage(float damage, Vector3 dir, Unit damager);

        public abstract void OnOrdnance(Ordnance o, Vector3 point, Vector3 normal, Vector3 dir, Collider col);

        public abstract void OnBlast(Vector3 pos, float damage, float radius, float penMM, Unit owner);

        public abstract bool IsAircraft { get; }
    }
}
