/*
 * Checks the state the game is in once the mod has loaded: load and build log lines, Harmony
 * patches owned by Plugin.GUID, the Runner object, factions, units and sounds in the content
 * database, localisation and the faction bar, and id allocation in Registry. It also covers mesh,
 * colour and collider helpers. HostRunTests instead launch the host with a flag file and read the
 * files it writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.Save;
using ModernWarfare;
using UnityEngine;
using Xunit;

namespace ModernWarfare.Tests
{
    [Collection("game")]
    public class StartTests
    {
        [Fact]
        public void LoadingAppliesEveryPatchSetAndCreatesTheRunner()
        {
            string log = Game.Log;
            Assert.Contains("Modern Warfare 1.0.0 loaded from " + Game.Folder, log);
            // Joins every error and warning line into one string and requires that none of them
            // mentions a patch.
            Assert.DoesNotContain("patch", log.Split('\n').Where(l => l.Contains("[Error") || l.Contains("[Warning")).Aggregate("", (a, l) => a + l));
            Assert.DoesNotContain("not found", log);
            // Keeps only methods patched under this plugin's id and names them Type.Method, so
            // each expected target can be matched by name.
            var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.GUID)).Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            foreach (string m in new[] { "Localizer.GetSinglePhrase", "TABSSave.GetFactionBar", "ProjectileHit.DoGameplayEffects", "HealthHandler.TakeDamage",
                                         "BrushBehaviourBase.CanPlace", "UnitPlacementBrush.Update", "Water.OnTriggerStay", "GooglyEye.Start", "RangeWeapon.Attack", "ProjectileHit.Hit" })
                Assert.Contains(m, patched);
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<Runner>());
        }

        [Fact]
        public void ContentBuildRegistersFactionsUnitsAndSounds()
        {
            Assert.True(Content.Built);
            string log = Game.Log;
            // The build summary must report a time in seconds and counts of units, weapons and
            // props.
            Assert.Matches(@"Modern Warfare content built in [0-9.]+s: \d+ units, \d+ weapons, \d+ props", log);
            Assert.DoesNotContain("failed", log);
            Assert.DoesNotContain(log.Split('\n'), l => l.StartsWith("[Error") || l.StartsWith("[Exception"));
            var ldb = DM.ContentDatabase.Instance().LandfallContentDatabase;
            var factions = R.Get<Dictionary<DatabaseID, Faction>>(ldb, "m_factions").Values.Select(f => f.Entity.Name).ToList();
            Assert.Contains("FACTION_MW_US", factions);
            Assert.Contains("FACTION_MW_RU", factions);
            // Single throws unless exactly one blueprint has this name, so a duplicate
            // registration fails the test.
            UnitBlueprint rifleman = ldb.GetUnitBlueprints().Single(b => b.Entity.Name == "UNIT_MW_M4RIFLEMAN");
            Assert.Same(Weapons.All["M4A1"], rifleman.RightWeapon);
            // Lookup by GUID and the loose-asset table must both return the same blueprint
            // instance, not a copy.
            Assert.Same(rifleman, ldb.GetUnitBlueprint(rifleman.Entity.GUID));
            var loose = R.Get<Dictionary<DatabaseID, UnityEngine.Object>>(DM.ContentDatabase.Instance().AssetLoader, "m_nonStreamableAssets");
            Assert.Same(rifleman, loose[rifleman.Entity.GUID]);
            Assert.Contains(Content.US, u => u == rifleman);
            Assert.NotNull(rifleman.Entity.SpriteIcon);
            var bank = ServiceLocator.GetService<SoundPlayer>().soundBank;
            Assert.Contains(bank.Categories, c => c.categoryName == "Modern Warfare" && c.soundEffects.Any(s => s.soundRef == "M4A1"));
        }

        [Fact]
        public void ShippedArtFolderLetsEveryBuilderRegister()
        {
            // The imported mesh count from the shipped art folder must be exactly 116.
            Assert.Matches(@"Imported assets: 116 meshes in .*arma", Game.Log);
            var factions = DM.ContentDatabase.Instance().GetFactionsOrderedByIndex().Select(f => f.Entity.Name).ToList();
            foreach (string f in new[] { "US", "RU", "FORT", "POLICE", "UK", "USMC" }) Assert.Contains("FACTION_MW_" + f, factions);
            foreach (string k in new[] { "UKRifleman", "MarineRifleman", "M2A2", "BTR82A", "M1A2SEPv3", "T90M", "T72B3", "ZSU234", "Challenger2", "Warrior",
                                         "FMTV", "Stryker", "MarineBoat", "LHD", "AH6", "MH6", "UH60", "AH64", "AH1Z", "A10", "MI8", "MI24", "SU25",
                                         "ApacheAH1", "WildcatAH1", "MerlinHC3", "UH1Y", "M240Gunner", "KordGunner", "SandbagWall", "CRAM", "M252Mortar",
                                         "BarracksUS", "TentUSMC", "PoliceOfficer", "RiotPolice", "ChemGroza", "SpetsnazVSS", "MXCAssaulter", "RPKGunner" })
                Assert.True(Units.All.ContainsKey(k), k);
        }

        [Fact]
        public void GameAnswersModNamesAndAppendsModFactionsToTheBarOnce()
        {
            Assert.Equal("M4A1 Rifleman", Localizer.GetSinglePhrase("UNIT_MW_M4RIFLEMAN", Localizer.Locale.en, true, ""));
            // A vanilla key must still resolve through the patched GetSinglePhrase.
            Assert.Equal("Deadeye", Localizer.GetSinglePhrase("UNIT_WESTERN_DEADEYE", Localizer.Locale.en, true, ""));
            Faction[] bar = new TABSSave().GetFactionBar();
            // Vanilla factions keep their place at the front of the bar.
            Assert.Equal("FACTION_WESTERN", bar[0].Entity.Name);
            var ours = bar.Where(f => f.Entity.Name.StartsWith("FACTION_MW_")).ToList();
            Assert.Equal(Registry.OurFactions.Count, ours.Count);
            // The mod factions form one block at the end, and their count equals
            // Registry.OurFactions.Count, so each was appended only once.
            Assert.Equal(ours, bar.Skip(bar.Length - ours.Count));
        }

        [Fact]
        public void IdsStepPastTakenNumbersAndRepeatKeysGetNewIds()
        {
            DatabaseID a = Registry.Id("test:same"), b = Registry.Id("test:same");
            Assert.NotEqual(a, b);
            // A repeated key gets the next number rather than reusing the old one. If a is 1000,
            // then b is 1001.
            Assert.Equal(a.m_ID + 1, b.m_ID);
            // an id already in a table is stepped past too
            DatabaseID c = Registry.Id("test:taken");
            // Occupies the number just after c in the prop table, so the next Id has to step past
            // it. If c is 1000, 1001 is taken and d becomes 1002.
            Registry.AddProp(new DatabaseID(-1, c.m_ID + 1), new GameObject("taken"));
            DatabaseID d = Registry.Id("test:taken");
            Assert.Equal(c.m_ID + 2, d.m_ID);
        }

        [Fact]
        public void FactionBarPostfixLeavesTheArrayAloneWhenNothingIsNew()
        {
            Faction[] bar = new TABSSave().GetFactionBar();
            var postfix = AccessTools.Method(typeof(Registry), "FactionBarPostfix");
            // The bar is passed in an args array so that any write the postfix makes to its
            // parameter would show up in args[0].
            object[] args = { bar };
            // The bar already holds every mod faction, so the postfix should leave the array
            // reference untouched.
            postfix.Invoke(null, args);
            Assert.Same(bar, args[0]);
        }

        [Fact]
        public void BootsFromAShoeWithCollidersAndALodGroupKeepOnlyItsMeshes()
        {
            // the game's shoe carries prop colliders and a LOD group
            GameObject shoe = Registry.VanillaProp("CP_Western_shoes001");
            // Adds a collider and an LOD group to the shared vanilla shoe. The finally block
            // removes them with DestroyImmediate, because Destroy would wait for the end of the
            // frame.
            Component[] extra = { shoe.GetComponentInChildren<MeshRenderer>(true).gameObject.AddComponent<BoxCollider>(), shoe.AddComponent<LODGroup>() };
            try
            {
                GameObject boots = Gear.Boots("boots_test", "Test Boots", Color.black);
                Assert.Empty(boots.GetComponentsInChildren<Collider>(true));
                Assert.True(boots.GetComponent<LODGroup>() == null);
                Assert.NotEmpty(boots.GetComponentsInChildren<MeshRenderer>(true));
            }
            finally { foreach (Component c in extra) UnityEngine.Object.DestroyImmediate(c); }
        }

        [Fact]
        public void AverageColourOfAnImportedTextureComesFromItsPixels()
        {
            // An 8 × 8 texture filled with one colour, so its average must equal that colour.
            var tex = new Texture2D(8, 8, TextureFormat.RGBA32, false);
            tex.SetPixels(Enumerable.Repeat(new Color(0.8f, 0.2f, 0.1f, 1f), 64).ToArray());
            string file = Path.Combine(AssetLib.Dir, "tex", "test_avg.png");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, tex.EncodeToPNG());
            try
            {
                Color avg = AssetLib.AvgColor("test_avg.png");
                // Two decimals allow for PNG's 8-bit channels. For example, 0.1 × 255 = 25.5 is
                // stored as 25 or 26, which reads back as about 0.098 or 0.102.
                Assert.Equal(0.8f, avg.r, 2);
                Assert.Equal(0.2f, avg.g, 2);
                Assert.Equal(0.1f, avg.b, 2);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void MeshColliderOfAnOffsetPartLiesOnTheDrawnPart()
        {
            var spec = new MachineSpec { Key = "test_offset", MeshCollider = true };
            // The part is offset by (0, 1, 3), so a collider built without that offset would sit
            // about 3.2 m away from it.
            spec.Meshes.Add(new MeshPart("w_m134door", "Body", false) { LocalPos = new Vector3(0f, 1f, 3f) });
            Transform hull = MachineKit.MakeBase(spec).transform.FindDeep("Base");
            MeshFilter body = hull.Find("Visual/Body").GetComponent<MeshFilter>();
            Vector3 drawn = body.transform.TransformPoint(body.sharedMesh.bounds.center);
            // The collider's world-space bounds centre must match the drawn mesh centre to within
            // 1 mm.
            Assert.True(Vector3.Distance(drawn, hull.GetComponent<MeshCollider>().bounds.center) < 1e-3f);
        }
    }

    public class HostRunTests
    {
        [Fact]
        public void DumpFlagWritesEverySectionDeletesTheFlagAndQuits()
        {
            string dir = HostRun.RunWith("dump.flag", out string output);
            HostRun.QuitCleanly(dir, "dump.flag", output);
            string dump = File.ReadAllText(Path.Combine(dir, "dump.txt"));
            // Each section header must appear on a line of its own.
            foreach (string s in new[] { "SCENES", "FACTIONS", "BLUEPRINTS", "UNIT BASES", "WEAPONS", "PROJECTILES", "COMBAT MOVES", "PROPS", "SOUNDBANK", "MAPS", "VOICES" })
                Assert.Contains("##### " + s + "\n", dump);
            Assert.Contains("BP 'UNIT_MW_M4RIFLEMAN'", dump);
            Assert.Contains("atkCurve=[", dump);
            // The dump must contain no " !! " marker anywhere.
            Assert.DoesNotContain(" !! ", dump);
        }

        [Fact]
        public void DevFlagWritesTheBodyDumpAndIcons()
        {
            // The host's output is discarded, and no clean-quit check is made for this flag.
            string dir = HostRun.RunWith("dev.flag", out _, 200);
            string dev = Path.Combine(dir, "dev");
            // An OBJ dump of the body must begin with a vertex line.
            Assert.StartsWith("v ", File.ReadAllText(Path.Combine(dev, "tabs_body.obj")));
            Assert.Contains("\"head\"", File.ReadAllText(Path.Combine(dev, "tabs_body.json")));
            Assert.True(File.Exists(Path.Combine(dev, "icon_u_M4Rifleman.png")));
            Assert.True(File.Exists(Path.Combine(dev, "icon_w_M4A1.png")));
        }
    }
}
