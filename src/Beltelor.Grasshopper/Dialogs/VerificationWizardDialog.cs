/*
 * Runs a modal Eto dialog that checks a joint mapping against a robot chain's forward kinematics
 * and appends the outcome as a verification record to a calibration config. The constructor draws
 * seeded random poses within joint limits and builds a layout that differs by mode. Start then
 * does one of two things. In live mode it hands the poses to a LiveVerificationSession on a
 * background task, with this dialog acting as its ICalibrationOperator for prompts, progress and
 * readback. In oracle mode it walks the poses one at a time with Match/Mismatch buttons. Both
 * paths end in WriteRecord, which sets the stage label, UpdatedConfigPath and OutcomeSummary, and
 * background callbacks reach the UI through Application.Instance.AsyncInvoke.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Beltelor.Core.Calibration;
using Beltelor.Core.Configs;
using Beltelor.Core.Models;
using Rhino;
using Rhino.Geometry;

namespace Beltelor.Grasshopper.Dialogs
{
    /// <summary>
    /// Modal verification wizard for Px-VerifyMapping.
    ///
    /// Live mode   : commands verification poses one at a time, reads back joint
    ///               angles, runs FK on both, auto-aborts on mismatch
    /// Oracle mode : steps through poses for the vendor-simulator oracle, prompts
    ///               operator to drive their emulator, accepts confirm/abort
    ///
    /// Both modes record pass/fail as a VerificationRecordConfig in the mapping's verifications.
    /// This dialog is part of the calibration artifact — completing it produces
    /// an output file an operator can <c>git add</c> to their config repo.
    /// </summary>
    public class VerificationWizardDialog : Dialog, ICalibrationOperator
    {
        private readonly VerificationMode _mode;
        private readonly Func<ICalibrationTransport> _transportFactory;
        private readonly JointMapping _mapping;
        private readonly RobotChain _chain;
        private readonly string _configPath;
        private readonly string _mappingId;
        private readonly string _operatorName;
        /// <summary>
        /// Generated once in the constructor and read by both modes; each array holds one
        /// URDF-space angle per joint, in the order of the lower/upper limit arrays.
        /// </summary>
        private readonly System.Collections.Generic.List<double[]> _poses;
        private readonly string[] _jointNames;
        /// <summary>
        /// Only changes the heading wording and unit suffix in DescribePose; the numbers come from
        /// _mapping.ToFirmware unchanged.
        /// </summary>
        private readonly bool _firmwareInDegrees;

        /// <summary>
        /// One token source for the whole dialog: Stop, OnClosing and the live session all use it,
        /// and it is never recreated, so once cancelled it stays cancelled.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly Helpers.GhostPoseConduit _conduit;
        /// <summary>
        /// True from StartLiveWorker until the background task's finally block posts back;
        /// OnClosing refuses to close while it is set.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Set when the user tried to close mid-run; the background task's finally calls Close
        /// again once _running is false.
        /// </summary>
        private bool _closeRequested;

        // Oracle-mode state.
        private int _oracleIndex = -1;
        /// <summary>
        /// _oracleIndex starts at -1 so the first NextOraclePose(null) advances it to 0;
        /// _oracleResults gets one entry per answered pose, so its count trails the index by one
        /// while a pose is shown.
        /// </summary>
        private readonly System.Collections.Generic.List<bool> _oracleResults = new System.Collections.Generic.List<bool>();

        // Results / outcome.
        public string UpdatedConfigPath { get; private set; }
        /// <summary>
        /// Starts as the not-run message set in the constructor and is overwritten by cancellation,
        /// error or WriteRecord, so callers reading it after the dialog closes see the last
        /// outcome.
        /// </summary>
        public string OutcomeSummary { get; private set; }

        // UI.
        private readonly Label _stageLabel;
        private readonly ProgressBar _progress;
        private readonly Label _readbackLabel;
        private readonly TextBox _oracleNameBox;
        private readonly TextArea _poseInfo;
        private readonly Label _questionLabel;
        private readonly Panel _answerPanel;
        private readonly TextArea _log;
        private readonly Button _stopButton;
        private readonly Button _startButton;
        private readonly Button _closeButton;
        private readonly ToolData _tool;

        public VerificationWizardDialog(VerificationMode mode, Func<ICalibrationTransport> transportFactory,
            JointMapping mapping, RobotChain chain, string configPath, string mappingId, string operatorName,
            double[] lower, double[] upper, string[] names, int poseCount, int seed, bool firmwareInDegrees, ToolData tool)
        {
            _mode = mode;
            _transportFactory = transportFactory;
            _mapping = mapping;
            _chain = chain;
            _configPath = configPath;
            _mappingId = mappingId;
            _operatorName = operatorName;
            _jointNames = names;
            _firmwareInDegrees = firmwareInDegrees;
            _tool = tool;
            // The chain passed in is modified, so this tool setting stays on it after the dialog
            // closes.
            if (_chain != null) _chain.ActiveTool = tool;
            _conduit = new Helpers.GhostPoseConduit();
            OutcomeSummary = "Verification not run; no record written.";

            // Multi-joint test poses: every joint drawn uniformly inside its limits, the same poses for the same seed.
            var rng = new Random(seed);
            _poses = new System.Collections.Generic.List<double[]>();
            for (int i = 0; i < poseCount; i++)
            {
                var q = new double[lower.Length];
                // Each angle is lower + u·(upper − lower) with u in [0,1); e.g. lower −1, upper 1
                // and u 0.75 give 0.5. Arrays are sized by lower.Length, so upper must be at least
                // as long; with poseCount 0 the list stays empty.
                for (int k = 0; k < q.Length; k++) q[k] = lower[k] + rng.NextDouble() * (upper[k] - lower[k]);
                _poses.Add(q);
            }

            Title = "Px-VerifyMapping — " + mappingId + (mode == VerificationMode.Live ? " (live readback)" : " (vendor-simulator oracle)");
            Resizable = true;
            ClientSize = new Size(720, 620);
            Padding = 10;

            _stageLabel = new Label { Text = "Starting..." };
            // Range 0..1000 so fractions map to tenths of a percent; Progress clamps its input
            // into this range.
            _progress = new ProgressBar { MinValue = 0, MaxValue = 1000 };
            _readbackLabel = new Label { Text = "Firmware readback: —" };
            _oracleNameBox = new TextBox();
            _poseInfo = new TextArea { ReadOnly = true, Wrap = false };
            _questionLabel = new Label();
            _answerPanel = new Panel();
            _log = new TextArea { ReadOnly = true };
            _startButton = new Button { Text = "Start" };
            // Stop is enabled only in live mode, where there is a running task to cancel; oracle
            // mode commands no motion.
            _stopButton = new Button { Text = "■ Stop", Enabled = mode == VerificationMode.Live };
            _closeButton = new Button { Text = "Close" };
            _startButton.Click += (s, e) => Start();
            // Cancelling only signals the token; the session and the catch blocks in
            // StartLiveWorker handle the stop and the UI update.
            _stopButton.Click += (s, e) => { AppendLog("STOP pressed — cancelling and commanding safe stop..."); _cts.Cancel(); };
            _closeButton.Click += (s, e) => Close();

            var layout = new StackLayout { Spacing = 8, Items = { _stageLabel, _progress } };
            if (mode == VerificationMode.Live)
                layout.Items.Add(_readbackLabel);
            else
            {
                layout.Items.Add(new Label { Text = "Oracle (vendor simulator or controller, with version):" });
                layout.Items.Add(_oracleNameBox);
                layout.Items.Add(_poseInfo);
            }
            layout.Items.Add(_questionLabel);
            layout.Items.Add(_answerPanel);
            layout.Items.Add(new StackLayoutItem(_log, true));
            layout.Items.Add(new StackLayout { Orientation = Orientation.Horizontal, Spacing = 8, Items = { _startButton, _stopButton, _closeButton } });
            Content = layout;

            // The conduit is enabled once the dialog is shown and disabled on Closed, so the ghost
            // is drawn only while the dialog is open.
            Shown += (s, e) => ShowIntro();
            Closing += OnClosing;
            Closed += (s, e) => _conduit.Enabled = false;
        }

        private void ShowIntro()
        {
            _conduit.Enabled = true;
            _stageLabel.Text = _mode == VerificationMode.Live
                ? $"Live verification: {_poses.Count} multi-joint poses will be " +
                  "commanded slowly with readback after each."
                : $"Oracle verification: {_poses.Count} multi-joint poses. " +
                  "No robot motion is commanded by Beltelor.";
            if (_mode == VerificationMode.Live)
            {
                AppendLog("Press Start when the workspace is clear.");
            }
            else
            {
                AppendLog(
                    "For each pose, enter the displayed firmware/controller values " +
                    "into your vendor simulator (or a real controller's jog screen), " +
                    "compare the resulting pose against the green ghost and the " +
                    "printed flange coordinates, then mark Match / Mismatch.");
                AppendLog("");
                AppendLog(
                    "NOTE: compare poses RELATIVE to the robot base. If the absolute " +
                    "flange coordinates differ by a constant transform, your vendor " +
                    "world frame differs from the URDF base frame — that is a " +
                    "frame convention issue, not a joint-mapping error.");
                AppendLog("");
                AppendLog("Name your oracle in the text box above before starting.");
            }
        }

        private void Start()
        {
            // Start is disabled and nothing re-enables it, so each dialog instance runs at most
            // one verification.
            _startButton.Enabled = false;
            if (_mode == VerificationMode.Live)
            {
                StartLiveWorker();
            }
            else
            {
                // Passing null records no answer; it only advances _oracleIndex from -1 to the
                // first pose.
                NextOraclePose(null);
            }
        }

        // =====================================================================
        // Live mode — delegates to the transport-agnostic LiveVerificationSession.
        // =====================================================================

        private void StartLiveWorker()
        {
            // Set on the UI thread before the task starts, so a close attempt right after Start is
            // already intercepted by OnClosing.
            _running = true;
            Task.Run(async () =>
            {
                ICalibrationTransport transport = null;
                try
                {
                    // The transport is created inside the task, so a factory that throws lands in
                    // the generic catch and is reported as an error.
                    transport = _transportFactory();
                    // DOF comes from the first pose's length; with no poses it falls back to the
                    // chain's DOF, or 0 when there is no chain.
                    int liveDof = _poses.Count > 0 ? _poses[0].Length : (_chain?.DOF ?? 0);
                    // The session receives this dialog as its operator and an FK callback that
                    // returns the flange position from ComputeFk as a three-element array.
                    var session = new LiveVerificationSession(
                        transport, this, _mapping, liveDof,
                        q => { var (x, y, z) = ComputeFk(q); return new[] { x, y, z }; });
                    // Cancellation surfaces here as OperationCanceledException, which the first
                    // catch turns into the orange stopped state without writing a record.
                    var result = await session.RunAsync(_poses, _cts.Token);
                    // Ensure the operator log mirrors everything the session said.
                    Application.Instance.AsyncInvoke(() =>
                    {
                        // Session log lines are appended first, then FinishLive writes the record,
                        // both on the UI thread.
                        foreach (var line in result.Log) AppendLog(line);
                        FinishLive(result);
                    });
                }
                catch (OperationCanceledException)
                {
                    Application.Instance.AsyncInvoke(() =>
                    {
                        _stageLabel.Text = "■ Stopped — safe stop commanded, no record written.";
                        _stageLabel.TextColor = Colors.Orange;
                        OutcomeSummary = "Verification cancelled; no record written.";
                    });
                }
                catch (Exception ex)
                {
                    // Any other exception, including one from the transport factory or the
                    // session, is shown in red with its message and leaves no record.
                    Application.Instance.AsyncInvoke(() =>
                    {
                        _stageLabel.Text = "✘ Error — safe stop commanded, no record written.";
                        _stageLabel.TextColor = Colors.Red;
                        AppendLog("ERROR: " + ex.Message);
                        OutcomeSummary = "Verification error: " + ex.Message;
                    });
                }
                finally
                {
                    // Runs on every exit path; disposal errors are swallowed so they cannot hide
                    // the result or block the UI reset below.
                    try { (transport as IDisposable)?.Dispose(); }
                    catch { /* disposal is best-effort */ }
                    // Posted after any result or error update; clearing _running here is what lets
                    // a deferred Close succeed, since OnClosing checks it.
                    Application.Instance.AsyncInvoke(() =>
                    {
                        _running = false;
                        _stopButton.Enabled = false;
                        if (_closeRequested) Close();
                    });
                }
            });
        }

        private void FinishLive(VerificationResult result)
        {
            // Result is pass only when the session reports AllPassed; a NaN TCP error is stored as
            // null rather than NaN.
            var record = new VerificationRecordConfig
            {
                Method = "live-readback",
                Date = DateTime.Now.ToString("yyyy-MM-dd"),
                Operator = _operatorName,
                Result = result.AllPassed ? "pass" : "fail",
                PosesTested = result.Poses.Count,
                MaxJointResidualRad = result.MaxJointResidual,
                MaxTcpError = double.IsNaN(result.MaxTcpError) ? (double?)null : result.MaxTcpError,
                Notes = "Px-VerifyMapping live mode: multi-joint poses commanded, firmware readback converted through the mapping and compared to target/FK.",
            };
            // E.g. AllPassed true, 12 poses, residual 0.0000312 gives "Live verification PASSED:
            // 12 poses, worst joint residual 0.00003 rad."
            WriteRecord(record, result.AllPassed,
                $"Live verification {(result.AllPassed ? "PASSED" : "FAILED")}: {result.Poses.Count} poses, worst joint residual {result.MaxJointResidual:F5} rad.");
        }

        // =====================================================================
        // Oracle mode — step through poses with Match / Mismatch after the operator
        // drives the vendor simulator. Distinct from live readback: the EXTERNAL
        // oracle is the value. Supports genuine multi-axis differential tests.
        // =====================================================================

        private void NextOraclePose(bool? lastAnswer)
        {
            // The previous pose's answer is stored before advancing, so the log number
            // _oracleIndex + 1 still refers to that pose.
            if (lastAnswer != null)
            {
                _oracleResults.Add(lastAnswer.Value);
                AppendLog($"Pose {_oracleIndex + 1}: {(lastAnswer.Value ? "MATCH" : "MISMATCH")}");
            }
            _oracleIndex++;
            // After the last answer the index equals the pose count and the record is written;
            // with an empty pose list this happens on the first call.
            if (_oracleIndex >= _poses.Count)
            {
                FinishOracle();
                return;
            }

            var q = _poses[_oracleIndex];
            // E.g. pose index 2 of 5 sets 1000·2/5 = 400, so the bar shows poses completed rather
            // than the current one.
            _progress.Value = (int)(1000.0 * _oracleIndex / _poses.Count);
            _stageLabel.Text = $"Pose {_oracleIndex + 1} of {_poses.Count}";

            // Show the pose visually (green ghost) and describe the target in
            // BOTH frames: URDF and firmware (via the mapping). The operator
            // enters the firmware-space values into their simulator.
            ShowPose(q);
            _poseInfo.Text = DescribePose(q);

            _questionLabel.Text =
                "Enter the controller-space values above into your vendor oracle. " +
                "Does the oracle's pose match the green ghost / printed flange frame?";
            // The answer buttons are rebuilt for each pose and replace the old ones in
            // _answerPanel, so an earlier pose's buttons are no longer on screen.
            var stack = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
            };
            var match = new Button { Text = "Match" };
            var fail = new Button { Text = "Mismatch" };
            // Each click re-enters NextOraclePose, which records the answer and then shows the
            // next pose or finishes.
            match.Click += (_, __) => NextOraclePose(true);
            fail.Click += (_, __) => NextOraclePose(false);
            stack.Items.Add(match);
            stack.Items.Add(fail);
            _answerPanel.Content = stack;
        }

        private string DescribePose(double[] q)
        {
            var sb = new StringBuilder();
            // Firmware values come from the mapping, so their count can differ from q; each loop
            // below indexes its own array by that array's length.
            var fwValues = _mapping.ToFirmware(q);
            // The header number comes from _oracleIndex, so it matches the shown pose only when
            // called from NextOraclePose after the index has advanced.
            sb.AppendLine($"── Test pose {_oracleIndex + 1} (multi-joint, all axes displaced) ──");
            sb.AppendLine();
            sb.AppendLine("URDF joint targets:");
            for (int j = 0; j < q.Length; j++)
            {
                // Radians are printed with a degree conversion beside them; e.g. 1.5708 rad is
                // shown with 90.00°.
                sb.AppendLine($"  {JointName(j),-24} {q[j],9:F4} rad   ({q[j] * 180.0 / Math.PI,8:F2}°)");
            }
            sb.AppendLine();
            sb.AppendLine(_firmwareInDegrees
                ? "CONTROLLER VALUES TO ENTER (degrees — e.g. KUKA A1..A6):"
                : "FIRMWARE-SPACE VALUES TO ENTER (radians):");
            for (int j = 0; j < fwValues.Length; j++)
            {
                sb.AppendLine($"  axis {j + 1,-2} {fwValues[j],12:F4}{(_firmwareInDegrees ? "°" : " rad")}");
            }
            sb.AppendLine();
            // The flange frame block is skipped without a chain, since FK needs one.
            if (_chain != null)
            {
                var (x, y, z, xa, ya, za) = ComputeFkPlane(q);
                // Position and axes from FK feed KukaAbcDegrees; X/Y/Z are in whatever units the
                // chain's model uses.
                double[] abc = KukaAbcDegrees((x, y, z, xa, ya, za));
                sb.AppendLine("Beltelor FK flange frame (relative to URDF base):");
                sb.AppendLine($"  X {x,10:F2}   Y {y,10:F2}   Z {z,10:F2}  (model units)");
                sb.AppendLine($"  A {abc[0],9:F2}°   B {abc[1],9:F2}°   C {abc[2],9:F2}°  (KUKA ZY'X'' convention)");
                sb.AppendLine();
                sb.AppendLine("Compare against the oracle's flange/TCP display. Position errors of");
                sb.AppendLine("centimeters or sign-flipped axes are mapping errors; a constant offset");
                sb.AppendLine("for ALL poses is a base-frame convention difference.");
            }
            return sb.ToString();
        }

        private void FinishOracle()
        {
            // Pass needs an answer for every pose and no Mismatch; with zero poses both counts are
            // 0 and All over an empty list is true, so the result is pass.
            bool allPass = _oracleResults.Count == _poses.Count
                           && _oracleResults.All(x => x);
            int mismatchCount = _oracleResults.Count(x => !x);
            _progress.Value = 1000;

            var record = new VerificationRecordConfig
            {
                Method = "vendor-simulator-verification",
                Date = DateTime.Now.ToString("yyyy-MM-dd"),
                Operator = _operatorName,
                Result = allPass ? "pass" : "fail",
                Oracle = string.IsNullOrWhiteSpace(_oracleNameBox.Text)
                         ? "unspecified vendor oracle" : _oracleNameBox.Text.Trim(),
                PosesTested = _poses.Count,
                Notes = "Px-VerifyMapping oracle mode: operator entered converted controller values into the vendor oracle and visually/numerically compared poses against Beltelor FK. No Beltelor-commanded motion.",
            };
            // The summary goes to both the log and OutcomeSummary; e.g. 2 mismatches out of 8
            // poses reads "Oracle verification FAILED: 2 of 8 poses mismatched." followed by the
            // guidance text.
            string summary = allPass
                ? $"Oracle verification PASSED: {_poses.Count}/{_poses.Count} poses match."
                : $"Oracle verification FAILED: {mismatchCount} of {_poses.Count} poses mismatched. " +
                  "THIS IS A FINDING — do not reconcile silently. For KUKA configs the prime suspects are " +
                  "the A2/A3 zero-offset discrepancy (ROS-Industrial vs native KUKA convention, often ±90°) " +
                  "and A2→A3 coupling, which the per-joint affine model cannot express at all.";
            WriteRecord(record, allPass, summary);
        }

        private void WriteRecord(VerificationRecordConfig record, bool passed, string summary)
        {
            AppendLog("");
            AppendLog(summary);
            _stageLabel.Text = passed
                ? "✔ Verification passed."
                : "✘ Verification FAILED.";
            _stageLabel.TextColor = passed ? Colors.Green : Colors.Red;
            // Answer buttons are removed before writing, so nothing can be answered after the
            // result is shown.
            ClearQuestion();

            try
            {
                // On success UpdatedConfigPath holds the path returned by AppendVerification. On
                // failure it keeps its previous value and the exception message is appended to
                // OutcomeSummary instead.
                UpdatedConfigPath = CalibrationYamlWriter.AppendVerification(
                    _configPath, _mappingId, record);
                AppendLog($"Verification record written to: {UpdatedConfigPath}");
                OutcomeSummary = $"{summary} Record written to {UpdatedConfigPath}";
            }
            catch (Exception ex)
            {
                AppendLog($"Could not write verification record: {ex.Message}");
                OutcomeSummary = $"{summary} (record NOT written: {ex.Message})";
            }
        }

        // =====================================================================
        // ICalibrationOperator implementation
        // =====================================================================

        public Task<bool> ConfirmAsync(string title, string message, CancellationToken ct)
        {
            // Bridges a session prompt to the dialog. The task completes true on Confirm, false on
            // Cancel, or as canceled if ct fires first; the TrySet calls mean whichever happens
            // first wins.
            var tcs = new TaskCompletionSource<bool>();
            var reg = ct.Register(() => tcs.TrySetCanceled());

            // The buttons are built on the UI thread because the caller may be the background
            // task.
            Application.Instance.AsyncInvoke(() =>
            {
                _questionLabel.Text = title + "\n" + message;
                var stack = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                };
                var yes = new Button { Text = "Confirm" };
                var no = new Button { Text = "Cancel" };
                yes.Click += (_, __) => { ClearQuestion(); tcs.TrySetResult(true); };
                no.Click += (_, __) => { ClearQuestion(); tcs.TrySetResult(false); };
                stack.Items.Add(yes);
                stack.Items.Add(no);
                _answerPanel.Content = stack;
            });

            // The continuation disposes the token registration and passes the answer through;
            // because it runs only on completion, a canceled prompt makes the returned task
            // canceled too.
            return tcs.Task.ContinueWith(t => { reg.Dispose(); return t.Result; },
                                         TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        /// <summary>
        /// Answers Stop immediately without showing anything to the operator.
        /// </summary>
        public Task<DirectionAnswer> AskDirectionAsync(int jointIndex, string jointName, CancellationToken ct)
        {
            // Verification has no direction question.
            return Task.FromResult(DirectionAnswer.Stop);
        }

        /// <summary>
        /// Returns at once without a chain; any failure while building meshes is swallowed so the
        /// ghost cannot interrupt verification.
        /// </summary>
        public void ShowPose(double[] urdfAngles)
        {
            if (_chain == null) return;
            try
            {
                // The ghost must be built in URDF/tool-link space — the same
                // semantics as the FK used for the residual. Chain angles
                // realize exactly the URDF pose; when the mapping declares a
                // CadMesh->ToolLink tool, that transform is folded on top, so
                // the ghost renders the physical CAD flange position.
                var active = Helpers.JointOrder.MovableToActive(_chain, urdfAngles);
                // Tool meshes are included only when a tool was given, matching the choice
                // ComputeFkPlane makes for FK.
                var meshes = _tool != null
                    ? _chain.GetVisualsWithTool(active)
                    : _chain.GetVisuals(active);
                _conduit.SetMeshes(meshes);
                // Meshes are handed to the conduit directly, while the viewport redraw is
                // marshalled to Rhino's UI thread.
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    RhinoDoc.ActiveDoc?.Views.Redraw();
                }));
            }
            catch { /* ghost is best-effort */ }
        }

        /// <summary>
        /// Marshals to the UI thread; e.g. fraction 0.25 sets the bar to 250, while 1.2 or −0.1 are
        /// clamped to 1000 and 0.
        /// </summary>
        public void Progress(string stage, int jointIndex, double fraction, string message)
        {
            Application.Instance.AsyncInvoke(() =>
            {
                _stageLabel.Text = message;
                _progress.Value = Math.Max(0, Math.Min(1000, (int)(fraction * 1000)));
                AppendLog($"[{stage}] {message}");
            });
        }

        /// <summary>Called by the worker after each readback to display the live firmware value.</summary>
        public void LiveReadback(double[] firmwareAngles)
        {
            // NaN entries appear as "n/a" and others with four decimals, e.g. [0.1234,   n/a ].
            Application.Instance.AsyncInvoke(() =>
            {
                _readbackLabel.Text = $"Firmware readback: [{string.Join(", ",
                    firmwareAngles.Select(a => double.IsNaN(a) ? "  n/a " : a.ToString("F4")))}]";
            });
        }

        // =====================================================================
        // Internals
        // =====================================================================

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // While the session runs, the close is refused and turned into a cancel request; the
            // finally block in StartLiveWorker calls Close again once it has stopped.
            if (_running)
            {
                e.Cancel = true;
                _closeRequested = true;
                _cts.Cancel();
                _stageLabel.Text = "Stopping safely before closing...";
            }
        }

        private void ClearQuestion()
        {
            _questionLabel.Text = "";
            _answerPanel.Content = null;
        }

        private void AppendLog(string line)
        {
            // scrollToCursor keeps the newest line visible.
            _log.Append(line + Environment.NewLine, scrollToCursor: true);
        }

        /// <summary>
        /// Falls back to "joint j" when names are null or too short; e.g. index 6 with six names
        /// gives "joint 6".
        /// </summary>
        private string JointName(int j) =>
            _jointNames != null && j < _jointNames.Length ? _jointNames[j] : $"joint {j}";

        /// <summary>
        /// Forward kinematics exactly as the slicer does it — URDF joint values
        /// mapped through Movable axes, FK'd with or without the tool. This is
        /// the same action surface the verification ghost uses, so displayed
        /// poses and computed residuals can never disagree.
        /// </summary>
        private (double x, double y, double z) ComputeFk(double[] q)
        {
            // Drops the orientation so the live session's FK callback only sees the position.
            var (x, y, z, _, _, _) = ComputeFkPlane(q);
            return (x, y, z);
        }

        /// <summary>Flange position plus orientation (XAxis / YAxis / ZAxis).</summary>
        private (double x, double y, double z, Vector3d xaxis, Vector3d yaxis, Vector3d zaxis) ComputeFkPlane(double[] q)
        {
            // URDF movable-joint values are reordered into the chain's active order before FK, and
            // the tool is included only when one was given; _chain must not be null here.
            var active = Helpers.JointOrder.MovableToActive(_chain, q);
            var plane = _tool != null
                ? _chain.ComputeFKWithTool(active)
                : _chain.ComputeFK(active);
            return (plane.OriginX, plane.OriginY, plane.OriginZ,
                    plane.XAxis, plane.YAxis, plane.ZAxis);
        }

        /// <summary>
        /// Tait-Bryan extraction in KUKA convention (rotation = Rz(A)·Ry(B)·Rx(C),
        /// B in [-90°, 90°]). Gimbal-lock cases are not treated specially; this is a
        /// human-readable comparison aid, not a lossless conversion.
        /// </summary>
        private static double[] KukaAbcDegrees((double x, double y, double z, Vector3d xa, Vector3d ya, Vector3d za) f)
        {
            // Only the X axis (the first column) and the Z components of the Y and Z axes are
            // needed.
            double m00 = f.xa.X, m10 = f.xa.Y, m20 = f.xa.Z;
            double m21 = f.ya.Z; double m22 = f.za.Z;
            // B stays within ±90° because the second atan2 argument is never negative. Example: a
            // frame rotated 90° about Z has X axis (0,1,0), Y axis (−1,0,0) and Z axis (0,0,1),
            // giving A = atan2(1,0) = 90°, B = 0 and C = atan2(0,1) = 0.
            double b = Math.Atan2(-m20, Math.Sqrt(m00 * m00 + m10 * m10));
            double a = Math.Atan2(m10, m00);
            double c = Math.Atan2(m21, m22);
            const double d2r = 180.0 / Math.PI;
            // Degrees are returned in A, B, C order, which DescribePose prints as abc[0], abc[1],
            // abc[2].
            return new[] { a * d2r, b * d2r, c * d2r };
        }
    }
}
