using UnityEngine;
using Landfall.TABS;

namespace ModernWarfare
{
    // Attaches to a rifle with a grenade launcher underbarrel. Whenever the rifle fires and the cooldown
    // has run out, the troop lobs a 40 mm round at its target if the target is neither too close nor too far.
    // The grenade goes through Ordnance.Spawn and falls under normal gravity.
    public class Underbarrel : MonoBehaviour
    {
        void Awake() { CloneFix.Fix(this); }

        public GameObject grenade;      // the 40 mm round
        public float cooldown = 6f;
        public float minRange = 9f;     // too close: the rifle just fires normally
        public float maxRange = 42f;
        public float speed = 30f;

        float next;
        RangeWeapon rw;

        void Start()
        {
            rw = GetComponent<RangeWeapon>();
            // Without a RangeWeapon or its shootEvent, OnAttack never runs and no grenade is
            // fired.
            if (rw != null && rw.shootEvent != null) rw.shootEvent.AddListener(OnAttack);
            // Staggers the first launch 1 to cooldown seconds after Start, so troops placed
            // together do not all launch at once.
            next = Time.time + Random.Range(1f, cooldown);   // first launch is a little delayed
        }

        void OnAttack()
        {
            if (Time.time < next || grenade == null) return;
            Unit owner = Launcher.Owner(rw);
            if (!Targets.Alive(owner) || owner.data.targetMainRig == null) return;

            Vector3 src = transform.position + transform.forward * 0.4f;
            Vector3 tgt = owner.data.targetMainRig.position;
            float dist = Vector3.Distance(src, tgt);
            // The range is checked before the cooldown is reset, so a target out of range leaves
            // the grenade ready for the next rifle shot.
            if (dist < minRange || dist > maxRange) return;

            next = Time.time + cooldown;
            // scatter around the target: this is area fire
            Vector3 aim = tgt + Random.insideUnitSphere * 1.2f;

            // The gravity passed to the solver here must equal the 9.8 set on the round below, or
            // the solved arc lands away from the aim point.
            Vector3 v = Ordnance.Lob(src, aim, speed, 9.8f, false);

            Ordnance o = Ordnance.Spawn(grenade, src, v, owner.Team, owner);
            o.gravity = 9.8f;
            Sounds.Play("GL", src, 0.9f, Random.Range(0.95f, 1.05f));
        }
    }
}
