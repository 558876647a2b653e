/*
 * Moves a summoned teammate to an emplacement's first MountPos by setting the horizontal velocity
 * of its body rigidbodies, then stows its weapons and mounts it. Every exit, whether it succeeds
 * or not, goes through Done, which tells the calling EmplacementAim and removes this component.
 */
using System;
using Landfall.TABS;
using UnityEngine;

namespace ModernWarfare
{
    // Gunner-down fetch: walks the called teammate to the emplacement's
    // gunner seat and mounts them there. Gives up after 7 seconds, or when
    // either the teammate or the gun is gone.
    public class GunnerCall : MonoBehaviour
    {
        public Unit gun;
        public EmplacementAim aim;
        private Unit me;
        private Transform seat;
        private float t;
        public static int Manned;

        private void FixedUpdate()
        {
            if (me == null) me = GetComponent<Unit>();
            t += Time.fixedDeltaTime;
            // The 7 s limit counts from the first FixedUpdate, since t starts at zero when the
            // component is added.
            if (!Targets.Alive(me) || gun == null || gun.data == null
                || gun.data.Dead || t > 7f)
            {
                Done();
                return;
            }

            if (seat == null)
            {
                MountPos[] seats = gun.GetComponentsInChildren<MountPos>(true);
                if (seats.Length == 0) { Done(); return; }
                seat = seats[0].transform;    // gunner seat
            }

            Vector3 d = seat.position - me.data.hip.position;
            d.y = 0f;
            // Distance is measured flat from the hip, so a seat above or below still counts as
            // reached within 1.2 m.
            if (d.magnitude < 1.2f)
            {
                Man();
                return;
            }
            Vector3 v = d.normalized * 4.5f;
            if (me.data.allRigs != null)
            {
                foreach (Rigidbody r in me.data.allRigs.AllRigs)
                {
                    if (r == null || r.isKinematic) continue;
                    // Vertical velocity is kept so gravity still acts; kinematic rigs are skipped.
                    r.velocity = new Vector3(v.x, r.velocity.y, v.z);
                }
            }
        }

        private void Man()
        {
            try
            {
                // Stow the carried weapons so the mount is not doubled.
                WeaponHandler wh = me.data.weaponHandler;
                if (wh != null && wh.rightWeapon != null)
                {
                    wh.rightWeapon.gameObject.SetActive(false);
                    wh.rightWeapon = null;
                }
                if (wh != null && wh.leftWeapon != null)
                {
                    wh.leftWeapon.gameObject.SetActive(false);
                    wh.leftWeapon = null;
                }
                Mount m = me.GetComponent<Mount>() ?? me.gameObject.AddComponent<Mount>();
                // Seat 0 of the gun's own blueprint; an existing Mount component is reused instead
                // of a second one being added.
                m.EnterMount(gun.unitBlueprint, gun, 0);
                Manned++;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("gunner call: " + e.Message);
            }
            Done();
        }

        private void Done()
        {
            // Clears the caller's calling flag so it may summon again, and removing this component
            // makes the unit eligible again, since FindGunner skips units carrying a GunnerCall.
            if (aim != null) aim.CallDone();
            Destroy(this);
        }
    }
}
