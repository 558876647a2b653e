using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.Rendering;

namespace ModernWarfare
{
    /// <summary>
    /// Pins a humanoid unit's body parts rigidly to a seat transform each fixed step in a
    /// named pose: seat/sitwall/sitout/sitknee/squat, idle, kneel, tripod, doorgun, rappel,
    /// pilot, stand, prone, saddle. Sit-family poses rest the gun in the lap or at the chest;
    /// aim mode points the held weapon at the nearest enemy.
    /// </summary>
    public class SeatPose : MonoBehaviour
    {
        public Transform seat;
        public string pose = "seat";
        public bool armsFree;
        /// <summary>Gunner ride: weapon-fire counters held at zero.</summary>
        public bool noFire;
        /// <summary>Carry: the held weapon is made kinematic and carried behind the torso.</summary>
        public bool sling;
        /// <summary>Count of weapons taken over for aiming.</summary>
        public static int Aiming;
        /// <summary>Auto-aim: orient the held weapon at the nearest enemy.</summary>
        public bool aim;
        /// <summary>Count of weapons taken over for resting.</summary>
        public static int Resting;
        /// <summary>One-handed aim: the gun sits further out and lower, and the support hand
        /// pins onto gripL when it is set.</summary>
        public bool aimOneHand;
        public Transform gripL;
        /// <summary>Right-hand grip; with gripL set, both hands reach for the grips.</summary>
        public Transform gripR;
        Rigidbody slung;
        bool slungKinematic;
        Collider[] slungCols;
        DataHandler data;
        readonly List<Rigidbody> pinned = new List<Rigidbody>();
        Rigidbody hip, torso, head, armL, armR, foreL, foreR, legL, legR, kneeL, kneeR;
        float scale = 1f;
        bool init;
        public static int Seated;

        // rest pose in the humanoid's local frame
        static bool rest;
        static Vector3 jHip, jTorso, jNeck, jShL, jShR, jElL, jElR, jHandL, jHandR, jThL, jThR, jKnL, jKnR;
        static Quaternion rHip, rTorso, rHead, rArmL, rArmR, rForeL, rForeR, rLegL, rLegR, rKneeL, rKneeR;

        /// <summary>
        /// Rest offsets are read once per process from Body.Humanoid and shared by every instance.
        /// All joint offsets and rest rotations come from here.
        /// </summary>
        static void Rest()
        {
            if (rest) return;
            rest = true;
            Transform r = Body.Humanoid.transform;
            P(r, "Hip", out jHip, out rHip);
            P(r, "Torso", out jTorso, out rTorso);
            P(r, "Head", out jNeck, out rHead);
            P(r, "Arm_Left", out jShL, out rArmL);
            P(r, "Arm_Right", out jShR, out rArmR);
            // The Elbow_* transforms supply jHand*, the point where the forearm body is pinned.
            // jEl* below is the bend between upper arm and forearm.
            P(r, "Elbow_Left", out jHandL, out rForeL);
            P(r, "Elbow_Right", out jHandR, out rForeR);
            P(r, "Leg_Left", out jThL, out rLegL);
            P(r, "Leg_Right", out jThR, out rLegR);
            P(r, "Knee_Left", out jKnL, out rKneeL);
            P(r, "Knee_Right", out jKnR, out rKneeR);
            Transform a = Body.T("foreL"), b = Body.T("foreR");
            // jEl* comes from the foreL/foreR markers when they exist, and from fixed fallback
            // positions otherwise.
            jElL = a != null ? r.InverseTransformPoint(a.position) : new Vector3(-0.483f, 1.601f, -0.024f);
            jElR = b != null ? r.InverseTransformPoint(b.position) : new Vector3(0.483f, 1.601f, -0.016f);
        }
        static void P(Transform root, string name, out Vector3 p, out Quaternion r)
        {
            Transform t = root.FindDeep(name);
            p = t != null ? root.InverseTransformPoint(t.position) : Vector3.zero;
            r = t != null ? Quaternion.Inverse(root.rotation) * t.rotation : Quaternion.identity;
        }
        /// <summary>
        /// Applied to a vector, roll acts first, then yaw about Y, then pitch about X, whatever the
        /// argument order. The poses use pitch for lean and bend, roll for spread, and yaw only on
        /// arms.
        /// </summary>
        static Quaternion Q(float yaw, float pitch, float roll)
        {
            return Quaternion.AngleAxis(pitch, Vector3.right)
                * Quaternion.AngleAxis(yaw, Vector3.up) * Quaternion.AngleAxis(roll, Vector3.forward);
        }

        class Pose
        {
            public Vector3 hipOffset;   // humanoid-local, before scale (lift/drop to fit)
            public Quaternion hip, torso, head, thighL, thighR, shinL, shinR, armL, armR, foreL, foreR;
        }
        // hand-tuned humanoid-local pelvis/torso/head/thigh/shin/arm/forearm rotations
        static readonly Dictionary<string, Pose> Poses = new Dictionary<string, Pose>
        {
            ["pilot"] = new Pose   // leaning back slightly, legs forward
            {
                hip = Q(0, -4, 0), torso = Q(0, -8, 0), head = Q(0, -2, 0),
                thighL = Q(0, -84, -6), thighR = Q(0, -84, 6),
                shinL = Q(0, -10, 0), shinR = Q(0, -10, 0),
                armL = Q(80, 50, 0), armR = Q(-80, 50, 0), foreL = Q(80, 18, 0), foreR = Q(-80, 22, 0)
            },
            ["seat"] = new Pose
            {
                hip = Q(0, -2, 0), torso = Q(0, -4, 0), head = Q(0, 0, 0),
                thighL = Q(0, -82, -10), thighR = Q(0, -82, 10),
                shinL = Q(0, -6, -4), shinR = Q(0, -6, 4),
                armL = Q(60, 62, 0), armR = Q(-60, 62, 0), foreL = Q(75, 5, 0), foreR = Q(-75, 5, 0)
            },
            ["tripod"] = new Pose   // gunner hunched behind the mount: dropped a little, bent at the waist
            {
                hipOffset = new Vector3(0, -0.06f, 0),
                hip = Q(0, 10, 0), torso = Q(0, 28, 0), head = Q(0, 4, 0),
                thighL = Q(0, -86, -22), thighR = Q(0, -86, 22),
                shinL = Q(0, -90, -14), shinR = Q(0, -90, 14),
                armL = Q(80, 35, 0), armR = Q(-80, 35, 0), foreL = Q(80, 10, 0), foreR = Q(-80, 10, 0)
            },
            ["stand"] = new Pose   // knees hip-width, near-vertical shins
            {
                hip = Q(0, 4, 0), torso = Q(0, 12, 0), head = Q(0, 0, 0),
                thighL = Q(0, -4, -7), thighR = Q(0, -4, 7),
                shinL = Q(0, 2, -3), shinR = Q(0, 2, 3),
                armL = Q(84, 14, 0), armR = Q(-84, 14, 0), foreL = Q(84, 0, 0), foreR = Q(-84, 0, 0)
            },
            ["prone"] = new Pose
            {
                hip = Q(0, 0, 0), torso = Q(0, -4, 0), head = Q(0, -58, 0),
                thighL = Q(0, 2, -12), thighR = Q(0, 2, 12),
                shinL = Q(0, 4, -10), shinR = Q(0, 4, 10),
                armL = Q(84, 14, 0), armR = Q(-84, 14, 0), foreL = Q(84, 0, 0), foreR = Q(-84, 0, 0)
            },
            ["idle"] = new Pose    // braced upright
            {
                hip = Q(0, 0, 0), torso = Q(0, 3, 0), head = Q(0, 2, 0),
                thighL = Q(0, -2, -4), thighR = Q(0, -2, 4),
                shinL = Q(0, 0, -2), shinR = Q(0, 0, 2),
                armL = Q(72, 58, 0), armR = Q(-72, 58, 0), foreL = Q(86, 16, 0), foreR = Q(-86, 16, 0)
            },
            ["kneel"] = new Pose   // one knee down: hip dropped, one thigh forward,
            {                      // the other shin folded back under the thigh
                hipOffset = new Vector3(0, -0.42f, 0),
                hip = Q(0, 2, 0), torso = Q(0, 10, 0), head = Q(0, 0, 0),
                thighL = Q(0, -84, -8), thighR = Q(0, -10, 6),
                shinL = Q(0, -2, -2), shinR = Q(0, 86, 4),
                armL = Q(60, 62, 0), armR = Q(-60, 62, 0), foreL = Q(75, 5, 0), foreR = Q(-75, 5, 0)
            },
            ["rappel"] = new Pose
            {
                hip = Q(0, 0, 0), torso = Q(0, 8, 0), head = Q(0, 24, 0),
                thighL = Q(0, -46, -10), thighR = Q(0, -46, 10),
                shinL = Q(0, -16, -4), shinR = Q(0, -16, 4),
                armL = Q(84, 14, 0), armR = Q(-84, 14, 0), foreL = Q(84, 0, 0), foreR = Q(-84, 0, 0)
            },
            ["doorgun"] = new Pose  // in the door, arms wide to the grips,
            {                      // torso leaning forward
                hip = Q(0, 6, 0), torso = Q(0, 16, 0), head = Q(0, -8, 0),
                thighL = Q(0, -80, -12), thighR = Q(0, -80, 12),
                shinL = Q(0, -4, -4), shinR = Q(0, -4, 4),
                armL = Q(84, 14, 0), armR = Q(-84, 14, 0), foreL = Q(84, 0, 0), foreR = Q(-84, 0, 0)
            },
            // --- sit family: weapon resting ---
            ["sitwall"] = new Pose  // leaning back, knees drawn up
            {
                hipOffset = new Vector3(0, 0.02f, 0),
                hip = Q(0, -16, 0), torso = Q(0, -22, 0), head = Q(0, -4, 0),
                thighL = Q(0, -128, -14), thighR = Q(0, -122, 12),
                shinL = Q(0, -34, -6), shinR = Q(0, -24, 5),
                armL = Q(60, 62, 0), armR = Q(-60, 62, 0), foreL = Q(75, 5, 0), foreR = Q(-75, 5, 0)
            },
            ["sitout"] = new Pose   // edge sit, both boots dangling below the seat
            {
                hip = Q(0, -10, 0), torso = Q(0, -14, 0), head = Q(0, 6, 0),
                thighL = Q(0, -86, -14), thighR = Q(0, -86, 14),
                shinL = Q(0, -90, -6), shinR = Q(0, -90, 6),
                armL = Q(60, 62, 0), armR = Q(-60, 62, 0), foreL = Q(75, 5, 0), foreR = Q(-75, 5, 0)
            },
            ["sitknee"] = new Pose  // one leg hanging, the other knee drawn up
            {
                hip = Q(0, -6, 0), torso = Q(0, -8, 0), head = Q(0, -2, 0),
                thighL = Q(0, -88, -8), thighR = Q(0, -130, 10),
                shinL = Q(0, -92, -2), shinR = Q(0, -30, 4),
                armL = Q(60, 62, 0), armR = Q(-60, 62, 0), foreL = Q(75, 5, 0), foreR = Q(-75, 5, 0)
            },
            ["squat"] = new Pose    // both knees drawn up high
            {
                hipOffset = new Vector3(0, 0.28f, 0),
                hip = Q(0, 10, 0), torso = Q(0, 24, 0), head = Q(0, -6, 0),
                thighL = Q(0, -128, -16), thighR = Q(0, -128, 16),
                shinL = Q(0, -6, -6), shinR = Q(0, -6, 6),
                armL = Q(60, 62, 0), armR = Q(-60, 62, 0), foreL = Q(75, 5, 0), foreR = Q(-75, 5, 0)
            },
            ["saddle"] = new Pose   // astride: legs split over each side, knees soft
            {
                hip = Q(0, 4, 0), torso = Q(0, 14, 0), head = Q(0, 2, 0),
                thighL = Q(0, -78, -16), thighR = Q(0, -78, 16),
                shinL = Q(0, -2, -6), shinR = Q(0, -2, 6),
                armL = Q(84, 14, 0), armR = Q(-84, 14, 0), foreL = Q(84, 0, 0), foreR = Q(-84, 0, 0)
            },
        };

        void Init()
        {
            init = true;
            Rest();
            Unit u = GetComponent<Unit>() ?? GetComponentInParent<Unit>();
            self = u;
            data = u != null ? u.data : null;
            // self is set before this return. If Init bails here, init stays true and the next
            // check in FixedUpdate releases the component because data is null.
            if (u == null || data == null) return;
            Transform root = u.transform;
            hip = data.hip ?? B(root, "Hip");
            torso = B(data.torso) ?? B(root, "Torso");
            head = B(data.head) ?? B(root, "Head");
            armL = B(data.leftArm) ?? B(root, "Arm_Left");
            armR = B(data.rightArm) ?? B(root, "Arm_Right");
            foreL = B(data.leftHand) ?? B(root, "Elbow_Left");
            foreR = B(data.rightHand) ?? B(root, "Elbow_Right");
            legL = B(data.legLeft) ?? B(root, "Leg_Left");
            legR = B(data.legRight) ?? B(root, "Leg_Right");
            kneeL = B(data.footLeft) ?? B(root, "Knee_Left");
            kneeR = B(data.footRight) ?? B(root, "Knee_Right");
            // Offsets scale with the root's world Y scale, so a unit at 1.5 gets every offset
            // times 1.5. Scales of 0.01 or less fall back to 1.
            scale = root.lossyScale.y > 0.01f ? root.lossyScale.y : 1f;
            // trunk and legs are always pinned; arms too unless armsFree
            foreach (Rigidbody r in new[] { hip, torso, head, legL, legR, kneeL, kneeR })
                if (r != null) pinned.Add(r);
            if (!armsFree)
                foreach (Rigidbody r in new[] { armL, armR, foreL, foreR })
                    if (r != null) pinned.Add(r);
            foreach (Rigidbody r in pinned)
            {
                // Kinematic bodies stop the ragdoll fighting the pins. Interpolation smooths the
                // motion between fixed steps.
                r.isKinematic = true;
                r.interpolation = RigidbodyInterpolation.Interpolate;
            }
            Rigidbody craft = seat != null ? seat.GetComponentInParent<Rigidbody>() : null;
            if (craft != null)
            {
                // Every unit collider, inactive ones included, is set to ignore every collider
                // under the craft's root. That is |cs| × |ms| calls.
                Collider[] cs = u.GetComponentsInChildren<Collider>(true);
                Collider[] ms = craft.transform.root.GetComponentsInChildren<Collider>(true);
                foreach (Collider a in cs)
                    foreach (Collider b in ms)
                        if (a != null && b != null) Physics.IgnoreCollision(a, b);
            }
            // Fall damage stays off while seated; Release turns it back on.
            data.takeFallDamage = false;
            Seated++;
        }

        /// <summary>Turn the unit about its hip to face along the seat, move the hip onto the
        /// seat and settle the ragdoll, once.</summary>
        public static void Snap(Unit u, Transform seat)
        {
            if (u == null || seat == null || u.data == null || u.data.hip == null) return;
            Transform r = u.transform;
            Vector3 a = seat.forward, b = r.forward;
            // Forwards are flattened to the ground plane. If either is nearly vertical (length
            // 0.01 or less), the yaw step is skipped and only the move happens.
            a.y = 0f; b.y = 0f;
            if (a.sqrMagnitude > 0.0001f && b.sqrMagnitude > 0.0001f)
            {
                // spin about the hip so the limbs yaw with the seat, not just the hips
                Vector3 pivot = u.data.hip.position;
                Quaternion yaw = Quaternion.Euler(0f, Vector3.SignedAngle(b, a, Vector3.up), 0f);
                r.rotation = yaw * r.rotation;
                // Rotate the root about the hip so the hip stays put while the limbs swing round.
                // The move below then measures the hip after the turn.
                r.position = pivot + yaw * (r.position - pivot);
            }
            r.position += seat.position - u.data.hip.position;
            foreach (Rigidbody rb in r.GetComponentsInChildren<Rigidbody>(true)) // settle the ragdoll
                if (!rb.isKinematic) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
            // Push the moved transforms into physics now, not at the next step.
            Physics.SyncTransforms();
            Snapped++;
        }
        public static int Snapped;

        Unit self;
        Unit aimAt;
        Vector3 aimDir = Vector3.zero, aimL = Vector3.zero, aimR = Vector3.zero;
        float aimPick;

        static Rigidbody B(Transform t) { return t != null ? t.GetComponent<Rigidbody>() : null; }
        static Rigidbody B(Transform root, string name) { Transform t = root.FindDeep(name); return t != null ? t.GetComponent<Rigidbody>() : null; }

        void Unpin()
        {
            foreach (Rigidbody r in pinned)
                if (r != null) r.isKinematic = false;
            pinned.Clear();
            UnSling();
        }

        /// <summary>Hand the held weapon back: physical again in battle, its own kinematic
        /// state otherwise, and its colliders re-enabled.</summary>
        void UnSling()
        {
            // In battle the weapon is always made physical again; outside battle it gets back the
            // kinematic state it had when taken over.
            if (slung != null) slung.isKinematic = !Battle.Active && slungKinematic;
            if (slungCols != null)
                foreach (Collider c in slungCols)
                    if (c != null) c.enabled = true;
            // Cleared, so a second call (Release followed by OnDestroy) changes nothing.
            slungCols = null;
            slung = null;
        }

        /// <summary>Carry the held weapon kinematically behind the torso, angled across the
        /// back, with its colliders off.</summary>
        void SlingWeapon(Quaternion S, Vector3 torsoJ, Quaternion torsoQ, float s)
        {
            if (data.weaponHandler == null) return;
            Weapon w = data.weaponHandler.rightWeapon ?? data.weaponHandler.leftWeapon;
            Rigidbody rb = w != null ? w.GetComponent<Rigidbody>() : null;
            if (rb == null) return;
            // Take over only when the held weapon changes, returning the previous one first.
            if (slung != rb)
            {
                UnSling();
                slung = rb;
                slungKinematic = rb.isKinematic;
                // the carried gun moves through the body, so its colliders go off
                Collider[] all = rb.GetComponentsInChildren<Collider>(true);
                List<Collider> off = new List<Collider>();
                foreach (Collider c in all)
                    if (c != null && c.enabled) { c.enabled = false; off.Add(c); }
                slungCols = off.ToArray();
            }

            rb.isKinematic = true;
            Quaternion grip = S * torsoQ;
            // Along the back at about 27° from the torso's up axis, toward +x.
            Vector3 along = grip * new Vector3(0.45f, 0.88f, 0f).normalized;
            Vector3 dest = torsoJ + grip * (new Vector3(0f, 0.12f, -0.21f) * s);
            // pulled back a little along its length
            rb.MovePosition(dest - along * 0.12f * s);
            // The weapon points along the diagonal, with its up facing the torso's back.
            rb.MoveRotation(Quaternion.LookRotation(along, grip * Vector3.back));
        }

        public void Release()
        {
            Unpin();
            if (data != null) data.takeFallDamage = true;
            Destroy(this);
        }

        void OnDestroy() { Unpin(); }

        void FixedUpdate()
        {
            // Init runs on the first physics step rather than on creation, so seat, pose and
            // armsFree set after AddComponent are already in place when it reads them.
            if (!init) Init();
            if (seat == null || data == null || hip == null || data.Dead) { Release(); return; }
            if (noFire && data.weaponHandler != null)
            { // fire counters held at zero so the rider never fires
                if (data.weaponHandler.rightWeapon != null) data.weaponHandler.rightWeapon.internalCounter = 0;
                if (data.weaponHandler.leftWeapon != null) data.weaponHandler.leftWeapon.internalCounter = 0;
            }
            Pose P;
            // An unknown pose name falls back to "seat".
            if (!Poses.TryGetValue(pose, out P)) P = Poses["seat"];
            // Q here is the seat rotation and hides the static Q helper.
            Quaternion Q = seat.rotation;
            float s = scale;
            // rigid brace: each bone pinned from the seat frame down the chain
            Vector3 hipP = seat.position + Q * (P.hipOffset * s);
            Vector3 torsoP = hipP + Q * P.hip * ((jTorso - jHip) * s);
            Vector3 neckP = torsoP + Q * P.torso * ((jNeck - jTorso) * s);
            Vector3 shL = torsoP + Q * P.torso * ((jShL - jTorso) * s);
            Vector3 shR = torsoP + Q * P.torso * ((jShR - jTorso) * s);
            Vector3 hpL = hipP + Q * P.hip * ((jThL - jHip) * s);
            Vector3 hpR = hipP + Q * P.hip * ((jThR - jHip) * s);
            Vector3 knL = hpL + Q * P.thighL * ((jKnL - jThL) * s);
            Vector3 knR = hpR + Q * P.thighR * ((jKnR - jThR) * s);
            Pin(hip, hipP, Q * P.hip * rHip);
            Pin(torso, torsoP, Q * P.torso * rTorso);
            Pin(head, neckP, Q * P.head * rHead);
            Pin(legL, hpL, Q * P.thighL * rLegL);
            Pin(legR, hpR, Q * P.thighR * rLegR);
            Pin(kneeL, knL, Q * P.shinL * rKneeL);
            Pin(kneeR, knR, Q * P.shinR * rKneeR);
            // Short-circuit: AimWeapon runs only when aiming is asked for and the arms are pinned.
            // It returns false when there is no weapon body or RightHand grip, and the arms then
            // take the other branches.
            bool held = (aim || aimOneHand) && !sling && !armsFree && AimWeapon(Q, shR, s);
            // Sitting poses park the gun in the lap or at the chest instead of lowering it at the side
            if (!held && !sling && !armsFree && gripL == null && Sitting(pose) && RestWeapon(Q, hipP, s)) held = true;
            if (sling) SlingWeapon(Q, torsoP, P.torso, s);
            else if (slung != null && !held) UnSling();
            // With armsFree the arms were never pinned and are left to the game.
            if (armsFree) return;
            Vector3 eL, eR;
            if (held)
            { // hands on the weapon placed this pass; one-handed aim puts the support hand on gripL
                // One-handed aim puts the support hand on gripL. Otherwise it goes to the weapon's
                // LeftHand point, or onto the grip when the weapon has none.
                eL = aimOneHand && gripL != null ? gripL.position : aimL;
                Arm(armL, foreL, shL, eL, jElL - jShL, jHandL - jElL, rArmL, rForeL, Q * Vector3.left, s);
                Arm(armR, foreR, shR, aimR, jElR - jShR, jHandR - jElR, rArmR, rForeR, Q * Vector3.right, s);
            }
            else if (gripL != null && gripR != null)
            { // arms reach for the grips
                Arm(armL, foreL, shL, gripL.position, jElL - jShL, jHandL - jElL,
                    rArmL, rForeL, Q * Vector3.left, s);
                Arm(armR, foreR, shR, gripR.position, jElR - jShR, jHandR - jElR,
                    rArmR, rForeR, Q * Vector3.right, s);
            }
            else
            { // arms follow the pose's upper arm and forearm rotations
                eL = shL + Q * P.armL * ((jElL - jShL) * s);
                eR = shR + Q * P.armR * ((jElR - jShR) * s);
                Pin(armL, shL, Q * P.armL * rArmL);
                Pin(armR, shR, Q * P.armR * rArmR);
                Pin(foreL, eL + Q * P.foreL * ((jHandL - jElL) * s), Q * P.foreL * rForeL);
                Pin(foreR, eR + Q * P.foreR * ((jHandR - jElR) * s), Q * P.foreR * rForeR);
            }
        }

        /// <summary>Take over the held weapon and point it from the right shoulder at the
        /// nearest live enemy in front (or forward and down when there is none), placing the
        /// grip and support points the hands then reach for.</summary>
        bool AimWeapon(Quaternion S, Vector3 shR, float s)
        {
            if (data.weaponHandler == null) return false;
            Weapon w = data.weaponHandler.rightWeapon ?? data.weaponHandler.leftWeapon;
            Rigidbody rb = w != null ? w.GetComponent<Rigidbody>() : null;
            if (rb == null) return false;
            // RightHand is required; LeftHand is optional.
            Transform grip = w.transform.FindDeep("RightHand"), support = w.transform.FindDeep("LeftHand");
            if (grip == null) return false;
            if (slung != rb)
            { // take the weapon over: kinematic, colliders off
                UnSling();
                slung = rb;
                slungKinematic = rb.isKinematic;
                List<Collider> off = new List<Collider>();
                foreach (Collider c in rb.GetComponentsInChildren<Collider>(true))
                    if (c != null && c.enabled) { c.enabled = false; off.Add(c); }
                slungCols = off.ToArray();
                Aiming++;
            }
            rb.isKinematic = true;
            float dt = Time.fixedDeltaTime;
            aimPick -= dt; // retarget every 0.5 s
            // Retarget when the 0.5 s countdown runs out, or at once when the current target dies.
            if (aimPick <= 0f || (aimAt != null && !Targets.Alive(aimAt)))
            {
                aimPick = 0.5f;
                aimAt = Nearest(shR, 70f);
            }
            Vector3 fwd = S * Vector3.forward; fwd.y = 0f;
            // If the seat faces straight up or down, world forward is used.
            if (fwd.sqrMagnitude < 1e-4f) fwd = Vector3.forward;
            fwd.Normalize();
            // With no target, point forward and down: atan 0.55 is about 29° below level for two
            // hands, and atan 0.9 is about 42° for one.
            Vector3 want = fwd - Vector3.up * (aimOneHand ? 0.9f : 0.55f);
            Vector3 desired = want.normalized;
            if (aimAt != null)
            { // follow the target only within the arc in front of the seat
                Vector3 to = Targets.Pos(aimAt) + Vector3.up * 0.2f - shR;
                Vector3 target = to.normalized;
                Vector3 flat = target; flat.y = 0f;
                // A target is followed only within 95° (120° one-handed) of seat forward in the
                // ground plane, or when it is straight above or below.
                if (flat.sqrMagnitude < 1e-4f || Vector3.Angle(fwd, flat) < (aimOneHand ? 120f : 95f))
                    desired = target;
            }
            // aimDir starts at zero, so the first pass snaps straight to the target direction; a
            // unit vector always passes the 0.5 test. After that it eases in: at a 0.02 s step it
            // moves 12% of the way each pass.
            aimDir = aimDir.sqrMagnitude < 0.5f ? desired : Vector3.Slerp(aimDir, desired, dt * 6f).normalized;
            Quaternion wq = Quaternion.LookRotation(aimDir, Vector3.up);
            Quaternion add = wq * Quaternion.Inverse(rb.rotation);
            // the grip point sits ahead of and just below the right shoulder
            Vector3 gripP = shR + aimDir * (aimOneHand ? 0.42f : 0.27f) * s + Vector3.down * 0.07f * s;
            // Choose the body position so that, once turned to wq, the weapon's RightHand child
            // lands exactly on gripP. add is the turn from the current body rotation to wq,
            // applied to the grip's present offset from the body.
            Vector3 pos = gripP - add * (grip.position - rb.position);
            aimR = gripP;
            aimL = support != null ? pos + add * (support.position - rb.position) : gripP;
            // Outside battle the transform and body are set directly so the change shows at once;
            // in battle the move goes through the physics step.
            if (!Battle.Active) { rb.transform.SetPositionAndRotation(pos, wq); rb.position = pos; rb.rotation = wq; }
            else
            { // in battle, move through the physics step
                rb.MovePosition(pos);
                rb.MoveRotation(wq);
            }
            return true;
        }

        public static bool Sitting(string p)
        {
            return p == "seat" || p == "sitwall" || p == "sitout" || p == "sitknee" || p == "squat";
        }

        /// <summary>Park the held weapon while in a sit-family pose: in the lap for "seat",
        /// higher at the chest for the others, pointing up and forward, with the grip and
        /// support points the hands then reach for.</summary>
        bool RestWeapon(Quaternion S, Vector3 hipJ, float s)
        {
            if (data.weaponHandler == null) return false;
            Weapon w = data.weaponHandler.rightWeapon ?? data.weaponHandler.leftWeapon;
            Rigidbody rb = w != null ? w.GetComponent<Rigidbody>() : null;
            if (rb == null) return false;
            Transform grip = w.transform.FindDeep("RightHand"), support = w.transform.FindDeep("LeftHand");
            if (grip == null) return false;
            if (slung != rb)
            {
                UnSling();
                slung = rb;
                slungKinematic = rb.isKinematic;
                List<Collider> off = new List<Collider>();
                foreach (Collider c in rb.GetComponentsInChildren<Collider>(true))
                    if (c != null && c.enabled) { c.enabled = false; off.Add(c); }
                slungCols = off.ToArray();
                Resting++;
            }
            rb.isKinematic = true;
            // Every sit pose except "seat" rests the gun at the chest.
            bool chest = pose != "seat";
            // up and forward with a slight lean to the left; steeper at the chest
            Vector3 want = (S * new Vector3(-0.12f, 0.93f, chest ? 0.20f : 0.34f)).normalized;
            // Forward is mostly up, slightly forward and leaning left, in the seat frame. The
            // weapon's up faces the seat's back.
            Quaternion wq = Quaternion.LookRotation(want, S * Vector3.back);
            Quaternion add = wq * Quaternion.Inverse(rb.rotation);
            // grip just right of centre, in the lap or higher at the chest
            Vector3 gripP = hipJ + S * (new Vector3(0.06f, chest ? 0.22f : 0.16f, chest ? 0.30f : 0.27f) * s);
            // Same placement as in AimWeapon: the body position is chosen so the RightHand child
            // ends on gripP after the turn to wq.
            Vector3 pos = gripP - add * (grip.position - rb.position);
            aimR = gripP; // hands reach the weapon instead of hanging
            aimL = support != null ? pos + add * (support.position - rb.position) : gripP;
            if (!Battle.Active) { rb.transform.SetPositionAndRotation(pos, wq); rb.position = pos; rb.rotation = wq; }
            else { rb.MovePosition(pos); rb.MoveRotation(wq); }
            return true;
        }

        Unit Nearest(Vector3 from, float range)
        {
            if (self == null) return null;
            Unit best = null;
            // Squared distances are compared, starting at range squared (70 gives 4900), so
            // nothing beyond range is picked. Ties keep the first unit found.
            float bp = range * range, d;
            foreach (Unit u in Targets.Units())
                if (Targets.Alive(u) && u.Team != self.Team && !FortStatic.IsFort(u))
                {
                    d = (Targets.Pos(u) - from).sqrMagnitude;
                    if (d < bp) { bp = d; best = u; }
                }
            return best;
        }

        /// <summary>Two-bone IK: the elbow is placed by the law of cosines, bending along a
        /// pole down and outward; both arm bones are pinned.</summary>
        void Arm(Rigidbody upper, Rigidbody fore, Vector3 shoulder, Vector3 grip,
            Vector3 restUpper, Vector3 restFore, Quaternion rUp, Quaternion rFo, Vector3 outward, float s)
        {
            float L1 = restUpper.magnitude * s, L2 = restFore.magnitude * s;
            Vector3 to = grip - shoulder;
            // Clamp the reach so the triangle always exists and h stays real. A grip farther away
            // than L1 + L2 leaves the hand short of it along the same line, so reach can differ
            // from grip.
            float d = Mathf.Clamp(to.magnitude, Mathf.Abs(L1 - L2) + 0.01f, L1 + L2 - 0.005f);
            // When the grip sits on the shoulder, reach outward instead.
            Vector3 dir = to.sqrMagnitude > 1e-6f ? to.normalized : outward;
            // distance along the reach to the elbow's foot, and its offset; pole down and outward
            float k = (L1 * L1 - L2 * L2 + d * d) / (2f * d);
            float h = Mathf.Sqrt(Mathf.Max(0f, L1 * L1 - k * k));
            Vector3 pole = Vector3.down + outward * 0.7f;
            // Take the pole off the reach direction so the elbow bends sideways from the line, not
            // along it. If the pole ends up parallel to the reach, fall back to straight down.
            pole = pole - dir * Vector3.Dot(pole, dir);
            pole = pole.sqrMagnitude > 1e-6f ? pole.normalized : Vector3.down;
            Vector3 elbow = shoulder + dir * k + pole * h;
            Vector3 reach = shoulder + dir * d;
            // Each bone turns from its rest vector onto its new vector, composed onto its rest
            // rotation. Twist about the bone is whatever FromToRotation picks.
            Pin(upper, shoulder, Quaternion.FromToRotation(restUpper, elbow - shoulder) * rUp);
            Pin(fore, reach, Quaternion.FromToRotation(restFore, reach - elbow) * rFo);
        }

        static void Pin(Rigidbody rb, Vector3 pos, Quaternion rot)
        {
            if (rb == null) return;
            // Forced kinematic on every pin, so a body made physical elsewhere is taken back.
            if (!rb.isKinematic) rb.isKinematic = true;
            if (!Battle.Active) { rb.transform.SetPositionAndRotation(pos, rot); rb.position = pos; rb.rotation = rot; }
            else
            { // in battle, move through the physics step
                rb.MovePosition(pos);
                rb.MoveRotation(rot);
            }
        }
    }
}
