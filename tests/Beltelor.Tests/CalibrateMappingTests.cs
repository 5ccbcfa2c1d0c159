using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Beltelor.Core.Configs;
using Beltelor.Core.Models;
using Beltelor.Grasshopper.Components;
using Eto.Forms;
using Xunit;
using static Beltelor.Tests.GhTestHost;

namespace Beltelor.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so dialogs opened by other tests
    /// in this collection never show up in Dialog.OpenDialogs while this one runs.
    /// </summary>
    [Collection("UI queue")]
    public class CalibrateMappingTests
    {
        /// <summary>
        /// The operator: presses the dialog buttons with these texts, one after the other, each as soon as it is
        /// offered. When one is not offered in time it closes the dialog instead and gives false.
        /// </summary>
        internal static bool Answer(params string[] buttons)
        {
            foreach (string text in buttons)
            {
                var clock = Stopwatch.StartNew();
                bool pressed = false;
                // Each button gets its own 30-second window, so the nine answers below could wait
                // up to 4.5 minutes in all before giving up.
                while (!pressed && clock.ElapsedMilliseconds < 30000)
                {
                    Thread.Sleep(20);
                    var dialogs = Dialog.OpenDialogs;
                    if (dialogs.Count == 0) continue;
                    // Invoke runs the search on the UI thread and returns only after it, so
                    // pressed is already set when the loop condition reads it again; a matching
                    // button that is still disabled is passed over until it becomes enabled.
                    Application.Instance.Invoke(() =>
                    {
                        var button = dialogs.SelectMany(Controls).OfType<Button>().FirstOrDefault(b => b.Text == text && b.Enabled);
                        button?.PerformClick();
                        pressed = button != null;
                    });
                }
                if (!pressed)
                {
                    // Closing every open dialog ends the modal wizard, so the blocked Click on the
                    // test thread returns instead of hanging.
                    foreach (var d in Dialog.OpenDialogs) Application.Instance.Invoke(d.Close);
                    return false;
                }
            }
            return true;
        }

        internal static IEnumerable<Control> Controls(Control c)
        {
            // Only StackLayout items and a Panel's Content are descended into, so controls held by
            // any other kind of container are not found.
            var children = c is StackLayout s ? s.Items.Select(i => i?.Control) : c is Panel p ? new[] { p.Content } : new Control[0];
            return new[] { c }.Concat(children.Where(x => x != null).SelectMany(Controls));
        }

        [Fact]
        public void WizardCalibratesRoarmFromOperatorAnswersAndWritesAConfigTheRegistryLoads()
        {
            RegistryTests.UseTempUserRegistry();
            string gha = AppDomain.CurrentDomain.BaseDirectory;
            using var bus = new ServoBusStandIn("--roarm");
            var host = new GhTestHost();
            var calibrate = host.Add<CalibrateMappingComponent>();
            Set(calibrate, "comPort", bus.Port);
            Set(calibrate, "protocol", 1);
            Set(calibrate, "urdfPath", Path.Combine(gha, "Configs", "urdf", "roarm_m2.urdf"));
            Set(calibrate, "modelId", "bench-roarm");
            host.Solve();

            // This is started before Click because Click does not return until the wizard closes.
            var operatorAnswers = Task.Run(() => Answer("Confirm", "Confirm", "Confirm",
                "↻ Repeat move", "Same direction", "Opposite direction", "Same direction", "Same direction", "Write config"));
            Click(calibrate);   // the wizard runs modally until Write closes it
            Assert.True(operatorAnswers.Result);

            string path = Item<string>(calibrate, "configPath");
            Assert.Equal("Calibration passed; Tier-2 config written to " + path, Item<string>(calibrate, "status"));
            var mapping = RobotConfigLoader.LoadAll(gha)["bench-roarm"].Mappings["calibrated"];
            Assert.Equal((2, ProvenanceMethod.EmpiricalCalibration), (mapping.Tier, mapping.Provenance));
            var entries = mapping.GetEntries();
            // The −1 is on the second joint, which is where the direction answers above say
            // Opposite direction.
            Assert.Equal(new[] { 1.0, -1.0, 1.0, 1.0 }, entries.Select(e => e.Scale));
            Assert.Equal(new[] { 0, 0, Math.Round(Math.PI / 2, 5), Math.Round(Math.PI, 5) }, entries.Select(e => Math.Round(e.Offset, 5)));
            Assert.Contains(bus.Log, l => l.Contains("torque off"));
        }
    }
}
