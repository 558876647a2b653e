using System.Reflection;
using UnityEngine;
using Landfall.TABS;

namespace ModernWarfare
{
    // Reload pose: while RangeWeapon.reloading is set, the holdable is eased toward a pose tilted by
    // lowerAngle and lowered by drop, then eased back once the reload ends. The vanilla hold pose is
    // captured once, on the first update, and the tilt is applied on top of it.
    public class ReloadPose : MonoBehaviour
    {
        void Awake() { CloneFix.Fix(this); }
        public string sound = "ReloadRifle";
        public float lowerAngle = 55f;             // tilt at the low point
        public float drop = 0.13f;                 // how far the weapon is lowered
        public Vector3 holdOffset;                 // added once to the captured hold position
        RangeWeapon rw;
        Holdable hold;
        Vector3 basePos, baseFwd, baseUp;          // captured: the vanilla hold pose
        float baseLook, w;
        bool captured, was;
        static readonly FieldInfo fReloading = typeof(RangeWeapon).GetField("reloading", BindingFlags.Instance | BindingFlags.NonPublic);

        void Start()
        {
            rw = GetComponent<RangeWeapon>();
            hold = GetComponent<Holdable>();
        }

        void FixedUpdate()
        {
            // If the private field is not found by reflection, this component does nothing.
            if (rw == null || hold == null || fReloading == null) return;
            var o = hold.holdableData;
            if (o == null) return;
            if (!captured)
            {
                // The offset is added once, so it is part of the captured pose.
                o.relativePosition += holdOffset;
                basePos = o.relativePosition; baseFwd = o.forwardRotation; baseUp = o.upRotation; baseLook = o.lookAtTargetWhenWithin;
                captured = true;
            }
            bool r = (bool)fReloading.GetValue(rw);
            // Only on the rising edge, and only for a registered sound; otherwise it stays silent.
            if (r && !was && Sounds.Registered.Contains(sound))
                Sounds.Play(sound, transform.position, 1f, 1f);   // played once when the reload starts
            was = r;
            float goal = r ? 1f : 0f;
            // Lowering takes about 0.29 s (rate 3.5), raising about 0.45 s (rate 2.2).
            float t = Mathf.MoveTowards(w, goal, Time.fixedDeltaTime * (r ? 3.5f : 2.2f));
            // At rest nothing is written. The step that reaches 0 still writes once, restoring the
            // base pose exactly.
            if (t == 0f && w == 0f) return;
            w = t;
            // Example: w 0.25 gives s 0.156; w 0.5 gives s 0.5.
            float s = w * w * (3f - 2f * w);        // smoothstep ease
            var tilt = Quaternion.Euler(lowerAngle * s, 0f, 0f);
            o.forwardRotation = tilt * baseFwd;
            o.upRotation = tilt * baseUp;
            // the weapon stops looking at the target while it is lowered
            float look = s > 0.05f ? 0f : baseLook;
            // drop and pull in toward the body
            o.relativePosition = basePos + new Vector3(0f, -drop, -0.06f) * s;
            // Aiming is dropped once s passes 0.05, at about w 0.13. At full weight the weapon
            // sits 0.13 down and 0.06 back.
            o.lookAtTargetWhenWithin = look;
        }
    }
}
