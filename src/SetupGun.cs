/*
 * Deploys a carried emplacement once per unit. With an enemy in range, the carrier must stay below
 * 1.6 m/s for 0.4 s; after setupTime more, the emplacement blueprint is spawned 1.1 m ahead facing
 * the enemy, the bag prop is hidden and the carrier is mounted in seat 1.
 */
using System;
using Landfall.TABS;
using TFBGames;
using UnityEngine;

namespace ModernWarfare
{
    // A rifleman carrying a gun bag, with an enemy in range, stops and after
    // a short setup deploys the emplacement facing the enemy and mounts it.
    public class SetupGun : MonoBehaviour
    {
        public string emplacement = "M240Tripod";
        public string bagProp = "MW_m240bag";
        public float range = 55f;
        public float setupTime = 0.8f;

        private Unit unit;
        private float still;
        private float deployT;
        /// <summary>
        /// done makes deployment one-shot; deploying marks the running setup countdown.
        /// </summary>
        private bool done, deploying;
        public static int Deployed;

        private void Awake()
        {
            CloneFix.Fix(this);
        }

        private void Update()
        {
            if (done || !Battle.Active) return;
            if (unit == null) unit = GetComponentInParent<Unit>();
            if (!Targets.Alive(unit)) return;

            Unit enemy = Targets.Nearest(unit, Targets.Pos(unit), range);
            // Losing every enemy in range cancels both the stillness count and a running setup.
            if (enemy == null) { still = 0f; deploying = false; return; }

            float v = unit.data.mainRig.velocity.magnitude;
            still = v < 1.6f ? still + Time.deltaTime : 0f;

            if (!deploying && still > 0.4f)
            {
                deploying = true;
                deployT = 0f;
                Sounds.Play("Thunk", Targets.Pos(unit), 0.9f, 0.9f); // frame legs
            }
            // Once setup starts, moving again does not cancel it; only the loss of all enemies in
            // range does, so with the defaults the gun comes about 1.2 s after stopping.
            if (deploying)
            {
                deployT += Time.deltaTime;
                if (deployT > setupTime) Deploy(enemy);
            }
        }

        private void Deploy(Unit enemy)
        {
            // Set first, so a missing blueprint, a failed spawn or an exception ends the attempt
            // for good instead of retrying each frame.
            done = true;
            try
            {
                UnitBlueprint empla;
                if (!Units.All.TryGetValue(emplacement, out empla))
                {
                    Plugin.Log.LogWarning("setup: no emplacement " + emplacement);
                    return;
                }

                Vector3 hip = unit.data.hip.position;
                Vector3 dir = Targets.Pos(enemy) - hip;
                dir.y = 0;
                // An enemy directly above or below falls back to world forward.
                if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
                dir.Normalize();

                Vector3 at = hip + dir * 1.1f;
                at.y = Battle.GroundY(at, hip.y - 1f);

                GameObject[] spawned = empla.Spawn(at, Quaternion.LookRotation(dir, Vector3.up),
                    unit.Team, 1f, default(UnitPoolInfo?));
                Unit emplaced = spawned != null && spawned.Length > 0 && spawned[0] != null
                    ? spawned[0].GetComponent<Unit>() : null;
                if (emplaced == null)
                {
                    Plugin.Log.LogWarning("setup: emplacement spawn failed");
                    return;
                }

                // Hide the carried bag.
                foreach (Transform t in unit.GetComponentsInChildren<Transform>(true))
                    if (t.name.StartsWith(bagProp))
                        t.gameObject.SetActive(false);

                // Mount him on the emplacement in seat 1.
                Mount rider = unit.GetComponent<Mount>() ?? unit.gameObject.AddComponent<Mount>();
                rider.EnterMount(empla, emplaced, 1);
                Sounds.Play("Clang", at, 0.8f, 1.1f);  // bipod down
                Deployed++;
            }
            catch (Exception e)
            {
                // The whole exception, stack trace included, is logged, unlike the message-only
                // warnings elsewhere.
                Plugin.Log.LogWarning("setup gun: " + e);
            }
        }
    }
}
