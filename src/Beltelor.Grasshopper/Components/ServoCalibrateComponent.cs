/*
 * A Grasshopper component that switches servo torque on or off and reads the current servo
 * positions to produce per-joint calibration offsets. Each solve reads the inputs and then
 * compares releaseTorque with the _torqueReleased flag, which persists between solves. Because of
 * this, SetTorque is sent only when the toggle changes, not on every recompute. While calibrate is
 * true, every solve reads positions through ReadCurrentPositions and writes offsets and raw
 * angles; otherwise those two outputs stay unset. All steps append to one text log that is always
 * written to the log output, and failures become runtime messages instead of escaping as
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Beltelor.Core.IO;

namespace Beltelor.Grasshopper.Components
{
    public class ServoCalibrateComponent : GH_Component
    {
        /// <summary>
        /// True after a successful release command and false after a successful re-enable. A
        /// SetTorque call that throws leaves it unchanged, so the same transition is attempted
        /// again on the next solve. It is per instance and starts false, so a freshly placed
        /// component assumes torque is on.
        /// </summary>
        private bool _torqueReleased = false;
        /// <summary>
        /// Shared by every instance of this component and built on the first read of Icon.
        /// </summary>
        private static System.Drawing.Bitmap _cachedIcon;

        /// <summary>
        /// Hidden exposure keeps the component off the ribbon panels.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        public ServoCalibrateComponent()
            : base("Beltelor Feetech Calibrate", "Px-Calibrate",
                "Calibration + torque control for Feetech servo robots.\n\n" +
                "1. Toggle 'releaseTorque' TRUE → move joints freely by hand.\n" +
                "2. Position robot to match URDF zero pose.\n" +
                "3. Toggle 'calibrate' TRUE → read offsets.\n" +
                "4. Wire 'calibOffsets' into Px-Serial.",
                "Beltelor", "IO") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("comPort", "comPort",
                "Serial port name, e.g. \"COM3\"", GH_ParamAccess.item, "COM3");

            pManager.AddBooleanParameter("releaseTorque", "releaseTorque",
                "TRUE = disable motor torque so joints move freely by hand.\nFALSE = re-enable torque (motors hold position).\nNo need to unplug power.",
                GH_ParamAccess.item, false);

            pManager.AddBooleanParameter("calibrate", "calibrate",
                "Toggle TRUE to read servo positions and compute offsets.\nThe robot MUST be in its URDF zero pose when you do this.",
                GH_ParamAccess.item, false);

            pManager.AddIntegerParameter("baudRate", "baudRate",
                "Baud rate (default 1000000 for Feetech)", GH_ParamAccess.item, 1000000);

            pManager.AddBooleanParameter("useDegrees", "useDegrees",
                "Output offsets in degrees (true) or radians (false).\nMatch this to your Px-Serial useDegrees setting.",
                GH_ParamAccess.item, true);

            pManager.AddIntegerParameter("timeoutMs", "timeoutMs",
                "Per-servo read timeout in milliseconds", GH_ParamAccess.item, 100);

            pManager.AddIntegerParameter("servoIds", "servoIds",
                "Servo IDs to address (e.g. {1,2,3,4,5,6}).\nDefaults to IDs 1–6 if not connected.",
                GH_ParamAccess.list);
            // Only servoIds (index 6) is optional. With nothing wired it yields an empty list,
            // which SolveInstance turns into null IDs.
            pManager[6].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Output indices 0, 1 and 2 are the ones SolveInstance writes with SetDataList(0),
            // SetDataList(1) and SetData(2).
            pManager.AddNumberParameter("calibOffsets", "calibOffsets",
                "Per-joint calibration offsets.\nWire directly into Px-Serial's calibOffsets input.",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("rawAngles", "rawAngles",
                "Raw servo angles as read (for debugging).\nThese are what the servos report at the zero pose.",
                GH_ParamAccess.list);
            pManager.AddTextParameter("log", "log", "Calibration diagnostics", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Added on every solve before any other work, so it shows even when no torque or
            // calibration step runs.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                "This component is deprecated. Please use Robot Joint Reader (Px-ReadJoints) instead.");
            // The locals repeat the registered defaults; GetData leaves a local untouched when it
            // cannot read the input.
            string comPort = "COM3";
            bool releaseTorque = false;
            bool calibrate = false;
            int baudRate = 1000000;
            bool useDegrees = true;
            int timeoutMs = 100;
            var servoIdList = new List<int>();

            DA.GetData(0, ref comPort);
            DA.GetData(1, ref releaseTorque);
            DA.GetData(2, ref calibrate);
            DA.GetData(3, ref baudRate);
            DA.GetData(4, ref useDegrees);
            DA.GetData(5, ref timeoutMs);
            DA.GetDataList(6, servoIdList);

            // An empty list becomes null, leaving the choice of IDs to the sender. Each int is
            // narrowed to a byte, so in the default unchecked context an ID such as 257 becomes 1.
            byte[] ids = servoIdList.Count > 0
                ? servoIdList.Select(id => (byte)id).ToArray()
                : null;

            // One log for the whole solve. Its length is checked later to decide whether the help
            // text is shown.
            var log = new System.Text.StringBuilder();

            // Handle torque state changes
            if (releaseTorque && !_torqueReleased)
            {
                // Runs only when releaseTorque turns true while the flag is still false. The flag
                // is set after SetTorque returns, so an exception leaves it false.
                try
                {
                    string result = FeetechSender.SetTorque(comPort, false, baudRate, ids);
                    log.AppendLine("🔓 Torque RELEASED — joints are free to move.");
                    log.AppendLine(result);
                    _torqueReleased = true;
                }
                catch (Exception ex)
                {
                    // The failure is logged and raised as an error, but the calibrate branch below
                    // still runs in the same solve.
                    log.AppendLine($"Torque release failed: {ex.Message}");
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                }
            }
            else if (!releaseTorque && _torqueReleased)
            {
                // Runs only when releaseTorque turns false after a release. On success the flag
                // goes back to false, so later solves with the toggle off send nothing.
                try
                {
                    string result = FeetechSender.SetTorque(comPort, true, baudRate, ids);
                    log.AppendLine("🔒 Torque ENABLED — motors holding position.");
                    log.AppendLine(result);
                    _torqueReleased = false;
                }
                catch (Exception ex)
                {
                    log.AppendLine($"Torque enable failed: {ex.Message}");
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                }
            }

            // Handle calibration
            if (calibrate)
            {
                // Independent of the torque branch above. A release and a position read can happen
                // in the same solve, with the release first.
                try
                {
                    var (rawAngles, diagnostics) = FeetechSender.ReadCurrentPositions(
                        comPort, baudRate, ids, timeoutMs);

                    var calibOffsets = new List<double>();
                    var rawOutput = new List<double>();
                    int okCount = 0;

                    log.AppendLine("=== Servo Calibration Results ===");
                    log.AppendLine($"Port: {comPort} | Unit: {(useDegrees ? "degrees" : "radians")}");
                    log.AppendLine(new string('-', 50));

                    // The joint count comes from the length of the returned array, not from
                    // servoIdList.
                    for (int i = 0; i < rawAngles.Length; i++)
                    {
                        // NaN marks a servo that gave no reading. Adding 0.0 and NaN keeps both
                        // output lists aligned index-for-index with the joints.
                        if (double.IsNaN(rawAngles[i]))
                        {
                            calibOffsets.Add(0.0);
                            rawOutput.Add(double.NaN);
                            log.AppendLine($"  Joint {i}: FAILED (servo did not respond) → offset = 0");
                        }
                        else
                        {
                            // With useDegrees true, a reading of 1.5708 rad gives 90.00; with
                            // false, the radian value passes through unchanged.
                            double offset = useDegrees
                                ? rawAngles[i] * 180.0 / Math.PI
                                : rawAngles[i];

                            // Convert to correct unit for output
                            double rawOut = useDegrees
                                ? rawAngles[i] * 180.0 / Math.PI
                                : rawAngles[i];

                            calibOffsets.Add(offset);
                            rawOutput.Add(rawOut);
                            okCount++;

                            string unit = useDegrees ? "°" : " rad";
                            log.AppendLine($"  Joint {i}: raw = {rawOut:F2}{unit} → offset = {offset:F2}{unit}");
                        }
                    }

                    log.AppendLine(new string('-', 50));
                    log.AppendLine($"Calibrated {okCount}/{rawAngles.Length} joints.");
                    log.AppendLine($"\nWire 'calibOffsets' directly into Px-Serial's calibOffsets input.");

                    // For example, 6 readings with 4 successes gives the warning "2 servo(s)
                    // failed to respond."
                    if (okCount < rawAngles.Length)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                            $"{rawAngles.Length - okCount} servo(s) failed to respond.");
                    }

                    // Outputs 0 and 1 are set only here. If calibrate is false or the read throws,
                    // they stay empty.
                    DA.SetDataList(0, calibOffsets);
                    DA.SetDataList(1, rawOutput);
                }
                catch (Exception ex)
                {
                    // Also catches failures raised inside ReadCurrentPositions itself.
                    log.AppendLine($"Calibration error: {ex.Message}");
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                }
            }
            else if (!releaseTorque && !_torqueReleased && log.Length == 0)
            {
                // No action requested
                log.AppendLine("Calibration procedure:");
                // This help text appears only when calibrate is false, no release is requested or
                // active, and nothing was logged earlier in this solve. A re-enable in the same
                // solve therefore suppresses it.
                log.AppendLine("1. Toggle 'releaseTorque' TRUE → joints become free.");
                log.AppendLine("2. Position robot to match URDF zero pose (all joints at 0°).");
                log.AppendLine("3. Toggle 'calibrate' TRUE → reads offsets.");
                log.AppendLine("4. Wire 'calibOffsets' into Px-Serial's calibOffsets input.");
                log.AppendLine("");
                log.AppendLine("The zero pose is the pose shown in Px-JointTst");
                log.AppendLine("when all joint angle sliders are set to 0.");
            }

            // Always written, even when it is empty after a failed re-enable.
            DA.SetData(2, log.ToString());
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // Built once per process and then reused by every instance.
                if (_cachedIcon == null)
                {
                    // The using declaration disposes bmp when the block ends, so the cached value
                    // must be a clone.
                    using var bmp = new System.Drawing.Bitmap(24, 24);
                    try
                    {
                        using (var gfx = System.Drawing.Graphics.FromImage(bmp))
                        {
                            gfx.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                            gfx.Clear(System.Drawing.Color.Transparent);
                            using (var pen = new System.Drawing.Pen(
                                System.Drawing.Color.FromArgb(200, 200, 200), 1.5f))
                            {
                                gfx.DrawEllipse(pen, 2, 2, 20, 20);
                                gfx.DrawLine(pen, 12, 0, 12, 24);
                                gfx.DrawLine(pen, 0, 12, 24, 12);
                            }
                            gfx.FillEllipse(System.Drawing.Brushes.LimeGreen, 10, 10, 4, 4);
                            _cachedIcon = (System.Drawing.Bitmap)bmp.Clone();
                        }
                    }
                    catch
                    {
                        // Any drawing failure falls back to a bitmap decoded from the embedded
                        // base64 data. The stream is not disposed because a Bitmap created from a
                        // stream needs that stream open for its lifetime.
                        var ms = new System.IO.MemoryStream(Convert.FromBase64String(
                            "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAYAAADgdz34AAAAXElEQVR42mNkYGD4z0AAMDAwMAAxI5AnAnEiAy6AJEYvRshisAnEmAgphixID8YvRhbEpxidT3F8iqPrKRE+pST7lNIiRT/FyE7pTyGyU/pTiKyU/hQiK6X/mYGYAQA0ByFReH0YQgAAAABJRU5ErkJggg=="));
                        _cachedIcon = new System.Drawing.Bitmap(ms);
                    }
                }
                return _cachedIcon;
            }
        }

        /// <summary>
        /// Saved definitions find this component by this GUID, so it must not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("C4A1B8A7-E0FF-5E7D-9A3B-1C2D3E4F5A6B");
    }
}
