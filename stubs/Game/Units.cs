// Stand-in for the game's unit parts: Unit, DataHandler, health and damage, the weapon handler,
// weapons (RangeWeapon fires its projectile, ProjectileHit ray-tests its step and hurts what it
// hits), holdables, mounts and seats, the rig and its body-part markers, and the items that units
// carry. Behaviour is the plain game part the mod relies on; there is no movement AI or melee.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.Events;

namespace Landfall.TABS
{
    public enum Team { Red, Blue }

    public class Unit : MonoBehaviour
    {
        [SerializeField] DatabaseEntity m_entity = new DatabaseEntity();
        public DataHandler data;
        public Team Team;
        public UnitBlueprint unitBlueprint;
        public PlacementSquare PlacementSquare = new PlacementSquare();

        void Awake() { if (data == null) data = GetComponentInChildren<DataHandler>(true); }

        // the plain battle loop: while the game is in battle, each living unit's weapons attack
        // the nearest living enemy within range when their cooldown allows
        void FixedUpdate()
        {
            if (data == null || data.Dead || ServiceLocator.GetService<GameState.GameStateManager>()?.GameState != GameState.GameStateEnum.BattleState) return;
            WeaponHandler wh = data.weaponHandler;
            if (wh == null) return;
            Attack(wh.rightWeapon as RangeWeapon);
            Attack(wh.leftWeapon as RangeWeapon);
        }

        void Attack(RangeWeapon w)
        {
            if (w == null || !w.isActiveAndEnabled) return;
            w.internalCounter += Time.fixedDeltaTime;
            if (w.internalCounter < w.internalCooldown) return;
            Unit target = Nearest(w.transform.position, w.maxRange);
            data.targetData = target != null ? target.data : null;
            data.targetMainRig = target != null ? target.data.mainRig : null;
            if (target == null) return;
            data.distanceToTarget = Vector3.Distance(data.mainRig.position, target.data.mainRig.position);
            w.internalCounter = 0f;
            w.Attack(target.data.mainRig.position, target.data.mainRig, Vector3.zero, false);
        }

        // the nearest by distance over the target blueprint's targeting priority multiplier
        Unit Nearest(Vector3 from, float range)
        {
            Unit best = null;
            float bs = float.MaxValue;
            foreach (Unit u in s_Live)
            {
                if (u == null || u.Team == Team || u.data == null || u.data.Dead || u.data.mainRig == null || !u.isActiveAndEnabled) continue;
                float d = (u.data.mainRig.position - from).magnitude;
                if (d > range) continue;
                float s = d / Mathf.Max(1e-6f, u.unitBlueprint != null ? u.unitBlueprint.targetingPriorityMultiplier : 1f);
                if (s <= bs) { bs = s; best = u; }
            }
            return best;
        }

        internal static readonly List<Unit> s_Live = new List<Unit>();
        void OnEnable() { s_Live.Add(this); }
        void OnDisable() { s_Live.Remove(this); }
    }

    [Serializable]
    public class PlacementSquare { public Vector3 Size = new Vector3(1f, 2f, 1f); }

    [Serializable]
    public struct DamageType { }

    public class HitData
    {
        public Rigidbody rigidbody;
        public Collider collider;
        public Vector3 point, normal;
        public float distance;
    }

    public class WeaponHandler : MonoBehaviour
    {
        public Weapon rightWeapon, leftWeapon;
    }

    public class StandingHandler : MonoBehaviour
    {
        public float selfOffset = 1f;
    }

    // ---- weapons and projectiles ----
    public class Weapon : MonoBehaviour
    {
        public float internalCounter, internalCooldown = 1f;
        public DataHandler connectedData => GetComponentInParent<Unit>()?.data;
    }

    public class RangeWeapon : Weapon
    {
        public enum SoundTiming { OnFire, OnCooldown }
        public GameObject ObjectToSpawn;
        public bool randomCooldown, useRandomDelay, isRange = true;
        public float maxRange = 30f, spread, shootRecoil, torsoRecoil, reloadTime = 1f, delayPerSpawn, spawnDelay;
        public int numberOfObjects = 1, maxProjectilesPerFrane = 100, magSize = 1;
        [SerializeField] int ammo = 1;
        bool reloading;
        public SoundTiming soundTiming;
        public string SoundRef;
        [SerializeField] TFBGames.AudioPathData soundPathData;
        public AnimationCurve shootHelpAngleCurve = AnimationCurve.Linear(0f, 0f, 1f, 0f);
        public UnityEvent shootEvent = new UnityEvent();
        float m_ReloadUntil;

        public int GetAmmo() => ammo;

        // a fresh weapon starts loaded and ready to fire
        void Start() { ammo = magSize; internalCounter = internalCooldown; }

        void Update() { if (reloading && Time.time >= m_ReloadUntil) { reloading = false; ammo = magSize; } }

        // fires: the shoot event, then ObjectToSpawn from the shoot position toward the target
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Attack(Vector3 position, Rigidbody targetRig, Vector3 forcedDirection, bool recursive = false)
        {
            if (reloading) return;
            internalCounter = 0f;
            shootEvent?.Invoke();
            Transform muzzle = GetComponentInChildren<ShootPosition>(true)?.transform ?? transform;
            Vector3 dir = forcedDirection != Vector3.zero ? forcedDirection : (position - muzzle.position);
            if (dir.sqrMagnitude < 1e-6f) dir = muzzle.forward;
            Unit owner = GetComponentInParent<Unit>();
            if (ObjectToSpawn != null)
                for (int i = 0; i < Mathf.Max(1, numberOfObjects); i++)
                {
                    Vector3 d = Quaternion.Euler(UnityEngine.Random.Range(-spread, spread), UnityEngine.Random.Range(-spread, spread), 0f) * dir.normalized;
                    GameObject p = Instantiate(ObjectToSpawn, muzzle.position, Quaternion.LookRotation(d));
                    TeamHolder th = p.GetComponent<TeamHolder>() ?? p.AddComponent<TeamHolder>();
                    th.team = owner != null ? owner.Team : Team.Red;
                    th.spawner = owner != null ? owner.gameObject : gameObject;
                }
            if (magSize > 0 && --ammo <= 0) { reloading = true; m_ReloadUntil = Time.time + reloadTime; }
        }
    }

    public class TeamHolder : MonoBehaviour
    {
        public Team team;
        public GameObject spawner;
    }

    // moves a projectile each fixed step by its impulse, with gravity
    public class MoveTransform : MonoBehaviour
    {
        public Vector3 selfImpulse = new Vector3(0f, 0f, 100f), worldImpulse;
        public float gravity = 9.81f, drag;
        [NonSerialized] public Vector3 velocity;
        bool m_Init;
        void FixedUpdate()
        {
            if (!m_Init) { m_Init = true; velocity = transform.rotation * selfImpulse + worldImpulse; }
            velocity += Vector3.down * gravity * Time.fixedDeltaTime;
            velocity *= Mathf.Clamp01(1f - drag * Time.fixedDeltaTime);
            transform.position += velocity * Time.fixedDeltaTime;
            if (velocity.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(velocity);
        }
    }

    public class RemoveAfterSeconds : MonoBehaviour
    {
        public float seconds = 5f;
        void Start() { Destroy(gameObject, seconds); }
    }

    // tests the step the projectile is about to fly; a hit does damage and spends one of its allowed hits
    public class ProjectileHit : MonoBehaviour
    {
        public float damage = 50f, force;
        public int allowedHits = 1;
        [SerializeField] int startAllowedHits = 1;
        public string SoundRef;
        [SerializeField] TFBGames.AudioPathData soundPathData;
        Vector3 m_Last;
        bool m_Started;
        readonly HashSet<Damagable> m_Hurt = new HashSet<Damagable>();

        void Start() { m_Last = transform.position; m_Started = true; startAllowedHits = allowedHits; }

        void FixedUpdate()
        {
            if (!m_Started) return;
            MoveTransform mt = GetComponent<MoveTransform>();
            Vector3 step = mt != null ? mt.velocity * Time.fixedDeltaTime : transform.forward * 0.5f;
            if (step.sqrMagnitude < 1e-8f) return;
            GameObject spawner = GetComponent<TeamHolder>()?.spawner;
            foreach (RaycastHit h in Physics.RaycastAll(transform.position, step, step.magnitude, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                if (spawner != null && h.collider.transform.IsChildOf(spawner.transform)) continue;
                if (h.collider.transform.IsChildOf(transform)) continue;
                Hit(h, 1f);
                if (allowedHits <= 0 || this == null) break;
            }
            if (this != null && allowedHits <= 0) Destroy(gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Hit(RaycastHit sentHit, float m)
        {
            var hit = new HitData { rigidbody = sentHit.rigidbody, collider = sentHit.collider, point = sentHit.point, normal = sentHit.normal, distance = sentHit.distance };
            Unit unit = sentHit.collider != null ? sentHit.collider.GetComponentInParent<Unit>() : null;
            allowedHits--;
            DoGameplayEffects(hit, m, unit);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoGameplayEffects(HitData hit, float m, Unit unit)
        {
            if (hit.rigidbody != null && force != 0f) hit.rigidbody.AddForce(transform.forward * force * m, ForceMode.Force);
            Damagable d = hit.rigidbody != null ? hit.rigidbody.GetComponentInParent<Damagable>() : hit.collider?.GetComponentInParent<Damagable>();
            if (d == null || !m_Hurt.Add(d)) return;
            GameObject spawner = GetComponent<TeamHolder>()?.spawner;
            d.TakeDamage(damage * m, transform.forward, spawner != null ? spawner.GetComponent<Unit>() : null, default(DamageType));
        }
    }

    public class Holdable : MonoBehaviour
    {
        [Serializable] public class PidData { public float proportionalForce = 1f, proportionalTorque = 1f; }
        public PidData pidData = new PidData();
        public HoldableData holdableData = new HoldableData();
    }

    [Serializable]
    public class HoldableData
    {
        public Vector3 relativePosition, forwardRotation = Vector3.forward, upRotation = Vector3.up;
        public float lookAtTargetWhenWithin;
        public Transform leftHand;
    }

    public class HoldingHandler : MonoBehaviour
    {
        public ConfigurableJoint leftHandJoint;
        public object leftHandActivity = new object();
        public Rigidbody leftHand, rightHand;
        public Holdable rightObject;
        public void LetGoOfAll() { rightObject = null; }
    }

    public class AddScreensShake : MonoBehaviour { public float amount = 1f; }
    public class Cost : MonoBehaviour { public uint m_cost; }
    public class DelayEvent : MonoBehaviour { }
    public class DeathEvent : MonoBehaviour { }
    public class WeaponForceAnimation : MonoBehaviour { }
    public class AddUnitEffectToTarget : MonoBehaviour { }
    public class ShootPosition : MonoBehaviour { }
    public class HandRight : MonoBehaviour { }
    public class HandLeft : MonoBehaviour { }
    public class Head : MonoBehaviour { }
    public class Torso : MonoBehaviour { }
    public class Hip : MonoBehaviour { }
    public class ArmLeft : MonoBehaviour { }
    public class ArmRight : MonoBehaviour { }

    public class TeamColor : MonoBehaviour
    {
        public int materialID;
        public Material redMaterial, blueMaterial;
        void Start()
        {
            Unit u = GetComponentInParent<Unit>();
            Renderer r = GetComponent<Renderer>();
            if (u == null || r == null) return;
            Material[] mats = r.sharedMaterials;
            if (materialID >= 0 && materialID < mats.Length) { mats[materialID] = u.Team == Team.Red ? redMaterial : blueMaterial; r.sharedMaterials = mats; }
        }
    }

    // ---- items ----
    public class CharacterItem : MonoBehaviour
    {
        [Serializable] public class Tag { }
        [SerializeField] protected DatabaseEntity m_entity = new DatabaseEntity();
        [SerializeField] protected bool m_showInEditor = true;
        [SerializeField] protected UnitRig.GearType m_gearType;
        public DatabaseEntity Entity => m_entity;
        public bool ShowInEditor => m_showInEditor;
        public UnitRig.GearType GearT => m_gearType;
    }

    public class WeaponItem : CharacterItem
    {
        public List<Tag> tags = new List<Tag>();
    }

    public class PropItem : CharacterItem
    {
        [SerializeField] bool m_forceBoneAttach;
        public float[] SubmeshArea = new float[0];
    }

    public class ProjectileEntity : MonoBehaviour
    {
        [SerializeField] DatabaseEntity m_entity = new DatabaseEntity();
    }

    // ---- rig ----
    public class UnitRig : MonoBehaviour
    {
        public enum GearType { Head, HeadHat, Hat, Helmet, Torso, Shirt, Chest, Belt, Legs, Shoulder, Shoulders, Hand, Gloves, Right_HandSlot, Right_ThighSlot, Loose }
        public Transform m_head, m_neck, m_torso, m_waist, m_armLeft, m_armRight, m_wristLeft, m_wristRight, m_legLeft, m_legRight, m_footLeft, m_footRight;

        // the bone a prop of this gear type is attached to
        internal Transform BoneFor(GearType g)
        {
            switch (g)
            {
                case GearType.Head: case GearType.HeadHat: case GearType.Hat: case GearType.Helmet: return m_head;
                case GearType.Belt: case GearType.Legs: case GearType.Right_ThighSlot: return m_waist;
                case GearType.Hand: case GearType.Gloves: case GearType.Right_HandSlot: return m_wristRight;
                default: return m_torso;
            }
        }
    }

    public class GooglyEye : MonoBehaviour
    {
        public Transform pupil;
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Start() { if (pupil == null && transform.childCount > 0) pupil = transform.GetChild(0); }
    }
}

namespace Landfall.TABS.AI.Components.Modifiers
{
    public interface IMovementComponent { }
    [Serializable] public class NeverStopRunning : IMovementComponent { }
}

namespace Landfall.TABS.AI.Components
{
    [Serializable] public class TargetClosestEnemy { }
    [Serializable] public class TargetClosestFriendly { }
}

// ---- parts the mod names without a using that reaches the game's namespaces ----

public abstract class Damagable : MonoBehaviour
{
    public abstract void TakeDamage(float damage, Vector3 direction, Unit damager, DamageType damageType);
}

public class DataHandler : MonoBehaviour
{
    public Unit unit;
    public Rigidbody mainRig, hip, targetMainRig;
    public DataHandler targetData;
    public Transform torso, head, leftArm, rightArm, leftHand, rightHand, legLeft, legRight, footLeft, footRight, characterForwardObject;
    public WeaponHandler weaponHandler;
    public HealthHandler healthHandler;
    public RigidbodyHolder allRigs = new RigidbodyHolder();
    public float health = 100f, maxHealth = 100f, distanceToTarget;
    public bool Dead, takeFallDamage = true, setMainRigKinematic;
}

[Serializable]
public class RigidbodyHolder
{
    public Rigidbody[] AllRigs = new Rigidbody[0];
}

// the unit's health: damage lowers it; at or below zero the unit dies
public class HealthHandler : Damagable
{
    DataHandler m_Data;
    bool m_Invulnerable;
    DataHandler Data => m_Data != null ? m_Data : (m_Data = GetComponentInParent<Unit>()?.data ?? GetComponent<DataHandler>());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void TakeDamage(float damage, Vector3 direction, Unit damager, DamageType damageType)
    {
        DataHandler d = Data;
        if (d == null || d.Dead || m_Invulnerable) return;
        d.health -= damage;
        if (d.health <= 0f) Die(damager);
    }

    public void Die(Unit damager)
    {
        DataHandler d = Data;
        if (d == null || d.Dead) return;
        d.Dead = true;
        d.health = Mathf.Min(d.health, 0f);
        foreach (Mount m in GetComponentsInParent<Mount>(true)) if (m.OtherData != null) m.Fall();
    }

    public void SetInvulnerable(bool on) { m_Invulnerable = on; }
}

public class MeleeWeapon : Weapon { }

// a seat on a machine; the rider's Mount names the seat by its index
public class MountPos : MonoBehaviour
{
    public enum MountType { Simple }
    public MountType mountType;
    public bool LockedLegs, neverLetGo, EnableCollision, removeArmColliders, giveForwardObjectToRider, inheritVelocity, killRiderIfVehicleDies, killVehicleIfRiderDies, overrideInputDirection, overrideInputFull, disablePossession, setGrounded, sendGroundedToMount;
    public float letGoAngle, dropMountWithinRange, breakForce, upwardsDropForce, forwardDropForce, setMassOnMountOnDrop, upwardDismountForce, forwardDismountForce, jointStrength = 1f, angularJointStrength = 1f;
}

// on a rider: holds it in its seat on the mount until it falls off
public class Mount : MonoBehaviour
{
    public DataHandler OtherData;
    public int SitId = -1;
    Transform m_Seat;

    public void EnterMount(UnitBlueprint mountBlueprint, Unit mount, int seat)
    {
        OtherData = mount.data;
        SitId = seat;
        MountPos[] seats = mount.GetComponentsInChildren<MountPos>(true);
        m_Seat = seat >= 0 && seat < seats.Length ? seats[seat].transform : mount.transform;
        Follow();
    }

    void Follow()
    {
        if (m_Seat == null) return;
        transform.SetPositionAndRotation(m_Seat.position, m_Seat.rotation);
    }

    void FixedUpdate() { if (OtherData != null) Follow(); }

    internal void Fall()
    {
        OtherData = null;
        SitId = -1;
        m_Seat = null;
    }
}

public class Stitcher
{
    public class TransformCatalog
    {
        public static List<string> TRANSFORM_NAMES = new List<string> { "Hip", "Torso", "Head", "Arm_Left", "Arm_Right", "Elbow_Left", "Elbow_Right", "Leg_Left", "Leg_Right", "Knee_Left", "Knee_Right" };
    }
}
