/*
 * Reads a tree of joint angles and, when the send toggle turns on, streams each branch as one
 * waypoint over a serial port on a background task. It can send either Feetech sync-write packets
 * or ESP32 JSON commands. SolveInstance gathers the inputs, converts degrees to radians, picks
 * either the joint mapping or the flat calibration offsets, loads an optional URDF chain for
 * preview, claims the port through SerialPortArbiter, and hands snapshot copies to
 * SendWithVisualizationAsync. The background task writes the shared fields _isSending,
 * _currentWaypointIndex, _lastLog and the cached meshes, which later solves and the viewport
 * preview read. When the task ends it releases the port claim, clears the flags and expires the
 * solution on the UI thread, so a fresh solve outputs the final log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.IO.Ports;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Beltelor.Core.IO;
using Beltelor.Core.Parsers;
using Beltelor.Core.Models;


namespace Beltelor.Grasshopper.Components
{
    /// <summary>
    /// Grasshopper component with one log output; all sending happens off the UI thread, and the
    /// fields below carry state between solves and that thread.
    /// </summary>
    public class SerialSenderComponent : GH_Component
    {
        // Cached state
        private bool _isSending = false;
        /// <summary>
        /// Value of the send input from the previous solve, used for edge detection so a toggle
        /// left on does not resend on every recompute.
        /// </summary>
        private bool _prevSend = false;
        private RobotChain _chain;
        private ToolData _activeTool;
        /// <summary>
        /// Set by the send loop to the raw, unmapped angles of each waypoint just written; volatile
        /// so other threads see the newest array reference.
        /// </summary>
        private volatile double[] _currentJoints = null;
        /// <summary>
        /// Replaced with a whole new list per waypoint by the background task, never edited in
        /// place, so readers only need to copy the reference.
        /// </summary>
        private List<Mesh> _cachedMeshes;
        /// <summary>
        /// Assigned together with _cachedMeshes after each waypoint from the chain skeleton at the
        /// same joint values.
        /// </summary>
        private List<Line> _cachedSkeleton;
        /// <summary>
        /// Waypoint count of the running send, shown in the progress message as the denominator.
        /// </summary>
        private int _totalWaypoints = 0;
        /// <summary>
        /// Already in radians when stored, converted with the same useDegrees flag as the
        /// trajectory.
        /// </summary>
        private double[]? _calibOffsets; // Per-joint calibration offsets (radians)
        /// <summary>
        /// Static, so one icon bitmap is shared by every instance of the component once it is
        /// built.
        /// </summary>
        private static System.Drawing.Bitmap _cachedIcon;

        /// <summary>
        /// Last status text, overwritten by the background task with the full send log; a solve
        /// that starts no send outputs this.
        /// </summary>
        private string _lastLog = "Ready. Toggle Send to execute.";
        /// <summary>
        /// -1 when idle, 0 when a send starts, then wp + 1 after each waypoint is written, so it
        /// counts waypoints already sent.
        /// </summary>
        private int _currentWaypointIndex = -1;

        /// <summary>
        /// Registers display name, nickname, description, the "Beltelor" category and the "IO"
        /// subcategory.
        /// </summary>
        public SerialSenderComponent()
            : base(
                "Beltelor Robot Serial Sender",
                "Px-Serial",
                "Send joint trajectories to a robot via USB/UART.\n\n" +
                "Supports Feetech Direct Hex or ESP32 JSON protocols.\n" +
                "Optional: connect urdfPath to see the robot move in real time\n" +
                "in the Rhino viewport as commands are sent — zero GH lag.",
                "Beltelor",
                "IO"
            )
        {
        }

        /// <summary>
        /// SolveInstance reads inputs by index 0 to 12, so this registration order must not change
        /// without updating those reads.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("trajectory", "trajectory",
                "N-DOF trajectory — each branch is one waypoint (radians or degrees)",
                GH_ParamAccess.tree);
            pManager.AddTextParameter("comPort", "comPort",
                "Serial port name, e.g. COM3", GH_ParamAccess.item, "COM3");
            pManager.AddBooleanParameter("send", "send",
                "Toggle to send the trajectory to the robot", GH_ParamAccess.item, false);
            pManager.AddIntegerParameter("baudRate", "baudRate",
                "Baud rate (default 1000000 for Feetech)", GH_ParamAccess.item, 1000000);
            pManager.AddIntegerParameter("delayMs", "delayMs",
                "Delay between waypoints in milliseconds", GH_ParamAccess.item, 50);
            pManager.AddBooleanParameter("useDegrees", "useDegrees",
                "True if trajectory values are in degrees (converted to radians before sending)", GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("useSpeedCtrl", "useSpeedCtrl",
                "When true, auto-computes and sends servo speed alongside position for smooth motion",
                GH_ParamAccess.item, true);
            pManager.AddTextParameter("urdfPath", "urdfPath",
                "Optional: path to .urdf file for real-time viewport visualization.\n" +
                "When provided, the robot mesh updates in the Rhino viewport\n" +
                "as each waypoint is sent — zero GH lag.",
                GH_ParamAccess.item);
            pManager.AddGenericParameter("tool", "tool",
                "Optional: ToolData from Px-TCP for visualization with tool mesh",
                GH_ParamAccess.item);
            // Converted with useDegrees like the trajectory; only added to angles when jointMap is
            // absent or named "Identity".
            pManager.AddNumberParameter("calibOffsets", "calibOffsets",
                "IGNORE THIS — use jointMap instead.\n\n" +
                "Old way of supplying per-joint offsets, kept so existing definitions keep\n" +
                "working. It is ignored entirely whenever jointMap is connected, because\n" +
                "applying both would count the offsets twice.",
                GH_ParamAccess.list);
            // Each value is cast to a byte in SolveInstance, so only the low eight bits are kept,
            // for example 300 becomes 44.
            pManager.AddIntegerParameter("servoIds", "servoIds",
                "Which servo is which, in the same order as the trajectory values.\n" +
                "Defaults to 1-6. Only change it if your arm was wired up differently.",
                GH_ParamAccess.list);
            // Value 1 selects the RoarmProtocol port and JSON commands; value 0 selects a locally
            // opened port and Feetech packets.
            pManager.AddIntegerParameter("protocol", "protocol",
                "Which language the robot speaks.\n" +
                "0 = Feetech servos, talking direct (SO-ARM 101 and similar)\n" +
                "1 = ESP32 board, talking JSON (Waveshare RoArm M2 and similar)",
                GH_ParamAccess.item, 0);
            pManager.AddGenericParameter("jointMap", "jointMap",
                "Optional: URDF↔firmware joint mapping from Px-JointMap.\n" +
                "When not connected, URDF angles pass through unchanged (identity).\n" +
                "Connect for robots where URDF axis/home conventions differ from firmware.",
                GH_ParamAccess.item);
            // urdfPath, tool, calibOffsets, servoIds, protocol, jointMap are all optional
            pManager[7].Optional = true;
            pManager[8].Optional = true;
            pManager[9].Optional = true;
            pManager[10].Optional = true;
            pManager[11].Optional = true; // protocol
            pManager[12].Optional = true; // jointMap
        }

        /// <summary>
        /// The single text output receives progress, refusal or the full send log depending on
        /// which path SolveInstance takes.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("log", "log",
                "Status and diagnostic output", GH_ParamAccess.item);
        }

        /// <summary>
        /// Runs on every recompute, but only starts a send on a false-to-true change of send while
        /// no send is running; every other path just reports _lastLog.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Read all inputs
            GH_Structure<GH_Number> treeInput = null;
            string comPort = "COM3";
            bool send = false;
            int baudRate = 1000000;
            int delayMs = 50;
            bool useDegrees = true;
            bool useSpeedCtrl = true;
            string urdfPath = null;
            var calibOffsetInputs = new List<double>();
            var servoIdInputs = new List<int>();
            int protocol = 0;

            // Without a trajectory tree the solve stops here and sets no output at all.
            if (!DA.GetDataTree(0, out treeInput)) return;
            DA.GetData(1, ref comPort);
            DA.GetData(2, ref send);
            DA.GetData(3, ref baudRate);
            DA.GetData(4, ref delayMs);
            DA.GetData(5, ref useDegrees);
            DA.GetData(6, ref useSpeedCtrl);
            DA.GetData(7, ref urdfPath);
            DA.GetDataList(9, calibOffsetInputs);
            DA.GetDataList(10, servoIdInputs);
            DA.GetData(11, ref protocol);

            JointMapping jointMap = null;
            object jointMapInput = null;
            // Accepts either a bare JointMapping or one wrapped in GH_ObjectWrapper; any other
            // object leaves jointMap null, which the send treats as identity.
            if (DA.GetData(12, ref jointMapInput))
            {
                if (jointMapInput is JointMapping jm)
                    jointMap = jm;
                else if (jointMapInput is GH_ObjectWrapper gw
                         && gw.Value is JointMapping jm2)
                    jointMap = jm2;
            }

            // Live-send sanity check — one warning per solution when something
            // here is almost certainly wrong rather than just suboptimal.
            if (send && jointMap != null)
            {
                // Checked only when send is true, so the warning appears just while a live send is
                // being requested.
                var warn = jointMap.GetLiveSendWarning();
                if (warn != null) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warn);
            }

            // Build calibration offset array (convert degrees to radians if needed)
            double[] calibOffsets = null;
            // Example: input 90 with useDegrees true becomes 90 × π / 180 ≈ 1.5708 rad.
            if (calibOffsetInputs.Count > 0)
            {
                calibOffsets = new double[calibOffsetInputs.Count];
                for (int i = 0; i < calibOffsetInputs.Count; i++)
                    calibOffsets[i] = useDegrees
                        ? calibOffsetInputs[i] * Math.PI / 180.0
                        : calibOffsetInputs[i];
            }

            // Mapping and flat offsets both adjust the same final angle. Using both
            // at once would count them twice, so say so rather than doing it silently.
            if (jointMap != null && jointMap.Name != "Identity" && calibOffsets != null)
            {
                // Uses a 1e-6 rad tolerance, so an offsets list of all zeros raises no
                // double-application warning.
                bool anyNonZero = false;
                for (int z = 0; z < calibOffsets.Length; z++)
                    if (Math.Abs(calibOffsets[z]) > 1e-6) { anyNonZero = true; break; }
                if (anyNonZero)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        "Both jointMap and calibOffsets are active. The mapping likely subsumes your offsets — check for double-application.");
            }

            // An empty list yields null, which makes the send fall back to
            // FeetechSender.DefaultServoIds.
            byte[] servoIds = servoIdInputs.Count > 0
                ? servoIdInputs.Select(id => (byte)id).ToArray()
                : null;

            // Read tool data if provided
            _activeTool = Helpers.ToolInput.Read(this, DA, 8);
            // Tool and offsets are kept in fields as well as passed to the task, so other members
            // can see the latest values.
            _calibOffsets = calibOffsets;

            // Load robot chain for real-time viz if urdfPath is provided
            if (!string.IsNullOrEmpty(urdfPath) && System.IO.File.Exists(urdfPath))
            {
                try
                {
                    // The URDF is reparsed on every solve while the file exists; any parse
                    // exception discards the chain, which turns off preview but not sending.
                    _chain = URDFParser.Parse(urdfPath);
                    _chain.ActiveTool = _activeTool;
                }
                catch
                {
                    _chain = null;
                }
            }
            else
            {
                _chain = null;
            }

            // Example: send is true on solves 1 and 2, so only solve 1 gets justTriggered; send
            // must go false before it can trigger again.
            bool justTriggered = send && !_prevSend;
            _prevSend = send;

            // _prevSend has already been updated, so a rising edge during a running send is
            // consumed and ignored, not queued.
            if (!justTriggered || _isSending)
            {
                if (_isSending)
                    _lastLog = $"Sending in progress... waypoint {_currentWaypointIndex}/{_totalWaypoints}";
                DA.SetData(0, _lastLog);
                return;
            }

            // Parse trajectory
            var trajectory = new List<double[]>();
            try
            {
                // Branches become waypoints in path order, and each keeps its own length; a null
                // or non-number item throws and lands in the catch below.
                foreach (var path in treeInput.Paths)
                {
                    var branch = treeInput.get_Branch(path);
                    var jointAngles = new double[branch.Count];
                    for (int j = 0; j < branch.Count; j++)
                    {
                        double val = ((GH_Number)branch[j]).Value;
                        if (useDegrees) val = val * Math.PI / 180.0;
                        jointAngles[j] = val;
                    }
                    trajectory.Add(jointAngles);
                }
            }
            catch (Exception ex)
            {
                _lastLog = $"Error parsing trajectory: {ex.Message}";
                DA.SetData(0, _lastLog);
                return;
            }

            // An empty tree ends the solve before any port is claimed.
            if (trajectory.Count == 0)
            {
                _lastLog = "Warning: Trajectory is empty.";
                DA.SetData(0, _lastLog);
                return;
            }

            // Claim the port before anything that might fail, so the same user
            // can't start a sender and a wizard against it at the same time.
            var portClaim = SerialPortArbiter.TryAcquire(comPort, "Px-Serial send", exclusive: false, out string portHolder);
            // Requested as non-exclusive, so a null claim means another holder has the port
            // exclusively; portHolder names that holder for the message.
            if (portClaim is null)
            {
                _lastLog = $"Send refused: port {comPort} is exclusively held by '{portHolder}'. " +
                           $"Close the wizard before sending.";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, _lastLog);
                DA.SetData(0, _lastLog);
                return;
            }

            // The flags are set before the task starts, so any solve triggered meanwhile takes the
            // progress branch above.
            _lastLog = $"Sending {trajectory.Count} waypoints to {comPort}...";
            _isSending = true;
            _totalWaypoints = trajectory.Count;
            _currentWaypointIndex = 0;
            DA.SetData(0, _lastLog);

            // Snapshot values for the background thread
            var capturedTrajectory = trajectory;
            var capturedComPort = comPort;
            int capturedBaudRate = baudRate;
            int capturedDelay = delayMs;
            bool capturedSpeedCtrl = useSpeedCtrl;
            var capturedChain = _chain;
            var capturedTool = _activeTool;
            var capturedCalibOffsets = calibOffsets;
            byte[] capturedServoIds = servoIds;
            int capturedProtocol = protocol;
            var capturedJointMap = jointMap;

            // Fire-and-forget; every exception is caught inside, so the discarded task never
            // faults unobserved.
            _ = Task.Run(async () =>
            {
                try
                {
                    var result = await SendWithVisualizationAsync(
                        capturedTrajectory, capturedComPort, capturedBaudRate,
                        capturedDelay, capturedSpeedCtrl, capturedChain, capturedTool,
                        capturedCalibOffsets, capturedServoIds, capturedProtocol, capturedJointMap);
                    _lastLog = result;
                }
                catch (Exception ex)
                {
                    _lastLog = $"Send failed: {ex.Message}";
                }
                finally
                {
                    // The claim is released and the flags reset whether the send succeeded or
                    // threw; the UI-thread expire then runs a solve that outputs the final
                    // _lastLog.
                    portClaim.Dispose();
                    _isSending = false;
                    _currentWaypointIndex = -1;
                    RhinoApp.InvokeOnUiThread((Action)(() =>
                        ExpireSolution(true)));
                }
            });
        }

        /// <summary>
        /// Opens or borrows the port, maps and writes each waypoint with the delay between them,
        /// updates preview meshes as it goes, and returns a multi-line log; errors become log lines
        /// rather than exceptions.
        /// </summary>
        private async Task<string> SendWithVisualizationAsync(
            List<double[]> trajectory,
            string comPort, int baudRate, int delayMs, bool useSpeedCtrl,
            RobotChain chain, ToolData tool, double[]? calibOffsets, byte[]? userServoIds,
            int protocol, JointMapping jointMap)
        {
            // A null list from the caller means the default servo IDs.
            byte[] servoIds = userServoIds ?? FeetechSender.DefaultServoIds;
            // Coerce baud rate if wrong for the selected protocol
            if (protocol == 1 && baudRate == 1_000_000)
                baudRate = 115_200;
            // At this point a JSON send requested at the Feetech default of 1,000,000 baud has
            // been switched to 115,200; any other rate is kept as given.
            var log = new System.Text.StringBuilder();
            log.AppendLine($"Opening {comPort} at {baudRate} baud...");
            log.AppendLine($"Protocol: {(protocol == 0 ? "Hex" : "JSON")}");
            log.AppendLine($"Speed control: {(useSpeedCtrl ? "ON" : "OFF")}");
            if (chain != null)
                log.AppendLine("Real-time visualization: ON");
            if (calibOffsets != null)
                log.AppendLine($"Calibration offsets: [{string.Join(", ", calibOffsets.Select(o => $"{o * 180.0 / Math.PI:F1}°"))}]");

            // ownsPort decides in finally whether this method closes the port or leaves it for
            // later sends.
            PixoSerialPort? port = null;
            bool ownsPort = false;
            try
            {
                if (protocol == 1)
                {
                    // The JSON port comes from RoarmProtocol and is not owned here, so it stays
                    // open after the send.
                    port = RoarmProtocol.GetOrOpenPort(comPort, baudRate, 4000);
                    ownsPort = false;
                }
                else
                {
                    // The Feetech port is created fresh for each send with 8N1 framing, 500 ms
                    // read and write timeouts, and DTR and RTS enabled.
                    port = new PixoSerialPort(comPort, baudRate, Parity.None, 8, StopBits.One)
                    {
                        ReadTimeout = 500, WriteTimeout = 500,
                        DtrEnable = true, RtsEnable = true,
                    };
                    ownsPort = true;   // ours even when the open below fails: released in finally
                    port.Open();
                }

                log.AppendLine($"Port opened. Sending {trajectory.Count} waypoints...");

                // Waypoints go out strictly in order, with the delay only between waypoints and
                // none after the last.
                for (int wp = 0; wp < trajectory.Count; wp++)
                {
                    double[] rawAngles = trajectory[wp];

                    // Apply the joint mapping if there is one (otherwise identity).
                    double[] angles;
                    // A non-identity mapping replaces calibOffsets entirely; otherwise offsets are
                    // added by index. Example: raw [0.1, 0.2, 0.3] with offsets [0.05] gives
                    // [0.15, 0.2, 0.3].
                    if (jointMap != null && jointMap.Name != "Identity")
                    {
                        angles = jointMap.ToFirmware(rawAngles);
                    }
                    else
                    {
                        angles = new double[rawAngles.Length];
                        for (int k = 0; k < rawAngles.Length; k++)
                        {
                            angles[k] = rawAngles[k];
                            if (calibOffsets != null && k < calibOffsets.Length)
                                angles[k] += calibOffsets[k];
                        }
                    }

                    // Each servo's speed comes from its own commanded value, mapped as its position is.
                    double[] fromAngles = rawAngles;
                    // The next waypoint is only looked up when speed control is on and this is not
                    // the last waypoint. Without a mapping both ends stay raw; a constant offset
                    // cancels in their difference anyway.
                    double[] nextAngles = useSpeedCtrl && wp < trajectory.Count - 1 ? trajectory[wp + 1] : null;
                    if (nextAngles != null && jointMap != null && jointMap.Name != "Identity")
                    { fromAngles = angles; nextAngles = jointMap.ToFirmware(nextAngles); }

                    // Extra angles or extra IDs are dropped. Example: 7 angles with 6 servo IDs
                    // drives 6 servos.
                    int n = Math.Min(angles.Length, servoIds.Length);
                    byte[] ids = new byte[n];
                    ushort[] positions = new ushort[n];
                    ushort[] speeds = new ushort[n];

                    for (int k = 0; k < n; k++)
                    {
                        ids[k] = servoIds[k];
                        // Position is always computed from the mapped or offset angle, the same
                        // value the JSON branch would send.
                        positions[k] = FeetechPacket.RadiansToServoPosition(angles[k]);

                        // Auto-compute speed: servo moves the angular distance in delayMs milliseconds
                        if (useSpeedCtrl && wp < trajectory.Count - 1)
                        {
                            // Example: from 0.5 to 0.8 rad gives deltaRad 0.3, which
                            // ComputeServoSpeed turns into a speed to cover that distance in
                            // delayMs; a joint missing from either waypoint gets 0.
                            double deltaRad = k < nextAngles.Length && k < fromAngles.Length
                                ? Math.Abs(nextAngles[k] - fromAngles[k])
                                : 0.0;
                            speeds[k] = FeetechPacket.ComputeServoSpeed(deltaRad, delayMs);
                        }
                        else
                        {
                            speeds[k] = 0; // Stop at final waypoint (or disable speed ctrl)
                        }
                    }

                    // Only protocol 0 sends Feetech packets, with the speed-carrying variant when
                    // useSpeedCtrl is on.
                    if (protocol == 0)
                    {
                        // SO-ARM 101 native format
                        byte[] packet = useSpeedCtrl
                            ? FeetechPacket.BuildSyncWritePositionAndSpeed(ids, positions, speeds)
                            : FeetechPacket.BuildSyncWritePacket(ids, positions);
                        port.Write(packet, 0, packet.Length);
                    }
                    else // JsonEsp32 → ROARM format
                    {
                        // The JSON command is built from the mapped angles alone; the IDs,
                        // positions and speeds computed above are not part of it.
                        string jsonPacket = RoarmProtocol.BuildTrajectoryCommand(angles);
                        port.Write(jsonPacket);
                    }

                    // Raw angles are published, not firmware angles, because the preview chain
                    // below works in URDF joint space.
                    _currentJoints = rawAngles;
                    // Updated after the write, so the progress message counts waypoints already
                    // sent.
                    _currentWaypointIndex = wp + 1;

                    // Update visualization
                    if (chain != null)
                    {
                        try
                        {
                            // Missing joints are padded with 0.0 up to chain.DOF, so a 5-value
                            // waypoint still poses a 6-DOF chain.
                            var jointList = new List<double>(rawAngles);
                            while (jointList.Count < chain.DOF) jointList.Add(0.0);
                            chain.ActiveTool = tool;
                            var meshes = tool != null
                                ? chain.GetVisualsWithTool(jointList)
                                : chain.GetVisuals(jointList);
                            var skeleton = chain.GetSkeleton(jointList);

                            // Assigned from the background thread; DrawViewportMeshes picks them
                            // up on the next redraw.
                            _cachedMeshes = meshes;
                            _cachedSkeleton = skeleton;

                            // Viewport redraws must run on the UI thread, so the redraw is
                            // marshalled there for each waypoint.
                            RhinoApp.InvokeOnUiThread((Action)(() =>
                            {
                                RhinoDoc.ActiveDoc?.Views.Redraw();
                            }));
                        }
                        catch { }
                    }

                    // Wait between waypoints
                    if (wp < trajectory.Count - 1)
                        await Task.Delay(delayMs);
                }

                log.AppendLine("Trajectory complete.");
            }
            catch (Exception ex)
            {
                // Waypoints written before the failure have already moved the robot; the log keeps
                // its earlier lines and adds the error.
                log.AppendLine($"Error: {ex.Message}");
            }
            finally
            {
                // An owned port that opened is closed and disposed; an owned port whose Open threw
                // is only disposed.
                if (ownsPort && port != null && port.IsOpen)
                {
                    port.Close();
                    port.Dispose();
                    log.AppendLine("Port closed.");
                }
                else if (ownsPort) port?.Dispose();
                else
                {
                    // The borrowed JSON port is left open for RoarmProtocol to reuse.
                    log.AppendLine("Port kept alive (persistent JSON connection).");
                }
            }

            return log.ToString();
        }

        /// <summary>
        /// Copies the field to a local first, so a swap by the send task mid-draw cannot change the
        /// list being iterated; meshes are drawn in translucent blue.
        /// </summary>
        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            var cachedMeshes = _cachedMeshes;
            if (cachedMeshes == null || cachedMeshes.Count == 0) return;

            var material = new DisplayMaterial(Color.FromArgb(180, 100, 180, 255), 0.3);
            foreach (var mesh in cachedMeshes)
            {
                if (mesh != null && mesh.IsValid)
                {
                    args.Display.DrawMeshShaded(mesh, material);
                }
            }
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
        }

        /// <summary>
        /// Forces preview on so the streamed robot meshes draw even without geometry outputs.
        /// </summary>
        public override bool IsPreviewCapable => true;

        /// <summary>
        /// Builds the icon once with GDI+ lines and arcs; if drawing fails, it falls back to
        /// decoding an embedded base64 image.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                if (_cachedIcon == null)
                {
                    var bmp = new System.Drawing.Bitmap(24, 24);
                    try
                    {
                        using (var g = System.Drawing.Graphics.FromImage(bmp))
                        {
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                            g.Clear(System.Drawing.Color.Transparent);
                            using (var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(255, 0, 180, 210), 2f))
                            {
                                g.DrawLine(pen, 3, 12, 14, 12);
                                g.DrawLine(pen, 10, 7, 14, 12);
                                g.DrawLine(pen, 10, 17, 14, 12);
                                g.DrawArc(pen, 14, 6, 6, 12, -60, 120);
                            }
                            using (var pen2 = new System.Drawing.Pen(System.Drawing.Color.FromArgb(180, 0, 180, 210), 1.5f))
                            {
                                g.DrawArc(pen2, 17, 4, 6, 16, -70, 140);
                            }
                            // A clone of the drawn bitmap is stored as the shared cached icon.
                            _cachedIcon = (System.Drawing.Bitmap)bmp.Clone();
                        }
                    }
                    catch
                    {
                        // Fallback: embedded icon
                        const string ICON_FALLBACK = "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAYAAADgdz34AAAAXElEQVR42mNkYGD4z0AAMDAwMAAxI5AnAnEiAy6AJEYvRshisAnEmAgphixID8YvRhbEpxidT3F8iqPrKRE+pST7lNIiRT/FyE7pTyGyU/pTiKyU/hQiK6X/mYGYAQA0ByFReH0YQgAAAABJRU5ErkJggg==";
                        // Reached only when drawing throws; the embedded base64 string is decoded
                        // into the cached bitmap.
                        using (var ms = new System.IO.MemoryStream(Convert.FromBase64String(ICON_FALLBACK)))
                            _cachedIcon = new System.Drawing.Bitmap(ms);
                    }
                }
                return _cachedIcon;
            }
        }

        /// <summary>
        /// Grasshopper uses this fixed GUID to match saved definitions to the component, so
        /// changing it breaks loading existing files.
        /// </summary>
        public override Guid ComponentGuid => new Guid("A8B9C0D1-E2F3-4A5B-6C7D-8E9F0A1B2C3D");
    }
}
