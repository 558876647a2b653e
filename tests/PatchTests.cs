/*
 * Exercises the mod's combat, placement, water and eye behaviour through the game's own entry
 * points (ProjectileHit.Hit, BodyArmor.OnHit, RangeWeapon.Attack, BrushBehaviourBase.CanPlace,
 * frame updates) and checks both the result and a static counter on the mod class that should have
 * acted. Counters are static and keep counting across tests, so each test reads a baseline first
 * and expects baseline plus one, or no change. Units, brushes and lakes are all spawned into the
 * one shared scene prepared by Field.Open.
 */
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.UnitPlacement;
using ModernWarfare;
using UnityEngine;
using Xunit;

namespace ModernWarfare.Tests
{
    /// <summary>
    /// Membership in the xUnit "game" collection keeps these tests from running in parallel with
    /// the other classes in that collection, since they all share one live game.
    /// </summary>
    [Collection("game")]
    public class PatchTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so Field.Open runs before each one.
        /// </summary>
        public PatchTests() { Field.Open(); }

        /// <summary>
        /// Puts the unit's armour into a fixed state: full helmet and plate cover, no soft armour
        /// and 100 plate HP. Outcomes then depend only on the two ratings passed in. The component
        /// is returned so a test can change it further.
        /// </summary>
        static BodyArmor Armour(Unit u, float helmet, float plates)
        {
            BodyArmor a = u.GetComponentInChildren<BodyArmor>();
            a.helmet = helmet; a.helmetCover = 1f; a.plates = plates; a.plateCover = 1f; a.soft = 0f; a.plateHP = 100f;
            return a;
        }

        [Fact]
        public void BodyArmourDecidesTheDamageTheGamesHitDoes()
        {
            Unit u = Field.Spawn("M4Rifleman", Vector3.zero, Team.Blue);
            Armour(u, 0f, 6f);
            // The round starts 5 m in front of the unit at chest height and travels back toward
            // it. Aim casts along the same line to get the RaycastHit the game itself would
            // produce.
            ProjectileHit round = Field.Round(Content.Bullets["556"], new Vector3(0f, 1.4f, 5f), Vector3.back);
            RaycastHit torso = Field.Aim(round.transform.position, Vector3.back);
            // The hit has to land on the Torso collider, so plates rather than the helmet decide
            // the outcome.
            Assert.NotNull(torso.collider.GetComponent<Torso>());
            int seen = ArmorSystem.BulletsSeen, stopped = ArmorSystem.Stopped;
            float hp = u.data.health;
            round.Hit(torso, 1f);
            Assert.Equal(seen + 1, ArmorSystem.BulletsSeen);
            Assert.Equal(stopped + 1, ArmorSystem.Stopped);
            // Plate 6 stops the 556 round, so only 7% of its damage reaches health. This matches
            // the 0.07 factor that OnHit returns in the next test.
            Assert.Equal(hp - round.damage * 0.07f, u.data.health, 3);
        }

        [Fact]
        public void PlateStopsBelowItsRatingAndCracksPastItsStrength()
        {
            Unit u = Field.Spawn("M4Rifleman", Vector3.zero, Team.Blue);
            BodyArmor a = Armour(u, 0f, 6f);
            // OnHit is called directly with this HitData, skipping the projectile, so only the
            // armour logic is measured.
            HitData torso = new HitData { rigidbody = u.data.torso.GetComponent<Rigidbody>(), point = u.data.torso.position };
            int cracked = ArmorSystem.PlatesCracked;
            // pen 3 is well under plate 6: stopped, and each stop costs 27 plate points
            for (int i = 0; i < 4; i++) Assert.Equal(0.07f, a.OnHit(torso.rigidbody, torso, 3f));
            // Four stops cost 4 × 27 = 108 plate points, which is more than the 100 set by Armour.
            // The plate therefore cracks exactly once, on the fourth stop.
            Assert.Equal(cracked + 1, ArmorSystem.PlatesCracked);
            // After the crack the plate rating reads 1.4, which is below the pen of 3 used next.
            Assert.Equal(1.4f, a.plates);
            // the cracked plate lets the same round through
            Assert.Equal(0.85f, a.OnHit(torso.rigidbody, torso, 3f));
            // a round over the rating goes through a fresh plate
            a.plates = 6f;
            // Only the rating is reset here. A pen of 7 is above a rating of 6, so the same 0.85
            // factor comes back as for the cracked plate.
            Assert.Equal(0.85f, a.OnHit(torso.rigidbody, torso, 7f));
        }

        [Fact]
        public void HelmetGuardsTheHeadAndPlatesTheTorso()
        {
            Unit u = Field.Spawn("M4Rifleman", Vector3.zero, Team.Blue);
            // Helmet rating 4 with no plates. Every hit below uses the same point, so the region
            // can only be chosen by the rigidbody passed in.
            BodyArmor a = Armour(u, 4f, 0f);
            Rigidbody head = u.data.head.GetComponent<Rigidbody>(), torso = u.data.torso.GetComponent<Rigidbody>();
            var hit = new HitData { point = Vector3.zero };
            Assert.Equal(0.03f, a.OnHit(head, hit, 2f));
            // With no plate, a torso hit keeps its full damage, giving a factor of 1.
            Assert.Equal(1f, a.OnHit(torso, hit, 2f));
            a.helmet = 0f; a.plates = 4f;
            Assert.Equal(1f, a.OnHit(head, hit, 2f));
            // After the ratings are swapped, the head is unprotected and the torso plate stops pen
            // 2.
            Assert.Equal(0.07f, a.OnHit(torso, hit, 2f));
        }

        [Fact]
        public void HullThicknessIsFrontSideOrRearByWhereTheRoundComesFrom()
        {
            Unit tank = Field.Spawn("M2A2", new Vector3(0f, 0f, 30f), Team.Blue);
            VehicleArmor hull = tank.GetComponentInChildren<VehicleArmor>();
            // Falls back to the component's own transform when no hull transform is assigned.
            Vector3 fwd = (hull.hull != null ? hull.hull : hull.transform).forward;
            // For fwd = (0,0,1), Cross(up, fwd) gives (1,0,0), the tank's right side.
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            // Thickness takes the direction the round travels. A round moving along -fwd strikes
            // the front, one moving along fwd strikes the rear, and one moving down strikes the
            // top.
            Assert.Equal(hull.front, hull.Thickness(-fwd));
            Assert.Equal(hull.side, hull.Thickness(right));
            Assert.Equal(hull.rear, hull.Thickness(fwd));
            Assert.Equal(hull.top, hull.Thickness(Vector3.down));

            // through the game's hit: a weak round glances off the front and gets through the rear
            HealthHandler hh = tank.data.healthHandler;
            // The damage path is given the rigidbody above the health handler, or the unit's main
            // rig if there is none.
            Rigidbody body = hh.GetComponentInParent<Rigidbody>() ?? tank.data.mainRig;
            var hit = new RaycastHit();
            // Starting 10 m behind and travelling forward, this round strikes the rear plate.
            ProjectileHit round = Field.Round(Content.Bullets["50"], body.position - fwd * 10f, fwd);
            // Whenever the front is thicker than the rear, this value lies strictly between the
            // two. For example, rear 20 and front 50 give (24 + 40) / 2 = 32, which penetrates the
            // rear but not the front.
            float penMM = (hull.rear * 1.2f + hull.front * 0.8f) * 0.5f;
            round.GetComponent<Ballistic>().penMM = penMM;
            int rico = VehicleArmor.Ricochets, pens = VehicleArmor.Pens;
            float hp = tank.data.health;
            // DoGameplayEffects is called directly with the tank as the target, so VehicleArmor is
            // reached through the game's patched hit path.
            round.DoGameplayEffects(new HitData { rigidbody = body, point = body.position }, 1f, tank);
            Assert.Equal(pens + 1, VehicleArmor.Pens);
            Assert.True(tank.data.health < hp);
            // Starting ahead and travelling back, the same pen now meets the front plate, so the
            // round ricochets and health stays the same.
            round = Field.Round(Content.Bullets["50"], body.position + fwd * 10f, -fwd);
            round.GetComponent<Ballistic>().penMM = penMM;
            hp = tank.data.health;
            round.DoGameplayEffects(new HitData { rigidbody = body, point = body.position }, 1f, tank);
            Assert.Equal(rico + 1, VehicleArmor.Ricochets);
            Assert.Equal(hp, tank.data.health);
        }

        [Fact]
        public void HighExplosiveRoundBurstsThroughTheGamesHit()
        {
            // Two friendly units 1.5 m apart. The round falls onto the ground between them, 0.7 m
            // from one and 0.8 m from the other, and strikes neither directly.
            Unit a = Field.Spawn("AKRifleman", new Vector3(0f, 0f, 0f), Team.Blue), b = Field.Spawn("AKRifleman", new Vector3(1.5f, 0f, 0f), Team.Blue);
            ProjectileHit round = Field.Round(Content.Bullets["556"], new Vector3(0.7f, 10f, 0f), Vector3.down);
            // Attaches the HE behaviour to the round's own object, so the game's Hit call triggers
            // the burst.
            HEShell.Make(round.gameObject, 4f, 80f, 0.5f);
            RaycastHit ground = Field.Aim(new Vector3(0.7f, 0.5f, 0f), Vector3.down);
            int bursts = HEShell.Bursts;
            float ha = a.data.health, hb = b.data.health;
            // Only the ground is hit, so any health lost by either unit has to come from the
            // burst.
            round.Hit(ground, 1f);
            Assert.Equal(bursts + 1, HEShell.Bursts);
            Assert.True(a.data.health < ha);
            Assert.True(b.data.health < hb);
        }

        [Fact]
        public void FriendInTheLaneHoldsTheGamesAttackAndAClearLaneFires()
        {
            // The shooter, the friendly unit and the enemy all stand on the z axis. The friend
            // sits 5 m down the line of fire.
            Unit shooter = Field.Spawn("M4Rifleman", new Vector3(0f, 0f, -10f), Team.Red);
            Unit friend = Field.Spawn("M4Rifleman", new Vector3(0f, 0f, -5f), Team.Red);
            Unit enemy = Field.Spawn("AKRifleman", new Vector3(0f, 0f, 150f), Team.Blue);
            Field.Battle(true);
            RangeWeapon gun = (RangeWeapon)shooter.data.weaponHandler.rightWeapon;
            // Baselines are taken for the held counter and for the number of live projectiles, so
            // it can be seen whether a shot was actually fired.
            int held = FireDiscipline.HeldFriendly, rounds = Object.FindObjectsOfType<ProjectileHit>().Length;
            gun.Attack(enemy.data.mainRig.position, enemy.data.mainRig, Vector3.zero, false);
            Assert.Equal(held + 1, FireDiscipline.HeldFriendly);
            // No new ProjectileHit exists, so the attack was held rather than fired.
            Assert.Equal(rounds, Object.FindObjectsOfType<ProjectileHit>().Length);
            Object.Destroy(friend.gameObject);
            // Object.Destroy only takes effect at the end of a frame, so frames are stepped before
            // the lane counts as clear.
            Game.Frames(12);
            rounds = Object.FindObjectsOfType<ProjectileHit>().Length;
            gun.Attack(enemy.data.mainRig.position, enemy.data.mainRig, Vector3.zero, false);
            // The held counter is unchanged and a new projectile exists, so the clear lane fired.
            Assert.Equal(held + 1, FireDiscipline.HeldFriendly);
            Assert.True(Object.FindObjectsOfType<ProjectileHit>().Length > rounds);
        }

        [Fact]
        public void PlacementTheGameRefusesOnAFortIsAllowed()
        {
            // A friendly fort at the first spot, and a friendly rifleman at a second spot for
            // comparison.
            Unit fort = Field.Spawn("SandbagWall", new Vector3(0f, 0f, 20f), Team.Red);
            Field.Spawn("M4Rifleman", new Vector3(20f, 0f, 20f), Team.Red);
            var brush = new GameObject("Brush").AddComponent<UnitPlacementBrush>();
            var behaviour = new BrushBehaviourBase(brush, null);
            UnitBlueprint rifleman = Units.All["M4Rifleman"];
            int allowed = PlacementFix.Allowed;
            Vector3 at = new Vector3(0f, 0f, 20f);
            // Placing onto the fort is allowed, and PlacementFix counts it.
            Assert.True(behaviour.CanPlace(rifleman, ref at, Quaternion.identity));
            Assert.Equal(allowed + 1, PlacementFix.Allowed);
            at = new Vector3(20f, 0f, 20f);
            // Placing onto the rifleman is still refused, and the counter does not move, so only
            // the fort case is overridden.
            Assert.False(behaviour.CanPlace(rifleman, ref at, Quaternion.identity));
            Assert.Equal(allowed + 1, PlacementFix.Allowed);
            Object.Destroy(brush.gameObject);
        }

        /// <summary>
        /// Builds a trigger box on Unity's layer 4, the built-in Water layer. It is centred at y =
        /// -1 and 4 m tall, so it reaches up to y = 1, and it spans x from -30 to 30 and z from -90
        /// to -30. Units spawned at z = -60 stand inside it.
        /// </summary>
        static global::Water Lake()
        {
            var lake = new GameObject("Lake") { layer = 4 };
            lake.transform.position = new Vector3(0f, -1f, -60f);
            BoxCollider box = lake.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(60f, 4f, 60f);
            return lake.AddComponent<global::Water>();
        }

        [Fact]
        public void WaterTakesNavalUnitsOnTheBrushAndSparesBoatsAndSeatedTroops()
        {
            global::Water lake = Lake();
            var brush = new GameObject("Brush").AddComponent<UnitPlacementBrush>();
            // Selecting a naval unit on the brush should let the patched Update open the water
            // layer to the cursor within one frame.
            brush.UnitToSpawn = Units.All["MarineBoat"];
            int swaps = WaterPlacement.WaterHitsAllowed;
            Game.Frames(1);
            Assert.Equal(swaps + 1, WaterPlacement.WaterHitsAllowed);
            // Bit 4 (value 16) is set in the primary action mask and cleared from the invalid
            // placement mask, so water counts as a valid place to put units.
            Assert.NotEqual(0, brush.Cursor.PrimaryActionMask.value & (1 << 4));
            Assert.Equal(0, brush.Cursor.InvalidUnitPlacementMask.value & (1 << 4));
            Object.Destroy(brush.gameObject);

            Unit swimmer = Field.Spawn("M4Rifleman", new Vector3(-10f, 0f, -60f), Team.Red);
            Unit boat = Field.Spawn("MarineBoat", new Vector3(10f, 0f, -60f), Team.Red);
            // the game seats the boat's crew and Marines as it spawns the boat
            Unit[] seated = Object.FindObjectsOfType<Mount>().Where(m => m.OtherData == boat.data).Select(m => m.GetComponent<Unit>()).ToArray();
            // Health baselines are taken for the swimmer, the boat and the combined crew before
            // the water's OnTriggerStay runs.
            float hs = swimmer.data.health, hb = boat.data.health, hr = seated.Sum(u => u.data.health);
            // Ten frames give the water's trigger time to act on every unit inside it.
            Game.Frames(10);
            Assert.True(swimmer.data.health < hs);
            Assert.Equal(hb, boat.data.health);
            // Seated troops are compared as a sum, so no single crew member may have lost health.
            Assert.Equal(hr, seated.Sum(u => u.data.health));
            Object.Destroy(lake.gameObject);
        }

        [Fact]
        public void MaskedUnitsHaveTheirEyesHiddenWhenTheEyesStart()
        {
            // The baseline is taken before spawning, because the eyes' Start runs as units spawn.
            int hidden = MaskEyes.Hidden;
            Unit masked = Field.Spawn("ChemGroza", new Vector3(0f, 0f, 0f), Team.Red);
            Unit plain = Field.Spawn("M4Rifleman", new Vector3(5f, 0f, 0f), Team.Red);
            Assert.True(MaskEyes.Hidden > hidden);
            // The true argument includes inactive objects, so disabled eye parts are checked too.
            Assert.All(masked.GetComponentsInChildren<GooglyEye>(true).SelectMany(e => e.GetComponentsInChildren<Renderer>(true)), r => Assert.False(r.enabled));
            Assert.All(plain.GetComponentsInChildren<GooglyEye>(true).SelectMany(e => e.GetComponentsInChildren<Renderer>(true)), r => Assert.True(r.enabled));
        }
    }
}
