/*
 * Exercises robot configuration loading and the joint-mapping component. Each loader test writes
 * YAML into a fresh temporary folder laid out as Configs/profiles and Configs/robots and passes
 * its root to RobotConfigLoader. The tests cover profile inheritance with entry overrides,
 * skipping of broken or orphaned files, user configs replacing bundled ones, and the mapping of
 * provenance and verification names onto ProvenanceMethod. The static constructor runs first and
 * points XDG_CONFIG_HOME at a per-process temporary folder, so user-registry files the tests write
 * land there. The last test drives the component's value list and its save and reopen behaviour.
 */
using System;
using System.IO;
using System.Linq;
using Beltelor.Core.Calibration;
using Beltelor.Core.Configs;
using Beltelor.Core.Models;
using Beltelor.Grasshopper.Components;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Xunit;
using static Beltelor.Tests.GhTestHost;

namespace Beltelor.Tests
{
    public class RegistryTests
    {
        // The user registry follows ApplicationData, which Mono takes from XDG_CONFIG_HOME.
        static RegistryTests() => UseTempUserRegistry();

        /// <summary>
        /// Internal so that other test classes in the assembly can redirect the user registry the
        /// same way. The process id keeps concurrent test runs apart.
        /// </summary>
        internal static void UseTempUserRegistry() =>
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
                Path.Combine(Path.GetTempPath(), "beltelor-tests-" + System.Diagnostics.Process.GetCurrentProcess().Id));

        /// <summary>
        /// Two template entries are defined. The second also adds 0.1 times source 0, a cross term
        /// that makes it non-diagonal.
        /// </summary>
        const string Profile = @"schema_version: 1
convention_profile:
  id: fam
  mapping_template:
    provenance: { method: convention transcription }
    entries:
      - { source_index: 0, scale: -1.0, offset: 0.0 }
      - { source_index: 1, scale: 1.0, offset: 0.5, terms: [ { source_index: 0, coefficient: 0.1 } ] }
";

        /// <summary>
        /// The braces are doubled to escape them in the interpolated string. The mappings must be
        /// pre-indented lines that fit under joint_mappings.
        /// </summary>
        static string Robot(string id, string mappings) =>
            $"schema_version: 1\nrobot_model: {{ id: {id}, name: {id} arm, dof: 2 }}\njoint_mappings:\n{mappings}";

        /// <summary>
        /// Each file goes under dir/Configs/ at its relative path, with subfolders created as
        /// needed. With no files, the directory is never created.
        /// </summary>
        static string GhaDir(params (string file, string text)[] files)
        {
            string dir = Path.Combine(Path.GetTempPath(), "beltelor-gha-" + Guid.NewGuid().ToString("N"));
            foreach (var (file, text) in files)
            {
                string path = Path.Combine(dir, "Configs", file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, text);
            }
            return dir;
        }

        [Fact]
        public void InheritedMappingTakesProfileTemplateWithOverride()
        {
            // The override replaces only the scale of entry 0, and everything else comes from the
            // fam template.
            string gha = GhaDir(("profiles/fam.yaml", Profile), ("robots/a.yaml", Robot("a",
                "  - { id: fam-map, tier: 1, inherits_profile: fam, entry_overrides: [ { source_index: 0, scale: -2.0 } ] }\n")));

            var m = RobotConfigLoader.LoadAll(gha)["a"].Mappings["fam-map"];
            var e = m.GetEntries();
            Assert.Equal((-2.0, 0.0), (e[0].Scale, e[0].Offset));        // overridden scale, template offset
            Assert.Equal((1.0, 0.5), (e[1].Scale, e[1].Offset));
            Assert.False(e[1].IsDiagonal);                                // template terms kept
            Assert.Equal(ProvenanceMethod.ConventionTranscription, m.Provenance);
            // The tier comes from the robot's own mapping line, since the profile sets none.
            Assert.Equal(1, m.Tier);
        }

        [Fact]
        public void BrokenFilesAreSkippedWithWarningsAndUserConfigsReplaceBundled()
        {
            // One valid robot, one file with unclosed YAML, and one whose mapping inherits a
            // profile that does not exist.
            string gha = GhaDir(("profiles/fam.yaml", Profile),
                ("robots/a.yaml", Robot("a", "  - { id: bundled, inherits_profile: fam }\n")),
                ("robots/broken.yaml", "robot_model: { id: [unclosed\n"),
                ("robots/orphan.yaml", Robot("o", "  - { id: x, inherits_profile: nowhere }\n")));
            // Written into the user registry, which the static constructor redirected to a
            // temporary folder.
            Directory.CreateDirectory(CalibrationYamlWriter.UserRegistryDirectory);
            string user = Path.Combine(CalibrationYamlWriter.UserRegistryDirectory, "a.yaml");
            File.WriteAllText(user, Robot("a", "  - { id: calibrated, entries: [ { source_index: 0, scale: 1.0, offset: 0.0 } ] }\n"));
            // The user file is deleted in finally, so later loads of robot a in this process see
            // only the bundled configs.
            try
            {
                var all = RobotConfigLoader.LoadAll(gha);
                var warnings = RobotConfigLoader.LastLoadWarnings.ToList();

                // The user file replaces the bundled robot a as a whole, and its mappings are not
                // merged, so "bundled" is gone.
                Assert.Equal(new[] { "calibrated" }, all["a"].Mappings.Keys);
                Assert.Equal(user, all["a"].SourceFile);
                // A robot whose profile cannot be resolved is left out entirely and reported as a
                // warning.
                Assert.False(all.ContainsKey("o"));
                Assert.Contains(warnings, w => w.Contains("broken.yaml"));
                Assert.Contains(warnings, w => w.Contains("orphan.yaml") && w.Contains("nowhere"));
            }
            finally { File.Delete(user); }
        }

        [Fact]
        public void ProvenanceAndLatestPassingVerificationMapOntoProvenanceMethod()
        {
            // The mapping cal lists a passing check followed by a later failing one, and est
            // spells its method as Hand_Authored.
            string gha = GhaDir(("robots/p.yaml", Robot("p",
                "  - id: cal\n    provenance: { method: empirical calibration }\n" +
                "    entries: [ { source_index: 0, scale: 1.0, offset: 0.0 } ]\n" +
                "    verifications:\n" +
                "      - { method: vendor-simulator-verification, result: pass, date: 2024-05-01 }\n" +
                "      - { method: live-readback, result: fail, date: 2024-05-02 }\n" +
                "  - id: est\n    provenance: { method: Hand_Authored }\n" +
                "    entries: [ { source_index: 0, scale: 1.0, offset: 0.0 } ]\n")));
            string path = Path.Combine(gha, "Configs", "robots", "p.yaml");

            var maps = RobotConfigLoader.LoadFile(path, gha).Mappings;
            Assert.Equal(ProvenanceMethod.EmpiricalCalibration, maps["cal"].Provenance);
            // The later failing live-readback is ignored, and the latest passing check sets
            // Verification.
            Assert.Equal(ProvenanceMethod.VendorSimulatorVerification, maps["cal"].Verification);
            Assert.Equal("2024-05-01", maps["cal"].VerificationDate);
            // The spelling with spaces, the underscored and capitalised spelling, and the
            // hyphenated spelling all map onto the enum.
            Assert.Equal(ProvenanceMethod.HandAuthored, maps["est"].Provenance);
            // A mapping without verifications has a null Verification.
            Assert.Null(maps["est"].Verification);
        }
    
        [Fact]
        public void JointMapListsTheRegistryAndOutputsThePickedMappingAcrossSaveAndOpen()
        {
            var host = new GhTestHost();
            var jm = host.Add<JointMappingComponent>();
            // Adding the component also wires a value list as the only source of its config input.
            var list = (GH_ValueList)In(jm, "config").Sources.Single();
            var names = list.ListItems.Select(i => i.Name).ToList();
            Assert.Equal("Identity (simulation)", names[0]);
            Assert.Contains("Waveshare RoArm-M3 (4 DOF) — Hand-authored estimate", names);
            host.Solve();
            // With nothing picked, the first entry, Identity, is output.
            Assert.Equal("Identity", Item<JointMapping>(jm, "jointMap").Name);

            // Picking by display name keeps the test independent of the list order.
            list.SelectItem(names.IndexOf("Waveshare RoArm-M2-S (4 DOF) — Based on manufacturer standard"));
            host.Solve();
            Assert.Equal("vendor-urdf-to-esp32 · Based on manufacturer standard", jm.Message);
            // Joint values [0.5, 0.25, 0, 0] become firmware values [−0.5, −0.25, π/2, π]: the
            // first two are negated and the last two gain π/2 and π.
            Assert.Equal(new[] { -0.5, -0.25, Math.PI / 2, Math.PI }, Item<JointMapping>(jm, "jointMap").ToFirmware(new[] { 0.5, 0.25, 0, 0 }));

            var saved = new GH_Chunk("Data");
            jm.Write(saved);
            var legacy = new GH_Chunk("Data");
            // An older save stores an integer preset instead of a key, and preset 2 reopens as the
            // identity mapping.
            legacy.SetInt32("JointMappingPreset", 2);
            var gone = new GH_Chunk("Data");
            // This key names no known robot config.
            gone.SetString("JointMappingKey", "roarm-m9/identity");
            // Each reopened component is added to its own host and solved before its outputs are
            // read.
            var reopened = new[] { saved, legacy, gone }.Select(chunk =>
            {
                var c = new JointMappingComponent();
                c.Read(chunk);
                var h = new GhTestHost();
                h.Document.AddObject(c, false);
                h.Solve();
                return c;
            }).ToList();

            Assert.Equal("vendor-urdf-to-esp32", Item<JointMapping>(reopened[0], "jointMap").Name);
            Assert.Equal("identity · Hand-authored estimate", reopened[1].Message);
            // The unknown key falls back to Identity and raises a warning.
            Assert.Equal("Identity", reopened[2].Message);
            Assert.Contains(reopened[2].RuntimeMessages(GH_RuntimeMessageLevel.Warning), w => w.StartsWith("No robot config named 'roarm-m9/identity'"));
            var resaved = new GH_Chunk("Data");
            reopened[2].Write(resaved);
            string key = null;
            Assert.True(resaved.TryGetString("JointMappingKey", ref key));
            Assert.Equal("roarm-m9/identity", key);                                  // the missing choice is kept
        }
    }
}
