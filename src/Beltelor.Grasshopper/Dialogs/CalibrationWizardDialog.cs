/*
 * Runs a robot calibration session on a background task inside a resizable Eto dialog, and also
 * serves as the session's operator. The session calls back into ConfirmAsync, AskDirectionAsync,
 * ShowPose, Progress and LiveReadback from off the UI thread, and those callbacks post their work
 * to it through AsyncInvoke or InvokeOnUiThread. Showing the dialog starts the worker. The Stop
 * button, or closing while a run is active, cancels one shared token source, and a close requested
 * during a run is deferred until the worker's finally block finishes. Only a result with AllPassed
 * enables Write config, which writes the file and closes the dialog. Afterwards the caller reads
 * the outcome from WrittenConfigPath and OutcomeSummary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Grasshopper;
using Beltelor.Core.Calibration;
using Beltelor.Core.Models;
using Beltelor.Grasshopper.Helpers;
using Rhino;

namespace Beltelor.Grasshopper.Dialogs
{
    public class CalibrationWizardDialog : Dialog, ICalibrationOperator
    {
        
        /// <summary>
        /// Called once per run, on the worker thread; the transport it returns is disposed in the
        /// worker's finally block if it implements IDisposable.
        /// </summary>
        private readonly Func<ICalibrationTransport> _transportFactory;
        
        private readonly JointPlan[] _plan;
        
        private readonly int _urdfDof;
        
        private readonly RobotChain _chain;
        
        private readonly CalibrationYamlWriter.RobotIdentity _identity;
        
        private readonly CalibrationSettings _settings;
        
        /// <summary>
        /// Joint indices whose direction prompt tells the operator to judge by the physical arm,
        /// because the preview will not move for them; a null argument becomes an empty set, so
        /// Contains needs no null check.
        /// </summary>
        private readonly HashSet<int> _ghostlessJoints;
        
        private readonly ToolData _tool;
        
        /// <summary>
        /// Passed unchanged to the session's IsPoseSafe property.
        /// </summary>
        private readonly Func<double[], bool> _isPoseSafe;
        
        /// <summary>
        /// One source serves the dialog's whole lifetime; Stop and a close during a run both cancel
        /// it, and nothing here resets it.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        
        private readonly GhostPoseConduit _conduit;
        
        private Task _worker;
        
        /// <summary>
        /// True from StartWorker until the worker's finally posts back to the UI thread; OnClosing
        /// uses it to veto a close while the session still drives the robot.
        /// </summary>
        private bool _running;
        
        /// <summary>
        /// Set when a close is attempted during a run; the worker's finally block then calls Close
        /// again, and that call succeeds because _running is cleared first.
        /// </summary>
        private bool _closeRequested;
        
        /// <summary>
        /// Assigned on the worker thread before the UI update that enables Write config, so a click
        /// on that button sees the result.
        /// </summary>
        private CalibrationResult _result;
        
        private readonly Label _stageLabel;
        
        private readonly ProgressBar _progress;
        
        private readonly Label _readbackLabel;
        
        private readonly Label _questionLabel;
        
        private readonly Panel _answerPanel;
        
        private readonly TextArea _log;
        
        private readonly Button _stopButton;
        
        private readonly Button _writeButton;
        
        private readonly Button _closeButton;
        
        /// <summary>
        /// Null unless CalibrationYamlWriter returned a path, which happens only after a passing
        /// run and a Write config click.
        /// </summary>
        public string WrittenConfigPath
        {
            get;
            private set;
        }
        
        /// <summary>
        /// Null until the worker reports an outcome; a successful write overwrites the "not yet
        /// written" text with the path.
        /// </summary>
        public string OutcomeSummary
        {
            get;
            private set;
        }
        
        public CalibrationWizardDialog(Func<ICalibrationTransport> transportFactory, JointPlan[] plan, int urdfDof,
            RobotChain chain, CalibrationYamlWriter.RobotIdentity identity, CalibrationSettings settings,
            HashSet<int> ghostlessJoints, ToolData tool, Func<double[], bool> isPoseSafe)
        {
            _transportFactory = transportFactory;
            _plan = plan;
            _urdfDof = urdfDof;
            _chain = chain;
            _identity = identity;
            // A null settings argument falls back to default CalibrationSettings.
            _settings = settings ?? new CalibrationSettings();
            _ghostlessJoints = ghostlessJoints ?? new HashSet<int>();
            _tool = tool;
            _isPoseSafe = isPoseSafe;
            // The tool is set on the chain before any ShowPose call, so previews include it.
            if (_chain != null) _chain.ActiveTool = tool;
            _conduit = new GhostPoseConduit();

            Title = "Px-CalibrateMapping — " + identity.ModelId;
            Resizable = true;
            ClientSize = new Size(720, 560);
            Padding = 10;

            _stageLabel = new Label { Text = "Starting..." };
            // Progress uses a 0–1000 scale so the session's fraction maps to thousandths.
            _progress = new ProgressBar { MinValue = 0, MaxValue = 1000 };
            _readbackLabel = new Label { Text = "Firmware readback: —" };
            _questionLabel = new Label();
            _answerPanel = new Panel();
            _log = new TextArea { ReadOnly = true };
            _stopButton = new Button { Text = "■ Stop" };
            _writeButton = new Button { Text = "Write config", Enabled = false };
            _closeButton = new Button { Text = "Close" };
            _stopButton.Click += OnStopClicked;
            _writeButton.Click += OnWriteClicked;
            _closeButton.Click += OnCloseClicked;

            // The log is the only item that stretches when the dialog is resized.
            Content = new StackLayout
            {
                Spacing = 8,
                Items =
                {
                    _stageLabel, _progress, _readbackLabel, _questionLabel, _answerPanel,
                    new StackLayoutItem(_log, true),
                    new StackLayout { Orientation = Orientation.Horizontal, Spacing = 8, Items = { _stopButton, _writeButton, _closeButton } }
                }
            };
            // The worker starts on Shown rather than in the constructor, so the controls exist
            // before callbacks post updates to them.
            Shown += OnDialogShown;
            Closing += OnClosing;
            Closed += OnDialogClosed;
        }

        private void StartWorker()
        {
            // Preview drawing is turned on before the session can call ShowPose; OnDialogClosed
            // turns it off again.
            _conduit.Enabled = true;
            _running = true;
            _stageLabel.Text = "Connecting...";
            AppendLog("Robot: " + _identity.ModelId + " (" + _plan.Length + " joints, URDF DOF " + _urdfDof + ")");
            AppendLog("Poses per joint: " + _settings.PosesPerJoint + ", safe range fraction: " + _settings.SafeRangeFraction.ToString("P0"));
            // The session runs off the UI thread, so every control change from here goes through
            // Application.Instance.AsyncInvoke.
            _worker = Task.Run(async () =>
            {
                ICalibrationTransport transport = null;
                try
                {
                    transport = _transportFactory();
                    // The dialog passes itself as the ICalibrationOperator, so the session's
                    // questions and progress calls come back to the methods below.
                    CalibrationResult result = await new CalibrationSession(transport, this, _plan, _urdfDof, _settings)
                    {
                        IsPoseSafe = _isPoseSafe
                    }.RunAsync(_cts.Token);
                    _result = result;
                    Application.Instance.AsyncInvoke(() =>
                    {
                        foreach (string line in result.Log)
                        {
                            AppendLog(line);
                        }
                        if (result.AllPassed)
                        {
                            _stageLabel.Text = "✔ Calibration PASSED — review residuals, then write the config.";
                            _stageLabel.TextColor = Colors.Green;
                            AppendLog(SummaryTable(result));
                            _writeButton.Enabled = true;
                            OutcomeSummary = "Calibration passed; config not yet written.";
                        }
                        else
                        {
                            _stageLabel.Text = "✘ Calibration FAILED — no config will be written.";
                            _stageLabel.TextColor = Colors.Red;
                            AppendLog(SummaryTable(result));
                            AppendLog("");
                            AppendLog("A failing fit residual means the joint relationship is empirically NOT affine (coupling or nonlinearity), or the servo is not tracking. Emitting a subtly wrong Tier-2 config would be worse than emitting none.");
                            // Joins the name and note of each failed joint, for example "J2: note
                            // | J4: note". When no joint failed on its own, DefaultIfEmpty
                            // supplies one fallback: "see log" if the composite check passed,
                            // otherwise the composite-failure text.
                            OutcomeSummary = "Calibration FAILED: " + string.Join(" | ", result.Joints.Where(j => !j.Passed).Select(j => j.JointName + ": " + j.Note).DefaultIfEmpty(result.CompositePassed ? "see log" : "multi-joint composite check failed"));
                        }
                    });
                }
                catch (OperationCanceledException)
                {
                    // Also reached when an operator question is cancelled, because AskAsync then
                    // yields a cancelled task and awaiting it throws TaskCanceledException, which
                    // derives from OperationCanceledException.
                    Application.Instance.AsyncInvoke(() =>
                    {
                        _stageLabel.Text = "■ Stopped — safe stop commanded, no config written.";
                        _stageLabel.TextColor = Colors.Orange;
                        OutcomeSummary = "Calibration cancelled by operator; no config written.";
                    });
                }
                catch (Exception ex)
                {
                    Application.Instance.AsyncInvoke(() =>
                    {
                        _stageLabel.Text = "✘ Error — safe stop commanded, no config written.";
                        _stageLabel.TextColor = Colors.Red;
                        AppendLog("ERROR: " + ex.Message);
                        OutcomeSummary = "Calibration error: " + ex.Message;
                    });
                }
                finally
                {
                    // Disposal errors are swallowed so the UI reset below still gets posted.
                    try
                    {
                        (transport as IDisposable)?.Dispose();
                    }
                    catch
                    {
                    }
                    // Clears the running state and the pending question, and finishes a deferred
                    // close now that OnClosing will no longer veto it.
                    Application.Instance.AsyncInvoke(() =>
                    {
                        _running = false;
                        _stopButton.Enabled = false;
                        ClearQuestion();
                        if (_closeRequested)
                        {
                            Close();
                        }
                    });
                }
            });
        }
        
        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Vetoes the close while running; it cancels instead and lets the worker's finally
            // block close the dialog.
            if (_running)
            {
                e.Cancel = true;
                _closeRequested = true;
                _cts.Cancel();
                _stageLabel.Text = "Stopping safely before closing...";
            }
        }
        
        private void WriteConfigAndClose()
        {
            try
            {
                // Rechecks the pass state here even though the button is only enabled after a
                // pass.
                if (_result == null || !_result.AllPassed)
                {
                    throw new InvalidOperationException("No passing calibration result.");
                }
                WrittenConfigPath = CalibrationYamlWriter.WriteCalibratedConfig(_identity, _result);
                OutcomeSummary = "Calibration passed; Tier-2 config written to " + WrittenConfigPath;
                // The dialog closes only after a write succeeds; on an exception it stays open
                // with a message box, so the operator can retry.
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Failed to write config: " + ex.Message, "Px-CalibrateMapping", MessageBoxType.Error);
            }
        }
        
        public Task<bool> ConfirmAsync(string title, string message, CancellationToken ct)
        {
            // Button 0 ("Confirm") maps to true and "Cancel" to false. If ct is cancelled,
            // AskAsync's task is cancelled, so this OnlyOnRanToCompletion continuation is
            // cancelled too rather than returning false.
            return AskAsync(title + "\n" + message, new string[]
                        {
                            "Confirm",
                            "Cancel"
                        }, ct).ContinueWith(t => t.Result == 0, TaskContinuationOptions.OnlyOnRanToCompletion);
        }
        
        public async Task<DirectionAnswer> AskDirectionAsync(int jointIndex, string jointName, CancellationToken ct)
        {
            // Joints in _ghostlessJoints get wording that relies on the physical arm, because
            // their preview does not move.
            string detail = _ghostlessJoints.Contains(jointIndex)
                        ? "This joint is NOT on the URDF's kinematic path to the TCP, so the ghost will NOT move — judge direction by the physical arm alone.\n"
                           + "Did the PHYSICAL joint rotate the way the firmware command implies (positive firmware = the profile's stated positive direction)?"
                        : "The GREEN ghost in the Rhino viewport shows the expected motion.\n"
                           + "Did the PHYSICAL joint move the same direction as the ghost?";
            string prompt = "Joint " + jointIndex + " (" + jointName + ") was jogged.\n" + detail + "\n\nNot sure it moved? Press \"Repeat move\" to jog it again from rest.";
            int answer = await AskAsync(prompt, new string[]
                        {
                            "↻ Repeat move",
                            "Same direction",
                            "Opposite direction",
                            "No movement",
                            "Stop"
                        }, ct);
            // Indices follow the order of the button labels; default covers index 4 ("Stop").
            switch (answer)
            {
                case 0:
                    return DirectionAnswer.Repeat;
                case 1:
                    return DirectionAnswer.Same;
                case 2:
                    return DirectionAnswer.Opposite;
                case 3:
                    return DirectionAnswer.NoMovement;
                default:
                    return DirectionAnswer.Stop;
            }
        }
        
        public void ShowPose(double[] urdfAngles)
        {
            // Without a chain there is nothing to preview, so the call returns without drawing.
            if (_chain == null)
            {
                return;
            }
            try
            {
                // Converts the URDF-ordered angles into the chain's active-joint list before
                // building meshes.
                List<double> active = JointOrder.MovableToActive(_chain, urdfAngles);
                List<Rhino.Geometry.Mesh> meshes = _tool != null
                            ? _chain.GetVisualsWithTool(active)
                            : _chain.GetVisuals(active);
                _conduit.SetMeshes(meshes);
                // The redraw is marshalled to Rhino's UI thread because the session calls ShowPose
                // from the worker; exceptions in the preview path are caught so a drawing failure
                // does not end the session.
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    RhinoDoc.ActiveDoc?.Views.Redraw();
                }));
            }
            catch
            {
            }
        }
        
        public void Progress(string stage, int jointIndex, double fraction, string message)
        {
            Application.Instance.AsyncInvoke(() =>
            {
                _stageLabel.Text = message;
                // Clamps and truncates, for example 0.4567 → 456, 1.2 → 1000, -0.1 → 0.
                _progress.Value = Math.Max(0, Math.Min(1000, (int)(fraction * 1000)));
                AppendLog("[" + (stage ?? "") + "] " + message);
            });
        }
        
        public void LiveReadback(double[] firmwareAngles)
        {
            // NaN entries show as "n/a"; all others show four decimals.
            Application.Instance.AsyncInvoke(() => _readbackLabel.Text = "Firmware readback: [" + string.Join(", ", firmwareAngles.Select(a => double.IsNaN(a) ? "  n/a " : a.ToString("F4"))) + "]");
        }
        
        private Task<int> AskAsync(string message, string[] buttons, CancellationToken ct)
        {
            // Completed either by a button click or by cancellation; both use TrySet, so whichever
            // comes first wins and the later one is ignored.
            TaskCompletionSource<int> tcs = new TaskCompletionSource<int>();
            CancellationTokenRegistration reg = ct.Register(() => tcs.TrySetCanceled());
            Application.Instance.AsyncInvoke(() =>
            {
                _questionLabel.Text = message;
                StackLayout layout = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 8 };
                for (int i = 0; i < buttons.Length; i++)
                {
                    // Copies the loop variable so each click handler captures its own button
                    // index.
                    int idx = i;
                    Button b = new Button { Text = buttons[i] };
                    b.Click += (s, e) =>
                    {
                        // Removes the buttons on the first click, so the question is answered only
                        // once.
                        ClearQuestion();
                        tcs.TrySetResult(idx);
                    };
                    layout.Items.Add(b);
                }
                _answerPanel.Content = layout;
            });
            // Yields the clicked button's index; a cancelled source leaves this continuation
            // cancelled instead of returning a value.
            return tcs.Task.ContinueWith(t =>
            {
                reg.Dispose();
                return t.Result;
            }, TaskContinuationOptions.OnlyOnRanToCompletion);
        }
        
        private void ClearQuestion()
        {
            _questionLabel.Text = "";
            _answerPanel.Content = null;
        }
        
        private void AppendLog(string line)
        {
            // Appends with scrolling to the end enabled, so the newest line stays visible.
            _log.Append(line + Environment.NewLine, true);
        }
        
        private static string SummaryTable(CalibrationResult r)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine();
            sb.AppendLine("──── Per-joint results ────");
            sb.AppendLine("joint              sign  scale      offset     gain    rms      max      verdict");
            foreach (JointCalibrationResult j in r.Joints)
            {
                // A failure shows its Note; a pass shows low confidence first, then any warning,
                // and otherwise plain "PASS".
                string verdict = j.Passed
                            ? j.LowConfidence
                                ? "PASS (low confidence) — " + j.Warning
                                : string.IsNullOrEmpty(j.Warning)
                                    ? "PASS"
                                    : "PASS (warn) — " + j.Warning
                            : "FAIL — " + j.Note;
                // An unnamed joint falls back to "joint" plus its firmware index, for example
                // "joint3"; the "+0;-0" format prints the sign as +1 or -1.
                sb.AppendLine((j.JointName ?? "joint" + j.FirmwareIndex).PadRight(18) + " " + j.DirectionSign.ToString("+0;-0").PadLeft(4) + " " + j.Scale.ToString("F4").PadLeft(9) + " " + j.Offset.ToString("F6").PadLeft(10) + " " + j.FittedGain.ToString("F4").PadLeft(7) + " " + j.ResidualRms.ToString("F5").PadLeft(8) + " " + j.ResidualMax.ToString("F5").PadLeft(8) + "  " + verdict);
            }
            // A NaN composite error leaves out the composite line.
            if (!double.IsNaN(r.CompositeMaxError))
            {
                sb.AppendLine("composite multi-joint check: max error " + r.CompositeMaxError.ToString("F5") + " rad → " + (r.CompositePassed ? "PASS" : "FAIL (coupling suspected)"));
            }
            return sb.ToString();
        }

        private void OnStopClicked(object s, EventArgs e)
        {
            AppendLog("STOP pressed — cancelling and commanding safe stop...");
            // Only cancels here; the worker's catch and finally blocks update the labels and
            // buttons once the session stops.
            _cts.Cancel();
        }

        private void OnWriteClicked(object s, EventArgs e)
        {
            WriteConfigAndClose();
        }

        private void OnCloseClicked(object s, EventArgs e)
        {
            Close();
        }

        private void OnDialogShown(object s, EventArgs e)
        {
            StartWorker();
        }

        private void OnDialogClosed(object s, EventArgs e)
        {
            // Stops the preview meshes from drawing once the dialog has closed.
            _conduit.Enabled = false;
        }
    }
}
