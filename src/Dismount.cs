/*
 * Moves a unit from its seat to the ground in a short arced glide, then lets its limbs settle
 * before damage returns. Begin must run first: it builds a temporary frame, points a standing,
 * non-firing SeatPose at it, and turns off fall damage and vulnerability. FixedUpdate moves the
 * frame, releases the pose, caps limb speeds for 0.4 seconds, then restores damage and destroys
 * the frame and itself.
 */
using Landfall.TABS;
using UnityEngine;

namespace ModernWarfare
{
    /// <summary>Brief drop to the ground so the unit takes no damage while dismounting.</summary>
    public class Dismount : MonoBehaviour
    {
        private SeatPose sp;
        private Transform frame;
        private Vector3 from, to;
        private float t, dur = 0.4f;
        private DataHandler data;
        private bool landed;
        private Rigidbody[] rigs;

        public void Begin(Unit u, SeatPose existing, Vector3 exitWorld, Vector3 facing)
        {
            data = u.data;
            frame = new GameObject("MW_DismountFrame").transform;
            // The start falls back from the current seat to the hip to the exit point.
            from = existing != null && existing.seat != null ? existing.seat.position : data != null && data.hip != null ? data.hip.position : exitWorld;
            float g = Battle.GroundY(exitWorld, exitWorld.y - 1.0f);
            to = new Vector3(exitWorld.x, g + 1.0f, exitWorld.z);
            facing.y = 0f;
            // A vertical or zero facing has no horizontal direction for LookRotation, so forward
            // is used.
            if (facing.sqrMagnitude < 0.0001f) facing = Vector3.forward;
            frame.position = from;
            frame.rotation = Quaternion.LookRotation(facing.normalized, Vector3.up);
            sp = existing != null ? existing : u.gameObject.AddComponent<SeatPose>();
            sp.seat = frame;
            sp.pose = "stand";
            sp.noFire = true;
            sp.gripL = null;
            sp.gripR = null;
            sp.sling = true;
            if (data != null)
            {
                data.takeFallDamage = false;
                if (data.healthHandler != null) data.healthHandler.SetInvulnerable(true);
            }
        }

        void FixedUpdate()
        {
            // Without a frame, because Begin never ran or the frame was destroyed, the component
            // removes itself.
            if (frame == null)
            {
                Destroy(this);
                return;
            }
            t += Time.fixedDeltaTime;
            if (!landed)
            {
                // At t = 0.2 with dur 0.4, p is 0.5 and the sine lift peaks 0.12 above the
                // straight path.
                float p = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / dur));
                frame.position = Vector3.Lerp(from, to, p) + Vector3.up * Mathf.Sin(p * Mathf.PI) * 0.12f;
                if (t >= dur)
                {
                    landed = true;
                    // Resetting t times the settling phase separately from the glide.
                    t = 0f;
                    if (sp != null) sp.Release();
                    sp = null;
                    if (data != null) data.takeFallDamage = false;
                }
                return;
            }
            if (rigs == null) rigs = GetComponentsInChildren<Rigidbody>();
            if (rigs != null)
                foreach (Rigidbody r in rigs)
                {
                    if (r == null || r.isKinematic) continue;
                    Vector3 v = r.velocity;
                    // 25 is 5 squared, so a body moving at 8 is slowed to 5 in the same direction.
                    if (v.sqrMagnitude > 25f) r.velocity = r.velocity.normalized * 5f;
                }
            if (t > 0.4f)
            {
                if (data != null)
                {
                    data.takeFallDamage = true;
                    if (data.healthHandler != null) data.healthHandler.SetInvulnerable(false);
                }
                Destroy(frame.gameObject);
                Destroy(this);
            }
        }
    }
}
