/*
 * Runs the mapping verification wizard end to end. A background task plays the operator, pressing
 * dialog buttons through Answer and Controls from CalibrateMappingTests, while the test thread
 * clicks the component that opens the wizard. Live runs talk to a ServoBusStandIn process, and an
 * oracle run compares the controller values shown with the mapping's own ToFirmware output. Each
 * finished run must leave a verification record in a copy of the config inside the user registry,
 * and the bundled file must stay without one. Further tests check seeded pose generation and
 * appending records to a YAML file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Beltelor.Core.Calibration;
using Beltelor.Core.Configs;
using Beltelor.Core.Models;
using Beltelor.Grasshopper.Components;
using Beltelor.Grasshopper.Dialogs;
using Eto.Forms;
using Grasshopper.Kernel.Special;
using Xunit;
using static Beltelor.Tests.CalibrateMappingTests;
using static Beltelor.Tests.GhTestHost;

namespace Beltelor.Tests
{
    /// <summary>
    /// Joins the 'UI queue' collection, so its tests run one at a time and never alongside
    /// SerialTests.
    /// </summary>
    [Collection("UI queue")]
    public class VerifyMappingTests
    {
        /// <summary>
        /// Folder of the test assembly; the bundled configs are read from it, and it is also passed
        /// as the directory for loading.
        /// </summary>
        static readonly string Gha = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Bundled = Path.Combine(Gha, "Configs", "robots", "roarm-m2.yaml");
        const string MappingId = "vendor-urdf-to-esp32";

        /// <summary>
        /// Reads the wizard's private _poses list by reflection, so the field name must match the
        /// dialog's.
        /// </summary>
        static List<double[]> Poses(Dialog wizard) => (List<double[]>)typeof(VerificationWizardDialog)
            .GetField("_poses", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(wizard);

        /// <summary>
        /// Last record of the named mapping; Single throws if that id is missing or repeated.
        /// </summary>
        static VerificationRecordConfig LastRecord(string path) =>
            RobotConfigLoader.LoadRaw(path).JointMappings.Single(m => m.Id == MappingId).Verifications.Last();

        /// <summary>The operator of a live run: Start, wait until the run is over (Stop disabled again), Close.</summary>
        static bool RunLive()
        {
            // Returns false at once if Answer fails for Start.
            if (!Answer("Start")) return false;
            var clock = Stopwatch.StartNew();
            bool over = false;
            // Waits at most 30 s; Close is still attempted after a timeout.
            while (!over && clock.ElapsedMilliseconds < 30000)
            {
                Thread.Sleep(50);
                // The buttons are read on the UI thread through Invoke, and the run counts as over
                // once a '■ Stop' button is shown disabled.
                Application.Instance.Invoke(() => over = Dialog.OpenDialogs.SelectMany(Controls).OfType<Button>()
                    .Any(b => b.Text == "■ Stop" && !b.Enabled));
            }
            return Answer("Close");
        }

        [Fact]
        public void LiveReadbackOnTheRoarmPassesAndPxJointMapShowsTheBundledMappingVerified()
        {
            RegistryTests.UseTempUserRegistry();
            using var bus = new ServoBusStandIn("--roarm");
            var host = new GhTestHost();
            var verify = host.Add<VerifyMappingComponent>();
            Set(verify, "configPath", Bundled);
            Set(verify, "comPort", bus.Port);
            Set(verify, "poseCount", 3);
            host.Solve();
            // Verifying the bundled file writes its record into a copy of the same name in the
            // user registry, and the component then reports that copy as its configPath.
            string copy = Path.Combine(CalibrationYamlWriter.UserRegistryDirectory, "roarm-m2.yaml");
            try
            {
                // The operator task starts before Click, so it can press the wizard's buttons
                // while the test thread is inside Click.
                var run = Task.Run(RunLive);
                Click(verify);
                Assert.True(run.Result);
                Assert.Equal(copy, Item<string>(verify, "configPath"));
                Assert.StartsWith("Live verification PASSED: 3 poses", Item<string>(verify, "status"));
                // The bundled file itself gains no record.
                Assert.DoesNotContain("verifications", File.ReadAllText(Bundled));
                // Three poses give one passing live-readback record with three poses tested.
                Assert.Equal(("live-readback", "pass", 3), (LastRecord(copy).Method, LastRecord(copy).Result, LastRecord(copy).PosesTested));

                var jointMap = host.Add<JointMappingComponent>();
                // The config input is fed by a value list; picking the bundled robot's entry makes
                // the component show the mapping with its new verified state.
                var list = (GH_ValueList)In(jointMap, "config").Sources.Single();
                list.SelectItem(list.ListItems.FindIndex(i => i.Name.StartsWith("Waveshare RoArm-M2-S")));
                host.Solve();
                Assert.Equal("vendor-urdf-to-esp32 · Based on manufacturer standard · live-verified", jointMap.Message);
            }
            finally { File.Delete(copy); }
        }

        [Fact]
        public void LiveReadbackOnTheFeetechBusFailsWithTheHandTurnedTheWrongWay()
        {
            RegistryTests.UseTempUserRegistry();
            using var bus = new ServoBusStandIn();
            // The hand's sign flipped: its firmware targets lie past the servo's range (±π), so the pose reads back wrong.
            string flipped = Path.Combine(Path.GetTempPath(), "beltelor-flipped-" + Guid.NewGuid().ToString("N") + ".yaml");
            // Renames the robot id so it does not clash with the bundled one, and appends an
            // override scaling source joint 3 by -1.
            File.WriteAllText(flipped, File.ReadAllText(Bundled).Replace("id: roarm-m2\n", "id: roarm-m2-flipped\n") +
                "    entry_overrides:\n      - { source_index: 3, scale: -1.0 }\n");
            var host = new GhTestHost();
            var verify = host.Add<VerifyMappingComponent>();
            Set(verify, "configPath", flipped);
            Set(verify, "comPort", bus.Port);
            // Protocol 0 is used with the default bus process, not JSON lines.
            Set(verify, "protocol", 0);
            Set(verify, "poseCount", 1);
            host.Solve();
            try
            {
                var run = Task.Run(RunLive);
                Click(verify);
                Assert.True(run.Result);
                Assert.StartsWith("Live verification FAILED: 1 poses", Item<string>(verify, "status"));
                // The record goes into whichever registry copy the component reports.
                var record = LastRecord(Item<string>(verify, "configPath"));
                Assert.Equal(("live-readback", "fail"), (record.Method, record.Result));
                // A failing record leaves the loaded mapping with no verification.
                Assert.Null(RobotConfigLoader.LoadAll(Gha)["roarm-m2-flipped"].Mappings[MappingId].Verification);
            }
            finally { File.Delete(Path.Combine(CalibrationYamlWriter.UserRegistryDirectory, Path.GetFileName(flipped))); }
        }

        [Fact]
        public void OracleRunShowsTheControllerValuesAndRecordsTheNamedOracle()
        {
            RegistryTests.UseTempUserRegistry();
            var host = new GhTestHost();
            var verify = host.Add<VerifyMappingComponent>();
            // Mode 1 runs the oracle comparison, which takes no port.
            Set(verify, "mode", 1);
            Set(verify, "configPath", Bundled);
            Set(verify, "poseCount", 2);
            // The operator name is stored in the record.
            Set(verify, "operator", "bench");
            host.Solve();
            // Loaded separately to compute the values the wizard is expected to show.
            var mapping = RobotConfigLoader.LoadFile(Bundled, Gha).Mappings[MappingId];
            string copy = Path.Combine(CalibrationYamlWriter.UserRegistryDirectory, "roarm-m2.yaml");
            try
            {
                string shown = null, expected = null;
                var run = Task.Run(() =>
                {
                    if (!Answer("Start")) return false;
                    Application.Instance.Invoke(() =>
                    {
                        var wizard = Dialog.OpenDialogs.Single();
                        // Sets the oracle name in the wizard's only text box; the record stores
                        // it.
                        Controls(wizard).OfType<TextBox>().Single().Text = "RoboDK 5.6";
                        shown = Controls(wizard).OfType<TextArea>().First().Text;
                        // Expected text: the mapping's firmware values for the first pose, four
                        // decimals each.
                        expected = string.Join(" ", mapping.ToFirmware(Poses(wizard)[0]).Select(v => v.ToString("F4")));
                    });
                    // One Match per pose, then Close.
                    return Answer("Match", "Match", "Close");
                });
                Click(verify);
                Assert.True(run.Result);

                // Every expected value appears in the shown text followed by ' rad'.
                Assert.All(expected.Split(' '), value => Assert.Contains(value + " rad", shown));
                Assert.Contains("X ", shown);
                Assert.Equal("Oracle verification PASSED: 2/2 poses match. Record written to " + copy, Item<string>(verify, "status"));
                var record = LastRecord(copy);
                Assert.Equal(("vendor-simulator-verification", "pass", "RoboDK 5.6", 2, "bench"),
                    (record.Method, record.Result, record.Oracle, record.PosesTested, record.Operator));
                // After the passing record, the loaded mapping reports vendor-simulator
                // verification.
                Assert.Equal(ProvenanceMethod.VendorSimulatorVerification, RobotConfigLoader.LoadAll(Gha)["roarm-m2"].Mappings[MappingId].Verification);
            }
            finally { File.Delete(copy); }
        }

        [Fact]
        public void SeededPosesStayInsideTheLimitsAndRepeatForOneSeed()
        {
            // Joint 2 has equal bounds, so every pose must hold 0 there.
            double[] lower = { -3.1, -1.5, 0, -1.5 }, upper = { 3.1, 1.5, 0, 0 };
            // Builds the wizard without showing it; 50 is the pose count and the argument after it
            // is the seed.
            List<double[]> Make(int seed) => Poses(new VerificationWizardDialog(VerificationMode.Oracle, null, JointMapping.Identity(4),
                null, Bundled, MappingId, "bench", lower, upper, null, 50, seed, false, null));

            var poses = Make(5);
            Assert.Equal(50, poses.Count);
            Assert.All(poses, q => Assert.All(Enumerable.Range(0, 4), k => Assert.InRange(q[k], lower[k], upper[k])));
            // The same seed repeats the poses, and another seed gives different ones.
            Assert.Equal(poses, Make(5));
            Assert.NotEqual(poses, Make(6));
        }

        [Fact]
        public void AppendVerificationAppendsInPlaceInsideTheUserRegistry()
        {
            RegistryTests.UseTempUserRegistry();
            string dir = CalibrationYamlWriter.UserRegistryDirectory;
            Directory.CreateDirectory(dir);
            string copy = Path.Combine(dir, "verify-arm.yaml");
            // A one-joint config whose mapping m has scale -1 and offset 0.5.
            File.WriteAllText(copy, "schema_version: 1\nrobot_model: { id: verify-arm, dof: 1 }\njoint_mappings:\n" +
                "  - { id: m, entries: [ { source_index: 0, scale: -1.0, offset: 0.5 } ] }\n");
            try
            {
                // The file already lies inside the registry, so the record is appended to it and
                // its own path is returned.
                Assert.Equal(copy, CalibrationYamlWriter.AppendVerification(copy, "m",
                    new VerificationRecordConfig { Method = "vendor-simulator-verification", Result = "pass", PosesTested = 3 }));
                Assert.Equal(copy, CalibrationYamlWriter.AppendVerification(copy, "m",
                    new VerificationRecordConfig { Method = "live-readback", Result = "fail", PosesTested = 1 }));

                // Records keep the order they were appended in.
                Assert.Equal(new[] { "pass", "fail" }, RobotConfigLoader.LoadRaw(copy).JointMappings[0].Verifications.Select(v => v.Result));
                var m = RobotConfigLoader.LoadFile(copy, dir).Mappings["m"];
                // The loaded verification is the passing one, even though the last record failed.
                Assert.Equal(ProvenanceMethod.VendorSimulatorVerification, m.Verification);
                // Scale and offset survive the rewrite.
                Assert.Equal((-1.0, 0.5), (m.GetEntries()[0].Scale, m.GetEntries()[0].Offset));
            }
            finally { File.Delete(copy); }
        }
    }
}
