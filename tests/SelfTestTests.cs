/*
 * Checks the built-in self test in two ways. One runs the game host with selftest.flag and reads
 * the report and screenshots it writes. The other calls SelfTest's private static Scenario and
 * SpawnOne by reflection to show that a blueprint key absent from Units.All is reported and
 * skipped rather than spawned.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using ModernWarfare;
using UnityEngine;
using Xunit;

namespace ModernWarfare.Tests
{
    public class SelfTestRunTests
    {
        [Fact]
        public void EmptyFlagRunsTheInfantryBattleWritesTheReportAndQuits()
        {
            string dir = HostRun.RunWith("selftest.flag", out string output);
            HostRun.QuitCleanly(dir, "selftest.flag", output);
            string report = File.ReadAllText(Path.Combine(dir, "selftest", "report.txt"));
            Assert.Contains("scenario: infantry", report);
            Assert.Contains("spawned 18 units", report);
            // Each listed time stamp must produce an alive-count line in the report.
            foreach (int t in new[] { 3, 7, 12, 18, 26, 36 }) Assert.Contains($"t={t} alive red=", report);
            // The report must list one line per team unit, 18 in all, matching "spawned 18 units".
            Assert.Equal(18, report.Split('\n').Count(l => l.Contains("  Red UNIT_MW_") || l.Contains("  Blue UNIT_MW_")));
            Assert.Contains("errors logged: 0", report);
            string shots = Path.Combine(dir, "selftest");
            foreach (string png in new[] { "00_placement.png", "01_t03.png", "06_t36.png" }) Assert.True(File.Exists(Path.Combine(shots, png)), png);
        }
    }

    [Collection("game")]
    public class SelfTestScenarioTests
    {
        /// <summary>
        /// Both methods are private statics, so they are found by reflection. GetMethod returns
        /// null if the name or binding does not match.
        /// </summary>
        static readonly MethodInfo Scenario = typeof(SelfTest).GetMethod("Scenario", BindingFlags.NonPublic | BindingFlags.Static);
        static readonly MethodInfo SpawnOne = typeof(SelfTest).GetMethod("SpawnOne", BindingFlags.NonPublic | BindingFlags.Static);

        [Fact]
        public void MissingUnitKeyIsReportedAndSkipped()
        {
            // The blueprint removed here is put back in the finally block even if an assertion
            // fails, because Units.All is shared by the other game tests.
            Units.All.Remove("T90M", out UnitBlueprint t90);
            try
            {
                // Reflection writes Scenario's out parameters back into this array, so the blue
                // placement list is read from the third slot after the call.
                object[] args = { "tanks", null, null };
                Scenario.Invoke(null, args);
                var blue = (List<KeyValuePair<UnitBlueprint, Vector3>>)args[2];
                // The missing key leaves a null blueprint in the list rather than dropping the
                // entry, so all 6 blue slots remain.
                Assert.Null(blue[0].Key);
                Assert.Equal(6, blue.Count);
                var spawned = new List<Unit>();
                // Only text appended after this length is searched, so earlier report lines cannot
                // satisfy the check.
                int from = SelfTest.Report.Length;
                SpawnOne.Invoke(null, new object[] { blue[0].Key, blue[0].Value, Team.Blue, spawned });
                Assert.Empty(spawned);
                Assert.Contains("missing blueprint", SelfTest.Report.ToString(from, SelfTest.Report.Length - from));
            }
            finally { Units.All["T90M"] = t90; }
        }
    }
}
