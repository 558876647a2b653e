/*
 * Spawns the mod's units and vanilla ones on a field, runs the game for a set number of frames and
 * asserts on static counters kept by the mod's behaviours. Those counters are static and carry
 * over from test to test, so each test reads them first and then checks that they rose, or, for
 * exact checks, that they moved by a set amount. Fight starts the battle and turns seconds into
 * 0.02 s frames, and Dummy gives an invulnerable vanilla knight to shoot at. The game collection
 * keeps these tests from running in parallel with each other, since they all drive the same static
 * Field and Game.
 */
using System.Linq;
using Landfall.TABS;
using ModernWarfare;
using UnityEngine;
using Xunit;

namespace ModernWarfare.Tests
{
    /// <summary>The mod's battle behaviours, on units spawned from its blueprints as the game spawns them.</summary>
    [Collection("game")]
    public class BattleTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test begins on a field opened
        /// afresh.
        /// </summary>
        public BattleTests() { Field.Open(); }

        // a vanilla knight that cannot be hurt: no ranged weapon, so it stands and takes it
        static Unit Dummy(Vector3 at)
        {
            // Spawn returns an array, and only the Unit on its first object is used.
            Unit u = Registry.VanillaUnit("UNIT_MEDIEVAL_KNIGHT").Spawn(at, Quaternion.identity, Team.Blue)[0].GetComponent<Unit>();
            // The knight is made invulnerable so it stays on the field as a target for the whole
            // fight.
            u.data.healthHandler.SetInvulnerable(true);
            return u;
        }

        static void Fight(float seconds)
        {
            Field.Battle(true);
            // Each frame counts as 0.02 s, so Fight(10f) runs 500 frames. The cast truncates, so a
            // duration that is not a whole number of frames is rounded down.
            Game.Frames((int)(seconds / 0.02f));
        }

        [Fact]
        public void RiflesFireWithCasingsAndHitsAndTheUnderbarrelLaunchesGrenades()
        {
            // Read before any spawn, so the asserts below count only what this test caused.
            int cases = Casings.Ejected, bullets = ArmorSystem.BulletsSeen, fired = Ordnance.Fired;
            // The grenadier and the dummy start 30 m apart on the z axis.
            Field.Spawn("M4Grenadier", new Vector3(0f, 0f, -15f), Team.Red);
            Dummy(new Vector3(0f, 0.5f, 15f));
            Fight(10f);
            Assert.True(Casings.Ejected > cases);
            Assert.True(ArmorSystem.BulletsSeen > bullets);
            Assert.True(Ordnance.Fired > fired);
        }

        [Fact]
        public void LauncherMissileFliesToArmourAndHitsIt()
        {
            int launched = Launcher.TotalLaunched, impacts = Ordnance.Impacts;
            Field.Spawn("JavelinGunner", new Vector3(0f, 0f, -30f), Team.Red);
            Unit tank = Field.Spawn("T90M", new Vector3(0f, 0f, 30f), Team.Blue);
            // The health is read before the battle starts, so the last assert proves the missile
            // did damage.
            float hp = tank.data.health;
            Fight(20f);
            Assert.True(Launcher.TotalLaunched > launched);
            Assert.True(Ordnance.Impacts > impacts);
            Assert.True(tank.data.health < hp);
        }

        [Fact]
        public void IfvFiresItsCannonAndDismountsItsSquad()
        {
            // The underscore is there because out is a C# keyword.
            int shells = IFV.Shells, out_ = IFV.Dismounted;
            Field.Spawn("Warrior", new Vector3(-12f, 0f, -46f), Team.Red);
            Field.Spawn("BTR82A", new Vector3(0f, 0f, 46f), Team.Blue);
            // Three riflemen stand at x = -4, 0 and 4, about 16 m in front of the BTR.
            for (int i = 0; i < 3; i++) Field.Spawn("AKRifleman", new Vector3(i * 4f - 4f, 0f, 30f), Team.Blue);
            Fight(20f);
            Assert.True(IFV.Shells > shells);
            Assert.True(IFV.Dismounted > out_);
        }

        [Fact]
        public void RiflemenBoardAStrykerBeforeTheBattleAndGetOutInIt()
        {
            int boarded = IFV.Boarded, snapped = SeatPose.Snapped, out_ = IFV.Dismounted;
            Field.Spawn("Stryker", new Vector3(0f, 0f, -20f), Team.Red);
            // the blank hull's box is small: they stand at its centre
            for (int i = 0; i < 2; i++) Field.Spawn("M4Rifleman", new Vector3(0f, 0f, -20f), Team.Red);
            Dummy(new Vector3(0f, 0.5f, 20f));
            // These 30 frames run before Field.Battle is called, so boarding and the seat snap are
            // checked before any fighting. Fight then starts the battle for the dismount check.
            Game.Frames(30);
            Assert.True(IFV.Boarded > boarded);
            Assert.True(SeatPose.Snapped > snapped);
            Fight(3f);
            Assert.True(IFV.Dismounted > out_);
        }

        [Fact]
        public void TransportHelicopterDropsItsTroopsByRope()
        {
            int drops = HeliFlight.Drops;
            Field.Spawn("UH60", new Vector3(22f, 0f, -66f), Team.Red);
            // The riflemen stand at x = -6, 0 and 6.
            for (int i = 0; i < 3; i++) Field.Spawn("AKRifleman", new Vector3(i * 6f - 6f, 0f, 30f), Team.Blue);
            Fight(25f);
            Assert.True(HeliFlight.Drops > drops);
        }

        [Fact]
        public void StrikeJetMakesItsRuns()
        {
            int runs = JetStrike.Runs;
            Field.Spawn("A10", new Vector3(0f, 0f, -60f), Team.Red);
            for (int i = 0; i < 3; i++) Field.Spawn("AKRifleman", new Vector3(i * 4f - 4f, 0f, 25f), Team.Blue);
            Fight(20f);
            Assert.True(JetStrike.Runs > runs);
        }

        [Fact]
        public void MachineGunnerSetsUpHisTripod()
        {
            // All four counters are read before the gunner sets up, so the test needs the tripod
            // deployed, the gunner called, the gun manned and the gun fed, each at least once.
            int deployed = SetupGun.Deployed, called = EmplacementAim.Called, manned = GunnerCall.Manned, fed = EmplacementAim.Fed;
            Field.Spawn("M240Gunner", new Vector3(0f, 0f, -15f), Team.Red);
            // Two riflemen stand 3 m behind the gunner at x = -3 and 3, near enough to answer a
            // call to man the gun.
            for (int i = 0; i < 2; i++) Field.Spawn("M4Rifleman", new Vector3(i * 6f - 3f, 0f, -18f), Team.Red);
            Dummy(new Vector3(0f, 0.5f, 20f));
            Fight(10f);
            Assert.True(SetupGun.Deployed > deployed);
            Assert.True(EmplacementAim.Called > called);
            Assert.True(GunnerCall.Manned > manned);
            Assert.True(EmplacementAim.Fed > fed);
        }

        [Fact]
        public void BarracksSendOutTroops()
        {
            int spawned = BarracksSpawner.Spawned;
            Field.Spawn("BarracksUS", new Vector3(0f, 0f, -40f), Team.Red);
            Field.Spawn("AKRifleman", new Vector3(0f, 0f, 60f), Team.Blue);
            Fight(16f);
            Assert.True(BarracksSpawner.Spawned > spawned);
        }

        [Fact]
        public void CramEngagesIncomingMissiles()
        {
            int engaged = CRAM.Engagements;
            Field.Spawn("JavelinGunner", new Vector3(0f, 0f, -40f), Team.Red);
            Field.Spawn("T90M", new Vector3(0f, 0f, 40f), Team.Blue);
            Field.Spawn("CRAM", new Vector3(10f, 0f, 30f), Team.Blue);
            Fight(10f);
            Assert.True(CRAM.Engagements > engaged);
        }

        [Fact]
        public void AssaultShipLaunchesWaves()
        {
            int waves = AmphibShip.Waves;
            Field.Spawn("LHD", new Vector3(0f, 0f, -150f), Team.Red);
            Field.Spawn("AKRifleman", new Vector3(0f, 0f, 28f), Team.Blue);
            Fight(8f);
            Assert.True(AmphibShip.Waves > waves);
        }

        [Fact]
        public void AssaultShipSendsBoatsThatBeachAndLandTheirMarines()
        {
            Field.Open(true);
            // a coast: the beach 3 m over the sea floor (the map's ground) from x = 45 on, the game's water between
            var beach = new GameObject("Beach");
            // The beach box is centred at x = 95 and is 100 m wide, so it spans x 45 to 145. It is
            // centred at y = 1.5 and is 3 m tall, so its top is at 3.
            beach.transform.position = new Vector3(95f, 1.5f, 0f);
            beach.AddComponent<BoxCollider>().size = new Vector3(100f, 3f, 300f);
            // Layer 4 is Unity's built-in Water layer.
            var sea = new GameObject("Sea") { layer = 4 };
            // The sea trigger spans x -150 to 45, meeting the beach, and y 0 to 1.5, so its
            // surface is at the LHD's spawn height of 1.5.
            sea.transform.position = new Vector3(-52.5f, 0.75f, 0f);
            BoxCollider surface = sea.AddComponent<BoxCollider>();
            surface.isTrigger = true;
            surface.size = new Vector3(195f, 1.5f, 300f);
            sea.AddComponent<global::Water>();
            int boats = AmphibShip.Boats, beached = BoatDrive.Beached, landed = BoatDrive.Landed;
            Field.Spawn("LHD", new Vector3(0f, 1.5f, 0f), Team.Red);
            // The dummy stands on the beach top at y 3 + 0.5, 20 m past the waterline at x = 45.
            Dummy(new Vector3(65f, 3.5f, -16f));
            Fight(7f);
            Assert.True(AmphibShip.Boats > boats);
            Assert.True(BoatDrive.Beached > beached);
            Assert.True(BoatDrive.Landed > landed);
            // the landed marines are off their seats (the game's Mount.Fall)
            Assert.All(Object.FindObjectsOfType<RiderReleased>(), r => Assert.Null(r.GetComponent<Mount>().OtherData));
            // a fresh scene drops the coast and the water the mod found on it
            Field.Open(true);
        }

        [Fact]
        public void ChemGrenadeCloudSickensTheEnemy()
        {
            int throws = ChemThrow.Throws, clouds = ChemCloud.Clouds, sick = ChemCloud.Sickened, acts = HandAction.Actions;
            // The two grenadiers stand at x = 0 and 3, and the three dummies at x = -3, 0 and 3,
            // 14 m ahead.
            for (int i = 0; i < 2; i++) Field.Spawn("ChemGroza", new Vector3(i * 3f, 0f, -6f), Team.Red);
            for (int i = 0; i < 3; i++) Dummy(new Vector3(i * 3f - 3f, 0.5f, 8f));
            Fight(12f);
            Assert.True(ChemThrow.Throws > throws);
            Assert.True(HandAction.Actions > acts);
            Assert.True(ChemCloud.Clouds > clouds);
            Assert.True(ChemCloud.Sickened > sick);
        }

        [Fact]
        public void MarinesDonTheirMasksWhenAChemCloudComes()
        {
            int donned = MaskDon.Donned, on = Marines.MasksOn;
            Unit marine = Field.Spawn("MarineRifleman", new Vector3(0f, 0f, 0f), Team.Blue);
            Field.Battle(true);
            // The cloud is placed 2 m ahead of the marine's main rig and belongs to the Red team.
            // The battle has already started, so the marine reacts to the cloud.
            ChemCloud.Spawn(marine.data.mainRig.position + Vector3.forward * 2f, Team.Red, null);
            // 250 frames are 5 s at the 0.02 s step.
            Game.Frames(250);
            Assert.True(MaskDon.Donned > donned);
            Assert.True(Marines.MasksOn > on);
        }

        [Fact]
        public void ZombieBitesItsPreyToDeathAndEatsOnlyWhatItIsOn()
        {
            int risen = Zombie.Risen, bites = Zombie.Bites, eaten = Zombie.Eaten;
            Field.Spawn("Infected", new Vector3(0f, 0f, 0f), Team.Red);
            // unarmed priests: one within reach, held where it stands, and one 12 m off
            Unit near = Registry.VanillaUnit("UNIT_MEDIEVAL_PRIEST").Spawn(new Vector3(0.9f, 0f, 0f), Quaternion.identity, Team.Blue)[0].GetComponent<Unit>();
            Unit far = Registry.VanillaUnit("UNIT_MEDIEVAL_PRIEST").Spawn(new Vector3(0f, 0f, 12f), Quaternion.identity, Team.Blue)[0].GetComponent<Unit>();
            // Kinematic rigidbodies are not moved by forces or collisions, so the zombie cannot
            // push this priest out of reach.
            foreach (Rigidbody rb in near.GetComponentsInChildren<Rigidbody>()) rb.isKinematic = true;
            Fight(5f);
            Assert.True(Zombie.Risen > risen);
            Assert.True(near.data.Dead);
            Assert.True(Zombie.Bites > bites);
            // Exactly one eat is expected: the near priest.
            Assert.Equal(eaten + 1, Zombie.Eaten);
            // the next prey is killed by someone else while the zombie is on its way
            far.data.healthHandler.Die(null);
            // After this second (50 frames) Eaten must still be one up, so a body the zombie did
            // not kill is not eaten.
            Game.Frames(50);
            Assert.Equal(eaten + 1, Zombie.Eaten);
        }

        [Fact]
        public void InfantrySitInTheCoverOfAFriendlyFort()
        {
            int sits = Tactics.Sits;
            Field.Spawn("SandbagWall", new Vector3(0f, 0f, -20f), Team.Red);
            for (int i = 0; i < 3; i++) Field.Spawn("M4Rifleman", new Vector3(i * 1.5f - 1.5f, 0f, -22f), Team.Red);
            // the enemy is out of rifle range: the squad idles
            Dummy(new Vector3(0f, 0.5f, 50f));
            Fight(12f);
            Assert.True(Tactics.Sits > sits);
        }

        [Fact]
        public void OnlyABadlyHurtRiflemanFallsBackFromACloseEnemy()
        {
            int backs = Tactics.FallBacks;
            Field.Spawn("M4Rifleman", new Vector3(0f, 0f, 0f), Team.Red);
            Dummy(new Vector3(0f, 0.5f, 15f));
            Fight(3f);
            // At full health the rifleman must not fall back. Field.Open then clears the field,
            // but the static counter stays, so backs is still the baseline.
            Assert.Equal(backs, Tactics.FallBacks);
            Field.Open();
            Unit hurt = Field.Spawn("M4Rifleman", new Vector3(0f, 0f, 0f), Team.Red);
            // 30% of maximum health is the badly hurt case.
            hurt.data.health = hurt.data.maxHealth * 0.3f;
            Dummy(new Vector3(0f, 0.5f, 15f));
            Fight(3f);
            Assert.True(Tactics.FallBacks > backs);
        }

        [Fact]
        public void RiotPoliceHoldTheirShieldsFittedToTheHand()
        {
            int fitted = HeldFit.Fitted;
            Field.Spawn("RiotPolice", new Vector3(0f, 0f, 0f), Team.Red);
            Game.Frames(50);
            Assert.True(HeldFit.Fitted > fitted);
        }

        [Fact]
        public void NavalGunshipSpentOnAVehicleRearmsOnItsShip()
        {
            int rearms = HeliFlight.Rearms, built = NavalShip.Built;
            Field.Spawn("AH1Z", new Vector3(0f, 0f, -90f), Team.Red);
            // out of the tank gun's 140 m reach; it cannot die, so the whole load goes at it
            Field.Spawn("T72B3", new Vector3(0f, 0f, 80f), Team.Blue).data.healthHandler.SetInvulnerable(true);
            Fight(60f);
            Assert.True(NavalShip.Built > built);
            Assert.True(HeliFlight.Rearms > rearms);
        }

        [Fact]
        public void MaskDonnedOverAGrenadeThrowGivesTheHandAndGunBackAfterwards()
        {
            Unit u = Field.Spawn("ChemGroza", Vector3.zero, Team.Red);
            HoldingHandler hh = u.GetComponentInChildren<HoldingHandler>();
            // The left-hand joint's x motion and the right grip's position are saved before the
            // throw, so the last asserts can prove both come back after the mask interrupts it.
            ConfigurableJointMotion motion = hh.leftHandJoint.xMotion;
            Vector3 grip = hh.rightObject.holdableData.relativePosition;
            // Throw returns whether a throw began, and the test needs one in progress.
            Assert.True(ChemThrow.Throw(u, Content.Ord["ChemCanister"], null, 15f));
            Game.Frames(5);
            // Five frames into the throw, the mask is donned, so the two hand actions overlap.
            MaskDon.Don(u, null);
            // 150 frames (3 s) gives both actions time to finish before the hand must be free.
            Game.Frames(150);
            Assert.False(HandAction.Busy(u));
            Assert.Equal(motion, hh.leftHandJoint.xMotion);
            Assert.Equal(grip, hh.rightObject.holdableData.relativePosition);
        }

        [Fact]
        public void EmplacementWithoutATraverseNodeTurnsItsWholeBaseOntoATargetOffItsFacing()
        {
            Unit tripod = Field.Spawn("M240Tripod", Vector3.zero, Team.Red);
            EmplacementAim aim = tripod.GetComponentInChildren<EmplacementAim>();
            // as built when the gun part is missing: no traverse node, the base turns
            aim.pintle = null;
            Field.Spawn("M4Rifleman", new Vector3(-2f, 0f, -3f), Team.Red);
            Dummy(new Vector3(20f, 0.5f, 20f));
            Fight(14f);
            Vector3 f = aim.transform.forward;
            // The dummy is at (20, 20) from the tripod at the origin, so the bearing atan2(20, 20)
            // is 45°. The range allows 5° either way.
            Assert.InRange(Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg, 40f, 50f);
        }

        [Fact]
        public void EveryRoundOfAGuidedSalvoHomesOnTheTarget()
        {
            // the Javelin's config fired as a two-round salvo
            LauncherCfg cfg = Weapons.All["Javelin"].GetComponent<Launcher>().cfg;
            // No battle is started. The rounds come only from the direct Attack call below.
            Unit gunner = Field.Spawn("JavelinGunner", new Vector3(0f, 0f, -30f), Team.Red);
            Unit tank = Field.Spawn("T90M", new Vector3(0f, 0f, 30f), Team.Blue);
            // Salvo is set after the units are spawned and reset to 1 in the finally, whether or
            // not the attack throws.
            cfg.Salvo = 2;
            try
            {
                gunner.GetComponentInChildren<Launcher>().Attack(tank.data.mainRig.position, tank.data.mainRig, Vector3.zero, false);
                Game.Frames(20);
            }
            finally { cfg.Salvo = 1; }
            // Only live ordnance owned by this gunner is counted, so exactly two rounds must be in
            // flight after 20 frames, and each must have a target.
            var rounds = Ordnance.Live.FindAll(o => o.owner == gunner);
            Assert.Equal(2, rounds.Count);
            Assert.All(rounds, o => Assert.NotNull(o.target));
        }

        [Fact]
        public void OverflyMissileStrikesItsTargetOnce()
        {
            Unit gunner = Field.Spawn("UKNLAW", new Vector3(0f, 0f, -25f), Team.Red);
            Unit ifv = Field.Spawn("Warrior", new Vector3(0f, 0f, 25f), Team.Blue);
            int impacts = Ordnance.Impacts;
            // the NLAW overflies the hull and its ray meets the crew in the same frame
            gunner.GetComponentInChildren<Launcher>().Attack(ifv.data.mainRig.position, ifv.data.mainRig, Vector3.zero, false);
            Game.Frames(100);
            // Exactly one impact is expected even though the hull and the crew are both hit in one
            // frame.
            Assert.Equal(impacts + 1, Ordnance.Impacts);
        }

        [Fact]
        public void RiflemenBoardedInATruckDieWithIt()
        {
            Unit truck = Field.Spawn("FMTV", new Vector3(0f, 0f, -20f), Team.Red);
            // the blank hull's box is small: they stand at its centre, near the gun ring, so one
            // mans the gun and the other rides on a bench
            Unit[] squad = new Unit[2];
            for (int i = 0; i < 2; i++) squad[i] = Field.Spawn("M4Rifleman", new Vector3(0f, 0f, -20f), Team.Red);
            // out of its guns' reach, so nobody gets out
            Dummy(new Vector3(0f, 0.5f, 200f));
            Game.Frames(30);
            // The poses are sorted, so the check does not depend on which rifleman got which
            // place: "seat" sorts before "stand".
            Assert.Equal(new[] { "seat", "stand" }, squad.Select(u => u.GetComponent<SeatPose>().pose).OrderBy(p => p));
            Fight(1f);
            // The truck is killed directly. Ten frames later, both riders must be dead and no
            // longer have a SeatPose.
            truck.data.healthHandler.Die(null);
            Game.Frames(10);
            Assert.All(squad, u => Assert.True(u.data.Dead));
            Assert.All(squad, u => Assert.Null(u.GetComponent<SeatPose>()));
        }
    }
}
