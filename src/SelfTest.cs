/*
 * Drives an unattended run of the game. A coroutine waits for the main menu, loads the simulation
 * day map in sandbox mode and spawns two teams from a named scenario. It then either photographs
 * each unit up close or starts the battle and films it from an orbiting camera. While Running is
 * true, Unity errors are counted and appended to the shared Report, along with timed lines of
 * counters read from other classes' static fields. At the end the report is written to the
 * selftest folder and the application quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ModernWarfare
{
    /// <summary>
    /// Harness the game into running itself, watching its own log for breakage, and
    /// filming the result.
    /// </summary>
    public static class SelfTest
    {
        /// <summary>
        /// Shared by Log and OnUnityLog, and nothing in this class clears it, so text from an
        /// earlier Run in the same session would stay at the top of the next report.
        /// </summary>
        public static readonly StringBuilder Report = new StringBuilder();
        /// <summary>
        /// Counts every error and exception seen while Running, including ones past the cap on
        /// written entries. Run does not reset it.
        /// </summary>
        static int errors;
        /// <summary>
        /// Gates OnUnityLog. Run sets it before subscribing and clears it just before the final
        /// wait and quit.
        /// </summary>
        public static bool Running;

        public static void Log(string s)
        {
            // Stamps each line with real time since startup, right-aligned to six characters with
            // one decimal, so 12.34 seconds prints as "[  12.3]".
            Report.AppendLine($"[{Time.realtimeSinceStartup,6:0.0}] {s}");
            Plugin.Log.LogInfo("[selftest] " + s);
        }

        // Hooked to Application.logMessageReceived, so every error the game logs while we
        // are running it shows up in the report.
        public static void OnUnityLog(string condition, string stack, LogType type)
        {
            // Log events arriving after Run clears the flag add nothing to the count or the
            // report.
            if (!Running) return;
            // Warnings, asserts and plain log messages are ignored; only errors and exceptions
            // count.
            if (type == LogType.Exception || type == LogType.Error)
            {
                errors++;
                // Only the first 59 are written (errors is already incremented, so the 60th gives
                // 60 and is skipped). Exceptions also carry their stack trace, with each line
                // indented by five spaces so it reads as part of the entry.
                if (errors < 60) Report.AppendLine($"  !! {type}: {condition}" + (type == LogType.Exception ? "\n     " + stack.Replace("\n", "\n     ") : ""));
            }
        }

        /// <summary>
        /// Runs as a coroutine, and every wait uses unscaled or realtime timing so game time scale
        /// cannot stretch the timeouts. The scenario name picks both the spawn layout and, later,
        /// the filming horizon and shot times.
        /// </summary>
        public static IEnumerator Run(string scenario, MonoBehaviour host)
        {
            Running = true;
            // Subscribed before any loading starts, so errors raised while the map loads are
            // counted too.
            Application.logMessageReceived += OnUnityLog;
            var folder = Path.Combine(Plugin.Folder, "selftest");
            Directory.CreateDirectory(folder);
            // Old screenshots are removed so the folder holds only this run's pictures; report.txt
            // is overwritten at the end.
            foreach (var f in Directory.GetFiles(folder, "*.png")) File.Delete(f);
            Log("scenario: " + scenario);

            // ---- wait for game data to load ----
            float t = 0f;
            // Waits until the active scene name starts with MainMenu, or until 60 s of unscaled
            // time have passed. Hitting the timeout does not stop the run; it simply carries on.
            while (!SceneManager.GetActiveScene().name.StartsWith("MainMenu") && t < 60f) { t += Time.unscaledDeltaTime; yield return null; }
            yield return new WaitForSecondsRealtime(2f);

            var gms = ServiceLocator.GetService<GameModeService>();
            // Sandbox mode is selected before the map load below.
            gms.SetGameMode<SandboxGameMode>();
            var maps = DM.ContentDatabase.Instance().GetAllMapAssetsOrdered();
            // Picks the map by its entity name. If none matches, map is null, the log shows
            // "null", and the value is still handed to LoadMap.
            var map = maps.FirstOrDefault(m => m != null && m.Entity.Name == "MAP_SIMULATION_DAY");
            Log("loading map " + (map != null ? map.MapName : "null"));
            TABSSceneManager.LoadMap(map, false);
            t = 0f;
            // Waits for a scene whose name contains Simulation and that is no longer loading,
            // capped at 90 s. The next log line records the state actually reached.
            while ((!SceneManager.GetActiveScene().name.Contains("Simulation") || TABSSceneManager.IsLoading) && t < 90f) { t += Time.unscaledDeltaTime; yield return null; }
            Log("scene: " + SceneManager.GetActiveScene().name + " loading=" + TABSSceneManager.IsLoading);
            yield return new WaitForSecondsRealtime(4f);

            var ss = ServiceLocator.GetService<GameStateManager>();
            // ss may be null. In that case the battle state is never entered, but filming still
            // runs for the full horizon.
            Log("game state: " + (ss != null ? ss.GameState.ToString() : "null"));
            var spawned = new List<Unit>();
            // Red entries are spawned before blue, so spawned lists red units first. Entries that
            // fail to spawn are logged and left out, so the count can be lower than the layout.
            Scenario(scenario, out var red, out var blue);
            foreach (var kv in red) SpawnOne(kv.Key, kv.Value, Team.Red, spawned);
            foreach (var kv in blue) SpawnOne(kv.Key, kv.Value, Team.Blue, spawned);
            Log($"spawned {spawned.Count} units");
            yield return new WaitForSecondsRealtime(1.5f);

            var cam = Camera.main;
            CameraRig rig = null;
            // Disabled right after it is added. Later code only moves it through Set. With no main
            // camera, rig stays null: every camera move is skipped, but screenshots are still
            // taken.
            if (cam != null) { rig = cam.gameObject.AddComponent<CameraRig>(); rig.Disable(); }
            Vector3 centre = Vector3.zero;
            // The start centre is the mean spawn position. For example, units at x = -20 and x =
            // 20 give x = 0. It also anchors the flung check at the end.
            foreach (var u in spawned) if (u != null) centre += Targets.Pos(u);
            if (spawned.Count > 0) centre /= spawned.Count;
            Log("battle centre " + centre.ToString("F1"));

            // Close gallery of every custom unit: a turnaround from both sides, framed
            // by its own size so nothing is cut off.
            if (scenario.StartsWith("gallery")) { yield return Gallery(spawned, rig, folder); }
            else
            {
                // Placement view from 26 m to the left, 16 m up and 20 m behind the centre, aimed
                // 1.5 m above it.
                if (rig != null) rig.Set(centre + new Vector3(-26f, 16f, -20f), centre + Vector3.up * 1.5f);
                yield return new WaitForSecondsRealtime(0.5f);
                ScreenCapture.CaptureScreenshot(Path.Combine(folder, "00_placement.png"));
                yield return new WaitForSecondsRealtime(0.5f);

                // ---- run the battle, filming ----
                if (ss != null) ss.EnterBattleState();
                // Logged whether or not the battle state was actually entered.
                Log("battle started");
                float dur = 0f;
                int shot = 1;
                float[] shotTimes = { 3f, 7f, 12f, 18f, 26f, 36f };
                // The horizon is 150 s for support and marines, 60 s for air, tanks and helis, and
                // 42 s otherwise. Each shotTimes list must end below its horizon or its last shot
                // never fires: 36 < 42, 145 < 150, 52 < 60.
                float horizon = scenario == "support" || scenario == "marines" ? 150f : scenario == "air" || scenario == "tanks" || scenario == "helis" ? 60f : 42f;
                // Air and tanks keep the default six times, so their last shot falls at 36 s while
                // the fight runs on to 60 s.
                if (scenario == "support" || scenario == "marines") shotTimes = new float[] { 4f, 12f, 22f, 35f, 50f, 70f, 95f, 120f, 145f };
                if (scenario == "helis") shotTimes = new float[] { 3f, 9f, 16f, 24f, 32f, 42f, 52f };
                // dur grows by unscaled frame time, so the horizon and the shot times are real
                // seconds.
                while (dur < horizon)
                {
                    dur += Time.unscaledDeltaTime;
                    // Keep refollowing the survivors.
                    if (rig != null)
                    {
                        Vector3 c = Vector3.zero;
                        int n = 0;
                        // Only living units are averaged. The centre eases toward their mean at
                        // half the gap per second, so at 60 fps each frame closes about 0.83% of
                        // the gap. If nobody is alive, the centre stays put.
                        foreach (var u in spawned) if (Targets.Alive(u)) { c += Targets.Pos(u); n++; }
                        if (n > 0) centre = Vector3.Lerp(centre, c / n, Time.unscaledDeltaTime * 0.5f);
                        // The camera orbits at 0.08 rad per second on a 30 m radius, 17 m up, so a
                        // full circle takes about 78.5 s and the shorter horizons see only part of
                        // one.
                        float ang = dur * 0.08f;
                        rig.Set(centre + new Vector3(Mathf.Cos(ang) * -30f, 17f, Mathf.Sin(ang) * -30f), centre + Vector3.up * 2f);
                    }
                    // Shot starts at 1, so shotTimes[shot - 1] is the next pending time. Once
                    // every time has passed, the bound check stops the shots while the fight runs
                    // on to the horizon. At most one screenshot fires per frame, so a frame that
                    // jumps past two times catches up on the next frame.
                    if (shot - 1 < shotTimes.Length && dur > shotTimes[shot - 1])
                    {
                        // The file name pairs the shot number with whole seconds elapsed; shot 3
                        // taken at 12.4 s is written as 03_t12.png.
                        ScreenCapture.CaptureScreenshot(Path.Combine(folder, $"{shot:00}_t{(int)dur:00}.png"));
                        // These counters come from other classes' static fields and are read as
                        // they stand, so their values build up over the run rather than per
                        // interval.
                        Log($"t={dur:0} alive red={spawned.Count(u => u != null && u.Team == Team.Red && Targets.Alive(u))} blue={spawned.Count(u => u != null && u.Team == Team.Blue && Targets.Alive(u))} | bullets={ArmorSystem.BulletsSeen} stopped={ArmorSystem.Stopped} pen={ArmorSystem.Penetrated} cracked={ArmorSystem.PlatesCracked} | ord fired={Ordnance.Fired} hits={Ordnance.Impacts} decoys={Ordnance.Decoys} | launched={Launcher.TotalLaunched} | clonefix restored={CloneFix.Restored} missed={CloneFix.Missed}");
                        Log($"      helis: drops={HeliFlight.Drops} crashes={HeliFlight.Crashes} | tripods set up={SetupGun.Deployed} | bipod deploys={Bipod.Deploys}");
                        Log($"      ifv: dismounted={IFV.Dismounted} shells={IFV.Shells} | cases={Casings.Ejected} | chem clouds={ChemCloud.Clouds} sick={ChemCloud.Sickened} turned={ChemCloud.Turned} | missiles off rails={HeliFlight.MissilesHidden} | shields fitted={HeldFit.Fitted}");
                        Log($"      a10: runs={JetStrike.Runs} bombs={JetStrike.Bombs} shot={JetStrike.Shot} chaff={JetStrike.Chaff} | heli rearms={HeliFlight.Rearms} ships={NavalShip.Built} | barracks spawned={BarracksSpawner.Spawned} | tank smoke={IFV.Smokes} | atgm lost lock={Ordnance.LostLock} | doorgun blocked={DoorGun.Blocked} | placement fix={PlacementFix.Allowed}");
                        Log($"      squads: huddles={Tactics.Huddles} rear guards={Tactics.RearGuards} fall backs={Tactics.FallBacks} regroups={Tactics.Regroups} | arma gun sounds={Sounds.ArmaGuns} tracers={Tracers.Attached}");
                        Log($"      navy: lhd waves={AmphibShip.Waves} boats={AmphibShip.Boats} venoms={AmphibShip.Helis} | boats beached={BoatDrive.Beached} marines landed={BoatDrive.Landed} | masks on={Marines.MasksOn} | jet rockets={JetStrike.Rockets} | water scans={Water.Scans} | boarded={IFV.Boarded} snapped={SeatPose.Snapped}");
                        Log($"      anims: hand actions={HandAction.Actions} chem throws={ChemThrow.Throws} masks donned={MaskDon.Donned} posed aiming={SeatPose.Aiming} eyes hidden={MaskEyes.Hidden}");
                        Log($"      zombies: risen={Zombie.Risen} bites={Zombie.Bites} eaten={Zombie.Eaten}");
                        Log($"      discipline: held (friendly)={FireDiscipline.HeldFriendly} held (vehicle)={FireDiscipline.HeldVehicle} side steps={FireDiscipline.Steps} | guns unbugged={Tactics.GunsUnbugged} | sat in cover={Tactics.Sits} rifles resting={SeatPose.Resting} | seats lowered={MachineKit.Lowered}");
                        foreach (var u in spawned)
                        {
                            // Only units carrying a HeliFlight component get a per-shot line of
                            // position, health and death state.
                            if (u == null || u.GetComponentInChildren<HeliFlight>() == null || u.data == null || u.data.mainRig == null) continue;
                            Log($"      {(u.unitBlueprint != null ? u.unitBlueprint.Name : u.name)} pos={u.data.mainRig.position.ToString("F1")} hp={u.data.health:0} dead={u.data.Dead}");
                        }
                        shot++;
                    }
                    yield return null;
                }
                // Final roster for every spawned unit. hp prints -1/-1 when the unit has no data;
                // body armour stats and the hull's ToString are appended when those components
                // exist.
                foreach (var u in spawned)
                {
                    if (u == null) continue;
                    string extra = "";
                    var body = u.GetComponentInChildren<BodyArmor>();
                    if (body != null) extra = $" armour stops={body.stops} helmetStops={body.helmetStops} pens={body.pens} plateHP={body.plateHP:0}";
                    var hull = u.GetComponentInChildren<ArmoredHull>();
                    if (hull != null) extra += " hull:" + hull;
                    Log($"  {u.Team} {(u.unitBlueprint != null ? u.unitBlueprint.Name : u.name)} alive={Targets.Alive(u)} hp={(u.data != null ? u.data.health : -1f):0}/{(u.data != null ? u.data.maxHealth : -1f):0}{extra}");
                }
                // Checks every unit Targets.Units returns, not just the spawned ones, and skips
                // air units. A unit is flung when it is more than 140 m from the final centre
                // horizontally, or more than 30 m above or below it. For example, a unit at (150,
                // 0, 0) against a centre at the origin counts. Only the first eight are named, but
                // all are counted.
                int flung = 0;
                foreach (var u in Targets.Units())
                {
                    if (u == null || u.data == null || u.data.mainRig == null || Targets.IsAir(u)) continue;
                    var p = u.data.mainRig.position;
                    if (new Vector2(p.x - centre.x, p.z - centre.z).magnitude > 140f || p.y > centre.y + 30f || p.y < centre.y - 30f)
                    {
                        flung++;
                        if (flung <= 8) Log("  FLUNG " + (u.unitBlueprint != null ? u.unitBlueprint.Name : u.name) + " at " + p.ToString("F0"));
                    }
                }
                Log("  units flung off the field: " + flung);
                foreach (var ifv in UnityEngine.Object.FindObjectsOfType<IFV>())
                {
                    var ang = ifv.transform.rotation.eulerAngles;
                    // DeltaAngle maps the 0 to 360 Euler values into -180 to 180, so an Euler x of
                    // 350 logs as a pitch of -10.0.
                    Log($"  ifv {ifv.transform.root.name} pitch={Mathf.DeltaAngle(0f, ang.x):0.0} roll={Mathf.DeltaAngle(0f, ang.z):0.0}");
                }
            }
            // Reached by both the gallery and battle paths, so every run ends with the error
            // total, the report file and a quit.
            Log("errors logged: " + errors);
            File.WriteAllText(Path.Combine(folder, "report.txt"), Report.ToString());
            // Cleared before the final one-second wait, so errors raised while the game shuts down
            // are not counted.
            Running = false;
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }

        // ------------------------------------------------------------------
        // Close pictures of each unit: a turnaround from both sides, framed to its own
        // size so tanks, helicopters and jets all come out whole.
        static IEnumerator Gallery(List<Unit> spawned, CameraRig rig, string dir)
        {
            // Counts only non-null units, so the gallery file numbers have no gaps.
            int i = 0;
            foreach (var u in spawned)
            {
                if (u == null) continue;
                var at = Targets.Pos(u);
                float size = 1f;
                var hull = u.GetComponentInChildren<ArmoredHull>();
                // Framing scale: 1 for units without an ArmoredHull, 5 for hulled ground units and
                // 9 for aircraft. At size 5 the first camera sits at offset (11, 6, 16), aimed 1.5
                // m above the unit.
                if (hull != null) size = hull.IsAircraft ? 9f : 5f;
                string nm = u.unitBlueprint != null ? u.unitBlueprint.Name : u.name;
                // First view is from the front right and above; the second (below) is from the
                // back left, so together they form the turnaround.
                if (rig != null) rig.Set(at + new Vector3(2.2f, 1.2f, 3.2f) * size, at + Vector3.up * 0.3f * size);
                // Gives the camera move time to take effect before capturing, and 0.4 s after it
                // before moving again.
                yield return new WaitForSecondsRealtime(0.6f);
                ScreenCapture.CaptureScreenshot(Path.Combine(dir, $"g{i:00}a_{Clean(nm)}.png"));
                yield return new WaitForSecondsRealtime(0.4f);
                if (rig != null) rig.Set(at + new Vector3(-2.6f, 1.0f, -2.2f) * size, at + Vector3.up * 0.3f * size);
                yield return new WaitForSecondsRealtime(0.6f);
                ScreenCapture.CaptureScreenshot(Path.Combine(dir, $"g{i:00}b_{Clean(nm)}.png"));
                yield return new WaitForSecondsRealtime(0.4f);
                i++;
            }
        }

        static string Clean(string s)
        {
            // Each character that is invalid in file names is replaced, then spaces too, so "Riot
            // Police" becomes "Riot_Police".
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s.Replace(' ', '_');
        }

        // ------------------------------------------------------------------
        static void SpawnOne(UnitBlueprint b, Vector3 pos, Team team, List<Unit> outList)
        {
            // This is how a missing key from U shows up; the entry is skipped and the rest of the
            // layout still spawns.
            if (b == null) { Log("missing blueprint"); return; }
            try
            {
                // Red faces +z and blue faces -z. Most scenarios put red at negative z and blue at
                // positive z, so the two sides face each other.
                var rot = Quaternion.LookRotation(team == Team.Red ? Vector3.forward : Vector3.back);
                var go = b.Spawn(pos, rot, team, 1f, null);
                // Spawn returns an array, and only the first object's Unit is kept.
                var u = go != null && go.Length > 0 && go[0] != null ? go[0].GetComponent<Unit>() : null;
                if (u != null) outList.Add(u);
                else Log("spawn returned no unit for " + b.Name);
            }
            catch (Exception e) { Log("spawn failed " + b.Name + ": " + e); }
        }

        static UnitBlueprint U(string key)
        {
            // Returns null for an unknown key; Line still adds those entries, and SpawnOne logs
            // them as missing.
            if (!Units.All.TryGetValue(key, out var b)) return null;
            return b;
        }

        static UnitBlueprint V(string name) => Registry.VanillaUnit(name);

        /// <summary>
        /// Places count copies in a row along x at a fixed z, 0.5 m up. For example, count 3 from
        /// x0 -4 with spacing 4 gives x = -4, 0 and 4. Single units pass spacing 0.
        /// </summary>
        static void Line(List<KeyValuePair<UnitBlueprint, Vector3>> l, UnitBlueprint b, int count, float z, float x0, float spacing)
        {
            for (int i = 0; i < count; i++) l.Add(new KeyValuePair<UnitBlueprint, Vector3>(b, new Vector3(x0 + i * spacing, 0.5f, z)));
        }

        /// <summary>
        /// Names are matched exactly, and any unmatched name falls through to the default layout at
        /// the end. Run tests for the gallery path with StartsWith, so gallery2 is filmed as a
        /// gallery as well.
        /// </summary>
        static void Scenario(string name, out List<KeyValuePair<UnitBlueprint, Vector3>> red, out List<KeyValuePair<UnitBlueprint, Vector3>> blue)
        {
            red = new List<KeyValuePair<UnitBlueprint, Vector3>>();
            blue = new List<KeyValuePair<UnitBlueprint, Vector3>>();
            if (name == "gallery")
            {
                int i = 0;
                foreach (var u in Registry.OurUnits)
                {
                    // All units go on the red side in rows of eight, 6 m apart, with rows 12 m
                    // apart. Unit 9 lands at x = -15, z = 0.
                    red.Add(new KeyValuePair<UnitBlueprint, Vector3>(u, new Vector3((i % 8) * 6f - 21f, 0.5f, (i / 8) * 12f - 12f)));
                    i++;
                }
                return;
            }
            if (name == "gallery2")
            {
                string[] keys = { "RiotPolice", "SWATShield", "BlitzShield", "PoliceOfficer", "UKOfficer", "SpetsnazVSS",
                    "ChemGroza", "ChemBizon", "Infected", "ExoProto", "UKRifleman", "UKGPMG", "T72B3", "T90M", "Challenger2", "Warrior", "WildcatAH1" };
                int i = 0;
                foreach (var k in keys)
                {
                    var b = U(k);
                    // Missing keys do not advance i, so the grid stays compact. Rows hold six
                    // units 14 m apart, with rows 18 m apart; entry 7 lands at x = -21, z = 0.
                    if (b == null) { Log("gallery2: missing " + k); continue; }
                    red.Add(new KeyValuePair<UnitBlueprint, Vector3>(b, new Vector3((i % 6) * 14f - 35f, 0.5f, (i / 6) * 18f - 18f)));
                    i++;
                }
                return;
            }
            if (name == "dismount")
            {
                Line(red, U("Warrior"), 1, -46f, -12f, 0f);
                Line(red, U("M2A2"), 1, -46f, 12f, 0f);
                Line(red, U("UKRifleman"), 3, -30f, -4f, 4f);
                Line(blue, U("BTR82A"), 1, 46f, 0f, 0f);
                Line(blue, U("AKRifleman"), 3, 30f, -4f, 4f);
                return;
            }
            if (name == "support")
            {
                Line(red, U("A10"), 1, 30f, 0f, 0f);
                Line(red, U("AH1Z"), 1, -50f, -10f, 0f);
                Line(red, U("AH64"), 1, -50f, 12f, 0f);
                Line(red, U("BarracksUS"), 1, -40f, 0f, 0f);
                Line(red, U("M4Rifleman"), 3, -30f, -4f, 4f);
                Line(blue, U("ZSU234"), 1, 34f, -8f, 0f);
                Line(blue, U("IglaGunner"), 2, 32f, 6f, 6f);
                Line(blue, U("T72B3"), 1, 40f, 10f, 0f);
                Line(blue, U("AKRifleman"), 4, 28f, -6f, 4f);
                return;
            }
            if (name == "marines")
            {
                // The LHD starts 150 m behind red's line, far from the other units.
                Line(red, U("LHD"), 1, -150f, 0f, 0f);
                Line(red, U("MarineBoat"), 1, -40f, 14f, 0f);
                Line(red, U("TentUSMC"), 1, -45f, -14f, 0f);
                Line(red, U("MarineRifleman"), 3, -30f, -6f, 4f);
                Line(red, U("MarineIAR"), 1, -32f, 6f, 0f);
                Line(red, U("A10"), 1, 30f, 6f, 0f);
                // This blue unit is placed at z = -30, on red's side of the field.
                Line(blue, U("SU25"), 1, -30f, -6f, 0f);
                Line(blue, U("ChemGroza"), 3, 22f, -6f, 6f);
                Line(blue, U("TentRU"), 1, 45f, 14f, 0f);
                Line(blue, U("AKRifleman"), 3, 28f, 2f, 4f);
                return;
            }
            if (name == "chem")
            {
                Line(red, U("ChemGroza"), 3, 18f, -6f, 6f);
                Line(red, U("ChemBizon"), 2, 20f, -3f, 6f);
                Line(red, U("SpetsnazVSSAssault"), 1, 22f, 0f, 0f);
                Line(blue, U("M4Rifleman"), 6, -16f, -10f, 4f);
                Line(blue, U("ExoProto"), 1, -22f, 0f, 0f);
                Line(blue, U("PoliceOfficer"), 2, -18f, 8f, 4f);
                return;
            }
            if (name == "infantry")
            {
                Line(red, U("M4Rifleman"), 3, -22f, -6f, 3f);
                Line(red, U("SpecOps"), 2, -24f, -2f, 3f);
                Line(red, U("M249Gunner"), 2, -26f, -4f, 4f);
                Line(red, U("Marksman"), 1, -28f, 0f, 3f);
                Line(red, U("M4Grenadier"), 1, -24f, 6f, 3f);
                Line(blue, U("AKRifleman"), 3, 22f, -6f, 3f);
                Line(blue, U("Spetsnaz"), 2, 24f, -2f, 3f);
                Line(blue, U("PKMGunner"), 1, 26f, -4f, 4f);
                Line(blue, U("PKPGunner"), 1, 26f, 2f, 4f);
                Line(blue, U("SVDMarksman"), 1, 28f, 0f, 3f);
                Line(blue, U("AKGrenadier"), 1, 24f, 6f, 3f);
                return;
            }
            if (name == "helis")
            {
                Line(red, U("AH6"), 1, -60f, -20f, 0f);
                Line(red, U("MH6"), 1, -62f, 0f, 0f);
                Line(red, U("UH60"), 1, -66f, 22f, 0f);
                Line(red, U("M4Rifleman"), 3, -40f, -6f, 6f);
                Line(red, U("SandbagWall"), 1, -36f, 0f, 0f);
                Line(blue, U("MI8"), 1, 66f, 0f, 0f);
                Line(blue, U("AKRifleman"), 5, 30f, -12f, 6f);
                Line(blue, U("PKMGunner"), 1, 32f, 6f, 0f);
                Line(blue, U("IglaGunner"), 1, 36f, 0f, 0f);
                return;
            }
            if (name == "statics")
            {
                Line(red, U("M240Gunner"), 2, -34f, -6f, 12f);
                Line(red, U("M249Gunner"), 1, -32f, 0f, 0f);
                Line(red, U("Sniper50"), 1, -40f, 4f, 0f);
                Line(red, U("SandbagWall"), 2, -30f, -5f, 10f);
                Line(red, U("Watchtower"), 1, -44f, -14f, 0f);
                Line(blue, U("KordGunner"), 2, 34f, -6f, 12f);
                Line(blue, U("AKRifleman"), 4, 28f, -9f, 6f);
                Line(blue, U("ConcreteWall"), 1, 26f, 8f, 0f);
                return;
            }
            if (name == "launchers")
            {
                Line(red, U("JavelinGunner"), 2, -32f, -6f, 12f);
                Line(red, U("StingerGunner"), 1, -32f, 0f, 3f);
                Line(red, U("M4Grenadier"), 1, -28f, 4f, 3f);
                Line(red, U("M4Rifleman"), 2, -26f, -3f, 6f);
                Line(blue, U("RPGGunner"), 2, 30f, -6f, 12f);
                Line(blue, U("IglaGunner"), 1, 32f, 0f, 3f);
                Line(blue, U("AKGrenadier"), 1, 28f, 4f, 3f);
                Line(blue, U("AKRifleman"), 2, 26f, -3f, 6f);
                return;
            }
            if (name == "vsvanilla")
            {
                Line(red, U("M249Gunner"), 2, -20f, -3f, 6f);
                Line(red, U("M4Rifleman"), 2, -22f, -3f, 6f);
                // Vanilla units come through V by their game names, so this scenario pits custom
                // red units against stock blue ones.
                Line(blue, V("UNIT_MEDIEVAL_KNIGHT"), 8, 15f, -10f, 3f);
                Line(blue, V("UNIT_MEDIEVAL_ARCHER"), 6, 22f, -8f, 3f);
                return;
            }
            if (name == "tanks")
            {
                Line(red, U("M1A2SEPv3"), 1, -40f, 0f, 0f);
                Line(red, U("JavelinGunner"), 2, -30f, -12f, 24f);
                Line(red, U("M4Rifleman"), 3, -30f, -6f, 4f);
                Line(blue, U("T90M"), 1, 40f, 0f, 0f);
                Line(blue, U("RPGGunner"), 2, 30f, -12f, 24f);
                Line(blue, U("AKRifleman"), 3, 30f, -6f, 4f);
                return;
            }
            if (name == "air")
            {
                Line(red, U("A10"), 1, -60f, -10f, 0f);
                Line(red, U("AH64"), 1, -45f, 10f, 0f);
                Line(red, U("StingerGunner"), 2, -25f, -4f, 8f);
                Line(red, U("M4Rifleman"), 3, -25f, -6f, 4f);
                Line(blue, U("SU25"), 1, 60f, 10f, 0f);
                Line(blue, U("MI24"), 1, 45f, -10f, 0f);
                Line(blue, U("IglaGunner"), 2, 25f, -4f, 8f);
                Line(blue, U("AKRifleman"), 3, 25f, -6f, 4f);
                return;
            }
            // default: one of each
            int j = 0;
            // Default layout: one of each listed unit, in rows of six 5 m apart. Red rows start at
            // z = -25 and step 6 m further back per row, so entry 7 sits at x = -7, z = -31. Blue
            // mirrors this at positive z.
            foreach (var b in Content.US) { red.Add(new KeyValuePair<UnitBlueprint, Vector3>(b, new Vector3((j % 6) * 5f - 12f, 0.5f, -25f - (j / 6) * 6f))); j++; }
            j = 0;
            foreach (var b in Content.RU) { blue.Add(new KeyValuePair<UnitBlueprint, Vector3>(b, new Vector3((j % 6) * 5f - 12f, 0.5f, 25f + (j / 6) * 6f))); j++; }
        }
    }
}
