using Landfall.TABS;
using UnityEngine;

namespace ModernWarfare
{
    // Fixed gun emplacement: holds its place, shows the gun once assembled,
    // calls a teammate when the gunner is down, keeps the gun fed while the
    // assistant lives, and turns and elevates the gun onto its target.
    public class EmplacementAim : MonoBehaviour
    {
        public Transform gun;
        public Transform pintle;
        public MountedGun mg;

        public float traverse = 70f;
        public float elevRate = 50f;
        public float minElev = -20f, maxElev = 45f;

        private float baseYaw;
        private Rigidbody rb;
        private Unit unit;
        private Vector3 home;
        private bool anchored;
        private bool gunnerAlive, assistAlive, assembled, calling;
        private float bornT = -1f;
        private float elev, yaw;
        private float checkT, callT, feedT;
        private Renderer[] gunRenderers;
        public float assemble = 5f;      // base assembly before the gun works
        public float callRange = 14f;
        public static int Assembled, Called, Fed;

        private void Awake()
        {
            CloneFix.Fix(this);
        }

        private void Start()
        {
            rb = GetComponent<Rigidbody>();
            unit = GetComponentInParent<Unit>();
            if (rb != null) yaw = rb.rotation.eulerAngles.y;
            if (gun != null)
                gunRenderers = gun.GetComponentsInChildren<Renderer>(true);
        }

        // Hides or shows the gun's meshes.
        private void ShowGun(bool on)
        {
            if (gunRenderers == null) return;
            foreach (var r in gunRenderers) if (r != null) r.enabled = on;
        }

        // Nearest live, armed, free infantry teammate within range.
        private Unit FindGunner(float range)
        {
            Unit best = null;
            float bestD = range;
            Vector3 me = rb.position;
            foreach (var o in Targets.Units())
            {
                if (!Targets.Alive(o) || o.Team != unit.Team || o == unit) continue;
                if (Targets.IsVehicle(o)) continue;
                if (o.unitBlueprint != null && o.unitBlueprint.excludeFromWinCondition) continue;
                if (o.GetComponentInChildren<SetupGun>() != null) continue;
                if (o.GetComponent<SeatPose>() != null) continue;
                if (o.GetComponent<Rappel>() != null) continue;              // descending a rope
                if (o.GetComponent<GunnerCall>() != null) continue;
                Mount rider = o.GetComponent<Mount>();
                if (rider != null && rider.OtherData != null) continue;      // mid-mount
                if (o.data.weaponHandler == null || o.data.weaponHandler.rightWeapon == null) continue;
                float d = Vector3.Distance(me, Targets.Pos(o));
                if (d < bestD) { bestD = d; best = o; }
            }
            return best;
        }

        private void FixedUpdate()
        {
            if (rb == null) return;
            if (!anchored)
            {
                // On the first physics step it records its spot and facing. From here yaw is
                // relative to baseYaw.
                home = rb.position;
                anchored = true;
                baseYaw = rb.rotation.eulerAngles.y;
                yaw = 0f;
            }

            // Reapplied every step, so anything that clears the flag is overridden.
            rb.isKinematic = true;   // it never moves

            // Set only once live and in battle, so the assembly time counts from then, not from
            // spawn.
            if (unit == null || unit.data == null || unit.data.Dead || !Battle.Active)
                return;

            float dt = Time.fixedDeltaTime;

            // Hide the gun until assembly is done.
            if (bornT < 0f)
            {
                bornT = Time.time;
                ShowGun(false);
            }

            Unit[] riders = null;
            checkT -= dt;
            if (checkT <= 0f)
            {
                checkT = 0.5f;
                // Slot 0 is the gunner and slot 1 the assistant. Crew, assembly, calls and feeding
                // are all evaluated only every 0.5 s.
                riders = MachineKit.Riders(unit, 2);
                gunnerAlive = MachineKit.Alive(riders[0]);
                assistAlive = MachineKit.Alive(riders[1]);

                // Assembled: show the gun; the assistant holds still and does not fire.
                if (!assembled && Time.time - bornT > assemble)
                {
                    assembled = true;
                    Assembled++;
                    ShowGun(true);
                    Sounds.Play("Clang", rb.position, 0.9f, 1.05f);
                    if (assistAlive)
                    {
                        SeatPose sp = riders[1].GetComponent<SeatPose>();
                        if (sp != null)
                        {
                            sp.pose = "idle";
                            sp.noFire = true;
                            sp.aim = true;
                            sp.gripL = null; sp.gripR = null;
                        }
                    }
                }

                // Gunner down: call the nearest free teammate.
                if (assembled && !gunnerAlive && !calling
                    && Time.time > callT)
                {
                    callT = Time.time + 1f;  // retry gently if nobody is near
                    // Reach grows 0.8 m per second after assembly, capped at +16. Ten seconds in,
                    // it is 14 + 8 = 22 m. The maximum is 30 m.
                    Unit g = FindGunner(callRange +
                        Mathf.Min(16f, (Time.time - bornT - assemble) * 0.8f)); // reach grows over time
                    if (g != null)
                    {
                        GunnerCall gc = g.gameObject.AddComponent<GunnerCall>();
                        gc.gun = unit; gc.aim = this;
                        calling = true;
                        Called++;
                    }
                }

                // While the assistant lives, keep the magazine topped up.
                if (assembled && assistAlive && mg != null && mg.Weapon != null
                    && Time.time > feedT)
                {
                    feedT = Time.time + 1f;
                    try
                    {
                        // The magazine is refilled to full at most once per second, and only when
                        // it is short.
                        if (mg.Weapon.GetAmmo() < mg.Weapon.magSize)
                        {
                            R.Set(mg.Weapon, "ammo", mg.Weapon.magSize);
                            Fed++;
                        }
                    }
                    catch { /* never let the re-arm hack break the unit */ }
                }
            }

            if (!assembled || !gunnerAlive)
                return;   // no aiming until assembled and manned

            UpdateAim(dt);
        }

        // The called gunner arrived or gave up.
        public void CallDone() { calling = false; }

        private void UpdateAim(float dt)
        {
            Rigidbody aimTarget = unit.data.targetMainRig;
            // With no target or a dead one, it falls back to the nearest enemy within 1.2 times
            // the gun's range.
            if (aimTarget == null || (unit.data.targetData != null && unit.data.targetData.Dead))
            {
                Unit near = Targets.Nearest(unit, rb.position,
                    mg != null ? mg.Range * 1.2f : 90f);
                aimTarget = near != null ? near.data.mainRig : null;
            }
            if (aimTarget == null) return;

            // Aim point: torso, not ground.
            Vector3 aim = aimTarget.position + Vector3.up * 0.2f;
            Vector3 pivotWorld = pintle != null ? pintle.position : rb.position;
            // Without a pintle the base itself turns, so its bearing is taken from the anchored facing.
            Vector3 local = pintle != null ? transform.InverseTransformDirection(aim - pivotWorld)
                : Quaternion.Euler(0f, -baseYaw, 0f) * (aim - pivotWorld);
            float horiz = new Vector2(local.x, local.z).magnitude;
            // A target almost straight above or below the pivot gives no usable bearing, so the
            // step is skipped.
            if (horiz < 0.5f) return;

            float want = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            // MoveTowardsAngle takes the short way round, so 170 to -170 moves 20 deg through 180.
            yaw = Mathf.MoveTowardsAngle(yaw, want, traverse * dt);

            // Re-pinned to the anchored spot every aimed step.
            rb.MovePosition(home);
            if (pintle != null)
                pintle.localRotation = Quaternion.Euler(0f, yaw, 0f);
            else
                rb.MoveRotation(Quaternion.Euler(0f, baseYaw + yaw, 0f));

            float wantElev = Mathf.Clamp(Mathf.Atan2(local.y, horiz) * Mathf.Rad2Deg,
                                         minElev, maxElev);
            elev = Mathf.MoveTowards(elev, wantElev, elevRate * dt);
            if (gun != null)
                gun.localRotation = Quaternion.Euler(-elev, 0f, 0f);

            // Fire once lined up and within range.
            if (mg != null
                && Mathf.Abs(Mathf.DeltaAngle(yaw, want)) < 5f
                && Mathf.Abs(elev - wantElev) < 4f
                && horiz <= mg.Range)
                mg.Fire(aim, aimTarget, aim - mg.Muzzle);
        }

    }
}
