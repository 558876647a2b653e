using System;
using System.Collections;
using UnityEngine;
using Landfall.TABS;

namespace ModernWarfare
{
    // Fits the held model to the hand that grips it. The body's hand bone, or a hand marker on the
    // weapon, positions the model. A rifle is turned so its grip end points from the hand toward
    // vanillaCenter. A shield is shifted along its thin axis so its rim rests against the arm.
    // The weapon can land on the body late, so the fit is retried a few times until it succeeds.
    public class HeldFit : MonoBehaviour
    {
        void Awake() { CloneFix.Fix(this); }
        public bool shield;
        public Vector3 vanillaCenter;
        public static int Fitted;          // counts the held models that have been hand-fitted

        IEnumerator Start()
        {
            // Up to 8 tries, 0.4 s apart (about 3.2 s in all). Real time is used, so a paused or
            // slowed game still gets retried.
            for (int i = 0; i < 8; i++)
            {
                yield return new WaitForSecondsRealtime(0.4f);
                bool done = false;
                // An exception ends all retries, so a failing fit is logged once instead of
                // repeating.
                try { done = Fit(); } catch (Exception ex) { Plugin.Log.LogWarning("HeldFit: " + ex.Message); break; }
                if (done) break;
            }
        }

        Transform Hand(Unit u, out bool left)
        {
            // The weapon in the right slot is gripped by the right hand, every other weapon by the left.
            // The body's own hand bone (one not inside a weapon) is preferred. Otherwise a hand marker
            // on the weapon itself is used.
            left = true;
            WeaponHandler wh = u.data != null ? u.data.weaponHandler : null;
            if (wh != null && wh.rightWeapon != null && wh.rightWeapon.gameObject == gameObject)
                left = false;
            Transform t = null;
            if (left)
            {
                foreach (var h in u.GetComponentsInChildren<HandLeft>(true))
                    if (h.GetComponentInParent<Weapon>() == null) { t = h.transform; break; }
            }
            else
            {
                foreach (var h in u.GetComponentsInChildren<HandRight>(true))
                    if (h.GetComponentInParent<Weapon>() == null) { t = h.transform; break; }
            }
            if (t != null) return t;
            // Fallback order: the left-hand slot tries a HandLeft marker first. Both slots then
            // try HandRight, then HandLeft.
            if (left)
            {
                var hl = GetComponentInChildren<HandLeft>(true);
                if (hl != null) return hl.transform;
            }
            var hr = GetComponentInChildren<HandRight>(true);
            if (hr != null) return hr.transform;
            var h2 = GetComponentInChildren<HandLeft>(true);
            return h2 != null ? h2.transform : null;
        }

        // thinnest (or longest) axis of a bounds, read off the mesh on every fit so any model works
        static int Axis(Vector3 s, bool thin)
        {
            int b = 0;
            for (int i = 1; i < 3; i++)
                if (thin ? s[i] < s[b] : s[i] > s[b]) b = i;
            return b;
        }

        bool Fit()
        {
            var u = GetComponentInParent<Unit>();
            if (u == null)
            {
                var wh = transform.root.GetComponentInChildren<WeaponHandler>();
                if (wh != null) u = wh.GetComponentInParent<Unit>();
            }
            // False means retry later. The returns of true below mean there is no model or mesh to
            // fit, so retrying stops without counting.
            if (u == null || u.data == null || u.data.mainRig == null) return false;
            var model = transform.Find("MW_Model");
            if (model == null) return true;
            var mf = model.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) return true;
            var hand = Hand(u, out bool left);
            if (hand == null) return false;         // body not hand-seated yet - try again
            var mesh = mf.sharedMesh;
            var bnds = mesh.bounds;
            // Model position and rotation are set in this weapon-local space, the same space the
            // hand is read into.
            var handPos = transform.InverseTransformPoint(hand.position);   // hand bone or weapon marker: either way the grip
            string markerOrHand = hand.IsChildOf(transform) ? "marker" : "hand";

            // shield: the far end of the thin axis, on the side away from the rig, is placed 6cm
            // past the hand
            if (shield)
            {
                int axis = Axis(bnds.size, true);
                var axisDir = Vector3.zero; axisDir[axis] = 1f;
                var rigPos = transform.InverseTransformPoint(u.data.mainRig.position);
                float sgn = Mathf.Sign(rigPos[axis] - handPos[axis]);
                // Unity's Mathf.Sign(0) is 1, and within 2 cm the side is unreliable anyway.
                if (Mathf.Abs(rigPos[axis] - handPos[axis]) < 0.02f) sgn = -1f;   // rig reads centre: fall back to one side
                float lo = bnds.min[axis], hi = bnds.max[axis];
                float farEnd = sgn > 0f ? hi : lo;
                // Example: hand at 0, rig at +0.3 (sgn +1), hi 0.04 gives a shift of -0.10. The
                // rig-side face then sits at -0.06, 6 cm beyond the hand away from the rig.
                float shift = handPos[axis] - sgn * 0.06f - farEnd;
                // Only the thin axis is offset; the other two local axes are reset to 0.
                model.localPosition = axisDir * shift;
                // The flag is static, so this logs once for all shields.
                if (!loggedShield)
                {
                    loggedShield = true;
                    Plugin.Log.LogInfo($"HeldFit shield ({markerOrHand}): normal {axis} shift {shift:0.00}");
                }
            }
            else
            {
                int axis = Axis(bnds.size, false);
                var axisDir = Vector3.zero; axisDir[axis] = 1f;
                float barrelL = bnds.size[axis];
                // average radius of the outer fifth at each end: the thicker end is the grip end
                var verts = mesh.vertices;
                float radLo = 0, radHi = 0; int nLo = 0, nHi = 0;
                for (int i = 0; i < verts.Length; i++)
                {
                    float a = verts[i][axis];
                    var rel = verts[i] - bnds.center; rel[axis] = 0;
                    // For a length of 1.0 the outer 0.2 at each end is sampled. Middle vertices
                    // are ignored. Radius is measured across the axis from the bounds centre.
                    if (a < bnds.min[axis] + barrelL * 0.2f) { radLo += rel.magnitude; nLo++; }
                    else if (a > bnds.max[axis] - barrelL * 0.2f) { radHi += rel.magnitude; nHi++; }
                }
                radLo = nLo > 0 ? radLo / nLo : 0;
                radHi = nHi > 0 ? radHi / nHi : 0;
                // A tie, including no sampled vertices at either end, picks the low end.
                bool gripLow = radLo >= radHi;
                var gripPoint = bnds.center;
                gripPoint[axis] = gripLow ? bnds.min[axis] : bnds.max[axis];
                // Points from the grip end into the model, toward the far end.
                var gripDir = gripLow ? axisDir : -axisDir;   // model-local grip end direction
                // the hand holds a point just inside the grip end
                var gripTarget = gripPoint + gripDir * Mathf.Min(0.1f, barrelL * 0.2f);
                var want = vanillaCenter - handPos;
                // When the hand nearly coincides with vanillaCenter the direction is unreliable,
                // so the rotation becomes identity.
                if (want.magnitude < barrelL * 0.15f) want = gripDir;
                var rot = Quaternion.FromToRotation(gripDir, want.normalized);
                model.localRotation = rot;
                // This puts the rotated grip target exactly on the hand position.
                model.localPosition = handPos - rot * gripTarget;
                if (!loggedBaton)
                {
                    loggedBaton = true;
                    Plugin.Log.LogInfo($"HeldFit baton ({markerOrHand}): grip {(gripLow ? "low" : "high")} rLo {radLo:0.000} rHi {radHi:0.000}");
                }
            }
            Fitted++;
            return true;
        }
        static bool loggedShield, loggedBaton;
    }
}
