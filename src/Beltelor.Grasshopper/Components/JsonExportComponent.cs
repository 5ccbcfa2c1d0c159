/*
 * Exports a solved robot toolpath as a hand-built JSON document with one entry per frame, and
 * reports per-frame verdicts back to the canvas. SolveInstance reads and checks the frames, the
 * joint branches, the robot description, the joint locks, the tool, the tolerance and the optional
 * verdict inputs. Every input problem goes into one error list, and nothing is computed until that
 * list is empty. Forward kinematics then gives each frame a tip-to-frame distance and a status,
 * either derived here or taken from frameOK and checked. The JSON text is always built, but
 * TryWrite puts it on disk only when write is true, and Report describes either outcome.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Beltelor.Core.Models;
using Beltelor.Core.Parsers;
using Beltelor.Grasshopper.Helpers;
using RhinoPlane = Rhino.Geometry.Plane;

namespace Beltelor.Grasshopper.Components
{
    /// <summary>
    /// Writes a toolpath to a .json file together with the robot's answer at every frame: the
    /// frame, the joint angles that reach it, and a verdict. One object per frame, so a script or
    /// another tool can read the file back and put the robot exactly where the plan put it.
    /// </summary>
    public class JsonExportComponent : GH_Component
    {
        /// <summary>
        /// Input indices must follow the order of the Add calls in RegisterInputParams, because
        /// Grasshopper numbers parameters by registration order and SolveInstance reads every input
        /// through these constants.
        /// </summary>
        const int InFrames = 0, InJoints = 1, InFrameOk = 2, InPairs = 3, InUrdf = 4, InTool = 5,
                  InLocks = 6, InDegrees = 7, InPosTol = 8, InFile = 9, InWrite = 10;

        /// <summary>
        /// Name, nickname, description, category and subcategory, in the order the GH_Component
        /// base constructor expects them.
        /// </summary>
        public JsonExportComponent()
            : base("Beltelor Export JSON", "Px-ExportJSON",
                "Writes a toolpath to a .json file together with the robot's answer at every frame: the frame, the joint angles that reach it, and a verdict (feasible, unreached or collision).\n\n" +
                "For handing a solved path to a script or another tool outside Rhino. Px-JSON is the way a toolpath comes in.\n\n" +
                "MINIMUM: frames, joints, urdfPath, file, then set write to true. Nothing touches the disk until you do.",
                "Beltelor", "IO")
        { }

        /// <summary>
        /// Grasshopper stores this GUID in saved definitions to find the component again, so it
        /// must stay fixed.
        /// </summary>
        public override Guid ComponentGuid => new("CDDCD2F5-4552-4326-8331-1F43B93FAFFA");

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // Tree access keeps the branch paths, which later become each frame's "branch" array
            // in the file and the shape of the status output.
            p.AddPlaneParameter("frames", "frames",
                "The toolpath frames the joints were solved against, one per waypoint, in order — Px-PlacePart's placedFrames, or whatever went into Px-CartPath's path.\n\n" +
                "Written exactly as wired, tree branches included, so layers survive the trip.", GH_ParamAccess.tree);
            // Each branch is one configuration, so a flat list of numbers arrives as a single
            // branch and is flagged by the count check in SolveInstance.
            p.AddNumberParameter("joints", "joints",
                "Joint angles, ONE BRANCH PER FRAME, in the robot's joint order — Px-PlacePart's or Px-CartPath's trajectory.\n\n" +
                "Must line up with the frames one to one. Px-CartPath adds travel moves between branches that have no frame of their own; set its retractDist to 0 and its trajectory matches the frames.", GH_ParamAccess.tree);
            // Values are read flat across all branches and must total one per frame, each 0, 1 or
            // 2.
            p.AddIntegerParameter("frameOK", "frameOK",
                "Optional. Px-PlacePart's frameOK — its own verdict for each frame (0 feasible, 1 unreached, 2 collision) — written as given.\n\n" +
                "Leave it empty and the verdict is worked out here instead: reached or not from the joint angles, collision or not from collisionPairs.", GH_ParamAccess.tree);
            p.AddTextParameter("collisionPairs", "collisionPairs",
                "Optional. Px-CartPath's collisionPairs (run it with collisionOn), one branch per frame.\n\n" +
                "Marks the frames that collide and records which pairs of bodies touched. Without this or frameOK, collision is NOT checked and 'feasible' in the file only means 'reached'.", GH_ParamAccess.tree);
            p.AddTextParameter("urdfPath", "urdfPath",
                "The robot the joint angles belong to (wire Px-Robots). It names the joints in the file and is used to check every joint configuration against its frame.", GH_ParamAccess.item);
            p.AddGenericParameter("tool", "tool",
                "The SAME tool the joints were solved with: Px-TCP's tcp, or Px-PlacePart's tool.\n\n" +
                "Without it the tip is taken to be the bare flange, and every frame reads as missed by the length of the tool.", GH_ParamAccess.item);
            p.AddTextParameter("lockJoints", "lockJoints",
                "The SAME joint locks the solver used, e.g. 'gripper=0' (degrees). A locked joint drops out of the joint order; the file records the angle it was held at.", GH_ParamAccess.list);
            p.AddBooleanParameter("useDegrees", "useDegrees",
                "True (default) if joints are in degrees, which is how Px-CartPath and Px-PlacePart give them. The file is always written in degrees.", GH_ParamAccess.item, true);
            p.AddNumberParameter("posTol", "posTol",
                "How close, in mm, the tool tip has to come to a frame for it to count as reached (default 1, the same as Px-PlacePart). Use the tolerance the joints were solved with; Px-CartPath flags anything over 5 mm.", GH_ParamAccess.item, 1.0);
            p.AddTextParameter("file", "file",
                "Where to write: a path ending in .json. A relative path (just a file name, say) is written to the folder this definition is saved in. The folder must already exist; an existing file is replaced.", GH_ParamAccess.item);
            p.AddBooleanParameter("write", "write",
                "false = check and preview only (nothing touches disk). true = write the file.\n\nA Button writes once. A Toggle left on rewrites the file every time anything upstream changes.", GH_ParamAccess.item, false);

            // frameOK and collisionPairs are optional, and so is every input from tool through
            // file, plus write. That leaves frames, joints and urdfPath as required, and an
            // unwired file only fails once write is true.
            for (int i = InFrameOk; i <= InPairs; i++) p[i].Optional = true;
            for (int i = InTool; i <= InFile; i++) p[i].Optional = true;
            p[InWrite].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            // Output indices 0, 1 and 2 are the ones SolveInstance passes to DA.SetData and
            // DA.SetDataTree.
            p.AddTextParameter("report", "report",
                "What was written or, in preview, what would be: the robot, the joint order, the verdict counts, and anything that stopped the file being written.", GH_ParamAccess.item);
            p.AddIntegerParameter("status", "status",
                "The verdict for each frame, as written to the file: 0 feasible, 1 unreached, 2 collision.\n\nSame tree as frames, and there in preview too, so you can colour or filter the path before writing anything.", GH_ParamAccess.tree);
            p.AddTextParameter("file", "file",
                "Full path of the file written. Empty in preview, or when nothing was written.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The message under the component is cleared first, so a previous run's "written" or
            // "preview" never lingers after an early return.
            Message = "";
            // Input errors are collected rather than reported one at a time, so a single run lists
            // every problem before anything is computed.
            var errors = new List<string>();

            // --- frames ---
            if (!DA.GetDataTree(InFrames, out GH_Structure<GH_Plane> frameTree) || frameTree == null || frameTree.DataCount == 0)
            {
                // Missing frames stop the solve at once, since every later check counts against
                // the frame list.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "frames: no planes received.");
                return;
            }
            // frames and framePaths are flattened across all branches in tree order and kept
            // index-aligned: framePaths[i] is the branch that frame i came from.
            var frames = new List<RhinoPlane>();
            var framePaths = new List<GH_Path>();
            int invalid = 0, firstInvalid = -1;
            for (int br = 0; br < frameTree.PathCount; br++)
                foreach (var goo in frameTree.Branches[br])
                {
                    bool ok = goo != null && goo.Value.IsValid;
                    // The post-increment test is true only on the first invalid plane, so
                    // firstInvalid records that frame's index. With frames 0 and 1 valid and frame
                    // 2 invalid, firstInvalid is 2.
                    if (!ok && invalid++ == 0) firstInvalid = frames.Count;
                    // An invalid plane still takes its slot as Unset, so frame indices stay
                    // aligned with the joint branches.
                    frames.Add(ok ? goo.Value : RhinoPlane.Unset);
                    framePaths.Add(frameTree.Paths[br]);
                }
            if (invalid > 0)
                errors.Add($"{invalid} frame(s) are not valid planes (the first is frame {firstInvalid}). " +
                           "Frames are written exactly as wired, never skipped, so fix them upstream.");

            // --- joints: one branch of angles per frame ---
            DA.GetDataTree(InJoints, out GH_Structure<GH_Number> jointTree);
            // Empty joint items become NaN here, so they are caught later by the non-numeric value
            // check instead of being dropped.
            var configs = new List<double[]>();
            if (jointTree != null)
                foreach (var branch in jointTree.Branches)
                    configs.Add(branch.Select(g => g == null ? double.NaN : g.Value).ToArray());

            // There must be exactly one joint branch per frame. The message differs by direction:
            // extra branches point to travel moves, and a single branch points to a flat list.
            if (configs.Count != frames.Count)
            {
                if (configs.Count > frames.Count)
                    errors.Add($"joints has {configs.Count} branches but there are {frames.Count} frames. Joint " +
                               "configurations with no frame of their own are usually travel moves added between branches — on Px-CartPath, set retractDist to 0.");
                else
                    errors.Add($"joints has {configs.Count} branch(es) but there are {frames.Count} frames. It needs " +
                               "one branch of joint angles per frame" + (configs.Count == 1 ? " — a flat list of numbers is a single branch." : "."));
            }

            // --- robot ---
            string urdf = null;
            DA.GetData(InUrdf, ref urdf);
            // A null, blank or nonexistent path ends the solve, because nothing past this point
            // can run without the robot.
            if (string.IsNullOrWhiteSpace(urdf) || !File.Exists(urdf))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "urdfPath: file not found: " + urdf);
                return;
            }
            RobotChain chain;
            // Any exception from the parser is turned into an error message instead of escaping
            // from the component.
            try { chain = URDFParser.Parse(urdf); }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "urdfPath: could not read the robot: " + ex.Message);
                return;
            }

            var userLocks = new List<string>();
            DA.GetDataList(InLocks, userLocks);
            // Apply returns the locks as (joint, value) pairs along with warning messages. Those
            // messages are passed on as warnings and do not block the write.
            var locks = JointLocks.Apply(chain, userLocks, out var lockMessages);
            foreach (var m in lockMessages) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, m);

            // dof and the joint names are read only after the locks have been applied to the
            // chain, and they set how many values each configuration must hold.
            int dof = chain.DOF;
            if (dof == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "urdfPath: the robot has no movable joints.");
                return;
            }
            var jointNames = chain.ActiveJoints.Select(j => j.Name).ToList();
            // Only the file name, not the full path, goes into the report and the JSON.
            string robotFile = Path.GetFileName(urdf);

            int badWidth = 0, firstBadWidth = -1;
            int badValues = 0, firstBadValues = -1;
            // Width and value checks run only when the counts already match, because with a
            // mismatch configs[i] may not belong to frame i and that error is already recorded.
            if (configs.Count == frames.Count)
            {
                for (int i = 0; i < configs.Count; i++)
                {
                    // The post-increment trick again records only the first offending frame. For a
                    // 6-joint robot, a branch of 7 values at frame 4 sets firstBadWidth to 4.
                    if (configs[i].Length != dof && badWidth++ == 0) firstBadWidth = i;
                    if (configs[i].Any(v => double.IsNaN(v) || double.IsInfinity(v)) && badValues++ == 0) firstBadValues = i;
                }
                if (badWidth > 0)
                    errors.Add($"{badWidth} joint configuration(s) do not have {dof} values (the first is frame {firstBadWidth}, with {configs[firstBadWidth].Length}). " +
                               $"{robotFile} has {dof} movable " +
                               $"joints: {string.Join(", ", jointNames)}." + (locks.Count == 0 ? " If the solver locked a joint, wire the same lockJoints here." : ""));
                if (badValues > 0)
                    errors.Add($"{badValues} joint configuration(s) hold empty or non-numeric values (the first " +
                               $"is frame {firstBadValues}).");
            }

            // --- tool ---
            var tool = ToolInput.Read(this, DA, InTool);
            // useDegrees defaults to true, and posTol to 1 mm, when those inputs are unwired.
            bool useDegrees = true;
            DA.GetData(InDegrees, ref useDegrees);
            double posTol = 1.0;
            DA.GetData(InPosTol, ref posTol);
            // Written as !(posTol > 0) so that NaN is rejected too, not only zero and negatives.
            if (!(posTol > 0)) errors.Add($"posTol must be more than 0 mm (got {posTol}).");

            // --- verdict inputs ---
            List<int> userStatus = null;
            // frameOK counts only when it actually carries data. An empty tree leaves userStatus
            // null, which switches verdicts to being computed here.
            if (DA.GetDataTree(InFrameOk, out GH_Structure<GH_Integer> frameOkTree) && frameOkTree != null && frameOkTree.DataCount > 0)
            {
                userStatus = new List<int>();
                foreach (var branch in frameOkTree.Branches)
                    foreach (var goo in branch) userStatus.Add(goo == null ? -1 : goo.Value);
                // FindIndex gives the first frame outside 0 to 2. It is reported only when the
                // count is right, since indices mean nothing otherwise.
                int bad = userStatus.FindIndex(s => s < 0 || s > 2);
                if (userStatus.Count != frames.Count)
                    errors.Add($"frameOK carries {userStatus.Count} value(s) but there are {frames.Count} frames — it " +
                               "needs one per frame.");
                else if (bad >= 0)
                    errors.Add($"frameOK values must be 0 (feasible), 1 (unreached) or 2 (collision); frame {bad} " +
                               "has something else.");
            }

            List<List<string>> collisions = null;
            if (DA.GetDataTree(InPairs, out GH_Structure<GH_String> pairTree) && pairTree != null && pairTree.DataCount > 0)
            {
                // Canonical pair keys: "A vs B" and "B vs A" count as one pair.
                collisions = new List<List<string>>();
                // One row per branch, so row i holds the collision pairs for frame i once the
                // count check below passes.
                foreach (var branch in pairTree.Branches)
                {
                    var row = new List<string>();
                    foreach (var goo in branch)
                    {
                        string s = goo?.Value?.Trim();
                        // Blank entries and "OK" mean no contact and are skipped, so a frame with
                        // no real pairs ends up with an empty row.
                        if (string.IsNullOrEmpty(s) || s == "OK") continue;
                        string key = PairKey(s);
                        // Canonical keys make the Contains test remove both repeats and reversed
                        // duplicates within one frame.
                        if (!row.Contains(key)) row.Add(key);
                    }
                    collisions.Add(row);
                }
                if (collisions.Count != frames.Count)
                    errors.Add($"collisionPairs has {collisions.Count} branch(es) but there are {frames.Count} frames — it " +
                               "needs one per frame.");
            }

            // On any input error, the report lists each one, the status and file outputs are left
            // unset, and the JSON is not built.
            if (errors.Count > 0)
            {
                foreach (var e in errors) AddRuntimeMessage(GH_RuntimeMessageLevel.Error, e);
                // Each collected error becomes an indented bullet under a NOT WRITTEN headline in
                // the report.
                DA.SetData(0, "NOT WRITTEN\n" + string.Join("\n", errors.Select(e => "  - " + e)));
                Message = "not written";
                return;
            }

            // --- check every frame against its joint configuration ---
            int count = frames.Count;
            // posErr keeps the raw distance for each frame, for the file and the offset warning,
            // while status holds the 0/1/2 verdict actually written.
            var posErr = new double[count];
            var status = new int[count];
            double maxPosErr = 0;
            int checkMismatch = 0, collisionMismatch = 0, firstMismatchAt = -1;
            double worstMismatch = 0;

            for (int i = 0; i < count; i++)
            {
                // The chain is fed radians, so degree input is converted. A value of 90 becomes
                // about 1.5708.
                var rad = configs[i].Select(v => useDegrees ? v * Math.PI / 180.0 : v).ToList();
                RhinoPlane tcp = chain.ComputeFK(rad);
                // With no tool, the tip is the flange pose from forward kinematics, so a tooled
                // path misses every frame by roughly the tool length.
                if (tool != null) tcp = tool.T0CFToTCF(tcp);

                var target = frames[i];
                // Only the origin distance is measured, so orientation plays no part in whether a
                // frame counts as reached.
                double err = (target.Origin - tcp.Origin).Length;
                posErr[i] = err;
                // Distances of 1e6 mm or more are kept in posErr but left out of the reported
                // maximum.
                if (err > maxPosErr && err < 1e6) maxPosErr = err;

                bool reached = err < posTol;
                // Indexing collisions[i] is valid here because its count was checked to equal the
                // frame count before the error gate.
                bool colliding = collisions != null && collisions[i].Count > 0;

                if (userStatus != null)
                {
                    // A given frameOK value is kept as it is. The computed reach and collision
                    // results are used only to count disagreements.
                    status[i] = userStatus[i];
                    if (status[i] == 0 && !reached)
                    {
                        checkMismatch++;
                        // This keeps the frame with the largest miss, not the earliest one. Misses
                        // of 3 mm at frame 2 and 8 mm at frame 5 leave frame 5.
                        if (err > worstMismatch) { worstMismatch = err; firstMismatchAt = i; }
                    }
                    if (status[i] == 0 && colliding) collisionMismatch++;
                }
                else
                {
                    // Being unreached outranks a collision. A frame 4 mm away with posTol 1 gets 1
                    // even if pairs touched, and a reached frame with pairs gets 2.
                    status[i] = !reached ? 1 : colliding ? 2 : 0;
                }
            }

            // How often each pair collides over the colliding frames, for the report and the file.
            Dictionary<string, int> histogram = null;
            // Only frames whose final status is 2 are counted. Under frameOK, a frame marked
            // feasible that has pairs adds nothing here.
            if (collisions != null)
            {
                // An ordinal comparer keeps keys that differ only in case or culture as separate
                // pairs.
                histogram = new Dictionary<string, int>(StringComparer.Ordinal);
                for (int i = 0; i < count; i++)
                    if (status[i] == 2)
                        foreach (string key in collisions[i])
                            histogram[key] = histogram.TryGetValue(key, out int v) ? v + 1 : 1;
            }

            int feasible = status.Count(s => s == 0), unreached = status.Count(s => s == 1), collision = status.Count(s => s == 2);
            // Collision counts as checked when either verdict input was wired. The JSON and report
            // flag it when it was not.
            bool collisionChecked = userStatus != null || collisions != null;
            string verdictSource = userStatus != null ? "frameOK input" : collisions != null ? "forward kinematics + collisionPairs"
                                                                                              : "forward kinematics only";

            // This warning appears only when frameOK is wired and the recomputed tip misses a
            // frame that frameOK calls feasible.
            if (checkMismatch > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"{checkMismatch} frame(s) that frameOK marks feasible put the tool tip {N2(posTol)} mm or more " +
                    $"from their frame (worst {worstMismatch:F2} mm, frame {firstMismatchAt}). The joints were solved " +
                    "with a different tool, different lockJoints, another robot or a looser tolerance than posTol.");
            if (collisionMismatch > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"{collisionMismatch} frame(s) that frameOK marks feasible collide according to collisionPairs — " +
                    "the two inputs disagree. The file keeps frameOK's verdict.");
            // This runs only for computed verdicts when at least max(3, half the frames) are
            // unreached. For 10 frames, that means 5 or more.
            if (userStatus == null && unreached >= Math.Max(3, count / 2))
            {
                double mean = posErr.Average();
                // spread is the population standard deviation, sqrt(mean of squares minus mean
                // squared), clamped at zero against rounding. Misses of 120, 121 and 119 mm give a
                // mean of 120 and a spread of about 0.8, under 12, so the warning fires.
                double spread = Math.Sqrt(Math.Max(0, posErr.Select(e => e * e).Average() - mean * mean));
                if (mean >= posTol && spread < 0.1 * mean)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"Every frame is missed by about {mean:F1} mm, nearly the same distance each time. That is " +
                        "what a tool wired to the solver but not here (or the other way round) looks like.");
            }
            // This is a remark, not a warning, because a path without collision data is still
            // written.
            if (!collisionChecked)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "Collision was not checked, so 'feasible' in the file only means 'reached'. Wire Px-CartPath's " +
                    "collisionPairs (run with collisionOn) or Px-PlacePart's frameOK.");

            // --- outputs ---
            var statusTree = new GH_Structure<GH_Integer>();
            // Each status is appended under its frame's own path, so the output tree has the same
            // shape as the frames input.
            for (int i = 0; i < count; i++) statusTree.Append(new GH_Integer(status[i]), framePaths[i]);
            DA.SetDataTree(1, statusTree);

            // --- the file ---
            string json = BuildJson(robotFile, chain, jointNames, locks, tool, posTol, verdictSource, collisionChecked,
                frames, framePaths, configs, useDegrees, posErr, status, maxPosErr, histogram);

            // The JSON is built before write is read, so a preview costs the same work as a real
            // write.
            bool write = false;
            DA.GetData(InWrite, ref write);
            string path = null;
            DA.GetData(InFile, ref path);

            string written = "", writeError = null;
            string headline;
            if (!write)
            {
                headline = "PREVIEW: nothing written. Set write to true to save the file.";
                Message = "preview";
            }
            else
            {
                // TryWrite returns null on success and fills written, and otherwise returns the
                // message to show.
                writeError = TryWrite(this, path, json, out written);
                if (writeError != null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, writeError);
                    headline = "NOT WRITTEN\n  - " + writeError;
                    Message = "not written";
                }
                else
                {
                    // The file size comes from reading the file back after it has been written.
                    headline = $"WRITTEN: {written} ({new FileInfo(written).Length:N0} bytes)";
                    Message = "written";
                }
            }

            // The report is produced in preview, on write failure and on success, and only its
            // headline differs between them.
            DA.SetData(0, Report(headline, robotFile, jointNames, locks, tool, chain.TargetLinkName, frames.Count,
                frameTree.PathCount, feasible, unreached, collision, verdictSource, collisionChecked,
                maxPosErr, posTol, histogram));
            // written stays empty in preview and on failure, so the file output is empty unless
            // the write succeeded.
            DA.SetData(2, written);
        }

        /// <summary>
        /// Checks run in order: a path is present, it resolves, it is not a folder, and its folder
        /// exists. Only then is the file written, replacing any existing one. The first failing
        /// check returns its message, and written stays empty.
        /// </summary>
        static string TryWrite(IGH_DocumentObject owner, string file, string json, out string written)
        {
            written = "";
            if (string.IsNullOrWhiteSpace(file))
                return "write is on but no file path is wired.";
            // Resolve turns a relative path into a full one and returns null with an explanatory
            // note when it cannot.
            string full = DocumentPaths.Resolve(owner, file, out string note);
            if (full == null) return "file: " + note;
            if (Directory.Exists(full))
                return "file points at a folder (" + full + "). Give the full path of a .json file inside it.";
            string dir = Path.GetDirectoryName(full);
            // GetDirectoryName gives null or empty for a root path, which is reported as a missing
            // folder.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                return "the folder does not exist: " + dir;
            try { File.WriteAllText(full, json, new UTF8Encoding(false)); }   // no BOM: plain JSON
            catch (Exception ex) { return "could not write " + full + ": " + ex.Message; }
            written = full;
            return null;
        }

        /// <summary>What the panel says either way: the headline, what went in, and the verdicts.</summary>
        static string Report(string headline, string robotFile, List<string> jointNames,
                             List<(string, double)> locks, ToolData tool, string flangeLink, int frameCount,
                             int branchCount, int feasible, int unreached, int collision, string verdictSource,
                             bool collisionChecked, double maxPosErr, double posTol, Dictionary<string, int> histogram)
        {
            // The text is built line by line, and the last line uses Append so the report does not
            // end with a blank line.
            var sb = new StringBuilder();
            sb.AppendLine(headline);
            sb.AppendLine();
            sb.AppendLine($"robot:   {robotFile}, {jointNames.Count} joints in this order: {string.Join(", ", jointNames)}");
            // JointLocks.Describe formats the lock list for display.
            sb.AppendLine($"locked:  {JointLocks.Describe(locks)}");
            if (tool != null)
            {
                // The tip offset is the origin of the tool's frame in flange coordinates, printed
                // to one decimal.
                Rhino.Geometry.Point3d o = tool.TCPInFlange.Origin;
                sb.AppendLine($"tool:    \"{tool.Name}\", tip at ({o.X:F1}, {o.Y:F1}, {o.Z:F1}) mm from the flange");
            }
            else sb.AppendLine($"tool:    none, so the tip is the flange ({flangeLink})");
            sb.AppendLine($"frames:  {frameCount} in {branchCount} branch(es)");
            sb.AppendLine($"verdict: {feasible} feasible, {unreached} unreached, {collision} collision");
            sb.AppendLine($"         from {verdictSource}" + (collisionChecked ? "" : " (collision NOT checked)"));
            sb.AppendLine($"worst tip-to-frame distance: {maxPosErr:F3} mm (posTol {N2(posTol)} mm)");
            // A null histogram means collisionPairs was not wired, which is different from an
            // empty histogram where pairs were read but no feasible-status frame collided.
            if (histogram == null) sb.Append("colliding pairs: not recorded (collisionPairs is not wired)");
            else if (histogram.Count == 0) sb.Append("colliding pairs: none");
            else sb.Append("colliding pairs: " + string.Join(", ",
                         histogram.OrderByDescending(k => k.Value).ThenBy(k => k.Key, StringComparer.Ordinal)
                                  .Take(5).Select(k => $"{k.Value}x {k.Key}")));
            return sb.ToString();
        }

        static string BuildJson(string robotFile, RobotChain chain, List<string> jointNames, List<(string, double)> locks,
                                ToolData tool, double posTol, string verdictSource, bool collisionChecked,
                                List<RhinoPlane> frames, List<GH_Path> framePaths, List<double[]> configs, bool useDegrees,
                                double[] posErr, int[] status, double maxPosErr, Dictionary<string, int> histogram)
        {
            // The JSON is assembled by hand with a fixed key order. Every number goes through N
            // and every string through Q, so the output does not depend on the machine's culture.
            var sb = new StringBuilder();
            sb.Append("{\n");
            sb.Append("  \"schema\": \"beltelor.replay.v1\",\n");
            sb.Append("  \"note\": \"Written by Px-ExportJSON in Grasshopper: the frames as wired, the joint angles at each, and a verdict per frame.\",\n");
            sb.Append($"  \"robotUrdfFile\": {Q(robotFile)},\n");
            // jointUnits is always degrees, because radian input is converted back per value in
            // the frames loop below.
            sb.Append("  \"jointUnits\": \"degrees\",\n");
            sb.Append("  \"lengthUnits\": \"mm\",\n");
            sb.Append($"  \"dof\": {chain.DOF},\n");
            sb.Append("  \"jointOrder\": [" + string.Join(", ", jointNames.Select(Q)) + "],\n");
            sb.Append($"  \"flangeLink\": {Q(chain.TargetLinkName)},\n");
            // Each lock is written as an object holding the joint name and the lock's stored value
            // under "deg".
            sb.Append("  \"lockedJoints\": [" + string.Join(", ", locks.Select(l => $"{{\"joint\": {Q(l.Item1)}, \"deg\": {N(l.Item2)}}}")) + "],\n");
            // tcpInFlange is JSON null when no tool is wired, otherwise the tool's frame relative
            // to the flange.
            sb.Append("  \"tcpInFlange\": " + (tool == null ? "null" : FrameObject(tool.TCPInFlange, tool.Name)) + ",\n");
            sb.Append("  \"replay\": {\n");
            sb.Append("    \"placement\": \"as wired (world frames, robot base at the origin)\",\n");
            sb.Append($"    \"posToleranceMm\": {N(posTol)},\n");
            sb.Append($"    \"verdictSource\": {Q(verdictSource)},\n");
            sb.Append($"    \"collisionChecked\": {(collisionChecked ? "true" : "false")}\n");
            sb.Append("  },\n");
            sb.Append("  \"summary\": {\n");
            sb.Append($"    \"frameCount\": {frames.Count},\n");
            sb.Append($"    \"feasibleCount\": {status.Count(s => s == 0)},\n");
            sb.Append($"    \"unreachedCount\": {status.Count(s => s == 1)},\n");
            sb.Append($"    \"collisionCount\": {status.Count(s => s == 2)},\n");
            sb.Append($"    \"maxPosErrorMm\": {N(maxPosErr)}\n");
            sb.Append("  },\n");
            // This block ends with its own trailing comma, and the statusLegend line starts with a
            // newline to complete the separator.
            if (histogram == null)
            {
                sb.Append("  \"collidingPairs\": null,");
            }
            else
            {
                sb.Append("  \"collidingPairs\": {");
                var pairs = histogram.OrderByDescending(k => k.Value).ThenBy(k => k.Key, StringComparer.Ordinal).ToList();
                // Pairs go in the same order as the report, but all of them are written. The first
                // entry is preceded by a newline and the rest by a comma and newline.
                for (int i = 0; i < pairs.Count; i++) sb.Append((i == 0 ? "\n" : ",\n") + $"    {Q(pairs[i].Key)}: {pairs[i].Value}");
                // An empty histogram gives "{}," instead of an object spread over several lines.
                sb.Append(pairs.Count == 0 ? "}," : "\n  },");
            }
            sb.Append("\n  \"statusLegend\": {\"0\": \"feasible\", \"1\": \"unreached\", \"2\": \"collision\"},\n");
            sb.Append("  \"frames\": [\n");
            for (int i = 0; i < frames.Count; i++)
            {
                var c = configs[i];
                RhinoPlane f = frames[i];
                sb.Append("    {\"i\": " + i.ToString(CultureInfo.InvariantCulture));
                sb.Append(", \"joints\": [");
                // Degrees are written unchanged, and radians are converted back. A value of
                // 1.5707963 becomes about 90.
                for (int j = 0; j < c.Length; j++) sb.Append((j > 0 ? ", " : "") + N(useDegrees ? c[j] : c[j] * 180.0 / Math.PI));
                // "feasible" is true only for status 0, so it is redundant with "status" but
                // easier for a reader to filter on.
                sb.Append("], \"feasible\": " + (status[i] == 0 ? "true" : "false"));
                sb.Append(", \"status\": " + status[i].ToString(CultureInfo.InvariantCulture));
                // "tcp" and the axes are the target frame as wired, not the computed tip. The
                // distance between the two is posErrorMm.
                sb.Append(", \"tcp\": " + Vec(f.Origin.X, f.Origin.Y, f.Origin.Z));
                sb.Append(", \"xaxis\": " + Vec(f.XAxis.X, f.XAxis.Y, f.XAxis.Z));
                sb.Append(", \"yaxis\": " + Vec(f.YAxis.X, f.YAxis.Y, f.YAxis.Z));
                sb.Append(", \"zaxis\": " + Vec(f.ZAxis.X, f.ZAxis.Y, f.ZAxis.Z));
                // The frame's Grasshopper branch path is written as an integer array, for example
                // {0;2} becomes [0, 2].
                sb.Append(", \"branch\": [" + string.Join(", ", framePaths[i].Indices.Select(k => k.ToString(CultureInfo.InvariantCulture))) + "]");
                double e = posErr[i];
                // NaN or infinite distances are written as JSON null, since bare NaN is not valid
                // JSON.
                sb.Append(", \"posErrorMm\": " + (double.IsNaN(e) || double.IsInfinity(e) ? "null" : N(e)) + "}");
                // Every frame but the last gets a trailing comma, so the array stays valid JSON.
                sb.Append(i == frames.Count - 1 ? "\n" : ",\n");
            }
            sb.Append("  ]\n}\n");
            return sb.ToString();
        }

        /// <summary>
        /// The tool's name, origin and three axes are written in the same layout as each frame in
        /// the frames array.
        /// </summary>
        static string FrameObject(RhinoPlane p, string name) =>
            "{\"name\": " + Q(name) + ", \"origin\": " + Vec(p.Origin.X, p.Origin.Y, p.Origin.Z) +
            ", \"xaxis\": " + Vec(p.XAxis.X, p.XAxis.Y, p.XAxis.Z) +
            ", \"yaxis\": " + Vec(p.YAxis.X, p.YAxis.Y, p.YAxis.Z) +
            ", \"zaxis\": " + Vec(p.ZAxis.X, p.ZAxis.Y, p.ZAxis.Z) + "}";

        /// <summary>Order-independent key for a "A vs B" collision pair.</summary>
        static string PairKey(string pair)
        {
            // The text is split on the exact separator " vs ". Anything that does not split into
            // exactly two parts is kept as it is.
            string[] parts = pair.Split(new[] { " vs " }, StringSplitOptions.None);
            if (parts.Length != 2) return pair;
            string a = parts[0].Trim(), b = parts[1].Trim();
            // The two names are ordered by ordinal comparison, so "wrist vs base" and "base vs
            // wrist" both become "base vs wrist".
            return string.CompareOrdinal(a, b) < 0 ? a + " vs " + b : b + " vs " + a;
        }

        static string Vec(double x, double y, double z) => "[" + N(x) + ", " + N(y) + ", " + N(z) + "]";
        /// <summary>
        /// G17 gives enough digits to round-trip every double, and the invariant culture keeps a
        /// decimal point rather than a comma.
        /// </summary>
        static string N(double d) => d.ToString("G17", CultureInfo.InvariantCulture);
        /// <summary>
        /// Display-only formatting with at most three decimals and no trailing zeros: 1.0 becomes
        /// "1" and 0.25 stays "0.25".
        /// </summary>
        static string N2(double d) => d.ToString("0.###", CultureInfo.InvariantCulture);

        static string Q(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char ch in s ?? "")
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (ch < ' ') sb.Append("\\u" + ((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(ch);
                        break;
                }
            return sb.Append('"').ToString();
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // A new 24 by 24 bitmap is drawn each time the property is read.
                var bmp = new System.Drawing.Bitmap(24, 24);
                using var g = System.Drawing.Graphics.FromImage(bmp);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(System.Drawing.Color.Transparent);

                var grey = System.Drawing.Color.FromArgb(255, 95, 95, 95);
                var orange = System.Drawing.Color.FromArgb(255, 255, 120, 80);

                // A document with its corner folded over, the lines a .json file holds, and an
                // arrow leaving it: the toolpath goes out for something else to read.
                var page = new[] { new System.Drawing.PointF(3, 2), new System.Drawing.PointF(12, 2),
                                   new System.Drawing.PointF(16, 6), new System.Drawing.PointF(16, 21),
                                   new System.Drawing.PointF(3, 21) };
                // The page outline is a five-point polygon, with its top-right corner cut off at
                // 12,2 to 16,6.
                using (var pen = new System.Drawing.Pen(grey, 1.4f)) g.DrawPolygon(pen, page);
                using (var pen = new System.Drawing.Pen(grey, 1.2f))
                {
                    // Three text lines of shrinking length sit inside the page.
                    g.DrawLine(pen, 6, 8, 12, 8);
                    g.DrawLine(pen, 6, 12, 11, 12);
                    g.DrawLine(pen, 6, 16, 9, 16);
                }
                using (var pen = new System.Drawing.Pen(orange, 2.2f))
                {
                    // The orange arrow shaft runs from 11 to 21 along y = 15, with two heads
                    // meeting at 21,15.
                    g.DrawLine(pen, 11, 15, 21, 15);
                    g.DrawLine(pen, 17, 11, 21, 15);
                    g.DrawLine(pen, 17, 19, 21, 15);
                }
                return bmp;
            }
        }
    }
}
