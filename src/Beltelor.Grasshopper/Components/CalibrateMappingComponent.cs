/*
 * Grasshopper component that gathers serial, URDF and QA-threshold inputs during each solve, then,
 * when its canvas button is clicked, checks them, builds a per-joint calibration plan, takes
 * exclusive hold of the serial port and runs a modal wizard dialog that moves the robot and writes
 * a YAML config. SolveInstance only caches inputs into fields and republishes the last wizard
 * outcome, so OpenWizard works from whatever the most recent solve stored. A right-click menu can
 * pick an existing registry config as a template; its values fill inputs that have no wire (text
 * inputs only when also blank), and the chosen model id is saved with the document so Read can
 * reapply it. Any failure before the wizard opens goes through Fail, which sets the status, shows
 * a warning box and re-solves so the status output updates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Eto.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Beltelor.Collision;
using Beltelor.Core.Calibration;
using Beltelor.Core.Configs;
using Beltelor.Core.IO;
using Beltelor.Core.Models;
using Beltelor.Core.Parsers;
using Beltelor.Grasshopper.Dialogs;
using Beltelor.Grasshopper.Helpers;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;

namespace Beltelor.Grasshopper.Components
{
    /// <summary>
    /// Runs the guided Tier-2 calibration wizard against a physical robot and emits a
    /// user-registry YAML config the rest of the stack can load by id.
    /// </summary>
    public class CalibrateMappingComponent : GH_Component
    {
        private string _comPort = "COM3";
        private int _protocol = 1;          // 0 feetech-hex, 1 esp32-json
        private int _baudRate = 0;          // 0 = protocol default
        private string _urdfPath = "";
        private string _modelId = "";
        private string _modelName = "";
        private string _manufacturer = "";
        private string _profileId = "";
        private string _operator = "";
        private List<int> _servoIds = new List<int>();   // empty → 1..N
        private double _directionJogDeg = 20.0;
        /// <summary>
        /// Both QA tolerances are passed on only when positive; OpenWizard substitutes these same
        /// defaults for zero or negative inputs.
        /// </summary>
        private double _gainTolerance = 0.05;
        private double _maxResidualRms = 0.02;
        /// <summary>
        /// These readonly lists are cleared and refilled on each solve rather than replaced, so
        /// BuildPlan and BuildCollisionPredicate always read the contents left by the latest solve.
        /// </summary>
        private readonly List<Mesh> _obstacles = new List<Mesh>();
        private readonly List<string> _jointNames = new List<string>();

        // Template (base input from an existing robot).
        private bool _templateActive;
        /// <summary>
        /// Snapshot of the registry config chosen from the menu. SolveInstance copies these into
        /// the live fields only for unwired inputs; they stay set after the template is cleared but
        /// are ignored while _templateActive is false.
        /// </summary>
        private string _tplModelId, _tplUrdf, _tplProfile, _tplModelName, _tplManufacturer;
        private int _tplProtocol, _tplBaud;
        private List<int> _tplServoIds = new List<int>();
        /// <summary>
        /// Filled lazily by EnsureRegistryLoaded and looked up by the model id that Write saves;
        /// _registryLoaded only becomes true after a load succeeds.
        /// </summary>
        private Dictionary<string, LoadedRobotConfig> _registry;
        private bool _registryLoaded;

        // Most recent wizard outcome — surfaced as component outputs so the user can chain
        // VerifyMapping off the produced file without leaving the canvas.
        private ToolData _tool;   // null unless wired
        /// <summary>
        /// Only replaced when a wizard run reports a written file, so a failed or cancelled run
        /// keeps the previous path on the output. Both this and the status survive through Write
        /// and Read.
        /// </summary>
        private string _configPath = "";
        private string _status = "Set inputs, then click 'Calibrate…' below.";

        public CalibrateMappingComponent()
            : base("Beltelor Calibrate Mapping", "Px-CalibrateMapping",
                "Measures how YOUR robot's joints relate to its URDF, and saves the result.\n\nEvery self-built arm is assembled a little differently, so the bundled configs are only a starting point. Run this once for numbers matched to your own robot; it then appears in the Px-JointMap dropdown.\n\nClick the button and a step-by-step window takes over. For robots that report their own position over serial. The robot only moves while that window is open.",
                "Beltelor", "IO")
        { }

        /// <summary>
        /// Registration order fixes the input indices used by SolveInstance, Unwired and the
        /// Optional flags below; inserting or reordering a parameter shifts every one of them.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("comPort", "comPort", "Serial port, e.g. COM3", GH_ParamAccess.item, "COM3");
            pManager.AddIntegerParameter("protocol", "protocol",
                "0 = Direct Hex (Feetech/SO-ARM), 1 = ESP32 JSON (Waveshare RoArm)",
                GH_ParamAccess.item, 1);
            pManager.AddIntegerParameter("baudRate", "baudRate",
                "Baud rate. 0 = protocol default (1000000 hex / 115200 JSON).",
                GH_ParamAccess.item, 0);
            pManager.AddTextParameter("urdfPath", "urdfPath",
                "Path to the robot's URDF. Joint names, limits and the safe jog\n" +
                "range come from here; the emitted config records its checksum.", GH_ParamAccess.item);
            pManager.AddTextParameter("modelId", "modelId",
                "Registry id for the emitted config, e.g. 'roarm-m3'.\n" +
                "An existing user config with this id will be OVERWRITTEN.", GH_ParamAccess.item);
            pManager.AddTextParameter("profileId", "profileId",
                "Optional — a convention profile to inherit sign and protocol settings from, for robots in a known family.\n\n⚠ Using the wrong one gives the wrong joint count or unit. Leave empty unless you know the profile matches your arm.",
                GH_ParamAccess.item, "");
            pManager.AddTextParameter("modelName", "modelName", "Display name (default: modelId).",
                GH_ParamAccess.item, "");
            pManager.AddTextParameter("manufacturer", "manufacturer", "Manufacturer (metadata only).",
                GH_ParamAccess.item, "");
            pManager.AddIntegerParameter("servoIds", "servoIds",
                "Optional: physical servo IDs addressed on the bus, in the same\n" +
                "order as jointNames. This is the HARDWARE side (which servo);\n" +
                "jointNames is the URDF side (which joint). Defaults to 1..N —\n" +
                "only set it if your servos aren't numbered 1..N in that order.",
                GH_ParamAccess.list);
            pManager.AddTextParameter("operator", "operator",
                "Operator name recorded in the calibration record.",
                GH_ParamAccess.item, Environment.UserName);
            pManager.AddNumberParameter("directionJogDeg", "jogDeg",
                "Size of the per-joint direction-test jog, in degrees.\n" +
                "Bigger = easier to see which way the joint moved. Default 20°.",
                GH_ParamAccess.item, 20.0);
            pManager.AddNumberParameter("gainTolerance", "gainTol",
                "QA gate: allowed deviation of the fitted reported-vs-commanded gain from 1.0.\n" +
                "Strict default 0.05. Loosen ONLY for a known-compliant arm after a clean (obstruction-free) run — the residual is recorded either way.",
                GH_ParamAccess.item, 0.05);
            pManager.AddNumberParameter("maxResidualRms", "rmsTol",
                "QA gate: max allowed RMS fit residual, radians.\n" +
                "Strict default 0.02 (~1.1°). A large residual is the empirical non-affine detector; loosen with care.",
                GH_ParamAccess.item, 0.02);
            pManager.AddGenericParameter("tool", "tool",
                "Optional: ToolData (from Px-TCP) to draw on the viewport ghost.\n" +
                "Needed when a fixed tool can't be removed to calibrate bare —\n" +
                "the ghost then shows the tool so you can pose/compare against it.\n" +
                "Does NOT affect the joint mapping (joints are tool-independent).",
                GH_ParamAccess.item);
            pManager.AddMeshParameter("obstacles", "obstacles",
                "Optional: obstacle/table meshes (in robot base coordinates).\n" +
                "When provided, each calibration pose is collision-checked first;\n" +
                "poses that would hit an obstacle are skipped, and the wizard\n" +
                "refuses to jog into one. Rhino 8 only (Bepu collision backend).",
                GH_ParamAccess.list);
            pManager.AddTextParameter("jointNames", "jointNames",
                "Optional: the URDF joint names to calibrate, in servo order\n" +
                "(one per servo). List the arm joints by name and OMIT the\n" +
                "gripper (or any non-kinematic DOF) to exclude it. Copy names\n" +
                "from Px-JointTst. Leave empty to calibrate every\n" +
                "movable joint in URDF order.\n" +
                "e.g. SO-ARM: {shoulder_pan, shoulder_lift, elbow_flex, wrist_flex, wrist_roll}.",
                GH_ParamAccess.list);
            // Indices 3 (urdfPath), 4 (modelId), 8 (servoIds), 13 (tool), 14 (obstacles) and 15
            // (jointNames) have no default, so they are marked optional; urdfPath and modelId are
            // still required by OpenWizard but may come from a template instead of a wire.
            pManager[3].Optional = true;
            pManager[4].Optional = true;
            pManager[8].Optional = true;
            pManager[13].Optional = true;
            pManager[14].Optional = true;
            pManager[15].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("configPath", "configPath",
                "Path of the Tier-2 YAML config produced by the wizard.\n" +
                "Empty until a calibration completes successfully.\n" +
                "Feed into Px-VerifyMapping, or reload the registry in Px-JointMap.",
                GH_ParamAccess.item);
            pManager.AddTextParameter("status", "status",
                "Outcome of the last wizard run.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Swaps the standard attributes for ones that draw a button whose callback is OpenWizard,
        /// so calibration starts only from that click and never during a solve.
        /// </summary>
        public override void CreateAttributes()
        {
            m_attributes = new WizardButtonAttributes(this, "Calibrate…", OpenWizard);
        }

        /// <summary>
        /// Caches inputs and publishes the last outcome; it never opens the port or moves the
        /// robot.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            DA.GetData(0, ref _comPort);
            DA.GetData(1, ref _protocol);
            DA.GetData(2, ref _baudRate);
            // These are reset first because GetData leaves the ref untouched when an optional
            // input has no data; without the reset a value from an earlier solve or template would
            // stick and the template check below would never see a blank.
            _urdfPath = ""; DA.GetData(3, ref _urdfPath);
            _modelId = ""; DA.GetData(4, ref _modelId);
            DA.GetData(5, ref _profileId);
            DA.GetData(6, ref _modelName);
            DA.GetData(7, ref _manufacturer);
            // A new list each solve, so a template copy assigned further down is never appended to
            // stale ids.
            _servoIds = new List<int>();
            DA.GetDataList(8, _servoIds);
            DA.GetData(9, ref _operator);
            DA.GetData(10, ref _directionJogDeg);
            DA.GetData(11, ref _gainTolerance);
            DA.GetData(12, ref _maxResidualRms);
            _tool = null;
            _tool = ToolInput.Read(this, DA, 13);
            _obstacles.Clear();
            DA.GetDataList(14, _obstacles);
            _jointNames.Clear();
            DA.GetDataList(15, _jointNames);

            // Protocol, baud and profile take the template value whenever their wire is absent,
            // because those inputs carry defaults that would otherwise always win; text inputs
            // also require a blank value, and servoIds is only replaced by a non-empty template
            // list. E.g. with an unwired protocol input and a template whose firmware protocol has
            // no 'json' in it, _protocol becomes 0 although the input default is 1.
            if (_templateActive)
            {
                if (Unwired(1)) _protocol = _tplProtocol;
                if (Unwired(2)) _baudRate = _tplBaud;
                if (Unwired(3) && string.IsNullOrWhiteSpace(_urdfPath)) _urdfPath = _tplUrdf;
                if (Unwired(4) && string.IsNullOrWhiteSpace(_modelId)) _modelId = _tplModelId;
                if (Unwired(5)) _profileId = _tplProfile;
                if (Unwired(6) && string.IsNullOrWhiteSpace(_modelName)) _modelName = _tplModelName;
                if (Unwired(7) && string.IsNullOrWhiteSpace(_manufacturer)) _manufacturer = _tplManufacturer;
                if (Unwired(8) && _servoIds.Count == 0 && _tplServoIds.Count > 0)
                    _servoIds = new List<int>(_tplServoIds);
                // Shows under the component, e.g. 'base: Arm A → arm-a-copy'; the template id is
                // used when its display name is null.
                Message = "base: " + (_tplModelName ?? _tplModelId) + " → " + _modelId;
            }

            // Outputs are the stored results of the last wizard run, not computed here; OpenWizard
            // updates the fields and re-solves to push them out.
            DA.SetData(0, _configPath);
            DA.SetData(1, _status);
        }

        /// <summary>
        /// True when nothing is wired in, even if the input holds a default or internalised value,
        /// since SourceCount only counts connected sources.
        /// </summary>
        private bool Unwired(int inputIndex) => Params.Input[inputIndex].SourceCount == 0;

        /// <summary>
        /// Order matters: input checks, URDF parsing and plan building all happen before the port
        /// is claimed, so every Fail return leaves the port untouched. The lease then spans the
        /// transport factory, the collision scene and the modal dialog, and is released once the
        /// dialog closes.
        /// </summary>
        private void OpenWizard()
        {
            // ---- Up-front validation (cheap, all recoverable) ----
            if (string.IsNullOrWhiteSpace(_modelId))
            { Fail("modelId is required — it names the emitted registry config."); return; }
            // File.Exists is false for directories too, and a relative path is resolved against
            // the process's current directory.
            if (string.IsNullOrWhiteSpace(_urdfPath) || !File.Exists(_urdfPath))
            { Fail($"urdfPath not found: '{_urdfPath}'"); return; }

            RobotChain chain;
            try { chain = URDFParser.Parse(_urdfPath); }
            catch (Exception ex) { Fail($"URDF parse failed: {ex.Message}"); return; }
            if (chain.DOF == 0) { Fail("URDF has no active joints."); return; }

            ConventionProfileConfig profile = null;
            if (!string.IsNullOrWhiteSpace(_profileId))
            {
                // The profile is searched relative to the plug-in folder. A set but unresolved id
                // stops the run rather than falling back, because the profile changes the plan's
                // entry count and sign hints.
                profile = RobotConfigLoader.FindProfile(_profileId, GetGhaDirectory());
                if (profile == null)
                { Fail($"Convention profile '{_profileId}' not found. " +
                       "Clear profileId to calibrate without inheritance, or fix the id."); return; }
            }

            // Build plan + servo IDs from inputs (template or URDF-order default).
            JointPlan[] plan;
            int urdfDof;
            List<int> ghostlessJoints;
            // BuildPlan throws InvalidOperationException with a user-facing message for unknown
            // jointNames, count mismatches or out-of-range profile entries; that message goes
            // straight to Fail.
            try { plan = BuildPlan(chain, profile, out urdfDof, out ghostlessJoints); }
            catch (Exception ex) { Fail(ex.Message); return; }

            // Surface the identity-shadow warning once, up front, with the exact joint
            // names — it reads much better here than per-jog in the status line.
            if (ghostlessJoints.Count > 0)
            {
                // ghostlessJoints holds plan row indices, not URDF indices, so names are read
                // through plan.
                string names = string.Join(", ", ghostlessJoints.Select(i => plan[i].JointName));
                RhinoApp.WriteLine(
                    $"Px-CalibrateMapping: joint(s) [{names}] are not on the URDF's kinematic " +
                    "path to the TCP, so the green ghost will not animate them. Judge their direction " +
                    "by watching the physical arm. (Expected for the RoArm M2 wrist: hand_tcp is a fixed joint branching off link3.)");
            }

            // ---- Grab the COM port exclusively for the duration of the wizard ----
            string ownerName;
            // Returns null and the current holder's name when another component owns the port;
            // otherwise the lease is disposed by the using block below, freeing the port even if
            // the dialog throws.
            var portLease = SerialPortArbiter.TryAcquire(_comPort,
                "Px-CalibrateMapping wizard", true, out ownerName);
            if (portLease == null)
            {
                Fail($"Serial port {_comPort} is currently held by '{ownerName}'. " +
                     $"Stop the streaming/sending component first, then relaunch the wizard.");
                return;
            }

            using (portLease)
            {
                // ---- Build the transport lambda ----
                int baud = _baudRate > 0 ? _baudRate
                         : (_protocol == 1 ? 115200 : 1_000_000);
                // Ids are cast to byte. Without servoIds the bus ids run 1..plan.Length, e.g. a
                // 5-row plan addresses 1, 2, 3, 4, 5.
                byte[] servoIds = _servoIds.Count > 0
                    ? _servoIds.Select(i => (byte)i).ToArray()
                    : Enumerable.Range(1, plan.Length).Select(i => (byte)i).ToArray();

                // The dialog receives a factory rather than a transport so it can create
                // connections itself; any protocol value other than 1 selects the hex transport,
                // which gets the explicit id array, while the JSON one only gets the joint count.
                Func<ICalibrationTransport> factory = _protocol == 1
                    ? (() => new RoarmJsonTransport(_comPort, baud, plan.Length) as ICalibrationTransport)
                    : () => new FeetechHexTransport(_comPort, baud, servoIds, 150) as ICalibrationTransport;

                // ---- Identity for the emitted config ----
                var movableNames = chain.AllJoints.Where(j => j.Type != "fixed").Select(j => j.Name).ToList();
                // Blank name falls back to the trimmed modelId, blank manufacturer and profile
                // become null, and servo ids are recorded as the same byte-cast values the
                // transport addresses.
                var identity = new CalibrationYamlWriter.RobotIdentity
                {
                    ModelId = _modelId.Trim(),
                    Name = string.IsNullOrWhiteSpace(_modelName) ? _modelId.Trim() : _modelName.Trim(),
                    Manufacturer = string.IsNullOrWhiteSpace(_manufacturer) ? null : _manufacturer.Trim(),
                    Dof = urdfDof,
                    InheritsProfile = string.IsNullOrWhiteSpace(_profileId) ? null : _profileId.Trim(),
                    UrdfPath = _urdfPath,
                    JointNames = movableNames,
                    Protocol = _protocol == 1 ? "esp32-json" : "feetech-hex",
                    BaudRate = baud,
                    ServoIds = servoIds.Select(b => (int)b).ToList(),
                    Operator = _operator
                };

                // The jog is converted to radians with its sign dropped, e.g. -20° becomes 20 × π
                // / 180 ≈ 0.349 rad.
                var settings = new CalibrationSettings
                {
                    DirectionTestDelta = Math.Abs(_directionJogDeg) * Math.PI / 180.0,
                    GainTolerance = _gainTolerance > 0 ? _gainTolerance : 0.05,
                    MaxResidualRms = _maxResidualRms > 0 ? _maxResidualRms : 0.02
                };

                // Optional collision gate: built headless from the robot + obstacles, seeded
                // against the start pose so pre-existing self-overlaps don't false-alarm.
                Func<double[], bool> isValid = BuildCollisionPredicate(chain, urdfDof, out IDisposable sceneToken);
                // sceneToken is null when collision checking is off, and using on null disposes
                // nothing. The scene must outlive the dialog because isValid captures it.
                using (sceneToken)
                {
                    // The dialog gets the plan, the full URDF DOF, the ghostless plan rows, the
                    // optional tool for the viewport ghost and the optional collision predicate;
                    // ShowModal blocks until the user closes the window.
                    using var dlg = new CalibrationWizardDialog(factory, plan, urdfDof, chain, identity, settings,
                        new HashSet<int>(ghostlessJoints), _tool, isValid);
                    dlg.ShowModal(RhinoEtoApp.MainWindow);

                    // The status is always replaced by the dialog's summary; the config path only
                    // when a file was reported written.
                    _status = dlg.OutcomeSummary;
                    if (!string.IsNullOrEmpty(dlg.WrittenConfigPath)) _configPath = dlg.WrittenConfigPath;
                }
            }

            // Re-solve so the new status and path reach the outputs; this runs after the port
            // lease has been released.
            ExpireSolution(true);
        }

        /// <summary>
        /// Builds the wizard's pose-collision predicate from the optional obstacles
        /// input: headless <see cref="CollisionScene"/> over the robot + obstacles,
        /// seeded against the start pose. Returns null when no obstacles are wired (or
        /// the scene can't be built), so the wizard just runs ungated. The caller owns
        /// disposing the scene handed back through <paramref name="sceneToken"/>.
        /// </summary>
        private Func<double[], bool> BuildCollisionPredicate(RobotChain chain, int urdfDof, out IDisposable sceneToken)
        {
            sceneToken = null;
            // No obstacles means no scene is built at all and the wizard gets a null predicate.
            if (_obstacles == null || _obstacles.Count == 0) return null;
            CollisionScene scene = null;
            try
            {
                scene = new CollisionScene(chain, _tool, null, 0f);
                scene.Build();
                int added = 0;
                for (int i = 0; i < _obstacles.Count; i++)
                {
                    var m = _obstacles[i];
                    // Null or invalid meshes are skipped but names keep the list index, e.g. the
                    // third mesh is always 'obstacle2' even if the first was skipped.
                    if (m == null || !m.IsValid) continue;
                    scene.AddObstacle($"obstacle{i}", m);
                    added++;
                }
                // If every mesh was skipped, the scene is dropped and checking is off, the same as
                // with no input.
                if (added == 0) { scene.Dispose(); return null; }

                // Seed pre-existing self-overlaps at the reference pose so they aren't
                // false-flagged as calibration collisions — only new collisions will be reported.
                int allowed = scene.LearnAllowedFromPose(new double[urdfDof]);
                // Handed out only after setup succeeds; any earlier exception reaches the catch,
                // which disposes the scene and returns null.
                sceneToken = scene;

                RhinoApp.WriteLine($"Px-CalibrateMapping: collision checking ON against {added} " +
                                   $"obstacle(s); excused {allowed} baseline self-overlap pair(s) at " +
                                   $"the reference pose (only new collisions will be flagged).");
                // The predicate takes joint values in URDF movable order and reorders them to the
                // chain's active joints before querying the scene.
                return urdf =>
                {
                    try { return scene.IsConfigurationValid(JointOrder.MovableToActive(chain, urdf).ToArray()); }
                    catch { return true; }   // if we can't evaluate, don't block the move
                };
            }
            catch (Exception ex)
            {
                scene?.Dispose();
                sceneToken = null;
                RhinoApp.WriteLine($"Px-CalibrateMapping: collision scene unavailable ({ex.Message}) — " +
                                   $"calibrating without collision checking (stall detection still active).");
                return null;
            }
        }

        /// <summary>
        /// Builds a calibration plan from the (optional) inputs:
        ///  - a convention profile's mapping template supplies the entry count, source joints and scale signs;
        ///  - jointNames picks URDF joint indices by name;
        ///  - servoIds overrides which physical bus IDs are addressed;
        ///  - with neither, the wizard tests URDF movable joints in order at IDs 1..N.
        /// </summary>
        private JointPlan[] BuildPlan(RobotChain chain, ConventionProfileConfig profile,
                                      out int urdfDof, out List<int> ghostlessJoints)
        {
            // Plan indices point into this non-fixed list; activeUrdfNames holds only the chain's
            // active joints, the ones the ghost can animate.
            var movable = chain.AllJoints.Where(j => j.Type != "fixed").ToList();
            urdfDof = movable.Count;
            ghostlessJoints = new List<int>();
            var activeUrdfNames = new HashSet<string>(chain.ActiveJoints.Select(j => j.Name));

            // Optional explicit subset: names → movable indexes (exclude the listed gripper).
            List<int> named = null;
            if (_jointNames.Count > 0)
            {
                // Lookup ignores case, and entries are trimmed before lookup; if two movable
                // joints differ only by case the later one wins. A name listed twice yields two
                // plan rows for the same joint.
                var byName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < movable.Count; i++) byName[movable[i].Name] = i;
                named = new List<int>();
                foreach (var raw in _jointNames)
                {
                    string n = (raw ?? "").Trim();
                    if (!byName.TryGetValue(n, out int idx))
                        throw new InvalidOperationException(
                            $"jointNames entry '{raw}' is not a movable joint in the URDF. " +
                            $"Available: [{string.Join(", ", movable.Select(j => j.Name))}].");
                    named.Add(idx);
                }
            }

            // Entry count precedence: jointNames, then profile mapping entries, then servoIds
            // count, then all movable joints. E.g. no names, no profile and servoIds {1,2,3,4} on
            // a 6-joint URDF gives 4 rows testing movable joints 0..3.
            bool explicitPlan = named != null;
            var entries = profile?.MappingTemplate?.Entries;
            int entryCount = explicitPlan ? named.Count
                           : (entries != null && entries.Count > 0)
                             ? entries.Count
                             : _servoIds.Count > 0
                                 ? _servoIds.Count          // honor the intended joint count
                                 : movable.Count;

            // Only a non-explicit plan can outgrow the URDF, e.g. a 6-entry profile against 5
            // movable joints throws here; an explicit plan's size is its name list, each name
            // already checked.
            if (!explicitPlan && entryCount > movable.Count)
            {
                throw new InvalidOperationException(
                    $"Plan needs {entryCount} firmware joints but the URDF has only {movable.Count} " +
                    "movable joint(s). Check the profile/servoIds against the URDF.");
            }
            // With jointNames, servoIds must be empty or the same length, one servo per listed
            // joint.
            if (explicitPlan && _servoIds.Count > 0 && _servoIds.Count != named.Count)
            {
                throw new InvalidOperationException(
                    $"You listed {named.Count} joint(s) but servoIds has {_servoIds.Count} — " +
                    "they must match (one URDF joint per servo).");
            }

            var plan = new List<JointPlan>(entryCount);
            for (int i = 0; i < entryCount; i++)
            {
                // Defaults: row i tests movable joint i with magnitude 1 and no sign hint (0).
                int u = i;
                double magnitude = 1.0;
                int profileSign = 0;
                if (explicitPlan) u = named[i];
                else if (entries != null && i < entries.Count)
                {
                    // A profile entry redirects to its source joint and splits Scale into
                    // magnitude and sign, e.g. Scale -2 gives magnitude 2 and hint -1; Scale 0
                    // gives magnitude 1 and hint 0.
                    var e = entries[i];
                    u = e.SourceIndex;
                    magnitude = Math.Abs(e.Scale);
                    if (magnitude <= 0) magnitude = 1.0;
                    profileSign = Math.Sign(e.Scale);
                }

                // Only profile source indices can land out of range here; named and default
                // indices are already in range once the count checks above pass.
                if (u < 0 || u >= movable.Count)
                {
                    throw new InvalidOperationException(
                        $"Profile entry {i} points at URDF movable joint {u}, " +
                        $"but the URDF has only {movable.Count} movable joint(s).");
                }

                var j = movable[u];
                // Records the plan row i, not the URDF index u, matching how OpenWizard and the
                // dialog look them up.
                if (!activeUrdfNames.Contains(j.Name))
                    ghostlessJoints.Add(i);
                // Each row carries the URDF joint's own limits alongside the profile-derived
                // magnitude and sign hint for the dialog.
                plan.Add(new JointPlan
                {
                    SourceIndex = u,
                    JointName = j.Name,
                    LowerLimit = j.LimitLower,
                    UpperLimit = j.LimitUpper,
                    NominalScaleMagnitude = magnitude,
                    ProfileSignHint = profileSign
                });
            }
            return plan.ToArray();
        }

        /// <summary>
        /// Every pre-wizard failure ends here, before the port is claimed: the prefix marks that
        /// the robot was never driven, the box blocks until dismissed, and the re-solve publishes
        /// the new status.
        /// </summary>
        private void Fail(string message)
        {
            _status = "NOT STARTED: " + message;
            MessageBox.Show(message, "Px-CalibrateMapping", MessageBoxType.Warning);
            ExpireSolution(true);
        }

        /// <summary>
        /// Folder of the loaded plug-in assembly; profiles, the registry and relative template URDF
        /// paths resolve against it. Empty when Location yields no directory.
        /// </summary>
        private string GetGhaDirectory()
        {
            string loc = Assembly.GetExecutingAssembly().Location;
            return Path.GetDirectoryName(loc) ?? "";
        }

        /// <summary>
        /// The registry loads the first time the menu opens; each entry shows a check when it is
        /// the active template, and 'Clear template' is offered only when the registry has entries.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            EnsureRegistryLoaded();

            Menu_AppendSeparator(menu);
            var sub = Menu_AppendItem(menu, "Base inputs on existing robot");

            if (_registry != null && _registry.Count > 0)
            {
                foreach (var kv in _registry.OrderBy(k => k.Key))
                {
                    var config = kv.Value;
                    var label = $"{config.DisplayName} ({config.Dof} DOF)";
                    // config is a fresh variable per iteration, so each item's lambda applies its
                    // own registry entry.
                    Menu_AppendItem(sub.DropDown, label, (_, _) => ApplyTemplateFrom(config), true,
                        _templateActive && _tplModelId == config.RobotModelId);
                }
                Menu_AppendSeparator(sub.DropDown);
                Menu_AppendItem(sub.DropDown, "Clear template (type inputs manually)", (_, _) =>
                {
                    // Clearing keeps the _tpl values but SolveInstance ignores them while
                    // _templateActive is false, and the component message is removed.
                    _templateActive = false;
                    Message = null;
                    ExpireSolution(true);
                });
            }
            else
            {
                Menu_AppendItem(sub.DropDown, "(registry empty)", null, false);
            }

            Menu_AppendItem(menu, "📁 Open registry folder", (_, _) => OpenRegistryFolder());
        }

        /// <summary>
        /// Rereads the raw config file for URDF, firmware and manufacturer details, stores them as
        /// template fields and re-solves; inputs pick them up only in SolveInstance.
        /// </summary>
        private void ApplyTemplateFrom(LoadedRobotConfig config)
        {
            try
            {
                var file = RobotConfigLoader.LoadRaw(config.SourceFile);

                // Prefers a kinematic description whose format is 'urdf' in any case, else the
                // first one; with none, the template URDF path stays null.
                var desc = file?.KinematicDescriptions?.FirstOrDefault(d => string.Equals(d.Format, "urdf", StringComparison.OrdinalIgnoreCase))
                           ?? file?.KinematicDescriptions?.FirstOrDefault();
                var fw = file?.FirmwareProfiles?.FirstOrDefault();

                string urdfPath = desc?.Path;
                if (!string.IsNullOrEmpty(urdfPath) && !Path.IsPathRooted(urdfPath))
                    urdfPath = Path.Combine(GetGhaDirectory(), urdfPath.Replace('/', Path.DirectorySeparatorChar));

                _tplModelId = config.RobotModelId;
                _tplModelName = config.DisplayName;
                _tplManufacturer = file?.RobotModel?.Manufacturer;
                _tplProfile = config.ProfileId;
                _tplUrdf = urdfPath;
                _tplServoIds = fw?.ServoIds != null ? new List<int>(fw.ServoIds) : new List<int>();
                // Baud 0 means OpenWizard later picks the protocol default.
                _tplBaud = fw?.BaudRate ?? 0;
                // 1 when the firmware protocol contains 'json' in any case, otherwise 0, including
                // when no firmware profile exists.
                _tplProtocol = (fw?.Protocol ?? "").IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0;

                _templateActive = true;
                RecordUndoEvent("Base calibration on existing robot");
                ExpireSolution(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not read '{config.DisplayName}': {ex.Message}", "Px-CalibrateMapping",
                    MessageBoxType.Warning);
            }
        }

        /// <summary>
        /// Creates the user registry folder if missing so the shell has something to open; errors
        /// only go to the command line.
        /// </summary>
        private void OpenRegistryFolder()
        {
            try
            {
                string path = CalibrationYamlWriter.UserRegistryDirectory;
                Directory.CreateDirectory(path);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Could not open registry folder: {ex.Message}");
            }
        }

        private void EnsureRegistryLoaded()
        {
            if (_registryLoaded) return;
            // On failure the registry becomes an empty dictionary, which the menu shows as
            // '(registry empty)'.
            try { _registry = RobotConfigLoader.LoadAll(GetGhaDirectory()); _registryLoaded = true; }
            catch (Exception ex)
            {
                // Said, and tried again on the next use rather than left empty for good.
                _registry = new Dictionary<string, LoadedRobotConfig>();
                RhinoApp.WriteLine($"Px-CalibrateMapping: robot config registry failed to load ({ex.Message}).");
            }
        }

        /// <summary>
        /// Saves only non-empty values, plus the template's model id while a template is active;
        /// the _tpl fields themselves are not stored and are rebuilt from the registry on Read.
        /// </summary>
        public override bool Write(GH_IWriter writer)
        {
            if (!string.IsNullOrEmpty(_configPath)) writer.SetString("ProducedConfigPath", _configPath);
            if (!string.IsNullOrEmpty(_status)) writer.SetString("LastStatus", _status);
            if (_templateActive && !string.IsNullOrEmpty(_tplModelId)) writer.SetString("BaseModelId", _tplModelId);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            string cp = null, ls = null, tid = null;
            // Missing or empty keys leave the field defaults in place.
            if (reader.TryGetString("ProducedConfigPath", ref cp) && !string.IsNullOrEmpty(cp)) _configPath = cp;
            if (reader.TryGetString("LastStatus", ref ls) && !string.IsNullOrEmpty(ls)) _status = ls;
            // The template is reapplied only if that id is still in the registry; otherwise the
            // component opens with no template and its saved base is dropped.
            if (reader.TryGetString("BaseModelId", ref tid) && !string.IsNullOrEmpty(tid))
            {
                EnsureRegistryLoaded();
                if (_registry != null && _registry.TryGetValue(tid, out var cfg))
                    ApplyTemplateFrom(cfg);
            }
            return base.Read(reader);
        }

        /// <summary>
        /// Shared by all instances through this static cache, so the bitmap is drawn once per
        /// session.
        /// </summary>
        private static Bitmap _cachedIcon;
        protected override Bitmap Icon
        {
            get
            {
                // If drawing throws, the possibly part-drawn placeholder itself is cached and
                // reused from then on.
                if (_cachedIcon == null)
                {
                    Bitmap placeholder = new Bitmap(24, 24);
                    try
                    {
                        using (Graphics g = Graphics.FromImage(placeholder))
                        {
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                            g.Clear(Color.Transparent);
                            using (Pen pen = new Pen(Color.FromArgb(150, 150, 150), 1.2f))
                            {
                                g.DrawLine(pen, 4, 4, 4, 20);
                                g.DrawLine(pen, 4, 20, 20, 20);
                            }
                            using (Pen pen = new Pen(Color.FromArgb(255, 120, 80), 2.0f))
                                g.DrawLine(pen, 5, 18, 19, 6);
                            using (SolidBrush brush = new SolidBrush(Color.White))
                            using (Pen pen = new Pen(Color.FromArgb(40, 40, 40), 0.8f))
                            {
                                // Four points along the diagonal line, each drawn as a 3-pixel
                                // circle centred on the point.
                                float[,] pts = { {8, 14}, {11, 13}, {14, 10}, {17, 8} };
                                for (int i = 0; i < pts.GetLength(0); i++)
                                {
                                    float x = pts[i, 0];
                                    float y = pts[i, 1];
                                    g.FillEllipse(brush, x - 1.5f, y - 1.5f, 3, 3);
                                    g.DrawEllipse(pen, x - 1.5f, y - 1.5f, 3, 3);
                                }
                            }
                            _cachedIcon = (Bitmap)placeholder.Clone();
                        }
                    }
                    catch { _cachedIcon = placeholder; }
                }
                return _cachedIcon;
            }
        }

        /// <summary>
        /// Grasshopper matches saved instances to this class by this id, so changing it stops
        /// existing documents from loading the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("7E4D1F2A-9B3C-4E8D-A6F1-2C5B8D9E0A31");
    }
}
