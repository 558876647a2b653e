using UnityEngine;

namespace ModernWarfare
{
    /// <summary>A rappel rope hanging from an anchor on an aircraft down to the ground. While
    /// someone rides it, the line runs straight from the anchor to his hands and the rest hangs
    /// below him. Once cut loose it falls, lies on the ground and is removed after a while.</summary>
    public class RappelRope : MonoBehaviour
    {
        const int N = 34;
        public Transform heli;
        public Vector3 anchorLocal;
        public Vector3 outLocal = Vector3.right;
        public Rappel user;
        public float lastFree = -10f;
        public static int Thrown;

        LineRenderer lr;
        float deploy;
        float groundY, groundT = -10f;
        float fallV;
        float onGround;
        bool released;
        Vector3 top, lastOut = Vector3.right;
        static Material mat;
        readonly Vector3[] pts = new Vector3[N];

        public static RappelRope Make(Transform heli, Vector3 anchorLocal)
        {
            if (mat == null)
                mat = Mats.Std("mw_rappel_rope", new Color(0.16f, 0.17f, 0.12f), null, 0.08f, 0f);
            var go = new GameObject("MW_RappelRope");
            var r = go.AddComponent<RappelRope>();
            r.heli = heli;
            r.anchorLocal = anchorLocal;
            // The rope swings outward to the side the anchor sits on when it is more than 0.3 off
            // centre sideways; otherwise it swings fore or aft by the sign of z.
            r.outLocal = Mathf.Abs(anchorLocal.x) > 0.3f
                ? new Vector3(Mathf.Sign(anchorLocal.x), 0f, 0f)
                : new Vector3(0f, 0f, Mathf.Sign(anchorLocal.z));
            r.lr = go.AddComponent<LineRenderer>();
            r.lr.sharedMaterial = mat;
            r.lr.positionCount = N;
            r.lr.widthMultiplier = 0.045f;
            r.lr.numCornerVertices = 2;
            r.lr.useWorldSpace = true;
            r.lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            r.top = r.Anchor;
            Thrown++;
            return r;
        }

        public Vector3 Anchor =>
            heli != null && !released
                ? heli.TransformPoint(anchorLocal)
                : top;

        public Vector3 Out
        {
            get
            {
                if (heli != null && !released)
                {
                    var o = heli.TransformDirection(outLocal);
                    o.y = 0f;
                    // A near-vertical direction has no usable horizontal part, so the previous
                    // heading is kept.
                    if (o.sqrMagnitude > 0.0001f) lastOut = o.normalized;
                }
                return lastOut;
            }
        }

        public bool Deployed => deploy >= 1f && !released && !retracting;
        bool retracting;
        public void Retract()
        {
            if (released) return;
            retracting = true;
            user = null;
        }
        /// <summary>
        /// After a rider lets go, the rope stays unavailable for 0.4 s.
        /// </summary>
        public bool Free => Deployed && user == null && Time.time - lastFree > 0.4f;

        /// <summary>Detaches the rope from the aircraft; from then on it falls to the ground.</summary>
        public void Release()
        {
            if (released) return;
            // Capture the anchor before setting released, because Anchor returns top once released
            // is set.
            top = Anchor;
            released = true;
        }

        float Ground(Vector3 p)
        {
            // The ground height is cached for 0.3 s; it is also refreshed if the clock reads
            // earlier than the cached stamp.
            if (Time.time - groundT > 0.3f || Time.time < groundT)
            {
                groundT = Time.time;
                groundY = Battle.GroundY(p, p.y - 10f);
            }
            return groundY;
        }

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            var o = Out;
            var side = Vector3.Cross(Vector3.up, o);
            if (released)
            {
                fallV += 9.81f * dt;
                top.y -= fallV * dt;
            }
            else top = Anchor;

            float gy = Ground(top);

            if (released && top.y <= gy + 0.05f)
            {
                top.y = gy + 0.05f;
                onGround += dt;
                if (onGround > 6f) { Object.Destroy(gameObject); return; }
            }

            // A rope still retracting after its aircraft is gone cannot be pulled back up, so it
            // is dropped instead.
            if (retracting && heli == null) { retracting = false; Release(); }
            if (retracting)
            {
                // Retracting takes 1.8 s from full length, while deploying at 131 takes 0.8 s.
                deploy = Mathf.MoveTowards(deploy, 0f, dt / 1.8f);
                if (deploy <= 0.01f) { Object.Destroy(gameObject); return; }
            }
            else
            {
                deploy = Mathf.MoveTowards(deploy, 1f, dt / 0.8f);
            }
            float span = Mathf.Max(0.1f, top.y - gy);
            float t = Time.time;
            // A rope that has been cut loose no longer sways.
            float calm = released ? 0f : 1f;
            int i = 0;

            if (user != null && !released)
            {
                var mid = user.GuideHand;
                var dev = user.Device;
                var low = user.BrakeHand;
                // Span to him: nearly straight between the anchor and his guide hand.
                for (int k = 0; k < 12; k++)
                {
                    // f stays below 1 here; the hand point itself is added right after the loop.
                    float f = k / 12f;
                    pts[i++] = Vector3.Lerp(top, mid, f)
                               + side * Mathf.Sin(f * Mathf.PI) * 0.03f * Mathf.Sin(t * 5f);
                }
                pts[i++] = mid;
                pts[i++] = dev;
                pts[i++] = low;
                // Below his brake hand the rest hangs down to the ground.
                var from = low;
                // Twelve rope points plus the three on his body make 15, so this leaves 15 hanging
                // points and keeps the last 4 for the coil below.
                int span2 = N - i - 4;
                float sp2 = Mathf.Max(0.1f, from.y - gy);
                for (int k = 1; k <= span2; k++)
                {
                    float f = k / (float)span2;
                    var p = from + Vector3.down * sp2 * f;
                    // Sway grows with f, so the point at his brake hand stays put and the loose
                    // end moves most.
                    p += o * Mathf.Sin(f * 2.4f) * 0.25f * f * calm
                         + side * Mathf.Sin(t * 2.7f + f * 5f) * 0.18f * f * calm;
                    pts[i++] = p;
                }
            }
            else
            {
                // Thirty points leave 4 of N for the coil fill below.
                int seg = 30;
                float len = span * deploy;
                for (int k = 0; k < seg; k++)
                {
                    float f = k / (float)(seg - 1);
                    var p = top + Vector3.down * len * f;
                    p += o * (Mathf.Sin(t * 1.9f + f * 3f) * 0.22f + 0.18f) * f * calm
                         + side * Mathf.Sin(t * 2.6f + f * 4.5f) * 0.2f * f * calm;
                    if (released)
                    {
                        float pen = gy + 0.04f - p.y;
                        // A point pushed below the ground is lifted onto it and moved outward by
                        // the same amount, so the fallen rope spreads along the ground.
                        if (pen > 0f) { p.y = gy + 0.04f; p += o * pen; }
                    }
                    pts[i++] = p;
                }
            }
            // Fill the remaining points: a fully deployed rope that reaches the ground coils
            // the rest up around its end; otherwise they all sit on the last point.
            var end = pts[i - 1];
            // It only coils when fully paid out and its end lies within 0.25 of the ground.
            bool coiled = end.y <= gy + 0.25f && deploy >= 1f;
            int ci = 0;
            while (i < N)
            {
                if (!coiled) { pts[i] = pts[i - 1]; i++; continue; }
                // Each loop steps 1.9 rad around the end at radius 0.28 and sits 0.02 higher than
                // the last.
                float a = ci * 1.9f + 0.4f;
                pts[i++] = new Vector3(end.x + Mathf.Cos(a) * 0.28f, gy + 0.04f + ci * 0.02f,
                    end.z + Mathf.Sin(a) * 0.28f);
                ci++;
            }
            lr.SetPositions(pts);
        }
    }

    /// <summary>One unit rappelling down a rope: leaning back into it, dropping in bursts while
    /// high up and braking to a steady slide near the ground, then let go on landing.</summary>
    public class Rappel : MonoBehaviour
    {
        public RappelRope rope;

        Landfall.TABS.Unit unit;
        DataHandler data;
        SeatPose sp;
        Transform frame, guide, brake;
        float t;
        float depth;
        float lean;
        float kick;
        float groundY, groundT = -10f;
        int state;
        Vector3 lastAnchor;
        float grace = -1f;
        Vector3 lastOut = Vector3.right;

        public static int Started, Landed;

        // Hand and descender positions in world space; they fall back to the unit's own
        // position once the frame is gone.
        public Vector3 GuideHand =>
            guide != null ? guide.position : transform.position;
        public Vector3 BrakeHand =>
            brake != null ? brake.position : transform.position;
        public Vector3 Device =>
            frame != null ? frame.TransformPoint(new Vector3(0f, 0.1f, 0.22f)) : transform.position;

        public void Begin(Landfall.TABS.Unit u, RappelRope r, SeatPose existing)
        {
            unit = u;
            data = u.data;
            rope = r;
            if (r != null) r.user = this;

            frame = new GameObject("MW_RappelFrame").transform;
            guide = new GameObject("Guide").transform;
            guide.SetParent(frame, false);
            guide.localPosition = new Vector3(-0.05f, 0.66f, 0.3f);
            brake = new GameObject("Brake").transform;
            brake.SetParent(frame, false);
            brake.localPosition = new Vector3(0.21f, -0.02f, -0.07f);

            // Without a rope he hangs from a point 1 m above his own position.
            lastAnchor = r != null ? r.Anchor : Targets.Pos(u) + Vector3.up;
            if (r != null) lastOut = r.Out;
            Place();

            sp = existing != null ? existing : u.gameObject.AddComponent<SeatPose>();
            sp.seat = frame;
            sp.pose = "rappel";
            sp.noFire = true;
            sp.armsFree = false;
            sp.sling = false;
            sp.aimOneHand = true;
            sp.gripL = guide;
            sp.gripR = brake;
            if (data != null)
            {
                // Both stay off until Finish.
                data.takeFallDamage = false;
                if (data.healthHandler != null) data.healthHandler.SetInvulnerable(true);
            }
            Started++;
        }

        float Ground(Vector3 p)
        {
            if (Time.time - groundT > 0.25f || Time.time < groundT)
            {
                groundT = Time.time;
                groundY = Battle.GroundY(p, p.y - 12f);
            }
            return groundY;
        }

        void Place()
        {
            // He follows the anchor only while the rope is deployed; otherwise he stays at the
            // last anchor seen.
            if (rope != null && rope.Deployed)
            {
                lastAnchor = rope.Anchor;
                lastOut = rope.Out;
            }
            var o = lastOut;
            frame.position = lastAnchor + o * (0.4f + kick) + Vector3.down * (0.85f + depth);
            // He faces back toward the rope, tilted back by lean degrees.
            frame.rotation = Quaternion.LookRotation(-o, Vector3.up) * Quaternion.Euler(-lean, 0f, 0f);
        }

        void FixedUpdate()
        {
            // Losing the frame or the unit data ends the rappel at once, so his protection is
            // always lifted.
            if (frame == null || data == null) { Finish(); return; }
            float dt = Time.fixedDeltaTime;
            t += dt;

            // After landing he is held for the grace time before Finish restores fall damage and
            // vulnerability.
            if (state == 2)
            {
                if (t > grace) Finish();
                return;
            }

            float gy = Ground(frame.position);
            // Upright he'd put his feet on the ground at anchor.y - 0.85 - depth.

            float feet = lastAnchor.y - 0.85f - depth;
            float over = feet - gy;

            if (state == 0)
            {
                // Leaning back into the rope before the descent.
                lean = Mathf.MoveTowards(lean, 52f, dt * 110f);
                // After 0.6 s of leaning he starts the descent, with t restarting for the burst
                // cycle.
                if (t > 0.6f) { state = 1; t = 0f; }
            }
            else
            {
                // Near the ground he brakes to a steady slide; higher up he drops in bursts.
                float rate;
                // With landing at 1 m, this braked slide covers the last 1.2 m at 2.3 m/s.
                if (over < 2.2f)
                {
                    rate = 2.3f;
                    lean = Mathf.MoveTowards(lean, 6f, dt * 60f);
                    kick = Mathf.MoveTowards(kick, 0f, dt);
                }
                else
                {
                    // Bursts repeat every 0.62 s: 0.38 s at 7.5 m/s with an outward half-sine kick
                    // up to 0.28, then 0.24 s at 0.7 m/s, averaging about 4.9 m/s.
                    float c = t % 0.62f;
                    bool burst = c < 0.38f;
                    rate = burst ? 7.5f : 0.7f;
                    kick = burst ? Mathf.Sin(c / 0.38f * Mathf.PI) * 0.28f : Mathf.MoveTowards(kick, 0f, dt * 2f);
                    lean = Mathf.MoveTowards(lean, burst ? 18f : 30f, dt * 120f);
                }
                depth += rate * dt;
                // He lands once his feet would be within 1 m of the ground, and depth is clamped
                // so they end exactly 1 m above it.
                if (lastAnchor.y - 0.85f - depth <= gy + 1f)
                {
                    depth = lastAnchor.y - 0.85f - (gy + 1f);
                    Land();
                    return;
                }
            }
            Place();
        }

        void Land()
        {
            state = 2;
            t = 0f;
            grace = 1.2f;
            Landed++;
            // Fall damage stays off until the grace period after landing has run out.
            if (rope != null && rope.user == this) { rope.user = null; rope.lastFree = Time.time; }
            if (sp != null) { sp.Release(); sp = null; }
            if (data != null) data.takeFallDamage = false;
            Sounds.Play("Thunk", frame.position, 0.6f, 1.2f);
        }

        void Finish()
        {
            if (rope != null && rope.user == this) { rope.user = null; rope.lastFree = Time.time; }
            if (sp != null) sp.Release();
            if (data != null)
            {
                data.takeFallDamage = true;
                if (data.healthHandler != null) data.healthHandler.SetInvulnerable(false);
            }
            if (frame != null) Object.Destroy(frame.gameObject);
            // Only this component is removed; the unit stays.
            Object.Destroy(this);
        }

        // The frame is a scene object of its own, so it goes too when the unit is destroyed
        // mid-rappel.
        void OnDestroy()
        {
            if (frame != null) Object.Destroy(frame.gameObject);
        }
    }
}
