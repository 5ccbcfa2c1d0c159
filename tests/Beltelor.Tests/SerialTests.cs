/*
 * Drives the serial sender and calibrate components against a child process that listens on a
 * temporary path, then checks both what that process logs and what the components report. Each
 * SerialTests instance routes work that Rhino posts to the UI thread into a queue, and Dispose
 * removes that hook again. WaitForLog drains the queue while it polls a component's log output.
 * ServoBusStandIn starts the process, waits until it prints its path, and lets tests poll its log
 * until a condition holds. Further tests check port claims between senders and wizards, the
 * conversion to servo speed, and the text of JSON commands.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Beltelor.Core.IO;
using Beltelor.Core.Models;
using Beltelor.Grasshopper.Components;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Xunit;
using static Beltelor.Tests.GhTestHost;

namespace Beltelor.Tests
{
    // Runs alone: it hands RhinoApp.InvokeOnUiThread work to its own queue, pumped as a UI loop would.
    [CollectionDefinition("UI queue", DisableParallelization = true)]
    public class UiQueueCollection { }

    /// <summary>
    /// Joins the 'UI queue' collection because RhinoApp.UiThreadHook is static: tests sharing it
    /// must run one at a time.
    /// </summary>
    [Collection("UI queue")]
    public class SerialTests : IDisposable
    {
        /// <summary>
        /// Actions posted to the UI thread while a test runs. Only WaitForLog runs them, so
        /// component re-solves happen on the test thread.
        /// </summary>
        readonly ConcurrentQueue<Action> _ui = new ConcurrentQueue<Action>();

        public SerialTests() => RhinoApp.UiThreadHook = _ui.Enqueue;
        public void Dispose() => RhinoApp.UiThreadHook = null;

        /// <summary>
        /// Builds one branch per waypoint, at path {w}, holding that waypoint's joint values in
        /// order. For example, three waypoints give branches {0}, {1} and {2}.
        /// </summary>
        static GH_Structure<GH_Number> Trajectory(params double[][] waypoints)
        {
            var tree = new GH_Structure<GH_Number>();
            for (int w = 0; w < waypoints.Length; w++)
                foreach (double v in waypoints[w]) tree.Append(new GH_Number(v), new GH_Path(w));
            return tree;
        }

        // The send runs in the background and re-solves the component on the UI thread when done.
        string WaitForLog(IGH_Component sender, string text)
        {
            var clock = Stopwatch.StartNew();
            string log = "";
            // Polls every 50 ms for up to 20 s. Each pass first runs all queued UI actions, which
            // may re-solve the component and refresh its log, then reads the log output. An empty
            // output counts as an empty string.
            while (clock.ElapsedMilliseconds < 20000 && !log.Contains(text))
            {
                Thread.Sleep(50);
                while (_ui.TryDequeue(out var action)) action();
                log = Items(sender, "log").Count > 0 ? Item<string>(sender, "log") : "";
            }
            // Fails with the last log seen if the text never appeared within the time limit.
            Assert.Contains(text, log);
            return log;
        }

        [Fact]
        public void SerialStreamsFeetechPacketsAndCalibrateReadsWhereTheServosStand()
        {
            // Each test gets its own process on a fresh path, killed and its path deleted when the
            // using scope ends.
            using var bus = new ServoBusStandIn();
            var host = new GhTestHost();
            var send = host.Add<SerialSenderComponent>();
            Set(send, "trajectory", Trajectory(new[] { 0.0, 0, 0 }, new[] { 30.0, -20, 45 }, new[] { 60.0, -40, 90 }));
            Set(send, "comPort", bus.Port);
            // The offset of 10 on joint 1 shows up in the calibrate read below: servo 1 reads 70,
            // which is the last waypoint's 60 plus 10.
            Set(send, "calibOffsets", 10.0, 0.0, 0.0);
            Set(send, "servoIds", 1, 2, 3);
            Set(send, "send", true);
            host.Solve();
            Assert.Contains("Port opened. Sending 3 waypoints...", WaitForLog(send, "Port closed."));
            // Counts sync writes naming both id 1 and id 3 in one line; three waypoints give three
            // such writes.
            Func<string, bool> syncWrite = l => l.StartsWith("SYNC WRITE 0x2A  id 1: ") && l.Contains("id 3: ");
            Assert.Equal(3, bus.WaitFor(log => log.Count(syncWrite) >= 3).Count(syncWrite));
            Thread.Sleep(500); // the last waypoint is driven at top speed

            var readHost = new GhTestHost();
            var calibrate = readHost.Add<ServoCalibrateComponent>();
            Set(calibrate, "comPort", bus.Port);
            // Servo 9 does not answer, so the fourth raw angle comes back NaN and the log reports
            // that entry as Joint 3.
            Set(calibrate, "servoIds", 1, 2, 3, 9);
            Set(calibrate, "calibrate", true);
            readHost.Solve();
            var raw = Items(calibrate, "rawAngles").Select(g => ((GH_Number)g).Value).ToArray();
            double[] expected = { 70, -40, 90 };
            // Raw angles come back in servoIds order and must match within 0.1 of the expected
            // value.
            for (int i = 0; i < 3; i++) Assert.InRange(raw[i], expected[i] - 0.1, expected[i] + 0.1);
            Assert.True(double.IsNaN(raw[3]));
            Assert.Contains("Joint 3: FAILED (servo did not respond)", Item<string>(calibrate, "log"));

            // A mapping of a subset of joints drives each servo from its own source joint: servo 2 from joint 2,
            // in position (90° → 3071) and in speed (45° in 500 ms → 1024 steps/s).
            Set(send, "jointMap", new JointMapping("pan+elbow", new[] { new JointMapEntry(0, 1, 0), new JointMapEntry(2, 1, 0) }));
            // A 500 ms delay is the time each move is given, and the speed field in each packet is
            // derived from it.
            Set(send, "delayMs", 500);
            // The second run starts only after one solve with send false and another with send
            // true.
            Set(send, "send", false);
            host.Solve();
            Set(send, "send", true);
            host.Solve();
            WaitForLog(send, "Port closed.");
            // With two joints mapped, the writes name id 1 but no id 3.
            Func<string, bool> mappedWrite = l => l.StartsWith("SYNC WRITE 0x2A  id 1: ") && !l.Contains("id 3: ");
            var mapped = bus.WaitFor(log => log.Count(mappedWrite) >= 3).Where(mappedWrite).ToArray();
            Assert.Equal(3, mapped.Length);
            // At the first waypoint joint 2 is 0°, which servo 2 receives as position 2048; the
            // trailing 1024 is the speed for the step to the next waypoint.
            Assert.EndsWith("  id 2: 2048 0 1024", mapped[0]);
            Assert.Contains("  id 2: 3071 ", mapped[2]);
        }

        [Fact]
        public void CalibrateSwitchesTorqueOffAndOn()
        {
            using var bus = new ServoBusStandIn();
            var host = new GhTestHost();
            var calibrate = host.Add<ServoCalibrateComponent>();
            Set(calibrate, "comPort", bus.Port);
            Set(calibrate, "servoIds", 1, 2);
            // Solving with releaseTorque true and then false writes register 0x28 as 0 to each
            // servo, then as 1, in servoIds order.
            Set(calibrate, "releaseTorque", true);
            host.Solve();
            Set(calibrate, "releaseTorque", false);
            host.Solve();
            Assert.Contains("Torque ENABLED", Item<string>(calibrate, "log"));
            // WaitFor is needed because the process's output lines arrive on another thread after
            // the solve returns.
            Assert.Equal(new[] { "WRITE id 1 0x28 0", "WRITE id 2 0x28 0", "WRITE id 1 0x28 1", "WRITE id 2 0x28 1" },
                         bus.WaitFor(log => log.Count(l => l.StartsWith("WRITE")) == 4).Where(l => l.StartsWith("WRITE")));
        }

        [Fact]
        public void SerialSendsRoarmJsonLines()
        {
            // The switch is passed to the process ahead of the port path and selects its JSON-line
            // mode.
            using var bus = new ServoBusStandIn("--roarm");
            var host = new GhTestHost();
            var send = host.Add<SerialSenderComponent>();
            // Two waypoints of four joint values, read as radians because useDegrees is false.
            Set(send, "trajectory", Trajectory(new[] { 0.0, 0, 0, 0 }, new[] { 0.25, -0.5, -0.25, 0.5 }));
            Set(send, "useDegrees", false);
            // Protocol 1 selects JSON lines; VerifyMappingTests uses protocol 0 with the default
            // bus.
            Set(send, "protocol", 1);
            Set(send, "jointMap", JointMapping.RoarmM2Waveshare); // base and shoulder reversed, elbow +π/2, hand +π
            Set(send, "comPort", bus.Port);
            Set(send, "send", true);
            host.Solve();
            WaitForLog(send, "Trajectory complete.");
            // The read below opens the port through RoarmProtocol, so finally closes it even when
            // an assertion fails.
            try
            {
                var firmware = RoarmProtocol.ReadCurrentPositions(bus.Port).angles;
                // Traced through the mapping: base 0.25 reversed gives -0.25, shoulder -0.5
                // reversed gives 0.5, elbow -0.25 gains π/2, and hand 0.5 gains π.
                double[] expected = { -0.25, 0.5, Math.PI / 2 - 0.25, Math.PI + 0.5 };
                for (int i = 0; i < 4; i++) Assert.Equal(expected[i], firmware[i], 5);
                // Counts move commands with T 102; one per waypoint gives two.
                Func<string, bool> move = l => l.StartsWith("received {\"T\":102,");
                Assert.Equal(2, bus.WaitFor(log => log.Count(move) >= 2).Count(move));
            }
            finally { RoarmProtocol.ClosePort(); }
        }

        [Fact]
        public void SerialReportsAHeldOrMissingPort()
        {
            // No process listens on this fresh path, so opening it fails later in the test.
            string port = Path.Combine(Path.GetTempPath(), "beltelor-no-arm-" + Guid.NewGuid().ToString("N"));
            // Two shared senders on one port: the claim holds until the last of them releases it.
            var first = SerialPortArbiter.TryAcquire(port, "Px-Serial send", false, out _);
            // False asks for a shared claim, while the wizards below pass true for an exclusive
            // one.
            var second = SerialPortArbiter.TryAcquire(port, "Px-Serial send", false, out _);
            first.Dispose();
            // While the second shared claim is alive, an exclusive request returns null and
            // reports the current holder.
            Assert.Null(SerialPortArbiter.TryAcquire(port, "Px-VerifyMapping wizard", true, out string holder));
            Assert.Equal("Px-Serial send", holder);
            second.Dispose();
            // Once every shared claim is disposed, the exclusive claim succeeds.
            using (var wizard = SerialPortArbiter.TryAcquire(port, "Px-VerifyMapping wizard", true, out _)) Assert.NotNull(wizard);

            var host = new GhTestHost();
            var send = host.Add<SerialSenderComponent>();
            Set(send, "trajectory", Trajectory(new[] { 1.0, 2.0 }));
            Set(send, "comPort", port);
            Set(send, "send", true);
            // Solving while a wizard holds the port exclusively makes the sender refuse and name
            // that holder in its log.
            using (SerialPortArbiter.TryAcquire(port, "Px-CalibrateMapping wizard", true, out _))
                host.Solve();
            Assert.Contains($"Send refused: port {port} is exclusively held by 'Px-CalibrateMapping wizard'", Item<string>(send, "log"));

            // With no claim held, switching send off and on again makes it try the missing path
            // and log an error.
            Set(send, "send", false);
            host.Solve();
            Set(send, "send", true);
            host.Solve();
            Assert.DoesNotContain("Port kept alive", WaitForLog(send, "Error: "));   // a port that never opened is not kept
        }

        [Fact]
        public void ServoSpeedStaysInsideTheSpeedRange()
        {
            // steps/s = |Δ| / 2π · 4096 / t; 0 means "top speed" to the servo, so only no time or > 4000 give 0.
            double at4000 = 4000 * 0.1 / 4096 * 2 * Math.PI;
            Assert.Equal(4000, FeetechPacket.ComputeServoSpeed(at4000, 100));
            // A step 1% larger exceeds 4000 and falls back to 0.
            Assert.Equal(0, FeetechPacket.ComputeServoSpeed(at4000 * 1.01, 100));
            // A zero step still gives 1, the slowest speed, because 0 would mean top speed.
            Assert.Equal(1, FeetechPacket.ComputeServoSpeed(0, 100));
            Assert.Equal(0, FeetechPacket.ComputeServoSpeed(1, 0));
        }

        [Fact]
        public void RoarmCommandsAreInvariantJsonLines()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // German number formatting uses comma decimals, yet the JSON below must still show
            // -1.5 and 3.125 with points.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // The fifth value is left out of the command, and the defaults spd 0 and acc 10
                // apply.
                Assert.Equal("{\"T\":102,\"base\":-1.5,\"shoulder\":0.25,\"elbow\":1,\"hand\":3.125,\"spd\":0,\"acc\":10}\n",
                             RoarmProtocol.BuildTrajectoryCommand(new[] { -1.5, 0.25, 1, 3.125, 9 }));
                // Explicit speed and acceleration replace those defaults.
                Assert.Equal("{\"T\":102,\"base\":0,\"shoulder\":0,\"elbow\":0,\"hand\":0,\"spd\":200,\"acc\":5}\n",
                             RoarmProtocol.BuildTrajectoryCommand(new double[4], 200, 5));
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
            // Fewer than four joint values are rejected.
            Assert.Throws<ArgumentException>(() => RoarmProtocol.BuildTrajectoryCommand(new double[3]));
            Assert.Equal("{\"T\":210,\"cmd\":0}\n", RoarmProtocol.BuildTorqueCommand(false));
        }
    }

    /// <summary>
    /// Starts the servo-bus stand-in (stubs/ServoBus, copied beside the tests) linked at a fresh path and
    /// collects what it logs; the test host's SerialPort reaches it through the preload shim.
    /// </summary>
    internal sealed class ServoBusStandIn : IDisposable
    {
        /// <summary>
        /// The child process; each line of its standard output is appended to _log.
        /// </summary>
        private readonly Process _process;
        /// <summary>
        /// Filled from the output-reading thread, so every access takes the lock.
        /// </summary>
        private readonly List<string> _log = new List<string>();

        /// <summary>
        /// A unique temporary path per instance, passed to the process as its last argument.
        /// </summary>
        public string Port { get; } = Path.Combine(Path.GetTempPath(), "beltelor-arm-" + Guid.NewGuid().ToString("N"));

        public ServoBusStandIn(params string[] switches)
        {
            // The executable is looked for beside the test assembly.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServoBus.exe");
            _process = new Process
            {
                StartInfo = new ProcessStartInfo("mono", $"\"{exe}\" {string.Join(" ", switches)} \"{Port}\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                }
            };
            // Null data marks the end of the stream and is skipped.
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_log) _log.Add(e.Data); };
            _process.Start();
            _process.BeginOutputReadLine();
            // Blocks until the first output line arrives; it must be the port path, so no test
            // writes before the process has reported it.
            Assert.Equal(Port, WaitFor(log => log.Length > 0)[0]);
        }

        /// <summary>
        /// Returns a copy, so callers can enumerate it while more lines arrive.
        /// </summary>
        public string[] Log { get { lock (_log) return _log.ToArray(); } }

        /// <summary>The log once it satisfies <paramref name="done"/> (or after ten seconds).</summary>
        public string[] WaitFor(Func<string[], bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done(Log) && clock.ElapsedMilliseconds < 10000) Thread.Sleep(20);
            return Log;
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited; that case
            // is ignored.
            try { _process.Kill(); } catch (InvalidOperationException) { }
            _process.Dispose();
            // File.Delete does not throw if the path is already gone.
            File.Delete(Port);
        }
    }
}
