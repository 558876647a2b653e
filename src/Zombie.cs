/*
 * Turns the unit it is attached to into a melee attacker driven by physics forces. Start records
 * the unit's instance ID in a static set that Is and the target search read, so zombies skip one
 * another. FixedUpdate does all the work. It recolours the body, then, only while a battle is
 * active and the unit lives, drops held items, keeps weapon counters at zero, and retargets every
 * 0.3 s. It then chases the prey and, once close, pulls hands and head onto it and bites on a
 * short cooldown.
 */
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace ModernWarfare
{
    // A unit that has gone bad. Its skin turns dead-green, it drops what it
    // holds, hunts the nearest living unit and bites it once it gets there.
    public class Zombie : MonoBehaviour
    {
        /// <summary>
        /// Keyed by Unit instance ID; cleared completely once it holds more than 5000 entries.
        /// </summary>
        private static readonly HashSet<int> rotters = new HashSet<int>();
        public static int Risen, Bites, Eaten;

        private Unit unit;
        private Unit prey;
        private DataHandler data;
        private Rigidbody hip, torso, head, handL, handR;
        /// <summary>
        /// t is the time since the first physics step. pick, bite and breath count down to the next
        /// retarget, bite and puff. chew is the eating time left on dead prey.
        /// </summary>
        private float t, pick, bite, breath, chew;
        private bool skinned, dropped, counted;
        private readonly List<Material> skins = new List<Material>();

        public static bool Is(Unit u) { return u != null && rotters.Contains(u.GetInstanceID()); }

        private void Start()
        {
            unit = GetComponent<Unit>() ?? GetComponentInParent<Unit>();
            if (unit == null) { enabled = false; return; }
            data = unit.data;
            rotters.Add(unit.GetInstanceID());
            if (rotters.Count > 5000) rotters.Clear();
            ++Risen;
        }

        private void OnDestroy()
        {
            if (unit != null) rotters.Remove(unit.GetInstanceID());
            foreach (Material m in skins) Object.Destroy(m);
        }

        private static Rigidbody RB(Transform t) { return t == null ? null : t.GetComponent<Rigidbody>(); }

        /// <summary>
        /// Runs again on every physics step while hip is still null. Any of these parts can stay
        /// null, and each place that uses them checks for that.
        /// </summary>
        private void Bodies()
        {
            if (data == null) return;
            hip = data.hip; torso = RB(data.torso); head = RB(data.head);
            handL = RB(data.leftHand); handR = RB(data.rightHand);
        }

        // Teams are colours in TABS, so go off the mesh itself.
        private void Green()
        {
            skinned = true;
            foreach (SkinnedMeshRenderer r in unit.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Only renderers whose mesh name starts with "TabsUnit" are recoloured, and their
                // TeamColor components are removed first.
                if (r == null || r.sharedMesh == null || !r.sharedMesh.name.StartsWith("TabsUnit")) continue;
                foreach (TeamColor tc in r.GetComponents<TeamColor>()) Object.Destroy(tc);
                Material[] src = r.sharedMaterials;
                for (int i = 0; i < src.Length; ++i)
                {
                    if (src[i] == null) continue;
                    // Each renderer gets its own copy, so shared materials used by other units
                    // keep their colour; the copies go with this zombie.
                    Material m = new Material(src[i]) { name = "mw_rotten_skin" };
                    skins.Add(m);
                    if (m.HasProperty("_Color")) m.color = new Color(0.36f, 0.50f, 0.24f);
                    if (m.HasProperty("_MainTex")) m.mainTexture = null;
                    src[i] = m;
                }
                r.sharedMaterials = src;
            }
        }

        private Unit Nearest()
        {
            Vector3 at = Targets.Pos(unit);
            // The score is a squared distance, so 900 limits the search to 30 m.
            Unit best = null; float bestScore = 900f;
            foreach (Unit u in Targets.Units())
            {
                if (u == unit || !Targets.Alive(u) || Is(u) || Targets.IsVehicle(u) || Targets.IsAir(u)) continue;
                if (FortStatic.IsFort(u)) continue;
                float d = (Targets.Pos(u) - at).sqrMagnitude;
                if (d < bestScore) { bestScore = d; best = u; }
            }
            return best;
        }

        private static void Pull(Rigidbody rb, Vector3 to, float stiff)
        {
            if (rb == null || rb.isKinematic) return;
            // A damped spring whose damping of 2√stiff is critical. At stiff 140, a hand 0.5 m off
            // and at rest gets 70 m/s², well below the 400 cap.
            Vector3 f = (to - rb.position) * stiff - rb.velocity * (2f * Mathf.Sqrt(stiff));
            rb.AddForce(Vector3.ClampMagnitude(f, 400f), ForceMode.Acceleration);  // mass-independent
        }

        private void FixedUpdate()
        {
            if (unit == null || data == null) return;
            float dt = Time.fixedDeltaTime;
            t += dt;

            if (!skinned && t > 0.05f) Green();
            if (hip == null) Bodies();
            if (!Battle.Active || data.Dead) return;

            // Drop everything in its hands once.
            if (!dropped && t > 0.25f)
            {
                dropped = true;
                HoldingHandler hh = unit.GetComponentInChildren<HoldingHandler>();
                try { if (hh != null) hh.LetGoOfAll(); } catch { }
            }

            // Guns are dead things.
            WeaponHandler w = data.weaponHandler;
            if (w != null)
            {
                if (w.rightWeapon != null) w.rightWeapon.internalCounter = 0f;
                if (w.leftWeapon != null) w.leftWeapon.internalCounter = 0f;
            }

            breath -= dt;
            if (breath <= 0f && head != null)
            {
                breath = Random.Range(1.4f, 2.6f);
                FX.Puff(head.position + head.transform.forward * 0.15f, head.transform.forward * 0.6f,
                    0.15f, new Color(0.45f, 0.62f, 0.2f, 0.45f), 1);
            }

            pick -= dt;
            // While a dead prey is not yet counted or is still being chewed, retargeting is
            // suspended; one that died out of reach is let go below.
            bool eating = prey != null && !Targets.Alive(prey) && (!counted || chew > 0f);
            if (!eating && (pick <= 0f || prey == null || !Targets.Alive(prey)))
            {
                // Retargets every 0.3 s even while the prey lives, so a closer living unit takes
                // over.
                pick = 0.30f;
                prey = Nearest();
                counted = false;
            }
            if (prey == null || torso == null) return;

            Vector3 tp = Targets.Pos(prey);
            Transform ptorso = prey.data != null && prey.data.torso != null ? prey.data.torso : null;
            // Aims 0.28 m above the prey's torso, or 0.6 m above its position when it has no
            // torso.
            Vector3 aim = ptorso != null ? ptorso.position + Vector3.up * 0.28f : tp + Vector3.up * 0.6f;
            Vector3 seg = aim - torso.position;
            // dir is flat and sets both the movement and the hand offsets. d is the full 3D
            // distance that decides between chasing and biting.
            Vector3 dir = new Vector3(seg.x, 0f, seg.z);
            float d = seg.magnitude;
            // A prey that died away from it is not eaten: the next step picks a new one.
            if (d > 1.25f && !Targets.Alive(prey) && !counted) { prey = null; return; }

            if (d > 1.25f && Targets.Alive(prey))
            {
                Vector3 mv = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.zero;
                Vector3 vel = new Vector3(hip != null ? hip.velocity.x : 0f, 0f, hip != null ? hip.velocity.z : 0f);
                // Pushes only while the horizontal speed along the chase direction is under 6.5
                // m/s, which caps the run speed.
                if (Vector3.Dot(vel, mv) < 6.5f)
                {
                    // Acceleration force so body mass doesn't set the speed.
                    if (hip != null && !hip.isKinematic) hip.AddForce(mv * 18f, ForceMode.Acceleration);
                    if (!torso.isKinematic) torso.AddForce(mv * 18f + Vector3.up * 2f, ForceMode.Acceleration);
                }
                chew = 0f;
                return;
            }

            // On top of him. Both hands to his chest, the head to his neck.
            Pull(handL, aim + Vector3.Cross(Vector3.up, dir.normalized) * 0.15f, 140f);
            Pull(handR, aim - Vector3.Cross(Vector3.up, dir.normalized) * 0.15f, 140f);
            Pull(head, aim - dir.normalized * 0.12f, 120f);

            if (!Targets.Alive(prey))
            {
                if (!counted) { counted = true; ++Eaten; chew = 2.2f; }
                chew -= dt;
            }

            bite -= dt;
            if (bite > 0f) return;
            // Bites every 0.28 to 0.40 s. Blood is shown while chewing dead prey too, but damage
            // needs living prey.
            bite = Random.Range(0.28f, 0.40f);

            Vector3 bitePoint = aim;
            Vector3 away = -dir.normalized + Vector3.up * 0.6f;
            FX.Blood(bitePoint, away, 12);
            if (Random.value < 0.5f) FX.Blood(bitePoint + Random.insideUnitSphere * 0.1f, Random.onUnitSphere + Vector3.up, 6);

            if (Targets.Alive(prey) && prey.data != null && prey.data.healthHandler != null)
            {
                // At 24 per bite and about 2.9 bites a second, this comes to roughly 70 damage per
                // second.
                Boom.InflictDirect(prey.data.healthHandler, 24f, dir.normalized, unit, false);
                ++Bites;
                Rigidbody prb = RB(ptorso);
                if (prb != null && !prb.isKinematic)
                    prb.AddForce((dir.normalized + Random.insideUnitSphere * 0.6f) * 2.5f, ForceMode.VelocityChange);
            }
        }
    }
}
