using System.Linq;
using Landfall.TABS;
using Landfall.TABS.GameState;
using ModernWarfare;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace ModernWarfare.Tests
{
    /// <summary>The Simulation map of the shared game, where tests spawn the mod's units as the game spawns them.</summary>
    public static class Field
    {
        /// <summary>fresh: a new Simulation scene even if one is loaded (the mod scans for water once per scene).</summary>
        public static void Open(bool fresh = false)
        {
            if (fresh || SceneManager.GetActiveScene().name != "Simulation")
            {
                MapAsset map = DM.ContentDatabase.Instance().GetAllMapAssetsOrdered().First(m => m.Entity.Name == "MAP_SIMULATION_DAY");
                TABSSceneManager.LoadMap(map, false);
                Game.Frames(10, () => SceneManager.GetActiveScene().name == "Simulation" && !TABSSceneManager.IsLoading);
            }
            Battle(false);
            foreach (Unit u in Object.FindObjectsOfType<Unit>()) Object.Destroy(u.gameObject);
            Game.Frames(1);
            // each test's battle rolls the same dice whatever ran before it
            Random.InitState(7);
        }

        public static void Battle(bool on)
        {
            var gsm = ServiceLocator.GetService<GameStateManager>();
            if (on) gsm.EnterBattleState(); else gsm.EnterPlacementState();
            // the mod reads the state at most every 0.2 s
            Game.Frames(12);
        }

        public static Unit Spawn(string key, Vector3 at, Team team)
        {
            Quaternion facing = Quaternion.LookRotation(team == Team.Red ? Vector3.forward : Vector3.back);
            Unit u = Units.All[key].Spawn(at, facing, team)[0].GetComponent<Unit>();
            Game.Frames(1);
            return u;
        }

        /// <summary>The first collider hit on the way from a point along a direction.</summary>
        public static RaycastHit Aim(Vector3 from, Vector3 dir)
        {
            Assert.True(Physics.Raycast(from, dir, out RaycastHit hit, 100f, ~0, QueryTriggerInteraction.Ignore));
            return hit;
        }

        /// <summary>A round of a registered bullet, live at a point and flying along a direction.</summary>
        public static ProjectileHit Round(GameObject bullet, Vector3 at, Vector3 dir)
            => Object.Instantiate(bullet, at, Quaternion.LookRotation(dir)).GetComponent<ProjectileHit>();
    }
}
