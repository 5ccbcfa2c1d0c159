using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Eto.Forms;
using Grasshopper.Kernel;
using GH_IO.Serialization;
using Beltelor.Core.Calibration;
using Beltelor.Core.Configs;
using Beltelor.Core.IO;
using Beltelor.Core.Models;
using Beltelor.Core.Parsers;
using Beltelor.Grasshopper.Dialogs;
using Beltelor.Grasshopper.Helpers;
using Rhino;
using Rhino.UI;

namespace Beltelor.Grasshopper.Components
{
    /// <summary>
    /// Verify a joint mapping — the Px-CalibrateMapping companion that CHECKS rather than learns.
    /// Calibration and verification are deliberately separate: a mapping can be committed from web posture
    /// and verified later, and verification can be re-run without re-teaching.
    ///
    /// Two modes:
    ///   0 — LIVE READBACK: command test poses, read the robot's own reported joints back, compare
    ///       against the predicted JointMapping. Valid for robots that REPORT their pose.
    ///   1 — VENDOR-SIMULATOR ORACLE: for robots that do not (KUKA & co.) — the operator types the
    ///       predicted numbers into the manufacturer's simulator and records Match / Mismatch.
    ///
    /// Transport notes: this component owns its own serial port for the duration of the wizard and
    /// HANDS THE PORT BACK before re-solving — streaming and calibration cannot share one port, and
    /// the wizard checks the arbiter, so the error tells the operator that stopping the streaming
    /// component is what's needed.
    /// </summary>
    public class VerifyMappingComponent : GH_Component
    {
        // Inputs retained for the wizard (SolveInstance re-runs on every parameter change; these
        // must survive until "Verify…" is clicked).
        private int _mode;
        private string _configPath = "";
        private string _mappingId = "";
        private string _urdfOverride = "";
        private string _comPort = "COM3";
        private int _protocol = 1;
        private int _baudRate;
        private List<int> _servoIds = new List<int>();
        private int _poseCount = 5;
        private int _seed = 42;
        private string _operator = "";
        private ToolData _tool;     // optional: ToolData from Px-TCP, drawn on the ghost
        private string _updatedPath = "";
        private string _status = "Pick a config (right-click) or wire a path, then click 'Verify…'.";

        // Right-click selection.
        private string _selectionKey;   // "{robotModelId}/{mappingId}"; null = unset
        private Dictionary<string, LoadedRobotConfig> _registry;
        private bool _registryLoaded;
        private static Bitmap _cachedIcon = null;

        public VerifyMappingComponent()
            : base("Beltelor Verify Mapping", "Px-VerifyMapping",
                "Checks that a joint mapping is actually right, by testing it.\n\n" +
                "mode 0 — connected robot: sends it to test poses and compares where it says it is against where Beltelor predicted.\n" +
                "mode 1 — no connection (KUKA and similar): shows the numbers to type into the manufacturer's simulator and records whether each matched.\n\n" +
                "The result is written into the config, so Px-JointMap can show whether a mapping has been checked against hardware. The robot only moves while the window is open.",
                "Beltelor", "IO") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddIntegerParameter("mode", "mode",
                "0 = live readback (reporting robots), 1 = vendor-simulator oracle", GH_ParamAccess.item, 0);
            pManager.AddTextParameter("configPath", "configPath",
                "Path to the robot config YAML to verify (e.g. the output of\n" +
                "Px-CalibrateMapping). OPTIONAL — leave empty and right-click the\n" +
                "component to pick a config from the registry instead. A wired\n" +
                "path overrides the menu selection.",
                GH_ParamAccess.item);
            pManager.AddTextParameter("mappingId", "mappingId",
                "Mapping id inside the config. Default: the config's only mapping\n(or the one chosen in the right-click menu).",
                GH_ParamAccess.item, "");
            pManager.AddTextParameter("urdfPath", "urdfPath",
                "Optional URDF path override. Default: the path recorded in the\nconfig's kinematic description.",
                GH_ParamAccess.item, "");
            pManager.AddTextParameter("comPort", "comPort", "Serial port (live mode only).", GH_ParamAccess.item, "COM3");
            pManager.AddIntegerParameter("protocol", "protocol", "Live mode: 0 = Direct Hex, 1 = ESP32 JSON.",
                GH_ParamAccess.item, 1);
            pManager.AddIntegerParameter("baudRate", "baudRate", "Live mode baud. 0 = protocol default.",
                GH_ParamAccess.item, 0);
            pManager.AddIntegerParameter("servoIds", "servoIds", "Live mode servo IDs (hex protocol).",
                GH_ParamAccess.list);
            pManager.AddIntegerParameter("poseCount", "poseCount", "Number of multi-joint test poses.",
                GH_ParamAccess.item, 5);
            pManager.AddIntegerParameter("seed", "seed",
                "Pose generator seed (same seed → same poses, reproducible runs).", GH_ParamAccess.item, 42);
            pManager.AddTextParameter("operator", "operator",
                "Operator name recorded in the verification record.",
                GH_ParamAccess.item, Environment.UserName);
            pManager.AddGenericParameter("tool", "tool",
                "Optional: ToolData (from Px-TCP) to draw on the ghost and evaluate\n" +
                "the tool TIP. Use it when verifying with a fixed tool attached —\n" +
                "you then compare the tool tip against the predicted pose, which is\n" +
                "what actually follows the path.",
                GH_ParamAccess.item);
            // The remaining inputs run on defaults when unwired (SolveInstance reads with `ref` and
            // ignores GetData failure).
            pManager[1].Optional = true;
            // servoIds is a list input, so unwired means empty; the defaults in OpenWizard then
            // apply.
            pManager[7].Optional = true;
            pManager[11].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("configPath", "configPath",
                "Path of the config file carrying the new verification record\n(user-registry copy if the source was bundled).",
                GH_ParamAccess.item);
            pManager.AddTextParameter("status", "status", "Outcome of the last wizard run.", GH_ParamAccess.item);
        }

        public override void CreateAttributes()
        {
            m_attributes = new WizardButtonAttributes(this, "Verify…", OpenWizard);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Always read the workflow inputs so the wizard setup is current; solve stays passive.
            DA.GetData(0, ref _mode);
            string wiredPath = "", wiredMapping = "";
            DA.GetData(1, ref wiredPath);
            DA.GetData(2, ref wiredMapping);
            DA.GetData(3, ref _urdfOverride);
            DA.GetData(4, ref _comPort);
            DA.GetData(5, ref _protocol);
            DA.GetData(6, ref _baudRate);
            // GetDataList appends to the list, and an unwired input leaves it untouched. A fresh
            // list each solve stops old IDs from carrying over.
            _servoIds = new List<int>();
            DA.GetDataList(7, _servoIds);
            DA.GetData(8, ref _poseCount);
            DA.GetData(9, ref _seed);
            DA.GetData(10, ref _operator);
            // Optional tool: Px-TCP emits ToolData directly, but a panel/wire may deliver it wrapped.
            _tool = null;
            object rawTool = null;
            if (DA.GetData(11, ref rawTool))
            {
                if (rawTool is ToolData td) _tool = td;
                else if (rawTool is global::Grasshopper.Kernel.Types.GH_ObjectWrapper wrap
                      && wrap.Value is ToolData wtd) _tool = wtd;
            }

            EnsureRegistryLoaded();

            // A wired configPath overrides the right-click selection.
            if (!string.IsNullOrWhiteSpace(wiredPath))
            {
                _configPath = wiredPath;
                _mappingId = wiredMapping;
                Message = "wired path";
            }
            else
            {
                string menuPath, menuMapping, menuLabel;
                if (TryResolveSelection(out menuPath, out menuMapping, out menuLabel))
                {
                    _configPath = menuPath;
                    // When the config comes from the menu, a non-empty wired mappingId still
                    // overrides the mapping picked in the menu.
                    _mappingId = string.IsNullOrWhiteSpace(wiredMapping) ? menuMapping : wiredMapping;
                    Message = menuLabel;
                }
                else
                {
                    _configPath = "";
                    // Clearing the path makes OpenWizard report "No config selected" instead of
                    // reusing an older path.
                    _mappingId = wiredMapping;
                    Message = "no config selected";
                }
            }

            // Outputs report the last wizard run, not this solve. Solving never moves the robot.
            DA.SetData(0, _updatedPath);
            DA.SetData(1, _status);
        }

        /// <summary>Parse the current right-click selection "{robotModelId}/{mappingId}" and resolve it
        /// against the registry. Returns false when nothing is selected or the entry has disappeared.</summary>
        private bool TryResolveSelection(out string path, out string mappingId, out string label)
        {
            path = null; mappingId = null; label = null;
            if (string.IsNullOrEmpty(_selectionKey) || _registry == null) return false;
            // Split at the first '/' only, so a mapping id that contains '/' stays whole:
            // "arm/a/b" gives model "arm" and mapping "a/b". A model id with '/' in it would not
            // resolve.
            var parts = _selectionKey.Split(new[] { '/' }, 2);
            if (parts.Length != 2) return false;
            if (!_registry.TryGetValue(parts[0], out var reg)) return false;
            if (!reg.Mappings.ContainsKey(parts[1])) return false;
            path = reg.SourceFile;
            mappingId = parts[1];
            label = $"{reg.DisplayName} · {parts[1]}";
            return true;
        }

        private void EnsureRegistryLoaded()
        {
            // Load once per instance. A load failure leaves an empty registry and is not retried
            // until "Reload Registry" clears the flag.
            if (_registryLoaded) return;
            try { _registry = RobotConfigLoader.LoadAll(GetGhaDirectory()); }
            catch { _registry = new Dictionary<string, LoadedRobotConfig>(); }
            _registryLoaded = true;
        }

        /// <summary>Right-click menu: pick which robot+mapping the wizard targets. The user sees what
        /// is in the registry and chooses.</summary>
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            EnsureRegistryLoaded();

            Menu_AppendSeparator(menu);
            Menu_AppendItem(menu, "Config to verify:", null, false);

            if (_registry != null && _registry.Count > 0)
            {
                foreach (var kv in _registry.OrderBy(k => k.Key))
                {
                    var reg = kv.Value;
                    Menu_AppendSeparator(menu);
                    string prof = !string.IsNullOrEmpty(reg.ProfileId) ? $" · {reg.ProfileId}" : "";
                    string src  = reg.SourceFile != null ? $" — {Path.GetFileName(reg.SourceFile)}" : "";
                    Menu_AppendItem(menu, $"── {reg.DisplayName} ({reg.Dof} DOF{prof}){src} ──", null, false);

                    foreach (var m in reg.Mappings)
                    {
                        // Must stay "{RobotModelId}/{mappingId}", the format TryResolveSelection
                        // splits and Write/Read persist.
                        string key = reg.RobotModelId + "/" + m.Key;
                        var jm = m.Value;
                        string prov = jm.Provenance.HasValue
                            ? " — " + ProvenanceLabels.ToDisplayLabel(jm.Provenance.Value) : "";
                        if (jm.Verification == ProvenanceMethod.VendorSimulatorVerification) prov += " (oracle-verified)";
                        Menu_AppendItem(menu, $"  {m.Key}{prov}", (s, e) => SetSelection(key),
                            true, _selectionKey == key);
                    }
                }
            }
            else
            {
                Menu_AppendItem(menu, "  (registry empty — run Px-CalibrateMapping first)", null, false);
            }

            Menu_AppendSeparator(menu);
            Menu_AppendItem(menu, "↻ Reload Registry", (s, e) =>
            {
                // Clear both fields so the solve triggered by ExpireSolution reloads the registry
                // from disk.
                _registryLoaded = false; _registry = null;
                ExpireSolution(true);
            });
            Menu_AppendItem(menu, "📁 Open registry folder", (s, e) =>
            {
                try
                {
                    string dir = CalibrationYamlWriter.UserRegistryDirectory;
                    Directory.CreateDirectory(dir);
                    Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
                }
                catch (Exception ex) { RhinoApp.WriteLine("Could not open folder: " + ex.Message); }
            });
        }

        private void SetSelection(string key)
        {
            // Re-picking the current entry records no undo step and triggers no re-solve.
            if (_selectionKey == key) return;
            RecordUndoEvent("Select Config to Verify");
            _selectionKey = key;
            ExpireSolution(true);
        }

        // Persist the selection inside the .gh/.ghx so it survives save/reload.
        public override bool Write(GH_IWriter writer)
        {
            // Nothing is written when unset. Read leaves the selection unchanged when the key is
            // absent or empty.
            if (!string.IsNullOrEmpty(_selectionKey))
                writer.SetString("VerifySelectionKey", _selectionKey);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            string key = null;
            if (reader.TryGetString("VerifySelectionKey", ref key) && !string.IsNullOrEmpty(key))
                _selectionKey = key;
            return base.Read(reader);
        }

        // ===============================================================
        // Wizard launch
        // ===============================================================

        private void OpenWizard()
        {
            // ---- Load + validate the inputs ----
            // configPath is SUPPOSED to be wired (or set via the menu) to a robot config YAML — the
            // output of Px-CalibrateMapping or a config under %APPDATA%\Beltelor\Registry. If a runtime
            // value (a JointMapping object) ends up there instead, the error message points at the
            // contract mismatch rather than telling the user to "set configPath explicitly", which
            // would just repeat what the panel already shows.
            if (string.IsNullOrWhiteSpace(_configPath) || !File.Exists(_configPath))
            {
                // Detection is a case-insensitive substring test for "JointMapping" in the text
                // that arrived as a path.
                bool lookedLikeJointMapping = _configPath != null
                    && _configPath.IndexOf("JointMapping", StringComparison.OrdinalIgnoreCase) >= 0;
                if (lookedLikeJointMapping)
                    Fail("It looks like a JointMapping object (from Px-JointMap) is wired into configPath. "
                         + "Px-VerifyMapping needs the FILE PATH of the robot config YAML — it reads the URDF "
                         + "limits and writes the verification record back. Wire the 'configPath' OUTPUT of "
                         + "Px-CalibrateMapping here, or a text path such as "
                         + "%APPDATA%\\Beltelor\\Registry\\<model>.yaml.\n\n(Px-JointMap's output is for "
                         + "Px-Serial / Px-ReadJoints, not here.)");
                else if (string.IsNullOrWhiteSpace(_configPath))
                    Fail("No config selected. Right-click the component and pick a config from the "
                         + "registry, or wire a path / the configPath output of Px-CalibrateMapping.");
                else
                    Fail($"configPath not found: '{_configPath}'. Provide the path to a robot config YAML "
                         + "(e.g. %APPDATA%\\Beltelor\\Registry\\<model>.yaml).");
                return;
            }

            RobotConfigFile raw;
            LoadedRobotConfig reg;
            try
            {
                // Both loads are needed. raw keeps the file's kinematic descriptions and firmware
                // profiles for the lookups below. reg supplies the parsed JointMapping objects.
                raw = RobotConfigLoader.LoadRaw(_configPath);          // user copy — never the bundled fixture
                reg = RobotConfigLoader.LoadFile(_configPath, GetGhaDirectory());
            }
            catch (Exception ex) { Fail("Config load failed: " + ex.Message); return; }
            if (raw == null || reg == null) { Fail("File is not a valid robot config (see Px-JointMap warnings)."); return; }

            string mappingId = _mappingId;
            if (string.IsNullOrWhiteSpace(mappingId))
            {
                // An empty mappingId is resolved automatically only when the config has exactly
                // one mapping. Zero or several mappings fail with a request to set it.
                if (reg.Mappings.Count != 1)
                { Fail($"Config has {reg.Mappings.Count} mappings — set mappingId explicitly."); return; }
                mappingId = reg.Mappings.Keys.First();
            }
            if (!reg.Mappings.TryGetValue(mappingId, out JointMapping mapping))
            { Fail($"Mapping '{mappingId}' not found/valid in config."); return; }

            // URDF: explicit override, else the mapping's kinematic description (relative paths
            // resolve against the .gha directory).
            var mappingCfg = raw.JointMappings.FirstOrDefault(m =>
                string.Equals(m.Id, mappingId, StringComparison.OrdinalIgnoreCase));
            string urdfPath = _urdfOverride;
            if (string.IsNullOrWhiteSpace(urdfPath))
            {
                var desc = raw.KinematicDescriptions?.FirstOrDefault(d =>
                    string.Equals(d.Id, mappingCfg?.FromDescription, StringComparison.OrdinalIgnoreCase));
                if (desc != null)
                {
                    urdfPath = desc.Path;
                    if (!Path.IsPathRooted(urdfPath))
                        urdfPath = Path.Combine(GetGhaDirectory(),
                            urdfPath.Replace('/', Path.DirectorySeparatorChar));
                }
            }
            if (string.IsNullOrWhiteSpace(urdfPath) || !File.Exists(urdfPath))
            { Fail($"URDF not found ('{urdfPath}'). Set urdfPath explicitly."); return; }

            RobotChain chain;
            try { chain = URDFParser.Parse(urdfPath); }
            catch (Exception ex) { Fail("URDF parse failed: " + ex.Message); return; }

            // ---- Build the backend contract: Px-side joint list + pose limits ----
            // Actuated joints only, in URDF tree order, so source index i ↔ joints[i].
            var joints = chain.AllJoints.Where(j => j.Type != "fixed").ToList();
            int dof = joints.Count;
            var lower = new double[dof];
            var upper = new double[dof];
            var names = new string[dof];
            var mapped = new HashSet<int>(mapping.GetEntries().Select(e => e.SourceIndex));
            for (int k = 0; k < dof; k++)
            {
                names[k] = joints[k].Name;
                // Pose sampling must stay within the MAPPED source joints' limits; unmapped joints
                // are pinned at 0 (they're not being verified).
                if (mapped.Contains(k)) { lower[k] = joints[k].LimitLower; upper[k] = joints[k].LimitUpper; }
                else { lower[k] = 0.0; upper[k] = 0.0; }
            }

            // Angle unit: the firmware profile says what the target backend speaks.
            var profile = raw.FirmwareProfiles?.FirstOrDefault(f =>
                string.Equals(f.Id, mappingCfg?.ToFirmware, StringComparison.OrdinalIgnoreCase));
            // Only an AngleUnit of "degrees" (any case) selects degrees. Any other unit, or no
            // matching profile, leaves this false.
            bool verifyDegrees = string.Equals(profile?.AngleUnit, "degrees", StringComparison.OrdinalIgnoreCase);

            // ---- Fail-fast port ownership before any serial I/O (Live mode only) ----
            var mode = _mode == 1 ? VerificationMode.Oracle : VerificationMode.Live;
            IDisposable portLease = null;
            Func<ICalibrationTransport> makeTransport = null;
            if (mode == VerificationMode.Live)
            {
                // Take the port lease before any serial I/O and fail at once if another component
                // holds it. The lease is released only in the finally below, after the modal
                // dialog has closed. Oracle mode takes no lease and passes a null transport
                // factory.
                portLease = SerialPortArbiter.TryAcquire(_comPort, "Px-VerifyMapping wizard",
                        true, out string holder);
                if (portLease == null)
                {
                    Fail($"Serial port {_comPort} is currently held by '{holder}'. " +
                         "Stop the streaming component first, then relaunch.");
                    return;
                }
                // Baud 0 or below falls back to the protocol default: 115200 for ESP32 JSON,
                // 1000000 for Direct Hex.
                int baud = _baudRate > 0 ? _baudRate : (_protocol == 1 ? 115200 : 1000000);
                // With no servoIds wired, IDs default to 1..mapping.Count. For example, a 6-entry
                // mapping gives 1,2,3,4,5,6.
                var ids = _servoIds.Count > 0
                    ? _servoIds.Select(i => (byte)i).ToArray()
                    : Enumerable.Range(1, mapping.Count).Select(i => (byte)i).ToArray();
                makeTransport = _protocol == 1
                    ? (Func<ICalibrationTransport>)(() => new RoarmJsonTransport(_comPort, baud, mapping.Count))
                    : (() => new FeetechHexTransport(_comPort, baud, ids, 150));
            }

            try
            {
                using var dlg = new Dialogs.VerificationWizardDialog(
                    mode, makeTransport, mapping, chain,
                    _configPath, mappingId, _operator,
                    lower, upper, names,
                    _poseCount, _seed, verifyDegrees, _tool);

                dlg.ShowModal(RhinoEtoApp.MainWindow);
                _status = dlg.OutcomeSummary;
                // Only a run that reports a written path replaces the output path. A cancelled or
                // failed run keeps the previous one.
                if (!string.IsNullOrEmpty(dlg.UpdatedConfigPath)) _updatedPath = dlg.UpdatedConfigPath;
            }
            finally
            {
                // Release the port before the re-solve, so a streaming component that re-solves
                // can take it.
                portLease?.Dispose();
            }
            // Re-solve passively so the updated config info shows; the port is already released.
            ExpireSolution(true);
        }

        private void Fail(string message)
        {
            // The "NOT STARTED" prefix marks a run that never reached the robot. ExpireSolution
            // pushes the status to the output.
            _status = "NOT STARTED: " + message;
            Eto.Forms.MessageBox.Show(message, "Px-VerifyMapping", MessageBoxType.Error);
            ExpireSolution(true);
        }

        private string GetGhaDirectory()
        {
            var loc = Assembly.GetExecutingAssembly().Location;
            return Path.GetDirectoryName(loc) ?? "";
        }

        protected override Bitmap Icon
        {
            get
            {
                // Static cache: the icon is drawn once per process and shared by all instances.
                if (_cachedIcon == null)
                {
                    var bmp = new Bitmap(24, 24);
                    try
                    {
                        using (var g = Graphics.FromImage(bmp))
                        {
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                            g.Clear(Color.Transparent);
                            // Target (verify against it) with a green check.
                            using (var pen = new Pen(Color.FromArgb(100, 80, 180, 255), 1.5f))
                            {
                                g.DrawEllipse(pen, 5, 5, 14, 14);
                                g.DrawLine(pen, 12, 2, 12, 5);
                                g.DrawLine(pen, 12, 19, 12, 22);
                                g.DrawLine(pen, 2, 12, 5, 12);
                                g.DrawLine(pen, 19, 12, 22, 12);
                            }
                            using (var chk = new Pen(Color.FromArgb(255, 120, 220, 80), 2.5f))
                            {
                                g.DrawLine(chk, 6, 12, 10, 16);
                                g.DrawLine(chk, 10, 16, 18, 6);
                            }
                            _cachedIcon = (Bitmap)bmp.Clone();
                        }
                    }
                    catch { _cachedIcon = bmp; }
                }
                return _cachedIcon;
            }
        }

        /// <summary>
        /// This GUID identifies the component in saved definitions. Changing it orphans existing
        /// instances.
        /// </summary>
        public override Guid ComponentGuid => new Guid("3A9C5E1B-7D2F-4B6A-8C0E-5F1D3B7A9E42");
    }
}
